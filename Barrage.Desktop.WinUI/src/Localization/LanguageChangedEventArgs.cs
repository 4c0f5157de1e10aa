using Barrage.Desktop.Presentation.Localization;

namespace Barrage.Desktop.WinUI.Localization;

public sealed class LanguageChangedEventArgs : EventArgs
{
    public LanguageChangedEventArgs(AppLanguageDefinition language) => Language = language;

    /// <summary>The language now in use.</summary>
    public AppLanguageDefinition Language { get; }
}
