using Barrage.Desktop.Presentation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Storage.Streams;
using Point = Windows.Foundation.Point;
using Microsoft.Windows.AppLifecycle;
using WinUIWindow = Microsoft.UI.Xaml.Window;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Immutable value compared by its four flags, so two instances with the same switches are equal;
/// each flag enables one launcher feature.
/// </summary>
internal readonly record struct FloatingLauncherAvailability(
    bool VirtualLive,
    bool LivePlugins,
    bool BarrageGames,
    bool ChatWindow);
