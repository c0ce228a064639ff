/*
 * Maps a cover art response through Newtonsoft JsonProperty names into a list of image entries.
 * Each entry has front and approved flags, a main image URL string and a string-to-string
 * thumbnail dictionary.
 */
using System.Collections.Generic;
using System.Data.Common;
using Newtonsoft.Json;

namespace myCollections.Data.Rest.CoverArtArchive
{
    sealed class CoverArtArchiveResponse
    {
        [JsonProperty("images")]
        public List<CoverArtArchiveImage> Images { get; set; }
    }

    sealed class CoverArtArchiveImage
    {
        [JsonProperty("front")]
        public bool Front { get; set; }
        [JsonProperty("approved")]
        public bool Approved { get; set; }
        [JsonProperty("image")]
        public string Image { get; set; }
        [JsonProperty("thumbnails")]
        public Dictionary<string, string> Thumbnails { get; set; }
    }
}
