using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace AlvaZo.Diagnostics;

public static class DiagnosticLogStore
{
    /// <summary>
    /// FileLimit caps one log file in bytes, and BackupCount is how many rotated copies (.1 to .3)
    /// are kept beside it.
    /// </summary>
    public const int FileLimit = 4 * 1024 * 1024, BackupCount = 3;
    public const long DirectoryLimit = 96L * 1024 * 1024;
    public const string MutexName = @"Local\AlvaZo.Diagnostics.LogFiles";
    /// <summary>
    /// One named mutex serialises writes, rotation and maintenance across every process that writes
    /// these logs. The literal name must stay identical to MutexName.
    /// </summary>
    private static readonly Mutex FileMutex = new(false, OperatingSystem.IsWindows() ? @"Local\AlvaZo.Diagnostics.LogFiles" : "AlvaZo.Diagnostics.LogFiles");
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik");
    private static readonly string[] KnownNames = { "gift-diagnostic.log", "workspace.log", "game.log", "crash.log", "webview2-init-error.log", "virtual-camera.log", "virtual-camera-native.log", "overlay-gift.log" };
    /// <summary>
    /// Group 1 keeps the key and separator and group 2 is the value that gets replaced. The 100 ms
    /// timeout makes a slow match throw, and Redact then turns that into a fixed placeholder.
    /// </summary>
    private static readonly Regex Secrets = new(@"(?i)((?<![a-z0-9_])(?:access_token|refresh_token|password|authorization|api_key|game_key|gameKey|key|token|ticket|signature)(?:\\?""|')?\s*[:=]\s*)(\\?""(?:\\.|[^""\r\n])*?\\?""|'[^'\r\n]*'|[^\s,;}&#]+)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    private static readonly Regex Bearer = new(@"(?i)\bBearer\s+[a-z0-9._~+/=-]+", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Maintenance first runs 10 seconds after first use and then every minute. Maintain also
    /// throttles itself through nextMaintenance.
    /// </summary>
    private static readonly Timer MaintenanceTimer = new(_ => Maintain(), null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));
    private static long nextMaintenance;
    private static long skippedWrites;
    public static long AvailableDiskBytes { get; private set; } = -1;

