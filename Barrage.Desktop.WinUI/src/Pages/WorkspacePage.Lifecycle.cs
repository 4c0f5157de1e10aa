using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Windows;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage
{
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Resolve the traffic-allocation endpoint once from the desktop host
        // for this workspace's lifetime; switches read the immutable value.
        if (e.Parameter is WorkspaceLoginContext context)
        {
            _allocationContext = (App.MainWindowRef as MainWindow)?.AllocationContext;
            _boundTikTokId = null;
            _platformUser = context.PlatformAccount;
            // Trim so that the value matches the trimmed account that LoadFeatureVisibilityAsync
            // later stores.
            _billingUsername = context.BillingUsername.Trim();
            _accessToken = context.AccessToken;
            // The live-start client is created once and reused across later navigations.
            if (ExternalLiveTransmissionEnabled && _liveStartClient is null)
            {
                _liveStartClient = new CompanionLiveStartClient(
                    playbackUrlProvider: new LiveProxyPlaybackUrlClient(
                        sourceRefreshProvider: RefreshLiveProxySourceAsync));
            }

            // These loaders are started without being awaited. Each one guards itself against a
            // second concurrent run and stops when _shutdown is cancelled.
            LoadFeatureVisibilityAsync();
            LoadCreditStatusAsync();
            // The task is kept so later steps can wait for the binding lookup before relying on
            // _boundTikTokId.
            _bindingLoadTask = LoadTikTokBindingAsync(context.AccessToken);
        }
        else
        {
            // 指定技术身份登录携带字符串；对外产品没有传入后门。
            _boundTikTokId = NormalizeTiktokId(e.Parameter as string);
        }

        // The null-coalescing assignment starts WebView initialization only once, even when the
        // page is navigated to again.
        _initializationTask ??= InitializeWebViewAsync();

        // Defer capture/aggregator startup until the WinUI message pump is
        // running; starting a privileged process synchronously here can stop
        // TikTok page loading from completing before the first live frame.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            // The page may be disposed before the queued callback runs.
            if (_disposed)
            {
                return;
            }

            try
            {
                StartOverlay();
                // Clearing the cached bounds makes the next anchor tick send the current bounds to
                // the newly started overlay.
                _lastOverlayWindowBounds = null;
            }
            catch (Exception ex)
            {
                // A failed overlay start is logged and not rethrown, so the page keeps working
                // without the overlay.
                RalnoVikLog.Write("aggregator",
                    $"startup FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        });
    }
}
