/*
 * Holds the state that the other parts of WorkspacePage share across the UI thread, the capture
 * thread and worker tasks. Background work is made stale by generations. A counter is bumped or
 * reset, so an older task, process exit or output line sees a mismatch and drops its result, as
 * with _overlayGeneration and _gameBalanceGeneration. When a billing session ends, the
 * game-connection fields are cleared together. The balance fields are read and changed under
 * _gameBalanceGate.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Plugins;
using Barrage.Desktop.WinUI.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// The page's state: the session it was navigated with, the services and windows it creates, and
/// the flags and generations its background work checks.
/// </summary>
public sealed partial class WorkspacePage
{
    /// <summary>Chat rows kept in the list; older rows are dropped.</summary>
    private const int ChatRowCap = 200;
    /// <summary>Feed events taken from the incoming queue per UI flush.</summary>
    private const int FlushBudget = 64;
    /// <summary>The overlay program serves this pipe; one JSON envelope a line.</summary>
    private const string OverlayControlPipeName = "RalnoVik.Overlay.Control.v1";

    // Session, from the navigation's WorkspaceLoginContext.
    private string? _accessToken;
    private string? _platformUser;
    private string? _billingUsername;
    private string? _boundTikTokId;
    private LiveAllocationContextTracker? _allocationContext;
    private AuthApiClient? _featureApi;
    private Task? _bindingLoadTask;
    private Task? _initializationTask;
    private int _tiktokBindingGeneration;
    private int _featureVisibilityRefreshActive;
    private int _creditStatusRefreshActive;
    private volatile bool _creditStatusReady;
    /// <summary>
    /// Volatile because the gift drain reads it on a worker thread while the UI thread sets it.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Nonzero once shutdown is prepared; StartOverlay then starts nothing.
    /// </summary>
    private int _applicationShutdownPrepared;

    // TikTok page, capture and workspace.
    private CoreWebView2? _core;
    private CoreWebView2DevToolsTransport? _devToolsTransport;
    private LiveWorkspaceController? _workspace;
    private TiktokLiveRoomInfoFetcher? _liveRoomInfoFetcher;
    private readonly LocalTiktokInfoHttpServer _tiktokInfoHttpServer;
    private readonly PluginRuntimeRegistry _pluginRuntimes;
    private volatile bool _tiktokPageWasLive;
    private bool _startupWebcastAttempted;
    private bool _offlineBackgroundReload;
    private int _profileExtractionGeneration;
    private CancellationTokenSource? _profileExtractionCancellation;
    /// <summary>
    /// While true, the overlay visibility message sends visible false even when the login does not
    /// hide it.
    /// </summary>
    private bool _showOriginalTikTokPage;
    private int _originalTikTokPageGeneration;
    private bool _originalTikTokPageCheckRunning;
    private DispatcherQueueTimer? _originalTikTokPageTimer;
    private DispatcherQueueTimer? _tikTokPlaybackTimer;
    private int _tikTokPlaybackGeneration;
    private bool _tikTokPlaybackBusy;
    private bool? _tikTokPreviewPaused;
    private bool _tikTokInputLocked;
    private bool _tikTokPageTabStop = true;
    private Task? _liveStreamMonitorTask;
    private string? _liveCoverUrl;
    private int _connectedClientCount;

    // Feed, dashboard and health.
    private DispatcherQueueTimer? _flushTimer;
    private DispatcherQueueTimer? _healthTimer;
    private ScrollViewer? _chatScrollViewer;
    private DateTime _nextChatRowAtUtc;
    private ActivityItem? _displayedActivity;
    private string? _displayedGiftGroupId;
    private long _dashboardIncome;
    private long _dashboardEntries;
    private long _dashboardLikes;
    private int _diagnosticHealthRunning;
    private string? _displayedDiagnosticAlert;
    private DateTimeOffset _nextDiagnosticHistoryCleanup;

    // Games, delivery and the game wallet.
    private DispatcherQueueTimer? _gameGuardTimer;
    /// <summary>
    /// Null means no game is tracked; only then can a scan adopt a single untracked running game.
    /// </summary>
    private Process? _gameProcess;
    private int _gameProcessGeneration;
    private string? _trackedGameId;
    private DateTime _trackedGameStartTime;
    private Uri? _activeGameExternalSiteUrl;
    /// <summary>
    /// Kept when a billing session ends; it counts as trusted only while it is still the tracked,
    /// live game.
    /// </summary>
    private (CloudGameCatalogItem Game, int Generation, string User)? _platformLaunch;
    /// <summary>
    /// Guid.Empty means no game connection; the drain sends each gift to the id it captured at its
    /// start.
    /// </summary>
    private Guid _activeGameConnectionId;
    private bool _activeGameAllowsUntrackedProcess;
    /// <summary>
    /// Written and read with Volatile because the capture thread and worker threads read it. Null
    /// makes PersistGift and the gift retain return without queueing.
    /// </summary>
    private string? _gameKey;
    private string? _deliveryGameId;
    private string? _deliveryGameType;
    /// <summary>
    /// When true, the drain holds back any gift whose projected charge is still pending, even with
    /// credit.
    /// </summary>
    private bool _deliveryForbidArrears;
    /// <summary>
    /// A rollback adds the deducted amount back. For example, old_coin 500 and new_coin 450 give
    /// add 50, and 450 returns to 500.
    /// </summary>
    private long _gameBalance;
    /// <summary>
    /// Set to -1 by a reset so that no game matches. The drain sends nothing unless the balance is
    /// ready and this equals its generation.
    /// </summary>
    private int _gameBalanceGeneration;
    private bool _gameBalanceReady;
    private bool _gameBalanceRefreshDeferredLogged;
    private Task? _gameBalanceLoadTask;
    /// <summary>
    /// RunAsync uploads the queued charges until shutdown. EnqueueAsync returning false means the
    /// charge was not taken.
    /// </summary>
    private readonly GiftUploadDispatcher _giftUploadDispatcher;

    // Companion live.
    private CompanionLiveStartClient? _liveStartClient;
    private readonly CompanionLiveCommentClient _liveComments = new(baseUrl: CompanionLiveOptions.BaseUrl);
    private int _livePublishingGeneration;
    private CancellationTokenSource? _livePublishingCancellation;
    private string? _livePublishingSourceRoomId;
    private int _liveSourceWebSocketObserved;
    private int _liveStartTriggered;
    private string? _liveStartRequestNo;
    private Task? _liveStartTask;
    private long _activeCompanionLiveId;
    private Task? _onlineCountPollTask;

    // Overlay program and the virtual-live state sent to it.
    private static NamedPipeClientStream? _persistentOverlayPipe;
    /// <summary>
    /// Static, so every page instance shares one pipe and writer.
    /// </summary>
    private static StreamWriter? _persistentOverlayWriter;
    /// <summary>
    /// Assigned only after Start succeeds and cleared on exit or shutdown. Output lines from any
    /// other process are ignored.
    /// </summary>
    private Process? _overlayProcess;
    private DispatcherQueueTimer? _overlayAnchorTimer;
    private OverlayWindowBounds? _lastOverlayWindowBounds;
    private int _overlayBoundsSyncActive;
    /// <summary>
    /// Reset on every start, exit and shutdown. Until it is true, visibility changes are only
    /// recorded.
    /// </summary>
    private bool _overlayControllerReady;
    private bool _overlayHiddenForTikTokLogin;
    /// <summary>
    /// Set only after a send succeeds, so a failed or skipped send is retried on the next call.
    /// </summary>
    private bool _overlayLoginVisibilitySynchronized;
    private VirtualLiveDisplayState? _pendingVirtualLiveState;
    private bool _pendingVirtualLiveMayStartOverlay;
    private bool _lastVirtualLiveVisible;
    private bool _virtualLiveUpdatePumpRunning;

    // Tool windows the page opens.
    private BarrageGameWindow? _barrageGameWindow;
    /// <summary>
    /// Told there is no active game when the tracked game is found gone.
    /// </summary>
    private TeamBroadcastWindow? _teamBroadcastWindow;
    private VirtualLiveWindow? _virtualLiveWindow;
    private RechargeWindow? _rechargeWindow;
    private DetachedChatWindow? _detachedChatWindow;
}
