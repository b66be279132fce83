/*
 * Drives a chat screen with two panes: a sidebar that lists either conversations or contacts, and
 * a thread pane that shows the open conversation's messages and a compose box. All data comes
 * through App.Api: ReloadSidebarAsync fills the sidebar, OpenConversationAsync and LoadThreadAsync
 * fill the thread, and SendAsync posts a message and then reloads both panes. An eight-second poll
 * refreshes the sidebar and the open thread, and a 350 ms debounce delays searches while the user
 * types. Shared state (filter, search text, contacts mode, active conversation id and a
 * selection-suppression flag) decides what each reload fetches and whether list selection events
 * may open a thread. In bubble mode the two panes share one column, and only one of them is
 * visible at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MessagesModuleView : UserControl
{
    /// <summary>
    /// Conversation category sent to GetConversationsAsync; the filter handlers set it to "direct",
    /// "division" or "transaction", and ApplyFilterChipStyles uses it to mark the active chip.
    /// </summary>
    private string _filter = "direct";
    private string _search = string.Empty;
    private bool _showContacts;
    /// <summary>
    /// Id of the thread being shown, or null when no thread is open; polling, sending and sidebar
    /// selection restore all depend on it.
    /// </summary>
    private int? _activeConversationId;
    /// <summary>
    /// Set from the conversation header and read by BuildMessageRows, so that incoming messages in
    /// group threads show their sender name.
    /// </summary>
    private bool _isGroupThread;
    /// <summary>
    /// While true, OnConversationSelected ignores selection changes, so setting SelectedItem from
    /// code does not start another OpenConversationAsync.
    /// </summary>
    private bool _suppressSelection;
    private string _pendingAttachPath;
    private readonly bool _bubbleMode;
    private readonly DispatcherTimer _searchDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(350),
    };
    private readonly DispatcherTimer _pollTimer = new()
    {
        Interval = TimeSpan.FromSeconds(8),
    };

    private static readonly string[] EmojiList = new[]
    {
        "😀", "😁", "😂", "🤣", "😊", "😍", "😘", "😎", "🤗", "🤔", "😅", "😢", "😭", "😤",
        "👍", "👎", "👏", "🙏", "💪", "🔥", "✨", "🎉", "✅", "❌", "❤️", "💙", "💚", "💛", "💜", "🧡",
        "💯", "⭐", "📦", "📝", "📌", "⏰", "📷", "🎬", "💬", "👋",
    };

    public MessagesModuleView()
        : this(bubbleMode: false)
    {
    }

    public MessagesModuleView(bool bubbleMode)
    {
        // Assigned before InitializeComponent and the layout calls below, because
        // ApplyBubbleLayout and later handlers branch on it.
        _bubbleMode = bubbleMode;
        InitializeComponent();
        BuildEmojiGrid();
        // Each keystroke restarts this timer, so the sidebar reloads only after 350 ms with no
        // typing; the timer stops itself first so that it fires only once.
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await ReloadSidebarAsync();
        };
        _pollTimer.Tick += async (_, _) => await PollAsync();
        Loaded += OnLoadedAsync;
        // Both timers stop when the control leaves the tree; OnLoadedAsync starts the poll again
        // if the control is loaded again.
        Unloaded += (_, _) =>
        {
            _pollTimer.Stop();
            _searchDebounce.Stop();
        };
        ApplyFilterChipStyles();
        RefreshCariKontakButton();
        if (_bubbleMode)
        {
            ApplyBubbleLayout(showThread: false);
        }
    }

    /// <summary>
    /// Makes one button per emoji and stores the emoji in Tag, so a single OnEmojiPicked handler
    /// can read which one was clicked.
    /// </summary>
    private void BuildEmojiGrid()
    {
        EmojiGrid.Children.Clear();
        var font = new FontFamily("Segoe UI Emoji");
        foreach (var emoji in EmojiList)
        {
            var btn = new Button
            {
                Content = new TextBlock
                {
                    Text = emoji,
                    FontFamily = font,
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                Width = 34,
                Height = 34,
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Tag = emoji,
                ToolTip = emoji,
            };
            btn.Click += OnEmojiPicked;
            EmojiGrid.Children.Add(btn);
        }
    }

    /// <summary>
    /// Collapses the thread column to zero width and makes the sidebar and thread pane both span
    /// the two columns, so one of them fills the control and the other is hidden. The empty-thread
    /// placeholder is always collapsed in this layout.
    /// </summary>
    private void ApplyBubbleLayout(bool showThread)
    {
        SidebarColumn.Width = new GridLength(1, GridUnitType.Star);
        SidebarColumn.MinWidth = 0;
        ThreadColumn.Width = new GridLength(0);

        Grid.SetColumn(SidebarHost, 0);
        Grid.SetColumnSpan(SidebarHost, 2);
        Grid.SetColumn(ThreadPane, 0);
        Grid.SetColumnSpan(ThreadPane, 2);

        SidebarHost.BorderThickness = new Thickness(0);
        ThreadEmpty.Visibility = Visibility.Collapsed;

        if (showThread)
        {
            SidebarHost.Visibility = Visibility.Collapsed;
            ThreadPane.Visibility = Visibility.Visible;
            BubbleBackBtn.Visibility = Visibility.Visible;
        }
        else
        {
            SidebarHost.Visibility = Visibility.Visible;
            ThreadPane.Visibility = Visibility.Collapsed;
            BubbleBackBtn.Visibility = Visibility.Collapsed;
            ThreadHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns from an open thread to the list in bubble mode. The id is cleared so the poll stops
    /// loading that thread, and the selection is cleared under suppression so that this change is
    /// not read as a new pick.
    /// </summary>
    private void OnBubbleBackClick(object sender, RoutedEventArgs e)
    {
        if (!_bubbleMode)
        {
            return;
        }

        _activeConversationId = null;
        _suppressSelection = true;
        ConversationList.SelectedItem = null;
        ContactList.SelectedItem = null;
        _suppressSelection = false;
        ClearPendingAttach();
        EmojiPickerHost.Visibility = Visibility.Collapsed;
        ApplyBubbleLayout(showThread: false);
    }

    /// <summary>
    /// Runs on every Loaded event: it fetches the sidebar first and only then starts polling, so
    /// the first poll never runs before the list exists.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        await ReloadSidebarAsync();
        _pollTimer.Start();
    }

    /// <summary>
    /// Polls do nothing while the control is hidden or unloaded, and errors are ignored so that a
    /// failed tick does not show a dialog every eight seconds.
    /// </summary>
    private async Task PollAsync()
    {
        if (!IsVisible || !IsLoaded)
        {
            return;
        }

        try
        {
            // The sidebar is not refreshed in contacts mode, so contact search results stay on
            // screen; in chat mode the active id is passed in so the highlighted row survives the
            // new ItemsSource.
            if (!_showContacts)
            {
                await ReloadSidebarAsync(_activeConversationId);
            }

            if (_activeConversationId is { } id)
            {
                // scrollToEnd is false so a poll does not scroll away from what the user is
                // reading; LoadThreadAsync still scrolls if the message count changed.
                await LoadThreadAsync(id, scrollToEnd: false);
            }
        }
        catch
        {
            // Biarkan polling gagal diam-diam; tidak menangani masalah koneksi di sini.
        }
    }

    /// <summary>
    /// Fetches either contacts or conversations, depending on _showContacts. A blank search is sent
    /// as null, not as an empty string. keepSelectionId reselects that conversation in the new list
    /// when it is still there; when it is missing, nothing is selected.
    /// </summary>
    private async Task ReloadSidebarAsync(int? keepSelectionId = null)
    {
        try
        {
            if (_showContacts)
            {
                ConversationList.Visibility = Visibility.Collapsed;
                ContactList.Visibility = Visibility.Visible;

                var contacts = await App.Api.GetMessageContactsAsync(
                    string.IsNullOrWhiteSpace(_search) ? null : _search);
                ContactList.ItemsSource = contacts.Items;
                ListEmptyText.Text = contacts.Items.Count == 0 ? "Tidak ada akun." : "";
                ListEmptyText.Visibility = contacts.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                RefreshCariKontakButton();
                return;
            }

            ContactList.Visibility = Visibility.Collapsed;
            ConversationList.Visibility = Visibility.Visible;

            var response = await App.Api.GetConversationsAsync(
                _filter, string.IsNullOrWhiteSpace(_search) ? null : _search);
            // Suppression covers both the ItemsSource swap and the restored selection. Without it,
            // restoring the selection would fire OnConversationSelected and reload the thread on
            // every poll.
            _suppressSelection = true;
            ConversationList.ItemsSource = response.Items;
            ListEmptyText.Text = response.Items.Count == 0 ? "Belum ada chat." : "";
            ListEmptyText.Visibility = response.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (keepSelectionId is { } id)
            {
                var match = response.Items.FirstOrDefault(c => c.Id == id);
                if (match != null)
                {
                    ConversationList.SelectedItem = match;
                }
            }

            _suppressSelection = false;
            RefreshCariKontakButton();
        }
        catch (Exception ex)
        {
            // The flag is reset here too, because an exception between setting and clearing it
            // would otherwise block every later conversation pick.
            _suppressSelection = false;
            ListEmptyText.Text = ex.Message;
            ListEmptyText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Named elements are checked for null so this can be called during construction. It swaps the
    /// button label between the two sidebar modes and hides the filter chips in contacts mode.
    /// </summary>
    private void RefreshCariKontakButton()
    {
        if (CariKontakBtn == null)
        {
            return;
        }

        CariKontakBtn.Content = _showContacts ? "Daftar chat" : "Cari Kontak";
        if (FilterBar != null)
        {
            FilterBar.Visibility = _showContacts ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The trimmed text is stored at once, but the reload waits for the debounce timer; Stop
        // then Start resets the 350 ms countdown.
        _search = SearchBox.Text.Trim();
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter skips the remaining debounce wait, and the timer is stopped so the pending tick
        // does not reload a second time.
        _searchDebounce.Stop();
        await ReloadSidebarAsync();
    }

    /// <summary>
    /// Toggles between the contacts list and the chat list. Going back to chats always resets the
    /// filter to direct; no selection is kept when opening contacts, because contact rows are not
    /// conversations.
    /// </summary>
    private async void OnNewChatClick(object sender, RoutedEventArgs e)
    {
        _showContacts = !_showContacts;
        if (!_showContacts)
        {
            _filter = "direct";
        }

        ApplyFilterChipStyles();
        await ReloadSidebarAsync(_showContacts ? null : _activeConversationId);
    }

    private async void OnFilterDirectClick(object sender, RoutedEventArgs e)
    {
        _showContacts = false;
        _filter = "direct";
        ApplyFilterChipStyles();
        await ReloadSidebarAsync(_activeConversationId);
    }

    private async void OnFilterGroupClick(object sender, RoutedEventArgs e)
    {
        _showContacts = false;
        _filter = "division";
        ApplyFilterChipStyles();
        await ReloadSidebarAsync(_activeConversationId);
    }

    private async void OnFilterOrderClick(object sender, RoutedEventArgs e)
    {
        _showContacts = false;
        _filter = "transaction";
        ApplyFilterChipStyles();
        await ReloadSidebarAsync(_activeConversationId);
    }

    /// <summary>
    /// Only one chip can be active, and none is active in contacts mode, because each check also
    /// requires !_showContacts.
    /// </summary>
    private void ApplyFilterChipStyles()
    {
        StyleChip(FilterDirect, _filter == "direct" && !_showContacts);
        StyleChip(FilterGroup, _filter == "division" && !_showContacts);
        StyleChip(FilterOrder, _filter == "transaction" && !_showContacts);
    }

    /// <summary>
    /// New brushes are made on each call; the first colour pair is used for the active chip and the
    /// second for inactive ones.
    /// </summary>
    private static void StyleChip(Button? button, bool active)
    {
        if (button == null)
        {
            return;
        }

        button.Background = new SolidColorBrush(active
            ? Color.FromRgb(29, 78, 216)
            : Color.FromRgb(224, 231, 255));
        button.Foreground = new SolidColorBrush(active
            ? Colors.White
            : Color.FromRgb(30, 58, 138));
    }

    private async void OnConversationSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || ConversationList.SelectedItem is not ConversationItem item)
        {
            return;
        }

        await OpenConversationAsync(item.Id, item);
    }

    /// <summary>
    /// Opens or fetches the direct conversation with the picked contact, switches the sidebar back
    /// to direct chats with that conversation selected, then opens it. The finally block clears the
    /// contact selection; this fires the handler again with a null item, which returns early.
    /// </summary>
    private async void OnContactSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ContactList.SelectedItem is not MessageContactItem contact)
        {
            return;
        }

        try
        {
            var conversation = await App.Api.OpenDirectConversationAsync(contact.Id);
            _showContacts = false;
            _filter = "direct";
            await ReloadSidebarAsync(conversation.Id);
            await OpenConversationAsync(conversation.Id, conversation);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ContactList.SelectedItem = null;
        }
    }

    /// <summary>
    /// Sets the active id before any await so that polls started meanwhile target the new thread.
    /// The header is drawn from the list item at once, and LoadThreadAsync later overwrites it with
    /// server data.
    /// </summary>
    private async Task OpenConversationAsync(int id, ConversationItem? header = null)
    {
        _activeConversationId = id;
        if (_bubbleMode)
        {
            ApplyBubbleLayout(showThread: true);
        }

        ThreadEmpty.Visibility = Visibility.Collapsed;
        ThreadHost.Visibility = Visibility.Visible;

        if (header != null)
        {
            ApplyThreadHeader(header);
        }

        await LoadThreadAsync(id, scrollToEnd: true);
    }

    private void ApplyThreadHeader(ConversationItem conversation)
    {
        ThreadTitle.Text = conversation.DisplayTitle;
        // When there is no subtitle, the fallback label depends on whether the conversation is a
        // group.
        ThreadSubtitle.Text = conversation.Subtitle ?? (conversation.IsGroup ? "Grup" : "Chat pribadi");
        ThreadAvatarText.Text = conversation.AvatarText;
        // The avatar brush properties are cast to Brush, so they must hold Brush instances or this
        // throws.
        ThreadAvatar.Background = (Brush)conversation.AvatarBrush;
        ThreadAvatarText.Foreground = (Brush)conversation.AvatarForeground;
        _isGroupThread = conversation.IsGroup;
    }

    private async Task LoadThreadAsync(int id, bool scrollToEnd)
    {
        try
        {
            var response = await App.Api.GetConversationAsync(id);
            ApplyThreadHeader(response.Conversation);
            _isGroupThread = response.Conversation.IsGroup;

            // The old row count is read before the swap, so any change in count, such as a new
            // message found by a poll, scrolls to the bottom. For example, 12 rows before and 13
            // after triggers a scroll even though scrollToEnd is false.
            var previousCount = MessagesList.Items.Count;
            var rows = BuildMessageRows(response.Messages);
            MessagesList.ItemsSource = rows;

            if (scrollToEnd || rows.Count != previousCount)
            {
                // The scroll is queued at Loaded priority so it runs after the new rows have been
                // laid out; scrolling at once would stop at the old end.
                await Dispatcher.InvokeAsync(() => MessagesScroll.ScrollToEnd(),
                    DispatcherPriority.Loaded);
            }
        }
        catch (Exception ex)
        {
            // On failure the thread shows one system row holding the error text instead of the
            // previous messages.
            MessagesList.ItemsSource = new[]
            {
                new MessageRowVm
                {
                    Body = ex.Message,
                    TimeLabel = "",
                    IsMine = false,
                    ShowSender = false,
                    Author = "Sistem",
                    ShowDateSep = false,
                },
            };
        }
    }

    /// <summary>
    /// Adds a date separator before the first message of each local calendar day. lastDate only
    /// moves when a separator is shown, and messages without CreatedAt get no separator and leave
    /// lastDate unchanged. Example: messages at 23:50 Monday, 23:55 Monday and 00:10 Tuesday local
    /// time give separators on the first and third rows only.
    /// </summary>
    private List<MessageRowVm> BuildMessageRows(IEnumerable<ThreadMessage> messages)
    {
        var rows = new List<MessageRowVm>();
        DateTime? lastDate = null;

        foreach (var msg in messages)
        {
            var local = msg.CreatedAt?.ToLocalTime().DateTime;
            var showSep = local.HasValue && (lastDate == null || lastDate.Value.Date != local.Value.Date);
            if (showSep && local.HasValue)
            {
                lastDate = local.Value.Date;
            }

            rows.Add(MessageRowVm.From(msg, _isGroupThread, showSep, FormatDateSep(local)));
        }

        return rows;
    }

    /// <summary>
    /// Returns an empty string for a missing timestamp, fixed labels for today and yesterday, and
    /// otherwise a full date in the id-ID culture. The label is computed for every row, but a row
    /// only shows it when ShowDateSep is true.
    /// </summary>
    private static string FormatDateSep(DateTime? local)
    {
        if (local is not { } d)
        {
            return "";
        }

        var date = d.Date;
        var today = DateTime.Today;
        if (date == today)
        {
            return "Hari ini";
        }

        if (date == today.AddDays(-1))
        {
            return "Kemarin";
        }

        return d.ToString("dddd, d MMMM yyyy", new CultureInfo("id-ID"));
    }

    /// <summary>
    /// Display model for one message row; the computed Visibility, alignment and brush properties
    /// let the row template bind directly without converters.
    /// </summary>
    private sealed class MessageRowVm
    {
        public string Body { get; set; } = "";
        public string Author { get; set; } = "";
        public string TimeLabel { get; set; } = "";
        public bool IsMine { get; set; }
        public bool ShowSender { get; set; }
        public bool ShowDateSep { get; set; }
        public string DateLabel { get; set; } = "";
        public string? MediaUrl { get; set; }
        public string? AttachmentKind { get; set; }
        public ImageSource? ImageSource { get; set; }

        public Visibility DateSepVisibility => ShowDateSep ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SenderVisibility => ShowSender ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BodyVisibility =>
            string.IsNullOrWhiteSpace(Body) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ImageVisibility => ImageSource != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The video link shows only when the attachment kind is video and there is a URL to open.
        /// </summary>
        public Visibility VideoVisibility =>
            string.Equals(AttachmentKind, "video", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(MediaUrl)
                ? Visibility.Visible
                : Visibility.Collapsed;
        public string VideoLabel => "▶ Putar video";

        public HorizontalAlignment RowAlignment =>
            IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        public Brush BubbleBrush => IsMine
            ? new SolidColorBrush(Color.FromRgb(191, 219, 254))
            : Brushes.White;

        public Brush BubbleBorder => IsMine
            ? new SolidColorBrush(Color.FromRgb(96, 165, 250))
            : new SolidColorBrush(Color.FromRgb(147, 197, 253));

        /// <summary>
        /// Normalises the attachment kind to trimmed lower case and turns the URL into an absolute
        /// one. It builds a bitmap only for images, and it shows the sender when the server asks
        /// for it or when the message is someone else's in a group thread.
        /// </summary>
        public static MessageRowVm From(ThreadMessage msg, bool isGroupThread, bool showSep, string dateLabel)
        {
            var kind = msg.AttachmentKind?.Trim().ToLowerInvariant();
            var mediaUrl = string.IsNullOrWhiteSpace(msg.AttachmentUrl)
                ? null
                : NativeImageLoader.AbsoluteUrl(msg.AttachmentUrl);
            ImageSource? image = null;
            if (kind == "image" && !string.IsNullOrWhiteSpace(mediaUrl))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(mediaUrl);
                    // With OnLoad caching, the whole image is read into memory when loading
                    // completes, instead of staying tied to its source.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // A bitmap that is still downloading cannot be frozen yet, so it is frozen
                    // only when it is already complete.
                    if (!bmp.IsDownloading)
                    {
                        bmp.Freeze();
                    }
                    image = bmp;
                }
                catch
                {
                    // A bad URI or failed decode just leaves the row without an image; the body
                    // text still shows.
                    image = null;
                }
            }

            return new MessageRowVm
            {
                Body = msg.Body ?? "",
                Author = msg.Author,
                TimeLabel = msg.TimeLabel,
                IsMine = msg.IsMine,
                ShowSender = msg.ShowSender || (isGroupThread && !msg.IsMine),
                ShowDateSep = showSep,
                DateLabel = dateLabel,
                MediaUrl = mediaUrl,
                AttachmentKind = kind,
                ImageSource = image,
            };
        }
    }

    private void OnEmojiClick(object sender, RoutedEventArgs e)
    {
        EmojiPickerHost.Visibility = EmojiPickerHost.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnEmojiPicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string emoji)
        {
            return;
        }

        // The caret index is clamped to the text length before inserting. For example, with "hi"
        // and caret 1, the emoji goes between the two letters and the caret moves past the emoji's
        // full UTF-16 length, which may be two or more chars.
        var index = ComposeBox.CaretIndex;
        if (index < 0 || index > ComposeBox.Text.Length)
        {
            index = ComposeBox.Text.Length;
        }

        ComposeBox.Text = ComposeBox.Text.Insert(index, emoji);
        ComposeBox.CaretIndex = index + emoji.Length;
        ComposeBox.Focus();
    }

    private void OnAttachClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pilih gambar atau video",
            Filter =
                "Gambar & video|*.jpg;*.jpeg;*.png;*.webp;*.gif;*.mp4;*.webm;*.mov;*.m4v|" +
                "Gambar|*.jpg;*.jpeg;*.png;*.webp;*.gif|" +
                "Video|*.mp4;*.webm;*.mov;*.m4v",
            Multiselect = false,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The path is only stored and previewed here; the file is read only when SendAsync passes
        // it to the API.
        _pendingAttachPath = dialog.FileName;
        AttachPreviewHost.Visibility = Visibility.Visible;
        AttachPreviewText.Text = Path.GetFileName(dialog.FileName);
    }

    private void OnClearAttachClick(object sender, RoutedEventArgs e)
    {
        ClearPendingAttach();
    }

    private void ClearPendingAttach()
    {
        _pendingAttachPath = null;
        AttachPreviewHost.Visibility = Visibility.Collapsed;
        AttachPreviewText.Text = "";
    }

    private async void OnSendClick(object sender, RoutedEventArgs e)
    {
        await SendAsync();
    }

    private async void OnComposeKeyDown(object sender, KeyEventArgs e)
    {
        // Biarkan Ctrl+C/V/A/X bekerja seperti textbox biasa (copy/paste/select all).
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        // Ctrl+C, V, A and X return before the Enter check and are never marked handled, so the
        // TextBox keeps its own clipboard and select-all behaviour.
        var handledByControlShortcut = ctrl && e.Key is Key.C or Key.V or Key.A or Key.X;
        if (handledByControlShortcut)
        {
            return;
        }

        // Enter sends, and Shift+Enter falls through so the TextBox can insert a newline; marking
        // Enter handled stops it from also being typed into the box.
        if (e.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift)
        {
            e.Handled = true;
            await SendAsync();
        }
    }

    /// <summary>
    /// Needs an open thread and either non-blank text or an attachment. The box is disabled during
    /// the call to stop double sends. Text and attachment are cleared only after success, so a
    /// failed send keeps them for a retry. The thread reloads before the sidebar so the new message
    /// appears first.
    /// </summary>
    private async Task SendAsync()
    {
        if (_activeConversationId is not { } id)
        {
            return;
        }

        var body = ComposeBox.Text.Trim();
        var attachPath = _pendingAttachPath;
        if (body == string.Empty && string.IsNullOrWhiteSpace(attachPath))
        {
            return;
        }

        try
        {
            ComposeBox.IsEnabled = false;
            await App.Api.SendMessageAsync(id, body, attachPath);
            ComposeBox.Clear();
            ClearPendingAttach();
            EmojiPickerHost.Visibility = Visibility.Collapsed;
            await LoadThreadAsync(id, scrollToEnd: true);
            await ReloadSidebarAsync(id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ComposeBox.IsEnabled = true;
            ComposeBox.Focus();
        }
    }

    /// <summary>
    /// The image opens from the row's MediaUrl, taken from the clicked element's DataContext.
    /// </summary>
    private void OnMessageImageClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is MessageRowVm row
            && !string.IsNullOrWhiteSpace(row.MediaUrl))
        {
            OpenExternal(row.MediaUrl);
        }
    }

    private void OnMessageVideoClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string url && !string.IsNullOrWhiteSpace(url))
        {
            OpenExternal(url);
        }
    }

    /// <summary>
    /// Only absolute http or https URIs are passed to the shell; anything else is ignored without a
    /// message, and a launch failure shows a warning.
    /// </summary>
    private static void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
