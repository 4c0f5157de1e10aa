/*
 * Builds one activity-feed row from a parsed payload. The title comes from the message type, and
 * the level text and its visibility come from the pay grade. The avatar is loaded later: a caller
 * passes the UI dispatcher to BeginLoadAvatar, the image loads on the thread pool, and it is
 * assigned back through that dispatcher. That assignment raises PropertyChanged so bindings
 * refresh.
 */
using System.ComponentModel;
using Barrage.Desktop.Presentation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// One row in the event activity feed. Title text and level formatting are built at projection
/// time; the avatar is filled in lazily in the background from <see cref="_avatarField"/>
/// once the row has been pushed to the UI.
/// </summary>
internal sealed class ActivityItem : INotifyPropertyChanged
{
    private readonly string _avatarField;
    private BitmapImage? _avatar;
    /// <summary>
    /// Is 0 until the first BeginLoadAvatar call and then 1; it is an int so Interlocked can flip
    /// it atomically.
    /// </summary>
    private int _loadStarted;

    private ActivityItem(string title, string nickName, string avatarField, long payGrade)
    {
        Title = title;
        NickName = nickName;
        // For example, PayGrade 12 gives "12" and Visible, while 0 or a negative grade gives an
        // empty string and Collapsed.
        UserLevelText = payGrade > 0 ? payGrade.ToString() : string.Empty;
        UserLevelVisibility = payGrade > 0 ? Visibility.Visible : Visibility.Collapsed;
        _avatarField = avatarField;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }

    public string NickName { get; }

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

    public static ActivityItem FromPayload(in LiveFeedPayload payload)
    {
        string title = payload.Type switch
        {
            (int)MessageType.Welcome => App.Localization.Get("workspace.event.member"),
            (int)MessageType.LikeText => App.Localization.Format("workspace.event.like_detail", payload.LikeCount),
            _ => $"Type={payload.Type}",
        };
        return new ActivityItem(title, payload.NickName, payload.Avatar, payload.PayGrade);
    }

    public void BeginLoadAvatar(DispatcherQueue dispatcher)
    {
        // Only the first call gets past this swap, even under concurrent calls. The flag is set
        // before the blank-field check, so a blank field is never retried.
        if (Interlocked.Exchange(ref _loadStarted, 1) != 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_avatarField))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            BitmapImage? resolved = await AvatarImageLoader.LoadAsync(_avatarField, dispatcher).ConfigureAwait(false);
            if (resolved is null)
            {
                return;
            }

            // The assignment runs on the dispatcher's thread, so PropertyChanged is raised there.
            // If TryEnqueue returns false, the image is dropped.
            dispatcher.TryEnqueue(() => Avatar = resolved);
        });
    }
}
