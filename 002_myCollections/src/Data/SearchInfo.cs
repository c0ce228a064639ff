using myCollections.Utils.Enums;

namespace myCollections.Data
{
    /// <summary>
    /// State of an "update from web" run: the provider being asked, what is searched and the id
    /// picked. SearchMode defaults to All.
    /// </summary>
    public class SearchInfo
    {
        public string Search { get; set; }
        public SitesProvider? Provider { get; set; }
        public SearchMode SearchMode { get; set; }
        public string Id { get; set; }
        public string Message { get; set; }
        public AmazonCountry AmazonCountry { get; set; }
        public AmazonIndex AmazonIndex { get; set; }
        public AmazonBrowserNode AmazonBrowserNode { get; set; }
        public string Barcode { get; set; }
        public bool IsBarcode { get; set; }
        public string BarcodeType { get; set; }
    }
}
