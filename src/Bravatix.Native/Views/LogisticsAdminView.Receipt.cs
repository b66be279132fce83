/*
 * Builds the Receiving tab's quick-record form and saves received quantities. The document list
 * comes from the receivable-invoices endpoint and mixes invoices with customer POs that have no
 * invoice, keyed by a signed id. The last saved document is moved to the front. Saving a line
 * calls one of two API routes depending on the pick kind, stores the pick's key in _batchId, and
 * asks LogisticsService for the document's position. JumpToDocumentPageAfterSave then clears that
 * key when the position is negative and re-renders the panel.
 */
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Tab Receiving (admin): dokumen yang bisa diterima dan penyimpanan "Catat cepat" (RenderFastPanelAsync).</summary>
public sealed partial class LogisticsAdminView
{
    private LogisticsService? _logisticsService;

    /// <summary>Kunci dokumen penerimaan yang terakhir disimpan (FP = id, PO pelanggan = -id); 0 = belum ada.</summary>
    private int _batchId;

    /// <summary>
    /// Created on first use from the shared API client.
    /// </summary>
    private LogisticsService _logistics => _logisticsService ??= new LogisticsService(App.Api);

    /// <summary>
    /// A flattened customer-PO line for the receipt form; its quantities are copied or derived in
    /// EnsureReceiptPicksAsync.
    /// </summary>
    private sealed class ReceiptSalesPoLine
    {
        public int Id { get; init; }
        public int? ItemId { get; init; }
        public string? Name { get; init; }
        public string? Sku { get; init; }
        public string? ImageUrl { get; init; }
        public decimal QtyRemaining { get; init; }
        public decimal QtyWait { get; init; }
        public decimal QtyArrived { get; init; }
        public decimal QtyIssue { get; init; }
        public decimal? QtyCounted { get; init; }
        public string? CountNotes { get; init; }
        public string? CountedBy { get; init; }
        public DateTimeOffset? CountedAt { get; init; }
    }

    private sealed class ReceiptSalesPo
    {
        public int Id { get; init; }
        public string? Number { get; init; }
        public List<ReceiptSalesPoLine> Items { get; init; } = new();
    }

    /// <summary>Satu pilihan dokumen di combo "Dokumen": faktur (FP/FPPO) atau PO pelanggan tanpa faktur.</summary>
    private sealed class ReceiptPick
    {
        public PurchaseOrderDetailDto? Fp { get; init; }
        public ReceiptSalesPo? SalesPo { get; init; }
        public bool IsSalesPoOnly => Fp == null && SalesPo != null;
        /// <summary>
        /// Invoices use their id and customer POs use the negated id. For example, invoice 12 gives
        /// 12 and PO 12 gives -12. With neither set the key is 0, the same value _batchId holds
        /// when nothing has been saved.
        /// </summary>
        public int Key => Fp?.Id ?? -(SalesPo?.Id ?? 0);

        public string Display => Fp != null
            ? $"{Fp.DisplayTitle} ({Fp.KindShort}){(string.IsNullOrWhiteSpace(Fp.SupplierName) ? "" : ", " + Fp.SupplierName)}"
            : $"{SalesPo?.Number ?? "PO pelanggan"} (PO pelanggan)";
    }

    private async Task<UIElement> BuildReceiptFormAsync()
    {
        // FastPanel is reused across renders. A WPF element can have only one parent, so it is
        // detached from its previous content host before Scroll wraps it again.
        if (FastPanel.Parent is ContentControl oldHost)
            oldHost.Content = null;
        await RenderFastPanelAsync();
        return Scroll(FastPanel);
    }

