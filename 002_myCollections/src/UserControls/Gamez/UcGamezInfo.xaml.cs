using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Pages;
using myCollections.Utils;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace myCollections.UserControls.Gamez
{
    /// <summary>
    /// The item's own fields, bound to CurrentEntity. Media, editor, platform, language and rating
    /// are typed names the editor saves through CommonServices.UpdateAsync; links are the
    /// ListBox's items. The other editors use it too, without the platform and the scan button,
    /// and each editor hides the boxes its kind does not store (language, original title).
    /// </summary>
    public partial class UcGamezInfo : UserControl
    {
        /// <summary>The Scan button, handled by the window (GameUpdate scans a barcode).</summary>
        public static readonly RoutedEvent CmdScanButtonEvent = EventManager.RegisterRoutedEvent(
            "CmdScanButton", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UcGamezInfo));

        public UcGamezInfo()
        {
            InitializeComponent();
        }

        public IMyCollectionsData CurrentEntity { get; set; }

        public void InitCombo()
        {
            CboRating.ItemsSource = Enumerable.Range(0, 6).ToList();
        }

        /// <summary>Shows CurrentEntity: the bound fields, the typed names and the links.</summary>
        public async Task Refresh()
        {
            var entity = CurrentEntity;
            if (entity == null) return;
            CboEditor.ItemsSource = (await Dal.GetInstance.GetPublishers(Dal.GetPublisherTable(entity.ObjectType)))
                .OfType<Publisher>().Select(item => item.Name).ToList();
            DataContext = entity;
            var language = (entity as MyCollectionsData)?.Language;
            CboMedia.Text = entity.Media?.Name;
            CboEditor.Text = entity.Publisher?.Name;
            CboPlatform.Text = entity.Platform?.Name;
            CboLanguage.Text = language?.DisplayName ?? language?.LongName ?? language?.ShortName;
            CboRating.Text = entity.MyRating?.ToString();
            LstLinks.Items.Clear();
            foreach (var link in entity.Links ?? [])
                LstLinks.Items.Add(link.Path);
        }

        private void btnScan_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CmdScanButtonEvent));
        }

        private void lstLinks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LstLinks.SelectedItem is string link)
                Util.OpenUrl(link);
        }

        private void mniAddLink_Click(object sender, RoutedEventArgs e)
        {
            var addLink = new AddLink();
            addLink.ShowDialog();
            if (!string.IsNullOrWhiteSpace(addLink.Link))
                LstLinks.Items.Add(addLink.Link.Trim());
        }

        private void mniDeleteLink_Click(object sender, RoutedEventArgs e)
        {
            if (LstLinks.SelectedItem != null)
                LstLinks.Items.Remove(LstLinks.SelectedItem);
        }
    }
}
