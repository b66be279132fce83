/*
 * Drives a warehouse user control that switches between dashboard, picking queue, picking history,
 * marketplace orders, stock control and receiving panels. The starting panel comes from the
 * navigation item, and later switches come from tab and card clicks. Each mode change collapses
 * the other panels and reloads that mode's data from App.Api; stock control and receiving are
 * hosted views created on first use. Picking and history share one date preset and one sales
 * filter across two identical date bars: the queue is filtered locally, while history is filtered
 * by date on the server. Opening an invoice swaps in a work panel where scans and reports go to
 * the API and the returned pick state is rebound. Marketplace mode lists orders per channel, keeps
 * sync notifications, records warehouse preparation and draws a rack floor plan that highlights
 * the selected order's rack codes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Bravatix.Native.Views.Controls;

namespace Bravatix.Native.Views;

public partial class WarehouseModuleView : UserControl
{
    /// <summary>
    /// Indonesian culture, used to parse the yyyy-MM-dd group keys and to format day and month
    /// names in the date group headers.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Latest picking queue rows from the server. The dashboard mini list and the picking filters
    /// both read this list, and each load replaces it as a whole.
    /// </summary>
    private List<LogisticsSaleItem> _queueItems = new();
    /// <summary>
    /// History rows for the active date range, fetched by LoadHistoryAsync and then filtered
    /// locally by search text and sales name.
    /// </summary>
    private List<WarehouseHistoryItem> _historyItems = new();
    private List<WarehouseMarketplaceOrder> _marketplaceOrders = new();
    /// <summary>
    /// Mockup images of the selected work line, paged through with _mockupIndex.
    /// </summary>
    private List<PosCatalogViewImage> _mockupViews = new();
    /// <summary>
    /// Current panel. The constructor sets it from the nav item; after that SwitchModeAsync and the
    /// picking/history tab handlers change it.
    /// </summary>
    private WarehouseViewMode _mode;
    private int _shopeeCount;
    private int _tiktokCount;
    /// <summary>
    /// Marketplace channel sent to the API, either "shopee" or "tiktok". It starts as Shopee, and
    /// the constructor changes it only when the nav tab names one of the two.
    /// </summary>
    private string _marketplaceSource = "shopee";
    /// <summary>
    /// Sale and pick state of the invoice open in the work panel. Each scan, damage report or
    /// wrong-item report replaces it, and BindWorkPanel then rebinds the panel.
    /// </summary>
    private WarehouseWorkResponse? _work;
    private WarehousePickLineItem? _selectedLine;
    /// <summary>
    /// True when the work panel must not accept scans. BindWorkPanel recomputes it from the
    /// opened-as-history flag and from the pick's open state, status and pending count.
    /// </summary>
    private bool _workReadOnly;
    /// <summary>
    /// Records that the work panel was opened from history. This keeps the panel read-only through
    /// later rebinds and makes the read-only banner show.
    /// </summary>
    private bool _workOpenedAsHistory;
    private int _mockupIndex;
    /// <summary>
    /// Cancels a mockup image load when the selected line or the image index changes.
    /// </summary>
    private CancellationTokenSource? _mockupCts;
    /// <summary>
    /// Cancels the previous order's thumbnail downloads when another order is selected.
    /// </summary>
    private CancellationTokenSource? _marketplaceThumbCts;
    /// <summary>
    /// Cached warehouse floor plan. It is loaded once and reused for every order unless
    /// EnsureMarketplacePickMapAsync is called with force.
    /// </summary>
    private WarehouseMapResponse? _pickMap;
    private CancellationTokenSource? _pickMapCts;
    /// <summary>
    /// Guards the refresh handler so a second sync cannot start while one is still running.
    /// </summary>
    private bool _whMpRefreshing;
    /// <summary>
    /// Set while code assigns PickModuleSwitch.IsOn, so that OnPickModuleToggled ignores the change
    /// instead of calling the API again.
    /// </summary>
    private bool _suppressPickToggle;
    /// <summary>
    /// Normalized rack codes of the selected marketplace order, compared case-insensitively. They
    /// drive the rack highlighting, the summary text and the legend numbers.
    /// </summary>
    private HashSet<string> _pickFocusCodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sorted, comma-joined focus codes of the last full-screen render. When it matches the current
    /// codes, opening the full-screen view skips the redraw.
    /// </summary>
    private string _pickMapRenderedFocusKey = string.Empty;
    /// <summary>
    /// Marketplace notifications bound to the popup list, newest first, capped at 40 entries.
    /// </summary>
    private readonly ObservableCollection<MpNotifItem> _whNotifs = new();
    /// <summary>
    /// Hides the toast four seconds after the latest notification; each new notification restarts
    /// it.
    /// </summary>
    private readonly DispatcherTimer _whToastTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    // Dashboard charts
    private WarehouseChartsDto _charts = new();
    /// <summary>
    /// Number of trailing daily points shown in the dashboard daily chart. The 7/14/30 range
    /// buttons change it.
    /// </summary>
    private int _chartDays = 7;

    // Picking & Riwayat
    private List<LogisticsSaleItem> _chartSalesBase = new();
    /// <summary>
    /// Queue rows after the search, date and sales filters but before the status filter, so the
    /// status donut keeps both slices at their real size. _chartSalesBase is the mirror case: it
    /// skips the sales filter so the sales bars keep every name.
    /// </summary>
    private List<LogisticsSaleItem> _chartStatusBase = new();
    /// <summary>
    /// Status filter toggled from the donut. "belum" keeps unopened picks, "jalan" keeps opened
    /// ones, and null keeps both.
    /// </summary>
    private string? _queueStatusFilter;
    /// <summary>
    /// The two date bars (picking and history) built by BuildDateBar. Every filter change is
    /// mirrored to both, so they always show one shared state.
    /// </summary>
    private readonly List<DateBar> _dateBars = new();
    private const string AllSalesLabel = "Semua sales";
    /// <summary>
    /// Selected sales name, or null for all sales. Rows with a blank sales name match the literal
    /// "Tanpa sales" bucket.
    /// </summary>
    private string? _salesFilter;
    /// <summary>
    /// Set while code updates the combos, so their SelectionChanged handler does not apply the
    /// filter a second time.
    /// </summary>
    private bool _suppressSalesChange;
    /// <summary>
    /// Active date preset key: all, hari, kemarin, minggu, bulan or custom. Only "all" turns the
    /// date range off.
    /// </summary>
    private string _dateKey = "all";
    /// <summary>
    /// Inclusive local date range, used by every preset except "all".
    /// </summary>
    private DateTime _dateFrom = DateTime.Today, _dateTo = DateTime.Today;

    // Warna grafik picking — biru & abu
    private static readonly Color ChartBlue = Color.FromRgb(2, 132, 199);
    private static readonly Color ChartSlate = Color.FromRgb(51, 65, 85);
    private static readonly Color ChartSlateLight = Color.FromRgb(148, 163, 184);
    private static readonly Color QueueBlue = Color.FromRgb(2, 132, 199);
    private static readonly Color QueueGray = Color.FromRgb(148, 163, 184);
    private static readonly Color QueueDim = Color.FromRgb(226, 232, 240);

    /// <summary>
    /// Shared brushes for the floor plan and legend. PickFocusFill is cloned before its opacity
    /// changes, so the legend swatch that uses the shared brush keeps its own look.
    /// </summary>
    private static readonly Brush PickFocusFill = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    private static readonly Brush PickFocusStroke = new SolidColorBrush(Color.FromRgb(21, 128, 61));
    private static readonly Brush PickDimFill = new SolidColorBrush(Color.FromArgb(0x59, 0xCB, 0xD5, 0xE1));
    private static readonly Brush PickDimStroke = new SolidColorBrush(Color.FromRgb(148, 163, 184));
    private static readonly Brush FloorFill = new SolidColorBrush(Color.FromRgb(248, 250, 252));
    private static readonly Brush FloorStroke = new SolidColorBrush(Color.FromRgb(203, 213, 225));

    private static readonly Color DateAccent = Color.FromRgb(2, 132, 199);
    private static readonly Color DateSlate = Color.FromRgb(71, 85, 105);
    private static readonly Color DateTrack = Color.FromRgb(241, 245, 249);
    private static readonly Color DateLine = Color.FromRgb(226, 232, 240);

    /// <summary>
    /// Holds the controls of one date bar so that SyncDateBars and the sales combo updates can
    /// reach both instances.
    /// </summary>
    private sealed class DateBar
    {
        public ModernDateRangePicker Picker { get; init; } = null!;
        public ComboBox SalesCombo { get; init; } = null!;
        public Border CustomHost { get; init; } = null!;
        /// <summary>
        /// Preset buttons keyed by preset key; SyncDateBars restyles them when the active key
        /// changes.
        /// </summary>
        public Dictionary<string, Button> Buttons { get; } = new();
    }

    /// <summary>
    /// The nav item's tab chooses the mode and, when it is shopee or tiktok, also the marketplace
    /// channel. Date bars and placeholders are built after InitializeComponent because they use
    /// named XAML elements and resources. Data loading waits for Loaded.
    /// </summary>
    public WarehouseModuleView(NavItem? navItem = null)
    {
        _mode = ResolveMode(navItem);
        var marketplaceTab = (navItem?.Tab ?? string.Empty).Trim().ToLowerInvariant();
        if (marketplaceTab is "shopee" or "tiktok")
        {
            _marketplaceSource = marketplaceTab;
        }
        InitializeComponent();
        // Bound once. Later inserts and removals reach the popup through ObservableCollection
        // change notifications.
        WhMpNotifList.ItemsSource = _whNotifs;
        _whToastTimer.Tick += (_, _) =>
        {
            _whToastTimer.Stop();
            WhMpToast.Visibility = Visibility.Collapsed;
        };
        // Builds one separate date bar instance per panel; each registers itself in _dateBars.
        PickDateHost.Content = BuildDateBar();
        HistDateHost.Content = BuildDateBar();
        ApplySearchPlaceholders();
        // WPF can raise Loaded again when the control is re-attached to the tree, and each time it
        // reloads the current mode.
        Loaded += OnLoadedAsync;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. For example, a route containing both
    /// "history" and "picking" yields History. Tab values are compared exactly, while routes and
    /// most labels use substring tests. A null item, or one with no match, falls back to the
    /// dashboard.
    /// </summary>
    private static WarehouseViewMode ResolveMode(NavItem? item)
    {
        var tab = (item?.Tab ?? string.Empty).Trim().ToLowerInvariant();
        var route = (item?.Route ?? string.Empty).Trim().ToLowerInvariant();
        var label = (item?.Label ?? string.Empty).Trim().ToLowerInvariant();

        if (tab == "receiving" || route.Contains("receiving") || label == "receiving")
        {
            return WarehouseViewMode.Receiving;
        }
        if (tab == "riwayat" || route.Contains("history") || label.Contains("riwayat"))
        {
            return WarehouseViewMode.History;
        }
        if (tab == "marketplace" || route.Contains("marketplace") || label.Contains("marketplace"))
        {
            return WarehouseViewMode.Marketplace;
        }
        if (tab == "picking" || route.Contains("picking") || label.Contains("picking"))
        {
            return WarehouseViewMode.Picking;
        }
        // Several tab keys and several route or label fragments all map to the stock control mode.
        if (tab is "stok" or "opname" or "mismatches" or "salah-baju"
            || route.Contains("mismatch") || route.Contains("opname")
            || label.Contains("stock control") || label.Contains("opname")
            || label.Contains("discrepancy") || label.Contains("salah baju"))
        {
            return WarehouseViewMode.StockControl;
        }

        return WarehouseViewMode.Dashboard;
    }

    /// <summary>
    /// Placeholders are stored as real Text values, so the search handlers must treat a box as
    /// empty while IsPlaceholder is true.
    /// </summary>
    private void ApplySearchPlaceholders()
    {
        SetPlaceholder(QueueSearchBox, "Cari no. invoice / nota, pelanggan, atau sales…");
        SetPlaceholder(HistorySearchBox, "Cari no. invoice / nota, pelanggan, atau sales…");
        SetPlaceholder(MarketplaceSearchBox, "Cari order ID, pembeli…");
        SetPlaceholder(WorkBarcodeBox, "Scan atau ketik barcode…");
    }

    /// <summary>
    /// Shows the hint as grey text. On focus it clears the hint to dark text, but only when the
    /// text still equals the hint. On blur it puts the hint back when the box holds only
    /// whitespace. The hint is also kept in Tag for IsPlaceholder, so text typed exactly equal to
    /// the hint counts as empty.
    /// </summary>
    private static void SetPlaceholder(TextBox box, string placeholder)
    {
        box.Text = placeholder;
        box.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        box.GotFocus += (_, _) =>
        {
            if (string.Equals(box.Text, placeholder, StringComparison.Ordinal))
            {
                box.Text = string.Empty;
                box.Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39));
            }
        };
        box.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(box.Text))
            {
                box.Text = placeholder;
                box.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            }
        };
        box.Tag = placeholder;
    }

    /// <summary>
    /// Compares the current text, ordinally, against the hint that SetPlaceholder stored in Tag.
    /// </summary>
    private static bool IsPlaceholder(TextBox box) =>
        string.Equals(box.Text, box.Tag as string, StringComparison.Ordinal);

    /// <summary>
    /// Event handlers must be async void. Each Load method reached from here catches its own
    /// exceptions and reports them.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        await SwitchModeAsync(_mode);
    }

    /// <summary>
    /// Shows only the current mode's panel and hides the work panel in every case, so leaving an
    /// opened invoice goes through here. The stock control and receiving hosts are created on first
    /// need; before that they are null and there is nothing to hide.
    /// </summary>
    private void ShowModePanel()
    {
        DashboardPanel.Visibility = _mode == WarehouseViewMode.Dashboard
            ? Visibility.Visible
            : Visibility.Collapsed;
        PickingPanel.Visibility = _mode == WarehouseViewMode.Picking
            ? Visibility.Visible
            : Visibility.Collapsed;
        HistoryPanel.Visibility = _mode == WarehouseViewMode.History
            ? Visibility.Visible
            : Visibility.Collapsed;
        MarketplacePanel.Visibility = _mode == WarehouseViewMode.Marketplace
            ? Visibility.Visible
            : Visibility.Collapsed;
        WorkPanel.Visibility = Visibility.Collapsed;
        if (_mode == WarehouseViewMode.StockControl)
        {
            EnsureStockControlHost();
            StockControlPanel!.Visibility = Visibility.Visible;
        }
        else if (StockControlPanel != null)
        {
            StockControlPanel.Visibility = Visibility.Collapsed;
        }

        if (_mode == WarehouseViewMode.Receiving)
        {
            EnsureReceivingHost();
            ReceivingPanel!.Visibility = Visibility.Visible;
        }
        else if (ReceivingPanel != null)
        {
            ReceivingPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Hosts created lazily; each stays null until the user first enters its mode.
    /// </summary>
    private Grid? StockControlPanel { get; set; }
    private Grid? ReceivingPanel { get; set; }

    /// <summary>
    /// Creates the receiving host once, wrapping the logistics view, and appends it to the
    /// control's root Grid so ShowModePanel can toggle it.
    /// </summary>
    private void EnsureReceivingHost()
    {
        if (ReceivingPanel != null)
        {
            return;
        }

        ReceivingPanel = new Grid
        {
            Visibility = Visibility.Collapsed,
        };
        ReceivingPanel.Children.Add(LogisticsAdminView.ForWarehouseReceiving());

        if (Content is Grid root)
        {
            root.Children.Add(ReceivingPanel);
        }
    }

    /// <summary>
    /// Same pattern as the receiving host, for the stock control view.
    /// </summary>
    private void EnsureStockControlHost()
    {
        if (StockControlPanel != null)
        {
            return;
        }

        StockControlPanel = new Grid
        {
            Visibility = Visibility.Collapsed,
        };
        StockControlPanel.Children.Add(LogisticsAdminView.ForWarehouseStockControl());

        if (Content is Grid root)
        {
            root.Children.Add(StockControlPanel);
        }
    }

    /// <summary>
    /// Draws all four dashboard charts from _charts. The daily chart takes only the last _chartDays
    /// points: with 30 points and the 7-day range, only the final 7 are drawn. The status, channel
    /// and picker charts use their full lists.
    /// </summary>
    private void RenderDashboardCharts()
    {
        var daily = _charts.Daily.TakeLast(_chartDays).ToList();
        WarehouseChartRenderer.RenderDaily(
            ChartDaily,
            daily.Select(d => d.Label).ToList(),
            daily.Select(d => d.Orders).ToList(),
            daily.Select(d => d.Picked).ToList(),
            "Order masuk",
            "Picking selesai",
            ChartBlue,
            ChartSlate);

        AccountingChartRenderer.RenderDonut(
            ChartStatus,
            _charts.Status.Select(s => s.Label).ToList(),
            _charts.Status.Select(s => s.Value).ToList(),
            asCurrency: false,
            centerCaption: "Total picking",
            colors: new[] { ChartSlateLight, ChartBlue, ChartSlate },
            showLegend: true);

        AccountingChartRenderer.RenderBars(
            ChartChannels,
            _charts.Channels.Select(c => c.Label).ToList(),
            _charts.Channels.Select(c => c.Value).ToList(),
            asCurrency: false,
            colors: [ChartBlue]);

        AccountingChartRenderer.RenderBars(
            ChartPickers,
            _charts.Pickers.Select(p => p.Name).ToList(),
            _charts.Pickers.Select(p => p.Value).ToList(),
            asCurrency: false,
            colors: [ChartSlate]);
    }

    /// <summary>
    /// Charts are drawn at the canvas's current size, so a resize redraws them. When there is no
    /// daily or status data, there is nothing to redraw.
    /// </summary>
    private void OnChartCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_charts.Daily.Count > 0 || _charts.Status.Count > 0)
        {
            RenderDashboardCharts();
        }
    }

    /// <summary>
    /// The button's Tag holds the day count as text; a missing or non-numeric Tag is ignored. Only
    /// the 7, 14 and 30 buttons are restyled, so any other number changes the range while leaving
    /// all three buttons inactive.
    /// </summary>
    private void OnChartRangeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !int.TryParse(tag, out var days))
        {
            return;
        }

        _chartDays = days;
        SetRangeButton(BtnRange7, days == 7);
        SetRangeButton(BtnRange14, days == 14);
        SetRangeButton(BtnRange30, days == 30);
        RenderDashboardCharts();
    }

    /// <summary>
    /// Swaps between two named style resources. FindResource throws if either key cannot be found
    /// in the resource tree.
    /// </summary>
    private void SetRangeButton(Button button, bool active)
    {
        button.Style = (Style)FindResource(active ? "WhWorkPrimaryBtn" : "WhWorkGhostBtn");
    }

    private async void OnDashChartOpenPicking(object sender, MouseButtonEventArgs e)
    {
        await SwitchModeAsync(WarehouseViewMode.Picking);
    }

    /// <summary>
    /// Sets the mode before ShowModePanel so the right panel is visible while data loads. Unlike
    /// the tab handlers, it reloads even when the mode has not changed.
    /// </summary>
    private async Task SwitchModeAsync(WarehouseViewMode mode)
    {
        _mode = mode;
        ShowModePanel();
        await ReloadCurrentModeAsync();
    }

    private async void OnDashOpenPickingClick(object sender, RoutedEventArgs e)
    {
        await SwitchModeAsync(WarehouseViewMode.Picking);
    }

    private async void OnDashStockControlClick(object sender, RoutedEventArgs e)
    {
        await SwitchModeAsync(WarehouseViewMode.StockControl);
    }

    /// <summary>
    /// Stat cards carry their key in Tag. The two queue keys open picking, wrong_item_open opens
    /// stock control, and any other key does nothing.
    /// </summary>
    private async void OnDashStatCardClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string key })
        {
            return;
        }

        switch (key)
        {
            case "pick_queue":
            case "open_picks":
                await SwitchModeAsync(WarehouseViewMode.Picking);
                break;
            case "wrong_item_open":
                await SwitchModeAsync(WarehouseViewMode.StockControl);
                break;
        }
    }

    /// <summary>
    /// Returns early when picking is already active, so a repeated tab click does not fetch again.
    /// </summary>
    private async void OnPickTabPickingClick(object sender, RoutedEventArgs e)
    {
        if (_mode == WarehouseViewMode.Picking)
        {
            return;
        }

        _mode = WarehouseViewMode.Picking;
        ShowModePanel();
        await ReloadCurrentModeAsync();
    }

    /// <summary>
    /// History counterpart of the picking tab handler, with the same early return.
    /// </summary>
    private async void OnPickTabHistoryClick(object sender, RoutedEventArgs e)
    {
        if (_mode == WarehouseViewMode.History)
        {
            return;
        }

        _mode = WarehouseViewMode.History;
        ShowModePanel();
        await ReloadCurrentModeAsync();
    }

    /// <summary>
    /// Stock control and receiving have no reload step here; their views are hosted once through
    /// ShowModePanel.
    /// </summary>
    private async Task ReloadCurrentModeAsync()
    {
        switch (_mode)
        {
            case WarehouseViewMode.Dashboard:
                await LoadDashboardAsync();
                break;
            case WarehouseViewMode.Picking:
                await LoadPickingAsync();
                break;
            case WarehouseViewMode.History:
                await LoadHistoryAsync();
                break;
            case WarehouseViewMode.Marketplace:
                await LoadMarketplaceAsync();
                break;
            case WarehouseViewMode.StockControl:
                break;
            case WarehouseViewMode.Receiving:
                break;
        }
    }

    /// <summary>
    /// Loads stats, low materials and charts in one call, then fetches the queue separately. For
    /// any stat key missing from the response, the status line shows "0". If the first call fails,
    /// the error replaces the status text and a warning box opens.
    /// </summary>
    private async Task LoadDashboardAsync()
    {
        DashboardStatusText.Text = "Memuat…";
        try
        {
            var response = await App.Api.GetWarehouseDashboardAsync();
            StatCards.ItemsSource = response.Stats;
            LowMaterialsList.ItemsSource = response.LowMaterials;
            LowMaterialsEmpty.Visibility = response.LowMaterials.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            var pickQueue = response.Stats.FirstOrDefault(s => s.Key == "pick_queue");
            var openPicks = response.Stats.FirstOrDefault(s => s.Key == "open_picks");
            var materialsLow = response.Stats.FirstOrDefault(s => s.Key == "materials_low");
            DashboardStatusText.Text =
                $"{pickQueue?.ValueLabel ?? "0"} antrean picking, {openPicks?.ValueLabel ?? "0"} sesi aktif, {materialsLow?.ValueLabel ?? "0"} bahan menipis, {response.OrdersToday} order hari ini";

            _charts = response.Charts;
            RenderDashboardCharts();

            // The aging panel loads itself when first created. On later dashboard loads, the
            // existing panel is refreshed without waiting for it.
            if (AgingHost.Content is StockAgingPanel aging)
            {
                _ = aging.RefreshAsync();
            }
            else
            {
                AgingHost.Content = new StockAgingPanel();
            }

            try
            {
                // Also refreshes _queueItems, which the picking panel shares; only the first 8
                // rows are listed here. A failure here only empties the mini list.
                _queueItems = await App.Api.GetWarehouseQueueAsync();
                var dashQueueRows = _queueItems.Take(8).ToList();
                DashQueueList.ItemsSource = dashQueueRows;
                DashQueueEmpty.Visibility = dashQueueRows.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch
            {
                DashQueueList.ItemsSource = null;
                DashQueueEmpty.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            DashboardStatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "Dashboard Gudang", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Fetches the queue page, then sets the on/off switch under _suppressPickToggle so the
    /// assignment is not taken as a user toggle. The empty-state title depends on whether the
    /// module is enabled. Filtering and chart drawing are left to ApplyQueueFilter.
    /// </summary>
    private async Task LoadPickingAsync()
    {
        try
        {
            var page = await App.Api.GetWarehouseQueuePageAsync();
            _queueItems = page.Items;
            PickModuleToggleHost.Visibility = page.CanToggle ? Visibility.Visible : Visibility.Collapsed;
            _suppressPickToggle = true;
            PickModuleSwitch.IsOn = page.ModuleEnabled;
            _suppressPickToggle = false;
            QueueEmptyTitle.Text = page.ModuleEnabled
                ? "Tidak ada invoice menunggu picking"
                : "Antrean picking nonaktif. Nyalakan saklar saat produk sudah lengkap.";
            ApplyQueueFilter();
        }
        catch (Exception ex)
        {
            QueueCountText.Text = "—";
            OpenPicksText.Text = "—";
            MessageBox.Show(ex.Message, "Picking", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Ignores changes made in code and changes before Loaded. Turning the module off asks for
    /// confirmation first and puts the switch back on if cancelled. The switch is disabled during
    /// the API call. The server's returned state wins over the requested one. On success the queue
    /// reloads; on failure the switch goes back to its previous position.
    /// </summary>
    private async void OnPickModuleToggled(object sender, RoutedEventArgs e)
    {
        if (_suppressPickToggle || !IsLoaded)
        {
            return;
        }

        var want = PickModuleSwitch.IsOn;
        if (!want)
        {
            var confirm = MessageBox.Show(
                Window.GetWindow(this),
                "Nonaktifkan status dan antrean picking? Antrean yang belum dikerjakan akan dihapus. Nota tetap tersimpan.",
                "Picking",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK)
            {
                _suppressPickToggle = true;
                PickModuleSwitch.IsOn = true;
                _suppressPickToggle = false;
                return;
            }
        }

        PickModuleSwitch.IsEnabled = false;
        try
        {
            var result = await App.Api.ToggleWorkStatusModuleAsync(want);
            _suppressPickToggle = true;
            PickModuleSwitch.IsOn = result.ModuleEnabled;
            _suppressPickToggle = false;
            await LoadPickingAsync();
        }
        catch (Exception ex)
        {
            _suppressPickToggle = true;
            PickModuleSwitch.IsOn = !want;
            _suppressPickToggle = false;
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Picking", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            PickModuleSwitch.IsEnabled = true;
        }
    }

    /// <summary>
    /// Status test shared by the sales chart base, the status slice handling and the list itself.
    /// </summary>
    private bool MatchesStatus(LogisticsSaleItem item) => _queueStatusFilter switch
    {
        "belum" => !item.IsPickOpened,
        "jalan" => item.IsPickOpened,
        _ => true,
    };

    /// <summary>
    /// Builds three views of _queueItems after the search and date filters: one without the sales
    /// filter for the sales bars, one without the status filter for the donut, and one with both
    /// for the list and counters. Search is a case-insensitive substring match on invoice number,
    /// customer or sales name.
    /// </summary>
    private void ApplyQueueFilter()
    {
        var term = IsPlaceholder(QueueSearchBox) ? string.Empty : QueueSearchBox.Text.Trim().ToLowerInvariant();
        var (from, to) = CurrentDateRange();
        // When a date range is active, items without InvoiceAt are dropped, and a missing end
        // falls back to the start. Both ends are inclusive local calendar dates: a range from the
        // 5th to the 7th keeps invoices on the 5th, 6th and 7th.
        var dateFiltered = _queueItems
            .Where(item => string.IsNullOrEmpty(term)
                || (item.InvoiceNumber ?? string.Empty).ToLowerInvariant().Contains(term)
                || (item.Customer ?? string.Empty).ToLowerInvariant().Contains(term)
                || (item.SalesName ?? string.Empty).ToLowerInvariant().Contains(term))
            .Where(item => !from.HasValue || (item.InvoiceAt is { } at
                && at.ToLocalTime().Date >= from.Value.Date
                && at.ToLocalTime().Date <= (to ?? from).Value.Date))
            .ToList();
        _chartSalesBase = dateFiltered.Where(MatchesStatus).ToList();
        _chartStatusBase = dateFiltered.Where(i => MatchesSales(i.SalesName)).ToList();
        var base_ = dateFiltered.Where(i => MatchesSales(i.SalesName)).Where(MatchesStatus).ToList();
        // Groups rows by local yyyy-MM-dd key, or "unknown" when there is no invoice time. Groups
        // run newest first, and so do invoices within a group. FormatHistoryDateLabel turns each
        // key into a readable header.
        var filtered = base_
            .GroupBy(item => item.InvoiceAt is null
                ? "unknown"
                : item.InvoiceAt.Value.ToLocalTime().ToString("yyyy-MM-dd"))
            .OrderByDescending(g => g.Key)
            .Select(g => new WarehouseQueueGroup
            {
                DateLabel = FormatHistoryDateLabel(g.Key),
                CountLabel = $"{g.Count()} invoice",
                Items = g.OrderByDescending(i => i.InvoiceAt).ToList()
            })
            .ToList();
        // Sales options come from all queue rows rather than the filtered ones, so picking a
        // filter does not shrink the combo's list.
        RefreshSalesOptions(_queueItems.Select(i => i.SalesName));
        QueueGroups.ItemsSource = filtered;
        QueueCountText.Text = base_.Count.ToString();
        // Counters reflect the fully filtered rows: the total invoices and how many of them
        // already have a pick opened.
        OpenPicksText.Text = base_.Count(i => i.IsPickOpened).ToString();
        QueueEmptyState.Visibility = base_.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderQueueCharts();
    }

    private void OnQueueChartSizeChanged(object sender, SizeChangedEventArgs e) => RenderQueueCharts();

    /// <summary>
    /// Draws the sales ranking bars and the status donut and wires both for click filtering. A
    /// click changes a filter field and calls ApplyQueueFilter, which calls back into this method
    /// to redraw.
    /// </summary>
    private void RenderQueueCharts()
    {
        // Skips drawing only when the control is not loaded and the chart has no usable width yet.
        if (!IsLoaded && QueueSalesChart.ActualWidth < 10)
        {
            return;
        }

        // Horizontal bar: antrean per sales/kasir (sesuai filter status & tanggal)
        var allSalesRank = _chartSalesBase
            .GroupBy(i => string.IsNullOrWhiteSpace(i.SalesName) ? "Tanpa sales" : i.SalesName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (name: g.Key, count: g.Count()))
            .OrderByDescending(x => x.count).ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Names are ranked by invoice count, with ties in alphabetical order, and blank names fold
        // into "Tanpa sales". Only the top 6 become bars.
        var salesRank = allSalesRank.Take(6).ToList();
        // When the selected name ranks below the top 6, it replaces the sixth bar so the active
        // filter stays visible and clickable. Example: filtering on the 9th-ranked of 12 names
        // shows ranks 1 to 5 plus that name. If the name has no rows in the current base, the bars
        // stay as they are.
        if (_salesFilter is not null
            && !salesRank.Any(x => string.Equals(x.name, _salesFilter, StringComparison.OrdinalIgnoreCase)))
        {
            var picked = allSalesRank.FirstOrDefault(x => string.Equals(x.name, _salesFilter, StringComparison.OrdinalIgnoreCase));
            if (picked.name is not null)
            {
                salesRank[^1] = picked;
            }
        }
        WarehouseChartRenderer.RenderRankBars(
            QueueSalesChart,
            salesRank.Select(x => x.name).ToList(),
            salesRank.Select(x => x.count).ToList(),
            _salesFilter,
            QueueBlue,
            "invoice",
            name =>
            {
                // Clicking the selected bar clears the filter, and clicking another bar selects
                // that name. The combos are synced before the list is filtered again.
                _salesFilter = string.Equals(_salesFilter, name, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : name;
                SyncSalesCombos();
                ApplyQueueFilter();
            });
        QueueSalesHint.Text = _salesFilter is null
            ? allSalesRank.Count > 6
                ? $"Top 6 dari {allSalesRank.Count} sales, klik batang untuk filter"
                : "Klik batang untuk filter sales"
            : $"Filter: {_salesFilter}, klik lagi untuk batal";

        // Donut status antrean (klik bagian: difilter per status)
        var notOpened = _chartStatusBase.Count(i => !i.IsPickOpened);
        // Donut counts come from the base that ignores the status filter, so both slices keep
        // their true sizes while one is selected. The unselected slice is drawn in the dim colour.
        var opened = _chartStatusBase.Count(i => i.IsPickOpened);
        var queueSlicePalette = new List<Color>
        {
            _queueStatusFilter is null or "belum" ? QueueGray : QueueDim,
            _queueStatusFilter is null or "jalan" ? QueueBlue : QueueDim,
        };
        AccountingChartRenderer.RenderDonut(QueueStatusChart,
            new[] { "Belum dibuka", "Sedang dikerjakan" },
            new[] { (double)notOpened, opened },
            asCurrency: false,
            centerCaption: $"Invoice",
            colors: queueSlicePalette,
            showLegend: true);

        // Klik bagian donut → filter status (seperti klik batang)
        foreach (var child in QueueStatusChart.Children.OfType<FrameworkElement>())
        {
            // Slices are found through their tooltip, a Border holding a TextBlock, and the
            // tooltip's first line identifies the slice. Any label not starting with "Belum"
            // counts as the in-progress slice. Clicking the active slice again clears the status
            // filter.
            if (child.ToolTip is ToolTip tip && tip.Content is Border tb && tb.Child is TextBlock txt)
            {
                var txtLabel = txt.Text.Split('\n')[0];
                var key = txtLabel.StartsWith("Belum", StringComparison.OrdinalIgnoreCase) ? "belum" : "jalan";
                child.Cursor = Cursors.Hand;
                child.MouseLeftButtonUp += (_, _) =>
                {
                    _queueStatusFilter = _queueStatusFilter == key ? null : key;
                    ApplyQueueFilter();
                };
            }
        }
        QueueStatusHint.Text = _queueStatusFilter switch
        {
            "belum" => "Filter: belum dibuka, klik lagi untuk batal",
            "jalan" => "Filter: sedang dikerjakan, klik lagi untuk batal",
            _ => "Klik bagian untuk filter status",
        };
    }

    /// <summary>
    /// Unlike the queue, history is filtered by date on the server. The active range is passed to
    /// the API: both null for "all", with the end defaulting to the start. Search and sales filters
    /// then run locally.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        HistoryStatusText.Text = "Memuat…";
        try
        {
            var (from, to) = CurrentDateRange();
            _historyItems = await App.Api.GetWarehouseHistoryAsync(from, to ?? from);
            ApplyHistoryFilter();
        }
        catch (Exception ex)
        {
            HistoryStatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "Riwayat", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Groups history rows by DateGroupKey, newest group first, with rows ordered by completion
    /// time. The list and the empty state swap visibility, and the status line shows the count only
    /// when there are rows.
    /// </summary>
    private void ApplyHistoryFilter()
    {
        var term = IsPlaceholder(HistorySearchBox) ? string.Empty : HistorySearchBox.Text.Trim().ToLowerInvariant();
        var base_ = _historyItems
            .Where(item => string.IsNullOrEmpty(term)
                || (item.InvoiceNumber ?? string.Empty).ToLowerInvariant().Contains(term)
                || (item.Customer ?? string.Empty).ToLowerInvariant().Contains(term)
                || (item.SalesName ?? string.Empty).ToLowerInvariant().Contains(term))
            .Where(item => MatchesSales(item.SalesName))
            .ToList();
        // Options come from every fetched history row, so the combo keeps names that the current
        // search hides.
        RefreshSalesOptions(_historyItems.Select(i => i.SalesName));

        var filtered = base_
            .GroupBy(item => item.DateGroupKey)
            .OrderByDescending(g => g.Key)
            .Select(g => new WarehouseHistoryGroup
            {
                DateLabel = FormatHistoryDateLabel(g.Key),
                CountLabel = $"{g.Count()} picking",
                Items = g.OrderByDescending(i => i.CompletedAt).ToList()
            })
            .ToList();

        HistoryGroups.ItemsSource = filtered;
        var hasRows = filtered.Count > 0;
        HistoryEmptyState.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        HistoryGroups.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        HistoryStatusText.Text = hasRows ? $"{base_.Count} picking selesai" : string.Empty;
    }

    /// <summary>
    /// Turns a yyyy-MM-dd key into an Indonesian header. Today and yesterday get a prefix before
    /// the date, and any other date starts with its weekday name. The "unknown" key, or any key
    /// that fails to parse, gives the unknown-date label.
    /// </summary>
    private static string FormatHistoryDateLabel(string key)
    {
        if (key == "unknown" || !DateTime.TryParseExact(key, "yyyy-MM-dd", IdCulture,
                DateTimeStyles.None, out var date))
        {
            return "Tanggal tidak diketahui";
        }
        if (date.Date == DateTime.Today)
        {
            return "Hari ini, " + date.ToString("d MMMM yyyy", IdCulture);
        }
        if (date.Date == DateTime.Today.AddDays(-1))
        {
            return "Kemarin, " + date.ToString("d MMMM yyyy", IdCulture);
        }
        return date.ToString("dddd, d MMMM yyyy", IdCulture);
    }

    /// Rentang tanggal aktif; null = semua tanggal.
    private (DateTime? From, DateTime? To) CurrentDateRange() =>
        _dateKey == "all" ? (null, null) : (_dateFrom.Date, _dateTo.Date);

    /// <summary>
    /// Creates one date bar: preset buttons, a sales combo and a collapsed custom-range picker. All
    /// bars write the same fields (_dateKey, _dateFrom, _dateTo, _salesFilter), and each change
    /// calls SyncDateBars or SyncSalesCombos so the other bar follows. It needs the SharpComboBox
    /// style resource to be resolvable.
    /// </summary>
    private UIElement BuildDateBar()
    {
        var picker = new ModernDateRangePicker
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        picker.SetRange(_dateFrom, _dateTo);
        var customHost = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 10, 0, 0),
            Child = picker,
        };

        var salesCombo = new ComboBox
        {
            Style = (Style)FindResource("SharpComboBox"),
            Height = 34, MinWidth = 210,
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ItemsSource = new List<string> { AllSalesLabel },
            SelectedIndex = 0,
            ToolTip = "Filter per sales / kasir",
        };
        // Selection changes made in code are skipped through _suppressSalesChange. A real choice
        // sets the filter (null for the all-sales entry), mirrors it to the other combo, then
        // filters the active panel again.
        salesCombo.SelectionChanged += async (_, _) =>
        {
            if (_suppressSalesChange || salesCombo.SelectedItem is not string name)
            {
                return;
            }
            _salesFilter = name == AllSalesLabel ? null : name;
            SyncSalesCombos();
            await ApplyDateFilterAsync();
        };

        var bar = new DateBar { Picker = picker, CustomHost = customHost, SalesCombo = salesCombo };
        _dateBars.Add(bar);

        var track = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (key, label) in new[]
        {
            ("all", "Semua"),
            ("hari", "Hari ini"),
            ("kemarin", "Kemarin"),
            ("minggu", "Minggu ini"),
            ("bulan", "Bulan ini"),
            ("custom", "Per tanggal"),
        })
        {
            var button = new Button
            {
                Content = label,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 2, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var presetKey = key;
            button.Click += async (_, _) => await OnDatePresetAsync(presetKey);
            bar.Buttons[key] = button;
            track.Children.Add(button);
        }
        // Applying a range in the picker switches the preset to custom and takes the picker's
        // dates as the shared range.
        picker.Applied += async (_, _) =>
        {
            _dateKey = "custom";
            _dateFrom = picker.FromDate;
            _dateTo = picker.ToDate;
            SyncDateBars();
            await ApplyDateFilterAsync();
        };

        var trackBorder = new Border
        {
            Background = new SolidColorBrush(DateTrack),
            BorderBrush = new SolidColorBrush(DateLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = track,
        };
        // Styles this bar's buttons immediately and also restyles any bar built earlier.
        SyncDateBars();

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(trackBorder);
        row.Children.Add(salesCombo);
        var root = new StackPanel();
        root.Children.Add(row);
        root.Children.Add(customHost);
        return root;
    }

    /// <summary>
    /// Blank names are treated as "Tanpa sales", the same name the chart and the combo use.
    /// Selecting that bucket therefore keeps only rows with no sales name.
    /// </summary>
    private bool MatchesSales(string? salesName) =>
        _salesFilter is null
        || string.Equals(
            string.IsNullOrWhiteSpace(salesName) ? "Tanpa sales" : salesName.Trim(),
            _salesFilter,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the combo items: the all-sales entry, followed by distinct trimmed names sorted
    /// case-insensitively. A selected name missing from the new data is appended so the selection
    /// survives a reload. Every bar gets the same list instance, and the selection is set under
    /// _suppressSalesChange, which the finally block resets even if an assignment throws.
    /// </summary>
    private void RefreshSalesOptions(IEnumerable<string?> names)
    {
        var options = new List<string> { AllSalesLabel };
        options.AddRange(names
            .Select(n => string.IsNullOrWhiteSpace(n) ? "Tanpa sales" : n!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        if (_salesFilter is not null
            && !options.Contains(_salesFilter, StringComparer.OrdinalIgnoreCase))
        {
            options.Add(_salesFilter);
        }

        _suppressSalesChange = true;
        try
        {
            foreach (var bar in _dateBars)
            {
                bar.SalesCombo.ItemsSource = options;
                // Looks up the option with matching text, ignoring case, because the combo matches
                // SelectedItem by equality and the option's casing may differ from _salesFilter.
                bar.SalesCombo.SelectedItem = _salesFilter is null
                    ? AllSalesLabel
                    : options.First(o => string.Equals(o, _salesFilter, StringComparison.OrdinalIgnoreCase));
            }
        }
        finally
        {
            _suppressSalesChange = false;
        }
    }

    /// <summary>
    /// Mirrors _salesFilter to every combo without triggering their SelectionChanged handlers.
    /// </summary>
    private void SyncSalesCombos()
    {
        _suppressSalesChange = true;
        try
        {
            foreach (var bar in _dateBars)
            {
                bar.SalesCombo.SelectedItem = _salesFilter ?? AllSalesLabel;
            }
        }
        finally
        {
            _suppressSalesChange = false;
        }
    }

    /// <summary>
    /// Sets the shared preset and range, then refreshes. "all" and "custom" leave the stored dates
    /// alone, and custom only opens the picker popup and waits for its Applied event. Weeks start
    /// on Monday: on a Wednesday the offset is -3 + 1 = -2, and on a Sunday it is 0 - 6 = -6; both
    /// land on that week's Monday.
    /// </summary>
    private async Task OnDatePresetAsync(string key)
    {
        var today = DateTime.Today;
        _dateKey = key;
        switch (key)
        {
            case "hari":
                _dateFrom = _dateTo = today;
                break;
            case "kemarin":
                _dateFrom = _dateTo = today.AddDays(-1);
                break;
            case "minggu":
                _dateFrom = today.AddDays(-(int)today.DayOfWeek + (today.DayOfWeek == DayOfWeek.Sunday ? -6 : 1));
                _dateTo = today;
                break;
            case "bulan":
                _dateFrom = new DateTime(today.Year, today.Month, 1);
                _dateTo = today;
                break;
        }
        SyncDateBars();
        // The popup opens on the bar that is currently visible, or on the first bar when neither
        // is visible.
        if (key == "custom")
        {
            (_dateBars.FirstOrDefault(b => b.Picker.IsVisible) ?? _dateBars[0]).Picker.OpenPopup();
            return;
        }
        await ApplyDateFilterAsync();
    }

    /// <summary>
    /// Restyles every preset button on every bar with a freshly built Border template. The border
    /// uses the accent colour when its key is active and is transparent otherwise. The custom
    /// picker host shows only for the custom preset, and each picker receives the shared range.
    /// </summary>
    private void SyncDateBars()
    {
        foreach (var bar in _dateBars)
        {
            foreach (var (key, button) in bar.Buttons)
            {
                var active = key == _dateKey;
                button.Foreground = active ? Brushes.White : new SolidColorBrush(DateSlate);
                var factory = new FrameworkElementFactory(typeof(Border));
                factory.SetValue(Border.BackgroundProperty,
                    active ? new SolidColorBrush(DateAccent) : (Brush)Brushes.Transparent);
                factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
                // Binds the Border's padding to the button's Padding, so the padding set in
                // BuildDateBar still applies under the replaced template.
                factory.SetValue(Border.PaddingProperty,
                    new TemplateBindingExtension(Button.PaddingProperty));
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                factory.AppendChild(content);
                button.Template = new ControlTemplate(typeof(Button)) { VisualTree = factory };
            }
            bar.CustomHost.Visibility = _dateKey == "custom"
                ? Visibility.Visible
                : Visibility.Collapsed;
            bar.Picker.SetRange(_dateFrom, _dateTo);
        }
    }

    /// <summary>
    /// History mode fetches again because the API applies its date range. Every other mode filters
    /// the cached queue locally.
    /// </summary>
    private async Task ApplyDateFilterAsync()
    {
        if (_mode == WarehouseViewMode.History)
        {
            await LoadHistoryAsync();
        }
        else
        {
            ApplyQueueFilter();
        }
    }

    /// <summary>
    /// Fetches orders for the current channel and search term; the term is null while the
    /// placeholder shows. It updates the channel counts and styles, then selects the first order,
    /// which fills the detail pane through the selection handler. With no orders, it clears the
    /// detail pane itself. The floor plan request starts without waiting and is skipped when a plan
    /// is already cached.
    /// </summary>
    private async Task LoadMarketplaceAsync()
    {
        MarketplaceStatusText.Text = "Memuat…";
        // Styled before the request so the header matches the channel during loading, and again
        // after the counts arrive.
        ApplyMarketplaceTabStyles();
        try
        {
            var term = IsPlaceholder(MarketplaceSearchBox) ? null : MarketplaceSearchBox.Text.Trim();
            var response = await App.Api.GetWarehouseMarketplaceAsync(term, _marketplaceSource);
            _marketplaceOrders = response.Items;
            _shopeeCount = response.ShopeeCount;
            _tiktokCount = response.TiktokCount;
            ApplyMarketplaceTabStyles();

            MarketplaceOrderList.ItemsSource = _marketplaceOrders;
            var empty = _marketplaceOrders.Count == 0;
            MarketplaceOrderEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            MarketplaceOrderList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            MarketplaceStatusText.Text = empty ? string.Empty : $"{response.Total} pesanan";
            _ = EnsureMarketplacePickMapAsync();

            if (!empty)
            {
                MarketplaceOrderList.SelectedIndex = 0;
                MarketplaceProductEmpty.Visibility = Visibility.Collapsed;
            }
            else
            {
                MarketplaceDetailTitle.Text = "Tidak ada pesanan";
                MarketplaceDetailMeta.Text = string.Empty;
                MarketplaceProductList.ItemsSource = null;
                MarketplaceProductEmpty.Visibility = Visibility.Visible;
                UpdateMarketplacePrepareUi(null);
            }
        }
        catch (Exception ex)
        {
            MarketplaceStatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "Marketplace", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets the channel label, badge colour and icon, then applies the full channel theme.
    /// </summary>
    private void ApplyMarketplaceTabStyles()
    {
        var tiktok = _marketplaceSource == "tiktok";
        WhMpChannelLabel.Text = tiktok ? "TikTok Shop" : "Shopee";

        // Badge warna per channel (hitam TikTok / oranye Shopee) + logo
        WhMpChannelBadge.Background = new SolidColorBrush(tiktok
            ? Color.FromRgb(17, 17, 17)
            : Color.FromRgb(238, 77, 45));
        WhMpChannelIcon.Source = tiktok
            ? BrandNavIcons.TikTokLight
            : BrandNavIcons.ShopeeLight;

        ApplyMarketplaceTheme(tiktok);
    }

    /// Warna marketplace per channel.
    /// Shopee: latar #FFF4F0 + border #FED7AA, aksen oranye #EE4D2D.
    /// TikTok: latar #F4F4F5, kartu #FAFAFA + border #27272A, aksen hitam #111.
    private void ApplyMarketplaceTheme(bool tiktok)
    {
        var bgPage = tiktok ? Color.FromRgb(244, 244, 245) : Color.FromRgb(255, 244, 240);
        var stroke = tiktok ? Color.FromRgb(39, 39, 42) : Color.FromRgb(254, 215, 170);
        var bgCard = tiktok ? Color.FromRgb(250, 250, 250) : Color.FromRgb(255, 247, 237);
        var bgHover = tiktok ? Color.FromRgb(228, 228, 231) : Color.FromRgb(255, 237, 213);
        var accent = tiktok ? Color.FromRgb(17, 17, 17) : Color.FromRgb(238, 77, 45);
        var accentStrong = tiktok ? Colors.Black : Color.FromRgb(234, 88, 12);

        MarketplacePanel.Background = new SolidColorBrush(bgPage);
        WhMpHeader.BorderBrush = new SolidColorBrush(stroke);
        WhMpHeaderShadow.Color = accentStrong;
        WhMpHeaderShadow.Opacity = tiktok ? 0.12 : 0.08;
        WhMpAccent.Background = new SolidColorBrush(accent);
        WhMpSearchShell.BorderBrush = new SolidColorBrush(stroke);
        var cardBrush = new SolidColorBrush(bgCard);
        var strokeBrush = new SolidColorBrush(stroke);
        WhMpRefreshBtn.Background = cardBrush;
        WhMpRefreshBtn.BorderBrush = strokeBrush;
        WhMpRefreshIcon.Foreground = new SolidColorBrush(
            tiktok ? Color.FromRgb(24, 24, 27) : Color.FromRgb(194, 65, 12));
        WhMpNotifBtn.Background = cardBrush;
        WhMpNotifBtn.BorderBrush = strokeBrush;
        WhMpNotifIcon.Foreground = new SolidColorBrush(
            tiktok ? Color.FromRgb(24, 24, 27) : Color.FromRgb(194, 65, 12));
        WhMpSearchGlyph.Foreground = new SolidColorBrush(
            tiktok ? Color.FromRgb(24, 24, 27) : Color.FromRgb(194, 65, 12));
        WhMpNotifPopupTitle.Text = tiktok ? "Notifikasi TikTok Shop" : "Notifikasi Shopee";
        WhMpToast.BorderBrush = new SolidColorBrush(accent);
        WhMpToastAccent.Background = new SolidColorBrush(accent);

        WhMpListCard.BorderBrush = new SolidColorBrush(stroke);
        WhMpDetailCard.BorderBrush = new SolidColorBrush(stroke);
        WhMpDetailHeader.Background = new SolidColorBrush(bgCard);
        Resources["WhMpSelectedBg"] = new SolidColorBrush(bgHover);
        Resources["WhMpAccentBrush"] = new SolidColorBrush(accent);
        Resources["WhMpMapBtnBg"] = new SolidColorBrush(tiktok
            ? Color.FromRgb(30, 41, 59)
            : Color.FromRgb(238, 77, 45));
        Resources["WhMpMapBtnHoverBg"] = new SolidColorBrush(tiktok
            ? Color.FromRgb(15, 23, 42)
            : Color.FromRgb(217, 67, 31));
    }

    private void OnQueueSearchChanged(object sender, TextChangedEventArgs e) => ApplyQueueFilter();

    private void OnHistorySearchChanged(object sender, TextChangedEventArgs e) => ApplyHistoryFilter();

    /// <summary>
    /// Each text change starts a server search without waiting for it. Changes before Loaded, and
    /// the placeholder text itself, are ignored.
    /// </summary>
    private void OnMarketplaceSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded || IsPlaceholder(MarketplaceSearchBox))
        {
            return;
        }

        _ = LoadMarketplaceAsync();
    }

    /// <summary>
    /// Asks the server to sync the channel, reloads the list, then reports the outcome. If orders
    /// were imported, the count is shown. Otherwise an empty message, or one starting with "Sinkron
    /// selesai", becomes a no-new-orders message, and any other server message is shown as is. A
    /// result that is not ok is shown as a danger notice. The finally block re-enables the button
    /// and clears the guard on every path.
    /// </summary>
    private async void OnWhMpRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_whMpRefreshing)
        {
            return;
        }

        _whMpRefreshing = true;
        WhMpRefreshBtn.IsEnabled = false;
        MarketplaceStatusText.Text = "Menyinkronkan dari marketplace…";
        var channel = _marketplaceSource == "tiktok" ? "TikTok Shop" : "Shopee";
        try
        {
            var sync = await App.Api.RefreshWarehouseMarketplaceAsync(_marketplaceSource);
            await LoadMarketplaceAsync();
            var detail = sync.Imported > 0
                ? $"{channel}: {sync.Imported} pesanan baru masuk."
                : string.IsNullOrWhiteSpace(sync.Message) || sync.Message!.StartsWith("Sinkron selesai", StringComparison.OrdinalIgnoreCase)
                    ? $"Sinkron {channel} berhasil. Tidak ada pesanan baru."
                    : sync.Message!;
            NotifyWarehouseMarketplace(sync.Ok ? "Sinkron berhasil" : "Sinkron selesai", detail, danger: !sync.Ok);
        }
        catch (Exception ex)
        {
            MarketplaceStatusText.Text = "Gagal refresh";
            NotifyWarehouseMarketplace("Sinkron gagal", ex.Message, danger: true);
        }
        finally
        {
            WhMpRefreshBtn.IsEnabled = true;
            _whMpRefreshing = false;
        }
    }

    /// <summary>
    /// Blank messages are dropped. A new notification goes to the top, and entries beyond 40 are
    /// removed from the bottom. The toast uses the channel accent for normal messages and a red
    /// tone for errors. Restarting the timer gives each new toast a full four seconds, even if one
    /// was already showing.
    /// </summary>
    private void NotifyWarehouseMarketplace(string title, string message, bool danger = false)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        message = message.Trim();
        _whNotifs.Insert(0, new MpNotifItem(title, message));
        while (_whNotifs.Count > 40) _whNotifs.RemoveAt(_whNotifs.Count - 1);
        WhMpNotifEmptyText.Visibility = Visibility.Collapsed;
        RefreshWhMpNotifBadge();

        // identitas per channel: Shopee oranye, TikTok hitam
        var tiktok = _marketplaceSource == "tiktok";
        var accent = tiktok ? Color.FromRgb(17, 17, 17) : Color.FromRgb(238, 77, 45);
        var brand = Color.FromRgb(220, 38, 38);
        WhMpToastTitle.Text = title;
        WhMpToastText.Text = message;
        WhMpToastGlyph.Text = danger ? "!" : "✓";
        WhMpToastAccent.Background = new SolidColorBrush(danger ? brand : accent);
        WhMpToast.BorderBrush = new SolidColorBrush(danger ? brand : accent);
        WhMpToast.Visibility = Visibility.Visible;
        _whToastTimer.Stop();
        _whToastTimer.Start();
    }

    private void OnWhMpToastClick(object sender, MouseButtonEventArgs e)
    {
        _whToastTimer.Stop();
        WhMpToast.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Counts unread entries. The badge hides at zero and shows "9+" from ten upward.
    /// </summary>
    private void RefreshWhMpNotifBadge()
    {
        var unread = _whNotifs.Count(n => n.IsUnread);
        if (unread <= 0)
        {
            WhMpNotifBadge.Visibility = Visibility.Collapsed;
            return;
        }
        WhMpNotifBadgeText.Text = unread > 9 ? "9+" : unread.ToString();
        WhMpNotifBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Updates the empty hint each time the popup toggles, because the list can change while the
    /// popup is closed.
    /// </summary>
    private void OnWhMpNotifBellClick(object sender, RoutedEventArgs e)
    {
        WhMpNotifEmptyText.Visibility = _whNotifs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        WhMpNotifPopup.IsOpen = !WhMpNotifPopup.IsOpen;
    }

    /// <summary>
    /// Marks every entry read and recalculates the badge, which then hides.
    /// </summary>
    private void OnWhMpNotifMarkReadClick(object sender, RoutedEventArgs e)
    {
        foreach (var it in _whNotifs) it.IsUnread = false;
        RefreshWhMpNotifBadge();
    }

    /// <summary>
    /// With no order selected, the focus codes are cleared and the action bar hidden. Otherwise the
    /// detail pane is filled, and rack codes are normalized from each product's effective location,
    /// with blanks dropped and case-insensitive duplicates merged. Thumbnails and the floor plan
    /// load in the background.
    /// </summary>
    private void OnMarketplaceOrderSelected(object sender, SelectionChangedEventArgs e)
    {
        if (MarketplaceOrderList.SelectedItem is not WarehouseMarketplaceOrder order)
        {
            ClearMarketplacePickMap();
            UpdateMarketplacePrepareUi(null);
            return;
        }

        MarketplaceDetailTitle.Text = order.ExternalOrderId;
        MarketplaceDetailMeta.Text = $"{order.BuyerLabel}, {order.ItemCount} produk";
        MarketplaceProductList.ItemsSource = order.Products;
        MarketplaceProductEmpty.Visibility = order.Products.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _pickFocusCodes = order.Products
            .Select(p => MarketplaceRackFormat.NormalizeCode(p.EffectiveMarketplaceLocation))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _ = LoadMarketplaceThumbsAsync(order.Products);
        UpdateMarketplacePickMapSummary();
        UpdateMarketplacePrepareUi(order);
        _ = EnsureMarketplacePickMapAsync();
    }

    /// <summary>
    /// The action bar shows when either its button or its status line is visible after the core
    /// update.
    /// </summary>
    private void UpdateMarketplacePrepareUi(WarehouseMarketplaceOrder? order)
    {
        UpdateMarketplacePrepareUiCore(order);
        WhMpActionBar.Visibility = MarketplacePrepareButton.Visibility == Visibility.Visible
                                   || MarketplacePrepareStatus.Visibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Orders without a positive Id cannot be prepared, so both controls hide. Prepared orders show
    /// only the status text. Unprepared orders show the button, plus a warning note when stock has
    /// not been allocated.
    /// </summary>
    private void UpdateMarketplacePrepareUiCore(WarehouseMarketplaceOrder? order)
    {
        if (order == null || order.Id <= 0)
        {
            MarketplacePrepareButton.Visibility = Visibility.Collapsed;
            MarketplacePrepareStatus.Visibility = Visibility.Collapsed;
            return;
        }

        if (order.Prepared)
        {
            MarketplacePrepareButton.Visibility = Visibility.Collapsed;
            MarketplacePrepareStatus.Text = "Sudah ditandai siap — Sales bisa packing / label / konversi";
            MarketplacePrepareStatus.Visibility = Visibility.Visible;
            return;
        }

        MarketplacePrepareButton.Visibility = Visibility.Visible;
        MarketplacePrepareButton.IsEnabled = true;
        MarketplacePrepareButton.Content = "Pesanan ini sudah siap";

        MarketplacePrepareStatus.Visibility = order.StockAllocated
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (!order.StockAllocated)
        {
            MarketplacePrepareStatus.Text = "Catatan: stok katalog mungkin belum terpotong (SKU belum match)";
            MarketplacePrepareStatus.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
        }
        else
        {
            MarketplacePrepareStatus.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
        }
    }

    /// <summary>
    /// Asks for confirmation, then opens a modal proof-recording window for the order. A true
    /// dialog result means the proof was saved and the order marked ready, so the list reloads.
    /// Otherwise the user may mark the order ready without video through the API; that prompt
    /// defaults to No. The button stays disabled during the flow and is re-enabled only when
    /// nothing changed or an error occurred; the success paths rely on the reload.
    /// </summary>
    private async void OnMarketplacePrepareClick(object sender, RoutedEventArgs e)
    {
        if (MarketplaceOrderList.SelectedItem is not WarehouseMarketplaceOrder order || order.Id <= 0)
        {
            return;
        }

        var confirm = MessageBox.Show(
            "Siapkan bukti gudang untuk pesanan " + order.ExternalOrderId + "?\n\n"
            + "Rekam webcam saat ambil produk (terpisah dari bukti packing sales).\n"
            + "Setelah selesai, pesanan ditandai siap. Sales cek manual → cetak label → packing.",
            "Siapkan produk",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        MarketplacePrepareButton.IsEnabled = false;
        try
        {
            MarketplacePackingProofWindow proofWindow;
            {
                var owner = Window.GetWindow(this);
                proofWindow = new MarketplacePackingProofWindow(
                    order.Id,
                    "warehouse_prepare",
                    order.ExternalOrderId ?? order.Id.ToString());
                proofWindow.Owner = owner;
            }

            if (proofWindow.ShowDialog() == true)
            {
                MessageBox.Show(
                    "Bukti gudang tersimpan dan pesanan ditandai siap. Sales bisa lanjut packing / label / konversi.",
                    "Siap",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                await LoadMarketplaceAsync();
                return;
            }

            var cancelConfirm = MessageBox.Show(
                "Rekam dibatalkan. Tandai siap tanpa bukti video?",
                "Siap tanpa rekam",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (cancelConfirm == MessageBoxResult.Yes)
            {
                var prep = await App.Api.PrepareWarehouseMarketplaceOrderAsync(order.Id);
                MessageBox.Show(
                    prep.AlreadyPrepared
                        ? "Pesanan ini sudah ditandai siap sebelumnya."
                        : "Pesanan ditandai siap tanpa rekaman.",
                    "Siap",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                await LoadMarketplaceAsync();
                return;
            }
            MarketplacePrepareButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            MarketplacePrepareButton.IsEnabled = true;
            MessageBox.Show(ex.Message, "Siap", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Lists the de-duplicated codes in sorted order, both in the summary and in the full-screen
    /// header.
    /// </summary>
    private void UpdateMarketplacePickMapSummary()
    {
        if (_pickFocusCodes.Count == 0)
        {
            MarketplacePickMapSummary.Text = "Belum ada lokasi rak";
            MarketplacePickMapFullscreenFocus.Text = string.Empty;
            return;
        }

        var codes = string.Join(", ", _pickFocusCodes.OrderBy(c => c));
        MarketplacePickMapSummary.Text = "Rak: " + codes;
        MarketplacePickMapFullscreenFocus.Text = "Sorot: " + codes;
    }

    private void OnMarketplaceClosePickMapFullscreen(object sender, RoutedEventArgs e)
    {
        MarketplacePickMapFullscreen.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the overlay and redraws only when needed. If the map is loaded, the canvas already has
    /// content and the focus codes match the last render, only the legend is rebuilt. Otherwise it
    /// requests the map if none is cached and queues the drawing at Loaded priority, so the newly
    /// visible canvas has been measured first; a zero-size canvas would make the drawing return
    /// early.
    /// </summary>
    private void OnMarketplaceOpenPickMapFullscreen(object sender, RoutedEventArgs e)
    {
        MarketplacePickMapFullscreen.Visibility = Visibility.Visible;
        UpdateMarketplacePickMapSummary();
        var focusKey = string.Join(",", _pickFocusCodes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        if (_pickMap?.Map != null
            && MarketplacePickMapFullscreenCanvas.Children.Count > 0
            && focusKey == _pickMapRenderedFocusKey)
        {
            MarketplacePickMapFullscreenHint.Visibility = Visibility.Collapsed;
            RenderMarketplacePickMapLegend();
            return;
        }

        MarketplacePickMapFullscreenHint.Text = _pickMap?.Map == null ? "Memuat denah…" : string.Empty;
        MarketplacePickMapFullscreenHint.Visibility = _pickMap?.Map == null
            ? Visibility.Visible
            : Visibility.Collapsed;
        _ = EnsureMarketplacePickMapAsync();
        Dispatcher.BeginInvoke(new Action(RenderMarketplacePickMapFullscreen),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Redraws on resize while the overlay is open, because shape sizes depend on the canvas size.
    /// </summary>
    private void OnMarketplacePickMapFullscreenSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (MarketplacePickMapFullscreen.Visibility == Visibility.Visible)
        {
            RenderMarketplacePickMapFullscreen();
        }
    }

    /// <summary>
    /// Replaces the focus codes with an empty case-insensitive set and closes the overlay.
    /// </summary>
    private void ClearMarketplacePickMap()
    {
        _pickFocusCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        UpdateMarketplacePickMapSummary();
        MarketplacePickMapFullscreen.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With a cached map and no force, it only redraws the open overlay. Otherwise it cancels and
    /// disposes any earlier request, and checks the new token after the await so a superseded
    /// response is not stored. Errors from a cancelled request are ignored; other errors appear in
    /// the summary and the overlay hint.
    /// </summary>
    private async Task EnsureMarketplacePickMapAsync(bool force = false)
    {
        if (!force && _pickMap?.Map != null)
        {
            if (MarketplacePickMapFullscreen.Visibility == Visibility.Visible)
            {
                RenderMarketplacePickMapFullscreen();
            }
            return;
        }

        _pickMapCts?.Cancel();
        _pickMapCts?.Dispose();
        _pickMapCts = new CancellationTokenSource();
        var token = _pickMapCts.Token;

        MarketplacePickMapSummary.Text = "Memuat denah gudang…";
        if (MarketplacePickMapFullscreen.Visibility == Visibility.Visible)
        {
            MarketplacePickMapFullscreenHint.Text = "Memuat denah…";
            MarketplacePickMapFullscreenHint.Visibility = Visibility.Visible;
        }

        try
        {
            var map = await App.Api.GetWarehouseMapBuildingAsync(true, "building", token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            _pickMap = map;
            UpdateMarketplacePickMapSummary();
            if (MarketplacePickMapFullscreen.Visibility == Visibility.Visible)
            {
                RenderMarketplacePickMapFullscreen();
            }
        }
        catch (OperationCanceledException)
        {
            // switch order
        }
        catch (Exception ex)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            MarketplacePickMapSummary.Text = "Gagal muat denah: " + ex.Message;
            MarketplacePickMapFullscreenHint.Text = "Gagal muat denah: " + ex.Message;
            MarketplacePickMapFullscreenHint.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Draws the floor plan in layers: floor, shapes, racks, then pillar markers on top.
    /// Coordinates in metres are scaled uniformly to fit inside a 16-pixel margin and centred.
    /// Example: an 832×432 canvas and a 40×20 m map give min(800/40, 400/20) = 20 px per metre,
    /// placing an 800×400 floor at (16, 16).
    /// </summary>
    private void RenderMarketplacePickMapFullscreen()
    {
        var canvas = MarketplacePickMapFullscreenCanvas;
        canvas.Children.Clear();
        var map = _pickMap?.Map;
        if (map == null || canvas.ActualWidth < 8 || canvas.ActualHeight < 8)
        {
            if (map == null)
            {
                MarketplacePickMapFullscreenHint.Text = "Memuat denah…";
                MarketplacePickMapFullscreenHint.Visibility = Visibility.Visible;
            }

            return;
        }

        var viewW = canvas.ActualWidth;
        var viewH = canvas.ActualHeight;
        const double pad = 16;
        // Width and depth are floored at 0.01 m so the division never divides by zero, and the
        // scale is floored at 0.05 px per metre.
        var scale = Math.Min(
            (viewW - pad * 2) / Math.Max(map.WidthM, 0.01),
            (viewH - pad * 2) / Math.Max(map.DepthM, 0.01));
        scale = Math.Max(scale, 0.05);
        var mapPixelW = map.WidthM * scale;
        var mapPixelH = map.DepthM * scale;
        var originX = (viewW - mapPixelW) / 2;
        var originY = (viewH - mapPixelH) / 2;

        Point WorldToScreen(double xM, double yM) =>
            new(originX + xM * scale, originY + yM * scale);

        var floor = new Rectangle
        {
            Width = mapPixelW,
            Height = mapPixelH,
            Fill = FloorFill,
            Stroke = FloorStroke,
            StrokeThickness = 1.5,
            RadiusX = 8,
            RadiusY = 8,
        };
        Canvas.SetLeft(floor, originX);
        Canvas.SetTop(floor, originY);
        canvas.Children.Add(floor);

        var pillarMarkers = new List<WarehouseShapeDto>();
        foreach (var shape in _pickMap?.Shapes ?? new List<WarehouseShapeDto>())
        {
            // Markers are set aside here and drawn after the racks so the racks do not cover them.
            if (IsPickMapMarker(shape))
            {
                pillarMarkers.Add(shape);
                continue;
            }

            // Labelled lines are drawn as text only, centred in the line's box.
            if (string.Equals(shape.Kind, "line", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(shape.Label))
            {
                AddPickMapLabel(canvas, WorldToScreen(shape.XM, shape.YM),
                    shape.WidthM * scale, shape.DepthM * scale, shape.Label, shape.Color, 12);
                continue;
            }

            // A shape counts as a dark rail when every colour channel is below 56. isThinRail is
            // true for every non-dark shape, so it only matters for dark ones. Thin or short dark
            // shapes are nearly opaque, wide dark ones nearly transparent, zones faint, and all
            // other shapes drawn at 0.28 opacity.
            var color = ParseHexColor(shape.Color, Color.FromRgb(100, 115, 139));
            var isDarkRail = color.R < 56 && color.G < 56 && color.B < 56;
            var shortSide = Math.Min(shape.WidthM, shape.DepthM);
            var longSide = Math.Max(shape.WidthM, shape.DepthM);
            var isThinRail = !isDarkRail || shortSide <= 0.36 || longSide <= 0.7;
            var isZone = string.Equals(shape.Kind, "zone", StringComparison.OrdinalIgnoreCase);
            var fill = new SolidColorBrush(color) { Opacity = isZone ? 0.05 : isDarkRail && isThinRail ? 0.95 : isDarkRail ? 0.02 : 0.28 };
            var stroke = new SolidColorBrush(color);
            // A minimum of 2 pixels keeps tiny shapes visible at low scale.
            var rectW = Math.Max(shape.WidthM * scale, 2.0);
            var rectH = Math.Max(shape.DepthM * scale, 2.0);
            var rect = new Rectangle
            {
                Width = rectW,
                Height = rectH,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = isZone ? 1.6 : 1.2,
                RadiusX = 1,
                RadiusY = 1,
            };
            if (isZone)
            {
                rect.StrokeDashArray = new DoubleCollection { 3, 2 };
            }

            var origin = WorldToScreen(shape.XM, shape.YM);
            Canvas.SetLeft(rect, origin.X);
            Canvas.SetTop(rect, origin.Y);
            canvas.Children.Add(rect);

            // Stairs get 11 evenly spaced horizontal lines, dividing the box into 12 treads.
            if (string.Equals(shape.Kind, "stairs", StringComparison.OrdinalIgnoreCase))
            {
                const int treadCount = 12;
                for (var step = 1; step < treadCount; step++)
                {
                    var lineY = origin.Y + (rect.Height * step / treadCount);
                    canvas.Children.Add(new System.Windows.Shapes.Line
                    {
                        X1 = origin.X + 3,
                        X2 = origin.X + rect.Width - 3,
                        Y1 = lineY,
                        Y2 = lineY,
                        Stroke = stroke,
                        StrokeThickness = 1,
                    });
                }
            }

            // Zone names are not written on the plan; they appear in the legend instead.
            if (!isZone && !string.IsNullOrWhiteSpace(shape.Label))
            {
                AddPickMapLabel(canvas, origin, rect.Width, rect.Height, shape.Label, shape.Color, 11);
            }
        }

        // When the order has rack codes, matching racks are drawn green and enlarged to at least
        // 14 px, and all other racks are dimmed. With no codes, every rack is white with a dark
        // outline. Rack codes go through the same normalization as product locations so the two
        // can be compared.
        var hasFocus = _pickFocusCodes.Count > 0;
        foreach (var rack in _pickMap?.Racks ?? new List<WarehouseRackDto>())
        {
            var code = MarketplaceRackFormat.NormalizeCode(rack.Code);
            var isPickRack = hasFocus && !string.IsNullOrEmpty(code) && _pickFocusCodes.Contains(code);
            // The focus fill is cloned because setting Opacity on the shared static brush would
            // also change the legend swatch.
            var fill = isPickRack
                ? (Brush)(PickFocusFill.Clone())
                : hasFocus ? PickDimFill : Brushes.White;
            if (isPickRack)
            {
                fill.Opacity = 0.92;
            }
            var stroke = isPickRack
                ? PickFocusStroke
                : hasFocus ? PickDimStroke : new SolidColorBrush(Color.FromRgb(15, 23, 42));
            var rw = Math.Max(rack.WidthM * scale, isPickRack ? 14.0 : 4.0);
            var rh = Math.Max(rack.DepthM * scale, isPickRack ? 14.0 : 4.0);
            var rackRect = new Rectangle
            {
                Width = rw,
                Height = rh,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = isPickRack ? 3.0 : 1.1,
                RadiusX = 1,
                RadiusY = 1,
            };
            var rackOrigin = WorldToScreen(rack.XM, rack.YM);
            Canvas.SetLeft(rackRect, rackOrigin.X);
            Canvas.SetTop(rackRect, rackOrigin.Y);
            canvas.Children.Add(rackRect);
        }

        foreach (var pillar in pillarMarkers)
        {
            var marker = new Rectangle
            {
                Width = Math.Max(pillar.WidthM * scale, 4),
                Height = Math.Max(pillar.DepthM * scale, 4),
                Fill = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Stroke = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                StrokeThickness = 1,
            };
            var markerOrigin = WorldToScreen(pillar.XM, pillar.YM);
            Canvas.SetLeft(marker, markerOrigin.X);
            Canvas.SetTop(marker, markerOrigin.Y);
            canvas.Children.Add(marker);
        }

        // After a successful draw the hint is hidden, unless the order has no rack codes.
        MarketplacePickMapFullscreenHint.Visibility = Visibility.Collapsed;
        if (!hasFocus)
        {
            MarketplacePickMapFullscreenHint.Text = "Belum ada lokasi rak di produk pesanan ini";
            MarketplacePickMapFullscreenHint.Visibility = Visibility.Visible;
        }

        // Records which focus set this drawing shows; the overlay-open handler reads it to skip
        // redundant redraws.
        _pickMapRenderedFocusKey = string.Join(",", _pickFocusCodes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        RenderMarketplacePickMapLegend();
    }

    /// <summary>
    /// Numbers the focus codes 1..n in case-insensitive order. For example, {B-2, a-1} gives a-1 →
    /// 1 and B-2 → 2. The legend badges use these numbers.
    /// </summary>
    private Dictionary<string, int> FocusRackNumbers()
    {
        var numbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var code in _pickFocusCodes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            numbers[code] = ++index;
        }
        return numbers;
    }

    private static TextBlock LegendTitle(string text, double topMargin) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
        Margin = new Thickness(0, topMargin, 0, 8),
    };

    /// <summary>
    /// Docks the swatch on the left and lets the text fill and wrap in the rest of the row; mono
    /// switches the text to a fixed-width font.
    /// </summary>
    private static UIElement LegendRow(UIElement swatch, string text, bool mono = false)
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 7),
            LastChildFill = true,
        };
        DockPanel.SetDock(swatch, Dock.Left);
        if (swatch is FrameworkElement el)
        {
            el.Margin = new Thickness(0, 1, 10, 0);
            el.VerticalAlignment = VerticalAlignment.Top;
        }
        row.Children.Add(swatch);
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = mono ? new FontFamily("Consolas") : new FontFamily("Segoe UI"),
        });
        return row;
    }

    /// <summary>
    /// Rebuilds the side legend. It adds one card per focus rack in number order, showing the rack
    /// code, its expanded description when that differs, and the names of products whose normalized
    /// location equals the code. A colour key follows, then one row per distinct zone label, using
    /// the first shape's colour when a label repeats.
    /// </summary>
    private void RenderMarketplacePickMapLegend()
    {
        var panel = MarketplacePickMapLegend;
        panel.Children.Clear();

        panel.Children.Add(LegendTitle("RAK PESANAN INI", 0));
        if (_pickFocusCodes.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Belum ada lokasi rak",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            });
        }
        else
        {
            // Products come from the list's current selection, so the legend follows whichever
            // order is selected.
            var products = (MarketplaceOrderList.SelectedItem as WarehouseMarketplaceOrder)?.Products
                ?? new List<WarehouseMarketplaceProduct>();
            foreach (var rackKey in FocusRackNumbers().OrderBy(k => k.Value))
            {
                var code = rackKey.Key;
                var card = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 9, 10, 9),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var badge = new Border
                {
                    Width = 24,
                    Height = 22,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.FromRgb(20, 83, 45)),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 10, 0),
                    Child = new TextBlock
                    {
                        Text = rackKey.Value.ToString(),
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                grid.Children.Add(badge);
                var textPanel = new StackPanel();
                Grid.SetColumn(textPanel, 1);
                textPanel.Children.Add(new TextBlock
                {
                    Text = code,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                });
                // The detail line is skipped when FullDisplay returns nothing beyond the code
                // itself.
                var detail = MarketplaceRackFormat.FullDisplay(code);
                if (!string.IsNullOrWhiteSpace(detail)
                    && !string.Equals(detail, code, StringComparison.OrdinalIgnoreCase))
                {
                    textPanel.Children.Add(new TextBlock
                    {
                        Text = detail,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0),
                    });
                }
                foreach (var p in products.Where(p =>
                             string.Equals(MarketplaceRackFormat.NormalizeCode(p.EffectiveMarketplaceLocation),
                                 code, StringComparison.OrdinalIgnoreCase)))
                {
                    textPanel.Children.Add(new TextBlock
                    {
                        Text = p.Name,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 5, 0, 0),
                    });
                }
                grid.Children.Add(textPanel);
                card.Child = grid;
                panel.Children.Add(card);
            }
        }

        panel.Children.Add(LegendTitle("KETERANGAN", 14));
        panel.Children.Add(LegendRow(new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(2),
            Background = PickFocusFill,
            BorderBrush = PickFocusStroke,
            BorderThickness = new Thickness(1),
        }, "Rak pesanan ini"));
        panel.Children.Add(LegendRow(new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(2),
            Background = PickDimFill,
            BorderBrush = PickDimStroke,
            BorderThickness = new Thickness(1),
        }, "Rak lain"));

        var zones = (_pickMap?.Shapes ?? new List<WarehouseShapeDto>())
            .Where(s => string.Equals(s.Kind, "zone", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(s.Label))
            .GroupBy(s => s.Label.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        if (zones.Count > 0)
        {
            panel.Children.Add(LegendTitle("ZONA", 14));
            foreach (var zone in zones)
            {
                var c = ParseHexColor(zone.Color, Color.FromRgb(100, 115, 139));
                var fill = new SolidColorBrush(c) { Opacity = 0.18 };
                panel.Children.Add(LegendRow(new Rectangle
                {
                    Width = 14,
                    Height = 14,
                    Fill = fill,
                    Stroke = new SolidColorBrush(c),
                    StrokeThickness = 1.4,
                    StrokeDashArray = new DoubleCollection { 3, 2 },
                }, zone.Label.Trim()));
            }
        }
    }

    /// <summary>
    /// Pillars always count as markers. Rect shapes count only when dark (all channels below 56)
    /// and no longer than 0.7 m on either side, the same darkness test used for rails. Shapes of
    /// any other kind never count.
    /// </summary>
    private static bool IsPickMapMarker(WarehouseShapeDto shape)
    {
        if (string.Equals(shape.Kind, "pillar", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.Equals(shape.Kind, "rect", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var color = ParseHexColor(shape.Color, Color.FromRgb(100, 115, 139));
        return color.R < 56 && color.G < 56 && color.B < 56 && Math.Max(shape.WidthM, shape.DepthM) <= 0.7;
    }

    /// <summary>
    /// Measures the text against the box and centres it inside. When the text is larger than the
    /// box, the offset is clamped to zero so the text starts at the box's corner. Hit testing is
    /// off so labels do not take mouse input on the canvas.
    /// </summary>
    private static void AddPickMapLabel(
        Canvas canvas,
        Point origin,
        double boxW,
        double boxH,
        string text,
        string colorHex,
        double fontSize)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Foreground = ParseHexBrush(colorHex, Color.FromRgb(15, 23, 42)),
            IsHitTestVisible = false,
        };
        label.Measure(new Size(boxW, boxH));
        Canvas.SetLeft(label, origin.X + Math.Max(0, (boxW - (label.DesiredSize.Width)) / 2));
        Canvas.SetTop(label, origin.Y + Math.Max(0, (boxH - (label.DesiredSize.Height)) / 2));
        canvas.Children.Add(label);
    }

    /// <summary>
    /// Accepts any string that WPF's ColorConverter understands, such as #RRGGBB, #AARRGGBB or
    /// named colours. Blank input, or a string that fails to parse, returns the fallback.
    /// </summary>
    private static Color ParseHexColor(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        try
        {
            return (Color)ColorConverter.ConvertFromString(hex.Trim());
        }
        catch
        {
            return fallback;
        }
    }

    private static SolidColorBrush ParseHexBrush(string? hex, Color fallback) =>
        new(ParseHexColor(hex, fallback));

    /// <summary>
    /// Toggles the product's location detail and marks the event handled so it stops bubbling to
    /// parent elements.
    /// </summary>
    private void OnMarketplaceLocationBadgeClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: WarehouseMarketplaceProduct product })
        {
            return;
        }

        product.ToggleLocationDetail();
        e.Handled = true;
    }

    /// <summary>
    /// Cancels the previous order's downloads and assigns memory-cached thumbnails immediately. The
    /// rest are downloaded at 160 px, at most 6 at a time. Bitmaps are decoded on the thread pool
    /// and assigned through the dispatcher, with a second token check so a late result does not
    /// reach a product after another order was chosen. Cancellation ends the work quietly.
    /// </summary>
    private async Task LoadMarketplaceThumbsAsync(IReadOnlyList<WarehouseMarketplaceProduct> products)
    {
        _marketplaceThumbCts?.Cancel();
        _marketplaceThumbCts?.Dispose();
        _marketplaceThumbCts = new CancellationTokenSource();
        var token = _marketplaceThumbCts.Token;

        // produk yang sudah ada di cache memori tampil langsung
        foreach (var product in products)
        {
            if (string.IsNullOrWhiteSpace(product.ImageUrl))
            {
                continue;
            }
            var cached = NativeImageLoader.TryGetMemoryCached(product.ImageUrl, 160);
            if (cached != null)
            {
                product.ThumbImage = cached;
            }
        }

        // sisanya dimuat paralel, paling banyak 6 sekaligus
        using var gate = new SemaphoreSlim(6);
        var pending = products
            .Where(p => !string.IsNullOrWhiteSpace(p.ImageUrl) && p.ThumbImage is null)
            .Select(async product =>
            {
                // Cancellation while waiting for a slot throws here, outside the try block; the
                // WhenAll handler below catches it.
                await gate.WaitAsync(token);
                try
                {
                    var bmp = await Task.Run(
                        () => NativeImageLoader.LoadBitmap(product.ImageUrl!, 160),
                        token);
                    if (token.IsCancellationRequested || bmp is null)
                    {
                        return;
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!token.IsCancellationRequested)
                        {
                            product.ThumbImage = bmp;
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    gate.Release();
                }
            });
        try
        {
            await Task.WhenAll(pending);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The button's Tag holds the sale id; the click is ignored when the Tag holds anything else.
    /// </summary>
    private async void OnStartPickingClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int saleId })
        {
            await OpenWorkAsync(saleId, readOnly: false);
        }
    }

    private async void OnReviewHistoryClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int saleId })
        {
            await OpenWorkAsync(saleId, readOnly: true);
        }
    }

    /// <summary>
    /// Fetches the sale's pick state and shows the work panel in place of the mode panels. Opens
    /// from history are read-only, and opens from the queue become read-only when the pick is not
    /// open. BindWorkPanel then adds further read-only conditions.
    /// </summary>
    private async Task OpenWorkAsync(int saleId, bool readOnly)
    {
        try
        {
            _work = await App.Api.GetWarehouseWorkAsync(saleId);
            _workOpenedAsHistory = readOnly;
            _workReadOnly = readOnly || !_work.Pick.IsOpen;
            BindWorkPanel();
            DashboardPanel.Visibility = Visibility.Collapsed;
            PickingPanel.Visibility = Visibility.Collapsed;
            HistoryPanel.Visibility = Visibility.Collapsed;
            MarketplacePanel.Visibility = Visibility.Collapsed;
            WorkPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Picking", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Fills the work panel from _work. The panel is read-only when opened from history, when the
    /// pick is closed or completed, or when nothing is pending. Progress uses decimals: 3 picked of
    /// 4 required gives 75, and zero required gives 0. The first line still needing quantity is
    /// selected, or the first line when every line is done.
    /// </summary>
    private void BindWorkPanel()
    {
        if (_work == null)
        {
            return;
        }

        _workReadOnly = _workOpenedAsHistory
            || !_work.Pick.IsOpen
            || string.Equals(_work.Pick.Status, "completed", StringComparison.OrdinalIgnoreCase)
            || _work.Pick.PendingCount <= 0;

        var progress = SizeProgressSummary(_work.Pick.Lines);
        var nextHint = NextSizeHint(_work.Pick.Lines, null);
        var totalRequired = _work.Pick.Lines.Sum(l => l.QtyRequired);
        var totalPicked = _work.Pick.Lines.Sum(l => l.QtyPicked);
        WorkInvoiceText.Text = _work.Sale.InvoiceNumber ?? $"Invoice #{_work.Sale.Id}";
        WorkMetaText.Text = _workReadOnly
            ? $"{_work.Sale.Customer ?? "—"}, Picking selesai, {progress}"
            : $"{_work.Sale.Customer ?? "—"}, {progress}";
        WorkProgressText.Text = string.IsNullOrWhiteSpace(nextHint)
            ? progress
            : $"{progress}, {nextHint}";
        WorkProgressBar.Value = totalRequired > 0
            ? (double)(totalPicked / totalRequired * 100m)
            : 0;
        // A pick that is still open but has nothing pending shows a closing status.
        WorkQueueStatusText.Text = _workReadOnly
            ? "Selesai"
            : _work.Pick.PendingCount <= 0
                ? "Menutup…"
                : "Dalam antrean";
        WorkDonePanel.Visibility = _workReadOnly ? Visibility.Visible : Visibility.Collapsed;
        WorkActivePanel.Visibility = _workReadOnly ? Visibility.Collapsed : Visibility.Visible;
        WorkReadOnlyBannerHost.Visibility = (_workOpenedAsHistory && _workReadOnly)
            ? Visibility.Visible
            : Visibility.Collapsed;
        WorkDamageBtn.IsEnabled = !_workReadOnly;

        // Setting ItemsSource to null first forces the list to rebuild, even when the same list
        // instance comes back.
        WorkLinesList.ItemsSource = null;
        WorkLinesList.ItemsSource = _work.Pick.Lines;
        var first = _work.Pick.Lines.FirstOrDefault(l => !l.IsComplete && l.QtyRemaining > 0)
                    ?? _work.Pick.Lines.FirstOrDefault();
        if (first != null)
        {
            WorkLinesList.SelectedItem = first;
            _selectedLine = first;
        }
        else
        {
            _selectedLine = null;
        }
        UpdateSelectedGuide();
    }

    /// <summary>
    /// Resets the mockup carousel to the selected line's first image, updates the rack text and
    /// starts loading the image.
    /// </summary>
    private void UpdateSelectedGuide()
    {
        UpdateWorkLineHint();
        _mockupViews = _selectedLine?.Views?.ToList() ?? new List<PosCatalogViewImage>();
        _mockupIndex = 0;
        WorkRackText.Text = string.IsNullOrWhiteSpace(_selectedLine?.WarehouseLocation)
            ? "Lokasi: belum diisi di master produk"
            : $"Lokasi, {_selectedLine.WarehouseLocation}";
        _ = ShowMockupAsync();
    }

    /// <summary>
    /// Shows the selected line's task card and hints. For a finished line, the remainder text and
    /// the hint switch to the next-size hint from NextSizeHint when one exists.
    /// </summary>
    private void UpdateWorkLineHint()
    {
        if (_selectedLine == null)
        {
            WorkLineHint.Text = "Pilih baris barang di kiri untuk mulai scan.";
            WorkTaskTitle.Text = "Belum ada tugas";
            WorkTaskMeta.Text = "—";
            WorkTaskBarcode.Text = "—";
            WorkTaskRemain.Text = "Sisa 0";
            UpdateScanControls();
            return;
        }

        var barcode = string.IsNullOrWhiteSpace(_selectedLine.ExpectedBarcode)
            ? "—"
            : _selectedLine.ExpectedBarcode;
        var size = string.IsNullOrWhiteSpace(_selectedLine.SizeLabel) ? "—" : _selectedLine.SizeLabel;
        WorkTaskTitle.Text = _selectedLine.Label;
        WorkTaskMeta.Text = $"Ukuran {size}, {_selectedLine.DisplayProgress}";
        WorkTaskBarcode.Text = barcode;
        var nextSizeHint = _work == null ? null : NextSizeHint(_work.Pick.Lines, _selectedLine);
        WorkTaskRemain.Text = _selectedLine.LineFinished
            ? (nextSizeHint ?? "Baris ini selesai")
            : $"Sisa {_selectedLine.QtyRemaining:N0} pcs";
        var doneHint = nextSizeHint ?? "Baris sudah terpenuhi. Pilih baris lain yang masih pending.";
        WorkLineHint.Text = _selectedLine.LineFinished
            ? doneHint
            : "Scan barcode yang cocok, lalu Enter / Konfirmasi.";
        WorkLineHintDone.Text = doneHint;
        UpdateScanControls();
    }

    /// <summary>
    /// The scan controls show only for an editable panel with an unfinished selected line; when
    /// hidden, the barcode box is cleared.
    /// </summary>
    private void UpdateScanControls()
    {
        var showScan = !_workReadOnly && _selectedLine != null && !_selectedLine.LineFinished;
        WorkScanPanel.Visibility = showScan ? Visibility.Visible : Visibility.Collapsed;
        WorkLineHintDone.Visibility = !showScan && _selectedLine != null && _selectedLine.LineFinished
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (!showScan)
        {
            WorkBarcodeBox.Text = string.Empty;
            return;
        }

        WorkBarcodeBox.IsEnabled = true;
        WorkScanBtn.IsEnabled = true;
    }

    /// <summary>
    /// Cancels any earlier load, clamps the index into range, then loads the image at 640 px on the
    /// thread pool, trying the memory cache first. A cancelled load leaves the UI alone because a
    /// newer call now owns it. A null bitmap or an exception shows the load-failure text.
    /// </summary>
    private async Task ShowMockupAsync()
    {
        _mockupCts?.Cancel();
        _mockupCts = new CancellationTokenSource();
        var token = _mockupCts.Token;

        if (_mockupViews.Count == 0)
        {
            MockupImage.Source = null;
            MockupEmptyText.Visibility = Visibility.Visible;
            MockupEmptyText.Text = string.IsNullOrWhiteSpace(_selectedLine?.MockupHint)
                ? "Belum ada foto mockup"
                : _selectedLine!.MockupHint;
            MockupZoneLabel.Text = "—";
            MockupIndexText.Text = "0 / 0";
            return;
        }

        _mockupIndex = Math.Clamp(_mockupIndex, 0, _mockupViews.Count - 1);
        var view = _mockupViews[_mockupIndex];
        MockupZoneLabel.Text = view.Label;
        MockupIndexText.Text = $"{_mockupIndex + 1} / {_mockupViews.Count}";
        MockupEmptyText.Visibility = Visibility.Collapsed;

        try
        {
            var bitmap = await Task.Run(
                () => NativeImageLoader.TryGetMemoryCached(view.ImageUrl, 640) ?? NativeImageLoader.LoadBitmap(view.ImageUrl, 640),
                token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            MockupImage.Source = bitmap;
            if (bitmap == null)
            {
                MockupEmptyText.Text = "Gagal memuat foto";
                MockupEmptyText.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            if (!token.IsCancellationRequested)
            {
                MockupImage.Source = null;
                MockupEmptyText.Text = "Gagal memuat foto";
                MockupEmptyText.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Steps back with wrap-around: index 0 with 3 images goes to (0 - 1 + 3) % 3 = 2.
    /// </summary>
    private void OnMockupPrevClick(object sender, RoutedEventArgs e)
    {
        if (_mockupViews.Count == 0)
        {
            return;
        }

        _mockupIndex = (_mockupIndex - 1 + _mockupViews.Count) % _mockupViews.Count;
        _ = ShowMockupAsync();
    }

    /// <summary>
    /// Steps forward with wrap-around: the last index returns to 0.
    /// </summary>
    private void OnMockupNextClick(object sender, RoutedEventArgs e)
    {
        if (_mockupViews.Count == 0)
        {
            return;
        }

        _mockupIndex = (_mockupIndex + 1) % _mockupViews.Count;
        _ = ShowMockupAsync();
    }

    /// <summary>
    /// Leaves the work panel, restores the current mode's panel and reloads it without waiting, so
    /// the list reflects any picks just made.
    /// </summary>
    private void OnWorkBackClick(object sender, RoutedEventArgs e)
    {
        WorkPanel.Visibility = Visibility.Collapsed;
        ShowModePanel();
        _ = ReloadCurrentModeAsync();
    }

    private void OnWorkLineSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedLine = WorkLinesList.SelectedItem as WarehousePickLineItem;
        UpdateSelectedGuide();
    }

    /// <summary>
    /// Enter submits the scan and is marked handled; other keys pass through.
    /// </summary>
    private async void OnWorkBarcodeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        await ScanSelectedLineAsync();
    }

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        await ScanSelectedLineAsync();
    }

    /// <summary>
    /// Finished lines are skipped silently, and a read-only panel, missing line or placeholder text
    /// prompts the user. The server returns the updated pick, which is rebound. BindWorkPanel
    /// selects the first pending line, so if the scanned line is still unfinished it is selected
    /// again and the box is cleared and focused for the next scan.
    /// </summary>
    private async Task ScanSelectedLineAsync()
    {
        if (_selectedLine?.LineFinished == true)
        {
            return;
        }
        if (_workReadOnly || _selectedLine == null || IsPlaceholder(WorkBarcodeBox))
        {
            MessageBox.Show("Pilih baris dan isi barcode.", "Picking", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var barcode = WorkBarcodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        try
        {
            // The id is captured before the call because rebinding the panel replaces
            // _selectedLine.
            var selectedId = _selectedLine.Id;
            var work = await App.Api.ScanWarehouseLineAsync(selectedId, barcode);
            _work = work;
            BindWorkPanel();
            var next = _work.Pick.Lines.FirstOrDefault(l => l.Id == selectedId && !l.LineFinished);
            if (next != null)
            {
                WorkLinesList.SelectedItem = next;
                WorkBarcodeBox.Text = string.Empty;
                WorkBarcodeBox.Focus();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a small modal notes dialog in code; only Save sets a true result, and empty notes
    /// send nothing. After the report, the pick is fetched again and rebound.
    /// </summary>
    private async void OnDamageClick(object sender, RoutedEventArgs e)
    {
        if (_workReadOnly || _selectedLine == null)
        {
            MessageBox.Show("Pilih baris dulu.", "Picking", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var notesBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 80,
            Padding = new Thickness(8),
        };
        var save = new Button
        {
            Content = "Simpan",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 8, 0, 0),
        };
        var panel = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
        DockPanel.SetDock(save, Dock.Bottom);
        panel.Children.Add(save);
        panel.Children.Add(notesBox);
        var dialog = new Window
        {
            Title = "Catatan kerusakan",
            Width = 400,
            Height = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Content = panel,
        };
        save.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(notesBox.Text))
        {
            return;
        }

        try
        {
            await App.Api.ReportWarehouseDamageAsync(_selectedLine.Id, notesBox.Text.Trim());
            var saleId = _work?.Sale.Id;
            if (saleId.HasValue)
            {
                _work = await App.Api.GetWarehouseWorkAsync(saleId.Value);
                BindWorkPanel();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kerusakan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Blocked only when the line has neither the wrong-item flag nor any picked quantity. The
    /// dialog asks for a quantity and notes, and both are required. The quantity must parse, under
    /// the current culture, as a decimal above 0. After the report, the work is fetched again and
    /// rebound.
    /// </summary>
    private async void OnWrongItemClick(object sender, RoutedEventArgs e)
    {
        if (_selectedLine == null)
        {
            MessageBox.Show("Pilih baris produk dulu.", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_selectedLine.CanReportWrongItem && _selectedLine.QtyPicked <= 0)
        {
            MessageBox.Show("Baris belum dikeluarkan — tidak bisa lapor salah baju.", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // order maksimal = yang sudah dikeluarkan (expected / SO), min 1 — bukan stok gudang
        var maxQty = Math.Max(1, (int)Math.Round(_selectedLine.QtyPicked));

        var qtyBox = new TextBox
        {
            Text = "1",
            MinWidth = 120,
            Width = 120,
            MinHeight = 36,
            Height = 36,
            Padding = new Thickness(10, 6, 10, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var notesBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinHeight = 110,
            Height = 110,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 12),
        };
        // The maximum in the hint is the picked quantity rounded, with a floor of 1: 4 picked
        // gives 4, and 0 picked gives 1.
        var hint = new TextBlock
        {
            Text = $"Isi jumlah pcs yang salah saja (maks {maxQty}). Contoh: order 4, salah 1 → isi 1. Gudang cukup scan ulang sejumlah itu.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
        };
        var save = new Button
        {
            Content = "Lapor & buka ulang pick",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 36,
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(hint);
        panel.Children.Add(new TextBlock { Text = "Jumlah salah", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(qtyBox);
        panel.Children.Add(new TextBlock { Text = "Keterangan (mis. lengan panjang)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(notesBox);
        panel.Children.Add(save);
        var dialog = new Window
        {
            Title = "Lapor salah baju",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Content = panel,
            ResizeMode = ResizeMode.NoResize,
        };
        save.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(notesBox.Text))
        {
            return;
        }
        if (!decimal.TryParse(qtyBox.Text.Trim(), out var qty) || qty <= 0)
        {
            MessageBox.Show("Jumlah salah harus angka lebih dari 0.", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await App.Api.ReportWarehouseWrongItemAsync(_selectedLine.Id, notesBox.Text.Trim(), qty);
            MessageBox.Show(
                $"Laporan ×{qty:N0} dicatat. Gudang cukup scan ulang sejumlah yang dilaporkan.",
                "Salah baju",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            var saleId = _work?.Sale.Id;
            if (saleId.HasValue)
            {
                _work = await App.Api.GetWarehouseWorkAsync(saleId.Value);
                BindWorkPanel();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Size labels are trimmed and uppercased. Without one, the text inside the label's last
    /// parentheses is used when it is 1 to 23 characters long, so "Kaos (XL)" gives XL; otherwise
    /// the group is "Pcs". Parenthesis text is not uppercased, but grouping compares
    /// case-insensitively.
    /// </summary>
    private static string SizeGroupKey(WarehousePickLineItem line)
    {
        if (!string.IsNullOrWhiteSpace(line.SizeLabel))
        {
            return line.SizeLabel.Trim().ToUpperInvariant();
        }
        var label = line.Label ?? "";
        var open = label.LastIndexOf('(');
        var close = label.LastIndexOf(')');
        if (open >= 0 && close > open)
        {
            var inside = label[(open + 1)..close].Trim();
            if (inside.Length > 0 && inside.Length < 24)
            {
                return inside;
            }
        }
        return "Pcs";
    }

    /// <summary>
    /// Joins per-size picked/required totals in order of first appearance. For example, lines M
    /// 1/2, M 1/1 and L 0/1 give "M 2/3, L 0/1". With no lines it returns 0/0.
    /// </summary>
    private static string SizeProgressSummary(IEnumerable<WarehousePickLineItem> lines)
    {
        var parts = lines
            .GroupBy(SizeGroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var picked = g.Sum(x => x.QtyPicked);
                var required = g.Sum(x => x.QtyRequired);
                return $"{g.Key} {picked:0}/{required:0}";
            })
            .ToList();
        return parts.Count == 0 ? "0/0" : string.Join(", ", parts);
    }

    /// <summary>
    /// Returns a hint only when at least one line is done, another line is still pending, and the
    /// current line, if any, is not itself pending. The hint names the first such pending line in
    /// list order with its size and progress; after M is finished, for example, it may point to L
    /// 0/2.
    /// </summary>
    private static string? NextSizeHint(
        IEnumerable<WarehousePickLineItem> lines,
        WarehousePickLineItem? current)
    {
        var ordered = lines.ToList();
        var anyDone = ordered.Any(l => l.IsComplete || l.QtyRemaining <= 0);
        if (!anyDone)
        {
            return null;
        }
        var next = ordered.FirstOrDefault(l =>
            !l.IsComplete && l.QtyRemaining > 0
            && (current == null || l.Id != current.Id));
        if (next == null)
        {
            return null;
        }
        if (current != null && !current.IsComplete && current.QtyRemaining > 0)
        {
            return null;
        }
        var nextSize = SizeGroupKey(next);
        return $"Selesai. Lanjutkan ke {nextSize} {next.QtyPicked:0}/{next.QtyRequired:0}";
    }
}
