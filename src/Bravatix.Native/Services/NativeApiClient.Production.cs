/*
 * Wraps the production, designer-strip, warehouse and marketplace packing endpoints of the native
 * API as async methods. Each method builds a relative URL under api/native/v1 and sends it through
 * the shared _http client. Every call awaits EnsureSuccessAsync on the response before using the
 * body, except GetProductionStripLayoutBytesAsync, which returns null on a non-success status
 * instead. Reads into a model type use JsonOptions() and fall back to a freshly constructed
 * instance when the body deserializes to null. Request bodies are anonymous objects whose property
 * names become the JSON keys, which is why some are written as mark_done or runs_done.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Bravatix.Native.Models;
using System.IO;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// Fetches the cetak work for one strip. stripId goes into the path unchanged, so 7 gives
    /// api/native/v1/production/strips/7/cetak, resolved against _http's base address.
    /// </summary>
    public async Task<StripCetakWorkResponse> GetStripCetakWorkAsync(int stripId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/production/strips/{stripId}/cetak", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<StripCetakWorkResponse>(JsonOptions(), cancellationToken) ?? new StripCetakWorkResponse();
    }

    
    /// <summary>
    /// Same shape as the strip read, but keyed by job id through the jobs route and typed as
    /// OrphanCetakWorkResponse.
    /// </summary>
    public async Task<OrphanCetakWorkResponse> GetOrphanCetakWorkAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/production/jobs/{jobId}/cetak", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<OrphanCetakWorkResponse>(JsonOptions(), cancellationToken) ?? new OrphanCetakWorkResponse();
    }

    /// <summary>
    /// Saves one size/phase cell of a job's cetak work with PATCH and returns the updated work so
    /// the caller can redraw from the response rather than from local state.
    /// </summary>
    public async Task<OrphanCetakWorkResponse> SaveOrphanCetakAsync(
        int jobId,
        string size,
        string phase,
        decimal? done = null,
        bool markDone = false,
        CancellationToken cancellationToken = default)
    {
        // markDone takes precedence. When it is true the body carries mark_done and drops done.
        // When it is false, done is sent as given, including when it is null; for example size
        // "M", phase "A", done 3 gives {size, phase, done: 3}.
        object body = markDone ? new { size, phase, mark_done = true } : new { size, phase, done };
        var response = await _http.PatchAsJsonAsync($"api/native/v1/production/jobs/{jobId}/cetak", body, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<OrphanCetakWorkResponse>(JsonOptions(), cancellationToken) ?? new OrphanCetakWorkResponse();
    }
    /// <summary>
    /// The file at savePath is created only after EnsureSuccessAsync returns, so it is not touched
    /// before the status check. File.Create replaces any existing file at that path, and the body
    /// is streamed to disk rather than buffered.
    /// </summary>
    public async Task DownloadProductionStripLayoutAsync(int stripId, string savePath, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/production/strips/{stripId}/layout-file", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        await using var fs = File.Create(savePath);
        await response.Content.CopyToAsync(fs, cancellationToken);
    }

    
    /// <summary>
    /// Unlike the download method, a non-success status returns null instead of going through
    /// EnsureSuccessAsync. Callers must treat null as "no layout available". A successful body is
    /// read fully into memory.
    /// </summary>
    public async Task<byte[]?> GetProductionStripLayoutBytesAsync(int stripId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/production/strips/{stripId}/layout-file", cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

/// <summary>
/// Loads the work view of one spk for a given module and, optionally, a station.
/// </summary>
public async Task<ProductionWorkResponse> GetProductionWorkAsync(
        int spkId,
        string module,
        string? station = null,
        CancellationToken cancellationToken = default)
    {
        // module must be non-null because Uri.EscapeDataString throws on null. station is added
        // only when it is not blank, and it is escaped but not trimmed. For example, spkId 12,
        // module "dtf", station "A 1" gives .../spk/12?module=dtf&station=A%201.
        var query = $"?module={Uri.EscapeDataString(module)}";
        if (!string.IsNullOrWhiteSpace(station))
        {
            query += $"&station={Uri.EscapeDataString(station)}";
        }

        var response = await _http.GetAsync($"api/native/v1/production/spk/{spkId}{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProductionWorkResponse>(JsonOptions(), cancellationToken)
               ?? new ProductionWorkResponse();
    }

    /// <summary>
    /// Marks the mesin stage of an spk complete with a bodiless POST; nothing is returned beyond
    /// the status check.
    /// </summary>
    public async Task CompleteBordirMesinAsync(int spkId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/production/spk/{spkId}/mesin/complete", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Posts {reuse} as JSON; reuse defaults to false, so a plain call sends {"reuse": false}.
    /// </summary>
    public async Task CompleteBordirDesainAsync(int jobId, bool reuse = false, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/production/jobs/{jobId}/bordir/desain/done",
            new { reuse },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Uploads a local file as the single multipart part named "file".
    /// </summary>
    public async Task UploadBordirMachineFileAsync(int jobId, string filePath, CancellationToken cancellationToken = default)
    {
        // The stream is declared before the content, so it is disposed after the multipart content
        // at the end of the method and stays open for the whole request.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        // Only the file name, not its directory, is sent as the part's file name.
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));

        var response = await _http.PostAsync(
            $"api/native/v1/production/jobs/{jobId}/bordir/machine-file",
            content,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Streams the job's machine file to savePath after the status check, replacing any existing
    /// file there.
    /// </summary>
    public async Task DownloadBordirMachineFileAsync(int jobId, string savePath, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync(
            $"api/native/v1/production/jobs/{jobId}/bordir/machine-file",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        await using var fs = File.Create(savePath);
        await response.Content.CopyToAsync(fs, cancellationToken);
    }

    /// <summary>
    /// Same download pattern for the job's handoff file: status checked first, then the body is
    /// copied into a new or truncated file.
    /// </summary>
    public async Task DownloadProductionHandoffFileAsync(int jobId, string savePath, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync(
            $"api/native/v1/production/jobs/{jobId}/handoff-file",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        await using var fs = File.Create(savePath);
        await response.Content.CopyToAsync(fs, cancellationToken);
    }

    /// <summary>
    /// Start and pause are bodiless POSTs that differ only in the final path segment.
    /// </summary>
    public async Task StartProductionJobAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/production/jobs/{jobId}/start", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task PauseProductionJobAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/production/jobs/{jobId}/pause", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Posts a progress increment rather than a running total. For example, calling twice with 5
    /// sends two separate {increment: 5} bodies.
    /// </summary>
    public async Task AddPrintingProgressAsync(int jobId, decimal increment, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/production/jobs/{jobId}/printing/progress",
            new { increment },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Completion goes to the generic job complete route, not a printing-specific one.
    /// </summary>
    public async Task CompletePrintingJobAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/production/jobs/{jobId}/complete", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Builds the dashboard query from optional filters. module is always first, so the query is
    /// never empty. Other text filters are trimmed and added only when they are not blank, and the
    /// month and year are added only when set.
    /// </summary>
    public async Task<OpsDashboardResponse> GetProductionDashboardAsync(
        string module = "dtf",
        string period = "month",
        string? from = null,
        string? to = null,
        string? compareMode = "previous",
        int? compareMonth = null,
        int? compareYear = null,
        CancellationToken cancellationToken = default)
    {
        // With every default, the parts are module=dtf, period=month and compare_mode=previous.
        // Passing compareMode null or blank drops the comparison mode entirely.
        var queryParts = new List<string> { $"module={Uri.EscapeDataString(module)}" };
        if (!string.IsNullOrWhiteSpace(period))
        {
            queryParts.Add($"period={Uri.EscapeDataString(period.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(from))
        {
            queryParts.Add($"from={Uri.EscapeDataString(from.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(to))
        {
            queryParts.Add($"to={Uri.EscapeDataString(to.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(compareMode))
        {
            queryParts.Add($"compare_mode={Uri.EscapeDataString(compareMode.Trim())}");
        }

        if (compareMonth.HasValue)
        {
            queryParts.Add($"compare_month={compareMonth.Value}");
        }

        if (compareYear.HasValue)
        {
            queryParts.Add($"compare_year={compareYear.Value}");
        }

        // The parts are joined with & after a literal ?. For example, adding compareYear 2 yields
        // ...&compare_mode=previous&compare_year=2.
        var query = string.Join("&", queryParts);
        var response = await _http.GetAsync($"api/native/v1/production/dashboard?{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<OpsDashboardResponse>(JsonOptions(), cancellationToken)
               ?? new OpsDashboardResponse();
    }

    /// <summary>
    /// Fetches the queue page for a module and an optional station, using the same query rule as
    /// GetProductionWorkAsync: station is added only when it is not blank.
    /// </summary>
    public async Task<ProductionQueuePage> GetProductionQueuePageAsync(
        string module = "dtf",
        string? station = null,
        CancellationToken cancellationToken = default)
    {
        var query = $"?module={Uri.EscapeDataString(module)}";
        if (!string.IsNullOrWhiteSpace(station))
        {
            query += $"&station={Uri.EscapeDataString(station)}";
        }

        var response = await _http.GetAsync($"api/native/v1/production/queue{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProductionQueuePage>(JsonOptions(), cancellationToken)
               ?? new ProductionQueuePage();
    }

    /// <summary>
    /// Convenience wrapper that fetches the full page and returns only its Items, discarding any
    /// other page fields.
    /// </summary>
    public async Task<List<QueueGroupItem>> GetProductionQueueAsync(
        string module = "dtf",
        string? station = null,
        CancellationToken cancellationToken = default)
    {
        var page = await GetProductionQueuePageAsync(module, station, cancellationToken);
        return page.Items;
    }

    /// <summary>
    /// Returns the history list together with a role label, read from a loosely typed JSON object
    /// rather than a model.
    /// </summary>
    public async Task<(string RoleLabel, List<ProductionHistoryItem> Items)> GetProductionHistoryAsync(
        string module = "printing",
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/native/v1/production/history?module={Uri.EscapeDataString(module)}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The body is read as a JsonElement so that each property can be probed individually.
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions(), cancellationToken);
        // "Printing" is kept when role_label is absent, when the body is not an object, or when
        // role_label is JSON null.
        var roleLabel = "Printing";
        if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("role_label", out var role))
        {
            roleLabel = role.GetString() ?? roleLabel;
        }

        // The items array is re-serialized from raw text and deserialized with JsonOptions(). A
        // missing items property, or a non-object body, gives an empty list rather than null.
        if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("items", out var itemsRaw))
        {
            var historyItems = JsonSerializer.Deserialize<List<ProductionHistoryItem>>(itemsRaw.GetRawText(), JsonOptions()) ?? new List<ProductionHistoryItem>();
            return (roleLabel, historyItems);
        }

        return (roleLabel, new List<ProductionHistoryItem>());
    }

    /// <summary>
    /// Loads the review view for one spk in history. entry_job_id is appended only when entryJobId
    /// has a value, so passing null and passing nothing give the same URL.
    /// </summary>
    public async Task<ProductionHistoryReviewResponse> GetProductionHistoryReviewAsync(
        int spkId,
        string module = "dtf",
        int? entryJobId = null,
        CancellationToken cancellationToken = default)
    {
        var query = $"?module={Uri.EscapeDataString(module)}";
        if (entryJobId.HasValue)
        {
            query += $"&entry_job_id={entryJobId.Value}";
        }

        var response = await _http.GetAsync($"api/native/v1/production/history/spk/{spkId}{query}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProductionHistoryReviewResponse>(JsonOptions(), cancellationToken)
               ?? new ProductionHistoryReviewResponse();
    }

    /// <summary>
    /// Completes a strip's cetak with the number of runs done, sent as runs_done through POST to
    /// the complete route.
    /// </summary>
    public async Task CompleteStripCetakAsync(
        int stripId,
        int runsDone,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/production/strips/{stripId}/cetak/complete",
            new { runs_done = runsDone },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Saves cetak progress without completing it, by PATCH to the base strip route. partial
    /// defaults to true; for example, 4 runs gives {runs_done: 4, partial: true}.
    /// </summary>
    public async Task SaveStripCetakAsync(
        int stripId,
        int runsDone,
        bool partial = true,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/production/strips/{stripId}/cetak",
            new { runs_done = runsDone, partial },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Bodiless completion of the press stage for an spk, mirroring CompleteBordirMesinAsync on the
    /// press route.
    /// </summary>
    public async Task CompleteSpkPressAsync(int spkId, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync($"api/native/v1/production/spk/{spkId}/press/complete", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    
    /// <summary>
    /// Per-cell press save with the same body rule as SaveOrphanCetakAsync, returning the refreshed
    /// spk work view.
    /// </summary>
    public async Task<ProductionWorkResponse> SaveSpkPressCellAsync(
        int spkId,
        string size,
        string phase,
        decimal? done = null,
        bool markDone = false,
        CancellationToken cancellationToken = default)
    {
        // A true markDone sends mark_done and ignores done. Otherwise done is sent even when it is
        // null.
        object body = markDone
            ? new { size, phase, mark_done = true }
            : new { size, phase, done };

        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/production/spk/{spkId}/press",
            body,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProductionWorkResponse>(JsonOptions(), cancellationToken)
               ?? new ProductionWorkResponse();
    }

    /// <summary>
    /// Saves one size cell of the mesin stage, either by marking it done, adding an increment, or
    /// setting an absolute done value.
    /// </summary>
    public async Task<ProductionWorkResponse> SaveSpkMesinCellAsync(
        int spkId,
        string size,
        decimal? increment = null,
        decimal? done = null,
        bool markDone = false,
        CancellationToken cancellationToken = default)
    {
        // The precedence is markDone, then increment, then done, and only one of them is sent. For
        // example, increment 5 with done 10 sends {size, increment: 5}, and done is dropped. Both
        // null sends {size, done: null}.
        object body = markDone
            ? new { size, mark_done = true }
            : increment is not null
                ? new { size, increment }
                : new { size, done };

        var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/production/spk/{spkId}/mesin",
            body,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProductionWorkResponse>(JsonOptions(), cancellationToken)
               ?? new ProductionWorkResponse();
    }

    /// <summary>
    /// Replaces a strip's placements with PUT on the designer route. The model is wrapped as
    /// {placements: ...} rather than sent bare.
    /// </summary>
    public async Task SaveStripPlacementsAsync(
        int stripId,
        DtfStripPlacements placements,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PutAsJsonAsync(
            $"api/native/v1/designer/strips/{stripId}/placements",
            new { placements },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Wrapper that returns only the Items of the warehouse queue page.
    /// </summary>
    public async Task<List<LogisticsSaleItem>> GetWarehouseQueueAsync(CancellationToken cancellationToken = default)
    {
        var page = await GetWarehouseQueuePageAsync(cancellationToken);
        return page.Items;
    }

    /// <summary>
    /// Parses the queue response by hand to pull out the items plus two module flags, then packs
    /// them into a WarehouseQueuePage.
    /// </summary>
    public async Task<WarehouseQueuePage> GetWarehouseQueuePageAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/warehouse/queue", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions(), cancellationToken);
        var items = new List<LogisticsSaleItem>();
        // If items is absent, the list stays empty rather than null.
        if (json.TryGetProperty("items", out var itemsRaw))
        {
            items = JsonSerializer.Deserialize<List<LogisticsSaleItem>>(itemsRaw.GetRawText(), JsonOptions()) ?? new List<LogisticsSaleItem>();
        }

        // Each flag is true only when the property is present and is the JSON literal true. A
        // missing property, false, "true" as a string, or 1 all give false.
        var moduleEnabled = json.TryGetProperty("module_enabled", out var me) && me.ValueKind == JsonValueKind.True;
        var canToggle = json.TryGetProperty("can_toggle_module", out var ct) && ct.ValueKind == JsonValueKind.True;

        return new WarehouseQueuePage(items, moduleEnabled, canToggle);
    }

    public async Task<WarehouseDashboardResponse> GetWarehouseDashboardAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/native/v1/logistics/warehouse/dashboard", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseDashboardResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseDashboardResponse();
    }

    /// <summary>
    /// Lists warehouse marketplace orders filtered by optional search text and source.
    /// </summary>
    public async Task<WarehouseMarketplaceResponse> GetWarehouseMarketplaceAsync(
        string? search = null,
        string? source = null,
        CancellationToken cancellationToken = default)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            parts.Add("search=" + Uri.EscapeDataString(search.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            parts.Add("source=" + Uri.EscapeDataString(source.Trim()));
        }

        // When both filters are blank, no ? is added at all. For example, search " abc " with
        // source "x" gives ?search=abc&source=x after trimming and escaping.
        var query = parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
        var response = await _http.GetAsync("api/native/v1/logistics/warehouse/marketplace" + query, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMarketplaceResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMarketplaceResponse();
    }

    /// <summary>
    /// Asks the server to prepare one marketplace order, with a bodiless POST, and returns its
    /// prepare response.
    /// </summary>
    public async Task<WarehouseMarketplacePrepareResponse> PrepareWarehouseMarketplaceOrderAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync(
            $"api/native/v1/logistics/warehouse/marketplace/{orderId}/prepare",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WarehouseMarketplacePrepareResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMarketplacePrepareResponse();
    }



    /// <summary>
    /// Opens a packing proof for an order at the given stage. The returned DTO carries the proof
    /// that the later media, scan, complete and cancel calls take as proofId.
    /// </summary>
    public async Task<MarketplacePackingProofDto> StartMarketplacePackingProofAsync(
        int orderId,
        string stage,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/marketplace/orders/{orderId}/packing-proofs",
            new { stage },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplacePackingProofDto>(JsonOptions(), cancellationToken)
               ?? new MarketplacePackingProofDto();
    }

    /// <summary>
    /// Sends whichever media files exist as one multipart POST, plus optional notes, and returns
    /// the updated proof.
    /// </summary>
    public async Task<MarketplacePackingProofDto> UploadMarketplacePackingMediaAsync(
        int orderId,
        int proofId,
        string? webcamVideoPath = null,
        string? screenClipPath = null,
        string? photoPath = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();
        // The opened file streams are kept here so that the finally block can close them after the
        // request, whether or not it succeeds.
        var streams = new List<FileStream>();
        try
        {
            // Each file part is added only when its path is not blank and the file exists. A
            // missing file is skipped silently, and if nothing qualifies, the request is sent with
            // no parts.
            if (!string.IsNullOrWhiteSpace(webcamVideoPath) && File.Exists(webcamVideoPath))
            {
                var s = File.OpenRead(webcamVideoPath);
                streams.Add(s);
                var f = new StreamContent(s);
                f.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("video/mp4");
                content.Add(f, "webcam_video", Path.GetFileName(webcamVideoPath));
            }

            if (!string.IsNullOrWhiteSpace(screenClipPath) && File.Exists(screenClipPath))
            {
                var s = File.OpenRead(screenClipPath);
                streams.Add(s);
                var f = new StreamContent(s);
                // The extension is lower-cased before matching, so .JPG or .jpeg are sent as
                // image/jpeg and every other extension is sent as image/png.
                var ext = Path.GetExtension(screenClipPath).ToLowerInvariant();
                f.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                    ext is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png");
                content.Add(f, "screen_clip", Path.GetFileName(screenClipPath));
            }

            if (!string.IsNullOrWhiteSpace(photoPath) && File.Exists(photoPath))
            {
                var s = File.OpenRead(photoPath);
                streams.Add(s);
                var f = new StreamContent(s);
                // The photo is always labelled image/jpeg, whatever its extension.
                f.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
                content.Add(f, "photo", Path.GetFileName(photoPath));
            }

            // Notes go in as a plain text part only when they are not blank.
            if (!string.IsNullOrWhiteSpace(notes))
            {
                content.Add(new StringContent(notes), "notes");
            }

            var response = await _http.PostAsync(
                $"api/native/v1/marketplace/orders/{orderId}/packing-proofs/{proofId}/media",
                content,
                cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<MarketplacePackingProofDto>(JsonOptions(), cancellationToken)
                   ?? new MarketplacePackingProofDto();
        }
        finally
        {
            // Runs after the response has been read or after any exception, closing every opened
            // file handle.
            foreach (var s in streams)
            {
                await s.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Records one scanned barcode against an open proof and returns the proof as it now stands.
    /// </summary>
    public async Task<MarketplacePackingProofDto> RecordMarketplacePackingScanAsync(
        int orderId,
        int proofId,
        string barcode,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/marketplace/orders/{orderId}/packing-proofs/{proofId}/scan",
            new { barcode },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplacePackingProofDto>(JsonOptions(), cancellationToken)
               ?? new MarketplacePackingProofDto();
    }

    /// <summary>
    /// Finishes a proof. notes are sent even when null, as {notes: null}.
    /// </summary>
    public async Task<MarketplacePackingProofCompleteResponse> CompleteMarketplacePackingProofAsync(
        int orderId,
        int proofId,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            $"api/native/v1/marketplace/orders/{orderId}/packing-proofs/{proofId}/complete",
            new { notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MarketplacePackingProofCompleteResponse>(JsonOptions(), cancellationToken)
               ?? new MarketplacePackingProofCompleteResponse();
    }

    /// <summary>
    /// Marks the order's packing done at order level; no proof id is involved.
    /// </summary>
    public async Task MarkMarketplacePackingDoneAsync(
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync(
            $"api/native/v1/marketplace/orders/{orderId}/packing-done",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Cancels an open proof with a bodiless POST.
    /// </summary>
    public async Task CancelMarketplacePackingProofAsync(
        int orderId,
        int proofId,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsync(
            $"api/native/v1/marketplace/orders/{orderId}/packing-proofs/{proofId}/cancel",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Fetches the building map, either as layout only or in full.
    /// </summary>
    public async Task<WarehouseMapResponse> GetWarehouseMapBuildingAsync(
        bool layoutOnly = true,
        string purpose = "building",
        CancellationToken cancellationToken = default)
    {
        // purpose is normalized so that only the exact, case-sensitive value "display" passes
        // through. Anything else, including null or "Display", becomes "building".
        var safePurpose = purpose == "display"
            ? "display"
            : "building";
        // layoutOnly adds layout=1 ahead of purpose. For example, the defaults give
        // ?layout=1&purpose=building, and layoutOnly false gives ?purpose=building.
        var path = layoutOnly
            ? $"api/native/v1/warehouse-map/building?layout=1&purpose={safePurpose}"
            : $"api/native/v1/warehouse-map/building?purpose={safePurpose}";
        var response = await _http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<WarehouseMapResponse>(JsonOptions(), cancellationToken)
               ?? new WarehouseMapResponse();
    }
}
