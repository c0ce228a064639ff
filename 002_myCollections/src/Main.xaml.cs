/*
 * Shows the entities of one kind in the grid. Choosing a kind runs LoadItems, which fills
 * _entities and a ThumbItems list, wraps that list in a filtered CollectionViewSource and starts
 * loading covers in the background. Ticking genres or metadata makes Filter_Changed fetch each
 * item's full record once into _filterData, and View_Filter then accepts rows against those sets
 * and the selected series. The grid's routed events save, delete, update or copy items, and the
 * menu opens editors, imports and other windows, reloading the shown kind when they change it.
 */
using MahApps.Metro.Controls.Dialogs;
using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Data.Azur;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Pages;
using myCollections.UserControls.Books;
using myCollections.UserControls.Common;
using myCollections.Utils;
using myCollections.Utils.Enums;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace myCollections
{
    /// <summary>
    /// The main window: the items of one kind at a time in the grid, filtered through the flyouts the
    /// grid fills, and a menu for the screens nothing else opens.
    /// </summary>
    public partial class Main
    {
        /// <summary>
        /// Entities of the kind shown, keyed by Id, so grid rows can be mapped back to their full
        /// data.
        /// </summary>
        private readonly Dictionary<string, IMyCollectionsData> _entities = new();
        /// <summary>
        /// Genre display names and metadata names per item Id, fetched only once a filter is ticked
        /// and cleared on each reload.
        /// </summary>
        private readonly Dictionary<string, (HashSet<string> Genres, HashSet<string> MetaDatas)> _filterData = new();
        private HashSet<string> _genres = new();
        private HashSet<string> _metaDatas = new();
        /// <summary>
        /// Cancelled when another kind is loaded, so the previous background cover load stops
        /// working on rows no longer shown.
        /// </summary>
        private CancellationTokenSource _coverLoad;
        private EntityType _kind;

        public Main()
        {
            InitializeComponent();
            // AddHandler receives the grid's routed events as they bubble up from inside the user
            // control.
            GridView.AddHandler(UcGridView.SaveEvent, new RoutedEventHandler(GridView_Save));
            GridView.AddHandler(UcGridView.DeleteEvent, new RoutedEventHandler(GridView_Delete));
            GridView.AddHandler(UcGridView.UpdateEvent, new RoutedEventHandler(GridView_Update));
            GridView.AddHandler(UcGridView.CopyEvent, new RoutedEventHandler(GridView_Copy));
            GridView.MainStack.SelectionChanged += MainStack_SelectionChanged;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ApplySettings selects a kind, which raises the list's selection change and loads the
            // items; the announcement is looked at afterwards.
            ApplySettings();
            await ShowNextAnnouncementAsync();
        }

        /// <summary>Shows the kinds the Hide settings leave, the toolbar, the details pane and the font size, and reloads.</summary>
        private void ApplySettings()
        {
            FontSize = GlobalSettings.FontSize;
            IconToolBar.Visibility = MySettings.ShowIconToolBar ? Visibility.Visible : Visibility.Collapsed;
            DetailsPane.Visibility = MySettings.HideDetails ? Visibility.Collapsed : Visibility.Visible;

            var kinds = new List<ListBoxItem>();
            void Add(bool hidden, EntityType kind, string name)
            {
                if (!hidden) kinds.Add(new ListBoxItem { Content = Application.Current.Resources[name], Tag = kind });
            }
            Add(MySettings.HideApps, EntityType.Apps, "Apps");
            Add(MySettings.HideBooks, EntityType.Books, "Books");
            Add(MySettings.HideGamez, EntityType.Games, "Gamez");
            Add(MySettings.HideMovie, EntityType.Movie, "Movies");
            Add(MySettings.HideMusic, EntityType.Music, "Music");
            Add(MySettings.HideNds, EntityType.Nds, "NDS");
            Add(MySettings.HideSeries, EntityType.Series, "Series");
            Add(MySettings.HideXXX, EntityType.XXX, "XXX");

            // The kind shown before is selected again if its entry is still visible, else the
            // first entry. The new ListBoxItem instances make the selection change, so the items
            // reload. With every kind hidden, nothing is selected and nothing is loaded.
            var kind = _kind;
            LstKinds.ItemsSource = kinds;
            LstKinds.SelectedItem = kinds.FirstOrDefault(item => (EntityType)item.Tag == kind) ?? kinds.FirstOrDefault();
        }

        private async void LstKinds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Matches only a ListBoxItem whose Tag is an EntityType, so a cleared selection loads
            // nothing.
            if (LstKinds.SelectedItem is ListBoxItem { Tag: EntityType kind })
                await LoadItems(kind);
        }

        /// <summary>Shows the items of a kind, each with a cover drawn from its name until its own is loaded.</summary>
        private async Task LoadItems(EntityType kind)
        {
            try
            {
                Cursor = Cursors.Wait;
                // The running cover load is cancelled before a new token is made, so it stops
                // working on the previous kind's rows.
                _coverLoad?.Cancel();
                _coverLoad = new CancellationTokenSource();
                _kind = kind;
                // All per-kind state and the genre and metadata checkboxes are cleared, which also
                // drops any ticked filter.
                _entities.Clear();
                _filterData.Clear();
                _genres.Clear();
                _metaDatas.Clear();
                RootPanel.Children.Clear();
                RootPanelMetaData.Children.Clear();

                var items = new ThumbItems();
                // Genre names are fetched once for the kind and looked up per entity by its link
                // owner; an entity missing from them gets null.
                var genres = await Dal.GetGenreNames(kind).ConfigureAwait(true);
                foreach (IMyCollectionsData entity in await Util.GetService(kind).GetAll().ConfigureAwait(true))
                {
                    _entities[entity.Id] = entity;
                    var item = entity as MyCollectionsData;
                    // The constructor's date is given as default and replaced by AddedDate in the
                    // initializer; the null strings fill arguments the row does not keep.
                    items.Add(new ThumbItem(entity.Title, entity.Id, default, entity.Runtime, entity.OriginalTitle, item?.IsDeleted ?? false,
                        kind, entity.MyRating, entity.PublicRating, entity.Description, item?.ToBeDeleted ?? false, entity.Media?.Name,
                        entity.IsWhish, entity.IsComplete, entity.Watched, genres.GetValueOrDefault(CommonServices.GetLinkOwner(entity)), null, entity.Artists?.FirstOrDefault()?.FulleName,
                        entity.ToWatch, null, entity.NumId, null, entity.SerieTitle, entity.SerieNumber, null, null,
                        entity.Publisher?.Name, item?.BarCode)
                    {
                        Added = entity.AddedDate,
                        ReleaseDate = entity.ReleaseDate,
                        Cover = Util.CreateCover(entity.Title)
                    });
                }

                // The series list holds each non-blank series title once, sorted.
                LstSeries.ItemsSource = _entities.Values.Select(entity => entity.SerieTitle)
                    .Where(title => !string.IsNullOrWhiteSpace(title)).Distinct().OrderBy(title => title).ToList();
                var view = new CollectionViewSource { Source = items };
                // The filter is attached before the view becomes the grid's DataContext, so rows
                // are filtered from the first display.
                view.Filter += View_Filter;
                GridView.DataContext = view;
                // Not awaited: covers arrive while the grid is already usable.
                _ = ThumbCoverLoader.LoadAsync(items, false, _coverLoad.Token);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
            finally
            {
                Cursor = null;
            }
        }

        private void View_Filter(object sender, FilterEventArgs e)
        {
            var item = (ThumbItem)e.Item;
            // When the item has no cached entry, data stays default with null sets, so any ticked
            // genre or metadata rejects it.
            _filterData.TryGetValue(item.Id, out var data);
            // Example: ticked genres {Drama}, item genres {Drama, Comedy}, no metadata ticked and
            // no series selected. Each of the three tests passes, so the row is shown.
            e.Accepted = (LstSeries.SelectedItem is not string serie || _entities[item.Id].SerieTitle == serie)
                         && (_genres.Count == 0 || data.Genres?.Overlaps(_genres) == true)
                         && (_metaDatas.Count == 0 || data.MetaDatas?.Overlaps(_metaDatas) == true);
        }

        /// <summary>A genre, metadata or series ticked or unticked: the items' genres and metadata are read once, then the view is filtered.</summary>
        private async void Filter_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                _genres = RootPanel.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => box.Content.ToString()).ToHashSet();
                _metaDatas = RootPanelMetaData.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => box.Content.ToString()).ToHashSet();
                // Nothing is fetched while no box is ticked. Otherwise each item not yet cached is
                // read with GetItem, one after another, so the first filter on a large kind takes
                // longest.
                if (_genres.Count + _metaDatas.Count > 0)
                    foreach (var id in _entities.Keys.Where(id => !_filterData.ContainsKey(id)).ToList())
                    {
                        var entity = await Util.GetService(_kind).GetItem(id, true).ConfigureAwait(true);
                        // An item for which GetItem returns null is cached with empty sets, so it
                        // is not fetched again and fails any ticked filter.
                        _filterData[id] = (entity?.Genres?.Select(genre => genre.DisplayName).ToHashSet() ?? new HashSet<string>(),
                            entity?.MetaDatas?.Select(metaData => metaData.Name).ToHashSet() ?? new HashSet<string>());
                    }

                (GridView.DataContext as CollectionViewSource)?.View?.Refresh();
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        private void MainStack_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a book gets a detail pane, with a new UcBooksDetail each time; any other
            // selection, or HideDetails, empties the pane.
            DetailsPane.Content = GridView.MainStack.SelectedItem is ThumbItem { EType: EntityType.Books } book && !MySettings.HideDetails
                ? new UcBooksDetail(book.Id)
                : null;
        }

        private async void GridView_Save(object sender, RoutedEventArgs e)
        {
            // A save reloads the whole kind, which also resets the filters.
            await LoadItems(_kind);
        }

        private void GridView_Update(object sender, RoutedEventArgs e)
        {
            (GridView.DataContext as CollectionViewSource)?.View?.Refresh();
        }

        /// <summary>
        /// Removes the items from the collection, after a confirmation when the settings ask for one,
        /// and their files too when they ask for physical deletion. The grid raises the event with the
        /// items as its first source (RaiseEvent then sets Source to the grid).
        /// </summary>
        private async void GridView_Delete(object sender, RoutedEventArgs e)
        {
            try
            {
                // Anything other than a list in OriginalSource, or a list with no ThumbItem,
                // leaves nothing to delete.
                var items = (e.OriginalSource as IList)?.OfType<ThumbItem>().ToList();
                if (items == null || items.Count == 0) return;
                if (MySettings.ConfirmationDelete &&
                    await this.ShowMessageAsync("myCollections", $"Delete {items.Count} item(s)?", MessageDialogStyle.AffirmativeAndNegative) != MessageDialogResult.Affirmative)
                    return;

                // Items are handled one after another. A failure stops the loop, leaving the
                // earlier items deleted and the rest in place.
                foreach (var item in items)
                {
                    if (MySettings.PhysicalDelete && _entities.TryGetValue(item.Id, out var entity))
                    {
                        // Only the item's own file: a folder may hold other items.
                        var path = GetPath(entity);
                        // The file is removed before the record, so a failing file delete keeps
                        // the record.
                        if (File.Exists(path)) File.Delete(path);
                    }

                    await CommonServices.Delete(item).ConfigureAwait(true);
                    ((GridView.DataContext as CollectionViewSource)?.Source as ThumbItems)?.Remove(item);
                    _entities.Remove(item.Id);
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>Copies the selected items' files (or folders) into a folder the user picks.</summary>
        private void GridView_Copy(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new VistaFolderBrowserDialog { Description = Application.Current.Resources["SelectFolder"].ToString(), UseDescriptionForTitle = true };
                if (dialog.ShowDialog() != true) return;
                Cursor = Cursors.Wait;
                foreach (var item in GridView.MainStack.SelectedItems.OfType<ThumbItem>())
                {
                    // An item missing from _entities gets a null path, which both Exists checks
                    // reject, so it is skipped.
                    var path = _entities.TryGetValue(item.Id, out var entity) ? GetPath(entity) : null;
                    // A file is copied straight into the chosen folder, and a folder is copied
                    // with its contents; existing files of the same name are overwritten in both
                    // cases.
                    if (File.Exists(path))
                        File.Copy(path, Path.Combine(dialog.SelectedPath, Path.GetFileName(path)), true);
                    else if (Directory.Exists(path))
                        foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                        {
                            // A folder is recreated under the target with its own name and inner
                            // layout. Copying D:\Games\Foo, which holds D:\Games\Foo\bin\a.exe,
                            // into E:\Copy writes E:\Copy\Foo\bin\a.exe.
                            var target = Path.Combine(dialog.SelectedPath, Path.GetFileName(path), Path.GetRelativePath(path, file));
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(file, target, true);
                        }
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
            finally
            {
                Cursor = null;
            }
        }

        private static string GetPath(IMyCollectionsData entity)
        {
            // FilePath "D:\Books" with FileName "x.pdf" gives "D:\Books\x.pdf". A blank FileName
            // returns FilePath alone, which may name a folder.
            return string.IsNullOrWhiteSpace(entity.FileName) ? entity.FilePath : Path.Combine(entity.FilePath ?? string.Empty, entity.FileName);
        }

        /// <summary>Opens the editor of the kind shown, in add mode, and reloads that kind after a save.</summary>
        private async void mniNewItem_Click(object sender, RoutedEventArgs e)
        {
            var kind = _kind;
            // Returns without opening an editor when DoILock reports the kind as locked.
            if (await ProVersionServices.DoILock(kind).ConfigureAwait(true)) return;
            // Games, and any kind not listed, fall to the default arm, GameUpdate.
            Window editor = kind switch
            {
                EntityType.Apps => new AppsUpdate(),
                EntityType.Books => new BookUpdate(),
                EntityType.Movie => new MovieUpdate(),
                EntityType.Music => new MusicUpdate(),
                EntityType.Nds => new NdsUpdate(),
                EntityType.Series => new SerieUpdate(),
                EntityType.XXX => new XxxUpdate(),
                _ => new GameUpdate()
            };
            editor.Owner = this;
            // Reloads only when the editor reports success and the same kind is still shown.
            if (editor.ShowDialog() == true && _kind == kind)
                await LoadItems(kind);
        }

        private void mniCreateNewMedia_Click(object sender, RoutedEventArgs e)
        {
            new CreateNewMedia { Owner = this }.ShowDialog();
        }

        private void mniPreferences_Click(object sender, RoutedEventArgs e)
        {
            var preferences = new ManagePreferences { Owner = this };
            preferences.ConnectionStringChanged += Preferences_ConnectionStringChanged;
            // The application handles the change as well as this window.
            preferences.ConnectionStringChanged += ((App)Application.Current).OnConnectionStringChanged;
            preferences.ShowDialog();
            // Runs after the dialog closes, whether or not anything changed, so the kinds list is
            // rebuilt and the items reloaded.
            ApplySettings();
        }

        /// <summary>The collection now in use is the one opened at the next start; its licence is checked again.</summary>
        private async void Preferences_ConnectionStringChanged(object sender, string connectionString)
        {
            try
            {
                await App.DatabaseOpened(await DatabaseServices.GetName().ConfigureAwait(true)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        private void mniCharts_Click(object sender, RoutedEventArgs e)
        {
            new Charts(_kind) { Owner = this }.ShowDialog();
        }

        private async void mniNews_Click(object sender, RoutedEventArgs e)
        {
            var news = await new AzurDal().GetLatestNews(0).ConfigureAwait(true);
            // A missing item, or a URL that is not absolute, only shows the message.
            if (news == null || !Uri.TryCreate(news.Url, UriKind.Absolute, out var url))
            {
                await this.ShowMessageAsync("myCollections", "No news").ConfigureAwait(true);
                return;
            }

            var viewer = new NewsViewer { Owner = this, Title = news.Title };
            viewer.HylLink.NavigateUri = url;
            // The link text is the news text, or the URL when there is no text.
            viewer.HylLink.Inlines.Add(news.Text ?? news.Url);
            viewer.ShowDialog();
        }

        private void mniUnlockProVersion_Click(object sender, RoutedEventArgs e)
        {
            new UnlockProVersion { Owner = this }.ShowDialog();
        }

        private void mniAbout_Click(object sender, RoutedEventArgs e)
        {
            new About { Owner = this }.ShowDialog();
        }

        private void mniImportGames_Click(object sender, RoutedEventArgs e) => ImportGames();

        private void mniImportCollectorz_Click(object sender, RoutedEventArgs e) => ImportCollectorzGames();

        private void mniImportKodiSeries_Click(object sender, RoutedEventArgs e) => ImportKodiSeries();

        // In Main.Imports.cs.
        partial void ImportGames();
        partial void ImportCollectorzGames();
        partial void ImportKodiSeries();

        private void CatchException(Exception ex)
        {
            // The cursor is reset because callers may fail while it shows Wait. The message is not
            // awaited, so the caller returns at once.
            Cursor = null;
            Util.LogException(ex);
            _ = this.ShowMessageAsync(Application.Current.Resources["Sorry"].ToString(), ex.Message);
        }
    }
}
