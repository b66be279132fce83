/*
 * Two admin logistics calls on the shared API client. Each posts a JSON body, passes the response
 * to EnsureSuccessAsync, and only then reads anything.
 */
using System.Net.Http.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>Cabut "Tandai Wone" untuk barcode/identifier (dipakai saat permintaan pembelian ditolak).</summary>
    public async Task<WoneStockUnmarkResult> RemoveWoneStockMarkByIdentifierAsync(
        string? identifier,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // A blank identifier is rejected before any request is made.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new InvalidOperationException("Permintaan ini tidak punya barcode yang ditandai.");
        }

        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/wone-stock-marks/remove",
            new { identifier = identifier.Trim(), reason },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // A body that deserializes to null falls back to a result holding only the trimmed
        // identifier as Barcode.
        return await response.Content.ReadFromJsonAsync<WoneStockUnmarkResult>(JsonOptions(), cancellationToken)
               ?? new WoneStockUnmarkResult { Barcode = identifier.Trim() };
    }

    /// <summary>Lapor kurang / rusak untuk baris PO pelanggan (tanpa faktur); qty ditutup tanpa stok naik.</summary>
    public async Task ReportSalesPoItemIssueAsync(
        int salesPurchaseOrderItemId,
        decimal quantity,
        string issueKind,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        // The snake_case anonymous property names are the JSON field names sent; the line is
        // identified by sales_purchase_order_item_id.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/goods-receipts",
            new
            {
                sales_purchase_order_item_id = salesPurchaseOrderItemId,
                quantity,
                issue_kind = issueKind,
                notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
