/*
 * Hosts the launcher as a separate, borderless, always-on-top circular popup window showing a
 * logo. A single left tap opens a shortcut menu, a second tap inside the double-click interval
 * restores the main window, and a right click opens a restore/exit menu. Dragging moves the
 * window; a drop near or past a side edge docks it half off-screen, and hovering slides it back
 * out. Showing is staged: the window first appears at alpha 1, and a frame-counting probe raises
 * it to full opacity only after the decoded logo has been composed by DWM. ShowLauncher, Prewarm
 * and HideLauncher are the outside entry points and share the _showRequested and _prewarmRequested
 * flags with that probe.
 */
using System;
using System.IO;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using Windows.Graphics;
using WinRT.Interop;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Standalone native floating ball. It does not touch the transparent main
/// window, Mica backdrop, or main content elements when shown or hidden.
/// </summary>
internal sealed class FloatingQuickLauncherWindow : Window
{
    /// <summary>
    /// Logical 96-DPI size of the ball; the XAML surface uses it unscaled, while the native window
    /// is sized in physical pixels through _physicalDiameter.
    /// </summary>
    private const int Diameter = 64;
    /// <summary>
    /// Logical distance from a side of the work area within which a finished drag docks;
    /// SnapOrConstrainAfterDrag scales it by the rasterization scale, never going below 48.
    /// </summary>
    private const int EdgeSnapThreshold = 48;
    /// <summary>
    /// Length of the eased dock slide; OnEdgeAnimationTick divides the elapsed ticks by it to get
    /// progress.
    /// </summary>
    private const int EdgeAnimationDurationMilliseconds = 180;
    /// <summary>
    /// Delay before an expanded docked ball slides back to its half-hidden spot after the pointer
    /// leaves or a menu closes.
    /// </summary>
    private const int EdgeCollapseDelayMilliseconds = 260;
    // The drawn artwork has transparent margins. Native clipping receives more
    // of it; the XAML size remains the original window size for snapping math.
    private const double ArtworkScale = 1.32;
    /// <summary>
    /// Win32 and DWM constants for DwmSetWindowAttribute, GetWindowLongPtr/SetWindowLongPtr,
    /// SetWindowPos and SetLayeredWindowAttributes, named after their Windows SDK counterparts.
    /// </summary>
    private const int DwmwaBorderColor = 34;
    private const int DwmwaNcRenderingPolicy = 2;
    private const uint DwmColorNone = 0xFFFFFFFE;
    private const uint DwmNcRenderingDisabled = 1;
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const long WsPopup = 0x80000000L;
    private const long WsExLayered = 0x00080000L;
    private const long WsCaption = 0x00C00000L;
    private const long WsThickFrame = 0x00040000L;
    private const long WsMinimizeBox = 0x00020000L;
    private const long WsMaximizeBox = 0x00010000L;
    private const long WsSysMenu = 0x00080000L;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpFrameChanged = 0x0020;
    private const uint LwaAlpha = 0x00000002;
    /// <summary>
    /// Layered-window alpha used while staging: at 1 of 255 the window is on screen and being
    /// composed, yet barely visible until the probe raises it to 255.
    /// </summary>
    private const byte PrewarmAlpha = 1;
    private readonly Border _launcherSurface;
    private readonly Image _logoImage;
    private readonly MenuFlyout _menu;
    private readonly MenuFlyout _systemMenu;
    private readonly DispatcherTimer _singleTapTimer;
    private readonly DispatcherTimer _edgeAnimationTimer;
    private readonly DispatcherTimer _edgeCollapseTimer;
    private readonly MenuFlyoutItem _virtualLiveItem;
    private readonly MenuFlyoutItem _livePluginsItem;
    private readonly MenuFlyoutItem _barrageGamesItem;
    private readonly MenuFlyoutItem _chatWindowItem;
    private readonly MenuFlyoutItem _restoreItem;
    private readonly MenuFlyoutItem _exitItem;
    private readonly Func<FloatingLauncherAvailability> _getAvailability;
    private readonly Action _restoreMainWindow;
    private readonly WindowId _anchorWindowId;
    /// <summary>
    /// Native handle taken once in the constructor and reused for style, opacity and DPI calls.
    /// </summary>
    private readonly nint _hwnd;
    /// <summary>
    /// Native window edge in physical pixels, first derived from the window DPI and corrected from
    /// the XAML scale on Loaded; at 144 DPI it is round(64 * 1.5) = 96.
    /// </summary>
    private int _physicalDiameter;
    /// <summary>
    /// Set once the logo bitmap has decoded; BeginCompositionProbe refuses to start until then.
    /// </summary>
    private bool _artworkReady;
    /// <summary>
    /// Set on a decode failure; from then on ShowLauncher and Prewarm return at once.
    /// </summary>
    private bool _artworkFailed;
    /// <summary>
    /// Set after the first completed probe; from then on Prewarm does nothing and HideLauncher no
    /// longer defers.
    /// </summary>
    private bool _artworkPresentedOnce;
    /// <summary>
    /// True while a show or prewarm waits for the probe; before the first presentation it makes
    /// HideLauncher leave the window up for the probe to hide.
    /// </summary>
    private bool _prewarmRequested;
    private bool _renderProbeAttached;
    /// <summary>
    /// Rendering callbacks counted since the probe attached; reset whenever the probe starts or
    /// stops.
    /// </summary>
    private int _composedFrameCount;
    /// <summary>
    /// Whether the caller currently wants the ball visible; when the probe finishes it reveals if
    /// this is set and hides otherwise.
    /// </summary>
    private bool _showRequested;
    private bool _menuOpen;
    private bool _closed;
    /// <summary>
    /// Side the ball is docked to; None means it sits freely and AnimateDock does nothing.
    /// </summary>
    private DockEdge _dockedEdge = DockEdge.None;
    /// <summary>
    /// Whether the docked ball is at, or sliding toward, its expanded position.
    /// </summary>
    private bool _dockExpanded;
    /// <summary>
    /// Set by the first real drag; until then every reveal re-applies the initial placement instead
    /// of clamping the last position.
    /// </summary>
    private bool _positionWasCustomized;
    /// <summary>
    /// Expanded lies flush inside the work area at the docked side; collapsed hangs half the
    /// diameter beyond that side.
    /// </summary>
    private PointInt32 _dockExpandedPosition;
    private PointInt32 _dockCollapsedPosition;
    /// <summary>
    /// Start, end and start time of the running slide, read by OnEdgeAnimationTick on each tick.
    /// </summary>
    private PointInt32 _edgeAnimationOrigin;
    private PointInt32 _edgeAnimationTarget;
    private long _edgeAnimationStartedAt;
    private bool _dragging;
    private bool _dragMoved;
    /// <summary>
    /// Cursor position in screen coordinates at the press; drag deltas come from it so that the
    /// window moving under the pointer does not change them.
    /// </summary>
    private POINT _dragCursorOrigin;
    private PointInt32 _dragWindowOrigin;
    /// <summary>
    /// Makes ApplyWindowRegion run once; cleared only when the physical size changes.
    /// </summary>
    private bool _regionApplied;
    /// <summary>
    /// XAML rasterization scale captured on Loaded and used later for margins, the snap threshold
    /// and re-placement.
    /// </summary>
    private double _rasterizationScale = 1d;

