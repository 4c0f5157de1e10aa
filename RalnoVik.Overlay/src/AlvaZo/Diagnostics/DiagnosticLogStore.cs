/*
 * Appends single-line, redacted diagnostic entries to a fixed set of log files under the user's
 * local application data folder, and keeps that folder bounded. Write and Maintain both take one
 * named mutex, so every process using that name serializes its appends, rotation and cleanup.
 * Write moves a file into numbered backups before a new line would push it past the per-file
 * limit. Maintain runs from a timer once a minute, or on demand; it prunes old files, trims
 * oversize ones and deletes the least useful files until the total fits a budget that depends on
 * free disk space. Maintain also records free space, and Write reads it to drop non-crash entries
 * when the disk is nearly full.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AlvaZo.Diagnostics;

public static class DiagnosticLogStore
{
    public const int FileLimit = 4194304;
    public const int BackupCount = 3;
    /// <summary>
    /// Total budget of 96 MiB for all listed diagnostic files while free disk space is not low.
    /// </summary>
    public const long DirectoryLimit = 100663296L;
    public const string MutexName = @"Local\AlvaZo.Diagnostics.LogFiles";
    /// <summary>
    /// Bytes kept from the end of an oversize file when it is trimmed.
    /// </summary>
    private const int TrimBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Write drops non-crash entries when measured free space is below this; it is also the reduced
    /// directory budget.
    /// </summary>
    private const long LowDiskBytes = 16L * 1024 * 1024;
    /// <summary>
    /// When free space is below 256 MiB, Maintain shrinks the budget from DirectoryLimit to
    /// LowDiskBytes.
    /// </summary>
    private const long LowDiskThreshold = 256L * 1024 * 1024;
    private const int MessageLimit = 12_000;

    /// <summary>
    /// TickCount64 value before which a non-forced Maintain call returns at once.
    /// </summary>
    private static long nextMaintenance;
    /// <summary>
    /// Counts entries lost to a busy mutex, low disk or a failed write; the next successful line
    /// reports it and resets it.
    /// </summary>
    private static long skippedWrites;

    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik");

    /// <summary>
    /// On Windows the Local\ prefix scopes the mutex to the current session; other platforms use
    /// the name without the prefix.
    /// </summary>
    private static readonly Mutex FileMutex = new(false, OperatingSystem.IsWindows() ? MutexName : "AlvaZo.Diagnostics.LogFiles");

    private static readonly string[] KnownNames =
    {
        "gift-diagnostic.log", "workspace.log", "game.log", "crash.log", "webview2-init-error.log",
        "virtual-camera.log", "virtual-camera-native.log", "overlay-gift.log", "cef-renderer.log"
    };

    /// <summary>
    /// Group 1 keeps the key, an optional closing quote that may be backslash-escaped, and the : or
    /// = separator. Group 2 is the value: a quoted string, escaped or not, or a bare run that ends
    /// at whitespace or , ; } &amp; #. The lookbehind stops matches inside longer words such as
    /// monkey=.
    /// </summary>
    private static readonly Regex Secrets = new("(?i)((?<![a-z0-9_])(?:access_token|refresh_token|password|authorization|api_key|game_key|gameKey|key|token|ticket|signature)(?:\\\\?\"|')?\\s*[:=]\\s*)(\\\\?\"(?:\\\\.|[^\"\\r\\n])*?\\\\?\"|'[^'\\r\\n]*'|[^\\s,;}&#]+)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    private static readonly Regex Bearer = new("(?i)\\bBearer\\s+[a-z0-9._~+/=-]+", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The static field keeps the timer alive. It first fires ten seconds after type initialization
    /// and then every minute, and Maintain's own throttle still applies.
    /// </summary>
    private static readonly Timer MaintenanceTimer = new(_ => Maintain(), null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));

    /// <summary>
    /// -1 means unknown, either never measured or the query failed; Write applies the low-disk rule
    /// only to non-negative values.
    /// </summary>
    public static long AvailableDiskBytes { get; private set; } = -1;

    public static string Redact(string text)
    {
        try
        {
            // Bearer tokens are replaced first. Then each key/value match keeps its key and
            // separator and swaps only the value, keeping its quote style: token=abc becomes
            // token=[redacted], and "password":"x" becomes "password":"[redacted]".
            return Secrets.Replace(Bearer.Replace(text, "Bearer [redacted]"), match =>
                match.Groups[1].Value + (match.Groups[2].Value.StartsWith("\\\"") ? "\\\"[redacted]\\\""
                    : match.Groups[2].Value.StartsWith('"') ? "\"[redacted]\"" : "[redacted]"));
        }
        catch
        {
            // Reached when a regex times out; the whole text is dropped instead of being logged
            // unredacted.
            return "[diagnostic text omitted: redaction failed]";
        }
    }

    public static void Write(string name, string scope, string message, string? root = null)
    {
        var acquired = false;
        try
        {
            // Only the listed names are accepted, compared case-sensitively; other names are
            // ignored and do not change the skip counter.
            if (!KnownNames.Contains(name, StringComparer.Ordinal)) return;
            // The 50 ms wait keeps callers from blocking. An abandoned mutex still grants
            // ownership, so a process that died holding it does not stop logging.
            try { acquired = FileMutex.WaitOne(50); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
            {
                Interlocked.Increment(ref skippedWrites);
                return;
            }
            var available = AvailableDiskBytes;
            // crash.log is exempt so crash details still get written when the disk is nearly full.
            if (available >= 0 && available < LowDiskBytes && name != "crash.log")
            {
                Interlocked.Increment(ref skippedWrites);
                return;
            }
            // Truncation happens before redaction, and CR and LF become spaces so each entry stays
            // on one line. A 15,000-character message keeps its first 12,000 characters plus the
            // marker.
            var text = Redact(message.Length > MessageLimit ? message[..MessageLimit] + " [truncated]" : message).Replace('\r', ' ').Replace('\n', ' ');
            // Exchange reads and clears the counter in one step, so after three drops the next
            // line carries diagnosticWritesSkipped=3.
            var skipped = Interlocked.Exchange(ref skippedWrites, 0);
            var line = $"{DateTimeOffset.UtcNow:O} [pid={Environment.ProcessId}] [{scope}] "
                + (skipped == 0 ? "" : $"diagnosticWritesSkipped={skipped} ")
                + text + Environment.NewLine;
            var path = PathFor(name, root ?? Root);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var data = Encoding.UTF8.GetBytes(line);
            // Rotation runs before the stream opens, so the append below lands in a fresh file
            // whenever the limit would be passed.
            Rotate(path, data.Length);
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            stream.Write(data);
        }
        catch
        {
            Interlocked.Increment(ref skippedWrites);
        }
        finally
        {
            if (acquired) FileMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Three names live directly under the root and every other log goes in its Logs subfolder;
    /// Files searches the same two folders.
    /// </summary>
    private static string PathFor(string name, string root)
        => name is "workspace.log" or "crash.log" or "webview2-init-error.log"
            ? Path.Combine(root, name)
            : Path.Combine(root, "Logs", name);

    /// <summary>
    /// Example with the 4 MiB limit: a 4,194,000-byte file plus a 500-byte line totals 4,194,500.
    /// So .3 is deleted, .2 moves to .3, .1 moves to .2, and the current file becomes .1. The
    /// caller's append then creates a new file.
    /// </summary>
    private static void Rotate(string path, int incoming)
    {
        if (!File.Exists(path) || new FileInfo(path).Length + incoming <= FileLimit) return;
        File.Delete(path + "." + BackupCount);
        for (var index = BackupCount - 1; index >= 1; index--)
        {
            if (File.Exists(path + "." + index)) File.Move(path + "." + index, path + "." + (index + 1), true);
        }
        // A file already over the limit is cut to its last 2 MiB before it becomes a backup.
        if (new FileInfo(path).Length > FileLimit) TrimTail(path, TrimBytes);
        File.Move(path, path + ".1", true);
    }

    public static IReadOnlyList<string> Files(string? root = null)
    {
        root ??= Root;
        var result = new List<string>();
        foreach (var directory in new[] { root, Path.Combine(root, "Logs") })
        {
            try { result.AddRange(Directory.EnumerateFiles(directory).Where(path => IsDiagnosticName(Path.GetFileName(path)))); }
            catch { }
        }
        return result;
    }

    private static bool IsDiagnosticName(string name)
    {
        // Matches each known name and its .1 to .3 backups. It also matches, case-insensitively,
        // any name that starts with crash or installer-update- and ends in .log.
        if (KnownNames.Any(known => name == known || Enumerable.Range(1, BackupCount).Any(index => name == known + "." + index))) return true;
        return (name.StartsWith("crash", StringComparison.OrdinalIgnoreCase) || name.StartsWith("installer-update-", StringComparison.OrdinalIgnoreCase))
            && name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
    }

    public static void Maintain(bool force = false, string? root = null, string? tempRoot = null)
    {
        var now = Environment.TickCount64;
        // Non-forced calls run at most once per 60 seconds. The next slot is claimed before the
        // mutex wait, so a failed wait still postpones the next attempt.
        if (!force && now < Interlocked.Read(ref nextMaintenance)) return;
        Interlocked.Exchange(ref nextMaintenance, now + 60_000);
        var acquired = false;
        try
        {
            try { acquired = FileMutex.WaitOne(50); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) return;

            // Free space is measured on the drive that holds the log root, and Write reads the
            // result.
            try { AvailableDiskBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root ?? Root))!).AvailableFreeSpace; }
            catch { AvailableDiskBytes = -1; }

            var available = AvailableDiskBytes;
            var budget = available >= 0 && available < LowDiskThreshold ? LowDiskBytes : DirectoryLimit;
            var cutoff = DateTime.UtcNow.AddDays(-7);

            // First pass: files last written more than seven days ago are deleted, and oversize
            // files are trimmed to their last 2 MiB.
            foreach (var file in Files(root))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                    else if (new FileInfo(file).Length > FileLimit) TrimTail(file, TrimBytes);
                }
                catch { }
            }

            // Deletion order puts rotated backups (names containing .log.) first, then current
            // logs, then names starting with crash, oldest first in each group. A crash.log.1
            // sorts with the crash group.
            var files = Files(root)
                .Select(path => new FileInfo(path))
                .Where(file => file.Exists)
                .OrderBy(file => file.Name.StartsWith("crash", StringComparison.OrdinalIgnoreCase) ? 2 : !file.Name.Contains(".log.") ? 1 : 0)
                .ThenBy(file => file.LastWriteTimeUtc)
                .ToList();
            var total = files.Sum(file => file.Length);
            // Files are deleted in that order until the total fits the budget. A file that cannot
            // be deleted stays in the total, so later files are deleted in its place.
            foreach (var file in files)
            {
                if (total <= budget) break;
                try
                {
                    var length = file.Length;
                    file.Delete();
                    total -= length;
                }
                catch { }
            }

            // Temp files are cleaned only for the default root or an explicit temp folder; a call
            // that names only a custom root leaves the system temp folder alone.
            var cleanTemp = root == null || tempRoot != null;
            if (cleanTemp)
            {
                var startupError = Path.Combine(tempRoot ?? Path.GetTempPath(), "Barrage.Desktop.WinUI.startup-error.txt");
                try
                {
                    if (File.Exists(startupError))
                    {
                        if (File.GetLastWriteTimeUtc(startupError) < cutoff) File.Delete(startupError);
                        else if (new FileInfo(startupError).Length > FileLimit) TrimTail(startupError, TrimBytes);
                    }
                }
                catch { }
            }

            // Archives and installer logs in temp are deleted after one day; only the .log matches
            // are trimmed when oversize.
            foreach (var pattern in cleanTemp ? new[] { "ralnovik-diagnostics-*.zip", "AlvaZo-installer-*.log" } : Array.Empty<string>())
            {
                foreach (var file in Directory.EnumerateFiles(tempRoot ?? Path.GetTempPath(), pattern))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)) File.Delete(file);
                        else if (file.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && new FileInfo(file).Length > FileLimit) TrimTail(file, TrimBytes);
                    }
                    catch { }
                }
            }
        }
        catch { }
        finally
        {
            if (acquired) FileMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Trims the file in place to the whole lines inside its last bytes. For a 5 MiB file and 2
    /// MiB, it reads the last 2,097,152 bytes; if the first newline is at index 40, it writes the
    /// remaining 2,097,111 bytes to the start and cuts the file there. With no newline the whole
    /// tail is kept.
    /// </summary>
    private static void TrimTail(string path, int bytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        var count = (int)Math.Min(bytes, stream.Length);
        var tail = new byte[count];
        stream.Seek(-count, SeekOrigin.End);
        stream.ReadExactly(tail);
        var start = Array.IndexOf(tail, (byte)'\n') + 1;
        stream.Position = 0;
        stream.Write(tail.AsSpan(start));
        stream.SetLength(count - start);
    }
}
