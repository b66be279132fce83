/*
 * Handles the marketing analytics screen: moving locally stored calendar events to the server,
 * loading drafts and account analytics, caching posts per platform, filtering them by a day, week,
 * month or custom period, and showing them in per-platform AI columns. Posts flow from
 * EnsureAnalyticsPostsLoadedAsync into _analyticsPostsAll, then ApplyAnalyticsPeriodFilter narrows
 * them into _analyticsPostsFiltered, and RefreshAiPostCardList splits that list by platform into
 * _aiColumnPosts for BindAiColumnPage. A two-click date range picker writes pending dates that
 * only become the custom period when Apply is clicked. The analytics and AI tabs mirror each
 * other's period buttons, labels and range text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView
{
    /// <summary>
    /// Uploads local calendar events the server lacks. Events already on the server are dropped
    /// from local storage. Events with an unreadable date or a failed upload stay local for a later
    /// attempt.
    /// </summary>
    private async Task MigrateLocalCalendarEventsAsync(List<MarketingCustomEvent> server)
    {
        var local = LocalPrefs.MarketingCustomEvents;
        if (local.Count == 0) return;

        // The match key is the raw Date text plus the trimmed Title, compared ignoring case, so
        // "Promo " and "promo" on the same Date count as the same event.
        var keys = server
            .Select(e => $"{e.Date}|{e.Title.Trim()}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var leftover = new List<MarketingCustomEvent>();
        var uploaded = false;
        foreach (var ev in local)
        {
            var key = $"{ev.Date}|{ev.Title.Trim()}";
            // A match is neither uploaded nor kept in leftover, so it disappears from local
            // storage once the list is saved.
            if (keys.Contains(key)) continue;
            // Only exact yyyy-MM-dd text parses; any other format is kept locally instead of being
            // sent.
            if (!DateTime.TryParseExact(
                    ev.Date,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var parsedDate))
            {
                leftover.Add(ev);
                continue;
            }

            // A failing upload is caught per event, so the remaining events are still tried.
            try
            {
                await App.Api.CreateMarketingCalendarEventAsync(ev.Title, parsedDate);
                uploaded = true;
            }
            catch
            {
                leftover.Add(ev);
            }
        }

        // Local storage is overwritten with just the events that were not uploaded or matched.
        LocalPrefs.MarketingCustomEvents = leftover;

        // The shared calendar is refetched only if at least one upload succeeded; a failed refetch
        // is ignored because local storage is already saved.
        if (uploaded)
        {
            try
            {
                var refreshed = await App.Api.GetMarketingCalendarEventsAsync();
                MarketingCalendarEvents.ReplaceShared(refreshed.Data, fromServer: true);
            }
            catch
            {
            }
        }
    }

    private async Task LoadDraftsAsync()
    {
        var response = await App.Api.GetMarketingDraftsAsync();
        DraftsList.ItemsSource = response.Data;
        // An empty draft list shows "Belum ada draft"; otherwise the subtitle shows the count,
        // e.g. "3 draft".
        SubtitleText.Text = response.Data.Count == 0 ? "Belum ada draft" : $"{response.Data.Count} draft";
    }

    private async Task LoadAnalyticsAsync()
    {
        // Setting the flag before the request makes the AI columns show loading placeholders while
        // data is fetched.
        _analyticsPostsLoading = true;
        RefreshAiPostCardList(resetPages: false);

        var response = await App.Api.GetMarketingAnalyticsAsync();
        // The early return needs both a failed response and a non-null Error; it clears the
        // loading state first so the columns do not stay in loading mode.
        if (!response.Success && response.Error is not null)
        {
            _analyticsPostsLoading = false;
            RefreshAiPostCardList(resetPages: false);
            ShowError(response.Error);
            return;
        }

        AnalyticsAccountList.ItemsSource = response.Data;
        RefreshDateRangeDisplays();

        // The finally block clears the loading flag even if loading posts throws, so later
        // refreshes bind real data.
        try
        {
            await EnsureAnalyticsPostsLoadedAsync();
        }
        finally
        {
            _analyticsPostsLoading = false;
        }

        // Only Instagram posts go to the live summary, together with the account data.
        var igPosts =
            _analyticsPostsAll
            .Where(p => string.Equals(p.Platform, "instagram", StringComparison.OrdinalIgnoreCase))
            .ToList();
        ApplyLiveInstagramSummary(response.Data, igPosts);

        // Force panel refresh no matter whether accounts/posts were cached from a
        // previous visit: reset the binding to null first so the ItemsControls
        // definitely receive a "changed" notification (identical List objects
        // would otherwise keep the previous render).
        AnalyticsAccountList.ItemsSource = null;
        AnalyticsAccountList.ItemsSource = response.Data;
        // Runs after the flag is cleared, so the period filter rebuilds the summary and AI columns
        // from the loaded posts.
        ApplyAnalyticsPeriodFilter();
    }

    /// <summary>
    /// Requests only platforms in _analyticsPlatforms that are not yet loaded, all in one call. For
    /// example, missing facebook and tiktok sends "facebook,tiktok". On error nothing is marked
    /// loaded, so the next call retries.
    /// </summary>
    private async Task EnsureAnalyticsPostsLoadedAsync()
    {
        var missing = _analyticsPlatforms.Where(p => !_analyticsPostsLoaded.Contains(p)).ToList();
        if (missing.Count == 0) return;

        var response = await App.Api.GetMarketingPostAnalyticsAsync(string.Join(",", missing));
        if (!response.Success && response.Error is not null)
        {
            ShowError(response.Error);
            return;
        }

        foreach (var item in response.Data)
        {
            // A blank platform defaults to instagram. A blank label is derived from the platform,
            // and any unrecognised platform is labelled Instagram.
            if (string.IsNullOrWhiteSpace(item.Platform))
                item.Platform = "instagram";
            if (string.IsNullOrWhiteSpace(item.PlatformLabel))
                item.PlatformLabel = item.Platform.ToLowerInvariant() switch
                {
                    "facebook" => "Facebook",
                    "tiktok" => "TikTok",
                    _ => "Instagram",
                };
        }

        // Cached posts of the requested platforms are replaced rather than appended, so reloading
        // a platform cannot duplicate its posts; other platforms' posts are kept.
        _analyticsPostsAll = _analyticsPostsAll
            .Where(p => !missing.Contains(p.Platform, StringComparer.OrdinalIgnoreCase))
            .Concat(response.Data)
            .ToList();

        // Platforms are marked loaded only after the merge succeeds.
        foreach (var platform in missing)
            _analyticsPostsLoaded.Add(platform);
    }

    private void AnalyticsPeriod_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag carries the period key that ApplyAnalyticsPeriodFilter switches on.
        if (sender is not Button { Tag: string tag }) return;
        _analyticsPeriod = tag;
        StyleAnalyticsPeriodButtons();
        SyncAnalyticsCustomRangePanels();
        ApplyAnalyticsPeriodFilter();
        if (tag == "custom")
        {
            // Choosing custom also opens the range popup belonging to the tab currently shown.
            OpenDateRangePopup(_analyticsMainTab == "ai" ? "ai" : "analytics");
        }
    }

    private void SyncAnalyticsCustomRangePanels()
    {
        // Both tabs' custom range panels are shown or hidden together.
        var vis = _analyticsPeriod == "custom" ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsCustomRangePanel.Visibility = vis;
        AiCustomRangePanel.Visibility = vis;
        if (_analyticsPeriod == "custom")
            RefreshDateRangeDisplays();
    }

    private void DateRangeTrigger_Click(object sender, RoutedEventArgs e)
    {
        // The Tag picks the popup; with no string Tag the analytics popup is used.
        var source = (sender as FrameworkElement)?.Tag as string ?? "analytics";
        OpenDateRangePopup(source);
    }

    /// <summary>
    /// Seeds the pending range from the applied custom dates and resets the two-click state, so a
    /// new pick always starts with the start date.
    /// </summary>
    private void OpenDateRangePopup(string source)
    {
        var calendar = source == "ai" ? AiRangeCalendar : AnalyticsRangeCalendar;
        var popup = source == "ai" ? AiRangePopup : AnalyticsRangePopup;
        var preview = source == "ai" ? AiRangePreview : AnalyticsRangePreview;

        _pendingRangeFrom = _customFromDate.Date;
        _pendingRangeTo = _customToDate.Date;
        _rangeAwaitingEnd = false;

        // The flag makes DateRangeCalendar_SelectedDatesChanged ignore the programmatic clearing
        // of SelectedDate below, which would otherwise count as a first click.
        _suppressRangeCalendarSync = true;
        try
        {
            // Single selection: user picks start date, then end date.
            calendar.SelectionMode = CalendarSelectionMode.SingleDate;
            calendar.SelectedDate = null;
            // The calendar opens on the month of the current end date.
            calendar.DisplayDate = _customToDate.Date;
        }
        finally
        {
            _suppressRangeCalendarSync = false;
        }

        preview.Text = FormatRangeLabel(_customFromDate, _customToDate) + ", klik tanggal mulai";
        popup.IsOpen = true;
    }

    /// <summary>
    /// The first click sets both pending ends to the picked day; the second sets the end, swapping
    /// if needed. For example, clicking the 10th and then the 3rd gives the 3rd to the 10th.
    /// Nothing is applied until Apply.
    /// </summary>
    private void DateRangeCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRangeCalendarSync || sender is not Calendar calendar) return;
        if (calendar.SelectedDate is not { } picked) return;
        var date = picked.Date;
        var culture = new System.Globalization.CultureInfo("id-ID");

        if (!_rangeAwaitingEnd)
        {
            // First click: set start and wait for end date.
            _pendingRangeFrom = date;
            _pendingRangeTo = date;
            _rangeAwaitingEnd = true;
            UpdateRangePreviews($"Mulai {date.ToString("d MMM yyyy", culture)}, sekarang klik tanggal akhir");
            return;
        }

        // Second click: set end.
        _pendingRangeTo = date;
        // Falls back to the clicked day if no start is pending.
        var start = _pendingRangeFrom ?? date;
        var end = date;
        if (end < start)
        {
            (start, end) = (end, start);
        }

        _pendingRangeFrom = start;
        _pendingRangeTo = end;
        _rangeAwaitingEnd = false;
        UpdateRangePreviews(FormatRangeLabel(start, end));
    }

    private void UpdateRangePreviews(string text)
    {
        // Both previews are written because either popup may be the open one.
        AnalyticsRangePreview.Text = text;
        AiRangePreview.Text = text;
    }

    private void DateRangeApply_Click(object sender, RoutedEventArgs e)
    {
        // Without any click the applied dates are kept. After only one click both pending ends are
        // that day, so Apply gives a single-day range.
        var from = (_pendingRangeFrom ?? _customFromDate).Date;
        var to = (_pendingRangeTo ?? _customToDate).Date;
        if (to < from)
        {
            (from, to) = (to, from);
        }

        _customFromDate = from;
        _customToDate = to;
        _rangeAwaitingEnd = false;
        _analyticsPeriod = "custom";
        RefreshDateRangeDisplays();
        StyleAnalyticsPeriodButtons();
        SyncAnalyticsCustomRangePanels();
        // Both popups are closed, since either may have opened the picker.
        AnalyticsRangePopup.IsOpen = false;
        AiRangePopup.IsOpen = false;
        ApplyAnalyticsPeriodFilter();
    }

    private void RefreshDateRangeDisplays()
    {
        var label = FormatRangeLabel(_customFromDate, _customToDate);
        // Either text block is skipped when it is null.
        if (AnalyticsRangeText != null)
            AnalyticsRangeText.Text = label;
        if (AiRangeText != null)
            AiRangeText.Text = label;
    }

    private static string FormatRangeLabel(DateTime from, DateTime to)
    {
        var culture = new System.Globalization.CultureInfo("id-ID");
        // A single-day range shows one date; otherwise both dates are joined by a dash, with
        // Indonesian month names.
        if (from.Date == to.Date)
            return from.ToString("d MMM yyyy", culture);
        return $"{from.ToString("d MMM yyyy", culture)}  –  {to.ToString("d MMM yyyy", culture)}";
    }

    private void StyleAnalyticsPeriodButtons()
    {
        // Each call styles the matching button on both the analytics and AI tabs from the one
        // period key.
        ApplyPeriodTabStyle(AnalyticsPeriodDayBtn, AiPeriodDayBtn, "day");
        ApplyPeriodTabStyle(AnalyticsPeriodWeekBtn, AiPeriodWeekBtn, "week");
        ApplyPeriodTabStyle(AnalyticsPeriodMonthBtn, AiPeriodMonthBtn, "month");
        ApplyPeriodTabStyle(AnalyticsPeriodCustomBtn, AiPeriodCustomBtn, "custom");
    }

    private void ApplyAnalyticsPeriodFilter()
    {
        // Restyles first so the period buttons match _analyticsPeriod even when called directly
        // after loading.
        StyleAnalyticsPeriodButtons();

        var now = DateTime.Today;
        DateTime from;
        DateTime to;
        string label;
        var culture = new System.Globalization.CultureInfo("id-ID");

        // Ranges are inclusive date-only bounds. "week" is today minus 6 through today, which is
        // seven days. The default, which covers "month" and any unknown key, runs from the first
        // of the current month through today.
        switch (_analyticsPeriod)
        {
            case "day":
                from = now;
                to = now;
                label = $"Hari ini, {now.ToString("d MMMM yyyy", culture)}";
                break;
            case "week":
                from = now.AddDays(-6);
                to = now;
                label = $"7 hari terakhir, {from.ToString("d MMM", culture)} – {to.ToString("d MMM yyyy", culture)}";
                break;
            case "custom":
                from = _customFromDate.Date;
                to = _customToDate.Date;
                // The swap keeps the range valid even if the stored custom dates are reversed.
                if (to < from)
                {
                    (from, to) = (to, from);
                }
                label = $"Tanggal dipilih, {from.ToString("d MMM yyyy", culture)} – {to.ToString("d MMM yyyy", culture)}";
                break;
            default:
                from = new DateTime(now.Year, now.Month, 1);
                to = now;
                label = $"Bulan ini, {now.ToString("MMMM yyyy", culture)}";
                break;
        }

        AnalyticsPeriodLabel.Text = label;
        AiPeriodLabel.Text = label;
        _analyticsPostsFiltered = _analyticsPostsAll
            .Where(p =>
            {
                // Posts with a blank platform count as instagram. Posts whose date cannot be read
                // are excluded from every period.
                var platform = string.IsNullOrWhiteSpace(p.Platform) ? "instagram" : p.Platform.ToLowerInvariant();
                if (!_analyticsPlatforms.Contains(platform)) return false;
                if (!TryGetAnalyticsPostDate(p, out var postDate)) return false;
                var d = postDate.Date;
                return d >= from && d <= to;
            })
            .ToList();

        // The summary and all AI columns come from the same filtered list, and each column returns
        // to its first page.
        ApplyAnalyticsPeriodSummary(_analyticsPostsFiltered);
        RefreshAiPostCardList(resetPages: true);
    }

    private void OnAnalyticsMainTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tab }) return;
        SwitchAnalyticsMainTab(tab);
    }

    private void SwitchAnalyticsMainTab(string tab)
    {
        // "posts" is treated as an alias for the ringkasan tab. Any other unknown value hides all
        // three panels.
        _analyticsMainTab = tab.ToLowerInvariant();
        if (_analyticsMainTab == "posts")
            _analyticsMainTab = "ringkasan";

        AnalyticsTabRingkasan.Visibility = _analyticsMainTab == "ringkasan" ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsTabAi.Visibility = _analyticsMainTab == "ai" ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsTabLive.Visibility = _analyticsMainTab == "live" ? Visibility.Visible : Visibility.Collapsed;

        AnalyticsMainTabRingkasan.Style = (Style)FindResource(_analyticsMainTab == "ringkasan" ? "MktPlatformTabActive" : "MktPlatformTab");
        AnalyticsMainTabAi.Style = (Style)FindResource(_analyticsMainTab == "ai" ? "MktPlatformTabActive" : "MktPlatformTab");
        AnalyticsMainTabLive.Style = (Style)FindResource(_analyticsMainTab == "live" ? "MktPlatformTabActive" : "MktPlatformTab");

        if (_analyticsMainTab == "ai")
        {
            // The AI tab rebinds the columns while keeping their pages and refreshes status
            // without awaiting it; the live tab only refreshes status.
            RefreshAiPostCardList(resetPages: false);
            _ = RefreshAiStatusAsync();
        }
        else if (_analyticsMainTab == "live")
        {
            _ = RefreshAiStatusAsync();
        }
    }

    /// <summary>
    /// While posts are loading, each column is emptied and shown in its loading state. Otherwise
    /// each column is rebuilt from the filtered list, and when pages are not reset the stored page
    /// is clamped later in BindAiColumnPage.
    /// </summary>
    private void RefreshAiPostCardList(bool resetPages = false)
    {
        AiPeriodLabel.Text = AnalyticsPeriodLabel.Text;
        StyleAiSortButtons();

        if (_analyticsPostsLoading)
        {
            foreach (var platform in new[] { "instagram", "facebook", "tiktok" })
            {
                _aiColumnPosts[platform] = new List<MarketingPostAnalyticsItem>();
                _aiColumnPage[platform] = 0;
            }

            BindAiColumnPage("instagram", loading: true);
            BindAiColumnPage("facebook", loading: true);
            BindAiColumnPage("tiktok", loading: true);

            AiPostEmptyText.Text = "Tunggu sebentar, memuat post…";
            AiPostEmptyText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0369A1"));
            AiPostEmptyText.Visibility = Visibility.Visible;
            return;
        }

        AiPostEmptyText.Visibility = Visibility.Collapsed;

        foreach (var platform in new[] { "instagram", "facebook", "tiktok" })
        {
            _aiColumnPosts[platform] = FilterAiPostsByPlatform(platform);
            if (resetPages) _aiColumnPage[platform] = 0;
            BindAiColumnPage(platform, loading: false);
        }
    }

    private void AiSort_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string sort }) return;
        // Any Tag other than "oldest", compared ignoring case, selects newest first.
        _aiSortNewest = !string.Equals(sort, "oldest", StringComparison.OrdinalIgnoreCase);
        StyleAiSortButtons();
        RefreshAiPostCardList(resetPages: true);
    }

    private void StyleAiSortButtons()
    {
        AiSortNewestBtn.Style = (Style)FindResource(_aiSortNewest ? "MktPlatformTabActive" : "MktPlatformTab");
        AiSortOldestBtn.Style = (Style)FindResource(!_aiSortNewest ? "MktPlatformTabActive" : "MktPlatformTab");
    }

    private List<MarketingPostAnalyticsItem> FilterAiPostsByPlatform(string platform)
    {
        IEnumerable<MarketingPostAnalyticsItem> query = _analyticsPostsFiltered
            .Where(p => string.Equals(
                string.IsNullOrWhiteSpace(p.Platform) ? "instagram" : p.Platform.ToLowerInvariant(),
                platform,
                StringComparison.OrdinalIgnoreCase));

        // Posts with an unreadable date sort last in both orders, using MinValue when descending
        // and MaxValue when ascending.
        query = _aiSortNewest
            ? query.OrderByDescending(p => TryGetAnalyticsPostDate(p, out var d) ? d : DateTime.MinValue)
            : query.OrderBy(p => TryGetAnalyticsPostDate(p, out var d) ? d : DateTime.MaxValue);

        // At most 80 posts per platform are kept after sorting, and tips are attached only to
        // those.
        var posts = query.Take(80).ToList();

        foreach (var item in posts)
        {
            AttachPostTips(item);
        }

        return posts;
    }

    private void BindAiColumnPage(string platform, bool loading)
    {
        // Picks the element set for the platform; any platform other than facebook or tiktok uses
        // the Instagram set.
        var (list, empty, count, pager, pageLabel, pageNumbers) = platform switch
        {
            "facebook" => (AiFbPostList, AiFbEmptyText, AiFbCountText, AiFbPagerBar, AiFbPageLabel, AiFbPageNumbers),
            "tiktok" => (AiTtPostList, AiTtEmptyText, AiTtCountText, AiTtPagerBar, AiTtPageLabel, AiTtPageNumbers),
            _ => (AiIgPostList, AiIgEmptyText, AiIgCountText, AiIgPagerBar, AiIgPageLabel, AiIgPageNumbers),
        };

        var platformName = platform switch
        {
            "facebook" => "Facebook",
            "tiktok" => "TikTok",
            _ => "Instagram",
        };

        var posts = _aiColumnPosts.GetValueOrDefault(platform) ?? new List<MarketingPostAnalyticsItem>();
        count.Text = loading
            ? "Memuat…"
            : posts.Count == 0
                ? "0 post"
                : $"{posts.Count} post";

        if (loading)
        {
            list.ItemsSource = null;
            empty.Text = "Tunggu sebentar…";
            empty.Visibility = Visibility.Visible;
            pager.Visibility = Visibility.Collapsed;
            pageNumbers.Children.Clear();
            return;
        }

        if (posts.Count == 0)
        {
            list.ItemsSource = null;
            empty.Text = $"Belum ada post {platformName} di periode ini.";
            empty.Visibility = Visibility.Visible;
            pager.Visibility = Visibility.Collapsed;
            pageNumbers.Children.Clear();
            return;
        }

        empty.Visibility = Visibility.Collapsed;
        // Each page shows one post, so the page count equals the post count. With 5 posts the
        // pages are 0 to 4, and page 2 is labelled "Halaman 3 / 5".
        var totalPages = Math.Max(1, posts.Count);
        // The stored page is clamped and written back, so a page that was valid for a longer list
        // still lands on the last post.
        var page = Math.Clamp(_aiColumnPage.GetValueOrDefault(platform), 0, totalPages - 1);
        _aiColumnPage[platform] = page;

        var pageItems = posts.Skip(page).Take(1).ToList();
        // Clearing the source first forces the list to re-render even when the contents look
        // unchanged.
        list.ItemsSource = null;
        list.ItemsSource = pageItems;

        if (totalPages <= 1)
        {
            pager.Visibility = Visibility.Collapsed;
            pageNumbers.Children.Clear();
            return;
        }

        pager.Visibility = Visibility.Visible;
        pageLabel.Text = $"Halaman {page + 1} / {totalPages}";
        pageNumbers.Children.Clear();

        // A negative index stands for a gap and is drawn as an ellipsis. Every other index becomes
        // a button tagged "platform:index" for AiColumnPageNumber_Click.
        foreach (var item in BuildAiVisiblePageIndexes(totalPages, page))
        {
            if (item < 0)
            {
                pageNumbers.Children.Add(new TextBlock
                {
                    Text = "…",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                });
                continue;
            }

            var isActive = item == page;
            var btn = new Button
            {
                Content = (item + 1).ToString(),
                Tag = $"{platform}:{item}",
                Style = (Style)FindResource(isActive ? "MktPagerBtnActive" : "MktPagerBtn"),
            };
            btn.Click += AiColumnPageNumber_Click;
            pageNumbers.Children.Add(btn);
        }
    }

    private void AiColumnPrev_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds the platform key; clicks on the first page do nothing.
        if (sender is not Button { Tag: string platform }) return;
        var page = _aiColumnPage.GetValueOrDefault(platform);
        if (page <= 0) return;
        _aiColumnPage[platform] = page - 1;
        BindAiColumnPage(platform, loading: false);
    }

    private void AiColumnNext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string platform }) return;
        var posts = _aiColumnPosts.GetValueOrDefault(platform) ?? new List<MarketingPostAnalyticsItem>();
        // The last page is computed the same way as in BindAiColumnPage, one post per page, and
        // clicks on it do nothing.
        var totalPages = Math.Max(1, posts.Count);
        var page = _aiColumnPage.GetValueOrDefault(platform);
        if (page >= totalPages - 1) return;
        _aiColumnPage[platform] = page + 1;
        BindAiColumnPage(platform, loading: false);
    }
}
