/*
 * Lists capture lifecycle states with fixed integer values, from Stopped through Stopping.
 */
namespace Barrage.Contracts;

public enum CaptureState
{
    Stopped = 0,
    Starting = 1,
    Connecting = 2,
    Running = 3,
    Degraded = 4,
    Switching = 5,
    Reconnecting = 6,
    Failed = 7,
    Stopping = 8
}
