/*
 * Lets callers await a gate that holds them while paused and lets every waiter through on resume.
 * Pause swaps in a fresh, uncompleted completion source under the lock, and WaitAsync hands out
 * that source's task. Resume completes it outside the lock, and the asynchronous-continuation
 * option keeps waiters from running inline on the resuming thread.
 */
namespace ALLANIX.SEO.Crawler.Services;

public sealed class AsyncPauseGate
{
    private readonly object _sync = new();
    /// <summary>
    /// Starts already completed, so a completed source is in place before the first Pause.
    /// </summary>
    private TaskCompletionSource<bool> _resumeTcs = CompletedSource();
    private bool _paused;

    public bool IsPaused { get { lock (_sync) return _paused; } }

    public void Pause()
    {
        lock (_sync)
        {
            if (_paused) return;
            _paused = true;
            _resumeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource<bool>? release = null;
        lock (_sync)
        {
            if (!_paused) return;
            _paused = false;
            release = _resumeTcs;
        }
        release.TrySetResult(true);
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
            return _paused ? _resumeTcs.Task.WaitAsync(cancellationToken) : Task.CompletedTask;
    }

    private static TaskCompletionSource<bool> CompletedSource()
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.TrySetResult(true);
        return tcs;
    }
}
