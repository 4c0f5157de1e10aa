namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// The room info of the account the page is bound to. Begin starts a new generation for an
/// account; info, a room bound from the capture and lookups count only for the current generation
/// and that account, so a late answer for a previous account is dropped.
/// </summary>
public sealed class TiktokRoomInfoSession
{
    private readonly object _gate = new();
    private long _generation;
    private string _account = string.Empty;
    private string? _boundRoomId;
    private TiktokLiveRoomInfo? _info;

    public long Generation
    {
        get { lock (_gate) return _generation; }
    }

    public long Begin(string boundTiktokId)
    {
        lock (_gate)
        {
            _account = boundTiktokId ?? string.Empty;
            _boundRoomId = null;
            _info = null;
            return ++_generation;
        }
    }

    /// <summary>
    /// Stores info for the current generation when it names the bound account; false otherwise.
    /// </summary>
    public bool Update(long generation, TiktokLiveRoomInfo info)
    {
        lock (_gate)
        {
            if (generation != _generation ||
                !TiktokLiveRoomInfoFetcher.MatchesRequestedUser(_account, info.user?.uniqueId))
                return false;
            _info = info;
            return true;
        }
    }

    /// <summary>
    /// The current info for the account, with the room bound from the capture in place of the one
    /// the info named; null for another generation or account, or before any info.
    /// </summary>
    public TiktokLiveRoomInfo? Get(long generation, string? account)
    {
        lock (_gate)
        {
            if (generation != _generation || _info is null ||
                !TiktokLiveRoomInfoFetcher.MatchesRequestedUser(_account, account))
                return null;
            return string.IsNullOrWhiteSpace(_boundRoomId)
                ? _info
                : _info with { user = (_info.user ?? new TiktokLiveRoomUser()) with { roomId = _boundRoomId } };
        }
    }

    public void BindRoom(long generation, string? account, string roomId)
    {
        lock (_gate)
        {
            if (generation == _generation && TiktokLiveRoomInfoFetcher.MatchesRequestedUser(_account, account))
                _boundRoomId = roomId;
        }
    }

    /// <summary>
    /// The host's user id when the current info is for this room; null otherwise.
    /// </summary>
    public string? GetHostUid(string roomId)
    {
        lock (_gate)
        {
            var room = !string.IsNullOrWhiteSpace(_boundRoomId)
                ? _boundRoomId
                : _info?.user?.roomId ?? _info?.liveRoom?.roomID;
            return _info is not null && !string.IsNullOrWhiteSpace(roomId) && string.Equals(room, roomId, StringComparison.Ordinal)
                ? _info.user?.id
                : null;
        }
    }

    /// <summary>
    /// The room info message (Type 9) broadcast to games, in the legacy {Type, Data} shape.
    /// </summary>
    public static object ToMessage(TiktokLiveRoomInfo info, string? platformUser) => new
    {
        Type = 9,
        Data = new
        {
            platform = "tiktok",
            platform_user = platformUser,
            anchor_tiktok_id = info.user?.uniqueId,
            RoomId = info.user?.roomId ?? info.liveRoom?.roomID,
            HostUid = info.user?.id,
            NickName = info.user?.nickname,
            Avatar = info.user?.avatarThumb,
            Cover = info.liveRoom?.coverUrl,
            Title = info.liveRoom?.title
        }
    };
}
