using System.Linq;
using System.Windows.Controls;

namespace myCollections.UserControls.Series
{
    /// <summary>An episode's title (bound to the DataContext) and rating, which EditEpisode reads back.</summary>
    public partial class ucEpisode : UserControl
    {
        public ucEpisode()
        {
            InitializeComponent();
        }

        /// <summary>The ratings 0 to 10, as ints so that an episode's Rating selects its item.</summary>
        public void InitCombo()
        {
            CboRating.ItemsSource = Enumerable.Range(0, 11).ToList();
        }
    }
}
