/*
 * Runs a throttled background self-test of the virtual camera against this process's own render
 * window and logs each step to virtual-camera.log through DiagnosticLogStore. TryStart allows one
 * run at a time and at most one start per 30 seconds. Each run waits two seconds, finds the
 * window, loads the native DirectShow library once, calls its exported probe with the window
 * handle and logs the returned code.
 */
using System.Runtime.InteropServices;
using System.Text;
using AlvaZo.Diagnostics;

namespace RalnoVik.Overlay.Rendering;

internal static class CameraCaptureProbe
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "Logs", "virtual-camera.log");
    private static long nextAllowedTick;
    /// <summary>
    /// Set by TryStart and cleared only when the background run ends, so module and probe are used
    /// by one run at a time.
    /// </summary>
    private static bool busy;
    /// <summary>
    /// Cached across runs. A failed load leaves it zero, so the next run tries again.
    /// </summary>
    private static nint module;
    private static ProbeWindow? probe;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowCallback callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string className, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder name, int count);

    internal static void TryStart()
    {
        lock (Gate)
        {
            if (busy || Environment.TickCount64 < nextAllowedTick) return;
            busy = true;
            // The 30-second window counts from the start of a run, not from its end.
            nextAllowedTick = Environment.TickCount64 + 30_000;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(2000).ConfigureAwait(false);
                // FindWindow returns the first top-level window of that class from any process;
                // the log compares it with this process's own window as sameWindow.
                var driverSelected = FindWindow(RenderWindow.ClassName, null);
                // Locate the process-owned render window by class.
                var owned = IntPtr.Zero;
                // Windows from other processes or of other classes are skipped, and returning
                // false stops the enumeration at the first match.
                EnumWindows((window, _) =>
                {
                    GetWindowThreadProcessId(window, out var processId);
                    if (processId != Environment.ProcessId) return true;
                    var className = new StringBuilder(256);
                    GetClassName(window, className, className.Capacity);
                    if (className.ToString() != RenderWindow.ClassName) return true;
                    owned = window;
                    return false;
                }, IntPtr.Zero);
                if (owned == IntPtr.Zero) { Log($"self-probe skipped: own render window unavailable; driverSelected=0x{driverSelected.ToInt64():X}"); return; }
                if (module == IntPtr.Zero)
                {
                    // The library sits in a VirtualCamera folder next to the application's base
                    // directory.
                    var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "VirtualCamera", "AlvaZo.VirtualCamera.DirectShow.dll"));
                    module = NativeLibrary.Load(path);
                    Log($"self-probe library={path}");
                }
                probe ??= Marshal.GetDelegateForFunctionPointer<ProbeWindow>(NativeLibrary.GetExport(module, "AlvaZoProbeWindow"));
                Log($"self-probe begin pid={Environment.ProcessId} hwnd=0x{owned.ToInt64():X} driverSelected=0x{driverSelected.ToInt64():X} sameWindow={owned == driverSelected}");
                var result = probe(owned);
                // Code 0 is reported as frame-ready and 1 as frame-timeout; any other code refers
                // the reader to the native log.
                Log($"self-probe completed pid={Environment.ProcessId} hwnd=0x{owned.ToInt64():X} hr=0x{result:X8} result={result switch { 0 => "frame-ready", 1 => "frame-timeout", _ => "failed-see-native-log" }}");
            }
            catch (Exception exception) { Log("self-probe failed: " + exception.GetType().Name + ": " + exception.Message); }
            finally { lock (Gate) busy = false; }
        });
    }

    private static void Log(string message)
        => DiagnosticLogStore.Write("virtual-camera.log", "self-probe", message);

    private delegate bool EnumWindowCallback(nint window, nint parameter);

    /// <summary>
    /// StdCall matches the native export; its int return is the code logged as hr.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ProbeWindow(nint window);
}
