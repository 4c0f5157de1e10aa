/*
 * Frame source contract: started for given process names, it raises FrameReceived with captured
 * frames.
 */
namespace Barrage.WebViewCapture;

public interface ISunnyNetCaptureTransport
{
    event Func<SunnyNetCapturedFrame, Task>? FrameReceived;
    Task StartAsync(IReadOnlyCollection<string> processNames, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
