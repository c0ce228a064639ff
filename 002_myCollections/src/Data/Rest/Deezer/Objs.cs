/*
 * Three wrappers, each exposing a Data list; DeezerSearchResponse also carries a Total count and a
 * Next string.
 */
using System.Collections.Generic;

namespace myCollections.Data.Rest.Deezer
{
    class DeezerGenres
    {
        public List<DeezerGenre> Data { get; set; }
    }

    class DeezerSearchResponse
    {
        public List<DeezerData> Data { get; set; }
        public int Total { get; set; }
        public string Next { get; set; }
    }

    class DeezerTracks
    {
        public List<DeezerTrack> Data { get; set; }
    }
}
