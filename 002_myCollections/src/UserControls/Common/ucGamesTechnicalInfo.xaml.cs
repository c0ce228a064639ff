/*
 * Shows a game entity's technical details, its metadata checkboxes and its trailer links in a WPF
 * control. Refresh builds the metadata checkboxes once, if metadata is shown, and then calls Bind.
 * Bind sets the DataContext and fills the trailer list from the entity's resources. Dialog-driven
 * handlers add metadata types and trailer links, and the list handlers remove or open trailers.
 * CurrentEntity must be set before Refresh while ShowMetaData is true, because AddCheckBox reads
 * its ObjectType without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Pages;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.UserControls.Common
{
  public partial class ucGamesTechnicalInfo
  {
    /// <summary>
    /// Set at the start of AddCheckBox, before its await, so a second Refresh during loading does
    /// not add the checkboxes twice.
    /// </summary>
    private bool _bLoaded;
    /// <summary>
    /// Keeps the context menu defined in XAML so that ShowMetaData can remove it and put it back
    /// later.
    /// </summary>
    private readonly ContextMenu _metaDataContextMenu;
    private bool _showMetaData = true;

    public ucGamesTechnicalInfo()
    {
      InitializeComponent();
      _metaDataContextMenu = ContextMenu;
    }

    public IMyCollectionsData CurrentEntity { get; set; }

    public bool ShowMetaData
    {
      get => _showMetaData;
      set
      {
        _showMetaData = value;
        // Hiding metadata collapses its row to zero and lifts the 80 cap on the technical row, so
        // that row can take the freed space.
        MetaDataRow.Height = value ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        MetaDataRow.MinHeight = value ? 60 : 0;
        MetaDataLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        MetaDataScrollViewer.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        TechnicalRow.MaxHeight = value ? 80 : double.PositiveInfinity;

        ContextMenu = value ? _metaDataContextMenu : null;
      }
    }

    public void Refresh()
    {
      // The checkboxes are built only once per control instance, even if the entity changes later.
      if (ShowMetaData && !_bLoaded)
        AddCheckBox();

      Bind();
    }

    private void Bind()
    {
      if (CurrentEntity != null)
      {
        DataContext = CurrentEntity;
        // Bind runs again after a look-up, so the list is rebuilt rather than added to.
        CurrentTrailers.Items.Clear();
        if (CurrentEntity.Ressources != null)
        {
          // Resources are matched by type name text against the enum value's name.
          var trailers = CurrentEntity.Ressources.Where(x => x.ResourcesType.Name == RessourceType.Trailer.ToString());
          if (trailers != null)
            foreach (var ressource in trailers)
            {
              // Resources marked old are left out of the list.
              if (!ressource.IsOld)
              {
                // For YouTube, Value is treated as the video id and turned into an embed URL.
                // Other resources use Link itself.
                if (ressource.Link == "YouTube")
                  CurrentTrailers.Items.Add("https://www.youtube.com/embed/" + Util.GetString(ressource.Value));
                else
                  CurrentTrailers.Items.Add(ressource.Link);
              }
            }
        }
      }
    }

    private async void AddCheckBox()
    {
      _bLoaded = true;
      // AddCheckBox is async void, so Refresh calls Bind without waiting, and the checkboxes
      // appear only once the service returns.
      var metaDataNames = await MetaDataServices.Get(CurrentEntity.ObjectType);

      foreach (string item in metaDataNames)
      {
        if (string.IsNullOrWhiteSpace(item))
          continue;

        // A box starts unchecked and is checked only if the entity already has metadata with
        // exactly this name.
        CheckBox objCheckBox = new() { Margin = new Thickness(5, 0, 0, 0), Content = item, IsChecked = false };

        objCheckBox.FontSize = GlobalSettings.FontSize;

        //Find the associated elements for each check box so we can initialize the state appropriately.
        if (CurrentEntity != null)
        {
          if (CurrentEntity.MetaDatas != null)
          {
            foreach (var itemData in CurrentEntity.MetaDatas)
            {
              if (itemData != null)
                if (itemData.Name == item)
                {
                  objCheckBox.IsChecked = true;
                  break;
                }
            }
          }
        }

        RootPanel.Children.Add(objCheckBox);
      }
    }

    private async void addMetaData_Click(object sender, RoutedEventArgs e)
    {
      AddLink addlink = new();
      addlink.ShowDialog();

      if (!string.IsNullOrWhiteSpace(addlink.Link))
      {
        string newtype = addlink.Link;
        await MetaDataServices.Get(newtype, CurrentEntity);

        // Duplicates are found by comparing the checkbox text with the new name. This assumes
        // every child of RootPanel is a CheckBox.
        var bExist = RootPanel.Children.Cast<CheckBox>().Any(item => item.Content.ToString() == newtype);

        if (!bExist)
        {
          CheckBox objCheckBox = new() { Margin = new Thickness(5, 0, 0, 0), Content = newtype, IsChecked = true };

          objCheckBox.FontSize = GlobalSettings.FontSize;

          RootPanel.Children.Add(objCheckBox);
        }
      }
    }

    private void CurrentTrailers_KeyUp(object sender, KeyEventArgs e)
    {
      // The Space key removes the selected trailer, but only from the displayed list.
      if (e.Key == Key.Space)
        CurrentTrailers.Items.Remove(CurrentTrailers.SelectedItem);
    }

    private void CurrentTrailers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (sender is ListBox listBox)
      {
        if (listBox.Items.Count == 0) return;

        if (listBox.SelectedItem != null)
        {
          if (!string.IsNullOrWhiteSpace(listBox.SelectedItem.ToString()))
            Util.OpenUrl(listBox.SelectedItem.ToString());
        }
      }
    }

    private void mniAddTrailer_Click(object sender, RoutedEventArgs e)
    {
      AddLink addlink = new();
      addlink.ShowDialog();

      if (!string.IsNullOrWhiteSpace(addlink.Link))
      {
        // A link already in the list is not added again. CurrentEntity's resources are not changed
        // here.
        if (!CurrentTrailers.Items.Contains(addlink.Link))
          CurrentTrailers.Items.Add(addlink.Link);
      }
    }

    private void mniDeleteAllTrailers_Click(object sender, RoutedEventArgs e)
    {
      CurrentTrailers.Items.Clear();
    }
  }
}
