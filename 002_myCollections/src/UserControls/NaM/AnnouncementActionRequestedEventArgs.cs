using System.Windows;

namespace myCollections.UserControls.NaM;

/// <summary>A button of the announcement popup (call to action, dismiss, remind later) was used; the source is the popup.</summary>
public class AnnouncementActionRequestedEventArgs : RoutedEventArgs
{
    public AnnouncementActionRequestedEventArgs(RoutedEvent routedEvent, object source)
        : base(routedEvent, source)
    {
    }
}
