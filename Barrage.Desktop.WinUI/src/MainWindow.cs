using System.Reflection;
using System.Security.Cryptography;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.Presentation.Localization;
using Barrage.Desktop.WinUI.Localization;
using Barrage.Desktop.WinUI.Pages;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Barrage.Desktop.WinUI;

/// <summary>
/// The shell: a frame that shows the sign-in page first, then the workspace, over a status bar
/// with what the pages report (account, bound TikTok id, profile, live and service status,
/// balance, the TikTok playback button) and the language picker. Pages call the balance, profile
/// and status members from any thread; each one moves its UI work to the window's thread.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AuthSessionStore _sessionStore = new();
    private readonly SemaphoreSlim _renewal = new(1, 1);
    private readonly object _balanceGate = new();
    private readonly Frame _frame = new();
    private readonly StackPanel _sessionBar = new() { Orientation = Orientation.Horizontal, Spacing = 16, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _accountText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly PersonPicture _avatar = new() { Width = 28, Height = 28 };
    private readonly TextBlock _tiktokIdText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _liveText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _connectionText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _balanceText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _playbackButton = new() { IsEnabled = false };
    private readonly Button _refreshButton = new();
    private readonly DropDownButton _accountButton = new();
    private readonly MenuFlyoutItem _rebindItem = new();
    private readonly ToggleMenuFlyoutItem _lockInputItem = new();
    private readonly MenuFlyoutItem _originalPageItem = new();
    private readonly ComboBox _languageBox = new() { MinWidth = 140 };
    private readonly Grid _root = new();
    private SignedInSession? _session;
    private AuthApiClient? _auth;
    private DesktopSessionService? _desktopSession;
    private string? _boundTikTokId;
    private bool _isLive;
    private bool _connected;
    private bool _toolbarReady;
    private bool? _playbackPaused;
    private bool _playbackBusy;
    private long? _balance;
    private FloatingQuickLauncherWindow? _launcher;
    private bool _workspaceClosed;

    public MainWindow()
    {
        var statusBar = new Grid { Padding = new Thickness(12, 6, 12, 6), ColumnSpacing = 16 };
        statusBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _sessionBar.Children.Add(_avatar);
        // The account menu: rebind the TikTok id, lock the TikTok page's input, show TikTok's own page.
        _accountButton.Content = _accountText;
        _accountButton.Flyout = new MenuFlyout { Items = { _rebindItem, _lockInputItem, _originalPageItem } };
        _rebindItem.Click += RebindItem_Click;
        _lockInputItem.Click += (_, _) => Workspace?.SetTikTokInputLocked(_lockInputItem.IsChecked);
        _originalPageItem.Click += async (_, _) =>
        {
            if (Workspace is { } page) await page.ToggleOriginalTikTokPageAsync();
        };
        _sessionBar.Children.Add(_accountButton);
        _sessionBar.Children.Add(_tiktokIdText);
        _sessionBar.Children.Add(_liveText);
        _sessionBar.Children.Add(_connectionText);
        _sessionBar.Children.Add(_balanceText);
        _sessionBar.Children.Add(_playbackButton);
        _sessionBar.Children.Add(_refreshButton);
        _playbackButton.Click += async (_, _) =>
        {
            if (Workspace is { } page) await page.ToggleTikTokPlaybackAsync();
        };
        _refreshButton.Click += async (_, _) =>
        {
            if (Workspace is { } page) await page.RefreshTikTokAsync();
        };
        statusBar.Children.Add(_sessionBar);
        foreach (var language in AppLanguages.All)
            _languageBox.Items.Add(new ComboBoxItem { Content = System.Globalization.CultureInfo.GetCultureInfo(language.Tag).NativeName, Tag = language });
        _languageBox.SelectedIndex = AppLanguages.All.ToList().IndexOf(App.Localization.CurrentLanguage);
        _languageBox.SelectionChanged += LanguageBox_SelectionChanged;
        Grid.SetColumn(_languageBox, 1);
        statusBar.Children.Add(_languageBox);

        _root.Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"];
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.Children.Add(_frame);
        Grid.SetRow(statusBar, 1);
        _root.Children.Add(statusBar);
        Content = _root;
        _frame.Navigated += Frame_Navigated;
        // The close waits for the workspace's shutdown, which stops the companion live with the
        // session's token before the window goes.
        AppWindow.Closing += async (_, args) =>
        {
            if (_workspaceClosed || Workspace is null) return;
            args.Cancel = true;
            await CloseAfterWorkspaceAsync();
        };
        // The floating launcher stands in for the window while it is minimized.
        AppWindow.Changed += (_, args) =>
        {
            if (!args.DidPresenterChange && !args.DidVisibilityChange) return;
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized }) _launcher?.ShowLauncher();
            else _launcher?.HideLauncher();
        };

        App.Localization.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) =>
        {
            App.Localization.LanguageChanged -= OnLanguageChanged;
            _ = CloseWorkspaceAsync();
            // The offline notice is sent before the app goes, for a few seconds at most.
            EndDesktopSession("app_closed")?.Wait(TimeSpan.FromSeconds(3));
            _auth?.Dispose();
        };
        RefreshLocalizedText();
        _frame.Navigate(typeof(LoginPage));
        // The update check runs beside the sign-in; when the user takes an update, the service
        // hands over to the updater and closes this window.
        _ = new UpdateStartupService(this).RunAsync();
    }

    /// <summary>
    /// The live allocation context of the desktop session; null while no desktop session has
    /// been acquired.
    /// </summary>
    public LiveAllocationContextTracker? AllocationContext { get; private set; }

    /// <summary>
    /// Takes over the signed-in session from the sign-in page and moves on to the workspace.
    /// The credentials, when given, let GetValidAccessTokenAsync renew the token silently.
    /// The desktop session is admitted first: a refusal throws the 40920 AuthApiException, which
    /// the sign-in page shows with the server's reason.
    /// </summary>
    public async Task NavigateToWorkspaceAsync(string username, string account, string billingUsername, string? tiktokId,
        string accessToken, DateTimeOffset expiresAt, StoredLoginCredentials? sessionCredentials, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _session = new SignedInSession(username, account, billingUsername, accessToken, expiresAt, sessionCredentials);
        _boundTikTokId = tiktokId;
        _auth ??= CreateAuthClient();
        _desktopSession?.Dispose();
        var desktopSession = new DesktopSessionService(_auth, _sessionStore.GetOrCreateClientId(), ClientVersion,
            token => GetValidAccessTokenAsync(false, token), () => _boundTikTokId,
            reason => HandleInvalidSessionAsync(reason), ExitForForcedSignOut);
        _desktopSession = desktopSession;
        try
        {
            await desktopSession.AcquireAsync(cancellationToken);
        }
        catch
        {
            desktopSession.Dispose();
            _desktopSession = null;
            _session = null;
            throw;
        }
        AllocationContext = new LiveAllocationContextTracker(desktopSession.SessionId);
        _accountText.Text = username;
        _avatar.DisplayName = username;
        _avatar.ProfilePicture = null;
        _sessionBar.Visibility = Visibility.Visible;
        RefreshLocalizedText();
        RalnoVikLog.Write("auth", "signed in; workspace session started");
        _frame.Navigate(typeof(WorkspacePage), new WorkspaceLoginContext(account, billingUsername, accessToken));
    }

    /// <summary>The workspace page while the frame shows it.</summary>
    private WorkspacePage? Workspace => _frame.Content as WorkspacePage;

    /// <summary>
    /// The access token, renewed first when forceRenewal is set or it expires within a minute.
    /// Renewal signs in again with the session's credentials, one renewal at a time; callers that
    /// waited for a renewal get its token. A session without credentials cannot renew: a forced
    /// renewal then ends the session and throws.
    /// </summary>
    public async Task<string> GetValidAccessTokenAsync(bool forceRenewal, CancellationToken cancellationToken)
    {
        var session = _session ?? throw new InvalidOperationException("Session is unavailable.");
        if (!forceRenewal && session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return session.AccessToken;
        if (session.Credentials is null)
        {
            if (!forceRenewal) return session.AccessToken;
            await HandleInvalidSessionAsync();
            throw new InvalidOperationException("Session is unavailable.");
        }

        await _renewal.WaitAsync(cancellationToken);
        try
        {
            var current = _session ?? throw new InvalidOperationException("Session is unavailable.");
            // Another caller renewed while this one waited.
            if (current.AccessToken != session.AccessToken && current.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return current.AccessToken;
            _auth ??= CreateAuthClient();
            var login = await _auth.LoginAsync(session.Credentials.Username, session.Credentials.Password, cancellationToken);
            if (!login.Identity.Roles.Streamer)
            {
                await HandleInvalidSessionAsync();
                throw new InvalidOperationException("Session is unavailable.");
            }
            var renewed = current with { AccessToken = login.AccessToken, ExpiresAt = login.ExpiresTime };
            _session = renewed;
            UpdateSavedSession(saved => saved with { AccessToken = login.AccessToken, ExpiresAt = login.ExpiresTime });
            RalnoVikLog.Write("auth", "access token renewed by silent sign-in");
            RunOnUiThread(() => Workspace?.UpdateAccessToken(renewed.AccessToken));
            return renewed.AccessToken;
        }
        finally
        {
            _renewal.Release();
        }
    }

    /// <summary>
    /// Ends a session the service no longer accepts: the desktop session goes offline, the saved
    /// session is forgotten (remembered credentials stay, so the form is filled in) and the
    /// sign-in page is shown again, with the reason when one is given.
    /// </summary>
    public Task HandleInvalidSessionAsync(string? reason = null)
    {
        var done = new TaskCompletionSource();
        RunOnUiThread(async () =>
        {
            try
            {
                // The workspace stops the companion live while the session's token is still there.
                await CloseWorkspaceAsync();
                _ = EndDesktopSession("signed_out");
                _session = null;
                _sessionStore.Clear();
                _sessionBar.Visibility = Visibility.Collapsed;
                lock (_balanceGate) _balance = null;
                RalnoVikLog.Write("auth", "session invalid; back to sign-in");
                _frame.Navigate(typeof(LoginPage), reason);
                done.SetResult();
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        });
        return done.Task;
    }

    public void PersistBillingUsername(string billingUsername)
    {
        if (_session is { } session) _session = session with { BillingUsername = billingUsername };
        UpdateSavedSession(saved => saved with { BillingUsername = billingUsername });
    }

    public void UpdateBoundTikTokId(string? tiktokId)
    {
        UpdateSavedSession(saved => saved with { TiktokId = tiktokId });
        RunOnUiThread(() =>
        {
            _boundTikTokId = tiktokId;
            RefreshLocalizedText();
        });
    }

    public void UpdateStreamerProfile(string? nickname, string? avatarUrl, string? tiktokId) => RunOnUiThread(() =>
    {
        _avatar.DisplayName = string.IsNullOrWhiteSpace(nickname) ? _session?.Username : nickname;
        _avatar.ProfilePicture = Uri.TryCreate(avatarUrl, UriKind.Absolute, out var avatar) ? new BitmapImage(avatar) : null;
        _accountText.Text = string.IsNullOrWhiteSpace(tiktokId) ? _avatar.DisplayName : $"{_avatar.DisplayName} @{tiktokId}";
    });

    public void UpdateLiveStatus(bool isLive) => RunOnUiThread(() =>
    {
        _isLive = isLive;
        RefreshLocalizedText();
    });

    public void UpdateAlvaZoConnectionStatus(bool connected) => RunOnUiThread(() =>
    {
        _connected = connected;
        RefreshLocalizedText();
    });

    public void SetTikTokToolbarReady(bool ready) => RunOnUiThread(() =>
    {
        _toolbarReady = ready;
        RefreshPlaybackButton();
    });

    /// <summary>
    /// paused is null while the page cannot tell; busy while a toggle is under way.
    /// </summary>
    public void UpdateTikTokPlaybackButton(bool? paused, bool busy) => RunOnUiThread(() =>
    {
        _playbackPaused = paused;
        _playbackBusy = busy;
        RefreshPlaybackButton();
    });

    public bool TryGetCurrentBalance(out long balance)
    {
        lock (_balanceGate)
        {
            balance = _balance ?? 0;
            return _balance.HasValue;
        }
    }

    /// <summary>Starts a projection from a balance just read from the service.</summary>
    public void BeginProjectedBalance(long balance) => SetBalance(balance, begin: true);

    /// <summary>Moves the projected balance; ignored until a projection has begun.</summary>
    public void UpdateProjectedBalance(long balance) => SetBalance(balance, begin: false);

    /// <summary>
    /// Readies the app for the updater, which replaces its files once the app has exited. The
    /// shell itself holds nothing the updater waits for; the workspace's shutdown joins with it.
    /// </summary>
    public Task PrepareForUpdateAsync() => Task.CompletedTask;

    private void SetBalance(long balance, bool begin)
    {
        lock (_balanceGate)
        {
            if (!begin && !_balance.HasValue) return;
            _balance = balance;
        }
        RunOnUiThread(RefreshLocalizedText);
    }

    private void Frame_Navigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        if (e.Content is not WorkspacePage page) return;
        page.RefreshTikTokPlaybackButton();
        page.RefreshDiagnosticHealth();
        _launcher ??= new FloatingQuickLauncherWindow(AppWindow.Id, page.GetFloatingLauncherAvailability, RestoreFromLauncher,
            page.OpenVirtualLiveShortcut, page.OpenTeamBroadcastShortcut, page.OpenBarrageGameShortcut, page.OpenDetachedChatShortcut,
            () => _ = CloseAfterWorkspaceAsync());
    }

    private void RestoreFromLauncher()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Restore();
        Activate();
        _launcher?.HideLauncher();
    }

    /// <summary>
    /// Closes the window once the workspace has shut down. Window.Close raises no AppWindow.Closing,
    /// so closes the app makes itself come here.
    /// </summary>
    private async Task CloseAfterWorkspaceAsync()
    {
        _workspaceClosed = true;
        try { await CloseWorkspaceAsync(); }
        finally { Close(); }
    }

    /// <summary>
    /// Ends the workspace when the window closes or the session ends: its shutdown stops the
    /// games, the overlay and the tool windows, then the page is disposed. Both steps run once,
    /// however often this is called.
    /// </summary>
    private async Task CloseWorkspaceAsync()
    {
        _launcher?.Close();
        _launcher = null;
        if (Workspace is not { } page) return;
        page.PrepareForApplicationShutdown();
        await page.DisposeAsync();
    }

    private async void RebindItem_Click(object sender, RoutedEventArgs e)
    {
        if (Workspace is not { } page) return;
        var input = new TextBox { Text = page.BoundTikTokId ?? string.Empty };
        var dialog = new ContentDialog
        {
            XamlRoot = _root.XamlRoot,
            Title = App.Localization.Get("main.account.rebind"),
            Content = input,
            PrimaryButtonText = App.Localization.Get("common.ok"),
            CloseButtonText = App.Localization.Get("common.cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string message;
        try
        {
            await page.ChangeBoundTikTokIdAsync(input.Text);
            if (!page.LastTikTokBindingChangeRequiresReview) return;
            message = App.Localization.Get("main.account.rebind_review");
        }
        catch (Exception exception)
        {
            message = exception.Message;
        }
        await new ContentDialog
        {
            XamlRoot = _root.XamlRoot,
            Title = App.Localization.Get("main.account.rebind"),
            Content = message,
            CloseButtonText = App.Localization.Get("common.ok")
        }.ShowAsync();
    }

    private void RefreshPlaybackButton()
    {
        _playbackButton.Content = App.Localization.Get(_playbackPaused is true ? "main.playback.play" : "main.playback.pause");
        _playbackButton.IsEnabled = _toolbarReady && _playbackPaused.HasValue && !_playbackBusy;
    }

    private void RefreshLocalizedText()
    {
        Title = App.Localization.Get("main.title");
        _root.FlowDirection = App.Localization.FlowDirection;
        _tiktokIdText.Text = string.IsNullOrWhiteSpace(_boundTikTokId)
            ? App.Localization.Get("main.tiktok_id.none")
            : App.Localization.Format("main.tiktok_id", _boundTikTokId);
        _liveText.Text = App.Localization.Get(_isLive ? "main.live.on" : "main.live.off");
        _refreshButton.Content = App.Localization.Get("main.tiktok.refresh");
        _rebindItem.Text = App.Localization.Get("main.account.rebind");
        _lockInputItem.Text = App.Localization.Get("main.account.lock_input");
        _originalPageItem.Text = App.Localization.Get("main.account.original_page");
        _connectionText.Text = App.Localization.Get(_connected ? "main.connection.connected" : "main.connection.disconnected");
        lock (_balanceGate)
        {
            _balanceText.Text = _balance is { } balance
                ? App.Localization.Format("main.balance", balance.ToString("N0", App.Localization.CurrentCulture))
                : App.Localization.Get("main.balance.unknown");
        }
        RefreshPlaybackButton();
    }

    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e) => RefreshLocalizedText();

    private async void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_languageBox.SelectedItem is not ComboBoxItem { Tag: AppLanguageDefinition language }) return;
        try
        {
            await App.Localization.SetLanguageAsync(language);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            RalnoVikLog.Write("localization", $"language choice not saved: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Applies a change to the saved session, if there is one; a failing store is logged, so the
    /// session in memory goes on.
    /// </summary>
    private void UpdateSavedSession(Func<StoredAuthSession, StoredAuthSession> change)
    {
        try
        {
            if (_sessionStore.Load() is { } saved) _sessionStore.Save(change(saved));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            RalnoVikLog.Write("auth", $"saved session not updated: {exception.GetType().Name}");
        }
    }

    private void RunOnUiThread(Action action)
    {
        if (DispatcherQueue.HasThreadAccess) action();
        else DispatcherQueue.TryEnqueue(() => action());
    }

    /// <summary>
    /// Stops the heartbeat and sends the offline notice with the session's token; null when no
    /// desktop session is running.
    /// </summary>
    private Task? EndDesktopSession(string reason)
    {
        var desktopSession = _desktopSession;
        _desktopSession = null;
        AllocationContext = null;
        if (desktopSession is null) return null;
        if (_session is { } session) return desktopSession.EndAsync(session.AccessToken, reason);
        desktopSession.Dispose();
        return null;
    }

    /// <summary>The server signed this device out: the exit notice is started, the app exits.</summary>
    private void ExitForForcedSignOut() => RunOnUiThread(async () =>
    {
        _desktopSession = null;
        await CloseAfterWorkspaceAsync();
        Application.Current.Exit();
    });

    private static string ClientVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private AuthApiClient CreateAuthClient()
    {
        var assembly = typeof(MainWindow).Assembly;
        var baseUrl = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "CompanionAuthBaseUrl")?.Value;
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new InvalidOperationException("CompanionAuthBaseUrl assembly metadata is missing.");
        return new AuthApiClient(_sessionStore.GetOrCreateClientId(), ClientVersion, companionBaseUrl: baseUrl);
    }

    private sealed record SignedInSession(string Username, string Account, string BillingUsername, string AccessToken,
        DateTimeOffset ExpiresAt, StoredLoginCredentials? Credentials);
}
