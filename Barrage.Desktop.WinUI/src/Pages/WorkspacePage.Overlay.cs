/*
 * Keeps a separate overlay process's window aligned with the TikTok video area on screen. Size
 * changes resize the hosts and clear the cached bounds. Each anchor-timer tick computes the video
 * rectangle in physical screen pixels and sends "set-window-bounds" only when the rectangle
 * differs from the last one sent.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using Barrage.Capture;
using Barrage.Collector;
using Barrage.Protocol;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage
{
    private void CenterPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        var height = e.NewSize.Height;
        // Zero or negative sizes during layout are ignored, so the hosts keep their last real
        // size.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        CenterHost.Width = width;
        CenterHost.Height = height;
        TikTokHost.Width = width;
        TikTokHost.Height = height;
        // Layout can change without a concurrent RootGrid size event. Force
        // the anchor timer to revalidate against the now-current placeholder
        // rectangle instead of skipping because the window bounds are stale.
        _lastOverlayWindowBounds = null;
    }

    private async void OnOverlayAnchorTimerTick(DispatcherQueueTimer sender, object? args)
    {
        // Does nothing until the overlay controller is ready and its process is still running.
        if (_disposed || !_overlayControllerReady || _overlayProcess is null || _overlayProcess.HasExited)
        {
            return;
        }
        // The tick is async void, so a slow send could overlap the next tick. This flag drops the
        // overlapping tick.
        if (Interlocked.Exchange(ref _overlayBoundsSyncActive, 1) != 0)
        {
            return;
        }

        try
        {
            var bounds = GetTikTokVideoScreenBounds();
            // Unchanged bounds send nothing, which is why size changes clear the cache to force a
            // resend.
            if (bounds is null || bounds == _lastOverlayWindowBounds)
            {
                return;
            }

            var command = JsonSerializer.Serialize(new
            {
                x = bounds.Value.X,
                y = bounds.Value.Y,
                width = bounds.Value.Width,
                height = bounds.Value.Height,
                ownerHwnd = bounds.Value.OwnerHwnd
            });
            await SendOverlayCommandAsync("set-window-bounds", TimeSpan.FromSeconds(1), command);
            // Cached only after a successful send, so a failed or timed-out send is tried again on
            // the next tick.
            _lastOverlayWindowBounds = bounds;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                  or TimeoutException or OperationCanceledException)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _overlayBoundsSyncActive, 0);
        }
    }

    private OverlayWindowBounds? GetTikTokVideoScreenBounds()
    {
        /*
         * Return physical pixels, not DIPs. The TikTok player is a centered
         * 9:16 region inside this placeholder.
         */
        var window = App.MainWindowRef;
        var xamlRoot = TikTokHost.XamlRoot;
        if (window is null || xamlRoot is null
            || TikTokHost.ActualWidth <= 0 || TikTokHost.ActualHeight <= 0)
        {
            return null;
        }

        // The host's top-left corner in window-relative DIPs.
        var hostOrigin = TikTokHost.TransformToVisual(null)
            .TransformPoint(new global::Windows.Foundation.Point(0, 0));
        var scale = xamlRoot.RasterizationScale;
        var origin = default(NativePoint);
        var handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // Converts the client-area origin (0,0) into screen pixels. Without a window handle or a
        // successful conversion, there are no bounds.
        if (handle == IntPtr.Zero || !ClientToScreen(handle, ref origin))
        {
            return null;
        }

        var hostHeight = TikTokHost.ActualHeight;
        // The video width is capped at 9:16 of the host height. For example, a host of 1000×800
        // gives min(1000, 450) = 450 wide, with a left inset of (1000 − 450) / 2 = 275. A host
        // narrower than that, e.g. 360×800, gives a 360×640 video with a top inset of 80.
        var videoWidth = Math.Min(TikTokHost.ActualWidth, hostHeight * 9d / 16d);
        var videoHeight = Math.Min(hostHeight, TikTokHost.ActualWidth * 16d / 9d);
        var logicalLeft = hostOrigin.X + (TikTokHost.ActualWidth - videoWidth) / 2d;
        var logicalTop = hostOrigin.Y + (hostHeight - videoHeight) / 2d;
        int screenLeft;
        int screenTop;
        int screenRight;
        int screenBottom;
        if (GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext())
            == DpiAwareness.PerMonitorAware)
        {
            // Per-monitor aware: DIPs are scaled by `RasterizationScale`, with left and top
            // floored and right and bottom ceiled so the rectangle covers the whole video. For
            // example, a left of 275 at scale 1.5 gives 412.5, which floors to 412.
            screenLeft = origin.X + (int)Math.Floor(logicalLeft * scale);
            screenTop = origin.Y + (int)Math.Floor(logicalTop * scale);
            screenRight = origin.X + (int)Math.Ceiling((logicalLeft + videoWidth) * scale);
            screenBottom = origin.Y + (int)Math.Ceiling((logicalTop + videoHeight) * scale);
        }
        else
        {
            /*
             * WinUI's RasterizationScale is not a safe substitute for HWND-to-
             * monitor DPI conversion in multi-monitor/mixed-DPI scenarios.
             * Use the native window DPI service.
             */
            var topLeft = new NativePoint
            {
                X = origin.X + (int)Math.Floor(logicalLeft),
                Y = origin.Y + (int)Math.Floor(logicalTop)
            };
            var bottomRight = new NativePoint
            {
                X = origin.X + (int)Math.Ceiling(logicalLeft + videoWidth),
                Y = origin.Y + (int)Math.Ceiling(logicalTop + videoHeight)
            };
            // If either corner fails to convert, the method returns null and the tick sends
            // nothing.
            if (!LogicalToPhysicalPointForPerMonitorDPI(handle, ref topLeft)
                || !LogicalToPhysicalPointForPerMonitorDPI(handle, ref bottomRight))
            {
                return null;
            }
            screenLeft = topLeft.X;
            screenTop = topLeft.Y;
            screenRight = bottomRight.X;
            screenBottom = bottomRight.Y;
        }

        // Width and height are at least 1 pixel, even for a degenerate rectangle.
        return new OverlayWindowBounds(
            screenLeft,
            screenTop,
            Math.Max(1, screenRight - screenLeft),
            Math.Max(1, screenBottom - screenTop),
            handle.ToInt64());
    }
}
