/*
 * Preferences window that copies settings from Data.SqlLite.MySettings, GlobalSettings and
 * Properties.Settings into its controls when it loads, and writes them back when OK is clicked. It
 * also keeps a list of saved database paths, stored as one semicolon-joined setting. It starts and
 * stops a mobile catalog synchronization through the App. While a sync runs, _mobileSyncCts is
 * non-null, and RefreshMobileControlsState works out every mobile control from that field, the pro
 * flag and the checked categories. Saving stores the category selection, switches the database
 * connection, raises ConnectionStringChanged and then closes the window.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using myCollections.Utils;
using myCollections.Utils.Enums;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using myCollections.Core.Catalog;

namespace myCollections.Pages
{
    /// <summary>
    /// Logique d'interaction pour ManagePreferences.xaml
    /// </summary>
    public partial class ManagePreferences
    {
        /// <summary>
        /// Current database path. It is set on load from DatabaseServices.GetName, after a
        /// connection change, and after a deletion. LoadConnections uses it as the only entry when
        /// no connections are saved.
        /// </summary>
        private string _strOldDb;
        /// <summary>
        /// In-memory list behind cmbConnections. Each change is written to SavedConnections joined
        /// with ';', and LoadConnections then rebuilds the list from that string.
        /// </summary>
        private List<string> _connectionList;
        /// <summary>
        /// Non-null only while a mobile sync runs, so it also serves as the in-progress flag for
        /// the start guard, RefreshMobileControlsState and Window_Closing.
        /// </summary>
        private CancellationTokenSource _mobileSyncCts;

        /// <summary>
        /// Raised at the end of ChangeDatabaseConnection with the connection string of the database
        /// that was actually selected.
        /// </summary>
        public event EventHandler<string> ConnectionStringChanged;

        #region Constructor

        public ManagePreferences()
        {
            InitializeComponent();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Builds the list from the saved setting, so "a.db;b.db" gives two entries. It must run
        /// after _strOldDb is set, because with no saved connections the list becomes the full path
        /// of that one database.
        /// </summary>
        private void LoadConnections()
        {
            string conString = Properties.Settings.Default.SavedConnections;

            if (string.IsNullOrEmpty(conString))
            {
                _connectionList = [Path.GetFullPath(_strOldDb)];
            }
            else
            {
                _connectionList = conString.Split(';').ToList();
            }

            // List<string> raises no change notifications, so the combo shows changes only because
            // ItemsSource is assigned again here.
            cmbConnections.ItemsSource = _connectionList;
        }

        #endregion

        #region events

        /// <summary>
        /// Runs when the window loads and fills every control from the stored settings. Any
        /// exception, including one from the awaited database name lookup, goes to CatchException.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ChkCleanTitle.IsChecked = Data.SqlLite.MySettings.CleanTitle;
                ChkHideDetails.IsChecked = Data.SqlLite.MySettings.HideDetails;
                ChkAutoRename.IsChecked = Data.SqlLite.MySettings.RenameFile;
                TxtXxxPassword.Password = Data.SqlLite.MySettings.XXXPass;
                ChkFastSearch.IsChecked = GlobalSettings.FastSearch;
                ChkUpdateId3.IsChecked = Data.SqlLite.MySettings.UpdateMusicID3OnSave;
                ChkShowPromotions.IsChecked = Properties.Settings.Default.ShowPromotions;
                ChkShowPromotions.IsEnabled = !Data.SqlLite.MySettings.IsProVersion;
                ChkAutoBackupDb.IsChecked = Data.SqlLite.MySettings.AutoBackupDb;
                ChkShowToolbarIcons.IsChecked = Data.SqlLite.MySettings.ShowIconToolBar;

                // 'status bar: click & double click action
                if (Data.SqlLite.MySettings.ItemDbClick == "Launch")
                {
                    RdbLaunch.IsChecked = true;
                    RdpUpdate.IsChecked = false;
                }
                else
                {
                    RdbLaunch.IsChecked = false;
                    RdpUpdate.IsChecked = true;
                }
                ChkHideApps.IsChecked = Data.SqlLite.MySettings.HideApps;
                ChkHideBooks.IsChecked = Data.SqlLite.MySettings.HideBooks;
                ChkHideGamez.IsChecked = Data.SqlLite.MySettings.HideGamez;
                ChkHideMovies.IsChecked = Data.SqlLite.MySettings.HideMovie;
                ChkHideMusic.IsChecked = Data.SqlLite.MySettings.HideMusic;
                ChkHideNds.IsChecked = Data.SqlLite.MySettings.HideNds;
                ChkHideSeries.IsChecked = Data.SqlLite.MySettings.HideSeries;
                ChkHideXxx.IsChecked = Data.SqlLite.MySettings.HideXXX;
                ChkSeeDeleteConfirmation.IsChecked = Data.SqlLite.MySettings.ConfirmationDelete;
                // A set of the saved categories. Each sync checkbox is checked only when its
                // category appears in it.
                var selectedMobileCategories = new HashSet<EntityType>(Data.SqlLite.MySettings.GetMobileSyncCategorySelection());
                ChkSyncApps.IsChecked = selectedMobileCategories.Contains(EntityType.Apps);
                ChkSyncBooks.IsChecked = selectedMobileCategories.Contains(EntityType.Books);
                ChkSyncGames.IsChecked = selectedMobileCategories.Contains(EntityType.Games);
                ChkSyncMovies.IsChecked = selectedMobileCategories.Contains(EntityType.Movie);
                ChkSyncMusic.IsChecked = selectedMobileCategories.Contains(EntityType.Music);
                ChkSyncNds.IsChecked = selectedMobileCategories.Contains(EntityType.Nds);
                ChkSyncSeries.IsChecked = selectedMobileCategories.Contains(EntityType.Series);
                ChkSyncXxx.IsChecked = selectedMobileCategories.Contains(EntityType.XXX);

                // ConfigureAwait(true) resumes on the UI thread, which the control updates that
                // follow require.
                _strOldDb = await BL.Services.DatabaseServices.GetName().ConfigureAwait(true);

                LoadConnections();
                cmbConnections.Text = _strOldDb;
                cmbConnections.ToolTip = cmbConnections.Text;

                // Adds the 30 font sizes 10.0 through 39.0. The selection below is matched against
                // these values.
                for (double i = 10.0; i < 40; i++) cboFontSize.Items.Add(i);
                cboFontSize.SelectedValue = GlobalSettings.FontSize;

                //delete confirmation
                ChkPhysicalDelete.IsChecked = Data.SqlLite.MySettings.PhysicalDelete;

                TxtCurrentCachePath.Text = Data.SqlLite.MySettings.CachePath;
                ChkUpdateOpf.IsChecked = Data.SqlLite.MySettings.UpdateBookOpfOnSave;
                // Called after the sync checkboxes are set, so the selection check sees the saved
                // categories.
                RefreshMobileControlsState();

                // Pro users whose App reports no completed catalog snapshot see a prompt to run a
                // full synchronization.
                if (Data.SqlLite.MySettings.IsProVersion &&
                    !await ((App)System.Windows.Application.Current).HasCompletedCurrentCatalogSnapshotAsync())
                {
                    TxtMobileSyncStatus.Visibility = Visibility.Visible;
                    TxtMobileSyncStatus.Text = "Une synchronisation complète est requise. Cliquez sur « Synchroniser maintenant ».";
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// Common error path: it resets the cursor, logs the exception and shows its message under
        /// the "Sorry" resource title. The dialog is not awaited, so the caller continues at once.
        /// </summary>
        private void CatchException(Exception ex)
        {
            Cursor = null;
            Util.LogException(ex, string.Empty);
            // Anti crash
            var errorSorry = Application.Current.Resources["Sorry"]; //Sorry
            this.ShowMessageAsync(
                errorSorry.ToString(),
                ex.Message);
        }

        /// <summary>
        /// Works out the mobile UI from three inputs. For example, pro, no sync and nothing checked
        /// shows the validation text and disables Start. Not pro shows the pro message and disables
        /// the categories and Start. During a sync the categories are locked and the Stop button
        /// and progress panel appear.
        /// </summary>
        private void RefreshMobileControlsState()
        {
            var syncInProgress = _mobileSyncCts != null;
            var isProVersion = Data.SqlLite.MySettings.IsProVersion;
            var hasSelection = GetSelectedMobileCategories().Length > 0;

            TxtMobileProMessage.Visibility = isProVersion ? Visibility.Collapsed : Visibility.Visible;
            PnlMobileCategories.IsEnabled = isProVersion && !syncInProgress;
            TxtMobileCategoryValidation.Visibility = isProVersion && !syncInProgress && !hasSelection
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnStartMobileSync.IsEnabled = isProVersion && !syncInProgress && hasSelection;
            BtnStopMobileSync.Visibility = syncInProgress ? Visibility.Visible : Visibility.Collapsed;
            BtnStopMobileSync.IsEnabled = syncInProgress;
            PnlMobileSyncProgress.Visibility = syncInProgress ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Writes every control back to the settings and then switches the database. Disabling Ok
        /// during the awaits, together with the check at the top, stops a second click from
        /// starting another save.
        /// </summary>
        private async void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            if (!Ok.IsEnabled)
            {
                return;
            }

            Data.SqlLite.MySettings.CleanTitle = ChkCleanTitle.IsChecked.Value;
            Data.SqlLite.MySettings.HideDetails = ChkHideDetails.IsChecked.Value;
            Data.SqlLite.MySettings.XXXPass = TxtXxxPassword.Password;
            Data.SqlLite.MySettings.RenameFile = ChkAutoRename.IsChecked.Value;
            GlobalSettings.FastSearch = ChkFastSearch.IsChecked.Value;
            Data.SqlLite.MySettings.UpdateMusicID3OnSave = ChkUpdateId3.IsChecked.Value;
            Properties.Settings.Default.ShowPromotions = ChkShowPromotions.IsChecked ?? false;
            Data.SqlLite.MySettings.AutoBackupDb = ChkAutoBackupDb.IsChecked.Value;
            Data.SqlLite.MySettings.ShowIconToolBar = ChkShowToolbarIcons.IsChecked.Value;

            // 'status bar: click & double click action
            if (RdbLaunch.IsChecked == true) Data.SqlLite.MySettings.ItemDbClick = "Launch";
            else Data.SqlLite.MySettings.ItemDbClick = "Update";

            Data.SqlLite.MySettings.HideApps = ChkHideApps.IsChecked.Value;
            Data.SqlLite.MySettings.HideBooks = ChkHideBooks.IsChecked.Value;
            Data.SqlLite.MySettings.HideGamez = ChkHideGamez.IsChecked.Value;
            Data.SqlLite.MySettings.HideMovie = ChkHideMovies.IsChecked.Value;
            Data.SqlLite.MySettings.HideMusic = ChkHideMusic.IsChecked.Value;
            Data.SqlLite.MySettings.HideNds = ChkHideNds.IsChecked.Value;
            Data.SqlLite.MySettings.HideSeries = ChkHideSeries.IsChecked.Value;
            Data.SqlLite.MySettings.HideXXX = ChkHideXxx.IsChecked.Value;
            Data.SqlLite.MySettings.ConfirmationDelete = ChkSeeDeleteConfirmation.IsChecked.Value;
            Data.SqlLite.MySettings.PhysicalDelete = ChkPhysicalDelete.IsChecked.Value;
            Data.SqlLite.MySettings.CachePath = TxtCurrentCachePath.Text;
            Data.SqlLite.MySettings.UpdateBookOpfOnSave = ChkUpdateOpf.IsChecked.Value;
            try
            {
                // The finally block turns Ok back on whether the awaits succeed or fail.
                Ok.IsEnabled = false;
                await Data.SqlLite.MySettings.SaveMobileSyncCategorySelectionAsync(GetSelectedMobileCategories()).ConfigureAwait(true);
                // Runs after the categories are saved. It uses the trimmed combo text, which may
                // be typed by hand rather than picked from the list.
                await ChangeDatabaseConnection(cmbConnections.Text.Trim()).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CatchException(ex);
                // On failure the window stays open, and the font size, the Properties.Settings
                // save and Close are all skipped.
                return;
            }
            finally
            {
                Ok.IsEnabled = true;
            }

            // The combo items are whole-number doubles, so their text, such as "12", parses as an
            // int.
            GlobalSettings.FontSize = int.Parse(cboFontSize.Text);

            // Persists Properties.Settings, including ShowPromotions. Before this line that value
            // was set only in memory.
            Properties.Settings.Default.Save();

            Close();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs a full catalog sync for the checked categories. It is ignored for non-pro users or
        /// while a sync is already running.
        /// </summary>
        private async void BtnStartMobileSync_Click(object sender, RoutedEventArgs e)
        {
            if (!Data.SqlLite.MySettings.IsProVersion || _mobileSyncCts != null)
            {
                return;
            }

            var selectedCategories = GetSelectedMobileCategories();
            if (selectedCategories.Length == 0)
            {
                RefreshMobileControlsState();
                return;
            }

            try
            {
                // The token source is created before the refresh, so the UI switches to its
                // in-progress state at once.
                _mobileSyncCts = new CancellationTokenSource();
                RefreshMobileControlsState();
                // Placeholder progress of 0 of 1 until the first report arrives.
                PrgMobileSync.Maximum = 1;
                PrgMobileSync.Value = 0;
                TxtMobileSyncProgress.Text = "0 / 1";
                TxtMobileSyncStatus.Visibility = Visibility.Visible;
                TxtMobileSyncStatus.Text = "Préparation de la synchronisation...";
                await Data.SqlLite.MySettings.SaveMobileSyncCategorySelectionAsync(selectedCategories).ConfigureAwait(true);

                // Progress<T> is created on the UI thread, so UpdateMobileSyncProgress is called
                // back on that thread.
                var progress = new Progress<CatalogSynchronizationProgress>(UpdateMobileSyncProgress);
                var result = await ((App)System.Windows.Application.Current)
                    .SynchronizeCatalogSnapshotAsync(selectedCategories, progress, _mobileSyncCts.Token)
                    .ConfigureAwait(true);

                TxtMobileSyncStatus.Text =
                    $"Synchronisation terminée : {result.PublishedItems} titres, {result.UploadedCovers} jaquettes. " +
                    "Les prochains changements seront envoyés automatiquement.";
            }
            catch (OperationCanceledException) when (_mobileSyncCts?.IsCancellationRequested == true)
            {
                TxtMobileSyncStatus.Text = "Synchronisation arrêtée.";
            }
            catch (Exception ex)
            {
                TxtMobileSyncStatus.Text = ex.Message;
                Util.LogException(ex, "SynchronizeAndroidCatalog", false);
            }
            finally
            {
                // Clearing the field before the refresh returns the controls to the idle state.
                // This runs whether the sync succeeded, was cancelled or failed.
                _mobileSyncCts?.Dispose();
                _mobileSyncCts = null;
                RefreshMobileControlsState();
            }
        }

        /// <summary>
        /// A category checkbox click updates the validation text and the Start button.
        /// </summary>
        private void MobileCategory_Click(object sender, RoutedEventArgs e)
        {
            RefreshMobileControlsState();
        }

        /// <summary>
        /// Collects the checked categories in a fixed order and returns an empty array when none
        /// are checked.
        /// </summary>
        private EntityType[] GetSelectedMobileCategories()
        {
            var categories = new List<EntityType>();
            AddSelectedCategory(categories, ChkSyncApps, EntityType.Apps);
            AddSelectedCategory(categories, ChkSyncBooks, EntityType.Books);
            AddSelectedCategory(categories, ChkSyncGames, EntityType.Games);
            AddSelectedCategory(categories, ChkSyncMovies, EntityType.Movie);
            AddSelectedCategory(categories, ChkSyncMusic, EntityType.Music);
            AddSelectedCategory(categories, ChkSyncNds, EntityType.Nds);
            AddSelectedCategory(categories, ChkSyncSeries, EntityType.Series);
            AddSelectedCategory(categories, ChkSyncXxx, EntityType.XXX);
            return categories.ToArray();
        }

        private static void AddSelectedCategory(ICollection<EntityType> categories, CheckBox checkBox, EntityType entityType)
        {
            if (checkBox.IsChecked == true)
            {
                categories.Add(entityType);
            }
        }

        /// <summary>
        /// Only asks for cancellation. The token source is disposed and the UI reset in the finally
        /// block of BtnStartMobileSync_Click. Disabling the button blocks a repeated click.
        /// </summary>
        private void BtnStopMobileSync_Click(object sender, RoutedEventArgs e)
        {
            if (_mobileSyncCts == null)
            {
                return;
            }

            BtnStopMobileSync.IsEnabled = false;
            TxtMobileSyncStatus.Visibility = Visibility.Visible;
            TxtMobileSyncStatus.Text = "Arrêt de la synchronisation...";
            _mobileSyncCts.Cancel();
        }

        /// <summary>
        /// Closing the window signals cancellation to a running sync but does not wait for it to
        /// end.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _mobileSyncCts?.Cancel();
        }

        /// <summary>
        /// Normalizes the reported numbers before showing them. Total -3 gives total 0, maximum 1,
        /// value 0 and "0 / 0". Total 50 with Current 60 gives "50 / 50". Since total is at least
        /// 0, Clamp never gets a minimum above its maximum.
        /// </summary>
        private void UpdateMobileSyncProgress(CatalogSynchronizationProgress progress)
        {
            var total = Math.Max(0, progress.Total);
            var current = Math.Clamp(progress.Current, 0, total);

            PrgMobileSync.Maximum = Math.Max(1, total);
            PrgMobileSync.Value = total == 0 ? 0 : current;
            TxtMobileSyncProgress.Text = $"{current} / {total}";
            TxtMobileSyncStatus.Visibility = Visibility.Visible;
            TxtMobileSyncStatus.Text = progress.Message;
        }

        /// <summary>
        /// Adds a chosen .db file to the saved connections and persists it at once, unlike the
        /// other preferences, which wait for OK. A file already in the list is left as it is and
        /// not selected.
        /// </summary>
        private void cmdBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Database (*.db)|*.db",
                    RestoreDirectory = true
                };

                if (openFileDialog.ShowDialog() != true)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(openFileDialog.FileName))
                {
                    return;
                }

                var strDbPath = openFileDialog.FileName;

                if (!_connectionList.Contains(strDbPath))
                {
                    _connectionList.Add(strDbPath);
                    Properties.Settings.Default.SavedConnections = string.Join(";", _connectionList);
                    Properties.Settings.Default.Save();
                    LoadConnections();

                    // The list was rebuilt, so the new entry's index is looked up again in the
                    // combo's items.
                    var index = cmbConnections.Items.IndexOf(strDbPath);
                    if (index >= 0)
                    {
                        cmbConnections.SelectedIndex = index;
                    }
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// Only fills the text box. The cache path is stored when cmdSave_Click runs.
        /// </summary>
        private void cmdBrowseCachePath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var folderDialog = new VistaFolderBrowserDialog();
                if (folderDialog.ShowDialog() ?? false)
                {
                    if (string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                    {
                        return;
                    }

                    TxtCurrentCachePath.Text = folderDialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        /// <summary>
        /// The service returns the selected database's path and connection string. The list, the
        /// combo and _strOldDb use that returned path rather than newPath.
        /// </summary>
        private async Task ChangeDatabaseConnection(string newPath)
        {
            var selection = await BL.Services.DatabaseServices.ChangeConnectionAsync(newPath).ConfigureAwait(true);
            _strOldDb = selection.DatabasePath;

            // A path not yet saved is added and persisted, so a database opened by typing its path
            // appears in later sessions.
            if (!_connectionList.Contains(selection.DatabasePath))
            {
                _connectionList.Add(selection.DatabasePath);
                Properties.Settings.Default.SavedConnections = string.Join(";", _connectionList);
                Properties.Settings.Default.Save();
                LoadConnections();
            }

            cmbConnections.Text = selection.DatabasePath;

            // Notify listeners of the new connection string.
            ConnectionStringChanged?.Invoke(this, selection.ConnectionString);
        }

        /// <summary>
        /// Removes the selected path from the saved list and shows the first remaining entry, which
        /// becomes the connection at the next save. If the only entry is removed, the joined
        /// setting is empty, so LoadConnections falls back to the full path of the current
        /// _strOldDb, and that path becomes the single entry again.
        /// </summary>
        private async void cmdConnections_Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbConnections.SelectedItem == null || string.IsNullOrEmpty(cmbConnections.SelectedItem.ToString()))
                {
                    return;
                }

                var selectedConnection = cmbConnections.SelectedItem.ToString();
                _connectionList.Remove(selectedConnection);

                Properties.Settings.Default.SavedConnections = string.Join(";", _connectionList);
                Properties.Settings.Default.Save();
                LoadConnections();

                _strOldDb = _connectionList.FirstOrDefault();
                cmbConnections.Text = _strOldDb;
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        #endregion
    }
}
