/*
 * Runs the page's background account lookups and applies their results to the feature buttons. One
 * loop fetches the account's feature keys every minute, shows or hides the four feature buttons
 * and persists the billing name. A second loop polls credit status every two seconds and then
 * starts a pending-gift drain. A one-off lookup records the bound TikTok id. All three share the
 * lazily created `_featureApi` and the `_shutdown` token, and each loop uses an interlocked flag
 * so that only one copy of it runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage
{
    /// <summary>
    /// When the app's main window is a `MainWindow`, it supplies the token and handles
    /// `forceRenewal`. Otherwise the stored `_accessToken` is returned as it is. With neither
    /// available, the exception is thrown directly from this call rather than through a faulted
    /// task.
    /// </summary>
    private Task<string> GetCurrentAccessTokenAsync(bool forceRenewal, CancellationToken cancellationToken)
    {
        return App.MainWindowRef is MainWindow window
            ? window.GetValidAccessTokenAsync(forceRenewal, cancellationToken)
            : Task.FromResult(_accessToken
                ?? throw new InvalidOperationException("Session is unavailable."));
    }

    private async Task LoadFeatureVisibilityAsync()
    {
        // `Exchange` sets the flag to 1 and returns the old value. A nonzero result means a loop
        // is already running, so this call returns at once. The finally block clears the flag.
        if (Interlocked.Exchange(ref _featureVisibilityRefreshActive, 1) != 0)
        {
            return;
        }

        // Counts consecutive failures and drives the backoff below. A successful poll resets it to
        // zero.
        var failureCount = 0;
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    // Created on first use by whichever of the three lookups runs first, and then
                    // shared by all of them.
                    _featureApi ??= CreateApiClient();
                    var accessToken = await GetCurrentAccessTokenAsync(false, _shutdown.Token);
                    UserFeatures features;
                    try
                    {
                        features = await _featureApi.GetMyFeaturesAsync(
                            accessToken, _platformUser, _shutdown.Token);
                    }
                    catch (AuthApiException exception)
                        when (exception.Code is 40101 or 40102
                            || exception.ErrorCode == "COMPANION_AUTH.INVALID_TOKEN")
                    {
                        // For the listed token errors only, forces a token renewal and retries
                        // once. A second failure falls through to the backoff path.
                        accessToken = await GetCurrentAccessTokenAsync(true, _shutdown.Token);
                        features = await _featureApi.GetMyFeaturesAsync(
                            accessToken, _platformUser, _shutdown.Token);
                    }
                    // A response with no account is treated as a failed poll, so it backs off and
                    // retries.
                    if (string.IsNullOrWhiteSpace(features.Account))
                    {
                        throw new AuthProtocolException(
                            "RalnoVik account mapping is missing.");
                    }

                    _billingUsername = features.Account.Trim();
                    (App.MainWindowRef as MainWindow)?
                        .PersistBillingUsername(_billingUsername);
                    // Ordinal matching means a key is recognised only on an exact, case-sensitive
                    // match.
                    var enabled = features.FeatureKeys.ToHashSet(StringComparer.Ordinal);
                    VirtualLiveButton.Visibility = enabled.Contains("virtual_live")
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    TeamBroadcastButton.Visibility =
                        enabled.Contains("team_broadcast")
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                    BarrageGameButton.Visibility = enabled.Contains("barrage_game")
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    RechargeButton.Visibility = enabled.Contains("recharge")
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    // Runs after all visibilities are set, because the layout places only the
                    // visible buttons.
                    ApplyFeatureButtonLayout();
                    failureCount = 0;
                    RalnoVikLog.Write("features",
                        $"visibility synchronized count={enabled.Count} billingAccount={_billingUsername}");
                    // A successful poll waits one minute. Cancellation during this wait is handled
                    // by the catch below.
                    await Task.Delay(TimeSpan.FromMinutes(1), _shutdown.Token);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    // Shutdown ends the loop, and the finally block still releases the flag.
                    return;
                }
                catch (Exception exception)
                {
                    failureCount += 1;
                    // Backoff by consecutive failures: 2 s, 5 s, 10 s, then 30 s for every failure
                    // from the fourth on. For example, three failures in a row wait 2, 5 and 10 s,
                    // and one success resets the next wait to 2 s.
                    var delay = failureCount switch
                    {
                        1 => TimeSpan.FromSeconds(2),
                        2 => TimeSpan.FromSeconds(5),
                        3 => TimeSpan.FromSeconds(10),
                        _ => TimeSpan.FromSeconds(30)
                    };
                    RalnoVikLog.Write("features",
                        $"visibility lookup failed attempt={failureCount} retrySec={delay.TotalSeconds:0}: {exception.GetType().Name}: {exception.Message}");
                    // Shutdown during this wait escapes the catch block and is absorbed by the
                    // outer cancellation handler.
                    await Task.Delay(delay, _shutdown.Token);
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        finally
        {
            // Releasing the flag lets a later call start a new loop.
            Interlocked.Exchange(ref _featureVisibilityRefreshActive, 0);
        }
    }

    /// <summary>
    /// Records `_creditEnabled` and `_creditStatusReady` every two seconds. Failures are retried at
    /// the same fixed interval, without backoff.
    /// </summary>
    private async Task LoadCreditStatusAsync()
    {
        // Single-instance guard, the same as the feature loop. A second call is dropped.
        if (Interlocked.Exchange(ref _creditStatusRefreshActive, 1) != 0)
        {
            return;
        }
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    _featureApi ??= CreateApiClient();
                    // With no platform account, each poll fails here, logs the error and tries
                    // again after the delay.
                    var account = _platformUser;
                    if (string.IsNullOrWhiteSpace(account))
                    {
                        throw new InvalidOperationException("Platform account is unavailable.");
                    }

                    // The current token is read on every poll, so a renewed one is picked up.
                    var accessToken = await GetCurrentAccessTokenAsync(false, _shutdown.Token);
                    var status = await _featureApi.GetMyCreditStatusAsync(
                        accessToken, account, _shutdown.Token);
                    // A change is counted only after an earlier successful read, so the first
                    // result is never logged as a hot update.
                    var changed = _creditStatusReady && _creditEnabled != status.CreditEnabled;
                    _creditEnabled = status.CreditEnabled;
                    _creditStatusReady = true;
                    if (changed)
                    {
                        RalnoVikLog.Write("game-credit",
                            $"credit status hot-updated enabled={status.CreditEnabled}");
                    }
                    // Started after the status fields are updated, with the current game process
                    // generation. The loop does not wait for it.
                    DrainPendingGameGiftsAsync(_gameProcessGeneration);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    RalnoVikLog.Write("game-credit",
                        $"status refresh failed: {exception.GetType().Name}");
                }
                // This wait sits outside the inner try, so shutdown here ends the method as a
                // canceled task. The finally block still clears the flag.
                await Task.Delay(TimeSpan.FromSeconds(2), _shutdown.Token);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _creditStatusRefreshActive, 0);
        }
    }

    /// <summary>
    /// A single lookup with no retry. On failure `_boundTikTokId`, the binding generation and the
    /// main window all keep their previous values.
    /// </summary>
    private async Task LoadTikTokBindingAsync(string accessToken)
    {
        try
        {
            _featureApi ??= CreateApiClient();
            RalnoVikLog.Write("binding", "direct binding lookup begin");
            var binding = await _featureApi.GetTikTokBindingAsync(accessToken, _shutdown.Token);
            // An unbound account clears the bound id, so automatic start is skipped.
            _boundTikTokId = binding.Bound
                ? NormalizeTiktokId(binding.TiktokId)
                : null;
            // A successful live-current read is newer than any startup snapshot.
            Interlocked.Increment(ref _tiktokBindingGeneration);
            (App.MainWindowRef as MainWindow)?
                .UpdateBoundTikTokId(_boundTikTokId);
            RalnoVikLog.Write("binding", $"direct binding lookup OK bound={binding.Bound}");
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("binding",
                $"direct binding lookup FAILED: {exception.GetType().Name}: {exception.Message}");
        }
    }

    // Opens the recharge page with the session's token; the window is reused until it is closed.
    private void RechargeButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a session token, nothing opens.
        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            return;
        }

        if (_rechargeWindow is null)
        {
            _rechargeWindow = new Windows.RechargeWindow(_accessToken);
            // Clearing the field on close makes the next click create a new window.
            _rechargeWindow.Closed += (_, _) => _rechargeWindow = null;
        }

        _rechargeWindow.Activate();
    }

    /// <summary>
    /// Collects the visible buttons in a fixed order and gives each one a grid cell. Collapsed
    /// buttons keep whatever cell they had before.
    /// </summary>
    private void ApplyFeatureButtonLayout()
    {
        var buttons = new[]
        {
            VirtualLiveButton,
            TeamBroadcastButton,
            BarrageGameButton,
            RechargeButton,
        }
            .Where(button => button.Visibility == Visibility.Visible)
            .ToArray();

        // Visible buttons fill a two-column grid row by row.
        for (var index = 0; index < buttons.Length; index++)
        {
            // For example, with three visible buttons the cells are (0,0), (0,1) and (1,0).
            Grid.SetRow(buttons[index], index / 2);
            Grid.SetColumn(buttons[index], index % 2);
            // The span is reset to one column for every visible button.
            Grid.SetColumnSpan(buttons[index], 1);
        }
    }
}
