using System;
using System.ComponentModel;
using System.Windows;
using myCollections.Controls;

namespace myCollections.Pages
{
    /// <summary>
    /// Runs an import or an export: starts it when shown, follows its progress and closes when it
    /// completes. Message then holds what the operation reported (empty when all went well).
    /// </summary>
    public partial class ProgressBar
    {
        private readonly IProgressOperation _operation;
        private bool _isComplete;

        public ProgressBar(IProgressOperation operation)
        {
            InitializeComponent();
            _operation = operation;
            _operation.ProgressTotalChanged += (_, _) => Dispatcher.BeginInvoke(() => PrgProgress.Maximum = _operation.Total);
            _operation.ProgressChanged += (_, _) => Dispatcher.BeginInvoke(() => PrgProgress.Value = _operation.Current);
            _operation.MessageChanged += (_, _) => Dispatcher.BeginInvoke(() => LblMessage.Text = _operation.Message);
            _operation.Complete += Operation_Complete;
        }

        public string Message { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LblMessage.Text = Application.Current?.Resources["PleaseWait"]?.ToString();
            _operation.Start();
        }

        private void Operation_Complete(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                _isComplete = true;
                Message = _operation.Message;
                Close();
            });
        }

        private void CmdCancel_Click(object sender, RoutedEventArgs e)
        {
            CmdCancel.IsEnabled = false;
            _operation.CancelAsync();
        }

        /// <summary>Closing before the end cancels the operation and waits for its Complete.</summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_isComplete) return;
            e.Cancel = true;
            CmdCancel_Click(sender, null);
        }
    }
}
