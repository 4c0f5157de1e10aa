using Barrage.Desktop.Presentation.Localization;
using Barrage.Desktop.WinUI.Localization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Barrage.Desktop.WinUI;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The main window once the app has launched; pages and tool windows reach the shell through it.
    /// </summary>
    public static Window? MainWindowRef { get; private set; }

    public static LocalizationService Localization { get; } =
        LocalizationService.Load(Path.Combine(AppContext.BaseDirectory, "Strings"), LocalizationSettings.GetDefaultPath());

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var window = new MainWindow();
        MainWindowRef = window;
        window.Activate();
    }

    /// <summary>
    /// The start, written here rather than by the XAML compiler so that every build has the same
    /// one (DISABLE_XAML_GENERATED_MAIN is set in the project).
    /// </summary>
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
