using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.Presentation.Localization;
using Microsoft.UI.Xaml;

namespace Barrage.Desktop.WinUI.Localization;

/// <summary>
/// The app's texts and its current language. Each language's table is a JSON object of key to
/// text in the strings folder, named by the language tag (en.json). Every language's table ships
/// with the app; a key missing from one, or a missing table, shows the fallback (English) text,
/// and a key missing there too shows the key itself.
/// </summary>
public sealed class LocalizationService
{
    private readonly string _stringsDirectory;
    private readonly string _settingsPath;
    private readonly IReadOnlyDictionary<string, string> _fallback;
    private IReadOnlyDictionary<string, string> _strings;

    private LocalizationService(string stringsDirectory, string settingsPath, AppLanguageDefinition language)
    {
        _stringsDirectory = stringsDirectory;
        _settingsPath = settingsPath;
        _fallback = ReadTable(FallbackLanguage) ?? throw new FileNotFoundException("The strings table is missing.", TablePath(FallbackLanguage));
        Apply(language);
    }

    public static AppLanguageDefinition FallbackLanguage { get; } = AppLanguages.Get(AppLanguage.English);

    public event EventHandler<LanguageChangedEventArgs>? LanguageChanged;

    public AppLanguageDefinition CurrentLanguage { get; private set; }

    public CultureInfo CurrentCulture { get; private set; }

    public FlowDirection FlowDirection => CurrentLanguage.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Every key with its text in the current language, for use as a XAML DataContext.</summary>
    public IReadOnlyDictionary<string, string> Strings => _strings;

    /// <summary>
    /// The language saved by <see cref="LocalizationSettings"/> at settingsPath, or on first start
    /// the system's display language; either resolves to one of the app's languages.
    /// </summary>
    public static LocalizationService Load(string stringsDirectory, string settingsPath)
    {
        string? savedTag = null;
        try
        {
            if (File.Exists(settingsPath)) savedTag = LocalizationSettings.ParseLanguageTag(File.ReadAllText(settingsPath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            RalnoVikLog.Write("localization", $"language settings unreadable: {exception.GetType().Name}");
        }
        return new LocalizationService(stringsDirectory, settingsPath, AppLanguages.Resolve(savedTag ?? CultureInfo.CurrentUICulture.Name));
    }

    public string Get(string key) => _strings.TryGetValue(key, out var text) ? text : key;

    public string Format(string key, params object[] args) => string.Format(CurrentCulture, Get(key), args);

    /// <summary>
    /// Switches the texts, culture and flow direction, tells every subscriber, then saves the
    /// choice for the next start. Call it on the UI thread: subscribers update their controls.
    /// </summary>
    public async Task SetLanguageAsync(AppLanguageDefinition language, CancellationToken cancellationToken = default)
    {
        if (language == CurrentLanguage) return;
        Apply(language);
        LanguageChanged?.Invoke(this, new LanguageChangedEventArgs(language));
        await LocalizationSettings.SaveAtomicallyAsync(_settingsPath, language, cancellationToken);
    }

    [MemberNotNull(nameof(_strings), nameof(CurrentLanguage), nameof(CurrentCulture))]
    private void Apply(AppLanguageDefinition language)
    {
        var strings = new Dictionary<string, string>(_fallback, StringComparer.Ordinal);
        foreach (var (key, text) in ReadTable(language) ?? new Dictionary<string, string>())
            strings[key] = text;
        _strings = strings;
        CurrentLanguage = language;
        CurrentCulture = CultureInfo.GetCultureInfo(language.Tag);
    }

    private Dictionary<string, string>? ReadTable(AppLanguageDefinition language)
    {
        var path = TablePath(language);
        return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null;
    }

    private string TablePath(AppLanguageDefinition language) => Path.Combine(_stringsDirectory, language.Tag + ".json");
}
