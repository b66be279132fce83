/*
 * Wraps the native POS and marketplace HTTP API under "api/native/v1" for shipping, promos,
 * orders, receipts, WhatsApp sending, lookups, stock requests, product config, drafts, studio
 * sales and marketplace orders. Each method builds a relative URL, and usually a query string or
 * an anonymous JSON body, then sends it through the shared _http client. Most methods check the
 * status with EnsureSuccessAsync before deserializing with JsonOptions(). Some instead read the
 * body first so a server message can be shown on failure, or inspect specific status codes. A
 * missing body is handled per method: some throw InvalidOperationException, and others return a
 * default-constructed response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// Reads the body before checking the status so that, on failure, the server's Message goes
    /// into the thrown exception. A null body becomes an empty response, and then the fixed
    /// fallback text is used instead.
    /// </summary>
    public async Task<PosShippingRatesResponse> GetPosShippingRatesAsync(PosShippingRatesRequest request, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/shipping/rates", request, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosShippingRatesResponse>(JsonOptions(), cancellationToken) ?? new PosShippingRatesResponse();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(data.Message ?? "Gagal cek ongkir.");
        }

        return data;
    }

    /// <summary>
    /// Unlike the rates call, the status is checked before deserializing, and a null body yields a
    /// default config object rather than an error.
    /// </summary>
    public async Task<PosShippingConfigResponse> GetPosShippingConfigAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/shipping/config", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PosShippingConfigResponse>(JsonOptions(), cancellationToken)
               ?? new PosShippingConfigResponse();
    }

    public async Task<PosReverseGeocodeResponse> ReverseGeocodePosShippingAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
    {
        // The coordinates go as an anonymous object, so the JSON property names come from the
        // parameter names latitude and longitude.
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/shipping/reverse-geocode", new { latitude, longitude }, cancellationToken);
        // Uses the same read-then-check order as the rates call, so a failed lookup can report the
        // server's Message.
        var data = await response.Content.ReadFromJsonAsync<PosReverseGeocodeResponse>(JsonOptions(), cancellationToken) ?? new PosReverseGeocodeResponse();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(data.Message ?? "Gagal membaca alamat dari peta.");
        }

        return data;
    }

    /// <summary>
    /// Never throws on a failing status. The caller gets the parsed body and must inspect Valid and
    /// Message itself.
    /// </summary>
    public async Task<PosPromoValidationResponse> ValidatePosPromoAsync(string code, decimal subtotal, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/validate-promo", new { code, subtotal }, cancellationToken);
        // A null body becomes an invalid result with a fixed message, so callers never receive
        // null.
        var data = await response.Content.ReadFromJsonAsync<PosPromoValidationResponse>(JsonOptions(), cancellationToken)
                   ?? new PosPromoValidationResponse { Valid = false, Message = "Respons tidak valid." };
        // The fixed message and Valid = false are forced only when the status fails and the body
        // has no message. A failing body that carries its own message is returned as-is, with
        // whatever Valid it holds.
        if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(data.Message))
        {
            data.Valid = false;
            data.Message = "Kode diskon tidak valid.";
        }

        return data;
    }

    public async Task UpdateOrderCompletedAtAsync(int saleId, DateTimeOffset completedAt, string? approvalToken = null, CancellationToken cancellationToken = default)
    {
        // The instant is shifted to a fixed UTC+7 offset and written as wall-clock text without
        // any offset, so the server receives local time. For example, an instant at 03:30 UTC is
        // sent as 10:30:00 on the matching day.
        var wibOffset = TimeSpan.FromHours(7);
        var completedAtLocal = completedAt.ToOffset(wibOffset).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/orders/{saleId}/completed-at",
            new { completed_at = completedAtLocal, approval_token = string.IsNullOrWhiteSpace(approvalToken) ? null : approvalToken.Trim() },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Makes two requests: it patches the customer, then refetches the receipt with scope "single"
    /// and no payment id, so the caller gets the updated receipt.
    /// </summary>
    public async Task<PosReceipt> AttachOrderCustomerAsync(int saleId, int customerId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/orders/{saleId}/customer",
            new { customer_id = customerId },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Runs only after the patch response has passed EnsureSuccessAsync.
        return await GetPosReceiptAsync(saleId, "single", cancellationToken: cancellationToken);
    }

    public async Task UpdateOrderPaymentMethodAsync(int saleId, string paymentMethod, CancellationToken cancellationToken = default)
    {
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/orders/{saleId}/payment-method",
            new { payment_method = paymentMethod },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<PosReceipt> GetPosReceiptAsync(
        int saleId,
        string scope = "single",
        int? paymentId = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        // A null or blank scope falls back to "single", and any other value is trimmed and
        // URL-escaped.
        var scopeText = string.IsNullOrWhiteSpace(scope) ? "single" : scope.Trim();
        query.Add("scope=" + Uri.EscapeDataString(scopeText));
        // payment_id is added only for positive ids, so null, zero and negative values are
        // omitted. For example, saleId 15, scope " all " and paymentId 3 give
        // api/native/v1/pos/receipt/15?scope=all&payment_id=3.
        if (paymentId.HasValue && paymentId.Value > 0)
        {
            query.Add($"payment_id={paymentId.Value}");
        }

        var url = $"api/native/v1/pos/receipt/{saleId}";
        // The scope entry is always added above, so the URL always carries a query string.
        if (query.Count > 0)
        {
            url += "?" + string.Join("&", query);
        }

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body throws. Otherwise the method returns the Sale property of the wrapper
        // response.
        var data = await response.Content.ReadFromJsonAsync<PosReceiptResponse>(JsonOptions(), cancellationToken)
                   ?? throw new InvalidOperationException("Respons nota kosong.");
        return data.Sale;
    }

    public async Task<PosReceipt> MergePosFollowOnIntoParentAsync(int followOnSaleId, CancellationToken cancellationToken = default)
    {
        // Sends a POST with no body, because the follow-on sale id in the path is the whole
        // request. The response is the merged receipt, unwrapped from Sale.
        var response = await _http.PostAsync(
            $"api/native/v1/pos/receipt/{followOnSaleId}/merge-into-parent",
            content: null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosReceiptResponse>(JsonOptions(), cancellationToken)
                   ?? throw new InvalidOperationException("Respons gabung nota kosong.");
        return data.Sale;
    }

    public async Task<PosReorderCart> GetPosReorderCartAsync(int saleId, string? approvalToken = null, CancellationToken cancellationToken = default)
    {
        var url = $"api/native/v1/pos/reorder/{saleId}";
        // The approval token is URL-escaped but not trimmed, and it is appended only when it is
        // not blank.
        if (!string.IsNullOrWhiteSpace(approvalToken))
        {
            url += "?approval_token=" + Uri.EscapeDataString(approvalToken);
        }

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PosReorderCart>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Keranjang pesan lagi kosong.");
    }

    /// <summary>
    /// Picks one of three request bodies. A non-empty PNG gives multipart content, with an optional
    /// trimmed phone field and an image part named "image" with file name nota-{saleId}.png. A
    /// phone alone gives JSON. Otherwise an empty string body is sent.
    /// </summary>
    public async Task<PosWhatsAppSendResult> SendPosReceiptWhatsAppAsync(int saleId, string? phone = null, byte[]? receiptPng = null, CancellationToken cancellationToken = default)
    {
        HttpContent content;
        if (receiptPng != null && receiptPng.Length > 0)
        {
            var multipart = new MultipartFormDataContent();
            if (!string.IsNullOrWhiteSpace(phone))
            {
                multipart.Add(new StringContent(phone.Trim()), "phone");
            }

            var imageContent = new ByteArrayContent(receiptPng);
            imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            multipart.Add(imageContent, "image", $"nota-{saleId}.png");
            content = multipart;
        }
        else if (!string.IsNullOrWhiteSpace(phone))
        {
            // In the JSON branch the phone is sent untrimmed.
            content = JsonContent.Create(new { phone });
        }
        else
        {
            content = new StringContent(string.Empty);
        }

        var response = await _http.PostAsync($"api/native/v1/pos/receipt/{saleId}/whatsapp", content, cancellationToken);
        // The raw text is kept so it can be used both for deserializing and, on failure, as the
        // message shown to the user.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        PosWhatsAppSendResult? data = null;
        // Any deserialization error is swallowed, so a non-JSON body falls through to the fallback
        // result instead of throwing.
        try
        {
            data = JsonSerializer.Deserialize<PosWhatsAppSendResult>(body, JsonOptions());
        }
        catch
        {
        }

        // When the body parsed, it is returned whatever the status. Otherwise Ok mirrors the HTTP
        // status, and on failure the raw body text becomes Message.
        if (data == null)
        {
            data = new PosWhatsAppSendResult
            {
                Ok = response.IsSuccessStatusCode,
                Message = response.IsSuccessStatusCode
                    ? "Terkirim."
                    : body,
            };
        }

        return data;
    }

    public async Task<PosLookupResponse> LookupPosAsync(string code, CancellationToken cancellationToken = default)
    {
        // The code is URL-escaped, and a null code makes Uri.EscapeDataString throw
        // ArgumentNullException before any request is sent.
        var response = await _http.GetAsync("api/native/v1/pos/lookup?code=" + Uri.EscapeDataString(code), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PosLookupResponse>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Respons lookup kosong.");
    }

    public async Task<WarehouseMismatchListResponse> GetMyStockRequestsAsync(string type, CancellationToken cancellationToken = default)
    {
        var url = "api/native/v1/pos/stock-requests";
        // The type filter is added only when it is not blank. A null body yields an empty default
        // list response.
        if (!string.IsNullOrWhiteSpace(type))
        {
            url += "?type=" + Uri.EscapeDataString(type);
        }
        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMismatchListResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMismatchListResponse();
    }

    public async Task<StockRequestCreateResult> CreateStockRequestAsync(
        string type,
        string itemType,
        int itemId,
        decimal qty,
        string notes,
        CancellationToken cancellationToken = default)
    {
        // item_type and item_id are written in snake_case explicitly, while type, qty and notes
        // keep their parameter names as JSON keys.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/pos/stock-requests",
            new
            {
                type,
                item_type = itemType,
                item_id = itemId,
                qty,
                notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body becomes a result carrying a fixed confirmation message rather than an error.
        return await response.Content.ReadFromJsonAsync<StockRequestCreateResult>(JsonOptions(), cancellationToken)
               ?? new StockRequestCreateResult { Message = "Request dikirim ke gudang." };
    }

    public async Task<StockRequestCreateResult> UpdateStockRequestAsync(
        int mismatchId,
        string itemType,
        int itemId,
        decimal qty,
        string notes,
        CancellationToken cancellationToken = default)
    {
        // Uses PUT to the request's id with the same fields as creation minus type, so an update
        // cannot change the request type.
        var response = await _http.PutAsJsonAsync(
            $"api/native/v1/pos/stock-requests/{mismatchId}",
            new
            {
                item_type = itemType,
                item_id = itemId,
                qty,
                notes,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StockRequestCreateResult>(JsonOptions(), cancellationToken)
               ?? new StockRequestCreateResult { Message = "Request diperbarui." };
    }

    public async Task<StockRequestCreateResult> CancelStockRequestAsync(
        int mismatchId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // The cancel action is a POST to a sub-path, and its only body field is reason.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/pos/stock-requests/{mismatchId}/cancel",
            new { reason },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StockRequestCreateResult>(JsonOptions(), cancellationToken)
               ?? new StockRequestCreateResult { Message = "Request dibatalkan." };
    }

    public async Task<PosProductDetailResponse> GetPosProductAsync(int productId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/pos/product/{productId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body throws, so callers always get a detail object.
        return await response.Content.ReadFromJsonAsync<PosProductDetailResponse>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Detail produk kosong.");
    }

    public async Task<PosProductConfigResponse> GetPosProductConfigAsync(int productId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/pos/product/{productId}/config", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Follows the same rule as the product detail call: a null body throws instead of falling
        // back.
        return await response.Content.ReadFromJsonAsync<PosProductConfigResponse>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Konfigurasi produk kosong.");
    }

    public async Task<PosAddonGroupOrderResponse> UpdatePosAddonGroupOrderAsync(
        IReadOnlyList<string> groupOrder,
        IReadOnlyDictionary<string, List<int>> itemOrder,
        CancellationToken cancellationToken = default)
    {
        // The group order list and the per-group item id lists go as groups_order and items_order.
        // The dictionary keys become JSON property names.
        var response = await _http.PutAsJsonAsync(
            "api/native/v1/pos/addon-group-order",
            new { groups_order = groupOrder, items_order = itemOrder },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PosAddonGroupOrderResponse>(JsonOptions(), cancellationToken)
               ?? new PosAddonGroupOrderResponse();
    }

    public async Task<List<PosBuiltCartLine>> BuildPosCartLinesAsync(object payload, CancellationToken cancellationToken = default)
    {
        // The payload is serialized as given, so its shape is set entirely by the caller.
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/build-cart-lines", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosBuildCartLinesResponse>(JsonOptions(), cancellationToken)
                   ?? new PosBuildCartLinesResponse();
        // Returns the Lines property only, read from a default-constructed response when the body
        // is null.
        return data.Lines;
    }

    public async Task<List<PosDraftSummary>> GetPosDraftsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/pos/drafts", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosDraftListResponse>(JsonOptions(), cancellationToken)
                   ?? new PosDraftListResponse();
        return data.Items;
    }

    public async Task<List<PosDraftDeletion>> GetPosDraftDeletionsAsync(CancellationToken cancellationToken = default)
    {
        // Always asks for limit=500 in the query, and there is no paging parameter.
        var response = await _http.GetAsync("api/native/v1/pos/draft-deletions?limit=500", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosDraftDeletionListResponse>(JsonOptions(), cancellationToken)
                   ?? new PosDraftDeletionListResponse();
        return data.Items;
    }

    public async Task<string> RestorePosDraftDeletionAsync(int auditId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/pos/draft-deletions/{auditId}/restore", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Parses the JSON by hand instead of using a model, and only the optional "message"
        // property is read.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Falls back to the fixed text when "message" is absent or holds JSON null.
        return doc.RootElement.TryGetProperty("message", out var msg) ? msg.GetString() ?? "Draft dikembalikan." : "Draft dikembalikan.";
    }

    public async Task<bool> VerifyUnlockAsync(string pin, string password, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/profile/verify-unlock",
            new { pin, password },
            cancellationToken);
        // Status 422 is treated as a wrong PIN or password and returns false instead of an error.
        // This check must come before EnsureSuccessAsync so that status is not handled
        // generically.
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            return false;
        }

        // Status 429 is turned into a fixed retry-later exception, and this check also runs before
        // the generic status handling.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new InvalidOperationException("Terlalu banyak percobaan. Tunggu sebentar lalu coba lagi.");
        }

        await EnsureSuccessAsync(response, cancellationToken);
        // Reached only after EnsureSuccessAsync has run for any status other than 422 and 429.
        return true;
    }

    public async Task<PosDraftDetail> GetPosDraftAsync(int draftId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/pos/drafts/{draftId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosDraftDetailResponse>(JsonOptions(), cancellationToken);
        // Throws when the body or its Draft is null, so the caller always gets a draft.
        return data?.Draft ?? throw new InvalidOperationException("Draft kosong.");
    }

    public async Task<OrderDeleteResult> DeletePosDraftAsync(int draftId, string? approvalToken = null, CancellationToken cancellationToken = default)
    {
        var url = $"api/native/v1/pos/drafts/{draftId}";
        if (!string.IsNullOrWhiteSpace(approvalToken))
        {
            // The approval token is URL-escaped but not trimmed, the same as in the reorder call.
            url += "?approval_token=" + Uri.EscapeDataString(approvalToken);
        }

        var response = await _http.DeleteAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body yields a default delete result.
        return await response.Content.ReadFromJsonAsync<OrderDeleteResult>(JsonOptions(), cancellationToken)
               ?? new OrderDeleteResult();
    }

    public async Task<PosDraftDetail> SavePosDraftAsync(object payload, int? draftId = null, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        // A positive id updates the existing draft with PUT, while a null, zero or negative id
        // creates a new one with POST. Both paths return the saved draft from the wrapper.
        if (draftId.HasValue && draftId.Value > 0)
        {
            response = await _http.PutAsJsonAsync($"api/native/v1/pos/drafts/{draftId}", payload, cancellationToken);
        }
        else
        {
            response = await _http.PostAsJsonAsync("api/native/v1/pos/drafts", payload, cancellationToken);
        }

        await EnsureSuccessAsync(response, cancellationToken);
        var data = await response.Content.ReadFromJsonAsync<PosDraftDetailResponse>(JsonOptions(), cancellationToken);
        // Throws when the response carries no draft, so a successful status with an empty body is
        // still reported as a failure.
        return data?.Draft ?? throw new InvalidOperationException("Simpan draft gagal.");
    }

    public async Task<PosStudioPrepResult> PreparePosStudioAsync(object payload, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/studio-prep", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body throws, so callers always get a prep result.
        return await response.Content.ReadFromJsonAsync<PosStudioPrepResult>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Studio prep gagal.");
    }

    public async Task<PosStudioPayResult> PayPosStudioSaleAsync(int saleId, object payload, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync($"api/native/v1/pos/studio-pay/{saleId}", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The sale id goes in the path, and the payment details come from the caller's payload. A
        // null body throws.
        var data = await response.Content.ReadFromJsonAsync<PosStudioPayResult>(JsonOptions(), cancellationToken);
        return data ?? throw new InvalidOperationException("Bayar Studio gagal.");
    }

    public async Task<MarketplaceListResponse> GetMarketplacePackingQueueAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketplace/packing-queue", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body yields an empty default list response.
        return await response.Content.ReadFromJsonAsync<MarketplaceListResponse>(JsonOptions(), cancellationToken)
               ?? new MarketplaceListResponse();
    }

    public async Task<MarketplaceListResponse> GetMarketplaceOrdersAsync(
        string? search = null,
        int page = 1,
        string? source = null,
        string? status = null,
        bool unconvertedOnly = true,
        string? tiktokSub = null,
        bool refreshStats = false,
        string? date = null,
        string? dateFrom = null,
        string? dateTo = null,
        string? sort = null,
        string? delivery = null,
        CancellationToken cancellationToken = default)
    {
        // Every query starts with page, a fixed per_page=20, and unconverted_only as 1 or 0. The
        // optional filters are then appended only when they are not blank.
        var query = $"?page={page}&per_page=20&unconverted_only={(unconvertedOnly ? "1" : "0")}";
        if (refreshStats)
        {
            query += "&refresh=1";
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            query += "&source=" + Uri.EscapeDataString(source);
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            query += "&status=" + Uri.EscapeDataString(status);
        }

        if (!string.IsNullOrWhiteSpace(tiktokSub))
        {
            query += "&tiktok_sub=" + Uri.EscapeDataString(tiktokSub);
        }

        // A date of "all", in any letter case, means no date filter and is left out. For example,
        // page 2, search "ab c" and date "ALL" give
        // ?page=2&per_page=20&unconverted_only=1&search=ab%20c.
        if (!string.IsNullOrWhiteSpace(date) && !string.Equals(date, "all", StringComparison.OrdinalIgnoreCase))
        {
            query += "&date=" + Uri.EscapeDataString(date);
        }

        if (!string.IsNullOrWhiteSpace(dateFrom))
        {
            query += "&date_from=" + Uri.EscapeDataString(dateFrom);
        }

        if (!string.IsNullOrWhiteSpace(dateTo))
        {
            query += "&date_to=" + Uri.EscapeDataString(dateTo);
        }

        if (!string.IsNullOrWhiteSpace(sort))
        {
            query += "&sort=" + Uri.EscapeDataString(sort);
        }

        // Delivery treats "all" the same way as date and omits it.
        if (!string.IsNullOrWhiteSpace(delivery) && !string.Equals(delivery, "all", StringComparison.OrdinalIgnoreCase))
        {
            query += "&delivery=" + Uri.EscapeDataString(delivery);
        }

        var response = await _http.GetAsync("api/native/v1/marketplace/orders" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceListResponse>(JsonOptions(), cancellationToken)
               ?? new MarketplaceListResponse();
    }

    public async Task DownloadMarketplaceArchiveCsvAsync(
        string filePath,
        string? search,
        string? source,
        string status,
        string? date,
        string? dateFrom,
        string? dateTo,
        CancellationToken cancellationToken = default)
    {
        // The export always sends unconverted_only=0 and a status. A null status makes
        // Uri.EscapeDataString throw before the request.
        var query = "?unconverted_only=0&status=" + Uri.EscapeDataString(status);
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            query += "&source=" + Uri.EscapeDataString(source);
        }

        // Unlike the order list, a date of "all" is passed through here as a literal filter value.
        if (!string.IsNullOrWhiteSpace(date))
        {
            query += "&date=" + Uri.EscapeDataString(date);
        }

        if (!string.IsNullOrWhiteSpace(dateFrom))
        {
            query += "&date_from=" + Uri.EscapeDataString(dateFrom);
        }

        if (!string.IsNullOrWhiteSpace(dateTo))
        {
            query += "&date_to=" + Uri.EscapeDataString(dateTo);
        }

        var response = await _http.GetAsync("api/native/v1/marketplace/orders/export" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Reads the whole export into memory before writing it to disk.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Creates the parent directory only when the path has one, so a bare file name is written
        // relative to the current directory.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Overwrites any existing file at the path.
        await File.WriteAllBytesAsync(filePath, bytes, cancellationToken);
    }

    public async Task<MarketplaceRefreshResponse> RefreshMarketplaceAsync(string? source = null, CancellationToken cancellationToken = default)
    {
        // A blank source is sent as JSON null rather than as an empty string.
        var payload = new { source = string.IsNullOrWhiteSpace(source) ? null : source };
        var response = await _http.PostAsJsonAsync("api/native/v1/marketplace/refresh", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplaceRefreshResponse>(JsonOptions(), cancellationToken)
               ?? new MarketplaceRefreshResponse();
    }
}
