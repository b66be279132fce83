/*
 * Builds the purchase-order tab of the logistics admin view, plus a reusable stock-list card.
 * BuildPurchaseOrdersAsync picks one page from shared selection fields, checked in a fixed order:
 * a purchase invoice detail when _selectedPoId is set, then a sales PO detail when
 * _selectedSalesPoId is set, then either the approval inbox or the purchase entry home. Each back
 * button clears its own selection and then calls SwitchTabAsync("po"), so the next check in that
 * order decides what shows. LowStockCard builds all its rows at once and starts the thumbnail
 * downloads afterwards without waiting for them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    // Kartu daftar stok: tiap baris berisi nama, SKU dan jumlah stok, opsional dengan thumbnail gambar barang
    // yang dimuat lazy setelah kartu jadi.
    private Border LowStockCard(string title, List<LogisticsLowStockItem> items, string valueHex, string emptyText, bool withImages = false, double maxHeight = 280)
    {
        // Holds either the single empty-state message or the item rows with dividers between them.
        var listStack = new StackPanel();
        // (Image, URL) baris yang thumbnail-nya di-fetch lazy setelah kartu jadi.
        var pendingThumbs = new List<(Image img, string url)>();
        // With no items, only emptyText is shown and pendingThumbs stays empty, so no thumbnail
        // loading starts.
        if (items.Count == 0)
        {
            listStack.Children.Add(new TextBlock { Text = emptyText, FontSize = 13, Foreground = UiTheme.TextMuted, Margin = new Thickness(16, 18, 16, 18), TextAlignment = TextAlignment.Center });
        }
        else
        {
            var valueBrush = Hex(valueHex);
            foreach (var it in items)
            {
                var row = new Grid { Margin = new Thickness(12, 8, 12, 8) };
                // When withImages is false this column has zero width, so the name column starts
                // at the row's left edge.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(withImages ? 56 : 0) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                if (withImages)
                {
                    // Wadah persegi 48×48 + clip; gambar mengisi wadah (UniformToFill).
                    var img = new Image
                    {
                        Stretch = Stretch.UniformToFill,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        SnapsToDevicePixels = true,
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    var thumbBox = new Grid();
                    // The faint glyph is added before the image, so it sits underneath and stays
                    // visible until the image gets a picture.
                    thumbBox.Children.Add(new TextBlock
                    {
                        Text = "◇",
                        FontSize = 16,
                        Foreground = UiTheme.TextMuted,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Opacity = 0.4,
                    });
                    thumbBox.Children.Add(img);
                    var thumb = new Border
                    {
                        Width = 48, Height = 48,
                        CornerRadius = new CornerRadius(3),
                        Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                        BorderThickness = new Thickness(1),
                        ClipToBounds = true,
                        Margin = new Thickness(0, 0, 10, 0),
                        Child = thumbBox,
                    };
                    Grid.SetColumn(thumb, 0);
                    row.Children.Add(thumb);
                    // Rows with a blank URL keep only the placeholder and are never queued for
                    // loading.
                    if (!string.IsNullOrWhiteSpace(it.ImageUrl))
                    {
                        pendingThumbs.Add((img, it.ImageUrl));
                    }
                }

                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                nameStack.Children.Add(new TextBlock
                {
                    Text = it.Name ?? "—",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextPrimary,
                    TextWrapping = TextWrapping.Wrap,
                    ToolTip = it.Name, // nama lengkap saat di-truncate
                });
                // The SKU line is skipped entirely when blank, so the name stands alone without an
                // empty gap below it.
                if (!string.IsNullOrWhiteSpace(it.Sku))
                {
                    nameStack.Children.Add(new TextBlock { Text = it.Sku, FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 2, 0, 0) });
                }
                Grid.SetColumn(nameStack, 1);
                row.Children.Add(nameStack);

                // "N0" groups thousands using IdCulture and shows no decimals; the unit is added
                // after a space only when present, so a blank unit leaves just the number.
                var qty = new TextBlock
                {
                    Text = it.Stock.ToString("N0", IdCulture) + (string.IsNullOrWhiteSpace(it.Unit) ? "" : " " + it.Unit),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = valueBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                Grid.SetColumn(qty, 2);
                row.Children.Add(qty);

                listStack.Children.Add(row);
                listStack.Children.Add(Divider());
            }
            // Every row adds a row and a divider, so removing the last child drops the divider
            // after the final row.
            if (listStack.Children.Count > 0)
            {
                listStack.Children.RemoveAt(listStack.Children.Count - 1);
            }
        }

        // Thumbnail lazy — fetch setelah kartu jadi (tidak di-await).
        if (pendingThumbs.Count > 0)
        {
            // The discard returns the card immediately; thumbnails appear as their loads finish,
            // even after the card is shown.
            _ = LoadPoLineThumbsAsync(pendingThumbs);
        }

        var title_ = title;
        // The list scrolls only when its content is taller than maxHeight, which is 280 by
        // default.
        var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = maxHeight, Content = listStack };
        return CardWithHeader(title_, sv);
    }

    private async Task<UIElement> BuildPurchaseOrdersAsync()
    {
        // The invoice detail wins when both selections are set, because this check runs first.
        if (_selectedPoId is { } poId)
        {
            var wrap = new DockPanel();
            var back = SecondaryButton("← Daftar faktur pembelian");
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Margin = new Thickness(0, 0, 0, 12);
            back.Click += async (_, _) =>
            {
                _selectedPoId = null;
                await SwitchTabAsync("po");
            };
            DockPanel.SetDock(back, Dock.Top);
            wrap.Children.Add(back);
            var host = new ContentControl();
            wrap.Children.Add(host);
            // The detail is awaited into host before wrap is returned, so the caller receives a
            // page that is already filled.
            await ShowPurchaseOrderAsync(poId, host);
            return wrap;
        }

        if (_selectedSalesPoId is { } spId)
        {
            // The overview is fetched again and the id is looked up first among pending sales POs,
            // then in history; spo is null if the id is in neither, and that null is passed to
            // BuildSalesPoDetail and read by the back handler.
            var overview = await App.Api.GetPurchaseOrderOverviewAsync(false);
            var spo = overview.SalesPos.FirstOrDefault(x => x.Id == spId)
                ?? overview.SalesPosHistory.FirstOrDefault(x => x.Id == spId);
            var wrap = new DockPanel();
            var back = SecondaryButton("← Daftar PO");
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Margin = new Thickness(0, 0, 0, 12);
            back.Click += async (_, _) =>
            {
                _selectedSalesPoId = null;
                // Selalu balik ke daftar SALES PO (sales_po kalau asalnya tampil pending; sales_po_history
                // kalau asalnya riwayat).
                _fpPane = _fpPane is ("sales_po" or "sales_po_history")
                    ? _fpPane
                    : (spo?.Bucket == "pending" ? "sales_po" : "sales_po_history");
                await SwitchTabAsync("po");
            };
            DockPanel.SetDock(back, Dock.Top);
            wrap.Children.Add(back);
            wrap.Children.Add(BuildSalesPoDetail(spo));
            return wrap;
        }

        // Mode Inbox Persetujuan Faktur: tampilan dua pane.
        if (_approvalInboxMode) return await BuildFakturTwoPaneAsync();

        // Entri Faktur Pembelian (bukan Inbox Persetujuan).
        return await BuildLogisticsFpHomeAsync();
    }

    // Entri Faktur Pembelian: halaman pembelian dari ringkasan PO.
    private async Task<UIElement> BuildLogisticsFpHomeAsync()
    {
        // Uses the same false argument as the sales PO branch, and passes false on to the page
        // builder.
        var overview = await App.Api.GetPurchaseOrderOverviewAsync(false);
        return BuildPembelianPreOrderLike(overview, false);
    }

    // Halaman Peringatan Restok — memakai halaman pemilih restok.
    private UIElement BuildRestockAlertPage(PurchaseOrderOverviewResponse data) => BuildRestockPickerPage(data);
}
