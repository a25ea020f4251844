using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Thread-safe priority queue with blocking reads and a single completion
/// signal.
/// </summary>
internal sealed class CrawlFrontier : IDisposable
{
    /// <summary>
    /// Lower priority values dequeue first; targets with equal priority have no guaranteed order
    /// among themselves.
    /// </summary>
    private readonly PriorityQueue<CrawlTarget, int> _queue = new();
    /// <summary>
    /// Counts one release per written target plus the completion wake-ups, so waits can exceed
    /// queued items.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    private readonly object _gate = new();
    private readonly int _readerWakeCount;
    private bool _completed;

    public CrawlFrontier(int readerWakeCount)
    {
        _readerWakeCount = Math.Max(1, readerWakeCount);
    }

    public bool TryWrite(CrawlTarget target)
    {
        lock (_gate)
        {
            if (_completed) return false;
            _queue.Enqueue(target, target.Priority);
        }
        // Released outside the lock so a woken reader does not immediately block on _gate.
        _available.Release();
        return true;
    }

    /// <summary>
    /// Blocks until a target is available or <see cref="Complete"/> has
    /// been called. Throwing for <paramref name="cancellationToken"/>
    /// lets the pool's cancellation path go through unchanged.
    /// </summary>
    public async ValueTask<CrawlTarget?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await _available.WaitAsync(cancellationToken);
            lock (_gate)
            {
                // Remaining targets are drained before the completion null, so Complete never
                // drops queued work.
                if (_queue.Count > 0)
                    return _queue.Dequeue();
                if (_completed)
                    return null;
            }
        }
    }

    public void Complete()
    {
        lock (_gate)
        {
            // Completion happens once; repeated calls would otherwise add extra releases.
            if (_completed) return;
            _completed = true;
        }
        // Wakes up to _readerWakeCount parked readers.
        // Over-releasing is harmless: every subsequent ReadAsync call
        // re-reads the queue, sees it empty, and returns null.
        _available.Release(_readerWakeCount);
    }

    public void Dispose()
    {
        _available.Dispose();
    }
}
