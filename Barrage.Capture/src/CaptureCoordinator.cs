/*
 * Coordinates one live capture adapter per capture mode, so that at most one mode is tracked as
 * active and starts, mode switches and stops never run concurrently. Each lifecycle call waits on
 * the semaphore, records an intermediate state under the lock, awaits the adapter, then commits
 * the final state or records Failed and rethrows. GetHealth only takes the lock, so callers can
 * read a consistent snapshot while a start, switch or stop is still awaiting its adapter.
 */
using Barrage.Contracts;

namespace Barrage.Capture;

public sealed class CaptureCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Keyed by each adapter's Mode; the constructor guarantees one entry per mode, so the indexer
    /// lookups below do not miss.
    /// </summary>
    private readonly IReadOnlyDictionary<CaptureMode, ILiveCaptureAdapter> _adapters;
    /// <summary>
    /// Held across the adapter awaits so that only one of start, switch or stop runs at a time; a
    /// lock cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards the five state fields below so GetHealth sees them together, never half-updated.
    /// </summary>
    private readonly object _gate = new();

    private CaptureState _state = CaptureState.Stopped;
    private CaptureMode? _activeMode;
    private CaptureMode? _targetMode;
    private string? _sessionId;
    private string? _lastError;

    public CaptureCoordinator(IEnumerable<ILiveCaptureAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        // A second adapter with the same Mode makes ToDictionary throw before the count check
        // runs.
        var adapterMap = adapters.ToDictionary(adapter => adapter.Mode);
        if (adapterMap.Count != Enum.GetValues<CaptureMode>().Length)
            throw new ArgumentException("Exactly one adapter is required for every capture mode.", nameof(adapters));
        _adapters = adapterMap;
    }

    public async Task StartAsync(
        CaptureMode mode,
        CaptureContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Validation runs before queueing on the semaphore, so a bad context fails at once without
        // waiting for another operation to finish.
        context.Validate();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (_activeMode is not null)
                {
                    // Repeating a start for the mode and session already running returns quietly;
                    // any other request while a mode is active, including after a failed stop that
                    // left it active, must go through SwitchModeAsync or StopAsync.
                    if (_state == CaptureState.Running && _activeMode == mode &&
                        _sessionId == context.SessionId)
                        return;
                    throw new InvalidOperationException(
                        "Capture is already active; use SwitchModeAsync to change mode or session.");
                }

                _state = CaptureState.Starting;
                _targetMode = mode;
                _lastError = null;
            }

            try
            {
                await _adapters[mode].StartAsync(context, cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    _activeMode = mode;
                    _targetMode = null;
                    _sessionId = context.SessionId;
                    _state = CaptureState.Running;
                }
            }
            catch (Exception ex)
            {
                // The adapter did not start, so nothing is recorded as active or targeted.
                SetFailed(null, null, ex);
                throw;
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task SwitchModeAsync(
        CaptureMode targetMode,
        CaptureContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CaptureMode? previousMode;
            lock (_gate)
            {
                // Like StartAsync, this also works with nothing active: previousMode is null, the
                // stop step is skipped and only the target adapter is started.
                if (_state == CaptureState.Running && _activeMode == targetMode &&
                    _sessionId == context.SessionId)
                    return;
                previousMode = _activeMode;
                _state = CaptureState.Switching;
                _targetMode = targetMode;
                _lastError = null;
            }

            if (previousMode is not null)
            {
                try
                {
                    await _adapters[previousMode.Value].StopAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The old adapter may still be running, so it stays recorded as active, with
                    // the target kept, letting a later switch or stop retry it.
                    SetFailed(previousMode, targetMode, ex);
                    throw;
                }

                // The old mode is cleared before the new one starts, so a start failure leaves
                // nothing active.
                lock (_gate)
                {
                    _activeMode = null;
                    _sessionId = null;
                }
            }

            try
            {
                await _adapters[targetMode].StartAsync(context, cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    _activeMode = targetMode;
                    _targetMode = null;
                    _sessionId = context.SessionId;
                    _state = CaptureState.Running;
                }
            }
            catch (Exception ex)
            {
                // The old adapter is already stopped; only the unreached target is kept for
                // diagnosis.
                SetFailed(null, targetMode, ex);
                throw;
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CaptureMode? activeMode;
            lock (_gate)
            {
                activeMode = _activeMode;
                // Stopping with nothing active resets to Stopped, which also clears a Failed state
                // left by an earlier start error; the last error text is kept.
                if (activeMode is null)
                {
                    _state = CaptureState.Stopped;
                    _targetMode = null;
                    _sessionId = null;
                    return;
                }
                _state = CaptureState.Stopping;
                _lastError = null;
            }

            try
            {
                await _adapters[activeMode.Value].StopAsync(cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    _activeMode = null;
                    _targetMode = null;
                    _sessionId = null;
                    _state = CaptureState.Stopped;
                }
            }
            catch (Exception ex)
            {
                // The adapter stays recorded as active, so calling StopAsync again retries
                // stopping it.
                SetFailed(activeMode, null, ex);
                throw;
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public CaptureCoordinatorHealth GetHealth()
    {
        CaptureState state;
        CaptureMode? activeMode;
        CaptureMode? targetMode;
        string? sessionId;
        string? lastError;
        lock (_gate)
        {
            state = _state;
            activeMode = _activeMode;
            targetMode = _targetMode;
            sessionId = _sessionId;
            lastError = _lastError;
        }

        return new CaptureCoordinatorHealth(
            state,
            activeMode,
            targetMode,
            sessionId,
            lastError,
            activeMode is null ? null : _adapters[activeMode.Value].GetHealth());
    }

    /// <summary>
    /// Leaves _sessionId as it was; the callers pass the mode that may still be running, or null
    /// when none is.
    /// </summary>
    private void SetFailed(CaptureMode? activeMode, CaptureMode? targetMode, Exception error)
    {
        lock (_gate)
        {
            _state = CaptureState.Failed;
            _activeMode = activeMode;
            _targetMode = targetMode;
            _lastError = error.Message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Goes through the normal stop path, so it waits for any in-flight operation before the
        // semaphore is disposed.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _lifecycle.Dispose();
    }
}

/// <summary>
/// Immutable snapshot returned by GetHealth; AdapterHealth is null whenever no mode is active.
/// </summary>
public sealed record CaptureCoordinatorHealth(
    CaptureState State,
    CaptureMode? ActiveMode,
    CaptureMode? TargetMode,
    string? SessionId,
    string? LastError,
    CaptureHealth? AdapterHealth);
