using System.Globalization;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public static class AuthServiceOptions
{
    /// <summary>
    /// Request timeout shared by the sign-in, coin wallet and game catalog clients.
    /// </summary>
    public static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(20);
}

/// <summary>
/// The service envelope. Code 0 or 200 means success; ErrorCode and Msg describe a failure.
/// </summary>
public sealed record ApiResponse<T>(
    [property: JsonPropertyName("code")] int Code,
    [property: JsonPropertyName("msg")] string Msg,
    [property: JsonPropertyName("error_code")] string ErrorCode,
    [property: JsonPropertyName("data")] T Data);

public sealed record LoginData(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] long ExpiresIn,
    [property: JsonPropertyName("user")] AuthUser User);

/// <summary>
/// TiktokId is null or blank while the account has no bound TikTok ID.
/// </summary>
public sealed record AuthUser(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("tiktok_id")] string? TiktokId,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);

public sealed record CompanionRoles([property: JsonPropertyName("streamer")] bool Streamer);

public sealed record CompanionIdentity(
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("account")] string? Account,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
    [property: JsonPropertyName("roles")] CompanionRoles Roles);

/// <summary>
/// ExpiresAt is the round-trip ("O") text of the expiry; ExpiresTime is the same instant parsed.
/// </summary>
public sealed record CompanionLoginData(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] long ExpiresIn,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("permissions")] string[] Permissions,
    [property: JsonPropertyName("identity")] CompanionIdentity Identity)
{
    [JsonIgnore]
    public DateTimeOffset ExpiresTime => DateTimeOffset.Parse(ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}

/// <summary>
/// Bound is true only for a non-blank TiktokId.
/// </summary>
public sealed record CompanionTikTokBinding(
    [property: JsonPropertyName("bound")] bool Bound,
    [property: JsonPropertyName("tiktok_id")] string? TiktokId,
    [property: JsonPropertyName("updated_at")] string UpdatedAt);

public sealed record UpdateTikTokIdRequest([property: JsonPropertyName("tiktok_id")] string? TiktokId);

public sealed record CompanionGameWalletTicket(
    [property: JsonPropertyName("checkout_url")] string CheckoutUrl,
    [property: JsonPropertyName("ticket")] string Ticket);
