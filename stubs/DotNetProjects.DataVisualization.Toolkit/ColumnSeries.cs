// Stand-in for the DotNetProjects.DataVisualization.Toolkit package (ColumnSeries): draws one
// bar per item of ItemsSource, as high as its DependentValuePath value against the largest,
// with the IndependentValuePath value written under it and the value above it.
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting
{
    public class ColumnSeries : FrameworkElement
    {
        private const double LabelHeight = 20;

        /// <summary>
        /// Only replacing ItemsSource redraws; adding to or removing from the same collection does
        /// not, unlike the package's series.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(ColumnSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty DependentValuePathProperty = DependencyProperty.Register(
            nameof(DependentValuePath), typeof(string), typeof(ColumnSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IndependentValuePathProperty = DependencyProperty.Register(
            nameof(IndependentValuePath), typeof(string), typeof(ColumnSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string DependentValuePath
        {
            get => (string)GetValue(DependentValuePathProperty);
            set => SetValue(DependentValuePathProperty, value);
        }

        public string IndependentValuePath
        {
            get => (string)GetValue(IndependentValuePathProperty);
            set => SetValue(IndependentValuePathProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var items = ItemsSource?.Cast<object>().ToList();
            if (items == null || items.Count == 0 || RenderSize.Width <= 0 || RenderSize.Height <= LabelHeight * 2)
                return;

            var values = items.Select(i => Convert.ToDouble(Read(i, DependentValuePath) ?? 0, CultureInfo.CurrentCulture)).ToList();
            var max = Math.Max(values.Max(), 1);
            var slot = RenderSize.Width / items.Count;
            var plotHeight = RenderSize.Height - LabelHeight * 2;
            var bottom = RenderSize.Height - LabelHeight;
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            for (var i = 0; i < items.Count; i++)
            {
                var height = values[i] / max * plotHeight;
                var left = i * slot;
                drawingContext.DrawRectangle(SystemColors.HighlightBrush, null,
                    new Rect(left + slot * 0.15, bottom - height, slot * 0.7, height));
                DrawLabel(drawingContext, values[i].ToString(CultureInfo.CurrentCulture), left, slot, bottom - height - LabelHeight, dpi);
                DrawLabel(drawingContext, Read(items[i], IndependentValuePath)?.ToString() ?? string.Empty, left, slot, bottom, dpi);
            }
        }

        private static void DrawLabel(DrawingContext drawingContext, string text, double left, double width, double top, double dpi)
        {
            var label = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(SystemFonts.MessageFontFamily.Source), SystemFonts.MessageFontSize, SystemColors.ControlTextBrush, dpi)
            {
                MaxTextWidth = Math.Max(width, 1),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center
            };
            drawingContext.DrawText(label, new Point(left, top + 2));
        }

        // Follows a dotted property path (e.g. "Value" or "Key") from the item.
        private static object Read(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
                return item;
            foreach (var name in path.Split('.'))
                item = item?.GetType().GetProperty(name)?.GetValue(item);
            return item;
        }
    }
}
