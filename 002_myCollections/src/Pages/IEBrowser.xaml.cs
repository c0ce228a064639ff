using System;

namespace myCollections.Pages
{
    /// <summary>
    /// Shows a stored trailer: a YouTube one (Link "YouTube", the value its video id) in YouTube's
    /// player, stored HTML as it is, anything else at its link.
    /// </summary>
    public partial class IEBrowser
    {
        public IEBrowser(string link, string value)
        {
            InitializeComponent();
            Title = link;
            Loaded += (_, _) =>
            {
                if (link == "YouTube")
                    Browser.Navigate(new Uri("https://www.youtube.com/embed/" + value));
                else if (value?.TrimStart().StartsWith('<') == true)
                    Browser.NavigateToString(value);
                else
                    Browser.Navigate(new Uri(link));
            };
        }
    }
}
