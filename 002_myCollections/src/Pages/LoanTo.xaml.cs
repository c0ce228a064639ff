using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Data.SqlLite;
using System.Windows;

namespace myCollections.Pages
{
    /// <summary>
    /// Lends the item to a friend (a new alias becomes a friend), or shows to whom it is lent:
    /// a lent item is lent again only once it is back.
    /// </summary>
    public partial class LoanTo
    {
        private readonly ThumbItem _item;

        public LoanTo(ThumbItem item)
        {
            InitializeComponent();
            _item = item;
            LblItem.Text = Title = item?.Name;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var loan = _item == null ? null : await LoanServices.Get(_item.Id);
            if (loan == null) return;
            LblLoan.Text = "Lent to " + loan.Friend?.Alias;
            LblFriend.Visibility = TxtFriend.Visibility = Ok.Visibility = Visibility.Collapsed;
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            if (_item != null && !string.IsNullOrWhiteSpace(TxtFriend.Text))
                LoanServices.Update(new Loan { ItemId = _item.Id }, TxtFriend.Text.Trim(), _item.EType);
            Close();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
