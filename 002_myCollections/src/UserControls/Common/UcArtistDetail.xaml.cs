/*
 * Shows one artist's details in a WPF control and refreshes the artist's data from provider
 * services. Refresh fills the name, dates, age, picture and text labels, then builds an
 * owned-titles panel and a to-buy panel from the artist's credits, each only while it is empty.
 * mniUpdateImage_Click starts a chain of three background workers that share _searchInfo: search
 * finds candidates, parse fetches a Hashtable for the chosen Id, and fill merges it into _artist.
 * In SearchMode.All, NextProvider moves through the providers in a fixed order and stops once
 * ArtistServices.IsComplete accepts the artist or no provider is left.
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
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Microsoft.Win32;
using myCollections.BL.Providers;
using myCollections.BL.Services;
using myCollections.Controls;
using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using myCollections.Utils.Exceptions;

namespace myCollections.UserControls.Common
{
    public partial class UcArtistDetail
    {
        #region Fields

        /// <summary>
        /// The workers always run in the order search, parse, fill; each completed handler starts
        /// the next worker, calls NextProvider or ends the run, and all of them read and write the
        /// shared fields below.
        /// </summary>
        private readonly BackgroundWorker _backgroundSearch = new();
        private readonly BackgroundWorker _backgroundParse = new();
        private readonly BackgroundWorker _backgroundFilling = new();
        private Artist _artist;
        /// <summary>
        /// Carries the current provider, search text, chosen Id, mode and message across all three
        /// workers; mniUpdateImage_Click replaces it before each run.
        /// </summary>
        private SearchInfo _searchInfo;
        private EntityType _entityType;
        /// <summary>
        /// Written on the search worker and read in its completed handler once the worker has
        /// finished.
        /// </summary>
        private Collection<PartialMatche> _searchResults;
        /// <summary>
        /// Passes the parse worker's output to the fill worker and to the parse completed handler.
        /// </summary>
        private Hashtable _itemResults;

        #endregion
        public UcArtistDetail()
        {
            InitializeComponent();
            // Handlers are attached once here; because the workers are started from the UI thread,
            // each RunWorkerCompleted handler runs back on that thread, so those handlers can
            // touch BusyIndicator directly.
            _backgroundSearch.DoWork += _backgroundSearch_DoWork;
            _backgroundSearch.RunWorkerCompleted += _backgroundSearch_RunWorkerCompleted;
            _backgroundParse.DoWork += _backgroundParse_DoWork;
            _backgroundParse.RunWorkerCompleted += _backgroundParse_RunWorkerCompleted;
            _backgroundFilling.DoWork += _backgroundFilling_DoWork;
            _backgroundFilling.RunWorkerCompleted += _backgroundFilling_RunWorkerCompleted;
        }

        #region Properties
        public Artist Artist
        {
            get { return _artist; }
            set { _artist = value; }
        }
        /// <summary>
        /// Decides which providers are searched at all in _backgroundSearch_DoWork.
        /// </summary>
        public EntityType EntityType
        {
            get { return _entityType; }
            set { _entityType = value; }
        }

        #endregion

        #region Private Methods

        #region BackgroundEvents
        private void _backgroundSearch_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Name parts are joined and trimmed, so an empty FirstName with LastName "X"
                // searches for "X" rather than " X".
                _searchInfo.Search = (_artist.FirstName + " " + _artist.LastName).Trim();
                // Each provider searches only for certain entity types; for any other type the
                // result is set to null, which the completed handler treats like zero hits and, in
                // SearchMode.All, moves on to the next provider.
                switch (_searchInfo.Provider)
                {
                    case SitesProvider.Iafd:
                        if (_entityType == EntityType.XXX) _searchResults = IafdServices.SearchPortrait(_searchInfo.Search);
                        else _searchResults = null;
                        break;
                    case SitesProvider.Tmdb:
                        if (_entityType == EntityType.Movie || _entityType == EntityType.Series || _entityType == EntityType.XXX)
                            _searchResults = TheMovieDbServices.SearchPortrait(_searchInfo.Search);
                        else _searchResults = null;
                        break;
                    case SitesProvider.AduldtDvdEmpire:
                        if (_entityType == EntityType.XXX) _searchResults = AdultdvdempireServices.SearchPortrait(_searchInfo.Search, true);
                        else _searchResults = null;
                        break;
                }
            }
            catch (MyCollectionsException ex)
            {
                // CatchException touches the cursor and BusyIndicator, so it is marshalled to the
                // UI thread; only MyCollectionsException is caught here.
                Dispatcher.Invoke(() => CatchException(ex));
            }
        }
        private async void _backgroundSearch_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A single hit is taken without asking, several open the PartialMatch dialog, and none
            // or null either ends the run or moves on, depending on the mode.
            if (_searchResults != null && _searchResults.Count > 0)
            {
                if (_searchResults.Count == 1)
                {
                    // The candidate's Link becomes the Id that the parse worker fetches.
                    _searchInfo.Id = _searchResults[0].Link;
                    BusyIndicator.BusyMessage = $"{Application.Current.Resources["GettingInfoFor"]} {_artist.FulleName} {Application.Current.Resources["From"]} {_searchInfo.Provider} {Application.Current.Resources["PleaseWait"]}";
                    _backgroundParse.RunWorkerAsync();
                }
                else
                {
                    var objWindow = new Pages.PartialMatch(_searchResults, _searchInfo.Provider);
                    objWindow.ShowDialog();
                    // An empty SelectedLink means the user closed the dialog without choosing.
                    if (!String.IsNullOrWhiteSpace(objWindow.SelectedLink))
                    {
                        _searchInfo.Id = objWindow.SelectedLink;
                        BusyIndicator.BusyMessage = $"{Application.Current.Resources["GettingInfoFor"]} {_artist.FulleName} {Application.Current.Resources["From"]} {_searchInfo.Provider} {Application.Current.Resources["PleaseWait"]}";
                        _backgroundParse.RunWorkerAsync();
                    }
                    else if (_searchInfo.SearchMode == SearchMode.All)
                        NextProvider();
                    else
                        BusyIndicator.IsBusy = false;
                }
            }
            else
            {
                // With no hits, SearchMode.Provider or a null provider stops here; in
                // SearchMode.All the failure is shown and the next provider is tried; any other
                // mode stops.
                if (_searchInfo.SearchMode == SearchMode.Provider || !_searchInfo.Provider.HasValue)
                    BusyIndicator.IsBusy = false;
                else if (_searchInfo.Provider.HasValue)
                {
                    if (_searchInfo.SearchMode == SearchMode.All)
                    {
                        BusyIndicator.BusyMessage = Application.Current.Resources["CantFindInfoFrom"].ToString() + _searchInfo.Provider.ToString();
                        NextProvider();
                    }
                    else
                        BusyIndicator.IsBusy = false;
                }
            }
        }
        private void _backgroundParse_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each async provider call is waited on synchronously, which blocks only this worker
            // thread and not the UI.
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
        private void _backgroundParse_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a non-empty Hashtable goes on to the fill step; an empty or null one is handled
            // like a failed search.
            if (_itemResults != null && _itemResults.Count > 0)
            {
                BusyIndicator.BusyMessage = $"{Application.Current.Resources["ProcessingInfoFor"]} {_artist.FulleName} {Application.Current.Resources["PleaseWait"]}";
                _backgroundFilling.RunWorkerAsync();
            }
            else
            {
                if (_searchInfo.SearchMode != SearchMode.All || !_searchInfo.Provider.HasValue)
                    BusyIndicator.IsBusy = false;
                else if (_searchInfo.Provider.HasValue)
                    NextProvider();
            }
        }
        private void _backgroundFilling_DoWork(object sender, DoWorkEventArgs e)
        {
            // The fill is skipped when the result holds an "Artist" key; otherwise
            // ArtistServices.Fill returns the artist that replaces _artist, which the Artist
            // property then exposes.
            if (_itemResults != null && !_itemResults.ContainsKey("Artist"))
                _artist = ArtistServices.Fill(_itemResults, _artist, _artist.FulleName).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        private async void _backgroundFilling_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BusyIndicator.BusyMessage = Application.Current.Resources["PreparingInfoForDisplay"].ToString();
            // Outside SearchMode.All one provider is enough, so the picture is shown and the run
            // ends; in SearchMode.All the chain continues, and NextProvider shows the picture once
            // no provider is left.
            if (_searchInfo.SearchMode != SearchMode.All)
            {
                ShowPicture();
                Cursor = null;
                BusyIndicator.IsBusy = false;
            }
            else
            {
                if (_searchInfo.SearchMode == SearchMode.All && _searchInfo.Provider.HasValue)
                    NextProvider();
                else
                    ShowPicture();
            }
        }
        /// <summary>
        /// Advances _searchInfo.Provider in the order null, Tmdb, AduldtDvdEmpire, Iafd, then null
        /// again, and starts a search for it. Example: from null with an incomplete artist, a Tmdb
        /// miss leads to AduldtDvdEmpire, then Iafd; after Iafd the provider becomes null, so the
        /// picture is shown and the busy indicator cleared.
        /// </summary>
        private void NextProvider()
        {
            // A complete artist ends the chain at once, before any further provider is tried.
            if (!ArtistServices.IsComplete(Artist))
            {
                if (!_searchInfo.Provider.HasValue)
                    _searchInfo.Provider = SitesProvider.Tmdb;
                else if (_searchInfo.Provider == SitesProvider.Tmdb)
                    _searchInfo.Provider = SitesProvider.AduldtDvdEmpire;
                else if (_searchInfo.Provider == SitesProvider.AduldtDvdEmpire)
                    _searchInfo.Provider = SitesProvider.Iafd;
                else if (_searchInfo.Provider == SitesProvider.Iafd)
                    _searchInfo.Provider = null;
                else
                    _searchInfo.Provider = null;
                // The message is built before the null check, but it is only shown when a provider
                // remains.
                _searchInfo.Message = $"{Application.Current.Resources["SearchingInfoFrom"]} {_searchInfo.Provider} {Application.Current.Resources["PleaseWait"]}";

                if (_searchInfo.Provider.HasValue)
                {
                    // A new search starts only while the parse worker is idle; otherwise nothing
                    // starts and BusyIndicator is left as it is.
                    if (!_backgroundParse.IsBusy)
                    {
                        BusyIndicator.BusyMessage = _searchInfo.Message;
                        _backgroundSearch.RunWorkerAsync();
                    }
                }
                else
                {
                    ShowPicture();
                    BusyIndicator.IsBusy = false;
                }
            }
            else
                BusyIndicator.IsBusy = false;
        }
        #endregion

        /// <summary>
        /// Fills the labels only for a non-null artist whose IsOld is false, loading credits first
        /// when there are none; the owned and to-buy panels are built only while empty, so repeated
        /// calls add no duplicates.
        /// </summary>
        public async Task Refresh(EntityType entityType)
        {
            if (Artist != null && !Artist.IsOld)
            {
                if (Artist.ArtistCredits == null || !Artist.ArtistCredits.Any())
                    Artist.ArtistCredits = await ArtistServices.GetCredits(Artist);

                LblName.Text = Artist.FulleName;
                if (Artist.BirthDay.HasValue)
                {
                    LblBirth.Text = Artist.BirthDay.Value.ToLongDateString();
                    // Age in whole years: one less while this year's birthday is still to come.
                    var years = DateTime.Now.Year - Artist.BirthDay.Value.Year;
                    TxtAge.Text = (DateTime.Now < Artist.BirthDay.Value.AddYears(years) ? years - 1 : years).ToString(CultureInfo.InvariantCulture);
                    LblBorn.Visibility = Visibility.Visible;
                    TxtAge.Visibility = Visibility.Visible;
                    LblAge.Visibility = Visibility.Visible;
                }
                else
                {
                    LblBorn.Visibility = Visibility.Hidden;
                    TxtAge.Visibility = Visibility.Hidden;
                    LblAge.Visibility = Visibility.Hidden;
                }
                if (Artist.Death.HasValue)
                {
                    LblDeath.Text = "Death : " + Artist.Death.Value.ToLongDateString();
                    if (Artist.BirthDay.HasValue)
                    {
                        // Applies the same whole-year rule as above, measured up to the death
                        // date, and overwrites the age computed from today; born in June and died
                        // in March 80 calendar years later gives 79.
                        var years = Artist.Death.Value.Year - Artist.BirthDay.Value.Year;
                        TxtAge.Text = (Artist.Death.Value < Artist.BirthDay.Value.AddYears(years) ? years - 1 : years).ToString(CultureInfo.InvariantCulture);
                    }
                    LblDeath.Visibility = Visibility.Visible;
                }
                else
                    LblDeath.Visibility = Visibility.Hidden;

                ShowPicture();
                // Ethnicity, breast and website labels keep their previous text when the value is
                // blank; only Bio gets fallback text.
                if (!String.IsNullOrWhiteSpace(Artist.Ethnicity)) LblEthnicity.Text = Artist.Ethnicity;
                if (!String.IsNullOrWhiteSpace(Artist.Breast)) LblBreast.Text = Artist.Breast;
                if (!String.IsNullOrWhiteSpace(Artist.Bio)) LblBio.Text = Artist.Bio;
                else
                    LblBio.Text = "No Bio !";

                if (!String.IsNullOrWhiteSpace(Artist.PlaceBirth))
                {
                    LblBirthPlace.Text = Artist.PlaceBirth;
                    LblIn.Visibility = Visibility.Visible;
                    // A birth place makes LblBorn visible even when no birthday is set.
                    LblBorn.Visibility = Visibility.Visible;
                }
                else
                    LblIn.Visibility = Visibility.Hidden;

                if (!String.IsNullOrWhiteSpace(Artist.WebSite))
                    LblSites.Text = Artist.WebSite;
            }

            if (Artist != null && !String.IsNullOrWhiteSpace(Artist.Aka))
                LblAka.Text = Artist.Aka;
            IList<string> ownedItems = null;
            if (WrpOwnItems.Children.Count == 0)
            {
                ownedItems = await ArtistServices.GetOwned(Artist, entityType);
                if (ownedItems != null)
                    foreach (var item in ownedItems)
                    {
                        // Owned titles become plain labels; for EntityType.XXX, a credit with the
                        // same title, compared upper-cased in the current culture, supplies its
                        // Notes as the tooltip.
                        var objLabel = new Label { Content = item };
                        if (Artist.ArtistCredits != null)
                            if (entityType == EntityType.XXX)
                            {
                                var credit = Artist.ArtistCredits.FirstOrDefault(x => x.Title.ToUpper(CultureInfo.CurrentCulture) == item.ToUpper(CultureInfo.CurrentCulture));
                                if (credit != null && !String.IsNullOrWhiteSpace(credit.Notes))
                                    objLabel.ToolTip = credit.Notes;
                            }
                        WrpOwnItems.Children.Add(objLabel);
                    }
            }
            if (WrpToBuyItems.Children.Count == 0)
            {
                // Owned titles are read here too when the owned panel was already filled.
                ownedItems ??= await ArtistServices.GetOwned(Artist, entityType);
                if (Artist.ArtistCredits != null)
                {
                    // Duplicates are removed with ArtistCreditComparer and the titles sorted; each
                    // credit whose title is not among the owned titles, ignoring case, becomes a
                    // buy link.
                    var credits = Artist.ArtistCredits.Distinct(new ArtistCreditComparer()).OrderBy(x => x.Title);
                    foreach (var item in credits)
                    {
                        if (ownedItems == null || !ownedItems.Contains(item.Title, StringComparer.InvariantCultureIgnoreCase))
                        {
                            var objLabel = new UcBuyLink { LblTitle = { Text = item.Title } };
                            // The tooltip is the release year and the notes, trimmed: year 1999
                            // with null Notes gives "1999", since null concatenates as an empty
                            // string.
                            if (item.ReleaseDate.HasValue)
                                objLabel.LblTitle.ToolTip = (item.ReleaseDate.Value.Year + " " + item.Notes).Trim();
                            else if (item.Notes != null)
                                objLabel.LblTitle.ToolTip = (item.Notes).Trim();
                            // Without a buy link only the link label is hidden; the title stays
                            // listed.
                            if (item.BuyLink != null && !String.IsNullOrWhiteSpace(item.BuyLink))
                            {
                                objLabel.LnkToBuy.NavigateUri = new Uri(item.BuyLink);
                                objLabel.LblToBuy.ToolTip = item.BuyLink;
                            }
                            else
                                objLabel.LblToBuy.Visibility = Visibility.Hidden;
                            WrpToBuyItems.Children.Add(objLabel);
                        }
                    }
                }
            }
        }

        private void ShowPicture()
        {
            // Stored bytes take priority; otherwise a default image decoded at 50 pixels high is
            // shown, frozen so it can no longer change.
            if (_artist.Picture != null)
                ImgPicture.Source = Util.CreateImage(_artist.Picture);
            else
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri("pack://application:,,,/myCollections;component/Images/elvis64.png");
                img.DecodePixelHeight = 50;
                img.EndInit();
                img.Freeze();
                ImgPicture.Source = img;
                // The default image is written back into Picture, so later calls take the first
                // branch, unless the user deleted the picture.
                if (!_artist.DontUseDefaultPicture)
                    _artist.Picture = Util.ConvertBitmapImageToByteArray(img);
            }
        }
        private void mniDeleteImage_Click(object sender, RoutedEventArgs e)
        {
            if (_artist.Picture != null)
            {
                // The flag is set before clearing, so ShowPicture shows the default image without
                // storing it in Picture.
                _artist.DontUseDefaultPicture = true;
                _artist.Picture = null;
                ShowPicture();
            }
        }
        private void mniReplaceImage_Click(object sender, RoutedEventArgs e)
        {
            // FilterIndex is one-based, so the Png filter is preselected.
            var openFileDialog = new OpenFileDialog
            {
                InitialDirectory = "c:\\",
                Filter = "JPEG files (*.jpg)|*.jpg|Png files (*.png)|*.png|All files (*.*)|*.*",
                FilterIndex = 2,
                RestoreDirectory = true
            };
            if (openFileDialog.ShowDialog().GetValueOrDefault())
                if (!String.IsNullOrWhiteSpace(openFileDialog.FileName))
                {
                    // The flag is set first, so if Picture ends up null, ShowPicture shows the
                    // default image without storing it.
                    Artist.DontUseDefaultPicture = true;
                    Artist.Picture = Util.LoadImageData(openFileDialog.FileName);
                    ShowPicture();
                }
        }
        /// <summary>
        /// Starts a provider search chain for the current artist; a missing artist is replaced by a
        /// new empty one so the workers have an object to read and fill.
        /// </summary>
        private void mniUpdateImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_artist == null)
                    _artist = new Artist();
                // A null provider makes NextProvider start at the first provider in its order; the
                // busy indicator is set first and cleared by whichever handler ends the chain.
                _searchInfo = new SearchInfo { Provider = null };
                BusyIndicator.IsBusy = true;
                NextProvider();
            }
            catch (Exception ex)
            {
                // Only failures raised synchronously in this handler reach this block; exceptions
                // thrown inside the workers are not caught here.
                CatchException(ex, String.Empty);
                BusyIndicator.IsBusy = false;
            }
            finally
            {
                Cursor = null;
            }
        }
        private void mniDelete_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            // Emptying the panel lets the next Refresh rebuild it, since Refresh only fills an
            // empty to-buy panel.
            ArtistServices.DeleteCredits(Artist);
            WrpToBuyItems.Children.Clear();
            Cursor = null;
        }

        /// <summary>
        /// Shared error path: resets the cursor, logs with the given parameter and logging flag,
        /// and clears the busy indicator so the control can be used again.
        /// </summary>
        private void CatchException(Exception ex, string param = "", bool logToAzur = true)
        {
            Cursor = null;
            Util.LogException(ex, param, logToAzur);
            BusyIndicator.IsBusy = false;
        }
        #endregion
    }
}
