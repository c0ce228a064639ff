/*
 * A WPF user control whose link, when clicked, converts its target URI to text and passes it to
 * Util.OpenUrl.
 */
using myCollections.Utils;
using System.Windows;
using System.Windows.Controls;

namespace myCollections.UserControls.Common
{
    public partial class UcBuyLink : UserControl
    {
        #region Constructors

        public UcBuyLink()
        {
            InitializeComponent();
        }

        #endregion

        #region Event-Trigger

        private void lnkToBuy_Click(object sender, RoutedEventArgs e)
        {
            // NavigateUri must be set on LnkToBuy, since ToString is called on it directly.
            string url = LnkToBuy.NavigateUri.ToString();
            Util.OpenUrl(url);
        }

        #endregion
    }
}