    internal FloatingQuickLauncherWindow(
        WindowId anchorWindowId,
        Func<FloatingLauncherAvailability> getAvailability,
        Action restoreMainWindow,
        Action openVirtualLive,
        Action openLivePlugins,
        Action openBarrageGames,
        Action openChatWindow,
        Action exitApplication)
    {
        _anchorWindowId = anchorWindowId;
        _getAvailability = getAvailability;
        _restoreMainWindow = restoreMainWindow;
        _hwnd = WindowNative.GetWindowHandle(this);
        // DPI is floored at 96, so the scale is never below 1 even if the call returns 0.
        uint dpi = Math.Max(96u, GetDpiForWindow(_hwnd));
        // At 120 DPI this gives round(64 * 1.25) = 80; the Math.Max keeps it at least 64.
        _physicalDiameter = Math.Max(Diameter, (int)Math.Round(Diameter * dpi / 96d));
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(_physicalDiameter, _physicalDiameter));
        AppWindow.IsShownInSwitchers = false;
        // Removes the title bar and border, forbids resize, minimize and maximize, and keeps the
        // ball above other windows; IsShownInSwitchers false keeps it out of task switchers.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsResizable = false;
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
            presenter.IsAlwaysOnTop = true;
        }
        // Must run before any SetNativeOpacity call, since per-window alpha through
        // SetLayeredWindowAttributes needs the layered extended style set here.
        ConfigureNativePopup(_hwnd);
        // A missing or unloadable icon file is ignored; the launcher works without it.
        try
        {
            string icon = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "logo.ico");
            if (File.Exists(icon))
            {
                AppWindow.SetIcon(icon);
            }
        }
        catch
        {
        }

        // Left-tap shortcut menu; each item's visibility is refreshed from the availability
        // callback just before it opens.
        _menu = new()
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
            MenuFlyoutPresenterStyle = CreateDarkMenuStyle()
        };
        _virtualLiveItem = CreateDarkMenuItem("workspace.virtual_live", "\uE714");
        _livePluginsItem = CreateDarkMenuItem("workspace.team_broadcast", "\uE8A5");
        _barrageGamesItem = CreateDarkMenuItem("workspace.barrage_games", "\uE7FC");
        _chatWindowItem = CreateDarkMenuItem("workspace.chat_window", "\uE8BD");
        _virtualLiveItem.Click += (_, _) => openVirtualLive();
        _livePluginsItem.Click += (_, _) => openLivePlugins();
        _barrageGamesItem.Click += (_, _) => openBarrageGames();
        _chatWindowItem.Click += (_, _) => openChatWindow();
        _menu.Items.Add(_chatWindowItem);
        _menu.Items.Add(_virtualLiveItem);
        _menu.Items.Add(_livePluginsItem);
        _menu.Items.Add(_barrageGamesItem);
        // Right-click menu, attached as the surface's ContextFlyout rather than opened from the
        // pointer handlers.
        _systemMenu = new MenuFlyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
            MenuFlyoutPresenterStyle = CreateDarkMenuStyle()
        };
        _restoreItem = CreateDarkMenuItem("main.restore", "\uE923");
        _exitItem = CreateDarkMenuItem("common.exit", "\uE8BB");
        _restoreItem.Click += (_, _) => _restoreMainWindow();
        _exitItem.Click += (_, _) => exitApplication();
        _systemMenu.Items.Add(_restoreItem);
        _systemMenu.Items.Add(new MenuFlyoutSeparator());
        _systemMenu.Items.Add(_exitItem);
        // Both menus share these handlers, so a docked ball stays expanded while either one is
        // open.
        _menu.Opened += (_, _) => OnLauncherMenuOpened();
        _menu.Closed += (_, _) => OnLauncherMenuClosed();
        _systemMenu.Opened += (_, _) => OnLauncherMenuOpened();
        _systemMenu.Closed += (_, _) => OnLauncherMenuClosed();

        // 84.48 is Diameter times ArtworkScale (64 * 1.32); UpdateLogoSize recomputes it from the
        // laid-out surface.
        _logoImage = new Image
        {
            Width = 84.48,
            Height = 84.48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform
        };
        // Decoding may finish before or after a show or prewarm; if one is already pending, the
        // probe starts here, otherwise ShowLauncher or Prewarm start it.
        _logoImage.ImageOpened += (_, _) =>
        {
            _artworkReady = true;
            RalnoVikLog.Write("floating-launcher", "artwork decoded");
            if (_prewarmRequested || _showRequested)
            {
                BeginCompositionProbe();
            }
        };
        _logoImage.ImageFailed += (_, args) =>
        {
            StopCompositionProbe();
            _artworkReady = false;
            _artworkFailed = true;
            _prewarmRequested = false;
            RalnoVikLog.Write(
                "floating-launcher",
                "artwork load failed; launcher kept hidden: "
                    + args.ErrorMessage);
            // Without artwork the window would be an invisible clickable circle, so a decode
            // failure keeps the launcher hidden, now and at later shows and prewarms, and cancels
            // the pending prewarm.
            AppWindow.Hide();
        };
        // Both ImageOpened and ImageFailed handlers are attached before the source is set, so
        // neither outcome of the load can be missed.
        _logoImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
            new Uri("ms-appx:///Assets/floating-ball.png"));
        // The surface keeps the logical Diameter at every DPI; XAML scaling maps it onto the
        // physical window.
        _launcherSurface = new Border
        {
            Width = Diameter,
            Height = Diameter,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
            Child = _logoImage,
            ContextFlyout = _systemMenu
        };
        _launcherSurface.Loaded += LauncherSurfaceLoaded;
        // Interval during which a second tap counts as a double click: the system double-click
        // time plus 40 ms, at least 260 ms; a 500 ms setting gives 540 ms.
        _singleTapTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(
                260u,
                GetDoubleClickTime() + 40u))
        };
        // The timer only marks the double-click interval; the menu opens on the first tap, not on
        // this tick.
        _singleTapTimer.Tick += (_, _) => _singleTapTimer.Stop();
        // About 60 ticks per second for the dock slide.
        _edgeAnimationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _edgeAnimationTimer.Tick += OnEdgeAnimationTick;
        _edgeCollapseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(EdgeCollapseDelayMilliseconds)
        };
        // Conditions are checked again when the timer fires, because the pointer may have
        // returned, a drag may have started or a menu may have opened during the delay.
        _edgeCollapseTimer.Tick += (_, _) =>
        {
            _edgeCollapseTimer.Stop();
            if (_dockedEdge != DockEdge.None && !_dragging && !_menuOpen
                && !IsCursorInsideLauncher())
            {
                AnimateDock(false);
            }
        };
        _launcherSurface.PointerPressed += LauncherPointerPressed;
        _launcherSurface.PointerMoved += LauncherPointerMoved;
        _launcherSurface.PointerReleased += LauncherPointerReleased;
        _launcherSurface.PointerEntered += LauncherPointerEntered;
        _launcherSurface.PointerExited += LauncherPointerExited;
        Content = _launcherSurface;
        // First placement uses the DPI-based scale; LauncherSurfaceLoaded places the window again
        // with the XAML scale.
        MoveToInitialPosition(dpi / 96d);
        ApplyWindowRegion();
        // The handler stays attached; after the first successful call, the _regionApplied guard
        // turns later activations into no-ops.
        Activated += OnFirstActivated;
        App.Localization.LanguageChanged += OnLanguageChanged;
        // Stops every timer and the probe and detaches the language handler; _closed then turns
        // the public entry points and queued menu work into no-ops.
        Closed += (_, _) =>
        {
            _closed = true;
            _showRequested = false;
            _singleTapTimer.Stop();
            StopCompositionProbe();
            StopEdgeAnimation();
            _edgeCollapseTimer.Stop();
            App.Localization.LanguageChanged -= OnLanguageChanged;
        };
    }

    /// <summary>
    /// Win32, GDI and DWM entry points used for the circular region, cursor hit tests, window
    /// styles, layered alpha and composition flushing.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern nint CreateEllipticRgn(int left, int top, int right, int bottom);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(
        nint hwnd,
        int index,
        nint newValue);
    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(
        nint hwnd,
        uint colorKey,
        byte alpha,
        uint flags);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hwnd,
        nint insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd,
        int attribute,
        ref uint value,
        int valueSize);
    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    /// <summary>
    /// Reloads the text of all six menu items for the new language; their visibility is left as it
    /// was.
    /// </summary>
    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs args)
    {
        _virtualLiveItem.Text = App.Localization.Get(
            "workspace.virtual_live");
        _livePluginsItem.Text = App.Localization.Get(
            "workspace.team_broadcast");
        _barrageGamesItem.Text = App.Localization.Get(
            "workspace.barrage_games");
        _chatWindowItem.Text = App.Localization.Get(
            "workspace.chat_window");
        _restoreItem.Text = App.Localization.Get("main.restore");
        _exitItem.Text = App.Localization.Get("common.exit");
    }

    /// <summary>
    /// Clears caption, thick frame, min/max boxes and system menu, adds the popup and layered
    /// styles, then calls SetWindowPos with frame-changed so the new frame takes effect; no-move,
    /// no-z-order and no-activate keep position, stacking and focus, and the size is set to the
    /// physical diameter.
    /// </summary>
    private void ConfigureNativePopup(nint hwnd)
    {
        long style = GetWindowLongPtr(hwnd, GwlStyle).ToInt64();
        style &= ~(WsCaption | WsThickFrame | WsMinimizeBox
            | WsMaximizeBox | WsSysMenu);
        style |= WsPopup;
        _ = SetWindowLongPtr(
            hwnd,
            GwlStyle,
            new nint(style));
        long exStyle = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        exStyle |= WsExLayered;
        _ = SetWindowLongPtr(
            hwnd,
            GwlExStyle,
            new nint(exStyle));
        _ = SetWindowPos(
            hwnd,
            0,
            0,
            0,
            _physicalDiameter,
            _physicalDiameter,
            SwpNoMove
                | SwpNoZOrder
                | SwpNoActivate
                | SwpFrameChanged);
    }

    /// <summary>
    /// Sets alpha for the whole window; the color key argument is ignored because only the alpha
    /// flag is passed.
    /// </summary>
    private void SetNativeOpacity(byte alpha)
    {
        _ = SetLayeredWindowAttributes(_hwnd, 0, alpha, LwaAlpha);
    }

    /// <summary>
    /// Starts counting composed frames. It returns without action after close, while already
    /// attached, or before decoding, in which case ImageOpened starts it later.
    /// </summary>
    private void BeginCompositionProbe()
    {
        if (_closed)
        {
            return;
        }
        if (_renderProbeAttached || !_artworkReady)
        {
            return;
        }
        _composedFrameCount = 0;
        _renderProbeAttached = true;
        CompositionTarget.Rendering += OnCompositionRendering;
        RalnoVikLog.Write(
            "floating-launcher",
            "artwork composition probe started");
    }

    /// <summary>
    /// Detaches and resets the counter; when nothing is attached it does nothing, so the close and
    /// failure paths can call it freely.
    /// </summary>
    private void StopCompositionProbe()
    {
        if (!_renderProbeAttached)
        {
            return;
        }
        CompositionTarget.Rendering -= OnCompositionRendering;
        _renderProbeAttached = false;
        _composedFrameCount = 0;
    }

    /// <summary>
    /// The first two callbacks only count; on the third the probe detaches, DwmFlush waits for DWM
    /// to finish composing, and the staged window is then revealed or hidden.
    /// </summary>
    private void OnCompositionRendering(object? sender, object args)
    {
        if (_closed)
        {
            return;
        }
        _composedFrameCount++;
        if (_composedFrameCount < 3)
        {
            return;
        }
        StopCompositionProbe();
        _ = DwmFlush();
        _artworkPresentedOnce = true;
        // Clearing the prewarm flag here lets a later HideLauncher hide at once, and
        // _artworkPresentedOnce keeps Prewarm from staging again.
        _prewarmRequested = false;
        if (_showRequested)
        {
            // The window is positioned before alpha goes to 255, so the ball never appears at full
            // opacity in a stale spot.
            PositionForReveal();
            SetNativeOpacity(255);
            AppWindow.Show(false);
            RalnoVikLog.Write(
                "floating-launcher",
                "painted artwork revealed after DWM composition");
        }
        else
        {
            // The window is hidden before alpha is restored, so a finished prewarm never shows the
            // ball at full opacity.
            AppWindow.Hide();
            SetNativeOpacity(255);
            RalnoVikLog.Write(
                "floating-launcher",
                "transparent prewarm completed");
        }
    }

    /// <summary>
    /// The XAML rasterization scale is preferred; if it is missing, not finite or not positive, the
    /// window DPI divided by 96 is used, floored at 1.
    /// </summary>
    private void LauncherSurfaceLoaded(object sender, RoutedEventArgs args)
    {
        double rasterizationScale = _launcherSurface.XamlRoot?.RasterizationScale ?? 1d;
        if (!double.IsFinite(rasterizationScale) || rasterizationScale <= 0d)
        {
            nint hwnd = WindowNative.GetWindowHandle(this);
            rasterizationScale = Math.Max(1d, GetDpiForWindow(hwnd) / 96d);
        }
        _rasterizationScale = rasterizationScale;
        // Resizes only on a mismatch, and clears the region guard first so the ellipse is rebuilt
        // at the new size.
        int expectedDiameter = Math.Max(
            Diameter,
            (int)Math.Round(Diameter * rasterizationScale));
        if (_physicalDiameter != expectedDiameter)
        {
            _physicalDiameter = expectedDiameter;
            AppWindow.Resize(new global::Windows.Graphics.SizeInt32(
                _physicalDiameter,
                _physicalDiameter));
            _regionApplied = false;
            ApplyWindowRegion();
        }
        UpdateLogoSize();
        MoveToInitialPosition(rasterizationScale);
        RalnoVikLog.Write(
            "floating-launcher",
            $"layout scale={rasterizationScale:0.###}; "
                + $"hwnd={_physicalDiameter}px; xaml="
                + $"{_launcherSurface.ActualWidth:0.##}x"
                + $"{_launcherSurface.ActualHeight:0.##}; logo="
                + $"{_logoImage.Width:0.##}");
    }

    /// <summary>
    /// Sizes the logo by ArtworkScale against the laid-out surface, so a 64 x 64 surface gives
    /// 84.48; it is skipped while layout has not produced a finite, positive size.
    /// </summary>
    private void UpdateLogoSize()
    {
        double surface = Math.Min(
            _launcherSurface.ActualWidth,
            _launcherSurface.ActualHeight);
        if (!double.IsFinite(surface) || surface <= 0d)
        {
            return;
        }
        _logoImage.Width = Math.Round(surface * ArtworkScale, 2);
        _logoImage.Height = Math.Round(surface * ArtworkScale, 2);
    }

    /// <summary>
    /// Uses the work area of the display holding the anchor window, falling back to the primary
    /// display, and does nothing if none is found. The margin is 24 scaled logical pixels and at
    /// least 16, so a scale of 1.5 gives 36.
    /// </summary>
    private void MoveToInitialPosition(double rasterizationScale)
    {
        DisplayArea? area = DisplayArea.GetFromWindowId(
            _anchorWindowId,
            DisplayAreaFallback.Primary);
        if (area is null)
        {
            return;
        }
        var work = area.WorkArea;
        int margin = Math.Max(
            16,
            (int)Math.Round(24d * Math.Max(1d, rasterizationScale)));
        // Initial placement: 93% across and 11% down the work area.
        int x = (int)Math.Round(work.X + work.Width * 0.93d - _physicalDiameter / 2d);
        // With a 1920 x 1040 work area at the origin and a 64 px ball, x = round(1785.6 - 32) =
        // 1754 and y = round(114.4 - 32) = 82, both inside the clamp range of 24 to 1832 and 24 to
        // 952.
        int y = (int)Math.Round(work.Y + work.Height * 0.11d - _physicalDiameter / 2d);
        int maxX = work.X + work.Width - _physicalDiameter - margin;
        int maxY = work.Y + work.Height - _physicalDiameter - margin;
        AppWindow.Move(new PointInt32(Math.Clamp(x, work.X + margin, maxX), Math.Clamp(y, work.Y + margin, maxY)));
    }

    /// <summary>
    /// A docked ball reappears half-hidden, one never dragged returns to the initial spot, and a
    /// dragged one keeps its position, clamped into its current display.
    /// </summary>
    private void PositionForReveal()
    {
        if (_dockedEdge != DockEdge.None)
        {
            _dockExpanded = false;
            AppWindow.Move(_dockCollapsedPosition);
            return;
        }

        if (!_positionWasCustomized)
        {
            MoveToInitialPosition(_rasterizationScale);
            return;
        }
        ConstrainToCurrentDisplay();
    }

    /// <summary>
    /// Dark theme on each item keeps its text and glyph in line with the style from
    /// CreateDarkMenuStyle.
    /// </summary>
    private static MenuFlyoutItem CreateDarkMenuItem(
        string textKey,
        string glyph)
    {
        return new MenuFlyoutItem
        {
            Text = App.Localization.Get(textKey),
            Icon = new FontIcon { Glyph = glyph },
            RequestedTheme = ElementTheme.Dark
        };
    }

    private static MenuFlyoutItem CreateDarkMenuItem(
        string textKey,
        IconElement icon)
    {
        return new MenuFlyoutItem
        {
            Text = App.Localization.Get(textKey),
            Icon = icon,
            RequestedTheme = ElementTheme.Dark
        };
    }

    /// <summary>
    /// Builds a new Style per call, so each flyout gets its own instance with opaque background,
    /// foreground and border colors, a one-pixel border and a minimum width of 172.
    /// </summary>
    private static Style CreateDarkMenuStyle()
    {
        var style = new Style(typeof(MenuFlyoutPresenter));
        style.Setters.Add(new Setter(
            Control.BackgroundProperty,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(
                global::Windows.UI.Color.FromArgb(255, 18, 21, 28))));
        style.Setters.Add(new Setter(
            Control.ForegroundProperty,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(
                global::Windows.UI.Color.FromArgb(255, 242, 244, 248))));
        style.Setters.Add(new Setter(
            Control.BorderBrushProperty,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(
                global::Windows.UI.Color.FromArgb(255, 53, 59, 73))));
        style.Setters.Add(new Setter(
            Control.BorderThicknessProperty,
            new Thickness(1)));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 172d));
        return style;
    }

    /// <summary>
    /// Only the left button starts tap or drag handling; right clicks reach the ContextFlyout.
    /// Pending collapses and slides are stopped, and a collapsed docked ball jumps to its expanded
    /// spot so the drag starts from where the ball is visible.
    /// </summary>
    private void LauncherPointerPressed(
        object sender,
        Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        var properties = args.GetCurrentPoint(_launcherSurface).Properties;
        if (!properties.IsLeftButtonPressed)
        {
            return;
        }
        _edgeCollapseTimer.Stop();
        StopEdgeAnimation();
        if (_dockedEdge != DockEdge.None && !_dockExpanded)
        {
            AppWindow.Move(_dockExpandedPosition);
            _dockExpanded = true;
        }
        // Pointer capture has to succeed; otherwise _dragging stays false and the move and release
        // handlers ignore the gesture.
        _dragging = _launcherSurface.CapturePointer(args.Pointer);
        _dragMoved = false;
        _dragWindowOrigin = AppWindow.Position;
        GetCursorPos(out _dragCursorOrigin);
    }

    /// <summary>
    /// Motion under 5 px of Manhattan distance from the press counts as tap jitter; dx = 3, dy = 1
    /// gives 4 and is ignored. Once passed, _dragMoved stays set until the next press.
    /// </summary>
    private void LauncherPointerMoved(
        object sender,
        Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (!_dragging || !GetCursorPos(out POINT cursor))
        {
            return;
        }
        int dx = cursor.X - _dragCursorOrigin.X;
        int dy = cursor.Y - _dragCursorOrigin.Y;
        if (!_dragMoved && Math.Abs(dx) + Math.Abs(dy) < 5)
        {
            return;
        }
        _dragMoved = true;
        _positionWasCustomized = true;
        // Stopping the tap timer keeps a tap right after this drag from counting as a double
        // click.
        _singleTapTimer.Stop();
        AppWindow.Move(new PointInt32(
            _dragWindowOrigin.X + dx,
            _dragWindowOrigin.Y + dy));
    }

    /// <summary>
    /// A moved drag ends in snapping; a tap while the timer runs is a double click that closes the
    /// menu and restores the main window; any other tap starts the timer and queues the menu.
    /// </summary>
    private void LauncherPointerReleased(
        object sender,
        Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        _launcherSurface.ReleasePointerCapture(args.Pointer);
        if (_dragMoved)
        {
            SnapOrConstrainAfterDrag();
            return;
        }

        if (_singleTapTimer.IsEnabled)
        {
            _singleTapTimer.Stop();
            _menu.Hide();
            RalnoVikLog.Write(
                "floating-launcher",
                "double click restoring main window");
            _restoreMainWindow();
            return;
        }

        _singleTapTimer.Start();
        // The menu opens on a later dispatcher turn, after this handler returns, and is skipped if
        // the window closed first. On failure the timer is stopped so the next tap is not taken as
        // a double click.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed)
            {
                return;
            }
            try
            {
                ApplyAvailability();
                _menu.ShowAt(_launcherSurface);
                RalnoVikLog.Write(
                    "floating-launcher",
                    "shortcut menu opened immediately");
            }
            catch (Exception error)
            {
                _singleTapTimer.Stop();
                RalnoVikLog.Write(
                    "floating-launcher",
                    "shortcut menu failed: "
                        + error.GetType().Name
                        + ": "
                        + error.Message);
            }
        });
    }

    /// <summary>
    /// Entering stops a pending collapse and slides a docked ball out, unless a drag is running.
    /// </summary>
    private void LauncherPointerEntered(
        object sender,
        Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        _edgeCollapseTimer.Stop();
        if (_dockedEdge != DockEdge.None && !_dragging)
        {
            AnimateDock(true);
        }
    }

    /// <summary>
    /// Leaving starts the collapse delay, except when not docked, while dragging or while a menu is
    /// open.
    /// </summary>
    private void LauncherPointerExited(
        object sender,
        Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (_dockedEdge == DockEdge.None || _dragging || _menuOpen)
        {
            return;
        }
        ScheduleDockCollapse();
    }

    private void OnLauncherMenuOpened()
    {
        _menuOpen = true;
        _edgeCollapseTimer.Stop();
        if (_dockedEdge != DockEdge.None)
        {
            AnimateDock(true);
        }
    }

    /// <summary>
    /// The collapse is only scheduled when the cursor is already outside; otherwise the later
    /// pointer exit schedules it.
    /// </summary>
    private void OnLauncherMenuClosed()
    {
        if (_closed)
        {
            return;
        }
        _menuOpen = false;
        if (_dockedEdge != DockEdge.None && !IsCursorInsideLauncher())
        {
            ScheduleDockCollapse();
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the full delay instead of keeping the earlier deadline.
    /// </summary>
    private void ScheduleDockCollapse()
    {
        _edgeCollapseTimer.Stop();
        _edgeCollapseTimer.Start();
    }

    /// <summary>
    /// Uses the display nearest the window and clamps Y into its work area. The ball docks when
    /// either side gap is within the threshold or it sticks out past a side; the nearer side wins,
    /// and ties go left. With a 0..1920 area, 64 px ball, threshold 48 and X = 1830, the right gap
    /// is |1894 - 1920| = 26, so it docks right with expanded X 1856 and collapsed X 1888.
    /// </summary>
    private void SnapOrConstrainAfterDrag()
    {
        DisplayArea? area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
        if (area is null)
        {
            return;
        }
        var work = area.WorkArea;
        PointInt32 position = AppWindow.Position;
        int right = work.X + work.Width;
        int bottom = work.Y + work.Height;
        int edgeThreshold = Math.Max(
            EdgeSnapThreshold,
            (int)Math.Round(EdgeSnapThreshold * _rasterizationScale));
        int y = Math.Clamp(position.Y, work.Y, Math.Max(work.Y, bottom - _physicalDiameter));
        int distanceLeft = Math.Abs(position.X - work.X);
        int distanceRight = Math.Abs(position.X + _physicalDiameter - right);
        if (Math.Min(distanceLeft, distanceRight) <= edgeThreshold
            || position.X < work.X
            || position.X + _physicalDiameter > right)
        {
            _dockedEdge = distanceLeft <= distanceRight
                ? DockEdge.Left
                : DockEdge.Right;
            _dockExpandedPosition = new PointInt32(
                _dockedEdge == DockEdge.Left
                    ? work.X
                    : right - _physicalDiameter,
                y);
            // Half the diameter hangs beyond the edge, so a 64 px ball leaves 32 px visible.
            int collapsedOffset = _physicalDiameter / 2;
            _dockCollapsedPosition = new PointInt32(
                _dockedEdge == DockEdge.Left
                    ? work.X - collapsedOffset
                    : right - collapsedOffset,
                y);
            // After the drop the ball slides straight to its collapsed spot.
            AnimateDock(false);
            RalnoVikLog.Write(
                "floating-launcher",
                $"docked edge={_dockedEdge} "
                    + $"expanded={_dockExpandedPosition.X},{_dockExpandedPosition.Y} "
                    + $"collapsed={_dockCollapsedPosition.X},{_dockCollapsedPosition.Y}");
            return;
        }

        // When not docking, the ball is clamped fully inside the work area horizontally, using the
        // already clamped Y.
        _dockedEdge = DockEdge.None;
        _dockExpanded = true;
        AppWindow.Move(new PointInt32(
            Math.Clamp(
                position.X,
                work.X,
                Math.Max(work.X, right - _physicalDiameter)),
            y));
    }

    /// <summary>
    /// Math.Max keeps the clamp bounds valid even when the work area is smaller than the ball.
    /// </summary>
    private void ConstrainToCurrentDisplay()
    {
        DisplayArea? area = DisplayArea.GetFromWindowId(
            AppWindow.Id,
            DisplayAreaFallback.Nearest);
        if (area is null)
        {
            return;
        }

        var work = area.WorkArea;
        PointInt32 position = AppWindow.Position;
        AppWindow.Move(new PointInt32(
            Math.Clamp(
                position.X,
                work.X,
                Math.Max(work.X, work.X + work.Width - _physicalDiameter)),
            Math.Clamp(
                position.Y,
                work.Y,
                Math.Max(work.Y, work.Y + work.Height - _physicalDiameter))));
    }

    /// <summary>
    /// Starts a slide from the current position, so an interrupted slide continues from where the
    /// window is. _dockExpanded is set to the destination at once; when already there, only the
    /// flag is updated.
    /// </summary>
    private void AnimateDock(bool expanded)
    {
        if (_dockedEdge == DockEdge.None)
        {
            return;
        }

        PointInt32 target = expanded
            ? _dockExpandedPosition
            : _dockCollapsedPosition;
        PointInt32 current = AppWindow.Position;
        if (current.X == target.X && current.Y == target.Y)
        {
            _dockExpanded = expanded;
            return;
        }

        _edgeAnimationTimer.Stop();
        _edgeAnimationOrigin = current;
        _edgeAnimationTarget = target;
        _edgeAnimationStartedAt = Environment.TickCount64;
        _dockExpanded = expanded;
        _edgeAnimationTimer.Start();
    }

    /// <summary>
    /// Progress is elapsed time over 180 ms, clamped to 0..1, then eased with 1 - (1 - p)^3; at 90
    /// ms p = 0.5 and the window has covered 0.875 of the distance.
    /// </summary>
    private void OnEdgeAnimationTick(object? sender, object args)
    {
        double raw = (Environment.TickCount64 - _edgeAnimationStartedAt)
            / (double)EdgeAnimationDurationMilliseconds;
        double progress = Math.Clamp(raw, 0d, 1d);
        double eased = 1d - Math.Pow(1d - progress, 3d);
        AppWindow.Move(new PointInt32(
            (int)Math.Round(
                _edgeAnimationOrigin.X
                    + (_edgeAnimationTarget.X - _edgeAnimationOrigin.X)
                        * eased),
            (int)Math.Round(
                _edgeAnimationOrigin.Y
                    + (_edgeAnimationTarget.Y - _edgeAnimationOrigin.Y)
                        * eased)));
        if (progress < 1d)
        {
            return;
        }
        StopEdgeAnimation();
        // The final exact move removes rounding from the last tick. An expansion that ends with
        // the cursor already outside schedules the collapse itself.
        AppWindow.Move(_edgeAnimationTarget);
        if (_dockExpanded && !_dragging && !_menuOpen
            && !IsCursorInsideLauncher())
        {
            ScheduleDockCollapse();
        }
    }

    private void StopEdgeAnimation()
    {
        _edgeAnimationTimer.Stop();
    }

    /// <summary>
    /// Hit-tests the square window bounds, not the circle, and reports outside when the cursor
    /// position cannot be read.
    /// </summary>
    private bool IsCursorInsideLauncher()
    {
        if (!GetCursorPos(out POINT cursor))
        {
            return false;
        }
        PointInt32 position = AppWindow.Position;
        return cursor.X >= position.X
            && cursor.X < position.X + _physicalDiameter
            && cursor.Y >= position.Y
            && cursor.Y < position.Y + _physicalDiameter;
    }

    /// <summary>
    /// Requests a visible ball: it refreshes menu availability, shows the window at alpha 1 in its
    /// reveal position, and leaves the raise to 255 to the probe. If the logo has not decoded yet,
    /// ImageOpened starts the probe; each show runs a fresh three-frame probe.
    /// </summary>
    internal void ShowLauncher()
    {
        if (_closed || _artworkFailed)
        {
            return;
        }
        _showRequested = true;
        FloatingLauncherAvailability availability = ApplyAvailability();
        _prewarmRequested = true;
        SetNativeOpacity(PrewarmAlpha);
        PositionForReveal();
        AppWindow.Show(false);
        if (_artworkReady)
        {
            BeginCompositionProbe();
        }
        RalnoVikLog.Write(
            "floating-launcher",
            "show requested; artworkReady="
                + _artworkReady
                + "; virtual="
                + availability.VirtualLive
                + "; plugins="
                + availability.LivePlugins
                + "; "
                + $"games={availability.BarrageGames}; chat="
                + availability.ChatWindow);
    }

    /// <summary>
    /// Stages the window once, invisibly, so the first real show has already gone through
    /// composition; skipped after the first presentation or while a staging is pending.
    /// </summary>
    internal void Prewarm()
    {
        if (_closed || _artworkFailed)
        {
            return;
        }
        if (_artworkPresentedOnce || _prewarmRequested)
        {
            return;
        }
        _prewarmRequested = true;
        SetNativeOpacity(PrewarmAlpha);
        PositionForReveal();
        AppWindow.Show(false);
        if (_artworkReady)
        {
            BeginCompositionProbe();
        }
        RalnoVikLog.Write(
            "floating-launcher",
            "transparent on-screen prewarm requested");
    }

    /// <summary>
    /// Calls the availability callback once and collapses each shortcut item it marks unavailable;
    /// the snapshot is returned for logging.
    /// </summary>
    private FloatingLauncherAvailability ApplyAvailability()
    {
        FloatingLauncherAvailability availability = _getAvailability();
        _virtualLiveItem.Visibility = availability.VirtualLive
            ? Visibility.Visible
            : Visibility.Collapsed;
        _livePluginsItem.Visibility = availability.LivePlugins
            ? Visibility.Visible
            : Visibility.Collapsed;
        _barrageGamesItem.Visibility = availability.BarrageGames
            ? Visibility.Visible
            : Visibility.Collapsed;
        _chatWindowItem.Visibility = availability.ChatWindow
            ? Visibility.Visible
            : Visibility.Collapsed;
        return availability;
    }

    /// <summary>
    /// Clears the show request, stops slides and the collapse timer, and parks a docked ball at its
    /// collapsed spot. Before the first presentation, a pending staging keeps the window up and the
    /// probe hides it, since _showRequested is now false.
    /// </summary>
    internal void HideLauncher()
    {
        if (_closed)
        {
            return;
        }
        _showRequested = false;
        StopEdgeAnimation();
        _edgeCollapseTimer.Stop();
        if (_dockedEdge != DockEdge.None)
        {
            _dockExpanded = false;
            AppWindow.Move(_dockCollapsedPosition);
        }
        if (_prewarmRequested && !_artworkPresentedOnce)
        {
            RalnoVikLog.Write(
                "floating-launcher",
                "hide deferred until transparent prewarm completes");
            return;
        }
        AppWindow.Hide();
        RalnoVikLog.Write("floating-launcher", "hidden");
    }

    private void OnFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        ApplyWindowRegion();
    }

    /// <summary>
    /// Runs once per size: turns off DWM non-client rendering, sets the border color to none, and
    /// clips the window to an ellipse spanning the physical diameter.
    /// </summary>
    private void ApplyWindowRegion()
    {
        if (_regionApplied)
        {
            return;
        }
        _regionApplied = true;
        nint hwnd = WindowNative.GetWindowHandle(this);
        uint disableNcRendering = DwmNcRenderingDisabled;
        DwmSetWindowAttribute(
            hwnd,
            DwmwaNcRenderingPolicy,
            ref disableNcRendering,
            sizeof(uint));
        uint noBorder = DwmColorNone;
        DwmSetWindowAttribute(
            hwnd,
            DwmwaBorderColor,
            ref noBorder,
            sizeof(uint));
        nint ellipse = CreateEllipticRgn(0, 0, _physicalDiameter, _physicalDiameter);
        SetWindowRgn(hwnd, ellipse, true);
    }

    /// <summary>
    /// Side of the work area the ball is docked to.
    /// </summary>
    private enum DockEdge
    {
        None,
        Left,
        Right
    }

    /// <summary>
    /// Same layout as the Win32 POINT filled by GetCursorPos: screen coordinates in physical
    /// pixels.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
