using myCollections.Data.SqlLite;
using myCollections.Pages;
using myCollections.Utils;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace myCollections.UserControls.Common
{
    /// <summary>
    /// One checkbox per genre of the item's kind, ticked for the item's own; the editors save the
    /// ticked ones.
    /// </summary>
    public partial class UcGenres : UserControl
    {
        public UcGenres()
        {
            InitializeComponent();
        }

        public IMyCollectionsData CurrentEntity { get; set; }

        public async Task Refresh()
        {
            var entity = CurrentEntity;
            if (entity == null) return;
            // These are the names of every genre for the entity's kind, taken as their ToString
            // text.
            var names = (await Util.GetService(entity.ObjectType).GetTypesName()).Cast<object>().Select(item => item.ToString()).ToList();
            // Own genres with blank names are dropped, so they never get a checkbox.
            var own = (entity.Genres ?? []).Select(item => item.DisplayName).Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
            // The window may have closed (and dropped the panel) during the fetch.
            if (RootPanel == null) return;
            RootPanel.Children.Clear();
            // Union keeps each name once, compared case-sensitively. Own genres missing from the
            // kind's list come after it and are ticked.
            foreach (var name in names.Union(own))
                AddCheckBox(name, own.Contains(name));
        }

        private void AddCheckBox(string name, bool isChecked)
        {
            // The font size is read when the box is created. Later changes to
            // GlobalSettings.FontSize do not restyle existing boxes.
            RootPanel.Children.Add(new CheckBox { Margin = new Thickness(5, 0, 0, 0), Content = name, IsChecked = isChecked, FontSize = GlobalSettings.FontSize });
        }

        private void addGenre_Click(object sender, RoutedEventArgs e)
        {
            var addLink = new AddLink();
            addLink.ShowDialog();
            var name = addLink.Link?.Trim();
            if (string.IsNullOrWhiteSpace(name) || RootPanel == null) return;
            // This is an exact, case-sensitive match. An existing box is ticked rather than added
            // again, and "rpg" next to "RPG" gets a box of its own.
            var box = RootPanel.Children.OfType<CheckBox>().FirstOrDefault(item => item.Content.ToString() == name);
            if (box != null) box.IsChecked = true;
            else AddCheckBox(name, true);
        }
    }
}
