/*
 * Hosts a checkout page in an embedded WebView2 inside a tool window and keeps it to one fixed
 * origin. The constructor builds the web view, places a status panel over it, and starts
 * InitializeAsync. InitializeAsync prepares a browser data folder, asks the auth client for a
 * wallet ticket, checks the returned checkout URL and navigates to it with the current UI language
 * attached. The navigation, new-window and web-message handlers each compare the origin with
 * RechargePage before acting. The status panel shows loading or failure text and is hidden once a
 * page from that origin loads, while _closed and _lifetime stop async work that finishes after
 * OnClosed has torn everything down.
 */
using System.Reflection;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.Presentation.Localization;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;

namespace Barrage.Desktop.WinUI.Windows;

public sealed class RechargeWindow : ToolWindowBase
{
    /// <summary>
    /// Only the scheme, host and port of this URI are used, because IsRechargeOrigin compares just
    /// those parts and never looks at the path.
    /// </summary>
    private static readonly Uri RechargePage = new("https://pay.checkout.example/");
    private readonly string _accessToken;
    private readonly AuthApiClient _auth;
    private readonly WebView2 _webView;
    private readonly TextBlock _status;
    private readonly Border _statusSurface;
    /// <summary>
    /// Records whether the status panel holds the failure text rather than the loading text, so
    /// OnLanguageChanged can re-localize the right string.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Set by OnClosed and checked after each await, since the window may close while
    /// initialization is suspended.
    /// </summary>
    private bool _closed;
    private readonly CancellationTokenSource _lifetime = new();

