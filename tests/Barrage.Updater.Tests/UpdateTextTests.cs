/*
 * Checks that UpdateText.Configure picks its text set by language-tag prefix, accepting
 * underscores and any letter case, and sets right-to-left for Arabic. It also checks that Failure
 * formats the error code into its message. Configure changes shared static state, so each test
 * calls it before reading any text.
 */
namespace Barrage.Updater.Tests;

public class UpdateTextTests
{
    [Theory]
    [InlineData("zh-Hant-HK", "關閉", false)]
    [InlineData("zh_TW", "關閉", false)]
    [InlineData("ZH-cn", "关闭", false)]
    [InlineData("ar-EG", "إغلاق", true)]
    [InlineData("fr-FR", "Close", false)]
    public void Configure_PicksTheSetByTagPrefix(string tag, string close, bool rightToLeft)
    {
        UpdateText.Configure(tag);

        Assert.Equal(close, UpdateText.Close);
        Assert.Equal(rightToLeft, UpdateText.RightToLeft);
    }

    [Fact]
    public void Failure_HasOwnTextsForCodes7And17AndFormatsOthers()
    {
        UpdateText.Configure("en-US");

        Assert.Equal("Update failed (error code 3). Close this window and try again.", UpdateText.Failure(3));
        // Codes 7 and 17 have their own texts, but those still end with the code.
        Assert.EndsWith("(error code 7).", UpdateText.Failure(7));
        Assert.EndsWith("(error code 17).", UpdateText.Failure(17));
    }
}
