/*
 * Dialog that captures a link. Save stores the textbox text in Link and closes, and cancel empties
 * it, so Link stays empty unless the user saved.
 */
using myCollections.Data.Azur;
using System.Threading.Tasks;
using System.Windows;

namespace myCollections.Pages
{
    public partial class AddLink
    {
        public string Link
        {
            get => _link;
            set => _link = value;
        }

        private string _link = string.Empty;

        public AddLink()
        {
            InitializeComponent();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            _link = string.Empty;
            Close();
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            _link = TxtLink.Text;
            // The notification runs on a pool thread and is not awaited, so closing does not wait
            // for it.
            _ = Task.Run(() => new AzurDal().NotifyEvent("AddLink: " + _link));
            Close();
        }
    }
}
