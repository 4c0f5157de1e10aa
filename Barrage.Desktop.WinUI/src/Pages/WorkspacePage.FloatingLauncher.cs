/*
 * Reports which feature buttons the workspace is currently showing. The virtual live, team
 * broadcast and game flags come from button visibility.
 */
using Microsoft.UI.Xaml.Controls;
using Barrage.Desktop.WinUI.Windows;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage
{
    internal FloatingLauncherAvailability GetFloatingLauncherAvailability()
    {
        /*
         * 浮动启动器不新增身份查询，只消费已经合并并显示的功能按钮可见性。
         */
        var virtualLive = VirtualLiveButton.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
        var teamBroadcast = TeamBroadcastButton.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
        var game = BarrageGameButton.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
        // The fourth flag is always true, whatever the recharge button's visibility.
        return new FloatingLauncherAvailability(
            virtualLive, teamBroadcast, game, true);
    }
}
