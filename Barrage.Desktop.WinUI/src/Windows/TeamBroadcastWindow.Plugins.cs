/*
 * Shows a window of plugin cards built from the plugin catalog and the locally installed plugins,
 * and lets the user download, update or open the settings of each one. The constructor builds the
 * layout and starts InitializeStateAsync, which calls RefreshStateAsync to read the installed
 * plugins and fetch the catalog. RenderCards then rebuilds every card through CreateCard,
 * ApplyCardState and SetCover, and ArrangeCards places the cards in a grid whenever the scroll
 * viewer resizes or the cards are rebuilt. ActionButton_Click finds its card through the button's
 * DataContext, installs or opens settings, and refreshes the whole page after an install. The
 * _cards dictionary is the shared state, and it also carries open settings windows across
 * refreshes so TryCloseOpenSettings can find them.
 */
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Plugins;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Barrage.Desktop.WinUI.Windows;

public sealed partial class TeamBroadcastWindow : ToolWindowBase
{
    private readonly PluginInstallationService _plugins = new(null, null);
    private readonly Func<PluginManifest, string, IPluginSettingsRuntime> _runtimeFactory;
    private readonly Func<PluginManifest, Task> _pluginUpdated;
    /// <summary>
    /// Cards are keyed by plugin id, ignoring case, and RenderCards replaces all of them at once,
    /// so a card held by a click still in progress may no longer be the one stored here.
    /// </summary>
    private readonly Dictionary<string, PluginCard> _cards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the card roots, and ArrangeCards replaces its rows and columns on each layout
    /// pass. The spacing of 14 matches the spacing constant used in ArrangeCards.
    /// </summary>
    private readonly Grid _cardsPanel = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top, ColumnSpacing = 14, RowSpacing = 14 };
    /// <summary>
    /// Horizontal scrolling is disabled so that the available width, not scrolling, decides the
    /// column count in ArrangeCards.
    /// </summary>
    private readonly ScrollViewer _cardsScrollViewer = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Enabled };
    /// <summary>
    /// Sits over the card area in row 0 and is made visible by RenderCards only when no card was
    /// built.
    /// </summary>
    private readonly TextBlock _emptyState = new()
    {
        FontSize = 16,
        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 168, 175, 189)),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Page-level message in the second row; RenderCards clears it and InitializeStateAsync fills
    /// it on failure.
    /// </summary>
    private readonly TextBlock _pageStatus = new()
    {
        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 168, 175, 189)),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 0)
    };

    internal TeamBroadcastWindow(
        Func<PluginManifest, string, IPluginSettingsRuntime> runtimeFactory,
        Func<PluginManifest, Task> pluginUpdated
    ) : base("workspace.team_broadcast", 900, 650, true, false)
    {
        _runtimeFactory = runtimeFactory;
        _pluginUpdated = pluginUpdated;
        // Row 0 takes the remaining height for the cards and the empty state, and row 1 sizes
        // itself to the page status text.
        var root = new Grid { Padding = new Thickness(24, 20, 24, 24), Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 13, 16, 22)) };
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        _cardsScrollViewer.Content = _cardsPanel;
        // Every resize recomputes the column count from the new width.
        _cardsScrollViewer.SizeChanged += CardsScrollViewer_SizeChanged;
        root.Children.Add(_cardsScrollViewer);
        root.Children.Add(_emptyState);
        Grid.SetRow(_pageStatus, 1);
        root.Children.Add(_pageStatus);
        ContentHost.Children.Add(root);
        Closed += OnClosed;
        // Started without awaiting; InitializeStateAsync catches its own exceptions, so a failed
        // first load becomes a message instead of an unobserved fault.
        _ = InitializeStateAsync();
    }

    private void CardsScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeCards(e.NewSize.Width);

    private void ArrangeCards(double containerWidth)
    {
        const double minimumCardWidth = 250;
        const double maximumCardWidth = 250;
        const double spacing = 14;
        // Worked example: a width of 840 gives cardWidth 828, and (828 + 14) / (250 + 14) ≈ 3.19
        // floors to 3 columns. Any width below 262 clamps to 250 and gives 1 column.
        var cardWidth = Math.Max(minimumCardWidth, containerWidth - 12);
        var columns = Math.Max(1, (int)Math.Floor((cardWidth + spacing) / (maximumCardWidth + spacing)));
        // Definitions are rebuilt from scratch because the column count can change on every
        // resize.
        _cardsPanel.ColumnDefinitions.Clear();
        _cardsPanel.RowDefinitions.Clear();
        for (var index = 0; index < columns; index++)
        {
            _cardsPanel.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        }

        var cards = _cards.Values.ToArray();
        // Ceiling division: 7 cards in 3 columns give (7 + 2) / 3 = 3 rows, and zero cards give
        // zero rows.
        var rows = (cards.Length + columns - 1) / columns;
        for (var index = 0; index < rows; index++)
        {
            _cardsPanel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }

        for (var index = 0; index < cards.Length; index++)
        {
            // Row-major placement: with 3 columns, card index 4 goes to row 1, column 1.
            Grid.SetRow(cards[index].Root, index / columns);
            Grid.SetColumn(cards[index].Root, index % columns);
        }
    }

    private async Task InitializeStateAsync()
    {
        try
        {
            await RefreshStateAsync();
        }
        catch (Exception exception)
        {
            // Renders with an empty catalog so stale cards are dropped. The two texts are set
            // afterwards because RenderCards overwrites both the empty-state text and the page
            // status.
            RenderCards([], _plugins.GetInstalledPlugins());
            _emptyState.Text = App.Localization.Get("team_broadcast.page_unavailable");
            _pageStatus.Text = string.Format(App.Localization.Get("team_broadcast.error"), exception.Message);
        }
    }

    private void RenderCards(IReadOnlyList<PluginCatalogItem> catalogItems, IReadOnlyList<PluginManifest> installedItems)
    {
        foreach (var card in _cards.Values)
        {
            // The old cards are about to be discarded, and detaching the handler stops their
            // buttons from still reaching ActionButton_Click.
            card.ActionButton.Click -= ActionButton_Click;
        }

        // An open settings window moves to its plugin's new card, so TryCloseOpenSettings still
        // finds it after a refresh.
        var settingsWindows = _cards.Values.Where(card => card.SettingsWindow is not null).ToDictionary(card => card.Id, card => card.SettingsWindow, StringComparer.OrdinalIgnoreCase);
        _cards.Clear();
        _cardsPanel.Children.Clear();
        // ToDictionary throws on an id that repeats (ignoring case), and the exception propagates
        // to the caller of RenderCards.
        var catalogById = catalogItems.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        var installedById = installedItems.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        var pluginIds = PluginCardState.VisiblePluginIds(catalogById.Keys);
        // Cards are created in order of catalog display name, compared case-insensitively under
        // the current culture.
        foreach (var id in pluginIds.OrderBy(id => catalogById[id].Name, StringComparer.CurrentCultureIgnoreCase))
        {
            catalogById.TryGetValue(id, out var catalogItem);
            installedById.TryGetValue(id, out var manifest);
            // The state is derived from the catalog's and the install's stable version ids, from
            // whether a manifest exists, and from catalog compatibility; when there is no catalog
            // item, false is passed for compatibility.
            var state = PluginCardState.Resolve(
                catalogItem?.StableVersionId,
                manifest?.InstalledStableVersionId,
                manifest is not null,
                catalogItem is not null && PluginInstallationService.IsCompatible(catalogItem)
            );
            var card = CreateCard(id, catalogItem, manifest, state);
            // Reattaches any settings window that belonged to this id before the rebuild.
            card.SettingsWindow = settingsWindows.GetValueOrDefault(id);
            _cards.Add(id, card);
            _cardsPanel.Children.Add(card.Root);
        }

        // Before the first layout ActualWidth is 0, so a width of 840 picks the starting column
        // count (3 columns by the formula in ArrangeCards).
        ArrangeCards(_cardsScrollViewer.ActualWidth > 0 ? _cardsScrollViewer.ActualWidth : 840);
        _emptyState.Text = App.Localization.Get("team_broadcast.empty");
        // The empty state shows only when no card was built; otherwise it stays hidden behind the
        // grid.
        _emptyState.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _pageStatus.Text = string.Empty;
    }

    private PluginCard CreateCard(
        string id,
        PluginCatalogItem? catalogItem,
        PluginManifest? manifest,
        PluginCardState state
    )
    {
        // The fixed height of 236 equals the 146 cover row plus the 90 footer row.
        var root = new Grid { Height = 236, HorizontalAlignment = HorizontalAlignment.Stretch, Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 22, 26, 34)), BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 54, 61, 75)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14) };
        root.RowDefinitions.Add(new() { Height = new GridLength(146) });
        root.RowDefinitions.Add(new() { Height = new GridLength(90) });

        // With no row set, the cover sits in row 0 and fills it, cropping as needed.
        var cover = new Image { Stretch = Stretch.UniformToFill };
        root.Children.Add(cover);

        var footer = new Grid { Padding = new Thickness(14, 10, 12, 10), Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 24, 29, 38)) };
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var labels = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        // The title uses the catalog name first, then the installed manifest's name, then the raw
        // id.
        labels.Children.Add(new TextBlock
        {
            Text = catalogItem?.Name ?? manifest?.Name ?? id,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 243, 245, 250)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var status = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 168, 175, 189)), TextWrapping = TextWrapping.Wrap };
        labels.Children.Add(status);
        // Hidden until an install starts; the bar runs from 0 to 100, matching the percentage fed
        // in by the click handler.
        var progressPanel = new Grid { ColumnSpacing = 8, Visibility = Visibility.Collapsed };
        progressPanel.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        progressPanel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, MinWidth = 110, VerticalAlignment = VerticalAlignment.Center };
        var percentage = new TextBlock { Text = "0%", FontSize = 12, MinWidth = 34, TextAlignment = TextAlignment.Right, Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 170, 181, 255)) };
        progressPanel.Children.Add(progress);
        Grid.SetColumn(percentage, 1);
        progressPanel.Children.Add(percentage);
        labels.Children.Add(progressPanel);
        footer.Children.Add(labels);
        var action = new Button { MinWidth = 104, Height = 36, Padding = new Thickness(16, 0, 16, 0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(10) };
        action.Click += ActionButton_Click;
        Grid.SetColumn(action, 1);
        footer.Children.Add(action);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);

        var card = new PluginCard
        {
            Id = id,
            Root = root,
            ActionButton = action,
            Status = status,
            DownloadProgress = progress,
            DownloadPercentage = percentage,
            DownloadProgressPanel = progressPanel,
            Cover = cover,
            CatalogItem = catalogItem,
            Manifest = manifest,
            State = state
        };
        // The click handler recovers the card from this DataContext, so one handler serves every
        // card's button.
        action.DataContext = card;
        ApplyCardState(card);
        SetCover(card);
        return card;
    }

    private void ApplyCardState(PluginCard card)
    {
        // Any action other than Download, Update or OpenSettings gets the unavailable label, and
        // the next line disables the button only for None.
        card.ActionButton.Content = App.Localization.Get(
            card.State.Action switch
            {
                PluginCardAction.Download => "team_broadcast.download",
                PluginCardAction.Update => "team_broadcast.update",
                PluginCardAction.OpenSettings => "team_broadcast.open_settings",
                _ => "team_broadcast.unavailable"
            }
        );
        card.ActionButton.IsEnabled = card.State.Action != PluginCardAction.None;
        // Incompatible and unavailable states take priority; every other availability falls back
        // to an installed or not-installed label.
        card.Status.Text = App.Localization.Get(
            card.State.Availability switch
            {
                PluginCardAvailability.Incompatible => "team_broadcast.incompatible",
                PluginCardAvailability.Unavailable => "team_broadcast.unavailable",
                _ => card.State.IsInstalled ? "team_broadcast.installed" : "team_broadcast.not_installed"
            }
        );
    }

    private void SetCover(PluginCard card)
    {
        Uri? source = null;
        // The installed cover is tried first; a failure to resolve it or to build the Uri is
        // swallowed, leaving source null.
        if (card.Manifest?.CoverEntry is { } coverEntry)
        {
            try
            {
                source = new Uri(_plugins.ResolveInstalledEntry(card.Manifest, coverEntry));
            }
            catch
            {
                // A missing installed cover falls back to the catalog cover or a blank placeholder.
            }
        }
        // The catalog cover is used only when no installed cover was resolved and the URL is not
        // blank.
        if (source is null && card.CatalogItem?.CoverUrl is { } coverUrl && !string.IsNullOrWhiteSpace(coverUrl))
        {
            try { source = PluginInstallationService.CatalogResourceUri(coverUrl); }
            catch (InvalidDataException) { /* The catalog remains usable when a cover URL is malformed. */ }
        }
        // A null source leaves the image blank instead of keeping a previous picture.
        card.Cover.Source = source is null ? null : new BitmapImage(source);
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a button carrying a card are ignored.
        if (sender is not Button { DataContext: PluginCard card })
        {
            return;
        }

        try
        {
            // Disabled for the whole operation so a second click cannot start a parallel install
            // or window; the finally block restores it.
            card.ActionButton.IsEnabled = false;
            if (card.State.Action is PluginCardAction.Download or PluginCardAction.Update)
            {
                if (card.CatalogItem is null)
                {
                    throw new InvalidOperationException("Plugin catalog is unavailable.");
                }
                card.Status.Text = App.Localization.Get("team_broadcast.installing");
                card.DownloadProgress.Value = 0;
                card.DownloadPercentage.Text = "0%";
                card.DownloadProgressPanel.Visibility = Visibility.Visible;
                // Progress<T> captures the synchronization context that is current when it is
                // created, here the UI thread, so the callback can update controls directly; a
                // value of 42.7 displays as 42%.
                IProgress<PluginDownloadProgress>? progress = new Progress<PluginDownloadProgress>(value =>
                {
                    card.DownloadProgress.Value = value.Percentage;
                    card.DownloadPercentage.Text = $"{Math.Floor(value.Percentage):0}%";
                });
                RalnoVikLog.Write("plugin-install", $"started id={card.CatalogItem.Id} version={card.CatalogItem.Version}");
                // Read before the install, because the card's state decides whether the update
                // callback runs afterwards.
                var wasUpdate = card.State.Action == PluginCardAction.Update;
                var installedManifest = await _plugins.InstallAsync(card.CatalogItem, progress);
                if (wasUpdate)
                {
                    await _pluginUpdated(installedManifest);
                }
                RalnoVikLog.Write("plugin-install", $"completed id={card.CatalogItem.Id} version={card.CatalogItem.Version}");
                // Rebuilds all cards and replaces this one, and the return below still runs the
                // finally block on this discarded card.
                await RefreshStateAsync();
                return;
            }

            // Only installed plugins that declare a settings entry can open settings; any other
            // click just ends with the button re-enabled.
            if (card.Manifest is null || string.IsNullOrWhiteSpace(card.Manifest.SettingsEntry))
            {
                return;
            }
            var instanceId = PluginSettingsRuntimeSelection.SettingsInstanceId;
            // A settings window that is already open for this plugin and instance is shown instead of
            // creating a second one.
            if (PluginSettingsWindow.ShowOpen(card.Manifest.Id, instanceId))
            {
                card.Status.Text = App.Localization.Get("team_broadcast.settings_open");
                return;
            }
            if (card.SettingsWindow is null)
            {
                // Each new settings window gets its own runtime from the factory, for the shared
                // settings instance id.
                var settingsRuntime = _runtimeFactory(card.Manifest, instanceId);
                var installDirectory = _plugins.GetInstallDirectory(card.Manifest);
                card.SettingsWindow = new PluginSettingsWindow(
                    card.Manifest.Id,
                    instanceId,
                    installDirectory,
                    card.Manifest.SettingsEntry,
                    card.Manifest.Version,
                    settingsRuntime
                );
                // Clearing the reference on close, on whichever card now holds it, lets the next
                // click build a new window rather than reuse a closed one.
                card.SettingsWindow.Closed += (_, _) =>
                {
                    if (_cards.TryGetValue(card.Id, out var current))
                    {
                        current.SettingsWindow = null;
                    }
                };
            }
            card.SettingsWindow.ShowSettings();
            card.Status.Text = App.Localization.Get("team_broadcast.settings_open");
        }
        catch (Exception exception)
        {
            // The status text at the moment of failure names the stage, such as the installing
            // message, before it is replaced by the error.
            RalnoVikLog.Write("plugin-install", $"failed id={card.Id} stage={card.Status.Text} error={exception.GetType().Name}: {exception.Message}");
            card.Status.Text = string.Format(App.Localization.Get("team_broadcast.error"), exception.Message);
            // Hides the progress bar so a failed install does not leave a partial percentage on
            // screen.
            card.DownloadProgressPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Re-enables from the card's stored state, which this handler never changes.
            card.ActionButton.IsEnabled = card.State.Action != PluginCardAction.None;
        }
    }

    private async Task RefreshStateAsync()
    {
        // Installed plugins are read first, and a failure in GetCatalogAsync reaches the caller
        // before any card is touched.
        var installed = _plugins.GetInstalledPlugins();
        RalnoVikLog.Write("plugin-catalog", $"request started installed={installed.Count}");
        var catalog = await _plugins.GetCatalogAsync();
        RalnoVikLog.Write("plugin-catalog", $"request completed available={catalog.Plugins.Count}");
        RenderCards(catalog.Plugins, installed);
    }

    internal bool TryCloseOpenSettings(string pluginId)
    {
        // Returns false when the id has no card or its card holds no settings window; true means a
        // window was closed.
        if (!_cards.TryGetValue(pluginId, out var card) || card.SettingsWindow is not { } settingsWindow)
        {
            return false;
        }

        // Avoid reentrant Closed handling while the manager is already removing the window.
        card.SettingsWindow = null;
        settingsWindow.ClosePermanently();
        RalnoVikLog.Write("plugin-settings", $"closed before aggregator removal plugin={pluginId}");
        return true;
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Detaches the handlers attached in CreateCard and the constructor once this window
        // closes.
        foreach (var card in _cards.Values)
        {
            card.ActionButton.Click -= ActionButton_Click;
        }
        _cardsScrollViewer.SizeChanged -= CardsScrollViewer_SizeChanged;
    }

    /// <summary>
    /// Per-plugin record of one card's controls and data; the control references are fixed when the
    /// card is created, while CatalogItem, Manifest, SettingsWindow and State stay settable.
    /// </summary>
    private sealed class PluginCard
    {
        public required string Id { get; init; }
        public required Grid Root { get; init; }
        public required Button ActionButton { get; init; }
        public required TextBlock Status { get; init; }
        public required ProgressBar DownloadProgress { get; init; }
        public required TextBlock DownloadPercentage { get; init; }
        public required Grid DownloadProgressPanel { get; init; }
        public required Image Cover { get; init; }
        public PluginCatalogItem? CatalogItem { get; set; }
        public PluginManifest? Manifest { get; set; }
        public PluginSettingsWindow? SettingsWindow { get; set; }
        /// <summary>
        /// This default is replaced by the state that CreateCard passes in its object initializer.
        /// </summary>
        public PluginCardState State { get; set; } = PluginCardState.Resolve(null, null, false, false);
    }
}
