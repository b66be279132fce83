/*
 * Shows the full stock-aging list for one group, with an optional bucket filter and a name/SKU
 * search. Each load sends group, bucket, search text and a 500-item limit to the API, then
 * rebuilds the bucket switch from the returned counts, redraws the rows and loads thumbnails last.
 * Typing is debounced by a 350 ms timer, and a request counter drops results and errors from any
 * load that a newer one has overtaken.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Daftar lengkap umur stok (dibuka dari "Lihat semua" / klik kolom di panel umur stok).</summary>
public sealed class StockAgingWindow : Window
{
    /// <summary>
    /// Maximum number of rows requested per load; the status line shows how many matched in total.
    /// </summary>
    private const int ListLimit = 500;

    private readonly string _group;
    private string? _bucket;
    /// <summary>
    /// Incremented by every load; a response is used only if its number is still the latest.
    /// </summary>
    private int _requestSeq;

    private readonly ContentControl _bucketHost = new();
    private readonly TextBox _searchBox = new()
    {
        Width = 260,
        Height = 32,
        FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(8, 0, 8, 0),
        ToolTip = "Cari nama / SKU",
    };
    private readonly TextBlock _status = new() { FontSize = 12, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 10, 0, 8) };
    private readonly StackPanel _rows = new();
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Replaced by each successful response and used to rebuild the bucket switch.
    /// </summary>
    private List<StockAgingBucket> _buckets = new();

    public StockAgingWindow(string group, string? bucket)
    {
        // A blank group becomes "product"; only "sku" changes the title and unit wording.
        _group = string.IsNullOrWhiteSpace(group) ? "product" : group;
        // A blank bucket becomes null, meaning all buckets.
        _bucket = string.IsNullOrWhiteSpace(bucket) ? null : bucket;

        Title = _group == "sku" ? "Umur stok per ukuran" : "Umur stok per produk";
        Width = 980;
        Height = 720;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = UiTheme.PageBg;
        FontFamily = UiTheme.Font;

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(_searchBox, Dock.Right);
        toolbar.Children.Add(_searchBox);
        toolbar.Children.Add(_bucketHost);

        var listCard = new Border
        {
            Background = UiTheme.Surface,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14),
            Child = new DockPanel
            {
                Children =
                {
                    StockAgingUi.ColumnHeader(),
                    new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows },
                },
            },
        };
        // Docks the column header to the top so the ScrollViewer, added last, fills the remaining
        // space.
        DockPanel.SetDock((UIElement)((DockPanel)listCard.Child).Children[0], Dock.Top);

        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(_status);
        root.Children.Add(listCard);
        Content = root;

        _searchBox.TextChanged += (_, _) =>
        {
            // Restarting the timer on each keystroke means a load fires only 350 ms after the last
            // change.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        };
        _searchDebounce.Tick += async (_, _) =>
        {
            // Stopping first makes each pause in typing trigger exactly one load.
            _searchDebounce.Stop();
            await LoadAsync();
        };
        // Stops the timer so no load fires after the window closes.
        Closed += (_, _) => _searchDebounce.Stop();
        Loaded += async (_, _) => await LoadAsync();
    }

    private void BuildBucketSwitch()
    {
        // The "Semua" option uses an empty key, which the click handler turns back into a null
        // bucket.
        var options = new List<(string Label, string Key, string ToolTip)> { ("Semua", "", "Semua umur stok") };
        // Each bucket's tooltip shows its unit count in Indonesian number format with the group's
        // unit word.
        options.AddRange(_buckets.Select(b => (b.Label, b.Key, $"{b.Units.ToString("N0", StockAgingUi.IdCulture)} {(_group == "sku" ? "ukuran" : "produk")}")));
        _bucketHost.Content = StockAgingUi.Segmented(options, _bucket ?? string.Empty, async key =>
        {
            _bucket = key.Length == 0 ? null : key;
            // The switch is rebuilt at once to show the new selection, and again when the load
            // returns fresh counts.
            BuildBucketSwitch();
            await LoadAsync();
        });
    }

    private async Task LoadAsync()
    {
        // If loads 3 and 4 are both in flight and 3 returns after 4 started, seq 3 differs from 4
        // and its result is dropped.
        var seq = ++_requestSeq;
        _status.Text = "Memuat…";
        try
        {
            var data = await App.Api.GetStockAgingAsync(_group, _bucket, _searchBox.Text, ListLimit);
            if (seq != _requestSeq)
                return;

            _buckets = data.Buckets;
            BuildBucketSwitch();

            _rows.Children.Clear();
            // ItemRow fills this list with thumbnails to fetch; they load after rows and status
            // are shown.
            var thumbJobs = new List<(Image thumb, string url)>();
            foreach (var item in data.Items)
            {
                _rows.Children.Add(StockAgingUi.ItemRow(item, data.StaleAfterDays, thumbJobs,
                    picked => _ = StockAgingUi.ShowPreviewAsync(this, picked)));
            }

            // With the limit reached this reads like "500 dari 1.234 produk", plus the history
            // start when the API gives one.
            _status.Text = data.Items.Count == 0
                ? "Tidak ada stok yang cocok."
                : $"{data.Items.Count.ToString("N0", StockAgingUi.IdCulture)} dari {data.Matching.ToString("N0", StockAgingUi.IdCulture)} {(_group == "sku" ? "ukuran" : "produk")}"
                  + (string.IsNullOrWhiteSpace(data.HistorySinceLabel) ? string.Empty : $", riwayat sejak {data.HistorySinceLabel}");
            await StockAgingUi.LoadThumbsAsync(thumbJobs);
        }
        catch (Exception ex)
        {
            // Errors from an overtaken load are ignored, so they cannot overwrite a newer status.
            if (seq != _requestSeq)
                return;
            _status.Text = "Umur stok belum bisa dimuat: " + ex.Message;
        }
    }
}
