// Stand-in for the MahApps.Metro package (Flyout): a headered panel of the window that is
// shown (header over content, on its Background) while IsOpen is true and collapsed otherwise,
// docked to the side Position names.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom
    }

    public class Flyout : HeaderedContentControl
    {
        /// <summary>
        /// Setting IsOpen shows or collapses the panel at once, while MahApps slides the Flyout in
        /// and out with an animation.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((Flyout)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Position), typeof(Flyout),
            new PropertyMetadata(Position.Left, (d, e) => ((Flyout)d).Dock((Position)e.NewValue)));

        /// <summary>
        /// The header here is a plain presenter above the content, with no close button like the
        /// one in the MahApps Flyout header.
        /// </summary>
        static Flyout()
        {
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(DockPanel.DockProperty, System.Windows.Controls.Dock.Top);
            header.SetValue(MarginProperty, new Thickness(8));
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.AppendChild(header);
            dock.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(dock);
            var template = new ControlTemplate(typeof(Flyout)) { VisualTree = border };
            template.Seal();
            TemplateProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(template));
            BackgroundProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
        }

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            Dock(Position.Left);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public Position Position
        {
            get => (Position)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        private void Dock(Position position)
        {
            HorizontalAlignment = position switch
            {
                Position.Left => HorizontalAlignment.Left,
                Position.Right => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Stretch
            };
            VerticalAlignment = position switch
            {
                Position.Top => VerticalAlignment.Top,
                Position.Bottom => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Stretch
            };
        }
    }
}
