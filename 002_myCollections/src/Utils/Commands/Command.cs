/*
 * Defines shared routed commands for WPF command binding: four grid-view actions owned by
 * UcGridView and two update actions owned by MovieUpdate. No handlers are attached here, so a
 * command only does something where an element registers a CommandBinding for it.
 */
using System.Windows.Input;
using myCollections.Pages;
using myCollections.UserControls.Common;

namespace myCollections.Utils.Commands
{
    class Command
    {
        public static readonly RoutedCommand EditItem = new RoutedCommand("EditItem", typeof(UcGridView));
        public static readonly RoutedCommand PlayItem = new RoutedCommand("PlayItem", typeof(UcGridView));
        public static readonly RoutedCommand DeleteItem = new RoutedCommand("DeleteItem", typeof(UcGridView));
        public static readonly RoutedCommand TrailerItem = new RoutedCommand("TrailerItem", typeof(UcGridView));

        public static readonly RoutedCommand ChangePhoto = new RoutedCommand("ChangePhoto", typeof(MovieUpdate));
        public static readonly RoutedCommand UpdateArtist = new RoutedCommand("UpdateArtist", typeof(MovieUpdate));
    }

}
