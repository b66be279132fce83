/*
 * Drives a shipping screen with two panels: a dashboard of per-channel cards, recent orders and
 * charts, and a work area that lists the shipping queue or shipping history beside a detail pane
 * for one sale. Every data load goes through ReloadAsync, which picks the dashboard, history or
 * queue call from the _showDashboard and _historyMode flags and keeps loads from overlapping.
 * Queue and history rows are fetched whole, then filtered in memory by channel group and search
 * text in ApplyFilter. Selecting a row fetches that sale's work data, and BuildDetail rebuilds the
 * detail pane in code, wiring buttons that call the API and then rebuild or reload the view. A
 * counter stamps each detail request so that late responses for an earlier selection are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class ShippingModuleView : UserControl
{
    /// <summary>
    /// Search box hint; SetPlaceholder stores it in both the box's Text and Tag, so IsPlaceholder
    /// can tell it apart from real input.
    /// </summary>
    private const string SearchHint = "Cari no. invoice, pelanggan, resi, atau kurir…";

    private static readonly Color Blue = Color.FromRgb(0x02, 0x84, 0xC7);
    private static readonly Color Slate = Color.FromRgb(0x33, 0x41, 0x55);
    private static readonly Color OfflineColor = Color.FromRgb(0x02, 0x84, 0xC7);
    private static readonly Color ShopeeColor = Color.FromRgb(0xEE, 0x4D, 0x2D);
    private static readonly Color TiktokColor = Color.FromRgb(0x0F, 0x17, 0x2A);

    /// <summary>
    /// _startOnShipping is fixed at construction; _showDashboard starts as its opposite and becomes
    /// false once the user opens the shipping panel.
    /// </summary>
    private readonly bool _startOnShipping;
    private bool _showDashboard;
    private bool _historyMode;
    /// <summary>
    /// _busy marks a load in progress; _reloadPending records that another reload was requested
    /// meanwhile, so ReloadAsync runs once more afterwards instead of overlapping.
    /// </summary>
    private bool _busy;
    private bool _reloadPending;
    /// <summary>
    /// Number of days covered by the dashboard charts; the range buttons set it to 7, 14 or 30.
    /// </summary>
    private int _chartDays = 7;
    /// <summary>
    /// Channel filter sent to the dashboard API: all, offline, shopee or tiktok.
    /// </summary>
    private string _dashChannel = "all";
    private ShippingDashboardResponse? _dash;
    /// <summary>
    /// Channel filter for the queue and history lists, applied locally in ApplyFilter; it is
    /// separate from _dashChannel.
    /// </summary>
    private string _group = "all";
    /// <summary>
    /// Full results of the last queue and history fetches; filtering reads these lists and never
    /// refetches.
    /// </summary>
    private List<LogisticsSaleItem> _queue = new();
    private List<ShippingHistoryItem> _history = new();
    /// <summary>
    /// Incremented by every ShowDetailAsync and ClearDetail call; a detail fetch renders only if
    /// the counter still holds the value it took.
    /// </summary>
    private int _detailToken;

    public ShippingModuleView(NavItem? item = null)
    {
        // Both values are trimmed and lowercased, and a null item gives empty strings.
        var tab = (item?.Tab ?? string.Empty).Trim().ToLowerInvariant();
        var label = (item?.Label ?? string.Empty).Trim().ToLowerInvariant();
        // Opens on the shipping panel only when the tab is neither empty nor ringkasan and the
        // label is not dashboard; a null item, or a tab of ringkasan, starts on the dashboard.
        _startOnShipping = tab is not ("ringkasan" or "") && label != "dashboard";
        _showDashboard = !_startOnShipping;

        InitializeComponent();
        // The placeholder is set after InitializeComponent because SearchBox exists only from then
        // on; OnSearchChanged ignores the TextChanged this raises, because the control is not
        // loaded yet.
        SetPlaceholder(SearchBox, SearchHint);
        Loaded += OnLoadedAsync;
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        // Tab styles matter only when the shipping panel is visible; OpenShipping applies them
        // again on later switches.
        ApplyPanel();
        if (!_showDashboard)
        {
            ApplyTabStyles();
        }
        await ReloadAsync();
    }

    private void ApplyPanel()
    {
        DashboardPanel.Visibility = _showDashboard ? Visibility.Visible : Visibility.Collapsed;
        ShippingPanel.Visibility = _showDashboard ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task ReloadAsync()
    {
        // A reload requested while another runs is not started; it sets a flag, and several such
        // requests collapse into a single follow-up reload.
        if (_busy)
        {
            _reloadPending = true;
            return;
        }

        _busy = true;
        try
        {
            if (_showDashboard)
            {
                // Dashboard mode returns early, but the finally block still clears _busy and
                // starts any pending reload.
                await LoadDashboardAsync();
                return;
            }

            if (_historyMode)
            {
                await LoadHistoryAsync();
            }
            else
            {
                await LoadQueueAsync();
            }
        }
        finally
        {
            // _busy is cleared before the follow-up starts so that call is not turned away by its
            // own guard; the follow-up is not awaited, so this call can finish.
            _busy = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                _ = ReloadAsync();
            }
        }
    }

    private async Task LoadDashboardAsync()
    {
        try
        {
            // Errors from the fetch or from binding go to the catch, which reuses the recent-list
            // empty message to show the exception text; the catch does not reset the cards or
            // charts.
            _dash = await App.Api.GetShippingDashboardAsync(_chartDays, _dashChannel, CancellationToken.None);
            GroupCards.ItemsSource = _dash.Groups.Select(BuildGroupCard).ToList();
            RecentList.ItemsSource = _dash.Recent;
            RecentEmpty.Visibility = _dash.Recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // ApplyDashChannelUi runs before RenderCharts, and both derive their legend wording
            // from _dashChannel.
            CourierTitle.Text = $"Kurir teratas, {_chartDays} hari";
            ApplyDashChannelUi();
            RenderCharts();
        }
        catch (Exception ex)
        {
            RecentEmpty.Text = ex.Message;
            RecentEmpty.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadQueueAsync()
    {
        try
        {
            // The count line shows a loading note until ApplyFilter replaces it with the real
            // count.
            CountText.Text = "Memuat…";
            _queue = await App.Api.GetShippingQueueAsync(CancellationToken.None);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // On failure the cached list is emptied, so a later search or group change filters
            // nothing instead of stale rows.
            _queue = new List<LogisticsSaleItem>();
            QueueList.ItemsSource = null;
            ShowListEmpty("Gagal memuat", ex.Message);
            CountText.Text = string.Empty;
        }
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            CountText.Text = "Memuat…";
            // Both filter arguments are null, so the history returned by the API is cached and
            // then filtered locally.
            _history = await App.Api.GetShippingHistoryAsync(null, null, CancellationToken.None);
            ApplyFilter();
        }
        catch (Exception ex)
        {
            _history = new List<ShippingHistoryItem>();
            HistoryList.ItemsSource = null;
            ShowListEmpty("Gagal memuat", ex.Message);
            CountText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Any key other than shopee or tiktok, including offline and all, gets the offline colour.
    /// </summary>
    private static Color GroupColor(string key) => key switch
    {
        "shopee" => ShopeeColor,
        "tiktok" => TiktokColor,
        _ => OfflineColor
    };

    /// <summary>
    /// Turns one API group summary into a card view model; shopee and tiktok get their own verbs
    /// and captions, and any other key is worded as offline.
    /// </summary>
    private GroupCardVm BuildGroupCard(ShippingGroupCard g)
    {
        // Any key other than offline counts as marketplace for the missing-tracking wording.
        var marketplace = g.Key != "offline";
        // The selected card's frame uses its channel colour; the other cards get a light grey
        // frame.
        var selected = _dashChannel == g.Key;
        var color = GroupColor(g.Key);
        var prefix = g.Key switch
        {
            "shopee" => "Diantar",
            "tiktok" => "Dijemput",
            _ => "Dikirim"
        };
        var mode = g.Key switch
        {
            "shopee" => "Diantar sendiri ke gudang Shopee",
            "tiktok" => "Dijemput kurir di toko",
            _ => "Kurir / ekspedisi, atau diantar sendiri"
        };
        var waitingCaption = g.Key switch
        {
            "shopee" => "menunggu diantar",
            "tiktok" => "menunggu dijemput",
            _ => "siap dikirim"
        };
        // Example: a shopee group with NoTracking 3 reads 3 belum ada resi marketplace and sets
        // the alert flag; NoTracking 0 reads Resi lengkap.
        var noTracking = g.NoTracking > 0
            ? (marketplace ? $"{g.NoTracking} belum ada resi marketplace" : $"{g.NoTracking} belum ada resi")
            : "Resi lengkap";

        return new GroupCardVm(
            g.Key,
            g.Label,
            mode,
            g.Waiting.ToString("N0"),
            waitingCaption,
            noTracking,
            g.NoTracking > 0,
            $"{prefix} hari ini {g.ShippedToday}, 7 hari {g.ShippedWeek}",
            new SolidColorBrush(color),
            new SolidColorBrush(selected ? color : Color.FromRgb(0xE2, 0xE8, 0xF0)));
    }

    /// <summary>
    /// Highlights the active channel button and sets the titles of the daily chart, its legends and
    /// the recent list to match _dashChannel.
    /// </summary>
    private void ApplyDashChannelUi()
    {
        // Each button is paired with its channel key; the button whose key equals _dashChannel
        // gets the primary style and the rest get the ghost style.
        foreach (var (btn, key) in new[]
                 {
                     (BtnDashAll, "all"),
                     (BtnDashOffline, "offline"),
                     (BtnDashShopee, "shopee"),
                     (BtnDashTiktok, "tiktok")
                 })
        {
            btn.Style = key == _dashChannel ? (Style)FindResource("ShPrimaryBtn") : (Style)FindResource("ShGhostBtn");
        }

        // Marketplace channels chart incoming orders against handed-over parcels; offline and all
        // chart orders to ship against shipped ones.
        var marketplace = _dashChannel is "shopee" or "tiktok";
        DailyTitle.Text = _dashChannel switch
        {
            "shopee" => "Shopee: pesanan masuk & diantar ke gudang",
            "tiktok" => "TikTok: pesanan masuk & dijemput kurir",
            "offline" => "Offline: perlu kirim & terkirim",
            _ => "Semua jalur: perlu kirim & terkirim"
        };
        // This wording must match RenderCharts, which computes the same strings for the chart
        // itself.
        LegendA.Text = marketplace ? "Pesanan masuk" : "Perlu kirim";
        LegendB.Text = _dashChannel switch
        {
            "shopee" => "Diantar ke gudang",
            "tiktok" => "Dijemput kurir",
            _ => "Terkirim"
        };
        RecentTitle.Text = _dashChannel switch
        {
            "offline" => "Offline siap dikirim",
            "shopee" => "Shopee menunggu diantar ke gudang",
            "tiktok" => "TikTok menunggu dijemput",
            _ => "Siap dikirim / diantar / dijemput"
        };
    }

    /// <summary>
    /// The card's Tag holds the channel key; clicking the card that is already selected toggles
    /// back to all, so shopee clicked twice returns to all.
    /// </summary>
    private async void OnGroupCardClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string key)
        {
            return;
        }

        _dashChannel = _dashChannel == key ? "all" : key;
        await ReloadAsync();
    }

    /// <summary>
    /// Clicking the active channel button does nothing, so no reload starts.
    /// </summary>
    private async void OnDashChannelClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string key ||
            _dashChannel == key)
        {
            return;
        }

        _dashChannel = key;
        await ReloadAsync();
    }

    /// <summary>
    /// Draws the daily chart and the two rank charts from the last dashboard response; it does
    /// nothing until a load has succeeded.
    /// </summary>
    private void RenderCharts()
    {
        if (_dash is null)
        {
            return;
        }

        var daily = _dash.Charts.Daily;

        var marketplace = _dashChannel is "shopee" or "tiktok";
        var legendA = marketplace ? "Pesanan masuk" : "Perlu kirim";
        var legendB = _dashChannel switch
        {
            "shopee" => "Diantar ke gudang",
            "tiktok" => "Dijemput kurir",
            _ => "Terkirim"
        };

        // The daily series are Orders and Picked per day; the first series is blue for all
        // channels and uses the channel colour otherwise.
        WarehouseChartRenderer.RenderDaily(
            ChartDaily,
            daily.Select(d => d.Label).ToList(),
            daily.Select(d => d.Orders).ToList(),
            daily.Select(d => d.Picked).ToList(),
            legendA,
            legendB,
            _dashChannel == "all" ? Blue : GroupColor(_dashChannel),
            Slate);

        // Clicking a channel bar maps its label back to a queue group and opens the queue filtered
        // to that group.
        WarehouseChartRenderer.RenderRankBars(
            ChartChannels,
            _dash.Charts.Channels.Select(c => c.Label).ToList(),
            _dash.Charts.Channels.Select(c => c.Value).ToList(),
            null,
            Blue,
            "order",
            label =>
            {
                // Only the exact labels Offline, Shopee and TikTok Shop are recognised,
                // case-sensitively; any other label falls back to all.
                _group = label switch
                {
                    "Offline" => "offline",
                    "Shopee" => "shopee",
                    "TikTok Shop" => "tiktok",
                    _ => "all"
                };
                OpenShipping(history: false);
            });

        // Courier bars ignore which bar was clicked and open the history list without changing the
        // group filter.
        WarehouseChartRenderer.RenderRankBars(
            ChartCouriers,
            _dash.Charts.Couriers.Select(c => c.Label).ToList(),
            _dash.Charts.Couriers.Select(c => c.Value).ToList(),
            null,
            Slate,
            "order",
            _ => OpenShipping(history: true));
    }

    /// <summary>
    /// A resize redraws the charts from the cached response without refetching.
    /// </summary>
    private void OnChartCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        RenderCharts();
    }

    /// <summary>
    /// The button's Tag holds the day count as text; a non-numeric tag, or the range already shown,
    /// is ignored.
    /// </summary>
    private async void OnChartRangeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn ||
            btn.Tag is not string tag ||
            !int.TryParse(tag, out var days) ||
            days == _chartDays)
        {
            return;
        }

        _chartDays = days;
        // Only 7, 14 and 30 have buttons; any other parsed value would be stored but leave no
        // button highlighted.
        foreach (var (b, d) in new[] { (BtnRange7, 7), (BtnRange14, 14), (BtnRange30, 30) })
        {
            b.Style = d == days ? (Style)FindResource("ShPrimaryBtn") : (Style)FindResource("ShGhostBtn");
        }

        await ReloadAsync();
    }

    private void OnOpenShippingClick(object sender, RoutedEventArgs e) => OpenShipping(history: false);

    /// <summary>
    /// Switches to the shipping panel in queue or history mode; the detail pane is cleared before
    /// reloading so that a selection from the other list is not kept.
    /// </summary>
    private void OpenShipping(bool history)
    {
        _showDashboard = false;
        _historyMode = history;
        ApplyPanel();
        ApplyTabStyles();
        ClearDetail();
        // The reload is not awaited; if a dashboard load is still running, it is deferred through
        // _reloadPending.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Tab button styles and list visibility follow _historyMode, and only one of the two lists is
    /// visible.
    /// </summary>
    private void ApplyTabStyles()
    {
        BtnQueue.Style = (Style)FindResource(_historyMode ? "ShGhostBtn" : "ShPrimaryBtn");
        BtnHistory.Style = (Style)FindResource(_historyMode ? "ShPrimaryBtn" : "ShGhostBtn");
        QueueList.Visibility = _historyMode ? Visibility.Collapsed : Visibility.Visible;
        HistoryList.Visibility = _historyMode ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Clicking the active tab returns early; otherwise the mode flips, the detail is cleared and
    /// the matching list is fetched.
    /// </summary>
    private void OnTabQueueClick(object sender, RoutedEventArgs e)
    {
        if (!_historyMode)
        {
            return;
        }

        _historyMode = false;
        ApplyTabStyles();
        ClearDetail();
        _ = ReloadAsync();
    }

    private void OnTabHistoryClick(object sender, RoutedEventArgs e)
    {
        if (_historyMode)
        {
            return;
        }

        _historyMode = true;
        ApplyTabStyles();
        ClearDetail();
        _ = ReloadAsync();
    }

    private void OnReloadClick(object sender, RoutedEventArgs e) => _ = ReloadAsync();

    /// <summary>
    /// Group tabs filter the cached list without fetching; the detail is cleared because the
    /// selected row may be filtered out.
    /// </summary>
    private void OnGroupTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn ||
            btn.Tag is not string key ||
            _group == key)
        {
            return;
        }

        _group = key;
        ClearDetail();
        ApplyFilter();
    }

    /// <summary>
    /// A null ship group counts as offline and the comparison ignores case; the group all matches
    /// every row.
    /// </summary>
    private static bool InGroup(string shipGroup, string group) =>
        group == "all" || string.Equals(shipGroup ?? "offline", group, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tab counts cover the whole cached list before group and search filters, so they do not
    /// shrink while the user types.
    /// </summary>
    private void UpdateGroupTabs(IEnumerable<string> groups)
    {
        // Nulls count as offline here too, and the counts below use exact lowercase matches.
        var list = groups.Select(g => g ?? "offline").ToList();
        BtnGrpAll.Content = $"Semua ({list.Count})";
        BtnGrpOffline.Content = $"Offline ({list.Count(g => g == "offline")})";
        BtnGrpShopee.Content = $"Shopee ({list.Count(g => g == "shopee")})";
        BtnGrpTiktok.Content = $"TikTok ({list.Count(g => g == "tiktok")})";
        foreach (var (btn, key) in new[]
                 {
                     (BtnGrpAll, "all"),
                     (BtnGrpOffline, "offline"),
                     (BtnGrpShopee, "shopee"),
                     (BtnGrpTiktok, "tiktok")
                 })
        {
            btn.Style = key == _group ? (Style)FindResource("ShPrimaryBtn") : (Style)FindResource("ShGhostBtn");
        }

        // The offline hint depends on the tab: the history text says what was done, the queue text
        // what must be done.
        GroupHint.Text = _group switch
        {
            "offline" => _historyMode
                ? "Dikirim sendiri lewat kurir / ekspedisi"
                : "Kita yang serahkan ke kurir / ekspedisi dan isi resi",
            "shopee" => "Shopee: paket diantar sendiri ke gudang Shopee",
            "tiktok" => "TikTok Shop: paket dijemput kurir di toko",
            _ => "Shopee diantar ke gudang, TikTok dijemput kurir, Offline kurir atau diantar sendiri"
        };
    }

    /// <summary>
    /// The IsLoaded check skips the TextChanged raised while the constructor installs the
    /// placeholder, and placeholder text is never used as a search term.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded || IsPlaceholder(SearchBox))
        {
            return;
        }

        ApplyFilter();
    }

    /// <summary>
    /// Null or empty fields never match; otherwise this is a case-insensitive substring test, so ab
    /// matches Abc.
    /// </summary>
    private static bool Hit(string? value, string term) =>
        !string.IsNullOrEmpty(value) &&
        value.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Filters the cached list for the current tab by group, then by search term across invoice,
    /// customer, tracking number, courier and salesperson, rebinds the list, and updates the counts
    /// and the empty message.
    /// </summary>
    private void ApplyFilter()
    {
        // Placeholder text counts as an empty term, which keeps every row of the group.
        var term = IsPlaceholder(SearchBox) ? string.Empty : SearchBox.Text.Trim();

        if (_historyMode)
        {
            UpdateGroupTabs(_history.Select(h => h.ShipGroup));
            var rows = _history.Where(h => InGroup(h.ShipGroup, _group))
                .Where(h => term.Length == 0
                    || Hit(h.InvoiceNumber, term)
                    || Hit(h.Customer, term)
                    || Hit(h.TrackingNumber, term)
                    || Hit(h.Courier, term)
                    || Hit(h.SalesName, term))
                .ToList();
            // The selection is remembered by SaleId before rebinding and restored afterwards,
            // because the new row list drops the old selection; if that sale is filtered out,
            // nothing is selected.
            var histSel = (HistoryList.SelectedItem as ShippingHistoryItem)?.SaleId;
            HistoryList.ItemsSource = rows;
            if (histSel is int hid)
            {
                HistoryList.SelectedItem = rows.FirstOrDefault(r => r.SaleId == hid);
            }

            // Example: 4 history rows in the tiktok group read 4 sudah dijemput.
            CountText.Text = _group switch
            {
                "shopee" => $"{rows.Count} sudah diantar",
                "tiktok" => $"{rows.Count} sudah dijemput",
                _ => $"{rows.Count} sudah dikirim"
            };
            // An empty result shows a no-match message when a term is typed and a no-data message
            // otherwise.
            if (rows.Count == 0)
            {
                ShowListEmpty(term.Length > 0 ? "Tidak ada yang cocok" : "Belum ada riwayat pengiriman",
                    term.Length > 0 ? "Coba kata kunci lain." : "Order yang sudah dikirim muncul di sini.");
            }
            else
            {
                ListEmpty.Visibility = Visibility.Collapsed;
            }

            return;
        }

        UpdateGroupTabs(_queue.Select(q => q.ShipGroup));
        var queueRows = _queue.Where(q => InGroup(q.ShipGroup, _group))
            .Where(q => term.Length == 0
                || Hit(q.InvoiceNumber, term)
                || Hit(q.Customer, term)
                || Hit(q.TrackingNumber, term)
                || Hit(q.Courier, term)
                || Hit(q.SalesName, term))
            .ToList();
        var qSel = (QueueList.SelectedItem as LogisticsSaleItem)?.SaleId;
        QueueList.ItemsSource = queueRows;
        if (qSel is int qid)
        {
            QueueList.SelectedItem = queueRows.FirstOrDefault(r => r.SaleId == qid);
        }

        // Counted over the filtered rows. Example: 5 shopee rows with 2 lacking tracking read 5
        // menunggu diantar, 2 belum ada resi; with none lacking, the second part is left off.
        var noTracking = queueRows.Count(i => !i.HasTracking);
        CountText.Text = noTracking > 0
            ? $"{queueRows.Count} {_group switch { "shopee" => "menunggu diantar", "tiktok" => "menunggu dijemput", _ => "siap diproses" }}, {noTracking} belum ada resi"
            : $"{queueRows.Count} {_group switch { "shopee" => "menunggu diantar", "tiktok" => "menunggu dijemput", _ => "siap diproses" }}";
        if (queueRows.Count == 0)
        {
            ShowListEmpty(term.Length > 0 ? "Tidak ada yang cocok" : "Belum ada order untuk dikirim",
                term.Length > 0 ? "Coba kata kunci lain." : "Order muncul di sini setelah picking gudang selesai.");
        }
        else
        {
            ListEmpty.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowListEmpty(string title, string hint)
    {
        ListEmptyText.Text = title;
        ListEmptyHint.Text = hint;
        ListEmpty.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Incrementing the token discards any detail fetch still in flight, so it cannot repaint the
    /// pane after it was cleared.
    /// </summary>
    private void ClearDetail()
    {
        _detailToken++;
        DetailTitle.Text = "Pilih order";
        DetailMeta.Text = string.Empty;
        DetailChips.Children.Clear();
        DetailBody.Children.Clear();
        DetailScroll.Visibility = Visibility.Collapsed;
        DetailEmpty.Visibility = Visibility.Visible;
        ActionBar.Visibility = Visibility.Collapsed;
        ActionButtons.Children.Clear();
    }

    /// <summary>
    /// A selection that becomes null, as happens while the list is rebound, leaves the current
    /// detail in place instead of clearing it.
    /// </summary>
    private async void OnQueueSelected(object sender, SelectionChangedEventArgs e)
    {
        if (QueueList.SelectedItem is not LogisticsSaleItem item)
        {
            return;
        }

        // shipped false means the row came from the queue; BuildDetail can still treat the sale as
        // shipped from its status.
        await ShowDetailAsync(item.SaleId, item.InvoiceNumber, item.CustomerLabel, shipped: false);
    }

    private async void OnHistorySelected(object sender, SelectionChangedEventArgs e)
    {
        if (HistoryList.SelectedItem is not ShippingHistoryItem item)
        {
            return;
        }

        // History rows are passed as shipped, so BuildDetail renders them as done whatever the
        // sale's status says.
        await ShowDetailAsync(item.SaleId, item.InvoiceNumber, item.CustomerLabel, shipped: true);
    }

    /// <summary>
    /// Shows the row's invoice and customer at once with a loading note, then fetches the sale's
    /// work data and hands it to BuildDetail.
    /// </summary>
    private async Task ShowDetailAsync(int saleId, string? invoice, string? customer, bool shipped)
    {
        // The token is taken before awaiting; if another selection or ClearDetail runs meanwhile,
        // the counter moves on and this response is dropped.
        var token = ++_detailToken;

        // Without an invoice number the title falls back to the sale id, for example #42.
        DetailTitle.Text = invoice ?? $"#{saleId}";
        DetailMeta.Text = customer;
        DetailChips.Children.Clear();
        DetailBody.Children.Clear();
        ActionButtons.Children.Clear();
        ActionStatus.Text = string.Empty;
        DetailEmpty.Visibility = Visibility.Collapsed;
        DetailScroll.Visibility = Visibility.Visible;
        DetailBody.Children.Add(Muted("Memuat detail…"));

        ShippingWorkResponse work;
        try
        {
            work = await App.Api.GetShippingWorkAsync(saleId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The error message replaces the loading note only if this request is still current.
            if (token == _detailToken)
            {
                DetailBody.Children.Clear();
                DetailBody.Children.Add(Muted(ex.Message));
            }

            return;
        }

        if (token != _detailToken)
        {
            return;
        }

        BuildDetail(work, shipped);
    }

    /// <summary>
    /// Rebuilds the chips, progress steps, notes, courier booking card, resi and courier form, and
    /// action buttons for one sale; handlers that receive fresh work data call it again.
    /// </summary>
    private void BuildDetail(ShippingWorkResponse work, bool shipped)
    {
        var sale = work.Sale;
        var prefill = work.Prefill;
        // The sale counts as shipped if the caller says so or if its status is shipped in any
        // letter case.
        var isShipped = shipped || string.Equals(sale.ShippingStatus, "shipped", StringComparison.OrdinalIgnoreCase);
        var marketplace = string.Equals(sale.FulfillmentType, "marketplace", StringComparison.OrdinalIgnoreCase);
        // A blank ShipGroup is derived from FulfillmentType: marketplace gives marketplace,
        // anything else gives offline. Every group except offline is handled as courier pickup,
        // and only shopee as self drop at the warehouse, so marketplace behaves like tiktok under
        // the name Marketplace.
        var shipGroup = string.IsNullOrWhiteSpace(sale.ShipGroup)
            ? (marketplace ? "marketplace" : "offline")
            : sale.ShipGroup!;
        var pickup = shipGroup != "offline";
        var selfDrop = shipGroup == "shopee";
        var groupName = shipGroup switch
        {
            "shopee" => "Shopee",
            "tiktok" => "TikTok Shop",
            "marketplace" => "Marketplace",
            _ => "Offline"
        };

        // Server data overrides the title and customer passed in from the list row.
        DetailTitle.Text = sale.InvoiceNumber ?? DetailTitle.Text;
        DetailMeta.Text = string.IsNullOrWhiteSpace(sale.Customer) ? "Tanpa nama pelanggan" : sale.Customer;

        DetailChips.Children.Clear();
        DetailChips.Children.Add(Chip(
            isShipped
                ? (selfDrop ? "Sudah diantar" : pickup ? "Sudah dijemput" : "Sudah dikirim")
                : (selfDrop ? "Menunggu diantar" : pickup ? "Menunggu dijemput" : "Siap kirim"),
            isShipped ? Color.FromRgb(0x16, 0x65, 0x34) : Color.FromRgb(0x03, 0x69, 0xA1),
            isShipped ? Color.FromRgb(0xDC, 0xFC, 0xE7) : Color.FromRgb(0xE0, 0xF2, 0xFE)));
        DetailChips.Children.Add(Chip(
            selfDrop ? "Shopee, antar ke gudang" : pickup ? groupName + ", dijemput kurir" : "Offline",
            Color.FromRgb(0x47, 0x55, 0x69),
            Color.FromRgb(0xF1, 0xF5, 0xF9)));

        var panel = DetailBody;
        panel.Children.Clear();

        // A resi counts as present if either the prefilled value or the sale's stored number is
        // non-blank.
        var hasTracking = !string.IsNullOrWhiteSpace(prefill.Tracking) || !string.IsNullOrWhiteSpace(sale.TrackingNumber);
        // Three steps joined by dashes: warehouse ready, resi filled, handed over; each one shows
        // a tick when its condition holds.
        var steps = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        steps.Children.Add(Step("Gudang siap", work.WarehouseReady));
        steps.Children.Add(StepDash());
        steps.Children.Add(Step(pickup ? "Resi marketplace" : "Resi terisi", hasTracking));
        steps.Children.Add(StepDash());
        steps.Children.Add(Step(selfDrop ? "Diantar ke gudang" : pickup ? "Dijemput kurir" : "Dikirim", isShipped));
        panel.Children.Add(steps);

        // Handover instructions appear only for pickup groups that are still waiting.
        if (pickup && !isShipped)
        {
            panel.Children.Add(Note(selfDrop
                ? "Shopee: paket diantar sendiri ke gudang / drop point Shopee. Pastikan paket sudah dipacking dan label resi tertempel, lalu tandai setelah paket diserahkan."
                : groupName + ": kurir menjemput paket langsung ke toko. Pastikan paket sudah dipacking dan label resi tertempel, lalu tandai setelah kurir mengambilnya."));
        }

        if (!work.WarehouseReady && !isShipped)
        {
            panel.Children.Add(Note("Gudang belum menyelesaikan picking untuk order ini."));
        }

        var bite = work.Biteship;

        // Pickup groups get at most a label card; the Biteship branches below are reached only for
        // offline sales.
        if (pickup)
        {
            // The label card needs a label URL and a sale that is not yet shipped.
            if (!string.IsNullOrWhiteSpace(prefill.LabelUrl) && !isShipped)
            {
                var labelBody = new StackPanel();
                labelBody.Children.Add(CardTitle("Label resi"));
                labelBody.Children.Add(Muted(selfDrop ? "Cetak label dan tempel di paket sebelum diantar." : "Cetak label dan tempel di paket sebelum kurir datang."));
                var labelBtn = GhostButton("Buka label");
                labelBtn.Margin = new Thickness(0, 10, 0, 0);
                labelBtn.HorizontalAlignment = HorizontalAlignment.Left;
                // The handler captures prefill, so it opens the label URL from this response.
                labelBtn.Click += (_, _) => OpenUrl(prefill.LabelUrl);
                labelBody.Children.Add(labelBtn);
                panel.Children.Add(Card(labelBody));
            }
        }
        else if (bite.Booked)
        {
            // Booking Biteship sudah ada: selalu tampilkan statusnya.
            var bookBody = new StackPanel();
            bookBody.Children.Add(CardTitle("Kurir Biteship"));
            bookBody.Children.Add(new TextBlock
            {
                Text = (bite.StatusLabel ?? bite.Status ?? "Dipesan") +
                       (string.IsNullOrWhiteSpace(bite.TrackingNumber) ? string.Empty : $", resi {bite.TrackingNumber}"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Slate),
                TextWrapping = TextWrapping.Wrap
            });
            var bookRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var refreshBtn = GhostButton("Perbarui status");
            // Refresh asks the API for the current Biteship status and rebuilds the pane from the
            // result, keeping the shipped flag of the original selection.
            refreshBtn.Click += async (_, _) =>
            {
                await RunAsync(refreshBtn, async () =>
                {
                    var refreshed = await App.Api.RefreshBiteshipAsync(work.Sale.Id, CancellationToken.None);
                    BuildDetail(refreshed, shipped: shipped);
                });
            };
            bookRow.Children.Add(refreshBtn);
            if (!string.IsNullOrWhiteSpace(bite.Link))
            {
                var linkBtn = GhostButton("Buka tautan lacak");
                linkBtn.Margin = new Thickness(8, 0, 0, 0);
                linkBtn.Click += (_, _) => OpenUrl(bite.Link);
                bookRow.Children.Add(linkBtn);
            }

            bookBody.Children.Add(bookRow);
            panel.Children.Add(Card(bookBody));
        }
        else if (bite.CanBook && !isShipped)
        {
            // Booking is offered only when the API allows it and the sale is not shipped; failing
            // that, a non-blank Reason from the API is shown as a note.
            var bookBody = new StackPanel();
            bookBody.Children.Add(CardTitle("Kurir Biteship"));
            bookBody.Children.Add(Muted("Pesan kurir lewat Biteship, resi terisi otomatis."));
            var bookBtn = GhostButton("Pesan kurir Biteship");
            bookBtn.Margin = new Thickness(0, 10, 0, 0);
            bookBtn.HorizontalAlignment = HorizontalAlignment.Left;
            bookBtn.Click += async (_, _) =>
            {
                await RunAsync(bookBtn, async () =>
                {
                    // The returned work data may not have a tracking number yet, and in that case
                    // the message says the resi will follow.
                    var booked = await App.Api.BookBiteshipAsync(work.Sale.Id, CancellationToken.None);
                    var stillEmpty = string.IsNullOrWhiteSpace(booked.Biteship.TrackingNumber);
                    ToastText(stillEmpty ? "Kurir dipesan. Resi menyusul." : $"Kurir dipesan. Resi: {booked.Biteship.TrackingNumber}");
                    BuildDetail(booked, shipped: shipped);
                });
            };
            bookBody.Children.Add(bookBtn);
            panel.Children.Add(Card(bookBody));
        }
        else if (!string.IsNullOrWhiteSpace(bite.Reason) && !isShipped)
        {
            panel.Children.Add(Note(bite.Reason));
        }

        // Both boxes become read-only once the sale is shipped; StyledBox reads IsReadOnly for the
        // background, so it must be set before styling, as it is here.
        var courierBox = new TextBox { Text = prefill.Courier, IsReadOnly = isShipped };
        var trackingBox = new TextBox { Text = prefill.Tracking, IsReadOnly = isShipped };
        var editable = new StackPanel();
        editable.Children.Add(CardTitle(isShipped ? (selfDrop ? "Data pengantaran" : pickup ? "Data penjemputan" : "Data pengiriman") : (selfDrop ? "Serah terima di gudang Shopee" : pickup ? "Serah terima ke kurir penjemput" : "Serah ke kurir")));
        editable.Children.Add(FieldLabel(pickup ? "No. resi marketplace" : "No. resi"));
        editable.Children.Add(StyledBox(trackingBox));
        editable.Children.Add(FieldLabel(selfDrop ? "Layanan / kurir Shopee" : pickup ? "Kurir penjemput" : "Kurir / ekspedisi"));
        editable.Children.Add(StyledBox(courierBox));
        // The label check is visible only for marketplace fulfilment, disabled once the sale is
        // shipped, and starts from the sale's stored flag.
        var labelVerify = new CheckBox
        {
            Content = selfDrop
                ? "Label / resi sudah dicek dan paket siap diantar"
                : pickup ? "Label / resi sudah dicek dan paket siap dijemput" : "Label / resi marketplace sudah diverifikasi",
            IsChecked = sale.LabelVerified,
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = new SolidColorBrush(Slate),
            FontSize = 12,
            IsEnabled = !isShipped,
            Visibility = marketplace ? Visibility.Visible : Visibility.Collapsed
        };
        editable.Children.Add(labelVerify);
        // Captured so that unchecking self delivery restores the prefilled courier, not whatever
        // the user typed before checking it.
        var courierBaseline = prefill.Courier;
        // Self delivery is offered only for unshipped offline sales; checking it writes a fixed
        // courier text and locks both boxes.
        var selfDeliver = new CheckBox
        {
            Content = "Diantar sendiri (sekalian antar paket Shopee), tanpa resi",
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = new SolidColorBrush(Slate),
            FontSize = 12,
            Visibility = pickup || isShipped ? Visibility.Collapsed : Visibility.Visible
        };
        selfDeliver.Checked += (_, _) =>
        {
            courierBox.Text = "Diantar sendiri";
            trackingBox.IsEnabled = false;
            courierBox.IsEnabled = false;
        };
        selfDeliver.Unchecked += (_, _) =>
        {
            courierBox.Text = courierBaseline;
            trackingBox.IsEnabled = true;
            courierBox.IsEnabled = true;
        };
        editable.Children.Add(selfDeliver);
        panel.Children.Add(Card(editable));
        // The action bar is shown for every sale that loads, shipped or not; its text and buttons
        // depend on that state.
        ActionBar.Visibility = Visibility.Visible;

        var isDone = isShipped;
        ActionButtons.Children.Clear();
        ActionStatus.Text = isDone
            ? (selfDrop ? "Paket ini sudah diantar ke gudang Shopee." : pickup ? "Paket ini sudah dijemput kurir." : "Order ini sudah dikirim.")
            : (selfDrop ? "Tandai setelah paket diserahkan di gudang Shopee." : pickup ? "Tandai setelah kurir TikTok mengambil paket." : "Isi resi dan kurir, atau centang diantar sendiri.");

        // The WhatsApp resend is offered only for shipped offline sales that have a resi.
        if (hasTracking && isDone && !pickup)
        {
            var resend = GhostButton("Kirim ulang WA");
            resend.Height = 40;
            resend.Click += async (_, _) =>
            {
                await RunAsync(resend, async () =>
                {
                    await App.Api.ResendShippingWhatsAppAsync(work.Sale.Id, CancellationToken.None);
                    ToastText("WA tracking dikirim ulang.");
                });
            };
            ActionButtons.Children.Add(resend);
        }

        // The dispatch button exists only while the sale is not shipped, and its handler checks
        // the form before calling the API.
        if (!isDone)
        {
            var dispatch = new Button
            {
                Content = selfDrop ? "Tandai sudah diantar ke gudang" : pickup ? "Tandai sudah dijemput kurir" : "Kirim ke kurir",
                Style = (Style)FindResource("ShGreenBtn"),
                MinWidth = pickup ? 230 : 150
            };
            dispatch.Click += async (_, _) =>
            {
                // For pickup a blank courier is filled with a default, for example Kurir TikTok
                // Shop, so the user only has to supply the resi.
                if (pickup && string.IsNullOrWhiteSpace(courierBox.Text))
                {
                    courierBox.Text = selfDrop ? "Diantar sendiri ke gudang Shopee" : "Kurir " + groupName;
                }

                // Pickup requires the label check; the red status text says why nothing was sent.
                if (pickup && labelVerify.IsChecked != true)
                {
                    ActionStatus.Text = selfDrop ? "Centang dulu: label / resi sudah dicek dan paket siap diantar." : "Centang dulu: label / resi sudah dicek dan paket siap dijemput.";
                    ActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                    return;
                }

                // Self delivery applies only to offline sales with the box ticked, and it skips
                // the resi and courier check.
                var selfDelivery = !pickup && selfDeliver.IsChecked == true;
                if (!selfDelivery && (string.IsNullOrWhiteSpace(trackingBox.Text) || string.IsNullOrWhiteSpace(courierBox.Text)))
                {
                    ActionStatus.Text = pickup ? "No. resi marketplace wajib diisi." : "No. resi dan kurir wajib diisi.";
                    ActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                    return;
                }

                // Values are trimmed before sending; on success the pane is cleared and the queue
                // is fetched again directly.
                await RunAsync(dispatch, async () =>
                {
                    await App.Api.DispatchShippingAsync(
                        saleId: work.Sale.Id,
                        tracking: trackingBox.Text.Trim(),
                        courier: courierBox.Text.Trim(),
                        labelVerified: labelVerify.IsChecked == true,
                        selfDelivery: selfDelivery,
                        cancellationToken: CancellationToken.None);
                    ClearDetail();
                    await LoadQueueAsync();
                    // The status text is cleared after the refetch so the hidden action bar keeps
                    // no stale message.
                    ActionStatus.Text = string.Empty;
                });
            };
            ActionButtons.Children.Add(dispatch);
        }
    }

    /// <summary>
    /// Wraps one button's API work: the button is disabled meanwhile and the status turns grey; any
    /// exception is shown in red in the action bar instead of propagating, and the button is
    /// re-enabled even on failure.
    /// </summary>
    private async Task RunAsync(Button button, Func<Task> action)
    {
        button.IsEnabled = false;
        ActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ActionStatus.Text = ex.Message;
            ActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
            // The bar is made visible again so the error can be seen even if the action hid it, as
            // ClearDetail does after a dispatch.
            ActionBar.Visibility = Visibility.Visible;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Success messages reuse the action status line, in green.
    /// </summary>
    private void ToastText(string message)
    {
        ActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0x65, 0x34));
        ActionStatus.Text = message;
    }

    /// <summary>
    /// Opens the address through the system shell; any failure to start is swallowed with no
    /// message.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Bound by the dashboard group cards; Accent carries the channel colour and Frame the border
    /// that marks the selected card.
    /// </summary>
    private sealed record GroupCardVm(string Key, string Label, string Mode, string WaitingLabel,
        string WaitingCaption, string NoTrackingText, bool NoTrackingAlert, string ShippedText,
        Brush Accent, Brush Frame);

    // ---------------------------------------------------------------
    // Construction helpers
    // ---------------------------------------------------------------

    private static Border Card(UIElement child) => new()
    {
        Background = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(16, 14, 16, 14),
        Margin = new Thickness(0, 0, 0, 12),
        Child = child
    };

    private static TextBlock CardTitle(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
        Margin = new Thickness(0, 0, 0, 10)
    };

    private static TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
        Margin = new Thickness(0, 8, 0, 4)
    };

    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
        TextWrapping = TextWrapping.Wrap
    };

    private static Border Note(string text) => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(12, 9, 12, 9),
        Margin = new Thickness(0, 0, 0, 12),
        Child = Muted(text)
    };

    private static Border Chip(string text, Color fg, Color bg) => new()
    {
        Background = new SolidColorBrush(bg),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(9, 3, 9, 3),
        Margin = new Thickness(6, 0, 0, 0),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(fg)
        }
    };

    /// <summary>
    /// A progress step: a 20 by 20 square holding a tick on green when done or a grey dot
    /// otherwise, followed by its label.
    /// </summary>
    private static UIElement Step(string text, bool done)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(done ? Color.FromRgb(0x16, 0xA3, 0x4A) : Color.FromRgb(0xE2, 0xE8, 0xF0)),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock
            {
                Text = done ? "✓" : "•",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = done ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(done ? Color.FromRgb(0x0F, 0x17, 0x2A) : Color.FromRgb(0x94, 0xA3, 0xB8)),
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    private static UIElement StepDash() => new Border
    {
        Width = 28,
        Height = 1,
        Background = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
        Margin = new Thickness(10, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// An instance method because FindResource looks the style up through this control's resources.
    /// </summary>
    private Button GhostButton(string text) => new()
    {
        Content = text,
        Style = (Style)FindResource("ShGhostBtn")
    };

    /// <summary>
    /// Styles the box in place and returns it so it can be added inline; a read-only box gets a
    /// pale background.
    /// </summary>
    private static TextBox StyledBox(TextBox box)
    {
        box.Height = 38;
        box.Padding = new Thickness(10, 0, 10, 0);
        box.FontSize = 13;
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        box.Background = box.IsReadOnly ? new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)) : Brushes.White;
        return box;
    }

    /// <summary>
    /// Imitates a hint: the hint text sits in Text in grey, is cleared on focus, and comes back
    /// when focus leaves an empty or whitespace-only box. Tag keeps the hint for IsPlaceholder.
    /// </summary>
    private static void SetPlaceholder(TextBox box, string placeholder)
    {
        var hint = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));
        var ink = new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27));

        box.Tag = placeholder;
        box.Text = placeholder;
        box.Foreground = hint;
        box.GotFocus += (_, _) =>
        {
            // Only the exact hint is cleared, so real input survives refocusing.
            if (Equals(box.Text, placeholder))
            {
                box.Text = string.Empty;
                box.Foreground = ink;
            }
        };
        box.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(box.Text))
            {
                box.Text = placeholder;
                box.Foreground = hint;
            }
        };
    }

    /// <summary>
    /// Ordinal comparison with the stored hint; typed text identical to the hint is treated as
    /// empty too.
    /// </summary>
    private static bool IsPlaceholder(TextBox box) =>
        string.Equals(box.Text, box.Tag as string, StringComparison.Ordinal);
}
