namespace myCollections.Data.Azur
{
    /// <summary>A news entry of the news service.</summary>
    public class News
    {
    }
}
