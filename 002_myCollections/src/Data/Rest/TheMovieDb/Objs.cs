using System.Collections.Generic;

namespace myCollections.Data.Rest.TheMovieDb
{
    /// <summary>
    /// search/person answer: {"results":[{"id","name","profile_path"}]}.
    /// </summary>
    class TheMovieDbSearchPersonResponse
    {
        public List<TheMovieDbPerson> Results { get; set; }
    }

    /// <summary>
    /// person/{id} answer. Birthday is "yyyy-MM-dd" or null; profile_path is relative to the image
    /// host.
    /// </summary>
    class TheMovieDbPerson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Profile_Path { get; set; }
        public string Biography { get; set; }
        public string Birthday { get; set; }
        public string Place_Of_Birth { get; set; }
        public string Homepage { get; set; }
        public List<string> Also_Known_As { get; set; }
    }
}
