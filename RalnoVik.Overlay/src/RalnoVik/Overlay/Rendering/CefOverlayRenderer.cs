/*
 * Hosts an offscreen Chromium browser at a fixed size and turns its paint callbacks into a shared
 * pixel buffer. Each paint copies into pixels under frameGate and hands the buffer to
 * CefFramePublisher. It then raises FrameAvailable once, and not again until
 * AcknowledgePreviewFrame clears the flag; a 100 ms timer retries a publish that returned false.
 * Page messages pass on only when their envelope carries the random nonce that FrameLoadEnd gives
 * the main frame. Messages and load failures are posted to the ui context and dropped once
 * disposed. The constructor initializes CEF, but the browser itself is created only by
 * NavigateAsync.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using CefSharp;
using CefSharp.Enums;
using CefSharp.Handler;
using CefSharp.OffScreen;
using CefSharp.SchemeHandler;
namespace RalnoVik.Overlay.Rendering;
internal sealed class CefOverlayRenderer : IDisposable {
    private readonly ChromiumWebBrowser browser;
    private readonly CefFramePublisher publisher;
    private readonly object frameGate = new();
    private readonly object snapshotGate = new();
    private readonly SynchronizationContext ui;
    /// <summary>
    /// bytes is one frame at four bytes per pixel, e.g. 1920×1080 gives 8,294,400; it is computed
    /// with checked so an overflowing size throws instead of allocating a short buffer.
    /// </summary>
    private readonly int width, height, bytes;
    /// <summary>
    /// pixels holds the latest painted frame and is touched only under frameGate; snapshotPixels is
    /// allocated lazily by WithLatestFrame and guarded by snapshotGate.
    /// </summary>
    private nint pixels, snapshotPixels;
    private bool hasFrame, disposed;
    /// <summary>
    /// 1 while a FrameAvailable notification is outstanding; swapped atomically so concurrent
    /// paints raise the event once until it is reset to 0.
    /// </summary>
    private int previewPending;
    /// <summary>
    /// Set when Publish returned false for the current frame, so retryPublish tries again with the
    /// same pixels.
    /// </summary>
    private bool publishPending;
    private readonly System.Threading.Timer retryPublish;
    /// <summary>
    /// 64 hex characters from 32 random bytes, new per instance; the page must echo it in every
    /// message envelope.
    /// </summary>
    private readonly string bridgeNonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    private bool muted;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    public event Action? FrameAvailable;
    public event Action<string>? MessageReceived, LoadFailed;
    public event Action<IFrame>? FrameLoaded;
    public unsafe CefOverlayRenderer(int width, int height, SynchronizationContext ui, Action<CefSettings>? configure = null) {
        this.width = width; this.height = height; this.ui = ui; bytes = checked(width * height * 4);
        var settings = new CefSettings {
            WindowlessRenderingEnabled = true, MultiThreadedMessageLoop = true, BackgroundColor = 0, CommandLineArgsDisabled = true,
            RootCachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "OverlayCef", "Sessions", Environment.ProcessId.ToString()),
            LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "Logs", "cef-renderer.log"), LogSeverity = LogSeverity.Warning
        }; settings.EnableAudio();
        settings.CefCommandLineArgs["autoplay-policy"] = "no-user-gesture-required";
        settings.CefCommandLineArgs["disable-background-timer-throttling"] = "1";
        settings.CefCommandLineArgs["disable-renderer-backgrounding"] = "1";
        settings.CefCommandLineArgs["do-not-de-elevate"] = "1";
        // configure runs after the defaults are set, so it can override any of them before
        // Cef.Initialize reads the settings.
        configure?.Invoke(settings);
        if (!Cef.Initialize(settings)) throw new InvalidOperationException("CEF initialization failed.");
        publisher = new CefFramePublisher(width, height);
        pixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes);
        // Nothing loads until NavigateAsync creates the browser. A renderer-process termination
        // invalidates the published frame at once on the calling thread, then reports the error on
        // the ui context.
        browser = new ChromiumWebBrowser("https://overlay.ralnovik.local/index.html?renderScale=3", automaticallyCreateBrowser: false) { Size = new(width, height), PermissionHandler = new AvatarPermissionHandler(), RequestHandler = new RendererRequestHandler(error => { publisher.Invalidate(); ui.Post(_ => { if (!disposed) LoadFailed?.Invoke(error); }, null); }) };
        // Popup paints and buffers of another size are ignored, since the copy always moves
        // exactly bytes bytes. Copy and publish run under frameGate so Dispose cannot free pixels
        // mid-copy; FrameAvailable is raised outside the lock.
        browser.Paint += (_, e) => { e.Handled = true; if (e.IsPopup || e.Width != width || e.Height != height) return; lock (frameGate) { if (disposed) return; Buffer.MemoryCopy((void*)e.BufferHandle, (void*)pixels, bytes, bytes); hasFrame = true; publishPending = !publisher.Publish(pixels); } if (Interlocked.Exchange(ref previewPending, 1) == 0) FrameAvailable?.Invoke(); };
        // Expects a JSON object with nonce and payload; non-strings, invalid JSON, a missing
        // property or a wrong or non-string nonce are silently dropped. A string payload is
        // forwarded as its text, anything else as raw JSON, e.g. payload {"a":1} arrives as the
        // text {"a":1}.
        browser.JavascriptMessageReceived += (_, e) => { if (e.Message is not string text) return; try { using var envelope = JsonDocument.Parse(text); var root = envelope.RootElement; if (!root.TryGetProperty("nonce", out var nonce) || nonce.GetString() != bridgeNonce || !root.TryGetProperty("payload", out var payload)) return; var message = payload.ValueKind == JsonValueKind.String ? payload.GetString()! : payload.GetRawText(); ui.Post(_ => { if (!disposed) MessageReceived?.Invoke(message); }, null); } catch (JsonException) { } catch (InvalidOperationException) { } };
        // The nonce is JSON-serialized so it lands in the script as a quoted string literal, and
        // it goes only to a main frame on the overlay origin.
        browser.FrameLoadEnd += (_, e) => { AlvaZo.Diagnostics.DiagnosticLogStore.Write("cef-renderer.log", "load", $"main={e.Frame.IsMain} status={e.HttpStatusCode}", null); if (e.Frame.IsMain && e.Frame.Url.StartsWith("https://overlay.ralnovik.local/", StringComparison.OrdinalIgnoreCase)) { var hostNonce = JsonSerializer.Serialize(bridgeNonce); e.Frame.ExecuteJavaScriptAsync($"window.__alvazoConnectHost?.({hostNonce});", "about:blank", 1); } FrameLoaded?.Invoke(e.Frame); };
        // Aborted errors and subframe failures are ignored; other main-frame errors reach
        // LoadFailed on the ui context.
        browser.LoadError += (_, e) => { if (e.Frame.IsMain && e.ErrorCode != CefErrorCode.Aborted) ui.Post(_ => { if (!disposed) LoadFailed?.Invoke($"CEF page load failed: {e.ErrorCode}"); }, null); };
        browser.ConsoleMessage += (_, e) => { if (e.Level >= LogSeverity.Warning) AlvaZo.Diagnostics.DiagnosticLogStore.Write("cef-renderer.log", "page", e.Message, null); };
        // Ticks every 100 ms but acts only when the last Publish failed, retrying with the current
        // frame under frameGate.
        retryPublish = new(_ => { lock (frameGate) if (!disposed && publishPending) publishPending = !publisher.Publish(pixels); }, null, 100, 100);
    }

    /// <summary>
    /// Creates the windowless browser at 60 fps with a transparent background and applies the mute
    /// state stored by IsMuted. It loads url only if it differs from the address already set, so
    /// the start URL is not loaded twice.
    /// </summary>
    public async Task NavigateAsync(string url) {
        using var window = new WindowInfo();
        window.SetAsWindowless(IntPtr.Zero);
        window.RuntimeStyle = CefRuntimeStyle.Alloy;
        using var settings = new BrowserSettings { BackgroundColor = 0, WindowlessFrameRate = 60 };
        await browser.CreateBrowserAsync(window, settings);
        browser.GetBrowserHost().SetAudioMuted(muted);
        if (!string.Equals(browser.Address, url, StringComparison.Ordinal)) browser.Load(url);
    }

    public void SetVirtualHostNameToFolderMapping(string host, string folder, bool allowCors) {
        using var context = Cef.GetGlobalRequestContext();
        if (!context.RegisterSchemeHandlerFactory("https", host, new LocalFolder(folder, host, allowCors))) throw new InvalidOperationException($"CEF local resource mapping failed: {host}");
    }

    /// <summary>
    /// json is wrapped as a JS string literal and parsed in the page, so the event's data is the
    /// parsed value, not the text.
    /// </summary>
    public void PostWebMessageAsJson(string json) => browser.ExecuteScriptAsync($"window.dispatchEvent(new MessageEvent('alvazo-host-message',{{data:JSON.parse({JsonSerializer.Serialize(json)})}}));");
    public Task ExecuteScriptAsync(string script) { browser.ExecuteScriptAsync(script); return Task.CompletedTask; }
    /// <summary>
    /// The value is stored so NavigateAsync can apply it later; before the browser exists only the
    /// field changes.
    /// </summary>
    public bool IsMuted { set { muted = value; if (browser.IsBrowserInitialized) browser.GetBrowserHost().SetAudioMuted(value); } }
    public void OpenDevToolsWindow() => browser.ShowDevTools();
    public void SendKey(uint message, nint key, nint flags) {
        var host = browser.GetBrowserHost(); if (host is null) return;
        host.SetFocus(true);
        // A negative GetKeyState means Shift, Ctrl or Alt is held; a set low bit on Caps Lock
        // means it is toggled on.
        var modifiers = (GetKeyState(0x10) < 0 ? CefEventFlags.ShiftDown : 0) | (GetKeyState(0x11) < 0 ? CefEventFlags.ControlDown : 0) | (GetKeyState(0x12) < 0 ? CefEventFlags.AltDown : 0) | ((GetKeyState(0x14) & 1) != 0 ? CefEventFlags.CapsLockOn : 0);
        // message is a Windows keyboard message: 0x102 and 0x106 become Char, 0x101 and 0x105
        // KeyUp, anything else RawKeyDown; 0x104–0x106 are the system-key variants.
        host.SendKeyEvent(new KeyEvent { WindowsKeyCode = key.ToInt32(), NativeKeyCode = (int)flags.ToInt64(), Modifiers = modifiers, IsSystemKey = message is 0x104 or 0x105 or 0x106, Type = message is 0x102 or 0x106 ? KeyEventType.Char : message is 0x101 or 0x105 ? KeyEventType.KeyUp : KeyEventType.RawKeyDown });
    }
    /// <summary>
    /// The next paint after this raises FrameAvailable again.
    /// </summary>
    public void AcknowledgePreviewFrame() => Interlocked.Exchange(ref previewPending, 0);
    /// <summary>
    /// Copies the frame under both locks, then runs action holding only snapshotGate, so painting
    /// continues while action reads. The pointer is valid only during action; nothing runs when
    /// disposed or before the first paint.
    /// </summary>
    public unsafe void WithLatestFrame(Action<nint, int, int> action) { lock (snapshotGate) { lock (frameGate) { if (disposed || !hasFrame) return; if (snapshotPixels == 0) snapshotPixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes); Buffer.MemoryCopy((void*)pixels, (void*)snapshotPixels, bytes, bytes); } action(snapshotPixels, width, height); } }
    /// <summary>
    /// disposed is set first so Paint and the timer stop using pixels. Browser, timer and publisher
    /// are released before the buffers are freed under their locks, and CEF shuts down last; a
    /// second call returns at once.
    /// </summary>
    public void Dispose() { lock (frameGate) { if (disposed) return; disposed = true; } browser.Dispose(); retryPublish.Dispose(); publisher.Dispose(); lock (frameGate) { System.Runtime.InteropServices.Marshal.FreeHGlobal(pixels); pixels = 0; } lock (snapshotGate) { System.Runtime.InteropServices.Marshal.FreeHGlobal(snapshotPixels); snapshotPixels = 0; } Cef.Shutdown(); }
    private sealed class RendererRequestHandler(Action<string> failed) : CefSharp.Handler.RequestHandler { protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string? errorMessage) => failed($"CEF renderer terminated: {status} ({errorCode})"); }
    /// <summary>
    /// For ResourceHandler results, adds a wildcard CORS header when cors is set and always a
    /// no-store Cache-Control header.
    /// </summary>
    sealed class LocalFolder(string folder, string host, bool cors) : FolderSchemeHandlerFactory(folder, "https", host, "index.html", FileShare.Read) { protected override IResourceHandler? Create(IBrowser browser, IFrame frame, string schemeName, IRequest request) { var handler = base.Create(browser, frame, schemeName, request); if (handler is ResourceHandler resource) { if (cors) resource.Headers["Access-Control-Allow-Origin"] = "*"; resource.Headers["Cache-Control"] = "no-store"; } return handler; } }
    /// <summary>
    /// Only an https origin on ralnovik-live2d.local gets access, and only to video capture. Any
    /// audio part of the request, and every other origin, gets None.
    /// </summary>
    sealed class AvatarPermissionHandler : PermissionHandler { protected override bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback) { using var _ = callback; var trusted = Uri.TryCreate(requestingOrigin, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "ralnovik-live2d.local"; callback.Continue(trusted ? requestedPermissions & MediaAccessPermissionType.DeviceVideoCapture : MediaAccessPermissionType.None); return true; } }
}
