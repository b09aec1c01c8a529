/*
 * Keeps one process-wide cache of page bitmaps keyed by workspace, page and pixel width, and
 * recomputes its byte ceiling through the budget controller whenever a workspace is added or
 * released and on every render request. A workspace must be registered before GetOrCreateAsync
 * will serve it. Each request raises that workspace's inflight count under LifecycleGate, and
 * CompleteInflight lowers it again. ReleaseWorkspace marks the lifetime released, cancels its
 * token source and drops its cached entries. The lifetime record and its token source are then
 * removed and disposed either at once, if nothing is inflight, or by the last inflight call to
 * finish.
 */
using System.Windows.Media.Imaging;

namespace CalleVia.Pdf;

/// <summary>
/// Shares bounded immutable PDF page bitmap snapshots across workspace instances.
/// </summary>
internal static class PdfSharedRenderCache
{
    /// <summary>
    /// Fallback page-size estimate of 8 MiB, used on registration and release and when a requested
    /// width is not positive.
    /// </summary>
    private const long DefaultRenderedPageBytes = 8L * 1024 * 1024;

    private static readonly object LifecycleGate = new();
    private static readonly Dictionary<Guid, WorkspaceLifetime> WorkspaceLifetimes = new();
    private static readonly PdfCacheBudgetController BudgetController = new(
        new SystemPdfMemoryInfoProvider(),
        new PdfAdaptiveMemoryBudgetPolicy(),
        new PdfCacheBudgetRequest(1, DefaultRenderedPageBytes));
    /// <summary>
    /// The starting ceiling comes from the controller's first budget, and RefreshBudget later
    /// changes it through UpdateMaximumBytes.
    /// </summary>
    private static readonly PdfRenderCache<RenderKey, BitmapSource> Cache = new(
        BudgetController.Current.SharedRenderCacheBytes,
        EstimateBitmapBytes);

    internal static long MaximumBytes => Cache.MaximumBytes;
    internal static long CurrentBytes => Cache.CurrentBytes;
    internal static int Count => Cache.Count;
    internal static PdfCacheBudget CurrentBudget => BudgetController.Current;

    /// <summary>
    /// Registers a top-level workspace retention scope for cache teardown.
    /// </summary>
    internal static void RegisterWorkspace(Guid workspaceId)
    {
        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("A PDF cache workspace identity cannot be empty.", nameof(workspaceId));
        }

        int workspaceCount;
        lock (LifecycleGate)
        {
            // An ID whose release is still waiting on inflight renders stays in the dictionary, so
            // registering it again also throws here.
            if (WorkspaceLifetimes.ContainsKey(workspaceId))
            {
                throw new InvalidOperationException("The PDF workspace cache identity is already registered.");
            }

            WorkspaceLifetimes.Add(workspaceId, new WorkspaceLifetime());
            workspaceCount = WorkspaceLifetimes.Count;
        }

