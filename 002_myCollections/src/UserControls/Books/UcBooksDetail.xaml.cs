/*
 * Shows one book's details by loading it through BookServices and filling labels and a link panel
 * from it. Construction or Refresh stores the id and starts an asynchronous load. When the loaded
 * item is a Books object, it becomes the DataContext, and Bind builds the genre text, the author
 * text, their tooltips and one hyperlink per link path. Clicking a hyperlink opens the path kept
 * on that link.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using System.Threading.Tasks;

namespace myCollections.UserControls.Books
{
    /// <summary>
    /// Interaction logic for UcBooksDetail.xaml
    /// </summary>
    public partial class UcBooksDetail : UserControl
    {
        /// <summary>
        /// The last item loaded by LoadItem, which Bind reads; it is null when the service returned
        /// nothing or a non-Books object.
        /// </summary>
        private Data.SqlLite.Books _objItem;

        public UcBooksDetail(string strId)
        {
            InitializeComponent();
            // Refresh is async void, so the constructor returns before the item has loaded.
            this.Refresh(strId);
        }

        public string Id { get; set; }

        public async void Refresh(string strId)
        {
            this.Id = strId;
            await LoadItem();
        }

        private async Task LoadItem()
        {
            // The `as` cast gives null for any result that is not Books, so such an item leaves
            // the control unchanged.
            _objItem = await new BookServices().GetItem(this.Id, true) as Data.SqlLite.Books;

            if (_objItem != null)
            {
                this.DataContext = _objItem;
                this.Bind();
            }
        }

        /// <summary>
        /// Fills the genre, author and link areas from _objItem; LoadItem calls it only after
        /// _objItem is non-null.
        /// </summary>
        private void Bind()
        {
            var objRtn = new StringBuilder();
            var objToolTip = new StringBuilder();
            var list = new List<string>();
            int intIndex = 0;

            foreach (Genre itm in _objItem.Genres)
            {
                // Drops null genres, blank names and repeated names, so genres "Sci-Fi", "Sci-Fi"
                // and "Horror" give the text "Sci-Fi Horror".
                if (itm != null &&!string.IsNullOrWhiteSpace(itm.DisplayName) &&! list.Contains(itm.DisplayName))
                {
                    objRtn.Append(itm.DisplayName);
                    objRtn.Append(' ');
                    objToolTip.Append(itm.DisplayName + Environment.NewLine);
                    list.Add(itm.DisplayName);
                }
            }

            TitleType.ToolTip = objToolTip.ToString().Trim();
            LblType.Text = objRtn.ToString().Trim();
            LblType.ToolTip = TitleType.ToolTip;

            objRtn = new StringBuilder();
            objToolTip = new StringBuilder();

            if (_objItem.Artists != null)
            {
                // Counts the artists that will be shown so that a separator goes only between
                // names: with A, B and C, the text is "A, B, C" with no trailing comma.
                int intCount = _objItem.Artists.Count(artist => !artist.IsOld);
                foreach (Artist itm in _objItem.Artists)
                {
                    if (!itm.IsOld)
                    {
                        objRtn.Append(itm.FirstName + " " + itm.LastName);
                        objToolTip.Append(itm.FirstName + " " + itm.LastName + Environment.NewLine);
                        intIndex = intIndex + 1;
                        if (intIndex < intCount) objRtn.Append(", ");
                    }
                }
            }

            TitleAuthor.ToolTip = objToolTip.ToString().Trim();
            LblAuthor.Text = objRtn.ToString().Trim();
            LblAuthor.ToolTip = objToolTip.ToString().Trim();

            // The panel is cleared first so that a later Refresh does not add the links a second
            // time.
            this.StcLink.Children.Clear();
            if (_objItem != null && _objItem.Links != null)
            {
                foreach (var itm in _objItem.Links)
                {
                    if (itm != null)
                    {
                        if (!string.IsNullOrWhiteSpace(itm.Path))
                        {
                            var tb = new TextBlock();
                            var hlk = new Hyperlink();
                            hlk.Click += link_Click;
                            // The path is stored in TargetName so that link_Click can read it back
                            // from the clicked Hyperlink.
                            hlk.TargetName = itm.Path;
                            hlk.Inlines.Add(itm.Path);
                            tb.Inlines.Add(hlk);
                            this.StcLink.Children.Add(tb);
                        }
                    }
                }
            }
        }

        private void link_Click(object sender, RoutedEventArgs e)
        {
            string strUrl = ((Hyperlink)sender).TargetName;
            Util.OpenUrl(strUrl);
        }
    }
}
