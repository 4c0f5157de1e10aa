/*
 * Drives capture from UI actions. An account name is resolved to a URI, then capture is started,
 * stopped or switched between modes on a CaptureCoordinator. Fields are guarded by _gate.
 * RunBusyAsync admits one operation at a time and records the message of the last failure.
 * NavigateToAccount must succeed before StartAsync or an active mode switch, since CreateContext
 * throws while no URI is set.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Barrage.Capture;
using Barrage.Contracts;

namespace Barrage.Desktop.Presentation;

public sealed class CaptureWorkspaceController
{
    private readonly object _gate = new();
    private readonly CaptureCoordinator _coordinator;
    private readonly ChannelWriter<RawLiveFrame> _frameWriter;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly TikTokLiveUrlResolver _urlResolver;
    private Uri? _currentUri;
    private CaptureMode _selectedMode;
    private bool _busy;
    private string? _lastError;

    public CaptureWorkspaceController(
        CaptureCoordinator coordinator,
        ChannelWriter<RawLiveFrame> frameWriter,
        TikTokLiveUrlResolver? urlResolver = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _frameWriter = frameWriter ?? throw new ArgumentNullException(nameof(frameWriter));
        _urlResolver = urlResolver ?? new TikTokLiveUrlResolver();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public CaptureMode SelectedMode { get { lock (_gate) return _selectedMode; } }
    public Uri? CurrentUri { get { lock (_gate) return _currentUri; } }
    public bool IsBusy { get { lock (_gate) return _busy; } }
    /// <summary>
    /// A local failure message takes precedence over the coordinator's own error. It is reset by
    /// navigation or by the start of a new operation.
    /// </summary>
    public string? LastError { get { lock (_gate) return _lastError ?? _coordinator.GetHealth().LastError; } }

    public CaptureCoordinatorHealth GetHealth() => _coordinator.GetHealth();

    public Uri NavigateToAccount(string accountName)
    {
        // Resolving runs outside the lock. If it throws, the previous URI and error stay
        // unchanged.
        var uri = _urlResolver.Resolve(accountName);
        lock (_gate)
        {
            _currentUri = uri;
            _lastError = null;
        }
        return uri;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var context = CreateContext();
        // The context is built before the busy check, so a missing URI throws without setting busy
        // or LastError.
        await RunBusyAsync(() => _coordinator.StartAsync(SelectedMode, context, cancellationToken)).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await RunBusyAsync(() => _coordinator.StopAsync(cancellationToken)).ConfigureAwait(false);
    }

    public async Task SelectModeAsync(CaptureMode mode, CancellationToken cancellationToken)
    {
        var health = _coordinator.GetHealth();
        // The mode is stored even when capture is idle. Health was read first, so with no active
        // mode the choice only applies to the next StartAsync.
        lock (_gate) _selectedMode = mode;
        if (health.ActiveMode is null) return;
        var context = CreateContext();
        await RunBusyAsync(() => _coordinator.SwitchModeAsync(mode, context, cancellationToken)).ConfigureAwait(false);
    }

    private CaptureContext CreateContext()
    {
        lock (_gate)
        {
            if (_currentUri is null) throw new InvalidOperationException("Choose a TikTok account before starting capture.");
            // Each context gets a fresh 32-character hex id, a source filter matching hosts that
            // end in tiktok.com ignoring case, the shared frame writer and the clock.
            return new CaptureContext(
                Guid.NewGuid().ToString("N"),
                source => source.Host.EndsWith("tiktok.com", StringComparison.OrdinalIgnoreCase),
                _frameWriter,
                _utcNow);
        }
    }

    private async Task RunBusyAsync(Func<Task> operation)
    {
        lock (_gate)
        {
            // A concurrent call fails at once instead of waiting for the running operation.
            if (_busy) throw new InvalidOperationException("A workspace operation is already in progress.");
            _busy = true;
            _lastError = null;
        }
        try { await operation().ConfigureAwait(false); }
        catch (Exception exception)
        {
            // The message is recorded and the exception rethrown. The finally block clears busy on
            // both success and failure.
            lock (_gate) _lastError = exception.Message;
            throw;
        }
        finally
        {
            lock (_gate) _busy = false;
        }
    }
}
