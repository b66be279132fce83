/*
 * Shows a sales dashboard for a chosen period. LoadAsync fetches one response through
 * App.Api.GetSalesDashboardAsync, using the period held in _period, _from and _to. Bind then fills
 * the summary texts, the channel cards, the top-ten lists and a channel table built in code, and
 * it caches the chart data. Preset buttons, the range picker, the header refresh and the Loaded
 * event all end in LoadAsync. Switching the trend mode or resizing a chart redraws from the cached
 * _charts and _saleChannelRows without a new request, so Bind must store those caches and
 * _showAmounts before it calls RenderCharts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Dasbor penjualan: ringkasan transaksi, item produk/jasa, omzet per
/// channel, dan tren harian/per jam untuk periode yang dipilih (Hari ini,
/// Minggu Ini, Bulan Ini, atau pilihan sendiri) dari tombol di atas kotak tanggal.
/// </summary>
public partial class SalesDashboardModuleView : UserControl, IRefreshableModule
{
    // Biru untuk toko offline, ungu untuk website, oranye untuk Shopee, dan
    // merah mawar untuk TikTok Shop, biar cepat ketebak channel mana yang ramai.
    private static readonly Color[] ChannelColors =
    [
        Color.FromRgb(0x02, 0x84, 0xC7),
        Color.FromRgb(0x7C, 0x3A, 0xED),
        Color.FromRgb(0xEA, 0x58, 0x0C),
        Color.FromRgb(0xE1, 0x1D, 0x48)
    ];

    // Grafik komposisi per channel: biru berlapis dari yang paling pekat ke
    // paling muda supaya mudah dibedakan, diselingi abu abu.
    private static readonly Color[] SaleChannelColors =
    [
        Color.FromRgb(0x1E, 0x3A, 0x8A),
        Color.FromRgb(0x25, 0x63, 0xEB),
        Color.FromRgb(0x60, 0xA5, 0xFA),
        Color.FromRgb(0x47, 0x55, 0x69),
        Color.FromRgb(0x94, 0xA3, 0xB8),
        Color.FromRgb(0x0F, 0x17, 0x2A),
        Color.FromRgb(0x93, 0xC5, 0xFD),
        Color.FromRgb(0xCB, 0xD5, 0xE1)
    ];

    // Warna grafik Produk lawan Jasa.
    private static readonly Color[] ProdukJasaColors =
    [
        Color.FromRgb(0x02, 0x84, 0xC7),
        Color.FromRgb(0x08, 0x91, 0xB2)
    ];

    // Warna tabel channel (biru gelap sampai abu abu untuk teks dan garis).
    private static readonly SolidColorBrush ChSlate900 = new(Color.FromRgb(0x0F, 0x17, 0x2A));
    /// <summary>
    /// The slate brushes are shared by every row of the channel table that BindSaleChannels builds,
    /// so a change here restyles the header, the body and the total row together.
    /// </summary>
    private static readonly SolidColorBrush ChSlate700 = new(Color.FromRgb(0x33, 0x41, 0x55));
    private static readonly SolidColorBrush ChSlate500 = new(Color.FromRgb(0x64, 0x74, 0x8B));
    private static readonly SolidColorBrush ChSlate400 = new(Color.FromRgb(0x94, 0xA3, 0xB8));
    private static readonly SolidColorBrush ChLine = new(Color.FromRgb(0xE2, 0xE8, 0xF0));
    private static readonly SolidColorBrush ChLineSoft = new(Color.FromRgb(0xF1, 0xF5, 0xF9));

    /// <summary>
    /// Holds "today", "week", "month" or "custom". These match the Tag strings of the period
    /// buttons and the keys that StyleFor compares, and the value is sent unchanged to the API and
    /// to the detail window.
    /// </summary>
    private string _period = "month";
    /// <summary>
    /// _from and _to are "yyyy-MM-dd" strings sent with _period. They change only in
    /// ApplyPresetDates and RangePicker_Applied.
    /// </summary>
    private string _from;
    private string _to;
    /// <summary>
    /// Either "daily" or "hourly", matching the Tag of the trend buttons. It decides which trend
    /// chart RenderCharts draws.
    /// </summary>
    private string _trendMode = "daily";
    private bool _showAmounts = true;
    /// <summary>
    /// Stays null until the first successful load, and RenderCharts does nothing while it is null.
    /// </summary>
    private SalesDashboardCharts _charts;
    /// <summary>
    /// Keeps the last channel rows so that RenderSaleChannelCharts can redraw on resize or a mode
    /// switch without the response.
    /// </summary>
    private IReadOnlyList<SalesDashboardChannel> _saleChannelRows = Array.Empty<SalesDashboardChannel>();

    public SalesDashboardModuleView()
    {
        InitializeComponent();
        // Sets the month range before the first load, so the Loaded handler already has _from and
        // _to to send.
        ApplyPresetDates("month", false);
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// LoadAsync catches its own exceptions and writes them to StatusText, so awaiting it in an
    /// async void handler does not let a failed request escape.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// The task is discarded. Errors still end up in StatusText because LoadAsync catches them.
    /// </summary>
    public void RefreshFromHeader() => _ = LoadAsync();

    // Satu pintu buat empat tombol periode.
    private async void Preset_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string can change the period, so any other sender is
        // ignored.
        if (sender is not Button button || button.Tag is not string period) return;
        _period = period;
        HighlightPeriodButtons();

        // Choosing "custom" only opens the picker and loads nothing. Until RangePicker_Applied
        // fires, _period is "custom" while _from and _to still hold the previous range.
        if (period == "custom")
        {
            CustomRangePanel.Visibility = Visibility.Visible;
            RangePicker.OpenPopup();
            return;
        }

        CustomRangePanel.Visibility = Visibility.Collapsed;
        ApplyPresetDates(period, false);
        await LoadAsync();
    }

    private async void RangePicker_Applied(object sender, EventArgs e)
    {
        _period = "custom";
        // The picker dates are stored in the same "yyyy-MM-dd" form that ApplyPresetDates writes,
        // so both paths send identical formats to the API.
        _from = RangePicker.FromDate.ToString("yyyy-MM-dd");
        _to = RangePicker.ToDate.ToString("yyyy-MM-dd");
        HighlightPeriodButtons();
        CustomRangePanel.Visibility = Visibility.Visible;
        await LoadAsync();
    }

    // Grafik transaksi: harian di grafik garis, per jam di grafik kolom
    // sendiri lengkap dengan ringkasan jam paling ramai dan peringkat 5 jam
    // teramai. Cuma ganti tampilan, tidak panggil ulang API.
    private void TrendMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string mode) return;
        _trendMode = mode;
        // ApplyTrendModeUi swaps which chart is visible before RenderCharts draws into it, so the
        // newly shown chart gets drawn at its own size.
        ApplyTrendModeUi();
        RenderCharts();
    }

    private void TopProdukDetail_Click(object sender, RoutedEventArgs e) =>
        OpenTopDetail("produk", "Produk Terlaris — detail");

    private void TopJasaDetail_Click(object sender, RoutedEventArgs e) =>
        OpenTopDetail("jasa", "Jasa Terlaris — detail");

    private void OpenTopDetail(string kind, string title)
    {
        // The detail window gets the current period and range strings, so it shows the same range
        // as the dashboard, custom ranges included.
        var window = new SalesDashboardTopDetailWindow(Window.GetWindow(this), kind, title, _period, _from, _to);
        window.ShowDialog();
    }

    private void ApplyPresetDates(string period, bool showCustom)
    {
        var now = DateTime.Today;
        // Every range ends today. "today" covers one day, "week" starts on Monday, and any other
        // value, "month" included, starts on the first of the month.
        var (from, to) = period switch
        {
            "today" => (now, now),
            "week" => (StartOfWeek(now), now),
            _ => (new DateTime(now.Year, now.Month, 1), now)
        };

        RangePicker.SetRange(from, to);
        _from = from.ToString("yyyy-MM-dd");
        _to = to.ToString("yyyy-MM-dd");
        // The showCustom flag is false at every call shown here, so applying a preset always hides
        // the custom range panel.
        CustomRangePanel.Visibility = showCustom ? Visibility.Visible : Visibility.Collapsed;
        HighlightPeriodButtons();
    }

    private static DateTime StartOfWeek(DateTime date)
    {
        // Counts the days since Monday. Monday (1) gives (1+6)%7 = 0, Wednesday (3) gives 2, and
        // Sunday (0) gives 6, so the week always starts on the previous Monday.
        var offset = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-offset).Date;
    }

    private void HighlightPeriodButtons()
    {
        // All four buttons are restyled on each call, so exactly the one whose period equals
        // _period looks active.
        BtnToday.Style = StyleFor("today");
        BtnWeek.Style = StyleFor("week");
        BtnMonth.Style = StyleFor("month");
        BtnCustom.Style = StyleFor("custom");
    }

    private Style StyleFor(string period)
    {
        // Both style keys are looked up with FindResource, so the resources "SdSegBtnActive" and
        // "SdSegBtn" must exist in the control's resource scope.
        var key = _period == period ? "SdSegBtnActive" : "SdSegBtn";
        return (Style)FindResource(key);
    }

    private Style TrendStyleFor(string mode)
    {
        var key = _trendMode == mode ? "SdSegBtnActive" : "SdSegBtn";
        return (Style)FindResource(key);
    }

    private void ApplyTrendModeUi()
    {
        BtnTrendDaily.Style = TrendStyleFor("daily");
        BtnTrendHourly.Style = TrendStyleFor("hourly");

        // The daily and hourly charts, the title, the hint and the peak-hour banner all follow
        // this one flag, so they always switch together.
        var hourly = _trendMode == "hourly";
        MarketplaceTrendChart.Visibility = hourly ? Visibility.Collapsed : Visibility.Visible;
        HourlyTrendChart.Visibility = hourly ? Visibility.Visible : Visibility.Collapsed;

        TrendTitleText.Text = hourly ? "Jam paling rame" : "Tren transaksi harian";
        TrendHintText.Text = hourly
            ? "Biru tua = jam paling rame, garis putus-putus = rata-rata per jam. Arahkan mouse ke kolom untuk angka lengkap."
            : "Arahkan mouse ke satu hari, semua saluran di hari itu muncul bersama.";
        PeakHourBanner.Visibility = hourly ? Visibility.Visible : Visibility.Collapsed;
        // Insights are rebuilt only when the hourly view is shown. Bind calls this method after
        // every load, so the banner never shows an older period.
        if (hourly) BindHourlyInsights();
    }

    // Ringkasan cepat sebelum grafik dibaca: jam yang paling rame plus
    // peringkat 5 jam teramai. Data ini berasal dari SalesDashboardCharts
    // untuk periode yang sama, tidak ada panggilan tambahan.
    private void BindHourlyInsights()
    {
        // With no chart data or no hourly values, the message is shown and old tiles are removed
        // rather than left over from an earlier period.
        if (_charts == null || _charts.HourlyValues.Count == 0)
        {
            PeakHourText.Text = "Belum ada transaksi di periode ini.";
            TopHoursPanel.Children.Clear();
            return;
        }

        // Pairs each hour label with the value at the same index, counting a missing value as 0.
        // It drops empty hours and keeps the five busiest. OrderByDescending is stable, so hours
        // with equal counts stay in label order.
        var ranking = _charts.HourlyLabels
            .Select((label, i) => (Label: label, Count: i < _charts.HourlyValues.Count ? _charts.HourlyValues[i] : 0))
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .Take(5)
            .ToList();
        // The total covers all hourly values, not just the top five, so each percentage is a share
        // of the whole period.
        var total = _charts.HourlyValues.Sum();

        // The headline uses the backend's PeakHourLabel as given. The tiles below are ranked here
        // from the values.
        PeakHourText.Text = ranking.Count == 0
            ? "Belum ada transaksi di periode ini."
            : $"{_charts.PeakHourLabel}, total {total.ToString("N0", CultureInfo.GetCultureInfo("id-ID"))} transaksi di semua jam.";

        TopHoursPanel.Children.Clear();
        for (var i = 0; i < ranking.Count; i++)
        {
            var item = ranking[i];
            // For example, 30 transactions at 12:00 out of a total of 40 gives 30 / 40 * 100 = 75,
            // shown as "75%". A zero total gives 0 instead of dividing.
            var pct = total > 0 ? item.Count / total * 100 : 0;
            var tile = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xBF, 0xDB, 0xFE)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 8, 6),
                ToolTip = $"{item.Label}\n{item.Count:N0} transaksi ({pct:0.#}% dari periode)"
            };
            // A zero initial delay makes the tooltip with exact numbers appear as soon as the
            // mouse enters the tile.
            ToolTipService.SetInitialShowDelay(tile, 0);
            tile.Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = $"#{i + 1}  Jam {item.Label}", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)) },
                    new TextBlock { Text = $"{item.Count.ToString("N0", CultureInfo.GetCultureInfo("id-ID"))} transaksi, {pct:0.#}%", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)), Margin = new Thickness(0, 2, 0, 0) }
                }
            };
            TopHoursPanel.Children.Add(tile);
        }
    }

    // Muat ulang dasbor untuk periode yang sedang dipilih.
    private async Task LoadAsync()
    {
        // The loading text is set before the request. On success it is replaced by the period or
        // timestamp line, and on failure by the error.
        StatusText.Text = "Memuat…";
        try
        {
            // A failure here or inside Bind lands in the catch below. In that case the screen
            // keeps whatever the previous load had bound.
            var data = await App.Api.GetSalesDashboardAsync(_period, _from, _to);
            Bind(data);
            // Shows the generation time when the backend sends one, otherwise the period label.
            StatusText.Text = string.IsNullOrWhiteSpace(data.GeneratedAtLabel)
                ? $"Periode {data.RangeLabel}"
                : $"Diperbarui {data.GeneratedAtLabel}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Gagal memuat: {ex.Message}";
        }
    }

    private void Bind(SalesDashboardResponse data)
    {
        RangeLabelText.Text = data.RangeLabel;

        TransactionsText.Text = data.Summary.Transactions.ToString("N0");
        ProdukQtySummaryText.Text = FormatQty(data.Summary.ProdukQty);
        JasaQtySummaryText.Text = FormatQty(data.Summary.JasaQty);

        // When a type row is missing, a default row with only a label is used, so its quantity and
        // share fall back to the row's defaults instead of failing.
        var produk = data.ByType.FirstOrDefault(x => x.Type == "produk") ?? new SalesDashboardTypeRow { Label = "Produk" };
        var jasa = data.ByType.FirstOrDefault(x => x.Type == "jasa") ?? new SalesDashboardTypeRow { Label = "Jasa" };

        ProdukQtyText.Text = $"{FormatQty(produk.Qty)} item";
        ProdukMetaText.Text = $"{produk.ShareLabel} dari total item";
        JasaQtyText.Text = $"{FormatQty(jasa.Qty)} item";
        JasaMetaText.Text = $"{jasa.ShareLabel} dari total item";

        // Lebar bar porsi dihitung dari lebar track induknya.
        var trackWidth = Math.Max(80, ProdukBar.Parent is FrameworkElement track ? track.ActualWidth : 400);
        if (trackWidth < 40) trackWidth = 400;
        // The share percent is turned into a 0–1 fraction and clamped, and the bar never goes
        // below 4 px. For example, a 300 px track at 25% gives a 75 px bar, and 0% still leaves a
        // 4 px sliver.
        ProdukBar.Width = Math.Max(4, trackWidth * (double)Math.Clamp(produk.SharePercent / 100m, 0m, 1m));
        JasaBar.Width = Math.Max(4, trackWidth * (double)Math.Clamp(jasa.SharePercent / 100m, 0m, 1m));

        // Kalau backend belum kirim "channels", isi darurat Shopee dan TikTok
        // Shop dari kolom marketplace.
        var channels = data.Channels.Count > 0
            ? data.Channels
            : new List<SalesDashboardChannel>
            {
                new() { Key = "shopee", Label = "Shopee", Transactions = data.Marketplace.Shopee.Transactions, ItemQty = data.Marketplace.Shopee.ItemQty },
                new() { Key = "tiktok", Label = "TikTok Shop", Transactions = data.Marketplace.Tiktok.Transactions, ItemQty = data.Marketplace.Tiktok.ItemQty }
            };

        // In the fallback list only Shopee and TikTok exist, so the offline and website cards find
        // no row and show zeros.
        BindChannel(OfflineOmzetText, OfflineMetaText, channels, "offline", data.ShowAmounts);
        BindChannel(WebsiteOmzetText, WebsiteMetaText, channels, "website", data.ShowAmounts);
        BindChannel(ShopeeOmzetText, ShopeeMetaText, channels, "shopee", data.ShowAmounts);
        BindChannel(TiktokOmzetText, TiktokMetaText, channels, "tiktok", data.ShowAmounts);
        ChannelHintText.Text = data.ShowAmounts
            ? "Toko offline, website, Shopee, dan TikTok Shop. Omzet masih kotor, belum dipotong komisi."
            : "Toko offline, website, Shopee, dan TikTok Shop.";

        // The lists show at most ten entries, while each empty marker depends on the full list
        // count.
        TopProdukList.ItemsSource = data.TopProduk.Take(10).ToList();
        TopProdukEmpty.Visibility = data.TopProduk.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        TopJasaList.ItemsSource = data.TopJasa.Take(10).ToList();
        TopJasaEmpty.Visibility = data.TopJasa.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // _showAmounts must be set before RenderCharts runs, because RenderSaleChannelCharts reads
        // the field rather than the response.
        _showAmounts = data.ShowAmounts;
        BindSaleChannels(data.SaleChannels, data.ShowAmounts);

        // The charts are cached last so that RenderCharts, and any later resize or mode switch,
        // draws this response.
        _charts = data.Charts;
        ApplyTrendModeUi();
        RenderCharts();
    }

    // Channel tanpa nama pakai kelabu muda, bukan warna channel, supaya dari
    // jauh langsung ketebak mana yang bukan channel resmi.
    private static Color SaleChannelColor(string label, int index)
    {
        // Any label that starts with "Tanpa", ignoring case and leading spaces, gets light gray.
        // Other labels take the palette by index modulo 8, so index 9 reuses the color at index 1.
        if (label.TrimStart().StartsWith("Tanpa", System.StringComparison.OrdinalIgnoreCase))
            return Color.FromRgb(0xCB, 0xD5, 0xE1);
        return SaleChannelColors[index % SaleChannelColors.Length];
    }

    /// <summary>
    /// Uses the same "Tanpa" test as SaleChannelColor, so the gray rows are exactly the ones the
    /// charts may leave out.
    /// </summary>
    private static bool IsUnnamedChannel(string label) =>
        label.TrimStart().StartsWith("Tanpa", System.StringComparison.OrdinalIgnoreCase);

    // Aturan kolom yang sama dipakai header dan isi, supaya angkanya rata
    // kanan persis satu sama lain.
    private static Grid NewChannelGrid(bool showAmounts)
    {
        var grid = new Grid();
        // The name column takes the leftover width, at least 150, and the number columns are
        // fixed. That gives 4 columns when amounts are hidden and 6 when shown, with the share
        // column always last.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 150 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        if (showAmounts)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        return grid;
    }

    private static TextBlock ChannelCell(Grid g, int col, string text, Brush fg,
        double size = 12.5, FontWeight? weight = null, bool right = true)
    {
        // Cells are right aligned by default with a 16 px right margin, and long text is trimmed
        // with an ellipsis so the fixed columns never overflow.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(right ? 0 : 0, 0, right ? 16 : 0, 0)
        };
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
        return tb;
    }

    // Persentase porsi digambar di bar visual dengan lebar tetap, jadi
    // channel yang lebih besar sudah pasti kelihatan lebih panjang barnya.
    private static void ChannelShareCell(Grid g, int col, double pct, Color color, bool active)
    {
        // The bar track is a fixed 110 px and the percent text a fixed 48 px, so bars and numbers
        // line up across rows.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var track = new Border
        {
            Width = 110, Height = 6, CornerRadius = new CornerRadius(2),
            Background = ChLineSoft,
            VerticalAlignment = VerticalAlignment.Center
        };
        // For example, pct 40 gives a 110 * 40 / 100 = 44 px fill. Values above 100 are capped,
        // and tiny shares still get 3 px.
        if (active && pct > 0)
        {
            track.Child = new Border
            {
                Width = Math.Max(3, 110 * Math.Clamp(pct, 0, 100) / 100.0),
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(color)
            };
        }
        panel.Children.Add(track);
        panel.Children.Add(new TextBlock
        {
            Text = active ? pct.ToString("0.#", CultureInfo.GetCultureInfo("id-ID")) + "%" : "0%",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = active ? ChSlate700 : ChSlate400,
            Width = 48,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(panel, col);
        g.Children.Add(panel);
    }

    // Breakdown penjualan per channel (Offline/Website/Shopee/TikTok Shop/dst),
    // urut dari porsi terbesar (omzet, atau transaksi kalau omzet disembunyikan).
    private void BindSaleChannels(IReadOnlyList<SalesDashboardChannel> rows, bool showAmounts)
    {
        // The rows are cached before the empty check, so the charts also see an empty list and
        // clear themselves.
        _saleChannelRows = rows;
        SaleChannelRows.Children.Clear();

        // A table appears only when at least one channel has a transaction. Otherwise the empty
        // message shows and the previous rows stay cleared.
        var any = rows.Any(r => r.Transactions > 0);
        SaleChannelEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        if (!any) return;

        var culture = CultureInfo.GetCultureInfo("id-ID");
        var totalTxn = rows.Sum(r => r.Transactions);
        var totalOmzet = rows.Sum(r => r.Omzet);
        var totalItem = rows.Sum(r => r.ItemQty);
        // Dasar porsi: omzet kalau nominal boleh tampil, kalau tidak jumlah transaksi.
        var shareTotal = showAmounts ? (double)totalOmzet : totalTxn;
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // The column rules are copied into new ColumnDefinition objects because WPF lets a
        // definition belong to only one grid.
        foreach (ColumnDefinition definition in NewChannelGrid(showAmounts).ColumnDefinitions)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = definition.Width, MinWidth = definition.MinWidth });
        }
        var col = 0;
        ChannelCell(grid, col++, "Channel", ChSlate500, 11, FontWeights.SemiBold, right: false);
        ChannelCell(grid, col++, "Transaksi", ChSlate500, 11, FontWeights.SemiBold);
        ChannelCell(grid, col++, "Item", ChSlate500, 11, FontWeights.SemiBold);
        if (showAmounts)
        {
            ChannelCell(grid, col++, "Omzet", ChSlate500, 11, FontWeights.SemiBold);
            ChannelCell(grid, col++, "Rata-rata per nota", ChSlate500, 11, FontWeights.SemiBold);
        }
        // The margin is set to 0 so the "Porsi" header ends flush with the share cells below it,
        // which are not built with ChannelCell.
        ChannelCell(grid, col, showAmounts ? "Porsi omzet" : "Porsi transaksi", ChSlate500, 11, FontWeights.SemiBold).Margin = new Thickness(0);
        SaleChannelRows.Children.Add(new Border
            { BorderBrush = ChLine, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 8), Child = grid });

        // Tiap channel dikasih warna dari palet biru/abu tetap berdasarkan
        // urutan asli di data (bukan urutan tampil), konsisten dengan donut/bar
        // di grafik, warna tidak berubah cuma karena diurutkan.
        foreach (var (r, i) in rows.Select((r, i) => (r, i))
                     .OrderByDescending(x => showAmounts ? (double)x.r.Omzet : x.r.Transactions)
                     .ThenByDescending(x => x.r.Transactions))
        {
            var color = SaleChannelColor(r.Label, i);
            var active = r.Transactions > 0;
            var labelBrush = active ? ChSlate900 : ChSlate400;
            // For example, an omzet of 300,000 out of 1,000,000 gives 30. When the base total is
            // 0, every share is 0.
            var pct = shareTotal > 0 ? (showAmounts ? (double)r.Omzet : r.Transactions) * 100.0 / shareTotal : 0;
            // This is a decimal average per transaction. A channel with no transactions gets 0 and
            // shows "-" instead.
            var avg = r.Transactions > 0 ? r.Omzet / r.Transactions : 0;

            // Each row builds its own grid from the same rules, so its columns match the header.
            var row = NewChannelGrid(showAmounts);
            var c = 0;
            var channelCell = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            channelCell.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(color), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            channelCell.Children.Add(new TextBlock { Text = r.Label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = active ? ChSlate900 : ChSlate400, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(channelCell, c++);
            row.Children.Add(channelCell);

            ChannelCell(row, c++, r.Transactions.ToString("N0", culture), labelBrush);
            ChannelCell(row, c++, FormatQty(r.ItemQty), labelBrush);
            if (showAmounts)
            {
                ChannelCell(row, c++, FormatRp(r.Omzet), labelBrush, 13, FontWeights.SemiBold);
                ChannelCell(row, c++, active ? FormatRp(avg) : "-", active ? ChSlate700 : ChSlate400);
            }
            // The share cell goes in the column right after the last one filled, which is index 3
            // without amounts or 5 with them, the last column either way.
            ChannelShareCell(row, c, pct, color, active);

            SaleChannelRows.Children.Add(new Border
                { BorderBrush = ChLineSoft, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 9, 0, 9), Child = row });
        }

        // The total row is built from the same column rules as the other rows, so its totals line
        // up with the column figures above.
        var totalRow = NewChannelGrid(showAmounts);
        var t = 0;
        ChannelCell(totalRow, t++, "Total", ChSlate900, 13, FontWeights.Bold, right: false);
        ChannelCell(totalRow, t++, totalTxn.ToString("N0", culture), ChSlate900, 13, FontWeights.Bold);
        ChannelCell(totalRow, t++, FormatQty(totalItem), ChSlate900, 13, FontWeights.Bold);
        if (showAmounts)
        {
            ChannelCell(totalRow, t++, FormatRp(totalOmzet), ChSlate900, 13, FontWeights.Bold);
            // The overall average is total omzet divided by total transactions, which is not the
            // same as averaging the per-channel averages.
            ChannelCell(totalRow, t++, totalTxn > 0 ? FormatRp(totalOmzet / totalTxn) : "-", ChSlate700, 12.5, FontWeights.SemiBold);
        }
        SaleChannelRows.Children.Add(new Border { Padding = new Thickness(0, 10, 0, 2), Child = totalRow });
    }

    private void RenderSaleChannelCharts()
    {
        var culture = CultureInfo.GetCultureInfo("id-ID");
        // Colors are picked before channels without transactions are filtered out, so each channel
        // keeps the same color as its table row.
        var visible = _saleChannelRows
            .Select((r, i) => (Item: r, Color: SaleChannelColor(r.Label, i)))
            .Where(x => x.Item.Transactions > 0)
            .ToList();
        SaleChannelBarTitle.Text = _showAmounts ? "Omzet per channel" : "Item per channel";
        SaleChannelDonutTitle.Text = "Porsi transaksi per channel";
        SaleChannelNoteBox.Visibility = Visibility.Collapsed;
        // With no active channel, both charts are cleared and the note stays hidden.
        if (visible.Count == 0)
        {
            SaleChannelDonutChart.Children.Clear();
            SaleChannelBarChart.Children.Clear();
            return;
        }

        // Channel "Tanpa channel" (nota yang tidak di set channelnya) dikeluarkan
        // dari donut/bar kalau porsinya lebih dari separuh: kalau tidak, porsi
        // channel lain jadi mampet tidak kelihatan di grafiknya.
        var chartOnly = visible.Where(x => !IsUnnamedChannel(x.Item.Label)).ToList();
        var unnamedOnly = visible.Where(x => IsUnnamedChannel(x.Item.Label)).ToList();
        var grandTxn = visible.Sum(x => (double)x.Item.Transactions);
        var grandAmount = visible.Sum(x => AmountOf(x.Item));
        var unnamedTxn = unnamedOnly.Sum(x => (double)x.Item.Transactions);
        var unnamedAmount = unnamedOnly.Sum(x => AmountOf(x.Item));
        var canSplit = chartOnly.Count > 0 && unnamedOnly.Count > 0;
        // The unnamed slice is dropped only when named channels also exist and the unnamed share
        // is strictly above half. For example, 60 of 100 transactions (0.6) drops it, while
        // exactly 50 keeps it. The bar makes the same test separately on omzet, or on items when
        // amounts are hidden.
        var pie = canSplit && grandTxn > 0 && unnamedTxn / grandTxn > 0.50;
        var bar = canSplit && grandAmount > 0 && unnamedAmount / grandAmount > 0.50;

        var donutRows = pie ? chartOnly : visible;
        var barRows = bar ? chartOnly : visible;
        // The titles change only for the chart that actually dropped the unnamed slice.
        if (pie) SaleChannelDonutTitle.Text = "Porsi transaksi channel bernama";
        if (bar) SaleChannelBarTitle.Text = _showAmounts ? "Omzet channel bernama" : "Item channel bernama";
        AccountingChartRenderer.RenderDonut(
            SaleChannelDonutChart,
            donutRows.Select(x => x.Item.Label).ToList(),
            donutRows.Select(x => (double)x.Item.Transactions).ToList(),
            false,
            "Transaksi",
            donutRows.Select(x => x.Color).ToList(),
            true);
        // The bars draw AmountOf, which is omzet or item quantity, with the same per-channel
        // colors as the donut.
        AccountingChartRenderer.RenderChannelBars(
            SaleChannelBarChart,
            barRows.Select(x => x.Item.Label).ToList(),
            barRows.Select(x => AmountOf(x.Item)).ToList(),
            barRows.Select(x => x.Color).ToList(),
            _showAmounts);

        // Catatan pakai angka lengkap (tanpa rata-rata per transaksi) biar
        // tidak berisik, rata-ratanya tetap tampil di tabel.
        if (pie || bar)
        {
            // The note always reports the unnamed share of transactions, even when only the bar
            // chart dropped the slice.
            var unnamedPct = grandTxn > 0 ? (unnamedTxn / grandTxn * 100) : 0;
            var detail = _showAmounts ? $", {FormatRp(unnamedOnly.Sum(x => x.Item.Omzet))}" : "";
            SaleChannelNoteText.Text = $"Tanpa channel: {unnamedTxn.ToString("N0", culture)} transaksi ({unnamedPct.ToString("0.#", culture)}% dari semua nota){detail}. " +
                "Nota ini dibuat tanpa memilih channel di kasir, jadi tidak ikut grafik di atas supaya channel lain tetap terbaca. Angka lengkapnya ada di rincian di bawah.";
            SaleChannelNoteBox.Visibility = Visibility.Visible;
        }

        // This is omzet when amounts may be shown, otherwise item quantity. It is used for both
        // the split test and the bar values.
        double AmountOf(SalesDashboardChannel r) => _showAmounts ? (double)r.Omzet : (double)r.ItemQty;
    }

    // Re-render grafik mengikuti ukuran kartunya yang sebenarnya (responsif
    // terhadap jendela resize), tanpa memanggil ulang API dasbor.
    private void Chart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Sizes of 10 px or less, such as a chart that is collapsed or not yet measured, are
        // skipped.
        if (e.NewSize.Width > 10 && e.NewSize.Height > 10)
            RenderCharts();
    }

    private void RenderCharts()
    {
        // Before the first successful load there is nothing to draw, and this also skips the
        // channel charts.
        if (_charts == null) return;

        // The product/service donut and both marketplace charts are redrawn on every call,
        // whichever trend mode is active.
        AccountingChartRenderer.RenderDonut(
            ProdukJasaChart, _charts.ProdukJasaLabels, _charts.ProdukJasaValues, false, "Item", ProdukJasaColors, false);
        RenderSaleChannelCharts();
        // The marketplace donut draws transaction values and the bars draw quantity values. Both
        // use ChannelColors, so the colors match the trend lines.
        AccountingChartRenderer.RenderDonut(
            MarketplaceQtyChart, _charts.MarketplaceLabels, _charts.MarketplaceTxnValues, false, "Transaksi", ChannelColors, false);
        AccountingChartRenderer.RenderBars(
            MarketplaceTxnChart, _charts.MarketplaceLabels, _charts.MarketplaceQtyValues, true, false, ChannelColors);

        if (_trendMode == "hourly")
        {
            // Backend selalu kirim 24 titik (00 sampai 23); yang ditampilkan
            // jam 06 sampai 22, jam di luar itu baru ikut kalau ada transaksinya.
            var (hourLabels, hourValues) = TrimHourlyWindow(_charts.HourlyLabels, _charts.HourlyValues);
            AccountingChartRenderer.RenderHourlyColumns(HourlyTrendChart, hourLabels, hourValues);
        }
        else
        {
            // Offline and website fall back to zero series as long as the labels. Shopee and
            // TikTok are passed as they arrive.
            var offline = _charts.DailyOffline.Count > 0 ? _charts.DailyOffline : Zeros(_charts.DailyLabels.Count);
            var website = _charts.DailyWebsite.Count > 0 ? _charts.DailyWebsite : Zeros(_charts.DailyLabels.Count);
            AccountingChartRenderer.RenderTrendLines(
                MarketplaceTrendChart,
                _charts.DailyLabels,
                new[]
                {
                    ("Toko offline", ChannelColors[0], (IReadOnlyList<double>)offline),
                    ("Website", ChannelColors[1], (IReadOnlyList<double>)website),
                    ("Shopee", ChannelColors[2], _charts.DailyShopee),
                    ("TikTok Shop", ChannelColors[3], _charts.DailyTiktok)
                });
        }
    }

    private static (List<string> labels, List<double> values) TrimHourlyWindow(IReadOnlyList<string> labels, IReadOnlyList<double> values)
    {
        // If either list is empty there is nothing to pair, so both results are empty.
        if (labels.Count == 0 || values.Count == 0)
            return (new List<string>(), new List<double>());

        // Only indexes that exist in both lists are used, so labels and values stay paired.
        var count = Math.Min(labels.Count, values.Count);
        var hasEarly = false;
        var hasLate = false;
        for (var i = 0; i < count; i++)
        {
            if (values[i] <= 0) continue;
            if (i < 6) hasEarly = true;
            // Only index 23 counts as late, because hours up to 22 are already inside the default
            // window.
            if (i > 22) hasLate = true;
        }
        // For example, with 24 hours and sales only at 08 and 20, the window is 06 to 22 (17
        // columns). A sale at 03 moves the start to 00, and a sale at 23 moves the end to 23.
        var first = hasEarly ? 0 : 6;
        // When fewer than 23 values exist, the window ends at the last available index.
        var last = hasLate ? count - 1 : Math.Min(22, count - 1);

        var trimmedLabels = new List<string>();
        var trimmedValues = new List<double>();
        for (var i = first; i <= last && i < count; i++)
        {
            trimmedLabels.Add(labels[i]);
            trimmedValues.Add(values[i]);
        }
        return (trimmedLabels, trimmedValues);
    }

    private static void BindChannel(TextBlock omzet, TextBlock meta, IReadOnlyList<SalesDashboardChannel> channels, string key, bool showAmounts)
    {
        // A channel missing from the list shows 0 transactions, 0 items and, when amounts are
        // allowed, Rp 0.
        var item = channels.FirstOrDefault(x => x.Key == key);
        var txn = item?.Transactions ?? 0;
        var qty = item?.ItemQty ?? 0m;

        omzet.Visibility = Visibility.Visible;
        // With amounts shown, the main text is omzet and the meta line holds both counts.
        // Otherwise the transaction count moves up into the main text.
        if (showAmounts)
        {
            omzet.Text = FormatRp(item?.Omzet ?? 0);
            meta.Text = $"{txn:N0} transaksi, {FormatQty(qty)} item";
            return;
        }

        omzet.Text = $"{txn:N0} transaksi";
        meta.Text = $"{FormatQty(qty)} item";
    }

    /// <summary>
    /// Whole rupiah with id-ID grouping, so 1250000 becomes "Rp 1.250.000".
    /// </summary>
    private static string FormatRp(decimal amount) =>
        "Rp " + amount.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));

    /// <summary>
    /// A negative count is treated as 0 and yields an empty list.
    /// </summary>
    private static List<double> Zeros(int count) => Enumerable.Repeat(0d, Math.Max(0, count)).ToList();

    /// <summary>
    /// Uses at most two decimals with an id-ID comma, so 3 shows as "3" and 2.5 as "2,5".
    /// </summary>
    private static string FormatQty(decimal qty) =>
        qty.ToString("0.##", CultureInfo.GetCultureInfo("id-ID"));
}