    public RechargeWindow(string accessToken) : base("recharge.title", 720, 680)
    {
        _accessToken = accessToken;
        _auth = new AuthApiClient(new AuthSessionStore().GetOrCreateClientId(), typeof(RechargeWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0", companionBaseUrl: GetCompanionAuthBaseUrl());
        _webView = new WebView2
        {
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _status = new TextBlock
        {
            Text = App.Localization.Get("recharge.loading"),
            Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 200, 205, 216)),
            FontSize = 14,
            TextWrapping = TextWrapping.WrapWholeWords,
            TextAlignment = TextAlignment.Left,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _statusSurface = new Border
        {
            MinWidth = 300,
            MaxWidth = 500,
            Padding = new Thickness(28, 24, 28, 24),
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(242, 22, 26, 34)),
            BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 56, 64, 80)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _status
        };
        ContentHost.FlowDirection = FlowDirection.LeftToRight;
        ContentHost.Children.Add(_webView);
        // Added after the web view so the status panel draws on top of it, and it starts out
        // visible with the loading text.
        ContentHost.Children.Add(_statusSurface);
        App.Localization.LanguageChanged += OnLanguageChanged;
        Closed += OnClosed;
        // Not awaited, so the constructor returns while initialization runs; InitializeAsync
        // catches its own exceptions.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        RalnoVikLog.Write("recharge", "window initialization started");
        try
        {
            var userDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "RechargeWebView2");
            Directory.CreateDirectory(userDataFolder);
            // A dedicated user data folder keeps this view's cookies and storage apart from other
            // WebView2 instances.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions());
            await _webView.EnsureCoreWebView2Async(environment);
            if (_closed) return;
            RalnoVikLog.Write("recharge", "WebView2 environment initialized");

            var core = _webView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // The handlers are attached before the first Navigate, so the checkout navigation
            // itself goes through the origin filter.
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            var ticket = await _auth.CreateCompanionGameWalletTicketAsync(_accessToken, _lifetime.Token);
            if (_closed) return;
            RalnoVikLog.Write("recharge", "launch ticket created");
            // The ticket URL must be absolute and on the recharge origin. Otherwise the throw
            // falls into the general catch below and the failure text is shown.
            if (!Uri.TryCreate(ticket.CheckoutUrl, UriKind.Absolute, out var checkoutUri) || !IsRechargeOrigin(checkoutUri))
                throw new InvalidDataException("Recharge service returned an invalid checkout URL.");
            _loadFailed = false;
            core.Navigate(RechargeLanguageBridge.WithLanguage(checkoutUri, App.Localization.CurrentLanguage.Tag).AbsoluteUri);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Cancellation caused by closing is swallowed by the first catch. Any other error,
            // including a cancellation not raised by _lifetime, is logged here and shown as a
            // failure unless the window has already closed.
            RalnoVikLog.Write("recharge", $"initialization failed: {ex.GetType().Name}: {ex.Message}");
            if (_closed) return;
            _loadFailed = true;
            _status.Text = App.Localization.Get("recharge.load_failed");
            _statusSurface.Visibility = Visibility.Visible;
        }
    }

    private static bool IsRechargeOrigin(Uri uri) => uri.Scheme == RechargePage.Scheme && string.Equals(uri.Host, RechargePage.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == RechargePage.Port;

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Cancels each navigation whose target is not an absolute URI on the recharge origin,
        // redirects included.
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) || !IsRechargeOrigin(uri)) args.Cancel = true;
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // A navigation cancelled while a recharge page is shown, such as a link to another origin
        // that OnNavigationStarting refused, leaves that page in place and working.
        if (!args.IsSuccess && args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled &&
            _statusSurface.Visibility == Visibility.Collapsed) return;
        // Any other failure, including a cancelled navigation while the panel is still visible
        // during the first load, shows the failure text.
        if (!args.IsSuccess)
        {
            _loadFailed = true;
            _status.Text = App.Localization.Get("recharge.load_failed");
            _statusSurface.Visibility = Visibility.Visible;
            RalnoVikLog.Write("recharge", $"navigation failed: {args.WebErrorStatus}");
        }
        else if (!Uri.TryCreate(sender.Source, UriKind.Absolute, out var uri) || !IsRechargeOrigin(uri))
        {
            // A successful navigation that ends on a foreign origin is treated as a failure.
            _loadFailed = true;
            _status.Text = App.Localization.Get("recharge.load_failed");
            _statusSurface.Visibility = Visibility.Visible;
            RalnoVikLog.Write("recharge", "navigation completed on rejected origin");
        }
        else
        {
            // On success the panel is hidden and the page is told the current language.
            _loadFailed = false;
            _statusSurface.Visibility = Visibility.Collapsed;
            SendCurrentLanguage();
            RalnoVikLog.Write("recharge", $"navigation completed host={uri.Host}");
        }
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking the request handled stops WebView2 from opening its own popup. Only https links
        // and the one extra scheme are passed to the system's default handler; all others are
        // dropped.
        args.Handled = true;
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "weixin"))
            _ = global::Windows.System.Launcher.LaunchUriAsync(uri);
    }

    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
    {
        // Text is refreshed only while the panel is visible, and _loadFailed picks the loading or
        // failure string.
        if (_statusSurface.Visibility == Visibility.Visible)
            _status.Text = App.Localization.Get(_loadFailed ? "recharge.load_failed" : "recharge.loading");
        SendCurrentLanguage();
    }

    private void SendCurrentLanguage()
    {
        if (_closed) return;
        var core = _webView.CoreWebView2;
        // Posts only when the core exists and its current page is on the recharge origin, so no
        // message reaches a foreign page. Before initialization finishes, CoreWebView2 is null and
        // nothing is sent.
        if (core is null || !Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) || !IsRechargeOrigin(uri)) return;
        core.PostWebMessageAsJson(RechargeLanguageBridge.LanguageMessage(App.Localization.CurrentLanguage.Tag));
    }

    private void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages whose source is outside the recharge origin are ignored.
        if (!Uri.TryCreate(args.Source, UriKind.Absolute, out var uri) || !IsRechargeOrigin(uri)) return;
        try
        {
            // A message such as {"type":"rechargeReady"} makes the window resend the language,
            // which covers a page that sets up its listener after navigation completed. Malformed
            // JSON is ignored by the empty catch.
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("type", out var type) &&
                type.ValueKind == JsonValueKind.String &&
                type.GetString() == "rechargeReady")
            {
                SendCurrentLanguage();
            }
        }
        catch (JsonException)
        {
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first so pending continuations and SendCurrentLanguage return early instead of
        // touching the objects disposed below.
        _closed = true;
        App.Localization.LanguageChanged -= OnLanguageChanged;
        // Cancelling before the dispose at the end lets an in-flight ticket request end as
        // OperationCanceledException, which InitializeAsync swallows.
        _lifetime.Cancel();
        if (_webView.CoreWebView2 is { } core)
        {
            core.NavigationStarting -= OnNavigationStarting;
            core.NavigationCompleted -= OnNavigationCompleted;
            core.NewWindowRequested -= OnNewWindowRequested;
            core.WebMessageReceived -= OnWebMessageReceived;
        }
        _webView.Close();
        _auth.Dispose();
        _lifetime.Dispose();
    }

    private static string GetCompanionAuthBaseUrl()
    {
        // Reads the AssemblyMetadata attribute whose key is CompanionAuthBaseUrl, taking the first
        // match. A null, empty or whitespace value throws.
        var configured = typeof(RechargeWindow).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "CompanionAuthBaseUrl")
            ?.Value;
        return string.IsNullOrWhiteSpace(configured)
            ? throw new InvalidOperationException("CompanionAuthBaseUrl assembly metadata is missing.")
            : configured;
    }
}
