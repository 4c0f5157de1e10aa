/*
 * Shares rendered frames with other processes through a named shared-memory section guarded by a
 * named mutex. The constructor claims a session-wide producer mutex so that only one renderer
 * publishes. It then creates the section and lock and writes a 64-byte header, followed by width ×
 * height × 4 bytes of pixels. Publish copies a frame and advances a counter and a timestamp. A 250
 * ms heartbeat refreshes the timestamp alone, so readers can tell an idle live producer from a
 * dead one. Invalidate and Dispose zero the magic value to mark the frame invalid; every shared
 * write holds both the local gate and the shared mutex.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace RalnoVik.Overlay.Rendering;

internal sealed class CefFramePublisher : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES { public int Length; public nint Descriptor; public int Inherit; }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string value, uint revision, out nint descriptor, out uint length);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint value);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint CreateFileMapping(nint file, ref SECURITY_ATTRIBUTES security, uint protect, uint high, uint low, string name);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint CreateMutexEx(ref SECURITY_ATTRIBUTES security, string name, uint flags, uint access);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint MapViewOfFile(nint mapping, uint access, uint high, uint low, nuint size);
    [DllImport("kernel32.dll")] private static extern bool UnmapViewOfFile(nint view);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint value);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint value, uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool ReleaseMutex(nint value);

    /// <summary>
    /// Header offsets: magic at 0, version 1 at 4, width 8, height 12, stride 16, process id 20,
    /// 64-bit frame counter 24, 64-bit tick timestamp 32.
    /// </summary>
    private const int HeaderBytes = 64;
    private const uint Magic = 0x31464353; // SCF1
    private readonly int bytes;
    private nint mapping, view, mutex, producer;
    /// <summary>
    /// True while this instance holds the producer mutex; CloseHandles releases it.
    /// </summary>
    private bool ownsProducer;
    private readonly Timer heartbeat;
    private readonly object gate = new();
    /// <summary>
    /// Cleared by Invalidate so that Publish and Touch stop writing.
    /// </summary>
    private bool active = true;

    public unsafe CefFramePublisher(int width, int height)
    {
        // checked throws on overflow. For 1920 × 1080 this gives 8,294,400 pixel bytes and an
        // 8,294,464-byte section.
        bytes = checked(width * height * 4);
        var sid = WindowsIdentity.GetCurrent().User!.Value;
        // A protected DACL grants full access to SYSTEM and the current user, and a low mandatory
        // label lets low-integrity processes of the same user open the objects.
        var sddl = "D:P(A;;GA;;;SY)(A;;GA;;;" + sid + ")S:(ML;;NW;;;LW)";
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out var descriptor, out _)) throw new Win32Exception();
        // If any step fails, handles created so far are closed and the exception is rethrown; the
        // descriptor is freed either way.
        try
        {
            var security = new SECURITY_ATTRIBUTES { Length = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), Descriptor = descriptor, Inherit = 0 };
            producer = CreateMutexEx(ref security, @"Local\AlvaZo.Cef.Producer.v1", 0, 0x100001); if (producer == nint.Zero) throw new Win32Exception();
            // A zero timeout tests ownership without waiting. A mutex abandoned (0x80) by a
            // renderer that exited is taken over.
            var state = WaitForSingleObject(producer, 0); ownsProducer = state == 0 || state == 0x80; if (!ownsProducer) throw new InvalidOperationException("A AlvaZo CEF renderer is already running in this Windows session.");
            mutex = CreateMutexEx(ref security, @"Local\AlvaZo.Cef.Frame.Lock.v1", 0, 0x100001); mapping = CreateFileMapping(new nint(-1), ref security, 0x04, 0, (uint)(HeaderBytes + bytes), @"Local\AlvaZo.Cef.Frame.v1");
            if (mutex == nint.Zero || mapping == nint.Zero) throw new Win32Exception();
            view = MapViewOfFile(mapping, 0x6, 0, 0, (nuint)(HeaderBytes + bytes)); if (view == nint.Zero) throw new Win32Exception();
            // Header setup waits up to 2 s if a reader holds the lock.
            if (!Enter(2000)) throw new TimeoutException("Camera frame transport is busy.");
            try
            {
                new Span<byte>((void*)view, HeaderBytes + bytes).Clear();
                Marshal.WriteInt32(view, 0, (int)Magic); Marshal.WriteInt32(view, 4, 1); Marshal.WriteInt32(view, 8, width); Marshal.WriteInt32(view, 12, height); Marshal.WriteInt32(view, 16, width * 4); Marshal.WriteInt32(view, 20, Environment.ProcessId);
            }
            finally { ReleaseMutex(mutex); }
        }
        catch { CloseHandles(); throw; }
        finally { LocalFree(descriptor); }
        // Started only after setup succeeds; it fires at once and then every 250 ms.
        heartbeat = new Timer(_ => Touch(), null, 0, 250);
    }

    /// <summary>
    /// Returns false without waiting when the publisher is inactive or closed or a reader holds the
    /// lock, so that frame is dropped. pixels must point to at least bytes readable bytes.
    /// </summary>
    public unsafe bool Publish(nint pixels)
    {
        lock (gate) { if (!active || view == nint.Zero || !Enter(0)) return false; try
            {
                Buffer.MemoryCopy((void*)pixels, (void*)((byte*)view + HeaderBytes), bytes, bytes);
                // The counter and timestamp change under the same lock as the pixels, so readers
                // see them together with the new frame.
                Marshal.WriteInt64(view, 24, Marshal.ReadInt64(view, 24) + 1); Marshal.WriteInt64(view, 32, Environment.TickCount64);
                return true;
            } finally { ReleaseMutex(mutex); } }
    }

    /// <summary>
    /// An abandoned result (0x80) counts as acquired, the same as a normal wait.
    /// </summary>
    private bool Enter(uint timeout) => WaitForSingleObject(mutex, timeout) is 0 or 0x80;
    private void Touch()
    {
        lock (gate)
        {
            if (!active || view == nint.Zero || !Enter(0)) return;
            try { Marshal.WriteInt64(view, 32, Environment.TickCount64); } finally { ReleaseMutex(mutex); }
        }
    }

    public void Invalidate()
    {
        lock (gate)
        {
            // Cleared before the lock is taken, so publishing stops even if the 100 ms wait fails.
            active = false;
            if (view == nint.Zero || !Enter(100)) return;
            try { Marshal.WriteInt32(view, 0, 0); } finally { ReleaseMutex(mutex); }
        }
    }

    public void Dispose()
    {
        // The timer stops first; a callback that is already running still waits on gate.
        heartbeat.Dispose();
        lock (gate)
        {
            if (view != nint.Zero && Enter(100)) { try { Marshal.WriteInt32(view, 0, 0); } finally { ReleaseMutex(mutex); } }
            CloseHandles();
        }
    }
    private void CloseHandles()
    {
        if (view != nint.Zero) UnmapViewOfFile(view);
        if (mapping != nint.Zero) CloseHandle(mapping);
        if (mutex != nint.Zero) CloseHandle(mutex);
        // The producer mutex is released only when owned. All handles are then zeroed, so a second
        // call does nothing.
        if (producer != nint.Zero) { if (ownsProducer) ReleaseMutex(producer); CloseHandle(producer); }
        ownsProducer = false; producer = view = mapping = mutex = nint.Zero;
    }
}
