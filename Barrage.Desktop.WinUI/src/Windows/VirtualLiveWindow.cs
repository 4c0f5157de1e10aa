/*
 * Lets the user pick a Live2D avatar, drive it from a webcam and publish it through a display
 * controller. Choosing an avatar from the catalog list or the local install points a WebView2 page
 * at its model folder. A started preview reads camera frames at about 30 per second, shows them
 * until the page reports ready, then posts small JPEG frames to the page and forwards its tracking
 * results as Update commands. Apply sends a Show command and parks the window, nearly transparent
 * and click-through, instead of closing it.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Barrage.Desktop.WinUI.Localization;
using Barrage.Desktop.Presentation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Devices.Enumeration;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Storage;
using WinRT.Interop;
using CoreWebView2WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Closing works in two modes. Ordinary close requests only park the window through
/// HandleSettingsClose, so the camera, page and published display can outlive the visible settings.
/// A real close happens only after ClosePermanently sets _allowPermanentClose, and OnClosed then
/// releases everything. The base constructor opens a persisted 1120 by 720 window that cannot be
/// maximized.
/// </summary>
public sealed class VirtualLiveWindow : ToolWindowBase
{
    /// <summary>
    /// Win32 extended-style values for the GWL_EXSTYLE index. MoveToBackground ORs the layered,
    /// transparent and no-activate bits into the saved style. The SWP flags let SetWindowPos apply
    /// a style change while keeping the window's position, size, z-order and activation.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20;
    private const long WsExLayered = 0x80000;
    private const long WsExNoActivate = 0x8000000;
    private const uint LwaAlpha = 0x2;
    private const uint SwpNoSize = 0x1;
    private const uint SwpNoMove = 0x2;
    private const uint SwpNoZOrder = 0x4;
    private const uint SwpNoActivate = 0x10;
    private const uint SwpFrameChanged = 0x20;

    /// <summary>
    /// Receives every Show, Hide and Update command this window issues; the window never reads
    /// display state back from it.
    /// </summary>
    private readonly IVirtualLiveDisplayController _controller;
    /// <summary>
    /// Built once in BuildContent and never replaced; later code only changes their contents,
    /// captions and visibility.
    /// </summary>
    private readonly Grid _libraryView = new();
    private readonly Grid _configurationView = new();
    private readonly TextBlock _libraryTitle = new();
    private readonly TextBlock _librarySubtitle = new();
    private readonly StackPanel _avatarCards = new()
        { Orientation = Orientation.Vertical, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button _backButton = new();
    private readonly TextBlock _intro = new();
    private readonly TextBlock _cameraLabel = new();
    private readonly ComboBox _cameraPicker = new();
    private readonly Button _refreshCamerasButton = new();
    /// <summary>
    /// Starts on, so the camera image is mirrored from the first frame; ApplyPreviewMirror is also
    /// called once at build time to match.
    /// </summary>
    private readonly ToggleSwitch _mirrorSwitch = new() { IsOn = true };
    private readonly TextBlock _backgroundLabel = new();
    private readonly Image _backgroundPreview = new() { Height = 120, Stretch = Stretch.UniformToFill };
    private readonly ToggleSwitch _backgroundSwitch = new();
    private readonly TextBlock _trackingTitle = new();
    private readonly TextBlock _headTrackingLabel = new();
    private readonly TextBlock _eyeTrackingLabel = new();
    private readonly TextBlock _mouthTrackingLabel = new();
    /// <summary>
    /// These ranges match the clamps in the tracking.result handler, so a tracked value always fits
    /// its slider: head -30 to 30, eyes and mouth 0 to 1.
    /// </summary>
    private readonly Slider _headTrackingSlider = new() { Minimum = -30, Maximum = 30, StepFrequency = 1 };
    private readonly Slider _eyeTrackingSlider = new() { Minimum = 0, Maximum = 1, Value = 1, StepFrequency = 0.05 };
    private readonly Slider _mouthTrackingSlider = new() { Minimum = 0, Maximum = 1, StepFrequency = 0.05 };
    private readonly TextBlock _previewTitle = new();
    private readonly TextBlock _previewMessage = new();
    private readonly Grid _previewPlaceholder = new();
    private readonly Image _cameraPreview = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// One bitmap source is reused for every preview frame; FrameReader_FrameArrived only swaps the
    /// bitmap it shows.
    /// </summary>
    private readonly SoftwareBitmapSource _previewBitmapSource = new();
    private readonly WebView2 _live2dView = new WebView2 { Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = new();
    private readonly Button _startButton = new();
    private readonly Button _applyButton = new();
    private readonly Grid _loadingOverlay = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _loadingText = new();
    /// <summary>
    /// Serializes starting and stopping the camera. StartCameraPreviewAsync holds it for the whole
    /// setup, so a stop request waits instead of disposing _mediaCapture or _frameReader while they
    /// are still being built.
    /// </summary>
    private readonly SemaphoreSlim _cameraGate = new(1, 1);
    /// <summary>
    /// Serializes avatar switches, so two quick card clicks cannot both run the teardown in
    /// PrepareAvatarSelectionAsync at once.
    /// </summary>
    private readonly SemaphoreSlim _avatarSelectionGate = new(1, 1);
    private readonly VirtualLiveAssetService _assetService = new();
    /// <summary>
    /// Empty until LoadAssetCatalogAsync succeeds; a failed load leaves the previous value in
    /// place.
    /// </summary>
    private IReadOnlyList<VirtualLiveAssetCatalogItem> _catalog = [];
    /// <summary>
    /// Set only for catalog avatars; the local install clears it and is tracked through
    /// _selectedAssetId and the legacy paths instead.
    /// </summary>
    private VirtualLiveInstalledAsset? _selectedAvatar;
    private string? _selectedAssetId;
    /// <summary>
    /// Found once by LoadLegacySelection and never changed afterwards. _modelPath and
    /// _backgroundPath hold the current selection and are overwritten whenever another avatar is
    /// chosen.
    /// </summary>
    private string? _legacyModelPath;
    private string? _legacyBackgroundPath;
    private string? _modelPath;
    private string? _backgroundPath;
    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _frameReader;
    /// <summary>
    /// Zero or one, always changed through Interlocked. It is one while a converted frame is queued
    /// or being shown on the UI thread, so at most one frame bitmap is in flight at a time.
    /// </summary>
    private int _frameUpdatePending;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last frame the camera callback accepted.
    /// DisposeCameraPreview resets it to zero, so the first frame of a new session always passes
    /// the 33 ms check.
    /// </summary>
    private long _lastPreviewFrameTimestamp;
    private bool _firstFrameShown;
    private bool _isPreviewRunning;
    private bool _previewBusy;
    private bool _isClosed;
    /// <summary>
    /// Initialized means the WebView2 environment, host mapping and handlers exist, and this stays
    /// true. Ready is set by the page's runtime.ready message and cleared before every navigation
    /// or reload, and frames and tracking values go to the page only while it is true.
    /// </summary>
    private bool _live2dInitialized;
    private bool _live2dReady;
    /// <summary>
    /// True while the avatar is published through a Show command. It blocks Apply, avatar switching
    /// and catalog reloads on ShowSettings, and it lets background toggles be sent as Update
    /// commands.
    /// </summary>
    private bool _appliedToAggregator;
    /// <summary>
    /// Set whenever a render.stop message has been posted to the page. StartCameraPreviewAsync
    /// checks it and reloads the page before the next preview.
    /// </summary>
    private bool _localRendererStopped;
    private long _lastTrackingFrameTimestamp;
    private bool _trackingFrameBusy;
    /// <summary>
    /// Raised while tracking results are copied into the sliders, so TrackingSlider_ValueChanged
    /// does not post those values back to the page.
    /// </summary>
    private bool _applyingTrackingResult;
    private bool _allowPermanentClose;
    /// <summary>
    /// True while the window is parked. The geometry and style saved on the first park are used to
    /// restore the window and to rebuild the parked style on any later park.
    /// </summary>
    private bool _backgrounded;
    /// <summary>
    /// Blocks a second settings-close request from starting another release while
    /// StopPreviewForSettingsCloseAsync is still running.
    /// </summary>
    private bool _previewClosePending;
    /// <summary>
    /// TickCount64 stamps that limit each diagnostic log line in the tracking.result handler to
    /// once per second.
    /// </summary>
    private long _lastFaceDiagnosticTimestamp;
    private long _lastArmDiagnosticTimestamp;
    private PointInt32 _visiblePosition;
    private SizeInt32 _visibleSize;
    private IntPtr _visibleExtendedStyle;

    /// <summary>
    /// Constructor order matters. The legacy lookup must precede BuildContent because
    /// BuildLibraryView reads _legacyModelPath to choose its first card. RefreshLanguage must
    /// follow BuildContent because it fills every caption and re-enables the background switch that
    /// BuildConfigurationView disabled.
    /// </summary>
    internal VirtualLiveWindow(IVirtualLiveDisplayController controller)
        : base("virtual_live.title", 1120, 720, isPersisted: true, canMaximize: false)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        LoadLegacySelection();
        BuildContent();
        App.Localization.LanguageChanged += OnLanguageChanged;
        AppWindow.Closing += OnAppWindowClosing;
        Closed += OnClosed;
        RefreshLanguage();
        // Both loads are started without awaiting; each catches its own failures and reports them
        // in the window and the log.
        _ = RefreshCamerasAsync();
        _ = LoadAssetCatalogAsync();
    }

    /// <summary>
    /// Looks for a fixed local install under the local application data folder. The model file and
    /// the background image are checked independently, so either one can be found without the
    /// other. Nothing is selected in the card list here; only the paths and the background controls
    /// are set.
    /// </summary>
    private void LoadLegacySelection()
    {
        var installDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalnoVik", "VirtualLive", "Models", "white-rattan");
        var modelPath = Path.Combine(installDirectory, "rattan", "rattan.model3.json");
        if (File.Exists(modelPath))
        {
            _legacyModelPath = modelPath;
            _modelPath = modelPath;
        }

        var backgroundPath = Path.Combine(installDirectory, "background.png");
        if (File.Exists(backgroundPath))
        {
            _legacyBackgroundPath = backgroundPath;
            _backgroundPath = backgroundPath;
            // The switch state set here is later overridden by BuildConfigurationView and then set
            // again by RefreshBackgroundState inside RefreshLanguage, so the final enabled state
            // depends only on whether the file exists.
            _backgroundPreview.Source = new BitmapImage(new Uri(backgroundPath));
            _backgroundSwitch.IsEnabled = true;
            _backgroundSwitch.IsOn = true;
            RefreshBackgroundState();
        }
    }

    /// <summary>
    /// Brings a parked window back. The saved style is restored before resize, move and activation
    /// so the window is opaque and clickable again. The catalog is reloaded only while nothing is
    /// published, which refreshes card states after installs made elsewhere.
    /// </summary>
    internal void ShowSettings()
    {
        if (_isClosed)
        {
            return;
        }

        if (_backgrounded)
        {
            RestoreVisibleWindowStyle();
            _backgrounded = false;
            AppWindow.Resize(_visibleSize);
            AppWindow.Move(_visiblePosition);
        }

        Activate();
        if (!_appliedToAggregator)
        {
            _ = LoadAssetCatalogAsync();
        }
    }

    /// <summary>
    /// Sets the flag first, so both OnAppWindowClosing and OnCloseRequested let this Close through.
    /// After OnClosed has run, _isClosed turns any further call into a no-op.
    /// </summary>
    internal void ClosePermanently()
    {
        if (_isClosed)
        {
            return;
        }

        _allowPermanentClose = true;
        Close();
    }

    /// <summary>
    /// Called when the published display is removed elsewhere. Clearing the applied flag re-enables
    /// Apply and avatar switching, and the default StopCameraPreviewAsync also sends a Hide
    /// command.
    /// </summary>
    internal async Task ResetAfterAggregatorRemovalAsync()
    {
        if (_isClosed)
        {
            return;
        }
        _appliedToAggregator = false;
        await StopCameraPreviewAsync();
        _live2dView.Visibility = Visibility.Collapsed;
        _previewPlaceholder.Visibility = Visibility.Visible;
        _status.Text = App.Localization.Get("virtual_live.status.removed_from_aggregator");
        RefreshPreviewControls();
    }

    /// <summary>
    /// Title-bar and system close requests reach this handler. It cancels the close and parks the
    /// window unless a permanent close is under way.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_allowPermanentClose || _isClosed)
        {
            return;
        }

        args.Cancel = true;
        HandleSettingsClose();
    }

    /// <summary>
    /// Same rule as OnAppWindowClosing for closes requested through the base window. Only a
    /// permanent close, or a window already closed, goes on to the base behaviour.
    /// </summary>
    protected override void OnCloseRequested()
    {
        if (_allowPermanentClose || _isClosed)
        {
            base.OnCloseRequested();
            return;
        }

        HandleSettingsClose();
    }

    /// <summary>
    /// A published avatar keeps its camera and renderer, so the window is only parked. An
    /// unpublished preview is parked at once and then torn down in the background. While that
    /// teardown is pending, further close requests return here without doing anything.
    /// </summary>
    private void HandleSettingsClose()
    {
        if (_appliedToAggregator)
        {
            MoveToBackground();
            return;
        }

        if (_previewClosePending)
        {
            return;
        }

        _previewClosePending = true;
        MoveToBackground();
        _ = StopPreviewForSettingsCloseAsync();
    }

    /// <summary>
    /// Posts render.stop after the camera is released and marks the renderer stopped, so the next
    /// Start reloads the page. Failures are only logged, and the pending flag is always cleared in
    /// finally so a later close can run again.
    /// </summary>
    private async Task StopPreviewForSettingsCloseAsync()
    {
        try
        {
            await StopCameraPreviewAsync();
            _live2dView.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"runtime.render.stop\"}");
            _localRendererStopped = true;
            _live2dView.Visibility = Visibility.Collapsed;
            _loadingOverlay.Visibility = Visibility.Collapsed;
            _previewPlaceholder.Visibility = Visibility.Visible;
            RalnoVikLog.Write("virtual-live", "local preview closed; camera and renderer released");
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("virtual-live", $"local preview close ignored: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            _previewClosePending = false;
        }
    }

    /// <summary>
    /// Saves position, size and extended style only on the first park. A repeat park would
    /// otherwise save the already transparent style as the visible one. The window is then kept at
    /// its visible geometry, made layered, click-through and non-activating, and set to alpha 1 of
    /// 255. It stays shown rather than hidden.
    /// </summary>
    private void MoveToBackground()
    {
        if (!_backgrounded)
        {
            _visiblePosition = AppWindow.Position;
            _visibleSize = AppWindow.Size;
            _visibleExtendedStyle = GetWindowLongPtr(WindowNative.GetWindowHandle(this), GwlExStyle);
            _backgrounded = true;
        }

        DetachFromMainWindow();
        AppWindow.Resize(_visibleSize);
        AppWindow.Move(_visiblePosition);
        var hwnd = WindowNative.GetWindowHandle(this);
        // Builds the parked style from the saved visible style each time, so repeated parks do not
        // pile bits onto the current style.
        var style = _visibleExtendedStyle.ToInt64() | WsExLayered | WsExTransparent | WsExNoActivate;
        SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(style));
        SetLayeredWindowAttributes(hwnd, 0, 1, LwaAlpha);
        // SWP_FRAMECHANGED makes the changed extended style take effect; the other flags keep the
        // window where it is and leave activation alone.
        SetWindowPos(hwnd, 0, 0, 0, 0, 0,
            SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
        RalnoVikLog.Write("virtual-live", "settings parked; camera and Live2D session kept alive");
    }

    /// <summary>
    /// Undoes MoveToBackground in reverse: full opacity first, then the exact saved extended style,
    /// then a frame refresh. Call it only after a park has filled _visibleExtendedStyle.
    /// </summary>
    private void RestoreVisibleWindowStyle()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        SetLayeredWindowAttributes(hwnd, 0, 255, LwaAlpha);
        SetWindowLongPtr(hwnd, GwlExStyle, _visibleExtendedStyle);
        SetWindowPos(hwnd, 0, 0, 0, 0, 0,
            SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    /// <summary>
    /// Looks up a brush from the application resources by key. The cast requires the resource to be
    /// a Brush.
    /// </summary>
    private Brush ResourceBrush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Two columns: a fixed 300-pixel library column on the left and the configuration view filling
    /// the rest.
    /// </summary>
    private void BuildContent()
    {
        BuildLibraryView();
        BuildConfigurationView();

        var root = new Grid { ColumnSpacing = 0 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(_libraryView);
        Grid.SetColumn(_configurationView, 1);
        root.Children.Add(_configurationView);
        ContentHost.Children.Add(root);
    }

    /// <summary>
    /// A header row sized to its content above a star row for the scrolling card list. Until the
    /// catalog arrives, the list shows either the local-install card or a loading message.
    /// </summary>
    private void BuildLibraryView()
    {
        _libraryView.Padding = new Thickness(16);
        _libraryView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _libraryView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _libraryTitle.FontSize = 20;
        _libraryTitle.FontWeight = FontWeights.SemiBold;
        _librarySubtitle.Foreground = ResourceBrush("RalnoVikTextSecondaryBrush");
        _librarySubtitle.FontSize = 13;
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(_libraryTitle);
        header.Children.Add(_librarySubtitle);
        _libraryView.Children.Add(header);

        _avatarCards.Margin = new Thickness(0);

        if (!string.IsNullOrWhiteSpace(_legacyModelPath))
        {
            _avatarCards.Children.Add(CreateLegacyAvatarCard());
        }
        else
        {
            _avatarCards.Children.Add(CreateCatalogMessage("正在加载虚拟形象…"));
        }

        // Horizontal scrolling is disabled so the stretched cards take the column width instead of
        // growing sideways.
        var avatarScroll = new ScrollViewer
        {
            Content = _avatarCards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(avatarScroll, 1);

        _libraryView.Children.Add(avatarScroll);
    }

    /// <summary>
    /// The cover image is looked up two folders above the model file, that is in the install
    /// folder. For example, a model at install\rattan\rattan.model3.json gives install\cover.jpg.
    /// Without that file an icon is shown. The card is highlighted when the local-install id is the
    /// current selection.
    /// </summary>
    private Border CreateLegacyAvatarCard()
    {
        var directory = Path.GetDirectoryName(Path.GetDirectoryName(_legacyModelPath!))!;
        var coverPath = Path.Combine(directory, "cover.jpg");
        UIElement cover = File.Exists(coverPath)
            ? new Image { Source = new BitmapImage(new Uri(coverPath)), Stretch = Stretch.UniformToFill }
            : new FontIcon
            {
                Glyph = "\uE714",
                FontSize = 36,
                Foreground = ResourceBrush("RalnoVikTextSecondaryBrush")
            };

        var action = new Button { Content = "配置", MinWidth = 76, Height = 36, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(10) };
        action.Click += async (_, _) => await OpenLegacyAvatarAsync();
        return CreateAvatarPluginCard("白藤", "工具已安装", cover, action,
            string.Equals(_selectedAssetId, "white-rattan", StringComparison.Ordinal));
    }

    /// <summary>
    /// Re-checks that the model file still exists, then asks PrepareAvatarSelectionAsync for
    /// permission, which may refuse while another avatar is published. Unlike the catalog path, it
    /// leaves the background switch's on state as it is and updates the preview image only when the
    /// legacy background exists.
    /// </summary>
    private async Task OpenLegacyAvatarAsync()
    {
        if (string.IsNullOrWhiteSpace(_legacyModelPath) || !File.Exists(_legacyModelPath))
        {
            return;
        }

        if (!await PrepareAvatarSelectionAsync("white-rattan"))
        {
            return;
        }

        _selectedAvatar = null;
        _selectedAssetId = "white-rattan";
        _modelPath = _legacyModelPath;
        _backgroundPath = _legacyBackgroundPath;
        if (!string.IsNullOrWhiteSpace(_backgroundPath) && File.Exists(_backgroundPath))
        {
            _backgroundPreview.Source = new BitmapImage(new Uri(_backgroundPath));
            _backgroundSwitch.IsEnabled = true;
            RefreshBackgroundState();
        }
        // The controller learns the model and camera before the page loads, then the cards are
        // rebuilt so the highlight moves to this avatar.
        await UpdateLocalConfigurationAsync();
        RefreshReadiness();
        RenderAssetCards();
        _loadingOverlay.Visibility = Visibility.Visible;
        _loadingText.Text = App.Localization.Get("virtual_live.preview.loading");
        await EnsureLive2DRuntimeAsync();
        // NavigateToSelectedModel has just cleared _live2dReady whenever a navigation started, so
        // in that case the overlay is hidden later by the runtime.ready message rather than here.
        if (_live2dReady)
        {
            _loadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Left: a 250-pixel scrolling column of settings cards, status text and the Start and Apply
    /// buttons. Right: the preview card. Its second row stacks the placeholder, camera image,
    /// WebView and loading overlay in that order, and later children draw on top, so the overlay
    /// covers the WebView.
    /// </summary>
    private void BuildConfigurationView()
    {
        var root = new Grid { Padding = new Thickness(16), ColumnSpacing = 16 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var stack = new StackPanel { Spacing = 12 };
        _backButton.HorizontalAlignment = HorizontalAlignment.Left;
        _backButton.MinHeight = 36;
        _backButton.AccessKey = "B";
        _backButton.Click += async (_, _) => await ShowLibraryAsync();
        // The back button starts collapsed; it stops the preview through ShowLibraryAsync if made
        // visible.
        _backButton.Visibility = Visibility.Collapsed;
        stack.Children.Add(_backButton);
        _intro.Foreground = ResourceBrush("RalnoVikTextSecondaryBrush");
        _intro.FontSize = 13;
        _intro.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_intro);

        var cameraCard = CreateCard();
        var cameraStack = new StackPanel { Spacing = 8 };
        _cameraLabel.Foreground = ResourceBrush("RalnoVikTextPrimaryBrush");
        _cameraLabel.FontWeight = FontWeights.SemiBold;
        _cameraPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
        _cameraPicker.MinHeight = 40;
        _cameraPicker.SelectionChanged += CameraPicker_SelectionChanged;
        _refreshCamerasButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _refreshCamerasButton.MinHeight = 40;
        _refreshCamerasButton.AccessKey = "R";
        _refreshCamerasButton.Click += async (_, _) => await RefreshCamerasAsync();
        _mirrorSwitch.Toggled += (_, _) => ApplyPreviewMirror();
        cameraStack.Children.Add(_cameraLabel);
        cameraStack.Children.Add(_cameraPicker);
        cameraStack.Children.Add(_refreshCamerasButton);
        cameraStack.Children.Add(_mirrorSwitch);
        cameraCard.Child = cameraStack;
        stack.Children.Add(cameraCard);

        var backgroundCard = CreateCard();
        var backgroundStack = new StackPanel { Spacing = 10 };
        _backgroundLabel.FontWeight = FontWeights.SemiBold;
        backgroundStack.Children.Add(_backgroundLabel);
        backgroundStack.Children.Add(new Border
        {
            Height = 96,
            CornerRadius = new CornerRadius(8),
            Child = _backgroundPreview
        });
        // Disabled at build time; RefreshBackgroundState enables it only when a background file
        // exists.
        _backgroundSwitch.IsEnabled = false;
        _backgroundSwitch.Toggled += BackgroundSwitch_Toggled;
        backgroundStack.Children.Add(_backgroundSwitch);
        backgroundCard.Child = backgroundStack;
        stack.Children.Add(backgroundCard);

        var trackingControlsCard = CreateCard();
        var trackingStack = new StackPanel { Spacing = 4 };
        _trackingTitle.FontWeight = FontWeights.SemiBold;
        trackingStack.Children.Add(_trackingTitle);
        AddTrackingControl(trackingStack, _headTrackingLabel, _headTrackingSlider);
        AddTrackingControl(trackingStack, _eyeTrackingLabel, _eyeTrackingSlider);
        AddTrackingControl(trackingStack, _mouthTrackingLabel, _mouthTrackingSlider);
        // All three sliders share one handler, which posts all current values together.
        _headTrackingSlider.ValueChanged += TrackingSlider_ValueChanged;
        _eyeTrackingSlider.ValueChanged += TrackingSlider_ValueChanged;
        _mouthTrackingSlider.ValueChanged += TrackingSlider_ValueChanged;
        trackingControlsCard.Child = trackingStack;
        stack.Children.Add(trackingControlsCard);

        _status.Foreground = ResourceBrush("RalnoVikTextSecondaryBrush");
        _status.FontSize = 12;
        _status.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_status);

        _startButton.MinHeight = 44;
        _startButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Stays disabled until RefreshPreviewControls sees a selected camera or a running preview.
        _startButton.IsEnabled = false;
        _startButton.AccessKey = "S";
        _startButton.Click += StartButton_Click;
        stack.Children.Add(_startButton);

        _applyButton.MinHeight = 44;
        _applyButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Enabled only once a preview is running, the page is ready and nothing is published yet;
        // see RefreshPreviewControls.
        _applyButton.IsEnabled = false;
        _applyButton.Click += ApplyButton_Click;
        stack.Children.Add(_applyButton);

        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var previewCard = CreateCard();
        previewCard.Margin = new Thickness(0);
        var previewGrid = new Grid { MinHeight = 500 };
        previewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _previewTitle.Foreground = ResourceBrush("RalnoVikTextPrimaryBrush");
        _previewTitle.FontSize = 16;
        _previewTitle.FontWeight = FontWeights.SemiBold;
        previewGrid.Children.Add(_previewTitle);

        var placeholderStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 360,
            Spacing = 12
        };
        placeholderStack.Children.Add(new FontIcon
        {
            Glyph = "\uE714",
            FontSize = 48,
            Foreground = ResourceBrush("RalnoVikTextSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        _previewMessage.Foreground = ResourceBrush("RalnoVikTextSecondaryBrush");
        _previewMessage.TextAlignment = TextAlignment.Center;
        _previewMessage.TextWrapping = TextWrapping.Wrap;
        placeholderStack.Children.Add(_previewMessage);
        _previewPlaceholder.Children.Add(placeholderStack);
        Grid.SetRow(_previewPlaceholder, 1);
        previewGrid.Children.Add(_previewPlaceholder);

        // Hidden until the first camera frame arrives, and hidden again once the page is ready and
        // draws the avatar instead.
        _cameraPreview.Visibility = Visibility.Collapsed;
        Grid.SetRow(_cameraPreview, 1);
        previewGrid.Children.Add(_cameraPreview);
        Grid.SetRow(_live2dView, 1);
        previewGrid.Children.Add(_live2dView);

        var loadingStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12
        };
        loadingStack.Children.Add(new ProgressRing { IsActive = true, Width = 42, Height = 42 });
        _loadingText.TextAlignment = TextAlignment.Center;
        loadingStack.Children.Add(_loadingText);
        _loadingOverlay.Background = ResourceBrush("RalnoVikGlassStrongBrush");
        _loadingOverlay.Children.Add(loadingStack);
        Grid.SetRow(_loadingOverlay, 1);
        // Added last so it draws above the WebView while a model loads or Apply runs.
        previewGrid.Children.Add(_loadingOverlay);

        ApplyPreviewMirror();
        previewCard.Child = previewGrid;
        Grid.SetColumn(previewCard, 1);
        root.Children.Add(previewCard);
        _configurationView.Children.Add(root);
    }

    /// <summary>
    /// Puts a small caption above a stretched slider in the given panel; called once per tracking
    /// slider.
    /// </summary>
    private static void AddTrackingControl(StackPanel container, TextBlock label, Slider slider)
    {
        label.Margin = new Thickness(0, 4, 0, 0);
        label.FontSize = 12;
        slider.HorizontalAlignment = HorizontalAlignment.Stretch;
        container.Children.Add(label);
        container.Children.Add(slider);
    }

    /// <summary>
    /// Returns a new Border on every call, because a UI element can have only one parent.
    /// </summary>
    private Border CreateCard() => new()
    {
        Background = ResourceBrush("RalnoVikGlassStrongBrush"),
        BorderBrush = ResourceBrush("RalnoVikStrokeBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16)
    };

    /// <summary>
    /// On success the list is rebuilt from the new catalog. On failure the list falls back to the
    /// local-install card if one exists, otherwise to a network error message, and the exception is
    /// logged.
    /// </summary>
    private async Task LoadAssetCatalogAsync()
    {
        try
        {
            _catalog = await _assetService.GetCatalogAsync();
            RenderAssetCards();
        }
        catch (Exception exception)
        {
            _avatarCards.Children.Clear();
            if (!string.IsNullOrWhiteSpace(_legacyModelPath))
            {
                _avatarCards.Children.Add(CreateLegacyAvatarCard());
            }
            else
            {
                _avatarCards.Children.Add(CreateCatalogMessage("虚拟形象加载失败，请检查网络后重新打开。"));
            }
            RalnoVikLog.Write("virtual-live", $"asset catalog failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private TextBlock CreateCatalogMessage(string message)
    {
        return new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ResourceBrush("RalnoVikTextSecondaryBrush"),
            FontSize = 13
        };
    }

    /// <summary>
    /// Rebuilds every card from scratch, so highlights and button captions always reflect the
    /// current selection and install state. Only items of type avatar become cards. The
    /// local-install card is added only when the catalog has no item with the same id, compared
    /// ignoring case. An empty result shows a no-avatars message.
    /// </summary>
    private void RenderAssetCards()
    {
        _avatarCards.Children.Clear();
        foreach (var item in _catalog.Where(static item => item.Type == "avatar"))
        {
            _avatarCards.Children.Add(CreateAssetCard(item));
        }

        if (!string.IsNullOrWhiteSpace(_legacyModelPath) && !_catalog.Any(item => string.Equals(item.Id, "white-rattan", StringComparison.OrdinalIgnoreCase)))
        {
            _avatarCards.Children.Add(CreateLegacyAvatarCard());
        }

        if (_avatarCards.Children.Count == 0)
        {
            _avatarCards.Children.Add(CreateCatalogMessage("暂无可用虚拟形象。"));
        }
    }

    /// <summary>
    /// Picks one of three card states. An item with broken core references is treated as a local
    /// asset needing an update and is never reported as installed. An installed item shows the
    /// configure caption. Otherwise the card offers an update when a local asset exists and a
    /// download when none does.
    /// </summary>
    private Border CreateAssetCard(VirtualLiveAssetCatalogItem item)
    {
        var brokenCoreReferences = _assetService.HasBrokenCoreReferences(item);
        var installed = brokenCoreReferences ? null : _assetService.GetInstalled(item);
        var hasLocalAsset = brokenCoreReferences || (installed is null && _assetService.HasLocalAsset(item));
        UIElement cover;
        // RenderAssetCards passes only avatar items, so from that caller the first glyph is always
        // used.
        if (string.IsNullOrWhiteSpace(item.CoverUrl))
        {
            cover = new FontIcon
            {
                Glyph = item.Type == "avatar" ? "\uE714" : "\uEB9F",
                FontSize = 30,
                Foreground = ResourceBrush("RalnoVikTextSecondaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            // new Uri requires an absolute URI; malformed cover text throws UriFormatException out
            // of RenderAssetCards.
            cover = new Image
            {
                Source = new BitmapImage(new Uri(item.CoverUrl)),
                Stretch = Stretch.UniformToFill
            };
        }

        var action = new Button
        {
            Content = installed is not null ? "配置" : hasLocalAsset ? "更新" : "下载",
            MinWidth = 76,
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(10),
            Tag = item
        };
        action.Click += async (_, _) => await SelectOrInstallAssetAsync(item, action);

        return CreateAvatarPluginCard(item.Name,
            installed is not null ? "工具已安装" : hasLocalAsset ? "发现资源更新" : "工具尚未安装",
            cover,
            action,
            string.Equals(_selectedAssetId, item.Id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Cards are 224 pixels tall, made of a 150-pixel cover row and a 74-pixel row for the name,
    /// the status and the action button. A selected card uses the accent brushes and a 2-pixel
    /// border.
    /// </summary>
    private Border CreateAvatarPluginCard(string name, string status, UIElement cover, Button action, bool selected)
    {
        var card = new Border
        {
            Height = 224,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = ResourceBrush(selected ? "RalnoVikAccentSoftBrush" : "RalnoVikGlassStrongBrush"),
            BorderBrush = ResourceBrush(selected ? "RalnoVikAccentBrush" : "RalnoVikStrokeBrush"),
            BorderThickness = new Thickness(selected ? 2 : 1),
            CornerRadius = new CornerRadius(12)
        };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });

        var coverFrame = new Border
        {
            Margin = new Thickness(8, 8, 8, 0),
            CornerRadius = new CornerRadius(9),
            Child = cover
        };
        root.Children.Add(coverFrame);

        var bottom = new Grid { Padding = new Thickness(12, 8, 10, 9) };
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResourceBrush("RalnoVikTextPrimaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = status,
            FontSize = 12,
            Foreground = ResourceBrush("RalnoVikTextSecondaryBrush")
        });
        bottom.Children.Add(text);

        action.VerticalAlignment = VerticalAlignment.Center;
        action.MinHeight = 36;
        action.Height = 36;
        Grid.SetColumn(action, 1);
        bottom.Children.Add(action);

        Grid.SetRow(bottom, 1);
        root.Children.Add(bottom);
        card.Child = root;
        return card;
    }

    /// <summary>
    /// The button is disabled for the whole operation and re-enabled in finally. When the item is
    /// not installed yet, it is downloaded and the cards are rebuilt, and the method returns
    /// without selecting anything, so configuring takes a second click. When it is already
    /// installed, an avatar goes through PrepareAvatarSelectionAsync and is then selected and
    /// opened.
    /// </summary>
    private async Task SelectOrInstallAssetAsync(VirtualLiveAssetCatalogItem item, Button action)
    {
        action.IsEnabled = false;
        try
        {
            var installed = _assetService.GetInstalled(item);
            var completedTransfer = installed is null;
            if (installed is null)
            {
                action.Content = "下载中 0%";
                var installCompleted = false;
                // Progress<T> posts reports to the UI context, so one can arrive after
                // InstallAsync returns; installCompleted makes such late reports ignored. Values
                // are capped at 99, so 42.4 shows 42 and 100 shows 99, never a finished figure.
                var progress = new Progress<double>(value =>
                {
                    if (!installCompleted)
                    {
                        action.Content = $"下载中 {Math.Min(value, 99):0}%";
                    }
                });
                installed = await _assetService.InstallAsync(item, progress);
                installCompleted = true;
            }

            action.Content = "配置";
            // RenderAssetCards replaces this card, so the button disabled above is no longer on
            // screen after this return.
            if (completedTransfer)
            {
                RenderAssetCards();
                return;
            }

            // Installed items of other types are not selected; the method ends with the caption
            // updated.
            if (item.Type == "avatar")
            {
                if (!await PrepareAvatarSelectionAsync(item.Id))
                {
                    return;
                }
                _selectedAvatar = installed;
                _selectedAssetId = item.Id;
                _modelPath = installed.EntryPath;
                _backgroundPath = installed.BackgroundPath;
                // Catalog selection turns the background on by default, unlike the local-install
                // path.
                _backgroundPreview.Source = new BitmapImage(new Uri(installed.BackgroundPath));
                _backgroundSwitch.IsEnabled = true;
                _backgroundSwitch.IsOn = true;
                RefreshBackgroundState();
                RenderAssetCards();
                await OpenSelectedAvatarAsync();
            }
        }
        catch (Exception exception)
        {
            action.Content = "重试";
            _status.Text = exception.Message;
            RalnoVikLog.Write("virtual-live", $"asset install failed id={item.Id}: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            action.IsEnabled = true;
        }
    }

    /// <summary>
    /// Does nothing unless a catalog avatar is selected and its entry file exists. It then repeats
    /// the local-install open sequence: send the configuration, refresh status, show the overlay,
    /// and load the model into the page.
    /// </summary>
    private async Task OpenSelectedAvatarAsync()
    {
        if (_selectedAvatar is null || !File.Exists(_selectedAvatar.EntryPath))
        {
            return;
        }
        _modelPath = _selectedAvatar.EntryPath;
        await UpdateLocalConfigurationAsync();
        RefreshReadiness();
        _loadingOverlay.Visibility = Visibility.Visible;
        _loadingText.Text = App.Localization.Get("virtual_live.preview.loading");
        await EnsureLive2DRuntimeAsync();
        if (_live2dReady)
        {
            _loadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Releases the camera with a Hide command, asks the page to stop rendering, and shows the
    /// placeholder.
    /// </summary>
    private async Task ShowLibraryAsync()
    {
        await StopCameraPreviewAsync();
        _live2dView.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"runtime.render.stop\"}");
        _live2dView.Visibility = Visibility.Collapsed;
        _previewPlaceholder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Decides whether a switch to assetId may go ahead. While an avatar is published, a different
    /// id is refused with a status message. For example, with avatar a published, a click on b
    /// returns false and a click on a returns true. Re-picking the current id returns true without
    /// teardown; any other id releases the camera and renderer first, so the next Start reloads the
    /// page.
    /// </summary>
    private async Task<bool> PrepareAvatarSelectionAsync(string assetId)
    {
        await _avatarSelectionGate.WaitAsync();
        try
        {
            if (_appliedToAggregator && !string.Equals(_selectedAssetId, assetId, StringComparison.Ordinal))
            {
                _status.Text = "当前形象正在聚合窗口中使用，请先在聚合窗口关闭后再切换。";
                return false;
            }

            if (string.Equals(_selectedAssetId, assetId, StringComparison.Ordinal))
            {
                return true;
            }

            // Release camera and renderer before loading a different avatar.
            await StopCameraPreviewAsync();
            _live2dView.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"runtime.render.stop\"}");
            _live2dView.Visibility = Visibility.Collapsed;
            _loadingOverlay.Visibility = Visibility.Collapsed;
            _previewPlaceholder.Visibility = Visibility.Visible;
            _live2dReady = false;
            _localRendererStopped = true;
            return true;
        }
        finally
        {
            _avatarSelectionGate.Release();
        }
    }

    private async Task RefreshCamerasAsync()
    {
        // A published avatar stays on the shared view; only the local preview is stopped.
        await StopCameraPreviewAsync(hideAppliedDisplay: !_appliedToAggregator);
        _refreshCamerasButton.IsEnabled = false;
        _cameraPicker.IsEnabled = false;
        // After Clear the selected index is -1, so setting index 0 below raises SelectionChanged,
        // and CameraPicker_SelectionChanged sends the new camera id to the controller.
        _cameraPicker.Items.Clear();
        _cameraPicker.PlaceholderText = App.Localization.Get("virtual_live.camera.loading");

        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            foreach (var device in devices)
            {
                // CameraOption.ToString returns the device name, which is what the ComboBox shows.
                _cameraPicker.Items.Add(new CameraOption(device.Id, device.Name));
            }

            // The first device found is selected automatically; an empty result leaves the
            // placeholder text as the only hint.
            if (_cameraPicker.Items.Count > 0)
            {
                _cameraPicker.SelectedIndex = 0;
            }
            else
            {
                _cameraPicker.PlaceholderText = App.Localization.Get("virtual_live.camera.empty");
            }
        }
        catch (Exception exception)
        {
            _cameraPicker.PlaceholderText = App.Localization.Get("virtual_live.camera.failed");
            RalnoVikLog.Write("virtual-live", $"camera enumeration failed: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            // Both controls are re-enabled and the status refreshed even when enumeration fails.
            _refreshCamerasButton.IsEnabled = true;
            _cameraPicker.IsEnabled = true;
            RefreshReadiness();
        }
    }

    /// <summary>
    /// A running capture stays bound to the old device id, so it is stopped and the user must press
    /// Start again. The controller is then updated with the current model and camera.
    /// </summary>
    private async void CameraPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isPreviewRunning)
        {
            await StopCameraPreviewAsync();
        }
        await UpdateLocalConfigurationAsync();
        RefreshReadiness();
    }

    /// <summary>
    /// One button toggles the preview: it stops a running preview and otherwise starts one.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isPreviewRunning)
        {
            await StopCameraPreviewAsync();
            return;
        }

        await StartCameraPreviewAsync();
    }

    /// <summary>
    /// The guard repeats the conditions under which Apply is enabled, so a stale click does
    /// nothing. The background is sent only when its file exists, and it is turned on only when the
    /// switch is also on.
    /// </summary>
    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isPreviewRunning || !_live2dReady || _appliedToAggregator)
        {
            return;
        }

        _loadingOverlay.Visibility = Visibility.Visible;
        _loadingText.Text = App.Localization.Get("virtual_live.apply.loading");
        _applyButton.IsEnabled = false;
        var hasBackground = !string.IsNullOrWhiteSpace(_backgroundPath) && File.Exists(_backgroundPath);
        var backgroundEnabled = hasBackground && _backgroundSwitch.IsOn;
        RalnoVikLog.Write(
            "virtual-live",
            $"apply model={_modelPath ?? "-"} backgroundEnabled={backgroundEnabled} background={_backgroundPath ?? "-"}");
        // The selected camera is captured before the await, so the command uses the selection at
        // click time.
        var selectedCamera = _cameraPicker.SelectedItem as CameraOption;
        try
        {
            await _controller.ExecuteAsync(new VirtualLiveDisplayCommand(
                VirtualLiveDisplayCommandKind.Show,
                _modelPath,
                selectedCamera?.Id,
                MotionMappingJson: LoadMotionMappingJson(_modelPath),
                UseBackground: backgroundEnabled,
                BackgroundPath: hasBackground ? _backgroundPath : null,
                CameraName: selectedCamera?.Name));
        }
        catch (Exception exception)
        {
            // The apply did not complete: the preview keeps running and Apply can be pressed again.
            _loadingOverlay.Visibility = Visibility.Collapsed;
            _status.Text = exception.Message;
            RefreshPreviewControls();
            RalnoVikLog.Write("virtual-live", $"apply failed: {exception.GetType().Name}: {exception.Message}");
            return;
        }
        // Once Show succeeds, the local camera is released without sending Hide, because Hide
        // would take down the display just published. The local renderer is stopped as well, and
        // the window parks.
        await StopCameraPreviewAsync(hideAppliedDisplay: false);
        _live2dView.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"runtime.render.stop\"}");
        _localRendererStopped = true;
        _live2dView.Visibility = Visibility.Collapsed;
        _appliedToAggregator = true;
        _loadingOverlay.Visibility = Visibility.Collapsed;
        _status.Text = App.Localization.Get("virtual_live.apply.applied");
        RefreshPreviewControls();
        MoveToBackground();
    }

    /// <summary>
    /// Acts only while an avatar is published; before that, Apply reads the switch itself. Setting
    /// IsOn in code during avatar selection also reaches this handler, and the guard covers that
    /// case. Controller failures are only logged.
    /// </summary>
    private async void BackgroundSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_appliedToAggregator)
        {
            return;
        }
        var hasBackground = !string.IsNullOrWhiteSpace(_backgroundPath) && File.Exists(_backgroundPath);
        var enabled = hasBackground && _backgroundSwitch.IsOn;
        try
        {
            await _controller.ExecuteAsync(new VirtualLiveDisplayCommand(
                VirtualLiveDisplayCommandKind.Update,
                UseBackground: enabled,
                BackgroundPath: hasBackground ? _backgroundPath : null));
            RalnoVikLog.Write("virtual-live", $"background toggled enabled={enabled}");
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("virtual-live", $"background toggle failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Loads the model into the page, reloads the page if its renderer was stopped, and then sets
    /// up the camera under the gate. The reload also clears _appliedToAggregator, so a preview
    /// started after publishing allows Apply again.
    /// </summary>
    private async Task StartCameraPreviewAsync()
    {
        if (_cameraPicker.SelectedItem is not CameraOption selectedCamera || _isClosed)
        {
            return;
        }
        await EnsureLive2DRuntimeAsync();
        if (_localRendererStopped && _live2dView.CoreWebView2 is not null)
        {
            _live2dReady = false;
            _localRendererStopped = false;
            _appliedToAggregator = false;
            _loadingOverlay.Visibility = Visibility.Visible;
            _loadingText.Text = App.Localization.Get("virtual_live.preview.loading");
            _live2dView.Visibility = Visibility.Visible;
            _live2dView.CoreWebView2.Reload();
        }

        // The gate is taken after the page setup. _isClosed is checked again because the window
        // may have closed during the awaits above.
        await _cameraGate.WaitAsync();
        try
        {
            if (_isClosed)
            {
                return;
            }
            _previewBusy = true;
            RefreshPreviewControls();
            _status.Text = App.Localization.Get("virtual_live.preview.starting");
            // Drops any earlier session first. The default argument also sends a Hide command.
            DisposeCameraPreview();

            var (mediaCapture, sharingMode) = await InitializeCameraAsync(selectedCamera);
            _mediaCapture = mediaCapture;

            foreach (var source in mediaCapture.FrameSources.Values)
            {
                RalnoVikLog.Write("virtual-live", $"camera source: id={source.Info.Id}, stream={source.Info.MediaStreamType}, kind={source.Info.SourceKind}");
            }

            var sources = mediaCapture.FrameSources.Values
                .Where(source => source.Info.SourceKind == MediaFrameSourceKind.Color);

            // Only color sources are used; within them the preview stream comes first.
            var frameSource = sources
                .OrderBy(source => source.Info.MediaStreamType == MediaStreamType.VideoPreview ? 0 : 1)
                .FirstOrDefault();
            // Without a color source there is nothing to preview, so the capture is released
            // before the throw, and the catch below shows the failure.
            if (frameSource is null)
            {
                _mediaCapture.Failed -= MediaCapture_Failed;
                _mediaCapture.Dispose();
                throw new InvalidOperationException("The selected camera has no color preview stream.");
            }

            RalnoVikLog.Write("virtual-live",
                $"camera selected: source={frameSource.Info.Id}, stream={frameSource.Info.MediaStreamType}, kind={frameSource.Info.SourceKind}");

            var supportedFormats = frameSource.SupportedFormats
                .Where(format => format.VideoFormat is not null)
                .ToList();
            foreach (var format in supportedFormats)
            {
                var videoFormat = format.VideoFormat!;
                // A zero denominator is logged as 0 fps rather than dividing by zero.
                var framesPerSecond = format.FrameRate.Denominator == 0
                    ? 0
                    : (double)format.FrameRate.Numerator / format.FrameRate.Denominator;
                RalnoVikLog.Write("virtual-live", $"camera format: subtype={format.Subtype}, size={videoFormat.Width}x{videoFormat.Height}, fps={framesPerSecond:0.##}");
            }

            // A format is set only with exclusive control; a shared read-only session keeps
            // whatever format the camera already uses.
            if (sharingMode == MediaCaptureSharingMode.ExclusiveControl && supportedFormats.Count > 0)
            {
                // Formats of at least 640x360 come first, then the smallest pixel area, then the
                // frame rate closest to 30. For example, among 1280x720@30, 640x480@30, 320x240@30
                // and 640x360@15, the first key drops 320x240 and the smallest area wins, so
                // 640x360@15 is chosen; frame rate only breaks ties of equal area.
                var selectedFormat = supportedFormats
                    .OrderBy(format => format.VideoFormat!.Width >= 640 && format.VideoFormat.Height >= 360 ? 0 : 1)
                    .ThenBy(format => (long)format.VideoFormat!.Width * format.VideoFormat.Height)
                    .ThenBy(format => Math.Abs((format.FrameRate.Denominator == 0
                        ? 0
                        : (double)format.FrameRate.Numerator / format.FrameRate.Denominator) - 30))
                    .First();
                await frameSource.SetFormatAsync(selectedFormat);
                RalnoVikLog.Write(
                    "virtual-live",
                    $"camera format selected: subtype={selectedFormat.Subtype}, size={selectedFormat.VideoFormat!.Width}x{selectedFormat.VideoFormat.Height}");
            }

            // The reader is subscribed before StartAsync so the first frames are not missed. Any
            // start status other than Success is turned into an exception handled below.
            _frameReader = await mediaCapture.CreateFrameReaderAsync(frameSource);
            // One frame at a time is sufficient for preview.
            _frameReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            _frameReader.FrameArrived += FrameReader_FrameArrived;
            var readerStatus = await _frameReader.StartAsync();
            if (readerStatus != MediaFrameReaderStartStatus.Success)
            {
                throw new InvalidOperationException($"Camera frame reader failed to start: {readerStatus}.");
            }

            // The controller is told to Hide, not Show, so a preview start never publishes to the
            // shared view. Publishing happens only through ApplyButton_Click.
            _isPreviewRunning = true;
            // Preview starts locally only. Apply publishes the display to the aggregator.
            await _controller.ExecuteAsync(new VirtualLiveDisplayCommand(
                VirtualLiveDisplayCommandKind.Hide,
                _modelPath,
                selectedCamera.Id));
            // Sent once the reader is running, so the page starts tracking from the frames that
            // follow.
            _live2dView.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"tracking.calibrate\"}");
            _status.Text = App.Localization.Get("virtual_live.preview.waiting_for_frame");
            RalnoVikLog.Write("virtual-live", $"camera frame reader started: device={selectedCamera.Name}, source={frameSource.Info.Id}, stream={frameSource.Info.MediaStreamType}, kind={frameSource.Info.SourceKind}");
        }
        catch (UnauthorizedAccessException exception)
        {
            // A denied camera permission gets its own message. Other failures show the generic
            // failure text followed by the exception message.
            DisposeCameraPreview();
            _status.Text = App.Localization.Get("virtual_live.preview.permission_denied");
            RalnoVikLog.Write("virtual-live", $"camera permission denied: {exception.Message}");
        }
        catch (Exception exception)
        {
            DisposeCameraPreview();
            _status.Text = App.Localization.Get("virtual_live.preview.failed") + $" ({exception.Message})";
            RalnoVikLog.Write("virtual-live", $"camera preview failed: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            // Always runs, so the buttons are re-enabled and the gate released whatever happened
            // above.
            _previewBusy = false;
            RefreshPreviewControls();
            _cameraGate.Release();
        }
    }
    /// <summary>
    /// Needs the bundled runtime page under the app folder and an existing model file; otherwise it
    /// shows the missing-runtime status and returns without touching _live2dReady. Once
    /// initialized, later calls only navigate to the current model. The first call also creates the
    /// WebView2 environment, maps the runtime folder to a virtual host and attaches the page
    /// handlers exactly once.
    /// </summary>
    private async Task EnsureLive2DRuntimeAsync()
    {
        if (_isClosed)
        {
            return;
        }

        var runtimeFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "VirtualLive", "CubismRuntime");
        if (!File.Exists(Path.Combine(runtimeFolder, "index.html")) ||
            string.IsNullOrWhiteSpace(_modelPath) ||
            !File.Exists(_modelPath))
        {
            _status.Text = App.Localization.Get("virtual_live.runtime.missing");
            return;
        }

        try
        {
            if (_live2dInitialized && _live2dView.CoreWebView2 is not null)
            {
                NavigateToSelectedModel();
                return;
            }

            var runtimeDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalnoVik",
                "VirtualLive",
                "WebView2");
            // These Chromium switches turn off timer throttling and background or occlusion
            // throttling, so the page keeps running while the window is parked.
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments =
                    "--disable-background-timer-throttling " +
                    "--disable-backgrounding-occluded-windows " +
                    "--disable-renderer-backgrounding " +
                    "--disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling,IntensiveWakeUpThrottling_ForegroundOnly"
            };
            // A null browser folder uses the installed WebView2 runtime; the user data folder sits
            // under local application data.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null,
                runtimeDataFolder,
                options);
            await _live2dView.EnsureCoreWebView2Async(environment);

            var runtime = _live2dView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 runtime did not initialize.");
            runtime.Settings.AreDevToolsEnabled = false;
            runtime.Settings.AreDefaultContextMenusEnabled = false;
            runtime.SetVirtualHostNameToFolderMapping(
                "ralnovik-live2d.local",
                runtimeFolder,
                CoreWebView2HostResourceAccessKind.Allow);
            runtime.WebMessageReceived += Live2D_WebMessageReceived;
            runtime.NavigationCompleted += Live2D_NavigationCompleted;
            _live2dInitialized = true;
            NavigateToSelectedModel();
        }
        catch (Exception exception)
        {
            _status.Text = App.Localization.Get("virtual_live.runtime.failed") + $" ({exception.Message})";
            RalnoVikLog.Write("virtual-live", $"Cubism runtime initialization failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Maps the model's folder to a second virtual host and loads the runtime page with the model
    /// name in the query. The name is the file name minus its last 12 characters, the length of
    /// .model3.json, so rattan.model3.json gives rattan; other file names are cut by 12 characters
    /// too. Readiness is cleared first, because only a new runtime.ready message may set it again.
    /// </summary>
    private void NavigateToSelectedModel()
    {
        if (_live2dView.CoreWebView2 is null || string.IsNullOrWhiteSpace(_modelPath))
        {
            return;
        }

        var modelFolder = Path.GetDirectoryName(_modelPath)!;
        var modelFileName = Path.GetFileName(_modelPath);
        var modelName = modelFileName[..^".model3.json".Length];
        _live2dReady = false;
        _live2dView.Visibility = Visibility.Visible;
        _live2dView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "ralnovik-model.local",
            modelFolder,
            CoreWebView2HostResourceAccessKind.Allow);
        _live2dView.CoreWebView2.Navigate(
            $"https://ralnovik-live2d.local/index.html?flat=1&model={Uri.EscapeDataString(modelName)}");
    }

    /// <summary>
    /// Dispatches page messages by their type field; unknown types are ignored. Every step runs
    /// inside one try, so malformed JSON, or a field that is not a number where GetDouble expects
    /// one, drops the whole message and logs it.
    /// </summary>
    private void Live2D_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            var messageType = typeElement.GetString();
            if (messageType == "runtime.ready")
            {
                // From here on, tracking frames go to the page and the camera image is hidden
                // behind the drawn avatar. The current slider values are posted so the model
                // starts from them.
                _live2dReady = true;
                _loadingOverlay.Visibility = Visibility.Collapsed;
                _previewPlaceholder.Visibility = Visibility.Collapsed;
                _cameraPreview.Visibility = Visibility.Collapsed;
                PostTrackingValues();
                RefreshPreviewControls();
                RalnoVikLog.Write("virtual-live", $"Cubism runtime ready; model load requested path={_modelPath ?? "-"}");
            }
            else if (messageType == "tracking.applied")
            {
                _status.Text = App.Localization.Get("virtual_live.tracking.applied");
            }
            else if (messageType == "tracking.ready")
            {
                _status.Text = App.Localization.Get("virtual_live.tracking.ready");
                RalnoVikLog.Write("virtual-live", "MediaPipe face tracking ready");
            }
            else if (messageType == "tracking.result")
            {
                if (document.RootElement.TryGetProperty("payload", out var payload))
                {
                    // Arm values are logged at most once a second. Missing arm fields are logged
                    // as 0, and the log notes whether a motion mapping file exists.
                    if (payload.TryGetProperty("armLeftUpper", out var armLeftUpper) &&
                        Environment.TickCount64 - _lastArmDiagnosticTimestamp >= 1000)
                    {
                        _lastArmDiagnosticTimestamp = Environment.TickCount64;
                        RalnoVikLog.Write(
                            "virtual-live-diagnostic",
                            $"arms LU={armLeftUpper.GetDouble():0.000} " +
                            $"LL={(payload.TryGetProperty("armLeftLower", out var armLeftLower) ? armLeftLower.GetDouble() : 0):0.000} " +
                            $"RU={(payload.TryGetProperty("armRightUpper", out var armRightUpper) ? armRightUpper.GetDouble() : 0):0.000} " +
                            $"RL={(payload.TryGetProperty("armRightLower", out var armRightLower) ? armRightLower.GetDouble() : 0):0.000} " +
                            $"mapping={LoadMotionMappingJson(_modelPath) is not null}");
                    }
                    var ticks = Environment.TickCount64;
                    if (ticks - _lastFaceDiagnosticTimestamp >= 1000)
                    {
                        _lastFaceDiagnosticTimestamp = ticks;
                        var tongueRaw = payload.TryGetProperty("tongueOutRaw", out var raw) ? raw.GetDouble() : 0;
                        var tongue = payload.TryGetProperty("tongueOut", out var triggered) ? triggered.GetDouble() : 0;
                        var blendshapeTop = payload.TryGetProperty("blendshapeTop", out var top) ? top.GetString() : string.Empty;
                        RalnoVikLog.Write("virtual-live-diagnostic",
                            $"tongueRaw={tongueRaw:0.0000}, tongueTriggered={tongue:0.0}, top={blendshapeTop}");
                    }
                    // Clamped values go through the sliders with echo suppression on. The Update
                    // command below then sends the clamped slider values for head, eyes and mouth;
                    // for example, an angleX of 42.7 is sent as 30.
                    _applyingTrackingResult = true;
                    try
                    {
                        if (payload.TryGetProperty("angleX", out var angleX))
                        {
                            _headTrackingSlider.Value = Math.Clamp(angleX.GetDouble(), -30, 30);
                        }
                        if (payload.TryGetProperty("eyeOpen", out var eyeOpen))
                        {
                            _eyeTrackingSlider.Value = Math.Clamp(eyeOpen.GetDouble(), 0, 1);
                        }
                        if (payload.TryGetProperty("mouthOpen", out var mouthOpen))
                        {
                            _mouthTrackingSlider.Value = Math.Clamp(mouthOpen.GetDouble(), 0, 1);
                        }
                    }
                    finally
                    {
                        _applyingTrackingResult = false;
                    }

                    // Sent without awaiting, once per result. Every payload field that is absent
                    // is passed as null, apart from the three slider-backed values, which are
                    // always present.
                    _ = _controller.ExecuteAsync(new VirtualLiveDisplayCommand(
                        VirtualLiveDisplayCommandKind.Update,
                        AngleX: _headTrackingSlider.Value,
                        AngleY: payload.TryGetProperty("angleY", out var headYaw) ? headYaw.GetDouble() : null,
                        AngleZ: payload.TryGetProperty("angleZ", out var headRoll) ? headRoll.GetDouble() : null,
                        EyeOpen: _eyeTrackingSlider.Value,
                        EyeLeftOpen: payload.TryGetProperty("eyeLeftOpen", out var eyeLeftOpen) ? eyeLeftOpen.GetDouble() : null,
                        EyeRightOpen: payload.TryGetProperty("eyeRightOpen", out var eyeRightOpen) ? eyeRightOpen.GetDouble() : null,
                        EyeBallX: payload.TryGetProperty("eyeBallX", out var eyeBallX) ? eyeBallX.GetDouble() : null,
                        EyeBallY: payload.TryGetProperty("eyeBallY", out var eyeBallY) ? eyeBallY.GetDouble() : null,
                        EyeSmileLeft: payload.TryGetProperty("eyeSmileLeft", out var eyeSmileLeft) ? eyeSmileLeft.GetDouble() : null,
                        EyeSmileRight: payload.TryGetProperty("eyeSmileRight", out var eyeSmileRight) ? eyeSmileRight.GetDouble() : null,
                        BrowLeftY: payload.TryGetProperty("browLeftY", out var browLeftY) ? browLeftY.GetDouble() : null,
                        BrowRightY: payload.TryGetProperty("browRightY", out var browRightY) ? browRightY.GetDouble() : null,
                        MouthOpen: _mouthTrackingSlider.Value,
                        MouthForm: payload.TryGetProperty("mouthForm", out var mouthForm) ? mouthForm.GetDouble() : null,
                        MouthFunnel: payload.TryGetProperty("mouthFunnel", out var mouthFunnel) ? mouthFunnel.GetDouble() : null,
                        MouthPress: payload.TryGetProperty("mouthPress", out var mouthPress) ? mouthPress.GetDouble() : null,
                        MouthX: payload.TryGetProperty("mouthX", out var mouthX) ? mouthX.GetDouble() : null,
                        MouthShrug: payload.TryGetProperty("mouthShrug", out var mouthShrug) ? mouthShrug.GetDouble() : null,
                        MouthPuckerWiden: payload.TryGetProperty("mouthPuckerWiden", out var mouthPuckerWiden) ? mouthPuckerWiden.GetDouble() : null,
                        CheekPuff: payload.TryGetProperty("cheekPuff", out var cheekPuff) ? cheekPuff.GetDouble() : null,
                        TongueOut: payload.TryGetProperty("tongueOut", out var tongueOut) ? tongueOut.GetDouble() : null,
                        BodyAngleX: payload.TryGetProperty("bodyAngleX", out var bodyAngleX) ? bodyAngleX.GetDouble() : null,
                        BodyAngleY: payload.TryGetProperty("bodyAngleY", out var bodyAngleY) ? bodyAngleY.GetDouble() : null,
                        BodyAngleZ: payload.TryGetProperty("bodyAngleZ", out var bodyAngleZ) ? bodyAngleZ.GetDouble() : null,
                        ArmLeftUpper: payload.TryGetProperty("armLeftUpper", out var armLeftUpperValue) ? armLeftUpperValue.GetDouble() : null,
                        ArmLeftLower: payload.TryGetProperty("armLeftLower", out var armLeftLowerValue) ? armLeftLowerValue.GetDouble() : null,
                        ArmLeftWrist: payload.TryGetProperty("armLeftWrist", out var armLeftWrist) ? armLeftWrist.GetDouble() : null,
                        ArmRightUpper: payload.TryGetProperty("armRightUpper", out var armRightUpperValue) ? armRightUpperValue.GetDouble() : null,
                        ArmRightLower: payload.TryGetProperty("armRightLower", out var armRightLowerValue) ? armRightLowerValue.GetDouble() : null,
                        ArmRightWrist: payload.TryGetProperty("armRightWrist", out var armRightWrist) ? armRightWrist.GetDouble() : null));
                }
            }
            else if (messageType == "arm.debug")
            {
                if (document.RootElement.TryGetProperty("payload", out var payload))
                {
                    RalnoVikLog.Write("virtual-live-arm-runtime", payload.GetRawText());
                }
            }
            else if (messageType == "tracking.failed")
            {
                _status.Text = App.Localization.Get("virtual_live.tracking.failed");
                RalnoVikLog.Write("virtual-live", $"MediaPipe face tracking failed: {document.RootElement}");
            }
            else if (messageType == "runtime.error")
            {
                RalnoVikLog.Write("virtual-live-runtime", document.RootElement.GetRawText());
            }
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("virtual-live", $"Cubism runtime message failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Successful navigations need nothing here, because readiness is reported by the page's own
    /// runtime.ready message. Failures show the WebView2 error status.
    /// </summary>
    private void Live2D_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            return;
        }

        _status.Text = App.Localization.Get("virtual_live.runtime.failed") + $" ({e.WebErrorStatus})";
        RalnoVikLog.Write("virtual-live", $"Cubism runtime navigation failed: {e.WebErrorStatus}");
    }

    /// <summary>
    /// Only user changes are posted to the page; changes made while copying tracking results are
    /// skipped, so the page's own output is not sent back to it.
    /// </summary>
    private void TrackingSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (!_applyingTrackingResult)
        {
            PostTrackingValues();
        }
    }

    /// <summary>
    /// Sends the three slider values, a fixed faceDetected of 0 and the model's motion mapping,
    /// once the page is ready. The mapping is raw JSON text, so it is serialized as a JSON string
    /// rather than a nested object. The file is read again on each call.
    /// </summary>
    private void PostTrackingValues()
    {
        if (!_live2dReady || _live2dView.CoreWebView2 is null)
        {
            return;
        }

        var message = JsonSerializer.Serialize(new
        {
            type = "tracking.update",
            payload = new
            {
                headAngle = _headTrackingSlider.Value,
                faceDetected = 0,
                eyeOpen = _eyeTrackingSlider.Value,
                mouthOpen = _mouthTrackingSlider.Value,
                motionMapping = LoadMotionMappingJson(_modelPath)
            }
        });
        _live2dView.CoreWebView2.PostWebMessageAsJson(message);
    }

    /// <summary>
    /// Tries exclusive control first and shared read-only second. Permission errors are rethrown at
    /// once without the shared attempt. If both modes fail, one exception carries both messages.
    /// CPU memory preference lets frames come with a SoftwareBitmap, which FrameReader_FrameArrived
    /// reads.
    /// </summary>
    private async Task<(MediaCapture Capture, MediaCaptureSharingMode SharingMode)> InitializeCameraAsync(CameraOption camera)
    {
        Exception? exclusiveException = null;

        // Exclusive access prevents other apps from opening the camera until the preview is
        // closed. If Windows has not yet released another client, retry in shared mode.
        foreach (var sharingMode in new[] { MediaCaptureSharingMode.ExclusiveControl, MediaCaptureSharingMode.SharedReadOnly })
        {
            var mediaCapture = new MediaCapture();
            mediaCapture.Failed += MediaCapture_Failed;
            try
            {
                await mediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = camera.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    SharingMode = sharingMode,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                });

                RalnoVikLog.Write("virtual-live", $"camera initialized: device={camera.Name}, sharing={sharingMode}");
                return (mediaCapture, sharingMode);
            }
            catch (UnauthorizedAccessException)
            {
                mediaCapture.Failed -= MediaCapture_Failed;
                mediaCapture.Dispose();
                throw;
            }
            catch (Exception exception)
            {
                mediaCapture.Failed -= MediaCapture_Failed;
                mediaCapture.Dispose();

                if (sharingMode == MediaCaptureSharingMode.ExclusiveControl)
                {
                    exclusiveException = exception;
                    RalnoVikLog.Write("virtual-live",
                        $"exclusive camera initialization failed; retrying shared: {exception.GetType().Name}: {exception.Message}");
                    continue;
                }

                throw new InvalidOperationException(
                    $"Exclusive mode: {exclusiveException?.Message}; shared mode: {exception.Message}",
                    exception);
            }
        }

        // Both passes of the loop either return or throw, so this line only keeps every path
        // ending in a return or a throw.
        throw new InvalidOperationException("Camera initialization did not return a capture session.");
    }

    /// <summary>
    /// Gated teardown. hideAppliedDisplay false is used where the published display must survive,
    /// such as after Apply or while refreshing the camera list during publishing. After close the
    /// status is not refreshed.
    /// </summary>
    private async Task StopCameraPreviewAsync(bool hideAppliedDisplay = true)
    {
        await _cameraGate.WaitAsync();
        try
        {
            DisposeCameraPreview(hideAppliedDisplay);
            if (!_isClosed)
            {
                RefreshReadiness();
            }
        }
        finally
        {
            _cameraGate.Release();
        }
    }

    /// <summary>
    /// Called under the camera gate by the start and stop paths, and without it from OnClosed. The
    /// frame handler is removed before the reader is disposed, so no callback runs against a dead
    /// reader. The counters are reset so the next session starts clean, and _isPreviewRunning is
    /// cleared before the optional Hide.
    /// </summary>
    private void DisposeCameraPreview(bool hideAppliedDisplay = true)
    {
        if (_frameReader is not null)
        {
            _frameReader.FrameArrived -= FrameReader_FrameArrived;
            _frameReader.Dispose();
            _frameReader = null;
        }

        _cameraPreview.Source = null;
        _cameraPreview.Visibility = Visibility.Collapsed;
        _previewPlaceholder.Visibility = Visibility.Visible;
        Interlocked.Exchange(ref _frameUpdatePending, 0);
        Interlocked.Exchange(ref _lastPreviewFrameTimestamp, 0);
        Interlocked.Exchange(ref _lastTrackingFrameTimestamp, 0);
        _trackingFrameBusy = false;
        _firstFrameShown = false;

        if (_mediaCapture is not null)
        {
            _mediaCapture.Failed -= MediaCapture_Failed;
            _mediaCapture.Dispose();
            _mediaCapture = null;
        }

        _isPreviewRunning = false;

        // The Hide command is sent fire-and-forget, so a controller failure here is not observed.
        if (hideAppliedDisplay)
        {
            _ = _controller.ExecuteAsync(new VirtualLiveDisplayCommand(VirtualLiveDisplayCommandKind.Hide));
        }
    }
    /// <summary>
    /// Runs on the capture thread, not the UI thread. A frame is taken only when at least 33 ms
    /// have passed and this callback wins the CompareExchange. For example, with the last frame at
    /// 1000 ms, a frame at 1020 is skipped and one at 1034 is accepted. An accepted frame is still
    /// dropped when the previous one has not finished on the UI thread.
    /// </summary>
    private void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Sample locally at about 30 fps.
        var timestamp = Environment.TickCount64;
        var previous = Interlocked.Read(ref _lastPreviewFrameTimestamp);
        if (timestamp - previous < 33 || Interlocked.CompareExchange(ref _lastPreviewFrameTimestamp, timestamp, previous) != previous)
        {
            return;
        }

        // The frame reference is disposed when the method returns, so the bitmap is copied or
        // converted into a bitmap this method owns.
        using var reference = sender.TryAcquireLatestFrame();
        var softwareBitmap = reference?.VideoMediaFrame?.SoftwareBitmap;
        if (softwareBitmap is null || Interlocked.Exchange(ref _frameUpdatePending, 1) != 0)
        {
            return;
        }

        SoftwareBitmap displayBitmap;
        try
        {
            // SoftwareBitmapSource takes only Bgra8 with premultiplied alpha, so other formats are
            // converted; a matching frame is just copied.
            displayBitmap = softwareBitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8 &&
                            softwareBitmap.BitmapAlphaMode == BitmapAlphaMode.Premultiplied
                ? SoftwareBitmap.Copy(softwareBitmap)
                : SoftwareBitmap.Convert(softwareBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }
        catch (Exception exception)
        {
            // A failed conversion clears the pending flag, so later frames are not blocked.
            Interlocked.Exchange(ref _frameUpdatePending, 0);
            RalnoVikLog.Write("virtual-live", $"camera frame conversion failed: {exception.GetType().Name}: {exception.Message}");
            return;
        }

        // The UI callback owns displayBitmap and disposes it in finally. If the enqueue is
        // refused, the bitmap is disposed and the flag cleared right here instead.
        if (!DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    // Teardown may have happened while the frame waited in the queue; such a frame
                    // is discarded and still disposed in finally.
                    if (_isClosed || !_isPreviewRunning)
                    {
                        return;
                    }

                    await SendTrackingFrameAsync(displayBitmap);
                    if (!_live2dReady)
                    {
                        // The camera image is shown only until the page is ready; after that,
                        // frames are used only for tracking.
                        await _previewBitmapSource.SetBitmapAsync(displayBitmap);
                        _cameraPreview.Source = _previewBitmapSource;
                    }

                    if (!_firstFrameShown)
                    {
                        _firstFrameShown = true;
                        // First-frame handling runs once per session and switches from the
                        // placeholder to the running status.
                        _cameraPreview.Visibility = _live2dReady ? Visibility.Collapsed : Visibility.Visible;
                        _previewPlaceholder.Visibility = Visibility.Collapsed;
                        _status.Text = App.Localization.Get("virtual_live.preview.running");
                    }
                }
                catch (Exception exception)
                {
                    RalnoVikLog.Write("virtual-live", $"camera frame display failed: {exception.GetType().Name}: {exception.Message}");
                }
                finally
                {
                    displayBitmap.Dispose();
                    Interlocked.Exchange(ref _frameUpdatePending, 0);
                }
            }))
        {
            displayBitmap.Dispose();
            Interlocked.Exchange(ref _frameUpdatePending, 0);
        }
    }

    /// <summary>
    /// Runs on the UI thread. It skips frames while the page is not ready or a previous encode is
    /// still running, and applies its own 33 ms limit. The bitmap is scaled to 320 pixels wide with
    /// the aspect ratio kept, so 1280x720 gives 320x180. A zero width or height counts as 1. The
    /// JPEG travels as a base64 data URL with its tick stamp.
    /// </summary>
    private async Task SendTrackingFrameAsync(SoftwareBitmap bitmap)
    {
        if (!_live2dReady || _trackingFrameBusy || _live2dView.CoreWebView2 is null)
        {
            return;
        }

        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastTrackingFrameTimestamp) < 33)
        {
            return;
        }
        Interlocked.Exchange(ref _lastTrackingFrameTimestamp, now);
        _trackingFrameBusy = true;
        try
        {
            // Downsample before encoding to keep tracking cost low.
            using var memoryStream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, memoryStream);
            // The Max(1, ...) guards keep the scale division and target height away from zero.
            var sourceWidth = Math.Max(1, bitmap.PixelWidth);
            var sourceHeight = Math.Max(1, bitmap.PixelHeight);
            encoder.BitmapTransform.ScaledWidth = 320;
            encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, Math.Round(sourceHeight * 320.0 / sourceWidth));
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();

            // checked throws instead of wrapping if the encoded stream were larger than an int can
            // hold.
            var jpegBytes = new byte[checked((int)memoryStream.Size)];
            using var reader = new DataReader(memoryStream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)memoryStream.Size);
            reader.ReadBytes(jpegBytes);
            var message = JsonSerializer.Serialize(new
            {
                type = "face.frame",
                payload = new
                {
                    dataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(jpegBytes),
                    timestamp = now
                }
            });

            _live2dView.CoreWebView2.PostWebMessageAsJson(message);
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("virtual-live", $"face tracking frame failed: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            _trackingFrameBusy = false;
        }
    }

    /// <summary>
    /// Raised off the UI thread, so the teardown is queued to the dispatcher. It does nothing if
    /// the window has closed by then, and it stops with Hide.
    /// </summary>
    private void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs error)
    {
        _ = DispatcherQueue.TryEnqueue(async () =>
        {
            if (_isClosed)
            {
                return;
            }

            await StopCameraPreviewAsync();
            _status.Text = App.Localization.Get("virtual_live.preview.failed");
            RalnoVikLog.Write("virtual-live", $"camera runtime failure 0x{error.Code:X8}: {error.Message}");
        });
    }

    /// <summary>
    /// Flips only the camera image horizontally around its center; frames sent for tracking and the
    /// WebView are not mirrored.
    /// </summary>
    private void ApplyPreviewMirror()
    {
        _cameraPreview.RenderTransformOrigin = new Point(0.5, 0.5);
        _cameraPreview.RenderTransform = new ScaleTransform { ScaleX = _mirrorSwitch.IsOn ? -1 : 1 };
    }

    /// <summary>
    /// Sends the current model path and camera id as an Update. AsTask turns the ExecuteAsync
    /// result into a Task for callers that await it.
    /// </summary>
    private Task UpdateLocalConfigurationAsync() => _controller.ExecuteAsync(new VirtualLiveDisplayCommand(
        VirtualLiveDisplayCommandKind.Update,
        _modelPath,
        (_cameraPicker.SelectedItem as CameraOption)?.Id)).AsTask();

    /// <summary>
    /// Reads ralnovik.motion.json next to the model on every call, with no caching. It returns the
    /// raw text only when the root is a JSON object; a missing file, another root kind, or an IO,
    /// access or JSON error gives null, and errors are logged.
    /// </summary>
    private static string? LoadMotionMappingJson(string? modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return null;
        }
        var mappingPath = Path.Combine(Path.GetDirectoryName(modelPath)!, "ralnovik.motion.json");
        if (!File.Exists(mappingPath))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(mappingPath));
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.GetRawText()
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            RalnoVikLog.Write("virtual-live", $"motion mapping ignored: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Status priority: a running preview first, then a prompt to pick a camera, then the ready
    /// text. Any error text in the status line is overwritten.
    /// </summary>
    private void RefreshReadiness()
    {
        _status.Text = _isPreviewRunning
            ? App.Localization.Get("virtual_live.preview.running")
            : _cameraPicker.SelectedItem is null
                ? App.Localization.Get("virtual_live.status.select_camera")
                : App.Localization.Get("virtual_live.status.ready_next_stage");
        RefreshPreviewControls();
    }

    /// <summary>
    /// Start shows Stop while a preview runs and is enabled when not busy and either running or a
    /// camera is selected. Apply needs not busy, running, ready and unpublished. The camera
    /// controls lock while a start is in progress. The Start caption is also copied into the
    /// automation name so screen readers follow the toggle.
    /// </summary>
    private void RefreshPreviewControls()
    {
        _startButton.Content = App.Localization.Get(_isPreviewRunning ? "virtual_live.preview.stop" : "virtual_live.preview.start");
        _startButton.IsEnabled = !_previewBusy && (_isPreviewRunning || _cameraPicker.SelectedItem is not null);
        _applyButton.Content = App.Localization.Get(_appliedToAggregator ? "virtual_live.apply.applied_button" : "virtual_live.apply.button");
        _applyButton.IsEnabled = !_previewBusy && _isPreviewRunning && _live2dReady && !_appliedToAggregator;
        _cameraPicker.IsEnabled = !_previewBusy;
        _refreshCamerasButton.IsEnabled = !_previewBusy;
        _startButton.SetValue(AutomationProperties.NameProperty, _startButton.Content);
    }

    /// <summary>
    /// Resets every localized text; because it ends in RefreshReadiness, a language change also
    /// replaces the current status message.
    /// </summary>
    private void RefreshLanguage()
    {
        _libraryTitle.Text = App.Localization.Get("virtual_live.library.title");
        _librarySubtitle.Text = App.Localization.Get("virtual_live.library.subtitle");
        _backButton.Content = App.Localization.Get("virtual_live.library.back");
        _backButton.SetValue(AutomationProperties.NameProperty, _backButton.Content);
        _intro.Text = App.Localization.Get("virtual_live.intro");
        _cameraLabel.Text = App.Localization.Get("virtual_live.camera.title");
        _refreshCamerasButton.Content = App.Localization.Get("virtual_live.camera.refresh");
        _refreshCamerasButton.SetValue(AutomationProperties.NameProperty, _refreshCamerasButton.Content);
        _mirrorSwitch.Header = App.Localization.Get("virtual_live.camera.mirror");
        _backgroundLabel.Text = App.Localization.Get("virtual_live.background.title");
        RefreshBackgroundState();
        _trackingTitle.Text = App.Localization.Get("virtual_live.tracking.title");
        _headTrackingLabel.Text = App.Localization.Get("virtual_live.tracking.head");
        _eyeTrackingLabel.Text = App.Localization.Get("virtual_live.tracking.eyes");
        _mouthTrackingLabel.Text = App.Localization.Get("virtual_live.tracking.mouth");
        _previewTitle.Text = App.Localization.Get("virtual_live.preview.title");
        _previewMessage.Text = App.Localization.Get("virtual_live.preview.placeholder");
        _loadingText.Text = App.Localization.Get("virtual_live.preview.loading");
        RefreshReadiness();
    }

    /// <summary>
    /// Enables the switch only when the background file exists and swaps the header to match; the
    /// switch's on state is left unchanged.
    /// </summary>
    private void RefreshBackgroundState()
    {
        var hasBackground = !string.IsNullOrWhiteSpace(_backgroundPath) && File.Exists(_backgroundPath);
        _backgroundSwitch.IsEnabled = hasBackground;
        _backgroundSwitch.Header = App.Localization.Get(hasBackground
            ? "virtual_live.background.enable"
            : "virtual_live.background.missing");
    }

    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e) => RefreshLanguage();

    /// <summary>
    /// _isClosed is set first, so queued frame callbacks, failure handlers and pending starts bail
    /// out. Event handlers are removed before the camera is released, which also sends Hide, and
    /// before the WebView is closed and the asset service disposed.
    /// </summary>
    private void OnClosed(object sender, WindowEventArgs e)
    {
        _isClosed = true;
        AppWindow.Closing -= OnAppWindowClosing;
        App.Localization.LanguageChanged -= OnLanguageChanged;
        DisposeCameraPreview();
        if (_live2dView.CoreWebView2 is not null)
        {
            _live2dView.CoreWebView2.WebMessageReceived -= Live2D_WebMessageReceived;
            _live2dView.CoreWebView2.NavigationCompleted -= Live2D_NavigationCompleted;
        }
        _live2dView.Close();
        _assetService.Dispose();
    }

    /// <summary>
    /// Win32 imports used only by the park and restore logic.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr newValue);

    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// A picker entry holding a camera device id and display name; ToString gives the name shown in
    /// the ComboBox.
    /// </summary>
    private sealed record CameraOption(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}
