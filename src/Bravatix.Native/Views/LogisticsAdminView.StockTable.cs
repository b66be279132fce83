/*
 * Builds parts of the logistics admin stock table: header cells, row hover shading, grid placement
 * and buy-quantity boxes whose text is kept in a shared draft dictionary. Two navigation helpers
 * store the chosen order id and pane, then switch to the "po" tab. A request row's "Proses" button
 * asks for confirmation, issues the stock request through the API, flashes a result and then
 * switches tabs.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    private void RenderTableHead(Grid head)
    {
        // Clearing first lets the header be rendered again without duplicating cells.
        head.Children.Clear();
        void Hdr(string text, int col)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 8, 0, 8)
            };
            Grid.SetColumn(tb, col);
            head.Children.Add(tb);
        }

        // Cells go in columns 0 to 4; if head defines fewer columns, WPF places the extra cells in
        // its last column.
        Hdr("SKU", 0);
        Hdr("Tipe", 1);
        Hdr("Lokasi", 2);
        Hdr("Stok", 3);
        Hdr("Least part", 4);
    }

    private static void AttachRowHover(Border row)
    {
        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFB, 0xFC));
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
    }

    private void AttachBuyQtyDraft(string key, TextBox box)
    {
        // Every text change overwrites the entry under key, so the dictionary always holds the
        // box's latest text, and boxes sharing a key share one entry.
        box.TextChanged += (_, _) => _buyQtyDraft[key] = box.Text;
        // Selecting all on focus lets typing replace the current quantity.
        box.GotKeyboardFocus += (_, _) => box.SelectAll();
    }

    private static void PlaceInGrid(Grid grid, int col, UIElement el)
    {
        Grid.SetColumn(el, col);
        grid.Children.Add(el);
    }

    private async Task OpenPurchaseOrderAsync(PurchaseOrderDetailDto po)
    {
        _selectedPoId = po.Id;
        _fpPane = "open";
        await SwitchTabAsync("po");
    }

    private async Task OpenSalesPurchaseOrderAsync(SalesPurchaseOrderDto po)
    {
        _selectedSalesPoId = po.Id;
        // Only the "pending" bucket opens "sales_po"; any other bucket, null included, opens
        // "sales_po_history".
        _fpPane = po.Bucket == "pending" ? "sales_po" : "sales_po_history";
        await SwitchTabAsync("po");
    }

    private FrameworkElement BuildRequestProcessActions(LogisticsAdminStat stat, string issueLabel)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var primary = new Button
        {
            Content = "Proses",
            Padding = new Thickness(10, 5, 10, 5),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 0)
        };
        primary.SetResourceReference(BackgroundProperty, "SyBrandPrimary");
        primary.Click += async (_, _) =>
        {
            // Quantities of zero or less display as 1, so -2 shows "×1"; N0 drops decimals, so 2.6
            // shows "×3".
            var confirm = MessageBox.Show(
                $"{issueLabel} ×{(stat.QtyReported <= 0m ? 1m : stat.QtyReported):N0}?\n{stat.ItemLabel}",
                "Proses request",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            // The flash and tab switch run only after this call completes; if it throws, neither
            // runs.
            await App.Api.IssueWarehouseStockRequestAsync(stat.Id);
            Flash($"{issueLabel} berhasil.", false);
            await SwitchTabAsync("salah-baju");
        };
        panel.Children.Add(primary);
        return panel;
    }
}
