/*
 * Drives the comments, direct-message and calendar-navigation parts of the marketing view, reading
 * from and writing to the shared App.Api client. Platform tab clicks set _commentsPlatform or
 * _dmPlatform, and then LoadMediaAsync or LoadDmAsync refills the lists. Selecting a post loads
 * its comment tree, and selecting a conversation shows its messages. Both paths mark matching bell
 * notifications as seen and refresh the bell. Reply state (_replyCommentId, _replyUsername,
 * _replyMode) is set by the Balas/Via DM buttons and consumed and reset by SendReply_Click.
 * Timestamps are parsed leniently and shown in the id-ID culture at a fixed UTC+7 offset.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView
{
    /// <summary>
    /// Reloads the media list for the current comments platform and resets every comment-side
    /// selection, so a platform switch never shows comments from the previous platform's post.
    /// </summary>
    private async Task LoadMediaAsync()
    {
        var response = await App.Api.GetMarketingMediaAsync(_commentsPlatform);
        // A failed response that carries no Error message falls through, and its Data is still
        // bound below.
        if (!response.Success && response.Error is not null)
        {
            ShowError(response.Error);
            return;
        }

        // Tag platform pada tiap item.
        foreach (var item in response.Data)
            item.Platform = _commentsPlatform;

        // Binding new media replaces the list, so the previous post selection and its comments are
        // cleared right after to keep the right pane consistent.
        MediaList.ItemsSource = response.Data;
        CommentsList.ItemsSource = null;
        _selectedMedia = null;
        SelectedPostHeader.Visibility = Visibility.Collapsed;
        CommentsEmptyText.Visibility = Visibility.Visible;
        // TikTok still binds whatever media came back but always shows the unsupported-comments
        // text. Any error is reported after the list is bound, instead of returning early as
        // above.
        if (_commentsPlatform == "tiktok")
        {
            CommentsEmptyText.Text = "TikTok belum mendukung baca komentar via API. Pilih Instagram atau Facebook.";
            if (response.Error is not null)
                ShowError(response.Error);
        }
        else
        {
            // An empty list picks a platform-specific message. A non-empty list prompts the user
            // to pick a post.
            CommentsEmptyText.Text = response.Data.Count == 0
                ? _commentsPlatform == "facebook"
                    ? "Belum ada konten Facebook atau akun belum terhubung."
                    : "Belum ada konten di platform ini."
                : "Pilih konten di kiri untuk melihat komentar.";
        }

        CommentsCountText.Text = string.Empty;
        // Any pending reply target points at a comment from the old list, so it is dropped.
        ClearReplyTarget();
        StyleCommentsPlatformButtons();
    }

    /// <summary>
    /// Refreshes the DM pane for _dmPlatform. Facebook and TikTok only get a reset pane and an
    /// explanation. Instagram fetches conversations and tries to keep the open conversation
    /// selected across the refresh.
    /// </summary>
    private async Task LoadDmAsync()
    {
        StyleDmPlatformButtons();
        // Runs before the platform check, so the connected-account label is updated whichever tab
        // is active.
        await EnsureDmConnectedLabelAsync();

        // No API call is made for these platforms. Every DM widget is cleared by hand, because no
        // fetched list exists to drive them.
        if (_dmPlatform is "facebook" or "tiktok")
        {
            _dmConversations = [];
            DmConversationList.ItemsSource = null;
            _selectedDm = null;
            DmConversationList.SelectedItem = null;
            DmTitleText.Text = "Pilih percakapan";
            DmHeaderText.Text = string.Empty;
            DmMessagesList.ItemsSource = null;
            DmEmptyText.Visibility = Visibility.Visible;
            DmEmptyText.Text = _dmPlatform == "facebook"
                ? "Messenger belum didukung via API. Pilih Instagram."
                : "TikTok belum mendukung DM via API. Pilih Instagram.";
            UpdateDmSendState(null);
            await RefreshNotificationBellAsync();
            return;
        }

        var response = await App.Api.GetMarketingDmConversationsAsync(_dmPlatform);
        if (!response.Success && response.Error is not null)
        {
            ShowError(response.Error);
            return;
        }

        // The fresh list replaces the old one, so items held from before the refresh are stale
        // objects.
        _dmConversations = response.Data;
        DmConversationList.ItemsSource = _dmConversations;
        DmEmptyText.Visibility = _dmConversations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DmEmptyText.Text = _dmConversations.Count == 0
            ? "Belum ada percakapan DM. " +
              "Pastikan Instagram Business terhubung (izin pesan), lalu minta orang DM akun Anda — percakapan akan muncul di sini."
            : string.Empty;

        // Reselect percakapan yang sebelumnya dibuka.
        if (_selectedDm is not null)
        {
            // Matching is by Id, not by reference. The newly fetched object replaces _selectedDm
            // so its updated Messages are shown. This path is how SendDm_Click shows the sent
            // message after it reloads.
            var match = _dmConversations.FirstOrDefault(c => c.Id == _selectedDm.Id);
            if (match is not null)
            {
                _selectedDm = match;
                DmConversationList.SelectedItem = match;
                ShowDmConversation(match);
                // ShowDmConversation already refreshes the bell synchronously, so the async
                // refresh at the end is skipped on this path.
                return;
            }
        }

        // Either nothing was selected or the old conversation is gone from the new list. In both
        // cases the message pane is reset.
        _selectedDm = null;
        DmTitleText.Text = "Pilih percakapan";
        DmHeaderText.Text = string.Empty;
        DmMessagesList.ItemsSource = null;
        UpdateDmSendState(null);
        if (_dmConversations.Count > 0)
            DmEmptyText.Text = "Pilih percakapan di kiri.";
        await RefreshNotificationBellAsync();
    }

    /// <summary>
    /// Sets the Instagram connection label, loading platform config first when _platforms is still
    /// empty. Any exception from loading or lookup leaves a neutral label instead of propagating.
    /// </summary>
    private async Task EnsureDmConnectedLabelAsync()
    {
        try
        {
            if (_platforms.Count == 0)
                await LoadConfigAsync();

            var ig = _platforms.FirstOrDefault(p => p.Id == "instagram");
            // A leading '@' is trimmed so the prefix is not doubled, e.g. Name "@brand" gives
            // "Terhubung: @brand". A connected account with a blank Name still counts as not
            // connected here.
            DmConnectedAccountText.Text = ig is { Connected: true } && !string.IsNullOrWhiteSpace(ig.Name)
                ? "Terhubung: @" + ig.Name.TrimStart('@')
                : "Instagram belum terhubung — gunakan Hubungkan Akun di Upload";
        }
        catch
        {
            DmConnectedAccountText.Text = "Akun Instagram terhubung…";
        }
    }

    /// <summary>
    /// Exactly one of the three DM tabs gets the active style, the one whose id equals _dmPlatform.
    /// </summary>
    private void StyleDmPlatformButtons()
    {
        DmIgBtn.Style = FindResource(_dmPlatform == "instagram" ? "MktPlatformTabActive" : "MktPlatformTab") as Style;
        DmFbBtn.Style = FindResource(_dmPlatform == "facebook" ? "MktPlatformTabActive" : "MktPlatformTab") as Style;
        DmTtBtn.Style = FindResource(_dmPlatform == "tiktok" ? "MktPlatformTabActive" : "MktPlatformTab") as Style;
    }

    /// <summary>
    /// The tab's platform id comes from the button's Tag. Clicking the already-active tab does
    /// nothing.
    /// </summary>
    private async void DmPlatform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string platform } || platform == _dmPlatform)
            return;

        _dmPlatform = platform;
        // Clearing the selection before loading stops LoadDmAsync from trying to reselect a
        // conversation id from another platform.
        _selectedDm = null;
        DmConversationList.SelectedItem = null;
        DmReplyBox.Clear();
        ClearError();
        await LoadDmAsync();
    }

    /// <summary>
    /// A null or non-conversation selection, e.g. when the list is cleared, is ignored, so
    /// _selectedDm keeps its last value.
    /// </summary>
    private void DmConversationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DmConversationList.SelectedItem is not MarketingDmConversationItem item)
            return;
        _selectedDm = item;
        ShowDmConversation(item);
    }

    /// <summary>
    /// Fills the message pane from the conversation's already-loaded Messages without another API
    /// call. It then marks the conversation's notification seen and updates the send button.
    /// </summary>
    private void ShowDmConversation(MarketingDmConversationItem item)
    {
        DmTitleText.Text = item.DisplayLabel;
        DmHeaderText.Text = item.Messages.Count == 0
            ? string.Empty
            : $"{item.Messages.Count} pesan";

        var messages = item.Messages.Select(MapDmMessageDisplay).ToList();
        DmMessagesList.ItemsSource = messages;
        DmEmptyText.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DmEmptyText.Text = messages.Count == 0
            ? "Belum ada pesan di percakapan ini."
            : string.Empty;
        MarkDmConversationSeen(item);
        UpdateDmSendState(item);
        RefreshNotificationBell();
    }

    /// <summary>
    /// Only the latest incoming message is marked seen, using the same id format as DmNotifId. A
    /// conversation with only own messages marks nothing.
    /// </summary>
    private void MarkDmConversationSeen(MarketingDmConversationItem conv)
    {
        var lastUser = conv.Messages.LastOrDefault(m => !m.IsOwn);
        if (lastUser is null) return;
        var id = DmNotifId(conv, lastUser);
        MarkBellNotifsSeen(new HashSet<string> { id });
    }

    /// <summary>
    /// Decides whether Send is enabled and which hint is shown. Checks run in order: non-Instagram
    /// platform, no selection, no recipient id, no incoming message, then a last incoming message
    /// older than 24 hours.
    /// </summary>
    private void UpdateDmSendState(MarketingDmConversationItem? item)
    {
        if (_dmPlatform != "instagram")
        {
            DmWindowHintBar.Visibility = Visibility.Collapsed;
            SendDmBtn.IsEnabled = false;
            return;
        }

        if (item is null)
        {
            DmWindowHintBar.Visibility = Visibility.Collapsed;
            SendDmBtn.IsEnabled = false;
            return;
        }

        // Without a RecipientId there is no one to address, so sending is blocked. The hint points
        // to the Via DM route from Comments.
        if (string.IsNullOrWhiteSpace(item.RecipientId))
        {
            DmWindowHintBar.Visibility = Visibility.Visible;
            DmWindowHintText.Text = "ID penerima tidak tersedia di percakapan ini. " +
                "Minta mereka DM lagi, atau balas lewat Via DM di menu Komentar.";
            SendDmBtn.IsEnabled = false;
            return;
        }

        // Instagram needs the other side to have written first, so at least one non-own message is
        // required.
        var lastUser = item.Messages.LastOrDefault(m => !m.IsOwn);
        if (lastUser is null)
        {
            DmWindowHintBar.Visibility = Visibility.Visible;
            DmWindowHintText.Text = "Belum ada pesan masuk dari @" + (string.IsNullOrWhiteSpace(item.Username) ? "penerima" : item.Username) +
                ". Instagram tidak mengizinkan DM dingin — mereka harus chat/komen dulu.";
            SendDmBtn.IsEnabled = false;
            return;
        }

        // Past 24 hours, sending stays enabled with a warning only. If the timestamp cannot be
        // parsed, this check is skipped and sending is enabled with no hint.
        if (TryParseMarketingTimestamp(lastUser.Timestamp, out var seen) && DateTimeOffset.UtcNow - seen > TimeSpan.FromHours(24))
        {
            DmWindowHintBar.Visibility = Visibility.Visible;
            DmWindowHintText.Text = "Pesan masuk terakhir dari @" + (string.IsNullOrWhiteSpace(item.Username) ? "penerima" : item.Username) +
                " sudah >24 jam. Tombol kirim tetap aktif — jika Instagram menolak, minta mereka DM lagi.";
            SendDmBtn.IsEnabled = true;
            return;
        }

        SendDmBtn.IsEnabled = true;
        DmWindowHintBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Accepts Unix epoch numbers or date strings. Numbers at or below 1,000,000,000 are not
    /// treated as epochs. Above 9,999,999,999 they count as milliseconds, otherwise seconds. For
    /// example, "1700000000" is read as seconds and "1700000000000" as milliseconds.
    /// </summary>
    private static bool TryParseMarketingTimestamp(string raw, out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        if (long.TryParse(raw, out var n) && n > 1_000_000_000L)
        {
            timestamp = n > 9_999_999_999L
                ? DateTimeOffset.FromUnixTimeMilliseconds(n)
                : DateTimeOffset.FromUnixTimeSeconds(n);
            return true;
        }
        // Non-numeric text is tried first as invariant culture with no offset meaning UTC, then
        // with the current culture's rules.
        return DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out timestamp)
               || DateTimeOffset.TryParse(raw, out timestamp);
    }

    /// <summary>
    /// Builds "dm:{conversationId}:{key}". The key is the message Id, or its Timestamp when the Id
    /// is blank. The result is what gets passed to MarkBellNotifsSeen.
    /// </summary>
    private static string DmNotifId(MarketingDmConversationItem conv, MarketingDmMessageItem msg)
    {
        var key = !string.IsNullOrWhiteSpace(msg.Id) ? msg.Id : msg.Timestamp;
        return $"dm:{conv.Id}:{key}";
    }

    /// <summary>
    /// Sends the typed text to the selected conversation's RecipientId, then reloads the DM list so
    /// the sent message appears. Validation errors and API exceptions both go to ShowError.
    /// </summary>
    private async void SendDm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClearError();
            if (_selectedDm is null || string.IsNullOrWhiteSpace(_selectedDm.RecipientId))
            {
                ShowError("Pilih percakapan dulu.");
                return;
            }

            var text = DmReplyBox.Text.Trim();
            if (text.Length == 0)
            {
                ShowError("Isi teks pesan.");
                return;
            }

            // This runs after the text checks, so an empty box on a non-Instagram tab reports the
            // missing text first.
            if (_dmPlatform != "instagram")
            {
                ShowError("DM hanya tersedia untuk Instagram saat ini.");
                return;
            }

            await App.Api.SendMarketingDmAsync(_selectedDm.RecipientId, text, _dmPlatform);
            // The box is cleared only after the send call returns without throwing, so a failed
            // send keeps the text for retry.
            DmReplyBox.Text = string.Empty;
            await LoadDmAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Builds the display model for one message, formatting its timestamp through
    /// FormatCommentTime.
    /// </summary>
    private static MarketingDmMessageDisplay MapDmMessageDisplay(MarketingDmMessageItem item)
    {
        return new MarketingDmMessageDisplay
        {
            Text = item.Text,
            TimeLabel = FormatCommentTime(item.Timestamp),
            IsOwn = item.IsOwn
        };
    }

    private void StyleCommentsPlatformButtons()
    {
        CommentsIgBtn.Style = FindResource(_commentsPlatform == "instagram" ? "MktPlatformTabActive" : "MktPlatformTab") as Style;
        CommentsFbBtn.Style = FindResource(_commentsPlatform == "facebook" ? "MktPlatformTabActive" : "MktPlatformTab") as Style;
        CommentsTtBtn.Style = FindResource(_commentsPlatform == "tiktok" ? "MktPlatformTabActive" : "MktPlatformTab") as Style;
    }

    /// <summary>
    /// Same Tag-based tab switch as for DMs. A repeat click on the active platform does nothing.
    /// </summary>
    private async void CommentsPlatform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string platform } || platform == _commentsPlatform)
            return;

        _commentsPlatform = platform;
        StyleCommentsPlatformButtons();
        await LoadMediaAsync();
    }

    /// <summary>
    /// Loads the comment tree for the clicked post. Items with a blank Id are ignored because
    /// comments are fetched by that Id.
    /// </summary>
    private async void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = MediaList.SelectedItem;
        if (selected is not MarketingMediaItem item || string.IsNullOrWhiteSpace(item.Id))
            return;

        _selectedMedia = item;
        UpdateSelectedPostHeader(item);
        try
        {
            ClearError();
            var response = await App.Api.GetMarketingCommentsAsync(item.Id, _commentsPlatform);
            var comments = response.Data.Select(MapCommentDisplay).ToList();
            CommentsList.ItemsSource = comments;
            CommentsEmptyText.Visibility = comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CommentsEmptyText.Text = comments.Count == 0 ? "Belum ada komentar di konten ini." : string.Empty;
            // The empty check counts top-level comments, but the label counts replies too. For
            // example, 2 top-level comments with 3 replies under the first gives "5 komentar".
            CommentsCountText.Text = comments.Count == 0 ? string.Empty : $"{CountComments(response.Data)} komentar";
            ClearReplyTarget();
            MarkCommentNotifsSeen(_commentsPlatform, item.Id, response.Data);
            // The bell refresh is not awaited, so the handler finishes without waiting for it.
            _ = RefreshNotificationBellAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Shows the header for the selected post. Unknown platform ids fall back to the Instagram
    /// icon.
    /// </summary>
    private void UpdateSelectedPostHeader(MarketingMediaItem item)
    {
        SelectedPostHeader.Visibility = Visibility.Visible;
        SelectedPostPlatform.Text = item.PlatformLabel;
        SelectedPostType.Text = item.MediaTypeLabel;
        SelectedPostCaption.Text = item.Caption;
        SelectedPostTime.Text = FormatCommentTime(item.Timestamp);
        SelectedPostPlatformIcon.ContentTemplate = item.Platform switch
        {
            "facebook" => FindResource("MktIconFacebook") as DataTemplate,
            "tiktok" => FindResource("MktIconTikTok") as DataTemplate,
            _ => FindResource("MktIconInstagram") as DataTemplate
        };
        SelectedPostPlatformIcon.Content = item.PlatformLabel;
        // The old cover is cleared first, so a post with no CoverUrl does not keep the previous
        // image. The load is not awaited.
        SelectedPostCover.Source = null;
        if (!string.IsNullOrWhiteSpace(item.CoverUrl))
            _ = LoadImageIntoAsync(SelectedPostCover, item.CoverUrl, 144);
    }

    private static string FormatNotifDetail(MarketingNotificationItem n)
    {
        return n.Detail.Trim();
    }

    /// <summary>
    /// Formats a notification time as a full id-ID date. Parsed timestamps are shifted to UTC+7.
    /// The fallback DateTime is formatted as given, with no offset conversion. It returns an empty
    /// string when neither is usable.
    /// </summary>
    private static string FormatNotifWhenLabel(string? atRaw, DateTime? fallbackDate = null, bool includeTime = true)
    {
        var culture = new System.Globalization.CultureInfo("id-ID");
        if (!string.IsNullOrWhiteSpace(atRaw) && TryParseMarketingTimestamp(atRaw, out var parsed))
        {
            var local = parsed.ToOffset(TimeSpan.FromHours(7));
            return includeTime
                ? local.ToString("dddd, d MMMM yyyy, HH:mm", culture)
                : local.ToString("dddd, d MMMM yyyy", culture);
        }
        if (fallbackDate.HasValue)
        {
            return includeTime
                ? fallbackDate.Value.ToString("dddd, d MMMM yyyy, HH:mm", culture)
                : fallbackDate.Value.ToString("dddd, d MMMM yyyy", culture);
        }
        return string.Empty;
    }

    /// <summary>
    /// Marks every comment of the post as seen, replies included, using ids
    /// "comment:{platform}:{postId}:{commentId}". Comments with blank ids are skipped.
    /// </summary>
    private void MarkCommentNotifsSeen(string platform, string postId, IEnumerable<MarketingCommentItem> comments)
    {
        var ids = FlattenComments(comments)
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .Select(c => $"comment:{platform}:{postId}:{c.Id}");
        MarkBellNotifsSeen(ids);
    }

    /// <summary>
    /// Depth-first, parent before its replies, lazily yielded. A three-level thread A → B → C comes
    /// out as A, B, C.
    /// </summary>
    private static IEnumerable<MarketingCommentItem> FlattenComments(IEnumerable<MarketingCommentItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
            foreach (var child in FlattenComments(item.Replies))
                yield return child;
        }
    }

    /// <summary>
    /// Counts every node in the tree recursively, top-level comments and all nested replies.
    /// </summary>
    private static int CountComments(IEnumerable<MarketingCommentItem> items)
    {
        var n = 0;
        foreach (var c in items)
        {
            n++;
            n += CountComments(c.Replies);
        }
        return n;
    }

    /// <summary>
    /// Maps a comment and its whole reply subtree recursively. Blank usernames become "pengguna".
    /// </summary>
    private static MarketingCommentDisplay MapCommentDisplay(MarketingCommentItem item)
    {
        return new MarketingCommentDisplay
        {
            Id = item.Id,
            Username = string.IsNullOrWhiteSpace(item.Username) ? "pengguna" : item.Username,
            Text = item.Text,
            TimeLabel = FormatCommentTime(item.Timestamp),
            Replies = item.Replies.Select(MapCommentDisplay).ToList()
        };
    }

    /// <summary>
    /// Parses like the text branch of TryParseMarketingTimestamp and shows the result at UTC+7 in
    /// id-ID short form. Unparseable text is returned unchanged instead of being hidden.
    /// </summary>
    private static string FormatCommentTime(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) ||
            DateTimeOffset.TryParse(raw, out parsed))
            return parsed.ToOffset(TimeSpan.FromHours(7)).ToString("d MMM yyyy, HH:mm", new System.Globalization.CultureInfo("id-ID"));
        return raw;
    }

    /// <summary>
    /// Sets up a public reply to the comment whose id is in the button's Tag. The username is
    /// looked up in the bound comment tree only for the context label.
    /// </summary>
    private void ReplyComment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string commentId })
            return;

        var username = FindCommentUsername(commentId) ?? "pengguna";
        _replyCommentId = commentId;
        _replyUsername = username;
        _replyMode = "public";
        ReplyContextBar.Visibility = Visibility.Visible;
        ReplyContextText.Text = $"Membalas @{username} (publik di posting)";
        SendReplyBtn.Content = "Kirim balasan";
        ReplyBox.Focus();
    }

    /// <summary>
    /// Same setup as a public reply, but sets _replyMode to "dm" so SendReply_Click calls the
    /// private-reply endpoint instead.
    /// </summary>
    private void DmComment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string commentId })
            return;

        var username = FindCommentUsername(commentId) ?? "pengguna";
        _replyCommentId = commentId;
        _replyUsername = username;
        _replyMode = "dm";
        ReplyContextBar.Visibility = Visibility.Visible;
        ReplyContextText.Text = $"Kirim DM ke @{username} (privat, max 7 hari)";
        SendReplyBtn.Content = "Kirim DM";
        ReplyBox.Focus();
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e)
    {
        ClearReplyTarget();
    }

    /// <summary>
    /// Resets the reply state to its defaults, with public mode and no target. SendReply_Click
    /// refuses to send until a target is chosen again.
    /// </summary>
    private void ClearReplyTarget()
    {
        _replyCommentId = null;
        _replyUsername = null;
        _replyMode = "public";
        ReplyContextBar.Visibility = Visibility.Collapsed;
        ReplyContextText.Text = string.Empty;
        SendReplyBtn.Content = "Kirim balasan";
    }

    /// <summary>
    /// Searches the currently bound comments. This works only while ItemsSource holds
    /// MarketingCommentDisplay items, as set by the comment loaders.
    /// </summary>
    private string? FindCommentUsername(string id)
    {
        if (CommentsList.ItemsSource is not IEnumerable<MarketingCommentDisplay> comments)
            return null;
        foreach (var comment in comments)
        {
            var found = FindCommentUsername(comment, id);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Recursive depth-first search that returns the first node whose Id matches, or null if the
    /// subtree has no match.
    /// </summary>
    private static string? FindCommentUsername(MarketingCommentDisplay node, string id)
    {
        if (node.Id == id)
            return node.Username;
        foreach (var child in node.Replies)
        {
            var found = FindCommentUsername(child, id);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Lazily loads a list item's cover once its Image is loaded. An Image that already has a
    /// Source is skipped, so re-raised Loaded events do not reload it.
    /// </summary>
    private async void MediaCover_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Image img || img.Source is not null)
            return;
        if (img.DataContext is not MarketingMediaItem item || string.IsNullOrWhiteSpace(item.CoverUrl))
            return;
        await LoadImageIntoAsync(img, item.CoverUrl, 128);
    }

    /// <summary>
    /// The bitmap is decoded at the given width, e.g. 128 for list thumbnails and 144 for the
    /// header. Any load failure leaves the Image blank.
    /// </summary>
    private static async Task LoadImageIntoAsync(System.Windows.Controls.Image img, string source, int decodeWidth)
    {
        try
        {
            var bmp = await NativeImageLoader.LoadBitmapAsync(source, decodeWidth);
            img.Source = bmp;
        }
        catch
        {
            // abaikan — tampilkan placeholder kosong
        }
    }

    private async void SendReply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClearError();
            if (string.IsNullOrWhiteSpace(_replyCommentId))
            {
                ShowError("Pilih komentar dulu, klik Balas atau Via DM.");
                return;
            }

            var text = ReplyBox.Text.Trim();
            if (text.Length == 0)
            {
                ShowError("Isi teks pesan.");
                return;
            }

            // The mode set by ReplyComment_Click or DmComment_Click picks the endpoint. Only the
            // public reply passes the selected post id.
            if (_replyMode == "dm")
            {
                await App.Api.ReplyMarketingCommentDmAsync(_replyCommentId, text, _commentsPlatform);
            }
            else
            {
                await App.Api.ReplyMarketingCommentAsync(_replyCommentId, text, _commentsPlatform, _selectedMedia?.Id);
            }

            ReplyBox.Text = string.Empty;
            // The reply target is cleared only after a successful send. On an exception the catch
            // runs first, so the target and text stay for a retry.
            ClearReplyTarget();

            // Re-fetches the post's comments so the new public reply shows up.
            if (_selectedMedia is not null)
            {
                var response = await App.Api.GetMarketingCommentsAsync(_selectedMedia.Id, _commentsPlatform);
                var comments = response.Data.Select(MapCommentDisplay).ToList();
                CommentsList.ItemsSource = comments;
                CommentsEmptyText.Visibility = comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                CommentsCountText.Text = comments.Count == 0 ? string.Empty : $"{CountComments(response.Data)} komentar";
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Asks the API for an account-connection URL and opens it in the default browser through the
    /// shell. The user refreshes manually after connecting.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClearError();
            var response = await App.Api.GetMarketingConnectUrlAsync();
            if (!response.Success || string.IsNullOrWhiteSpace(response.Url))
            {
                ShowError(response.Error ?? "Gagal membuat tautan hubungkan akun.");
                return;
            }

            Process.Start(new ProcessStartInfo(response.Url) { UseShellExecute = true });
            UploadStatus.Text = "Browser dibuka. Setelah akun terhubung, klik ↻.";
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void CalendarPrevMonth_Click(object sender, RoutedEventArgs e)
    {
        // _calendarMonth is moved before rendering so the render uses the new month. The render is
        // not awaited, so RefreshSelectedDay runs as soon as it starts.
        _calendarMonth = _calendarMonth.AddMonths(-1);
        _ = RenderCalendarAsync();
        RefreshSelectedDay();
    }

    private void CalendarNextMonth_Click(object sender, RoutedEventArgs e)
    {
        _calendarMonth = _calendarMonth.AddMonths(1);
        _ = RenderCalendarAsync();
        RefreshSelectedDay();
    }

    /// <summary>
    /// Synchronous wrapper that starts the calendar render without waiting for it.
    /// </summary>
    private void RenderCalendar()
    {
        _ = RenderCalendarAsync();
    }
}
