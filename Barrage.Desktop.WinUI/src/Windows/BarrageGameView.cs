/*
 * Loads a game catalog from cloud providers and shows it as filterable cards, installs games by
 * downloading and extracting packages, launches them, rotates a preview carousel of upcoming
 * entries, and can show a marketing notice dialog. LoadGamesAsync fills _allGames. ApplyFilters
 * projects that list into Games and calls UpdatePreviewGames to refresh PreviewGames. Installs run
 * per card, each with a token source linked to _lifetime and kept in _installOperations.
 * _activeOperations counts loads and installs in flight, so Dispose only marks the view and
 * cancels work, and TryDisposeResources releases the providers once the last operation finishes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;

namespace Barrage.Desktop.WinUI.Windows;

internal sealed partial class BarrageGameView : UserControl, IDisposable
{
    /// <summary>
    /// Static, so every instance of this view in the process shares it; it is asked per account and
    /// notice revision whether a notice should be shown, and told when one was dismissed.
    /// </summary>
    private static readonly MarketingNoticeSession NoticeSession = new();
    private readonly IGameCatalogProvider _catalogProvider;
    private readonly IGamePackageProvider _packageProvider;
    private readonly Func<GameCatalogItem, Task> _launchGame;
    private readonly Action _hideWindow;
    private readonly Func<Task> _handleInvalidSession;
    private readonly GameInstaller _installer = new();
    /// <summary>
    /// Cancelled once, in Dispose. The catalog load uses its token directly and each install links
    /// to it, so disposal stops both kinds of work. Only TryDisposeResources disposes it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds the token source of each card whose install is running. While it is non-empty,
    /// RefreshCatalogAsync does nothing and RefreshButton stays disabled. CancelInstall_Click looks
    /// cards up here.
    /// </summary>
    private readonly Dictionary<GameCardViewModel, CancellationTokenSource> _installOperations = new();
    /// <summary>
    /// Every card from the last successful load, unfiltered; Games and PreviewGames are projections
    /// of it.
    /// </summary>
    private readonly List<GameCardViewModel> _allGames = new();
    /// <summary>
    /// Kept so that cards created by a later catalog load get the same active marker.
    /// </summary>
    private string? _activeGameId;
    /// <summary>
    /// "all" matches every category; _selectedBusiness is compared against GameType.
    /// </summary>
    private string _selectedCategory = "all";
    private string _selectedBusiness = "barrage";
    private bool _disposed;
    /// <summary>
    /// _resourcesDisposed makes TryDisposeResources release the providers at most once;
    /// _activeOperations counts running loads and installs.
    /// </summary>
    private bool _resourcesDisposed;
    private int _activeOperations;
    /// <summary>
    /// Kept so that overlapping refresh requests share one load instead of starting a second.
    /// </summary>
    private Task? _catalogLoadTask;
    private bool _installedOnly;
    /// <summary>
    /// Set while RefreshCategoryAvailability changes the combo box in code, so
    /// CategoryBox_SelectionChanged does not react to it.
    /// </summary>
    private bool _updatingFilters;
    /// <summary>
    /// Used as a one-shot timer: PreviewTimer_Tick stops it, and it is restarted after each slide
    /// change.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Non-null only while a slide animation runs; StartPreviewTimer will not start the timer while
    /// it is set.
    /// </summary>
    private Storyboard? _previewTransition;
    /// <summary>
    /// Index into PreviewGames of the visible slide; it is reset to 0 whenever PreviewGames is
    /// rebuilt.
    /// </summary>
    private int _previewIndex;
    private bool _previewHovered;
    private bool _previewFocused;
    /// <summary>
    /// Set by the host through SetPreviewWindowVisible; it gates both the carousel and the notice
    /// dialog.
    /// </summary>
    private bool _previewWindowVisible = true;
    /// <summary>
    /// _noticeBusy keeps a second dialog from opening; _noticePending records a request made before
    /// the view was loaded, which MarketingLoaded replays.
    /// </summary>
    private bool _noticeBusy;
    private bool _noticePending;
    private string _noticeAccount = string.Empty;
    /// <summary>
    /// Both are kept so HideMarketingNotice can close the dialog and cancel its downloads from
    /// outside ShowMarketingNoticeAsync.
    /// </summary>
    private ContentDialog? _noticeDialog;
    private CancellationTokenSource? _noticeRequest;

    public ObservableCollection<GameCardViewModel> Games { get; } = new();

    public ObservableCollection<GameCardViewModel> PreviewGames { get; } = new();

    /// <summary>
    /// Holds one card normally and two during an animation, when the next slide sits below the
    /// current one.
    /// </summary>
    public ObservableCollection<GameCardViewModel> PreviewSlides { get; } = new();

    /// <summary>
    /// The access token, account and token provider are passed to both cloud providers. The
    /// constructor itself starts no catalog load.
    /// </summary>
    public BarrageGameView(
        IntPtr ownerHwnd,
        Func<GameCatalogItem, Task> launchGame,
        Action hideWindow,
        Func<Task> handleInvalidSession,
        string? activeGameId,
        string? accessToken,
        string platformAccount,
        Func<bool, CancellationToken, Task<string?>> tokenProvider)
    {
        _launchGame = launchGame;
        _hideWindow = hideWindow;
        _handleInvalidSession = handleInvalidSession;
        _activeGameId = activeGameId;
        _noticeAccount = platformAccount;
        InitializeComponent();
        DataContext = App.Localization.Strings;
        // Must follow InitializeComponent, which creates CategoryBox; RefreshCategoryLabels
        // returns early while it is null.
        RefreshCategoryLabels();
        FlowDirection = App.Localization.FlowDirection;
        // Removed again in Dispose.
        App.Localization.LanguageChanged += OnLanguageChanged;
        _catalogProvider = new CloudGameCatalogProvider(accessToken, platformAccount, tokenProvider);
        _packageProvider = new CloudGamePackageProvider(accessToken, platformAccount, tokenProvider);
        _previewTimer.Tick += PreviewTimer_Tick;
        // Two Loaded handlers: one restarts the carousel, the other shows a notice that was
        // requested before loading.
        Loaded += PreviewView_Loaded;
        Loaded += MarketingLoaded;
        Unloaded += PreviewView_Unloaded;
    }

    /// <summary>
    /// Returns without loading while any install runs, because a reload clears _allGames and
    /// replaces the cards those installs are updating. A call made while a load is still running
    /// gets that same task, so two quick clicks cause one request.
    /// </summary>
    public Task RefreshCatalogAsync()
    {
        if (_disposed || _installOperations.Count > 0)
        {
            return Task.CompletedTask;
        }

        if (_catalogLoadTask is { IsCompleted: false })
        {
            return _catalogLoadTask;
        }

        _catalogLoadTask = LoadGamesAsync();
        return _catalogLoadTask;
    }

    /// <summary>
    /// Resets the whole page to its loading state before awaiting the provider, then rebuilds the
    /// cards and filters, or shows an error panel with a retry button.
    /// </summary>
    private async Task LoadGamesAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Incremented before the first await, so a Dispose during the request defers releasing the
        // providers until the finally block decrements it.
        _activeOperations++;
        LoadingIndicator.IsActive = true;
        LoadingPanel.Visibility = Visibility.Visible;
        EmptyPanel.Visibility = Visibility.Collapsed;
        GamesGrid.Visibility = Visibility.Collapsed;
        Games.Clear();
        StopPreviewTransition();
        PreviewGames.Clear();
        PreviewSlides.Clear();
        _previewIndex = 0;
        PreviewViewport.Visibility = Visibility.Collapsed;
        RefreshButton.IsEnabled = false;
        _allGames.Clear();
        try
        {
            var games = await _catalogProvider.GetGamesAsync(_lifetime.Token);
            // The view may have been disposed while the request was awaited, so no UI is touched
            // after that.
            if (_disposed)
            {
                return;
            }

            RalnoVikLog.Write("game-catalog", $"catalog refreshed count={games.Count}");
            foreach (var game in games)
            {
                var card = new GameCardViewModel(game);
                // Installed state comes from the installer's check against disk; the active marker
                // comes from _activeGameId.
                card.SetInstalled(_installer.IsInstalled(game));
                card.SetActiveGame(_activeGameId);
                _allGames.Add(card);
            }

            LoadingIndicator.IsActive = false;
            LoadingPanel.Visibility = Visibility.Collapsed;
            // Runs before ApplyFilters so that a selected category no longer present in the new
            // catalog is reset to "all" before filtering.
            RefreshCategoryAvailability();
            ApplyFilters();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (GameCatalogAuthenticationException exception)
        {
            RalnoVikLog.Write("game-catalog", $"authentication rejected: {exception.Message}");
            if (!_disposed)
            {
                await _handleInvalidSession();
            }
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("game-catalog", $"load failed: {exception}");
            if (_disposed)
            {
                return;
            }

            LoadingIndicator.IsActive = false;
            LoadingPanel.Visibility = Visibility.Collapsed;
            EmptyMessage.Text = App.Localization.Format("game_center.load_failed", exception.Message);
            // On a load failure the retry button replaces the clear-filters button in the empty
            // panel.
            ClearFiltersButton.Visibility = Visibility.Collapsed;
            RetryCatalogButton.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            _activeOperations--;
            if (!_disposed)
            {
                // Refresh stays disabled while any install is running, matching the guard in
                // RefreshCatalogAsync.
                RefreshButton.IsEnabled = _installOperations.Count == 0;
            }

            // Called after the decrement, so a Dispose that happened during the load releases the
            // providers now.
            TryDisposeResources();
        }
    }

    /// <summary>
    /// A click on a card only starts an install for a missing game; launching is done through the
    /// primary action button.
    /// </summary>
    private async void GamesGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is GameCardViewModel card &&
            !card.Game.IsComingSoon &&
            !_installer.IsInstalled(card.Game))
        {
            await EnsureInstalledAsync(card);
        }
    }

    /// <summary>
    /// Installs the game if it is missing. Otherwise it launches the game, marks it active and
    /// hides the window. A launch failure is shown on the card.
    /// </summary>
    private async void PrimaryGameAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameCardViewModel card } ||
            card.Game.IsComingSoon ||
            card.IsBusy)
        {
            return;
        }

        if (!_installer.IsInstalled(card.Game))
        {
            await EnsureInstalledAsync(card);
            return;
        }

        try
        {
            card.SetStage(GameCardState.Launching, 100, L("game_center.launching"));
            await _launchGame(card.Game);
            card.SetInstalled(true);
            SetActiveGame(card.Game.Id);
            _hideWindow();
        }
        catch (Exception exception)
        {
            card.SetFailed(exception.Message);
        }
    }

    private void OpenGameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameCardViewModel card } ||
            card.Game.IsComingSoon ||
            card.IsBusy)
        {
            return;
        }

        try
        {
            _installer.OpenFolder(card.Game);
        }
        catch (Exception exception)
        {
            card.SetFailed(exception.Message);
        }
    }

    private void OpenDocumentation_Click(object sender, RoutedEventArgs e)
    {
        // The pattern matches only when the card's game has a non-null DocumentationUrl.
        if (sender is not Button { Tag: GameCardViewModel { Game.DocumentationUrl: { } url } card })
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URI with its default handler.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            card.SetFailed(exception.Message);
        }
    }

    /// <summary>
    /// Installs one card's game in order: validate, download with progress, check for cancellation,
    /// extract with progress, then verify with IsInstalled. The downloaded package is deleted
    /// whether extraction succeeds, fails or is cancelled. Card state reflects each stage, and all
    /// failures end up on the card rather than escaping.
    /// </summary>
    private async Task EnsureInstalledAsync(GameCardViewModel card)
    {
        if (_disposed ||
            card is null ||
            card.Game.IsComingSoon ||
            card.IsBusy)
        {
            return;
        }

        _activeOperations++;
        // Linked to _lifetime, so either this card's cancel button or Dispose cancels the install.
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            // Registered before any await, so CancelInstall_Click can find the install and
            // RefreshCatalogAsync sees it as running.
            _installOperations[card] = operation;
            RefreshButton.IsEnabled = false;
            try
            {
                // Checked again here because the game may have become installed since the click.
                if (_installer.IsInstalled(card.Game))
                {
                    card.SetInstalled(true);
                    return;
                }

                RalnoVikLog.Write("game-install", $"installation requested game={card.Game.Id} version={card.Game.Version}");
                card.SetStage(GameCardState.Validating, 0, L("game_center.validating"));
                string? packagePath;
                // The pump records the latest reported percentage and applies it to the card on a
                // 200 ms dispatcher tick, so frequent reports cause at most one card update per
                // tick.
                using (var downloadProgress = new GameProgressPump(value =>
                {
                    if (!_disposed)
                    {
                        card.SetStage(
                            GameCardState.Downloading,
                            value,
                            App.Localization.Format("game_center.downloading_percent", value));
                    }
                }))
                {
                    // Disposing the pump after the download stops its timer; a value reported
                    // after the last tick is not applied.
                    packagePath = await _packageProvider.GetPackageAsync(
                        card.Game,
                        downloadProgress,
                        operation.Token);
                }

                // The provider may return normally even when cancellation was requested, so
                // cancellation is checked here before anything is extracted, after deleting the
                // package it returned.
                if (operation.Token.IsCancellationRequested && packagePath is not null)
                {
                    StreamingGamePackageProvider.DeletePackage(packagePath);
                }

                operation.Token.ThrowIfCancellationRequested();
                // A null path means the provider returned no package; the card is reset to not
                // installed and no error is shown.
                if (packagePath is null)
                {
                    if (!_disposed)
                    {
                        card.SetInstalled(false);
                    }

                    return;
                }

                // The finally block below deletes the package after extraction, whatever the
                // outcome.
                try
                {
                    RalnoVikLog.Write("game-install", $"download completed game={card.Game.Id}; extraction started");
                    if (_disposed)
                    {
                        return;
                    }

                    card.SetStage(GameCardState.Extracting, 0, L("game_center.extracting"));
                    using (var extractionProgress = new GameProgressPump(value =>
                    {
                        if (!_disposed)
                        {
                            card.SetStage(
                                GameCardState.Extracting,
                                value,
                                App.Localization.Format("game_center.extracting_percent", value));
                        }
                    }))
                    {
                        await _installer.InstallAsync(
                            card.Game,
                            packagePath,
                            extractionProgress,
                            operation.Token);
                    }

                    // Checked again after extraction, so a cancel that arrived during the install
                    // is reported as cancelled.
                    operation.Token.ThrowIfCancellationRequested();
                    if (_disposed)
                    {
                        return;
                    }

                    card.SetStage(GameCardState.Validating, 100, L("game_center.validating"));
                    // Verifies the result on disk. A missing install becomes an
                    // InvalidDataException with a localized message, which the general handler
                    // below shows on the card.
                    if (!_installer.IsInstalled(card.Game))
                    {
                        throw new InvalidDataException(L("game.error.not_installed"));
                    }

                    card.SetInstalled(true);
                    RalnoVikLog.Write("game-install", $"installation completed game={card.Game.Id} version={card.Game.Version}");
                }
                finally
                {
                    StreamingGamePackageProvider.DeletePackage(packagePath);
                }
            }
            catch (OperationCanceledException) when (operation.IsCancellationRequested)
            {
                RalnoVikLog.Write("game-install", $"installation cancelled game={card.Game.Id}");
                if (!_disposed)
                {
                    card.SetInstalled(_installer.IsInstalled(card.Game));
                }
            }
            catch (GamePackageDownloadException exception)
            {
                // The log gets the inner cause when there is one, but the card shows a fixed
                // localized message.
                RalnoVikLog.Write("game-install", $"package download incomplete game={card.Game.Id}: {exception.InnerException?.Message ?? exception.Message}");
                if (!_disposed)
                {
                    card.SetFailed(L("game.error.download_incomplete"));
                }
            }
            catch (Exception exception)
            {
                RalnoVikLog.Write("game-install", $"installation failed game={card.Game.Id}: {exception.GetType().Name}: {exception.Message}");
                if (!_disposed)
                {
                    card.SetFailed(exception.Message);
                }
            }
            finally
            {
                // Removed before RefreshButton is recomputed, so the count reflects the finished
                // install. ApplyFilters then refreshes the grid and counts, because installed
                // state may have changed.
                _installOperations.Remove(card);
                _activeOperations--;
                if (!_disposed)
                {
                    RefreshButton.IsEnabled = _installOperations.Count == 0;
                    ApplyFilters();
                }

                TryDisposeResources();
            }
        }
        finally
        {
            // Disposed only after the inner finally has removed it from _installOperations, so
            // CancelInstall_Click cannot reach a disposed source through the map.
            operation.Dispose();
        }
    }

    private void CancelInstall_Click(object sender, RoutedEventArgs e)
    {
        // Cancels only the install of this button's card; it does nothing when that card has no
        // running install.
        if (sender is Button { Tag: GameCardViewModel card } &&
            _installOperations.TryGetValue(card, out var operation))
        {
            operation.Cancel();
        }
    }

    private async void RetryCatalog_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCatalogAsync();
    }

    private void LibraryTab_Click(object sender, RoutedEventArgs e)
    {
        // Tag "installed" selects installed-only, and any other sender selects all games. Both
        // toggles are then set explicitly so exactly one stays checked.
        _installedOnly = sender is ToggleButton { Tag: "installed" };
        AllGamesTab.IsChecked = !_installedOnly;
        InstalledTab.IsChecked = _installedOnly;
        ApplyFilters();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _hideWindow();
    }

    private void BusinessTab_Click(object sender, RoutedEventArgs e)
    {
        // Any tag other than "prank" maps to "barrage"; both toggles are set so exactly one is
        // checked.
        _selectedBusiness = sender is ToggleButton { Tag: "prank" } ? "prank" : "barrage";
        BarrageBusinessTab.IsChecked = _selectedBusiness == "barrage";
        PrankBusinessTab.IsChecked = _selectedBusiness == "prank";
        ApplyFilters();
    }

    /// <summary>
    /// Returns 1 only when the toggle is checked; unchecked and null give 0.
    /// </summary>
    private double TabUnderlineOpacity(bool? isChecked) => isChecked == true ? 1 : 0;

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes made by RefreshCategoryAvailability. The null-conditional covers
        // calls made before the CategoryBox field is assigned.
        if (!_updatingFilters &&
            CategoryBox?.SelectedItem is ComboBoxItem { Tag: string category })
        {
            _selectedCategory = category;
            ApplyFilters();
        }
    }

    private void GameSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilters();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Resets category, library tab and search text, but keeps the business tab. Setting Text
        // and SelectedIndex may raise their own handlers; the final ApplyFilters covers the case
        // where they don't.
        _selectedCategory = "all";
        _installedOnly = false;
        AllGamesTab.IsChecked = true;
        InstalledTab.IsChecked = false;
        GameSearchBox.Text = string.Empty;
        CategoryBox.SelectedIndex = 0;
        ApplyFilters();
    }

    /// <summary>
    /// Hides every category item that no loaded card matches, across all businesses, while "all"
    /// always stays visible. If the selected category now matches no card, it falls back to "all"
    /// and index 0. This also happens when the catalog is empty, because Any is then false for
    /// "all" as well.
    /// </summary>
    private void RefreshCategoryAvailability()
    {
        _updatingFilters = true;
        foreach (var item in CategoryBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string category)
            {
                var available = category == "all" ||
                    _allGames.Any(card => MatchesCategory(card, category));
                item.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        if (!_allGames.Any(card => MatchesCategory(card, _selectedCategory)))
        {
            _selectedCategory = "all";
            CategoryBox.SelectedIndex = 0;
        }

        _updatingFilters = false;
    }

    /// <summary>
    /// Rebuilds Games from _allGames using business, category and search text, where search is a
    /// case-insensitive match on name or description. New cards come first, newest ReleasedAt
    /// first. Non-new cards all get a null key, so the stable LINQ sort keeps them in catalog
    /// order. For example, new cards A (released in March) and B (released in May) followed by old
    /// cards C and D end up as B, A, C, D.
    /// </summary>
    private void ApplyFilters()
    {
        // Controls may still be null when a handler fires before the markup is fully created, and
        // a disposed view is left as it is.
        if (GamesGrid is null || EmptyPanel is null || _disposed)
        {
            return;
        }

        var query = GameSearchBox?.Text?.Trim() ?? string.Empty;
        var filtered = _allGames
            .Where(card =>
                card.Game.GameType == _selectedBusiness &&
                MatchesCategory(card, _selectedCategory) &&
                (query.Length == 0 ||
                 card.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                 card.Description.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(card => card.IsNew)
            .ThenByDescending(card => card.IsNew ? card.Game.ReleasedAt : null)
            .ToArray();
        Games.Clear();
        // Called on every filter pass, but it returns early when the preview set is unchanged, so
        // typing in the search box does not restart the carousel. The preview set depends only on
        // the business, not on search or category.
        UpdatePreviewGames();
        foreach (var card in filtered)
        {
            // Coming-soon cards never enter the grid; they only appear in the preview carousel.
            // The installed-only tab is applied here, after sorting.
            if (!card.Game.IsComingSoon && (!_installedOnly || card.IsInstalled))
            {
                Games.Add(card);
            }
        }

        // Both counts ignore search and category and depend only on the business. The "all" count
        // excludes coming-soon cards.
        AllCount.Text = _allGames.Count(card => card.Game.GameType == _selectedBusiness && !card.Game.IsComingSoon).ToString();
        InstalledCount.Text = _allGames.Count(card => card.Game.GameType == _selectedBusiness && card.IsInstalled).ToString();
        ResizeCards();
        var hasGames = Games.Count > 0;
        GamesGrid.Visibility = Games.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FirstUseHint.Visibility = Games.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var hasFilter = _installedOnly || _selectedCategory != "all" || query.Length > 0;
        // The message is chosen in order: no cards loaded at all, then a filter that removed
        // everything, then a business with nothing to show.
        EmptyMessage.Text = App.Localization.Get(
            _allGames.Count == 0 ? "game_center.catalog_empty" :
            hasFilter ? "game_center.no_matches" :
            "game_center.no_games");
        ClearFiltersButton.Visibility = !hasGames && hasFilter ? Visibility.Visible : Visibility.Collapsed;
        RetryCatalogButton.Visibility = Visibility.Collapsed;
        // The empty panel is also hidden when no filter is set and the carousel has entries, so a
        // business with only upcoming games shows the carousel instead of a "no games" message.
        EmptyPanel.Visibility = hasGames || (!hasFilter && PreviewGames.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void LibraryHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ResizeCards();
    }

    /// <summary>
    /// The preview set is every card of the current business that is coming soon, or in internal
    /// test with preview enabled. When it differs element by element from the current list, the
    /// carousel restarts at the first slide.
    /// </summary>
    private void UpdatePreviewGames()
    {
        var previewCards = _allGames
            .Where(card => card.Game.GameType == _selectedBusiness &&
                (card.Game.IsComingSoon ||
                (card.Game.IsInternalTest && card.Game.PreviewEnabled)))
            .ToArray();
        if (PreviewGames.SequenceEqual(previewCards))
        {
            return;
        }

        StopPreviewTransition();
        PreviewGames.Clear();
        foreach (var card in previewCards)
        {
            PreviewGames.Add(card);
        }

        _previewIndex = 0;
        ShowCurrentPreview();
        PreviewViewport.Visibility = previewCards.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        StartPreviewTimer();
    }

    private void ShowCurrentPreview()
    {
        // Resets the scroll offset and leaves only the current slide. Callers keep _previewIndex
        // within range by resetting it to 0 or wrapping it with modulo.
        PreviewTranslate.Y = 0;
        PreviewSlides.Clear();
        if (PreviewGames.Count > 0)
        {
            PreviewSlides.Add(PreviewGames[_previewIndex]);
        }
    }

    private void StartPreviewTimer()
    {
        if (!_disposed &&
            IsLoaded &&
            _previewWindowVisible &&
            !_previewHovered &&
            !_previewFocused &&
            PreviewGames.Count > 1 &&
            _previewTransition is null)
        {
            _previewTimer.Start();
        }
    }

    private void PreviewTimer_Tick(object? sender, object e)
    {
        // Stopped first so the timer acts as one-shot; a later StartPreviewTimer call arms it
        // again.
        _previewTimer.Stop();
        if (_disposed ||
            !IsLoaded ||
            !_previewWindowVisible ||
            _previewHovered ||
            _previewFocused ||
            PreviewGames.Count < 2)
        {
            return;
        }

        // Wraps around: with three previews at index 2, the next index is 0.
        var next = (_previewIndex + 1) % PreviewGames.Count;
        // When system animations are off, the slide is swapped at once and the timer restarted.
        if (!new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
        {
            _previewIndex = next;
            ShowCurrentPreview();
            StartPreviewTimer();
            return;
        }

        // The next slide is appended below the current one. Animating Y from 0 to minus the
        // viewport height over 300 ms scrolls the current slide out and the next one in.
        PreviewSlides.Add(PreviewGames[next]);
        var animation = new DoubleAnimation
        {
            From = 0,
            To = -PreviewViewport.Height,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTarget(animation, PreviewTranslate);
        Storyboard.SetTargetProperty(animation, nameof(TranslateTransform.Y));
        _previewTransition = new Storyboard();
        _previewTransition.Children.Add(animation);
        _previewTransition.Completed += PreviewTransition_Completed;
        _previewTransition.Begin();
    }

    /// <summary>
    /// Resetting Y to 0 and keeping only the new slide shows the same picture the animation ended
    /// on. The index is advanced here, after the animation, rather than in the tick.
    /// </summary>
    private void PreviewTransition_Completed(object? sender, object e)
    {
        StopPreviewTransition();
        if (_disposed || PreviewGames.Count == 0)
        {
            return;
        }

        _previewIndex = (_previewIndex + 1) % PreviewGames.Count;
        ShowCurrentPreview();
        StartPreviewTimer();
    }

    private void StopPreviewTransition()
    {
        _previewTimer.Stop();
        if (_previewTransition is not null)
        {
            // Detached before stopping, so this storyboard can no longer call
            // PreviewTransition_Completed and advance the index afterwards.
            _previewTransition.Completed -= PreviewTransition_Completed;
            _previewTransition.Stop();
            _previewTransition = null;
        }

        PreviewTranslate.Y = 0;
    }

    private void PreviewViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        PreviewList.Width = e.NewSize.Width;
        // The clip uses the viewport's set Height, so the second slide waiting below stays hidden
        // until it scrolls in.
        PreviewClip.Rect = new Rect(
            0,
            0,
            e.NewSize.Width,
            PreviewViewport.Height);
    }

    private void PreviewViewport_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Hover and focus each pause the carousel. Leaving resumes it through StartPreviewTimer,
        // which still checks every other condition.
        _previewHovered = true;
        _previewTimer.Stop();
    }

    private void PreviewViewport_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        _previewHovered = false;
        StartPreviewTimer();
    }

    private void PreviewViewport_GotFocus(object sender, RoutedEventArgs e)
    {
        _previewFocused = true;
        _previewTimer.Stop();
    }

    private void PreviewViewport_LostFocus(object sender, RoutedEventArgs e)
    {
        _previewFocused = false;
        StartPreviewTimer();
    }

    private void PreviewView_Loaded(object sender, RoutedEventArgs e)
    {
        StartPreviewTimer();
    }

    /// <summary>
    /// The flag is stored even after disposal. Hiding the window closes any notice and runs the
    /// same reset as Unloaded.
    /// </summary>
    internal void SetPreviewWindowVisible(bool visible)
    {
        _previewWindowVisible = visible;
        if (_disposed)
        {
            return;
        }

        if (visible)
        {
            StartPreviewTimer();
        }
        else
        {
            HideMarketingNotice();
            PreviewView_Unloaded(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Leaves a single, unscrolled slide and clears hover and focus, so the carousel is not left
    /// paused when the view returns.
    /// </summary>
    private void PreviewView_Unloaded(object sender, RoutedEventArgs e)
    {
        StopPreviewTransition();
        ShowCurrentPreview();
        _previewHovered = false;
        _previewFocused = false;
    }

    /// <summary>
    /// Sizes every card for three columns after 32 px of padding, with a 180 px minimum. At 800 px,
    /// (800 − 32) / 3 = 256. At 500 px, 156 rounds up to 180. Hidden cards are sized too, so a
    /// filter change needs no resize.
    /// </summary>
    private void ResizeCards()
    {
        if (LibraryHost is null || LibraryHost.ActualWidth <= 0)
        {
            return;
        }

        const double minimumWidth = 180;
        var width = Math.Max(minimumWidth, Math.Floor((LibraryHost.ActualWidth - 32) / 3));
        foreach (var card in _allGames)
        {
            card.CardWidth = width;
        }
    }

    private static bool MatchesCategory(GameCardViewModel card, string category)
    {
        // "all" matches every card; other categories are compared case-insensitively.
        return category == "all" ||
            string.Equals(card.Category, category, StringComparison.OrdinalIgnoreCase);
    }

    private void CoverImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (sender is Image image)
        {
            var source = (image.Source as BitmapImage)?.UriSource;
            // GetLeftPart(UriPartial.Path) keeps scheme, host and path only, so query and fragment
            // are not logged.
            RalnoVikLog.Write(
                "game-catalog",
                $"cover load failed source={source?.GetLeftPart(UriPartial.Path) ?? "unknown"} error={e.ErrorMessage}");
            image.Source = new BitmapImage(new Uri("ms-appx:///Assets/icon_game.png"));
        }
    }

    /// <summary>
    /// Also stored so cards from a later catalog load get the same marker.
    /// </summary>
    public void SetActiveGame(string? gameId)
    {
        _activeGameId = gameId;
        foreach (var card in _allGames)
        {
            card.SetActiveGame(gameId);
        }
    }

    /// <summary>
    /// Safe to call more than once. _disposed is set first so pending continuations see it, then
    /// listeners are detached, the notice is closed and all work is cancelled. Providers and
    /// _lifetime are released now only if nothing is in flight; otherwise the last operation's
    /// finally does it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        HideMarketingNotice();
        Loaded -= MarketingLoaded;
        StopPreviewTransition();
        _previewTimer.Tick -= PreviewTimer_Tick;
        Loaded -= PreviewView_Loaded;
        Unloaded -= PreviewView_Unloaded;
        App.Localization.LanguageChanged -= OnLanguageChanged;
        _lifetime.Cancel();
        // Iterates a copy, so the loop is unaffected if cancellation leads to entries being
        // removed from the map.
        foreach (var operation in _installOperations.Values.ToArray())
        {
            operation.Cancel();
        }

        TryDisposeResources();
    }

    private void MarketingLoaded(object sender, RoutedEventArgs e)
    {
        if (_noticePending)
        {
            // Replays a notice requested before the view was loaded; the task is not awaited
            // because this is an event handler.
            _ = ShowMarketingNoticeAsync();
        }
    }

    private void HideMarketingNotice()
    {
        _noticePending = false;
        // Cancelling stops the dialog's downloads, and Hide fires the dialog's Closing handler.
        _noticeRequest?.Cancel();
        _noticeDialog?.Hide();
    }

    /// <summary>
    /// Fetches the current notice and shows it once per account and revision, as decided by
    /// NoticeSession. It shows an image carousel when the notice has images, and a scrollable text
    /// body otherwise. After the dialog closes, the dismissal is recorded together with the
    /// suppress checkbox state. The finally block clears the shared fields so the next call can
    /// show again.
    /// </summary>
    internal async Task ShowMarketingNoticeAsync()
    {
        if (_disposed || _noticeBusy)
        {
            return;
        }

        // Before loading there is no XamlRoot to host a dialog, so the request is deferred to
        // MarketingLoaded. A hidden window drops the request instead of deferring it.
        if (!IsLoaded || XamlRoot is null)
        {
            _noticePending = true;
            return;
        }

        if (!_previewWindowVisible)
        {
            return;
        }

        _noticePending = false;
        _noticeBusy = true;
        using var cancellation = new CancellationTokenSource();
        _noticeRequest = cancellation;
        DispatcherTimer? carouselTimer = null;
        TypedEventHandler<XamlRoot, XamlRootChangedEventArgs>? rootChanged = null;
        // Captured so the Changed handler is removed from the same root that it was added to.
        var root = XamlRoot;
        try
        {
            using var client = new MarketingNoticeClient();
            var notice = await client.GetAsync(cancellation.Token);
            // Checked again after the fetch, since the window may have been hidden or the view
            // disposed while it was awaited.
            if (cancellation.IsCancellationRequested || _disposed || !_previewWindowVisible ||
                notice is null || !NoticeSession.ShouldShow(_noticeAccount, notice.Revision))
            {
                return;
            }

            var suppress = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = App.Localization.Get("marketing.suppress_this_run"),
                    TextWrapping = TextWrapping.Wrap
                },
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = App.Localization.FlowDirection
            };
            var content = new StackPanel { Spacing = 8 };
            var dialog = new ContentDialog
            {
                Content = content,
                XamlRoot = root,
                RequestedTheme = ElementTheme.Dark,
                FlowDirection = App.Localization.FlowDirection
            };
            _noticeDialog = dialog;
            // The carousel state below (index, loading, hovering, cache) lives in locals that the
            // nested functions and event handlers share.
            var images = notice.Images;
            if (images is { Count: > 0 })
            {
                var index = 0;
                var loading = false;
                // Automatic rotation only runs when system animations are on; the buttons work
                // either way.
                var automatic = new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
                var hovering = false;
                // Bytes are cached by image Id for this dialog, so revisiting an image does not
                // download it again.
                var imageCache = new Dictionary<string, byte[]>();
                var poster = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
                AutomationProperties.SetName(poster, notice.Title);
                var status = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var imageArea = new Grid();
                imageArea.Children.Add(poster);
                imageArea.Children.Add(status);
                content.Children.Add(imageArea);
                var counter = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                var previous = new Button { Content = "‹", MinWidth = 44, MinHeight = 44 };
                var next = new Button { Content = "›", MinWidth = 44, MinHeight = 44 };
                AutomationProperties.SetName(previous, App.Localization.Get("marketing.previous"));
                AutomationProperties.SetName(next, App.Localization.Get("marketing.next"));
                // Kept left-to-right so the previous and next buttons keep their sides in
                // right-to-left languages.
                var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12, FlowDirection = FlowDirection.LeftToRight };
                controls.Children.Add(previous);
                controls.Children.Add(counter);
                controls.Children.Add(next);
                if (images.Count > 1)
                {
                    content.Children.Add(controls);
                }

                // Ignores the request while another image is loading. The target wraps around:
                // with 3 images, target −1 gives (−1 + 3) % 3 = 2 and target 3 gives 0. Callers
                // only pass index ± 1, or 0.
                async Task LoadImageAsync(int target)
                {
                    if (loading || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    loading = true;
                    previous.IsEnabled = next.IsEnabled = false;
                    index = (target + images.Count) % images.Count;
                    poster.Source = null;
                    counter.Text = $"{index + 1} / {images.Count}";
                    status.Text = App.Localization.Get("marketing.loading");
                    // The frame is sized to the new image before downloading, so the loading text
                    // sits in an area of the final size.
                    PrepareImageFrame();
                    try
                    {
                        if (!imageCache.TryGetValue(images[index].Id, out var cachedBytes))
                        {
                            cachedBytes = await client.GetImageAsync(images[index], cancellation.Token);
                            imageCache[images[index].Id] = cachedBytes;
                        }

                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        var bitmap = new BitmapImage
                        {
                            DecodePixelWidth = (int)Math.Ceiling(poster.Width * root.RasterizationScale)
                        };
                        using var stream = new MemoryStream(cachedBytes);
                        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        poster.Source = bitmap;
                        status.Text = "";
                    }
                    catch (Exception exception)
                    {
                        // A failure after cancellation is not shown. The log records only the
                        // exception type.
                        if (!cancellation.IsCancellationRequested)
                        {
                            status.Text = App.Localization.Get("marketing.image_failed");
                        }

                        RalnoVikLog.Write("marketing", $"image unavailable: {exception.GetType().Name}");
                    }
                    finally
                    {
                        // Runs on every path, including early returns, so the buttons are never
                        // left disabled.
                        loading = false;
                        previous.IsEnabled = next.IsEnabled = true;
                    }
                }

                // Fits the current image into the root minus margins: width between 120 and 960,
                // and height at least 80. With a 1280×720 root and several images, the limits are
                // 960 × 480. The content is at least 320 wide, and the dialog's width resources
                // are overridden so the dialog can grow to the root width minus 32, up to 1008.
                void PrepareImageFrame()
                {
                    var maximumWidth = Math.Max(120, Math.Min(960, root.Size.Width - 96));
                    var maximumHeight = Math.Max(80, root.Size.Height - (images.Count > 1 ? 240 : 184));
                    var fit = MarketingNoticeLayout.Fit(images[index].Width, images[index].Height, maximumWidth, maximumHeight);
                    poster.Width = fit.Width;
                    poster.Height = fit.Height;
                    imageArea.Height = fit.Height;
                    content.Width = Math.Min(maximumWidth, Math.Max(fit.Width, 320));
                    dialog.Resources["ContentDialogMaxWidth"] = Math.Min(1008, root.Size.Width - 32);
                    dialog.Resources["ContentDialogMinWidth"] = 0d;
                }

                // Ticks every 5 s but does nothing while automatic rotation is off, the pointer is
                // over the image, or a load is running.
                carouselTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                carouselTimer.Tick += async (_, _) =>
                {
                    if (automatic && !hovering && !loading)
                    {
                        await LoadImageAsync(index + 1);
                    }
                };
                previous.Click += async (_, _) =>
                {
                    // The timer is stopped during a manual load and restarted afterwards, so the
                    // next automatic step comes a full interval after the click.
                    carouselTimer.Stop();
                    await LoadImageAsync(index - 1);
                    if (!cancellation.IsCancellationRequested)
                    {
                        carouselTimer.Start();
                    }
                };
                next.Click += async (_, _) =>
                {
                    carouselTimer.Stop();
                    await LoadImageAsync(index + 1);
                    if (!cancellation.IsCancellationRequested)
                    {
                        carouselTimer.Start();
                    }
                };
                imageArea.PointerEntered += (_, _) => hovering = true;
                imageArea.PointerExited += (_, _) => hovering = false;
                // Re-fits the frame when the root changes size or scale.
                rootChanged = (_, _) => PrepareImageFrame();
                root.Changed += rootChanged;
                PrepareImageFrame();
                // The first image loads only once the dialog is open, and the timer starts only
                // when there is more than one image.
                dialog.Opened += async (_, _) =>
                {
                    await LoadImageAsync(0);
                    if (!cancellation.IsCancellationRequested && images.Count > 1)
                    {
                        carouselTimer.Start();
                    }
                };
            }
            else
            {
                dialog.Title = notice.Title;
                content.Children.Add(new ScrollViewer
                {
                    MaxHeight = Math.Max(120, Math.Min(400, ActualHeight - 240)),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = notice.Body,
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true
                    }
                });
            }

            // The suppress checkbox takes the star column and the close button the auto column on
            // the right; the grid stays left-to-right while each control keeps the language's
            // direction.
            var footer = new Grid
            {
                ColumnSpacing = 16,
                Margin = new Thickness(0, 16, 0, 0),
                FlowDirection = FlowDirection.LeftToRight
            };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var close = new Button
            {
                Content = App.Localization.Get("marketing.close"),
                MinWidth = 96,
                MinHeight = 36,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = App.Localization.FlowDirection
            };
            close.Click += (_, _) => dialog.Hide();
            // Every way of closing (button, Escape, HideMarketingNotice) passes through here,
            // stopping the carousel and cancelling any image download.
            dialog.Closing += (_, _) =>
            {
                carouselTimer?.Stop();
                cancellation.Cancel();
            };
            Grid.SetColumn(close, 1);
            footer.Children.Add(suppress);
            footer.Children.Add(close);
            content.Children.Add(footer);
            dialog.KeyDown += (_, args) =>
            {
                if (args.Key == global::Windows.System.VirtualKey.Escape)
                {
                    dialog.Hide();
                    args.Handled = true;
                }
            };

            await dialog.ShowAsync();
            // Reached only when the dialog closes normally; the checkbox state decides whether
            // this revision stays suppressed for the account.
            NoticeSession.Dismiss(_noticeAccount, notice.Revision, suppress.IsChecked == true);
        }
        catch (Exception exception)
        {
            // Every failure, including cancellation, is logged by type and swallowed, so callers
            // that don't await this task never see a fault.
            RalnoVikLog.Write("marketing", $"notice skipped: {exception.GetType().Name}");
        }
        finally
        {
            // Cancel and Stop run again here for paths that never opened the dialog. The fields
            // are cleared so a later call can show a notice.
            cancellation.Cancel();
            carouselTimer?.Stop();
            if (rootChanged is not null)
            {
                root.Changed -= rootChanged;
            }
            _noticeDialog = null;
            _noticeRequest = null;
            _noticeBusy = false;
        }
    }

    /// <summary>
    /// Releases the providers and _lifetime only after Dispose, only once, and only when no load or
    /// install is running. It is called from Dispose and from each operation's finally, so
    /// whichever comes last does the work. For example, Dispose during a download returns here at
    /// count 1, and the install's finally releases at count 0.
    /// </summary>
    private void TryDisposeResources()
    {
        if (!_disposed || _resourcesDisposed || _activeOperations != 0)
        {
            return;
        }

        _resourcesDisposed = true;
        (_catalogProvider as IDisposable)?.Dispose();
        (_packageProvider as IDisposable)?.Dispose();
        _lifetime.Dispose();
    }

    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
    {
        FlowDirection = App.Localization.FlowDirection;
        // Updates the category labels and every card, then ApplyFilters so the counts and empty
        // message are redrawn in the new language.
        RefreshLocalizedText();
    }

    private static string L(string key) => App.Localization.Get(key);

    private void RefreshLocalizedText()
    {
        RefreshCategoryLabels();
        foreach (var card in _allGames)
        {
            card.RefreshLocalization();
        }
        ApplyFilters();
    }

    private void RefreshCategoryLabels()
    {
        if (CategoryBox is null)
        {
            return;
        }

        foreach (var item in CategoryBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string category)
            {
                // The key is built from the item's tag: tag "all" reads
                // "game_center.category.all".
                item.Content = L($"game_center.category.{category}");
            }
        }
    }

    /// <summary>
    /// Throttles progress: Report only records the latest value, and a 200 ms dispatcher timer
    /// applies it, so a burst of reports results in at most one update per tick.
    /// </summary>
    private sealed class GameProgressPump : IProgress<double>, IDisposable
    {
        private readonly LatestProgress _latest = new();
        private readonly Action<double> _update;
        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher of the thread that created it, which is where
        /// the pump is constructed.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        private bool _disposed;

        public GameProgressPump(Action<double> update)
        {
            _update = update;
            _timer.Tick += Tick;
            _timer.Start();
        }

        public void Report(double value)
        {
            _latest.Report(value);
        }

        private void Tick(object? sender, object e)
        {
            // A value is applied only when TryTake yields one; after disposal nothing more is
            // applied.
            if (!_disposed && _latest.TryTake(out var value))
            {
                _update(value);
            }
        }

        /// <summary>
        /// Safe to call more than once; stops the timer and detaches the handler.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _timer.Stop();
            _timer.Tick -= Tick;
        }
    }
}
