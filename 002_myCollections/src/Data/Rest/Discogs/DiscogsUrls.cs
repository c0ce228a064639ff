/*
 * Holds two string properties, Last and Next, and no logic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace myCollections.Data.Rest.Discogs
{
    class DiscogsUrls
    {
        public string Last { get; set; }
        public string Next { get; set; }
    }
}