    private async Task<List<ReceiptPick>> EnsureReceiptPicksAsync()
    {
        // A single call returns both invoices and customer POs, and the invoices come first in the
        // list.
        var data = await App.Api.GetReceivableInvoicesAsync();
        // For customer PO lines, the expected qty is the approved qty, or the ordered qty when
        // there is none. The issue qty is whatever is neither received nor remaining, clamped at
        // 0. For example, approved 10, received 6 and remaining 3 give 1.
        var picks = data.Items.Select(fp => new ReceiptPick { Fp = fp })
            .Concat(data.SalesPos.Select(spo => new ReceiptPick
            {
                SalesPo = new ReceiptSalesPo
                {
                    Id = spo.Id,
                    Number = spo.Number,
                    Items = spo.Items.Select(l => new ReceiptSalesPoLine
                    {
                        Id = l.Id,
                        ItemId = l.ItemId,
                        Name = l.Label,
                        Sku = l.Sku,
                        ImageUrl = l.ImageUrl,
                        QtyRemaining = l.QtyRemaining,
                        QtyWait = l.QtyApproved ?? l.QtyOrdered,
                        QtyArrived = l.QtyReceived,
                        QtyIssue = Math.Max(0, (l.QtyApproved ?? l.QtyOrdered) - l.QtyReceived - l.QtyRemaining),
                        QtyCounted = l.QtyCounted,
                        CountNotes = l.CountNotes,
                        CountedBy = l.CountedBy,
                        CountedAt = l.CountedAt
                    }).ToList()
                }
            }))
            .ToList();

        // Dokumen yang terakhir dipakai tetap terpilih (urutan pertama) setelah daftar dimuat ulang.
        var current = picks.FindIndex(p => p.Key == _batchId);
        // Index 0 needs no move, and -1 (not found) leaves the order unchanged.
        if (current > 0)
        {
            var pick = picks[current];
            picks.RemoveAt(current);
            picks.Insert(0, pick);
        }

        return picks;
    }

    /// <summary>True bila dokumen terpilih adalah PO pelanggan tanpa faktur (baris = item PO pelanggan).</summary>
    private static bool IsSalesPoBackedSelection(ComboBox docPicker) =>
        docPicker.SelectedItem is ReceiptPick { IsSalesPoOnly: true };

    /// <summary>Simpan penerimaan satu baris; hasil = posisi dokumen di daftar terbaru (-1 bila sudah lengkap).</summary>
    private async Task<int> SaveSelectedLineAsync(
        ComboBox docPicker,
        PurchaseOrderLineDto line,
        string bucket,
        decimal qty,
        string invoiceNo,
        string supplierName,
        string notes)
    {
        // Throws when no document is selected.
        if (docPicker.SelectedItem is not ReceiptPick pick)
            throw new InvalidOperationException("Pilih dokumen dulu.");

        var nullableNotes = string.IsNullOrWhiteSpace(notes) ? null : notes;
        // Customer POs without an invoice go through the PO route with the PO id and line id. That
        // route passes the invoice number as given, while the invoice route turns a blank number
        // into null.
        if (pick.IsSalesPoOnly)
        {
            await App.Api.ReceiveSalesPoOnlyAsync(
                pick.SalesPo!.Id,
                invoiceNo,
                string.IsNullOrWhiteSpace(supplierName) ? null : supplierName,
                nullableNotes,
                line.Id,
                qty);
        }
        else
        {
            // On the invoice route, any bucket other than "po" is sent as "restock".
            await App.Api.ReceiveGoodsDirectAsync(
                line.Id,
                qty,
                nullableNotes,
                string.IsNullOrWhiteSpace(invoiceNo) ? null : invoiceNo,
                string.IsNullOrWhiteSpace(supplierName) ? null : supplierName,
                bucket == "po" ? "po" : "restock");
        }

        // The key is stored before the reload so EnsureReceiptPicksAsync places this document
        // first the next time it runs.
        _batchId = pick.Key;
        return await _logistics.LoadBatchDocumentPageAsync(pick.Key);
    }

    /// <summary>Muat ulang panel setelah simpan; dokumen yang sama tetap terpilih bila masih ada sisa.</summary>
    private void JumpToDocumentPageAfterSave(int page)
    {
        // A negative page clears _batchId so no document is kept at the front, and reports that
        // the document is complete.
        if (page < 0)
        {
            _batchId = 0;
            Flash("Dokumen ini sudah diterima semua.", false);
        }

        // The render is started without being awaited, so its exceptions are not observed here.
        _ = RenderFastPanelAsync();
    }

    private void ResetFastForm()
    {
        // Resetting re-renders the whole panel, just as after a save.
        _ = RenderFastPanelAsync();
    }
}
