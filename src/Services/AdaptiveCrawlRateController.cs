/*
 * Paces every HTTP request of a crawl through one shared schedule. Callers await WaitForSlotAsync
 * before each request, then report the outcome through ReportResponse or ReportTransportFailure.
 * Under _sync, those reports move a backoff level, an adaptive delay, a cooldown deadline and a
 * 60-second list of 5xx timestamps. These values together set when the next slot may start.
 * Snapshot reads the same state to give the current delay and a reason text for display.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Contrôle global du débit HTTP : les succès raccourcissent lentement le délai,
/// les erreurs serveur, réseau ou de surcharge le rallongent.
/// </summary>
public sealed class AdaptiveCrawlRateController : IDisposable
{
    /// <summary>
    /// Lets only one caller at a time reserve a slot, and allows a waiting caller to be cancelled,
    /// which a plain lock cannot do.
    /// </summary>
    private readonly SemaphoreSlim _scheduleGate = new(1, 1);
    private readonly object _sync = new();
    private static readonly TimeSpan FiveXxWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Timestamps of 5xx responses in arrival order, oldest first. Their count within the last 60 s
    /// chooses the pause length.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recent5xx = new();
    private readonly bool _adaptiveEnabled;
    private readonly int _baseDelayMs;
    private readonly int _maxAutomaticBackoffMs;
    /// <summary>
    /// Starts at 0 and is raised only by errors. Healthy streaks bring it back toward the base
    /// delay.
    /// </summary>
    private double _adaptiveDelayMs;
    private int _backoffLevel;
    private int _healthyStreak;
    /// <summary>
    /// Earliest start of the next slot. Each reservation pushes it forward by the effective delay.
    /// </summary>
    private DateTimeOffset _nextRequestUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _cooldownUntilUtc = DateTimeOffset.MinValue;
    private int _totalRetries;
    private int _totalBackoffs;
    private int _totalServerPauses;
    private int _saturationPauses;
    private int _identityFallbacks;
    private string _lastReason = "Normal";
    private string _phase = string.Empty;

    public AdaptiveCrawlRateController(bool adaptiveEnabled, int baseDelayMs, int maxAutomaticBackoffSeconds)
    {
        _adaptiveEnabled = adaptiveEnabled;
        _baseDelayMs = Math.Clamp(baseDelayMs, 0, 60_000);
        // Seconds are clamped to 1–900 before conversion, so 0 becomes 1000 ms and 2000 becomes
        // 900000 ms.
        _maxAutomaticBackoffMs = Math.Clamp(maxAutomaticBackoffSeconds, 1, 900) * 1000;
    }

    public int TotalServerPauses => Volatile.Read(ref _totalServerPauses);
    public int SaturationPauses => Volatile.Read(ref _saturationPauses);
    public int IdentityFallbacks => Volatile.Read(ref _identityFallbacks);

    public async Task WaitForSlotAsync(CancellationToken cancellationToken)
    {
        TimeSpan waitFor;
        await _scheduleGate.WaitAsync(cancellationToken);
        try
        {
            lock (_sync)
            {
                var now = DateTimeOffset.UtcNow;
                // The start is the latest of now, the reserved next slot and the cooldown end.
                // Example: base 200 ms with the next slot 150 ms away gives a 150 ms wait, and the
                // slot after that lands 350 ms from now.
                var start = now;
                if (_nextRequestUtc > start) start = _nextRequestUtc;
                if (_cooldownUntilUtc > start) start = _cooldownUntilUtc;

                var delayMs = GetEffectiveDelayNoLock();
                _nextRequestUtc = start.AddMilliseconds(delayMs);
                waitFor = start > now ? start - now : TimeSpan.Zero;
            }
        }
        finally
        {
            _scheduleGate.Release();
        }

        // The wait runs outside the gate, so other callers can reserve later slots meanwhile. A
        // slot is still consumed if this delay is cancelled.
        if (waitFor > TimeSpan.Zero)
            await Task.Delay(waitFor, cancellationToken);
    }

    public void ReportResponse(int statusCode, TimeSpan? retryAfter, bool willRetry)
    {
        if (willRetry)
            Interlocked.Increment(ref _totalRetries);

        // Only 5xx, 429, 408 and 425 slow the crawl. Every other status, including 404, counts as
        // healthy.
        if (statusCode is >= 500 and <= 599)
            ApplyServer5xx(statusCode, retryAfter);
        else if (statusCode == 429 || statusCode == 408 || statusCode == 425)
            ApplyPressure($"HTTP {statusCode}", retryAfter);
        else
            ReportHealthy();
    }

    public void ReportTransportFailure(string reason, bool willRetry)
    {
        if (willRetry)
            Interlocked.Increment(ref _totalRetries);
        // Transport failures always count as pressure and never carry a Retry-After value.
        ApplyPressure(string.IsNullOrWhiteSpace(reason) ? "Erreur réseau" : reason, null);
    }

    public void RecordDeferred5xxRetry() => Interlocked.Increment(ref _totalRetries);

    public void ReportIdentityFallback()
    {
        Interlocked.Increment(ref _identityFallbacks);
        lock (_sync) _lastReason = "Décompression HTTP → Accept-Encoding: identity";
    }

    public void SetPhase(string phase)
    {
        lock (_sync)
            _phase = phase?.Trim() ?? string.Empty;
    }

    public CrawlRateSnapshot Snapshot()
    {
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            PurgeOld5xxNoLock(now);
            var cooling = _cooldownUntilUtc > now;
            var current = GetEffectiveDelayNoLock();
            var cooldownMs = cooling ? Math.Max(0, (_cooldownUntilUtc - now).TotalMilliseconds) : 0;
            var effective = (int)Math.Round(Math.Clamp(Math.Max(current, cooldownMs), 0, 900000));
            // A state is reported as backoff while cooling, while the level is above 0, or while
            // the adaptive delay exceeds the base by more than 1 ms.
            var isBackoff = cooling || _backoffLevel > 0 || (_adaptiveEnabled && _adaptiveDelayMs > _baseDelayMs + 1);
            var reason = cooling ? _lastReason : _backoffLevel > 0 ? $"Récupération serveur niveau {_backoffLevel}" : _adaptiveEnabled ? "Débit adaptatif normal" : "Débit fixe";
            var phasedReason = string.IsNullOrWhiteSpace(_phase) ? reason : _phase + " · " + reason;
            return new CrawlRateSnapshot(effective, _backoffLevel, Volatile.Read(ref _totalRetries), Volatile.Read(ref _totalBackoffs), isBackoff, phasedReason);
        }
    }

    private void ApplyServer5xx(int statusCode, TimeSpan? retryAfter)
    {
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            PurgeOld5xxNoLock(now);
            _recent5xx.Enqueue(now);
            var recentCount = _recent5xx.Count;

            _healthyStreak = 0;
            _backoffLevel = Math.Min(10, _backoffLevel + 1);
            Interlocked.Increment(ref _totalBackoffs);
            Interlocked.Increment(ref _totalServerPauses);

            // The pause grows with the 5xx count in the window. For example, the third 5xx in 60 s
            // gives 30 s and also marks saturation.
            var pauseSeconds = recentCount switch
            {
                <= 1 => 5,
                2 => 15,
                3 => 30,
                4 => 45,
                _ => 60
            };

            var saturation = recentCount >= 3;
            if (saturation)
                Interlocked.Increment(ref _saturationPauses);

            var minimumPauseMs = pauseSeconds * 1000.0;
            if (_adaptiveEnabled)
            {
                // Without saturation the target is 500 ms per recent 5xx, at least 500 ms: one 5xx
                // gives 500 ms, two give 1000 ms. An existing higher delay is never lowered.
                var adaptiveTarget = saturation ? 2000 : Math.Max(500, recentCount * 500);
                _adaptiveDelayMs = Math.Max(_adaptiveDelayMs, Math.Min(_maxAutomaticBackoffMs, adaptiveTarget));
            }

            // Retry-After can lengthen the pause but not shorten it, and it is capped at 15
            // minutes. With a 15 s minimum, a Retry-After of 120 s gives 120 s, while 5 s gives 15
            // s.
            var effectivePauseMs = retryAfter is { } headerValue && headerValue > TimeSpan.Zero
                ? Math.Max(minimumPauseMs, Math.Min(TimeSpan.FromMinutes(15).TotalMilliseconds, headerValue.TotalMilliseconds))
                : minimumPauseMs;

            var candidate = now.AddMilliseconds(Math.Max(100, effectivePauseMs));
            // The cooldown is only ever extended, and the next slot is pushed to at least its end.
            if (candidate > _cooldownUntilUtc) _cooldownUntilUtc = candidate;
            if (_cooldownUntilUtc > _nextRequestUtc) _nextRequestUtc = _cooldownUntilUtc;

            var displayPause = FormatDelay(TimeSpan.FromMilliseconds(effectivePauseMs));
            _lastReason = saturation
                ? $"Saturation serveur · {recentCount}×5xx/60 s · cooldown {displayPause}"
                : $"Pause globale HTTP {statusCode} · {displayPause}";
            if (retryAfter is { } raw && raw > TimeSpan.Zero)
                _lastReason += " · Retry-After " + FormatDelay(raw);
        }
    }

    private void ApplyPressure(string reason, TimeSpan? retryAfter)
    {
        lock (_sync)
        {
            _healthyStreak = 0;
            _backoffLevel = Math.Min(10, _backoffLevel + 1);
            Interlocked.Increment(ref _totalBackoffs);

            // The delay doubles per level from max(base, 250) ms, stays between 500 ms and the
            // automatic maximum, and stops doubling after 8 steps. With base 200, level 1 gives
            // 500 ms and level 3 gives 1000 ms.
            var fallbackDelay = Math.Min(
                _maxAutomaticBackoffMs,
                Math.Max(500, Math.Max(_baseDelayMs, 250) * Math.Pow(2, Math.Min(8, _backoffLevel - 1))));

            if (_adaptiveEnabled)
                _adaptiveDelayMs = Math.Max(_adaptiveDelayMs, fallbackDelay);

            var effectiveCooldown = retryAfter is { } value && value > TimeSpan.Zero
                ? Math.Max(fallbackDelay, Math.Min(TimeSpan.FromMinutes(15).TotalMilliseconds, value.TotalMilliseconds))
                : fallbackDelay;
            var candidate = DateTimeOffset.UtcNow.AddMilliseconds(Math.Max(100, effectiveCooldown));
            if (candidate > _cooldownUntilUtc) _cooldownUntilUtc = candidate;
            if (_cooldownUntilUtc > _nextRequestUtc) _nextRequestUtc = _cooldownUntilUtc;

            _lastReason = retryAfter is { } raw && raw > TimeSpan.Zero
                ? $"Backoff {reason} · Retry-After " + FormatDelay(raw)
                : "Backoff " + reason + " · " + FormatDelay(TimeSpan.FromMilliseconds(effectiveCooldown));
        }
    }

    private void ReportHealthy()
    {
        lock (_sync)
        {
            PurgeOld5xxNoLock(DateTimeOffset.UtcNow);
            _healthyStreak++;
            // Recovery happens once per 10 consecutive healthy reports. Any pressure or 5xx resets
            // the streak to 0.
            if (_healthyStreak < 10) return;
            _healthyStreak = 0;

            if (_backoffLevel > 0) _backoffLevel--;
            if (_adaptiveEnabled && _adaptiveDelayMs > _baseDelayMs)
            {
                // Each step cuts the delay by 35% and snaps to base within 25 ms. With base 200,
                // 1000 goes to 650, 422.5, 274.6, then 200.
                var next = Math.Max(_baseDelayMs, _adaptiveDelayMs * 0.65);
                if (next - _baseDelayMs < 25) next = _baseDelayMs;
                _adaptiveDelayMs = next;
            }

            // The reason returns to "Normal" only after full recovery.
            if (_backoffLevel == 0 && _adaptiveDelayMs <= _baseDelayMs + 1)
                _lastReason = "Normal";
        }
    }

    private void PurgeOld5xxNoLock(DateTimeOffset now)
    {
        // Entries are enqueued in time order, so expired ones are always at the head.
        while (_recent5xx.Count > 0 && now - _recent5xx.Peek() > FiveXxWindow)
            _recent5xx.Dequeue();
    }

    private int GetEffectiveDelayNoLock()
    {
        var adaptive = _adaptiveEnabled ? _adaptiveDelayMs : 0;
        // Each backoff level adds a floor of 150 ms, so level 4 gives 600 ms.
        var backoffFloor = _backoffLevel > 0 ? Math.Min(2000, 150 * _backoffLevel) : 0;
        // The effective delay is the largest of the base, the adaptive delay and the level floor.
        return (int)Math.Round(Math.Clamp(Math.Max(_baseDelayMs, Math.Max(adaptive, backoffFloor)), 0, 900000));
    }

    private static string FormatDelay(TimeSpan value)
        => value.TotalSeconds >= 1 ? $"{value.TotalSeconds:0.#} s" : $"{value.TotalMilliseconds:0} ms";

    public void Dispose() => _scheduleGate.Dispose();
}
