namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// What a settings window needs from a plugin runtime: it forwards the page's messages and posts
/// the runtime's replies back to the page.
/// </summary>
internal interface IPluginSettingsRuntime
{
    event EventHandler<string>? OutboundMessage;

    void HandleMessage(string json);
}
