// Stand-in for the MahApps.Metro package (MetroWindow): the program's windows are plain WPF
// windows under this name, and its XAML namespace maps onto MahApps.Metro.Controls.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
