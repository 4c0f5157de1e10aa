/*
 * Declares what a capture source exposes: its mode, start, stop and health.
 */
namespace Barrage.Contracts;

public interface ILiveCaptureAdapter
{
    CaptureMode Mode { get; }
    Task StartAsync(CaptureContext context, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    CaptureHealth GetHealth();
}

/// <summary>
/// Unknown is the default kind when a RawLiveFrame is built without one.
/// </summary>
public enum LiveFrameKind
{
    PushFrame = 0,
    Response = 1,
    Unknown = 2
}
