/*
 * Dialog that offers artist full names in a combo box, loaded asynchronously after construction.
 * Save stores the typed text in FullName and closes, while cancel resets FullName to empty before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using myCollections.BL.Services;

namespace myCollections.Pages
{
    /// <summary>
    /// Logica di interazione per AddActor.xaml
    /// </summary>
    public partial class AddActor
    {
        public AddActor()
        {
            InitializeComponent();
            Init();
        }

        private async void Init()
        {
            // Names are fetched only when the combo does not already hold a string list.
            if (CboName.DataContext == null || CboName.DataContext.GetType() != typeof(List<string>))
            {
                CboName.DataContext = await ArtistServices.GetFullNames();
            }
            CboName.SelectedItem = string.Empty;
        }

        public string FullName { get; set; } = string.Empty;

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            FullName = CboName.Text;
            Close();
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            FullName = string.Empty;
            Close();
        }
    }
}
