/*
 * Shows one artist's details in a window and fills them in from web providers through three
 * background workers that run one after another. A provider menu click sets _searchInfo and starts
 * the search worker. When the search completes, the code picks one match, directly or through a
 * PartialMatch dialog, and starts the parse worker. The parse fills the _itemResults hashtable,
 * and its completion starts the filling worker, which merges that table into _artist. The filling
 * completion then hands the result to the detail control. The workers and their completion
 * handlers pass data only through the shared fields, and in All mode NextProvider moves on to the
 * next provider after each failure.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using myCollections.BL.Providers;
using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;
using myCollections.Utils.Exceptions;
using Artist = myCollections.Data.SqlLite.Artist;

#pragma warning disable CS4014

namespace myCollections.Pages;
/// <summary>
///     Lógica de interacción para ArtistDetail.xaml
/// </summary>
public partial class ArtistDetail
{
    //********************************************************************************************************
    //*******************************************CONSTRUCTORS*************************************************
    //********************************************************************************************************    
    public ArtistDetail(Artist artist, EntityType entityType)
    {
        InitializeComponent();
        _artist = artist;
        _entityType = entityType;
        // Each worker's handlers are wired before Init runs, so any RunWorkerAsync started later
        // finds its DoWork and completion handlers attached.
        _backgroundSearch.DoWork += _backgroundSearch_DoWork;
        _backgroundSearch.RunWorkerCompleted += _backgroundSearch_RunWorkerCompleted;
        _backgroundParse.DoWork += _backgroundParse_DoWork;
        _backgroundParse.RunWorkerCompleted += _backgroundParse_RunWorkerCompleted;
        _backgroundFilling.DoWork += _backgroundFilling_DoWork;
        _backgroundFilling.RunWorkerCompleted += _backgroundFilling_RunWorkerCompleted;
        Init();
    }


    /// <summary>
    ///     Class contructor
    /// </summary>
    public ArtistDetail(string fullname, EntityType entityType)
    {
        InitializeComponent();
        _entityType = entityType;
        _backgroundSearch.DoWork += _backgroundSearch_DoWork;
        _backgroundSearch.RunWorkerCompleted += _backgroundSearch_RunWorkerCompleted;
        _backgroundParse.DoWork += _backgroundParse_DoWork;
        _backgroundParse.RunWorkerCompleted += _backgroundParse_RunWorkerCompleted;
        _backgroundFilling.DoWork += _backgroundFilling_DoWork;
        _backgroundFilling.RunWorkerCompleted += _backgroundFilling_RunWorkerCompleted;
        // Init(fullname) is async void and isn't awaited, so the constructor returns before
        // ArtistServices.Get finishes, and the control stays empty until then.
        Init(fullname);
    }

    /// <summary>
    /// Sets the control's artist and entity type first and returns on a null artist, so Refresh
    /// runs only when there is something to show.
    /// </summary>
    private async void Init()
    {
        UserControlArtistDetailcArtistDetail.Artist = _artist;
        UserControlArtistDetailcArtistDetail.EntityType = _entityType;
        if (UserControlArtistDetailcArtistDetail.Artist == null)
            return;
        // ConfigureAwait(false) lets any continuation run off the UI thread; nothing follows the
        // await here.
        await UserControlArtistDetailcArtistDetail.Refresh(_entityType).ConfigureAwait(false);
    }

    #region Update via Web (CONTROLES)

    /// <summary>
    /// Cleared at the start of every search and set when a provider throws MyCollectionsException;
    /// the search completion shows it in place of the generic no-results text.
    /// </summary>
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Search, parse and filling run in that order, and each completion handler starts the next
    /// worker only when its own step found data.
    /// </summary>
    private readonly System.ComponentModel.BackgroundWorker _backgroundSearch = new();
    private readonly System.ComponentModel.BackgroundWorker _backgroundParse = new();
    private readonly System.ComponentModel.BackgroundWorker _backgroundFilling = new();


    /// <summary>
    /// Runs on a worker thread and reads the artist back from the detail control, so names edited
    /// on screen are what gets searched. The search text is the first and last name trimmed, e.g.
    /// first name "A" with an empty last name gives "A " and then "A".
    /// </summary>
    private void _backgroundSearch_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        try
        {
            _errorMessage = string.Empty;
            _artist = UserControlArtistDetailcArtistDetail.Artist;
            _searchInfo.Search = (_artist.FirstName + " " + _artist.LastName).Trim();
            // Each provider is searched only for the entity types in its case, and any other type
            // yields null, which the completion treats as no results. If Provider matches no case,
            // _searchResults keeps what the previous search left.
            switch (_searchInfo.Provider)
            {
                case SitesProvider.Iafd:
                    _searchResults = _entityType == EntityType.XXX
                        ? IafdServices.SearchPortrait(_searchInfo.Search)
                        : null;
                    break;

                case SitesProvider.Tmdb:
                    _searchResults = _entityType is EntityType.Movie or EntityType.Series or EntityType.XXX
                        ? TheMovieDbServices.SearchPortrait(_searchInfo.Search)
                        : null;
                    break;

                case SitesProvider.AduldtDvdEmpire:
                    _searchResults = _entityType == EntityType.XXX
                        ? AdultdvdempireServices.SearchPortrait(_searchInfo.Search, true)
                        : null;
                    break;
            }
        }
        catch (MyCollectionsException ex)
        {
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Runs on the UI thread after the search. One match goes straight to parsing, several go
    /// through the user's choice, and none leads to a message or to the next provider.
    /// </summary>
    private async void _backgroundSearch_RunWorkerCompleted(object sender,
        System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
        //Results found.
        if (_searchResults is { Count: > 0 })
            //If results found are just one we load it
            if (_searchResults.Count == 1)
            {
                // The match's Link becomes the Id that _backgroundParse_DoWork passes to the
                // provider's ParsePortrait.
                _searchInfo.Id = _searchResults[0].Link;
                BusyIndicator.BusyMessage =
                    $"{System.Windows.Application.Current.Resources["GettingInfoFor"]} {_artist.FulleName} {System.Windows.Application.Current.Resources["From"]} {_searchInfo.Provider} {System.Windows.Application.Current.Resources["PleaseWait"]}";
                _backgroundParse.RunWorkerAsync();
            }
            else //If we have more than one result we show a form to decide wich one fits
            {
                // ShowDialog blocks until the dialog closes, and a blank SelectedLink means the
                // user picked nothing.
                var objWindow = new PartialMatch(_searchResults, _searchInfo.Provider);
                objWindow.ShowDialog();

                if (!string.IsNullOrWhiteSpace(objWindow.SelectedLink))
                {
                    _searchInfo.Id = objWindow.SelectedLink;
                    BusyIndicator.BusyMessage =
                        $"{System.Windows.Application.Current.Resources["GettingInfoFor"]} {_artist.FulleName} {System.Windows.Application.Current.Resources["From"]} {_searchInfo.Provider} {System.Windows.Application.Current.Resources["PleaseWait"]}";
                    _backgroundParse.RunWorkerAsync();
                }
                else if (_searchInfo.SearchMode == SearchMode.All)
                {
                    NextProvider();
                }
                else
                {
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
            }
        else //Not results so looking for in rest of providers
        {
            // With no results in single-provider mode, or with no provider set, the search ends
            // with a message: the caught exception text if there is one, else CantFindAnyResults.
            if (_searchInfo.SearchMode == SearchMode.Provider || !_searchInfo.Provider.HasValue)
            {
                if (string.IsNullOrWhiteSpace(_errorMessage))
                    DialogManager.ShowMessageAsync(this,
                        ((System.Windows.Application.Current.Resources["Sorry"]) ?? "").ToString(),
                        ((System.Windows.Application.Current.Resources["CantFindAnyResults"]) ?? "").ToString());
                else
                    DialogManager.ShowMessageAsync(this,
                        ((System.Windows.Application.Current.Resources["Sorry"]) ?? "").ToString(),
                        _errorMessage);
                
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
            }
            else if (_searchInfo.Provider.HasValue)
            {
                // In All mode the status names the provider that came up empty before the chain
                // advances; in other modes the search ends with the no-results message.
                if (_searchInfo.SearchMode == SearchMode.All)
                {
                    BusyIndicator.BusyMessage =
                        ((System.Windows.Application.Current.Resources["CantFindInfoFrom"]) ?? "").ToString() + _searchInfo.Provider;
                    NextProvider();
                }
                else
                {
                    DialogManager.ShowMessageAsync(this,
                        ((System.Windows.Application.Current.Resources["Sorry"]) ?? "").ToString(),
                        ((System.Windows.Application.Current.Resources["CantFindAnyResults"]) ?? "").ToString());
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
            }
        }
    }

    /// <summary>
    /// Blocks the worker thread on each async ParsePortrait with GetAwaiter().GetResult(), which
    /// stays off the UI thread. A provider that matches no case leaves _itemResults unchanged.
    /// </summary>
    private void _backgroundParse_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        switch (_searchInfo.Provider)
        {
            case SitesProvider.AduldtDvdEmpire:
                _itemResults = AdultdvdempireServices.ParsePortrait(_searchInfo.Id).ConfigureAwait(false).GetAwaiter().GetResult();
                break;

            case SitesProvider.Tmdb:
                _itemResults = TheMovieDbServices.ParsePortrait(_searchInfo.Id).ConfigureAwait(false).GetAwaiter().GetResult();
                break;

            case SitesProvider.Iafd:
                _itemResults = IafdServices.ParsePortrait(_searchInfo.Id).ConfigureAwait(false).GetAwaiter().GetResult();
                break;
        }
    }

    /// <summary>
    /// A null table and an empty table are handled alike. In All mode with a provider set the chain
    /// advances; otherwise a no-results message is shown and the controls are re-enabled.
    /// </summary>
    private void _backgroundParse_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
        //Results found.
        if (_itemResults != null)
        {
            if (_itemResults.Count > 0)
            {
                BusyIndicator.BusyMessage =
                    $"{System.Windows.Application.Current.Resources["ProcessingInfoFor"]} {_artist.FulleName} {System.Windows.Application.Current.Resources["PleaseWait"]}";
                _backgroundFilling.RunWorkerAsync();
            }
            else
            {
                if (_searchInfo.SearchMode == SearchMode.All && _searchInfo.Provider.HasValue)
                {
                    NextProvider();
                }
                else
                {
                    DialogManager.ShowMessageAsync(this,
                        ((System.Windows.Application.Current.Resources["Sorry"]) ?? "").ToString(),
                        ((System.Windows.Application.Current.Resources["CantFindAnyResults"]) ?? "").ToString());
                    BusyIndicator.IsBusy = false;
                    IsEnabledControls(true);
                }
            }
        }
        else
        {
            if (_searchInfo.SearchMode == SearchMode.All && _searchInfo.Provider.HasValue)
            {
                NextProvider();
            }
            else
            {
                DialogManager.ShowMessageAsync(this,
                    ((System.Windows.Application.Current.Resources["Sorry"]) ?? "").ToString(),
                    ((System.Windows.Application.Current.Resources["CantFindAnyResults"]) ?? "").ToString());
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
            }
        }
    }

    /// <summary>
    /// Merges the parsed table into _artist, with the full name passed along, and blocks on the
    /// async Fill. A null table, or one holding an "Artist" key, leaves _artist as it was.
    /// </summary>
    private void _backgroundFilling_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        if (_itemResults != null && !_itemResults.ContainsKey("Artist"))
            _artist = ArtistServices.Fill(_itemResults, _artist, _artist.FulleName).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Outside All mode the filled artist is pushed into the control and refreshed, then the busy
    /// state ends. In All mode only the busy message changes here.
    /// </summary>
    private async void _backgroundFilling_RunWorkerCompleted(object sender,
        System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
        BusyIndicator.BusyMessage = ((System.Windows.Application.Current.Resources["PreparingInfoForDisplay"]) ?? "").ToString();
        if (_searchInfo.SearchMode != SearchMode.All)
        {
            UserControlArtistDetailcArtistDetail.Artist = _artist;
            await UserControlArtistDetailcArtistDetail.Refresh(_entityType);
            // Setting Cursor to null restores the window's default cursor.
            Cursor = null;
            BusyIndicator.IsBusy = false;
            IsEnabledControls(true);
        }
    }

    #endregion

    #region Instance variables (CONTROLES)

    /// <summary>
    /// _artist is the artist being edited and is replaced by the result of ArtistServices.Fill.
    /// _searchInfo is rebuilt on each menu click. _searchResults and _itemResults carry data from
    /// each worker thread to its completion handler.
    /// </summary>
    private Artist _artist;
    private EntityType _entityType;
    private SearchInfo _searchInfo;
    private Collection<PartialMatche> _searchResults;
    private Hashtable _itemResults;

    #endregion

    #region With Url (CONTROLS)

    /// <summary>
    /// Loads the artist by full name through ArtistServices.Get and shows it, using the same null
    /// check and refresh as Init(). Because it is async void, callers can't await it.
    /// </summary>
    public async void Init(string fullname)
    {
        UserControlArtistDetailcArtistDetail.Artist = await ArtistServices.Get(fullname);
        UserControlArtistDetailcArtistDetail.EntityType = _entityType;
        if (UserControlArtistDetailcArtistDetail.Artist == null)
            return;
        await UserControlArtistDetailcArtistDetail.Refresh(_entityType).ConfigureAwait(false);
    }

    #endregion

    #region Update via Web

    /// <summary>
    /// Locks the detail control and both buttons while a look-up runs, so nothing can be saved or
    /// started mid-chain. Every path that ends a look-up calls it with true.
    /// </summary>
    private void IsEnabledControls(bool isenabled)
    {
        UserControlArtistDetailcArtistDetail.IsEnabled = isenabled;
        webUpdateButton.IsEnabled = isenabled;
        saveButton.IsEnabled = isenabled;
    }

    #endregion

    #region Events (CONTROLES)

    #region Cancel button

    /// <summary>
    /// Closes without setting DialogResult, so a ShowDialog caller gets false, as opposed to the
    /// true set by SaveButton_Click.
    /// </summary>
    private void cmdCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    #endregion

    #region SaveButton

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Bio is copied from the LblBio text onto the artist before it is written, unless it shows
        // the placeholder of an empty bio (a look-up may have filled the bio behind it).
        if (UserControlArtistDetailcArtistDetail.Artist != null && UserControlArtistDetailcArtistDetail.LblBio.Text != "No Bio !")
            UserControlArtistDetailcArtistDetail.Artist.Bio = UserControlArtistDetailcArtistDetail.LblBio.Text;
        // The artist is written with the GlobalSettings.FastSearch flag, and DialogResult = true
        // tells a ShowDialog caller that a save took place.
        ArtistServices.Update(UserControlArtistDetailcArtistDetail.Artist, GlobalSettings.FastSearch);
        DialogResult = true;
        Close();
    }

    #endregion

    #region Update via Web

    /// <summary>
    /// Starts a single-provider look-up. The three menu handlers are identical except for the
    /// provider they set, and none of them awaits anything despite being async.
    /// </summary>
    private async void mniAdultEmpire_Click(object sender, RoutedEventArgs e)
    {
        var strOldTitle = Title;
        try
        {
            _searchInfo = new SearchInfo
            {
                SearchMode = SearchMode.Provider,
                Provider = SitesProvider.AduldtDvdEmpire
            };
            IsEnabledControls(false);
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyMessage =
                $"{System.Windows.Application.Current.Resources["SearchingInfoFrom"]} {_searchInfo.Provider} {System.Windows.Application.Current.Resources["PleaseWait"]}";
            // RunWorkerAsync throws on a worker that is already running, so a click during a
            // search doesn't start a second one.
            if (!_backgroundSearch.IsBusy)
                _backgroundSearch.RunWorkerAsync();
        }
        catch (System.Exception ex)
        {
            // The catch logs the error, shows its message and restores the title, cursor, busy
            // indicator and controls, so the window isn't left locked.
            CatchException(ex);
            Cursor = null;
            Title = strOldTitle;
            BusyIndicator.IsBusy = false;
            IsEnabledControls(true);
        }
    }

    /// <summary>
    /// Same as mniAdultEmpire_Click, but searches the provider set in _searchInfo below.
    /// </summary>
    private async void mniTMDB_Click(object sender, RoutedEventArgs e)
    {
        var strOldTitle = Title;
        try
        {
            _searchInfo = new SearchInfo
            {
                SearchMode = SearchMode.Provider,
                Provider = SitesProvider.Tmdb
            };
            IsEnabledControls(false);
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyMessage =
                $"{System.Windows.Application.Current.Resources["SearchingInfoFrom"]} {_searchInfo.Provider} {System.Windows.Application.Current.Resources["PleaseWait"]}";
            if (!_backgroundSearch.IsBusy)
                _backgroundSearch.RunWorkerAsync();
        }
        catch (System.Exception ex)
        {
            CatchException(ex);
            Cursor = null;
            Title = strOldTitle;
            BusyIndicator.IsBusy = false;
            IsEnabledControls(true);
        }
    }

    /// <summary>
    /// Same as mniAdultEmpire_Click, but searches the provider set in _searchInfo below.
    /// </summary>
    private async void mniIafd_Click(object sender, RoutedEventArgs e)
    {
        var strOldTitle = Title;
        try
        {
            _searchInfo = new SearchInfo
            {
                SearchMode = SearchMode.Provider,
                Provider = SitesProvider.Iafd
            };
            IsEnabledControls(false);
            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyMessage =
                $"{System.Windows.Application.Current.Resources["SearchingInfoFrom"]} {_searchInfo.Provider} {System.Windows.Application.Current.Resources["PleaseWait"]}";
            if (!_backgroundSearch.IsBusy)
                _backgroundSearch.RunWorkerAsync();
        }
        catch (System.Exception ex)
        {
            CatchException(ex);
            Cursor = null;
            Title = strOldTitle;
            BusyIndicator.IsBusy = false;
            IsEnabledControls(true);
        }
    }

    /// <summary>
    /// Advances the All-mode chain one step, from no provider through the three providers in the
    /// order below and then back to null, which ends the chain and re-enables the controls. If
    /// ArtistServices.IsComplete reports the artist complete, the chain stops at once with an
    /// AllInfoAreUpToDate message. For example, from a null provider the next search uses the first
    /// provider in the chain.
    /// </summary>
    private void NextProvider()
    {
        if (!ArtistServices.IsComplete(_artist))
        {
            if (_searchInfo.Provider == null)
                _searchInfo.Provider = SitesProvider.Tmdb;
            else if (_searchInfo.Provider == SitesProvider.Tmdb)
                _searchInfo.Provider = SitesProvider.AduldtDvdEmpire;
            else if (_searchInfo.Provider == SitesProvider.AduldtDvdEmpire)
                _searchInfo.Provider = SitesProvider.Iafd;
            else if (_searchInfo.Provider == SitesProvider.Iafd)
                _searchInfo.Provider = null;
            else
                _searchInfo.Provider = null;
            // Built after the provider advances, so it names the provider about to be searched.
            _searchInfo.Message =
                $"{System.Windows.Application.Current.Resources["SearchingInfoFrom"]} {_searchInfo.Provider} {System.Windows.Application.Current.Resources["PleaseWait"]}";
            if (_searchInfo.Provider.HasValue)
            {
                // A new search starts only while the parse worker is idle; otherwise neither a
                // search nor a reset happens here.
                if (!_backgroundParse.IsBusy)
                {
                    BusyIndicator.BusyMessage = _searchInfo.Message;
                    _backgroundSearch.RunWorkerAsync();
                }
            }
            else
            {
                BusyIndicator.IsBusy = false;
                IsEnabledControls(true);
            }
        }
        else
        {
            DialogManager.ShowMessageAsync(this, ((System.Windows.Application.Current.Resources["Done"]) ?? "").ToString(),
                ((System.Windows.Application.Current.Resources["AllInfoAreUpToDate"]) ?? "").ToString());
            BusyIndicator.IsBusy = false;
            IsEnabledControls(true);
        }
    }

    /// <summary>
    /// Resets the cursor, logs through Util.LogException with the given param and logToAzur flag,
    /// then shows the exception message in a dialog.
    /// </summary>
    private void CatchException(System.Exception ex, string param = "", bool logToAzur = true)
    {
        Cursor = null;
        Util.LogException(ex, param, logToAzur);
        DialogManager.ShowMessageAsync(this, ((System.Windows.Application.Current.Resources["Sorry"]) ?? "").ToString(), ex.Message);
    }

    private void cmdUpdateWeb_Click(object sender, RoutedEventArgs e)
    {
    }

    #endregion

    #endregion
}
