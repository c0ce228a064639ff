namespace myCollections.Data.Azur
{
    /// <summary>A news entry of the news service.</summary>
    public class News
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }
}
