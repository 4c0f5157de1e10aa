/*
 * Enumerates the capture modes that adapters report and raw frames record.
 */
namespace Barrage.Contracts;

public enum CaptureMode
{
    WebViewDevTools = 0,
    SunnyNet = 1
}
