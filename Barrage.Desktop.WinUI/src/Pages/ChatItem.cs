using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// One row in the chat list. Bound by name from the chat templates, so the property names are
/// part of their contract. Like <see cref="ActivityItem"/>, it is built on the UI thread and its
/// avatar is filled in later by <see cref="BeginLoadAvatar"/>.
/// </summary>
internal sealed class ChatItem : INotifyPropertyChanged
{
    private readonly string _avatarField;
    private BitmapImage? _avatar;
    private int _loadStarted;

    private ChatItem(in LiveFeedPayload payload)
    {
        NickName = payload.NickName;
        Content = payload.Content;
        _avatarField = payload.Avatar;
        UserLevelText = payload.PayGrade > 0 ? payload.PayGrade.ToString() : string.Empty;
        UserLevelVisibility = payload.PayGrade > 0 ? Visibility.Visible : Visibility.Collapsed;
        // AlvaZo rows are told apart from TikTok rows by their badge colour; any other platform
        // shows its own name on the TikTok colours.
        var alvaZo = string.Equals(payload.Platform, "alvazo", StringComparison.OrdinalIgnoreCase);
        PlatformLabel = alvaZo ? "AlvaZo"
            : string.IsNullOrEmpty(payload.Platform) || string.Equals(payload.Platform, "tiktok", StringComparison.OrdinalIgnoreCase)
                ? "TikTok" : payload.Platform;
        var accent = alvaZo ? Color.FromArgb(255, 124, 92, 255) : Color.FromArgb(255, 254, 44, 85);
        PlatformBadgeBackground = new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B));
        PlatformBadgeBorder = new SolidColorBrush(accent);
        PlatformBadgeForeground = new SolidColorBrush(accent);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string NickName { get; }

    public string Content { get; }

    public string UserLevelText { get; }

    public Visibility UserLevelVisibility { get; }

    public string PlatformLabel { get; }

    public Brush PlatformBadgeBackground { get; }

    public Brush PlatformBadgeBorder { get; }

    public Brush PlatformBadgeForeground { get; }

    public BitmapImage? Avatar
    {
        get => _avatar;
        private set
        {
            _avatar = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Avatar)));
        }
    }

    public static ChatItem FromPayload(in LiveFeedPayload payload) => new(payload);

    public void BeginLoadAvatar(DispatcherQueue dispatcher)
    {
        // Loads at most once per row; a blank avatar field never loads.
        if (Interlocked.Exchange(ref _loadStarted, 1) != 0 || string.IsNullOrWhiteSpace(_avatarField))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            BitmapImage? resolved = await AvatarImageLoader.LoadAsync(_avatarField, dispatcher).ConfigureAwait(false);
            if (resolved is not null)
            {
                dispatcher.TryEnqueue(() => Avatar = resolved);
            }
        });
    }
}
