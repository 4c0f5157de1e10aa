namespace Barrage.Desktop.WinUI;

/// <summary>
/// The rule a platform username must meet before it is sent to sign in or reused from saved
/// credentials: 1 to 64 characters, none of them whitespace or control characters. Callers trim
/// typed input first, so a saved name with surrounding spaces fails.
/// </summary>
internal static class PlatformUsernamePolicy
{
    public const int MaxLength = 64;

    public static bool IsValid(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxLength && !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
}
