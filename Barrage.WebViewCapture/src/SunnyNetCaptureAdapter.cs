/*
 * Feeds frames from an ISunnyNetCaptureTransport into a capture session. StartAsync stores the
 * context and runs StartCoreAsync, which attaches a FrameReceived handler and starts the transport
 * for the configured process names; each frame then passes through OnFrameReceivedAsync to
 * ProcessFrameAsync, which checks its URL and writes it to the context's FrameWriter. StopAsync
 * detaches the handler, and StopCoreAsync waits for a pending start, stops a started transport and
 * drains frame tasks before the state becomes Stopped. All mutable state sits behind _gate, and a
 * generation counter lets stale starts and frames back out.
 */
using Barrage.Contracts;
using System.Linq;

namespace Barrage.WebViewCapture;

public sealed class SunnyNetCaptureAdapter(ISunnyNetCaptureTransport transport, SunnyNetCaptureOptions options) : ILiveCaptureAdapter
{
    private readonly ISunnyNetCaptureTransport _transport =
        transport ?? throw new ArgumentNullException(nameof(transport));
    private readonly SunnyNetCaptureOptions _options =
        options ?? throw new ArgumentNullException(nameof(options));
    /// <summary>
    /// Guards every mutable field below and handler changes; locks taken while this lock is already
    /// held work because Monitor is reentrant.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Frame tasks still running; a stop waits on these before reporting Stopped.
    /// </summary>
    private readonly HashSet<Task> _callbacks = [];

    private CaptureContext? _context;
    private CaptureState _state = CaptureState.Stopped;
    private Task? _startTask;
    private Task? _stopTask;
    private Func<SunnyNetCapturedFrame, Task>? _subscription;
    /// <summary>
    /// Set once transport StartAsync returned for the current generation; StopCoreAsync stops the
    /// transport only when this is true.
    /// </summary>
    private bool _transportStarted;
    /// <summary>
    /// Bumped by every start and every stop. Example: a start takes 1, a stop makes it 2, and a
    /// frame tagged 1 is then ignored.
    /// </summary>
    private long _generation;
    private DateTimeOffset? _lastFrameReceivedAt;
    private long _accepted;
    private long _rejected;
    private string? _lastError;

    public CaptureMode Mode => CaptureMode.SunnyNet;

