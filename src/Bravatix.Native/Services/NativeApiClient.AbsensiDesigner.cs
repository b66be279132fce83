/*
 * Thin HTTP wrappers over the native v1 API for orders, SPK records, work status, absensi, the
 * pickup rack, chat messages, and the designer queue, history and DTF strips. Each method builds a
 * relative URL and adds query keys only for values that were supplied, escaping free text with
 * Uri.EscapeDataString. It then sends through the shared _http client and hands the response to
 * EnsureSuccessAsync before any body is read. Where a method returns data, it deserializes the
 * body with the options from JsonOptions(). When that body deserializes to null, list and summary
 * calls return a new empty object, while calls that return a single created or looked-up item
 * throw InvalidOperationException. No state is shared between calls except the _http client, so
 * the methods can be called in any order.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// DELETE with a JSON body has to be built by hand, because HttpClient.DeleteAsync takes no
    /// content argument.
    /// </summary>
    public async Task<OrderDeleteResult> DeleteOrderAsync(int saleId, string? approvalToken = null, string? reason = null, CancellationToken cancellationToken = default)
    {
        // The reason key is always present, and a null reason goes out as an empty string, so the
        // body is never an empty object.
        var payload = new Dictionary<string, string> { ["reason"] = reason ?? string.Empty };
        // A blank or whitespace-only token leaves the approval_token key out entirely. Otherwise
        // it is trimmed first, so "  abc " is sent as "abc".
        if (!string.IsNullOrWhiteSpace(approvalToken))
        {
            payload["approval_token"] = approvalToken.Trim();
        }

        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/native/v1/orders/{saleId}")
        {
            Content = JsonContent.Create(payload, options: JsonOptions())
        };

        // SendAsync is used because the request message already carries its content. The message
        // is disposed when the method returns, after the body has been read.
        var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A literal JSON null body yields a fresh OrderDeleteResult instead of null.
        return await response.Content.ReadFromJsonAsync<OrderDeleteResult>(JsonOptions(), cancellationToken) ?? new OrderDeleteResult();
    }

    /// <summary>
    /// Lists SPK records at a fixed 20 per page. The history flag goes out as 1 or 0, not
    /// true/false.
    /// </summary>
    public async Task<SpkListResponse> GetSpkListAsync(
        string? search = null,
        bool history = false,
        int page = 1,
        int? salesId = null,
        bool salesFilterExplicit = false,
        CancellationToken cancellationToken = default)
    {
        var query = $"?history={(history ? "1" : "0")}&page={page}&per_page=20";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += $"&search={Uri.EscapeDataString(search)}";
        }

        // When salesFilterExplicit is false, sales_id is left out whatever salesId holds. When it
        // is true, a positive id is sent, e.g. 7 gives "&sales_id=7". A null, zero or negative id
        // sends the key with an empty value, "&sales_id=", so that request differs from one that
        // omits the key.
        if (salesFilterExplicit)
        {
            query += salesId.HasValue && salesId.Value > 0
                ? $"&sales_id={salesId.Value}"
                : "&sales_id=";
        }

        var response = await _http.GetAsync($"api/native/v1/spk{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SpkListResponse>(JsonOptions(), cancellationToken) ?? new SpkListResponse();
    }

    public async Task<WorkStatusResponse> GetWorkStatusAsync(
        string filter = "active",
        string? search = null,
        int page = 1,
        string? date = null,
        int? salesId = null,
        CancellationToken cancellationToken = default)
    {
        // The filter is always sent and must not be null, since Uri.EscapeDataString throws on
        // null. Work status pages hold 15 rows, not the 20 used for SPK lists.
        var query = $"?filter={Uri.EscapeDataString(filter)}&page={page}&per_page=15";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += $"&search={Uri.EscapeDataString(search)}";
        }

        if (!string.IsNullOrWhiteSpace(date))
        {
            query += $"&date={Uri.EscapeDataString(date)}";
        }

        // Any salesId value is sent, including 0 or a negative number. GetAbsensiAsync, by
        // contrast, only sends a positive user id.
        if (salesId is { } sid)
        {
            query += $"&sales_id={sid}";
        }

        var response = await _http.GetAsync($"api/native/v1/work-status{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WorkStatusResponse>(JsonOptions(), cancellationToken) ?? new WorkStatusResponse();
    }

    public async Task<WorkStatusModuleToggleResponse> ToggleWorkStatusModuleAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Sends {"enabled": true} or {"enabled": false} with JsonOptions() and returns the
        // server's parsed reply.
        var response = await _http.PostAsJsonAsync("api/native/v1/work-status/module", new { enabled }, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WorkStatusModuleToggleResponse>(JsonOptions(), cancellationToken) ?? new WorkStatusModuleToggleResponse();
    }

    public async Task<AbsensiResponse> GetAbsensiAsync(
        int page = 1,
        string? search = null,
        string? dateFrom = null,
        string? dateUntil = null,
        int? userId = null,
        int? status = null,
        string? date = null,
        string view = "daily",
        string? month = null,
        string? period = null,
        int? year = null,
        CancellationToken cancellationToken = default)
    {
        // With only defaults the query is "?page=1&per_page=25&view=daily". Each optional filter
        // below is appended only when set, in a fixed order, and free text is escaped, so search
        // "ani b" becomes "&search=ani%20b".
        var query = $"?page={page}&per_page=25&view={Uri.EscapeDataString(view)}";
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += $"&search={Uri.EscapeDataString(search)}";
        }

        if (!string.IsNullOrWhiteSpace(date))
        {
            query += $"&date={Uri.EscapeDataString(date)}";
        }

        if (!string.IsNullOrWhiteSpace(month))
        {
            query += $"&month={Uri.EscapeDataString(month)}";
        }

        if (!string.IsNullOrWhiteSpace(period))
        {
            query += $"&period={Uri.EscapeDataString(period)}";
        }

        // The `is > 0` pattern drops null, zero and negative years alike, so year 0 never reaches
        // the server.
        if (year is > 0)
        {
            query += $"&year={year.Value}";
        }

        if (!string.IsNullOrWhiteSpace(dateFrom))
        {
            query += $"&date_from={Uri.EscapeDataString(dateFrom)}";
        }

        if (!string.IsNullOrWhiteSpace(dateUntil))
        {
            query += $"&date_until={Uri.EscapeDataString(dateUntil)}";
        }

        // Same positive-only rule as year: a userId of 0 means no user filter.
        if (userId is > 0)
        {
            query += $"&user_id={userId.Value}";
        }

        // Status is sent for any non-null value, including 0, so 0 works as a real filter value
        // here, unlike userId and year.
        if (status is { } st)
        {
            query += $"&status={st}";
        }

        var response = await _http.GetAsync($"api/native/v1/absensi{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AbsensiResponse>(JsonOptions(), cancellationToken) ?? new AbsensiResponse();
    }

    public async Task<AbsensiSyncResponse> SyncAbsensiAsync(CancellationToken cancellationToken = default)
    {
        // An empty POST with null content. It shares its response type with ImportAbsensiAsync, so
        // callers can handle both results the same way.
        var response = await _http.PostAsync("api/native/v1/absensi/sync", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AbsensiSyncResponse>(JsonOptions(), cancellationToken) ?? new AbsensiSyncResponse();
    }

    public async Task<AbsensiSyncResponse> ImportAbsensiAsync(
        AbsensiImportRequest payload,
        CancellationToken cancellationToken = default)
    {
        // The import payload is serialized with JsonOptions(), so its property names follow the
        // same policy used for reading responses.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/absensi/import",
            payload,
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AbsensiSyncResponse>(JsonOptions(), cancellationToken)
               ?? new AbsensiSyncResponse();
    }

    public async Task<AbsensiMapPinResponse> MapAbsensiPinAsync(
        AbsensiMapPinRequest payload,
        CancellationToken cancellationToken = default)
    {
        // Same pattern as import: post the request model with JsonOptions(), check, then parse,
        // falling back to an empty response.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/absensi/map-pin",
            payload,
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AbsensiMapPinResponse>(JsonOptions(), cancellationToken)
               ?? new AbsensiMapPinResponse();
    }

    public async Task<PickupRackResponse> GetPickupRackAsync(
        string filter = "awaiting",
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        // The filter is always present, so the query string always starts with "?" and search can
        // simply be appended with "&".
        var query = "?filter=" + Uri.EscapeDataString(filter);
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        var response = await _http.GetAsync($"api/native/v1/pickup-rack{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PickupRackResponse>(JsonOptions(), cancellationToken) ?? new PickupRackResponse();
    }

    public async Task<PickupRackItem> LookupPickupRackAsync(string code, CancellationToken cancellationToken = default)
    {
        // The lookup code is escaped, so characters such as "/" or "#" in a code cannot change the
        // path or cut off the query.
        var response = await _http.GetAsync("api/native/v1/pickup-rack/lookup?code=" + Uri.EscapeDataString(code), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Returns a single item, so a null body throws rather than yielding an empty placeholder
        // the caller might mistake for a real invoice.
        return await response.Content.ReadFromJsonAsync<PickupRackItem>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Invoice tidak ditemukan.");
    }

    public async Task<PickupRackItem> AssignPickupRackAsync(int saleId, string rackLocation, CancellationToken cancellationToken = default)
    {
        // No JsonOptions() is passed for this request body, so the helper's default options apply.
        // The snake_case name rack_location has no capitals, so camel-casing leaves it unchanged
        // on the wire.
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/pickup-rack/{saleId}/assign",
            new { rack_location = rackLocation },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PickupRackItem>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Gagal menyimpan rak.");
    }

    public async Task MarkPickupCollectedAsync(int saleId, CancellationToken cancellationToken = default)
    {
        // No body is read. Success is judged only by EnsureSuccessAsync, so a caller that gets no
        // exception can treat the pickup as recorded.
        var response = await _http.PostAsync($"api/native/v1/pickup-rack/{saleId}/collected", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<SpkDetail> GetSpkAsync(int spkId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/spk/{spkId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The server wraps the record in an envelope. Either a null envelope or a null Spk inside
        // it leads to the exception below.
        var payload = await response.Content.ReadFromJsonAsync<SpkDetailResponse>(JsonOptions(), cancellationToken);
        return payload?.Spk ?? throw new InvalidOperationException("Detail SPK kosong.");
    }

    public async Task<SpkHandoffPreview> GetSpkHandoffPreviewAsync(int spkId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/spk/{spkId}/handoff-preview", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<SpkHandoffPreviewResponse>(JsonOptions(), cancellationToken);
        // Unlike GetSpkAsync, a missing preview yields an empty SpkHandoffPreview instead of an
        // exception, so callers must handle blank fields.
        return payload?.Preview ?? new SpkHandoffPreview();
    }

    public async Task<SpkFinalizeResponse> FinalizeSpkStudioAsync(int spkId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/spk/{spkId}/finalize-studio", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Finalizing is an action whose result the caller depends on, so a null body throws
        // instead of returning an empty response.
        return await response.Content.ReadFromJsonAsync<SpkFinalizeResponse>(JsonOptions(), cancellationToken)
            ?? throw new InvalidOperationException("Finalisasi SPK gagal.");
    }

    public async Task<SpkDetail> UpdateSpkDeadlineAsync(int spkId, DateTimeOffset? deadline, string? priority = null, CancellationToken cancellationToken = default)
    {
        // The "o" format is the round-trip ISO 8601 form, which keeps the offset and seven
        // fractional digits. A null deadline or priority is written as JSON null, because the
        // helper's default options do not skip nulls.
        var payload = new
        {
            deadline = deadline?.ToString("o"),
            priority,
        };
        var response = await _http.PatchAsJsonAsync($"api/native/v1/spk/{spkId}/deadline", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var envelope = await response.Content.ReadFromJsonAsync<SpkDetailResponse>(JsonOptions(), cancellationToken);
        // The PATCH returns the updated SPK in the same envelope as GetSpkAsync, and it is
        // unwrapped the same way.
        return envelope?.Spk ?? throw new InvalidOperationException("Update deadline gagal.");
    }

    public async Task<ConversationListResponse> GetConversationsAsync(
        string filter = "all",
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        // This query is built without a leading "?", which is added when the URL is joined below.
        var query = "filter=" + Uri.EscapeDataString(filter);
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += "&search=" + Uri.EscapeDataString(search);
        }

        var response = await _http.GetAsync("api/native/v1/messages/conversations?" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ConversationListResponse>(JsonOptions(), cancellationToken)
               ?? new ConversationListResponse();
    }

    public async Task<MessageContactListResponse> GetMessageContactsAsync(
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        // A blank search gives an empty string, so the URL carries no "?" at all.
        var query = string.IsNullOrWhiteSpace(search)
            ? ""
            : "?search=" + Uri.EscapeDataString(search);

        var response = await _http.GetAsync("api/native/v1/messages/contacts" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MessageContactListResponse>(JsonOptions(), cancellationToken)
               ?? new MessageContactListResponse();
    }

    public async Task<ConversationItem> OpenDirectConversationAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        // Posts {"user_id": n} and returns only the Conversation from the reply envelope, throwing
        // if the envelope or its Conversation is null.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/messages/conversations/direct",
            new { user_id = userId },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<OpenDirectConversationResponse>(JsonOptions(), cancellationToken);
        return payload?.Conversation ?? throw new InvalidOperationException("Gagal membuka chat.");
    }

    public async Task<ConversationThreadResponse> GetConversationAsync(
        int conversationId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/messages/conversations/{conversationId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ConversationThreadResponse>(JsonOptions(), cancellationToken)
               ?? new ConversationThreadResponse();
    }

    /// <summary>
    /// Posts either a multipart form, when a readable attachment exists, or plain JSON. Both paths
    /// hit the same URL and parse the same envelope.
    /// </summary>
    public async Task<ThreadMessage> SendMessageAsync(
        int conversationId,
        string body,
        string? attachmentPath = null,
        CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        // A blank path, or a path to a file that does not exist, falls through to the JSON branch.
        // The message is then sent as text only, with no error raised.
        if (!string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath))
        {
            using var form = new MultipartFormDataContent();
            // A null body is sent as an empty form field, so the "body" part is always present.
            form.Add(new StringContent(body ?? string.Empty), "body");

            // The file stream and the form are disposed when this block ends, which is after
            // PostAsync has finished reading them.
            await using var fileStream = File.OpenRead(attachmentPath);
            var fileContent = new StreamContent(fileStream);
            var ext = Path.GetExtension(attachmentPath).ToLowerInvariant();
            // The match uses the lower-cased extension, so "clip.MOV" becomes ".mov" and is sent
            // as video/quicktime. Any extension not listed, including ".jpg", ".jpeg" or none at
            // all, falls to image/jpeg.
            var contentType = ext switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".mp4" => "video/mp4",
                ".webm" => "video/webm",
                ".mov" => "video/quicktime",
                ".m4v" => "video/x-m4v",
                _ => "image/jpeg",
            };
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The part is named "attachment" and carries only the file name, never the local
            // directory path.
            form.Add(fileContent, "attachment", Path.GetFileName(attachmentPath));

            response = await _http.PostAsync(
                $"api/native/v1/messages/conversations/{conversationId}/messages",
                form,
                cancellationToken);
        }
        else
        {
            // Text-only messages go as {"body": ...} with the helper's default options.
            response = await _http.PostAsJsonAsync(
                $"api/native/v1/messages/conversations/{conversationId}/messages",
                new { body },
                cancellationToken);
        }

        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<SendMessageResponse>(JsonOptions(), cancellationToken);
        return payload?.Message ?? throw new InvalidOperationException("Kirim pesan gagal.");
    }

    public async Task<DesignerDashboardResponse> GetDesignerDashboardAsync(
        string period = "month",
        string? from = null,
        string? to = null,
        string compareMode = "previous",
        int? compareMonth = null,
        int? compareYear = null,
        CancellationToken cancellationToken = default)
    {
        // Query parts are collected in a list and joined once, so no leading "&" or stray "?" can
        // appear. Strings are trimmed before escaping, and blank ones are skipped.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(period))
        {
            query.Add("period=" + Uri.EscapeDataString(period.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(compareMode))
        {
            query.Add("compare_mode=" + Uri.EscapeDataString(compareMode.Trim()));
        }

        // compareMonth and compareYear are sent for any non-null value, including 0.
        if (compareMonth is { } m)
        {
            query.Add("compare_month=" + m);
        }

        if (compareYear is { } y)
        {
            query.Add("compare_year=" + y);
        }

        // With the defaults this yields "?period=month&compare_mode=previous". If every value is
        // blank or null, the URL has no query string at all.
        var qs = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
        var response = await _http.GetAsync("api/native/v1/designer/summary" + qs, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DesignerDashboardResponse>(JsonOptions(), cancellationToken) ?? new DesignerDashboardResponse();
    }

    public async Task<List<QueueGroupItem>> GetDesignerQueueAsync(string tab = "job", CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/designer/queue?tab=" + Uri.EscapeDataString(tab), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The body is read as a raw JsonElement so that only the "items" array is used, and any
        // other top-level fields are ignored.
        var doc = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(JsonOptions(), cancellationToken);
        // TryGetProperty throws if the root is not a JSON object. A root object without "items"
        // returns an empty list.
        if (doc.TryGetProperty("items", out var itemsEl))
        {
            // The "items" value is re-serialized to text and deserialized with JsonOptions(). An
            // items value of JSON null gives a null list, which is replaced with an empty one.
            return System.Text.Json.JsonSerializer.Deserialize<List<QueueGroupItem>>(itemsEl.GetRawText(), JsonOptions()) ?? new List<QueueGroupItem>();
        }

        return new List<QueueGroupItem>();
    }

    public async Task<DesignerQueuePage> GetDesignerQueuePageAsync(string tab = "job", CancellationToken cancellationToken = default)
    {
        // Calls the same endpoint as GetDesignerQueueAsync but deserializes the whole envelope
        // into DesignerQueuePage, keeping the fields the other method drops.
        var response = await _http.GetAsync("api/native/v1/designer/queue?tab=" + Uri.EscapeDataString(tab), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DesignerQueuePage>(JsonOptions(), cancellationToken) ?? new DesignerQueuePage();
    }

    public async Task<DesignerHistoryResponse> GetDesignerHistoryAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        // Same list-and-join scheme as the dashboard query: trimmed, escaped, and omitted when
        // blank.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(from))
        {
            query.Add("from=" + Uri.EscapeDataString(from.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            query.Add("to=" + Uri.EscapeDataString(to.Trim()));
        }

        var qs = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
        var response = await _http.GetAsync("api/native/v1/designer/history" + qs, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DesignerHistoryResponse>(JsonOptions(), cancellationToken) ?? new DesignerHistoryResponse();
    }

    public async Task<DesignerWorkResponse> GetDesignerWorkAsync(int spkId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/designer/spk/{spkId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DesignerWorkResponse>(JsonOptions(), cancellationToken) ?? new DesignerWorkResponse();
    }

    public async Task<DesignerWorkResponse> AcceptDesignerSpkAsync(int spkId, CancellationToken cancellationToken = default)
    {
        // Accepting returns the refreshed work view, so the caller need not call
        // GetDesignerWorkAsync again.
        var response = await _http.PostAsync($"api/native/v1/designer/spk/{spkId}/accept", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DesignerWorkResponse>(JsonOptions(), cancellationToken) ?? new DesignerWorkResponse();
    }

    public async Task CompleteDesignerSpkAsync(int spkId, string? instructions = null, CancellationToken cancellationToken = default)
    {
        // Null instructions are written as JSON null, not left out. No reply body is read.
        var response = await _http.PostAsJsonAsync($"api/native/v1/designer/spk/{spkId}/complete", new { instructions }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DtfStripListResponse> GetDtfStripsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/designer/strips", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DtfStripListResponse>(JsonOptions(), cancellationToken) ?? new DtfStripListResponse();
    }

    public async Task<DtfStripDetailResponse> CreateDtfStripAsync(CancellationToken cancellationToken = default)
    {
        // Creating a strip sends no body and returns the new strip's detail, or an empty detail if
        // the body is null.
        var response = await _http.PostAsync("api/native/v1/designer/strips", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DtfStripDetailResponse>(JsonOptions(), cancellationToken) ?? new DtfStripDetailResponse();
    }

    public async Task<DtfStripDetailResponse> GetDtfStripAsync(int stripId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/designer/strips/{stripId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DtfStripDetailResponse>(JsonOptions(), cancellationToken) ?? new DtfStripDetailResponse();
    }

    public async Task<DtfStripDetailResponse> UpdateDtfStripAsync(int stripId, object payload, CancellationToken cancellationToken = default)
    {
        // The payload is declared as object, and System.Text.Json serializes it by its runtime
        // type, so an anonymous object's properties all go out. The helper's default options apply
        // here, not JsonOptions().
        var response = await _http.PatchAsJsonAsync($"api/native/v1/designer/strips/{stripId}", payload, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DtfStripDetailResponse>(JsonOptions(), cancellationToken) ?? new DtfStripDetailResponse();
    }

    public async Task<DtfStripDetailResponse> AddSpkToStripAsync(int stripId, int spkId, CancellationToken cancellationToken = default)
    {
        // Posts {"spk_id": n} and unwraps Detail from the reply. A missing detail becomes an empty
        // DtfStripDetailResponse instead of an exception.
        var response = await _http.PostAsJsonAsync($"api/native/v1/designer/strips/{stripId}/spks", new { spk_id = spkId }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<DtfStripAddSpkResponse>(JsonOptions(), cancellationToken);
        return payload?.Detail ?? new DtfStripDetailResponse();
    }
}
