/*
 * Loads cover images for a batch of thumbnail items, at most three at a time, and hands each
 * result to its item on the WPF UI thread. LoadAsync filters the input and starts one task per
 * item; LoadCoverAsync skips items already tried or loaded, waits on a shared semaphore, fetches
 * the cover, then marks the item as attempted or passes the cover to SetCoverAsync. Cancellation
 * is swallowed and other exceptions are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using myCollections.Data;
using myCollections.Utils;

namespace myCollections.BL.Services
{
    internal static class ThumbCoverLoader
    {
        private const int MaxParallelCoverLoads = 3;
        /// <summary>
        /// Static, so the limit of three concurrent fetches holds across overlapping LoadAsync
        /// calls, not just within one batch.
        /// </summary>
        private static readonly SemaphoreSlim CoverLoadGate =
            new SemaphoreSlim(MaxParallelCoverLoads, MaxParallelCoverLoads);

        public static async Task LoadAsync(
            IEnumerable<ThumbItem> sourceItems,
            bool useBigCover,
            CancellationToken cancellationToken)
        {
            if (sourceItems == null)
                return;

            // Materialized once; null items and blank ids are dropped before any task starts.
            List<ThumbItem> items = sourceItems
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Id))
                .ToList();

            if (items.Count == 0)
                return;

            try
            {
                // Every task starts at once; the semaphore, not this loop, throttles how many
                // fetch together.
                List<Task> tasks = items
                    .Select(item => LoadCoverAsync(item, useBigCover, cancellationToken))
                    .ToList();

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Util.LogException(ex, "Unable to load thumb covers.", false);
            }
        }

        private static async Task LoadCoverAsync(
            ThumbItem item,
            bool useBigCover,
            CancellationToken cancellationToken)
        {
            if (item.CoverLoadAttempted
                || (item.HasCover && item.IsCoverLoaded))
                return;

            // Set only after WaitAsync succeeds, so a cancelled wait does not release a slot it
            // never took.
            bool gateEntered = false;

            try
            {
                await CoverLoadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                gateEntered = true;

                // Catches cancellation that arrived while the task was waiting for a slot.
                cancellationToken.ThrowIfCancellationRequested();

                CoverInfo coverInfo = await CommonServices.GetRealCover(
                    item.Id,
                    item.EType,
                    item.Name,
                    useBigCover)
                    .ConfigureAwait(false);

                // Only an empty result sets CoverLoadAttempted, so later calls skip the item; an
                // exception leaves the flag unset and allows a retry.
                if (coverInfo?.Cover == null || coverInfo.Cover.Length == 0)
                {
                    item.CoverLoadAttempted = true;
                    return;
                }

                await SetCoverAsync(item, coverInfo, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Util.LogException(ex, $"{item.EType} cover load failed for {item.Id}", false);
            }
            finally
            {
                if (gateEntered)
                    CoverLoadGate.Release();
            }
        }

        private static Task SetCoverAsync(
            ThumbItem item,
            CoverInfo coverInfo,
            CancellationToken cancellationToken)
        {
            System.Windows.Threading.Dispatcher dispatcher =
                System.Windows.Application.Current?.Dispatcher;

            // With no application dispatcher, or when already on its thread, the cover is set
            // inline.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                if (!cancellationToken.IsCancellationRequested)
                    item.SetCover(coverInfo.Cover, coverInfo.IsRealCover);

                return Task.CompletedTask;
            }

            // Queued at Background priority; the token is checked again because cancellation can
            // arrive while the delegate waits in the queue.
            return dispatcher.InvokeAsync(() =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    item.SetCover(coverInfo.Cover, coverInfo.IsRealCover);
                }
            }, System.Windows.Threading.DispatcherPriority.Background).Task;
        }
    }
}
