using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Xaml;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// The overlay program's process and its report lines, the plug-ins shown on the overlay, and the
/// user32 calls that place the overlay over the video.
/// </summary>
public sealed partial class WorkspacePage
{
    /// <summary>The overlay program, built into the app's output beside it.</summary>
    private static readonly string OverlayProgramPath =
        Path.Combine(AppContext.BaseDirectory, "Overlay", "RalnoVik.Overlay.exe");

    /// <summary>Bumped for every overlay start and at shutdown; older exits and lines are stale.</summary>
    private int _overlayGeneration;

    /// <summary>
    /// Starts the overlay program unless it is running. The page writes to it over the pipe
    /// <see cref="OverlayControlPipeName"/>; the program answers on its standard output, one JSON
    /// object a line:
    ///   {"type":"ready"} once its overlay page can take messages;
    ///   {"type":"plugin.remove","pluginId":"…","instanceId":"…"} when a plug-in is closed on the
    ///   overlay;
    ///   {"type":"plugin.state","pluginId":"…","instanceId":"…","userInitiated":bool,"visible":bool,"locked":bool}
    ///   when a plug-in's visibility or lock changes (userInitiated: the user did it on the overlay).
    /// Any other line is ignored. Throws when the program cannot be started.
    /// </summary>
    private void StartOverlay()
    {
        if (_applicationShutdownPrepared != 0 || _overlayProcess is { HasExited: false })
        {
            return;
        }

        var generation = ++_overlayGeneration;
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(OverlayProgramPath)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(OverlayProgramPath)
            },
            EnableRaisingEvents = true
        };
        process.Exited += CreateOverlayExitedHandler(process, generation);
        // Lines arrive on a pool thread; the page's state is touched on the UI thread only.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is { } line)
            {
                DispatcherQueue.TryEnqueue(() => HandleOverlayOutputLine(process, line));
            }
        };
        try
        {
            process.Start();
        }
        catch
        {
            process.Dispose();
            throw;
        }

        // Assigned once started: callers read HasExited, which throws for a process never started.
        _overlayProcess = process;
        _overlayControllerReady = false;
        process.BeginOutputReadLine();
        RalnoVikLog.Write("aggregator", $"overlay started pid={process.Id} generation={generation}");
    }

    private void HandleOverlayOutputLine(Process process, string line)
    {
        if (process != _overlayProcess)
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(line);
            var message = document.RootElement;
            switch (message.GetProperty("type").GetString())
            {
                case "ready":
                    MarkOverlayControllerReady(process);
                    break;
                case "plugin.remove":
                    RemoveOverlayPlugin(message.GetProperty("pluginId").GetString(), message.GetProperty("instanceId").GetString());
                    break;
                case "plugin.state":
                    ApplyOverlayPluginState(
                        message.GetProperty("pluginId").GetString(),
                        message.GetProperty("instanceId").GetString(),
                        message.GetProperty("userInitiated").GetBoolean(),
                        message.GetProperty("visible").GetBoolean(),
                        message.GetProperty("locked").GetBoolean());
                    break;
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Not one of the three messages: the program may print other lines too.
        }
    }

    /// <summary>
    /// Ends the overlay program for good; safe to call again. Closing the pipe also tells the
    /// program its writer is gone.
    /// </summary>
    private void StopOverlayForApplicationShutdown()
    {
        // The bump retires the exit handler and any queued output line of the process.
        _overlayGeneration++;
        _overlayControllerReady = false;
        _overlayAnchorTimer?.Stop();
        ResetPersistentOverlayPipe();
        var process = _overlayProcess;
        _overlayProcess = null;
        if (process is null)
        {
            return;
        }

        try
        {
            // The renderer's helper processes are its children.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            RalnoVikLog.Write("aggregator", $"overlay stop: {exception.GetType().Name}: {exception.Message}");
        }

        process.Dispose();
    }

    private void HandleOverlayExited(Process process, int generation, EventHandler handler)
    {
        process.Exited -= handler;
        if (generation != _overlayGeneration || process != _overlayProcess)
        {
            process.Dispose();
            return;
        }

        RalnoVikLog.Write("aggregator", $"overlay exited code={process.ExitCode} generation={generation}");
        _overlayProcess = null;
        _overlayControllerReady = false;
        _overlayAnchorTimer?.Stop();
        process.Dispose();
    }

    /// <summary>
    /// Records whether the TikTok login needs the overlay hidden and tells a ready overlay once
    /// per change. The original TikTok page hides it too, as the overlay would cover that page.
    /// The overlay gets {"type":"overlay.visibility","visible":bool} as a message.
    /// </summary>
    private async Task SetOverlayHiddenForTikTokLoginAsync(bool hidden)
    {
        if (_overlayHiddenForTikTokLogin != hidden)
        {
            _overlayHiddenForTikTokLogin = hidden;
            _overlayLoginVisibilitySynchronized = false;
        }

        if (!_overlayControllerReady || _overlayLoginVisibilitySynchronized)
        {
            return;
        }

        var visible = !hidden && !_showOriginalTikTokPage;
        try
        {
            var message = JsonSerializer.Serialize(new { type = "overlay.visibility", visible });
            await SendOverlayCommandWithRetryAsync("message", message, TimeSpan.FromSeconds(2));
            _overlayLoginVisibilitySynchronized = true;
        }
        catch (Exception exception)
        {
            // Left unsynchronized, so the next call sends it again.
            RalnoVikLog.Write("aggregator", $"overlay visibility={visible} FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private AggregatorPluginItem? FindAggregatorPlugin(string pluginId, string instanceId) =>
        _aggregatorPlugins.FirstOrDefault(item =>
            string.Equals(item.PluginId, pluginId, StringComparison.Ordinal) &&
            string.Equals(item.InstanceId, instanceId, StringComparison.Ordinal));

    /// <summary>
    /// Takes the plug-in instance off the list and ends its runtime; its settings window holds the
    /// runtime, so it is closed first. The overlay is told to hide it unless the overlay removed it.
    /// </summary>
    private async Task RemoveAggregatorPluginAsync(AggregatorPluginItem item, bool removedByOverlay)
    {
        if (!_aggregatorPlugins.Remove(item))
        {
            return;
        }

        UpdateAggregatorPluginSectionVisibility();
        PluginSettingsWindow.CloseOpen(item.PluginId, item.InstanceId);
        _pluginRuntimes.Remove(item.PluginId, item.InstanceId);
        RalnoVikLog.Write("aggregator", $"plugin removed id={item.PluginId} instance={item.InstanceId} byOverlay={removedByOverlay}");
        // The avatar's last message names no plug-in, so it has no overlay hide (as with raise).
        if (removedByOverlay || item.IsVirtualLive || _overlayProcess is not { HasExited: false })
        {
            return;
        }

        try
        {
            await SendAggregatorPluginHideAsync(item);
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin hide FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Lists the overlay entry (created first in the list, as the newest overlay is on top) with
    /// its latest message and shows it. An explicit show overrides a hide the user chose on the
    /// overlay; other updates respect it, and then false is returned and the entry stays hidden.
    /// </summary>
    private bool ShowAggregatorPlugin(AggregatorPluginItem? item, Func<AggregatorPluginItem> create, string payload, bool explicitShow)
    {
        if (item is null)
        {
            item = create();
            _aggregatorPlugins.Insert(0, item);
            UpdateAggregatorPluginSectionVisibility();
        }

        item.LastPayload = payload;
        item.SetHostVisible(true);
        if (explicitShow)
        {
            item.WasManuallyHidden = false;
        }

        if (item.WasManuallyHidden)
        {
            return false;
        }

        item.SetVisible(true);
        return true;
    }

    private void UpdateAggregatorPluginSectionVisibility()
    {
        AggregatorPluginList.Visibility = _aggregatorPlugins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A plug-in runtime's overlay.show/hide/update (or its overlay.instance.* for another
    /// instance) goes to the overlay as {"type":"plugin.overlay.show|hide|update", "plugin":{…},
    /// "instanceId", "payload", "hostLocale"}; show and update list the instance and start the
    /// overlay when it is not running.
    /// </summary>
    private PluginRuntimeRequestResult RoutePluginOverlayRequest(PluginOverlayRequest request)
    {
        try
        {
            var message = AttachInstalledPlugin(
                JsonSerializer.Serialize(new { type = "plugin.overlay." + request.Action, instanceId = request.InstanceId, payload = request.Payload }),
                request.PluginId);
            var item = FindAggregatorPlugin(request.PluginId, request.InstanceId);
            if (request.Action == "hide")
            {
                if (item is null)
                {
                    return PluginRuntimeRequestResult.Ok();
                }

                item.SetVisible(false);
            }
            else
            {
                // As with the avatar: a show overrides a hide the user chose on the overlay, an
                // update keeps it.
                if (!ShowAggregatorPlugin(
                        item,
                        () => new AggregatorPluginItem(request.PluginId, request.InstanceId,
                            new PluginInstallationService().GetInstalled(request.PluginId)?.Name ?? request.PluginId),
                        message,
                        request.Action == "show"))
                {
                    return PluginRuntimeRequestResult.Ok();
                }

                StartOverlay();
            }

            if (_overlayProcess is { HasExited: false })
            {
                _ = SendPluginOverlayMessageAsync(message);
            }

            return PluginRuntimeRequestResult.Ok();
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin overlay {request.Action} FAILED id={request.PluginId}: {exception.GetType().Name}: {exception.Message}");
            return PluginRuntimeRequestResult.Reject(exception.Message);
        }
    }

    private static async Task SendPluginOverlayMessageAsync(string message)
    {
        try
        {
            await SendOverlayCommandWithRetryAsync("message", message, TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("aggregator", $"plugin overlay send FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private Task<string?> LookupTikTokAvatarAsync(string tiktokId, CancellationToken cancellationToken) =>
        _tiktokProfileLookup.LookupAvatarAsync(tiktokId, cancellationToken);

    private IPluginSettingsRuntime CreatePluginSettingsRuntime(PluginManifest manifest, string instanceId) =>
        _pluginRuntimes.GetOrCreate(manifest, instanceId);

    /// <summary>
    /// After an update the settings runtime still holds the old manifest: it is ended (with the
    /// settings window holding it) so the next settings open builds one on the new manifest, and
    /// the plug-in's shown overlays are sent again with the new overlay entry.
    /// </summary>
    private async Task RefreshUpdatedPluginAsync(PluginManifest manifest)
    {
        var instanceId = PluginSettingsRuntimeSelection.SettingsInstanceId;
        PluginSettingsWindow.CloseOpen(manifest.Id, instanceId);
        _pluginRuntimes.Remove(manifest.Id, instanceId);
        foreach (var item in _aggregatorPlugins.Where(plugin => !plugin.IsVirtualLive && plugin.PluginId == manifest.Id).ToArray())
        {
            item.LastPayload = AttachInstalledPlugin(item.LastPayload, manifest.Id);
            if (item.IsVisible && _overlayProcess is { HasExited: false })
            {
                await SendPluginOverlayMessageAsync(item.LastPayload);
            }
        }

        RalnoVikLog.Write("aggregator", $"plugin refreshed after update id={manifest.Id} version={manifest.Version}");
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private enum DpiAwareness
    {
        Invalid = -1,
        Unaware = 0,
        SystemAware = 1,
        PerMonitorAware = 2
    }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    private static extern DpiAwareness GetAwarenessFromDpiAwarenessContext(nint context);

    [DllImport("user32.dll")]
    private static extern bool LogicalToPhysicalPointForPerMonitorDPI(nint hwnd, ref NativePoint point);
}
