/*
 * Tests static helpers on the workspace page: normalising TikTok IDs, reading account names from
 * profile and live URLs, and summarising pending game-gift rows so that the desktop health monitor
 * can judge them.
 */
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Pages;

namespace Barrage.Desktop.WinUI.Tests;

public class WorkspacePageTests
{
    [Fact]
    public void OnlyTikTokProfileUrlsNameAnAccountAndOnlyItsLivePathIsTheLivePage()
    {
        // Surrounding whitespace and a leading @ are stripped; if nothing is left, the result is
        // null.
        Assert.Equal("anna.b", WorkspacePage.NormalizeTiktokId("  @anna.b "));
        Assert.Null(WorkspacePage.NormalizeTiktokId(" @ "));
        Assert.Null(WorkspacePage.NormalizeTiktokId(null));

        // A live URL needs https, a tiktok.com host and a path that ends at /live, with an
        // optional trailing slash. The ID keeps its case, and %40 counts as @.
        Assert.True(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com/@Anna.B/live?lang=en", out var live));
        Assert.Equal("Anna.B", live);
        Assert.True(WorkspacePage.TryGetTiktokLiveProfileId("https://tiktok.com/%40anna/live/", out live));
        Assert.Equal("anna", live);
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com/@anna", out _));
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com/@anna/live/123", out _));
        // A host that only begins with tiktok.com is refused.
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("https://www.tiktok.com.example/@anna/live", out _));
        Assert.False(WorkspacePage.TryGetTiktokLiveProfileId("http://www.tiktok.com/@anna/live", out _));

        // Any page under an account names it (the foreign-profile rule reads this); others name none.
        Assert.True(WorkspacePage.TryGetTiktokProfileId("https://m.tiktok.com/@bob/video/1", out var profile, out _));
        Assert.Equal("bob", profile);
        Assert.False(WorkspacePage.TryGetTiktokProfileId("https://www.tiktok.com/live", out _, out _));
        Assert.False(WorkspacePage.TryGetTiktokProfileId("https://www.tiktok.com/login", out _, out _));
    }

    [Fact]
    public void OnlyUndeliveredGameGiftsReachTheHealthMonitorAsPendingReplays()
    {
        // Builds the health snapshot with everything else idle, so only PendingGameGifts can raise
        // an alert.
        var health = (object rows) => new
        {
            Runtime = new { Workspace = (object?)null, LocalSockets = Array.Empty<object>(), Live = false, GameId = (string?)null },
            Billing = Array.Empty<object>(),
            PendingGameGifts = WorkspacePage.SummarizePendingGameGifts(rows)
        };
        var now = DateTimeOffset.Parse("2026-01-01T00:30:00Z");
        var delivered = new { delivered = true, count = 2000L, oldest = "2026-01-01T00:00:00Z" };
        var waiting = new { delivered = false, count = 3L, oldest = "2026-01-01T00:00:00Z" };

        // Even 2000 delivered rows that are 30 minutes old raise nothing. Adding 3 undelivered
        // rows of the same age raises the replay alert.
        Assert.Empty(new DesktopHealthMonitor().Evaluate(health(new[] { delivered }), -1, null, now));
        Assert.Equal(["gift-replay-pending-too-long"], new DesktopHealthMonitor().Evaluate(health(new object[] { delivered, waiting }), -1, null, now));
    }
}
