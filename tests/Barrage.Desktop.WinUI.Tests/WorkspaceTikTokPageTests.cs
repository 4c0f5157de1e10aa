using Barrage.Desktop.WinUI.Pages;

namespace Barrage.Desktop.WinUI.Tests;

public class WorkspaceTikTokPageTests
{
    [Fact]
    public void OnlyTikTokProfileUrlsNameAnAccountAndOnlyItsLivePathIsTheLivePage()
    {
        Assert.Equal("anna.b", WorkspacePage.NormalizeTiktokId("  @anna.b "));
        Assert.Null(WorkspacePage.NormalizeTiktokId(" @ "));
        Assert.Null(WorkspacePage.NormalizeTiktokId(null));

        Assert.True(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com/@Anna.B/live?lang=en", out var live));
        Assert.Equal("Anna.B", live);
        Assert.True(WorkspacePage.TryGetTiktokLiveProfileId("https://tiktok.com/%40anna/live/", out live));
        Assert.Equal("anna", live);
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com/@anna", out _));
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com/@anna/live/123", out _));
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com.example/@anna/live", out _));
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("http://www.tiktok.com/@anna/live", out _));

        // Any page under an account names it (the foreign-profile rule reads this); others name none.
        Assert.True(WorkspacePage.TryGetTiktokProfileId("https://m.tiktok.com/@bob/video/1", out var profile, out _));
        Assert.Equal("bob", profile);
        Assert.False(WorkspacePage.TryGetTiktokProfileId("https://www.tiktok.com/live", out _, out _));
        Assert.False(WorkspacePage.TryGetTiktokProfileId("https://www.tiktok.com/login", out _, out _));
    }
}
