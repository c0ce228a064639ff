/*
 * Window for editing one Episode, either a new one or one passed in. On load the episode becomes
 * the binding source for the window and for EpisodeInfo, whose combos are initialised and set to
 * the current rating. Save trims the title, takes the rating from the combo when it parses as an
 * integer, and closes with DialogResult true. Cancel closes with false. The image menu items set
 * StillPath to a picked image or to a bundled default.
 */
using myCollections.Utils;
using myCollections.Utils.Enums;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using myCollections.Data.SqlLite;

namespace myCollections.Pages;

/// <summary>
/// Interaction logic for EditEpisode.xaml
/// </summary>
public partial class EditEpisode
{
    /// <summary>
    /// All edits are written to this object, and DialogResult tells the caller whether to keep
    /// them.
    /// </summary>
    private Episode _episode;

    public EditEpisode()
    {
        InitializeComponent();
        _episode = new Episode();
    }

    public EditEpisode(Episode episode)
    {
        InitializeComponent();
        _episode = episode;
    }

    private void cmdSave_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional keeps a missing title null instead of throwing.
        _episode.Title = _episode.Title?.Trim();

        if (!string.IsNullOrWhiteSpace(EpisodeInfo.CboRating.Text))
        {
            // Text that is not an integer leaves Rating unchanged, while " 4 " is trimmed and
            // stored as 4.
            if (int.TryParse(EpisodeInfo.CboRating.Text.Trim(), out var n))
                _episode.Rating = n;
        }

        DialogResult = true;
        Close();
    }

    private void cmdCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }


    private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
    {
        DataContext = _episode;

        EpisodeInfo.DataContext = _episode;
        // The combos are initialised before the current rating is selected in them.
        EpisodeInfo.InitCombo();
        EpisodeInfo.CboRating.SelectedItem = _episode.Rating;
    }

    private async void mniAddImage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var newImage = await PagesCommonFunction.GetImage(_episode.Id);
            // A null result means no image was chosen, so the existing StillPath is kept.
            if (newImage is not null) _episode.StillPath = newImage;
        }
        catch (Exception ex)
        {
            CatchException(ex);
        }
    }

    private void mniDeleteImage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Restores the bundled pilot image as the episode's still.
            _episode.StillPath = new Uri("pack://application:,,,/myCollections;component/Images/tv-pilot.png").AbsoluteUri;
        }
        catch (Exception ex)
        {
            // This path only logs, with no dialog, unlike CatchException.
            Util.LogException(ex, string.Empty, true);
        }
    }

    private void CatchException(Exception ex, string param = "", bool logToAzur = true)
    {
        Cursor = null;
        Util.LogException(ex, param, logToAzur);
        DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"].ToString()!, ex.Message);
    }
}
