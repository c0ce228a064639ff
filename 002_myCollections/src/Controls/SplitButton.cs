/*
 * Gives Button a template built in code: a bordered DockPanel with a small arrow button docked
 * right and the content filling the rest. A click on the content area raises the SplitButton's own
 * Click; the arrow is a separate inner Button whose Click goes to OpenMenu, which marks it handled
 * and opens the SplitButton's ContextMenu under it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace myCollections.Controls
{
    /// <summary>
    /// A button whose main part raises Click and whose arrow opens its ContextMenu below it.
    /// </summary>
    public class SplitButton : Button
    {
        static SplitButton()
        {
            var arrow = new FrameworkElementFactory(typeof(Button));
            arrow.SetValue(ContentProperty, "▾");
            arrow.SetValue(DockPanel.DockProperty, Dock.Right);
            arrow.SetValue(MarginProperty, new Thickness(4, 0, 0, 0));
            arrow.AddHandler(ClickEvent, new RoutedEventHandler(OpenMenu));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            // The arrow is appended before the ContentPresenter because a DockPanel gives its last
            // child the remaining space; docked right, the arrow stays at the end.
            dock.AppendChild(arrow);
            dock.AppendChild(content);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, SystemColors.ControlBrush);
            border.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(4, 1, 1, 1));
            border.AppendChild(dock);
            var template = new ControlTemplate(typeof(SplitButton)) { VisualTree = border };
            template.Seal();
            TemplateProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(template));
        }

        /// <summary>The arrow's click stops here, so it does not reach the SplitButton's Click.</summary>
        private static void OpenMenu(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The arrow's TemplatedParent is the SplitButton whose template created it; with no
            // ContextMenu the click does nothing more.
            if (((FrameworkElement)sender).TemplatedParent is not SplitButton button || button.ContextMenu == null) return;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }
}
