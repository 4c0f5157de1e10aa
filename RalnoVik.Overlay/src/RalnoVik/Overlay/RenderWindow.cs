using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RalnoVik.Overlay;

/// <summary>
/// The overlay's on-screen window: a layered popup of class RalnoVikOverlayRenderWindow (the name
/// CameraCaptureProbe looks for), owned by the app's main window and placed over its video area.
/// It shows the renderer's latest frame with per-pixel alpha, so the video shows through where the
/// page is transparent, and hands key messages to the renderer. Everything here runs on the thread
/// that created the window, which also runs the message loop.
/// </summary>
internal sealed class RenderWindow : IDisposable
{
    internal const string ClassName = "RalnoVikOverlayRenderWindow";
    private const uint WmDestroy = 0x0002, WmClose = 0x0010, WmApp = 0x8000;
    private const uint WmInvoke = WmApp + 1, WmFrame = WmApp + 2;
    private const uint WsPopup = 0x80000000, WsExLayered = 0x00080000, WsExToolWindow = 0x00000080;
    private const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010, SwpShowWindow = 0x0040;
    private const int SwHide = 0, GwlpHwndParent = -8;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size; public uint Style; public WindowProcedure Procedure; public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background; public string? MenuName; public string ClassName; public nint SmallIcon;
    }
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Extent { public int Width, Height; }
    [StructLayout(LayoutKind.Sequential)] private struct Message { public nint Window; public uint Id; public nint WParam, LParam; public uint Time; public Point Point; public uint Private; }
    [StructLayout(LayoutKind.Sequential)] private struct Blend { public byte Operation, Flags, SourceConstantAlpha, AlphaFormat; }
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapHeader
    {
        public int Size, Width, Height; public short Planes, BitCount;
        public int Compression, ImageSize, XPelsPerMeter, YPelsPerMeter, ColorsUsed, ColorsImportant;
    }

    private delegate nint WindowProcedure(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WindowClass windowClass);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int exitCode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetMessage(out Message message, nint window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DispatchMessage(ref Message message);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(nint window, nint screen, ref Point position, ref Extent size, nint source, ref Point sourcePosition, uint key, ref Blend blend, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BitmapHeader header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
    [DllImport("msimg32.dll")] private static extern bool AlphaBlend(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, Blend blend);

    // Kept in a field: the window class holds only a pointer to it, which must outlive the window.
    private readonly WindowProcedure procedure;
    private readonly ConcurrentQueue<Action> pending = new();
    private readonly Surface frame = new(), target = new();
    private OverlayPipeCommand.SetBounds? bounds;

    public RenderWindow()
    {
        procedure = Procedure;
        var instance = GetModuleHandle(null);
        var windowClass = new WindowClass { Size = Marshal.SizeOf<WindowClass>(), Procedure = procedure, Instance = instance, ClassName = ClassName };
        if (RegisterClassEx(ref windowClass) == 0) throw new Win32Exception();
        // Hidden until the app says where it goes; a tool window stays off the taskbar.
        Handle = CreateWindowEx(WsExLayered | WsExToolWindow, ClassName, "RalnoVik Overlay", WsPopup, 0, 0, 0, 0, 0, 0, instance, 0);
        if (Handle == 0) throw new Win32Exception();
    }

    public nint Handle { get; }

    /// <summary>Key messages (WM_KEYDOWN … WM_SYSCHAR) go to the page through this.</summary>
    public Action<uint, nint, nint>? KeyMessage { get; set; }

    /// <summary>Called on the window's thread when FrameReady was signalled.</summary>
    public Action? FramePending { get; set; }

    /// <summary>Runs an action on the window's thread; safe from any thread.</summary>
    public void Invoke(Action action)
    {
        pending.Enqueue(action);
        PostMessage(Handle, WmInvoke, 0, 0);
    }

    /// <summary>Safe from any thread (the renderer signals frames from CEF's paint thread).</summary>
    public void FrameReady() => PostMessage(Handle, WmFrame, 0, 0);

    /// <summary>Ends the message loop; safe from any thread.</summary>
    public void Close() => PostMessage(Handle, WmClose, 0, 0);

    public void RunMessageLoop()
    {
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
    }

    public void ApplyBounds(OverlayPipeCommand.SetBounds value)
    {
        bounds = value;
        if (value.Width <= 0 || value.Height <= 0)
        {
            ShowWindow(Handle, SwHide);
            return;
        }
        // An owned window stays above its owner and is hidden and shown with it.
        SetWindowLongPtr(Handle, GwlpHwndParent, (nint)value.OwnerHwnd);
        SetWindowPos(Handle, 0, value.X, value.Y, value.Width, value.Height, SwpNoZOrder | SwpNoActivate | SwpShowWindow);
    }

    /// <summary>
    /// Stretches the frame (premultiplied BGRA, as the renderer gives it) over the window and hands
    /// it to the layered window, which blends it with what lies below.
    /// </summary>
    public unsafe void Present(nint pixels, int width, int height)
    {
        if (bounds is not { Width: > 0, Height: > 0 } place) return;
        frame.Ensure(width, height);
        target.Ensure(place.Width, place.Height);
        Buffer.MemoryCopy((void*)pixels, (void*)frame.Bits, (long)width * height * 4, (long)width * height * 4);
        new Span<byte>((void*)target.Bits, place.Width * place.Height * 4).Clear();
        // AC_SRC_OVER with AC_SRC_ALPHA: the frame's own alpha, at full constant alpha.
        var blend = new Blend { SourceConstantAlpha = 255, AlphaFormat = 1 };
        AlphaBlend(target.Dc, 0, 0, place.Width, place.Height, frame.Dc, 0, 0, width, height, blend);
        var position = new Point { X = place.X, Y = place.Y };
        var size = new Extent { Width = place.Width, Height = place.Height };
        var origin = new Point();
        UpdateLayeredWindow(Handle, 0, ref position, ref size, target.Dc, ref origin, 0, ref blend, 2);
    }

    public void Dispose()
    {
        frame.Dispose();
        target.Dispose();
    }

    private nint Procedure(nint window, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case WmInvoke:
                while (pending.TryDequeue(out var action)) action();
                return 0;
            case WmFrame:
                FramePending?.Invoke();
                return 0;
            case 0x100 or 0x101 or 0x102:
                KeyMessage?.Invoke(message, wParam, lParam);
                return 0;
            case 0x104 or 0x105 or 0x106:
                // The system keys also go on to Windows, so Alt+F4 and the like still work.
                KeyMessage?.Invoke(message, wParam, lParam);
                break;
            case WmClose:
                DestroyWindow(window);
                return 0;
            case WmDestroy:
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProc(window, message, wParam, lParam);
    }

    /// <summary>A 32-bit top-down DIB selected into its own memory DC, rebuilt when its size changes.</summary>
    private sealed class Surface : IDisposable
    {
        private nint bitmap, previous;
        private int width, height;

        public nint Dc { get; private set; }
        public nint Bits { get; private set; }

        public void Ensure(int newWidth, int newHeight)
        {
            if (Dc != 0 && newWidth == width && newHeight == height) return;
            Dispose();
            // A negative height makes the rows run top-down, as the frame's do.
            var header = new BitmapHeader { Size = Marshal.SizeOf<BitmapHeader>(), Width = newWidth, Height = -newHeight, Planes = 1, BitCount = 32 };
            Dc = CreateCompatibleDC(0);
            bitmap = CreateDIBSection(Dc, ref header, 0, out var bits, 0, 0);
            if (Dc == 0 || bitmap == 0) throw new Win32Exception();
            Bits = bits;
            previous = SelectObject(Dc, bitmap);
            (width, height) = (newWidth, newHeight);
        }

        public void Dispose()
        {
            if (Dc != 0) { SelectObject(Dc, previous); DeleteDC(Dc); }
            if (bitmap != 0) DeleteObject(bitmap);
            Dc = bitmap = previous = Bits = 0;
        }
    }
}
