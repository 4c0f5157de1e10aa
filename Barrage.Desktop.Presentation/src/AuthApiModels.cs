/*
 * Immutable records for JSON bodies exchanged with an account and desktop-session API.
 * System.Text.Json binds each positional parameter through the snake_case name in its attribute,
 * and the property: target puts that attribute on the generated property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public sealed record RechargeWebTicket([property: JsonPropertyName("ticket")] string Ticket, [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

public sealed record UserFeatures([property: JsonPropertyName("account")] string Account, [property: JsonPropertyName("feature_keys")] string[] FeatureKeys);

public sealed record CreditStatus([property: JsonPropertyName("account")] string Account, [property: JsonPropertyName("credit_enabled")] bool CreditEnabled);

public sealed record DesktopHeartbeatRequest([property: JsonPropertyName("session_id")] string SessionId, [property: JsonPropertyName("client_id")] string ClientId, [property: JsonPropertyName("tiktok_id")] string TikTokId, [property: JsonPropertyName("client_version")] string ClientVersion, [property: JsonPropertyName("seen_force_generation")] long SeenForceGeneration, [property: JsonPropertyName("initial")] bool Initial);

/// <summary>
/// LogRequest is a nested object. When the response omits log_request, the deserializer binds the
/// parameter's default, null, so reading Id needs a null check.
/// </summary>
public sealed record DesktopHeartbeatDecision([property: JsonPropertyName("action")] string Action, [property: JsonPropertyName("reason")] string Reason, [property: JsonPropertyName("force_generation")] long ForceGeneration, [property: JsonPropertyName("heartbeat_interval_seconds")] int HeartbeatIntervalSeconds, [property: JsonPropertyName("log_request")] DesktopLogRequestCommand LogRequest);

public sealed record DesktopLogRequestCommand([property: JsonPropertyName("id")] string Id);

/// <summary>
/// Headers maps from a JSON object whose values must all be strings. ExpiresAt is parsed from an
/// ISO 8601 string, and any other date format fails deserialization.
/// </summary>
public sealed record DesktopLogUploadTarget([property: JsonPropertyName("upload_url")] string UploadUrl, [property: JsonPropertyName("headers")] Dictionary<string, string> Headers, [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

public sealed record TikTokBindingPolicy([property: JsonPropertyName("mode")] string Mode);
