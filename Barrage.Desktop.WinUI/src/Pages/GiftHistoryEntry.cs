using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// One gift in the gift history: the payload it came from and the count shown for it, which grows
/// while gifts of the same combo group keep arriving. It holds no UI object, so the page and the
/// detached chat window each show it through their own <see cref="CreateItem"/>.
/// </summary>
internal sealed class GiftHistoryEntry
{
    private readonly LiveFeedPayload _payload;

    public GiftHistoryEntry(in LiveFeedPayload payload, long count)
    {
        _payload = payload;
        Count = count;
    }

    public long Count { get; private set; }

    public void SetCount(long count) => Count = count;

    /// <summary>
    /// A snapshot of the entry at its current count for the gift panel.
    /// </summary>
    public GiftItem CreateItem() => new(_payload, Count);

    /// <summary>
    /// The history index a mouse wheel turn moves to: up to older gifts, down to newer, clamped to
    /// the history bounds.
    /// </summary>
    public static int WheelStep(int index, int count, int wheelDelta) =>
        wheelDelta > 0 ? Math.Max(0, index - 1) : Math.Min(count - 1, index + 1);
}

/// <summary>
/// The gift panel's content for one <see cref="GiftHistoryEntry"/>; its sender's avatar and the
/// gift's image are filled in by <see cref="BeginLoadImages"/>.
/// </summary>
internal sealed class GiftItem : INotifyPropertyChanged
{
    private readonly string _avatarField;
    private readonly string _giftImageField;
    private BitmapImage? _avatar;
    private BitmapImage? _giftImage;
    private int _loadStarted;

    public GiftItem(in LiveFeedPayload payload, long count)
    {
        NickName = payload.NickName;
        GiftName = payload.GiftName;
        CountText = $"×{count}";
        UserLevelText = payload.PayGrade > 0 ? payload.PayGrade.ToString() : string.Empty;
        UserLevelVisibility = payload.PayGrade > 0 ? Visibility.Visible : Visibility.Collapsed;
        _avatarField = payload.Avatar;
        _giftImageField = payload.GiftImage;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string NickName { get; }

    public string GiftName { get; }

    public string CountText { get; }

    public string UserLevelText { get; }

    public Visibility UserLevelVisibility { get; }

    public BitmapImage? Avatar
    {
        get => _avatar;
        private set
        {
            _avatar = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Avatar)));
        }
    }

    public BitmapImage? GiftImage
    {
        get => _giftImage;
        private set
        {
            _giftImage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GiftImage)));
        }
    }

    public void BeginLoadImages(DispatcherQueue dispatcher)
    {
        if (Interlocked.Exchange(ref _loadStarted, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // The loader gives null for a blank field, so either image may stay empty.
            var avatar = AvatarImageLoader.LoadAsync(_avatarField, dispatcher);
            var giftImage = AvatarImageLoader.LoadAsync(_giftImageField, dispatcher);
            if (await avatar.ConfigureAwait(false) is { } resolvedAvatar)
            {
                dispatcher.TryEnqueue(() => Avatar = resolvedAvatar);
            }
            if (await giftImage.ConfigureAwait(false) is { } resolvedGift)
            {
                dispatcher.TryEnqueue(() => GiftImage = resolvedGift);
            }
        });
    }
}
