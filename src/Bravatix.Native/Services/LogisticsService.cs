using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Aturan penerimaan barang (Receiving admin) yang tidak butuh UI: urutan dokumen yang bisa diterima
/// dan pelaporan kurang / rusak per baris.
/// </summary>
public sealed class LogisticsService
{
    private readonly NativeApiClient _api;

    public LogisticsService(NativeApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Kunci dokumen penerimaan, urut seperti daftar di layar: faktur (FP/FPPO) memakai id positif,
    /// PO pelanggan (tanpa FP) memakai id negatif agar tidak bentrok.
    /// </summary>
    public static List<int> ReceiptDocumentKeys(PurchaseOrderListResponse data) =>
        data.Items.Select(i => i.Id)
            .Concat(data.SalesPos.Select(s => -s.Id))
            .ToList();

    /// <summary>Posisi (0-based) dokumen <paramref name="documentKey"/> di daftar terbaru; -1 bila sudah selesai semua.</summary>
    public async Task<int> LoadBatchDocumentPageAsync(int documentKey, CancellationToken cancellationToken = default)
    {
        var data = await _api.GetReceivableInvoicesAsync(cancellationToken);
        return ReceiptDocumentKeys(data).IndexOf(documentKey);
    }

    /// <summary>
    /// Lapor kurang / rusak untuk satu baris: qty ditutup tanpa menaikkan stok.
    /// <paramref name="isPurchaseOrderLine"/> true = baris PO pelanggan (sales PO item), false = baris faktur.
    /// </summary>
    public static Task IssueReceiptIssueAsync(
        string kind,
        int lineId,
        decimal qty,
        bool isPurchaseOrderLine,
        string? notes = null,
        Action<string, bool?>? onProgress = null,
        CancellationToken cancellationToken = default) =>
        IssueReceiptIssueAsync(App.Api, kind, lineId, qty, isPurchaseOrderLine, notes, onProgress, cancellationToken);

    /// <inheritdoc cref="IssueReceiptIssueAsync(string, int, decimal, bool, string?, Action{string, bool?}?, CancellationToken)"/>
    public static async Task IssueReceiptIssueAsync(
        NativeApiClient api,
        string kind,
        int lineId,
        decimal qty,
        bool isPurchaseOrderLine,
        string? notes = null,
        Action<string, bool?>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        if (kind is not ("shortage" or "damage"))
        {
            throw new ArgumentException("Jenis laporan harus shortage atau damage.", nameof(kind));
        }

        if (qty <= 0)
        {
            throw new ArgumentException("Qty laporan harus lebih dari 0.", nameof(qty));
        }

        onProgress?.Invoke(kind == "shortage" ? "Menyimpan laporan kurang…" : "Menyimpan laporan rusak…", null);
        if (isPurchaseOrderLine)
        {
            await api.ReportSalesPoItemIssueAsync(lineId, qty, kind, notes, cancellationToken);
        }
        else
        {
            await api.ReceiveGoodsIssueAsync(lineId, qty, kind, notes, cancellationToken: cancellationToken);
        }
    }
}
