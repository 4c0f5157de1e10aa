namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// A room's info as TikTok's web API and the live page's state name it ("user" and "liveRoom");
/// the property names follow that JSON so it deserializes as it is.
/// </summary>
public sealed record TiktokLiveRoomInfo
{
    public TiktokLiveRoomUser? user { get; init; }
    public TiktokLiveRoomDetail? liveRoom { get; init; }
}

/// <summary>
/// The room's host: id is the host's numeric user id, roomId the current room (empty when not live).
/// </summary>
public sealed record TiktokLiveRoomUser
{
    public string? id { get; init; }
    public string? uniqueId { get; init; }
    public string? nickname { get; init; }
    public string? avatarThumb { get; init; }
    public string? roomId { get; init; }
}

public sealed record TiktokLiveRoomDetail
{
    public string? roomID { get; init; }
    public string? coverUrl { get; init; }
    public string? title { get; init; }
}
