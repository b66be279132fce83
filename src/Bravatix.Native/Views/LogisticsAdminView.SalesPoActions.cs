/*
 * Handles the purchasing-side actions on customer sales purchase orders: planning an FP from one,
 * fulfilling it, saving its packing PDF and deleting it, and it also wires up the stock search
 * box. Each button handler reads the order from the button's Tag, asks the user to confirm where
 * needed and calls App.Api inside GuardedAsync. It then sets _selectedSalesPoId, _selectedPoId and
 * _fpPane before SwitchTabAsync("po"), so the redrawn tab opens on the intended pane. Scan, apply
 * and Enter all lead into ScanLookupAsync, which stores the trimmed text in _stockSearch and
 * re-renders the active tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    /// <summary>
    /// Clears the sales PO selection so that only the given FP order stays selected, then reopens
    /// the PO tab on its "open" pane.
    /// </summary>
    private async void ApplyFpPlan(int fpId)
    {
        _selectedSalesPoId = null;
        _selectedPoId = fpId;
        _fpPane = "open";
        await SwitchTabAsync("po");
    }

    private async void FpPlan_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SalesPurchaseOrderDto spo })
        {
            var owner = Window.GetWindow(this);
            var plan = new SalesPoCreateFpWindow(spo, owner);
            // ShowDialog returns a nullable bool, and only an explicit true continues, so closing
            // the window (false or null) changes nothing.
            var saved = plan.ShowDialog();
            if (saved != true)
            {
                return;
            }

            await GuardedAsync(async () =>
            {
                var r = await App.Api.CreateSalesPurchaseOrderFpAsync(spo.Id, plan.ResultItems);
                // The server's Mode decides the outcome: "po_only", in any letter case, means no
                // FP was made, so the view jumps to this sales order on the history pane instead
                // of to an open PO.
                if (string.Equals(r.Mode, "po_only", StringComparison.OrdinalIgnoreCase))
                {
                    Flash(
                        "PO disetujui (PO saja, tanpa FP). Tidak masuk Faktur Aktif, lihat tab PO pelanggan lalu Selesai. Terima di menu Receiving.",
                        false);
                    _selectedSalesPoId = spo.Id;
                    _fpPane = "sales_po_history";
                    await SwitchTabAsync("po");
                    return;
                }
                Flash(
                    "FPPO dibuat (PO + restock). Ada di Faktur Aktif. Sales lihat status «Sudah dipesan».",
                    false);
                var po = r.PurchaseOrder;
                // An order is selected only if one came back with a positive Id; otherwise the PO
                // tab reloads with its current selection.
                if (po != null && po.Id > 0)
                {
                    _selectedSalesPoId = null;
                    _selectedPoId = po.Id;
                    _fpPane = "open";
                }
                await SwitchTabAsync("po");
            });
        }
    }

    private async void FulfillSalesPo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SalesPurchaseOrderDto spo })
        {
            return;
        }

        var owner = Window.GetWindow(this);
        // With no owner window, no confirmation is shown and fulfilment goes ahead directly.
        if (owner != null)
        {
            var go = MessageBox.Show(owner,
                $"Serahkan barang {spo.Number} ke pelanggan?\nStok gudang bebas tidak berubah. PO pindah ke Riwayat selesai.",
                "Serahkan",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (go != MessageBoxResult.Yes)
            {
                return;
            }
        }

        await GuardedAsync(async () =>
        {
            await App.Api.FulfillSalesPurchaseOrderAsync(spo.Id);
            Flash("PO selesai. Stok dipotong.", false);
            _selectedSalesPoId = null;
            _fpPane = "sales_po_history";
            await SwitchTabAsync("po");
        });
    }

    private async void SavePackingPdf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SalesPurchaseOrderDto spo })
        {
            return;
        }

        // The suggested file name is the order number plus ".pdf", and the download call is passed
        // as a delegate that takes the target path.
        await SavePackingPdfAsync(
            $"{spo.Number}.pdf",
            path => App.Api.DownloadSalesPurchaseOrderPackingPdfAsync(spo.Id, path));
    }

    private async void DeleteSalesPo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SalesPurchaseOrderDto spo })
        {
            return;
        }

        var owner = Window.GetWindow(this);
        // Status "fulfilled", in any case, picks the permanent-removal wording for both the dialog
        // and the flash message; any other status uses the return-to-Sales wording.
        var isDone = string.Equals(spo.Status, "fulfilled", StringComparison.OrdinalIgnoreCase);
        var msg = isDone
            ? $"Hapus permanen {spo.Number} dari riwayat?\nHanya Admin/Owner."
            : $"Hapus {spo.Number}?\nPO kembali ke Sales sebagai belum disetujui.\nSales harus klik «Kirim ulang» agar muncul lagi di Purchasing, tab PO pelanggan.\nHanya Admin/Owner.";

        // When owner is null, the && short-circuits and the delete goes ahead without asking.
        if (owner != null
            && MessageBox.Show(
                owner,
                msg,
                isDone ? "Hapus PO" : "Kembalikan PO ke Sales",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
        {
            return;
        }

        await GuardedAsync(async () =>
        {
            await App.Api.DeleteSalesPurchaseOrderAsync(spo.Id);
            Flash(isDone ? $"{spo.Number} dihapus." : $"{spo.Number} dikembalikan ke Sales (belum disetujui).", false);
            _selectedSalesPoId = null;
            await SwitchTabAsync("po");
        });
    }

    private async Task ScanLookupAsync(PurchaseOrderOverviewResponse data, string raw)
    {
        CaptureQty(new Dictionary<string, TextBox>());
        _stockSearch = raw.Trim();
        JumpToMatchingBand(data, _stockSearch);
        // Re-renders the current tab instead of switching tabs, so the new _stockSearch value
        // takes effect where the user already is.
        await SwitchTabAsync(_activeTab);
    }

    private void AttachLookupHandlers(
        PurchaseOrderOverviewResponse data,
        TextBox search,
        Button scanButton,
        Button applyButton)
    {
        // Each handler captures the data passed in here, so later lookups keep using this
        // overview.
        scanButton.Click += async (_, _) =>
        {
            var raw = QrScanWindow.Scan(Window.GetWindow(this));
            // A cancelled or blank scan leaves both the search box and the filter unchanged.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            search.Text = raw;
            await ScanLookupAsync(data, raw);
        };

        applyButton.Click += async (_, _) =>
        {
            await ScanLookupAsync(data, search.Text);
        };

        search.KeyDown += async (_, e) =>
        {
            // Only the Enter key triggers a lookup; any other key just edits the text.
            if (e.Key == Key.Enter)
            {
                await ScanLookupAsync(data, search.Text);
            }
        };
    }
}
