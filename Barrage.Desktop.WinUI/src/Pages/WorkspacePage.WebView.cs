/*
 * Hosts the WebView2 browser for the workspace page, turns its page data into profile and room
 * updates, and samples the center pixel of a remote image. InitializeWebViewAsync builds a browser
 * environment with dark-mode and anti-throttling flags, then hooks navigation events and a
 * DevTools transport. It then builds a LiveWorkspaceController over two capture adapters and an
 * event pipeline, and starts a 30-second health timer. Last, it waits for any pending binding load
 * and starts the initial webcast. ExtractPageProfileAsync polls the page with a script, and a
 * result counts only if generation and user checks still match the current state.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.WebViewCapture;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using AlvaZo.Diagnostics;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, ILiveRoomNavigator, IAsyncDisposable
{
    /// <summary>
    /// generation and roomInfoGeneration are snapshots taken before polling starts. Comparing them
    /// with the current values lets a newer extraction or room-info session make this late result
    /// void.
    /// </summary>
    private async Task ExtractPageProfileAsync(CoreWebView2 core, string requestedUser, int generation, long roomInfoGeneration, CancellationToken cancellationToken)
    {
        try
        {
            // The delays run one after another, so the four attempts start at about 0, 250, 1000
            // and 2500 ms, plus script time. The loop stops at the first profile that parses.
            foreach (var delay in new[] { 0, 250, 750, 1500 })
            {
                if (delay > 0) await Task.Delay(delay, cancellationToken);
                var result = await core.ExecuteScriptAsync(ProfileExtractionScript).AsTask(cancellationToken);
                var profile = TiktokWebViewProfileParser.Parse(result);
                if (profile is not null)
                {
                    // Any mismatch drops the result without logging: a stale extraction, a
                    // superseded room-info session, a parsed uniqueId that differs from
                    // requestedUser, or a page URL whose id is unreadable or differs. Both the
                    // script result and the current URL must agree.
                    if (generation != Volatile.Read(ref _profileExtractionGeneration) ||
                        roomInfoGeneration != _roomInfoSession.Generation ||
                        !TiktokLiveRoomInfoFetcher.MatchesRequestedUser(requestedUser, profile.UniqueId) ||
                        !TryGetTiktokLiveProfileId(core.Source, out var pageProfileId) ||
                        !TiktokLiveRoomInfoFetcher.MatchesRequestedUser(requestedUser, pageProfileId))
                    {
                        return;
                    }
                    // _anchor is read once into a local, so the user check and the `with` copy
                    // below use the same value.
                    var anchor = _anchor;
                    // The anchor must still be bound to requestedUser. Otherwise the profile
                    // belongs to a user the page is no longer anchored on.
                    if (!TiktokLiveRoomInfoFetcher.MatchesRequestedUser(anchor.TiktokId, requestedUser))
                    {
                        return;
                    }
                    // A blank nickname keeps the existing anchor nickname instead of clearing it.
                    if (!string.IsNullOrWhiteSpace(profile.Nickname))
                    {
                        _anchor = anchor with { Nickname = profile.Nickname };
                    }
                    if (App.MainWindowRef is MainWindow main)
                    {
                        // The nickname is passed on even when null, as the log line below records.
                        // Only the anchor update above skips blank names.
                        main.UpdateStreamerProfile(profile.Nickname, profile.AvatarUri.AbsoluteUri, profile.UniqueId);
                    }
                    RalnoVikLog.Write("profile", $"WebView profile accepted user={profile.UniqueId} nickname={(profile.Nickname is null ? "missing" : "present")}");
                    // When the page supplies no room info, a minimal one is built from the profile
                    // fields, so the session still receives the user's identity and avatar.
                    var roomInfo = profile.RoomInfo ?? new TiktokLiveRoomInfo
                    {
                        user = new TiktokLiveRoomUser
                        {
                            uniqueId = profile.UniqueId,
                            nickname = profile.Nickname,
                            avatarThumb = profile.AvatarUri.AbsoluteUri
                        }
                    };
                    // Publishing happens only when Update accepts this generation, so a session
                    // that has moved on is not republished.
                    if (_roomInfoSession.Update(roomInfoGeneration, roomInfo))
                    {
                        PublishCurrentRoomInfo(roomInfoGeneration, requestedUser, "webview");
                    }
                    return;
                }
            }
            // Reached only when none of the four attempts parsed a profile.
            RalnoVikLog.Write("profile", $"WebView profile unavailable user={requestedUser}");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Cancellation through the caller's token ends quietly. Any other exception is logged
            // and swallowed, so the returned task never faults.
            RalnoVikLog.Write("profile", $"WebView extraction failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task InitializeWebViewAsync()
    {
        // Once _core is set, repeated calls return at once.
        if (_core is not null) return;
        RalnoVikLog.Write("wv2", "InitializeWebViewAsync begin");
        try
        {
            // Browser data lives under LocalApplicationData\RalnoVik\WebView2. The folder is
            // created first because the environment is built on it.
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalnoVik", "WebView2");
            Directory.CreateDirectory(userDataFolder);
            // The arguments are joined by spaces, so every literal except the last ends in one.
            // They force dark mode, allow autoplay without a gesture, cap renderer processes at 4,
            // and turn off background and occlusion throttling.
            var environmentOptions = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments =
                    "--force-dark-mode " +
                    "--disable-gpu-vsync " +
                    "--autoplay-policy=no-user-gesture-required " +
                    "--renderer-process-limit=4 " +
                    "--disable-background-timer-throttling " +
                    "--disable-backgrounding-occluded-windows " +
                    "--disable-renderer-backgrounding " +
                    "--disable-features=CalculateNativeWinOcclusion,MediaSessionService,IntensiveWakeUpThrottling,IntensiveWakeUpThrottling_ForegroundOnly"
            };
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, userDataFolder, environmentOptions);
            // CoreWebView2 on the control is only usable after this await completes.
            await TikTokWebView.EnsureCoreWebView2Async(environment);
            // 把 WebView2 自身背景色设成深色，消弭源站加载前的白闪。
            TikTokWebView.DefaultBackgroundColor = global::Windows.UI.Color.FromArgb(255, 11, 13, 19);
            _core = TikTokWebView.CoreWebView2;
            _core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
            // The toolbar is enabled only after the core exists.
            if (App.MainWindowRef is MainWindow mainWindow)
            {
                mainWindow.SetTikTokToolbarReady(true);
            }
            // These handlers are attached before StartInitialWebcastAsync runs at the end of this
            // method.
            _core.NavigationStarting += OnTikTokNavigationStarting;
            _core.NavigationCompleted += OnTikTokNavigationCompleted;
            _core.SourceChanged += OnTikTokSourceChanged;
            _core.ContainsFullScreenElementChanged += OnTikTokFullScreenElementChanged;
            _core.IsMuted = true;
            // The registered script runs on every document created from now on, not on one that is
            // already loaded.
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(ForceDarkColorSchemeScript);
            _liveRoomInfoFetcher = new TiktokLiveRoomInfoFetcher();
            _devToolsTransport = new CoreWebView2DevToolsTransport(CoreWebView2, DispatcherQueue);
            // Give the transport the navigator's current (uniqueId, roomId).
            _devToolsTransport.VideoContextProvider = () => (_boundTikTokId ?? string.Empty, _anchor.RoomId ?? string.Empty);
            _devToolsTransport.LiveWebSocketFrameObserved += OnLiveWebSocketFrameObserved;
            _devToolsTransport.PlayingVideoStreamsChanged += OnPlayingVideoStreamsChanged;
            _devToolsTransport.VideoStreamObserved += OnVideoStreamObserved;
            // The capture coordinator gets two adapters: one backed by the DevTools transport, and
            // the UnavailableSunnyNet one.
            var adapters = new ILiveCaptureAdapter[]
            {
                new WebViewDevToolsCaptureAdapter(_devToolsTransport),
                new UnavailableSunnyNetCaptureAdapter()
            };
            // The page passes itself as the third argument, and it implements ILiveRoomNavigator.
            _workspace = new LiveWorkspaceController(
                new Barrage.Capture.CaptureCoordinator(adapters),
                new Barrage.Collector.EventPipeline(new Barrage.Collector.EventPipelineOptions()),
                this);
            // The workspace starts with event delivery switched off.
            _workspace.SetEventsEnabled(false);
            _workspace.StateChanged += OnWorkspaceStateChanged;
            _workspace.EventsDecoded += OnEventsDecoded;
            // The timer comes from the page's DispatcherQueue, so Tick runs on the UI thread every
            // 30 s until it is stopped.
            _healthTimer = DispatcherQueue.CreateTimer();
            _healthTimer.Interval = TimeSpan.FromSeconds(30);
            _healthTimer.IsRepeating = true;
            _healthTimer.Tick += OnHealthTimerTick;
            _healthTimer.Start();
            StatusInfoBar.Title = L("workspace.websocket.preparing");
            StatusInfoBar.Message = "ws://127.0.0.1:5678";
            RalnoVikLog.Write("wv2", "InitializeWebViewAsync OK, workspace ready");
            // Waits for a pending binding load so the webcast starts with its result. A null task
            // means no load was started.
            if (_bindingLoadTask is not null)
            {
                await _bindingLoadTask;
            }

            await StartInitialWebcastAsync();
        }
        catch (Exception ex)
        {
            // Any setup failure lands here. Fields assigned before the failing step keep their
            // values.
            RalnoVikLog.Write("wv2", $"InitializeWebViewAsync FAILED: {ex.GetType().Name}: {ex.Message}");
            // The empty inner catch stops a failing diagnostic write from hiding the error shown
            // in RuntimeInfoBar below.
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalnoVik", "webview2-init-error.log");
                // Ensures the RalnoVik folder exists before the diagnostic write.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                DiagnosticLogStore.Write("webview2-init-error.log", "init", ex.ToString());
            }
            catch { }
            RuntimeInfoBar.Message = $"{ex.GetType().Name}: {ex.Message}";
            RuntimeInfoBar.IsOpen = true;
        }
    }

    /// <summary>
    /// Returns a 1×1 PNG holding the image's center pixel, or null on any failure. The 4-second
    /// HttpClient timeout bounds the request.
    /// </summary>
    private async Task<byte[]?> SampleCenterColorAsync(string sourceUrl, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            // ResponseHeadersRead returns once headers arrive. The body is then copied by hand in
            // 8192-byte chunks.
            using var response = await http.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int n;
            // The loop ends when ReadAsync returns 0 at end of stream.
            while ((n = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, n);
            }
            var bytes = buffer.ToArray();

            // The bytes are copied into a WinRT stream and rewound to 0, so the decoder reads from
            // the start.
            using var input = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            await input.WriteAsync(bytes.AsBuffer());
            input.Seek(0);
            var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(input);
            var width = decoder.PixelWidth;
            var height = decoder.PixelHeight;
            // Pixels are requested as straight-alpha BGRA with an identity transform, no EXIF
            // rotation and no color management, so the bytes match the stored frame.
            var pixelData = await decoder.GetPixelDataAsync(
                global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                global::Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                new global::Windows.Graphics.Imaging.BitmapTransform(),
                global::Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                global::Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

            // Re-encode the sampled center pixel as a 1×1 PNG.
            using var output = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            var enc = await global::Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output);
            var pixels = pixelData.DetachPixelData();
            // BGRA layout, 4 bytes per pixel.
            var off = ((long)(height / 2) * width + width / 2) * 4;
            // Guards a buffer too short for the offset. A 0×0 image gives offset 0 against length
            // 0 and returns null.
            if (off + 3 >= pixels.Length)
            {
                return null;
            }
            var center = new byte[] { pixels[off], pixels[off + 1], pixels[off + 2], pixels[off + 3] };
            enc.SetPixelData(
                global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                global::Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                1, 1, 96, 96, center);
            await enc.FlushAsync();

            // Reads the whole encoded PNG from position 0 into a new array.
            using var reader = new global::Windows.Storage.Streams.DataReader(output.GetInputStreamAt(0));
            var size = (uint)output.Size;
            await reader.LoadAsync(size);
            var result = new byte[size];
            reader.ReadBytes(result);
            return result;
        }
        catch (Exception ex)
        {
            // A timeout, non-success status, undecodable image or cancellation all end here,
            // logged and returned as null rather than thrown.
            RalnoVikLog.Write("bg-probe", $"SampleCenterColorAsync failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
