/*
 * Models marketing notices with optional images and validates image metadata. It scales images
 * down to fit a display box and tracks dismissals by account and revision. Dismissals live only in
 * memory for the lifetime of a MarketingNoticeSession.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public sealed record MarketingNotice(
    [property: JsonPropertyName("revision")] string Revision,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("images")] IReadOnlyList<MarketingImage>? Images = null);

public sealed record MarketingImage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height)
{
    /// <summary>
    /// Id must be exactly 64 lowercase hex characters; a null Id fails. The pixel count is computed
    /// as long. Example: 8192x8192 passes both side limits but gives 67,108,864 pixels and fails.
    /// </summary>
    public bool IsValid => Id?.Length == 64 && Id.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
        && Width is > 0 and <= 8192 && Height is > 0 and <= 8192 && (long)Width * Height <= 16_000_000;
}

public static class MarketingNoticeLayout
{
    public static (double Width, double Height) Fit(int width, int height, double maxWidth, double maxHeight)
    {
        // Zero, negative or non-finite inputs give a zero size.
        if (width <= 0 || height <= 0 || !double.IsFinite(maxWidth) || !double.IsFinite(maxHeight) || maxWidth <= 0 || maxHeight <= 0)
            return (0, 0);
        // The scale is capped at 1, so images only shrink. Example: 1600x900 in an 800x800 box
        // scales by 0.5 to 800x450, while 400x300 stays as it is.
        var scale = Math.Min(1.0, Math.Min(maxWidth / width, maxHeight / height));
        return (width * scale, height * scale);
    }
}

public sealed class MarketingNoticeSession
{
    readonly HashSet<(string? Account, string? Revision)> _dismissed = new();
    public bool ShouldShow(string? account, string? revision)
    {
        // A null or empty revision never shows. A null account is its own key, separate from any
        // named account.
        lock (_dismissed) return !string.IsNullOrEmpty(revision) && !_dismissed.Contains((account, revision));
    }
    public void Dismiss(string? account, string? revision, bool suppressForThisRun)
    {
        // When suppressForThisRun is false, nothing is recorded, so ShouldShow keeps returning
        // true.
        if (suppressForThisRun) lock (_dismissed) _dismissed.Add((account, revision));
    }
}
