using System.Runtime.InteropServices;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Base of the tool windows. The window is titled from titleKey in the current language, sized in
/// view pixels, owned by the main window (it stays above it and minimizes with it) until
/// DetachFromMainWindow, and its content goes into ContentHost, whose flow direction follows the
/// language. Every user close (title bar, Alt+F4) becomes OnCloseRequested, which closes unless a
/// subclass overrides it. A persisted window gets back the size and position it had when last
/// closed by the user.
/// </summary>
public abstract class ToolWindowBase : Window
{
    private const int GwlpHwndParent = -8;
    private static readonly string PlacementPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "tool-windows.json");
    private readonly string _titleKey;
    private readonly bool _isPersisted;
    private readonly Grid _root;

    protected ToolWindowBase(string titleKey, int width, int height, bool isPersisted = false, bool canMaximize = true)
    {
        _titleKey = titleKey;
        _isPersisted = isPersisted;
        ContentHost = new Grid();
        _root = new Grid { Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"] };
        _root.Children.Add(ContentHost);
        Content = _root;
        RefreshLanguage();

        var hwnd = WindowNative.GetWindowHandle(this);
        var scale = Math.Max(96u, GetDpiForWindow(hwnd)) / 96d;
        AppWindow.Resize(new SizeInt32((int)Math.Round(width * scale), (int)Math.Round(height * scale)));
        if (isPersisted && LoadPlacements().TryGetValue(titleKey, out var saved) && saved.Length == 4)
        {
            var bounds = new RectInt32(saved[0], saved[1], saved[2], saved[3]);
            // A position saved on a display that is gone is not restored.
            if (DisplayArea.GetFromRect(bounds, DisplayAreaFallback.None) is not null) AppWindow.MoveAndResize(bounds);
        }
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.IsMaximizable = canMaximize;
        if (App.MainWindowRef is { } mainWindow)
            SetWindowLongPtr(hwnd, GwlpHwndParent, WindowNative.GetWindowHandle(mainWindow));

        App.Localization.LanguageChanged += OnLanguageChanged;
        AppWindow.Closing += OnAppWindowClosing;
        Closed += (_, _) => App.Localization.LanguageChanged -= OnLanguageChanged;
    }

    protected Grid ContentHost { get; }

    /// <summary>
    /// Ends the ownership by the main window, so this window stays visible and usable while the
    /// main window is minimized or hidden.
    /// </summary>
    public void DetachFromMainWindow() => SetWindowLongPtr(WindowNative.GetWindowHandle(this), GwlpHwndParent, IntPtr.Zero);

    /// <summary>
    /// Called for every close the user asks for. The default closes the window.
    /// </summary>
    protected virtual void OnCloseRequested() => DispatcherQueue.TryEnqueue(Close);

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_isPersisted) SavePlacement();
        args.Cancel = true;
        OnCloseRequested();
    }

    private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e) => RefreshLanguage();

    private void RefreshLanguage()
    {
        Title = App.Localization.Get(_titleKey);
        _root.FlowDirection = App.Localization.FlowDirection;
    }

    private void SavePlacement()
    {
        try
        {
            var placements = LoadPlacements();
            placements[_titleKey] = [AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height];
            Directory.CreateDirectory(Path.GetDirectoryName(PlacementPath)!);
            File.WriteAllText(PlacementPath, JsonSerializer.Serialize(placements));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            RalnoVikLog.Write("window", $"tool window placement not saved: {exception.GetType().Name}");
        }
    }

    private static Dictionary<string, int[]> LoadPlacements()
    {
        try
        {
            return File.Exists(PlacementPath)
                ? JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(PlacementPath)) ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr newValue);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
