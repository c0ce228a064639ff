/*
 * Dialog for registering a new media source: the user names it, picks a media type and an item
 * type, and chooses a folder. The constructor fills the item-type combo with every EntityType
 * except Loan and LateLoan. It fills the media-type combo from MediaServices.GetTypes. The folder
 * browser starts from MySettings.AddMediaLastPath and updates it. Ok runs Validate first and calls
 * MediaServices.Get only when every field is filled, then closes.
 */
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using MahApps.Metro.Controls;
using Ookii.Dialogs.Wpf;
using System;
using System.IO;
using System.Linq;
using Util = myCollections.Utils.Util;

namespace myCollections.Pages;

/// <summary>
/// Interaction logic for CreateNewMedia.xaml
/// </summary>
public partial class CreateNewMedia
{
    public CreateNewMedia()
    {
        InitializeComponent();

        // Loan and LateLoan are filtered out so they cannot be chosen as the item type of new
        // media.
        var lstEntity = Enum.GetValues(typeof(EntityType)).Cast<EntityType>()
            .Where(item => item != EntityType.Loan && item != EntityType.LateLoan).ToList();
        CboItemType.DataContext = lstEntity;
        // Reading Result makes the constructor wait until the media type list is available.
        CboMediaType.DataContext = MediaServices.GetTypes().Result;
    }

    private void cmdBrowse_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        VistaFolderBrowserDialog dlg = new();
        // The last path is reused only when it is non-blank and still exists on disk; otherwise
        // the dialog opens at its own default.
        if (!string.IsNullOrWhiteSpace(MySettings.AddMediaLastPath) && Directory.Exists(MySettings.AddMediaLastPath))
            dlg.SelectedPath = MySettings.AddMediaLastPath;

        if (dlg.ShowDialog() == true)
        {
            TxtPath.Text = dlg.SelectedPath;
            // Stored only when the user confirms, so cancelling keeps the previous remembered
            // path.
            MySettings.AddMediaLastPath = dlg.SelectedPath;
        }
    }

    private async void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Validate())
        {
            // Only the name, media type text, path and selected entity type come from the form;
            // PatternType.Folders and the boolean flags are the same for every media created here,
            // and Close waits until this call finishes.
            await MediaServices.Get(TxtMediaName.Text, CboMediaType.Text, TxtPath.Text, true, (EntityType)CboItemType.SelectedValue , PatternType.Folders, false, false, false, true, true, true, false);
            Close();
        }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Every check runs even after an earlier one fails, so all missing fields are flagged at once,
    /// and a passing field hides its label to clear a message left from an earlier attempt; returns
    /// true only when all four are non-blank.
    /// </summary>
    private bool Validate()
    {
        var bMedia = true;

        if (string.IsNullOrWhiteSpace(TxtMediaName.Text))
        {
            LblErrorMediaName.Text = @"Media name is mandatory.";
            LblErrorMediaName.Visibility = System.Windows.Visibility.Visible;
            bMedia = false;
        }
        else LblErrorMediaName.Visibility = System.Windows.Visibility.Hidden;

        if (string.IsNullOrWhiteSpace(TxtPath.Text))
        {
            LblErrorPath.Text = @"Path is mandatory.";
            LblErrorPath.Visibility = System.Windows.Visibility.Visible;
            bMedia = false;
        }
        else LblErrorPath.Visibility = System.Windows.Visibility.Hidden;

        // Both combos are checked by their displayed text rather than by their selection.
        if (string.IsNullOrWhiteSpace(CboItemType.Text))
        {
            LblErrorItemType.Text = @"Type is mandatory.";
            LblErrorItemType.Visibility = System.Windows.Visibility.Visible;
            bMedia = false;
        }
        else LblErrorItemType.Visibility = System.Windows.Visibility.Hidden;

        if (string.IsNullOrWhiteSpace(CboMediaType.Text))
        {
            LblErrorMediaType.Text = @"Media Type is mandatory.";
            LblErrorMediaType.Visibility = System.Windows.Visibility.Visible;
            bMedia = false;
        }
        else LblErrorMediaType.Visibility = System.Windows.Visibility.Hidden;

        return bMedia;
    }
}
