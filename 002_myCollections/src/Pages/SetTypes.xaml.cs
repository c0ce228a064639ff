using MahApps.Metro.Controls.Dialogs;
using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace myCollections.Pages
{
    /// <summary>
    /// Sets the genres of the selected items of one kind: the first item's genres are shown
    /// ticked, and the ticked ones replace the genres of every item.
    /// </summary>
    public partial class SetTypes
    {
        private readonly List<ThumbItem> _items;
        private readonly IServices _service;

        public SetTypes(IList items, EntityType entityType)
        {
            InitializeComponent();
            _items = items.OfType<ThumbItem>().ToList();
            _service = Util.GetService(entityType);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_items.Count == 0) return;
                Genres.CurrentEntity = await _service.GetItem(_items[0].Id, true);
                await Genres.Refresh();
            }
            catch (Exception ex)
            {
                CatchException(ex);
            }
        }

        private async void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ok.IsEnabled = false;
                var names = Genres.RootPanel.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => box.Content.ToString()).ToList();
                foreach (var item in _items)
                {
                    var entity = await _service.GetItem(item.Id, false);
                    if (entity == null) continue;
                    await Dal.DeleteGenreLinks(entity.ObjectType, CommonServices.GetLinkOwner(entity));
                    entity.Genres = new List<Genre>();
                    await GenreServices.AddGenres(names, entity);
                    item.Type = string.Join(",", names);
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Ok.IsEnabled = true;
                CatchException(ex);
            }
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CatchException(Exception ex)
        {
            Util.LogException(ex);
            DialogManager.ShowMessageAsync(this, Application.Current.Resources["Sorry"]?.ToString(), ex.Message);
        }
    }
}
