using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using AlvaZo.Diagnostics;
using RalnoVik.Overlay.Rendering;

namespace RalnoVik.Overlay;

/// <summary>
/// The stream overlay program. The app starts it from &lt;app&gt;\Overlay\RalnoVik.Overlay.exe with
/// its standard output redirected, then writes one JSON envelope a line to the pipe
/// RalnoVik.Overlay.Control.v1 (see OverlayPipeCommand); the program renders the overlay page off
/// screen, shows it in its render window over the app's video area, publishes the frames for the
/// virtual camera and writes the page's ready and plug-in messages on its standard output (see
/// OverlayPageMessage).
/// </summary>
internal static class Program
{
    internal const string PipeName = "RalnoVik.Overlay.Control.v1";
    internal const string PluginHost = "ralnovik-plugins.local";

    // A 9:16 portrait frame, the shape of the video area; the page lays itself out at a third of it
    // (renderScale=3 in its address).
    private const int RenderWidth = 1080, RenderHeight = 1920;

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint context);

    [STAThread]
    private static int Main()
    {
        // The app sends physical pixels, so the window must not be scaled by Windows (-4: per
        // monitor v2).
        SetProcessDpiAwarenessContext(-4);
        using var window = new RenderWindow();
        var ui = new WindowContext(window);
        SynchronizationContext.SetSynchronizationContext(ui);
        CefOverlayRenderer renderer;
        try
        {
            renderer = new CefOverlayRenderer(RenderWidth, RenderHeight, ui);
        }
        catch (Exception exception)
        {
            Log("startup", "renderer failed: " + exception.GetType().Name + ": " + exception.Message);
            return 1;
        }

        using (renderer)
        using (var stop = new CancellationTokenSource())
        {
            var appFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            renderer.SetVirtualHostNameToFolderMapping("overlay.ralnovik.local", Path.Combine(AppContext.BaseDirectory, "Page"), false);
            // A plug-in's overlay is https://ralnovik-plugins.local/<plugin id>/<overlayEntry>:
            // the app installs each plug-in in <this folder>\<id> and sends overlayEntry relative
            // to it.
            renderer.SetVirtualHostNameToFolderMapping(PluginHost, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "Plugins"), false);
            renderer.SetVirtualHostNameToFolderMapping("ralnovik-live2d.local", Path.Combine(appFolder, "Assets", "VirtualLive", "CubismRuntime"), false);

            // Messages that come before the page is connected wait for it, so the first gift or
            // avatar state is not lost while the page loads.
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var waiting = new List<string>();
            var pageReady = false;
            string? modelFolder = null;
            renderer.MessageReceived += payload =>
            {
                if (OverlayPageMessage.ToOutputLine(payload) is not { } line) return;
                if (line == OverlayPageMessage.ReadyLine)
                {
                    pageReady = true;
                    ready.TrySetResult();
                    foreach (var message in waiting) renderer.PostWebMessageAsJson(message);
                    waiting.Clear();
                    // Frames flow now, so the virtual camera can be checked against this window.
                    CameraCaptureProbe.TryStart();
                }
                Console.Out.WriteLine(line);
            };
            renderer.LoadFailed += error => Log("load", error);
            renderer.FrameAvailable += window.FrameReady;
            window.FramePending = () =>
            {
                renderer.AcknowledgePreviewFrame();
                renderer.WithLatestFrame(window.Present);
            };
            window.KeyMessage = renderer.SendKey;

            void Apply(OverlayPipeCommand command) => window.Invoke(() =>
            {
                // The avatar page fetches its model from ralnovik-model.local, another host (so with
                // CORS): as the virtual-live window does, the host is mapped to the folder of the
                // model an update names, when it is not already, before the page gets the update.
                if (command is OverlayPipeCommand.Forward { ModelFolder: { } folder } && folder != modelFolder)
                    renderer.SetVirtualHostNameToFolderMapping("ralnovik-model.local", modelFolder = folder, true);
                switch (command)
                {
                    case OverlayPipeCommand.Forward forward when pageReady:
                        renderer.PostWebMessageAsJson(forward.MessageJson);
                        break;
                    case OverlayPipeCommand.Forward forward:
                        waiting.Add(forward.MessageJson);
                        break;
                    case OverlayPipeCommand.SetBounds bounds:
                        window.ApplyBounds(bounds);
                        renderer.WithLatestFrame(window.Present);
                        break;
                    case OverlayPipeCommand.Skip skip:
                        Log("pipe", "line skipped: " + skip.Reason);
                        break;
                }
            });

            _ = RunAsync(renderer.NavigateAsync("https://overlay.ralnovik.local/index.html?renderScale=3"), "navigate");
            _ = RunAsync(RendererStartupMonitor.ObserveAsync(ready.Task, () => Log("startup", "overlay page not ready after 10 s"), stop.Token), "startup");
            var parent = FindParent();
            _ = RunAsync(ServePipeAsync(Apply, parent is null, window.Close, stop.Token), "pipe");
            if (parent is not null) _ = RunAsync(WaitForExitAsync(parent, window.Close, stop.Token), "parent");

            window.RunMessageLoop();
            stop.Cancel();
        }
        return 0;
    }

    /// <summary>
    /// Serves the control pipe, one connection at a time: the app reconnects whenever its
    /// connection drops (a failed or timed-out write), so a new connection is taken after each
    /// one ends. The program ends when its writer, the app, is gone: when the app that started it
    /// exits (WaitForExitAsync). Only when that app cannot be found does the end of a connection
    /// end the program.
    /// </summary>
    private static async Task ServePipeAsync(Action<OverlayPipeCommand> apply, bool endWithConnection, Action end, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
                {
                    apply(OverlayPipeCommand.Parse(line));
                }
            }
            catch (IOException exception)
            {
                // A broken connection, or a pipe that cannot be made yet: wait a little rather
                // than spin.
                Log("pipe", "connection ended: " + exception.Message);
                await Task.Delay(250, token).ConfigureAwait(false);
            }
            if (endWithConnection)
            {
                end();
                return;
            }
        }
    }

    private static async Task WaitForExitAsync(Process parent, Action end, CancellationToken token)
    {
        using (parent)
        {
            await parent.WaitForExitAsync(token).ConfigureAwait(false);
        }
        end();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation { public nint ExitStatus, Peb, AffinityMask, BasePriority, ProcessId, ParentProcessId; }

    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(nint process, int informationClass, ref BasicInformation information, int length, out int returned);

    /// <summary>
    /// The process that started this one, if it still runs; one started after this process only
    /// reuses its id and is not it.
    /// </summary>
    private static Process? FindParent()
    {
        try
        {
            var information = new BasicInformation();
            using var self = Process.GetCurrentProcess();
            if (NtQueryInformationProcess(self.Handle, 0, ref information, Marshal.SizeOf<BasicInformation>(), out _) != 0) return null;
            var parent = Process.GetProcessById((int)information.ParentProcessId);
            if (parent.StartTime <= self.StartTime) return parent;
            parent.Dispose();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        return null;
    }

    private static async Task RunAsync(Task task, string scope)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Log(scope, "failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private static void Log(string scope, string message) => DiagnosticLogStore.Write("cef-renderer.log", scope, message);

    /// <summary>Posts the renderer's callbacks to the render window's thread.</summary>
    private sealed class WindowContext(RenderWindow window) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => window.Invoke(() => callback(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
