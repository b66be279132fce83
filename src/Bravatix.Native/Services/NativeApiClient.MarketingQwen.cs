/*
 * Wraps the native API's marketing endpoints (drafts, per-post AI analysis, media, comments, DMs,
 * calendar events, notifications), the admin chat trial endpoints and a few POS receipt and audit
 * endpoints, all sent through the shared _http client. Most public methods send one request, hand
 * the response to EnsureSuccessAsync and read JSON with JsonOptions, returning an empty model
 * instead of null. Saving a draft builds a multipart form from local files through
 * BuildMarketingMultipart. AskQwenTrialAsync first tries a local chat path (backend compose, POST
 * to a configured local server, backend polish) and falls back to the backend chat endpoint. The
 * local server URL is cached in _localAiUrl and _localAiKnown by GetQwenTrialSettingsAsync, and
 * TryAskLocalQwenAsync reads that cache.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Marketing (upload, drafts, komentar, DM) dan Qwen trial.
/// Partial class yang sama dengan <see cref="NativeApiClient"/>.
/// </summary>
public sealed partial class NativeApiClient
{
    // --- Marketing: drafts --------------------------------------------

    public async Task<MarketingListResponse<MarketingDraftItem>> GetMarketingDraftsAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/drafts", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // A body that is the JSON literal null yields an empty list response, so callers can use
        // the result without a null check.
        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingDraftItem>>(
            JsonOptions(), cancellationToken) ?? new MarketingListResponse<MarketingDraftItem>();
    }

    public async Task<MarketingUploadResponse> SaveMarketingDraftAsync(
        List<string> platforms,
        string caption,
        List<string> mediaPaths,
        string? scheduledAt = null,
        string? coverPath = null,
        CancellationToken cancellationToken = default)
    {
        // Disposing the multipart content after the POST also disposes every string and file part
        // added to it.
        using var content = BuildMarketingMultipart(platforms, caption, mediaPaths, scheduledAt, coverPath);
        var response = await _http.PostAsync("api/native/v1/marketing/drafts", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingUploadResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingUploadResponse();
    }

    public async Task<MarketingUploadResponse> PublishMarketingDraftAsync(
        int draftId,
        CancellationToken cancellationToken = default)
    {
        // No request body is sent; the id alone selects the draft, e.g. draftId 42 posts to
        // drafts/42/publish.
        var response = await _http.PostAsync(
            $"api/native/v1/marketing/drafts/{draftId}/publish", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingUploadResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingUploadResponse();
    }

    public async Task DeleteMarketingDraftAsync(int draftId, CancellationToken cancellationToken = default)
    {
        // Nothing is read back; the call only succeeds or fails according to EnsureSuccessAsync.
        var response = await _http.DeleteAsync($"api/native/v1/marketing/drafts/{draftId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    // --- Marketing: analisis AI per post -------------------------------

    /// <summary>Analisis AI satu post (server menyimpan hasil &amp; chat per post; <c>force</c> = hitung ulang).</summary>
    public async Task<MarketingAiAnalyzeResponse> AnalyzeMarketingContentAiAsync(
        MarketingAiAnalyzeRequest request,
        CancellationToken cancellationToken = default)
    {
        // The request is written with JsonOptions, which only affects reading, so outgoing names
        // follow the request model's own properties or attributes.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/ai/analyze", request, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingAiAnalyzeResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingAiAnalyzeResponse();
    }

    // --- Marketing: media / komentar / DM -----------------------------

    public async Task<MarketingListResponse<MarketingMediaItem>> GetMarketingMediaAsync(
        string platform = "instagram", CancellationToken cancellationToken = default)
    {
        // The platform is escaped so a value with spaces or '&' stays one query value.
        var response = await _http.GetAsync(
            $"api/native/v1/marketing/media?platform={Uri.EscapeDataString(platform)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingMediaItem>>(
            JsonOptions(), cancellationToken) ?? new MarketingListResponse<MarketingMediaItem>();
    }

    public async Task<MarketingListResponse<MarketingCommentItem>> GetMarketingCommentsAsync(
        string postId, string platform = "instagram", CancellationToken cancellationToken = default)
    {
        // Both values are escaped, e.g. a postId of "a&b" is sent as "a%26b" and cannot split into
        // a second parameter.
        var response = await _http.GetAsync(
            $"api/native/v1/marketing/comments?post_id={Uri.EscapeDataString(postId)}&platform={Uri.EscapeDataString(platform)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingCommentItem>>(
            JsonOptions(), cancellationToken) ?? new MarketingListResponse<MarketingCommentItem>();
    }

    public async Task ReplyMarketingCommentAsync(
        string commentId, string message, string platform = "instagram", string? postId = null,
        CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, string>
        {
            ["comment_id"] = commentId,
            ["message"] = message,
            ["platform"] = platform
        };
        // post_id is added only when it has visible text, so a blank id is left out rather than
        // sent as an empty string.
        if (!string.IsNullOrWhiteSpace(postId))
        {
            payload["post_id"] = postId!;
        }

        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/comments/reply", payload, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ReplyMarketingCommentDmAsync(
        string commentId, string message, string platform = "instagram",
        CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, string>
        {
            ["comment_id"] = commentId,
            ["message"] = message,
            ["platform"] = platform
        };

        // Same payload shape as ReplyMarketingCommentAsync but without post_id, and sent to the
        // dm-reply route.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/comments/dm-reply", payload, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketingListResponse<MarketingDmConversationItem>> GetMarketingDmConversationsAsync(
        string platform = "instagram", CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync(
            $"api/native/v1/marketing/dms/conversations?platform={Uri.EscapeDataString(platform)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingDmConversationItem>>(
            JsonOptions(), cancellationToken) ?? new MarketingListResponse<MarketingDmConversationItem>();
    }

    public async Task<MarketingListResponse<MarketingCustomEvent>> GetMarketingCalendarEventsAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/calendar-events", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingCustomEvent>>(
            JsonOptions(), cancellationToken) ?? new MarketingListResponse<MarketingCustomEvent>();
    }

    public async Task CreateMarketingCalendarEventAsync(
        string title,
        DateTime date,
        CancellationToken cancellationToken = default)
    {
        // Only the date part goes out as yyyy-MM-dd; the time of day in the DateTime is dropped.
        var payload = new Dictionary<string, string>
        {
            ["title"] = title,
            ["date"] = date.ToString("yyyy-MM-dd")
        };
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/calendar-events", payload, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteMarketingCalendarEventAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // The id is escaped as a path segment, so a '/' inside it cannot add a segment to the
        // route.
        var response = await _http.DeleteAsync(
            $"api/native/v1/marketing/calendar-events/{Uri.EscapeDataString(id)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketingListResponse<MarketingNotificationItem>> GetMarketingNotificationsAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/notifications", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingNotificationItem>>(
            JsonOptions(), cancellationToken) ?? new MarketingListResponse<MarketingNotificationItem>();
    }

    public async Task MarkMarketingNotificationsSeenAsync(
        IEnumerable<string> ids,
        CancellationToken cancellationToken = default)
    {
        // Blank ids are dropped, duplicates are removed with case-sensitive ordinal comparison,
        // and only the first 100 distinct ids are kept. For example, ["a", "a", " ", "b"] becomes
        // ["a", "b"]. Ids past the hundredth are not sent in this call.
        var cleaned = ids
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .Take(100)
            .ToList();
        // With nothing left after cleaning, no request is made.
        if (cleaned.Count == 0)
        {
            return;
        }

        // The object-typed dictionary lets the list serialize as a JSON array under "ids".
        var payload = new Dictionary<string, object?> { ["ids"] = cleaned };
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/notifications/seen", payload, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SendMarketingDmAsync(
        string recipientId, string message, string platform = "instagram",
        CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, string>
        {
            ["recipient_id"] = recipientId,
            ["message"] = message,
            ["platform"] = platform
        };

        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/dms/send", payload, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Parts are added in this order: one "platforms[]" part per platform, then the caption, then
    /// scheduled_at, media files and an optional cover. scheduled_at is skipped only when null, so
    /// an empty string is still sent. Each file is read fully into memory when the form is built.
    /// </summary>
    private MultipartFormDataContent BuildMarketingMultipart(
        List<string> platforms,
        string caption,
        List<string> mediaPaths,
        string? scheduledAt,
        string? coverPath = null)
    {
        var content = new MultipartFormDataContent();

        foreach (var platform in platforms)
        {
            content.Add(new StringContent(platform), "platforms[]");
        }

        content.Add(new StringContent(caption), "caption");

        if (scheduledAt is not null)
        {
            content.Add(new StringContent(scheduledAt), "scheduled_at");
        }

        foreach (var path in mediaPaths)
        {
            // A missing media path throws here and stops the whole save, whereas a missing cover
            // is checked with File.Exists and skipped.
            var bytes = File.ReadAllBytes(path);
            var fileContent = new ByteArrayContent(bytes);
            // The content type comes from the extension alone; the file bytes are not inspected.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessMediaType(path));
            // Gambar dikirim sebagai `photos[]`, video sebagai `video`.
            var field = IsVideoPath(path) ? "video" : "photos[]";
            // Only the file name, without its directory, is sent as the part's file name.
            content.Add(fileContent, field, Path.GetFileName(path));
        }

        // Thumbnail opsional untuk video.
        if (!string.IsNullOrWhiteSpace(coverPath) && File.Exists(coverPath!))
        {
            // The cover is attached only when its path is non-blank and the file exists.
            var cover = new ByteArrayContent(File.ReadAllBytes(coverPath!));
            cover.Headers.ContentType = new MediaTypeHeaderValue(GuessMediaType(coverPath!));
            content.Add(cover, "cover", Path.GetFileName(coverPath!));
        }

        return content;
    }

    private static bool IsVideoPath(string path)
    {
        // The extension is lowercased first, so ".MP4" counts as video too; this set matches the
        // video cases in GuessMediaType.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".webm" or ".m4v";
    }

    private static string GuessMediaType(string path)
    {
        // Every extension not listed, including ".jpg", ".gif" or none at all, falls through to
        // image/jpeg.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".mp4" or ".m4v" => "video/mp4",
            ".mov" => "video/quicktime",
            ".webm" => "video/webm",
            _ => "image/jpeg"
        };
    }

    // --- Qwen trial ---------------------------------------------------

    /// <summary>LLM lokal opsional — URL diambil dari pengaturan admin.</summary>
    private static readonly HttpClient LocalAiHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(2)
    };

    /// <summary>
    /// Besides returning the settings, this call refreshes the cached local server URL that
    /// TryAskLocalQwenAsync reads.
    /// </summary>
    public async Task<(bool configured, string model, string baseUrl, string localUrl, string localModel)>
        GetQwenTrialSettingsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/admin/qwen-trial", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = doc.RootElement;
        // A missing or null local_url becomes an empty string, which turns the local chat path
        // off. Setting _localAiKnown stops TryAskLocalQwenAsync from fetching settings again.
        _localAiUrl = (root.TryGetProperty("local_url", out var lu) ? lu.GetString() : "")?.Trim() ?? "";
        _localAiKnown = true;
        // configured is true only for the JSON literal true; a string "true" or a number gives
        // false. model and local_model fall back to the shown defaults when missing or null.
        return (
            root.TryGetProperty("configured", out var c) && c.ValueKind == JsonValueKind.True,
            root.TryGetProperty("model", out var m) ? m.GetString() ?? "qwen3-32b" : "qwen3-32b",
            root.TryGetProperty("base_url", out var u) ? u.GetString() ?? "" : "",
            _localAiUrl,
            root.TryGetProperty("local_model", out var lm) ? lm.GetString() ?? "qwen3:32b" : "qwen3:32b");
    }

    public async Task SaveQwenTrialKeyAsync(
        string apiKey, string baseUrl, string model, CancellationToken cancellationToken = default)
    {
        // The anonymous object's property names (api_key, base_url, model) are sent exactly as
        // written.
        var response = await _http.PutAsJsonAsync(
            "api/native/v1/admin/qwen-trial",
            new { api_key = apiKey, base_url = baseUrl, model },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Percakapan lokal diutamakan bila tersedia, tapi pertanyaan bergambar dan
    /// pertanyaan audit selalu lewat backend.
    /// </summary>
    public async Task<QwenChatResult> AskQwenTrialAsync(
        IReadOnlyList<(string role, string content)> messages,
        bool includeSales,
        string? imageBase64 = null,
        string? imageMime = null,
        bool voice = false,
        CancellationToken cancellationToken = default)
    {
        // The local path is tried only for text-only questions whose last message matches none of
        // the audit keywords in LooksLikeAudit.
        var canUseLocal = string.IsNullOrWhiteSpace(imageBase64) && !LooksLikeAudit(messages);
        var local = canUseLocal
            ? await TryAskLocalQwenAsync(messages, includeSales, voice, cancellationToken)
            : null;
        // A null or blank local answer, including one caused by any local failure, falls through
        // to the backend request below.
        if (!string.IsNullOrWhiteSpace(local))
        {
            return new QwenChatResult { Answer = local };
        }

        // When no image is given, image_base64 and image_mime are sent as nulls.
        var payload = new
        {
            messages = messages.Select(m => new Dictionary<string, string>
            {
                ["role"] = m.role,
                ["content"] = m.content
            }).ToList(),
            include_sales = includeSales,
            image_base64 = imageBase64,
            image_mime = imageMime,
            voice
        };

        var response = await _http.PostAsJsonAsync(
            "api/native/v1/admin/qwen-trial", payload, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The response is read with snake_case, case-insensitive options, so backend keys such as
        // "answer" map onto the result's properties.
        return System.Text.Json.JsonSerializer.Deserialize<QwenChatResult>(
                   await response.Content.ReadAsStringAsync(cancellationToken),
                   AuditJsonOptions())
               ?? new QwenChatResult();
    }

    /// <summary>
    /// The PNG bytes go out as the "image" part, named from the log id, e.g. logId 7 gives
    /// "nota-7.png".
    /// </summary>
    public async Task UploadPosNotaImageAsync(int logId, byte[] png, CancellationToken cancellationToken = default)
    {
        using var form = new MultipartFormDataContent();
        var image = new ByteArrayContent(png);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(image, "image", $"nota-{logId}.png");
        var response = await _http.PostAsync($"api/native/v1/pos/nota-prints/{logId}/image", form, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ClearAuditFindingAsync(string kind, int id, CancellationToken cancellationToken = default)
    {
        // This request uses the library's default web JSON options; kind and id are already
        // lowercase, so their names are unchanged.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/admin/audit-clear", new { kind, id }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>Ambil snapshot nota yang ditandai mencurigakan untuk dicetak ulang sebagai bukti.</summary>
    public async Task<Bravatix.Native.Models.PosReceipt> GetAuditNotaAsync(
        string kind,
        int id,
        CancellationToken cancellationToken = default)
    {
        // kind is compared case-insensitively: "Deletion" selects the deletion-audit route, and
        // any other value, null included, selects the nota-print route.
        var endpoint = string.Equals(kind, "deletion", StringComparison.OrdinalIgnoreCase)
            ? $"api/native/v1/pos/deletion-audits/{id}/receipt"
            : $"api/native/v1/pos/nota-prints/{id}/receipt";
        var response = await _http.GetAsync(endpoint, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Only the Sale part of the receipt response is returned to the caller.
        var data = await response.Content.ReadFromJsonAsync<Bravatix.Native.Models.PosReceiptResponse>(
                       JsonOptions(), cancellationToken)
                   ?? throw new InvalidOperationException("Nota tidak ditemukan.");
        return data.Sale;
    }

    public async Task<byte[]> GetPosNotaImageAsync(string kind, int id, CancellationToken cancellationToken = default)
    {
        var endpoint = string.Equals(kind, "deletion", StringComparison.OrdinalIgnoreCase)
            ? $"api/native/v1/pos/deletion-audits/{id}/image"
            : $"api/native/v1/pos/nota-prints/{id}/image";
        var response = await _http.GetAsync(endpoint, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The raw bytes are returned as they are; the content type is not checked.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private static bool LooksLikeAudit(IReadOnlyList<(string role, string content)> messages)
    {
        // Only the last message is checked. An empty list gives a default tuple whose null content
        // becomes "", which matches no keyword.
        var text = messages.LastOrDefault().content?.ToLowerInvariant() ?? "";
        string[] checklist =
        [
            "mencurigakan", "curiga", "fraud", "tidak jadi", "belum bayar", "tidak bayar",
            "tanpa bayar", "tidak lunas", "belum lunas", "tidak ada order", "janggal"
        ];
        // The text is lowercased before the ordinal search, so keyword matching ignores case for
        // these lowercase keywords.
        return checklist.Any(word => text.Contains(word, StringComparison.Ordinal));
    }

    private static System.Text.Json.JsonSerializerOptions AuditJsonOptions()
    {
        // Each call builds a new options instance.
        return new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
        };
    }

    /// <summary>Compose via backend, POST lokal, lalu polish jawaban.</summary>
    private async Task<string?> TryAskLocalQwenAsync(
        IReadOnlyList<(string role, string content)> messages,
        bool includeSales,
        bool voice,
        CancellationToken cancellationToken)
    {
        try
        {
            // Settings are fetched at most once per client unless GetQwenTrialSettingsAsync is
            // called again; that call fills _localAiUrl.
            if (!_localAiKnown)
            {
                await GetQwenTrialSettingsAsync(cancellationToken);
            }
            // With no local URL configured, null sends AskQwenTrialAsync to the backend endpoint.
            if (string.IsNullOrWhiteSpace(_localAiUrl))
            {
                return null;
            }
            // The backend builds the local request body and base URL, so this client does not
            // assemble the prompt itself.
            var composeRes = await _http.PostAsJsonAsync(
                "api/native/v1/admin/qwen-trial/compose",
                new
                {
                    messages = messages.Select(m => new Dictionary<string, string>
                    {
                        ["role"] = m.role,
                        ["content"] = m.content
                    }).ToList(),
                    include_sales = includeSales,
                    voice
                },
                JsonOptions(),
                cancellationToken);
            // A failed compose call gives null, which triggers the backend fallback.
            if (!composeRes.IsSuccessStatusCode)
            {
                return null;
            }
            using var composeDoc = System.Text.Json.JsonDocument.Parse(await composeRes.Content.ReadAsStringAsync(cancellationToken));
            var composeRoot = composeDoc.RootElement;
            // The backend may answer directly at compose time; a non-blank answer is returned
            // trimmed, and the local server is not called.
            if (composeRoot.TryGetProperty("answer", out var preAnswer))
            {
                var answer = preAnswer.GetString();
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    return answer.Trim();
                }
            }
            var baseUrl = composeRoot.TryGetProperty("base_url", out var burl)
                ? burl.GetString() ?? ""
                : "";
            // Both a base URL and a payload are needed to call the local server; if either is
            // missing, null is returned.
            if (string.IsNullOrWhiteSpace(baseUrl)
                || !composeRoot.TryGetProperty("payload", out var payload))
            {
                return null;
            }

            // Trimming trailing slashes keeps a base that ends in '/' from producing a double
            // slash before chat/completions.
            using var localReq = new HttpRequestMessage(
                HttpMethod.Post,
                baseUrl.TrimEnd('/') + "/chat/completions")
            {
                Content = new StringContent(
                    payload.GetRawText(),
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
            // The separate static LocalAiHttp, with its two-minute timeout, is used here instead
            // of _http. The compose payload's raw JSON is forwarded unchanged.
            using var localResponse = await LocalAiHttp.SendAsync(localReq, cancellationToken);
            if (!localResponse.IsSuccessStatusCode)
            {
                return null;
            }
            using var localDoc = System.Text.Json.JsonDocument.Parse(
                await localResponse.Content.ReadAsStringAsync(cancellationToken));
            // The reply must hold choices[0].message.content; a missing property or empty array
            // throws, and the catch below turns that into null.
            var raw = localDoc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            // The raw local answer goes back to the backend to be polished before it is shown.
            var polishRes = await _http.PostAsJsonAsync(
                "api/native/v1/admin/qwen-trial/polish",
                new { answer = raw, include_sales = includeSales },
                JsonOptions(),
                cancellationToken);
            // If polishing fails, the unpolished local answer is still returned rather than
            // falling back to the backend chat.
            if (!polishRes.IsSuccessStatusCode)
            {
                return raw.Trim();
            }
            using var polishDoc = System.Text.Json.JsonDocument.Parse(
                await polishRes.Content.ReadAsStringAsync(cancellationToken));
            // A missing "answer" key keeps the raw text, and a blank polished answer also falls
            // back to it.
            var polished = polishDoc.RootElement.TryGetProperty("answer", out var prop)
                ? prop.GetString()
                : raw;
            return string.IsNullOrWhiteSpace(polished) ? raw.Trim() : polished.Trim();
        }
        catch
        {
            // Any exception, including timeouts, parse errors and cancellation, becomes null.
            // After a cancellation, the backend request in AskQwenTrialAsync then runs with the
            // same cancelled token.
            return null;
        }
    }

    public async Task<string> TranscribeQwenTrialAsync(string audioBase64, CancellationToken cancellationToken = default)
    {
        // The audio is sent as a base64 string in JSON, not as a multipart file.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/admin/qwen-trial/transcribe", new { audio_base64 = audioBase64 }, JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // A missing or null "text" property yields an empty string.
        return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
    }

    private static System.Text.Json.JsonSerializerOptions JsonOptions()
    {
        // Each call builds a new options instance with case-insensitive property matching, which
        // only affects deserialization.
        return new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }
}
