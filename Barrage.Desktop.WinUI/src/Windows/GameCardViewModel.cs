/*
 * Holds the display state of one game card in the game center and turns it into bindable values:
 * text looked up through App.Localization, Visibility flags, glyph strings, a brush, cover sizes
 * and the enabled state of actions. The catalog entry stays fixed; what changes is the install
 * flag, the active game id, the GameCardState stage, progress, status text and error. Callers
 * change these through SetInstalled, SetActiveGame, SetStage and SetFailed. Most properties are
 * computed, so each mutator and setter raises PropertyChanged by hand for every computed property
 * that reads what it changed. A new computed property must be added to those lists too.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Barrage.Desktop.WinUI.Windows;

internal sealed class GameCardViewModel : INotifyPropertyChanged
{
    private GameCardState _state;
    private double _progress;
    /// <summary>
    /// Starts with the install text, so a card shows an action before SetInstalled runs; the lookup
    /// happens at construction, and only RefreshLocalization or a mutator replaces it later.
    /// </summary>
    private string _statusText = App.Localization.Get("game_center.install");
    private string? _error;
    /// <summary>
    /// Default card width; with 22 taken off in CoverWidth it gives a 232 wide cover, 130.5 high at
    /// 16:9.
    /// </summary>
    private double _cardWidth = 254;
    /// <summary>
    /// Id of the game currently running, or null when none; compared without regard to case.
    /// </summary>
    private string? _activeGameId;
    /// <summary>
    /// Kept apart from State because a card can be installed and still show a busy or failed stage;
    /// SetInstalled is its only writer.
    /// </summary>
    private bool _installed;

    public GameCardViewModel(GameCatalogItem game)
    {
        Game = game;
        // ?? falls back only on null, so an empty DisplayCoverImage yields an empty string here
        // and no cover at all, even when CoverImage is set.
        var displayCover = game.DisplayCoverImage ?? game.CoverImage;
        // The image cache is skipped and the catalog version is added to the query, so a new
        // version loads its cover afresh instead of reusing one cached under the same address.
        Cover = string.IsNullOrWhiteSpace(displayCover)
            ? null
            : new BitmapImage
            {
                CreateOptions = BitmapCreateOptions.IgnoreImageCache,
                UriSource = CreateVersionedCoverUri(displayCover, game.Version)
            };
    }

    private static Uri CreateVersionedCoverUri(string coverImage, string version)
    {
        var builder = new UriBuilder(coverImage);
        // Query keeps its leading '?', which is trimmed so the join below does not double it; an
        // existing query w=1 with version 1.2 gives w=1&sfv=1.2, and no query gives just sfv=1.2.
        var existingQuery = builder.Query.TrimStart('?');
        // The version is escaped so characters such as spaces or & cannot break the query; 1 2
        // becomes 1%202.
        var cacheKey = $"sfv={Uri.EscapeDataString(version)}";
        builder.Query = string.IsNullOrWhiteSpace(existingQuery)
            ? cacheKey
            : $"{existingQuery}&{cacheKey}";
        return builder.Uri;
    }

    public GameCatalogItem Game { get; }
    public string Name => Game.Name;
    public string Description => Game.Description;
    public string Category => Game.Category;
    /// <summary>
    /// New means released, neither a preview nor an internal test, and under 30 days old: released
    /// 10 days ago is new, exactly 30 days is not because the test is strict, and a future date is
    /// not.
    /// </summary>
    public bool IsNew => !Game.IsComingSoon
        && !Game.IsInternalTest
        && Game.ReleasedAt is { } releasedAt
        && releasedAt <= DateTimeOffset.UtcNow
        && DateTimeOffset.UtcNow - releasedAt < TimeSpan.FromDays(30);
    public Visibility NewVisibility => IsNew ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Error wins over installed, which wins over not installed; StatusBrush and CompactStatus use
    /// the same order.
    /// </summary>
    public string StatusGlyph => HasError ? "\uE783" : _installed ? "\uE73E" : "\uE896";
    public Brush StatusBrush => new SolidColorBrush(HasError
        ? global::Windows.UI.Color.FromArgb(255, 243, 154, 154)
        : _installed ? global::Windows.UI.Color.FromArgb(255, 100, 223, 140) : global::Windows.UI.Color.FromArgb(255, 163, 170, 184));
    public string VersionText => $"v{Game.Version}";
    public string ComingSoonText => App.Localization.Get("game_center.coming_soon");
    public Visibility ComingSoonVisibility => Game.IsComingSoon ? Visibility.Visible : Visibility.Collapsed;
    public Visibility VersionVisibility => Game.IsComingSoon ? Visibility.Collapsed : Visibility.Visible;
    public ImageSource? Cover { get; }
    /// <summary>
    /// A display cover fills and crops the cover area, while the fallback cover image is fitted
    /// whole.
    /// </summary>
    public Stretch CoverStretch => string.IsNullOrWhiteSpace(Game.DisplayCoverImage)
        ? Stretch.Uniform
        : Stretch.UniformToFill;
    public double CardWidth
    {
        get => _cardWidth;
        set
        {
            // The cover sizes all derive from CardWidth, so their change events go out only when
            // the width really changed.
            if (Set(ref _cardWidth, value))
            {
                OnPropertyChanged(nameof(CoverHeight));
                OnPropertyChanged(nameof(CoverWidth));
                OnPropertyChanged(nameof(CoverBounds));
            }
        }
    }
    public double CoverHeight => (CoverWidth * 9) / 16;
    public global::Windows.Foundation.Rect CoverBounds => new(
        0,
        0,
        CoverWidth,
        CoverHeight);
    /// <summary>
    /// Never goes below zero, so a card narrower than 22 gets a zero-size cover instead of a
    /// negative one.
    /// </summary>
    public double CoverWidth => Math.Max(0, CardWidth - 22);
    public bool IsInstalled => _installed;
    public bool CanOpenFolder => _installed && !IsBusy && !Game.IsComingSoon;
    public bool CanOpenDocumentation => Game.DocumentationUrl is not null;
    public string FolderActionName => App.Localization.Get("game_center.folder_label");
    public string CancelActionName => App.Localization.Get("common.cancel");
    public string FolderHint => App.Localization.Get(CanOpenFolder ? "game_center.open_folder" : "game_center.folder_unavailable");
    public string DocumentationHint => App.Localization.Get(CanOpenDocumentation ? "game_center.documentation" : "game_center.documentation_unavailable");
    public string PreviewHeading => App.Localization.Get("game_center.preview_heading");
    public string PreviewDescription => App.Localization.Get(Game.IsComingSoon ? "game_center.preview_description" : "game_center.test_description");
    public string PreviewHint => Game.IsComingSoon ? App.Localization.Get("game_center.preview_hint") : string.Empty;
    public string PreviewState => App.Localization.Get(Game.IsComingSoon ? "game_center.coming_soon" : "game_center.test_access");
    public Visibility TestVisibility => Game.IsInternalTest ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ErrorVisibility => HasError ? Visibility.Visible : Visibility.Collapsed;
    public string CompactStatus => App.Localization.Get(HasError ? "game_center.action_failed" : _installed ? "game_center.installed" : "game_center.not_installed");
    public Visibility StatusVisibility => IsBusy ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;
    public double Progress
    {
        get => _progress;
        // IsProgressIndeterminate reads Progress, so it is raised whenever progress changes.
        private set { if (Set(ref _progress, value)) OnPropertyChanged(nameof(IsProgressIndeterminate)); }
    }
    /// <summary>
    /// Extracting with no progress yet shows an indeterminate bar; once any progress above zero
    /// arrives it becomes determinate.
    /// </summary>
    public bool IsProgressIndeterminate => State == GameCardState.Extracting && Progress <= 0;
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }
    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }
    /// <summary>
    /// Busy covers every stage from Preparing to Launching; Idle, Installed and Failed are the
    /// resting states.
    /// </summary>
    public bool IsBusy => State is GameCardState.Preparing or GameCardState.Validating or GameCardState.Downloading or GameCardState.Extracting or GameCardState.Unpacking or GameCardState.Launching;
    public Visibility ProgressVisibility => State is GameCardState.Downloading or GameCardState.Extracting ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Launching counts as busy but offers no cancel.
    /// </summary>
    public Visibility CancelVisibility => IsBusy && State != GameCardState.Launching ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ActionIconVisibility => !Game.IsComingSoon && !IsBusy ? Visibility.Visible : Visibility.Collapsed;
    public bool IsActiveGame => string.Equals(_activeGameId, Game.Id, StringComparison.OrdinalIgnoreCase);
    public string PrimaryActionGlyph => State != GameCardState.Installed ? "\uE896" : IsActiveGame ? "\uE72C" : "\uE768";
    public string PrimaryActionName => State != GameCardState.Installed
        ? App.Localization.Get(State == GameCardState.Failed ? "game_center.retry_action" : "game_center.install_game")
        : App.Localization.Get(IsActiveGame ? "game_center.restart" : "game_center.launch");
    /// <summary>
    /// An installed game can be started only when no game is active or it is itself the active one,
    /// which then restarts; with another game active the button is disabled. Cards not yet
    /// installed or failed stay enabled whatever is active, unless busy or a preview.
    /// </summary>
    public bool IsPrimaryActionEnabled => !Game.IsComingSoon && !IsBusy && (State != GameCardState.Installed || _activeGameId is null || IsActiveGame);
    public Visibility FolderActionVisibility => !Game.IsComingSoon && State == GameCardState.Installed ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DocumentationVisibility => Game.DocumentationUrl is null ? Visibility.Collapsed : Visibility.Visible;
    public string DocumentationActionName => App.Localization.Get("game_center.documentation");
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public GameCardState State
    {
        get => _state;
        private set
        {
            // Nothing is raised when the stage is unchanged; otherwise every computed property
            // that reads State is announced.
            if (!Set(ref _state, value))
                return;
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(ProgressVisibility));
            OnPropertyChanged(nameof(IsProgressIndeterminate));
            OnPropertyChanged(nameof(CancelVisibility));
            OnPropertyChanged(nameof(ActionIconVisibility));
            OnPropertyChanged(nameof(PrimaryActionGlyph));
            OnPropertyChanged(nameof(PrimaryActionName));
            OnPropertyChanged(nameof(IsPrimaryActionEnabled));
            OnPropertyChanged(nameof(FolderActionVisibility));
            OnPropertyChanged(nameof(CanOpenFolder));
            OnPropertyChanged(nameof(FolderHint));
            OnPropertyChanged(nameof(CompactStatus));
            OnPropertyChanged(nameof(StatusGlyph));
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(StatusVisibility));
            OnPropertyChanged(nameof(BusyVisibility));
        }
    }

    public void SetActiveGame(string? gameId)
    {
        // The same id in another case counts as no change, matching IsActiveGame.
        if (string.Equals(_activeGameId, gameId, StringComparison.OrdinalIgnoreCase))
            return;
        _activeGameId = gameId;
        OnPropertyChanged(nameof(IsActiveGame));
        OnPropertyChanged(nameof(PrimaryActionGlyph));
        OnPropertyChanged(nameof(PrimaryActionName));
        OnPropertyChanged(nameof(CancelActionName));
        OnPropertyChanged(nameof(IsPrimaryActionEnabled));
    }

    public void SetInstalled(bool installed)
    {
        // A preview game is never treated as installed, whatever the caller passes.
        if (Game.IsComingSoon)
            installed = false;
        // _installed is a plain field without Set, so the properties reading it are raised by hand
        // below, even when State itself did not change.
        _installed = installed;
        Error = null;
        // Progress is pinned to 100 or 0 so a finished or reset card shows a full or empty bar.
        Progress = installed ? 100 : 0;
        State = installed ? GameCardState.Installed : GameCardState.Idle;
        StatusText = App.Localization.Get(Game.IsComingSoon ? "game_center.coming_soon" : installed ? "game_center.installed" : "game_center.install");
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(StatusGlyph));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(CanOpenFolder));
        OnPropertyChanged(nameof(FolderHint));
        OnPropertyChanged(nameof(CompactStatus));
        OnPropertyChanged(nameof(ErrorVisibility));
    }

    public void SetStage(GameCardState state, double progress, string text)
    {
        // Entering a stage clears any earlier error; the Error setter announces only Error, so
        // HasError and ErrorVisibility are raised at the end.
        Error = null;
        State = state;
        // Out-of-range progress is clamped: 150 shows as 100 and -5 as 0.
        Progress = Math.Clamp(progress, 0, 100);
        StatusText = text;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorVisibility));
    }

    public void SetFailed(string message)
    {
        // State goes first, so its change events fire while Error still holds the old value;
        // glyph, brush and compact text are raised again after Error is set so bindings pick up
        // the error form.
        State = GameCardState.Failed;
        Error = message;
        // The message is both kept as Error and formatted into the localized failure text.
        StatusText = App.Localization.Format("game_center.install_failed", message);
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(CompactStatus));
        OnPropertyChanged(nameof(StatusGlyph));
        OnPropertyChanged(nameof(StatusBrush));
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(ComingSoonText));
        OnPropertyChanged(nameof(PrimaryActionName));
        foreach (var propertyName in new[] { nameof(FolderActionName), nameof(CancelActionName), nameof(FolderHint), nameof(DocumentationActionName), nameof(DocumentationHint), nameof(PreviewHeading), nameof(PreviewDescription), nameof(PreviewHint), nameof(PreviewState), nameof(CompactStatus) })
            OnPropertyChanged(propertyName);

        // Only resting texts are rebuilt; during a busy stage or after a failure StatusText keeps
        // the text from SetStage or SetFailed until the next call.
        if (Game.IsComingSoon)
            StatusText = App.Localization.Get("game_center.coming_soon");
        else if (State == GameCardState.Installed)
            StatusText = App.Localization.Get("game_center.installed");
        else if (State == GameCardState.Idle)
            StatusText = App.Localization.Get("game_center.install");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed so callers raise dependent properties only then;
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Stages of a card's install and launch flow; IsBusy, ProgressVisibility and CancelVisibility each
/// pick out a subset of them.
/// </summary>
internal enum GameCardState
{
    Idle,
    Preparing,
    Validating,
    Downloading,
    Extracting,
    Unpacking,
    Launching,
    Installed,
    Failed
}
