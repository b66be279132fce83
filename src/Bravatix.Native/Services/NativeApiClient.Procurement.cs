/*
 * Wraps the procurement and logistics HTTP routes under api/native/v1/logistics for
 * NativeApiClient. Each method builds a route, sends it through the shared _http client and hands
 * the response to EnsureSuccessAsync before any body is read. JSON bodies are then read with
 * JsonOptions(). List and summary calls fall back to a new empty response object when the body
 * deserializes to null, while single purchase-order calls throw InvalidOperationException instead.
 * The two packing-PDF downloads share DownloadPdfAsync, which writes to a temporary .part file,
 * checks it and then moves it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Bravatix.Native.Models;
using System.Text.Json;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    public async Task<LogisticsAdminDashboardResponse> GetLogisticsAdminDashboardAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/admin/dashboard", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // ReadFromJsonAsync yields null when the body is the JSON literal null, and the ??
        // fallback means callers of this and the other list-style methods never receive null.
        return await response.Content.ReadFromJsonAsync<LogisticsAdminDashboardResponse>(JsonOptions(), cancellationToken)
               ?? new LogisticsAdminDashboardResponse();
    }

    /// <summary>
    /// group and limit are always sent, while bucket and q are sent only when non-blank. For group
    /// "product", limit 12, bucket null and search " abc ", the URL ends with
    /// "?group=product&amp;limit=12&amp;q=abc".
    /// </summary>
    public async Task<StockAgingResponse> GetStockAgingAsync(string group = "product", string? bucket = null, string? search = null, int limit = 12, CancellationToken cancellationToken = default)
    {
        // group is not null-checked, so a null passed in makes Uri.EscapeDataString throw
        // ArgumentNullException. limit is not validated, so zero or negative values reach the
        // server as given.
        var query = new List<string> { $"group={Uri.EscapeDataString(group)}", $"limit={limit}" };
        if (!string.IsNullOrWhiteSpace(bucket))
        {
            query.Add($"bucket={Uri.EscapeDataString(bucket)}");
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Only search is trimmed; bucket is escaped exactly as passed.
            query.Add($"q={Uri.EscapeDataString(search.Trim())}");
        }

        // Parameters are joined with & in insertion order, and each value was escaped on its own,
        // so the joined string needs no further encoding.
        var response = await _http.GetAsync("api/native/v1/logistics/stock-aging?" + string.Join("&", query), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<StockAgingResponse>(JsonOptions(), cancellationToken) ?? new StockAgingResponse();
    }

    // ── Purchase orders ──────────────────────────────────────

    public async Task<PurchaseOrderListResponse> GetPurchaseOrdersAsync(string? status = null, CancellationToken cancellationToken = default)
    {
        var url = "api/native/v1/logistics/admin/purchase-orders";
        // A null or blank status requests the route with no status parameter at all.
        if (!string.IsNullOrWhiteSpace(status))
        {
            url += "?status=" + Uri.EscapeDataString(status);
        }

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PurchaseOrderListResponse>(JsonOptions(), cancellationToken)
               ?? new PurchaseOrderListResponse();
    }

    public async Task<PurchaseOrderOverviewResponse> GetPurchaseOrderOverviewAsync(
        bool ackReminder = false,
        CancellationToken cancellationToken = default)
    {
        var url = "api/native/v1/logistics/admin/purchase-orders/overview";
        // The ack=1 flag is added only when ackReminder is true; false sends the bare overview
        // route.
        if (ackReminder)
        {
            url += "?ack=1";
        }

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PurchaseOrderOverviewResponse>(JsonOptions(), cancellationToken)
               ?? new PurchaseOrderOverviewResponse();
    }

    public async Task<PurchaseOrderDetailDto> GetPurchaseOrderAsync(int poId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/logistics/admin/purchase-orders/{poId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseOrderShowResponse>(JsonOptions(), cancellationToken);
        // Unlike the list calls, a null body or a null PurchaseOrder throws
        // InvalidOperationException, so callers get either a detail object or an exception.
        return body?.PurchaseOrder ?? throw new InvalidOperationException("Detail PO kosong.");
    }

    public async Task<string> DownloadPurchaseOrderPackingPdfAsync(
        int poId,
        string savePath,
        string scope = "all",
        CancellationToken cancellationToken = default)
    {
        // The returned path comes from DownloadPdfAsync and can differ from savePath when ".pdf"
        // is appended there. The scope defaults to "all" and is escaped into the query.
        return await DownloadPdfAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/packing-pdf?scope={Uri.EscapeDataString(scope)}",
            savePath,
            cancellationToken);
    }

    public async Task<string> DownloadSalesPurchaseOrderPackingPdfAsync(
        int salesPoId,
        string savePath,
        CancellationToken cancellationToken = default)
    {
        // Uses the same download path as the purchase-order variant but sends no scope parameter.
        return await DownloadPdfAsync(
            $"api/native/v1/logistics/admin/sales-purchase-orders/{salesPoId}/packing-pdf",
            savePath,
            cancellationToken);
    }

    public async Task<CreateSalesPoFpResponse> CreateSalesPurchaseOrderFpAsync(
        int salesPoId,
        IReadOnlyList<object>? items = null,
        CancellationToken cancellationToken = default)
    {
        // A null items becomes an empty array, so the body always carries an items array. Because
        // the element type is object, System.Text.Json serializes each element by its runtime
        // type.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/sales-purchase-orders/{salesPoId}/create-fp",
            new { items = items ?? Array.Empty<object>() },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<CreateSalesPoFpResponse>(JsonOptions(), cancellationToken)
               ?? new CreateSalesPoFpResponse();
    }

    public async Task FulfillSalesPurchaseOrderAsync(int salesPoId, CancellationToken cancellationToken = default)
    {
        // Posts an empty JSON object, whereas ResubmitSalesPurchaseOrderAsync below posts no
        // content at all. The response body is never read, so only EnsureSuccessAsync decides the
        // outcome.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/sales-purchase-orders/{salesPoId}/fulfill",
            new { },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ResubmitSalesPurchaseOrderAsync(int salesPoId, CancellationToken cancellationToken = default)
    {
        // Passing null content sends a POST with no body.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/sales-purchase-orders/{salesPoId}/resubmit",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteSalesPurchaseOrderFromSalesAsync(int salesPoId, CancellationToken cancellationToken = default)
    {
        // Uses the sales-facing route without the admin segment; DeleteSalesPurchaseOrderAsync at
        // the end of this class targets the admin route for the same id.
        var response = await _http.DeleteAsync(
            $"api/native/v1/logistics/sales-purchase-orders/{salesPoId}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the same overview type as GetPurchaseOrderOverviewAsync but from the sales-facing
    /// route, with no ack option.
    /// </summary>
    public async Task<PurchaseOrderOverviewResponse> GetSalesFacingPurchaseOrdersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/sales-purchase-orders", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PurchaseOrderOverviewResponse>(JsonOptions(), cancellationToken)
               ?? new PurchaseOrderOverviewResponse();
    }

    /// <summary>
    /// Checks the status, settles the final path, streams the body into savePath plus ".part",
    /// validates that file and then replaces any existing savePath with it. It returns the path
    /// actually written.
    /// </summary>
    private async Task<string> DownloadPdfAsync(string url, string savePath, CancellationToken cancellationToken)
    {
        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // A path with no extension gets ".pdf" appended, so "out/po-12" becomes "out/po-12.pdf". A
        // path with any other extension, such as ".txt", is kept unchanged.
        if (string.IsNullOrWhiteSpace(Path.GetExtension(savePath)))
        {
            savePath += ".pdf";
        }

        // Missing parent folders are created. A bare file name has an empty directory part, so it
        // is written relative to the current directory.
        var dir = Path.GetDirectoryName(savePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temp file sits beside the target, so a failed or cancelled download never leaves a
        // partial file under the real name.
        var tempPath = savePath + ".part";
        try
        {
            // FileMode.Create truncates a .part file left over from an earlier attempt, and
            // FileShare.None keeps other openers out while writing. The using block closes the
            // stream before the file is reopened and moved.
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await response.Content.CopyToAsync(fs, cancellationToken);
                await fs.FlushAsync(cancellationToken);
            }

            var info = new FileInfo(tempPath);
            // Files shorter than 64 bytes are rejected before the header is inspected.
            if (info.Length < 64)
            {
                throw new InvalidOperationException("Unduhan PDF kosong atau gagal. Coba lagi.");
            }

            // Reads up to five bytes, and readCount limits decoding to the bytes actually read.
            // The file must start with "%PDF", so any non-PDF body, such as an HTML page returned
            // with a success status, is rejected.
            await using (var fs = File.OpenRead(tempPath))
            {
                var header = new byte[5];
                var readCount = await fs.ReadAsync(header.AsMemory(0, 5), cancellationToken);
                var head = System.Text.Encoding.ASCII.GetString(header, 0, readCount);
                if (!head.StartsWith("%PDF", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Server tidak mengirim PDF. Coba login ulang lalu unduh lagi.");
                }
            }

            // File.Move with two arguments throws if the destination exists, so an existing file
            // is deleted first. Between the delete and the move the target briefly does not exist.
            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }

            File.Move(tempPath, savePath);
            return savePath;
        }
        finally
        {
            // This cleanup runs on both success and failure. After a successful move the temp path
            // no longer exists, so nothing is deleted; after a validation error or exception the
            // partial file is removed. Errors from this delete are swallowed, so they never
            // replace the original exception or the returned path.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // biarkan temp jika file terkunci sejenak
            }
        }
    }

    public async Task RemindOwnerRestockAsync(CancellationToken cancellationToken = default)
    {
        // Posts an empty object to the from-low-stock route and ignores any response body.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/purchase-orders/from-low-stock",
            new { },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<PurchaseOrderDetailDto> CreateOwnerBuyPlanAsync(
        IReadOnlyList<PurchaseOrderPlanLineRequest> items,
        PurchaseOrderMetaRequest? meta = null,
        CancellationToken cancellationToken = default)
    {
        // Sends items plus five meta fields. When meta is null, every meta field is serialized as
        // null. The snake_case wire names come straight from the anonymous member names.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/purchase-orders/plan",
            new
            {
                items,
                supplier_name = meta?.SupplierName,
                deadline_at = meta?.DeadlineAt,
                shipping_method = meta?.ShippingMethod,
                shipping_note = meta?.ShippingNote,
                notes = meta?.Notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseOrderShowResponse>(JsonOptions(), cancellationToken);
        return body?.PurchaseOrder ?? throw new InvalidOperationException("Simpan qty beli gagal.");
    }

    public async Task<PurchaseOrderDetailDto> CreatePurchaseRequestAsync(
        IReadOnlyList<PurchaseOrderPlanLineRequest> items,
        PurchaseOrderMetaRequest? meta = null,
        CancellationToken cancellationToken = default)
    {
        // Sends the same payload shape as CreateOwnerBuyPlanAsync but to the request route; the
        // two differ only in route and error message.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/purchase-orders/request",
            new
            {
                items,
                supplier_name = meta?.SupplierName,
                deadline_at = meta?.DeadlineAt,
                shipping_method = meta?.ShippingMethod,
                shipping_note = meta?.ShippingNote,
                notes = meta?.Notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseOrderShowResponse>(JsonOptions(), cancellationToken);
        return body?.PurchaseOrder ?? throw new InvalidOperationException("Ajukan pembelian gagal.");
    }

    public async Task<PurchaseOrderDetailDto> UpdatePurchaseOrderMetaAsync(
        int poId,
        PurchaseOrderMetaRequest meta,
        CancellationToken cancellationToken = default)
    {
        // meta is dereferenced directly, so it must not be null. This route sends four meta fields
        // and, unlike the plan and request calls, no notes.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/meta",
            new
            {
                supplier_name = meta.SupplierName,
                deadline_at = meta.DeadlineAt,
                shipping_method = meta.ShippingMethod,
                shipping_note = meta.ShippingNote,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseOrderShowResponse>(JsonOptions(), cancellationToken);
        return body?.PurchaseOrder ?? throw new InvalidOperationException("Simpan perubahan gagal.");
    }

    public async Task<PurchaseOrderDetailDto> CreateEmptyPurchaseOrderAsync(CancellationToken cancellationToken = default)
    {
        // Posting an empty object to the collection route creates a purchase order with no lines;
        // lines are added through AddPurchaseOrderItemAsync.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/logistics/admin/purchase-orders",
            new { },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseOrderShowResponse>(JsonOptions(), cancellationToken);
        return body?.PurchaseOrder ?? throw new InvalidOperationException("Buat faktur gagal.");
    }

    public async Task<PurchaseOrderListResponse> GetReceivableInvoicesAsync(CancellationToken cancellationToken = default)
    {
        // This list and the warehouse receiving list below share PurchaseOrderListResponse but
        // come from different routes.
        var response = await _http.GetAsync("api/native/v1/logistics/admin/purchase-orders/receivable", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PurchaseOrderListResponse>(JsonOptions(), cancellationToken)
               ?? new PurchaseOrderListResponse();
    }

    public async Task<PurchaseOrderListResponse> GetWarehouseReceivingAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/warehouse/receiving", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PurchaseOrderListResponse>(JsonOptions(), cancellationToken)
               ?? new PurchaseOrderListResponse();
    }

    public async Task<PurchaseOrderDetailDto> SaveWarehouseCountAsync(
        int itemId,
        decimal qty,
        string? notes,
        CancellationToken cancellationToken = default)
    {
        // Posts one counted quantity for an item on the receiving route and returns the purchase
        // order detail carried in the response.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/warehouse/receiving/items/{itemId}/count",
            new { received_qty = qty, receiving_notes = notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseOrderShowResponse>(JsonOptions(), cancellationToken);
        return body?.PurchaseOrder ?? throw new InvalidOperationException("Simpan hitungan gagal.");
    }

    public async Task SaveWarehouseSalesPoCountAsync(
        int itemId,
        decimal qty,
        string? notes,
        CancellationToken cancellationToken = default)
    {
        // Takes the same body as SaveWarehouseCountAsync but uses the sales-PO item route and
        // reads no detail back.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/warehouse/receiving/sales-po-items/{itemId}/count",
            new { received_qty = qty, receiving_notes = notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task AddPurchaseOrderItemAsync(
        int poId,
        string itemType,
        int itemId,
        decimal qty,
        CancellationToken cancellationToken = default)
    {
        // itemType is sent verbatim, and qty goes out as qty_purchase; no response body is read.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/items",
            new { item_type = itemType, item_id = itemId, qty_purchase = qty },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<string?> RevisePurchaseOrderAsync(
        int poId,
        string? reason,
        IReadOnlyList<PurchaseOrderReviseLineRequest> items,
        IReadOnlyList<PurchaseOrderAddLineRequest>? additions = null,
        CancellationToken cancellationToken = default)
    {
        // Sends reason, revised lines and additions, with null additions serialized as an empty
        // array.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/revise",
            new
            {
                reason,
                items,
                additions = additions ?? Array.Empty<PurchaseOrderAddLineRequest>(),
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The body is parsed as a raw JsonDocument because only bill_notice is read. Any exception
        // while reading or parsing, including TryGetProperty throwing on a non-object root, yields
        // null. A missing property, or a value that is not a string (JSON null included), also
        // yields null.
        try
        {
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("bill_notice", out var n) && n.ValueKind == JsonValueKind.String)
            {
                return n.GetString();
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    public async Task RejectPurchaseOrderAsync(int poId, string? reason, CancellationToken cancellationToken = default)
    {
        // A null reason is sent as "reason": null.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/reject",
            new { reason },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RecordPurchaseOrderInvoiceAsync(
        int poId,
        string invoiceNo,
        string? supplierName = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/supplier-invoice",
            new { invoice_no = invoiceNo, supplier_name = supplierName },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SubmitPurchaseOrderAsync(int poId, CancellationToken cancellationToken = default)
    {
        // Posts with no body; only the status code matters.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/admin/purchase-orders/{poId}/submit",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<List<PurchaseCourierDto>> GetPurchaseCouriersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/admin/purchase-couriers", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseCouriersResponse>(JsonOptions(), cancellationToken);
        // Every courier call returns the full courier list from the response, or an empty list
        // when the body is null.
        return body?.Couriers ?? new List<PurchaseCourierDto>();
    }

    public async Task<List<PurchaseCourierDto>> SavePurchaseCourierAsync(int? id, string name, CancellationToken cancellationToken = default)
    {
        // A positive id targets that courier's route, so id 7 posts to purchase-couriers/7. A
        // null, zero or negative id posts to the collection route.
        var url = id is > 0
            ? $"api/native/v1/logistics/admin/purchase-couriers/{id.Value}"
            : "api/native/v1/logistics/admin/purchase-couriers";
        var response = await _http.PostAsJsonAsync(url, new { name }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseCouriersResponse>(JsonOptions(), cancellationToken);
        return body?.Couriers ?? new List<PurchaseCourierDto>();
    }

    public async Task<List<PurchaseCourierDto>> DeletePurchaseCourierAsync(int id, CancellationToken cancellationToken = default)
    {
        // The DELETE response still carries the courier list, which is returned just like after a
        // save.
        var response = await _http.DeleteAsync($"api/native/v1/logistics/admin/purchase-couriers/{id}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var body = await response.Content.ReadFromJsonAsync<PurchaseCouriersResponse>(JsonOptions(), cancellationToken);
        return body?.Couriers ?? new List<PurchaseCourierDto>();
    }

    public async Task DeletePurchaseOrderAsync(int poId, CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/native/v1/logistics/admin/purchase-orders/{poId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteSalesPurchaseOrderAsync(int salesPoId, CancellationToken cancellationToken = default)
    {
        // Uses the admin route, unlike DeleteSalesPurchaseOrderFromSalesAsync, which calls the
        // sales-facing route.
        var response = await _http.DeleteAsync($"api/native/v1/logistics/admin/sales-purchase-orders/{salesPoId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
