/*
 * Runs a one-time update check at startup and, when a newer release exists, guides the user
 * through downloading it and handing over to a separate updater helper. RunAsync reads an https
 * manifest URL from entry-assembly metadata, compares it against the running major.minor.build
 * version, and shows a prompt. The prompt's primary action downloads on a background thread while
 * a 150 ms dispatcher timer shows buffered progress. Afterwards the main window is prepared, a
 * staged copy of the helper is launched and awaited through a ready file, and both windows close.
 * RunAsync returns false only once the helper has started.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.Presentation.Localization;
using Barrage.Desktop.Presentation.Updates;
using Microsoft.UI.Dispatching;

namespace Barrage.Desktop.WinUI;

internal sealed class UpdateStartupService
{
    private readonly MainWindow _window;
    public UpdateStartupService(MainWindow window) { _window = window; }

    public async Task<bool> RunAsync()
    {
        // Absent metadata yields an empty string, which fails TryCreate, so a build without an
        // https manifest URL skips the check and continues startup.
        if (!Uri.TryCreate(GetBuildMetadata("UpdateManifestUrl"), UriKind.Absolute, out var manifestUrl) || manifestUrl.Scheme != Uri.UriSchemeHttps)
            return true;
        // The manifest client times out after 30 seconds, while the download client below has no
        // timeout, so a long download stops only through downloadCancellation.
        using var manifestHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var currentVersion = version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        var result = await new StartupUpdateCoordinator(new UpdateClient(manifestHttp), manifestUrl, currentVersion).CheckOnceAsync(CancellationToken.None);
        // A failed check is treated like no update, so check errors never hold up startup.
        if (result.Kind is UpdateCheckKind.None or UpdateCheckKind.Failed) return true;
        var mandatory = result.Kind == UpdateCheckKind.Mandatory;
        var language = App.Localization.CurrentLanguage;
        var culture = App.Localization.CurrentCulture;
        var strings = UpdateStrings.For(language.Language);
        var releaseNotes = SelectReleaseNotes(result.Manifest, language.Language);
        var prompt = new UpdatePromptWindow(_window, strings, mandatory, string.Format(culture, strings.Message, result.Manifest.Version), string.IsNullOrWhiteSpace(releaseNotes) ? strings.NoReleaseNotes : releaseNotes);
        using var downloadCancellation = new CancellationTokenSource();
        using var downloadHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var client = new UpdateClient(downloadHttp);
        // The handlers capture both flags. downloading blocks a second concurrent download, lets
        // cancellation act, and is reset after any failure so another attempt is possible.
        // updaterStarted decides what RunAsync returns.
        var downloading = false;
        var updaterStarted = false;
        prompt.PrimaryRequested += async () =>
        {
            if (downloading) return;
            downloading = true;
            prompt.BeginDownload();
            var reporter = new UpdateProgressBuffer();
            // The timer runs on the prompt's dispatcher queue, so UI updates stay on its thread;
            // each tick reads only the newest value the background download left in the buffer.
            var progressTimer = prompt.DispatcherQueue.CreateTimer();
            progressTimer.Interval = TimeSpan.FromMilliseconds(150);
            progressTimer.Tick += (_, _) =>
            {
                var progress = reporter.Latest;
                if (progress is null) return;
                if (progress.IsVerifying) { prompt.ShowChecking(); return; }
                // A total of zero or less means the size is unknown, so only the received bytes
                // are shown.
                var message = progress.TotalBytes > 0
                    ? string.Format(culture, strings.DownloadProgress, FormatBytes(progress.BytesReceived), FormatBytes(progress.TotalBytes))
                    : string.Format(culture, strings.DownloadProgressUnknown, FormatBytes(progress.BytesReceived));
                prompt.ReportProgress(progress.BytesReceived, progress.TotalBytes, message);
            };
            progressTimer.Start();
            try
            {
                var installerPath = await Task.Run(() => client.DownloadAsync(result.Manifest, Path.Combine(Path.GetTempPath(), "RalnoVik", "Updates"), reporter, downloadCancellation.Token));
                progressTimer.Stop();
                prompt.ShowChecking();
                try
                {
                    // The helper starts only after the window is prepared, and the window closes
                    // only after the helper signals readiness. A failure in either step keeps the
                    // app running.
                    await _window.PrepareForUpdateAsync();
                    await StartUpdaterAsync(installerPath, language.Tag);
                    updaterStarted = true;
                    RalnoVikLog.Write("update", "verified installer handed to updater path=" + installerPath);
                    prompt.ClosePrompt();
                    _window.Close();
                }
                catch (Exception launchError)
                {
                    RalnoVikLog.Write("update", "starting installer failed: " + launchError.GetType().Name + ": " + launchError.Message);
                    downloading = false;
                    prompt.ShowError(strings.LaunchError);
                }
            }
            catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested)
            {
                prompt.ClosePrompt();
            }
            catch (Exception downloadError)
            {
                RalnoVikLog.Write("update", "download or verification failed: " + downloadError.GetType().Name + ": " + downloadError.Message);
                downloading = false;
                prompt.ShowError(mandatory ? strings.MandatoryError : strings.Error);
            }
            finally { progressTimer.Stop(); }
        };
        prompt.CancellationRequested += () =>
        {
            if (!downloading) return;
            prompt.ShowCancellationPending();
            downloadCancellation.Cancel();
        };
        await prompt.ShowAsync();
        return !updaterStarted;
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at GB, with at most one decimal: 1536 gives "1.5 KB",
    /// 5368709120 gives "5 GB", and 3 TB stays "3072 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        var value = (double)bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return $"{value:0.#} {units[index]}";
    }

    /// <summary>
    /// Runs a copy of the helper from a new GUID-named temp folder, not the file in the app
    /// directory. Its positional arguments are this process id, installer path, app directory, app
    /// executable, ready-file path and language tag.
    /// </summary>
    private static async Task StartUpdaterAsync(string installer, string languageTag)
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "Updater", "Barrage.Updater.exe");
        if (!File.Exists(helper)) throw new FileNotFoundException("The update helper is missing.", helper);
        var stagedDirectory = Path.Combine(Path.GetTempPath(), "RalnoVik", "Updater", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagedDirectory);
        var staged = Path.Combine(stagedDirectory, "Barrage.Updater.exe");
        var readyFile = Path.Combine(stagedDirectory, "window-ready");
        File.Copy(helper, staged, overwrite: false);
        var appExe = Path.Combine(AppContext.BaseDirectory, "Barrage.Desktop.WinUI.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = staged,
            UseShellExecute = false,
            WorkingDirectory = stagedDirectory
        };
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(installer);
        startInfo.ArgumentList.Add(AppContext.BaseDirectory);
        startInfo.ArgumentList.Add(appExe);
        startInfo.ArgumentList.Add(readyFile);
        startInfo.ArgumentList.Add(languageTag);
        var updaterProcess = Process.Start(startInfo);
        if (updaterProcess is null)
            throw new InvalidOperationException("Unable to start the update helper.");
        // Polls every 50 ms for up to 10 seconds for the ready file. An early exit throws with the
        // helper's exit code, and a timeout kills its process tree before throwing; both are
        // caught by RunAsync's launch-error branch.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(readyFile))
                return;
            if (updaterProcess.HasExited)
                throw new InvalidOperationException($"The update helper exited before showing its window ({updaterProcess.ExitCode}).");
            await Task.Delay(50);
        }
        try { updaterProcess.Kill(entireProcessTree: true); } catch { }
        throw new TimeoutException("The update helper did not show its window in time.");
    }

    private static string SelectReleaseNotes(UpdateManifest manifest, AppLanguage language)
    {
        // Chinese languages prefer NotesZh and all others prefer NotesEn, falling back to the
        // other language when the preferred text is blank.
        var preferred = language is AppLanguage.SimplifiedChinese or AppLanguage.TraditionalChinese ? manifest.NotesZh : manifest.NotesEn;
        var fallback = language is AppLanguage.SimplifiedChinese or AppLanguage.TraditionalChinese ? manifest.NotesEn : manifest.NotesZh;
        return string.IsNullOrWhiteSpace(preferred) ? fallback.Trim() : preferred.Trim();
    }


    /// <summary>
    /// Uses the first metadata attribute whose key matches ordinally, or an empty string when there
    /// is no entry assembly or no such key.
    /// </summary>
    private static string GetBuildMetadata(string key) => Assembly.GetEntryAssembly()?
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))?.Value ?? "";
}
