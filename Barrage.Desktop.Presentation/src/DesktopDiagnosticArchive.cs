/*
 * Builds a zip archive of diagnostic logs plus a health snapshot and a JSON manifest for export.
 * UpdateHealth keeps the latest serialized snapshot in a shared static field that Create later
 * reads, so the two may run on different threads. Create gathers log-store files, a startup error
 * file and installer logs from the temp folder, ranks them, keeps at most MaxFiles, and copies the
 * redacted tail of each into the archive under per-file byte limits. Each file's outcome becomes a
 * manifest entry, and read failures are recorded as entries rather than stopping the export.
 */
using AlvaZo.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Barrage.Protocol;

namespace Barrage.Desktop.Presentation;

public static class DesktopDiagnosticArchive
{
    public const int TextBudget = 10 * 1024 * 1024;
    public const int MaxFiles = 64;
    /// <summary>
    /// Placeholder that stays until the first UpdateHealth call whose snapshot fits the size limit.
    /// </summary>
    private static string latestHealth = "{\"status\":\"health snapshot not yet available\"}";
    public static void UpdateHealth(object snapshot)
    {
        var value = JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, snapshot });
        // Snapshots over 128 KiB of UTF-8 are dropped and the previous value is kept;
        // Volatile.Write publishes the new string to readers on other threads.
        if (Encoding.UTF8.GetByteCount(value) <= 128 * 1024) Volatile.Write(ref latestHealth, value);
    }
    public static void Create(string destination, string? root = null, string? tempRoot = null, CancellationToken cancellationToken = default)
    {
        // The flush result is captured before any file is read and is reported in the manifest as
        // diagnosticWritesSkipped.
        root ??= DiagnosticLogStore.Root; var clearedDropped = GiftFilterDiagnostics.FlushForExport(); tempRoot ??= Path.GetTempPath();
        var candidates = DiagnosticLogStore.Files(root).ToList();
        var startup = Path.Combine(tempRoot, "Barrage.Desktop.WinUI.startup-error.txt"); if (File.Exists(startup)) candidates.Add(startup);
        // A failure to list the temp folder is ignored, so the export goes on without installer
        // logs.
        try { candidates.AddRange(Directory.EnumerateFiles(tempRoot, "AlvaZo-installer-*.log")); } catch { }
        // Gift-diagnostic files rank first, then other .log files and the startup file, then
        // everything else; within a rank the newest write comes first, and files whose time can't
        // be read sort last.
        var all = candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => Path.GetFileName(p).StartsWith("gift-diagnostic.log", StringComparison.Ordinal) ? -1 : p.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || p == startup ? 0 : 1)
            .ThenByDescending(SafeLastWrite).ToArray();
        var selected = all.Take(MaxFiles).ToArray();
        var perFile = Math.Min(1024 * 1024, TextBudget / Math.Max(1, selected.Length));
        var entries = new List<object>(); var diagnosticBudget = 8 * 1024 * 1024;
        // With 10 selected files, perFile is min(1 MiB, 10 MiB / 10) = 1 MiB; if a gift-diagnostic
        // file is among them, each other file gets min(1 MiB, 2 MiB / 10) = 209,715 bytes, leaving
        // 8 MiB for gift-diagnostic files.
        var cap = selected.Any(p => Path.GetFileName(p).StartsWith("gift-diagnostic.log", StringComparison.Ordinal)) ? Math.Min(perFile, (TextBudget - diagnosticBudget) / Math.Max(1, selected.Length)) : perFile;
        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            for (var i = 0; i < selected.Length; i++)
            {
                // The two-digit index keeps entries in rank order and distinct when files from
                // different folders share a name.
                cancellationToken.ThrowIfCancellationRequested(); var source = selected[i]; var name = $"logs/{i:D2}-{Path.GetFileName(source)}";
                var isGiftDiagnostic = Path.GetFileName(source).StartsWith("gift-diagnostic.log", StringComparison.Ordinal);
                // Gift-diagnostic files draw on one shared budget that shrinks as each is written,
                // so later ones may get little or nothing.
                var allowance = isGiftDiagnostic ? diagnosticBudget : cap;
                // Only IO and access errors become read-failed entries; cancellation and other
                // exceptions end the export.
                try
                {
                    // Sharing read, write and delete lets the copy go ahead while the logger still
                    // appends to the file or rotates it.
                    using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var length = stream.Length;
                    var toRead = (int)Math.Min(allowance, length);
                    // Only the tail is read, so the newest lines survive truncation.
                    stream.Position = length - toRead;
                    var raw = new byte[toRead]; int pos = 0; while (pos < toRead) { var n=stream.Read(raw,pos,toRead-pos); if(n==0)break; pos+=n; }
                    // When the head was cut, text up to the first newline is skipped to drop a
                    // partial line; with no newline, IndexOf returns -1 and start becomes 0.
                    var start = length > toRead ? Array.IndexOf(raw, (byte)'\n', 0, pos) + 1 : 0;
                    var sanitized = DiagnosticLogStore.Redact(Encoding.UTF8.GetString(raw, start, pos - start));
                    var payload = Encoding.UTF8.GetBytes(sanitized);
                    // Redaction can change the length, so the payload is cut to the allowance
                    // again, and continuation bytes are skipped so the entry doesn't begin
                    // mid-character.
                    var count = Math.Min(payload.Length, allowance); var first = payload.Length - count;
                    while (first < payload.Length && (payload[first] & 0xC0) == 0x80) first++;
                    if (isGiftDiagnostic) diagnosticBudget -= payload.Length - first;
                    using Stream entry = archive.CreateEntry(name, CompressionLevel.Fastest).Open(); entry.Write(payload.AsSpan(first));
                    // Truncated is set when the file was longer than what was read, when the
                    // redacted text exceeded the allowance, or when the read ended early.
                    entries.Add(new { path = name, source = source.Length <= 2048 ? source : source[..2048], originalLength = length, includedBytes = payload.Length - first, truncated = length > toRead || payload.Length > count || pos < toRead, firstTime = LineTime(sanitized.Split('\n').FirstOrDefault()), lastTime = LineTime(sanitized.TrimEnd().Split('\n').LastOrDefault()), sourceLastWriteUtc = SafeLastWrite(source), status = "included" });
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { entries.Add(new { path = name, source = source.Length <= 2048 ? source : source[..2048], status = "read-failed", exceptionType = error.GetType().Name }); }
            }
            WriteText(archive, "health.json", DiagnosticLogStore.Redact(Volatile.Read(ref latestHealth)));
            // optionalMissing checks names only against the selected files, so a file that exists
            // but was cut by MaxFiles is also listed.
            WriteText(archive, "manifest.json", JsonSerializer.Serialize(new { createdAtUtc = DateTimeOffset.UtcNow, operatingSystem = Environment.OSVersion, runtime = RuntimeInformation.FrameworkDescription, architecture = RuntimeInformation.ProcessArchitecture.ToString(), appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(), textBudget = TextBudget, maxFiles = MaxFiles, omittedFileCount = Math.Max(0, all.Length - selected.Length), entries, diagnosticWritesSkipped = clearedDropped, giftReplaysSkipped = GiftFilterDiagnostics.ReplaysSkipped, retention = "4 MiB per file, 3 backups; at most 7 days subject to disk budget. Newest 8 MiB prioritized in export; check Truncated. Queued records may be lost on abrupt exit; queueSkipped/diagnosticWritesSkipped indicate observed write loss.", optionalMissing = new[] { "workspace.log", "game.log", "virtual-camera.log", "virtual-camera-native.log", "overlay-gift.log", "crash.log", "webview2-init-error.log" }.Where(n => !selected.Any(p => Path.GetFileName(p)==n)).ToArray(), inferenceLimitation = "Desktop, Overlay, native camera, startup and installer logs; cached game/capture/queue health. External game-internal execution is not acknowledged by the current protocol." }));
        }
    }
    /// <summary>
    /// Returns DateTime.MinValue when the write time can't be read.
    /// </summary>
    private static DateTime SafeLastWrite(string path) { try { return File.GetLastWriteTimeUtc(path); } catch { return DateTime.MinValue; } }
    /// <summary>
    /// Parses the text before a line's first space as a timestamp; a null or unparsable line gives
    /// null.
    /// </summary>
    static DateTimeOffset? LineTime(string? line) => DateTimeOffset.TryParse(line?.Split(' ')[0], out var value)?value:null;
    /// <summary>
    /// Writes UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteText(ZipArchive archive, string name, string text) { using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false)); writer.Write(text); }
}
