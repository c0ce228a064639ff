using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using System.IO;
using System.Windows;

namespace myCollections.Pages
{
    /// <summary>Lists the layout themes ThemeServices finds; the chosen one becomes the games' theme.</summary>
    public partial class TvixThemeManager
    {
        public TvixThemeManager(Gamez entity, string xmlPath)
        {
            InitializeComponent();
            Title = entity?.Title;
            LstThemes.ItemsSource = ThemeServices.GetThemes();
            // A name that GetThemes does not list leaves the list with no selection.
            LstThemes.SelectedItem = Path.GetFileNameWithoutExtension(xmlPath);
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the saved theme keeps its value, and the dialog still closes
            // with true.
            if (LstThemes.SelectedItem is string theme)
                MySettings.TvixThemeGames = theme;
            DialogResult = true;
        }
    }
}
