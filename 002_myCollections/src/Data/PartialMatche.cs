namespace myCollections.Data
{
    /// <summary>
    /// One hit of a web search. Link is what the provider's Parse takes back as its id.
    /// </summary>
    public class PartialMatche
    {
        public string Title { get; set; }
        public string Link { get; set; }
        public string ImageUrl { get; set; }
        public string Artist { get; set; }
    }
}
