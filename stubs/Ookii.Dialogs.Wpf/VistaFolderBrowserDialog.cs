// Stand-in for the Ookii.Dialogs.Wpf package (VistaFolderBrowserDialog): the folder picker of
// WPF itself (Microsoft.Win32.OpenFolderDialog) behind the members the program sets and reads.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;

        public bool UseDescriptionForTitle { get; set; }

        // The system folder picker always offers "New folder"; kept for the callers that set it.
        public bool ShowNewFolderButton { get; set; } = true;

        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog { FolderName = SelectedPath ?? string.Empty };
            if (UseDescriptionForTitle)
                dialog.Title = Description;
            var result = dialog.ShowDialog();
            if (result == true)
                SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
