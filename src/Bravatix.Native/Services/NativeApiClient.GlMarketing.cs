/*
 * Wraps HTTP endpoints under api/native/v1 as async methods: accounting tax packs and
 * general-ledger reports, manual and edukasi chapters, bug reports with file uploads, marketing
 * posting, history, schedule and analytics, and an AI content analyst. Each method builds a
 * relative URL, a query string or a body, sends it through the shared _http client, and passes the
 * response to EnsureSuccessAsync before reading anything. EnsureSuccessAsync turns any non-success
 * status into an HttpRequestException whose message comes from the status code or the server's
 * JSON error body. Typed reads use JsonOptions() and mostly fall back to a new empty response
 * object when the body deserializes to null. General-ledger reports come back as cloned
 * JsonElement trees from GetJsonElementAsync.
 */
using System.Collections;
using Bravatix.Native.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    public async Task<AccountingTaxPackResponse> GetAccountingTaxPackAsync(
        int? month = null,
        int? year       = null,
        CancellationToken cancellationToken = default)
    {
        // Adds only the values that were supplied, so month 3 with no year gives "?month=3", and
        // no arguments give no query string at all.
        var parts = new List<string>();
        if (month.HasValue) parts.Add($"month={month.Value}");
        if (year.HasValue) parts.Add($"year={year.Value}");
        var query = parts.Count > 0 ? "?" + string.Join("&", parts) : string.Empty;

        var response = await _http.GetAsync("api/native/v1/accounting/tax-pack" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON body of literal null deserializes to null, and the caller then gets an empty
        // response object instead of null.
        return await response.Content.ReadFromJsonAsync<AccountingTaxPackResponse>(JsonOptions(), cancellationToken)
               ?? new AccountingTaxPackResponse();
    }

    public async Task<ManualChaptersResponse> GetManualChaptersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/manuals", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ManualChaptersResponse>(JsonOptions(), cancellationToken)
               ?? new ManualChaptersResponse();
    }

    /// <summary>
    /// The slug is escaped so that it stays a single path segment; for example "a b/c" is sent as
    /// "a%20b%2Fc" rather than adding a path level.
    /// </summary>
    public async Task<ManualChapterResponse> GetManualChapterAsync(string slug, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/manuals/{Uri.EscapeDataString(slug)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ManualChapterResponse>(JsonOptions(), cancellationToken)
               ?? new ManualChapterResponse();
    }

    /// <summary>
    /// Edukasi chapters use the same list and detail response types as manuals and differ only in
    /// the route.
    /// </summary>
    public async Task<ManualChaptersResponse> GetEdukasiChaptersAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/edukasi", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ManualChaptersResponse>(JsonOptions(), cancellationToken)
               ?? new ManualChaptersResponse();
    }

    public async Task<ManualChapterResponse> GetEdukasiChapterAsync(string slug, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/edukasi/{Uri.EscapeDataString(slug)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ManualChapterResponse>(JsonOptions(), cancellationToken)
               ?? new ManualChapterResponse();
    }

    public async Task<BugReportListResponse> GetBugReportsAsync(string? status = null, CancellationToken cancellationToken = default)
    {
        var query = "api/native/v1/bug-reports";
        // A null, empty or whitespace-only status sends no filter, so the server's unfiltered list
        // is returned.
        if (!string.IsNullOrWhiteSpace(status))
        {
            query += "?status=" + Uri.EscapeDataString(status);
        }

        var response = await _http.GetAsync(query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<BugReportListResponse>(JsonOptions(), cancellationToken)
               ?? new BugReportListResponse();
    }

    public async Task<BugReportDetail> GetBugReportAsync(int id, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/bug-reports/{id}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the list calls, a null detail body throws instead of falling back to an empty
        // object, because callers rely on a real report.
        return await response.Content.ReadFromJsonAsync<BugReportDetail>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Detail laporan bug kosong.");
    }

    /// <summary>
    /// Sends title and body every time and location only when it is not blank. Each usable file
    /// path becomes a "files[]" part with its file name and a guessed media type. Blank or missing
    /// paths are skipped silently, so the report can be created with fewer attachments than
    /// requested. A null filePaths list is allowed and sends no files.
    /// </summary>
    public async Task<BugReportDetail> CreateBugReportAsync(
        string title,
        string body,
        string location,
        IReadOnlyList<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        // Disposing the multipart content after the request also disposes its parts, which closes
        // the file streams opened below.
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(title), "title");
        content.Add(new StringContent(body), "body");
        if (!string.IsNullOrWhiteSpace(location))
            content.Add(new StringContent(location), "location");

        if (filePaths != null)
        {
            foreach (var path in filePaths)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                // The stream is opened here but read only when PostAsync sends the form, so the
                // file must stay readable until the request completes.
                var file = new StreamContent(File.OpenRead(path));
                file.Headers.ContentType = new MediaTypeHeaderValue(GuessMediaType(path));
                content.Add(file, "files[]", Path.GetFileName(path));
            }
        }

        var response = await _http.PostAsync("api/native/v1/bug-reports", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<BugReportDetail>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Gagal membuat laporan bug.");
    }

    /// <summary>
    /// The status goes out as a JSON PATCH body with a single status property, named according to
    /// JsonOptions().
    /// </summary>
    public async Task<BugReportDetail> UpdateBugReportStatusAsync(int id, string status, CancellationToken cancellationToken = default)
    {
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/bug-reports/{id}/status",
            new { status },
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<BugReportDetail>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Gagal mengubah status.");
    }

    /// <summary>
    /// Uploads more files to an existing report using the same skip rules and the same "files[]"
    /// field as CreateBugReportAsync. Unlike that method, filePaths is enumerated without a null
    /// check, so it must not be null. If every path is skipped, an empty multipart form is still
    /// posted.
    /// </summary>
    public async Task<BugReportDetail> AddBugReportAttachmentsAsync(
        int id,
        IReadOnlyList<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();
        foreach (var path in filePaths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            var file = new StreamContent(File.OpenRead(path));
            file.Headers.ContentType = new MediaTypeHeaderValue(GuessMediaType(path));
            content.Add(file, "files[]", Path.GetFileName(path));
        }

        var response = await _http.PostAsync($"api/native/v1/bug-reports/{id}/attachments", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<BugReportDetail>(JsonOptions(), cancellationToken)
               ?? throw new InvalidOperationException("Gagal menambah lampiran.");
    }

    /// <summary>
    /// General-ledger endpoints return untyped JSON, so callers read the shape themselves from the
    /// JsonElement.
    /// </summary>
    public async Task<JsonElement> GetAccountingGlSettingsAsync(CancellationToken cancellationToken = default)
    {
        return await GetJsonElementAsync("api/native/v1/accounting/gl/settings", cancellationToken);
    }

    public async Task<JsonElement> GetAccountingGlAccountsAsync(CancellationToken cancellationToken = default)
    {
        return await GetJsonElementAsync("api/native/v1/accounting/gl/accounts", cancellationToken);
    }

    public async Task<JsonElement> GetAccountingGlJournalsAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        // from and to are passed through as raw strings; BuildGlQuery escapes them and drops any
        // that are blank.
        var url = BuildGlQuery("api/native/v1/accounting/gl/journals", from, to);
        return await GetJsonElementAsync(url, cancellationToken);
    }

    public async Task<JsonElement> GetAccountingGlTrialBalanceAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        var url = BuildGlQuery("api/native/v1/accounting/gl/trial-balance", from, to);
        return await GetJsonElementAsync(url, cancellationToken);
    }

    public async Task<JsonElement> GetAccountingGlCashBookAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        var url = BuildGlQuery("api/native/v1/accounting/gl/cash-book", from, to);
        return await GetJsonElementAsync(url, cancellationToken);
    }

    public async Task<JsonElement> GetAccountingGlProfitLossAsync(
        string? from = null,
        string? to = null,
        CancellationToken cancellationToken = default)
    {
        var url = BuildGlQuery("api/native/v1/accounting/gl/profit-loss", from, to);
        return await GetJsonElementAsync(url, cancellationToken);
    }

    public async Task<JsonElement> GetAccountingGlAnnualTaxAsync(int? year = null, CancellationToken cancellationToken = default)
    {
        // The year is added only when it has a value, for example "?year=5" for 5; null gives the
        // bare path.
        var url = "api/native/v1/accounting/gl/annual-tax" + (year is { } y ? $"?year={y}" : string.Empty);
        return await GetJsonElementAsync(url, cancellationToken);
    }

    /// <summary>
    /// Reads the response as a stream and parses it with JsonDocument. The root must be cloned,
    /// because the document is disposed when the method returns, and an uncloned element would no
    /// longer be usable.
    /// </summary>
    private async Task<JsonElement> GetJsonElementAsync(string url, CancellationToken cancellationToken)
    {
        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Builds path plus optional escaped from and to parameters. For example, from "x y" with a
    /// blank to gives "path?from=x%20y", and both blank give the path unchanged.
    /// </summary>
    private static string BuildGlQuery(string path, string? from, string? to)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(from))
        {
            parts.Add("from=" + Uri.EscapeDataString(from));
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            parts.Add("to=" + Uri.EscapeDataString(to));
        }

        return parts.Count > 0 ? path + "?" + string.Join("&", parts) : path;
    }

    /// <summary>
    /// Builds the expense form but does not dispose it. The caller owns the returned content,
    /// including any receipt file stream opened here, and must dispose it after sending.
    /// </summary>
    private static MultipartFormDataContent BuildAccountingExpenseForm(
        string expenseDate,
        string category,
        string description,
        decimal amount,
        string paymentMethod,
        string referenceNo,
        string notes,
        string? receiptPath)
    {
        var content = new MultipartFormDataContent();
        content.Add(new StringContent(expenseDate), "expense_date");
        content.Add(new StringContent(category), "category");
        content.Add(new StringContent(description), "description");
        // Invariant culture keeps the decimal point fixed, so 1234.5 is sent as "1234.5" whatever
        // the device locale is.
        content.Add(new StringContent(amount.ToString(System.Globalization.CultureInfo.InvariantCulture)), "amount");
        // Optional text fields are left out entirely when blank rather than sent as empty strings.
        if (!string.IsNullOrWhiteSpace(paymentMethod))
        {
            content.Add(new StringContent(paymentMethod), "payment_method");
        }

        if (!string.IsNullOrWhiteSpace(referenceNo))
        {
            content.Add(new StringContent(referenceNo), "reference_no");
        }

        if (!string.IsNullOrWhiteSpace(notes))
        {
            content.Add(new StringContent(notes), "notes");
        }

        if (!string.IsNullOrWhiteSpace(receiptPath))
        {
            var stream = File.OpenRead(receiptPath);
            // The receipt part gets no explicit content type, unlike the bug report files.
            content.Add(new StreamContent(stream), "receipt", Path.GetFileName(receiptPath));
        }

        return content;
    }

    /// <summary>
    /// Returns at once on success without touching the body, so the caller can still read it. On
    /// failure it starts from a status-code message and then tries to replace it with a message
    /// from a JSON body. The "error" string is tried first and goes through
    /// HumanizeMarketingApiError. Then comes a "message" string, and then the first non-blank
    /// string found in the arrays of an "errors" object.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // 401, 403, 404 and 422 map to fixed Indonesian messages; any other code becomes "HTTP"
        // plus the number, for example "HTTP 500".
        var code = (int)response.StatusCode;
        string message = code switch
        {
            401 => "Sesi berakhir. Silakan masuk lagi.",
            403 => "Tidak punya akses.",
            404 => "Data tidak ditemukan.",
            422 => "Data tidak valid.",
            _ => $"HTTP {code}",
        };

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err) &&
                    err.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(err.GetString()))
                {
                    message = HumanizeMarketingApiError(err.GetString()!, doc.RootElement);
                }
                else if (doc.RootElement.TryGetProperty("message", out var msg) &&
                         msg.ValueKind == JsonValueKind.String &&
                         !string.IsNullOrWhiteSpace(msg.GetString()))
                {
                    message = msg.GetString()!;
                }
                else if (doc.RootElement.TryGetProperty("errors", out var errors) &&
                         errors.ValueKind == JsonValueKind.Object)
                {
                    // Takes the first non-blank first entry across the fields in order; for
                    // example {"errors":{"title":["required"]}} yields "required".
                    foreach (var errProp in errors.EnumerateObject())
                    {
                        if (errProp.Value.ValueKind == JsonValueKind.Array &&
                            errProp.Value.GetArrayLength() > 0)
                        {
                            // GetString throws if the first array entry is not a string; that
                            // exception is caught below and leaves the message as it was.
                            var first = errProp.Value[0].GetString();
                            if (!string.IsNullOrWhiteSpace(first))
                            {
                                message = first;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // pakai pesan default
            }
        }

        // The status code is kept on the exception so that callers can branch on it, for example
        // on 401, without parsing the message.
        throw new HttpRequestException(message, null, response.StatusCode);
    }

    /// <summary>
    /// Returns a readable server error unchanged. Only an error that is blank, starts with '{',
    /// mentions IGApiException, or contains the "erlaubten Fensters" phrase is mapped further. The
    /// order of checks is: the 24-hour messaging window, then the missing message permission, then
    /// the server's suggestion text, and finally the raw error.
    /// </summary>
    private static string HumanizeMarketingApiError(string error, JsonElement root)
    {
        var suggestion = root.TryGetProperty("suggestion", out var sg) && sg.ValueKind == JsonValueKind.String
            ? sg.GetString() ?? string.Empty
            : string.Empty;

        // A missing subcode becomes 0. If error_subcode is present but not a JSON number,
        // TryGetInt32 throws, and EnsureSuccessAsync's catch then keeps the status-code message.
        var subcode = root.TryGetProperty("error_subcode", out var sc) && sc.TryGetInt32(out var sci) ? sci : 0;

        if (!string.IsNullOrWhiteSpace(error) &&
            !error.TrimStart().StartsWith('{') &&
            !error.Contains("IGApiException", StringComparison.OrdinalIgnoreCase) &&
            !error.Contains("erlaubten Fensters", StringComparison.OrdinalIgnoreCase))
        {
            return error;
        }

        // This can match even for an error starting with '{', for example a raw JSON error with
        // subcode 2534022 or a suggestion mentioning "24-hour".
        if (subcode == 2534022 ||
            suggestion.Contains("24-hour", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("erlaubten Fensters", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("allowed window", StringComparison.OrdinalIgnoreCase))
        {
            return "Jendela 24 jam Instagram sudah habis. Minta mereka DM lagi, lalu balas di sini. Atau hubungkan ulang Instagram Business dengan izin pesan.";
        }

        // Checked after the window case, so an error matching both gets the 24-hour message.
        if (error.Contains("manage_messages", StringComparison.OrdinalIgnoreCase) ||
            suggestion.Contains("manage_messages", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("(#10)", StringComparison.OrdinalIgnoreCase))
        {
            return "Izin Instagram Messaging belum aktif. Hubungkan ulang akun Instagram Business di Upload-Post dengan izin pesan.";
        }

        if (!string.IsNullOrWhiteSpace(suggestion))
        {
            return suggestion;
        }

        return error;
    }

    public async Task<MarketingConfigResponse> GetMarketingConfigAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/config", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingConfigResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingConfigResponse();
    }

    public async Task<MarketingHistoryResponse> GetMarketingHistoryAsync(int page = 1, int limit = 20, CancellationToken cancellationToken = default)
    {
        // Buckets any requested limit into 10, 20 or 50: a limit of 15 or less becomes 10, 16 to
        // 35 becomes 20, and anything larger becomes 50. For example, 0 gives 10, the default 20
        // stays 20, and 40 gives 50. The page is sent unchanged.
        var safeLimit = limit <= 15 ? 10 : (limit <= 35 ? 20 : 50);
        var response = await _http.GetAsync($"api/native/v1/marketing/history?page={page}&limit={safeLimit}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingHistoryResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingHistoryResponse();
    }

    public async Task<MarketingUploadResponse> UploadMarketingPostAsync(
        List<string> platforms, string caption, List<string> mediaPaths,
        string? scheduledAt = null, string? coverPath = null,
        CancellationToken cancellationToken = default)
    {
        // The form is disposed after the request, which also disposes the parts it holds.
        using var content = BuildMarketingMultipart(platforms, caption, mediaPaths, scheduledAt, coverPath);
        var response = await _http.PostAsync("api/native/v1/marketing/upload", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingUploadResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingUploadResponse();
    }

    /// <summary>
    /// Always sends the id. Caption and posted date are sent only when they are not blank. When
    /// platforms is given, blank names are dropped and duplicates are removed with the default
    /// case-sensitive comparison. An empty platforms list is still sent as [] whenever platforms is
    /// not null. No response body is read, so success means only that EnsureSuccessAsync did not
    /// throw.
    /// </summary>
    public async Task HideMarketingHistoryAsync(
        string id, string? caption = null, string? postedAtDate = null,
        IEnumerable<string>? platforms = null,
        CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["id"] = id,
        };
        if (!string.IsNullOrWhiteSpace(caption))
        {
            body["caption"] = caption;
        }
        if (!string.IsNullOrWhiteSpace(postedAtDate))
        {
            body["posted_at_date"] = postedAtDate;
        }
        if (platforms != null)
        {
            body["platforms"] = platforms.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
        }

        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/history/hide",
            body,
            JsonOptions(),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketingConnectResponse> GetMarketingConnectUrlAsync(CancellationToken cancellationToken = default)
    {
        // The POST has no body; the server returns the connect URL in the response.
        var response = await _http.PostAsync("api/native/v1/marketing/connect", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingConnectResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingConnectResponse();
    }

    public async Task<MarketingListResponse<MarketingScheduleItem>> GetMarketingScheduleAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/schedule", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingScheduleItem>>(JsonOptions(), cancellationToken)
               ?? new MarketingListResponse<MarketingScheduleItem>();
    }

    public async Task CancelMarketingScheduleAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // The job id is escaped into a single path segment, as with the chapter slugs.
        var response = await _http.DeleteAsync(
            $"api/native/v1/marketing/schedule/{Uri.EscapeDataString(jobId)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketingListResponse<MarketingAnalyticsCard>> GetMarketingAnalyticsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/analytics", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingAnalyticsCard>>(JsonOptions(), cancellationToken)
               ?? new MarketingListResponse<MarketingAnalyticsCard>();
    }

    public async Task ResetMarketingAnalyticsAsync(CancellationToken cancellationToken = default)
    {
        // A bodiless POST; only the success status is checked.
        var response = await _http.PostAsync("api/native/v1/marketing/analytics/reset", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<MarketingListResponse<MarketingPostAnalyticsItem>> GetMarketingPostAnalyticsAsync(
        string platform = "instagram", CancellationToken cancellationToken = default)
    {
        // A comma switches to the plural "platforms" parameter, and the comma itself is escaped.
        // For example "instagram,tiktok" is sent as platforms=instagram%2Ctiktok, while the
        // default is sent as platform=instagram. platform must not be null, because Contains is
        // called on it.
        var query = platform.Contains(',')
            ? "platforms=" + Uri.EscapeDataString(platform)
            : "platform=" + Uri.EscapeDataString(platform);
        var response = await _http.GetAsync($"api/native/v1/marketing/analytics/posts?{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingListResponse<MarketingPostAnalyticsItem>>(JsonOptions(), cancellationToken)
               ?? new MarketingListResponse<MarketingPostAnalyticsItem>();
    }

    // ── AI Content Analyst ──
    public async Task<MarketingAiStatusResponse> GetMarketingAiStatusAsync(CancellationToken cancellationToken = default)
    {
        // Same read pattern as the other marketing calls: a null body gives an empty status object
        // rather than null.
        var response = await _http.GetAsync("api/native/v1/marketing/ai/status", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingAiStatusResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingAiStatusResponse();
    }

    public async Task<MarketingAiCategoriesResponse> GetMarketingAiCategoriesAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/marketing/ai/categories", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingAiCategoriesResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingAiCategoriesResponse();
    }

    public async Task<MarketingAiAnalyzeResponse> AnalyzeMarketingContentAiAsync(
        string category, Dictionary<string, object?> metrics,
        CancellationToken cancellationToken = default)
    {
        // Sends category and the caller's metrics dictionary as one JSON object, with property
        // names formatted by JsonOptions().
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/ai/analyze",
            new { category, metrics },
            JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingAiAnalyzeResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingAiAnalyzeResponse();
    }

    public async Task<MarketingAiChatResponse> ChatMarketingContentAiAsync(
        string category, Dictionary<string, object?> metrics, MarketingAiAnalysisResult analysis,
        IReadOnlyList<MarketingAiChatMessage> history, string message,
        CancellationToken cancellationToken = default)
    {
        // Each chat turn resends the full context: category, metrics, the earlier analysis and the
        // history, plus the new message. History entries are reduced to role and content pairs, so
        // any other fields on the message objects are not sent. history must not be null, because
        // Select is called on it.
        var response = await _http.PostAsJsonAsync(
            "api/native/v1/marketing/ai/chat",
            new
            {
                category,
                metrics,
                analysis,
                history = history.Select(h => new { role = h.Role, content = h.Content }).ToList(),
                message,
            },
            JsonOptions(), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketingAiChatResponse>(JsonOptions(), cancellationToken)
               ?? new MarketingAiChatResponse();
    }
}
