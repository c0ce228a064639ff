using Newtonsoft.Json;
using System.Collections.Generic;

namespace myCollections.Data.Rest.LastFm;

/// <summary>
/// Interface for LastFm API for matching an album
/// </summary>
/// <see href="https://www.last.fm/api/show/album.search"/>
internal class LastFmSearchAlbumResponse
{
    /// <summary>
    /// Every search value is wrapped inside this results object.
    /// </summary>
    public LastFmResult Results { get; set; }
}

/// <summary>Framework object for the results</summary>
/// <see href="https://www.last.fm/api/show/album.search"/>
internal class LastFmResult
{
    /// <summary>
    /// Keys carrying an "opensearch:" prefix cannot bind by property name, so each one needs an
    /// explicit mapping.
    /// </summary>
    [JsonProperty("opensearch:Query")]
    public LastFmOpenSearch Query { get; set; }

    [JsonProperty("opensearch:totalResults")]
    public int TotalResults { get; set; }

    [JsonProperty("opensearch:startIndex")]
    public int StartIndex { get; set; }

    [JsonProperty("opensearch:itemsPerPage")]
    public int ItemsPerPage { get; set; }

    /// <summary>
    /// This property has no mapping, so it binds to "albummatches" by the serializer's
    /// case-insensitive name match.
    /// </summary>
    public LastFmAlbumMatche AlbumMatches { get; set; }

    [JsonProperty("@attr")]
    public LastFmAttr Attr { get; set; }
}

/// <summary>OpenSearch definition</summary>
/// <see href="https://www.last.fm/api/show/album.search"/>
internal class LastFmOpenSearch
{
    /// <summary>
    /// The "#text" key holds the node's value and needs an explicit mapping to bind.
    /// </summary>
    [JsonProperty("#text")]
    public string Text { get; set; }

    public string Role { get; set; }

    public string SearchTerms { get; set; }

    public int StartPage { get; set; }
}

/// <summary>Album match object</summary>
/// <see href="https://www.last.fm/api/show/album.search"/>
internal class LastFmAlbumMatche
{
    public List<LastFmAlbum> Album { get; set; }
}

/// <summary>Attribute object</summary>
/// <see href="https://www.last.fm/api/show/album.search"/>
internal class LastFmAttr
{
    public string For { get; set; }
}

/// <summary>Images of the Album</summary>
/// <see href="https://www.last.fm/api/show/album.search"/>
internal class LastFmImage
{
    /// <summary>
    /// The image URL arrives under "#text"; Size names which variant of the image it is.
    /// </summary>
    [JsonProperty("#text")]
    public string Text { get; set; }

    public string Size { get; set; }
}
