/*
 * Builds two pages of the logistics admin view: an operations summary and a stock-discrepancy page
 * split by type. Each builder awaits data from App.Api, assembles a scrollable tree of WPF
 * elements in code, and returns it. Fields shared across calls (_dashData, _statusChart,
 * _discrepancyType, _historyFilter) carry data and selection between builds. Type and
 * history-filter chips only write a field and call SwitchTabAsync("salah-baju"), so each choice
 * takes effect when that page is built again. The donut chart draws only once its canvas has a
 * usable size, from both a size-change handler and a deferred dispatcher call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    public sealed partial class LogisticsAdminView : UserControl
    {
        private async Task<UIElement> BuildRingkasanAsync()
        {
            // The dashboard is kept in _dashData because RenderDashCharts runs later, from events,
            // and reads it there instead of taking it as a parameter.
            var data = await App.Api.GetLogisticsAdminDashboardAsync();
            _dashData = data;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "RINGKASAN OPERASIONAL", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)), Margin = new Thickness(0, 0, 0, 8) });

            // Columns follow the stat count but stay between 2 and 6. For example, 1 stat gives 2
            // columns, 4 give 4, and 9 give 6, which wraps into two rows.
            var stats = new UniformGrid { Columns = Math.Clamp(data.Stats.Count, 2, 6), Margin = new Thickness(0, 0, 0, 12) };
            foreach (var stat in data.Stats)
            {
                stats.Children.Add(StatCard(stat));
            }

            panel.Children.Add(stats);

            panel.Children.Add(new TextBlock
            {
                Text = "STOK MENIPIS",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The star widths 1.05, 0.95 and 1.2 add up to 3.2, so the three columns get about
            // 33%, 30% and 37.5% of the width.
            var mid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) });
            mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            // Each build replaces the chart canvas stored in the field, so RenderDashCharts always
            // draws into the one currently shown. The SizeChanged hook redraws the donut whenever
            // layout resizes it.
            _statusChart = new Canvas { MinHeight = 260, ClipToBounds = true, Background = System.Windows.Media.Brushes.Transparent };
            _statusChart.SizeChanged += (_, _) => RenderDashCharts();
            var chartCard = ChartCard("Komposisi status", _statusChart);
            Grid.SetColumn(chartCard, 0);
            chartCard.Margin = new Thickness(0, 0, 8, 0);
            mid.Children.Add(chartCard);

            var materials = LowStockCard("Bahan baku", data.LowMaterials, "#DC2626", "Tidak ada bahan di bawah minimum.", false, 320);
            Grid.SetColumn(materials, 1);
            materials.Margin = new Thickness(0, 0, 8, 0);
            mid.Children.Add(materials);

            var products = LowStockCard("Produk jadi", data.LowProducts, "#D97706", "Stok produk aman.", true, 320);
            Grid.SetColumn(products, 2);
            mid.Children.Add(products);

            panel.Children.Add(mid);
            panel.Children.Add(new StockAgingPanel { Margin = new Thickness(0, 0, 0, 12) });

            // The canvas has no size yet when the tree is built. Queuing a render at Loaded
            // priority lets it run after layout, when the size check in RenderDashCharts can pass.
            Dispatcher.BeginInvoke(() => RenderDashCharts(), System.Windows.Threading.DispatcherPriority.Loaded);
            return Scroll(panel);
        }

        /// <summary>
        /// Puts the title in an auto-height row and the chart in a star row, so the chart takes all
        /// remaining height inside a card of at least 280.
        /// </summary>
        private Border ChartCard(string title, Canvas chart)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
                Margin = new Thickness(0, 0, 0, 8)
            });
            Grid.SetRow(chart, 1);
            grid.Children.Add(chart);

            return new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14),
                MinHeight = 280,
                Child = grid
            };
        }

        /// <summary>
        /// Exits quietly until both the data and the canvas exist and the canvas is at least 40 by
        /// 40, because either caller may fire before layout.
        /// </summary>
        private void RenderDashCharts()
        {
            if (_dashData == null || _statusChart == null) return;
            if (_statusChart.ActualWidth < 40 || _statusChart.ActualHeight < 40) return;

            // Labels, values and colours are three parallel lists taken from the same Stats
            // sequence in the same order, so index i in each describes the same slice.
            var labels = _dashData.Stats.Select(ShortStatLabel).ToList();
            var values = _dashData.Stats.Select(s => (double)s.Value).ToList();
            var colors = _dashData.Stats.Select(s => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s.Color)).ToList();
            AccountingChartRenderer.RenderDonut(_statusChart, labels, values, false, "Total", colors, showLegend: true);
        }

        /// <summary>Label donut — harus diterjemahkan agar tidak tampil bahasa Inggris teknis.</summary>
        private static string ShortStatLabel(LogisticsAdminStat stat)
        {
            // The key is trimmed and lower-cased, so " Draft_PO " and "draft_po" both map to
            // "Faktur draft".
            var key = (stat.Key ?? "").Trim().ToLowerInvariant();
            return key switch
            {
                "materials_low" or "materials_restock" or "bahan" => "Bahan restock",
                "products_low" or "products_restock" or "produk" => "Produk restock",
                "draft" or "faktur_draft" or "draft_po" => "Faktur draft",
                "menunggu" or "pending_po" or "pending_acc" => "Menunggu ACC",
                "ready" or "approved_po" or "siap_terima" => "Siap terima",
                "opname_aktif" or "opname" or "open_opname" => "Opname aktif",
                _ => TruncateLabel(stat.Label ?? "—", 18)
            };
        }

        /// <summary>
        /// Keeps results at most max characters, ellipsis included. A 25-character text with max 18
        /// becomes its first 17 characters plus "…". Callers need max of at least 1 for the slice
        /// to be valid.
        /// </summary>
        private static string TruncateLabel(string text, int max)
        {
            var t = (text ?? "").Trim();
            return t.Length <= max ? t : t[..(max - 1)] + "…";
        }

        /// <summary>Tab kanban untuk kotak ringkasan (bukan hardcode per warna/posisi).</summary>
        private string? NavigateTabForStat(LogisticsAdminStat stat)
        {
            // Both key and label are normalised, and every test below is a substring match on
            // either one.
            var key = (stat.Key ?? "").Trim().ToLowerInvariant();
            var label = (stat.Label ?? "").Trim().ToLowerInvariant();

            // Order decides ties. A stat whose key or label mentions "opname" goes to that tab
            // even if it also contains "draft" or "restock".
            if (key.Contains("opname") || label.Contains("opname"))
                return "opname";
            if (key.Contains("material") || key.Contains("product") || key.Contains("restock")
                || key.Contains("materials_low") || key.Contains("products_low")
                || label.Contains("restock") || label.Contains("bahan") || label.Contains("produk"))
                return "restock";
            // Reached only when nothing above matched. For example, key "pending_acc" contains
            // "pending", so it returns "po". A stat that matches none of the tests gets null.
            if (key.Contains("draft") || key.Contains("pending") || key.Contains("ready")
                || key.Contains("approved") || key.Contains("faktur") || key.Contains("acc")
                || label.Contains("faktur") || label.Contains("acc") || label.Contains("terima"))
                return "po";

            return null;
        }

        private async Task<UIElement> BuildWrongItemMismatchesAsync()
        {
            // Any value other than the three known types, including the first unset value, is
            // reset to "loan", so the switches below can treat their default branch as "excess".
            if (_discrepancyType is not ("loan" or "swap" or "excess"))
                _discrepancyType = "loan";

            var type = _discrepancyType;
            // The three lists are fetched one after another for the same type, and each call is
            // awaited before the next starts.
            var pendingResp = await App.Api.GetWarehouseMismatchesAsync("pending", type);
            var openResp = await App.Api.GetWarehouseMismatchesAsync("open", type);
            var historyResp = await App.Api.GetWarehouseMismatchesAsync("history", type);
            // Only the first 40 history items are used. The done and cancelled counts and the
            // "all" count are counted from those 40, not from the full history.
            var recent = historyResp.Items.Take(40).ToList();
            var historyDone = recent.Count(x => !x.IsCancelled);
            var historyCancelled = recent.Count(x => x.IsCancelled);
            // Any filter value other than "cancelled" or "all" shows only items that were not
            // cancelled, the same set as the "done" chip.
            var historyFiltered = _historyFilter switch
            {
                "cancelled" => recent.Where(x => x.IsCancelled).ToList(),
                "all" => recent,
                _ => recent.Where(x => !x.IsCancelled).ToList()
            };
            // Collects image and URL pairs while the section cards are built, so thumbnails can be
            // fetched together after every card exists.
            var thumbJobs = new List<(Image Image, string? Url)>();

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "STOCK DISCREPANCY",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var typeBar = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            var typePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            typePanel.Children.Add(DiscrepancyTypeChip("Pinjam", "loan"));
            typePanel.Children.Add(DiscrepancyTypeChip("Tukar", "swap"));
            typePanel.Children.Add(DiscrepancyTypeChip("Kelebihan", "excess"));
            typeBar.Child = typePanel;
            panel.Children.Add(typeBar);

            var typeNote = type switch
            {
                "loan" => "Request dari Sales. Keluarkan stok, lalu kembalikan saat barang kembali.",
                "swap" => "Request tukar dari Sales, atau tukar dari picking.",
                _ => "Request kelebihan dari Sales. Terima untuk menambah stok."
            };
            panel.Children.Add(new TextBlock
            {
                Text = typeNote,
                FontSize = 12,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });

            var summary = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 14) };
            // The request and active counts show in alert red whenever they are above zero. The
            // finished and cancelled counts never do.
            summary.Children.Add(MismatchSummaryCard("REQUEST", pendingResp.Items.Count, pendingResp.Items.Count > 0, "Menunggu gudang"));
            summary.Children.Add(MismatchSummaryCard(type == "loan" ? "DIPINJAM" : "AKTIF", openResp.Items.Count, openResp.Items.Count > 0,
                type == "loan" ? "Menunggu kembali" : "Sedang diproses"));
            summary.Children.Add(MismatchSummaryCard("SELESAI", historyDone, false, "Terakhir"));
            summary.Children.Add(MismatchSummaryCard("DIBATALKAN", historyCancelled, false, "Tetap tercatat"));
            panel.Children.Add(summary);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var pendingTitle = type switch
            {
                "loan" => "Antrian pinjam",
                "swap" => "Antrian tukar",
                _ => "Antrian kelebihan"
            };
            var openTitle = type switch
            {
                "loan" => "Sedang dipinjam",
                "swap" => "Tukar aktif",
                _ => "Proses kelebihan"
            };
            var pendingCard = MismatchSectionCard(pendingTitle, pendingResp.Items.Count == 0 ? "Tidak ada request." : null, pendingResp.Items, thumbJobs, 480);
            Grid.SetColumn(pendingCard, 0);
            pendingCard.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(pendingCard);
            var openCard = MismatchSectionCard(openTitle, openResp.Items.Count == 0 ? "Kosong." : null, openResp.Items, thumbJobs, 480);
            Grid.SetColumn(openCard, 1);
            openCard.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(openCard);
            // The empty message depends on the filter: "cancelled" says nothing was cancelled,
            // while "done" and "all" say there is no history yet. The filter bar is passed as the
            // card's toolbar.
            var historyCard = MismatchSectionCard("Riwayat", historyFiltered.Count == 0 ? (_historyFilter == "cancelled" ? "Tidak ada yang dibatalkan." : "Belum ada riwayat.") : null,
                historyFiltered, thumbJobs, 480, HistoryFilterBar(historyDone, historyCancelled, recent.Count));
            Grid.SetColumn(historyCard, 2);
            grid.Children.Add(historyCard);
            panel.Children.Add(grid);

            // This must come after all three section cards, because they fill thumbJobs. Its task
            // is not awaited, so the page is returned without waiting for thumbnails.
            LoadPoLineThumbsAsync(thumbJobs);
            return Scroll(panel);
        }

        private Button DiscrepancyTypeChip(string label, string key)
        {
            // The chip is highlighted when its key matches the current type, ignoring case. Both
            // text colour and template switch on that flag.
            var active = string.Equals(_discrepancyType, key, StringComparison.OrdinalIgnoreCase);
            var btn = new Button
            {
                Content = label,
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new System.Windows.Media.SolidColorBrush(active ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(51, 65, 85)),
                Template = HubTabTemplate(active)
            };
            btn.Click += async (_, _) =>
            {
                // The type is stored before the tab switch, so the rebuilt page reads the new
                // value in its opening check.
                _discrepancyType = key;
                await SwitchTabAsync("salah-baju");
            };
            return btn;
        }

        private Border MismatchSummaryCard(string label, int value, bool alert, string hint)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)) });
            // N0 prints the count with no decimals and with IdCulture's group separators.
            stack.Children.Add(new TextBlock { Text = value.ToString("N0", IdCulture), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = alert ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)) : UiTheme.TextPrimary, Margin = new Thickness(0, 6, 0, 0) });
            stack.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            return new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = alert ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 202, 202)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 8, 0),
                MinHeight = 88,
                Child = stack
            };
        }

        /// <summary>
        /// Stacks one mismatch card per item, or a placeholder when there are none, inside a scroll
        /// area capped at maxHeight. Any toolbar sits outside that scroll area.
        /// </summary>
        private Border MismatchSectionCard(string title, string? emptyText, IReadOnlyList<WarehouseMismatchItem> items,
            List<(Image Image, string? Url)> thumbJobs, double maxHeight, UIElement? toolbar = null)
        {
            var list = new StackPanel();
            if (items.Count == 0)
            {
                var emptyBorder = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(16, 28, 16, 28),
                    Margin = new Thickness(12, 10, 12, 12)
                };
                var emptyStack = new StackPanel();
                emptyStack.Children.Add(new TextBlock { Text = "◇", FontSize = 22, Foreground = UiTheme.TextMuted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Opacity = 0.45 });
                // Falls back to "Kosong" when the caller passes null as emptyText.
                emptyStack.Children.Add(new TextBlock { Text = emptyText ?? "Kosong", FontSize = 13, Foreground = UiTheme.TextMuted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
                emptyBorder.Child = emptyStack;
                list.Children.Add(emptyBorder);
            }
            else
            {
                for (var i = 0; i < items.Count; i++)
                {
                    list.Children.Add(MismatchCard(items[i], thumbJobs));
                    // A divider goes only between cards, never after the last. Three items give
                    // card, divider, card, divider, card.
                    if (i < items.Count - 1)
                        list.Children.Add(Divider());
                }
            }

            var listScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = maxHeight, Content = list };
            // Without a toolbar, the scroll area is the card body itself. With one, the toolbar is
            // stacked above it so it stays in place while the list scrolls.
            if (toolbar == null)
                return CardWithHeader(title, listScroll);

            var sectionStack = new StackPanel();
            sectionStack.Children.Add(toolbar);
            sectionStack.Children.Add(listScroll);
            return CardWithHeader(title, sectionStack);
        }

        private UIElement HistoryFilterBar(int done, int cancelled, int all)
        {
            Button Chip(string label, string key)
            {
                // This is an exact, case-sensitive match against "done", "cancelled" or "all". Any
                // other stored value highlights no chip, even though the list then shows finished
                // items.
                var active = _historyFilter == key;
                var btn = new Button
                {
                    Content = label,
                    Height = 26,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin = new Thickness(0, 0, 4, 0),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = new System.Windows.Media.SolidColorBrush(active ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(51, 65, 85)),
                    Template = HubTabTemplate(active)
                };
                btn.Click += async (_, _) =>
                {
                    // Like the type chips, the chip only stores the filter and asks for the
                    // "salah-baju" tab again. The new filter is applied in the next page build.
                    _historyFilter = key;
                    await SwitchTabAsync("salah-baju");
                };
                return btn;
            }

            var bar = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 8, 12, 8)
            };
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The counts shown come from the same 40 recent history items, so the "Semua" count
            // equals done plus cancelled.
            stack.Children.Add(Chip($"Selesai {done}", "done"));
            stack.Children.Add(Chip($"Dibatalkan {cancelled}", "cancelled"));
            stack.Children.Add(Chip($"Semua {all}", "all"));
            bar.Child = stack;
            return bar;
        }
    }
}
