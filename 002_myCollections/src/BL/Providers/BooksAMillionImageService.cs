/*
 * Fetches a cover image from one fixed image host by opening a visible WPF window that hosts a
 * WebView2 browser and capturing the image bytes from the browser's own network response.
 * DownloadAsync checks the URL, lets only one download run at a time, and moves onto the UI
 * dispatcher, where a window is created and shown. The window filters navigations and responses
 * down to the requested image path and completes a shared result with the bytes, or with null on
 * timeout, failure or close. Every window reuses one lazily created browser environment rooted in
 * a per-user data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using myCollections.Utils;

namespace myCollections.BL.Providers
{
    internal static class BooksAMillionImageService
    {
        private const string ImageHost = "covers3.booksamillion.com";
        /// <summary>
        /// Lets one window exist at a time: DownloadAsync takes it before touching the dispatcher
        /// and releases it in finally, so later callers wait their turn.
        /// </summary>
        private static readonly SemaphoreSlim BrowserSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lazy runs CreateBrowserEnvironmentAsync on first use only, so all windows share one
        /// environment and its data folder.
        /// </summary>
        private static readonly Lazy<Task<CoreWebView2Environment>> BrowserEnvironment =
            new Lazy<Task<CoreWebView2Environment>>(CreateBrowserEnvironmentAsync);

        internal static bool CanDownload(string url)
        {
            Uri imageUri;
            return Uri.TryCreate(url, UriKind.Absolute, out imageUri)
                && string.Equals(imageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(imageUri.Host, ImageHost, StringComparison.OrdinalIgnoreCase)
                && imageUri.IsDefaultPort;
        }

        internal static async Task<byte[]> DownloadAsync(string url)
        {
            Uri imageUri;
            // The second TryCreate cannot fail once CanDownload passed; it is there to obtain the
            // parsed Uri.
            if (!CanDownload(url) || !Uri.TryCreate(url, UriKind.Absolute, out imageUri))
                return null;

            await BrowserSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                Application application = Application.Current;
                // Without a live dispatcher no window can be shown, so the call ends with null
                // instead of blocking.
                if (application?.Dispatcher == null || application.Dispatcher.HasShutdownStarted)
                    return null;

                // Callers already on the UI thread run the window directly; others are marshalled
                // below, because the window has to be built on the dispatcher thread.
                if (application.Dispatcher.CheckAccess())
                    return await DownloadOnUiThreadAsync(imageUri);

                var operation = application.Dispatcher.InvokeAsync(
                    () => DownloadOnUiThreadAsync(imageUri));
                // InvokeAsync wraps the returned Task, so the first await yields the inner
                // download task and the second waits for its bytes.
                var downloadTask = await operation.Task.ConfigureAwait(false);
                return await downloadTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into null, so callers only ever see bytes or
                // null.
                Util.LogException(ex, url, false);
                return null;
            }
            finally
            {
                BrowserSemaphore.Release();
            }
        }

        private static async Task<byte[]> DownloadOnUiThreadAsync(Uri imageUri)
        {
            var window = new BooksAMillionImageWindow(imageUri);
            // Prefers the currently active window as owner and falls back to the main window; the
            // owner is only applied when it is visible.
            Window owner = Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(candidate => candidate.IsActive && candidate != window)
                ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            return await window.DownloadAsync();
        }

        private static Task<CoreWebView2Environment> CreateBrowserEnvironmentAsync()
        {
            // Resolves to LocalApplicationData\myCollections\WebView2\BooksAMillion and creates it
            // if absent, so browser state persists there between windows and runs.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "myCollections", "WebView2", "BooksAMillion");
            Directory.CreateDirectory(userDataFolder);

            return CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
        }

        /// <summary>
        /// Single-use window: the first call to Complete, a timeout, or the user closing it ends
        /// the download and closes the window.
        /// </summary>
        private sealed class BooksAMillionImageWindow : Window
        {
            private readonly Uri imageUri;
            private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            private readonly TaskCompletionSource<byte[]> completionSource =
                new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly static TimeSpan DownloadTimeout = TimeSpan.FromSeconds(90);
            /// <summary>
            /// 0 until one matching image response has started being read, then 1; set with
            /// Interlocked because response events can overlap.
            /// </summary>
            private int responseCaptureStarted;
            /// <summary>
            /// 20 MiB, that is 20,971,520 bytes; a larger body makes ReadImageAsync return null.
            /// </summary>
            private const long MaximumImageSize = 20L * 1024 * 1024;

            internal BooksAMillionImageWindow(Uri imageUri)
            {
                this.imageUri = imageUri;
                Title = "Books-A-Million - vérification de sécurité";
                Width = 900;
                Height = 700;
                MinWidth = 640;
                MinHeight = 480;
                ShowInTaskbar = true;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Content = browser;

                Loaded += OnLoaded;
                Closed += OnClosed;
            }

            internal async Task<byte[]> DownloadAsync()
            {
                Show();
                try
                {
                    // After 90 seconds without a result WaitAsync throws TimeoutException, and the
                    // catch completes with null, which also closes the window.
                    return await completionSource.Task.WaitAsync(DownloadTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    Complete(null);
                    return null;
                }
            }

            /// <summary>
            /// async void handler, so every exception is caught here; a runtime failure completes
            /// with null rather than leaving DownloadAsync waiting until the timeout.
            /// </summary>
            private async void OnLoaded(object sender, RoutedEventArgs e)
            {
                try
                {
                    CoreWebView2Environment environment = await BrowserEnvironment.Value;
                    await browser.EnsureCoreWebView2Async(environment);
                    // Handlers are attached before Source is set, so even the first navigation and
                    // its responses go through the filters.
                    browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
                    browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                    browser.CoreWebView2.DownloadStarting += OnDownloadStarting;
                    browser.CoreWebView2.PermissionRequested += OnPermissionRequested;
                    browser.CoreWebView2.WebResourceResponseReceived += OnWebResourceResponseReceived;
                    browser.Source = imageUri;
                }
                catch (Exception ex)
                {
                    Util.LogException(ex, imageUri.ToString(), false);
                    if (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
                    {
                        MessageBox.Show(this,
                            "Le composant Microsoft Edge WebView2 Runtime est requis pour récupérer les couvertures Books-A-Million.",
                            "Books-A-Million", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    Complete(null);
                }
            }

            private async void OnWebResourceResponseReceived(object sender,
                CoreWebView2WebResourceResponseReceivedEventArgs e)
            {
                // Responses for other resources, or any arriving after completion, are ignored.
                if (completionSource.Task.IsCompleted || !IsRequestedImage(e.Request.Uri))
                    return;

                try
                {
                    string contentType = e.Response.Headers
                        .FirstOrDefault(header => string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Value;

                    // A non-2xx status or a non-image content type leaves the window open, so a
                    // later response for the same image path can still complete it.
                    if (e.Response.StatusCode < 200 || e.Response.StatusCode >= 300
                        || contentType == null || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Only one image, the one navigated to. Ignore secondary resources.
                    if (Interlocked.CompareExchange(ref responseCaptureStarted, 1, 0) != 0)
                        return;

                    using (Stream responseStream = await e.Response.GetContentAsync())
                    {
                        // The body is read on a thread-pool thread; an empty or oversized body
                        // completes with null.
                        byte[] imageData = await System.Threading.Tasks.Task.Run(() => ReadImageAsync(responseStream));
                        if (imageData != null && imageData.Length > 0)
                            Complete(imageData);
                        else
                            Complete(null);
                    }
                }
                catch (Exception ex)
                {
                    Util.LogException(ex, imageUri.ToString(), false);
                    Complete(null);
                }
            }

            /// <summary>
            /// Cancels every navigation whose scheme, host, port or path differs from the requested
            /// image, keeping the browser on that one resource.
            /// </summary>
            private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!IsRequestedImage(e.Uri))
                    e.Cancel = true;
            }

            private static void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
            }

            private static void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
            {
                e.Cancel = true;
            }

            private static void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = CoreWebView2PermissionState.Deny;
            }

            /// <summary>
            /// Compares AbsolutePath only, so a query string on the response URL does not stop a
            /// match.
            /// </summary>
            private bool IsRequestedImage(string responseUrl)
            {
                Uri responseUri;
                return Uri.TryCreate(responseUrl, UriKind.Absolute, out responseUri)
                    && string.Equals(responseUri.Scheme, imageUri.Scheme, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(responseUri.Host, imageUri.Host, StringComparison.OrdinalIgnoreCase)
                    && responseUri.IsDefaultPort
                    && responseUri.Port == imageUri.Port
                    && string.Equals(responseUri.AbsolutePath, imageUri.AbsolutePath, StringComparison.Ordinal);
            }

            private static async Task<byte[]> ReadImageAsync(Stream responseStream)
            {
                if (responseStream == null)
                    return null;

                var buffer = new byte[81920];
                using (var output = new MemoryStream())
                {
                    int bytesRead;
                    // Reads in 80 KiB chunks and checks the running total before each write, so it
                    // stops as soon as the limit would be crossed.
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + bytesRead > MaximumImageSize)
                            return null;
                        output.Write(buffer, 0, bytesRead);
                    }
                    return output.ToArray();
                }
            }

            /// <summary>
            /// Callable from any thread: TrySetResult lets only the first result win, and only that
            /// caller posts the close to the dispatcher at Background priority.
            /// </summary>
            private void Complete(byte[] imageData)
            {
                if (completionSource.TrySetResult(imageData))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (IsVisible)
                            Close();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }

            /// <summary>
            /// Unhooks all handlers and disposes the browser; TrySetResult(null) ends the wait when
            /// the user closes the window first, and does nothing if a result was already set.
            /// </summary>
            private void OnClosed(object sender, EventArgs e)
            {
                Loaded -= OnLoaded;
                Closed -= OnClosed;
                if (browser.CoreWebView2 != null)
                {
                    browser.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    browser.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                    browser.CoreWebView2.DownloadStarting -= OnDownloadStarting;
                    browser.CoreWebView2.PermissionRequested -= OnPermissionRequested;
                    browser.CoreWebView2.WebResourceResponseReceived -= OnWebResourceResponseReceived;
                }

                browser.Dispose();
                completionSource.TrySetResult(null);
            }
        }
    }
}
