using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Microsoft.Win32;

namespace Bravatix.Native.Views;

/// <summary>
/// Bagian MarketingModuleView yang tidak ada di potongan lain: pesan galat, upload/draft/jadwal,
/// riwayat per halaman, notifikasi (lonceng), detail hari kalender, dan pembantu analisis AI post.
/// </summary>
public partial class MarketingModuleView
{
    // ── Pesan galat ──────────────────────────────────────────────────

    private void ShowError(string message)
    {
        // A blank message hides the banner but still writes the text, unlike ClearError, which
        // also empties it.
        ErrorText.Text = message;
        ErrorBanner.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorBanner.Visibility = Visibility.Collapsed;
    }

    // ── Upload, draft, jadwal ────────────────────────────────────────

    private void PickMedia_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pilih foto atau video",
            Multiselect = true,
            Filter = "Foto/Video|*.jpg;*.jpeg;*.png;*.webp;*.mp4;*.mov;*.m4v;*.webm",
        };
        if (dialog.ShowDialog() != true)
            return;

        foreach (var path in dialog.FileNames)
        {
            // Duplicates are skipped by full path, ignoring case. Picking the same file again in a
            // later dialog does not add it twice.
            if (_photos.Any(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            _photos.Add(new PhotoPreviewItem(path, IsVideoFile(path)));
        }

        // Video: foto pertama (bila ada) dipakai sebagai cover.
        _coverPath = _photos.Any(p => p.IsVideo) ? _photos.FirstOrDefault(p => !p.IsVideo)?.Path : null;
        // The cover is recomputed over the whole selection on every pick. It is null when no video
        // is selected or when only videos are selected.
        RefreshPhotoPreview();
    }

    private void ClearMedia_Click(object sender, RoutedEventArgs e)
    {
        _photos.Clear();
        _coverPath = null;
        RefreshPhotoPreview();
    }

    private void RefreshPhotoPreview()
    {
        PhotoPreviewList.ItemsSource = null;
        // A fresh copy is assigned so the list control never holds the live _photos list, which
        // later code clears in place.
        PhotoPreviewList.ItemsSource = _photos.ToList();
        UploadStatus.Text = _photos.Count == 0 ? string.Empty : $"{_photos.Count} file dipilih.";
        // The upload and schedule tabs share one media selection, so both labels show the same
        // count.
        ScheduleStatus.Text = _photos.Count == 0 ? string.Empty : $"{_photos.Count} file dipilih.";
    }

    private static bool IsVideoFile(string path) =>
        System.IO.Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".mov" or ".m4v" or ".webm";

    /// <summary>File media yang dikirim: video + cover dipisah, foto apa adanya.</summary>
    private List<string> MediaPathsForUpload()
    {
        // Once any video is selected, only videos are sent, and a photo can only travel as the
        // cover. Example: one .mp4 with two .jpg files sends the .mp4, uses the first .jpg as
        // cover, and the second .jpg is not sent.
        var hasVideo = _photos.Any(p => p.IsVideo);
        return _photos
            .Where(p => !hasVideo || p.IsVideo)
            .Select(p => p.Path)
            .ToList();
    }

    private List<string> SelectedPlatformIds() =>
        _platforms.Where(p => p.IsSelected).Select(p => p.Id).ToList();

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        await SendPostAsync(CaptionBox.Text, scheduledAt: null, asDraft: false, UploadStatus);
    }

    private async void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        await SendPostAsync(CaptionBox.Text, scheduledAt: null, asDraft: true, UploadStatus);
    }

    private async void Schedule_Click(object sender, RoutedEventArgs e)
    {
        // A missing or unparsable time falls back to 09:00. "hh\:mm" expects two-digit hours and
        // minutes.
        var time = CalTimeBox.SelectedItem as string ?? "09:00";
        if (!TimeSpan.TryParseExact(time, "hh\\:mm", CultureInfo.InvariantCulture, out var tod))
            tod = TimeSpan.FromHours(9);
        var at = _selectedDay.Date + tod;
        // The check uses local time, and a moment equal to now is also rejected. Nothing is sent
        // in that case.
        if (at <= DateTime.Now)
        {
            ShowError("Waktu jadwal sudah lewat. Pilih tanggal/jam yang akan datang.");
            return;
        }

        // This invariant format puts the yyyy-MM-dd date in the first ten characters, which is
        // what SendPostAsync stores the cover under.
        await SendPostAsync(CalCaptionBox.Text, at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), asDraft: false, ScheduleStatus);
        // SendPostAsync catches its own failures, so the calendar reloads even when scheduling
        // failed.
        if (_activePage == "calendar")
            await LoadCalendarAsync();
    }

    private async Task SendPostAsync(string caption, string? scheduledAt, bool asDraft, TextBlock status)
    {
        var platforms = SelectedPlatformIds();
        var text = (caption ?? string.Empty).Trim();
        var media = MediaPathsForUpload();
        // Platforms are checked first. After that, either a caption or media alone is enough.
        if (platforms.Count == 0)
        {
            ShowError("Pilih minimal satu platform.");
            return;
        }

        if (text.Length == 0 && media.Count == 0)
        {
            ShowError("Isi caption atau pilih media.");
            return;
        }

        // The upload button gets back whatever state it had before. The draft button is always
        // re-enabled to true in finally.
        var uploadEnabled = UploadBtn.IsEnabled;
        UploadBtn.IsEnabled = false;
        DraftBtn.IsEnabled = false;
        try
        {
            ClearError();
            status.Text = asDraft ? "Menyimpan draft…" : scheduledAt is null ? "Mengunggah…" : "Menjadwalkan…";
            var response = asDraft
                ? await App.Api.SaveMarketingDraftAsync(platforms, text, media, scheduledAt, _coverPath)
                : await App.Api.UploadMarketingPostAsync(platforms, text, media, scheduledAt, _coverPath);
            if (!response.Success)
            {
                status.Text = string.Empty;
                // The server's Error text takes precedence over Message, and the fixed text is
                // used only when both are null.
                ShowError(response.Error ?? response.Message ?? "Upload ditolak server.");
                return;
            }

            status.Text = response.Message
                ?? (asDraft ? "Draft disimpan." : scheduledAt is null ? "Posting dikirim." : "Posting dijadwalkan " + scheduledAt + ".");
            // This must run before _photos is cleared. It keys the first selected photo by the
            // date part of the schedule, even if that photo was not the upload cover.
            if (!string.IsNullOrWhiteSpace(scheduledAt) && _photos.FirstOrDefault(p => !p.IsVideo) is { } cover)
                LocalPrefs.RememberScheduleCover(scheduledAt[..10], cover.Path);
            // The form is reset only after the server accepts the post. On a rejection or
            // exception, caption and media stay for another try.
            CaptionBox.Text = string.Empty;
            CalCaptionBox.Text = string.Empty;
            _photos.Clear();
            _coverPath = null;
            PhotoPreviewList.ItemsSource = null;
            _analyticsPostsLoaded.Clear();
        }
        catch (Exception ex)
        {
            status.Text = string.Empty;
            ShowError(ex.Message);
        }
        finally
        {
            UploadBtn.IsEnabled = uploadEnabled;
            DraftBtn.IsEnabled = true;
        }
    }

    private async void PublishDraft_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a boxed int draft id acts. Anything else is ignored.
        if (sender is not Button { Tag: int draftId })
            return;
        try
        {
            ClearError();
            var response = await App.Api.PublishMarketingDraftAsync(draftId);
            if (!response.Success)
            {
                ShowError(response.Error ?? response.Message ?? "Draft gagal dikirim.");
                return;
            }

            SubtitleText.Text = response.Message ?? "Draft dikirim.";
            await LoadDraftsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void DeleteDraft_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int draftId })
            return;
        if (MessageBox.Show("Hapus draft ini?", "Draft", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            ClearError();
            await App.Api.DeleteMarketingDraftAsync(draftId);
            await LoadDraftsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void HistoryPrev_Click(object sender, RoutedEventArgs e)
    {
        // Pages are 1-based and never go below 1. Next has no upper limit in this code.
        if (_historyPage <= 1)
            return;
        _historyPage--;
        await LoadHistoryAsync();
    }

    private async void HistoryNext_Click(object sender, RoutedEventArgs e)
    {
        _historyPage++;
        await LoadHistoryAsync();
    }

    // ── Kalender: hari terpilih & pengingat ─────────────────────────

    private void RefreshSelectedDay()
    {
        var culture = new CultureInfo("id-ID");
        // The id-ID culture gives Indonesian day and month names. The key below must match the
        // yyyy-MM-dd form used by ScheduledDay and _uploadsByDay.
        SelectedDayTitle.Text = _selectedDay.ToString("dddd, d MMMM yyyy", culture);
        var key = _selectedDay.ToString("yyyy-MM-dd");
        var lines = new List<string>();
        foreach (var ev in MarketingCalendarEvents.ForDate(_selectedDay))
            lines.Add("● " + ev.Title + (ev.IsBuiltIn ? "" : " (event tim)"));
        foreach (var job in _scheduled.Where(s => s.ScheduledDay == key))
            lines.Add($"Terjadwal {job.ScheduledAt}: {(string.IsNullOrWhiteSpace(job.Title) ? "(tanpa caption)" : job.Title)} ({job.PlatformDisplay})");
        if (_uploadsByDay.TryGetValue(key, out var uploads))
            lines.Add(uploads.Count == 1 ? "1 konten terkirim" : $"{uploads.Count} konten terkirim");
        if (lines.Count == 0)
            lines.Add("Belum ada event atau jadwal di tanggal ini.");
        SelectedDayEvents.ItemsSource = lines;
    }

    private void RefreshEventReminders()
    {
        var culture = new CultureInfo("id-ID");
        var upcoming = MarketingCalendarEvents.UpcomingReminders(DateTime.Today);
        if (upcoming.Count == 0)
        {
            EventReminderText.Visibility = Visibility.Collapsed;
            return;
        }

        // At most four reminders fit in this line, while the bell lists all of them. The bell is
        // refreshed too so both stay in step.
        EventReminderText.Text = "Segera: " + string.Join(", ", upcoming.Take(4).Select(ev =>
            ev.Title + " (" + (ev.Date.Date == DateTime.Today ? "hari ini" : ev.Date.ToString("d MMM", culture)) + ")"));
        EventReminderText.Visibility = Visibility.Visible;
        RefreshNotificationBell();
    }

    private StackPanel BuildDayPostsPanel(List<CalendarDayPost> posts, Func<CalendarDayPost, Task> onDelete)
    {
        var panel = new StackPanel();
        foreach (var post in posts)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
            };
            var dock = new DockPanel();
            // The delete button is added before the info panel because DockPanel fills the
            // remaining space with its last child. Reversing the order would stretch the button.
            if (post.CanDelete)
            {
                var delete = new Button
                {
                    Content = string.IsNullOrWhiteSpace(post.ScheduleJobId) ? "Hapus konten" : "Hapus dari kalender",
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(254, 202, 202)),
                };
                var target = post;
                delete.Click += async (_, _) => await onDelete(target);
                DockPanel.SetDock(delete, Dock.Right);
                dock.Children.Add(delete);
            }

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = post.StatusLabel + (string.IsNullOrWhiteSpace(post.TimeLabel) ? "" : ", " + post.TimeLabel),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            });
            info.Children.Add(new TextBlock
            {
                Text = post.Caption,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            });
            if (post.Platforms.Count > 0)
            {
                info.Children.Add(new TextBlock
                {
                    Text = string.Join(", ", post.Platforms.Select(PlatformShortLabel)),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Margin = new Thickness(0, 4, 0, 0),
                });
            }

            dock.Children.Add(info);
            card.Child = dock;
            panel.Children.Add(card);
        }

        return panel;
    }

    // ── Notifikasi (lonceng) ─────────────────────────────────────────

    private async Task RefreshNotificationBellAsync(bool force = true)
    {
        // A call made while a fetch is running returns without re-rendering. With force false,
        // data younger than a minute is only re-rendered.
        if (_notifRefreshInFlight)
            return;
        if (!force && DateTime.Now - _notifFetchedAt < TimeSpan.FromMinutes(1))
        {
            RefreshNotificationBell();
            return;
        }

        _notifRefreshInFlight = true;
        try
        {
            var response = await App.Api.GetMarketingNotificationsAsync();
            // The cache and its timestamp change only on success. After a failure the old
            // notifications stay and the next non-forced call tries again.
            if (response.Success)
            {
                _cachedApiNotifs = response.Data;
                _notifFetchedAt = DateTime.Now;
            }
        }
        catch
        {
            // Lonceng tetap menampilkan pengingat event walau server tidak menjawab.
        }
        finally
        {
            _notifRefreshInFlight = false;
        }

        RefreshNotificationBell();
    }

    private void RefreshNotificationBell()
    {
        // Seen keys from LocalPrefs are merged into the in-memory set once, on the first render.
        if (!_bellSeenMigrated)
        {
            _bellSeenMigrated = true;
            foreach (var id in LocalPrefs.PeekBellSeenKeys())
                _bellSeenIds.Add(id);
        }

        var items = new List<MarketingNotifItem>();
        foreach (var n in _cachedApiNotifs)
        {
            items.Add(new MarketingNotifItem
            {
                Id = n.Id,
                Type = n.Type,
                Title = string.IsNullOrWhiteSpace(n.Title) ? "Notifikasi" : n.Title,
                Detail = FormatNotifDetail(n),
                WhenLabel = FormatNotifWhenLabel(n.At),
                MetaLabel = n.Platform ?? string.Empty,
                IsUnread = !_bellSeenIds.Contains(n.Id),
            });
        }

        foreach (var ev in MarketingCalendarEvents.UpcomingReminders(DateTime.Today))
        {
            // The "event:" prefix keeps event ids apart from server ids. Because event ids never
            // match a cached server notification, they are only ever marked seen locally.
            var id = "event:" + ev.Id;
            items.Add(new MarketingNotifItem
            {
                Id = id,
                Type = "event",
                Title = ev.Title,
                Detail = ev.Date.Date == DateTime.Today ? "Event hari ini" : $"Event {(ev.Date.Date - DateTime.Today).Days} hari lagi",
                WhenLabel = FormatNotifWhenLabel(null, ev.Date, includeTime: false),
                IsUnread = !_bellSeenIds.Contains(id),
            });
        }

        // The full list is kept even under the unread filter, so opening the bell marks hidden
        // items as seen too.
        _notifItemsAll = items;
        var shown = _notifFilter == "unread" ? items.Where(i => i.IsUnread).ToList() : items;
        NotifList.ItemsSource = shown;
        NotifEmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var unread = items.Count(i => i.IsUnread);
        NotifBadgeText.Text = unread > 9 ? "9+" : unread.ToString();
        NotifBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MarkBellNotifsSeen(IEnumerable<string> ids)
    {
        // HashSet.Add returns false for ids already seen, so only new ids survive. ToList runs
        // that side effect once; enumerating again would yield nothing.
        var fresh = ids.Where(id => !string.IsNullOrWhiteSpace(id) && _bellSeenIds.Add(id)).ToList();
        if (fresh.Count == 0)
            return;

        LocalPrefs.MarkBellNotifsSeen(fresh);
        var serverIds = fresh.Where(id => _cachedApiNotifs.Any(n => n.Id == id)).ToList();
        // The server call is fire-and-forget. Its failures are swallowed and the local mark
        // stands.
        if (serverIds.Count > 0)
            _ = MarkSeenOnServerAsync(serverIds);
        RefreshNotificationBell();
    }

    private static async Task MarkSeenOnServerAsync(List<string> ids)
    {
        try
        {
            await App.Api.MarkMarketingNotificationsSeenAsync(ids);
        }
        catch
        {
            // Ditandai lokal; server akan disinkron saat berikutnya.
        }
    }

    private async void NotifBell_Click(object sender, RoutedEventArgs e)
    {
        NotifPopup.IsOpen = !NotifPopup.IsOpen;
        if (!NotifPopup.IsOpen)
            return;
        // This may return early while another fetch runs, in which case the last rendered items
        // are the ones marked. Marking re-renders the bell, so opened items immediately show as
        // read.
        await RefreshNotificationBellAsync(force: false);
        MarkBellNotifsSeen(_notifItemsAll.Select(i => i.Id));
    }

    // ── Pembantu dialog analisis AI post ─────────────────────────────

    /// <summary>Catatan otomatis dari post (platform, jenis, hashtag) untuk konteks niche AI.</summary>
    private string BuildNicheAutoNote(MarketingPostAnalyticsItem post, string autoCategory, string? userNote)
    {
        var parts = new List<string>
        {
            (autoCategory == "tiktok_content" ? "Konten TikTok" : "Konten " + post.PlatformLabel),
        };
        // Hashtags come from words starting with '#' with trailing punctuation trimmed. The first
        // spelling of each tag is kept, ignoring case, up to six. Example: "Promo #Diskon, #diskon
        // #Baru!" gives "#Diskon #Baru".
        var tags = (post.Caption ?? string.Empty)
            .Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.StartsWith('#') && w.Length > 1)
            .Select(w => w.TrimEnd('.', ',', '!', '?'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
        if (tags.Count > 0)
            parts.Add("hashtag " + string.Join(" ", tags));
        if (!string.IsNullOrWhiteSpace(post.PostedAtDate))
            parts.Add("tayang " + post.PostedAtDate);
        return string.Join("; ", parts);
    }

    private MarketingAiAnalyzeRequest BuildPostAnalysisRequest(
        MarketingPostAnalyticsItem post,
        string category,
        Dictionary<string, object?> metrics,
        bool force)
    {
        // Blank category and platform fall back to "unknown" and "instagram". Null metrics become
        // an empty dictionary.
        return new MarketingAiAnalyzeRequest
        {
            Category = string.IsNullOrWhiteSpace(category) ? "unknown" : category,
            Metrics = metrics ?? new Dictionary<string, object?>(),
            PostId = post.Id,
            Platform = string.IsNullOrWhiteSpace(post.Platform) ? "instagram" : post.Platform,
            Caption = post.Caption,
            Force = force,
        };
    }

    /// <summary>Riwayat chat tersimpan dari server (<c>[{ role, content }]</c>).</summary>
    private IEnumerable<MarketingAiChatMessage> ParseAiPostChatMessages(JsonElement? chat)
    {
        // The iterator is lazy and yields nothing for null or a non-array. Non-object items and
        // messages with blank content are skipped.
        if (chat is not { ValueKind: JsonValueKind.Array } array)
            yield break;

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            var role = item.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            var content = item.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            if (string.IsNullOrWhiteSpace(content))
                continue;
            yield return new MarketingAiChatMessage
            {
                Role = string.Equals(role, "user", StringComparison.OrdinalIgnoreCase) ? "user" : "assistant",
                Content = content!,
            };
        }
    }

    /// <summary>Gabung catatan niche pengguna dan catatan otomatis (tanpa dobel).</summary>
    internal static class NicheNotes
    {
        internal static string Merge(string? userNote, string? autoNote)
        {
            var user = (userNote ?? string.Empty).Trim();
            var auto = (autoNote ?? string.Empty).Trim();
            // An empty user note returns the auto note unchanged, which may be empty. An auto note
            // already contained in the user note (ignoring case) is not repeated. Example:
            // "kuliner" and "Konten TikTok" give "kuliner. Konten TikTok".
            if (user.Length == 0)
                return auto;
            if (auto.Length == 0 || user.Contains(auto, StringComparison.OrdinalIgnoreCase))
                return user;
            return user + ". " + auto;
        }
    }
}
