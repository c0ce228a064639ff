/*
 * Builds its control template in code, once, in the static constructor: a grid holding a
 * ContentPresenter for the content and, on top of it, a semi-transparent veil with a bordered
 * message box. The veil's visibility and the message text are bound to IsBusy and BusyMessage on
 * the templated parent, so setting either property updates the view with no other code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace myCollections.Controls
{
    /// <summary>
    /// Shows its content; while IsBusy is true a veil over it blocks input and shows BusyMessage.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyMessageProperty = DependencyProperty.Register(
            nameof(BusyMessage), typeof(string), typeof(BusyIndicator), new PropertyMetadata(string.Empty));

        static BusyIndicator()
        {
            var message = new FrameworkElementFactory(typeof(TextBlock));
            message.SetBinding(TextBlock.TextProperty, new Binding(nameof(BusyMessage)) { RelativeSource = RelativeSource.TemplatedParent });
            message.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            message.SetValue(MarginProperty, new Thickness(15));
            var box = new FrameworkElementFactory(typeof(Border));
            box.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            box.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(message);
            var veil = new FrameworkElementFactory(typeof(Grid));
            // Alpha 96 out of 255 dims the content behind the veil while leaving it visible.
            veil.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)));
            // BooleanToVisibilityConverter maps false to Collapsed, so an idle control lets input
            // reach the content; true gives Visible, and the veil's background then takes hits
            // over the whole area.
            veil.SetBinding(VisibilityProperty, new Binding(nameof(IsBusy))
                { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            veil.AppendChild(box);
            var grid = new FrameworkElementFactory(typeof(Grid));
            // The veil is appended after the ContentPresenter, so it is drawn above the content in
            // the same grid cell.
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(veil);
            var template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid };
            // The template is sealed before it becomes the default for every BusyIndicator through
            // the Template metadata override.
            template.Seal();
            TemplateProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(template));
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public string BusyMessage
        {
            get => (string)GetValue(BusyMessageProperty);
            set => SetValue(BusyMessageProperty, value);
        }
    }
}
