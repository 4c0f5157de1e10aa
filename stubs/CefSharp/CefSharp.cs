// Stand-in for the CefSharp off-screen browser packages, which are not served here. It holds only
// the types and members the overlay program (003) calls, written from those callers, so the program
// builds and runs: Initialize succeeds, the browser is created and takes addresses, scripts and
// keys, and folder mappings are accepted, but no page is loaded or rendered, so no Paint, load or
// page-message event is ever raised.
using System.Collections.Specialized;
using System.Drawing;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }
    public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3 }
    public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed, OutOfMemory }
    public enum CefRuntimeStyle { Default, Chrome, Alloy }
    /// <summary>
    /// In this stub SendKeyEvent drops every key, unlike CefSharp, which passes key events to the
    /// page.
    /// </summary>
    public enum KeyEventType { RawKeyDown, KeyDown, KeyUp, Char }

    [Flags]
    public enum CefEventFlags { None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

    public interface IWebBrowser { }
    public interface IBrowser { }
    public interface IRequest { }
    public interface IResourceHandler { }
    public interface ISchemeHandlerFactory { }
    public interface IPermissionHandler { }
    public interface IRequestHandler { }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IMediaAccessCallback : IDisposable
    {
        void Continue(Enums.MediaAccessPermissionType allowedPermissions);
    }

    public interface IRequestContext : IDisposable
    {
        bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory);
    }

    public interface IBrowserHost
    {
        void SetAudioMuted(bool mute);
        void SetFocus(bool focus);
        void SendKeyEvent(KeyEvent keyEvent);
    }

    public struct KeyEvent
    {
        public KeyEventType Type { get; set; }
        public CefEventFlags Modifiers { get; set; }
        public int WindowsKeyCode { get; set; }
        public int NativeKeyCode { get; set; }
        public bool IsSystemKey { get; set; }
    }

    public static class Cef
    {
        private sealed class RequestContext : IRequestContext
        {
            /// <summary>
            /// Returns true and registers nothing in this stub, whereas CefSharp registers the
            /// factory on the context so it serves that scheme's requests.
            /// </summary>
            public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory) => true;
            public void Dispose() { }
        }

        /// <summary>
        /// Always returns true and starts nothing in this stub, unlike CefSharp, whose Initialize
        /// starts the CEF runtime and returns false when that fails.
        /// </summary>
        public static bool Initialize(OffScreen.CefSettings settings) => true;
        public static IRequestContext GetGlobalRequestContext() => new RequestContext();
        public static void Shutdown() { }
    }

    public sealed class WindowInfo : IDisposable
    {
        public CefRuntimeStyle RuntimeStyle { get; set; }
        public void SetAsWindowless(IntPtr parentHandle) { }
        public void Dispose() { }
    }

    public sealed class BrowserSettings : IDisposable
    {
        public uint BackgroundColor { get; set; }
        public int WindowlessFrameRate { get; set; }
        public void Dispose() { }
    }

    public class ResourceHandler : IResourceHandler
    {
        public NameValueCollection Headers { get; } = new();
    }

    public sealed class JavascriptMessageReceivedEventArgs(object message) : EventArgs
    {
        public object Message { get; } = message;
    }

    public sealed class FrameLoadEndEventArgs(IFrame frame, int httpStatusCode) : EventArgs
    {
        public IFrame Frame { get; } = frame;
        public int HttpStatusCode { get; } = httpStatusCode;
    }

    public sealed class LoadErrorEventArgs(IFrame frame, CefErrorCode errorCode) : EventArgs
    {
        public IFrame Frame { get; } = frame;
        public CefErrorCode ErrorCode { get; } = errorCode;
    }

    public sealed class ConsoleMessageEventArgs(LogSeverity level, string message) : EventArgs
    {
        public LogSeverity Level { get; } = level;
        public string Message { get; } = message;
    }
}

namespace CefSharp.Enums
{
    [Flags]
    public enum MediaAccessPermissionType { None = 0, DeviceAudioCapture = 1, DeviceVideoCapture = 2, DesktopAudioCapture = 4, DesktopVideoCapture = 8 }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string? errorMessage) { }
    }

    public class PermissionHandler : IPermissionHandler
    {
        protected virtual bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, Enums.MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback) => false;
    }
}

namespace CefSharp.SchemeHandler
{
    public class FolderSchemeHandlerFactory(string rootFolder, string? schemeName = null, string? hostName = null, string defaultPage = "index.html", FileShare resourceFileShare = FileShare.Read) : ISchemeHandlerFactory
    {
        public string RootFolder { get; } = rootFolder;
        /// <summary>
        /// In this stub every request gets an empty handler, whereas CefSharp's folder factory
        /// serves the requested file from RootFolder, or a not-found response.
        /// </summary>
        protected virtual IResourceHandler? Create(IBrowser browser, IFrame frame, string schemeName, IRequest request) => new ResourceHandler();
    }
}

namespace CefSharp.OffScreen
{
    public sealed class CefSettings
    {
        public bool WindowlessRenderingEnabled { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public uint BackgroundColor { get; set; }
        public bool CommandLineArgsDisabled { get; set; }
        public string RootCachePath { get; set; } = "";
        public string LogFile { get; set; } = "";
        public LogSeverity LogSeverity { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        public void EnableAudio() { }
    }

    public sealed class OnPaintEventArgs(bool isPopup, IntPtr bufferHandle, int width, int height) : EventArgs
    {
        public bool Handled { get; set; }
        public bool IsPopup { get; } = isPopup;
        public IntPtr BufferHandle { get; } = bufferHandle;
        public int Width { get; } = width;
        public int Height { get; } = height;
    }

    public sealed class ChromiumWebBrowser(string address = "", bool automaticallyCreateBrowser = true) : IWebBrowser, IDisposable
    {
        private sealed class Host : IBrowserHost
        {
            public void SetAudioMuted(bool mute) { }
            public void SetFocus(bool focus) { }
            public void SendKeyEvent(KeyEvent keyEvent) { }
        }

        private sealed class Browser : IBrowser { }

        private readonly Host host = new();

        public event EventHandler<OnPaintEventArgs>? Paint;
        public event EventHandler<JavascriptMessageReceivedEventArgs>? JavascriptMessageReceived;
        public event EventHandler<FrameLoadEndEventArgs>? FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs>? LoadError;
        public event EventHandler<ConsoleMessageEventArgs>? ConsoleMessage;

        public Size Size { get; set; }
        public IPermissionHandler? PermissionHandler { get; set; }
        public IRequestHandler? RequestHandler { get; set; }
        public string Address { get; private set; } = address;
        public bool IsBrowserInitialized { get; private set; } = automaticallyCreateBrowser;

        public Task<IBrowser> CreateBrowserAsync(WindowInfo windowInfo, BrowserSettings browserSettings)
        {
            IsBrowserInitialized = true;
            return Task.FromResult<IBrowser>(new Browser());
        }

        public IBrowserHost GetBrowserHost() => host;
        /// <summary>
        /// Only records the address in this stub. In CefSharp, Load navigates the main frame, which
        /// then raises load and Paint events; here none of the events above is ever raised.
        /// </summary>
        public void Load(string url) => Address = url;
        /// <summary>
        /// Scripts are ignored in this stub, unlike CefSharp, which runs them in the browser's main
        /// frame.
        /// </summary>
        public void ExecuteScriptAsync(string script) { }
        public void ShowDevTools() { }
        public void Dispose() { }
    }
}
