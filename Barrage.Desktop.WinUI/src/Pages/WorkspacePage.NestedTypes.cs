/*
 * Holds helper types for the workspace page: an anchor identity record with a shared empty
 * instance, an immutable window rectangle with an owner handle, a bindable row model for
 * aggregator plugins, a SunnyNet capture adapter that refuses to start, and a chat item template
 * parsed from XAML. The plugin row keeps three private flags. Each setter raises PropertyChanged
 * for every derived text, glyph and brush that depends on the changed flag, so bindings re-read
 * them. The chat template is parsed on first access and then cached in a static field.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Barrage.Capture;
using Barrage.Collector;
using Barrage.Contracts;
using Barrage.Desktop.Presentation;
using Barrage.Desktop.WinUI.Services;
using Windows.Foundation;
using Windows.Security.Credentials.UI;

namespace Barrage.Desktop.WinUI.Pages;

public sealed partial class WorkspacePage : Page, ILiveRoomNavigator
{
    private sealed record AnchorContext(string RoomId, string TiktokId, string Nickname)
    {
        /// <summary>
        /// One shared instance with all three fields set to empty strings. Because records compare
        /// by value, any AnchorContext built from three empty strings equals Empty.
        /// </summary>
        public static AnchorContext Empty { get; } = new(string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// A readonly record struct whose properties are declared explicitly and initialized from the
    /// positional parameters. Instances cannot be changed after construction; a `with` expression
    /// produces an adjusted copy.
    /// </summary>
    private readonly record struct OverlayWindowBounds(
        int X,
        int Y,
        int Width,
        int Height,
        long OwnerHwnd)
    {
        public int X { get; init; } = X;
        public int Y { get; init; } = Y;
        public int Width { get; init; } = Width;
        public int Height { get; init; } = Height;
        public long OwnerHwnd { get; init; } = OwnerHwnd;
    }

    /// <summary>
    /// A row model for one plugin instance. Visible, locked and host-visible all start false, so a
    /// new row shows as hidden and unlocked until the setters are called.
    /// </summary>
    private sealed class AggregatorPluginItem(string pluginId, string instanceId, string name, bool isVirtualLive = false) : INotifyPropertyChanged
    {
        private bool _isVisible;
        private bool _isLocked;
        private bool _isHostVisible;
        /// <summary>
        /// Starts as an empty string and is replaced from outside the class. Nothing in this type
        /// reads it or raises a change notification for it.
        /// </summary>
        public string LastPayload { get; set; } = "";

        public string PluginId { get; } = pluginId;
        public string InstanceId { get; } = instanceId;
        public string Name { get; } = name;
        public bool IsVirtualLive { get; } = isVirtualLive;
        public bool WasManuallyHidden { get; set; }
        public bool IsVisible => _isVisible;
        public bool IsLocked => _isLocked;
        /// <summary>
        /// Lock only matters while the row is visible. Visible and locked gives the "locked" key,
        /// visible and unlocked gives "visible", and hidden gives "hidden" whatever the lock flag
        /// is.
        /// </summary>
        public string StatusText => L(_isVisible ? _isLocked ? "workspace.aggregator.plugin.locked" : "workspace.aggregator.plugin.visible" : "workspace.aggregator.plugin.hidden");
        public string VisibilityActionText => L(_isVisible ? "workspace.aggregator.plugin.hide" : "workspace.aggregator.plugin.show");
        public string RemoveActionText => L("workspace.aggregator.plugin.remove");
        public string RaiseActionText => L("workspace.aggregator.plugin.raise");
        public string ResetActionText => L("workspace.aggregator.plugin.reset");
        public string LockActionText => L(_isLocked ? "workspace.aggregator.plugin.unlock" : "workspace.aggregator.plugin.lock");
        public string SettingsActionText => L("common.settings");
        public string MoreActionText => L("workspace.aggregator.plugin.more");
        public string VisibilityGlyph => _isVisible ? "\uE890" : "\uED1A";
        public Visibility CheckmarkVisibility => _isVisible ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Builds a new brush on every read and picks one of three states. Visible and host-visible
        /// gives an opaque accent color. Visible only gives a different opaque color. Hidden gives
        /// alpha 0, which is fully transparent.
        /// </summary>
        public Brush CheckmarkBackground => new SolidColorBrush(_isVisible && _isHostVisible ? Microsoft.UI.ColorHelper.FromArgb(255, 59, 130, 246) : _isVisible ? Microsoft.UI.ColorHelper.FromArgb(255, 63, 70, 82) : Microsoft.UI.ColorHelper.FromArgb(0, 0, 0, 0));
        /// <summary>
        /// The accent border appears only when both flags are true. In every other case the border
        /// uses the same opaque color, whether the row is visible or hidden.
        /// </summary>
        public Brush CheckmarkBorderBrush => new SolidColorBrush(_isVisible && _isHostVisible ? Microsoft.UI.ColorHelper.FromArgb(255, 59, 130, 246) : Microsoft.UI.ColorHelper.FromArgb(255, 75, 84, 101));
        public Brush ItemBackground => new SolidColorBrush(_isVisible ? Microsoft.UI.ColorHelper.FromArgb(255, 24, 31, 43) : Microsoft.UI.ColorHelper.FromArgb(0, 0, 0, 0));
        public Brush ItemBorderBrush => new SolidColorBrush(_isVisible ? Microsoft.UI.ColorHelper.FromArgb(255, 47, 125, 246) : Microsoft.UI.ColorHelper.FromArgb(255, 47, 55, 69));

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns early when the value is unchanged, which avoids redundant notifications. On a
        /// change it calls RefreshLocalization first, which covers StatusText and
        /// VisibilityActionText, then notifies the visual properties that depend on _isVisible.
        /// </summary>
        public void SetVisible(bool value)
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            RefreshLocalization();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityGlyph)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckmarkVisibility)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckmarkBackground)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckmarkBorderBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemBackground)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemBorderBrush)));
        }

        /// <summary>
        /// The host flag feeds only the two checkmark brushes, so only those two notifications are
        /// raised.
        /// </summary>
        public void SetHostVisible(bool value)
        {
            if (_isHostVisible == value)
            {
                return;
            }

            _isHostVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckmarkBackground)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckmarkBorderBrush)));
        }

        /// <summary>
        /// StatusText is notified even though its text changes only while the row is visible. For a
        /// hidden row the binding re-reads the same "hidden" string.
        /// </summary>
        public void SetLocked(bool value)
        {
            if (_isLocked == value)
            {
                return;
            }

            _isLocked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLocked)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LockActionText)));
        }

        /// <summary>
        /// Raises a notification for every property built through L, so after a language change the
        /// bound text is looked up again. Brushes and the glyph are not notified here because they
        /// do not depend on language.
        /// </summary>
        public void RefreshLocalization()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityActionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoveActionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RaiseActionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResetActionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LockActionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SettingsActionText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MoreActionText)));
        }
    }

    /// <summary>
    /// The capture mode is reported as SunnyNet, but starting it always fails.
    /// </summary>
    private sealed class UnavailableSunnyNetCaptureAdapter : ILiveCaptureAdapter
    {
        public CaptureMode Mode => CaptureMode.SunnyNet;

        public Task StartAsync(CaptureContext context, CancellationToken cancellationToken)
        {
            // Returns a faulted task instead of throwing. The exception therefore surfaces where
            // the caller awaits the task, not at the call itself.
            return Task.FromException(new InvalidOperationException(L("workspace.sunnynet.unavailable")));
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Completes at once, because a start never succeeds and so nothing is ever running.
            return Task.CompletedTask;
        }

        public CaptureHealth GetHealth()
        {
            // Reports Stopped with zero counters and the localized reason as its message, so a health
            // view can explain why nothing is captured.
            return new CaptureHealth(Mode, CaptureState.Stopped, null, null, 0L, 0L, L("workspace.sunnynet.unavailable"));
        }
    }

    /// <summary>
    /// Row layout: a fixed 32x32 picture in an Auto-width column, and a star column holding a badge
    /// row above the wrapped message content. Every {Binding} is resolved by name at runtime, so
    /// each bound item must expose Avatar, NickName, Content, PlatformLabel, UserLevelText,
    /// UserLevelVisibility and the three PlatformBadge brush properties.
    /// </summary>
    private const string ChatItemTemplateXaml =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<Grid ColumnSpacing=\"10\" Padding=\"8,6\">" +
        "<Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions>" +
        "<PersonPicture Width=\"32\" Height=\"32\" VerticalAlignment=\"Top\" ProfilePicture=\"{Binding Avatar}\" DisplayName=\"{Binding NickName}\"/>" +
        "<StackPanel Grid.Column=\"1\" Spacing=\"4\">" +
        "<StackPanel Orientation=\"Horizontal\" Spacing=\"6\">" +
        "<Border BorderThickness=\"1\" CornerRadius=\"4\" Padding=\"6,1\" Background=\"{Binding PlatformBadgeBackground}\" BorderBrush=\"{Binding PlatformBadgeBorder}\">" +
        "<TextBlock FontSize=\"11\" Text=\"{Binding PlatformLabel}\" Foreground=\"{Binding PlatformBadgeForeground}\"/>" +
        "</Border>" +
        "<Border CornerRadius=\"4\" Padding=\"6,1\" Visibility=\"{Binding UserLevelVisibility}\">" +
        "<TextBlock FontSize=\"11\" Text=\"{Binding UserLevelText}\"/>" +
        "</Border>" +
        "<TextBlock FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\" Text=\"{Binding NickName}\"/>" +
        "</StackPanel>" +
        "<TextBlock TextWrapping=\"Wrap\" Text=\"{Binding Content}\"/>" +
        "</StackPanel>" +
        "</Grid>" +
        "</DataTemplate>";

    private static DataTemplate? _chatItemTemplate;

    /// <summary>
    /// XamlReader.Load runs only while the field is null, so the string is parsed on first access
    /// and the same template is reused afterwards. Load returns object, so its result is cast to
    /// DataTemplate.
    /// </summary>
    private static DataTemplate ChatItemTemplate => _chatItemTemplate ??= (DataTemplate)XamlReader.Load(ChatItemTemplateXaml);
}
