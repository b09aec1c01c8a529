/*
 * Keeps values in memory under a byte budget, evicting least recently used entries first, and lets
 * concurrent callers asking for the same missing key share one factory call. A hit moves its node
 * to the front of a linked list. A miss registers an in-flight entry that later callers join, each
 * counting itself as a waiter. The factory result is cached only if that entry is still current,
 * uncancelled and has waiters, and it is then handed to every waiter. If the last waiter leaves
 * before completion, the factory is cancelled and the entry dropped; one lock guards all shared
 * state.
 */
using System.Runtime.CompilerServices;

namespace CalleVia.Pdf;

public sealed class PdfRenderCache<TKey, TValue>
    where TKey : notnull
{
    /// <summary>
    /// Stores the key with the value so that evicting from the list tail can also remove the
    /// dictionary entry.
    /// </summary>
    private sealed record CacheEntry(TKey Key, TValue Value, long SizeBytes);
    /// <summary>
    /// Tracks one running factory call: the completion waiters await, the source that cancels the
    /// factory, and how many callers are waiting; WaiterCount is only changed under _gate.
    /// </summary>
    private sealed class InflightEntry
    {
        public InflightEntry(CancellationTokenSource factoryCancellation)
        {
            // Continuations run asynchronously so that completing the task does not run waiters'
            // code inline on the factory's thread.
            Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            FactoryCancellation = factoryCancellation;
        }

        public TaskCompletionSource<TValue> Completion { get; }
        public CancellationTokenSource FactoryCancellation { get; }
        public int WaiterCount { get; set; }
    }

    private readonly object _gate = new();
    /// <summary>
    /// _entries and _lru hold the same nodes; the list front is most recently used and the back is
    /// evicted first.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<CacheEntry>> _entries = new();
    private readonly LinkedList<CacheEntry> _lru = new();
    private readonly Dictionary<TKey, InflightEntry> _inflight = new();
    private readonly Func<TValue, long> _sizeEstimator;
    private long _maximumBytes;
    /// <summary>
    /// Sum of SizeBytes of stored entries, brought back to at most _maximumBytes by
    /// TrimToMaximumBytes.
    /// </summary>
    private long _currentBytes;

    public PdfRenderCache(long maximumBytes, Func<TValue, long> sizeEstimator)
    {
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        ArgumentNullException.ThrowIfNull(sizeEstimator);
        _maximumBytes = maximumBytes;
        _sizeEstimator = sizeEstimator;
    }

    public long MaximumBytes { get { lock (_gate) return _maximumBytes; } }
    public long CurrentBytes { get { lock (_gate) return _currentBytes; } }
    public int Count { get { lock (_gate) return _entries.Count; } }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out LinkedListNode<CacheEntry>? node))
            {
                value = default!;
                return false;
            }

            // Moving the hit to the front marks it most recently used, so trimming evicts other
            // entries before it.
            _lru.Remove(node);
            _lru.AddFirst(node);
            value = node.Value.Value;
            return true;
        }
    }

    /// <summary>
    /// One token both cancels the factory and stops this caller's wait.
    /// </summary>
    public Task<TValue> GetOrCreateAsync(
        TKey key,
        Func<CancellationToken, Task<TValue>> factory,
        CancellationToken cancellationToken = default)
        => GetOrCreateAsync(key, factory, cancellationToken, cancellationToken);

    /// <summary>
    /// factoryCancellationToken only matters for the caller that starts the factory; joiners share
    /// the existing source, and their waiterCancellationToken ends only their own wait.
    /// </summary>
    public async Task<TValue> GetOrCreateAsync(
        TKey key,
        Func<CancellationToken, Task<TValue>> factory,
        CancellationToken factoryCancellationToken,
        CancellationToken waiterCancellationToken)
    {
        ArgumentNullException.ThrowIfNull(factory);
        waiterCancellationToken.ThrowIfCancellationRequested();
        if (TryGet(key, out TValue cached)) return cached;

        bool ownsFactory = false;
        InflightEntry inflight;
        lock (_gate)
        {
            if (!_inflight.TryGetValue(key, out inflight!))
            {
                inflight = new(CancellationTokenSource.CreateLinkedTokenSource(factoryCancellationToken));
                _inflight.Add(key, inflight);
                ownsFactory = true;
            }

            // Counting the waiter under the same lock as the lookup keeps ReleaseWaiter from
            // cancelling a factory that a caller has just joined.
            inflight.WaiterCount++;
        }

        // Not awaited: the factory reports through the completion, so its starter waits the same
        // way as joiners.
        if (ownsFactory) CompleteFactoryAsync(key, factory, inflight);

        // WaitAsync lets one waiter give up without cancelling the shared task; finally releases
        // the waiter on success, failure or cancellation.
        try { return await inflight.Completion.Task.WaitAsync(waiterCancellationToken).ConfigureAwait(false); }
        finally { ReleaseWaiter(key, inflight); }
    }

    public void UpdateMaximumBytes(long maximumBytes)
    {
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        lock (_gate)
        {
            _maximumBytes = maximumBytes;
            // Lowering the limit evicts from the back at once; raising it evicts nothing.
            TrimToMaximumBytes();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _lru.Clear();
            _currentBytes = 0;
        }
    }

    public int RemoveWhere(Func<TKey, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        lock (_gate)
        {
            // Victims are copied to an array first because the dictionary cannot be modified while
            // it is being enumerated.
            LinkedListNode<CacheEntry>[] victims = _entries.Where(pair => predicate(pair.Key)).Select(pair => pair.Value).ToArray();
            foreach (LinkedListNode<CacheEntry> victim in victims)
            {
                _entries.Remove(victim.Value.Key);
                _lru.Remove(victim);
                _currentBytes -= victim.Value.SizeBytes;
            }

            return victims.Length;
        }
    }

    private async Task CompleteFactoryAsync(TKey key, Func<CancellationToken, Task<TValue>> factory, InflightEntry inflight)
    {
        try
        {
            TValue value = await factory(inflight.FactoryCancellation.Token).ConfigureAwait(false);
            // Negative estimates are clamped to zero so they cannot lower the byte total.
            long size = Math.Max(0, _sizeEstimator(value));
            lock (_gate)
            {
                // Caches only if no cancellation was requested, the entry was not replaced or
                // abandoned, and someone still waits; waiters get the value either way.
                if (!inflight.FactoryCancellation.IsCancellationRequested &&
                    _inflight.TryGetValue(key, out InflightEntry? current) && ReferenceEquals(current, inflight) &&
                    inflight.WaiterCount > 0)
                {
                    AddOrReplace(key, value, size);
                }
            }

            inflight.Completion.TrySetResult(value);
        }
        catch (OperationCanceledException exception) { inflight.Completion.TrySetCanceled(exception.CancellationToken); }
        catch (Exception exception) { inflight.Completion.TrySetException(exception); }
        finally
        {
            lock (_gate)
            {
                // Removes the in-flight entry only if it is still this one, so a newer request for
                // the same key keeps its own.
                if (_inflight.TryGetValue(key, out InflightEntry? current) && ReferenceEquals(current, inflight))
                    _inflight.Remove(key);
            }

            inflight.FactoryCancellation.Dispose();
        }
    }

    private void ReleaseWaiter(TKey key, InflightEntry inflight)
    {
        bool cancelFactory = false;
        lock (_gate)
        {
            inflight.WaiterCount--;
            // Cancels only when the last waiter leaves before the factory finishes and the entry
            // is still registered; removing it first lets the next request start a fresh factory.
            if (inflight.WaiterCount == 0 && !inflight.Completion.Task.IsCompleted &&
                _inflight.TryGetValue(key, out InflightEntry? current) && ReferenceEquals(current, inflight))
            {
                _inflight.Remove(key);
                cancelFactory = true;
            }
        }

        if (!cancelFactory) return;
        // Cancel runs outside the lock, and the factory's finally may already have disposed the
        // source, so that exception is ignored.
        try { inflight.FactoryCancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void AddOrReplace(TKey key, TValue value, long size)
    {
        // The old entry's bytes are subtracted before the size check, so an oversized replacement
        // removes the old value and stores nothing.
        if (_entries.Remove(key, out LinkedListNode<CacheEntry>? existing))
        {
            _lru.Remove(existing);
            _currentBytes -= existing.Value.SizeBytes;
        }

        // With a 100-byte limit, a 150-byte value is skipped instead of evicting every entry and
        // still not fitting.
        if (size > _maximumBytes) return;
        LinkedListNode<CacheEntry> node = _lru.AddFirst(new CacheEntry(key, value, size));
        _entries.Add(key, node);
        _currentBytes += size;
        TrimToMaximumBytes();
    }

    private void TrimToMaximumBytes()
    {
        while (_currentBytes > _maximumBytes)
        {
            LinkedListNode<CacheEntry>? victim = _lru.Last;
            if (victim is null) return;
            _lru.RemoveLast();
            _entries.Remove(victim.Value.Key);
            _currentBytes -= victim.Value.SizeBytes;
        }
    }
}
