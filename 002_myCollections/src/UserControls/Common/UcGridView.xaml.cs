/*
 * Drives a data grid that lists collection entries of any kind as ThumbItem rows, with menu and
 * command handlers that edit, open, delete, loan, refresh, export and tag the selected rows.
 * Column order and the last sort survive through settings: the constructor applies saved display
 * indexes, the reorder and sorting handlers write them back, and each new data context reapplies
 * the stored sort. When a data context arrives, the first row's entity type decides which columns
 * show, how the shared context menu is set up and which type and metadata checkboxes fill the
 * filter panels of the parent window. Deleting, copying and reacting to saves or updates is left
 * to ancestors, which receive bubbling routed events raised here. Awaited service calls in the
 * handlers resume on the UI thread, while the row refill in UpdateThumbItems uses
 * ConfigureAwait(false).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using myCollections.BL.Export.HTML;
using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Pages;
using myCollections.Utils;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using myCollections.BL.Export;
using myCollections.Data.SqlLite;

namespace myCollections.UserControls.Common
{
    using Books = Data.SqlLite.Books;
    using Gamez = Data.SqlLite.Gamez;
    /// <summary>
    /// Interaction logic for UcGridView.xaml
    /// </summary>
    public partial class UcGridView
    {
        /// <summary>
        /// Bubbling routed events let an ancestor react to grid actions without holding a reference
        /// to the grid. SaveEvent fires after an edit dialog returns true, after the genre dialog
        /// saves and after a loan is set back; its args carry no payload.
        /// </summary>
        public static readonly RoutedEvent SaveEvent = EventManager.RegisterRoutedEvent("Save_Event",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UcGridView));

        /// <summary>
        /// Raised by DeleteItem with the rows to remove placed in the args' Source, so the handler
        /// up the tree must read Source rather than the sender to know what to delete.
        /// </summary>
        public static readonly RoutedEvent DeleteEvent = EventManager.RegisterRoutedEvent("Delete_Event",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UcGridView));
        /// <summary>
        /// Raised by the web-update and clean actions right after the row refill is started, so
        /// listeners can run before every row holds its new values.
        /// </summary>
        public static readonly RoutedEvent UpdateEvent = EventManager.RegisterRoutedEvent("Update_Event",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UcGridView));
        /// <summary>
        /// Raised by the copy menu item with no payload; a listener has to read the selection
        /// itself.
        /// </summary>
        public static readonly RoutedEvent CopyEvent = EventManager.RegisterRoutedEvent("Copy_Event",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UcGridView));

        /// <summary>
        /// Host window, looked up on first use by the flyout buttons and AddCheckBox and then
        /// reused; in the constructor the control is not yet inside a window.
        /// </summary>
        private Window? _parentWindow;
        /// <summary>
        /// Fallback sort, applied on a new data context only when _gridSort is empty. The getter is
        /// private, so outside code can set it but not read it back.
        /// </summary>
        public SortDescriptionCollection FirstSort { private get; set; }
        /// <summary>
        /// Sort descriptions reapplied on every data-context change. The sorting handler clears it
        /// and stores the single column just clicked; the data-context handler appends the sort
        /// saved in settings before applying it.
        /// </summary>
        private readonly List<SortDescription> _gridSort = [];

        /// <summary>
        /// Restores the user's column layout. AllColumnOrders holds one string per column in
        /// declaration order, each the DisplayIndex that column had, as written by
        /// MainStack_ColumnReordered; for example ["2","0","1"] moves the first declared column to
        /// the third place. A non-numeric entry or an index out of range throws, and the catch then
        /// reports it with the earlier columns already moved and the rest left at their XAML
        /// position.
        /// </summary>
        public UcGridView()
        {
            try
            {
                InitializeComponent();
                if (GlobalSettings.AllColumnOrders == null) return;
                for (var i = 0; i < GlobalSettings.AllColumnOrders.Count; i++)
                {
                    // A blank entry leaves only that column where the XAML puts it; later entries
                    // are still applied.
                    if (string.IsNullOrWhiteSpace(GlobalSettings.AllColumnOrders[i])) continue;
                    var column = Convert.ToInt32(GlobalSettings.AllColumnOrders[i]);
                    MainStack.Columns[i].DisplayIndex = column;
                }
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
        }

        /// <summary>
        /// Acts only when exactly one row is selected, its container is generated as a DataGridRow
        /// and it holds a ThumbItem; with no or several rows selected nothing happens. The click
        /// position is not checked, so the selected row is used wherever in the grid the
        /// double-click lands.
        /// </summary>
        private void MainStack_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender == null) return;
            if (sender is not DataGrid dg) return;
            if (dg.SelectedItems is not { Count: 1 }) return;
            if (dg.ItemContainerGenerator.ContainerFromItem(dg.SelectedItem) is not DataGridRow row) return;
            if (row.Item is not ThumbItem thumbItem) return;

            // The setting picks the action: exactly "Launch" opens the item's file through the
            // open-selected handler, any other value opens the type-specific edit dialog.
            if (Data.SqlLite.MySettings.ItemDbClick == "Launch") mniOpenSelected_Click(sender, e);
            else UpdateItem(thumbItem);
        }

        /// <summary>
        /// Runs when the grid gets a new data context. Order matters: the sort is reset and
        /// reapplied first, even for an empty list, then the first row's entity type drives the
        /// filter panels, the context menu and the column visibility. A context that is not a
        /// CollectionViewSource, null included, is ignored entirely, and a null or empty list
        /// returns after the sort step without touching panels, menu or columns.
        /// </summary>
        private async void MainStack_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not CollectionViewSource collectionViewSource) return;
            // A source that is not an ObservableCollection of ThumbItem becomes null here and is
            // then treated like an empty list.
            var items = collectionViewSource.Source as ObservableCollection<ThumbItem>;
            // The column and direction saved by the sorting handler are appended, which makes
            // _gridSort non-empty so the next call uses it instead of FirstSort.
            _gridSort.Add(new SortDescription(Data.SqlLite.MySettings.MovieDatagridColumnOrder, Data.SqlLite.MySettings.MovieDatagridSortOrder));
            ClearSortDescriptionsOnItemsSourceChange();
            if (items == null || !items.Any()) return;
            var thumb = items[0];
            if (thumb == null) return;
            // ConfigureAwait(true) brings the menu and column changes below back onto the UI
            // thread, where WPF elements must be touched.
            await AddCheckBox(thumb.EType).ConfigureAwait(true);
            // The shared menu resource is set up in place for this entity type, so every row of
            // this grid shares the same menu state.
            var context = (ContextMenu)Resources["GenericMenu"];
            PagesCommonFunction.SetContextMenu(thumb.EType, context);

            // Columns are addressed by their fixed position in the XAML, so inserting or moving a
            // column there changes which one each case shows or hides. An entity type without a
            // case keeps whatever visibility the columns already have.
            switch (thumb.EType)
            {
                case Utils.Enums.EntityType.Apps:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Hidden;
                    MainStack.Columns[5].Visibility = Visibility.Hidden;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Hidden;
                    MainStack.Columns[13].Visibility = Visibility.Hidden;
                    MainStack.Columns[14].Visibility = Visibility.Hidden;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    MainStack.Columns[21].Visibility = Visibility.Hidden;
                    MainStack.Columns[22].Visibility = Visibility.Hidden;
                    break;
                case Utils.Enums.EntityType.Books:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Visible;
                    MainStack.Columns[5].Visibility = Visibility.Visible;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Hidden;
                    MainStack.Columns[13].Visibility = Visibility.Hidden;
                    MainStack.Columns[14].Visibility = Visibility.Hidden;
                    MainStack.Columns[20].Visibility = Visibility.Visible;
                    MainStack.Columns[21].Visibility = Visibility.Visible;
                    MainStack.Columns[22].Visibility = Visibility.Visible;
                    break;
                case Utils.Enums.EntityType.Games:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Hidden;
                    MainStack.Columns[5].Visibility = Visibility.Hidden;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Visible;
                    MainStack.Columns[9].Visibility = Visibility.Hidden;
                    MainStack.Columns[13].Visibility = Visibility.Hidden;
                    MainStack.Columns[14].Visibility = Visibility.Hidden;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    MainStack.Columns[21].Visibility = Visibility.Hidden;
                    MainStack.Columns[22].Visibility = Visibility.Hidden;
                    break;
                case Utils.Enums.EntityType.Movie:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Hidden;
                    MainStack.Columns[5].Visibility = Visibility.Hidden;
                    MainStack.Columns[6].Visibility = Visibility.Visible;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Visible;
                    MainStack.Columns[13].Visibility = Visibility.Visible;
                    MainStack.Columns[14].Visibility = Visibility.Visible;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    MainStack.Columns[21].Visibility = Visibility.Hidden;
                    MainStack.Columns[22].Visibility = Visibility.Hidden;
                    break;
                case Utils.Enums.EntityType.Music:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Visible;
                    MainStack.Columns[5].Visibility = Visibility.Hidden;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Hidden;
                    MainStack.Columns[13].Visibility = Visibility.Visible;
                    MainStack.Columns[14].Visibility = Visibility.Visible;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    MainStack.Columns[21].Visibility = Visibility.Hidden;
                    MainStack.Columns[22].Visibility = Visibility.Hidden;
                    break;
                case Utils.Enums.EntityType.Nds:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Hidden;
                    MainStack.Columns[5].Visibility = Visibility.Hidden;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Hidden;
                    MainStack.Columns[13].Visibility = Visibility.Visible;
                    MainStack.Columns[14].Visibility = Visibility.Visible;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    break;
                case Utils.Enums.EntityType.Series:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Hidden;
                    MainStack.Columns[5].Visibility = Visibility.Visible;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Visible;
                    MainStack.Columns[13].Visibility = Visibility.Visible;
                    MainStack.Columns[14].Visibility = Visibility.Visible;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    MainStack.Columns[21].Visibility = Visibility.Hidden;
                    MainStack.Columns[22].Visibility = Visibility.Hidden;
                    break;
                case Utils.Enums.EntityType.XXX:
                    MainStack.Columns[3].Visibility = Visibility.Hidden;
                    MainStack.Columns[4].Visibility = Visibility.Hidden;
                    MainStack.Columns[5].Visibility = Visibility.Hidden;
                    MainStack.Columns[6].Visibility = Visibility.Hidden;
                    MainStack.Columns[7].Visibility = Visibility.Hidden;
                    MainStack.Columns[9].Visibility = Visibility.Visible;
                    MainStack.Columns[13].Visibility = Visibility.Visible;
                    MainStack.Columns[14].Visibility = Visibility.Visible;
                    MainStack.Columns[20].Visibility = Visibility.Hidden;
                    MainStack.Columns[21].Visibility = Visibility.Hidden;
                    MainStack.Columns[22].Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Opens the edit dialog matching the row's entity type and waits for it modally; most
        /// dialogs load their item themselves from ItemsId, while the artist dialog receives an
        /// entity fetched by id first. Only a dialog result of true raises SaveEvent, so cancelling
        /// or closing leaves the grid alone. A null row or a type without a case does nothing.
        /// Being async void, callers return before an awaited step finishes and cannot see its
        /// errors; the catch here reports them.
        /// </summary>
        private async void UpdateItem(ThumbItem thumbItem)
        {
            try
            {
                bool? saved = false;
                if (thumbItem != null)
                {
                    switch (thumbItem.EType)
                    {
                        case Utils.Enums.EntityType.Apps:
                            var objAppsDetails = new AppsUpdate { ItemsId = thumbItem.Id };
                            saved = objAppsDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Artist:
                            // Resumes on the UI thread, which the window built next needs.
                            var artist = await ArtistServices.GetById(thumbItem.Id).ConfigureAwait(true);
                            var artistDetail = new ArtistDetail(artist, Utils.Enums.EntityType.Artist);
                            saved = artistDetail.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Books:
                            // The book dialog also gets the row itself as FallbackThumb alongside
                            // the id.
                            var objBookDetails = new BookUpdate { ItemsId = thumbItem.Id, FallbackThumb = thumbItem };
                            saved = objBookDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Games:
                            var objGameDetails = new GameUpdate { ItemsId = thumbItem.Id };
                            saved = objGameDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Movie:
                            var objMovieDetails = new MovieUpdate { ItemsId = thumbItem.Id };
                            saved = objMovieDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Music:
                            var objMusicDetails = new MusicUpdate { ItemsId = thumbItem.Id };
                            saved = objMusicDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Nds:
                            var objNdsDetails = new NdsUpdate { ItemsId = thumbItem.Id };
                            saved = objNdsDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.Series:
                            var objSerieDetails = new SerieUpdate { ItemsId = thumbItem.Id };
                            saved = objSerieDetails.ShowDialog();
                            break;
                        case Utils.Enums.EntityType.XXX:
                            var objXxxDetails = new XxxUpdate { ItemsId = thumbItem.Id };
                            saved = objXxxDetails.ShowDialog();
                            break;
                    }

                    // ShowDialog returns bool?, so comparing with true treats false and null alike
                    // as not saved.
                    if (saved == true)
                    {
                        var argsSave = new RoutedEventArgs(SaveEvent);
                        RaiseEvent(argsSave);
                    }
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// Refreshes rows in place from storage after a bulk action. For each row it loads the
        /// entity by id through the matching service, copies its fields with the FillThumbItem
        /// overload for that type and disposes the entity when the using scope ends. The as casts
        /// give null for an unexpected type, and each overload returns early on a null entity,
        /// leaving that row unchanged. Rows are handled one after another, and
        /// ConfigureAwait(false) lets the continuations, including the copies into the rows, run
        /// off the UI thread.
        /// </summary>
        private static async void UpdateThumbItems(IEnumerable<ThumbItem> items)
        {
            foreach (var item in items)
                switch (item.EType)
                {
                    case Utils.Enums.EntityType.Apps:
                        {
                            using Apps? obj = await new AppServices().GetItem(item.Id, true).ConfigureAwait(false) as Apps;
                            FillThumbItem(item, obj);
                            break;
                        }
                    case Utils.Enums.EntityType.Books:
                        {
                            using Books? obj = await new BookServices().GetItem(item.Id, true).ConfigureAwait(false) as Books;
                            FillThumbItem(item, obj);
                            break;
                        }
                    case Utils.Enums.EntityType.Games:
                        {
                            using Gamez? obj = await new GameServices().GetItem(item.Id, true).ConfigureAwait(false) as Gamez;
                            FillThumbItem(item, obj);
                            break;
                        }
                    case Utils.Enums.EntityType.Movie:
                        {
                            using Movie? obj = await new MovieServices().GetItem(item.Id, true).ConfigureAwait(false) as Movie;
                            FillThumbItem(item, obj);
                            break;
                        }
                    case Utils.Enums.EntityType.Music:
                        {
                            using Music? obj = await new MusicServices().GetItem(item.Id, true).ConfigureAwait(false) as Music;
                            FillThumbItem(item, obj);
                            break;
                        }
                    case Utils.Enums.EntityType.Nds:
                        {
                            using Nds? obj = await new NdsServices().GetItem(item.Id, true).ConfigureAwait(false) as Nds;
                            FillThumbItem(item, obj);
                            break;
                        }
                    case Utils.Enums.EntityType.Series:
                        using (SeriesSeason? obj =
                                     await new SerieServices().GetItem(item.Id, true).ConfigureAwait(false) as
                                         SeriesSeason)
                        {
                            FillThumbItem(item, obj);
                        }
                        break;
                    case Utils.Enums.EntityType.XXX:
                        {
                            using XXX? obj = await new XxxServices().GetItem(item.Id, true).ConfigureAwait(false) as XXX;
                            FillThumbItem(item, obj);
                            break;
                        }
                }
        }

        /// <summary>
        /// Copies a stored app's display fields onto its row; a null entity leaves the row
        /// untouched. With no stored cover, a cover generated from the title is shown and HasCover
        /// is set false. Media is copied only when the entity has one, so otherwise the row keeps
        /// its previous media name.
        /// </summary>
        private static void FillThumbItem(ThumbItem thumbItem, Apps? item)
        {
            if (item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            // A missing rating stays null; any other value is converted to double, so a stored 4
            // becomes 4.0. The null branch is written as int? but becomes a null double? in the
            // conditional.
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
        }

        /// <summary>
        /// Same field copy as for apps, plus the first linked artist written as FirstName, a space
        /// and LastName, or an empty string when the book has none. Artist is overwritten every
        /// time, so an old name never lingers. A null row or book returns at once.
        /// </summary>
        private static void FillThumbItem(ThumbItem? thumbItem, Books? item)
        {
            if (thumbItem == null || item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
            // Only the first artist in the collection's order is shown; any further authors are
            // left out of the row.
            var artist = item.Artists.Select(items => items).FirstOrDefault();
            var text = string.Empty;
            if (artist != null)
                text = artist.FirstName + " " + artist.LastName;
            thumbItem.Artist = text;
        }

        /// <summary>
        /// Copies a stored game onto its row with the shared field set; no artist, runtime, genre
        /// or rating-from-web fields are copied for games.
        /// </summary>
        private static void FillThumbItem(ThumbItem thumbItem, Gamez? item)
        {
            if (item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
        }

        /// <summary>
        /// Copies a stored movie onto its row and derives a public rating from its two score
        /// strings, besides the shared fields, NumId, OriginalTitle and Runtime.
        /// </summary>
        private static void FillThumbItem(ThumbItem? thumbItem, Movie? item)
        {
            if (item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.NumId = item.NumId;
            thumbItem.Name = item.Title;
            thumbItem.OriginalTitle = item.OriginalTitle;
            // -1 marks a score as absent; only values of zero or more count in the choice below. A
            // blank string keeps the -1.
            double? publicRating = default;
            double imdb = -1;
            double allocine = -1;
            // This score is read with French number rules, so a comma is the decimal mark: "3,5"
            // gives 3.5.
            if (!string.IsNullOrWhiteSpace(item.AlloCine))
                _ = double.TryParse(item.AlloCine, NumberStyles.Float, new CultureInfo("fr-FR"), out allocine);
            // This score is parsed with the current culture's number rules.
            if (!string.IsNullOrWhiteSpace(item.Imdb)) _ = double.TryParse(item.Imdb, out imdb);
            // Both present gives their plain mean, one present gives that one, none leaves null.
            // Example: Imdb "7" and AlloCine "4,0" give (7 + 4) / 2 = 5.5; Imdb "7" with a blank
            // AlloCine gives 7.
            if (imdb >= 0 && allocine >= 0)
                publicRating = (imdb + allocine) / 2;
            else if (imdb >= 0) publicRating = imdb;
            else if (allocine >= 0) publicRating = allocine;
            if (publicRating.HasValue) thumbItem.PublicRating = publicRating;
            else thumbItem.PublicRating = default;
            // RealPublicRating always receives the computed value, null included.
            thumbItem.RealPublicRating = publicRating;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Runtime = item.Runtime;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
        }

        /// <summary>
        /// Copies a stored music entry. Its description comes from Comments rather than
        /// Description, its genres become one comma-joined string and its first artist is shown as
        /// FirstName, a space and LastName, or empty when there is none.
        /// </summary>
        private static void FillThumbItem(ThumbItem thumbItem, Music? item)
        {
            if (item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Comments;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Runtime = item.Runtime;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
            var artist = item.Artists.Select(items => items).FirstOrDefault();
            var text = string.Empty;
            if (artist != null)
                text = artist.FirstName + " " + artist.LastName;
            // Duplicate display names are dropped before joining, keeping first-seen order: genres
            // Rock, Pop, Rock give "Rock,Pop".
            thumbItem.Type = string.Join(",", item.Genres.Select(x => x.DisplayName).Distinct().ToList());
            thumbItem.Artist = text;
        }

        /// <summary>
        /// Copies a stored Nds entry with the shared field set and nothing type-specific.
        /// </summary>
        private static void FillThumbItem(ThumbItem thumbItem, Nds? item)
        {
            if (item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
        }

        /// <summary>
        /// Copies a stored series season onto its row, runtime included, with the same cover
        /// fallback and rating conversion as the other types.
        /// </summary>
        private static void FillThumbItem(ThumbItem thumbItem, SeriesSeason? item)
        {
            if (item == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            thumbItem.Name = item.Title + " - s" + item.Season?.ToString(CultureInfo.InvariantCulture);
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Runtime = item.Runtime;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
        }
        /// <summary>
        /// Copies a stored XXX entry, runtime included; returns at once when either the row or the
        /// entry is null.
        /// </summary>
        private static void FillThumbItem(ThumbItem thumbItem, XXX? item)
        {
            if (item == null || thumbItem == null) return;
            thumbItem.Added = item.AddedDate;
            thumbItem.Cover = item.Cover;
            thumbItem.Deleted = item.IsDeleted;
            thumbItem.Description = item.Description;
            if (item.Cover != null) thumbItem.HasCover = true;
            else
            {
                thumbItem.Cover = Util.CreateCover(item.Title);
                thumbItem.HasCover = false;
            }

            thumbItem.IsComplete = item.IsComplete;
            if (item.Media != null) thumbItem.Media = item.Media.Name;
            thumbItem.Name = item.Title;
            thumbItem.MyRating = item.MyRating == null
                ? default(int?)
                : Convert.ToDouble(item.MyRating);
            thumbItem.ReleaseDate = item.ReleaseDate;
            thumbItem.Runtime = item.Runtime;
            thumbItem.Seen = item.Watched;
            thumbItem.ToBeDeleted = item.ToBeDeleted;
            thumbItem.ToBuy = item.IsWhish;
            thumbItem.ToWatch = item.ToWatch;
        }
        /// <summary>
        /// Hands deletion to an ancestor: the list given here travels as the args' Source. Callers
        /// pass either the grid's live SelectedItems or a new one-element list of ThumbItem.
        /// </summary>
        private void DeleteItem(IList toDelete)
        {
            // Create the event
            var args = new RoutedEventArgs(DeleteEvent)
            {
                Source = toDelete
            };

            // Raise the event
            RaiseEvent(args);
        }

        /// <summary>
        /// Resets sorting after the items source changes, then re-adds each description from
        /// _gridSort, or from FirstSort when _gridSort is empty, and sets the header arrow on every
        /// column whose SortMemberPath equals that description's property. A description whose
        /// property matches no column still sorts the view but shows no arrow.
        /// </summary>
        private void ClearSortDescriptionsOnItemsSourceChange()
        {
            // Clear any sort descriptions in the items source
            MainStack.Items.SortDescriptions.Clear();

            // Clear any column header sort direction hints
            if (MainStack.Columns != null)
                foreach (DataGridColumn column in MainStack.Columns)
                {
                    column.SortDirection = null;
                }

            // _gridSort can hold several descriptions, since the data-context handler appends to
            // it; they are added in order, so the earliest one is the primary sort key.
            if (_gridSort != null && _gridSort.Any())
            {
                foreach (var sd in _gridSort)
                {
                    MainStack.Items.SortDescriptions.Add(sd);
                    foreach (var column in MainStack.Columns.Where(col => col.SortMemberPath == sd.PropertyName))
                    {
                        column.SortDirection = sd.Direction;
                    }
                }
            }
            else if (FirstSort != null && FirstSort.Any())
            {
                foreach (var sd in FirstSort)
                {
                    MainStack.Items.SortDescriptions.Add(sd);
                    foreach (var column in MainStack.Columns.Where(col => col.SortMemberPath == sd.PropertyName))
                    {
                        column.SortDirection = sd.Direction;
                    }
                }
            }
        }

        /// <summary>
        /// Records the click before the grid sorts. The next direction comes from the column's
        /// current one: none or descending becomes ascending, ascending becomes descending, so a
        /// second click on a Name column sorted ascending stores Name descending. The result
        /// replaces _gridSort and is written to settings, which the data-context handler reads
        /// back. e.Handled is not set, so the grid still performs its own sort.
        /// </summary>
        private void MainStack_OnSorting(object sender, DataGridSortingEventArgs e)
        {
            _gridSort.Clear();
            if (e.Column.SortDirection == null ||
                e.Column.SortDirection == ListSortDirection.Descending)
            {
                _gridSort.Add(new SortDescription(e.Column.SortMemberPath, ListSortDirection.Ascending));
                Data.SqlLite.MySettings.MovieDatagridSortOrder = ListSortDirection.Ascending;
                Data.SqlLite.MySettings.MovieDatagridColumnOrder = e.Column.SortMemberPath;
            }
            else if (e.Column.SortDirection == ListSortDirection.Ascending)
            {
                _gridSort.Add(new SortDescription(e.Column.SortMemberPath, ListSortDirection.Descending));
                Data.SqlLite.MySettings.MovieDatagridSortOrder = ListSortDirection.Descending;
                Data.SqlLite.MySettings.MovieDatagridColumnOrder = e.Column.SortMemberPath;
            }
        }

        /// <summary>
        /// Opens the selected row's file. OpenFile returns a message when it cannot open it; an
        /// empty or whitespace result means success and shows nothing. A Win32Exception is reported
        /// with logToAzur false, any other exception with the default true.
        /// </summary>
        private async void mniOpenSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = MainStack.SelectedItem as ThumbItem;
                // Resumes on the UI thread because a dialog on the parent window may follow.
                var results = await CommonServices.OpenFile(item).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(results)) return;
                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                if (parent != null)
                    await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!, results).ConfigureAwait(true);
#pragma warning restore CA1416
            }
            catch (Win32Exception ex)
            {
                CatchException(ex, string.Empty, false);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// UpdateItem catches its own errors; this try only covers the part of it that runs before
        /// its first await.
        /// </summary>
        private void mniManualUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateItem(MainStack.SelectedItem as ThumbItem);
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
        }

        /// <summary>
        /// The rows are refilled from the stored items once the look-up has run. UpdateThumbItems
        /// is async void, so each row shows its new values as they are copied in.
        /// </summary>
        private async void mniUpdateSelected_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            // The selection is copied before the await so the refill works on the same rows even
            // if the user changes the selection meanwhile.
            var itemsToUpdate = MainStack.SelectedItems.Cast<ThumbItem>().ToList();

            await CommonServices.UpdateFromWeb(itemsToUpdate, GlobalSettings.FastSearch).ConfigureAwait(true);

            // UpdateEvent is raised and the cursor reset as soon as this refill has started, not
            // after it ends.
            UpdateThumbItems(itemsToUpdate);
            // Create the event
            var args = new RoutedEventArgs(UpdateEvent);
            // Raise the event
            RaiseEvent(args);

            Cursor = null;
        }

        /// <summary>
        /// Cleans the selected entries through CommonServices, then refills the rows and raises
        /// UpdateEvent. SetClean receives the live selection, while the refill uses a copy of the
        /// selection as it stands after the await.
        /// </summary>
        private async void mniCleanSelected_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;

            await CommonServices.SetClean(MainStack.SelectedItems, GlobalSettings.FastSearch).ConfigureAwait(true);
            UpdateThumbItems(MainStack.SelectedItems.Cast<ThumbItem>().ToList());
            // Create the event
            var args = new RoutedEventArgs(UpdateEvent);
            // Raise the event
            RaiseEvent(args);

            Cursor = null;
        }

        private void mniDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            DeleteItem(MainStack.SelectedItems);
        }

        /// <summary>
        /// Marks the live selection for deletion; the wait cursor stays until the service finishes.
        /// No event is raised and no row is refilled here.
        /// </summary>
        private async void mniMarkToDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            await CommonServices.SetToBeDeleted(MainStack.SelectedItems).ConfigureAwait(true);
            Cursor = null;
        }

        /// <summary>
        /// SetCompleteFalse is not awaited, so the wait cursor is reset as soon as the call
        /// returns.
        /// </summary>
        private void mniCompleteFalse_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            CommonServices.SetCompleteFalse(MainStack.SelectedItems);
            Cursor = null;
        }

        /// <summary>
        /// Opens the genre dialog for the whole selection, using the first selected row's entity
        /// type for all of them; an empty selection does nothing.
        /// </summary>
        private void mniSetGenre_Click(object sender, RoutedEventArgs e)
        {
            if (MainStack.SelectedItems.Count <= 0) return;
            var objThumbItem = (ThumbItem)MainStack.SelectedItems[0];
            var type = objThumbItem.EType;

            // The selection is passed live, not copied. A save reloads the items, so the genre
            // filter reads their new genres.
            var cat = new SetTypes(MainStack.SelectedItems, type);
            if (cat.ShowDialog() == true) RaiseEvent(new RoutedEventArgs(SaveEvent));
        }

        /// <summary>
        /// Opens the loan window for SelectedItem, which is null when nothing is selected; Show
        /// returns at once, so the wait cursor only covers creating the window.
        /// </summary>
        private void mniLoanTo_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            var thumbitem = MainStack.SelectedItem as ThumbItem;
            var loan = new LoanTo(thumbitem);
            loan.Show(); // non modal
            Cursor = null;
        }

        private void mniCopyTo_OnClick(object sender, RoutedEventArgs e)
        {
            // Create the event
            var args = new RoutedEventArgs(CopyEvent);
            // Raise the event
            RaiseEvent(args);
        }

        /// <summary>
        /// Sends the first selected row to a connected e-book reader. A null reader shows the
        /// not-connected message; otherwise CopyToReader's bool picks the done or the failure
        /// message. A first selected item that is not a ThumbItem is skipped without a message. The
        /// cursor is reset after the catch, so it also resets when an exception was reported.
        /// </summary>
        private async void mniSendKindle_OnClick(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            try
            {
                var reader = EBookReaderServices.GetReader();

                if (reader != null)
                {
                    if (MainStack.SelectedItems[0] is ThumbItem thumb)
                    {
                        var results = await EBookReaderServices.CopyToReader(reader, thumb.Id).ConfigureAwait(true);
                        if (results)
                        {
                            var parent = Util.TryFindParent<MetroWindow>(this);
                            if (parent != null)
                                await DialogManager.ShowMessageAsync(parent,
                                    System.Windows.Application.Current.Resources["Done"].ToString()!,
                                    thumb.Name + " " +
                                    System.Windows.Application.Current.Resources["IsNowAvailableOnYourKindle"]
                                    ?.ToString()).ConfigureAwait(true);
                        }
                        else
                        {
                            var parent = Util.TryFindParent<MetroWindow>(this);
                            if (parent != null)
                                await DialogManager.ShowMessageAsync(parent,
                                    System.Windows.Application.Current.Resources["Sorry"]
                                    .ToString()!,
                                    System.Windows.Application.Current.Resources["CantCopyToTheKindle"]
                                    .ToString()!).ConfigureAwait(true);
                        }
                    }
                }
                else
                {
                    var parent = Util.TryFindParent<MetroWindow>(this);
                    if (parent != null)
                        await DialogManager.ShowMessageAsync(parent,
                            System.Windows.Application.Current.Resources["Sorry"]
                            .ToString()!, 
                            System.Windows.Application.Current.Resources["KindleIsNotConnected"]
                            .ToString()!).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
            Cursor = null;
        }

        /// <summary>
        /// Builds layout files for each selected row through ThemeServices, one at a time. Each
        /// non-empty result counts as a success and becomes validPath, so the message names the
        /// last successful path: with three rows where two succeed it reads "2 layout generated in"
        /// followed by the second success's path. No success at all shows the failure message.
        /// </summary>
        private async void mniGenerateTvix_Click(object sender, RoutedEventArgs e)
        {
            string strTvixOutput;
            Cursor = Cursors.Wait;
            var count = 0;
            var results = string.Empty;
            var validPath = string.Empty;
#pragma warning disable CA1416
            // When TvixInFolder converts to true the output path is passed empty; otherwise the
            // configured TvixOutput is used.
            if (Convert.ToBoolean(Data.SqlLite.MySettings.TvixInFolder)) strTvixOutput = string.Empty;
            else strTvixOutput = Data.SqlLite.MySettings.TvixOutput;
#pragma warning restore CA1416
            var thumbs = MainStack.SelectedItems.Cast<ThumbItem>().ToList();

            foreach (var item in thumbs)
            {
                results = await ThemeServices.CreateFiles(item.Id, strTvixOutput, item.EType).ConfigureAwait(true);

                if (string.IsNullOrWhiteSpace(results)) continue;
                validPath = results;
                count++;
            }
            if (!string.IsNullOrWhiteSpace(validPath))
            {
                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                if (parent != null)
                    await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"].ToString()!,
                        count.ToString(CultureInfo.InvariantCulture) + " layout generated in "
                        + validPath).ConfigureAwait(true);
#pragma warning restore CA1416
            }
            else
            {
                var parent = Util.TryFindParent<MetroWindow>(this);
                if (parent != null)
                    await DialogManager.ShowMessageAsync(parent,
                        System.Windows.Application.Current.Resources["Sorry"]
                        .ToString()!,
                        "No layout generated, please verify info in Options -> Template Mnaager or contact support").ConfigureAwait(true);
            }

            Cursor = null;
        }

        /// <summary>
        /// Sets the selected row back from loan, raises SaveEvent so an ancestor can reload, then
        /// shows the count SetBackLoan returned. Nothing happens without a selected row.
        /// </summary>
        private async void mniSetBack_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            var thumbitem = MainStack.SelectedItem as ThumbItem;
            if (thumbitem != null)
            {
                // The single id goes in a one-element collection; a returned 1 is shown as "1 item
                // are back from loan".
                var intResults = await LoanServices.SetBackLoan(new Collection<string> { thumbitem.Id }).ConfigureAwait(true);
                // Create the event
                var args = new RoutedEventArgs(SaveEvent);
                // Raise the event
                RaiseEvent(args);
                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                if (parent != null)
                    await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"].ToString()!, intResults.ToString(CultureInfo.InvariantCulture) + " item are back from loan").ConfigureAwait(true);
#pragma warning restore CA1416
            }

            Cursor = null;
        }

        /// <summary>
        /// Shows the same non-modal loan window as the loan menu item, for the selected row.
        /// </summary>
        private void mniLoanInfo_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            var thumbitem = MainStack.SelectedItem as ThumbItem;
            var loan = new LoanTo(thumbitem);
            loan.Show(); // non modal
            Cursor = null;
        }

        /// <summary>
        /// Flags the live selection as to-watch; no event is raised and rows are not refilled.
        /// </summary>
        private async void mniToWatch_OnClick(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            await CommonServices.SetToWatch(MainStack.SelectedItems).ConfigureAwait(true);
            Cursor = null;
        }

        /// <summary>
        /// Flags the live selection as watched; no event is raised and rows are not refilled.
        /// </summary>
        private async void mniSeen_OnClick(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            await CommonServices.SetWatched(MainStack.SelectedItems).ConfigureAwait(true);
            Cursor = null;
        }

        /// <summary>
        /// Edit command handler. A parameter whose exact runtime type is ThumbItem is edited; a
        /// derived type or any other object is ignored. No parameter falls back to the selected
        /// row, which may be null, in which case UpdateItem does nothing.
        /// </summary>
        private void OnEdit(object sender, ExecutedRoutedEventArgs args)
        {
            if (args != null)
            {
                if (args.Parameter != null)
                {
                    if (args.Parameter.GetType() == typeof(ThumbItem))
                    {
                        var thumbItem = args.Parameter as ThumbItem;
                        UpdateItem(thumbItem);
                    }
                }
                else
                {
                    UpdateItem(MainStack.SelectedItem as ThumbItem);
                }
            }
        }

        /// <summary>
        /// Play command handler with the same parameter rule as OnEdit: an exact ThumbItem is
        /// opened, a null parameter opens the selected row, anything else is ignored. A non-empty
        /// message from OpenFile is shown in a dialog, and a Win32Exception is logged with
        /// logToAzur false.
        /// </summary>
        private async void OnPlay(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (args != null)
                {
                    if (args.Parameter != null)
                    {
                        if (args.Parameter.GetType() == typeof(ThumbItem))
                        {
                            var item = args.Parameter as ThumbItem;
                            var results = await CommonServices.OpenFile(item).ConfigureAwait(true);
                            if (!string.IsNullOrWhiteSpace(results))
                            {
                                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                                if (parent != null)
                                    await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!,
                                        results).ConfigureAwait(true);
#pragma warning restore CA1416
                            }
                        }
                    }
                    else
                    {
                        var results = await CommonServices.OpenFile(MainStack.SelectedItem as ThumbItem).ConfigureAwait(true);
                        if (!string.IsNullOrWhiteSpace(results))
                        {
                            var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                            if (parent != null)
                                await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!
                                    , results).ConfigureAwait(true);
#pragma warning restore CA1416
                        }
                    }
                }
            }
            catch (Win32Exception ex)
            {
                CatchException(ex, string.Empty, false);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// Delete command handler; both paths wrap one row in a new list, so DeleteEvent's Source
        /// is never the live selection from here. With no parameter the list holds SelectedItem,
        /// which can be null.
        /// </summary>
        private void OnDelete(object sender, ExecutedRoutedEventArgs args)
        {
            if (args != null)
            {
                if (args.Parameter != null)
                {
                    if (args.Parameter.GetType() == typeof(ThumbItem))
                    {
                        var thumbItem = args.Parameter as ThumbItem;
                        DeleteItem(new List<ThumbItem> { thumbItem });
                    }
                }
                else
                {
                    var items = new List<ThumbItem>();
                    items.Add(MainStack.SelectedItem as ThumbItem);
                    DeleteItem(items);
                }
            }
        }

        /// <summary>
        /// Trailer command handler. For games, movies, Nds entries and series it loads the stored
        /// entity and looks for a resource whose type name equals the Trailer enum's name. A
        /// trailer with a Value opens in an IEBrowser window built from the link and Value as a
        /// string; one without a Value opens its link through Util.OpenUrl. Other types, a missing
        /// entity or no trailer show the no-trailer text; a null parameter or one of another type
        /// shows the movies-only text.
        /// </summary>
        private async void OnTrailer(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (args != null)
                {
                    if (args.Parameter != null)
                    {
                        if (args.Parameter.GetType() == typeof(ThumbItem))
                        {
                            if (args.Parameter is ThumbItem item)
                            {
                                // Stays null for entity types with no loader below, which leads to
                                // the no-trailer message.
                                IMyCollectionsData entity = null;
                                switch (item.EType)
                                {
                                    case Utils.Enums.EntityType.Games:
                                        entity = await new GameServices().GetItem(item.Id, true)
                                            .ConfigureAwait(true) as Gamez;
                                        break;
                                    case Utils.Enums.EntityType.Movie:
                                        entity = await new MovieServices().GetItem(item.Id, true).ConfigureAwait(true) as Movie;
                                        break;
                                    case Utils.Enums.EntityType.Nds:
                                        entity = await new NdsServices().GetItem(item.Id, true).ConfigureAwait(true) as Nds;
                                        break;
                                    case Utils.Enums.EntityType.Series:
                                        entity = await new SerieServices().GetItem(item.Id, true).ConfigureAwait(true) as SeriesSeason;
                                        break;
                                    case Utils.Enums.EntityType.Apps:
                                    case Utils.Enums.EntityType.All:
                                    case Utils.Enums.EntityType.Artist:
                                    case Utils.Enums.EntityType.Books:
                                    case Utils.Enums.EntityType.XXX:
                                    default:
                                        break;
                                }

                                if (entity != null)
                                {
                                    // Only the first matching resource is used; names are compared
                                    // with the enum's ToString text, exactly and case-sensitively.
                                    var trailer =
                                        entity.Ressources.FirstOrDefault(x =>
                                            x.ResourcesType.Name == Utils.Enums.RessourceType.Trailer.ToString());
                                    if (trailer != null)
                                    {
                                        if (trailer.Value != null)
                                        {
                                            var browser = new IEBrowser(trailer.Link, Util.GetString(trailer.Value));
                                            browser.Show();
                                        }
                                        else
                                            Util.OpenUrl(trailer.Link);
                                    }
                                    else
                                    {
                                        var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                                        if (parent != null)
                                            await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!,
                                            "We don't have trailer for this, try to update it").ConfigureAwait(true);
#pragma warning restore CA1416
                                    }
                                }
                                else
                                {
                                    var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                                    if (parent != null)
                                        await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!,
                                        "We don't have trailer for this, try to update it").ConfigureAwait(true);
#pragma warning restore CA1416
                                }
                            }
                            else
                            {
                                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                                if (parent != null)
                                    await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!,
                                        "Trailers are available for movies only").ConfigureAwait(true);
#pragma warning restore CA1416
                            }
                        }
                        else
                        {
                            var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                            if (parent != null)
                                await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!,
                                    "Trailers are available for movies only").ConfigureAwait(true);
#pragma warning restore CA1416
                        }
                    }
                    else
                    {
                        var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                        if (parent != null)
                            await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!,
                                "Trailers are available for movies only").ConfigureAwait(true);
#pragma warning restore CA1416
                    }
                }
                else
                {
                    var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                    if (parent != null)
                        await DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"].ToString()!, "Trailers are available for movies only").ConfigureAwait(true);
#pragma warning restore CA1416
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// Shared error path: a null param becomes empty, the exception is logged with logToAzur
        /// passed through to Util.LogException, then its message is shown in a dialog on the parent
        /// MetroWindow. The dialog task is not awaited, so callers carry on at once; with no
        /// MetroWindow ancestor only the log happens.
        /// </summary>
        private void CatchException(Exception ex, string param = "", bool logToAzur = true)
        {
            param ??= string.Empty;
            Util.LogException(ex, param, logToAzur);
            var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
            if (parent != null)
                DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Sorry"]
                .ToString()!, ex.Message);
#pragma warning restore CA1416
        }
        /// <summary>
        /// Saves the layout after a column drag as one DisplayIndex string per column in
        /// declaration order, the format the constructor reads back. Example: with columns A, B, C,
        /// dragging C to the front stores ["1","2","0"].
        /// </summary>
        private void MainStack_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            var colOrder = new List<string>();
            foreach (DataGridColumn col in MainStack.Columns)
            {
                colOrder.Add(col.DisplayIndex.ToString());
            }
            GlobalSettings.AllColumnOrders = colOrder;
        }

        /// <summary>
        /// Toggles the genre flyout declared in the host window, found by name; if no Flyout has
        /// that name nothing happens.
        /// </summary>
        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            _parentWindow ??= Window.GetWindow(this);
            const string tagName = "FlyoutGenre";
            if (_parentWindow.FindName(tagName) is not Flyout flyoutElement) return;
            flyoutElement.IsOpen = !flyoutElement.IsOpen;
        }

        /// <summary>
        /// Toggles the metadata flyout of the host window by name, in the same way as the genre
        /// button.
        /// </summary>
        private void btnMetaData_Click(object sender, RoutedEventArgs e)
        {
            _parentWindow ??= Window.GetWindow(this);
            const string tagName = "FlyoutMetaData";
            if (_parentWindow.FindName(tagName) is not Flyout flyoutElement) return;
            flyoutElement.IsOpen = !flyoutElement.IsOpen;
        }

        /// <summary>
        /// Toggles the series flyout of the host window by name, in the same way as the genre
        /// button.
        /// </summary>
        private void btnSeries_Click(object sender, RoutedEventArgs e)
        {
            _parentWindow ??= Window.GetWindow(this);
            const string tagName = "FlyoutSeries";
            if (_parentWindow.FindName(tagName) is not Flyout flyoutElement) return;
            flyoutElement.IsOpen = !flyoutElement.IsOpen;
        }

        /// <summary>
        /// Public entry that rebuilds the type and metadata filter checkboxes for the given entity
        /// type, as the data-context handler does.
        /// </summary>
        public async Task RefreshFilterPanels(Utils.Enums.EntityType entityType)
        {
            await AddCheckBox(entityType).ConfigureAwait(true);
        }

        /// <summary>
        /// Rebuilds both filter panels of the parent window while keeping the user's ticks. Ticked
        /// labels are read before the awaits, both name lists are fetched, then each panel is
        /// cleared and refilled, re-ticking any label still present. Example: with "Action" ticked
        /// and new names Action and Drama, Action is ticked again and Drama is not; a ticked label
        /// missing from the new list is dropped. A missing window, panel or service ends it with no
        /// change.
        /// </summary>
        private async Task AddCheckBox(Utils.Enums.EntityType entityType)
        {
            _parentWindow ??= Window.GetWindow(this);
            if (_parentWindow == null) return;
            if (_parentWindow.FindName("RootPanel") is not WrapPanel typePanel) return;
            if (_parentWindow.FindName("RootPanelMetaData") is not WrapPanel metaDataPanel) return;
            var service = Util.GetService(entityType);
            if (typePanel == null || metaDataPanel == null || service == null) return;

            var selectedTypes = GetCheckedFilterValues(typePanel);
            var selectedMetaData = GetCheckedFilterValues(metaDataPanel);
            // Both lookups resume on the UI thread because the panels are rebuilt right
            // afterwards.
            var typeNames = await service.GetTypesName().ConfigureAwait(true);
            var metaDataNames = await MetaDataServices.Get(entityType).ConfigureAwait(true);

            FillFilterPanel(typePanel, typeNames, selectedTypes);
            FillFilterPanel(metaDataPanel, metaDataNames, selectedMetaData);
        }

        /// <summary>
        /// Collects the text of every ticked checkbox in the panel; other children and checkboxes
        /// without content are skipped, and equal texts collapse into one entry.
        /// </summary>
        private static HashSet<string> GetCheckedFilterValues(WrapPanel rootPanel)
        {
            return rootPanel.Children
                .OfType<CheckBox>()
                .Where(item => item.IsChecked == true && item.Content != null)
                .Select(item => item.Content.ToString()!)
                .ToHashSet();
        }

        /// <summary>
        /// Replaces the panel's children with one checkbox per value whose text is not blank. A
        /// null list leaves the panel empty. Duplicate values give duplicate checkboxes, each
        /// ticked when its text was ticked before.
        /// </summary>
        private static void FillFilterPanel(WrapPanel rootPanel, IEnumerable? values, ISet<string> selectedValues)
        {
            rootPanel.Children.Clear();
            if (values == null) return;

            foreach (var value in values)
            {
                var text = value?.ToString();
                if (string.IsNullOrWhiteSpace(text)) continue;

                CheckBox checkBox = new()
                {
                    Margin = new Thickness(5, 0, 0, 5),
                    Content = text,
                    IsChecked = selectedValues.Contains(text),
                    Width = 150,
                    FontSize = GlobalSettings.FontSize,
                };

                rootPanel.Children.Add(checkBox);
            }
        }
        /// <summary>
        /// Exports the live selection to HTML with the Multiverse model. The exporter is handed to
        /// a modal progress dialog; once that closes the done message is shown without awaiting,
        /// and the exporter is disposed when the method leaves. The finally resets the cursor on
        /// every path.
        /// </summary>
        private void mnuExportMultiverse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                using var objExport = new HtmlExporter(MainStack.SelectedItems, Utils.Enums.HtmlModel.Multiverse);
                var progressDialog = new Pages.ProgressBar(objExport);
                progressDialog.ShowDialog();
                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                if (parent != null)
                    DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"].ToString()!,
                    System.Windows.Application.Current.Resources["ExportCompleted"].ToString()!).ConfigureAwait(true);
#pragma warning restore CA1416
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
            finally
            {
                Cursor = null;
            }
        }

        /// <summary>
        /// Same flow as the Multiverse export with the myCollections HTML model; no error message
        /// from the progress dialog is checked here.
        /// </summary>
        private void mnuExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                using var objExport = new HtmlExporter(MainStack.SelectedItems, Utils.Enums.HtmlModel.myCollections);
                var progressDialog = new Pages.ProgressBar(objExport);
                progressDialog.ShowDialog();
                var parent = Util.TryFindParent<MetroWindow>(this);
#pragma warning disable CA1416
                if (parent != null)
                    DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"].ToString()!, System.Windows.Application.Current.Resources["ExportCompleted"].ToString()!).ConfigureAwait(true);
#pragma warning restore CA1416
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
            finally
            {
                Cursor = null;
            }
        }

        /// <summary>
        /// Asks for a target folder, starting in My Documents, and exports the live selection there
        /// as XML through the modal progress dialog. Cancelling returns early, and the finally
        /// still resets the cursor. A non-empty progressDialog.Message after the dialog closes is
        /// shown as the error text; otherwise the done message appears.
        /// </summary>
        private void mnuExportXML_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
#pragma warning disable CA1416
                var folderBrowser = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
                {
                    Description = System.Windows.Application.Current.Resources["SelectFolder"].ToString()!,
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true,
                    SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                if (folderBrowser.ShowDialog() != true) return;
                using var objExport = new XmlExporter(folderBrowser.SelectedPath, MainStack.SelectedItems);
#pragma warning restore CA1416
                var progressDialog = new Pages.ProgressBar(objExport);
                progressDialog.ShowDialog();
                var parent = Util.TryFindParent<MetroWindow>(this);
                if (parent != null)
#pragma warning disable CA1416
                {
                    if (string.IsNullOrWhiteSpace(progressDialog.Message))
                        DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"]
                                .ToString()!,
                            System.Windows.Application.Current.Resources["ExportCompleted"]
                            .ToString()!).ConfigureAwait(true);
                    else
                        DialogManager.ShowMessageAsync(parent, "Sorry!", progressDialog.Message).ConfigureAwait(true);
                }
#pragma warning restore CA1416
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
            finally
            {
                Cursor = null;
            }
        }
        /// <summary>
        /// Same folder and progress flow as the XML export, producing PDF output through
        /// PdfExporter.
        /// </summary>
        private void mnuExportPDF_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
#pragma warning disable CA1416
                var folderBrowser = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
                {
                    Description = System.Windows.Application.Current.Resources["SelectFolder"].ToString()!,
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true,
                    SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                if (folderBrowser.ShowDialog() != true) return;
                using var objExport = new PdfExporter(folderBrowser.SelectedPath, MainStack.SelectedItems);
#pragma warning restore CA1416
                var progressDialog = new Pages.ProgressBar(objExport);
                progressDialog.ShowDialog();
                var parent = Util.TryFindParent<MetroWindow>(this);
                if (parent != null)
#pragma warning disable CA1416
                {
                    if (string.IsNullOrWhiteSpace(progressDialog.Message))
                        DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"]
                                .ToString()!,
                            System.Windows.Application.Current.Resources["ExportCompleted"]
                            .ToString()!).ConfigureAwait(true);
                    else
                        DialogManager.ShowMessageAsync(parent, "Sorry!", progressDialog.Message).ConfigureAwait(true);
                }
#pragma warning restore CA1416
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
            finally
            {
                Cursor = null;
            }
        }
        /// <summary>
        /// Same folder and progress flow as the XML export, producing CSV output through
        /// CsvExporter.
        /// </summary>
        private void mnuExportCSV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;

#pragma warning disable CA1416
                var folderBrowser = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
                {
                    Description = System.Windows.Application.Current.Resources["SelectFolder"].ToString()!,
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true,
                    SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                if (folderBrowser.ShowDialog() != true) return;
                using var objExport = new CsvExporter(folderBrowser.SelectedPath, MainStack.SelectedItems);
#pragma warning restore CA1416
                var progressDialog = new Pages.ProgressBar(objExport);
                progressDialog.ShowDialog();
                var parent = Util.TryFindParent<MetroWindow>(this);
                if (parent != null)
#pragma warning disable CA1416
                {
                    if (string.IsNullOrWhiteSpace(progressDialog.Message))
                        DialogManager.ShowMessageAsync(parent, System.Windows.Application.Current.Resources["Done"]
                                .ToString()!,
                            System.Windows.Application.Current.Resources["ExportCompleted"]
                            .ToString()!).ConfigureAwait(true);
                    else
                        DialogManager.ShowMessageAsync(parent, "Sorry!", progressDialog.Message).ConfigureAwait(true);
                }
#pragma warning restore CA1416
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
            finally
            {
                Cursor = null;
            }
        }
    }
}