    public static string Redact(string text)
    {
        // Bearer tokens are redacted first. The quote style of each secret value is kept, so a
        // value of \"abc\" becomes \"[redacted]\" and JSON-looking text keeps its shape.
        try { return Secrets.Replace(Bearer.Replace(text, "Bearer [redacted]"), m => m.Groups[1].Value + (m.Groups[2].Value.StartsWith(@"\""") ? @"\""[redacted]\""" : m.Groups[2].Value.StartsWith('"') ? "\"[redacted]\"" : "[redacted]")); }
        catch { return "[diagnostic text omitted: redaction failed]"; }
    }

    public static void Write(string name, string scope, string message, string? root = null)
    {
        bool lockTaken = false;
        try
        {
            // Only the fixed names are accepted, so a caller cannot turn the name into an
            // arbitrary path.
            if (!KnownNames.Contains(name, StringComparer.Ordinal)) return;
            // An abandoned mutex is still owned after the wait, so it counts as taken and is still
            // released in finally.
            try { lockTaken = FileMutex.WaitOne(50); } catch (AbandonedMutexException) { lockTaken = true; }
            // If the lock is not free within 50 ms, the record is dropped and counted rather than
            // blocking the caller.
            if (!lockTaken) { Interlocked.Increment(ref skippedWrites); return; }
            long availableBeforeWrite = AvailableDiskBytes;
            // When the last measured free space is below 16 MB, only crash.log is written. A value
            // of -1 means free space is unknown, and the write goes ahead.
            if (availableBeforeWrite >= 0 && availableBeforeWrite < 16L * 1024 * 1024 && name != "crash.log") { Interlocked.Increment(ref skippedWrites); return; }
            // The message is cut to 12000 chars before redaction, and line breaks are flattened so
            // each record stays on one line.
            var redacted = Redact(message.Length > 12000 ? message[..12000] + " [truncated]" : message).Replace('\r', ' ').Replace('\n', ' ');
            // Writes dropped earlier are reported once in the next record that succeeds, and the
            // counter is reset to 0 at that point.
            long skipped = Interlocked.Exchange(ref skippedWrites, 0);
            string record = $"{DateTimeOffset.UtcNow:O} [pid={Environment.ProcessId}] [{scope}] {(skipped == 0 ? "" : $"diagnosticWritesSkipped={skipped} ")}{redacted}{Environment.NewLine}";
            string path = PathFor(name, root ?? Root);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = Encoding.UTF8.GetBytes(record);
            // Rotation runs before the append so the live file never goes over FileLimit because
            // of this record.
            Rotate(path, bytes.Length);
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            stream.Write(bytes);
        }
        catch { Interlocked.Increment(ref skippedWrites); }
        finally { if (lockTaken) FileMutex.ReleaseMutex(); }
    }
    private static string PathFor(string name, string root) => name is "workspace.log" or "crash.log" or "webview2-init-error.log" ? Path.Combine(root, name) : Path.Combine(root, "Logs", name);
    private static void Rotate(string path, int incoming)
    {
        // Example: a 4,194,000-byte file plus a 400-byte record exceeds 4,194,304, so it rotates.
        if (!File.Exists(path) || new FileInfo(path).Length + incoming <= FileLimit) return;
        // The oldest backup is dropped first so every other backup can shift up one slot.
        File.Delete(path + "." + BackupCount);
        for (int i = BackupCount - 1; i >= 1; i--) if (File.Exists(path + "." + i)) File.Move(path + "." + i, path + "." + (i + 1), true);
        // A file already over the limit is cut to its last 2 MB before it becomes .1.
        if (new FileInfo(path).Length > FileLimit) TrimTail(path, 2 * 1024 * 1024);
        File.Move(path, path + ".1", true);
    }
    public static IReadOnlyList<string> Files(string? root = null)
    {
        root ??= Root;
        var result = new List<string>();
        foreach (var directory in new[] { root, Path.Combine(root, "Logs") })
        {
            try
            {
                result.AddRange(Directory.EnumerateFiles(directory)
                    .Where(path => IsDiagnosticName(Path.GetFileName(path))));
            }
            catch { }
        }
        return result;
    }

    private static bool IsDiagnosticName(string name) =>
        KnownNames.Any(base_ => name == base_ || Enumerable.Range(1, BackupCount).Any(i => name == base_ + "." + i)) ||
        ((name.StartsWith("crash", StringComparison.OrdinalIgnoreCase) || name.StartsWith("installer-update-", StringComparison.OrdinalIgnoreCase)) &&
        name.EndsWith(".log", StringComparison.OrdinalIgnoreCase));

    public static void Maintain(bool force = false, string? root = null, string? tempRoot = null)
    {
        long now = Environment.TickCount64;
        // TickCount64 is monotonic, so a change to the wall clock cannot stall or speed up
        // maintenance. A forced call skips the throttle.
        if (!force && now < Interlocked.Read(ref nextMaintenance)) return;
        Interlocked.Exchange(ref nextMaintenance, now + 60_000);
        bool lockTaken = false;
        try
        {
            try { lockTaken = FileMutex.WaitOne(50); }
            catch (AbandonedMutexException) { lockTaken = true; }
            if (!lockTaken) return;
            try { AvailableDiskBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root ?? Root))!).AvailableFreeSpace; }
            catch { AvailableDiskBytes = -1; }
            // When the disk has less than 256 MB free, the total log quota drops from 96 MB to 16
            // MB.
            long quota = AvailableDiskBytes >= 0 && AvailableDiskBytes < 256L * 1024 * 1024 ? 16L * 1024 * 1024 : DirectoryLimit;
            DateTime cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (var file in Files(root))
            {
                try
                {
                    // Files older than 7 days are deleted, and oversized ones are trimmed to their
                    // last 2 MB.
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                    else if (new FileInfo(file).Length > FileLimit) TrimTail(file, 2 * 1024 * 1024);
                }
                catch { }
            }
            // Deletion order is rotated backups first, then live logs, then crash logs, oldest
            // first within each group, so crash logs are the last to go.
            var files = Files(root).Select(p => new FileInfo(p)).Where(f => f.Exists)
                .OrderBy(f => f.Name.StartsWith("crash", StringComparison.OrdinalIgnoreCase) ? 2 : f.Name.Contains(".log.") ? 0 : 1)
                .ThenBy(f => f.LastWriteTimeUtc).ToList();
            long total = files.Sum(f => f.Length);
            for (int itemIndex = 0; itemIndex < files.Count && total > quota; itemIndex++)
            {
                var item = files[itemIndex];
                try { var length = item.Length; item.Delete(); total -= length; } catch { }
            }
            // Temp-folder cleanup runs only for the default root or when a temp root is passed
            // explicitly.
            if (root is null || tempRoot is not null)
            {
                string transient = Path.Combine(tempRoot ?? Path.GetTempPath(), "Barrage.Desktop.WinUI.startup-error.txt");
                try
                {
                    if (File.Exists(transient))
                    {
                        if (File.GetLastWriteTimeUtc(transient) < cutoff) File.Delete(transient);
                        else if (new FileInfo(transient).Length > FileLimit) TrimTail(transient, 2 * 1024 * 1024);
                    }
                }
                catch { }
            }
            foreach (var pattern in root is null || tempRoot is not null ? new[] { "ralnovik-diagnostics-*.zip", "AlvaZo-installer-*.log" } : Array.Empty<string>())
                foreach (var file in Directory.EnumerateFiles(tempRoot ?? Path.GetTempPath(), pattern))
                    try
                    {
                        var modified = File.GetLastWriteTimeUtc(file);
                        // Temp archives and installer logs are kept for 1 day instead of 7.
                        if (modified < DateTime.UtcNow.AddDays(-1)) File.Delete(file);
                        else if (file.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && new FileInfo(file).Length > FileLimit)
                            TrimTail(file, 2 * 1024 * 1024);
                    }
                    catch { }
        }
        catch { }
        finally { if (lockTaken) FileMutex.ReleaseMutex(); }
    }
    private static void TrimTail(string path, int bytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
        int length = (int)Math.Min(bytes, stream.Length);
        var data = new byte[length];
        stream.Seek(-length, SeekOrigin.End); stream.ReadExactly(data);
        // The kept tail starts after the first newline so no partial record is left. If the tail
        // holds no newline, IndexOf returns -1 and the whole tail is kept.
        int newline = Array.IndexOf(data, (byte)'\n') + 1;
        // The tail is copied to the start of the same file, then the file is cut to that length.
        // This is not atomic, so it relies on the caller holding the mutex.
        stream.Position = 0; stream.Write(data.AsSpan(newline)); stream.SetLength(length - newline);
    }
}
