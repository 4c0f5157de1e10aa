using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Barrage.Updater;

/// <summary>
/// Members that the updater and the linked log store call and that net48 lacks beyond what the
/// Polyfill package gives. Its span members need System.Memory, a DLL the front end would not
/// copy beside the exe, so array segments carry the two span writes instead.
/// </summary>
internal static class Net48Polyfill
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Application)
    {
        /// <summary>
        /// Sets the process DPI awareness context that matches the mode (PerMonitorV2 is -4). Before
        /// Windows 10 1703 and off Windows the mode stays as it is and false is returned.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) =>
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063) && SetProcessDpiAwarenessContext(new IntPtr(-(int)highDpiMode - 1));
    }

    public static void Write(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);

    public static ArraySegment<byte> AsSpan(this byte[] array, int start) => new(array, start, array.Length - start);

    public static void Write(this Stream stream, ArraySegment<byte> buffer) => stream.Write(buffer.Array!, buffer.Offset, buffer.Count);

    public static void ReadExactly(this Stream stream, byte[] buffer) => stream.ReadExactly(buffer, 0, buffer.Length);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}

internal enum HighDpiMode
{
    PerMonitorV2 = 3,
}
