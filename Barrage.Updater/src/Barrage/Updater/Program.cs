/*
 * Runs a Windows updater in one of two modes chosen from the command line. With three arguments
 * starting with --exit-notice, it waits for a given process to end and then shows a notice.
 * Otherwise it opens a progress window whose Shown handler writes a ready file and then calls
 * UpdaterProgram.RunAsync, which sends status text back through SetStatus. RunAsync checks the
 * supplied paths, waits for the parent, kills the remaining client processes, runs the installer
 * silently (retrying once on exit code 7), waits for the installed executable and starts it. The
 * numeric result becomes the process exit code, and the window closes only after it is marked
 * complete or a failure is dismissed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using AlvaZo.Diagnostics;

namespace Barrage.Updater;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The sixth argument is passed only when it exists. This runs before the window
        // constructor or any handler reads an UpdateText value.
        UpdateText.Configure(args.Length > 5 ? args[5] : null);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exit-notice mode needs exactly three arguments and a positive process id. Any other
        // shape falls through to update mode, which then fails with code 9 because it expects six
        // arguments.
        if (args?.Length == 3 && args[0] == "--exit-notice")
        {
            string pidText = args[1];
            string message = args[2];
            if (int.TryParse(pidText, out int clientProcessId) && clientProcessId > 0)
            {
                try
                {
                    using var watched = Process.GetProcessById(clientProcessId);
                    watched.WaitForExit();
                    // Mono returns from WaitForExit at once for a process it did not start, so the
                    // exit is polled as well.
                    while (!watched.HasExited) Thread.Sleep(200);
                }
                catch (ArgumentException)
                {
                }
                // An ArgumentException, raised when no process has that id, is swallowed, so the
                // notice still appears if the process is already gone.
                MessageBox.Show(
                    "AlvaZo 客户端已退出。\n\n" + message,
                    "AlvaZo · 下线通知",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 0;
            }
        }

        using var window = new UpdateProgressWindow();
        // This stays 1 unless the Shown handler replaces it. Application.Run returns only after
        // the window closes, so the value read at the end is whatever the handler last set.
        int exitCode = 1;
        window.Shown += async (_, _) =>
        {
            // Update mode needs exactly six arguments, and the ready file must be written before
            // any work starts. Otherwise the window shows failure code 9 and waits for the user to
            // close it.
            if (args.Length != 6 || !TrySignalWindowReady(args[4]))
            {
                exitCode = 9;
                window.Fail(string.Format(CultureInfo.CurrentCulture, UpdateText.Failed, exitCode));
                return;
            }
            exitCode = await UpdaterProgram.RunAsync(args, window.SetStatus);
            if (exitCode == 0)
            {
                window.SetStatus(UpdateText.Restarting);
                // Keeps the restarting status on screen for 600 ms. Complete must run before
                // Close, or the FormClosing handler cancels the close.
                await Task.Delay(600);
                window.Complete();
                window.Close();
                return;
            }
            window.Fail(UpdateText.Failure(exitCode));
        };
        Application.Run(window);
        return exitCode;
    }

    /// <summary>
    /// Writes "shown" to the given file only when it resolves to a path under the temp folder. Any
    /// exception, such as a bad path or an access error, yields false instead of propagating.
    /// </summary>
    private static bool TrySignalWindowReady(string readyFile)
    {
        try
        {
            string tempRoot = Path.GetFullPath(Path.GetTempPath());
            string path = Path.GetFullPath(readyFile);
            string relative = Path.GetRelativePath(tempRoot, path);
            // This is the same containment test as IsChildOf: a relative path of "..", one
            // starting with "..\", or a rooted one (another drive) lies outside the temp folder.
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
                return false;
            File.WriteAllText(path, "shown");
            return true;
        }
        catch { return false; }
    }
}

internal static class UpdaterProgram
{
    /// <summary>
    /// Seven is also the installer exit code that triggers one more kill pass and a second install
    /// run.
    /// </summary>
    private const int InstallerCouldNotPrepare = 7;
    private const int InstalledExecutableMissing = 17;

    public static async Task<int> RunAsync(string[] args, Action<string> setStatus)
    {
        // Exit codes: 2 for bad arguments, 3 to 5 and 8 for failed path checks, 7 when client
        // processes survive, 17 when the executable never appears, 1 for any exception. Otherwise
        // the installer's own code is returned.
        if (!OperatingSystem.IsWindows()) return 2;
        if (args.Length != 6 || !int.TryParse(args[0], out int parentId) || parentId <= 0) return 2;
        try
        {
            string installer = Path.GetFullPath(args[1]);
            string expectedInstallDirectory = Path.GetFullPath(args[2]);
            string restartExecutable = Path.GetFullPath(args[3]);
            string tempRoot = Path.GetFullPath(Path.GetTempPath());
            if (!IsChildOf(installer, tempRoot) || !installer.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(installer))
                return 3;
            if (!Directory.Exists(expectedInstallDirectory) ||
                !string.Equals(Path.GetFileName(restartExecutable), "Barrage.Desktop.WinUI.exe", StringComparison.OrdinalIgnoreCase)) return 4;
            // Trailing separators are trimmed and case is ignored, so "C:\App\" and "C:\App" count
            // as the same directory.
            if (!string.Equals(Path.GetDirectoryName(restartExecutable)?.TrimEnd(Path.DirectorySeparatorChar), expectedInstallDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return 5;
            // The updater itself must be running from somewhere under the temp folder.
            if (!IsChildOf(Path.GetFullPath(AppContext.BaseDirectory), tempRoot)) return 8;

            setStatus(UpdateText.Closing);
            try
            {
                using var parent = Process.GetProcessById(parentId);
                using var parentTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                // If the parent is still running after two minutes, the cancellation exception is
                // not an ArgumentException, so it reaches the outer catch and the run returns 1.
                await parent.WaitForExitAsync(parentTimeout.Token);
            }
            catch (ArgumentException) { }

            setStatus(UpdateText.Closing);
            if (!await StopAllAlvaZoProcessesAsync(TimeSpan.FromSeconds(30))) return InstallerCouldNotPrepare;

            setStatus(UpdateText.Installing);
            DiagnosticLogStore.Maintain(true);
            string installerLog = CreateInstallerLogPath();
            int exitCode = await RunInstallerAsync(installer, expectedInstallDirectory, installerLog);
            // Only one retry is made. The second run's exit code stands even if it is 7 again.
            if (exitCode == InstallerCouldNotPrepare)
            {
                setStatus(UpdateText.Closing);
                await StopAllAlvaZoProcessesAsync(TimeSpan.FromSeconds(30));
                setStatus(UpdateText.Installing);
                exitCode = await RunInstallerAsync(installer, expectedInstallDirectory, installerLog);
            }
            DiagnosticLogStore.Maintain(true);
            if (exitCode != 0) return exitCode;
            // Polls every 200 ms for up to 10 seconds for the installed executable to appear.
            DateTime executableDeadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(restartExecutable) && DateTime.UtcNow < executableDeadline) await Task.Delay(200);
            if (!File.Exists(restartExecutable)) return InstalledExecutableMissing;
            setStatus(UpdateText.Restarting);
            Process.Start(new ProcessStartInfo { FileName = restartExecutable, WorkingDirectory = expectedInstallDirectory, UseShellExecute = true });
            // A failed delete is ignored, and the run still counts as successful.
            try { File.Delete(installer); } catch { }
            return 0;
        }
        catch { return 1; }
    }

    private static async Task<int> RunInstallerAsync(string installer, string installDirectory, string installerLog)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = installer,
            WorkingDirectory = Path.GetDirectoryName(installer) ?? Path.GetTempPath(),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // These switches ask for a run with no UI, no message boxes and no reboot, with running
        // applications closed, the given target directory and a log file.
        startInfo.ArgumentList.Add("/VERYSILENT");
        startInfo.ArgumentList.Add("/SUPPRESSMSGBOXES");
        startInfo.ArgumentList.Add("/NORESTART");
        startInfo.ArgumentList.Add("/CLOSEAPPLICATIONS");
        startInfo.ArgumentList.Add("/FORCECLOSEAPPLICATIONS");
        startInfo.ArgumentList.Add("/DIR=" + installDirectory);
        startInfo.ArgumentList.Add("/LOG=" + installerLog);
        using Process? install = Process.Start(startInfo);
        if (install is null) return 6;
        await install.WaitForExitAsync();
        return install.ExitCode;
    }

    /// <summary>
    /// Each pass finds the client processes by name, kills each whole process tree, and waits 250
    /// ms. It returns true as soon as a pass finds none. After the deadline, one last lookup
    /// decides the result, and those handles are disposed in the finally block.
    /// </summary>
    private static async Task<bool> StopAllAlvaZoProcessesAsync(TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var processes = Process.GetProcessesByName("Barrage.Desktop.WinUI");
            if (processes.Length == 0) return true;
            foreach (var process in processes)
                using (process)
                    try
                    {
                        if (!process.HasExited) process.Kill(entireProcessTree: true);
                    }
                    catch { }
            await Task.Delay(250);
        }
        var remaining = Process.GetProcessesByName("Barrage.Desktop.WinUI");
        try { return remaining.Length == 0; }
        finally { foreach (var process in remaining) process.Dispose(); }
    }

    /// <summary>
    /// Example with parent C:\Temp: C:\Temp\a.exe gives "a.exe", which is true. C:\Other\a.exe
    /// gives "..\Other\a.exe", which is false. D:\a.exe gives a rooted result, which is false.
    /// </summary>
    private static bool IsChildOf(string path, string parent)
    {
        string relative = Path.GetRelativePath(parent, path);
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    private static string CreateInstallerLogPath()
    {
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "Logs");
            Directory.CreateDirectory(directory);
            // Names include the time to the second, so runs in different seconds do not overwrite
            // each other's logs.
            return Path.Combine(directory, $"installer-update-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        }
        catch
        {
            // Used when the local application data folder cannot be resolved or created. The
            // process id keeps the name distinct between updater runs.
            return Path.Combine(Path.GetTempPath(), $"AlvaZo-installer-{Environment.ProcessId}.log");
        }
    }
}

internal sealed class UpdateProgressWindow : Form
{
    private readonly Label _status;
    private readonly ProgressBar _progress;
    private readonly Button _close;
    /// <summary>
    /// Set only by Complete or the close button. Until then the FormClosing handler cancels every
    /// close attempt.
    /// </summary>
    private bool _complete;

    public UpdateProgressWindow()
    {
        Text = UpdateText.Title;
        Width = 430;
        Height = 190;
        MinimumSize = new Size(430, 190);
        MaximumSize = new Size(430, 190);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        RightToLeft = UpdateText.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = UpdateText.RightToLeft;

        var title = new Label { Text = "AlvaZo", AutoSize = true, Font = new Font("Segoe UI", 16, FontStyle.Bold), Location = new Point(28, 22) };
        _status = new Label { Text = UpdateText.Preparing, AutoSize = false, Width = 360, Height = 26, Location = new Point(30, 62) };
        _progress = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 24, Width = 360, Height = 8, Location = new Point(30, 94) };
        // Hidden until Fail makes it visible, so the user can dismiss the window only after a
        // failure.
        _close = new Button { Text = UpdateText.Close, Width = 88, Height = 30, Location = new Point(302, 112), Visible = false };
        _close.Click += (_, _) => { _complete = true; Close(); };
        Controls.AddRange([title, _status, _progress, _close]);
        FormClosing += (_, e) => { if (!_complete) e.Cancel = true; };
    }

    public void SetStatus(string status) => _status.Text = status;
    public void Fail(string message)
    {
        _status.Text = message;
        // Stops the marquee animation and empties the bar so the failure state looks idle.
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Value = 0;
        _close.Visible = true;
    }
    public void Complete() => _complete = true;
}
