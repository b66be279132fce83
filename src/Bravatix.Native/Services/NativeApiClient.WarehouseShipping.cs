/*
 * Wraps the warehouse-map, warehouse picking, shipping and admin monitoring HTTP endpoints as
 * typed async calls on the shared _http client. Almost every method follows the same three steps:
 * build a relative URL and optional body, send it, await EnsureSuccessAsync, and only then read
 * the body. Typed responses are read with JsonOptions(), and a JSON null body is replaced by a
 * fresh empty instance, so these methods never hand back a null object. List endpoints instead
 * read the body as a JsonElement and pull out its "items" array. A few methods build multipart
 * forms, and ScanWarehouseLineAsync assembles its result from two separate response nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    public async Task<WarehouseMapResponse> UpdateWarehouseMapAsync(
        long mapId,
        object payload,
        CancellationToken cancellationToken = default)
    {
        // The payload is serialized by PutAsJsonAsync without JsonOptions(), so the caller's
        // object shape and the default web serializer settings decide the field names the server
        // sees.
        var response = await _http.PutAsJsonAsync($"api/native/v1/warehouse-map/{mapId}", payload, cancellationToken);
        // The body is read only after EnsureSuccessAsync has been awaited, so every later step
        // assumes a response that passed that check.
        await EnsureSuccessAsync(response, cancellationToken);
        // ReadFromJsonAsync yields null when the body is the JSON literal null. The fallback to an
        // empty WarehouseMapResponse means callers can use the result without a null check.
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> CreateWarehouseRackAsync(
        long mapId,
        object payload,
        CancellationToken cancellationToken = default)
    {
        // Racks are created under a map id, while the update, move and delete calls address a rack
        // by its own id under "racks/", so the two ids must not be swapped.
        var response = await _http.PostAsJsonAsync($"api/native/v1/warehouse-map/{mapId}/racks", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> UpdateWarehouseRackAsync(
        long rackId,
        object payload,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync($"api/native/v1/warehouse-map/racks/{rackId}", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseRackModelsResponse> GetWarehouseRackModelsAsync(
        CancellationToken cancellationToken = default)
    {
        // This plain GET sends no query. The same "rack-models" path takes POST for uploads in
        // UploadWarehouseRackModelAsync.
        var response = await _http.GetAsync("api/native/v1/warehouse-map/rack-models", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseRackModelsResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseRackModelsResponse();
    }

    public async Task<WarehouseRackModelsResponse> UploadWarehouseRackModelAsync(
        string name,
        string face,
        int levels,
        int rowCount,
        string imagePath,
        CancellationToken cancellationToken = default)
    {
        // The file is opened before the form is built, so a missing or unreadable imagePath throws
        // here and no request is sent. With await using, the stream stays open until the method
        // ends, after PostAsync has finished reading it.
        await using var stream = File.OpenRead(imagePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(name), "name");
        content.Add(new StringContent(face), "face");
        // Invariant culture keeps the numeric form fields independent of the machine's locale. For
        // example, -3 is always sent as "-3".
        content.Add(new StringContent(levels.ToString(CultureInfo.InvariantCulture)), "levels");
        content.Add(new StringContent(rowCount.ToString(CultureInfo.InvariantCulture)), "row_count");
        // The third argument sets the multipart file name to the last segment of imagePath. For
        // example, a path ending in "racks/front.png" sends "front.png".
        content.Add(new StreamContent(stream), "image", Path.GetFileName(imagePath));

        var response = await _http.PostAsync("api/native/v1/warehouse-map/rack-models", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseRackModelsResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseRackModelsResponse();
    }

    /// <summary>
    /// The same multipart form as the upload is sent, with two optional parts. "slots" is added
    /// only for non-blank slotsJson. "image" is added only when imagePath is non-blank and names an
    /// existing file. A bad path is therefore skipped without any error instead of failing.
    /// </summary>
    public async Task<WarehouseRackModelsResponse> UpdateWarehouseRackModelAsync(
        long modelId,
        string name,
        string face,
        int levels,
        int rowCount,
        string? imagePath = null,
        string? slotsJson = null,
        CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(name), "name");
        content.Add(new StringContent(face), "face");
        content.Add(new StringContent(levels.ToString(CultureInfo.InvariantCulture)), "levels");
        content.Add(new StringContent(rowCount.ToString(CultureInfo.InvariantCulture)), "row_count");
        // A null, empty or whitespace-only slotsJson leaves the "slots" part out of the form
        // entirely, rather than sending an empty value.
        if (!string.IsNullOrWhiteSpace(slotsJson))
            content.Add(new StringContent(slotsJson), "slots");

        // The stream is tracked in a nullable local instead of a using declaration, because it
        // exists only when the image branch runs. The finally block below disposes it.
        FileStream? stream = null;
        if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
        {
            stream = File.OpenRead(imagePath);
            content.Add(new StreamContent(stream), "image", Path.GetFileName(imagePath));
        }

        try
        {
            // The model update is sent as a POST to the model's id path, not a PUT, and carries
            // the multipart form built above.
            var response = await _http.PostAsync($"api/native/v1/warehouse-map/rack-models/{modelId}", content, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<WarehouseRackModelsResponse>(JsonOptions(), cancellationToken)
                   ?? new WarehouseRackModelsResponse();
        }
        finally
        {
            // The finally runs whether the request, the status check or the JSON read throws, so
            // the file handle opened above is released on every path.
            if (stream is not null)
                await stream.DisposeAsync();
        }
    }

    public async Task<WarehouseRackModelsResponse> DeleteWarehouseRackModelAsync(
        long modelId,
        CancellationToken cancellationToken = default)
    {
        // Deleting a model returns a WarehouseRackModelsResponse, so the caller receives the
        // server's rack model data from the same call.
        var response = await _http.DeleteAsync($"api/native/v1/warehouse-map/rack-models/{modelId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseRackModelsResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseRackModelsResponse();
    }

    public async Task<WarehouseMapResponse> MoveWarehouseRackAsync(
        long rackId,
        double x,
        double y,
        double width,
        double depth,
        CancellationToken cancellationToken = default)
    {
        // Only the four geometry values are sent, as properties x, y, width and depth of an
        // anonymous object.
        var response = await _http.PutAsJsonAsync(
            $"api/native/v1/warehouse-map/racks/{rackId}/position",
            new { x, y, width, depth },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> DeleteWarehouseRackAsync(
        long rackId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/native/v1/warehouse-map/racks/{rackId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> AttachWarehouseRackProductAsync(
        long rackId,
        int productId,
        int? slotLevel = null,
        int? slotRow = null,
        CancellationToken cancellationToken = default)
    {
        // Slot fields are sent only when both values are present and positive. The pattern "is >
        // 0" is false for null. For example, slotLevel 2 with slotRow null, or with slotRow 0,
        // sends just product_id. Level 2 with row 3 sends all three fields.
        object body = slotLevel is > 0 && slotRow is > 0
            ? new { product_id = productId, slot_level = slotLevel, slot_row = slotRow }
            : new { product_id = productId };
        // Typing body as object lets either anonymous shape flow into the same PostAsJsonAsync
        // call.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/warehouse-map/racks/{rackId}/products",
            body,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> DetachWarehouseRackProductAsync(
        long rackId,
        long productId,
        CancellationToken cancellationToken = default)
    {
        // The product id goes in the path, so this DELETE sends no body.
        var response = await _http.DeleteAsync(
            $"api/native/v1/warehouse-map/racks/{rackId}/products/{productId}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> CreateWarehouseShapeAsync(
        long mapId,
        object payload,
        CancellationToken cancellationToken = default)
    {
        // Shapes mirror the rack calls: they are created under a map id and then addressed by
        // their own id under "shapes/".
        var response = await _http.PostAsJsonAsync($"api/native/v1/warehouse-map/{mapId}/shapes", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> UpdateWarehouseShapeAsync(
        long shapeId,
        object payload,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync($"api/native/v1/warehouse-map/shapes/{shapeId}", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> MoveWarehouseShapeAsync(
        long shapeId,
        double x,
        double y,
        double width,
        double depth,
        CancellationToken cancellationToken = default)
    {
        // This uses the same x, y, width, depth body as MoveWarehouseRackAsync, sent to the
        // shape's own position path.
        var response = await _http.PutAsJsonAsync(
            $"api/native/v1/warehouse-map/shapes/{shapeId}/position",
            new { x, y, width, depth },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<WarehouseMapResponse> DeleteWarehouseShapeAsync(
        long shapeId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.DeleteAsync($"api/native/v1/warehouse-map/shapes/{shapeId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }

    public async Task<List<WarehouseHistoryItem>> GetWarehouseHistoryAsync(
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default)
    {
        // Each bound is added only when supplied, so a call with neither date requests the bare
        // history path with no query string.
        var query = new List<string>();
        if (from.HasValue)
            query.Add($"from={from.Value:yyyy-MM-dd}");
        if (to.HasValue)
            query.Add($"to={to.Value:yyyy-MM-dd}");

        var url = "api/native/v1/logistics/warehouse/history";
        if (query.Count > 0)
            url += "?" + string.Join("&", query);

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The body is read as a raw JsonElement because the list sits under an "items" property
        // rather than being the whole document.
        var payload = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions(), cancellationToken);
        if (payload.TryGetProperty("items", out var itemsNode))
        {
            // The items node is re-serialized to text and deserialized with the same options. A
            // JSON null there becomes an empty list.
            return JsonSerializer.Deserialize<List<WarehouseHistoryItem>>(itemsNode.GetRawText(), JsonOptions())
                   ?? [];
        }

        // A body with no "items" property gives an empty list, so callers cannot tell it apart
        // from a day with no history.
        return [];
    }

    public async Task<WarehouseWorkResponse> GetWarehouseWorkAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        // The sale id selects the warehouse work record. The typed response is read directly,
        // unlike the scan call, which assembles its result by hand.
        var response = await _http.GetAsync($"api/native/v1/logistics/warehouse/{saleId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<WarehouseWorkResponse>(
                   JsonOptions(),
                   cancellationToken)
               ?? new WarehouseWorkResponse();
    }

    public async Task<WarehouseWorkResponse> ScanWarehouseLineAsync(
        int lineId,
        string barcode,
        decimal? qty = null,
        CancellationToken cancellationToken = default)
    {
        // A dictionary is used so that "qty" can be left out entirely when qty is null, instead of
        // being serialized as a JSON null.
        var body = new Dictionary<string, object?>
        {
            ["barcode"] = barcode,
        };
        if (qty.HasValue)
            body["qty"] = qty;

        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/warehouse/lines/{lineId}/scan",
            body,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions(), cancellationToken);
        // The scan response is read as two separate nodes. Each one is deserialized only if
        // present, and otherwise left null here.
        WarehousePickDetail? pick = payload.TryGetProperty("pick", out var pickNode)
            ? JsonSerializer.Deserialize<WarehousePickDetail>(pickNode.GetRawText(), JsonOptions())
            : null;
        LogisticsSaleBrief? sale = payload.TryGetProperty("sale", out var saleNode)
            ? JsonSerializer.Deserialize<LogisticsSaleBrief>(saleNode.GetRawText(), JsonOptions())
            : null;

        // Missing "sale" or "pick" nodes are replaced with empty objects, so Sale and Pick on the
        // result are never null, even if the server returned neither.
        return new WarehouseWorkResponse
        {
            Sale = sale ?? new LogisticsSaleBrief(),
            Pick = pick ?? new WarehousePickDetail(),
        };
    }

    public async Task ReportWarehouseDamageAsync(
        int lineId,
        string notes,
        CancellationToken cancellationToken = default)
    {
        // The damage report carries only the free-text notes. The method returns nothing, so
        // callers must reload the work data to see any effect.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/warehouse/lines/{lineId}/damage",
            new { notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ReportWarehouseWrongItemAsync(
        int lineId,
        string notes,
        decimal qty = 1,
        CancellationToken cancellationToken = default)
    {
        // qty defaults to 1, so a caller that omits it reports a single wrong item.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/warehouse/lines/{lineId}/wrong-item",
            new { notes, qty },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<WarehouseMismatchListResponse> GetWarehouseMismatchesAsync(
        string filter = "open",
        string? type = null,
        CancellationToken cancellationToken = default)
    {
        // filter is always sent and escaped, so spaces or '&' in it cannot break the query. The
        // default value asks for "open" mismatches.
        var url = "api/native/v1/logistics/warehouse/mismatches?filter=" + Uri.EscapeDataString(filter);
        // type is added only when it is non-blank and is not "all" in any letter case. For
        // example, "ALL" or " " leaves the type parameter off.
        if (!string.IsNullOrWhiteSpace(type) && !string.Equals(type, "all", StringComparison.OrdinalIgnoreCase))
            url += "&type=" + Uri.EscapeDataString(type);

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMismatchListResponse>(
                   JsonOptions(),
                   cancellationToken)
               ?? new WarehouseMismatchListResponse();
    }

    public async Task IssueWarehouseStockRequestAsync(
        int mismatchId,
        CancellationToken cancellationToken = default)
    {
        // A null content sends the POST with no body. The mismatch id in the path identifies the
        // record to act on.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/warehouse/mismatches/{mismatchId}/issue",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ResolveWarehouseLoanMismatchAsync(
        int mismatchId,
        CancellationToken cancellationToken = default)
    {
        // This mirrors IssueWarehouseStockRequestAsync, but targets the "return" action for the
        // same mismatch id.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/warehouse/mismatches/{mismatchId}/return",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<WarehouseWrongItemCandidatesResponse> GetWarehouseWrongItemCandidatesAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync(
            $"api/native/v1/logistics/warehouse/{saleId}/wrong-item-candidates",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The candidate list for a sale comes back as a typed response, falling back to an empty
        // instance when the body is a JSON null.
        return await response.Content.ReadFromJsonAsync<WarehouseWrongItemCandidatesResponse>(
                   JsonOptions(),
                   cancellationToken)
               ?? new WarehouseWrongItemCandidatesResponse();
    }

    public async Task<List<LogisticsSaleItem>> GetShippingQueueAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/shipping/queue", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The queue uses the same "items" extraction as the history calls. A body without "items"
        // yields an empty list.
        var payload = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions(), cancellationToken);
        if (payload.TryGetProperty("items", out var itemsNode))
        {
            return JsonSerializer.Deserialize<List<LogisticsSaleItem>>(itemsNode.GetRawText(), JsonOptions())
                   ?? [];
        }

        return [];
    }

    public async Task<ShippingDashboardResponse> GetShippingDashboardAsync(
        int days = 7,
        string channel = "all",
        CancellationToken cancellationToken = default)
    {
        // Both query values are always present. channel is escaped, while days is interpolated
        // directly, so the default request asks for 7 days on channel "all".
        var path = $"api/native/v1/logistics/shipping/dashboard?days={days}&channel={Uri.EscapeDataString(channel)}";
        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ShippingDashboardResponse>(JsonOptions(), cancellationToken)
               ?? new ShippingDashboardResponse();
    }

    public async Task<List<ShippingHistoryItem>> GetShippingHistoryAsync(
        DateTime? from = null,
        DateTime? to = null,
        CancellationToken cancellationToken = default)
    {
        // This builds the query the same way as GetWarehouseHistoryAsync: optional from and to
        // bounds as year-month-day, and no "?" when both are absent.
        var query = new List<string>();
        if (from.HasValue)
            query.Add($"from={from.Value:yyyy-MM-dd}");
        if (to.HasValue)
            query.Add($"to={to.Value:yyyy-MM-dd}");

        var url = "api/native/v1/logistics/shipping/history";
        if (query.Count > 0)
            url += "?" + string.Join("&", query);

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions(), cancellationToken);
        if (payload.TryGetProperty("items", out var itemsNode))
        {
            return JsonSerializer.Deserialize<List<ShippingHistoryItem>>(itemsNode.GetRawText(), JsonOptions())
                   ?? [];
        }

        return [];
    }

    public async Task<ShippingWorkResponse> GetShippingWorkAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        // The shipping work record for a sale is read with the shared JSON options.
        var response = await _http.GetAsync($"api/native/v1/logistics/shipping/{saleId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ShippingWorkResponse>(JsonOptions(), cancellationToken)
               ?? new ShippingWorkResponse();
    }

    public async Task DispatchShippingAsync(
        int saleId,
        string tracking,
        string courier,
        bool labelVerified = false,
        bool selfDelivery = false,
        CancellationToken cancellationToken = default)
    {
        // printed is always sent as true, and packed is the inverse of selfDelivery. For example,
        // selfDelivery true sends packed false, and the default false sends packed true.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/logistics/shipping/{saleId}/dispatch",
            new
            {
                tracking_number = tracking,
                courier_name = courier,
                label_verified = labelVerified,
                self_delivery = selfDelivery,
                printed = true,
                packed = !selfDelivery,
            },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ResendShippingWhatsAppAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        // The resend request carries no body. Only the sale id in the path identifies what is
        // resent.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/shipping/{saleId}/resend-wa",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<ShippingWorkResponse> BookBiteshipAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        // Booking returns the updated ShippingWorkResponse, so callers can refresh their view from
        // this result without another GET.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/shipping/{saleId}/book-biteship",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ShippingWorkResponse>(JsonOptions(), cancellationToken)
               ?? new ShippingWorkResponse();
    }

    public async Task<ShippingWorkResponse> RefreshBiteshipAsync(
        int saleId,
        CancellationToken cancellationToken = default)
    {
        // This has the same bodiless POST and typed result as booking, but hits the refresh path.
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/shipping/{saleId}/refresh-biteship",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ShippingWorkResponse>(JsonOptions(), cancellationToken)
               ?? new ShippingWorkResponse();
    }

    public async Task<WarehouseOutboundDailyResponse> GetWarehouseOutboundDailyAsync(
        DateOnly? date = null,
        CancellationToken cancellationToken = default)
    {
        // Without a date, no query is added. With one, DateOnly is formatted as year-month-day.
        var path = "api/native/v1/admin/outbound-daily";
        if (date.HasValue)
            path += $"?date={date.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<WarehouseOutboundDailyResponse>(
                   JsonOptions(),
                   cancellationToken)
               ?? new WarehouseOutboundDailyResponse();
    }

    public async Task<AdminMonitoringResponse> GetAdminMonitoringAsync(
        DateOnly? date = null,
        CancellationToken cancellationToken = default)
    {
        // This builds the date filter the same way as GetWarehouseOutboundDailyAsync.
        var path = "api/native/v1/admin/monitoring";
        if (date.HasValue)
            path += $"?date={date.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<AdminMonitoringResponse>(JsonOptions(), cancellationToken)
               ?? new AdminMonitoringResponse();
    }

    public async Task ClearAdminMonitoringFindingAsync(
        string kind,
        int recordId,
        CancellationToken cancellationToken = default)
    {
        // The property names kind and recordId come straight from the parameter names.
        var body = new { kind, recordId };
        // Unlike the other calls in this class, the body is serialized with JsonOptions(), so the
        // name the server receives for recordId follows that options' naming policy.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/admin/monitoring/clear",
            body,
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
