/*
 * The code normalizes the requested mode, shows the matching panel and loads that page's data from
 * App.Api when the view is first loaded. ShowPage records the current page in _activePage, and
 * LoadAsync reads it to pick a loader, so Refresh and the navigation buttons reload whichever page
 * is on screen. After each load, except on the calendar page, the notification bell is refreshed.
 * The calendar loader fetches the schedule, shared events and upload history at the same time and
 * then redraws. All of these fields are state that the class's page handlers share.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Microsoft.Win32;
using SkiaSharp;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView
{
    /// <summary>
    /// Fixed at construction to one of six values. It decides the first page shown and whether the
    /// drafts navigation buttons can appear.
    /// </summary>
    private readonly string _mode;
    private readonly List<PhotoPreviewItem> _photos = new();
    private List<MarketingPlatform> _platforms = new();
    private int _historyPage = 1;
    private string? _replyCommentId;
    private string? _replyUsername;
    /// <summary>"public" untuk komentar, "dm" untuk balasan privat.</summary>
    private string _replyMode = "public";

    /// <summary>Platform yang sedang ditampilkan di halaman Comments (instagram/facebook/tiktok).</summary>
    private string _commentsPlatform = "instagram";
    /// <summary>Platform yang sedang ditampilkan di halaman DM.</summary>
    private string _dmPlatform = "instagram";
    /// <summary>Media yang sedang dipilih di panel Comments (untuk header ringkasan postingan).</summary>
    private MarketingMediaItem? _selectedMedia;
    /// <summary>Percakapan DM yang sedang dipilih (untuk tombol balas/hapus).</summary>
    private MarketingDmConversationItem? _selectedDm;
    /// <summary>Daftar percakapan DM per platform.</summary>
    private List<MarketingDmConversationItem> _dmConversations = new();

    /// <summary>Cache notifikasi terakhir dari API.</summary>
    private List<MarketingNotificationItem> _cachedApiNotifs = new();
    private readonly HashSet<string> _bellSeenIds = new(StringComparer.Ordinal);
    private bool _bellSeenMigrated;
    private string _notifFilter = "all";
    private List<MarketingNotifItem> _notifItemsAll = new();
    private DateTime _notifFetchedAt = DateTime.MinValue;
    private bool _notifRefreshInFlight;

    /// <summary>Path cover foto untuk tab Upload (bukan dari panel lain).</summary>
    private string? _coverPath;

    /// <summary>
    /// Always the first day of a month, starting with the current month.
    /// </summary>
    private DateTime _calendarMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _selectedDay = DateTime.Today;
    private List<MarketingScheduleItem> _scheduled = new();

    /// <summary>
    /// Keyed by "yyyy-MM-dd" day strings. LoadCalendarUploadsAsync clears and refills it on each
    /// calendar load.
    /// </summary>
    private readonly Dictionary<string, CalendarDayUpload> _uploadsByDay = new(StringComparer.Ordinal);

    // ---------------------------------------------------------------
    //  Analytics — filter periode & state post
    // ---------------------------------------------------------------
    private List<MarketingPostAnalyticsItem> _analyticsPostsAll = new();
    private string _analyticsPeriod = "month";
    /// <summary>
    /// The default custom range covers seven days including today: today minus 6 through today.
    /// </summary>
    private DateTime _customFromDate = DateTime.Today.AddDays(-6);
    private DateTime _customToDate = DateTime.Today;
    private DateTime? _pendingRangeFrom;
    private DateTime? _pendingRangeTo;
    private bool _rangeAwaitingEnd;
    private bool _suppressRangeCalendarSync;

    // ---------------------------------------------------------------
    //  Analytics — tab utama: Ringkasan | Hasil Analisis AI
    // ---------------------------------------------------------------
    private string _analyticsMainTab = "ringkasan";
    private string _liveAiCategory = "tiktok_live";
    private List<MarketingPostAnalyticsItem> _analyticsPostsFiltered = new();
    private bool _analyticsPostsLoading;
    private bool _aiSortNewest = true;
    private const int AiPostsPerPage = 1;
    /// <summary>
    /// Pre-seeded with the three platform keys and compared case-insensitively, so "TikTok" and
    /// "tiktok" find the same list.
    /// </summary>
    private readonly Dictionary<string, List<MarketingPostAnalyticsItem>> _aiColumnPosts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["instagram"] = new(), ["facebook"] = new(), ["tiktok"] = new()
    };
    private readonly Dictionary<string, int> _aiColumnPage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["instagram"] = 0, ["facebook"] = 0, ["tiktok"] = 0
    };

    private string? _aiLastCategory;
    private Dictionary<string, object?>? _aiLastMetrics;
    private MarketingAiAnalysisResult? _aiLastAnalysis;
    private readonly Dictionary<string, AiPostAnalysisCacheEntry> _aiPostAnalysisCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts with all three platforms selected. The comparison is case-insensitive, like the AI
    /// column dictionaries.
    /// </summary>
    private readonly HashSet<string> _analyticsPlatforms = new(StringComparer.OrdinalIgnoreCase)
    {
        "instagram", "facebook", "tiktok"
    };
    private readonly HashSet<string> _analyticsPostsLoaded = new(StringComparer.OrdinalIgnoreCase);

    private CancellationTokenSource? _calendarRenderCts;
    /// <summary>
    /// Tracks the page on screen, which can differ from _mode after drafts navigation. LoadAsync
    /// reloads this page.
    /// </summary>
    private string _activePage;
    private bool _draftsOpenedFromCreator;

    public MarketingModuleView(string mode = "upload")
    {
        // The mode is lowercased before matching, so "Calendar" becomes "calendar". Any unknown
        // value, including "dms", falls back to "upload".
        _mode = mode.ToLowerInvariant() switch
        {
            "history" => "history",
            "calendar" => "calendar",
            "drafts" => "drafts",
            "analytics" => "analytics",
            "comments" => "comments",
            _ => "upload",
        };
        _activePage = _mode;
        // Must come before InitTimeOptions and ConfigureForMode, because both touch named XAML
        // elements that exist only after this call.
        InitializeComponent();
        InitTimeOptions();
        ConfigureForMode();
        // Data loading waits for Loaded so that Window.GetWindow in ShowPage and the API calls run
        // once the view is in a window.
        Loaded += async (_, _) => await LoadAsync();
    }


    private void InitTimeOptions()
    {
        var times = new List<string>();
        // Builds 48 half-hour slots, from "00:00" through "23:30".
        for (var h = 0; h < 24; h++)
        {
            times.Add($"{h:00}:00");
            times.Add($"{h:00}:30");
        }
        CalTimeBox.ItemsSource = times;
        // Selection works by string equality, so "09:00" matches the item added when h is 9.
        CalTimeBox.SelectedItem = "09:00";
    }

    private void ConfigureForMode()
    {
        ShowPage(_mode);
    }

    private void ShowPage(string page)
    {
        // "dms" is redirected to the upload page, and DmPanel is collapsed for every page.
        if (page == "dms")
        {
            page = "upload";
        }

        _activePage = page;

        UploadPanel.Visibility = page == "upload" ? Visibility.Visible : Visibility.Collapsed;
        HistoryPanel.Visibility = page == "history" ? Visibility.Visible : Visibility.Collapsed;
        CalendarPanel.Visibility = page == "calendar" ? Visibility.Visible : Visibility.Collapsed;
        DraftsPanel.Visibility = page == "drafts" ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsPanel.Visibility = page == "analytics" ? Visibility.Visible : Visibility.Collapsed;
        CommentsPanel.Visibility = page == "comments" ? Visibility.Visible : Visibility.Collapsed;
        DmPanel.Visibility = Visibility.Collapsed;
        // The drafts header buttons appear only when the view was opened in upload mode or drafts
        // were reached from the creator. A view opened directly in "drafts" mode shows neither.
        var showDraftsNav = _mode == "upload" || _draftsOpenedFromCreator;
        OpenDraftsHeaderBtn.Visibility = showDraftsNav && page == "upload" ? Visibility.Visible : Visibility.Collapsed;
        BackFromDraftsBtn.Visibility = showDraftsNav && page == "drafts" ? Visibility.Visible : Visibility.Collapsed;

        SubtitleText.Text = page switch
        {
            "history" => "Catatan kiriman lewat aplikasi.",
            "calendar" => "Pilih tanggal untuk jadwalkan posting. Event besar ditandai merah.",
            "drafts" => "Simpan dulu, kirim nanti.",
            "analytics" => "Ringkasan akun dan angka per post yang masih tayang.",
            "comments" => "Baca dan balas komentar.",
            _ => "Foto, video, atau teks ke Instagram / Facebook / TikTok.",
        };

        // The main window title is set only once the view is loaded and hosted in MainWindow. The
        // "history" page hits the default arm, which keeps the current title.
        if (IsLoaded && Window.GetWindow(this) is MainWindow main)
        {
            main.PageTitleText.Text = page switch
            {
                "drafts" => "Draft",
                "calendar" => "Schedule",
                "analytics" => "Insights",
                "comments" => "Engagement",
                "upload" => "Post Creator",
                _ => main.PageTitleText.Text,
            };
        }
    }

    /// <summary>
    /// Safe to await from an async void handler, because LoadAsync catches its own exceptions.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OpenDrafts_Click(object sender, RoutedEventArgs e)
    {
        // Set before ShowPage so the Back button becomes visible on the drafts page.
        _draftsOpenedFromCreator = true;
        ShowPage("drafts");
        try
        {
            ClearError();
            await LoadDraftsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void BackFromDrafts_Click(object sender, RoutedEventArgs e)
    {
        // Cleared before ShowPage so the drafts navigation hides again when the view's mode is not
        // "upload".
        _draftsOpenedFromCreator = false;
        ShowPage("upload");
        try
        {
            ClearError();
            await LoadConfigAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Sends the wheel to the outer MainScroll so the drafts list does not swallow scrolling. A
    /// wheel-up Delta of 120 lowers the offset by 120, which scrolls up. Already-handled events are
    /// left alone.
    /// </summary>
    private void DraftsList_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        e.Handled = true;
        MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
    }

    private async Task LoadAsync()
    {
        try
        {
            ClearError();
            // Falls back to _mode if no page has been recorded.
            var page = string.IsNullOrWhiteSpace(_activePage) ? _mode : _activePage;
            switch (page)
            {
                case "history":
                    await LoadHistoryAsync();
                    break;
                case "calendar":
                    await LoadCalendarAsync();
                    break;
                case "drafts":
                    await LoadDraftsAsync();
                    break;
                case "analytics":
                    await LoadAnalyticsAsync();
                    break;
                case "comments":
                    await LoadMediaAsync();
                    break;
                default:
                    await LoadConfigAsync();
                    break;
            }

            // The calendar page skips the bell refresh. Any loader or bell exception ends in the
            // catch below.
            if (page != "calendar")
            {
                await RefreshNotificationBellAsync(force: false);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async Task LoadConfigAsync()
    {
        var config = await App.Api.GetMarketingConfigAsync();
        NotConfiguredBanner.Visibility = config.Configured ? Visibility.Collapsed : Visibility.Visible;
        UploadBtn.IsEnabled = config.Configured;
        DraftBtn.IsEnabled = true;
        ConnectBtn.IsEnabled = config.Configured;

        _platforms = config.Platforms;
        foreach (var p in _platforms)
        {
            // Together the two statements select instagram whether or not it is connected, and
            // deselect every other platform.
            p.IsSelected = p.Id == "instagram" && p.Connected;
            if (!p.Connected && p.Id == "instagram")
            {
                p.IsSelected = true;
            }
        }

        // Setting null first makes each list rebuild its items even when _platforms is the same
        // list as before.
        PlatformChips.ItemsSource = null;
        PlatformChips.ItemsSource = _platforms;
        CalPlatformChips.ItemsSource = null;
        CalPlatformChips.ItemsSource = _platforms;

        if (_mode != "calendar")
        {
            SubtitleText.Text = config.Configured ? "Profil: " + config.Profile : "Upload-Post belum dikonfigurasi";
        }
    }

    private async Task LoadHistoryAsync()
    {
        SubtitleText.Text = "Memuat riwayat…";
        var history = await App.Api.GetMarketingHistoryAsync(_historyPage, 20);
        // A failure without an error message does not stop here, and its Data is still bound.
        if (!history.Success && history.Error is not null)
        {
            ShowError(history.Error);
            return;
        }

        HistoryList.ItemsSource = history.Data;
        HistoryPageText.Text = $"Halaman {_historyPage}";
        HistoryPrevBtn.IsEnabled = _historyPage > 1;
        // Next is enabled only when a full page of 20 came back. If there are exactly 40 posts,
        // page 2 still enables Next, which leads to an empty page 3.
        HistoryNextBtn.IsEnabled = history.Data.Count >= 20;
        SubtitleText.Text = $"{history.Data.Count} posting";
    }

    private async Task LoadCalendarAsync()
    {
        // Draws the grid at once with the data already held, before the fetches finish.
        RenderCalendar();
        SubtitleText.Text = "Memuat jadwal…";
        // Platforms are loaded if missing so the calendar platform chips have items.
        if (_platforms.Count == 0)
        {
            await LoadConfigAsync();
        }

        // All three requests run at the same time. After WhenAll, awaiting scheduleTask just reads
        // its finished result.
        var scheduleTask = App.Api.GetMarketingScheduleAsync();
        var eventsTask = LoadSharedCalendarEventsAsync();
        var uploadsTask = LoadCalendarUploadsAsync();
        await Task.WhenAll(scheduleTask, eventsTask, uploadsTask);

        var schedule = await scheduleTask;
        // On a schedule error the method returns before the second render, so the newly loaded
        // events and uploads are not drawn.
        if (!schedule.Success && schedule.Error is not null)
        {
            ShowError(schedule.Error);
            return;
        }

        _scheduled = schedule.Data;
        RenderCalendar();
        RefreshSelectedDay();
        RefreshEventReminders();
    }

    private async Task LoadCalendarUploadsAsync()
    {
        // Cleared before the await so stale days never survive. A render during the fetch sees no
        // uploads.
        _uploadsByDay.Clear();

        try
        {
            // Only the newest 50 history entries feed the calendar.
            var history = await App.Api.GetMarketingHistoryAsync(1, 50);
            if ((!history.Success && history.Error is not null) || history.Data.Count == 0)
            {
                return;
            }

            foreach (var item in history.Data)
            {
                // Only "published" or "success" entries, in any letter case, count as uploads.
                if (!string.Equals(item.Status, "published", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(item.Status, "success", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var day = item.PostedAtDate;
                // Without PostedAtDate the day comes from CreatedAt shifted to UTC+7. For example,
                // 18:30 UTC becomes 01:30 the next day, so the upload lands on that next day.
                if (string.IsNullOrWhiteSpace(day) && TryParseMarketingTimestamp(item.CreatedAt, out var uploadedAt))
                {
                    day = uploadedAt.ToOffset(TimeSpan.FromHours(7)).ToString("yyyy-MM-dd");
                }

                if (string.IsNullOrWhiteSpace(day))
                {
                    continue;
                }

                if (!_uploadsByDay.TryGetValue(day, out var bucket))
                {
                    bucket = new CalendarDayUpload();
                    _uploadsByDay[day] = bucket;
                }

                // Names are trimmed and lowercased, so " Instagram " becomes "instagram". Unknown
                // platforms are dropped and repeats are removed.
                var platforms = item.Platforms
                    .Select(p => p.Trim().ToLowerInvariant())
                    .Where(p => p is "instagram" or "facebook" or "tiktok")
                    .Distinct()
                    .ToList();

                // Count counts posts, including posts with no recognized platform.
                bucket.Count++;
                foreach (var platform in platforms)
                {
                    bucket.Platforms.Add(platform);
                }

                // The first non-empty cover found for a day is kept.
                if (string.IsNullOrWhiteSpace(bucket.CoverUrl) && !string.IsNullOrWhiteSpace(item.CoverUrl))
                {
                    bucket.CoverUrl = item.CoverUrl;
                }

                bucket.Posts.Add(new CalendarDayPost
                {
                    HistoryId = item.Id,
                    PostedAtDate = day,
                    Caption = string.IsNullOrWhiteSpace(item.Title) ? "(tanpa caption)" : item.Title,
                    CoverUrl = item.CoverUrl,
                    Platforms = platforms,
                    StatusLabel = "Terkirim",
                    TimeLabel = item.CreatedAt,
                });
            }
        }
        catch
        {
            // Event merah tetap tampil walau riwayat upload tidak bisa dimuat.
        }
    }

    /// <summary>
    /// Server events replace the shared set. On any failure, local custom events are used only if
    /// server events were never loaded, so earlier server data stays.
    /// </summary>
    private async Task LoadSharedCalendarEventsAsync()
    {
        try
        {
            var shared = await App.Api.GetMarketingCalendarEventsAsync();
            MarketingCalendarEvents.ReplaceShared(shared.Data, true);
            await MigrateLocalCalendarEventsAsync(shared.Data);
        }
        catch
        {
            if (!MarketingCalendarEvents.ServerLoaded)
            {
                MarketingCalendarEvents.ReplaceShared(LocalPrefs.MarketingCustomEvents, false);
            }
        }
    }
}
