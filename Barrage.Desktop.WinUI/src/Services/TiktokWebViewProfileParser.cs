using System.Text.Json;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// The streamer profile read from the loaded TikTok page; RoomInfo is set when the page also named
/// a room.
/// </summary>
public sealed record TiktokWebViewProfile(string UniqueId, string? Nickname, Uri AvatarUri, TiktokLiveRoomInfo? RoomInfo);

/// <summary>
/// Reads what the page's extraction script returned through ExecuteScriptAsync: the JSON of the
/// page state's liveRoomUserInfo ({user, liveRoom}), itself or wrapped in one JSON string or under
/// a "liveRoomUserInfo" property.
/// </summary>
public static class TiktokWebViewProfileParser
{
    /// <summary>
    /// Null for anything without a user's uniqueId and an absolute http(s) avatar URL.
    /// </summary>
    public static TiktokWebViewProfile? Parse(string? scriptResult)
    {
        if (string.IsNullOrWhiteSpace(scriptResult)) return null;
        try
        {
            using var document = JsonDocument.Parse(scriptResult);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.String) return Parse(root.GetString());
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("liveRoomUserInfo", out var nested) && nested.ValueKind == JsonValueKind.Object)
                root = nested;
            var info = root.Deserialize<TiktokLiveRoomInfo>();
            var user = info?.user;
            if (info is null || user is null || string.IsNullOrWhiteSpace(user.uniqueId) ||
                !Uri.TryCreate(user.avatarThumb, UriKind.Absolute, out var avatar) ||
                avatar.Scheme != Uri.UriSchemeHttps && avatar.Scheme != Uri.UriSchemeHttp)
                return null;
            var hasRoom = !string.IsNullOrWhiteSpace(user.roomId) || info.liveRoom is not null;
            return new TiktokWebViewProfile(user.uniqueId.Trim(),
                string.IsNullOrWhiteSpace(user.nickname) ? null : user.nickname, avatar, hasRoom ? info : null);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