        // The count is captured inside the lock, but the budget is refreshed outside it.
        RefreshBudget(workspaceCount, DefaultRenderedPageBytes);
    }

    internal static async Task<BitmapSource> GetOrCreateAsync(
        Guid workspaceId,
        Guid pageId,
        int pixelWidth,
        Func<CancellationToken, Task<BitmapSource>> factory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(factory);

        WorkspaceLifetime lifetime;
        int workspaceCount;
        lock (LifecycleGate)
        {
            // Unknown or released workspaces are rejected before the inflight count is raised, so
            // no new render starts for them.
            if (!WorkspaceLifetimes.TryGetValue(workspaceId, out WorkspaceLifetime? existing)
                || existing.IsReleased)
            {
                throw new ObjectDisposedException(nameof(IPdfEditorWorkspace));
            }

            lifetime = existing;
            // Counting this call under the lock lets ReleaseWorkspace see it and leave disposal of
            // the token source to CompleteInflight.
            lifetime.InflightCount++;
            workspaceCount = WorkspaceLifetimes.Count;
        }

        RefreshBudget(
            workspaceCount,
            EstimatePageBytesFromWidth(pixelWidth));
        // The linked token fires when either the caller cancels or the workspace is released.
        RenderKey key = new(workspaceId, pageId, pixelWidth);
        using CancellationTokenSource linkedCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                lifetime.Cancellation.Token);
        try
        {
            return await Cache.GetOrCreateAsync(
                    key,
                    factory,
                    lifetime.Cancellation.Token,
                    linkedCancellation.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            // A release during the await may have cleared entries before this render stored its
            // result, so this workspace's entries are removed again here.
            if (lifetime.IsReleased)
            {
                Cache.RemoveWhere(candidate => candidate.WorkspaceId == workspaceId);
            }

            // Runs on success, failure and cancellation alike, which keeps the inflight count
            // balanced.
            CompleteInflight(workspaceId, lifetime);
        }
    }

    /// <summary>
    /// Releases every retained entry and inflight result for one workspace instance.
    /// </summary>
    internal static void ReleaseWorkspace(Guid workspaceId)
    {
        WorkspaceLifetime? lifetime = null;
        bool disposeNow = false;
        int workspaceCount;
        lock (LifecycleGate)
        {
            if (WorkspaceLifetimes.TryGetValue(workspaceId, out lifetime))
            {
                // The flag is set even while renders are inflight, and their finally blocks read
                // it.
                lifetime.IsReleased = true;
                if (lifetime.InflightCount == 0)
                {
                    WorkspaceLifetimes.Remove(workspaceId);
                    disposeNow = true;
                }
            }

            workspaceCount = WorkspaceLifetimes.Count;
        }

        // Cancellation runs outside the lock.
        try
        {
            lifetime?.Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The last in-flight render already completed and disposed the source; nothing remains to cancel.
        }

        Cache.RemoveWhere(key => key.WorkspaceId == workspaceId);
        if (disposeNow)
        {
            // Only disposed here when nothing was inflight; otherwise the last CompleteInflight
            // disposes it.
            lifetime?.Cancellation.Dispose();
        }

        RefreshBudget(workspaceCount, DefaultRenderedPageBytes);
    }

    /// <summary>
    /// Gets the number of top-level workspace teardown entries currently retained.
    /// </summary>
    internal static int TrackedWorkspaceCount
    {
        get
        {
            lock (LifecycleGate)
            {
                return WorkspaceLifetimes.Count;
            }
        }
    }

    /// <summary>
    /// Returns whether a workspace identity currently retains rendering lifetime state.
    /// </summary>
    internal static bool IsWorkspaceTracked(Guid workspaceId)
    {
        lock (LifecycleGate)
        {
            return WorkspaceLifetimes.ContainsKey(workspaceId);
        }
    }

    private static void CompleteInflight(Guid workspaceId, WorkspaceLifetime lifetime)
    {
        bool disposeLifetime = false;
        lock (LifecycleGate)
        {
            lifetime.InflightCount--;
            // The entry is removed only if the record stored under this ID is still this same
            // object.
            if (lifetime.IsReleased
                && lifetime.InflightCount == 0
                && WorkspaceLifetimes.TryGetValue(workspaceId, out WorkspaceLifetime? current)
                && ReferenceEquals(current, lifetime))
            {
                WorkspaceLifetimes.Remove(workspaceId);
                disposeLifetime = true;
            }
        }

        if (disposeLifetime)
        {
            lifetime.Cancellation.Dispose();
        }
    }

    internal static long EstimateBitmapBytes(BitmapSource source)
    {
        // A format reporting zero bits counts as one, and bits round up to whole bytes, so at 32
        // bpp a 1000×1400 bitmap gives 4 bytes × 1,400,000 = 5,600,000; checked arithmetic throws
        // OverflowException instead of wrapping.
        int bitsPerPixel = Math.Max(1, source.Format.BitsPerPixel);
        int bytesPerPixel = (bitsPerPixel + 7) / 8;
        return checked((long)source.PixelWidth * source.PixelHeight * bytesPerPixel);
    }

    private static void RefreshBudget(
        int workspaceCount,
        long estimatedRenderedPageBytes)
    {
        PdfCacheBudget budget = BudgetController.Refresh(new PdfCacheBudgetRequest(
            Math.Max(1, workspaceCount),
            EstimatedRenderedPageBytes: estimatedRenderedPageBytes));
        Cache.UpdateMaximumBytes(budget.SharedRenderCacheBytes);
    }

    private static long EstimatePageBytesFromWidth(int pixelWidth)
    {
        if (pixelWidth <= 0)
        {
            return DefaultRenderedPageBytes;
        }

        long width = pixelWidth;
        // Width squared times six, so width 1000 gives 6,000,000; the guard saturates at
        // long.MaxValue rather than overflowing.
        return width <= long.MaxValue / width / 6L ? width * width * 6L : long.MaxValue;
    }

    /// <summary>
    /// Because pixel width is part of the key, the same page rendered at different widths is stored
    /// as separate entries.
    /// </summary>
    private readonly record struct RenderKey(Guid WorkspaceId, Guid PageId, int PixelWidth);

    private sealed class WorkspaceLifetime
    {
        public CancellationTokenSource Cancellation { get; } = new();

        public int InflightCount { get; set; }

        /// <summary>
        /// Volatile because GetOrCreateAsync's finally block reads the flag outside the lock.
        /// </summary>
        public volatile bool IsReleased;
    }
}
