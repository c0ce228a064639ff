/*
 * Shows the About window with the app version in its title, and opens a clicked hyperlink's target
 * address through the shared URL helper.
 */
using System.Windows;
using myCollections.Utils;

namespace myCollections.Pages
{
    /// <summary>
    /// Logica di interazione per About.xaml
    /// </summary>
    public partial class About : MahApps.Metro.Controls.MetroWindow
    {
        public About()
        {
            InitializeComponent();
            Title = $"myCollections {Util.GetAppVersion()}";
        }

        private void hypMail_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose source is not a hyperlink are ignored.
            if (e.OriginalSource is not System.Windows.Documents.Hyperlink link) return;
            Util.OpenUrl(link.NavigateUri.ToString());
        }
    }
}
