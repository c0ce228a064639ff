/*
 * Shows a news window and hands a clicked hyperlink's NavigateUri, as a string, to Util.OpenUrl.
 */
using System.Windows;
using System.Windows.Documents;
using MahApps.Metro.Controls;
using myCollections.Utils;

namespace myCollections.Pages
{
    public partial class NewsViewer : MetroWindow
    {
        public NewsViewer()
        {
            InitializeComponent();
        }

        private void HylLink_OnClick(object sender , RoutedEventArgs e)
        {
            // Only clicks whose original source is a Hyperlink are handled; any other source is
            // ignored.
            if (e.OriginalSource is Hyperlink clickedHyperlink)
            {
                Util.OpenUrl(clickedHyperlink.NavigateUri.ToString());
            }
        }
    }
}
