/*
 * Groups live-session identifiers with a cancellation token in one immutable value.
 */
namespace Barrage.Desktop.Presentation;

public sealed record CompanionLiveEventContext(long LiveId, string TiktokId, string RoomId, CancellationToken Cancellation);
