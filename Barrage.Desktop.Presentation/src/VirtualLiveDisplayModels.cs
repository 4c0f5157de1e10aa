/*
 * Declares show, hide and update commands and a controller contract that executes them, exposing
 * current state and a change event.
 */
namespace Barrage.Desktop.Presentation;

public enum VirtualLiveDisplayCommandKind { Show, Hide, Update }

public interface IVirtualLiveDisplayController
{
    VirtualLiveDisplayState State { get; }
    event EventHandler<VirtualLiveDisplayState>? StateChanged;
    ValueTask<VirtualLiveDisplayState> ExecuteAsync(VirtualLiveDisplayCommand command, CancellationToken cancellationToken = default);
}
