/*
 * Waits for a readiness task, calling reportSlow once if it is still running after ten seconds,
 * then keeps waiting until it completes; caller cancellation ends the wait quietly.
 */
namespace RalnoVik.Overlay.Rendering;

internal static class RendererStartupMonitor
{
    internal static async Task ObserveAsync(
        Task ready,
        Action reportSlow,
        CancellationToken cancellation,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            Task timerTask = (delay ?? ((duration, token) => Task.Delay(duration, token)))(TimeSpan.FromSeconds(10), timer.Token);
            await Task.WhenAny(ready, timerTask).ConfigureAwait(false);
            // WhenAny never throws, so this check keeps a cancelled caller from getting
            // reportSlow.
            cancellation.ThrowIfCancellationRequested();
            if (!ready.IsCompleted)
            {
                reportSlow();
            }

            // A fault in ready propagates from here, while cancellation is swallowed by the
            // filtered catch below.
            await ready.WaitAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Stops the still-pending delay when ready finished first.
            timer.Cancel();
        }
    }
}
