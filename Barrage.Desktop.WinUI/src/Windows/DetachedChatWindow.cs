using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Barrage.Desktop.WinUI.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// The workspace chat in a window of its own, with the gift and activity panels under it. It shows
/// the page's own chat collection and gift history through the page's templates, and the page
/// tells it of every new gift and activity; when it closes, the page shows the chat again.
/// </summary>
internal sealed class DetachedChatWindow : ToolWindowBase
{
    private readonly ObservableCollection<ChatItem> _chatItems;
    private readonly List<GiftHistoryEntry> _giftHistory;
    private readonly ListView _chatList;
    private readonly ContentControl _giftHost;
    private readonly ContentControl _activityHost;
    private ScrollViewer? _chatScrollViewer;
    private bool _chatAutoFollow = true;
    private int _giftHistoryIndex;

    internal DetachedChatWindow(
        ObservableCollection<ChatItem> chatItems,
        DataTemplate chatTemplate,
        DataTemplate giftTemplate,
        DataTemplate activityTemplate,
        List<GiftHistoryEntry> giftHistory,
        ActivityItem? activity)
        : base("workspace.chat_window", 380, 640, true)
    {
        _chatItems = chatItems;
        _giftHistory = giftHistory;
        _chatList = new ListView { ItemsSource = chatItems, ItemTemplate = chatTemplate, SelectionMode = ListViewSelectionMode.None };
        _giftHost = new ContentControl
        {
            ContentTemplate = giftTemplate, HorizontalContentAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed
        };
        _activityHost = new ContentControl
        {
            ContentTemplate = activityTemplate, HorizontalContentAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed
        };
        var layout = new Grid { Padding = new Thickness(8), RowSpacing = 8 };
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_giftHost, 1);
        Grid.SetRow(_activityHost, 2);
        layout.Children.Add(_chatList);
        layout.Children.Add(_giftHost);
        layout.Children.Add(_activityHost);
        ContentHost.Children.Add(layout);

        _chatList.Loaded += OnChatListLoaded;
        _giftHost.PointerWheelChanged += OnGiftPointerWheelChanged;
        _chatItems.CollectionChanged += OnChatItemsChanged;
        // The collection is the page's and outlives this window.
        Closed += (_, _) => _chatItems.CollectionChanged -= OnChatItemsChanged;

        _giftHistoryIndex = giftHistory.Count - 1;
        UpdateGiftDisplay();
        if (activity is not null)
        {
            SetActivity(activity);
        }
    }

    /// <summary>
    /// Shows the window free of the main window, so it stays up while the main window is hidden.
    /// </summary>
    internal void ShowIndependent()
    {
        DetachFromMainWindow();
        Activate();
    }

    internal void SetActivity(ActivityItem item)
    {
        _activityHost.Content = item;
        _activityHost.Visibility = Visibility.Visible;
    }

    internal void ClearActivity()
    {
        _activityHost.Content = null;
        _activityHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Called once the page has added the entry to the shared history. As on the page, the view
    /// moves to it only when it was on the latest entry; a user browsing older gifts stays.
    /// </summary>
    internal void SetGift(GiftHistoryEntry entry)
    {
        var index = _giftHistory.IndexOf(entry);
        if (index >= 0 && _giftHistoryIndex >= index - 1)
        {
            _giftHistoryIndex = index;
            UpdateGiftDisplay();
        }
    }

    /// <summary>
    /// The latest entry's count has grown; it is shown again if it is the one in view.
    /// </summary>
    internal void RefreshLatestGift()
    {
        if (_giftHistoryIndex == _giftHistory.Count - 1)
        {
            UpdateGiftDisplay();
        }
    }

    internal void ClearGiftHistory()
    {
        _giftHistoryIndex = -1;
        UpdateGiftDisplay();
    }

    private void UpdateGiftDisplay()
    {
        if (_giftHistory.Count == 0)
        {
            _giftHistoryIndex = -1;
            _giftHost.Content = null;
            _giftHost.Visibility = Visibility.Collapsed;
            return;
        }

        _giftHistoryIndex = Math.Clamp(_giftHistoryIndex, 0, _giftHistory.Count - 1);
        var item = _giftHistory[_giftHistoryIndex].CreateItem();
        _giftHost.Content = item;
        _giftHost.Visibility = Visibility.Visible;
        item.BeginLoadImages(DispatcherQueue);
    }

    /// <summary>
    /// Mouse wheel up moves to older gifts, down to newer, clamped to the history bounds.
    /// </summary>
    private void OnGiftPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(_giftHost).Properties.MouseWheelDelta;
        if (_giftHistory.Count <= 1 || delta == 0)
        {
            return;
        }

        var next = GiftHistoryEntry.WheelStep(_giftHistoryIndex, _giftHistory.Count, delta);
        if (next != _giftHistoryIndex)
        {
            _giftHistoryIndex = next;
            UpdateGiftDisplay();
        }
        e.Handled = true;
    }

    private void OnChatListLoaded(object sender, RoutedEventArgs e)
    {
        if (_chatScrollViewer is null && WorkspacePage.FindDescendant<ScrollViewer>(_chatList) is { } scrollViewer)
        {
            _chatScrollViewer = scrollViewer;
            // Following stays on while the list is within 24px of its bottom, as on the page.
            scrollViewer.ViewChanged += (_, _) =>
                _chatAutoFollow = scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= 24;
        }
        if (_chatItems.Count > 0)
        {
            _chatList.ScrollIntoView(_chatItems[_chatItems.Count - 1]);
        }
    }

    private void OnChatItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && _chatAutoFollow && _chatItems.Count > 0)
        {
            _chatList.ScrollIntoView(_chatItems[_chatItems.Count - 1]);
        }
    }
}
