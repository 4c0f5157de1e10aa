namespace Barrage.Desktop.Presentation;

/// <summary>
/// Turns a TikTok account name, with or without its leading '@', into the account's live page.
/// </summary>
public sealed class TikTokLiveUrlResolver
{
    public Uri Resolve(string account)
    {
        var name = account?.Trim().TrimStart('@').Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("A TikTok account name is required.", nameof(account));
        return new Uri("https://www.tiktok.com/@" + Uri.EscapeDataString(name) + "/live");
    }
}
