/*
 * Drives the sign-in screen: on load it restores remembered credentials and a saved session,
 * checks the session's token with the auth service, and then either opens the workspace or falls
 * back to the account form. When the token is rejected and credentials were remembered, it first
 * tries a silent sign-in before clearing the session. A manual sign-in validates the inputs, calls
 * the service, saves or clears stored data according to the remember-me box, and hands the token,
 * account and billing username to the main window. SetBusy and the three Show methods switch
 * between the welcome, form and loading panels, and _busy blocks overlapping attempts. One
 * cancellation source tied to the page's lifetime aborts pending calls when the page unloads.
 */
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Reflection;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Windows.UI;
using System.IO;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Persists the session, the remembered credentials and the client id. Rejection paths such as
    /// non-streamer and disabled accounts clear it, so the next load does not reuse it.
    /// </summary>
    private readonly AuthSessionStore _sessionStore = new();
    /// <summary>
    /// Cancelled on unload. Its token goes to each auth and navigation call, and the catch filters
    /// test it so that a cancel caused by leaving the page is swallowed silently instead of being
    /// shown as an error.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Created lazily by the load or sign-in path and disposed in the Unloaded handler.
    /// </summary>
    private AuthApiClient? _auth;
    /// <summary>
    /// True while a request runs. LoginAsync and BackButton_Click return early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Recomputed on each service error during a manual sign-in. While it is true, SetBusy keeps
    /// the sign-in button disabled even when the page is idle.
    /// </summary>
    private bool _accountDisabled;

    public LoginPage()
    {
        InitializeComponent();
        DataContext = App.Localization.Strings;
        FlowDirection = App.Localization.FlowDirection;
        // Unsubscribed in the Unloaded handler, so the app-wide event stops calling into this page
        // after it leaves.
        App.Localization.LanguageChanged += OnLanguageChanged;
        VersionText.Text = $"v{GetVersion()}";
        RefreshLocalizedText();
        Unloaded += (_, _) =>
        {
            // Cancelling first stops pending requests before the client they use is disposed.
            _lifetime.Cancel();
            _auth?.Dispose();
            App.Localization.LanguageChanged -= OnLanguageChanged;
        };
        Loaded += LoginPage_Loaded;
    }

    /// <summary>
    /// The shell passes the server's reason when it ended a blocked desktop session; it shows as a
    /// refused admission does.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Passing false to SetBusy shows the form with the reason as an error. A blank reason or a
        // non-string parameter leaves the page as it is.
        if (e.Parameter is string reason && !string.IsNullOrWhiteSpace(reason)) SetBusy(false, reason, true);
    }

    /// <summary>
    /// Runs in two phases. First it reads local storage, where I/O, access or cryptographic
    /// failures show a read error and stop. Then it validates the saved session online, and the
    /// ordered catch filters below decide the outcome.
    /// </summary>
    private async void LoginPage_Loaded(object sender, RoutedEventArgs e)
    {
        StoredAuthSession saved;
        StoredLoginCredentials? credentials;
        try
        {
            _auth ??= CreateAuthClient();
            credentials = _sessionStore.LoadCredentials();
            // A remembered username that fails the current username policy is dropped, so it never
            // prefills the form or feeds a silent sign-in.
            if (credentials is not null && !IsValidUsername(credentials.Username))
            {
                RalnoVikLog.Write("auth", "discarding legacy saved credentials that do not match independent username rules");
                _sessionStore.ClearCredentials();
                credentials = null;
            }
            if (credentials is not null)
            {
                UsernameBox.Text = credentials.Username;
                PasswordBox.Password = credentials.Password;
                RememberMeCheck.IsChecked = true;
            }
            saved = _sessionStore.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            SetBusy(false, L("login.error.read_session"), true);
            return;
        }
        // With no saved session, the page stays as shown, with any remembered credentials already
        // filled in.
        if (saved is null) return;
        // Prefills from the session only when no remembered username was applied, preferring
        // Account over Username.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text)) UsernameBox.Text = saved.Account ?? saved.Username;

        SetBusy(true, L("login.status.validating"), false);
        try
        {
            // A rejected token surfaces as AuthApiException and is routed by the catch filters
            // below.
            var user = await _auth.GetCurrentUserAsync(saved.AccessToken, _lifetime.Token);
            if (!IsStreamer(user.Role))
            {
                _sessionStore.Clear();
                SetBusy(false, L("login.error.not_streamer"), true);
                return;
            }

            // Prefers the billing username from the service, then the saved one. Blank values
            // count as missing, and the result is trimmed.
            var billingUsername = FirstNonEmpty(user.BillingUsername, saved.BillingUsername);
            // With no billing username anywhere, a silent sign-in with the remembered credentials
            // fetches a fresh identity. Without credentials, the throw below applies instead and
            // lands in the final catch, which shows the validation-unavailable message.
            if (billingUsername is null && credentials is not null)
            {
                RalnoVikLog.Write("auth", "saved session missing billing username; refreshing identity by silent sign-in");
                var refreshedLogin = await _auth.LoginAsync(credentials.Username, credentials.Password, _lifetime.Token);
                if (!refreshedLogin.Identity.Roles.Streamer)
                {
                    _sessionStore.Clear();
                    SetBusy(false, L("login.error.not_streamer"), true);
                    return;
                }
                billingUsername = RequireBillingUsername(refreshedLogin.Identity.Account, refreshedLogin.Account);
                // The new session keeps the saved id and falls back to the saved account when the
                // fresh identity has none.
                _sessionStore.Save(new StoredAuthSession(
                    refreshedLogin.AccessToken,
                    refreshedLogin.Identity.DisplayName,
                    refreshedLogin.ExpiresTime,
                    saved.TiktokId,
                    refreshedLogin.Identity.Account ?? saved.Account,
                    refreshedLogin.Identity.Subject,
                    billingUsername));
                await NavigateToWorkspaceAsync(refreshedLogin.Identity.DisplayName, refreshedLogin.Identity.Account ?? saved.Account, billingUsername, saved.TiktokId, refreshedLogin.AccessToken, refreshedLogin.ExpiresTime, credentials);
                return;
            }
            if (billingUsername is null) throw new AuthProtocolException("认证服务未返回游戏钱包用户名，请重新登录。");
            // Refreshes the stored identity fields but keeps the saved token and expiry, since the
            // token was just accepted.
            _sessionStore.Save(saved with
            {
                Username = user.Username,
                Account = user.Account ?? saved.Account,
                Subject = user.Subject,
                BillingUsername = billingUsername,
            });

            await NavigateToWorkspaceAsync(user.Username, user.Account ?? saved.Account, billingUsername, saved.TiktokId, saved.AccessToken, saved.ExpiresAt, credentials);
        }
        catch (AuthApiException exception) when (IsStreamerRequired(exception))
        {
            // The first matching catch filter wins, so a streamer-required error is handled here
            // even when a later filter would also match.
            _sessionStore.Clear();
            SetBusy(false, L("login.error.not_streamer"), true);
        }
        catch (AuthApiException exception) when (exception.Code is 40101 or 40102 || exception.ErrorCode == "COMPANION_AUTH.INVALID_TOKEN")
        {
            // Without credentials the session is simply expired. With credentials, a silent
            // sign-in is tried, and only its failure marks the session expired. Code 40920 and a
            // cancel on unload both leave the saved session in place.
            var sessionExpired = credentials is null;
            if (credentials is not null)
            {
                try
                {
                    RalnoVikLog.Write("auth", "saved session expired; starting silent sign-in");
                    var refreshedLogin = await _auth.LoginAsync(credentials.Username, credentials.Password, _lifetime.Token);
                    if (!refreshedLogin.Identity.Roles.Streamer)
                    {
                        _sessionStore.Clear();
                        SetBusy(false, L("login.error.not_streamer"), true);
                        return;
                    }
                    _sessionStore.Save(new StoredAuthSession(
                        refreshedLogin.AccessToken,
                        refreshedLogin.Identity.DisplayName,
                        refreshedLogin.ExpiresTime,
                        saved.TiktokId,
                        refreshedLogin.Identity.Account ?? saved.Account,
                        refreshedLogin.Identity.Subject,
                        RequireBillingUsername(refreshedLogin.Identity.Account, refreshedLogin.Account)));
                    // On success sessionExpired stays false, so the session just saved is kept.
                    await NavigateToWorkspaceAsync(refreshedLogin.Identity.DisplayName, refreshedLogin.Identity.Account ?? saved.Account, RequireBillingUsername(refreshedLogin.Identity.Account, refreshedLogin.Account), saved.TiktokId, refreshedLogin.AccessToken, refreshedLogin.ExpiresTime, credentials);
                }
                catch (AuthApiException signInException) when (signInException.Code == 40920)
                {
                    SetBusy(false, signInException.Message, true);
                }
                // An unloaded page cancels the sign-in; the saved session is kept.
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
                catch (Exception signInException) when (signInException is AuthApiException or AuthProtocolException or HttpRequestException or TaskCanceledException)
                {
                    // Only the exception type name is logged, not its message.
                    RalnoVikLog.Write("auth", $"silent sign-in failed: {signInException.GetType().Name}");
                    sessionExpired = true;
                }
            }
            if (sessionExpired)
            {
                _sessionStore.Clear();
                SetBusy(false, L("login.error.session_expired"), true);
            }
        }
        catch (AuthApiException exception) when (exception.Code == 40920)
        {
            // Shows the server's own message for code 40920 and keeps the saved session.
            SetBusy(false, exception.Message, true);
        }
        catch (AuthApiException exception) when (IsAccountDisabled(exception.ErrorCode))
        {
            _sessionStore.Clear();
            SetBusy(false, L("login.error.disabled"), true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch
        {
            // Any other failure, including network errors and the missing billing username thrown
            // above, keeps the session and shows the form with an error.
            SetBusy(false, L("login.error.validation_unavailable"), true);
        }
    }

    /// <summary>
    /// Forwards to LoginAsync, which catches its own expected failures.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await LoginAsync();

    private void ShowLoginButton_Click(object sender, RoutedEventArgs e)
    {
        ShowLogin();
        UsernameBox.Focus(FocusState.Programmatic);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored mid-request, so the loading panel is not replaced while a call is pending.
        if (_busy) return;
        LoginStatusText.Visibility = Visibility.Collapsed;
        ShowWelcome();
    }

    private async void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Enter) return;
        // Marked handled so Enter is not processed further after starting the sign-in.
        e.Handled = true;
        await LoginAsync();
    }

    /// <summary>
    /// Follows the same order as the load path: validate the input, call the service, require the
    /// streamer role, then store the data and navigate.
    /// </summary>
    private async Task LoginAsync()
    {
        if (_busy) return;
        // The username is trimmed, but the password is used exactly as typed. An empty password is
        // the only password rule checked here.
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        if (!IsValidUsername(username))
        {
            ShowStatus(L("login.error.username_format"), true);
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            ShowStatus(L("login.error.password_length"), true);
            return;
        }
        _auth ??= CreateAuthClient();
        SetBusy(true, L("login.status.signing_in"), false);
        try
        {
            var login = await _auth.LoginAsync(username, password, _lifetime.Token);
            if (!login.Identity.Roles.Streamer)
            {
                _sessionStore.Clear();
                SetBusy(false, L("login.error.not_streamer"), true);
                return;
            }
            // When ticked, both the session and the username and password as typed are stored.
            // Otherwise both are cleared, so an earlier remembered login cannot return on the next
            // load.
            if (RememberMeCheck.IsChecked is true)
            {
                _sessionStore.Save(new StoredAuthSession(login.AccessToken, login.Identity.DisplayName, login.ExpiresTime, null, login.Identity.Account ?? username, login.Identity.Subject, RequireBillingUsername(login.Identity.Account, login.Account)));
                _sessionStore.SaveCredentials(new StoredLoginCredentials(username, password));
            }
            else
            {
                _sessionStore.Clear();
                _sessionStore.ClearCredentials();
            }
            // The box is cleared before navigation, while the credentials object passed on still
            // carries the password.
            PasswordBox.Password = string.Empty;
            await NavigateToWorkspaceAsync(login.Identity.DisplayName, login.Identity.Account ?? username, RequireBillingUsername(login.Identity.Account, login.Account), null, login.AccessToken, login.ExpiresTime, new StoredLoginCredentials(username, password));
        }
        catch (AuthApiException exception)
        {
            // Recomputed on every service error, so a later failure that is not a disabled account
            // re-enables the button.
            _accountDisabled = exception.Code == 40301 || IsAccountDisabled(exception.ErrorCode);
            // Error codes are matched before numeric codes. If neither is recognised, HTTP 500 and
            // above reads as service unavailable and anything else as a generic failure. For
            // example, code 40103 with an unknown error code gives the credentials message.
            var error = exception.ErrorCode switch
            {
                "COMPANION_AUTH.INVALID_CREDENTIALS" => L("login.error.credentials"),
                "AUTH.STREAMER_REQUIRED" => L("login.error.not_streamer"),
                "ACCOUNT.FROZEN" or "ACCOUNT.BANNED" or "ACCOUNT.CANCELLED" => L("login.error.disabled"),
                _ => exception.Code switch
                {
                    40103 => L("login.error.credentials"),
                    40301 => L("login.error.disabled"),
                    40302 => L("login.error.not_streamer"),
                    40920 => exception.Message,
                    _ => (int)exception.HttpStatus >= 500 ? L("login.error.service_unavailable") : L("login.error.failed"),
                },
            };
            SetBusy(false, error, true);
        }
        catch (TaskCanceledException) when (!_lifetime.IsCancellationRequested) { SetBusy(false, L("login.error.timeout"), true); }
        catch (HttpRequestException) { SetBusy(false, L("login.error.network"), true); }
        catch (AuthProtocolException) { SetBusy(false, L("login.error.protocol"), true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Reached when storing or clearing data fails after a successful sign-in, so
            // navigation does not happen.
            SetBusy(false, L("login.error.save_session"), true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Unticking wipes the stored session and credentials immediately, not only at the next
    /// sign-in.
    /// </summary>
    private void RememberMeCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        _sessionStore.Clear();
        _sessionStore.ClearCredentials();
    }

    /// <summary>
    /// Single place that enables or disables the inputs and picks the panel. When busy, it shows
    /// loading with the message as the subtitle; otherwise it shows the form with the message as
    /// the status.
    /// </summary>
    private void SetBusy(bool busy, string message, bool isError)
    {
        _busy = busy;
        UsernameBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        RememberMeCheck.IsEnabled = !busy;
        // A disabled account keeps the button off even when the page is idle.
        LoginButton.IsEnabled = !busy && !_accountDisabled;
        if (busy)
        {
            LoadingSubtitleText.Text = message;
            ShowLoading();
        }
        else
        {
            ShowLogin();
            ShowStatus(message, isError);
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        LoginStatusText.Text = message;
        // One fixed brush is used for errors and another for neutral messages.
        LoginStatusText.Foreground = new SolidColorBrush(isError
            ? Color.FromArgb(0xFF, 0xF0, 0x8A, 0x8A)
            : Color.FromArgb(0xFF, 0x8E, 0x94, 0x9E));
        LoginStatusText.Visibility = Visibility.Visible;
    }

    private async Task NavigateToWorkspaceAsync(string username, string account, string billingUsername, string? tiktokId, string accessToken, DateTimeOffset expiresAt, StoredLoginCredentials? sessionCredentials = null)
    {
        // Does nothing when the main window reference is not a MainWindow. The page's lifetime
        // token is passed so that unloading cancels the hand-off.
        if (App.MainWindowRef is MainWindow window)
            await window.NavigateToWorkspaceAsync(username, account, billingUsername, tiktokId, accessToken, expiresAt, sessionCredentials, _lifetime.Token);
    }

    /// <summary>
    /// Case-insensitive comparison; a null role gives false.
    /// </summary>
    private static bool IsStreamer(string? role) => string.Equals(role, "streamer", StringComparison.OrdinalIgnoreCase);

    private static bool IsValidUsername(string value)
        => PlatformUsernamePolicy.IsValid(value);

    /// <summary>
    /// Either the named error code or the numeric code 40302 counts.
    /// </summary>
    private static bool IsStreamerRequired(AuthApiException exception)
        => string.Equals(exception.ErrorCode, "AUTH.STREAMER_REQUIRED", StringComparison.Ordinal) || exception.Code == 40302;

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. For example, (null, "  ", "
    /// abc ") gives "abc", and all-blank input gives null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    /// <summary>
    /// Throws AuthProtocolException instead of returning null, so the callers' protocol-error
    /// handling also covers a missing billing username.
    /// </summary>
    private static string RequireBillingUsername(params string?[] candidates)
    {
        var billingUsername = FirstNonEmpty(candidates);
        if (billingUsername is null)
            throw new AuthProtocolException("认证服务未返回游戏钱包用户名。");
        return billingUsername;
    }

    private static bool IsAccountDisabled(string? errorCode) =>
        errorCode is "ACCOUNT.FROZEN" or "ACCOUNT.BANNED" or "ACCOUNT.CANCELLED";

    private static string GetVersion()
    {
        var assembly = typeof(LoginPage).Assembly;
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Strips build metadata after '+', so "1.2.3+abc" gives "1.2.3". Without the
            // attribute, it falls back to the three-part assembly version, then to 0.0.0.
            var metadataIndex = informationalVersion.IndexOf('+');
            return metadataIndex < 0 ? informationalVersion : informationalVersion[..metadataIndex];
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Takes the client id from the store, plus the version and base URL from assembly metadata. A
    /// missing URL throws InvalidOperationException.
    /// </summary>
    private AuthApiClient CreateAuthClient() => new(_sessionStore.GetOrCreateClientId(), GetVersion(), companionBaseUrl: GetCompanionAuthBaseUrl());

    private static string GetCompanionAuthBaseUrl()
    {
        // Uses the first AssemblyMetadata entry with this exact key. A blank value is treated the
        // same as an absent one.
        var metadata = typeof(LoginPage).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "CompanionAuthBaseUrl")?.Value;
        return string.IsNullOrWhiteSpace(metadata) ? throw new InvalidOperationException("CompanionAuthBaseUrl assembly metadata is missing.") : metadata;
    }

    private void PlaceholderClick(object sender, RoutedEventArgs e) { }

    /// <summary>
    /// Reapplies the flow direction and the code-set texts when the app language changes.
    /// </summary>
    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
    {
        FlowDirection = App.Localization.FlowDirection;
        RefreshLocalizedText();
    }

    private void ShowWelcome()
    {
        // Each of the three Show methods makes exactly one of the welcome, form and loading panels
        // visible.
        WelcomePanel.Visibility = Visibility.Visible;
        AccountLoginPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowLogin()
    {
        WelcomePanel.Visibility = Visibility.Collapsed;
        AccountLoginPanel.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowLoading()
    {
        WelcomePanel.Visibility = Visibility.Collapsed;
        AccountLoginPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Looks up a string in the current app language.
    /// </summary>
    private static string L(string key) => App.Localization.Get(key);

    private void RefreshLocalizedText()
    {
        // These texts are assigned in code, so they are set again from the constructor and on each
        // language change.
        ShowLoginButton.Content = L("login.button.show");
        BackButton.Content = L("login.button.back");
        UsernameBox.PlaceholderText = L("login.username.placeholder");
        PasswordBox.PlaceholderText = L("login.password.placeholder");
        RememberMeCheck.Content = L("login.remember_me");
        LoginButton.Content = L("login.button.sign_in");
        LoadingTitleText.Text = L("login.loading.title");
    }

}
