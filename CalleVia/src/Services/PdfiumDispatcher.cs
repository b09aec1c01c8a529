/*
 * Runs every PDFium call on one background thread that initializes the library before taking any
 * work and destroys it when its loop ends. Callers wrap work in a WorkItem and await its task. A
 * semaphore caps waiting items at MaximumQueuedOperations; the engine thread frees a slot as it
 * dequeues each item. On process exit, Stop closes the queue and waits briefly for the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using PDFiumCore;

namespace CalleVia.Services;

/// <summary>
/// Provides the only thread on which CalleVia calls PDFium.
/// </summary>
internal sealed class PdfiumDispatcher
{
    private const int MaximumQueuedOperations = 128;

    public static PdfiumDispatcher Shared { get; } = new();

    private readonly Thread _thread;
    private readonly BlockingCollection<IWorkItem> _queue = new(MaximumQueuedOperations);
    private readonly SemaphoreSlim _capacity = new(MaximumQueuedOperations, MaximumQueuedOperations);
    /// <summary>
    /// Completed once FPDF_InitLibrary succeeds, or faulted with its exception, so callers wait for
    /// start-up and see a failed start.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set to 1 only by Stop, so later calls fail with ObjectDisposedException.
    /// </summary>
    private int _stopping;

    private PdfiumDispatcher()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "CalleVia PDF engine"
        };
        _thread.Start();

        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    /// <summary>
    /// Executes an operation on the PDFium thread and publishes its complete result to
    /// another thread only after the operation returns.
    /// </summary>
    public async Task<T> InvokeAsync<T>(
        Func<CancellationToken, T> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();

        await _ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (Volatile.Read(ref _stopping) != 0)
        {
            throw new ObjectDisposedException(nameof(PdfiumDispatcher));
        }

        // Checked again after this wait, because Stop may have run while the caller was blocked on
        // a slot.
        await _capacity.WaitAsync(cancellationToken).ConfigureAwait(false);
        var ownsCapacity = true;
        try
        {
            if (Volatile.Read(ref _stopping) != 0)
            {
                throw new ObjectDisposedException(nameof(PdfiumDispatcher));
            }

            var workItem = new WorkItem<T>(operation, cancellationToken);
            try
            {
                // Once Add returns, the queue owns the capacity slot and releases it
                // before, not after, executing the operation.
                _queue.Add(workItem);
            }
            catch (InvalidOperationException exception)
            {
                // Add throws InvalidOperationException once CompleteAdding has run, so the caller
                // gets the same ObjectDisposedException as the earlier checks.
                workItem.Fail(exception);
                throw new ObjectDisposedException(nameof(PdfiumDispatcher));
            }
            catch (Exception exception)
            {
                workItem.Fail(exception);
                throw;
            }

            // The engine thread now releases this slot, so the finally block must not release it
            // again.
            ownsCapacity = false;
            // If the token is canceled while the item is still queued, this await ends right away
            // and the item is skipped when dequeued.
            return await workItem.Task.ConfigureAwait(false);
        }
        finally
        {
            if (ownsCapacity)
            {
                _capacity.Release();
            }
        }
    }

    private void Run()
    {
        var initialized = false;
        try
        {
            fpdfview.FPDF_InitLibrary();
            initialized = true;
            _ready.TrySetResult(true);

            foreach (var workItem in _queue.GetConsumingEnumerable())
            {
                // Released before Execute, so a long operation does not keep its own slot; with at
                // most 128 slots held, Add never blocks on the bounded queue.
                _capacity.Release();
                workItem.Execute();
            }
        }
        catch (Exception exception)
        {
            _ready.TrySetException(exception);
            // Drains items still queued, releasing each slot, so their callers fail with the same
            // exception instead of waiting forever.
            while (_queue.TryTake(out var workItem))
            {
                _capacity.Release();
                workItem.Fail(exception);
            }
        }
        finally
        {
            if (initialized)
            {
                fpdfview.FPDF_DestroyLibrary();
            }
        }
    }

    private void Stop()
    {
        // Interlocked.Exchange lets only the first call proceed, so repeated exit events do
        // nothing.
        if (Interlocked.Exchange(ref _stopping, 1) != 0)
        {
            return;
        }

        _queue.CompleteAdding();
        // Joining from the engine thread itself would wait on itself, so the join is skipped
        // there.
        if (!ReferenceEquals(Thread.CurrentThread, _thread) && _thread.IsAlive)
        {
            _thread.Join(TimeSpan.FromSeconds(2));
        }
    }

    private sealed class WorkItem<T> : IWorkItem
    {
        private readonly Func<CancellationToken, T> _operation;
        private readonly CancellationToken _cancellationToken;
        private readonly CancellationTokenRegistration _cancellationRegistration;
        /// <summary>
        /// Continuations run asynchronously, so awaiting callers do not resume on the PDFium
        /// thread.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WorkItem(Func<CancellationToken, T> operation, CancellationToken cancellationToken)
        {
            _operation = operation;
            _cancellationToken = cancellationToken;
            // Only cancelable tokens get a registration; disposing the default one does nothing.
            _cancellationRegistration = cancellationToken.CanBeCanceled
                ? cancellationToken.Register(state => ((WorkItem<T>)state!).Cancel(), this)
                : default;
        }

        public Task<T> Task => _completion.Task;

        public void Execute()
        {
            // Already completed by Cancel or Fail, so the operation is not run.
            if (_completion.Task.IsCompleted)
            {
                _cancellationRegistration.Dispose();
                return;
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                _completion.TrySetCanceled(_cancellationToken);
                _cancellationRegistration.Dispose();
                return;
            }

            try
            {
                _completion.TrySetResult(_operation(_cancellationToken));
            }
            catch (OperationCanceledException exception)
            {
                // Reports the task as canceled with the exception's token rather than as faulted.
                _completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                _completion.TrySetException(exception);
            }
            finally
            {
                _cancellationRegistration.Dispose();
            }
        }

        public void Fail(Exception exception)
        {
            _completion.TrySetException(exception);
            _cancellationRegistration.Dispose();
        }

        private void Cancel() => _completion.TrySetCanceled(_cancellationToken);
    }

    private interface IWorkItem
    {
        void Execute();
        void Fail(Exception exception);
    }
}
