/*
 * Checks that switching the language raises LanguageChanged, sets right-to-left flow for Arabic,
 * formats strings from the new table, returns unknown keys unchanged and saves the choice to the
 * settings file for the next Load. It also checks that another chosen language reads its own
 * string table.
 */
using Barrage.Desktop.Presentation.Localization;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI.Xaml;

namespace Barrage.Desktop.WinUI.Tests;

public class LocalizationTests
{
    [Fact]
    public async Task ChangedLanguageTurnsTheFlowShowsAnUnknownKeyAsItselfAndIsKeptForTheNextStart()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            // The Strings tables are read from the test output folder.
            var strings = Path.Combine(AppContext.BaseDirectory, "Strings");
            var settings = Path.Combine(folder.FullName, LocalizationSettings.FileName);
            // Starts from a saved English choice so that the switch below is a real change.
            await LocalizationSettings.SaveAtomicallyAsync(settings, AppLanguages.Get(AppLanguage.English));
            var localization = LocalizationService.Load(strings, settings);
            LanguageChangedEventArgs? changed = null;
            localization.LanguageChanged += (_, e) => changed = e;

            await localization.SetLanguageAsync(AppLanguages.Get(AppLanguage.Arabic));

            Assert.Equal("ar", changed?.Language.Tag);
            Assert.Equal(FlowDirection.RightToLeft, localization.FlowDirection);
            // The Arabic table's main.tiktok_id entry with 1 filled in gives "TikTok: 1".
            Assert.Equal("TikTok: 1", localization.Format("main.tiktok_id", 1));
            Assert.Equal("no.such.key", localization.Get("no.such.key"));
            // A fresh Load from the same settings file sees Arabic, so SetLanguageAsync wrote the
            // file.
            Assert.Equal(AppLanguage.Arabic, LocalizationService.Load(strings, settings).CurrentLanguage.Language);
        }
        finally
        {
            folder.Delete(true);
        }
    }

    [Fact]
    public async Task ChosenLanguageReadsItsOwnTable()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var strings = Path.Combine(AppContext.BaseDirectory, "Strings");
            // The settings file does not exist yet, so Load must cope with a missing file.
            var localization = LocalizationService.Load(strings, Path.Combine(folder.FullName, LocalizationSettings.FileName));

            await localization.SetLanguageAsync(AppLanguages.Get(AppLanguage.Korean));

            Assert.Equal("사용자 이름 또는 비밀번호가 올바르지 않습니다.", localization.Get("login.error.credentials"));
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
