// Stand-in for the DotNetProjects.DataVisualization.Toolkit package (Chart): holds its series
// one over another in the chart's area; they inherit the chart's DataContext.
namespace System.Windows.Controls.DataVisualization.Charting
{
    public class Chart : ItemsControl
    {
        static Chart()
        {
            var template = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
            template.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(Chart), new FrameworkPropertyMetadata(template));
        }
    }
}
