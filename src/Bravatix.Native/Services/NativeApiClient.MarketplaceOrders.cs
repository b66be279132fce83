/*
 * Wraps the native HTTP API for marketplace orders, shop and website orders, the payment inbox,
 * settlement imports and returns as typed async methods on the shared NativeApiClient, all going
 * through its _http client. Each method builds a relative URL, with escaped query parameters for
 * list calls, and sends a JSON, multipart or empty request. It then awaits EnsureSuccessAsync
 * before touching the reply, and most data-returning calls then deserialize the body with
 * JsonOptions(). When the body deserializes to null, most calls substitute a new empty response
 * object, while detail, SPK and courier-booking calls throw InvalidOperationException instead. The
 * two label downloads write the reply into a BravatixLabels folder under the temp path and hand
 * back the file path.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    public async Task<MarketplaceRefreshResponse> RefreshWarehouseMarketplaceAsync(
        string? source = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only source is sent as null rather than as the raw string, so
        // callers may pass an empty text box value directly.
        var response = await _http.PostAsJsonAsync("api/native/v1/logistics/warehouse/marketplace/refresh",
            new { source = string.IsNullOrWhiteSpace(source) ? null : source }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // ReadFromJsonAsync yields null only for a JSON null literal, and that case becomes an
        // empty response object here; an empty or malformed body still throws a JsonException.
        return await response.Content.ReadFromJsonAsync<MarketplaceRefreshResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceRefreshResponse();
    }

    public async Task<MarketplacePrepResponse> GetMarketplaceProductsAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        // orderId is interpolated straight into the path, so any int, including zero or a negative
        // one, is sent as is.
        var response = await _http.GetAsync($"api/native/v1/marketplace/orders/{orderId}/products", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplacePrepResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplacePrepResponse();
    }

    public async Task<MarketplacePrepResponse> GetMarketplaceProductsBulkAsync(
        IEnumerable<int> orderIds,
        CancellationToken cancellationToken = default)
    {
        // ToList enumerates orderIds once, so a lazy sequence is evaluated before the request
        // starts and is serialized as a JSON array under order_ids; an empty sequence sends an
        // empty array.
        var response = await _http.PostAsJsonAsync("api/native/v1/marketplace/orders/products",
            new { order_ids = orderIds.ToList() }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplacePrepResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplacePrepResponse();
    }

    public async Task<MarketplaceArrangePreviewResponse> GetMarketplaceArrangePreviewAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/marketplace/orders/{orderId}/arrange-preview", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceArrangePreviewResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceArrangePreviewResponse();
    }

    public async Task<MarketplaceJobResponse> ArrangeMarketplaceOrderAsync(
        int orderId,
        string method = "dropoff",
        string? pickupTimeSlotId = null,
        CancellationToken cancellationToken = default)
    {
        // method defaults to the string dropoff and pickup_time_slot_id defaults to null, so a
        // plain call sends only the method choice.
        var response = await _http.PostAsJsonAsync($"api/native/v1/marketplace/orders/{orderId}/arrange",
            new { method, pickup_time_slot_id = pickupTimeSlotId }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceJobResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceJobResponse();
    }

    public async Task<MarketplaceBulkActionResponse> ArrangeMarketplaceBulkAsync(
        IEnumerable<int> orderIds,
        string method = "dropoff",
        string? pickupTimeSlotId = null,
        CancellationToken cancellationToken = default)
    {
        // Same body shape as the single-order arrange call plus the order_ids array, so the method
        // and pickup slot apply to every listed order alike.
        var response = await _http.PostAsJsonAsync("api/native/v1/marketplace/orders/bulk-arrange",
            new
            {
                order_ids = orderIds.ToList(),
                method,
                pickup_time_slot_id = pickupTimeSlotId
            }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceBulkActionResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceBulkActionResponse();
    }

    public async Task<MarketplaceJobResponse> FetchMarketplaceLabelAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        // Null content makes this a POST with no body; only the order id in the path identifies
        // the label to fetch.
        var response = await _http.PostAsync($"api/native/v1/marketplace/orders/{orderId}/label/fetch", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceJobResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceJobResponse();
    }

    public async Task<MarketplaceBulkActionResponse> FetchMarketplaceLabelBulkAsync(
        IEnumerable<int> orderIds,
        CancellationToken cancellationToken = default)
    {
        // Bulk counterpart of FetchMarketplaceLabelAsync: instead of one order in the path, the
        // ids travel as an order_ids JSON array.
        var response = await _http.PostAsJsonAsync("api/native/v1/marketplace/orders/bulk-label",
            new { order_ids = orderIds.ToList() }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceBulkActionResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceBulkActionResponse();
    }

    public async Task<string> DownloadMarketplaceLabelAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/marketplace/orders/{orderId}/label", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The label is read as raw bytes and never parsed, so whatever the server returns is
        // written to disk unchanged.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var dir = Path.Combine(Path.GetTempPath(), "BravatixLabels");
        // CreateDirectory does nothing if the folder already exists, so repeated downloads reuse
        // the same folder.
        Directory.CreateDirectory(dir);
        // The name carries only the time of day, e.g. order 42 at 14:05:09 gives
        // label-42-140509.pdf; WriteAllBytesAsync overwrites any existing file of that name. The
        // file is left in place and the caller owns the returned path.
        var path = Path.Combine(dir, $"label-{orderId}-{DateTime.Now:HHmmss}.pdf");
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }

    public async Task<MarketplaceBulkActionResponse> BulkConvertMarketplaceAsync(
        IEnumerable<int> orderIds,
        CancellationToken cancellationToken = default)
    {
        // Returns the bulk summary type rather than throwing per order, so the caller reads
        // per-order outcomes from MarketplaceBulkActionResponse.
        var response = await _http.PostAsJsonAsync("api/native/v1/marketplace/orders/bulk-convert",
            new { order_ids = orderIds.ToList() }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceBulkActionResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceBulkActionResponse();
    }

    public async Task ConvertMarketplaceOrderAsync(int orderId, CancellationToken cancellationToken = default)
    {
        // Has no result: success is signalled only by EnsureSuccessAsync returning without
        // throwing.
        var response = await _http.PostAsync($"api/native/v1/marketplace/orders/{orderId}/convert", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketplaceOrderDetail> GetMarketplaceOrderAsync(int orderId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/marketplace/orders/{orderId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The reply is a wrapper object; the order sits in its Order property.
        var detail = await response.Content.ReadFromJsonAsync<MarketplaceOrderDetailResponse>(JsonOptions(), cancellationToken);
        // Both a null wrapper and a null Order end in InvalidOperationException, so the caller
        // never receives null.
        return detail?.Order
            ?? throw new InvalidOperationException("Detail order kosong.");
    }

    public async Task<MarketplaceSettlementPreviewResponse> PreviewMarketplaceSettlementAsync(
        string filePath,
        string channel = "tiktok",
        CancellationToken cancellationToken = default)
    {
        // OpenRead throws if the file is missing. The stream is disposed by await using when the
        // method ends, which is after the request has finished sending it.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(stream);
        // The spreadsheet media type is set regardless of the file's real extension, so the server
        // sees every upload labelled this way.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        // Two multipart fields are sent: the file under the name file, carrying its original file
        // name, and the channel string under channel, which defaults to tiktok.
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        content.Add(new StringContent(channel), "channel");

        var response = await _http.PostAsync("api/native/v1/marketplace/settlement/preview", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceSettlementPreviewResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceSettlementPreviewResponse();
    }

    public async Task<MarketplaceSettlementCommitResponse> CommitMarketplaceSettlementAsync(
        int importId,
        Dictionary<string, string> columnMap,
        bool postAccounting = true,
        CancellationToken cancellationToken = default)
    {
        // column_map is serialized as a JSON object from the dictionary's keys and values.
        // postAccounting defaults to true, so accounting posting happens unless the caller opts
        // out.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/marketplace/settlement/{importId}/commit",
            new { column_map = columnMap, post_accounting = postAccounting },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceSettlementCommitResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceSettlementCommitResponse();
    }

    public async Task<MarketplaceReturnsResponse> GetMarketplaceReturnsAsync(
        string channel,
        string? search = null,
        string? dateFrom = null,
        string? dateTo = null,
        CancellationToken cancellationToken = default)
    {
        // channel is always sent; Uri.EscapeDataString throws ArgumentNullException on null, so a
        // null channel fails here before any request.
        var query = "?channel=" + Uri.EscapeDataString(channel);
        // Optional filters are appended only when non-blank, and the date strings are passed
        // through unparsed, so their format is whatever the caller supplies.
        if (!string.IsNullOrWhiteSpace(search))
            query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(dateFrom))
            query += "&date_from=" + Uri.EscapeDataString(dateFrom);
        if (!string.IsNullOrWhiteSpace(dateTo))
            query += "&date_to=" + Uri.EscapeDataString(dateTo);

        var response = await _http.GetAsync("api/native/v1/marketplace/returns" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceReturnsResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceReturnsResponse();
    }

    public async Task RestockMarketplaceReturnAsync(
        string channel,
        string orderNumber,
        string? gineeOrderId = null,
        CancellationToken cancellationToken = default)
    {
        // Same body as MarkMarketplaceReturnNoneAsync; only the endpoint differs. The
        // ginee_order_id value is included even when null, and JsonOptions() decides how that null
        // is written.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketplace/returns/restock",
            new { channel, order_number = orderNumber, ginee_order_id = gineeOrderId },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task MarkMarketplaceReturnNoneAsync(
        string channel,
        string orderNumber,
        string? gineeOrderId = null,
        CancellationToken cancellationToken = default)
    {
        // Sends the identical channel, order_number and ginee_order_id body to the none endpoint,
        // so both return actions identify a return the same way.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketplace/returns/none",
            new { channel, order_number = orderNumber, ginee_order_id = gineeOrderId },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketplaceReconciliationResponse> GetMarketplaceReconciliationAsync(
        string? channel = null,
        CancellationToken cancellationToken = default)
    {
        // A blank channel leaves the query string empty, so the reconciliation list is requested
        // without a channel filter.
        var query = string.IsNullOrWhiteSpace(channel) ? "" : "?channel=" + Uri.EscapeDataString(channel);
        var response = await _http.GetAsync("api/native/v1/marketplace/reconciliation" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceReconciliationResponse>(JsonOptions(), cancellationToken)
            ?? new MarketplaceReconciliationResponse();
    }

    public async Task OverrideMarketplaceFeesAsync(
        int orderId,
        IEnumerable<object> lines,
        CancellationToken cancellationToken = default)
    {
        // lines is typed as object, so System.Text.Json serializes each element by its runtime
        // type; callers can pass anonymous objects and their property names become the JSON keys.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/marketplace/orders/{orderId}/fees/override",
            new { lines },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<PaginatedResponse<OrderListItem>> GetOrdersAsync(
        string? search = null,
        int page = 1,
        string channel = "toko",
        string? payment = null,
        string? date = null,
        string? dateFrom = null,
        string? dateTo = null,
        int? userId = null,
        int? saleChannelId = null,
        CancellationToken cancellationToken = default)
    {
        // page is always first. Parameters are appended in a fixed order, e.g. page 2, search "a
        // b", payment "All" gives ?page=2&search=a%20b&channel=toko, with payment dropped.
        var query = $"?page={page}";
        // The is > 0 pattern omits both null and non-positive ids, so zero acts as no channel
        // filter; userId below follows the same rule.
        if (saleChannelId is > 0)
            query += $"&sale_channel_id={saleChannelId.Value}";
        if (!string.IsNullOrWhiteSpace(search))
            query += "&search=" + Uri.EscapeDataString(search);
        // channel defaults to toko, so this filter is sent unless the caller explicitly passes a
        // blank string.
        if (!string.IsNullOrWhiteSpace(channel))
            query += "&channel=" + Uri.EscapeDataString(channel);
        // The value all, in any letter case, means no filter and is left out of the query; date
        // below follows the same rule.
        if (!string.IsNullOrWhiteSpace(payment) && !string.Equals(payment, "all", StringComparison.OrdinalIgnoreCase))
            query += "&payment=" + Uri.EscapeDataString(payment);
        if (!string.IsNullOrWhiteSpace(date) && !string.Equals(date, "all", StringComparison.OrdinalIgnoreCase))
            query += "&date=" + Uri.EscapeDataString(date);
        if (userId is > 0)
            query += $"&user_id={userId.Value}";
        if (!string.IsNullOrWhiteSpace(dateFrom))
            query += "&date_from=" + Uri.EscapeDataString(dateFrom);
        if (!string.IsNullOrWhiteSpace(dateTo))
            query += "&date_to=" + Uri.EscapeDataString(dateTo);

        var response = await _http.GetAsync($"api/native/v1/orders{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PaginatedResponse<OrderListItem>>(JsonOptions(), cancellationToken)
            ?? new PaginatedResponse<OrderListItem>();
    }

    public async Task<PaginatedResponse<WebsiteOrderListItem>> GetWebsiteOrdersAsync(
        string? search = null,
        string? status = null,
        string? date = null,
        int page = 1,
        string? dateFrom = null,
        string? dateTo = null,
        CancellationToken cancellationToken = default)
    {
        var query = $"?page={page}";
        if (!string.IsNullOrWhiteSpace(search))
            query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(status))
            query += "&status=" + Uri.EscapeDataString(status);
        // Unlike the order and payment-inbox lists, a date of all is not filtered out here and
        // reaches the server as is.
        if (!string.IsNullOrWhiteSpace(date))
            query += "&date=" + Uri.EscapeDataString(date);
        if (!string.IsNullOrWhiteSpace(dateFrom))
            query += "&date_from=" + Uri.EscapeDataString(dateFrom);
        if (!string.IsNullOrWhiteSpace(dateTo))
            query += "&date_to=" + Uri.EscapeDataString(dateTo);

        var response = await _http.GetAsync($"api/native/v1/website-orders{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PaginatedResponse<WebsiteOrderListItem>>(JsonOptions(), cancellationToken)
            ?? new PaginatedResponse<WebsiteOrderListItem>();
    }

    public async Task<PaginatedResponse<PaymentInboxListItem>> GetPaymentInboxAsync(
        string? search = null,
        string? status = null,
        string? source = null,
        string? date = null,
        int page = 1,
        string? dateFrom = null,
        string? dateTo = null,
        CancellationToken cancellationToken = default)
    {
        // Builds the query the same way as GetOrdersAsync: page first, then each non-blank filter
        // escaped with Uri.EscapeDataString.
        var query = $"?page={page}";
        if (!string.IsNullOrWhiteSpace(search))
            query += "&search=" + Uri.EscapeDataString(search);
        if (!string.IsNullOrWhiteSpace(status))
            query += "&status=" + Uri.EscapeDataString(status);
        if (!string.IsNullOrWhiteSpace(source))
            query += "&source=" + Uri.EscapeDataString(source);
        if (!string.IsNullOrWhiteSpace(date) && !string.Equals(date, "all", StringComparison.OrdinalIgnoreCase))
            query += "&date=" + Uri.EscapeDataString(date);
        if (!string.IsNullOrWhiteSpace(dateFrom))
            query += "&date_from=" + Uri.EscapeDataString(dateFrom);
        if (!string.IsNullOrWhiteSpace(dateTo))
            query += "&date_to=" + Uri.EscapeDataString(dateTo);

        var response = await _http.GetAsync($"api/native/v1/payment-inbox{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PaginatedResponse<PaymentInboxListItem>>(JsonOptions(), cancellationToken)
            ?? new PaginatedResponse<PaymentInboxListItem>();
    }

    public async Task<PaymentInboxConfirmResult> ConfirmPaymentInboxAsync(
        string source,
        int id,
        string? note = null,
        string? proofPath = null,
        CancellationToken cancellationToken = default)
    {
        // Only the exact, case-sensitive string website selects the website route; any other
        // value, null included, goes to the sales route.
        var path = source == "website"
            ? $"api/native/v1/payment-inbox/website/{id}/confirm"
            : $"api/native/v1/payment-inbox/sales/{id}/confirm";

        using var content = new MultipartFormDataContent();
        // The note part is added only when non-blank, so the form may be sent with no fields at
        // all.
        if (!string.IsNullOrWhiteSpace(note))
            content.Add(new StringContent(note), "note");

        FileStream? fileStream = null;
        // A proof path that is blank or points to a missing file is skipped silently and the
        // confirmation is sent without a proof.
        if (!string.IsNullOrWhiteSpace(proofPath) && File.Exists(proofPath))
        {
            fileStream = File.OpenRead(proofPath);
            var streamContent = new StreamContent(fileStream);
            // The extension is lowercased before matching, e.g. Proof.PNG maps to image/png; any
            // unlisted extension, .jpg included, falls back to image/jpeg.
            var ext = Path.GetExtension(proofPath).ToLowerInvariant();
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(
                ext switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".pdf" => "application/pdf",
                    _ => "image/jpeg"
                });
            content.Add(streamContent, "proof", Path.GetFileName(proofPath));
        }

        // The try/finally keeps the proof stream open for the whole send and closes it afterwards,
        // whether the request succeeds or throws.
        try
        {
            var response = await _http.PostAsync(path, content, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            // A JSON null reply is read as success, yielding a result with Ok set to true and the
            // message OK.
            return await response.Content.ReadFromJsonAsync<PaymentInboxConfirmResult>(JsonOptions(), cancellationToken)
                ?? new PaymentInboxConfirmResult { Ok = true, Message = "OK" };
        }
        finally
        {
            if (fileStream != null)
                await fileStream.DisposeAsync();
        }
    }

    public async Task<CreateSpkFromOrderResult> CreateSpkFromOrderAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        // Unlike most calls here, a JSON null reply throws instead of yielding an empty object,
        // since the caller expects the created record.
        var response = await _http.PostAsync($"api/native/v1/orders/{saleId}/spk", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CreateSpkFromOrderResult>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons buat SPK kosong.");
    }

    public async Task<OrderListItem> BookOrderBiteshipAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/orders/{saleId}/book-biteship", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Two checks apply: a null wrapper and a wrapper without Sale each throw, so the caller
        // always gets the updated order item.
        var result = await response.Content.ReadFromJsonAsync<OrderBookBiteshipResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Respons pesan kurir kosong.");
        return result.Sale ?? throw new InvalidOperationException("Order kosong setelah pesan kurir.");
    }

    public async Task<string> DownloadOrderShippingLabelAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/orders/{saleId}/shipping-label", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The label comes back as text and is stored as an .html file, not a PDF as in the
        // marketplace label download.
        var html = await response.Content.ReadAsStringAsync(cancellationToken);
        // A blank reply is rejected before any file is written, so no empty label file is left
        // behind.
        if (string.IsNullOrWhiteSpace(html))
            throw new InvalidOperationException("Label kosong.");

        var dir = Path.Combine(Path.GetTempPath(), "BravatixLabels");
        Directory.CreateDirectory(dir);
        // The timestamp includes the date down to seconds, e.g. sale 7 gives
        // label-7-20240101093000.html for that moment.
        var path = Path.Combine(dir, $"label-{saleId}-{DateTime.Now:yyyyMMddHHmmss}.html");
        await File.WriteAllTextAsync(path, html, cancellationToken);
        return path;
    }

    public async Task<OrderDetail> GetOrderDetailAsync(int saleId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/orders/{saleId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unwraps Sale from the wrapper; a null wrapper or a null Sale both throw rather than
        // returning null.
        var detail = await response.Content.ReadFromJsonAsync<OrderDetailResponse>(JsonOptions(), cancellationToken);
        return detail?.Sale ?? throw new InvalidOperationException("Detail nota kosong.");
    }

    public async Task<OrderQtyAdjustResult> AdjustOrderQuantitiesAsync(
        int saleId,
        IReadOnlyList<(int SaleDetailId, decimal Qty)> items,
        string approvalToken,
        CancellationToken cancellationToken = default)
    {
        // Uses PATCH. Each tuple becomes an object with sale_detail_id and qty keys, and the
        // approval token is sent alongside the items.
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/orders/{saleId}/quantities",
            new
            {
                items = items.Select(item => new { sale_detail_id = item.SaleDetailId, qty = item.Qty }).ToList(),
                approval_token = approvalToken
            },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null reply is turned into a result carrying only a default message, so callers
        // always have text to show.
        return await response.Content.ReadFromJsonAsync<OrderQtyAdjustResult>(JsonOptions(), cancellationToken)
            ?? new OrderQtyAdjustResult { Message = "Nota diubah." };
    }

    public async Task<OrderQtyAdjustResult> ChangeOrderItemVariantAsync(
        int saleId,
        int itemId,
        int productVariantId,
        string approvalToken,
        CancellationToken cancellationToken = default)
    {
        // Both the sale id and the item id go in the path; the body carries only the new variant
        // id and the approval token.
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/orders/{saleId}/items/{itemId}/variant",
            new { product_variant_id = productVariantId, approval_token = approvalToken },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<OrderQtyAdjustResult>(JsonOptions(), cancellationToken)
            ?? new OrderQtyAdjustResult { Message = "Ukuran diubah." };
    }
}
