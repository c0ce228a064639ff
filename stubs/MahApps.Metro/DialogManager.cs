// Stand-in for the MahApps.Metro package (Dialogs.DialogManager.ShowMessageAsync): shows a
// modal message box owned by the window, on the window's dispatcher, and returns the choice.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1
    }

    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative)
        {
            var buttons = style == MessageDialogStyle.Affirmative ? MessageBoxButton.OK : MessageBoxButton.OKCancel;
            return window.Dispatcher.InvokeAsync(() =>
            {
                var answer = window.IsLoaded
                    ? MessageBox.Show(window, message, title, buttons)
                    : MessageBox.Show(message, title, buttons);
                return answer == MessageBoxResult.OK ? MessageDialogResult.Affirmative : MessageDialogResult.Negative;
            }).Task;
        }
    }
}
