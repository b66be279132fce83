/*
 * Handles the purchase-order action buttons of the logistics admin view. Each handler checks input
 * from the view's controls or the current order po, then calls one App.Api operation inside
 * GuardedAsync and flashes a status message. After a successful write, most handlers call
 * LoadPurchaseOrdersAsync and then ShowPurchaseOrderAsync(poId, detail), in that order, so the
 * list and the open detail both show the saved state. Delete instead clears the selection and
 * switches to the "po" tab. A failed check flashes with the error flag set and returns before any
 * API call is made.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    private async void OnPackingClick(object sender, RoutedEventArgs e)
    {
        await GuardedAsync(async () =>
        {
            await SavePackingPdfAsync(
                $"{po.ListTitle}-packing.pdf",
                path => App.Api.DownloadPurchaseOrderPackingPdfAsync(po.Id, path, "all"));
        });
    }

    private async void OnEditMetaClick(object sender, RoutedEventArgs e)
    {
        // Couriers are loaded before the dialog opens so it can offer them. A null dialog result
        // means the user cancelled, and nothing is saved.
        var couriers = await LoadCouriersSafeAsync();
        var meta = ShowPurchaseMetaDialog(
            "Deadline dan pengiriman",
            po.ListTitle,
            "Simpan",
            couriers,
            po,
            false);
        if (meta is null) return;
        await GuardedAsync(async () =>
        {
            await App.Api.UpdatePurchaseOrderMetaAsync(po.Id, meta);
            Flash("Deadline dan pengiriman disimpan.");
            await LoadPurchaseOrdersAsync();
            await ShowPurchaseOrderAsync(poId, detail);
        });
    }

    private void OnReviseClick(object sender, RoutedEventArgs e)
    {
        ShowReviseDialog(po, poId, detail);
    }

    private async void OnRemindClick(object sender, RoutedEventArgs e)
    {
        await GuardedAsync(async () =>
        {
            await App.Api.SubmitPurchaseOrderAsync(po.Id);
            Flash("Pengingat dikirim. Owner yang isi qty beli.");
            await LoadPurchaseOrdersAsync();
            await ShowPurchaseOrderAsync(poId, detail);
        });
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        // The linked customer-PO notice is added only when HasSalesPo is set. Otherwise an empty
        // string is appended to the message.
        var salesNote = po.HasSalesPo
            ? "\nPO pelanggan tertaut dikembalikan ke Sales (belum disetujui — Sales kirim ulang)."
            : "";
        // When no owning window is found, the confirmation is skipped and deletion goes ahead. Any
        // answer other than Yes cancels the delete.
        if (win is not null
            && MessageBox.Show(win,
                $"Hapus {po.ListTitle}?\nStok restock yang sudah masuk akan dibalik.{salesNote}\n" +
                $"Hanya Admin/Owner.",
                "Hapus faktur pembelian",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await GuardedAsync(async () =>
        {
            await App.Api.DeletePurchaseOrderAsync(po.Id);
            Flash($"{po.ListTitle} dihapus.");
            _selectedPoId = null;
            await SwitchTabAsync("po");
        });
    }

    private async void OnApproveClick(object sender, RoutedEventArgs e)
    {
        await GuardedAsync(async () =>
        {
            if (po.Items.Count == 0)
            {
                Flash("Tambah produk dan isi qty beli dulu.", true);
                return;
            }

            var lines = new List<PurchaseOrderApproveLineRequest>();
            foreach (var line in po.Items)
            {
                // Every item needs an entry in approveBoxes keyed by its line Id. One missing box
                // stops the whole approval, and no request is sent.
                if (!approveBoxes.TryGetValue(line.Id, out var box))
                {
                    Flash("Isi qty beli untuk semua baris.", true);
                    return;
                }

                // A blank box means zero: qty stays 0m and the line is still sent. For example, ""
                // gives 0, "2.5" gives 2.5, and "-1" or "abc" stops the approval. With
                // NumberStyles.Any and the invariant culture, "2,5" parses as 25 because the comma
                // is read as a thousands separator.
                var raw = box.Text.Trim();
                var qty = 0m;
                if (raw.Length > 0
                    && (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out qty) || qty < 0))
                {
                    Flash("Isi qty beli yang valid (kosong = tidak dibeli).", true);
                    return;
                }

                lines.Add(new PurchaseOrderApproveLineRequest { Id = line.Id, QtyApproved = qty });
            }

            await App.Api.ApprovePurchaseOrderAsync(po.Id, lines);
            Flash("Pembelian disetujui. Isi no. invoice saat barang masuk.");
            await LoadPurchaseOrdersAsync();
            await ShowPurchaseOrderAsync(poId, detail);
        });
    }

    private async void OnRestockClick(object sender, RoutedEventArgs e)
    {
        await GuardedAsync(async () =>
        {
            // SelectedValue is turned into text and parsed as an int id. With no selection it is
            // null, so the parse fails.
            if (!int.TryParse(picker.SelectedValue?.ToString(), out var prodId))
            {
                Flash("Pilih produk.", true);
                return;
            }

            var raw = qtyAdd.Text.Trim();
            // Unlike approval, restock needs a quantity above zero, so blank, 0 or negative input
            // is rejected.
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            {
                Flash("Jumlah tidak valid.", true);
                return;
            }

            // The item type comes from the selected StockItemDto, and falls back to "product" when
            // the selected item is not one.
            await App.Api.AddPurchaseOrderItemAsync(po.Id, (picker.SelectedItem as StockItemDto)?.ItemType ?? "product", prodId, qty);
            Flash("Produk ditambahkan.");
            await LoadPurchaseOrdersAsync();
            await ShowPurchaseOrderAsync(poId, detail);
        });
    }
}
