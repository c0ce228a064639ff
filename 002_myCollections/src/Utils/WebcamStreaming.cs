/*
 * Shows frames from a camera in a WPF Image control and scans each frame for a barcode. Start runs
 * a background loop that opens the camera through OpenCvSharp and reads frames about every 33 ms
 * until it is cancelled. Start returns once the first non-empty frame has arrived or the loop has
 * ended. Stop cancels the loop and awaits it, while Dispose only cancels it. While running, the
 * loop owns _lastFrame: it disposes the previous bitmap each time it stores a new one, and
 * disposes the last one when it exits.
 */
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using ZXing;
using ZXing.Windows.Compatibility;
using System.Drawing;
using System.Windows.Controls;
using myCollections.Utils.Extensions;
using Image = System.Windows.Controls.Image;

namespace myCollections.Utils
{
    public sealed class WebcamStreaming : IDisposable
    {
        private Bitmap _lastFrame;
        private Task _previewTask;
        private CancellationTokenSource _cancellationTokenSource;
        private readonly Image _imageControlForRendering;
        private readonly int _frameWidth;
        private readonly int _frameHeight;
        public int CameraDeviceId { get; private set; }
        public byte[] LastPngFrame { get; private set; }

        public WebcamStreaming(Image imageControlForRendering, int frameWidth, int frameHeight, int cameraDeviceId)
        {
            _imageControlForRendering = imageControlForRendering;
            _frameWidth = frameWidth;
            _frameHeight = frameHeight;
            CameraDeviceId = cameraDeviceId;
        }

        /// <summary>
        /// Start streaming from the camera
        /// </summary>
        public async Task Start()
        {
            // A second call while the loop is still running returns at once, so one instance
            // drives only one capture task.
            if (_previewTask != null && !_previewTask.IsCompleted)
                return;

            // The semaphore starts at zero, so Start waits for the first non-empty frame. The
            // release in finally also unblocks Start when opening the camera throws. The loop
            // releases it once and then finds the captured variable null.
            var initializationSemaphore = new SemaphoreSlim(initialCount: 0, maxCount: 1);
            var firstFrame = initializationSemaphore;
            _cancellationTokenSource = new CancellationTokenSource();
            _previewTask = Task.Run(async () =>
            {
                try
                {
                    using var videoCapture = new VideoCapture();
                    // An open failure throws inside the task and faults it. Start rethrows that
                    // fault through the await further down.
                    if (!videoCapture.Open(CameraDeviceId))
                    {
                        throw new ApplicationException("Cannot connect to camera");
                    }

                    using (var frame = new Mat())
                    {
                        while (!_cancellationTokenSource.IsCancellationRequested)
                        {
                            videoCapture.Read(frame);

                            if (!frame.Empty())
                            {
                                Interlocked.Exchange(ref initializationSemaphore, null)?.Release();
                                // The previous bitmap is disposed before it is replaced, so only
                                // one GDI bitmap is held at a time.
                                _lastFrame?.Dispose();
                                _lastFrame = frame.ToBitmap();
                
                                var lastFrameBitmapImage = _lastFrame.ToBitmapSource();
                                // Freezing lets the UI thread use a BitmapSource that was created
                                // on the capture thread.
                                lastFrameBitmapImage.Freeze();
                                ReadBarCode(_lastFrame);
                               
                                // Invoke blocks the loop until the UI thread has set the image
                                // source, so frames cannot queue up.
                                _imageControlForRendering.Dispatcher.Invoke(() => _imageControlForRendering.Source = lastFrameBitmapImage);
                            }

                            // Sleep for Roughly 1/30th of Second
                            await Task.Delay(33);
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref initializationSemaphore, null)?.Release();
                    _lastFrame?.Dispose();
                }
            }, cancellationToken: _cancellationTokenSource.Token);

            await firstFrame.WaitAsync();
            // Start owns the semaphore after this point. The loop has already swapped the captured
            // variable to null, so it never touches the semaphore again.
            firstFrame.Dispose();

            // Awaiting a faulted task rethrows its exception to the caller of Start.
            if (_previewTask.IsFaulted)
            {
                await _previewTask;
            }
        }

        /// <summary>
        /// Tries to decode a barcode from the frame with ZXing and writes any text found to the
        /// console. When no code is found, or when the two caught exception types are thrown,
        /// nothing is written.
        /// </summary>
        void ReadBarCode(Bitmap frame)
        {
            BarcodeReader reader = new BarcodeReader();
            if(reader != null)
            {
                Result result = null;
                try
                {
                    result = reader.Decode(frame);
                }
                catch(IndexOutOfRangeException)
                {

                }
                catch(NullReferenceException)
                {

                }
                if (result != null)
                {
                    Console.WriteLine(result.Text);
                }
            }
        }

        /// <summary>
        /// Stop streaming the camera
        /// </summary>
        public async Task Stop()
        {
            // Before Start, or once cancellation has been requested, Stop returns at once.
            if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
                return;

            // Cancelling and then awaiting means that, once Stop returns, the capture device has
            // been released and the last frame disposed.
            if (!_previewTask.IsCompleted)
            {
                _cancellationTokenSource.Cancel();
                await _previewTask;
            }
        }

        public void Dispose()
        {
            // This only requests cancellation and does not wait for the loop to end; a running
            // loop disposes its last frame itself when it ends.
            _cancellationTokenSource?.Cancel();
            // The frame is disposed here only when no loop is running; otherwise the loop's
            // finally block disposes it.
            if (_previewTask == null || _previewTask.IsCompleted)
                _lastFrame?.Dispose();
        }
    }
}
