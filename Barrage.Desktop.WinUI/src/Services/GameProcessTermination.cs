using System.Diagnostics;

namespace Barrage.Desktop.WinUI.Services;

public static class GameProcessTermination
{
    /// <summary>
    /// Kills the process and every process it started, then waits up to timeout for it to exit.
    /// False when it had already exited; a process still running after the timeout throws.
    /// </summary>
    public static bool TerminateTree(Process process, TimeSpan timeout)
    {
        try
        {
            if (process.HasExited) return false;
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It exited between the check and the kill.
            return false;
        }
        if (!process.WaitForExit(timeout))
            throw new TimeoutException($"Process {process.Id} did not exit within {timeout.TotalSeconds:0.#} s.");
        return true;
    }
}
