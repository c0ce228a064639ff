using myCollections.Data.Azur;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace myCollections.Utils.PagesHelper
{
    /// <summary>
    /// Helper methods for save operations in Add/Edit pages
    /// </summary>
    public static class SaveHelper
    {
        /// <summary>
        /// Executes a save operation asynchronously, disposes the entity, closes the window, and triggers an event notification
        /// </summary>
        /// <param name="title">The entity type name for event notification and error messages</param>
        /// <param name="updateFunc">Function to perform the update operation</param>
        /// <param name="entity">The entity to dispose after saving (typically the data context)</param>
        /// <param name="window">The window to close after saving</param>
        public static Task ExecuteAsync(
            string title,
            Func<Task> updateFunc,
            IDisposable entity,
            Window window)
        {
            // Usage goes to AzurDal as "Save " plus title, for example "Save Movie".
            return ExecuteAsync(title, updateFunc, entity, window, usage => new AzurDal().NotifyEvent(usage));
        }

        /// <summary>
        /// Internal overload that allows injecting a custom event notification function for unit testing
        /// </summary>
        internal static async Task ExecuteAsync(
            string title,
            Func<Task> updateFunc,
            IDisposable entity,
            Window window,
            Func<string, Task> notifyEvent)
        {
            // These checks run before any work. A null entity is allowed.
            if (window == null) throw new ArgumentNullException("window");
            if (updateFunc == null) throw new ArgumentNullException("updateFunc");
            if (notifyEvent == null) throw new ArgumentNullException("notifyEvent");

            // Perform update
            await Task.Run(updateFunc).ConfigureAwait(false);

            // Notify event (fire-and-forget)
            _ = Task.Run(() => notifyEvent("Save " + title));

            // Close dialog on UI thread
            await window.Dispatcher.InvokeAsync(() =>
            {
                // The update resumed with ConfigureAwait(false), so this may be a pool thread and
                // disposal and closing go through the dispatcher. If updateFunc throws, that
                // happens before this point and the window stays open.
                entity?.Dispose();
                // WPF only accepts DialogResult on a window opened with ShowDialog and throws
                // InvalidOperationException otherwise.
                window.DialogResult = true;
                window.Close();
            });
        }

        /// <summary>
        /// Closes the window immediately and performs the save operation in the background
        /// </summary>
        /// <param name="title">The entity type name for event notification and error messages</param>
        /// <param name="updateFunc">Function to perform the update operation</param>
        /// <param name="entity">The entity to dispose after saving (typically the data context)</param>
        /// <param name="window">The window to close immediately</param>
        /// <remarks>
        /// Any exceptions from the save operation are logged via Util.LogException.
        /// The caller is responsible for refreshing any parent UI after the save completes.
        /// NotifyEvent (usage logging) is only called when the save succeeds.
        /// </remarks>
        public static void ExecuteInBackgroundAndClose(
            string title,
            Func<Task> updateFunc,
            IDisposable entity,
            Window window,
            Action completed = null)
        {
            // Arguments are validated before closing, so a bad argument leaves the window open.
            if (window == null) throw new ArgumentNullException("window");
            if (updateFunc == null) throw new ArgumentNullException("updateFunc");

            // The dispatcher is captured now because completed must later be queued to the UI
            // thread from a pool thread.
            var dispatcher = window.Dispatcher;

            // Close dialog immediately
            window.DialogResult = true;
            // The window closes before the save starts, so a save failure only reaches the log and
            // is never shown in this dialog.
            window.Close();

            // Perform save in background
            Task.Run(async () =>
            {
                bool success = false;
                try
                {
                    await updateFunc().ConfigureAwait(false);
                    // Set only after updateFunc returns without throwing. Both the notification
                    // and completed depend on it.
                    success = true;

                    // Notify event (fire-and-forget, only on success)
                    Task.Run(() => new AzurDal().NotifyEvent("Save " + title));
                }
                catch (Exception ex)
                {
                    Util.LogException(ex, title, true);
                }
                finally
                {
                    // Runs on success and on failure, after the update has finished and the window
                    // is already closed.
                    entity?.Dispose();
                }

                if (success && completed != null)
                {
                    // BeginInvoke queues completed without waiting. Its exceptions are logged, not
                    // rethrown.
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            completed();
                        }
                        catch (Exception ex)
                        {
                            Util.LogException(ex, title, true);
                        }
                    }));
                }
            });
        }
    }
}
