/*
 * Decides whether a live room binding should be refreshed from the room id seen in the current
 * capture.
 */
namespace Barrage.Desktop.Presentation;

public static class LiveRoomBindingPolicy
{
    public static bool ShouldRebindFromCurrentCapture(string? cachedRoomId, string? eventRoomId, string? boundTiktokId)
    {
        // True only with a non-blank bound id and event room id that differs case-sensitively from
        // the cached one; a null cache counts as different.
        return !string.IsNullOrWhiteSpace(boundTiktokId)
            && !string.IsNullOrWhiteSpace(eventRoomId)
            && !string.Equals(cachedRoomId, eventRoomId, StringComparison.Ordinal);
    }
}
