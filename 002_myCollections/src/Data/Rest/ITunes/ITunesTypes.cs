/*
 * Newtonsoft.Json targets for the iTunes search API: ITunesResponse holds the "results" array and
 * each entry becomes an ITunesResult. Both classes use opt-in serialization, so only properties
 * marked with JsonProperty are read or written. One result type holds both album fields and track
 * fields, and any field absent from a row keeps its default (null or 0).
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace myCollections.Data.Rest.ITunes;

/// <summary>
/// Interface for iTunes API for matching an album
/// </summary>
/// <see href="https://www.apple.com/itunes/affiliates/resources/documentation/itunes-store-web-service-search-api.html"/>
[JsonObject(MemberSerialization.OptIn)]
internal sealed class ITunesResponse
{
    /// <summary>
    /// Stays null when the JSON has no "results" key, so check it before iterating.
    /// </summary>
    [JsonProperty("results")]
    public List<ITunesResult> Results { get; set; }
}


/// <summary>Result set object</summary>
/// <see href="https://www.apple.com/itunes/affiliates/resources/documentation/itunes-store-web-service-search-api.html"/>
[JsonObject(MemberSerialization.OptIn)]
internal sealed class ITunesResult
{
    [JsonProperty("wrapperType")]
    public string WrapperType { get; set; }

    [JsonProperty("collectionType")]
    public string CollectionType { get; set; }

    [JsonProperty("kind")]
    public string Kind { get; set; }

    [JsonProperty("collectionId")]
    public long CollectionId { get; set; }

    [JsonProperty("collectionName")]
    public string CollectionName { get; set; }

    [JsonProperty("artistName")]
    public string ArtistName { get; set; }

    [JsonProperty("collectionViewUrl")]
    public string CollectionViewUrl { get; set; }

    [JsonProperty("releaseDate")]
    public string ReleaseDate { get; set; }

    [JsonProperty("primaryGenreName")]
    public string PrimaryGenreName { get; set; }

    [JsonProperty("trackName")]
    public string TrackName { get; set; }

    /// <summary>
    /// An absent discNumber leaves 0 here, which cannot be told apart from an explicit 0.
    /// </summary>
    [JsonProperty("discNumber")]
    public int DiscNumber { get; set; }

    [JsonProperty("discCount")]
    public int DiscCount { get; set; }

    [JsonProperty("trackNumber")]
    public int TrackNumber { get; set; }

    [JsonProperty("trackCount")]
    public int TrackCount { get; set; }

    /// <summary>
    /// Milliseconds; for example 245000 / 1000 = 245 seconds, which is 4:05.
    /// </summary>
    [JsonProperty("trackTimeMillis")]
    public long TrackTimeMillis { get; set; }
}
