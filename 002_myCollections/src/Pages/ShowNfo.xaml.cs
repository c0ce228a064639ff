using System.IO;

namespace myCollections.Pages
{
    /// <summary>Shows the text of an .nfo file.</summary>
    public partial class ShowNfo
    {
        public ShowNfo(string path)
        {
            InitializeComponent();
            Title = Path.GetFileName(path);
            TxtNfo.Text = File.ReadAllText(path);
        }
    }
}
