/*
 * Adds or edits one game record in a WPF window. On load it fetches the game named by ItemsId, or
 * builds a blank one, and hands that same object to the four sub-controls so their edits land on
 * it. A web lookup runs as a chain of three BackgroundWorkers (search, parse, fill) that pass data
 * through the _searchInfo, _searchResults, _itemResults and _errorMessage fields, and NextProvider
 * steps the chain across TheGamesDb and several Amazon countries. Saving gathers combo text,
 * checked genres, links, trailers and metadata, then hands them to SaveHelper. A camera thread
 * streams frames into the cover image and can read a barcode, which starts a barcode-driven
 * lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MahApps.Metro.Controls.Dialogs;
using myCollections.BL.Providers;
using myCollections.BL.Services;
using myCollections.Controls;
using myCollections.Data;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.UserControls.Gamez;
using myCollections.Utils;
using myCollections.Utils.Enums;
using myCollections.Utils.Exceptions;
using myCollections.Utils.PagesHelper;
using OpenCvSharp;

namespace myCollections.Pages
{
    public partial class GameUpdate
    {
        #region Properties

        /// <summary>
        /// Id of the game to edit. When it is blank at load time the window runs in add mode.
        /// cmdUpdateWeb_Click also sets it to the Id of the entity it creates.
        /// </summary>
        public string ItemsId { private get; set; }

        // background work one search / one fill info
        private readonly BackgroundWorker _backgroundSearch = new BackgroundWorker();

        /// <summary>
        /// Second stage of the lookup chain: fetches the details for _searchInfo.Id into
        /// _itemResults.
        /// </summary>
        private readonly BackgroundWorker _backgroundParse = new BackgroundWorker();
        /// <summary>
        /// Third stage: copies _itemResults onto _objEntity through GameServices.Fill.
        /// </summary>
        private readonly BackgroundWorker _backgroundFilling = new BackgroundWorker();
        /// <summary>
        /// The game being edited. The sub-controls receive this same instance as CurrentEntity, so
        /// DataContext, the save and the lookup all act on one object. Window_Closing sets it to
        /// null.
        /// </summary>
        private Gamez _objEntity;

        // new data & image index
        private int _imgIndex;
        /// <summary>
        /// True from the start of cmdUpdate_Click until its finally block. It stops a second save
        /// from starting and makes Window_Closing cancel the close.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Candidates from the search stage. Null or empty means no hit, one entry is parsed
        /// directly, and more than one opens the PartialMatch picker.
        /// </summary>
        private Collection<PartialMatche> _searchResults;
        /// <summary>
        /// Raw details from the parse stage. Null and empty are both treated as "no data".
        /// </summary>
        private Hashtable _itemResults;
        /// <summary>
        /// Lookup state shared by all stages: provider, Amazon country/index/node, search text,
        /// chosen Id, barcode and mode. NextProvider advances the lookup by changing Provider and
        /// AmazonCountry.
        /// </summary>
        private SearchInfo _searchInfo;

        /// <summary>
        /// The combo values collected at save time. Each is overwritten only when its combo is
        /// non-blank, so a value keeps whatever it held before.
        /// </summary>
        private string _mediaName = string.Empty;
        private string _publisher = string.Empty;
        private readonly List<string> _genres = new List<string>();
        private readonly List<string> _links = new List<string>();
        private readonly List<string> _metadata = new List<string>();
        private string _platform = string.Empty;
        private string _language = string.Empty;
        /// <summary>
        /// Error text from the last stage that failed. The workers write it in their catch blocks,
        /// because those catches leave e.Error null. ShowNoResultsMessage shows it instead of the
        /// generic "no results" text.
        /// </summary>
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Which sub-panel is visible. SwitchUc reads it to slide the old panel out before the nav
        /// handlers overwrite it.
        /// </summary>
        private CurrentUc _currentUc = CurrentUc.Info;
        /// <summary>
        /// Camera capture shared by the UI thread and the camera threads. The frame loops run only
        /// while it is non-null and not disposed, so setting it to null or disposing it stops them.
        /// </summary>
        private VideoCapture _videoSource;
        /// <summary>
        /// Stored so Window_Closing can remove the same delegate instance that the constructor
        /// registered.
        /// </summary>
        private readonly RoutedEventHandler _scanClick;

        #endregion Properties

        #region Ctor

        /// <summary>
        /// Wires the three worker stages to their handlers and listens for the scan routed event
        /// from the info control. On failure it shows and logs the error, but the window still
        /// opens.
        /// </summary>
        public GameUpdate()
        {
            try
            {
                InitializeComponent();
                _backgroundSearch.DoWork += _backgroundSearch_DoWork;
                _backgroundSearch.RunWorkerCompleted += _backgroundSearch_RunWorkerCompleted;
                _backgroundParse.DoWork += _backgroundParse_DoWork;
                _backgroundParse.RunWorkerCompleted += _backgroundParse_RunWorkerCompleted;
                _backgroundFilling.DoWork += _backgroundFilling_DoWork;
                _backgroundFilling.RunWorkerCompleted += _backgroundFilling_RunWorkerCompleted;
                _scanClick = mniScan_Click;
                // Registered on the window, so the scan command raised inside UcGamezInfo reaches
                // mniScan_Click.
                AddHandler(UcGamezInfo.CmdScanButtonEvent, _scanClick);

                CurrentEntityInfo.InitCombo();
                // Games store no original title.
                CurrentEntityInfo.LblOriginalTitle.Visibility = CurrentEntityInfo.TxtOriginalTitle.Visibility = Visibility.Collapsed;
                // Default caption for add mode. Bind replaces it with the game's title when that
                // title is non-blank.
                Title = Application.Current.Resources["AddNewGame"].ToString();
            }
            catch (Exception ex)
            {
                DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), ex.Message);
                Util.LogException(ex);
            }
        }

        #endregion Ctor

        #region Private Method

        /// <summary>
        /// Copies every field into locals before the await, so the lambda given to SaveHelper uses
        /// the values as they were when the save began. A null Title stays null because of the ?.
        /// operator.
        /// </summary>
        private async Task SaveAsync()
        {
            BusyIndicator.IsBusy = true;
            IsEnabledControls(false);

            var entity = _objEntity;
            entity.Title = entity.Title?.Trim();
            var language = _language;
            var mediaName = _mediaName;
            var publisher = _publisher;
            var platform = _platform;
            // fileFormat and aspectRatio are passed as null to the shared update call.
            string fileFormat = null;
            string aspectRatio = null;
            var genres = _genres.ToArray();
            var links = _links.ToArray();
            var metadata = _metadata.ToArray();
            var fastSearch = GlobalSettings.FastSearch;
            await SaveHelper.ExecuteAsync(
                title: "Game : " + entity.Title,
                updateFunc: () => CommonServices.UpdateAsync(
                    entity,
                    language,
                    mediaName,
                    publisher,
                    genres,
                    links,
                    fileFormat,
                    aspectRatio,
                    platform,
                    metadata,
                    fastSearch),
                entity: entity,
                window: this);
        }

        /// <summary>
        /// Runs on the worker thread. A non-blank entity title takes priority over
        /// _searchInfo.Search. All exceptions are turned into _errorMessage, so the completion
        /// handler sees them as an empty result. If Provider matches neither case, _searchResults
        /// stays null.
        /// </summary>
        private void _backgroundSearch_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _errorMessage = string.Empty;
                _searchResults = null;
                // CleanExtensions is async; GetAwaiter().GetResult() blocks this worker thread
                // until it finishes.
                _searchInfo.Search = (string.IsNullOrWhiteSpace(_objEntity.Title) ? _searchInfo.Search : _objEntity.Title).CleanExtensions().ConfigureAwait(false).GetAwaiter().GetResult();
                switch (_searchInfo.Provider)
                {
                    case SitesProvider.Amazon:
                        // Amazon also receives the barcode and the Amazon index, country and
                        // browse node held in _searchInfo.
                        _searchResults = AmazonScreenscrap.Search(_searchInfo.Search, string.Empty, _searchInfo.AmazonIndex, _searchInfo.AmazonCountry, _searchInfo.AmazonBrowserNode, _searchInfo.Barcode);
                        break;

                    case SitesProvider.TheGamesDb:
                        // GamesPlateform.All searches every platform.
                        _searchResults = TheGamesDbServices.Search(_searchInfo.Search, GamesPlateform.All);
                        break;
                }
            }
            catch (MyCollectionsException exception)
            {
                _errorMessage = exception.Message;
            }
            catch (Exception exception)
            {
                _errorMessage = exception.Message;
            }
        }

        /// <summary>
        /// Runs on the UI thread after the search and picks the next step. Example: 1 hit goes
        /// straight to parse. 3 hits open the picker, and cancelling it moves to the next provider
        /// in All mode or unlocks the window otherwise. 0 hits show a message in Provider mode, or
        /// move on in All mode.
        /// </summary>
        private void _backgroundSearch_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _errorMessage = e.Error.Message;
                _searchResults = null;
            }
            if (_searchResults != null && _searchResults.Count > 0)
            {
                if (_searchResults.Count == 1)
                {
                    // A single hit's Link becomes the Id the parse stage fetches.
                    _searchInfo.Id = _searchResults[0].Link;
                    BusyIndicator.BusyMessage = $"{Application.Current.Resources["GettingInfoFor"]} {_objEntity.Title} {Application.Current.Resources["From"]} {_searchInfo.Provider} {Application.Current.Resources["PleaseWait"]}";
                    // RunWorkerAsync throws InvalidOperationException on a busy worker, so the
                    // start is skipped while a parse is still running.
                    if (!_backgroundParse.IsBusy)
                        _backgroundParse.RunWorkerAsync();
                }
                else
                {
                    var partialMatch = new PartialMatch(_searchResults, _searchInfo.Provider);
                    // Modal, so the handler waits here until the user picks a result or closes the
                    // picker.
                    partialMatch.ShowDialog();
                    if (!string.IsNullOrWhiteSpace(partialMatch.SelectedLink))
                    {
                        _searchInfo.Id = partialMatch.SelectedLink;
                        BusyIndicator.BusyMessage = $"{Application.Current.Resources["GettingInfoFor"]} {_objEntity.Title} {Application.Current.Resources["From"]} {_searchInfo.Provider} {Application.Current.Resources["PleaseWait"]}";
                        if (!_backgroundParse.IsBusy)
                            _backgroundParse.RunWorkerAsync();
                    }
                    else if (_searchInfo.SearchMode == SearchMode.All)
                        NextProvider();
                    else
                    {
                        BusyIndicator.IsBusy = false;
                        IsEnabledControls(true);
                    }
                }
            }
            else
            {
                // Also covers a search that ran with no provider. In that case there is nothing to
                // advance from, so the chain stops with a message.
                if (_searchInfo.SearchMode == SearchMode.Provider || !_searchInfo.Provider.HasValue)
                {
                    ShowNoResultsMessage();
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
                else if (_searchInfo.Provider.HasValue)
                {
                    if (_searchInfo.SearchMode == SearchMode.All)
                    {
                        BusyIndicator.BusyMessage = $"{Application.Current.Resources["CantFindInfoFrom"]} {_searchInfo.Provider}";
                        NextProvider();
                    }
                    else
                    {
                        // Reached when a provider is set and the mode is neither Provider nor All.
                        DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["CantFindAnyResults"].ToString());
                        BusyIndicator.IsBusy = false;
                        IsEnabledControls(true);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches details for the chosen Id from the current provider on the worker thread. Errors
        /// are kept in _errorMessage, and _itemResults stays null.
        /// </summary>
        private void _backgroundParse_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _errorMessage = string.Empty;
                _itemResults = null;

                switch (_searchInfo.Provider)
                {
                    case SitesProvider.Amazon:
                        _itemResults = AmazonScreenscrap.Parse(_searchInfo.Id, _searchInfo.AmazonCountry, _searchInfo.AmazonIndex, true).ConfigureAwait(false).GetAwaiter().GetResult();
                        break;

                    case SitesProvider.TheGamesDb:
                        _itemResults = TheGamesDbServices.Parse(_searchInfo.Id).ConfigureAwait(false).GetAwaiter().GetResult();
                        break;
                }
            }
            catch (MyCollectionsException exception)
            {
                _errorMessage = exception.Message;
            }
            catch (Exception exception)
            {
                _errorMessage = exception.Message;
            }
        }

        /// <summary>
        /// EnsureEntityCollections runs first so Fill has non-null Links, Genres and Ressources
        /// lists to work with. The result is shown later, when the completion handler calls Bind or
        /// NextProvider does.
        /// </summary>
        private void _backgroundFilling_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                EnsureEntityCollections();
                GameServices.Fill(_itemResults, _objEntity).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                _errorMessage = exception.Message;
            }
        }

        /// <summary>
        /// Starts the fill stage when details exist. Null or empty details either end with a
        /// message or move to the next provider, depending on the mode.
        /// </summary>
        private void _backgroundParse_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _errorMessage = e.Error.Message;
                _itemResults = null;
            }
            if (_itemResults != null)
            {
                if (_itemResults.Count > 0)
                {
                    BusyIndicator.BusyMessage = $"{Application.Current.Resources["ProcessingInfoFor"]} {_objEntity.Title} {Application.Current.Resources["PleaseWait"]}";
                    if (!_backgroundFilling.IsBusy)
                        _backgroundFilling.RunWorkerAsync();
                }
                else
                {
                    // Outside All mode, or with no provider, the chain ends here and the user sees
                    // the error or "no results" text.
                    if (_searchInfo.SearchMode != SearchMode.All || !_searchInfo.Provider.HasValue)
                    {
                        ShowNoResultsMessage();
                        BusyIndicator.IsBusy = false;
                        IsEnabledControls(true);
                    }
                    else if (_searchInfo.Provider.HasValue)
                        NextProvider();
                }
            }
            else
            {
                if (_searchInfo.SearchMode != SearchMode.All || !_searchInfo.Provider.HasValue)
                {
                    ShowNoResultsMessage();
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
                else if (_searchInfo.Provider.HasValue)
                    NextProvider();
            }
        }

        /// <summary>
        /// Outside All mode it shows either the error or the filled data. In All mode it always
        /// calls NextProvider, which checks IsComplete and either searches the next source or binds
        /// and stops. A fill error is not shown in All mode.
        /// </summary>
        private void _backgroundFilling_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                _errorMessage = e.Error.Message;

            BusyIndicator.BusyMessage = Application.Current.Resources["PreparingInfoForDisplay"].ToString();
            if (_searchInfo.SearchMode != SearchMode.All)
            {
                if (!string.IsNullOrWhiteSpace(_errorMessage))
                {
                    ShowNoResultsMessage();
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
                else
                {
                    Bind();
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
            }
            else if (_searchInfo.SearchMode == SearchMode.All && _searchInfo.Provider.HasValue)
                NextProvider();
        }

        /// <summary>
        /// Shows the stored error when there is one. Otherwise it shows the generic "can't find any
        /// results" text. The dialog is not awaited.
        /// </summary>
        private void ShowNoResultsMessage()
        {
            var message = string.IsNullOrWhiteSpace(_errorMessage) ? Application.Current.Resources["CantFindAnyResults"].ToString() : _errorMessage;
            DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), message);
        }

        /// <summary>
        /// Replaces null collections with empty lists so later code can add to them. Does nothing
        /// when there is no entity.
        /// </summary>
        private void EnsureEntityCollections()
        {
            if (_objEntity == null) return;
            if (_objEntity.Links == null) _objEntity.Links = new List<Links>();
            if (_objEntity.Genres == null) _objEntity.Genres = new List<Genre>();
            if (_objEntity.Ressources == null) _objEntity.Ressources = new List<Ressource>();
        }

        // ReSharper disable once MethodTooLong
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Kept off while loading so a save cannot start before _objEntity exists. The finally
            // block turns it back on even if loading fails.
            CmdUpdate.IsEnabled = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(ItemsId))
                    _objEntity = await new GameServices().GetItem(ItemsId, true) as Gamez;

                if (_objEntity == null) // add mode
                {
                    // New games start with the media named "None" and the next collection number
                    // for games.
                    var objMedia = await MediaServices.Get("None", false);
                    _objEntity = new Gamez
                    {
                        AddedDate = DateTime.Now,
                        Title = string.Empty,
                        Media = objMedia,
                        Links = new List<Links>(),
                        Genres = new List<Genre>(),
                        Ressources = new List<Ressource>(),
                        NumId = await CommonServices.GetLastCollectionNumber(EntityType.Games)
                    };
                }

                // All three sub-controls share the one entity instance. CurrentTechnicalInfo gets
                // it later, in Bind.
                CurrentEntityInfo.CurrentEntity = _objEntity;
                CurrentType.CurrentEntity = _objEntity;
                CurrentMetaData.CurrentEntity = _objEntity;
                // Metadata is refreshed here and awaited before Bind, because Bind does not
                // refresh CurrentMetaData.
                await CurrentMetaData.Refresh();
                Bind();
            }
            catch (Exception exception)
            {
                await DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), exception.Message).ConfigureAwait(true);
                Util.LogException(exception);
            }
            finally
            {
                CmdUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unhooks the workers and the scan handler, detaches CurrentType, stops the camera and
        /// stores the window geometry. Disposing _videoSource also ends any running camera loop.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Block closing window during DB write (e.g. Alt+F4) to avoid orphan records.
            if (_isSaving && DialogResult != true)
            {
                // Cancelling leaves every handler and resource in place, so the window can close
                // normally once the save finishes.
                e.Cancel = true;
                return;
            }

            BusyIndicator.IsBusy = false;
            _backgroundSearch.DoWork -= _backgroundSearch_DoWork;
            _backgroundSearch.RunWorkerCompleted -= _backgroundSearch_RunWorkerCompleted;
            _backgroundParse.DoWork -= _backgroundParse_DoWork;
            _backgroundParse.RunWorkerCompleted -= _backgroundParse_RunWorkerCompleted;
            _backgroundFilling.DoWork -= _backgroundFilling_DoWork;
            _backgroundFilling.RunWorkerCompleted -= _backgroundFilling_RunWorkerCompleted;
            RemoveHandler(UcGamezInfo.CmdScanButtonEvent, _scanClick);
            if (CurrentType != null)
            {
                CurrentType.CurrentEntity = null;
                CurrentType.RootPanel = null;
                CurrentType = null;
            }
            _objEntity = null;
            if (_videoSource != null && !_videoSource.IsDisposed)
            {
                _videoSource.Dispose();
                _videoSource = null;
            }
            // Position, size and state are saved as strings under "Games*" configuration keys.
            Dal.GetInstance.AddConfiguration("GamesWidth", Width.ToString());
            Dal.GetInstance.AddConfiguration("GamesHeight", Height.ToString());
            Dal.GetInstance.AddConfiguration("GamesLeft", Left.ToString());
            Dal.GetInstance.AddConfiguration("GamesTop", Top.ToString());
            Dal.GetInstance.AddConfiguration("GamesWindowState", WindowState.ToString());
        }

        /// <summary>
        /// Pushes _objEntity into the view. GetDefaultCover returns the default cover's data and
        /// also sets _imgIndex through its out parameter.
        /// </summary>
        public void Bind()
        {
            if (_objEntity != null)
            {
                DataContext = _objEntity;
                if (!string.IsNullOrWhiteSpace(_objEntity.Title))
                    Title = _objEntity.Title;
                var objData = RessourcesServices.GetDefaultCover(_objEntity, out _imgIndex);
                // When RemoveCover is set, the placeholder image is shown even if cover data
                // exists. If CreateImage returns null, the previous image stays.
                if (objData != null && !_objEntity.RemoveCover)
                {
                    var objImg = Util.CreateImage(objData);
                    if (objImg != null)
                        ImgCover.Source = objImg;
                }
                else
                    ImgCover.Source = new BitmapImage(new Uri("pack://application:,,,/myCollections;component/Images/Gamez.png"));
                UpdateCoverIndicator();
            }
            // Sub-controls that already hold an entity keep it; only empty ones receive
            // _objEntity. These checks run even when _objEntity is null.
            if (CurrentEntityInfo.CurrentEntity == null)
                CurrentEntityInfo.CurrentEntity = _objEntity;
            if (CurrentType != null && CurrentType.CurrentEntity == null)
                CurrentType.CurrentEntity = _objEntity;
            if (CurrentTechnicalInfo.CurrentEntity == null)
                CurrentTechnicalInfo.CurrentEntity = _objEntity;
            if (CurrentMetaData.CurrentEntity == null)
                CurrentMetaData.CurrentEntity = _objEntity;
            CurrentEntityInfo.Refresh();
            CurrentType?.Refresh();
            CurrentTechnicalInfo.Refresh();
        }

        /// <summary>
        ///     Drap and drop image
        /// </summary>
        private void imgCover_Drop(object sender, DragEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                var objImage = PagesCommonFunction.ImageDrop(_objEntity, ref _imgIndex, e);
                if (objImage != null)
                    ImgCover.Source = objImage;

                UpdateCoverIndicator();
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

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            // With DialogResult false, Window_Closing still cancels the close if a save is
            // running.
            DialogResult = false;
            Close();
        }

        // ReSharper disable once MethodTooLong
        // ReSharper disable once AsyncVoidMethod
        private async void cmdUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving) return;
            _isSaving = true;
            try
            {
                BusyIndicator.IsBusy = true;
                BusyIndicator.BusyMessage = Application.Current.Resources["Saving"].ToString();
                // The lists are cleared so values from an earlier attempt are not saved twice.
                _genres.Clear();
                _links.Clear();
                _metadata.Clear();
                IsEnabledControls(false);
                CmdCancel.IsEnabled = false;
                CmdUpdate.IsEnabled = false;
                if (!string.IsNullOrWhiteSpace(CurrentEntityInfo.CboMedia.Text))
                    _mediaName = CurrentEntityInfo.CboMedia.Text;
                if (!string.IsNullOrWhiteSpace(CurrentEntityInfo.CboLanguage.Text))
                    _language = CurrentEntityInfo.CboLanguage.Text;
                if (!string.IsNullOrWhiteSpace(CurrentEntityInfo.CboEditor.Text))
                    _publisher = CurrentEntityInfo.CboEditor.Text;
                if (!string.IsNullOrWhiteSpace(CurrentEntityInfo.CboPlatform.Text))
                    _platform = CurrentEntityInfo.CboPlatform.Text;
                if (!string.IsNullOrWhiteSpace(CurrentEntityInfo.CboRating.Text))
                {
                    int rating;
                    // Non-numeric rating text is ignored and MyRating keeps its old value. For
                    // example, " 4 " becomes 4, while "four" changes nothing.
                    if (int.TryParse(CurrentEntityInfo.CboRating.Text.Trim(), out rating))
                        _objEntity.MyRating = rating;
                }

                // IsComplete is only recomputed while it is false; once it is true it stays true.
                if (!_objEntity.IsComplete)
                    _objEntity.IsComplete = GameServices.IsComplete(_objEntity);
                // get type
                foreach (CheckBox box in CurrentType.RootPanel.Children)
                    if (box.IsChecked.GetValueOrDefault())
                        _genres.Add(box.Content.ToString());
                // get links
                foreach (var item in CurrentEntityInfo.LstLinks.Items.SourceCollection)
                    _links.Add(item.ToString());

                // --- Trailers : remove existing ones, add new ones ---
                var oldTrailers = _objEntity.Ressources.Where(x => x.ResourcesType?.Name == RessourceType.Trailer.ToString()).ToList();
                // Existing trailers are removed first, so the trailer list in CurrentTechnicalInfo
                // fully replaces them. Example: two stored trailers and one listed link leave
                // exactly one trailer.
                foreach (var trailer in oldTrailers)
                {
                    _objEntity.Ressources.Remove(trailer);
                }

                var trailerLinks = CurrentTechnicalInfo.CurrentTrailers.Items.SourceCollection.Cast<string>().ToArray();
                if (trailerLinks.Length > 0)
                {
                    // The trailer resource type is looked up on the thread pool, and only when at
                    // least one link exists.
                    var trailerType = await Task.Run(() => CommonServices.GetRessourceType(RessourceType.Trailer.ToString()));
                    foreach (var link in trailerLinks)
                    {
                        // Trailer resources carry only a Link; Value stays null.
                        _objEntity.Ressources.Add(new Ressource
                        {
                            IsDefault = false,
                            ItemId = _objEntity.Id,
                            ResourcesType = trailerType,
                            Value = null,
                            Link = link
                        });
                    }
                }

                // get metadata
                foreach (CheckBox box in CurrentMetaData.RootPanel.Children)
                    if (box.IsChecked.GetValueOrDefault())
                        _metadata.Add(box.Content.ToString());

                BusyIndicator.BusyMessage = Application.Current.Resources["Saving"].ToString();
                await SaveAsync();
            }
            catch (Exception exception)
            {
                // On failure the busy overlay is cleared and every control, including Cancel and
                // Update, is re-enabled. Only this catch block re-enables them.
                CatchException(exception);
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
                CmdCancel.IsEnabled = true;
                CmdUpdate.IsEnabled = true;
            }
            finally
            {
                _isSaving = false;
                Cursor = null;
            }
        }

        /// <summary>
        /// Clears the combos, genre ticks, links and cover display, then lets GameServices.Clean
        /// reset the entity itself.
        /// </summary>
        private void cmdClean_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                CurrentEntityInfo.CboRating.Text = string.Empty;
                CurrentEntityInfo.CboEditor.Text = string.Empty;
                CurrentEntityInfo.CboPlatform.Text = string.Empty;
                CurrentEntityInfo.CboLanguage.Text = string.Empty;
                foreach (var box in CurrentType.RootPanel.Children.OfType<CheckBox>())
                    box.IsChecked = false;

                // The index resets to the first cover before the indicator is recomputed.
                _imgIndex = 0;
                ImgCover.Source = new BitmapImage(new Uri("pack://application:,,,/myCollections;component/Images/Gamez.png"));
                UpdateCoverIndicator();
                CurrentEntityInfo.LstLinks.Items.Clear();
                GameServices.Clean(_objEntity);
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
        ///     Mouse enter show navigation panel
        /// </summary>
        private void cnvNavPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            // The storyboard is a shared application resource, started on the navigation canvas.
            var storyBoard = (Storyboard)Application.Current.Resources["navPanelOpen"];
            storyBoard.Begin(this.CnvNavPanel);
        }

        /// <summary>
        ///     Mouse leave show navigation panel
        /// </summary>
        private void cnvNavPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            var storyBoard = (Storyboard)Application.Current.Resources["navPanelClose"];
            storyBoard.Begin(this.CnvNavPanel);
        }

        private void cmdItemInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            ((FrameworkElement)sender).Cursor = Cursors.Hand;
        }

        private void cmdItemInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            ((FrameworkElement)sender).Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Does nothing when the target panel is already shown. Otherwise the target slides in and
        /// the current one slides out.
        /// </summary>
        private void cmdGenres_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_currentUc != CurrentUc.Types)
            {
                var storyBoard = (Storyboard)Application.Current.Resources["slideInItems"];
                storyBoard.Begin(CurrentType);
                // SwitchUc reads _currentUc, so it must run before _currentUc is changed;
                // otherwise it would slide out the panel that was just shown.
                SwitchUc();
                _currentUc = CurrentUc.Types;
            }
        }

        private void cmdItemInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_currentUc != CurrentUc.Info)
            {
                var storyBoard = (Storyboard)Application.Current.Resources["slideInItems"];
                storyBoard.Begin(CurrentEntityInfo);
                SwitchUc();
                _currentUc = CurrentUc.Info;
            }
        }

        private void cmdMetaData_MouseEnter(object sender, MouseEventArgs e)
        {
            ((FrameworkElement)sender).Cursor = Cursors.Hand;
        }

        private void cmdMetaData_MouseLeave(object sender, MouseEventArgs e)
        {
            ((FrameworkElement)sender).Cursor = Cursors.Arrow;
        }

        private void cmdMetaData_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_currentUc != CurrentUc.MetaData)
            {
                var storyBoard = (Storyboard)Application.Current.Resources["slideInItems"];
                storyBoard.Begin(CurrentMetaData);
                SwitchUc();
                _currentUc = CurrentUc.MetaData;
            }
        }

        private void cmdTechnicalInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_currentUc != CurrentUc.Technical)
            {
                var storyBoard = (Storyboard)Application.Current.Resources["slideInItems"];
                storyBoard.Begin(CurrentTechnicalInfo);
                SwitchUc();
                _currentUc = CurrentUc.Technical;
            }
        }

        /// <summary>
        /// Slides out whichever panel _currentUc names, using the shared "slideOutItems"
        /// storyboard.
        /// </summary>
        private void SwitchUc()
        {
            switch (_currentUc)
            {
                case CurrentUc.Info:
                    var infoSlideOut = (Storyboard)Application.Current.Resources["slideOutItems"];
                    infoSlideOut.Begin(CurrentEntityInfo);
                    break;

                case CurrentUc.Types:
                    var typesSlideOut = (Storyboard)Application.Current.Resources["slideOutItems"];
                    typesSlideOut.Begin(CurrentType);
                    break;

                case CurrentUc.Technical:
                    var technicalSlideOut = (Storyboard)Application.Current.Resources["slideOutItems"];
                    technicalSlideOut.Begin(CurrentTechnicalInfo);
                    break;

                case CurrentUc.MetaData:
                    var metaDataSlideOut = (Storyboard)Application.Current.Resources["slideOutItems"];
                    metaDataSlideOut.Begin(CurrentMetaData);
                    break;
            }
        }

        /// <summary>
        /// Builds the folder path from FilePath and FileName, for example "C:\Games" plus "Foo"
        /// gives "C:\Games\Foo". It opens the first .nfo file found anywhere below that folder. A
        /// missing path, a folder that does not exist or no .nfo file all give the same "no NFO"
        /// message.
        /// </summary>
        private void cmdViewNfo_Click(object sender, RoutedEventArgs e)
        {
            if (_objEntity != null && !string.IsNullOrWhiteSpace(_objEntity.FilePath))
            {
                string objFullPath;
                if (_objEntity.FilePath.EndsWith("\\", StringComparison.InvariantCultureIgnoreCase))
                    objFullPath = _objEntity.FilePath + _objEntity.FileName;
                else
                    objFullPath = _objEntity.FilePath + "\\" + _objEntity.FileName;

                if (Directory.Exists(objFullPath))
                {
                    var folder = new DirectoryInfo(objFullPath);
                    // SearchOption.AllDirectories includes subfolders. Only the first match is
                    // opened.
                    var nfoFiles = folder.GetFiles("*.nfo", SearchOption.AllDirectories);
                    if (nfoFiles.Any())
                    {
                        var showNfo = new ShowNfo(nfoFiles[0].FullName);
                        showNfo.Show();
                    }
                    else
                        DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["NoNfoFileFound"].ToString()).ConfigureAwait(true);
                }
                else
                    DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["NoNfoFileFound"].ToString()).ConfigureAwait(true);
            }
            else
                DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["NoNfoFileFound"].ToString()).ConfigureAwait(true);
        }

        /// <summary>
        /// Lets GameServices.ParseNfo fill the entity from an NFO file; a false result means none
        /// was found. The action buttons stay disabled until the finally block.
        /// </summary>
        private async void cmdReadNfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                CmdReadNfo.IsEnabled = false;
                CmdCancel.IsEnabled = false;
                CmdClean.IsEnabled = false;
                CmdUpdate.IsEnabled = false;
                CmdUpdateWeb.IsEnabled = false;
                if (!await GameServices.ParseNfo(_objEntity))
                    await DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["NoNfoFileFound"].ToString()).ConfigureAwait(true);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied errors are logged locally only, with logToAzur set to false.
                CatchException(ex, logToAzur: false);
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
            finally
            {
                Bind(); // rafraîchit les champs affichés même en cas d'erreur partielle
                CmdReadNfo.IsEnabled = true;
                CmdCancel.IsEnabled = true;
                CmdClean.IsEnabled = true;
                CmdUpdate.IsEnabled = true;
                CmdUpdateWeb.IsEnabled = true;
                Cursor = null;
            }
        }

        /// <summary>
        /// Starts a full lookup across every enabled provider. Provider is left null so
        /// NextProvider begins with TheGamesDb.
        /// </summary>
        private void cmdUpdateWeb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clean links
                CurrentEntityInfo.LstLinks.Items.Clear();
                if (_objEntity == null)
                {
                    // Built when no entity is loaded, so the lookup has an object to fill.
                    _objEntity = new Gamez
                    {
                        IsDeleted = false,
                        IsWhish = false,
                        IsComplete = false,
                        AddedDate = DateTime.Now,
                        ToBeDeleted = false,
                        Links = new List<Links>(),
                        Genres = new List<Genre>(),
                        Ressources = new List<Ressource>()
                    };
                    ItemsId = _objEntity.Id;
                }
                EnsureEntityCollections();
                // The search uses the title text as it is now, even if it has not been bound back
                // yet.
                _objEntity.Title = CurrentEntityInfo.TxtTitle.Text;
                _searchInfo = new SearchInfo
                {
                    Provider = null
                };
                _errorMessage = string.Empty;
                _searchResults = null;
                _itemResults = null;
                BusyIndicator.IsBusy = true;
                IsEnabledControls(false);
                var strSearch = _objEntity.Title;
                // The barcode is used when the title is blank. The search stage still prefers a
                // non-blank entity title.
                if (string.IsNullOrWhiteSpace(strSearch))
                    strSearch = CurrentEntityInfo.TxtBarCode.Text;
                _searchInfo.Search = strSearch;

                NextProvider();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
                Cursor = null;
            }
        }

        /// <summary>
        /// Each Amazon menu item searches one country in Provider mode, so a miss ends with a
        /// message instead of moving to another source. On error the cursor and window title are
        /// restored.
        /// </summary>
        private void mniAmazonUs_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    AmazonCountry = AmazonCountry.com,
                };
                SearchAmazon();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
            }
        }

        private void mniAmazonFr_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    AmazonCountry = AmazonCountry.fr,
                };
                SearchAmazon();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
            }
        }

        private void mniAmazonDe_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    AmazonCountry = AmazonCountry.de,
                };
                SearchAmazon();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
            }
        }

        private void mniAmazonIt_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    AmazonCountry = AmazonCountry.it,
                };
                SearchAmazon();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
            }
        }

        private void mniAmazonCn_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    AmazonCountry = AmazonCountry.cn
                };
                SearchAmazon();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
            }
        }

        private void mniAmazonSp_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    AmazonCountry = AmazonCountry.es
                };
                SearchAmazon();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
            }
        }

        /// <summary>
        /// Sets Amazon for video games with no browse node, locks the UI and starts the search. In
        /// All mode nothing is started here.
        /// </summary>
        private void SearchAmazon()
        {
            _searchInfo.Provider = SitesProvider.Amazon;
            _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
            _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyMessage = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
            IsEnabledControls(false);
            if (_searchInfo.SearchMode != SearchMode.All)
            {
                // A stored barcode is passed to Amazon and marks the search as a barcode search.
                if (string.IsNullOrWhiteSpace(_objEntity.BarCode))
                    _backgroundSearch.RunWorkerAsync();
                else
                {
                    _searchInfo.Barcode = _objEntity.BarCode;
                    _searchInfo.IsBarcode = true;
                    _backgroundSearch.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Searches TheGamesDb alone in Provider mode. On error the busy overlay is cleared and the
        /// controls are re-enabled.
        /// </summary>
        private void mniTheGamesDB_Click(object sender, RoutedEventArgs e)
        {
            var previousTitle = Title;
            try
            {
                _searchInfo = new SearchInfo
                {
                    SearchMode = SearchMode.Provider,
                    Provider = SitesProvider.TheGamesDb
                };
                BusyIndicator.IsBusy = true;
                BusyIndicator.BusyMessage = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                IsEnabledControls(false);
                _backgroundSearch.RunWorkerAsync();
            }
            catch (Exception exception)
            {
                CatchException(exception);
                Cursor = null;
                Title = previousTitle;
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the camera reads a barcode. It resets Provider so
        /// NextProvider starts again from TheGamesDb.
        /// </summary>
        private void FillByBarCode()
        {
            try
            {
                Cursor = Cursors.Wait;
                btnCancelPicture.Visibility = Visibility.Collapsed;
                if (_searchInfo == null)
                    _searchInfo = new SearchInfo();
                _searchInfo.Provider = null;
                _searchInfo.IsBarcode = true;
                // The barcode becomes both the Id and the Barcode field. The search stage replaces
                // Search with the title when the title is non-blank, so the barcode is the search
                // text only for untitled games.
                _searchInfo.Id = _objEntity.BarCode;
                _searchInfo.Barcode = _objEntity.BarCode;
                _errorMessage = string.Empty;
                _searchResults = null;
                _itemResults = null;
                BusyIndicator.IsBusy = true;
                IsEnabledControls(false);
                var strSearch = _objEntity.BarCode;
                if (string.IsNullOrWhiteSpace(strSearch))
                    strSearch = CurrentEntityInfo.TxtTitle.Text;
                _searchInfo.Search = strSearch;
                NextProvider();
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

        // ReSharper disable once MethodTooLong
        private void NextProvider()
        {
            try
            {
                EnsureEntityCollections();

                // Checked again on every step, so the chain stops as soon as a fill has made the
                // game complete.
                if (!GameServices.IsComplete(_objEntity))
                {
                    if (!_searchInfo.Provider.HasValue)
                    {
                        _searchInfo.Provider = SitesProvider.TheGamesDb;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        // Example: with TheGamesDb disabled and Amazon com enabled, Provider
                        // becomes TheGamesDb, this method calls itself, and Amazon com is
                        // searched.
                        if (!MySettings.EnableGamesDBGames)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if(_searchInfo.Provider == SitesProvider.TheGamesDb)
                    {

                        _searchInfo.AmazonCountry = AmazonCountry.com;
                        _searchInfo.Provider = SitesProvider.Amazon;
                        _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
                        _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        if (!MySettings.EnableAmazonGamez)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if (_searchInfo.Provider == SitesProvider.Amazon && _searchInfo.AmazonCountry == AmazonCountry.com)
                    {
                        _searchInfo.AmazonCountry = AmazonCountry.fr;
                        _searchInfo.Provider = SitesProvider.Amazon;
                        _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
                        _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        if (!MySettings.EnableAmazonFrGamez)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if (_searchInfo.Provider == SitesProvider.Amazon && _searchInfo.AmazonCountry == AmazonCountry.fr)
                    {
                        _searchInfo.AmazonCountry = AmazonCountry.de;
                        _searchInfo.Provider = SitesProvider.Amazon;
                        _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
                        _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        if (!MySettings.EnableAmazonDeGamez)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if (_searchInfo.Provider == SitesProvider.Amazon && _searchInfo.AmazonCountry == AmazonCountry.de)
                    {
                        _searchInfo.AmazonCountry = AmazonCountry.it;
                        _searchInfo.Provider = SitesProvider.Amazon;
                        _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
                        _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        if (!MySettings.EnableAmazonItGamez)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if (_searchInfo.Provider == SitesProvider.Amazon && _searchInfo.AmazonCountry == AmazonCountry.it)
                    {
                        _searchInfo.AmazonCountry = AmazonCountry.cn;
                        _searchInfo.Provider = SitesProvider.Amazon;
                        _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
                        _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        if (!MySettings.EnableAmazonCnGamez)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if (_searchInfo.Provider == SitesProvider.Amazon && _searchInfo.AmazonCountry == AmazonCountry.cn)
                    {
                        _searchInfo.AmazonCountry = AmazonCountry.es;
                        _searchInfo.Provider = SitesProvider.Amazon;
                        _searchInfo.AmazonIndex = AmazonIndex.VideoGames;
                        _searchInfo.AmazonBrowserNode = AmazonBrowserNode.None;
                        _searchInfo.Message = Application.Current.Resources["SearchingInfoFrom"] + " " + _searchInfo.Provider.ToString() + " " + Application.Current.Resources["PleaseWait"];
                        if (!MySettings.EnableAmazonSpGamez)
                        {
                            NextProvider();
                            return;
                        }
                    }
                    else if (_searchInfo.Provider == SitesProvider.Amazon && _searchInfo.AmazonCountry == AmazonCountry.es)
                    {
                        // Spain is the last source; a null Provider ends the chain below.
                        _searchInfo.Provider = null;
                    }
                    else
                    {
                        // Any other state, such as an Amazon country not in this order, also ends
                        // the chain.
                        _searchInfo.Provider = null;
                    }
                    if (_searchInfo.Provider.HasValue)
                    {
                        // If the search worker is still busy, nothing starts and the busy overlay
                        // stays on.
                        if (!_backgroundSearch.IsBusy)
                        {
                            BusyIndicator.BusyMessage = _searchInfo.Message;
                            _backgroundSearch.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        Bind();
                        BusyIndicator.IsBusy = false;
                        IsEnabledControls(true);
                    }
                }
                else
                {
                    Bind();
                    // The completion dialog is not awaited, so the UI unlocks straight away.
                    DialogManager.ShowMessageAsync(this, Application.Current.Resources["Done"].ToString(), Application.Current.Resources["AllInfoAreUpToDate"].ToString());
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
            }
            catch (Exception exception)
            {
                CatchException(exception);
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
            }
        }

        // ReSharper disable once AsyncVoidMethod
        private async void cmdTvix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                string strTvixOutput;
                if (MySettings.TvixInFolder)
                    if (string.IsNullOrWhiteSpace(_objEntity.FilePath))
                        strTvixOutput = MySettings.TvixOutput;
                    else if (!string.IsNullOrWhiteSpace(_objEntity.FileName))
                        strTvixOutput = Path.Combine(_objEntity.FilePath, _objEntity.FileName);
                    else
                        strTvixOutput = _objEntity.FilePath;
                else
                    strTvixOutput = MySettings.TvixOutput;

                strTvixOutput = await ThemeServices.CreateFiles(_objEntity, strTvixOutput);

                if (!string.IsNullOrWhiteSpace(strTvixOutput))
                    await DialogManager.ShowMessageAsync(this, Application.Current.Resources["Done"].ToString(), Application.Current.Resources["1LayoutGeneratedIn"] + " " + strTvixOutput).ConfigureAwait(true);
            }
            catch (UnauthorizedAccessException ex)
            {
                CatchException(ex, logToAzur: false);
            }
            catch (DirectoryNotFoundException ex)
            {
                // A missing folder is shown to the user but not logged.
                await DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), ex.Message).ConfigureAwait(true);
            }
            catch (ExternalException ex)
            {
                // ExternalException is logged locally only, like access-denied errors.
                CatchException(ex, logToAzur: false);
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

        /// <summary>
        /// Renders the game with the games theme for the current device and shows the result
        /// modally. The folder passed uses FilePath alone, without FileName.
        /// </summary>
        private void mniPreview_Click(object sender, RoutedEventArgs e)
        {
            var theme = MySettings.TvixThemeGames;
            var xmlPath = ThemeServices.GetThemeXmlPath(theme);
            string strFolderName;
            if (MySettings.TvixInFolder)
                if (string.IsNullOrWhiteSpace(_objEntity.FilePath))
                    strFolderName = MySettings.TvixOutput;
                else
                    strFolderName = _objEntity.FilePath;
            else
                strFolderName = MySettings.TvixOutput;

            var preview = new PreviewTvix(ThemeServices.CreateImage(_objEntity, xmlPath, DevicesServices.GetDevice()), strFolderName);
            preview.ShowDialog();
        }

        private void mniChangeTheme_Click(object sender, RoutedEventArgs e)
        {
            var theme = MySettings.TvixThemeGames;
            var xmlPath = ThemeServices.GetThemeXmlPath(theme);
            var themeManager = new TvixThemeManager(_objEntity, xmlPath);
            themeManager.ShowDialog();
        }

        /// <summary>
        /// Cover candidates are the non-trailer resources not marked IsOld, in entity order.
        /// Resources with a null type count as covers. _imgIndex indexes into this list when
        /// paging.
        /// </summary>
        private List<Ressource> GetCoverRessources()
        {
            if (_objEntity?.Ressources == null) return new List<Ressource>();
            return _objEntity.Ressources
                .Where(x => x.ResourcesType?.Name != RessourceType.Trailer.ToString() && !x.IsOld)
                .ToList();
        }

        /// <summary>
        /// Shows "n sur count", numbering from the default cover so the default always shows as 1.
        /// Example: count 4, default at index 2, _imgIndex 1 gives ((1-2+4)%4)+1 = 4, while
        /// _imgIndex 2 gives 1. With no default it shows _imgIndex+1.
        /// </summary>
        private void UpdateCoverIndicator()
        {
            // The named elements may still be null, for example before the layout is loaded.
            if (CoverIndicatorPanel == null || TxtCoverIndicator == null) return;
            var filtered = GetCoverRessources();
            var count = filtered.Count;
            if (count == 0)
            {
                TxtCoverIndicator.Text = "0 sur 0";
                CoverIndicatorPanel.Visibility = Visibility.Collapsed;
                // -1 marks "no cover". btnBack turns it into the last index once covers exist.
                _imgIndex = -1;
                return;
            }
            // An out-of-range index is reset to 0 before it is shown.
            if (_imgIndex < 0 || _imgIndex >= count)
                _imgIndex = 0;
            int defIdx = -1;
            for (int i = 0; i < filtered.Count; i++)
            {
                if (filtered[i].IsDefault) { defIdx = i; break; }
            }
            int displayIndex = defIdx >= 0
                ? ((_imgIndex - defIdx + count) % count) + 1
                : _imgIndex + 1;
            TxtCoverIndicator.Text = $"{displayIndex} sur {count}";
            CoverIndicatorPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Moves to the next cover and wraps to the first. Example: 3 covers at index 2 gives index
        /// 0.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_objEntity.Ressources.Any())
            {
                var covers = GetCoverRessources();
                if (covers.Any())
                {
                    if (covers.Count > _imgIndex + 1)
                        _imgIndex++;
                    else
                        _imgIndex = 0;
                    ImgCover.Source = Util.CreateImage(covers.ElementAt(_imgIndex).Value);
                }
            }
            UpdateCoverIndicator();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_objEntity.Ressources.Any())
            {
                var covers = GetCoverRessources();
                if (covers.Any())
                {
                    // Index 0, and the -1 "no cover" marker, wrap to the last cover.
                    if (_imgIndex > 0)
                        _imgIndex--;
                    else
                        _imgIndex = covers.Count - 1;
                    if (_imgIndex >= 0 && _imgIndex < covers.Count)
                        ImgCover.Source = Util.CreateImage(covers.ElementAt(_imgIndex).Value);
                }
            }
            UpdateCoverIndicator();
        }

        /// <summary>
        /// AddImage may move _imgIndex through ref; the indicator is recomputed afterwards.
        /// </summary>
        private void mniAddImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var objImg = PagesCommonFunction.AddImage(_objEntity, ref _imgIndex);
                if (objImg != null)
                    ImgCover.Source = objImg;
                UpdateCoverIndicator();
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
        }

        private void mniDeleteImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The placeholder URI is what DeleteImage shows when no image is left.
                ImgCover.Source = PagesCommonFunction.DeleteImage(_objEntity, new Uri("pack://application:,,,/myCollections;component/Images/Gamez.png"), ref _imgIndex);
                UpdateCoverIndicator();
            }
            catch (Exception exception)
            {
                // The log keeps the index and the resource count to help trace a failed delete.
                CatchException(exception, $"Index :{_imgIndex} Count :{_objEntity.Ressources.Count}");
            }
        }

        private void mniReplaceImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var objImg = PagesCommonFunction.ReplaceImage(_objEntity, ref _imgIndex);
                if (objImg != null)
                    ImgCover.Source = objImg;
                UpdateCoverIndicator();
            }
            catch (Exception exception)
            {
                CatchException(exception, _imgIndex.ToString());
            }
        }

        private void mniSetCover_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Marks the resource at the current _imgIndex as the default cover.
                RessourcesServices.SetDefaultCover(_imgIndex, _objEntity);
                UpdateCoverIndicator();
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
        }

        private void mniSetBackground_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RessourcesServices.SetBackground(_imgIndex, _objEntity);
                UpdateCoverIndicator();
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
        }

        private void mniPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RessourcesServices.Print(_imgIndex, _objEntity);
            }
            catch (Exception exception)
            {
                CatchException(exception);
            }
        }

        /// <summary>
        /// Locks or unlocks every sub-panel and action button. Cancel and Update are not included;
        /// cmdUpdate_Click toggles them itself.
        /// </summary>
        private void IsEnabledControls(bool isenabled)
        {
            CurrentEntityInfo.IsEnabled = isenabled;
            CurrentType.IsEnabled = isenabled;
            CurrentMetaData.IsEnabled = isenabled;
            CurrentTechnicalInfo.IsEnabled = isenabled;
            CnvNavPanel.IsEnabled = isenabled;
            CmdReadNfo.IsEnabled = isenabled;
            CmdClean.IsEnabled = isenabled;
            CmdViewNfo.IsEnabled = isenabled;
            CmdUpdateWeb.IsEnabled = isenabled;
            ImgGrid.IsEnabled = isenabled;
            CmdTvix.IsEnabled = isenabled;
        }

        /// <summary>
        /// Clears the wait cursor, logs the error with its extra detail and remote-log flag, and
        /// shows the message without awaiting it.
        /// </summary>
        private void CatchException(Exception ex, string param = "", bool logToAzur = true)
        {
            Cursor = null;
            Util.LogException(ex, param, logToAzur);
            DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), ex.Message);
        }

        // ReSharper disable once AsyncVoidMethod
        private async void mniScan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_videoSource == null)
                    _videoSource = new VideoCapture(0, VideoCaptureAPIs.ANY);
                if (_videoSource.IsOpened())
                {
                    btnCancelPicture.Visibility = Visibility.Visible;
                    // A plain thread keeps the blocking frame loop off the UI thread.
                    new Thread(PlayCamera).Start();
                }
                else
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                    await DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["NoDeviceFound"].ToString());
                }
            }
            catch (Exception ex)
            {
                if (_videoSource != null && !_videoSource.IsDisposed)
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                }
                Util.LogException(ex);
            }
        }

        /// <summary>
        /// Reads frames until the capture is disposed, set to null or returns an empty frame.
        /// Dispatcher.Invoke blocks the loop until the UI has shown each frame. Barcode decoding
        /// runs inside that UI call, and a hit saves the barcode and stops the capture. Once the
        /// loop ends, Bind is queued to put the stored cover back in place of the last frame.
        /// </summary>
        private void PlayCamera()
        {
            try
            {
                using (var frame = new Mat())
                {
                    var reader = new ZXing.Windows.Compatibility.BarcodeReader();
                    while (_videoSource != null && !_videoSource.IsDisposed)
                    {
                        try
                        {
                            // Read errors are ignored; a failed read that leaves the frame empty
                            // ends the loop below.
                            _videoSource.Read(frame);
                        }
                        catch
                        {
                            // ignored
                        }
                        if (frame.Empty())
                        {
                            break;
                        }
                        using (var image = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(frame))
                        {
                            BitmapImage converted = Util.ConvertBitmapToBitmapImage(image);
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                            {
                                ImgCover.Source = converted;
                                if (reader != null)
                                {
                                    ZXing.Result result = null;
                                    try
                                    {
                                        // Decode errors of these two kinds count as "no barcode in
                                        // this frame".
                                        result = ZXing.BarcodeReaderBitmapSourceExtensions.Decode(reader, converted);
                                    }
                                    catch (IndexOutOfRangeException)
                                    {
                                    }
                                    catch (NullReferenceException)
                                    {
                                    }
                                    if (result != null && _objEntity != null)
                                    {
                                        _objEntity.BarCode = result.Text;
                                        if (_videoSource != null)
                                        {
                                            // Setting the capture to null ends the loop at its
                                            // next check.
                                            _videoSource.Release();
                                            _videoSource.Dispose();
                                            _videoSource = null;
                                        }
                                        if (_searchInfo == null)
                                            _searchInfo = new SearchInfo();
                                        _searchInfo.BarcodeType = result.BarcodeFormat.ToString();
                                        // BeginInvoke queues FillByBarCode to run after this
                                        // delegate returns, instead of starting the lookup from
                                        // inside the frame callback.
                                        Dispatcher.BeginInvoke(new ThreadStart(FillByBarCode));
                                    }
                                }
                            }));
                        }
                    }
                    _videoSource?.Dispose();
                    _videoSource = null;
                    // Clears any OpenCV windows once capture has ended.
                    Cv2.DestroyAllWindows();
                    Dispatcher.BeginInvoke(new ThreadStart(Bind));
                }
            }
            catch (Exception ex)
            {
                if (_videoSource != null && !_videoSource.IsDisposed)
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                }
                Util.LogException(ex);
            }
        }

        /// <summary>
        /// Disposing the capture stops whichever camera loop is running at its next check.
        /// </summary>
        private void btnCancelPicture_Click(object sender, RoutedEventArgs e)
        {
            if (_videoSource != null)
            {
                _videoSource.Dispose();
                _videoSource = null;
            }
            btnTakePicture.Visibility = Visibility.Collapsed;
            btnCancelPicture.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The same frame loop as PlayCamera, but with no decoding and no Bind at the end, so the
        /// last frame stays in ImgCover for btnTakePicture to save.
        /// </summary>
        private void TakePicture()
        {
            try
            {
                using (var frame = new Mat())
                {
                    while (_videoSource != null && !_videoSource.IsDisposed)
                    {
                        try
                        {
                            _videoSource.Read(frame);
                        }
                        catch
                        {
                            // ignored
                        }
                        if (frame.Empty())
                        {
                            break;
                        }
                        using (var image = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(frame))
                        {
                            BitmapImage converted = Util.ConvertBitmapToBitmapImage(image);
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                            {
                                ImgCover.Source = converted;
                            }));
                        }
                    }
                    _videoSource?.Dispose();
                    _videoSource = null;
                    Cv2.DestroyAllWindows();
                }
            }
            catch (Exception ex)
            {
                if (_videoSource != null && !_videoSource.IsDisposed)
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                }
                Util.LogException(ex);
            }
        }

        /// <summary>
        /// Opens the camera and starts the live preview, showing both the take and cancel buttons.
        /// </summary>
        private async void mniTakePicture_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_videoSource == null)
                    _videoSource = new VideoCapture(0, VideoCaptureAPIs.ANY);
                if (_videoSource.IsOpened())
                {
                    btnTakePicture.Visibility = Visibility.Visible;
                    btnCancelPicture.Visibility = Visibility.Visible;
                    new Thread(TakePicture).Start();
                }
                else
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                    await DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString(), Application.Current.Resources["NoDeviceFound"].ToString());
                }
            }
            catch (Exception ex)
            {
                if (_videoSource != null && !_videoSource.IsDisposed)
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                }
                Util.LogException(ex);
            }
        }

        // ReSharper disable once AsyncVoidMethod
        private async void btnTakePicture_Click(object sender, RoutedEventArgs e)
        {
            // Stops the camera first so ImgCover keeps the last frame, then stores that image as a
            // new resource on the entity through RessourcesServices.AddImage.
            try
            {
                if (_videoSource != null && !_videoSource.IsDisposed)
                    _videoSource.Dispose();
                _videoSource = null;
                btnCancelPicture.Visibility = Visibility.Collapsed;
                btnTakePicture.Visibility = Visibility.Collapsed;
                await RessourcesServices.AddImage(Util.SaveImageData(ImgCover.Source), _objEntity, true);
            }
            catch (Exception ex)
            {
                if (_videoSource != null && !_videoSource.IsDisposed)
                {
                    _videoSource.Dispose();
                    _videoSource = null;
                }
                Util.LogException(ex);
            }
        }

        #endregion Private Method
    }
}
