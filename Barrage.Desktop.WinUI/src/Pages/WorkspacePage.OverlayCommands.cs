/*
 * Lets the workspace page drive a separate overlay from its list of aggregator plug-in entries.
 * Click handlers for raise, reset, lock, visibility, remove and settings turn each entry into a
 * JSON command, and forwarded overlay messages and locale changes travel the same way. Every
 * command ends in SendOverlayCommandAsync, which wraps it in an envelope and writes it as one line
 * to a static named-pipe client shared across calls. A static semaphore serialises those writes.
 * The pipe is reopened only when it is missing or disconnected, and it is dropped after a failed
 * write.
 */
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Services;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using Barrage.Capture;
using Barrage.Collector;
using Microsoft.UI;
using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Text;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, ILiveRoomNavigator, IAsyncDisposable
{
    private async void AggregatorPluginRaise_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AggregatorPluginItem item })
        {
            return;
        }
        var index = _aggregatorPlugins.IndexOf(item);
        // IndexOf gives -1 for an entry no longer in the list and 0 for the first one, and neither
        // can move up.
        if (index <= 0)
        {
            return;
        }
        // The avatar entry is only reordered in the list, and no overlay command is sent for it.
        if (item.IsVirtualLive)
        {
            _aggregatorPlugins.Move(index, index - 1);
            return;
        }
        try
        {
            // While the overlay runs, the move waits for the command to succeed, and a failed send
            // skips the move and is only logged. With no live process, the list is reordered
            // without a command.
            if (_overlayProcess is { HasExited: false })
            {
                await SendAggregatorPluginCommandAsync(item, "plugin.overlay.raise");
            }
            _aggregatorPlugins.Move(index, index - 1);
            RalnoVikLog.Write("aggregator", $"plugin raised id={item.PluginId} instance={item.InstanceId}");
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin raise FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private async void AggregatorPluginReset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AggregatorPluginItem item })
        {
            return;
        }
        try
        {
            if (_overlayProcess is { HasExited: false })
            {
                // The reset carries only the plug-in id and instance id with an empty payload,
                // whereas raise and hide rebuild the entry's last overlay message.
                var reset = JsonSerializer.Serialize(new { type = "plugin.overlay.reset", plugin = new { id = item.PluginId }, instanceId = item.InstanceId, payload = new { } });
                await SendOverlayCommandWithRetryAsync("message", reset, TimeSpan.FromSeconds(5));
            }
            RalnoVikLog.Write("aggregator", $"plugin position reset id={item.PluginId} instance={item.InstanceId}");
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin reset FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private async void AggregatorPluginLock_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AggregatorPluginItem item })
        {
            return;
        }
        // The requested state is the inverse of the entry's current IsLocked value.
        var desiredLocked = !item.IsLocked;
        try
        {
            var command = JsonSerializer.Serialize(new { type = "plugin.overlay.lock", plugin = new { id = item.PluginId }, instanceId = item.InstanceId, locked = desiredLocked });
            // This is a single attempt with a 2-second budget and no retry, made whether or not an
            // overlay process is running. A failed connect or write lands in the catch and is
            // logged.
            await SendOverlayCommandAsync("message", TimeSpan.FromSeconds(2), command);
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin lock FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Hides the overlay entry, or shows its last message again, and records it as the user's
    /// choice, as a hide or show made on the overlay is. The avatar's message names no plug-in, so
    /// it is hidden with virtual-live.hide.
    /// </summary>
    private async void AggregatorPluginVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AggregatorPluginItem item })
        {
            return;
        }
        var visible = !item.IsVisible;
        // The item is updated before any command is sent, so a failed send still leaves the list
        // showing the new state.
        item.WasManuallyHidden = !visible;
        item.SetVisible(visible);
        try
        {
            if (visible)
            {
                // StartOverlay is called first, then the last message is replayed with retries for
                // up to 5 seconds, so a pipe that is not yet listening gets more attempts.
                StartOverlay();
                await SendOverlayCommandWithRetryAsync("message", item.LastPayload, TimeSpan.FromSeconds(5));
            }
            else if (_overlayProcess is { HasExited: false })
            {
                // A hide is sent only to a running process. Otherwise only the item's state
                // changes.
                await (item.IsVirtualLive
                    ? SendAggregatorPluginCommandAsync(item, "virtual-live.hide")
                    : SendAggregatorPluginHideAsync(item));
            }
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin visible={visible} FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private async void AggregatorPluginRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: AggregatorPluginItem item })
        {
            // removedByOverlay: false marks the removal as made from the page rather than reported
            // by the overlay.
            await RemoveAggregatorPluginAsync(item, removedByOverlay: false);
        }
    }

    /// <summary>
    /// Brings up the instance's settings window, opening one on the page's plug-in runtime when
    /// none is open; the avatar's settings are the virtual-live window.
    /// </summary>
    private void AggregatorPluginSettings_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AggregatorPluginItem item })
        {
            return;
        }
        if (item.IsVirtualLive)
        {
            OpenVirtualLive(independent: false);
            return;
        }
        if (PluginSettingsWindow.ShowOpen(item.PluginId, item.InstanceId))
        {
            return;
        }
        try
        {
            var plugins = new PluginInstallationService();
            // A plug-in that is not installed throws into the catch, so the click only logs and
            // opens nothing.
            var manifest = plugins.GetInstalled(item.PluginId) ??
                throw new InvalidOperationException($"Plugin '{item.PluginId}' is not installed.");
            new PluginSettingsWindow(item.PluginId, item.InstanceId, plugins.GetInstallDirectory(manifest),
                manifest.SettingsEntry, manifest.Version, CreatePluginSettingsRuntime(manifest, item.InstanceId)).ShowSettings();
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin settings FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private static Task SendAggregatorPluginHideAsync(AggregatorPluginItem item)
    {
        return SendAggregatorPluginCommandAsync(item, "plugin.overlay.hide");
    }

    private static Task SendAggregatorPluginCommandAsync(AggregatorPluginItem item, string type)
    {
        // Rebuilds the entry's last overlay message, keeping fields such as plugin and instanceId,
        // replacing type and emptying payload. For example,
        // {"type":"pk.show","plugin":{…},"instanceId":"a","payload":{…}} becomes
        // {"type":"plugin.overlay.hide","plugin":{…},"instanceId":"a","payload":{}}. A JSON null
        // payload throws InvalidDataException.
        var message = JsonNode.Parse(item.LastPayload)?.AsObject() ??
            throw new InvalidDataException("Overlay message is invalid.");
        message["type"] = type;
        message["payload"] = new JsonObject();
        return SendOverlayCommandWithRetryAsync("message", message.ToJsonString(), TimeSpan.FromSeconds(5));
    }

    private async void OnOverlayMessageRequested(object? sender, string payload)
    {
        try
        {
            // A payload that is not valid JSON throws here and is logged, not forwarded.
            using var document = JsonDocument.Parse(payload);
            // Only pk.show gets the installed pk manifest attached and may start the overlay.
            // Other types are forwarded unchanged.
            if (document.RootElement.TryGetProperty("type", out var typeElement) &&
                string.Equals(typeElement.GetString(), "pk.show", StringComparison.Ordinal))
            {
                payload = AttachInstalledPlugin(payload, "pk");
                if (_overlayProcess is null || _overlayProcess.HasExited)
                {
                    StartOverlay();
                }
            }
            await SendOverlayCommandWithRetryAsync("message", payload, TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"message FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private static string AttachInstalledPlugin(string payload, string pluginId)
    {
        var service = new PluginInstallationService();
        var manifest = service.GetInstalled(pluginId) ??
            throw new InvalidOperationException($"Plugin '{pluginId}' is not installed.");
        var overlayEntry = manifest.OverlayEntry ??
            throw new InvalidOperationException($"Plugin '{pluginId}' does not provide an overlay entry.");
        service.ResolveInstalledEntry(manifest, overlayEntry);
        var message = JsonNode.Parse(payload)?.AsObject() ?? throw new InvalidDataException("Overlay message is invalid.");
        // This overwrites any plugin object the sender supplied, so the overlay receives the
        // installed manifest's id, version, entry and size.
        message["plugin"] = new JsonObject
        {
            ["id"] = manifest.Id,
            ["version"] = manifest.Version,
            ["overlayEntry"] = overlayEntry,
            ["overlayWidth"] = manifest.OverlayWidth,
            ["overlayHeight"] = manifest.OverlayHeight
        };
        // Gives the overlay the language tag and text direction at send time. Later changes arrive
        // as host.locale.changed.
        message["hostLocale"] = new JsonObject
        {
            ["languageTag"] = App.Localization.CurrentLanguage.Tag,
            ["direction"] = App.Localization.CurrentLanguage.IsRightToLeft ? "rtl" : "ltr"
        };
        return message.ToJsonString();
    }

    private static async Task SendOverlayCommandWithRetryAsync(string command, string payload, TimeSpan timeout)
    {
        // The deadline is checked only after a failed attempt. Each attempt gets 500 ms and is
        // followed by a 250 ms pause, so a 5-second timeout allows about seven attempts that each
        // run their full 500 ms.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                await SendOverlayCommandAsync(command, TimeSpan.FromMilliseconds(500), payload);
                break;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250));
            }
        }
    }

    /// <summary>
    /// Builds one of three envelopes. With a null payload it is {type:command}. For "message" it is
    /// {type:"message", message:payload}. Otherwise it is {type:command, payload:payload}. The
    /// payload is embedded as parsed JSON, not as a string, so invalid JSON throws before the lock
    /// is taken.
    /// </summary>
    private static async Task SendOverlayCommandAsync(string command, TimeSpan timeout, string? payload = null)
    {
        // One token bounds the lock wait, the connect and the write, so time spent queued behind
        // other writers counts against the timeout.
        using var cancellation = new CancellationTokenSource(timeout);
        string envelope;
        if (payload is null)
        {
            envelope = JsonSerializer.Serialize(new { type = command });
        }
        else if (string.Equals(command, "message", StringComparison.Ordinal))
        {
            envelope = JsonSerializer.Serialize(new { type = "message", message = JsonSerializer.Deserialize<JsonElement>(payload) });
        }
        else
        {
            envelope = JsonSerializer.Serialize(new { type = command, payload = JsonSerializer.Deserialize<JsonElement>(payload) });
        }
        await OverlayPipeWriteLock.WaitAsync(cancellation.Token);
        try
        {
            // A broken or absent connection is cleared and replaced. A connected pipe is reused
            // across calls.
            if (_persistentOverlayPipe is not { IsConnected: true } || _persistentOverlayWriter is null)
            {
                ResetPersistentOverlayPipe();
                _persistentOverlayPipe = new NamedPipeClientStream(
                    ".",
                    OverlayControlPipeName,
                    PipeDirection.Out,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await _persistentOverlayPipe.ConnectAsync(cancellation.Token);
                // AutoFlush sends each command out as a newline-terminated line as soon as it is
                // written.
                _persistentOverlayWriter = new StreamWriter(_persistentOverlayPipe) { AutoFlush = true };
            }

            try
            {
                await _persistentOverlayWriter.WriteLineAsync(envelope.AsMemory(), cancellation.Token);
            }
            catch
            {
                // Dropping the pipe makes the next call reconnect. The rethrow lets the retry
                // wrapper see the failure.
                ResetPersistentOverlayPipe();
                throw;
            }
        }
        finally
        {
            // Released in finally so that a timeout or failed write never leaves later commands
            // blocked.
            OverlayPipeWriteLock.Release();
        }
    }

    private static void ResetPersistentOverlayPipe()
    {
        // Each dispose has its own try so that one failing does not skip the other. Both fields
        // are then cleared regardless.
        try { _persistentOverlayWriter?.Dispose(); } catch { }
        try { _persistentOverlayPipe?.Dispose(); } catch { }
        _persistentOverlayWriter = null;
        _persistentOverlayPipe = null;
    }

    private void OnLanguageChanged(object? sender, Localization.LanguageChangedEventArgs e)
    {
        // Flow direction and the strings table are replaced before the text refresh, so rebuilt
        // text uses the new language.
        FlowDirection = App.Localization.FlowDirection;
        // The page's labels bind to the strings table, which a language change replaces.
        DataContext = App.Localization.Strings;
        RefreshLocalizedText();
        _pluginRuntimes.NotifyLocaleChanged();
        // Started without awaiting. The method catches and logs its own failures, so the handler
        // returns at once.
        NotifyOverlayLocaleChangedAsync();
    }

    private static async Task NotifyOverlayLocaleChangedAsync()
    {
        try
        {
            var message = JsonSerializer.Serialize(new
            {
                type = "host.locale.changed",
                payload = new
                {
                    languageTag = App.Localization.CurrentLanguage.Tag,
                    direction = App.Localization.CurrentLanguage.IsRightToLeft ? "rtl" : "ltr"
                }
            });
            // This is a single 1-second attempt with no retry. If no overlay is listening, the
            // failure is logged and ignored.
            await SendOverlayCommandAsync("message", TimeSpan.FromSeconds(1), message);
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("plugin-locale", $"overlay locale notification ignored: {exception.Message}");
        }
    }

    /// <summary>
    /// Looks up a localized string by key in the current language.
    /// </summary>
    private static string L(string key) => App.Localization.Get(key);

    private static bool IsValidTikTokId(string value)
    {
        // Accepts 2 to 24 characters of ASCII letters, digits, dots and underscores. For example,
        // "ab.c_1" passes, while "a", null and "é" fail.
        return value is { Length: >= 2 and <= 24 } &&
            value.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_');
    }

    private static AuthApiClient CreateApiClient() =>
        new(
            new AuthSessionStore().GetOrCreateClientId(),
            typeof(WorkspacePage).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            companionBaseUrl: GetCompanionAuthBaseUrl());

    private static string GetCompanionAuthBaseUrl()
    {
        // Reads the CompanionAuthBaseUrl assembly metadata. A missing or blank value throws, so
        // CreateApiClient fails.
        var configured = typeof(WorkspacePage).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "CompanionAuthBaseUrl")?.Value;
        return string.IsNullOrWhiteSpace(configured)
            ? throw new InvalidOperationException("CompanionAuthBaseUrl assembly metadata is missing.")
            : configured;
    }

    private void RefreshLocalizedText()
    {
        // Calls the client-count handler again with the current count so the text it builds is
        // produced in the new language.
        OnClientCountChanged(this, _connectedClientCount);
        foreach (var plugin in _aggregatorPlugins)
        {
            plugin.RefreshLocalization();
        }
    }

    /// <summary>
    /// The local gift icon paths are loaded on first access and then shared by every page.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> StaticGiftCache = new(LoadLocalGiftIconPaths);
    private static readonly bool ExternalLiveTransmissionEnabled = true;
    /// <summary>
    /// The count is 1, so only one pipe write runs at a time across all pages.
    /// </summary>
    private static readonly SemaphoreSlim OverlayPipeWriteLock = new(1, 1);
    /// <summary>
    /// Heartbeat interval for live starts, plus playback URL refresh timing: a 2-minute lead, a
    /// 2-minute fallback interval and a 10-second retry delay.
    /// </summary>
    private static readonly TimeSpan LiveStartHeartbeatInterval = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan PlaybackUrlRefreshLeadTime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PlaybackUrlRefreshFallbackInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PlaybackUrlRefreshRetryDelay = TimeSpan.FromSeconds(10);

    private (string, string) GetLiveIdentity()
    {
        // Null ids become empty strings, so neither tuple element is ever null.
        return (_boundTikTokId ?? string.Empty, _anchor.RoomId ?? string.Empty);
    }
}
