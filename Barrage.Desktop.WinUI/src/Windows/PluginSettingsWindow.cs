/*
 * Hosts one plug-in's settings page in a WebView2 window and relays JSON messages between that
 * page and an IPluginSettingsRuntime. Activation installs low-level mouse and keyboard hooks and
 * starts a one-time initialization. That initialization wipes browsing data, injects helper
 * scripts that add a window.ralnovik API and a shared message envelope to every document, maps the
 * plug-in folder to a virtual host and navigates to the entry page. Page messages are checked for
 * origin, diagnostics are logged and the rest go to the runtime, while runtime messages are queued
 * onto the UI thread and posted to the page. A normal close parks the window as a 1×1 pixel at the
 * desktop edge so the page keeps running; ClosePermanently, CloseOpen and CloseAll really close
 * it. A static set tracks each live window for lookup by plug-in and instance id.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.ApplicationModel.Resources;
using System.Runtime.InteropServices;
using System.Text.Json;
using Barrage.Desktop.WinUI.Plugins;
using Windows.Graphics;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>One top-level WebView2 settings shell for one RalnoVik plugin.</summary>
internal sealed class PluginSettingsWindow : ToolWindowBase
{
    /// <summary>
    /// Registry of live windows: the constructor adds each window and OnClosed removes it, so the
    /// static lookups below find parked windows as well as visible ones.
    /// </summary>
    private static readonly HashSet<PluginSettingsWindow> OpenWindows = [];
    /// <summary>
    /// Injected into every document as a page-side wheel handler. It listens in the capture phase
    /// with passive false so preventDefault can stop the browser's own scrolling. It picks the
    /// innermost overflow auto or scroll ancestor of the target that can still move in the wheel's
    /// direction, else the document scroller, and posts wheel and wheel-scroll diagnostics. Moving
    /// down needs scrollTop + clientHeight below scrollHeight - 1: with scrollHeight 1000 and
    /// clientHeight 400, a scrollTop of 599 already counts as the bottom.
    /// </summary>
    private const string MouseWheelScrollFallbackScript = """
        (() => {
          document.addEventListener('wheel', event => {
            if (event.deltaY === 0) return;
            window.chrome?.webview?.postMessage({
              __ralnovikDiagnostic: 'wheel',
              deltaY: event.deltaY
            });
            const candidates = [];
            for (let node = event.target instanceof Element ? event.target : null; node; node = node.parentElement) {
              const style = getComputedStyle(node);
              if ((style.overflowY === 'auto' || style.overflowY === 'scroll') && node.scrollHeight > node.clientHeight) {
                candidates.push(node);
              }
            }
            const root = document.scrollingElement;
            if (root && root.scrollHeight > root.clientHeight) candidates.push(root);
            const target = candidates.find(node =>
              event.deltaY < 0 ? node.scrollTop > 0 : node.scrollTop + node.clientHeight < node.scrollHeight - 1);
            if (!target) return;
            event.preventDefault();
            target.scrollTop += event.deltaY;
            window.chrome?.webview?.postMessage({
              __ralnovikDiagnostic: 'wheel-scroll',
              scrollTop: target.scrollTop,
              scrollHeight: target.scrollHeight,
              clientHeight: target.clientHeight
            });
          }, { passive: false, capture: true });
        })();
        """;
    /// <summary>
    /// user32 imports for the low-level hooks, the foreground and key-state checks, the
    /// virtual-screen metrics and the screen-to-client conversion used below.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect bounds);

    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(nint hwnd, ref NativePoint point);

    /// <summary>
    /// Signature shared by both low-level hook callbacks: a code below zero must be passed straight
    /// on, message is the window message id and data points to the hook's struct.
    /// </summary>
    private delegate nint HookProc(int code, nint message, nint data);

    /// <summary>
    /// Win32 values: the WH_MOUSE_LL and WH_KEYBOARD_LL hook ids, the WM_MOUSEWHEEL and WM_KEYDOWN
    /// messages, the F12, Shift and Control virtual-key codes, and the SM_ indexes for the virtual
    /// screen's origin and size.
    /// </summary>
    private const int WhMouseLowLevel = 14;
    private const int WhKeyboardLowLevel = 13;
    private const int WmMouseWheel = 0x020a;
    private const int WmKeyDown = 0x0100;
    private const uint VkF12 = 0x7b;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    /// <summary>
    /// These layouts follow the Win32 POINT, RECT, MSLLHOOKSTRUCT and KBDLLHOOKSTRUCT structs field
    /// for field, because Marshal.PtrToStructure and the imports read them by position.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// For WM_MOUSEWHEEL the high word of MouseData carries the signed wheel delta.
    /// </summary>
    private struct MouseLowLevelHookStruct
    {
        public NativePoint Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// VirtualKey holds the key's virtual-key code, which is compared with VkF12.
    /// </summary>
    private struct KeyboardLowLevelHookStruct
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    private readonly IPluginSettingsRuntime _runtime;
    private readonly WebView2 _view = new();
    /// <summary>
    /// _root is the plug-in's folder on disk that is mapped to its virtual host, _entry is the page
    /// path relative to it, and _version goes on the query string.
    /// </summary>
    private readonly string _pluginId, _instanceId, _root, _entry, _version;
    private readonly Border _loadingSurface;
    /// <summary>
    /// _disposed is set once in OnClosed and is checked by the hooks, the queued actions and the
    /// public entry points, so they leave the view alone after close.
    /// </summary>
    private bool _initializing, _initialized, _disposed;
    private bool _allowPermanentClose;
    /// <summary>
    /// _backgrounded is true while the window is parked; _visiblePosition and _visibleSize hold the
    /// bounds to restore and are saved only when parking begins.
    /// </summary>
    private bool _backgrounded;
    private PointInt32 _visiblePosition;
    private SizeInt32 _visibleSize;
    /// <summary>
    /// The hook delegates are kept in fields so they stay reachable for as long as native code may
    /// call them; a delegate that was only passed to SetWindowsHookEx could be garbage collected
    /// while the hook is still installed.
    /// </summary>
    private readonly HookProc _mouseHookProc;
    private readonly HookProc _keyboardHookProc;
    /// <summary>
    /// Hook handles. Zero means not installed, which lets EnsureInputHooks install a hook and retry
    /// one that failed on a later activation.
    /// </summary>
    private nint _mouseHook;
    private nint _keyboardHook;

    public PluginSettingsWindow(string pluginId, string instanceId, string root, string entry,
        string version, IPluginSettingsRuntime runtime) : base("workspace.team_broadcast", 760, 620)
    {
        // Only the entry is checked here. The plug-in id is validated by BuildVirtualHost during
        // initialization, so a bad id shows the error panel instead of failing construction.
        if (string.IsNullOrWhiteSpace(entry))
            throw new InvalidDataException("Plugin settings entry is required.");
        _pluginId = pluginId; _instanceId = instanceId; _root = root;
        _entry = entry; _version = version; _runtime = runtime;
        // The window joins the registry as soon as it passes the entry check.
        OpenWindows.Add(this);
        _mouseHookProc = MouseHookCallback;
        _keyboardHookProc = KeyboardHookCallback;
        _view.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        _view.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch;
        _loadingSurface = new Border
        {
            MinWidth = 280,
            Padding = new Microsoft.UI.Xaml.Thickness(28, 24, 28, 24),
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(242, 22, 26, 34)),
            BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 56, 64, 80)),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Children =
                {
                    new ProgressRing
                    {
                        Width = 34, Height = 34, IsActive = true,
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 124, 140, 255))
                    },
                    new TextBlock
                    {
                        Text = App.Localization.Get("common.loading"),
                        FontSize = 13,
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 200, 205, 216))
                    }
                }
            }
        };
        // The loading overlay is added after the view so it draws on top until
        // OnNavigationCompleted collapses it.
        ContentHost.Children.Add(_view);
        ContentHost.Children.Add(_loadingSurface);
        // handledEventsToo is true, so wheel input reaches OnHostPointerWheelChanged even after a
        // child element has marked it handled.
        ContentHost.AddHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnHostPointerWheelChanged), true);
        Activated += OnActivated; AppWindow.Closing += OnAppWindowClosing; Closed += OnClosed;
        // Runtime messages can arrive before the page exists; OnOutboundMessage drops them while
        // CoreWebView2 is null.
        _runtime.OutboundMessage += OnOutboundMessage;
    }

    private void OnActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
    {
        // Hooks are tried on each activation; EnsureInputHooks skips any that are already
        // installed.
        EnsureInputHooks();
        // Activation fires many times. The two flags make sure initialization starts once, and
        // they allow a retry after a failed attempt, because _initializing is cleared in finally
        // while _initialized stays false. A view that was already initialized keeps its
        // environment and cannot take a new one, so only an attempt that failed before that is
        // retried, with the view put back in place of the error panel.
        if (_initialized || _initializing || _view.CoreWebView2 is not null) return;
        _initializing = true;
        // After a failed attempt the error panel has replaced the view, so the view and the
        // loading overlay are put back in their original order before the retry.
        if (!ContentHost.Children.Contains(_view))
        {
            ContentHost.Children.Clear();
            ContentHost.Children.Add(_view);
            ContentHost.Children.Add(_loadingSurface);
        }
        // Not awaited; InitializeAsync catches its own exceptions and clears _initializing in its
        // finally block.
        _ = InitializeAsync();
    }

    internal void ShowSettings()
    {
        if (_disposed) return;
        // A parked window returns to the bounds saved when it was first parked. For example, one
        // parked from 760×620 at (100, 80) is resized to 760×620 and then moved back to (100, 80).
        if (_backgrounded)
        {
            _backgrounded = false;
            AppWindow.Resize(_visibleSize);
            AppWindow.Move(_visiblePosition);
        }
        // When the main window is minimized, DetachFromMainWindow is called before activation and
        // the case is logged.
        if (App.MainWindowRef?.AppWindow.Presenter is OverlappedPresenter parent &&
            parent.State == OverlappedPresenterState.Minimized)
        {
            DetachFromMainWindow();
            Barrage.Desktop.Presentation.RalnoVikLog.Write(
                "plugin-settings", "detached from minimized main window plugin=" + _pluginId);
        }
        Activate();
    }

    /// <summary>
    /// Both close paths, this AppWindow event and the OnCloseRequested override below, park the
    /// window instead of closing it, unless ClosePermanently has set _allowPermanentClose or the
    /// window is already disposed.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_allowPermanentClose || _disposed) return;
        args.Cancel = true;
        MoveToBackground();
    }

    /// <summary>
    /// Same rule as OnAppWindowClosing; the base handling runs only when closing is allowed.
    /// </summary>
    protected override void OnCloseRequested()
    {
        if (_allowPermanentClose || _disposed) { base.OnCloseRequested(); return; }
        MoveToBackground();
    }

    private void MoveToBackground()
    {
        // Bounds are saved only on the first park, so parking an already parked window does not
        // overwrite them with the 1×1 parked size.
        if (!_backgrounded)
        {
            _visiblePosition = AppWindow.Position;
            _visibleSize = AppWindow.Size;
            _backgrounded = true;
        }

        // Park the tool on the bottom-right virtual-screen pixel; the WebView
        // and its message delivery stay alive.
        int bottom = GetSystemMetrics(SmYVirtualScreen) + GetSystemMetrics(SmCyVirtualScreen);
        // Example: a virtual screen with origin (-1920, 0) and size 3840×1080 gives right = 1920
        // and bottom = 1080, so the 1×1 window sits at (1919, 1079).
        int right = GetSystemMetrics(SmXVirtualScreen) + GetSystemMetrics(SmCxVirtualScreen);
        AppWindow.Resize(new SizeInt32(1, 1));
        AppWindow.Move(new PointInt32(right - 1, bottom - 1));
        Barrage.Desktop.Presentation.RalnoVikLog.Write(
            "plugin-settings", "parked at desktop edge; background runtime kept alive plugin=" + _pluginId);
    }

    internal void ClosePermanently()
    {
        if (_disposed) return;
        // The flag must be set before Close, so that both close handlers let the close through and
        // OnClosed then runs the teardown.
        _allowPermanentClose = true;
        Close();
    }

    internal static bool CloseOpen(string pluginId, string instanceId)
    {
        // Ids are compared ordinally. Several windows may share a plug-in and instance pair, and
        // every match is closed. The array snapshot keeps the loop off OpenWindows, which OnClosed
        // changes.
        var matches = OpenWindows.Where(window =>
            string.Equals(window._pluginId, pluginId, StringComparison.Ordinal) &&
            string.Equals(window._instanceId, instanceId, StringComparison.Ordinal)).ToArray();
        foreach (var window in matches)
            window.ClosePermanently();
        // True when at least one window matched.
        return matches.Length > 0;
    }

    /// <summary>
    /// Closes every open settings window for good, as the app closes: a parked window would keep
    /// the process alive.
    /// </summary>
    internal static void CloseAll()
    {
        // Iterates a copy, because closing a window removes it from OpenWindows.
        foreach (var window in OpenWindows.ToArray())
            window.ClosePermanently();
    }

    internal static bool ShowOpen(string pluginId, string instanceId)
    {
        // Only the first matching window is shown; the method returns false when none is open.
        var window = OpenWindows.FirstOrDefault(candidate =>
            string.Equals(candidate._pluginId, pluginId, StringComparison.Ordinal) &&
            string.Equals(candidate._instanceId, instanceId, StringComparison.Ordinal));
        if (window is null) return false;
        window.ShowSettings();
        return true;
    }

    private void EnsureInputHooks()
    {
        if (_disposed) return;
        if (_mouseHook == nint.Zero)
        {
            // Thread id 0 with no module handle installs a global low-level hook, and its
            // callbacks arrive on this thread through its message loop. On failure the handle
            // stays zero, so the next activation tries again.
            _mouseHook = SetWindowsHookEx(WhMouseLowLevel, _mouseHookProc, nint.Zero, 0);
            if (_mouseHook == nint.Zero)
            {
                Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-settings",
                    $"mouse wheel hook unavailable plugin={_pluginId} error={Marshal.GetLastWin32Error()}");
            }
            else Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-settings", "mouse wheel hook installed plugin=" + _pluginId);
        }
        if (_keyboardHook == nint.Zero)
        {
            // This hook serves only the Ctrl+Shift+F12 DevTools chord in KeyboardHookCallback. A
            // failure is logged, but success is not.
            _keyboardHook = SetWindowsHookEx(WhKeyboardLowLevel, _keyboardHookProc, nint.Zero, 0);
            if (_keyboardHook == nint.Zero)
            {
                Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-settings",
                    $"devtools keyboard hook unavailable plugin={_pluginId} error={Marshal.GetLastWin32Error()}");
            }
        }
    }

    private nint KeyboardHookCallback(int code, nint message, nint data)
    {
        // Only key-down messages with a non-negative code and a struct pointer are examined;
        // everything else goes straight to CallNextHookEx.
        if (code >= 0 && message == WmKeyDown && !_disposed && data != nint.Zero)
        {
            var keyboard = Marshal.PtrToStructure<KeyboardLowLevelHookStruct>(data);
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // The chord counts only while this window is in the foreground. Bit 0x8000 of
            // GetAsyncKeyState is set while a key is held, so Ctrl and Shift must both be down
            // when F12 arrives.
            if (keyboard.VirtualKey == VkF12 && GetForegroundWindow() == hwnd &&
                (GetAsyncKeyState(VkControl) & 0x8000) != 0 &&
                (GetAsyncKeyState(VkShift) & 0x8000) != 0)
            {
                // The DevTools work is queued so the hook callback returns at once, since the
                // system skips low-level hooks that take too long.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_disposed || _view.CoreWebView2 is null) return;
                    // DevTools are switched off at initialization, which also stops this call, so
                    // the chord switches them on first.
                    _view.CoreWebView2.Settings.AreDevToolsEnabled = true;
                    _view.CoreWebView2.OpenDevToolsWindow();
                    Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-devtools",
                        "opened plugin=" + _pluginId + " instance=" + _instanceId);
                });
                // Returning nonzero swallows this F12 key-down for all applications, so the page
                // never sees it.
                return 1;
            }
        }
        return CallNextHookEx(_keyboardHook, code, message, data);
    }

    private nint MouseHookCallback(int code, nint message, nint data)
    {
        // Only WM_MOUSEWHEEL with a non-negative code and a struct pointer is examined; other
        // mouse messages pass through untouched.
        if (code >= 0 && message == WmMouseWheel && !_disposed && data != nint.Zero)
        {
            var mouse = Marshal.PtrToStructure<MouseLowLevelHookStruct>(data);
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // The wheel is taken only when this window is in the foreground and the pointer's
            // screen point lies inside its rectangle, with the right and bottom edges excluded.
            if (GetForegroundWindow() == hwnd && GetWindowRect(hwnd, out var bounds) &&
                mouse.Point.X >= bounds.Left && mouse.Point.X < bounds.Right &&
                mouse.Point.Y >= bounds.Top && mouse.Point.Y < bounds.Bottom)
            {
                // The high word of MouseData is the signed wheel delta. For instance, 0xFF880000
                // shifts to 0xFF88, which casts to -120, one notch toward the user. The negated
                // 120 then scrolls the page down by 120 pixels, because positive means down in the
                // page script.
                var delta = unchecked((short)(mouse.MouseData >> 16));
                if (delta != 0)
                {
                    // Not awaited, so the hook returns before the page script runs.
                    _ = ScrollAtScreenPointAsync(mouse.Point.X, mouse.Point.Y, -delta);
                    // Returning nonzero swallows the message for every application, not just this
                    // one. That only happens while this window is in the foreground, the pointer
                    // is inside its rectangle and the delta is nonzero. Every other case goes on
                    // to CallNextHookEx.
                    return 1; // Do not let WebView2 see and displace the HWND.
                }
            }
        }
        return CallNextHookEx(_mouseHook, code, message, data);
    }

    private async Task ScrollAtScreenPointAsync(int screenX, int screenY, int delta)
    {
        // The view may have closed, or may not be initialized yet, by the time this runs.
        if (_disposed || _view.CoreWebView2 is null) return;
        try
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // The screen point is turned into the client area's physical pixels, then into view
            // pixels by the display scale, since the page works in view pixels.
            var point = new NativePoint { X = screenX, Y = screenY };
            // If the conversion fails, this wheel step is dropped.
            if (!ScreenToClient(hwnd, ref point)) return;
            double scale = _view.XamlRoot?.RasterizationScale ?? 1d;
            // The WebView may not start at the client area's top-left corner. This offset is the
            // WebView's origin in view pixels within the window content, and it is taken away.
            var offset = _view.TransformToVisual(null).TransformPoint(new global::Windows.Foundation.Point(0, 0));
            // Example: screen point (1200, 500) converts to client point (400, 300). At scale 1.5
            // that is (266.67, 200), and with a view offset of (0, 32) the page point is (266.67,
            // 168). Negative results clamp to 0.
            double x = Math.Max(0, point.X / scale - offset.X);
            double y = Math.Max(0, point.Y / scale - offset.Y);
            // The coordinates use the invariant culture, so the script always gets a dot as its
            // decimal separator. The script scrolls the innermost overflow auto or scroll ancestor
            // under the point that can still move in the delta's direction, else the document
            // scroller, and does nothing when none can.
            var script = $$"""
                (() => {
                  const start = document.elementFromPoint({{x.ToString(System.Globalization.CultureInfo.InvariantCulture)}}, {{y.ToString(System.Globalization.CultureInfo.InvariantCulture)}});
                  const candidates = [];
                  for (let node = start; node; node = node.parentElement) {
                    const style = getComputedStyle(node);
                    if ((style.overflowY === 'auto' || style.overflowY === 'scroll') && node.scrollHeight > node.clientHeight) {
                      candidates.push(node);
                    }
                  }
                  const root = document.scrollingElement;
                  if (root && root.scrollHeight > root.clientHeight) candidates.push(root);
                  const target = candidates.find(node =>
                    {{delta}} < 0 ? node.scrollTop > 0 : node.scrollTop + node.clientHeight < node.scrollHeight - 1);
                  if (!target) return false;
                  target.scrollBy({ top: {{delta}}, behavior: 'auto' });
                  return true;
                })();
                """;
            // The script's boolean result is not used.
            await _view.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (InvalidOperationException) when (_disposed) { }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Each plug-in has its own data folder, named by its checked virtual host, so the wipe
            // below leaves the data of other plug-ins' running windows alone.
            var dataFolder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "PluginSettingsWebView2", BuildVirtualHost(_pluginId));
            // CreateDirectory also succeeds when the folder already exists. BuildVirtualHost in
            // the path above throws for an invalid plug-in id, which lands in the catch and shows
            // the error panel.
            Directory.CreateDirectory(dataFolder);
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, dataFolder, new CoreWebView2EnvironmentOptions());
            await _view.EnsureCoreWebView2Async(environment);
            // The window may have closed during the awaits; after that the view must not be
            // touched.
            if (_disposed) return;
            // Stored browsing data is wiped at each start, so nothing a plugin stored in its
            // WebView2 data folder carries over between sessions.
            await _view.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.LocalStorage | CoreWebView2BrowsingDataKinds.IndexedDb | CoreWebView2BrowsingDataKinds.FileSystems | CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.BrowsingHistory | CoreWebView2BrowsingDataKinds.GeneralAutofill);
            // DevTools start disabled; only the Ctrl+Shift+F12 chord in KeyboardHookCallback turns
            // them on.
            _view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // These scripts are registered before Source is set, so they run in the first document
            // and every later one, ahead of the page's own scripts. The avatar, shared-storage and
            // overlay scripts all add members to one window.ralnovik object.
            await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildHostReadyHandshakeScript());
            await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildLiveGiftReceiptDiagnosticScript());
            await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MouseWheelScrollFallbackScript);
            await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildTikTokAvatarFunctionScript());
            await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildSharedStorageFunctionScript());
            await _view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildOverlayInstancesFunctionScript());
            var host = BuildVirtualHost(_pluginId);
            // DenyCors on the plug-in host stops other origins from reading its files with fetch
            // or XHR. The gifts host below uses Allow, so the plug-in page, which is on a
            // different origin, can read gift assets.
            _view.CoreWebView2.SetVirtualHostNameToFolderMapping(host, _root, CoreWebView2HostResourceAccessKind.DenyCors);
            // Catalogue packages always carry this same shared gift set. Expose
            // only its pinned Assets/Gifts folder; the WinUI collector, caches,
            // manifests and raw packets remain unavailable to plugin code.
            _view.CoreWebView2.SetVirtualHostNameToFolderMapping("gifts.ralnovik.local",
                Path.Combine(System.AppContext.BaseDirectory, "Assets", "Gifts"),
                CoreWebView2HostResourceAccessKind.Allow);
            _view.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            _view.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _view.Source = new Uri($"https://{host}/{_entry.Replace('\\', '/')}?pluginVersion={Uri.EscapeDataString(_version)}");
            // _initialized is set only when every step succeeded. After an exception it stays
            // false, so a later activation retries.
            _initialized = true;
        }
        catch (Exception exception)
        {
            // Any failure, including an invalid plug-in id, replaces the view with the error
            // panel.
            ShowBoundaryError(exception);
        }
        finally { _initializing = false; }
    }

    internal static string BuildVirtualHost(string pluginId)
    {
        // Ids are restricted to at most 64 ASCII letters, digits and hyphens, which keeps the
        // result a valid host-name label. For example, "My-Plugin" becomes
        // "my-plugin.plugin.ralnovik.local".
        if (string.IsNullOrWhiteSpace(pluginId) || pluginId.Length > 64 ||
            pluginId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new InvalidDataException("Plugin id is invalid.");
        return pluginId.ToLowerInvariant() + ".plugin.ralnovik.local";
    }

    private string BuildHostReadyHandshakeScript()
    {
        // JsonSerializer turns each id into a quoted, escaped JSON string, which is also a valid
        // JavaScript string literal, so it can be spliced into the script; for example, abc
        // becomes "abc" with its quotes.
        var pluginId = JsonSerializer.Serialize(_pluginId);
        var instanceId = JsonSerializer.Serialize(_instanceId);
        // Every message between page and host uses the envelope protocolVersion 1, pluginId,
        // instanceId, type and payload, and the scripts below filter incoming messages by these
        // same fields.
        return $$"""
            (() => {
              const announceReady = () => window.chrome?.webview?.postMessage({
                protocolVersion: 1,
                pluginId: {{pluginId}},
                instanceId: {{instanceId}},
                type: 'host.ready',
                payload: {}
              });

              // Module scripts finish before the window load event. Waiting for
              // load guarantees the plugin has installed its WebView message
              // listener before the host replies, so host.ready cannot be lost.
              if (document.readyState === 'complete')
                queueMicrotask(announceReady);
              else
                window.addEventListener('load', announceReady, { once: true });
            })();
            """;
    }

    private string BuildLiveGiftReceiptDiagnosticScript()
    {
        var pluginId = JsonSerializer.Serialize(_pluginId);
        var instanceId = JsonSerializer.Serialize(_instanceId);
        // Echoes each live.gifts.event addressed to this plug-in and instance back as a
        // live-gift-received diagnostic, which OnWebMessageReceived logs. It reads the gift and
        // message ids from PascalCase or snake_case payload fields and uses an empty string when
        // neither is present.
        return $$"""
            (() => {
              const pluginId = {{pluginId}};
              const instanceId = {{instanceId}};
              window.chrome?.webview?.addEventListener('message', event => {
                const message = event.data;
                if (message?.protocolVersion !== 1 ||
                    message.pluginId !== pluginId ||
                    message.instanceId !== instanceId ||
                    message.type !== 'live.gifts.event')
                  return;
                window.chrome.webview.postMessage({
                  __ralnovikDiagnostic: 'live-gift-received',
                  giftId: String(message.payload?.GiftId ?? message.payload?.gift_id ?? ''),
                  messageId: String(message.payload?.MsgId ?? message.payload?.message_id ?? '')
                });
              });
            })();
            """;
    }

    private string BuildTikTokAvatarFunctionScript()
    {
        var pluginId = JsonSerializer.Serialize(_pluginId);
        var instanceId = JsonSerializer.Serialize(_instanceId);
        // The id is trimmed and loses one leading @, so " @user.name " becomes user.name; it must
        // then be 1 to 24 letters, digits, dots or underscores. Each call gets an id built from
        // the time and a counter and waits up to 75 seconds for a tiktok.avatar.get.result
        // carrying that id. It resolves with the payload's avatarUrl as a string, empty when
        // missing, and a result that arrives after the timeout finds no pending entry and is
        // ignored.
        return $$"""
            (() => {
              const pluginId = {{pluginId}};
              const instanceId = {{instanceId}};
              const pending = new Map();
              let sequence = 0;
              window.ralnovik = window.ralnovik || {};
              window.ralnovik.getTikTokAvatarBase64 = tiktokId => {
                const normalized = String(tiktokId ?? '').trim().replace(/^@/, '');
                if (!/^[A-Za-z0-9._]{1,24}$/.test(normalized))
                  return Promise.reject(new Error('TikTok id is invalid.'));
                const callId = `avatar-${Date.now()}-${++sequence}`;
                return new Promise((resolve, reject) => {
                  const timer = setTimeout(() => {
                    pending.delete(callId);
                    reject(new Error('TikTok avatar lookup timed out.'));
                  }, 75000);
                  pending.set(callId, { resolve, reject, timer });
                  window.chrome.webview.postMessage({
                    protocolVersion: 1,
                    pluginId,
                    instanceId,
                    type: 'tiktok.avatar.get',
                    payload: { callId, tiktokId: normalized }
                  });
                });
              };
              window.chrome.webview.addEventListener('message', event => {
                const message = event.data;
                if (message?.protocolVersion !== 1 ||
                    message.pluginId !== pluginId ||
                    message.instanceId !== instanceId ||
                    message.type !== 'tiktok.avatar.get.result')
                  return;
                const call = pending.get(message.payload?.callId);
                if (!call) return;
                pending.delete(message.payload.callId);
                clearTimeout(call.timer);
                if (message.payload?.error)
                  call.reject(new Error(message.payload.error.message || 'TikTok avatar lookup failed.'));
                else
                  call.resolve(String(message.payload?.avatarUrl || ''));
              });
            })();
            """;
    }

    private string BuildSharedStorageFunctionScript()
    {
        var pluginId = JsonSerializer.Serialize(_pluginId);
        var instanceId = JsonSerializer.Serialize(_instanceId);
        // Each operation sends shared.storage.<operation> with a unique callId. It settles when a
        // shared.storage.*.result with that callId arrives, and it rejects after 15 seconds or
        // when the payload holds an error. The host is asked to subscribe only for the first
        // listener of a prefix and to unsubscribe when the last one leaves, and each returned
        // unsubscribe function acts once. A changed message reaches every listener whose prefix
        // starts the changed key, so the empty prefix hears all keys. A listener that throws has
        // its error rethrown in a microtask, so the remaining listeners still run.
        return $$"""
            (() => {
              const pluginId = {{pluginId}};
              const instanceId = {{instanceId}};
              const pending = new Map();
              const listeners = new Map();
              let sequence = 0;
              const request = (operation, payload = {}) => {
                const callId = `shared-${Date.now()}-${++sequence}`;
                return new Promise((resolve, reject) => {
                  const timer = setTimeout(() => {
                    pending.delete(callId);
                    reject(new Error(`Shared storage ${operation} timed out.`));
                  }, 15000);
                  pending.set(callId, { resolve, reject, timer });
                  window.chrome.webview.postMessage({
                    protocolVersion: 1,
                    pluginId,
                    instanceId,
                    type: `shared.storage.${operation}`,
                    payload: { ...payload, callId }
                  });
                });
              };
              window.ralnovik = window.ralnovik || {};
              window.ralnovik.sharedStorage = Object.freeze({
                get: async key => {
                  const result = await request('get', { key: String(key ?? '') });
                  return result.found ? result.value : undefined;
                },
                set: async (key, value) => {
                  await request('set', { key: String(key ?? ''), value });
                },
                remove: async key => {
                  const result = await request('remove', { key: String(key ?? '') });
                  return Boolean(result.removed);
                },
                list: async (prefix = '') => {
                  const result = await request('list', { prefix: String(prefix ?? '') });
                  return Array.isArray(result.entries) ? result.entries : [];
                },
                increment: async (key, amount) => {
                  const result = await request('increment', {
                    key: String(key ?? ''),
                    amount: Number(amount)
                  });
                  return Number(result.value);
                },
                subscribe: async (prefix, listener) => {
                  prefix = String(prefix ?? '');
                  if (typeof listener !== 'function')
                    throw new TypeError('Shared storage listener must be a function.');
                  let callbacks = listeners.get(prefix);
                  if (!callbacks) {
                    callbacks = new Set();
                    listeners.set(prefix, callbacks);
                    await request('subscribe', { prefix });
                  }
                  callbacks.add(listener);
                  let active = true;
                  return async () => {
                    if (!active) return;
                    active = false;
                    callbacks.delete(listener);
                    if (callbacks.size === 0) {
                      listeners.delete(prefix);
                      await request('unsubscribe', { prefix });
                    }
                  };
                }
              });
              window.chrome.webview.addEventListener('message', event => {
                const message = event.data;
                if (message?.protocolVersion !== 1 ||
                    message.pluginId !== pluginId ||
                    message.instanceId !== instanceId)
                  return;
                if (message.type === 'shared.storage.changed') {
                  const key = String(message.payload?.Key ?? message.payload?.key ?? '');
                  for (const [prefix, callbacks] of listeners) {
                    if (!key.startsWith(prefix)) continue;
                    for (const callback of callbacks) {
                      try { callback(message.payload); }
                      catch (error) { queueMicrotask(() => { throw error; }); }
                    }
                  }
                  return;
                }
                if (!message.type?.startsWith('shared.storage.') ||
                    !message.type.endsWith('.result'))
                  return;
                const call = pending.get(message.payload?.callId);
                if (!call) return;
                pending.delete(message.payload.callId);
                clearTimeout(call.timer);
                if (message.payload?.error)
                  call.reject(new Error(message.payload.error.message || 'Shared storage request failed.'));
                else
                  call.resolve(message.payload);
              });
            })();
            """;
    }

    private string BuildOverlayInstancesFunctionScript()
    {
        var pluginId = JsonSerializer.Serialize(_pluginId);
        var instanceId = JsonSerializer.Serialize(_instanceId);
        // A target id must be 1 to 64 characters, starting with a letter or digit followed by
        // letters, digits or hyphens, and data must be a non-array object. Bad input throws
        // synchronously before anything is posted. hide sends an empty data object. These calls
        // post overlay.instance.show, update or hide and expect no reply.
        return $$"""
            (() => {
              const pluginId = {{pluginId}};
              const instanceId = {{instanceId}};
              const send = (action, targetInstanceId, data = {}) => {
                targetInstanceId = String(targetInstanceId ?? '');
                if (!/^[A-Za-z0-9][A-Za-z0-9-]{0,63}$/.test(targetInstanceId))
                  throw new TypeError('Overlay target instance id is invalid.');
                if (data === null || typeof data !== 'object' || Array.isArray(data))
                  throw new TypeError('Overlay instance data must be an object.');
                window.chrome.webview.postMessage({
                  protocolVersion: 1,
                  pluginId,
                  instanceId,
                  type: `overlay.instance.${action}`,
                  payload: { targetInstanceId, data }
                });
              };
              window.ralnovik = window.ralnovik || {};
              window.ralnovik.overlayInstances = Object.freeze({
                show: (targetInstanceId, data = {}) => send('show', targetInstanceId, data),
                update: (targetInstanceId, data = {}) => send('update', targetInstanceId, data),
                hide: targetInstanceId => send('hide', targetInstanceId)
              });
            })();
            """;
    }

    /// <summary>
    /// Diagnostics stop here and every other message is forwarded unchanged to the runtime.
    /// Exceptions from parsing or from the runtime are sent back to the page as host.error.
    /// </summary>
    private void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the plug-in's own page, served from its virtual host, may talk to the runtime; a
        // page the view was navigated to elsewhere is ignored.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) ||
            source.GetLeftPart(UriPartial.Authority) != "https://" + BuildVirtualHost(_pluginId)) return;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            // Messages carrying __ralnovikDiagnostic never reach the runtime. Only
            // live-gift-received is logged; the wheel and wheel-scroll diagnostics from the
            // fallback script are dropped without a log entry.
            if (document.RootElement.TryGetProperty("__ralnovikDiagnostic", out var diagnostic))
            {
                if (string.Equals(diagnostic.GetString(), "live-gift-received", StringComparison.Ordinal))
                {
                    string giftId = document.RootElement.TryGetProperty("giftId", out var id)
                        ? id.GetString() ?? string.Empty : string.Empty;
                    string messageId = document.RootElement.TryGetProperty("messageId", out var message)
                        ? message.GetString() ?? string.Empty : string.Empty;
                    Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-gift",
                        $"renderer received plugin={_pluginId} instance={_instanceId} giftId={giftId} messageId={messageId}");
                }
                return;
            }
            if (document.RootElement.TryGetProperty("type", out var type))
            {
                string? messageType = type.GetString();
                // Only these types are logged, and logging does not change the routing.
                if (messageType is "host.ready" or "overlay.show" or "overlay.update" or "overlay.hide" ||
                    messageType?.StartsWith("overlay.instance.", StringComparison.Ordinal) == true)
                {
                    Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-settings",
                        "message received plugin=" + _pluginId + " type=" + messageType);
                }
            }
            // The raw JSON goes to the runtime, including messages that have no type property.
            _runtime.HandleMessage(e.WebMessageAsJson);
        }
        catch (Exception exception) { PostBoundaryError(exception); }
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // A failed navigation shows the error panel with the WebErrorStatus name as its
            // message.
            ShowBoundaryError(new InvalidOperationException(e.WebErrorStatus.ToString()));
            return;
        }
        // Hide only after HTML/CSS/module-script initialization has finished.
        // The plugin's host.ready handshake still follows the WebView load.
        _loadingSurface.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private void OnOutboundMessage(object? sender, string message)
    {
        // The runtime may raise this event from any thread, so delivery is queued onto this
        // window's dispatcher. Because of the &&, the log line runs only when TryEnqueue fails and
        // the raw text contains live..
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            if (_disposed) return;
            try
            {
                // With no page yet, the message is dropped rather than held, and only gift events
                // are logged.
                if (_view.CoreWebView2 is null)
                {
                    // Gift events are recognized by a plain substring test on the raw JSON.
                    if (message.Contains("live.gifts.event", StringComparison.Ordinal))
                        Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-gift",
                            "renderer unavailable plugin=" + _pluginId + " instance=" + _instanceId);
                    return;
                }
                // The page receives the parsed JSON as event.data, which the injected scripts
                // filter by their envelope fields.
                _view.CoreWebView2.PostWebMessageAsJson(message);
                if (message.Contains("live.gifts.event", StringComparison.Ordinal))
                    Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-gift",
                        "posted to renderer plugin=" + _pluginId + " instance=" + _instanceId);
            }
            catch (Exception exception)
            {
                if (message.Contains("live.gifts.event", StringComparison.Ordinal))
                    Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-gift",
                        $"renderer post FAILED plugin={_pluginId} instance={_instanceId} error={exception.GetType().Name}: {exception.Message}");
                // A failed post replaces the page with the error panel.
                ShowBoundaryError(exception);
            }
        }) && message.Contains("live.", StringComparison.Ordinal))
            Barrage.Desktop.Presentation.RalnoVikLog.Write("plugin-settings",
                "live event UI enqueue rejected plugin=" + _pluginId);
    }

    /// <summary>
    /// An event handler, hence async void; only an InvalidOperationException raised after close is
    /// caught.
    /// </summary>
    private async void OnHostPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (_disposed || _view.CoreWebView2 is null) return;
        // The position is taken relative to the view, already in view pixels, so unlike
        // ScrollAtScreenPointAsync no scale or offset conversion is needed.
        var point = e.GetCurrentPoint(_view);
        // MouseWheelDelta is positive when the wheel turns away from the user. Negating it matches
        // the page script's sign, so +120 becomes a scroll of -120 pixels, which is upward.
        int delta = point.Properties.MouseWheelDelta;
        if (delta == 0) return;
        // Marking the event handled stops it from going further up the tree.
        e.Handled = true;
        double x = Math.Max(0, point.Position.X), y = Math.Max(0, point.Position.Y);
        var script = $$"""
            (() => {
              const start = document.elementFromPoint({{x.ToString(System.Globalization.CultureInfo.InvariantCulture)}}, {{y.ToString(System.Globalization.CultureInfo.InvariantCulture)}});
              const candidates = [];
              for (let node = start; node; node = node.parentElement) {
                const style = getComputedStyle(node);
                if ((style.overflowY === 'auto' || style.overflowY === 'scroll') && node.scrollHeight > node.clientHeight) {
                  candidates.push(node);
                }
              }
              const root = document.scrollingElement;
              if (root && root.scrollHeight > root.clientHeight) candidates.push(root);
              const target = candidates.find(node =>
                {{-delta}} < 0 ? node.scrollTop > 0 : node.scrollTop + node.clientHeight < node.scrollHeight - 1);
              if (!target) return false;
              target.scrollBy({ top: {{-delta}}, behavior: 'auto' });
              return true;
            })();
            """;
        try { await _view.CoreWebView2.ExecuteScriptAsync(script); }
        catch (InvalidOperationException) when (_disposed) { return; }
    }

    private void PostBoundaryError(Exception exception)
    {
        // The anonymous object serializes to a host.error message whose payload holds code
        // runtime_exception and a property named Message, after the exception member it is taken
        // from. If this post fails as well, the error panel is shown instead.
        try { _view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "host.error", payload = new { code = "runtime_exception", exception.Message } })); }
        catch (Exception postException) { ShowBoundaryError(postException); }
    }

    private void ShowBoundaryError(Exception exception)
    {
        // After close the UI is left unchanged.
        if (_disposed) return;
        // Clearing the host removes both the WebView and the loading overlay, so after an error
        // the page can no longer be seen in this window, unless a retried initialization puts
        // them back.
        ContentHost.Children.Clear();
        // The localized error text is a format string that takes the exception message as its
        // first argument.
        ContentHost.Children.Add(new Border
        {
            MinWidth = 320,
            MaxWidth = 520,
            Padding = new Microsoft.UI.Xaml.Thickness(28, 24, 28, 24),
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(242, 42, 23, 29)),
            BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 113, 53, 66)),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Children =
                {
                    new FontIcon
                    {
                        Glyph = "\uEA39", FontSize = 24,
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 240, 122, 134))
                    },
                    new TextBlock
                    {
                        Text = string.Format(App.Localization.Get("team_broadcast.error"), exception.Message),
                        FontSize = 13,
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 242, 194, 200)),
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                        TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
                        MaxWidth = 440
                    }
                }
            }
        });
    }

    private void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
    {
        if (_disposed) return;
        // _disposed is set first, so hook callbacks, queued actions and any later calls return
        // early from this point on.
        _disposed = true;
        OpenWindows.Remove(this);
        // Both global hooks are removed and their handles set back to zero.
        if (_mouseHook != nint.Zero)
        {
            UnhookWindowsHookEx(_mouseHook);
            _mouseHook = nint.Zero;
        }
        if (_keyboardHook != nint.Zero)
        {
            UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = nint.Zero;
        }
        // A new delegate for the same method and target compares equal, so this removes the
        // handler added in the constructor.
        ContentHost.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnHostPointerWheelChanged));
        Activated -= OnActivated; AppWindow.Closing -= OnAppWindowClosing;
        _runtime.OutboundMessage -= OnOutboundMessage;
        // The page event handlers exist only if initialization reached a CoreWebView2. Stop halts
        // any navigation in progress before the view is closed.
        if (_view.CoreWebView2 is not null)
        {
            _view.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
            _view.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
            _view.CoreWebView2.Stop();
        }
        _view.Close();
    }
}
