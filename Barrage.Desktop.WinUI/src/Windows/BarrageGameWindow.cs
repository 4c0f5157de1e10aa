/*
 * Hosts a BarrageGameView in a tool window and forwards game selection, catalog refresh and
 * marketing-notice calls to it. The window's visibility is mirrored into the view's preview
 * window. A close request hides the window, and the view is disposed only when the window's Closed
 * event fires.
 */
using System;
using Microsoft.UI.Windowing;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;

namespace Barrage.Desktop.WinUI.Windows;

public sealed class BarrageGameWindow : ToolWindowBase
{
    private readonly BarrageGameView _view;

    internal BarrageGameWindow(
        Func<GameCatalogItem, Task> launchGame,
        Func<Task> handleInvalidSession,
        string activeGameId,
        string accessToken,
        string platformAccount,
        Func<bool, CancellationToken, Task<string>> tokenProvider)
        : base("game_center.title", 1000, 740, true, true)
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        // The view is given a callback that hides this window rather than closing it.
        _view = new BarrageGameView(
            hwnd,
            launchGame,
            () => AppWindow.Hide(),
            handleInvalidSession,
            activeGameId,
            accessToken,
            platformAccount,
            tokenProvider);
        ContentHost.Children.Add(_view);
        // Changed fires for any window change, so each one re-syncs the preview window with the
        // current visibility.
        AppWindow.Changed += (_, _) => _view.SetPreviewWindowVisible(AppWindow.IsVisible);
        Closed += (_, _) => _view.Dispose();
    }

    internal void SetActiveGame(string gameId)
    {
        _view.SetActiveGame(gameId);
    }

    internal Task RefreshCatalogAsync()
    {
        return _view.RefreshCatalogAsync();
    }

    internal Task ShowMarketingNoticeAsync()
    {
        return _view.ShowMarketingNoticeAsync();
    }

    protected override void OnCloseRequested()
    {
        AppWindow.Hide();
    }
}
