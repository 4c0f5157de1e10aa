namespace Barrage.Desktop.Presentation.Localization;

/// <summary>
/// One supported language: its enum member, its BCP 47 tag and its writing direction.
/// </summary>
public sealed record AppLanguageDefinition(AppLanguage Language, string Tag, bool IsRightToLeft);

public static class AppLanguages
{
    public static IReadOnlyList<AppLanguageDefinition> All { get; } =
    [
        new(AppLanguage.SimplifiedChinese, "zh-CN", false),
        new(AppLanguage.TraditionalChinese, "zh-TW", false),
        new(AppLanguage.English, "en", false),
        new(AppLanguage.Vietnamese, "vi", false),
        new(AppLanguage.Arabic, "ar", true),
        new(AppLanguage.Japanese, "ja", false),
        new(AppLanguage.Korean, "ko", false)
    ];

    public static AppLanguageDefinition Default => All[0];

    public static AppLanguageDefinition Get(AppLanguage language) => All.First(item => item.Language == language);

    /// <summary>
    /// Finds the language for a tag, ignoring case: the exact tag first, then Chinese by script or
    /// region ("zh-Hant", "zh-HK" and "zh-MO" are Traditional), then the primary subtag ("en-US" is
    /// English). A blank or unknown tag gives the default, Simplified Chinese.
    /// </summary>
    public static AppLanguageDefinition Resolve(string? tag)
    {
        var value = tag?.Trim().Replace('_', '-') ?? string.Empty;
        var exact = All.FirstOrDefault(item => string.Equals(item.Tag, value, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var parts = value.Split('-');
        if (string.Equals(parts[0], "zh", StringComparison.OrdinalIgnoreCase))
            return Get(parts.Skip(1).Any(part => part.ToUpperInvariant() is "HANT" or "TW" or "HK" or "MO")
                ? AppLanguage.TraditionalChinese : AppLanguage.SimplifiedChinese);
        return All.FirstOrDefault(item => string.Equals(item.Tag, parts[0], StringComparison.OrdinalIgnoreCase)) ?? Default;
    }
}
