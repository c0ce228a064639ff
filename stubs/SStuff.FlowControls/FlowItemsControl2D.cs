// Stand-in for the SStuff.FlowControls package (FlowItemsControl2D): a selectable row of items
// (a horizontal ListBox) that keeps the selected item in view, with SelectedIndex/SelectedItem.
using System.Windows;
using System.Windows.Controls;

namespace SStuff.FlowControls
{
    public class FlowItemsControl2D : ListBox
    {
        static FlowItemsControl2D()
        {
            var panel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var template = new ItemsPanelTemplate(panel);
            template.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(FlowItemsControl2D), new FrameworkPropertyMetadata(template));
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem != null)
                ScrollIntoView(SelectedItem);
        }
    }
}
