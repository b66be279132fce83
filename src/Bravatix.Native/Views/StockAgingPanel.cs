/*
 * Shows a stock-aging card: it fetches aging data for the chosen grouping, then draws summary
 * cells, a bar chart of age buckets and tiles for the longest-idle items. The constructor builds
 * the fixed layout once, and BuildSwitches fills the two segmented switches. The first Loaded
 * event triggers RefreshAsync, which stores the response in _data and calls Render to redraw all
 * three areas. The group switch refetches; the metric switch only redraws the chart from the
 * cached _data. A request counter lets only the newest fetch update the screen. Clicking a bar,
 * the "Lihat semua" button or a tile with no image opens StockAgingWindow as a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    /// <summary>
    /// Umur stok per produk (atau per ukuran), disematkan di dashboard Laporan.
    /// </summary>
    public sealed class StockAgingPanel : UserControl
    {
        /// <summary>
        /// Serves as the last argument to the API call, the tile column count and the Take limit,
        /// so the fetch and the tile row stay the same size.
        /// </summary>
        private const int TileCount = 5;
        /// <summary>
        /// Height of both the guide-line grid and the first row of every bar cell, so bar bottoms
        /// land on the bottom guide line. Bars scale to at most 140, which leaves 28 for the value
        /// label drawn above them.
        /// </summary>
        private const double PlotHeight = 168;
        /// <summary>
        /// Used only as the card's left and right padding.
        /// </summary>
        private const double ValueRoom = 24;

        /// <summary>
        /// Incremented on every RefreshAsync call; a finished request whose captured number no
        /// longer matches is discarded.
        /// </summary>
        private int _requestSeq;
        /// <summary>
        /// Loaded can fire again when the control is re-added to the visual tree, so this flag
        /// limits the automatic fetch to the first time.
        /// </summary>
        private bool _firstLoadDone;
        /// <summary>
        /// Last successful response, null until the first fetch succeeds. It selects the loading
        /// text and lets a metric change redraw the chart without fetching.
        /// </summary>
        private StockAgingResponse _data;

        /// <summary>
        /// Either "product" or "sku". It is sent to the API and to StockAgingWindow, and it picks
        /// the Noun used in labels.
        /// </summary>
        private string _group = "product";
        /// <summary>
        /// Either "units" or "qty"; it decides which bucket figure sets the bar heights in
        /// RenderChart.
        /// </summary>
        private string _metric = "units";

        /// <summary>
        /// Content of these two hosts is replaced on every BuildSwitches call; the hosts themselves
        /// stay in the layout.
        /// </summary>
        private readonly ContentControl _groupHost = new ContentControl();
        private readonly ContentControl _metricHost = new ContentControl();

        /// <summary>
        /// RenderSummary sets Columns to the number of cells it adds, which is 3 or 4.
        /// </summary>
        private readonly UniformGrid _summaryHost = new UniformGrid
        {
            Rows = 1,
            Margin = new Thickness(0, 0, 0, 18)
        };
        private readonly Grid _chartHost = new Grid();
        private readonly TextBlock _chartNote = new TextBlock();

        private readonly TextBlock _tilesTitle = new TextBlock();
        /// <summary>
        /// Columns drops to 1 for the empty-state message and returns to TileCount when items
        /// exist.
        /// </summary>
        private readonly UniformGrid _tilesHost = new UniformGrid { Rows = 1, Columns = TileCount };

        private readonly Button _allButton = new Button();
        private readonly TextBlock _status = new TextBlock();

        /// <summary>
        /// Builds the whole visual tree once. Later renders only replace the children of the host
        /// fields.
        /// </summary>
        public StockAgingPanel()
        {
            FontFamily = UiTheme.Font;
            HorizontalAlignment = HorizontalAlignment.Stretch;

            var root = new StackPanel();

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };

            // Diparkir sebagai tumpukan paling kanan.
            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _allButton.Content = "Lihat semua";
            _allButton.Height = 30;
            _allButton.MinWidth = 104;
            _allButton.FontSize = 12;
            _allButton.Margin = new Thickness(0, 0, 10, 0);
            _allButton.ToolTip = "Buka daftar lengkap produk";
            StockAgingUi.ApplyGhost(_allButton);
            // A null bucket opens the full list with no age filter.
            _allButton.Click += (_, _) => OpenAll(null);
            controls.Children.Add(_allButton);
            controls.Children.Add(_groupHost);

            // The controls stack is docked right before the heading is added, so the heading, as
            // the last child, fills the remaining width.
            DockPanel.SetDock(controls, Dock.Right);
            header.Children.Add(controls);

            var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            heading.Children.Add(new TextBlock
            {
                Text = "Umur stok",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary
            });
            heading.Children.Add(new TextBlock
            {
                Text = "Produk yang paling lama tidak terjual, dihitung dari penjualan terakhir",
                FontSize = 12,
                Foreground = StockAgingUi.Hex("#94A3B8"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            header.Children.Add(heading);
            root.Children.Add(header);

            root.Children.Add(_summaryHost);

            // Chart and tiles share the width 5:7, with an auto-width column for the 1px divider
            // between them.
            var split = new Grid();
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });

            var chart = new StackPanel { Margin = new Thickness(0, 0, 22, 0) };
            var chartHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12), MinHeight = 28 };
            DockPanel.SetDock(_metricHost, Dock.Right);
            chartHeader.Children.Add(_metricHost);
            chartHeader.Children.Add(StockAgingUi.SectionLabel("SEBARAN UMUR STOK", new Thickness(0)));
            chart.Children.Add(chartHeader);
            chart.Children.Add(_chartHost);
            _chartNote.FontSize = 10;
            _chartNote.Foreground = StockAgingUi.Hex("#94A3B8");
            _chartNote.TextTrimming = TextTrimming.CharacterEllipsis;
            _chartNote.Margin = new Thickness(0, 10, 0, 0);
            chart.Children.Add(_chartNote);
            Grid.SetColumn(chart, 0);
            split.Children.Add(chart);

            var divider = new Border
            {
                Width = 1,
                Background = StockAgingUi.Hex("#E2E8F0")
            };
            Grid.SetColumn(divider, 1);
            split.Children.Add(divider);

            var tiles = new StackPanel { Margin = new Thickness(22, 0, 0, 0) };
            var tilesHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12), MinHeight = 28 };
            _tilesTitle.Text = "PALING LAMA TIDAK TERJUAL";
            _tilesTitle.FontSize = 11;
            _tilesTitle.FontWeight = FontWeights.Bold;
            _tilesTitle.Foreground = StockAgingUi.Hex("#64748B");
            _tilesTitle.VerticalAlignment = VerticalAlignment.Center;
            tilesHeader.Children.Add(_tilesTitle);
            tiles.Children.Add(tilesHeader);
            tiles.Children.Add(_tilesHost);
            Grid.SetColumn(tiles, 2);
            split.Children.Add(tiles);

            root.Children.Add(split);

            _status.FontSize = 12;
            _status.Foreground = StockAgingUi.Hex("#94A3B8");
            _status.Margin = new Thickness(0, 10, 0, 0);
            root.Children.Add(_status);

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = StockAgingUi.Hex("#E2E8F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(ValueRoom, 20, ValueRoom, 18),
                Child = root
            };

            Content = card;

            // Runs after the hosts are placed so the switches appear with the initial _group and
            // _metric selected.
            BuildSwitches();

            // Async lambda on Loaded so the first fetch starts once the control is shown, not
            // inside the constructor.
            Loaded += async (_, _) =>
            {
                if (_firstLoadDone)
                    return;
                _firstLoadDone = true;
                await RefreshAsync();
            };
        }

        /// <summary>
        /// Label word that follows the grouping: "ukuran" for sku, "produk" otherwise.
        /// </summary>
        private string Noun => _group == "sku" ? "ukuran" : "produk";

        public async Task RefreshAsync()
        {
            // Captures this call's number. For example, two quick group switches give 1 and 2, and
            // a late reply for 1 is then ignored.
            var seq = ++_requestSeq;
            // The loading text shows only before the first success; on later refreshes the old
            // content stays visible and the status is cleared.
            _status.Text = _data == null ? "Memuat umur stok…" : string.Empty;

            try
            {
                // Passes TileCount as the item limit, matching the number of tiles RenderTiles
                // shows.
                var d = await App.Api.GetStockAgingAsync(_group, null, null, TileCount);
                // A newer refresh started while this one awaited, so this result is dropped to
                // avoid overwriting newer data.
                if (seq != _requestSeq)
                    return;
                _data = d;
                _status.Text = string.Empty;
                Render(d);
            }
            catch (Exception ex)
            {
                // Errors from superseded requests are dropped too. A current error sets only the
                // status text and leaves the previous render and _data untouched.
                if (seq != _requestSeq)
                    return;
                _status.Text = "Umur stok belum bisa dimuat: " + ex.Message;
            }
        }

        /// <summary>
        /// Opens the full list for the current grouping, filtered to a bucket key or unfiltered
        /// when bucket is null. ShowDialog blocks until the window closes.
        /// </summary>
        private void OpenAll(string bucket)
        {
            var win = new StockAgingWindow(_group, bucket) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        // ---------------------------------------------------------------- Sakelar

        private void BuildSwitches()
        {
            // Rebuilding both switches on every change redraws the selected segment and also
            // relabels the metric switch, whose first label depends on _group.
            _groupHost.Content = StockAgingUi.Segmented(new[]
            {
                ("Per produk", "product", "Gabungkan semua ukuran jadi satu baris produk"),
                ("Per ukuran", "sku", "Tampilkan tiap ukuran sendiri-sendiri")
            }, _group, async key =>
            {
                // A grouping change needs new data, so the handler rebuilds the switches and then
                // refetches.
                _group = key;
                BuildSwitches();
                await RefreshAsync();
            });

            // A metric change does not fetch: summary and tiles do not use the metric, so only the
            // chart is redrawn, and only when data exists.
            _metricHost.Content = StockAgingUi.Segmented(new[]
            {
                (_group == "sku" ? "Ukuran" : "Produk", "units", "Tinggi kolom menurut jumlah produk"),
                ("Pcs", "qty", "Tinggi kolom menurut jumlah barang (pcs)")
            }, _metric, key =>
            {
                _metric = key;
                BuildSwitches();
                if (_data != null)
                    RenderChart(_data);
            });
        }

        // ---------------------------------------------------------------- Render

        private void Render(StockAgingResponse d)
        {
            // Redraws the three areas from one response. Each method clears its own host first, so
            // repeated calls do not stack elements.
            RenderSummary(d);
            RenderChart(d);
            RenderTiles(d);
        }

        private void RenderSummary(StockAgingResponse d)
        {
            _summaryHost.Children.Clear();
            var t = d.Totals;

            // The fourth argument is true only when some units are past the stale threshold. The
            // 22 passed to each cell is the same for all of them.
            _summaryHost.Children.Add(StockAgingUi.SummaryCell(
                $"MENGENDAP LEBIH DARI {d.StaleAfterDays} HARI",
                t.StaleUnits.ToString("N0", StockAgingUi.IdCulture) + " " + Noun,
                $"dari {t.Units.ToString("N0", StockAgingUi.IdCulture)} {Noun} yang masih ada stok",
                t.StaleUnits > 0,
                22));

            _summaryHost.Children.Add(StockAgingUi.SummaryCell(
                "STOK TERTAHAN",
                StockAgingUi.Qty(t.StaleQty) + " pcs",
                "dari " + StockAgingUi.Qty(t.Qty) + " pcs total",
                false,
                22));

            _summaryHost.Children.Add(StockAgingUi.SummaryCell(
                "BELUM PERNAH TERJUAL",
                t.NeverUnits.ToString("N0", StockAgingUi.IdCulture) + " " + Noun,
                StockAgingUi.Qty(t.NeverQty) + " pcs tertahan",
                false,
                22));

            // The capital cell is added only when value may be shown, the total is positive and a
            // stale value exists. Otherwise the row has three cells.
            if (d.CanSeeValue && t.Value != null && t.Value > 0 && t.StaleValue != null)
                _summaryHost.Children.Add(StockAgingUi.SummaryCell(
                    "MODAL TERTAHAN",
                    StockAgingUi.Rp(t.StaleValue.Value),
                    "dari " + StockAgingUi.Rp(t.Value.Value) + " total stok",
                    false,
                    22));

            // Matching Columns to the cell count keeps 3 or 4 cells at equal width in one row.
            _summaryHost.Columns = _summaryHost.Children.Count;
            // At least three cells always exist, so [^1] is safe here. Zeroing the last cell's
            // margin keeps it flush with the card edge.
            if (_summaryHost.Children[^1] is FrameworkElement last)
                last.Margin = new Thickness(0);
        }

        private void RenderChart(StockAgingResponse d)
        {
            // Children, rows and columns are all cleared because RenderChart runs again on every
            // metric change and refresh.
            _chartHost.Children.Clear();
            _chartHost.RowDefinitions.Clear();
            _chartHost.ColumnDefinitions.Clear();

            var byQty = _metric == "qty";
            var counts = d.Buckets.Select(b => byQty ? b.Qty : b.Units).ToList();
            // Falls back to 1 because Max throws on an empty list and because the height formula
            // divides by max.
            var max = System.Math.Max(1, counts.Count == 0 ? 1 : counts.Max());

            // Garis petunjuk mendatar di belakang plot.
            var grid = new Grid { Height = PlotHeight, VerticalAlignment = VerticalAlignment.Top };
            // Four equal rows of 42 in the 168 plot. Each row gets a top border, and only the last
            // gets a darker bottom border that acts as the baseline.
            for (var i = 0; i < 4; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                var line = new Border
                {
                    BorderBrush = StockAgingUi.Hex(i == 3 ? "#E2E8F0" : "#F1F5F9"),
                    BorderThickness = new Thickness(0, 1, 0, i == 3 ? 1 : 0),
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Grid.SetRow(line, i);
                grid.Children.Add(line);
            }

            // The guide grid and the bar row both sit in cell 0,0 of _chartHost, so the bars
            // overlap the lines. The row is added later and draws on top.
            _chartHost.Children.Add(grid);

            var row = new Grid();
            for (var c = 0; c < d.Buckets.Count; c++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (var i = 0; i < d.Buckets.Count; i++)
            {
                var b = d.Buckets[i];
                var count = counts[i];
                // A zero count gives no bar; otherwise the bar scales to 140 with a 3 minimum. For
                // example, with max 50, a count of 25 gives 70 and a count of 1 gives 2.8, raised
                // to 3.
                var height = count <= 0 ? 0 : System.Math.Max(3, count / (double)max * 140);

                var cell = new Grid();
                // The fixed first row matches PlotHeight, so bars anchored to its bottom line up
                // with the guide grid's baseline.
                cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(PlotHeight) });
                cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var bar = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                bar.Children.Add(new TextBlock
                {
                    Text = count.ToString("N0", StockAgingUi.IdCulture),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = count > 0 ? UiTheme.TextPrimary : StockAgingUi.Hex("#CBD5E1"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 5)
                });
                bar.Children.Add(new Border
                {
                    Width = 42,
                    Height = height,
                    Background = StockAgingUi.Hex(StockAgingUi.ColorFor(b.Key)),
                    CornerRadius = new CornerRadius(2, 2, 0, 0)
                });
                Grid.SetRow(bar, 0);
                cell.Children.Add(bar);

                // The sub-label shows the measure not used for bar height: units when bars use
                // pcs, and pcs when bars use units.
                var sub = byQty
                    ? b.Units.ToString("N0", StockAgingUi.IdCulture) + " " + Noun
                    : StockAgingUi.Qty(b.Qty) + " pcs";

                var label = new StackPanel { Margin = new Thickness(4, 8, 4, 4) };
                label.Children.Add(new TextBlock
                {
                    Text = b.Label,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = StockAgingUi.Hex("#334155"),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 30
                });
                label.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 10,
                    Foreground = StockAgingUi.Hex("#94A3B8"),
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetRow(label, 1);
                cell.Children.Add(label);

                var detail = $"{b.Label}\n{b.Units.ToString("N0", StockAgingUi.IdCulture)} {Noun}, {StockAgingUi.Qty(b.Qty)} pcs";
                // Capital appears in the tooltip under the same conditions as in the summary:
                // permission and a positive value.
                if (d.CanSeeValue && b.Value != null && b.Value > 0)
                    detail += "\nModal " + StockAgingUi.Rp(b.Value.Value);
                detail += "\nKlik untuk melihat daftarnya";

                var bucket = b.Key;
                // The transparent background makes the whole cell, not just the bar, receive hover
                // and clicks.
                var hit = new Border
                {
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(3),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = detail,
                    Margin = new Thickness(2, 0, 2, 0),
                    Child = cell
                };
                hit.MouseEnter += (_, _) => hit.Background = StockAgingUi.Hex("#F8FAFC");
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                // Opens the full list filtered to this column's bucket key.
                hit.MouseLeftButtonUp += (_, _) => OpenAll(bucket);

                Grid.SetColumn(hit, i);
                row.Children.Add(hit);
            }

            _chartHost.Children.Add(row);

            // A blank or whitespace history label switches the note to the no-history text.
            _chartNote.Text = string.IsNullOrWhiteSpace(d.HistorySinceLabel)
                ? "Belum ada riwayat penjualan"
                : "Riwayat penjualan tercatat sejak " + d.HistorySinceLabel + ". Klik kolom untuk melihat daftarnya.";
            _chartNote.ToolTip = "Produk yang belum pernah terjual dihitung sejak awal riwayat, sejak produk dibuat, atau sejak barang terakhir diterima.";
        }

        private void RenderTiles(StockAgingResponse d)
        {
            _tilesHost.Children.Clear();

            // With no items, the title goes back to its default text and one full-width column
            // shows the empty message.
            if (d.Items.Count == 0)
            {
                _tilesTitle.Text = "PALING LAMA TIDAK TERJUAL";
                _tilesHost.Columns = 1;
                _tilesHost.Children.Add(new TextBlock
                {
                    Text = "Belum ada produk dengan stok.",
                    FontSize = 13,
                    Foreground = StockAgingUi.Hex("#64748B"),
                    Margin = new Thickness(0, 60, 0, 60),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                return;
            }

            // The title count is capped at TileCount. For example, 3 items with the sku grouping
            // give "3 UKURAN PALING LAMA TIDAK TERJUAL".
            _tilesTitle.Text = $"{System.Math.Min(TileCount, d.Items.Count)} {Noun.ToUpperInvariant()} PALING LAMA TIDAK TERJUAL";
            _tilesHost.Columns = TileCount;

            // BuildTile appends an image and URL pair for each tile that has a photo, and the
            // pairs are loaded together afterwards.
            var thumbs = new List<(Image Image, string Url)>();
            var rank = 1;

            foreach (var item in d.Items.Take(TileCount))
                _tilesHost.Children.Add(BuildTile(item, rank++, d.StaleAfterDays, thumbs));

            // Started without awaiting, so the tiles appear at once with placeholders and the
            // photos fill in as they load.
            StockAgingUi.LoadThumbsAsync(thumbs, 260);
        }

        private UIElement BuildTile(StockAgingItem item, int rank, int staleAfterDays, List<(Image Image, string Url)> jobs)
        {
            var img = new Image { Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            // Selalu gambar tipenya, timpa kalau foto berhasil dimuat.
            var holder = new Grid();
            holder.Children.Add(new TextBlock
            {
                Text = "◇",
                FontSize = 26,
                Foreground = StockAgingUi.Hex("#CBD5E1"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Layer order matters: the placeholder is drawn first, the photo covers it once
            // loaded, and the rank badge comes last so it stays on top.
            holder.Children.Add(img);
            holder.Children.Add(new Border
            {
                Background = StockAgingUi.Hex("#0F172A"),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = rank.ToString(StockAgingUi.IdCulture),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            });

            // Fixed height with ClipToBounds crops the UniformToFill photo to the well instead of
            // letting it overflow.
            var well = new Border
            {
                Height = 132,
                CornerRadius = new CornerRadius(3),
                Background = StockAgingUi.Hex("#F8FAFC"),
                BorderBrush = StockAgingUi.Hex("#E2E8F0"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = holder
            };

            // Only tiles with a non-blank URL get a load job; the rest keep the placeholder.
            if (!string.IsNullOrWhiteSpace(item.ImageUrl))
                jobs.Add((img, item.ImageUrl));

            // Stale means strictly over the threshold. For example, with a threshold of 60, an
            // item idle for 60 days stays in normal colour and one idle for 61 turns red.
            var stale = item.IdleDays > staleAfterDays;

            var figures = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            figures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            figures.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Falls back to "pcs" when the item has no unit.
            figures.Children.Add(new TextBlock
            {
                Text = StockAgingUi.Qty(item.Stock) + " " + (item.Unit ?? "pcs"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary
            });
            var idle = new TextBlock
            {
                Text = item.IdleLabel ?? "-",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = stale ? StockAgingUi.Hex("#B91C1C") : StockAgingUi.Hex("#334155")
            };
            Grid.SetColumn(idle, 1);
            figures.Children.Add(idle);

            // Idle days are scaled against 90 and clamped to 0.04–1. For example, 45 days gives
            // 0.5, 0 days still shows a 0.04 sliver, and 200 days gives a full bar.
            var ratio = System.Math.Clamp(item.IdleDays / 90d, 0.04, 1.0);
            var bar = new Grid { Height = 4, Margin = new Thickness(0, 7, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
            // The second column's weight stays positive, so at ratio 1 the fill takes practically
            // the whole width.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(System.Math.Max(1 - ratio, 0.0001), GridUnitType.Star) });

            var track = new Border
            {
                Background = StockAgingUi.Hex("#F1F5F9"),
                CornerRadius = new CornerRadius(2)
            };
            // The track spans both columns as the background, while the fill occupies only the
            // ratio column.
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);

            var fill = new Border
            {
                Background = StockAgingUi.Hex(StockAgingUi.ColorFor(item.Bucket)),
                CornerRadius = new CornerRadius(2)
            };
            Grid.SetColumn(fill, 0);
            bar.Children.Add(fill);

            var caption = new StackPanel { Margin = new Thickness(0, 9, 0, 0) };
            // Dua baris → pakai ruang yang sama agar tile tetap sejajar.
            caption.Children.Add(new TextBlock
            {
                Text = item.Name,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Height = 32
            });
            caption.Children.Add(figures);
            caption.Children.Add(bar);

            // The transparent border keeps the 1px thickness in place, so the hover border does
            // not shift the layout.
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = StockAgingUi.TooltipFor(item),
                Child = new StackPanel
                {
                    Children =
                    {
                        well,
                        caption
                    }
                }
            };

            card.MouseEnter += (_, _) =>
            {
                card.Background = StockAgingUi.Hex("#F8FAFC");
                card.BorderBrush = StockAgingUi.Hex("#E2E8F0");
            };
            card.MouseLeave += (_, _) =>
            {
                card.Background = Brushes.White;
                card.BorderBrush = Brushes.Transparent;
            };
            // A tile with a photo opens a preview whose task is discarded. A tile without one
            // opens the unfiltered full list instead.
            card.MouseLeftButtonUp += (_, _) =>
            {
                if (!string.IsNullOrWhiteSpace(item.ImageUrl))
                    _ = StockAgingUi.ShowPreviewAsync(Window.GetWindow(this), item);
                else
                    OpenAll(null);
            };

            return card;
        }
    }
}
