using System.Runtime.InteropServices;
using Barrage.Desktop.Presentation.Updates;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace Barrage.Desktop.WinUI;

/// <summary>
/// The update prompt, owned by the main window: the message, the release notes, a progress bar
/// and two buttons. The first asks for the download (PrimaryRequested). While a download runs, the
/// second button and the title bar's close ask to cancel it (CancellationRequested); otherwise they
/// close the prompt, as "Later", or for a mandatory update as "Exit", which ends the app. A
/// mandatory update whose download was cancelled ends the app as well. ShowAsync completes once
/// the prompt has closed.
/// </summary>
internal sealed class UpdatePromptWindow : Window
{
    private const int GwlpHwndParent = -8;
    private readonly UpdateStrings _strings;
    private readonly bool _mandatory;
    private readonly ProgressBar _progress = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    private readonly Button _primary;
    private readonly Button _secondary;
    private readonly TaskCompletionSource _closed = new();
    private bool _busy;
    private bool _cancelling;
    private bool _closing;

    public UpdatePromptWindow(MainWindow owner, UpdateStrings strings, bool mandatory, string message, string notes)
    {
        _strings = strings;
        _mandatory = mandatory;
        Title = strings.Title;
        _primary = new Button { Content = strings.UpdateNow, Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        _secondary = new Button { Content = mandatory ? strings.Exit : strings.Later };
        _primary.Click += (_, _) => PrimaryRequested?.Invoke();
        _secondary.Click += (_, _) => RequestClose();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_primary);
        buttons.Children.Add(_secondary);

        var layout = new Grid
        {
            Padding = new Thickness(24),
            RowSpacing = 12,
            FlowDirection = App.Localization.FlowDirection,
            Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"]
        };
        FrameworkElement[] rows =
        [
            new TextBlock { Text = message, FontSize = 18, TextWrapping = TextWrapping.Wrap },
            new ScrollViewer { Content = new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
            _progress,
            _status,
            buttons
        ];
        for (var row = 0; row < rows.Length; row++)
        {
            layout.RowDefinitions.Add(new RowDefinition { Height = row == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(rows[row], row);
            layout.Children.Add(rows[row]);
        }
        Content = layout;

        var hwnd = WindowNative.GetWindowHandle(this);
        var scale = Math.Max(96u, GetDpiForWindow(hwnd)) / 96d;
        AppWindow.Resize(new SizeInt32((int)Math.Round(480 * scale), (int)Math.Round(400 * scale)));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        SetWindowLongPtr(hwnd, GwlpHwndParent, WindowNative.GetWindowHandle(owner));
        AppWindow.Closing += (_, args) =>
        {
            if (_closing) return;
            args.Cancel = true;
            RequestClose();
        };
        Closed += (_, _) => _closed.TrySetResult();
    }

    public event Action? PrimaryRequested;

    public event Action? CancellationRequested;

    public Task ShowAsync()
    {
        Activate();
        return _closed.Task;
    }

    public void BeginDownload()
    {
        _busy = true;
        _cancelling = false;
        _primary.IsEnabled = false;
        _secondary.Content = _strings.Cancel;
        _secondary.IsEnabled = true;
        _progress.IsIndeterminate = true;
        _progress.Visibility = Visibility.Visible;
        ShowStatus(_strings.Downloading);
    }

    /// <summary>
    /// A total of zero or less leaves the bar running without a known end.
    /// </summary>
    public void ReportProgress(long bytesReceived, long totalBytes, string message)
    {
        _progress.IsIndeterminate = totalBytes <= 0;
        if (totalBytes > 0)
        {
            _progress.Maximum = totalBytes;
            _progress.Value = Math.Min(bytesReceived, totalBytes);
        }
        ShowStatus(message);
    }

    /// <summary>
    /// Verification and the hand-over to the updater cannot be cancelled.
    /// </summary>
    public void ShowChecking()
    {
        _secondary.IsEnabled = false;
        _progress.IsIndeterminate = true;
        ShowStatus(_strings.Checking);
    }

    public void ShowCancellationPending()
    {
        _cancelling = true;
        _secondary.IsEnabled = false;
        ShowStatus(_strings.Cancelling);
    }

    /// <summary>
    /// Back to the first state with the error shown; the first button now retries.
    /// </summary>
    public void ShowError(string message)
    {
        _busy = false;
        _cancelling = false;
        _progress.Visibility = Visibility.Collapsed;
        _primary.Content = _strings.Retry;
        _primary.IsEnabled = true;
        _secondary.Content = _mandatory ? _strings.Exit : _strings.Later;
        _secondary.IsEnabled = true;
        ShowStatus(message);
    }

    public void ClosePrompt()
    {
        _closing = true;
        Close();
        if (_mandatory && _cancelling) Application.Current.Exit();
    }

    private void RequestClose()
    {
        if (_busy)
        {
            if (_secondary.IsEnabled) CancellationRequested?.Invoke();
            return;
        }
        _closing = true;
        Close();
        if (_mandatory) Application.Current.Exit();
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.Visibility = Visibility.Visible;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr newValue);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
