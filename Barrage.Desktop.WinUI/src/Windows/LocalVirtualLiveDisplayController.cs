/*
 * An in-process display controller: all state sits in one immutable record that ExecuteAsync
 * rebuilds and swaps whole under a lock, so a reader always gets a consistent snapshot. Callers
 * read State or subscribe to StateChanged, and the value handed out never changes afterwards.
 */
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Keeps the virtual-live display state inside this process. Show and Hide set visibility, Update
/// leaves it; every command takes the values it carries, and a value it leaves null keeps the
/// current one. Each command raises Revision by one, records its kind and raises StateChanged
/// with the new state, outside the lock.
/// </summary>
internal sealed class LocalVirtualLiveDisplayController : IVirtualLiveDisplayController
{
    /// <summary>
    /// Guards every read and replacement of _state.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts hidden with both strings empty; the first command's Revision is one above the
    /// record's initial value.
    /// </summary>
    private VirtualLiveDisplayState _state = new(false, string.Empty, string.Empty);

    public VirtualLiveDisplayState State
    {
        get
        {
            // Reading under the same lock orders this read after the latest assignment in
            // ExecuteAsync.
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Handlers run synchronously on the caller's thread after the lock is released, so they may
    /// call State or ExecuteAsync. Two concurrent commands can raise their events in either order;
    /// compare Revision to tell which is newer.
    /// </summary>
    public event EventHandler<VirtualLiveDisplayState>? StateChanged;

    public ValueTask<VirtualLiveDisplayState> ExecuteAsync(VirtualLiveDisplayCommand command, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here; once past this line the command always applies.
        cancellationToken.ThrowIfCancellationRequested();
        VirtualLiveDisplayState state;
        lock (_gate)
        {
            // The read and the write sit in one lock so concurrent commands each build on the
            // other's result; otherwise one change would be lost and a Revision could repeat.
            var current = _state;
            // Example: with AngleX 10, a command carrying only MouthOpen 0.5 keeps AngleX 10 and
            // sets MouthOpen 0.5. A null can never clear a value; send an empty string to blank
            // ModelPath.
            state = current with
            {
                IsVisible = command.Kind switch
                {
                    VirtualLiveDisplayCommandKind.Show => true,
                    VirtualLiveDisplayCommandKind.Hide => false,
                    _ => current.IsVisible
                },
                ModelPath = command.ModelPath ?? current.ModelPath,
                CameraId = command.CameraId ?? current.CameraId,
                AngleX = command.AngleX ?? current.AngleX,
                AngleY = command.AngleY ?? current.AngleY,
                AngleZ = command.AngleZ ?? current.AngleZ,
                EyeOpen = command.EyeOpen ?? current.EyeOpen,
                EyeLeftOpen = command.EyeLeftOpen ?? current.EyeLeftOpen,
                EyeRightOpen = command.EyeRightOpen ?? current.EyeRightOpen,
                EyeBallX = command.EyeBallX ?? current.EyeBallX,
                EyeBallY = command.EyeBallY ?? current.EyeBallY,
                EyeSmileLeft = command.EyeSmileLeft ?? current.EyeSmileLeft,
                EyeSmileRight = command.EyeSmileRight ?? current.EyeSmileRight,
                BrowLeftY = command.BrowLeftY ?? current.BrowLeftY,
                BrowRightY = command.BrowRightY ?? current.BrowRightY,
                MouthOpen = command.MouthOpen ?? current.MouthOpen,
                MouthForm = command.MouthForm ?? current.MouthForm,
                MouthFunnel = command.MouthFunnel ?? current.MouthFunnel,
                MouthPress = command.MouthPress ?? current.MouthPress,
                MouthX = command.MouthX ?? current.MouthX,
                MouthShrug = command.MouthShrug ?? current.MouthShrug,
                MouthPuckerWiden = command.MouthPuckerWiden ?? current.MouthPuckerWiden,
                CheekPuff = command.CheekPuff ?? current.CheekPuff,
                TongueOut = command.TongueOut ?? current.TongueOut,
                BodyAngleX = command.BodyAngleX ?? current.BodyAngleX,
                BodyAngleY = command.BodyAngleY ?? current.BodyAngleY,
                BodyAngleZ = command.BodyAngleZ ?? current.BodyAngleZ,
                ArmLeftUpper = command.ArmLeftUpper ?? current.ArmLeftUpper,
                ArmLeftLower = command.ArmLeftLower ?? current.ArmLeftLower,
                ArmLeftWrist = command.ArmLeftWrist ?? current.ArmLeftWrist,
                ArmRightUpper = command.ArmRightUpper ?? current.ArmRightUpper,
                ArmRightLower = command.ArmRightLower ?? current.ArmRightLower,
                ArmRightWrist = command.ArmRightWrist ?? current.ArmRightWrist,
                MotionMappingJson = command.MotionMappingJson ?? current.MotionMappingJson,
                UseBackground = command.UseBackground ?? current.UseBackground,
                BackgroundPath = command.BackgroundPath ?? current.BackgroundPath,
                CameraName = command.CameraName ?? current.CameraName,
                Revision = current.Revision + 1,
                LastCommandKind = command.Kind
            };
            _state = state;
        }
        // If a handler throws, the exception reaches the caller, but the new state is already
        // stored.
        StateChanged?.Invoke(this, state);
        return ValueTask.FromResult(state);
    }
}
