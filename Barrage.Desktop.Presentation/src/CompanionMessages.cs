/*
 * Plain records map the JSON bodies for starting and stopping a live session and for reading its
 * online count onto C# types, through System.Text.Json attributes that set snake_case property
 * names. Only the start request has optional members.
 */
using System;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// The last five parameters default to null, and the WhenWritingNull condition drops each one from
/// the serialized JSON while it is null. A request built from only the first three arguments
/// therefore serializes to just tiktok_id, client_request_no and game_url.
/// </summary>
public sealed record CompanionLiveStartRequest(
    [property: JsonPropertyName("tiktok_id")]
    string TiktokId,
    [property: JsonPropertyName("client_request_no")]
    string ClientRequestNo,
    [property: JsonPropertyName("game_url")]
    string GameUrl,
    [property: JsonPropertyName("stream")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TiktokLiveStreamPayload? Stream = null,
    [property: JsonPropertyName("stream_state")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? StreamState = null,
    [property: JsonPropertyName("source_room_id")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SourceRoomId = null,
    [property: JsonPropertyName("observed_at")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ObservedAt = null,
    [property: JsonPropertyName("allocation_context")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LiveAllocationContext? AllocationContext = null);

/// <summary>
/// The stop request carries only the numeric live id, serialized as live_id.
/// </summary>
public sealed record CompanionLiveStopRequest([property: JsonPropertyName("live_id")] long LiveId);

public sealed record CompanionLiveStopResult(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("live_status")] int LiveStatus,
    [property: JsonPropertyName("tiktok_id")] string TiktokId,
    [property: JsonPropertyName("replayed")] bool Replayed);

/// <summary>
/// CountedAt is kept as the raw string from the JSON, while ObservedAt in the start request is
/// typed as a DateTimeOffset.
/// </summary>
public sealed record CompanionLiveOnlineCountResult(
    [property: JsonPropertyName("live_id")] long LiveId,
    [property: JsonPropertyName("live_status")] int LiveStatus,
    [property: JsonPropertyName("online_count")] long OnlineCount,
    [property: JsonPropertyName("active_window_seconds")] int ActiveWindowSeconds,
    [property: JsonPropertyName("poll_after_seconds")] int PollAfterSeconds,
    [property: JsonPropertyName("counted_at")] string CountedAt);
