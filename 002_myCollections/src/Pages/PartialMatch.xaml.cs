using myCollections.Data;
using myCollections.Utils.Enums;
using System.Collections.ObjectModel;
using System.Windows;

namespace myCollections.Pages
{
    /// <summary>The hits of a web search to choose from; SelectedLink stays empty when none is chosen.</summary>
    public partial class PartialMatch
    {
        public PartialMatch(Collection<PartialMatche> results, SitesProvider? provider)
        {
            InitializeComponent();
            Title = provider?.ToString();
            LstResults.ItemsSource = results;
        }

        public string SelectedLink { get; private set; } = string.Empty;

        private void cmdOk_Click(object sender, RoutedEventArgs e)
        {
            if (LstResults.SelectedItem is not PartialMatche match) return;
            SelectedLink = match.Link;
            Close();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            SelectedLink = string.Empty;
            Close();
        }
    }
}
