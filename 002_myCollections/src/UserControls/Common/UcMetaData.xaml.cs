/*
 * Shows one checkbox per metadata name that MetaDataServices returns for the current entity's
 * object type, and ticks those names already in the entity's MetaDatas. Refresh builds the
 * checkboxes only on its first call and then sets the DataContext to the entity. The add button
 * asks for a new name in an AddLink dialog, passes it with the entity to MetaDataServices, and
 * adds a ticked checkbox unless one with that name is already in the panel.
 */
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Pages;
using myCollections.Utils;
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace myCollections.UserControls.Common
{
    /// <summary>
    /// Interaction logic for UcMetaData.xaml
    /// </summary>
    public partial class UcMetaData : UserControl
    {
        /// <summary>
        /// Set when the checkboxes are first built, so later Refresh calls only rebind.
        /// </summary>
        private bool _bLoaded;

        public UcMetaData()
        {
            InitializeComponent();
        }

        public IMyCollectionsData CurrentEntity { get; set; }

        /// <summary>
        /// CurrentEntity must be set before the first call, because AddCheckBox reads its
        /// ObjectType.
        /// </summary>
        public async Task Refresh()
        {
            if (!_bLoaded)
                await this.AddCheckBox();

            await Bind();
        }

        private async Task Bind()
        {
            if (CurrentEntity != null)
                this.DataContext = CurrentEntity;
        }

        private async Task AddCheckBox()
        {
            // The flag is set before the await, so a Refresh that starts while the names are still
            // loading does not build a second set of checkboxes.
            _bLoaded = true;

            var metaDatas = await MetaDataServices.Get(CurrentEntity.ObjectType);
            foreach (string item in metaDatas)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    var objCheckBox = new CheckBox
                                          {
                                              Margin = new Thickness(5, 0, 0, 0),
                                              Content = item,
                                              IsChecked = false
                                          };

                    // A name is ticked when any non-null entry of the entity's MetaDatas has
                    // exactly that Name.
                    if (CurrentEntity != null && CurrentEntity.MetaDatas != null)
                        foreach (var itemData in CurrentEntity.MetaDatas)
                            if (itemData != null && itemData.Name == item)
                            {
                                objCheckBox.IsChecked = true;
                                break;
                            }

                    objCheckBox.FontSize = GlobalSettings.FontSize;
                    RootPanel.Children.Add(objCheckBox);
                }
            }
        }

        private async void addMetaData_Click(object sender, RoutedEventArgs e)
        {
            AddLink addlink = new AddLink();
            addlink.ShowDialog();
            if (!string.IsNullOrWhiteSpace(addlink.Link))
            {
                var newtype = addlink.Link;
                await MetaDataServices.Get(newtype, this.CurrentEntity);
                // Compares the new name with each checkbox's text; the cast expects every child of
                // RootPanel to be a CheckBox.
                bool bExist =
                    RootPanel.Children.Cast<CheckBox>().Any(
                        item => item.Content.ToString() == newtype);
                if (!bExist)
                {
                    var objCheckBox = new CheckBox
                    {
                        Margin = new Thickness(5, 0, 0, 0),
                        Content = newtype,
                        IsChecked = true
                    };

                    objCheckBox.FontSize = GlobalSettings.FontSize;
                    RootPanel.Children.Add(objCheckBox);
                }
            }
        }
    }
}