    public Task StartAsync(CaptureContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        long generation;
        lock (_gate)
        {
            // The same session joins the pending start; another session is refused. Failed and
            // Stopped fall through to a fresh start.
            if (_state is CaptureState.Starting or CaptureState.Connecting or CaptureState.Running)
            {
                if (_context?.SessionId != context.SessionId)
                {
                    throw new InvalidOperationException("A different capture session is already active.");
                }
                return _startTask ?? Task.CompletedTask;
            }
            if (_state == CaptureState.Stopping)
            {
                throw new InvalidOperationException("Capture is stopping; wait for StopAsync to complete before starting another session.");
            }
            generation = ++_generation;
            _context = context;
            _state = CaptureState.Starting;
            _lastError = null;
            // StartCoreAsync runs synchronously up to its first incomplete await while this lock
            // is held, so the handler is already attached before the lock is released.
            _startTask = StartCoreAsync(context, generation, cancellationToken);
            return _startTask;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Task stopTask;
        lock (_gate)
        {
            if (_state == CaptureState.Stopped)
            {
                return Task.CompletedTask;
            }
            if (_state == CaptureState.Stopping)
            {
                // A stop whose cleanup faulted, for example because transport StopAsync threw, is
                // retried with a new StopCoreAsync; otherwise callers join the running one.
                _stopTask = _stopTask is { IsFaulted: true } ? StopCoreAsync() : _stopTask;
                stopTask = _stopTask ?? throw new InvalidOperationException("Capture stop cleanup was not initialized.");
                // Cancelling the token only abandons this wait; the stop itself keeps running.
                return stopTask.WaitAsync(cancellationToken);
            }

            // Invalidates the current generation so the pending start and any late frames see they
            // are stale.
            _generation++;
            _state = CaptureState.Stopping;
            _context = null;
            if (_subscription is not null)
            {
                _transport.FrameReceived -= _subscription;
            }
            _subscription = null;
            // With no pending start, no started transport and no frame tasks, this completes
            // synchronously inside the lock.
            _stopTask = StopCoreAsync();
            stopTask = _stopTask;
        }
        return stopTask.WaitAsync(cancellationToken);
    }

    public CaptureHealth GetHealth()
    {
        lock (_gate)
        {
            return new CaptureHealth(Mode, _state, _context?.SessionId,
                _lastFrameReceivedAt, _accepted, _rejected, _lastError);
        }
    }

    private async Task StartCoreAsync(CaptureContext context, long generation, CancellationToken cancellationToken)
    {
        Func<SunnyNetCapturedFrame, Task>? subscription = null;
        // Becomes true just before transport StartAsync, so the catch stops the transport only if
        // a start was tried.
        var startAttempted = false;
        try
        {
            lock (_gate)
            {
                _state = CaptureState.Connecting;
            }
            subscription = frame => OnFrameReceivedAsync(frame, generation);
            lock (_gate)
            {
                // Attaches the handler only if no stop or newer start has replaced this attempt.
                if (_generation != generation || _state != CaptureState.Connecting)
                {
                    return;
                }
                _subscription = subscription;
                _transport.FrameReceived += subscription;
            }
            startAttempted = true;
            await _transport.StartAsync(_options.ProcessNames, cancellationToken).ConfigureAwait(false);

            var stopAfterStart = false;
            lock (_gate)
            {
                // If a stop came during the transport start, this start stops the transport
                // itself, since StopCoreAsync awaits this task and then finds the flag cleared.
                _transportStarted = true;
                if (_generation != generation || _state != CaptureState.Connecting)
                {
                    _transportStarted = false;
                    stopAfterStart = true;
                }
                else
                {
                    _state = CaptureState.Running;
                }
            }
            if (stopAfterStart)
            {
                await _transport.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            if (subscription is not null)
            {
                lock (_gate)
                {
                    _transport.FrameReceived -= subscription;
                    // A stop may already have cleared the field, so it is only cleared when it
                    // still holds this handler.
                    if (ReferenceEquals(_subscription, subscription))
                    {
                        _subscription = null;
                    }
                }
            }
            Exception? cleanupFailure = null;
            // A cleanup failure is folded into the message instead of replacing the original
            // exception.
            if (startAttempted)
            {
                try
                {
                    await _transport.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception cleanup)
                {
                    cleanupFailure = cleanup;
                }
            }

            lock (_gate)
            {
                // Only the current generation records Failed; a stale start leaves the state to
                // the stop that replaced it.
                if (_generation == generation)
                {
                    _state = CaptureState.Failed;
                    _lastError = cleanupFailure is null
                        ? exception.Message
                        : $"{exception.Message}; cleanup failed: {cleanupFailure.Message}";
                    _context = null;
                }
            }
            throw;
        }
    }

    private async Task StopCoreAsync()
    {
        // A start still waiting on the transport undoes its own transport start once it sees the
        // stop, so the stop waits for it (its failure is the start's to report); otherwise a new
        // session could start the transport before that cleanup stops it.
        await (_startTask ?? Task.CompletedTask).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        // True only for a start that reached Running. If transport StopAsync throws, the stop task
        // faults, the state stays Stopping and the next StopAsync retries.
        if (_transportStarted)
        {
            await _transport.StopAsync(CancellationToken.None).ConfigureAwait(false);
            lock (_gate)
            {
                _transportStarted = false;
            }
        }
        await CompleteStopAsync().ConfigureAwait(false);
    }

    private async Task CompleteStopAsync()
    {
        // Loops until a snapshot of frame tasks is empty; Stopped and a null _stopTask are set
        // together under the gate.
        while (true)
        {
            Task[] callbacks;
            lock (_gate)
            {
                callbacks = _callbacks.ToArray();
                if (callbacks.Length == 0)
                {
                    _state = CaptureState.Stopped;
                    _stopTask = null;
                    return;
                }
            }
            await Task.WhenAll(callbacks).ConfigureAwait(false);
            // Finished callbacks leave the set here too: their own removal needs the gate, which a
            // stop that completes synchronously still holds.
            lock (_gate) _callbacks.ExceptWith(callbacks);
        }
    }

    private Task OnFrameReceivedAsync(SunnyNetCapturedFrame frame, long generation)
    {
        Task callback;
        lock (_gate)
        {
            // Frames for a stale generation or outside Running are dropped without counting as
            // rejected.
            if (_generation != generation || _state != CaptureState.Running)
            {
                return Task.CompletedTask;
            }
            // Created and registered under the gate, so a stop that takes the lock afterwards sees
            // this task in the set and waits for it.
            callback = ProcessFrameAsync(frame, generation);
            _callbacks.Add(callback);
        }
        callback.ContinueWith(_ =>
        {
            lock (_gate) _callbacks.Remove(callback);
        }, TaskScheduler.Default);
        return callback;
    }

    private async Task ProcessFrameAsync(SunnyNetCapturedFrame frame, long generation)
    {
        CaptureContext? context;
        lock (_gate)
        {
            context = _generation == generation && _state == CaptureState.Running
                ? _context
                : null;
        }
        // Counted as rejected: a stale frame, a URL that isn't absolute, or a source the context
        // refuses.
        if (context is null || !Uri.TryCreate(frame.Url, UriKind.Absolute, out var uri) || !context.AcceptsSource(uri))
        {
            lock (_gate) _rejected++;
            return;
        }

        try
        {
            lock (_gate)
            {
                // Checked again just before writing; a stop in between drops the frame uncounted.
                if (_generation != generation || _state != CaptureState.Running) return;
            }
            await context.FrameWriter.WriteAsync(new RawLiveFrame(context.SessionId,
                Mode, frame.Url, frame.Payload, context.GetUtcNow(), false, frame.Kind)).ConfigureAwait(false);
            lock (_gate)
            {
                // A stop during the write leaves the frame written but uncounted.
                if (_generation == generation)
                {
                    _accepted++;
                    _lastFrameReceivedAt = context.GetUtcNow();
                }
            }
        }
        catch (Exception exception)
        {
            // A write failure counts as rejected and becomes the last error, whatever the
            // generation.
            lock (_gate)
            {
                _rejected++;
                _lastError = exception.Message;
            }
        }
    }
}
