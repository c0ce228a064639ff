using myCollections.Utils;

namespace myCollections.Pages
{
    /// <summary>Shows the layout image ThemeServices.CreateImage made, and the folder the layout goes to.</summary>
    public partial class PreviewTvix
    {
        public PreviewTvix(byte[] image, string folder)
        {
            InitializeComponent();
            ImgPreview.Source = image == null ? null : Util.CreateImage(image);
            LblFolder.Text = folder;
        }
    }
}
