/*
 * Wraps the native v1 HTTP endpoints for designer strips, designer jobs, SPK records and one
 * production job route. Each method builds a relative route from integer ids and, where a segment
 * is a string id, an escaped copy of it. It sends the request through the shared _http client and
 * awaits EnsureSuccessAsync on the response before reading any body. Request bodies are multipart
 * file uploads, JSON from anonymous objects or dictionaries, or nothing at all. Downloads stream
 * the response body into a local file only after that check, and JSON replies are read with
 * JsonOptions().
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// Deletes the link between an SPK and a strip and returns the updated strip detail.
    /// ReadFromJsonAsync yields null when the body is the JSON literal null, so an empty
    /// DtfStripDetailResponse is returned then instead of null.
    /// </summary>
    public async Task<DtfStripDetailResponse> RemoveSpkFromStripAsync(int stripId, int spkId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.DeleteAsync($"api/native/v1/designer/strips/{stripId}/spks/{spkId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DtfStripDetailResponse>(JsonOptions(), cancellationToken)
               ?? new DtfStripDetailResponse();
    }

    /// <summary>
    /// Sends the file at filePath as the multipart part "file", using the bare file name without
    /// its directory as the part's file name. The local stream is declared before the content, so
    /// the stream is disposed last.
    /// </summary>
    public async Task UploadStripLayoutFileAsync(int stripId, string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        using var response = await _http.PostAsync($"api/native/v1/designer/strips/{stripId}/layout-file", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Writes the strip's jobs archive to savePath, overwriting any file already there. The target
    /// file is opened only after EnsureSuccessAsync has been awaited.
    /// </summary>
    public async Task DownloadStripJobsZipAsync(int stripId, string savePath, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync($"api/native/v1/designer/strips/{stripId}/jobs-zip", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        await using var fs = File.Create(savePath);
        await response.Content.CopyToAsync(fs, cancellationToken);
    }

    /// <summary>
    /// Downloads a job's design file and returns the path actually written. That path can differ
    /// from savePath when the server supplies a file extension.
    /// </summary>
    public async Task<string> DownloadDesignerJobFileAsync(int jobId, string savePath, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync($"api/native/v1/designer/jobs/{jobId}/design-file", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // FileNameStar is the extended, encoded form of the file name and is preferred. The plain
        // FileName is used only when FileNameStar is null, and its surrounding quotes are trimmed
        // first.
        var cd = response.Content.Headers.ContentDisposition?.FileNameStar
                 ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        if (!string.IsNullOrWhiteSpace(cd))
        {
            // The server extension is added only when savePath has none. For example, savePath
            // "out\job7" with a header name "logo.ai" becomes "out\job7.ai", while "out\job7.png"
            // stays unchanged. If neither name is present, savePath is used as given.
            var ext = Path.GetExtension(cd);
            if (!string.IsNullOrWhiteSpace(ext) && string.IsNullOrWhiteSpace(Path.GetExtension(savePath)))
                savePath += ext;
        }
        await using var fs = File.Create(savePath);
        await response.Content.CopyToAsync(fs, cancellationToken);
        return savePath;
    }

    public async Task ExportStripLayoutPngAsync(int stripId, string filePath, string? fileName = null, CancellationToken cancellationToken = default)
    {
        // Reads the whole file into memory and forwards it to the byte overload. When no fileName
        // is given, the local file's name is sent in its place.
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        await ExportStripLayoutPngBytesAsync(stripId, bytes, fileName ?? Path.GetFileName(filePath), cancellationToken);
    }

    public async Task ExportStripLayoutPngBytesAsync(int stripId, byte[] pngBytes, string? fileName = null, CancellationToken cancellationToken = default)
    {
        // The image travels inside a JSON field as a data URL, not as multipart. Base64 grows the
        // size by four thirds: 3,000 PNG bytes become 4,000 characters after the prefix. The bytes
        // are not checked to be PNG, so the "image/png" label is always sent. A null fileName is
        // still written into the JSON as file_name.
        var dataUrl = "data:image/png;base64," + Convert.ToBase64String(pngBytes);
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/designer/strips/{stripId}/layout-export",
            new { file_data = dataUrl, file_name = fileName },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DownloadDesignerStripLayoutAsync(int stripId, string savePath, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync($"api/native/v1/designer/strips/{stripId}/layout-file", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the other download methods, this one first creates any missing parent folders of
        // savePath. File.Create then overwrites an existing file at that path.
        Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);
        await using var fs = File.Create(savePath);
        await response.Content.CopyToAsync(fs, cancellationToken);
    }

    public async Task CompleteDtfStripAsync(int stripId, object? payload = null, CancellationToken cancellationToken = default)
    {
        // A null payload is replaced by an empty anonymous object, so the request body is always a
        // JSON object, "{}" at minimum.
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/designer/strips/{stripId}/complete",
            payload ?? new { },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DiscardDtfStripAsync(int stripId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.DeleteAsync(
            $"api/native/v1/designer/strips/{stripId}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DtfStripDetailResponse> QueueDtfStripAsync(int stripId, CancellationToken cancellationToken = default)
    {
        // The POST carries no content. The returned detail falls back to an empty instance when
        // the body deserializes to null.
        using var response = await _http.PostAsync(
            $"api/native/v1/designer/strips/{stripId}/queue",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DtfStripDetailResponse>(JsonOptions(), cancellationToken)
               ?? new DtfStripDetailResponse();
    }

    public async Task UpdateSpkSpecialNotesAsync(int spkId, IEnumerable<object> notes, CancellationToken cancellationToken = default)
    {
        // The notes are wrapped in an object, so the body has the form {"notes": [...]}, not a
        // bare array. Each element is serialized by its own shape.
        using var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/spk/{spkId}/special-notes",
            new { notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task CreateSpkMockupAsync(int spkId, string name, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/mockups",
            new { name },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task CopySpkMockupAsync(int spkId, int mockupId, CancellationToken cancellationToken = default)
    {
        // Posts with no body; only the two ids in the route select what is copied.
        using var response = await _http.PostAsync(
            $"api/native/v1/spk/{spkId}/mockups/{mockupId}/copy",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UploadSpkMockupImageAsync(int spkId, int mockupId, string filePath, CancellationToken cancellationToken = default)
    {
        // Same multipart shape as the other uploads: a single "file" part named after the local
        // file.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        using var response = await _http.PostAsync(
            $"api/native/v1/spk/{spkId}/mockups/{mockupId}/image",
            content,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// A missing, empty or whitespace-only approvalToken sends a plain DELETE with no body.
    /// Otherwise an explicit HttpRequestMessage is built, because DeleteAsync has no parameter for
    /// request content. The token then travels as JSON under approval_token.
    /// </summary>
    public async Task DeleteSpkAsync(int spkId, string? approvalToken = null, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        if (string.IsNullOrWhiteSpace(approvalToken))
        {
            response = await _http.DeleteAsync($"api/native/v1/spk/{spkId}", cancellationToken);
        }
        else
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/native/v1/spk/{spkId}")
            {
                Content = JsonContent.Create(new { approval_token = approvalToken }),
            };
            response = await _http.SendAsync(request, cancellationToken);
        }

        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteSpkMockupAsync(int spkId, int mockupId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.DeleteAsync(
            $"api/native/v1/spk/{spkId}/mockups/{mockupId}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateSpkJobNameRosterAsync(int spkId, int jobId, IEnumerable<NameRosterRow> rows, CancellationToken cancellationToken = default)
    {
        // The rows are sent under the key "rows" with PATCH. Each NameRosterRow is serialized by
        // its own shape.
        using var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/name-roster",
            new { rows },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UploadSpkNameRosterFileAsync(int spkId, int jobId, string rowId, string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        // rowId is a string, so it is escaped before it goes into the route. A value containing
        // "/" or spaces then stays one path segment. The integer ids need no escaping.
        using var response = await _http.PostAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/name-roster/{Uri.EscapeDataString(rowId)}/file",
            content,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Builds a multipart request with required "kind" and "notes" text parts, an optional trimmed
    /// "customer_name", and an optional file. It returns the server's message text.
    /// </summary>
    public async Task<string> RequestSpkNameRosterDesignerFileAsync(int spkId, int jobId, string rowId, string kind, string notes,
        string? filePath = null, string? customerName = null, CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(kind), "kind");
        content.Add(new StringContent(notes), "notes");
        // A blank or whitespace customerName adds no part at all, rather than an empty one. A name
        // like " Ana " is sent as "Ana".
        if (!string.IsNullOrWhiteSpace(customerName))
            content.Add(new StringContent(customerName.Trim()), "customer_name");
        // The stream is optional, so it is held outside the try and disposed in finally instead of
        // with a using declaration. This covers success, failure and cancellation of the request.
        Stream? stream = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                stream = File.OpenRead(filePath);
                content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
            }

            using var response = await _http.PostAsync(
                $"api/native/v1/spk/{spkId}/jobs/{jobId}/name-roster/{Uri.EscapeDataString(rowId)}/minta-file",
                content,
                cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            var result = await response.Content.ReadFromJsonAsync<SpkMintaFileResponse>(JsonOptions(), cancellationToken);
            // When the reply deserializes to null or has no Message, a fixed local text is
            // returned instead.
            return result?.Message ?? "Permintaan minta file nama dikirim.";
        }
        finally
        {
            if (stream != null)
                await stream.DisposeAsync();
        }
    }

    public async Task UpdateSpkJobNotesAsync(int spkId, int jobId, string? notes, CancellationToken cancellationToken = default)
    {
        // A null notes value is still sent, as {"notes": null}.
        using var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/notes",
            new { notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<SpkDetail> UpdateSpkStudioJasaMarkAsync(
        int spkId,
        int jobId,
        string mark,
        string? color = null,
        string? font = null,
        string? text = null,
        string? subtitle = null,
        bool? bold = null,
        bool? italic = null,
        string? align = null,
        IEnumerable<NamaPreviewLine>? lines = null,
        string? pngBase64 = null,
        CancellationToken cancellationToken = default)
    {
        // A dictionary is used so that every listed key is always present in the JSON. Null
        // arguments are therefore sent as explicit nulls, not left out.
        var payload = new Dictionary<string, object?>
        {
            ["mark"] = mark,
            ["color"] = color,
            ["font"] = font,
            ["text"] = text,
            ["subtitle"] = subtitle,
            ["bold"] = bold,
            ["italic"] = italic,
            ["align"] = align,
            ["png_base64"] = pngBase64,
        };
        // "lines" is the one key that is left out when its argument is null. Materializing with
        // ToList enumerates the sequence once, before the request is sent.
        if (lines != null)
            payload["lines"] = lines.ToList();

        using var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/studio-mark",
            payload,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<SpkDetailResponse>(JsonOptions(), cancellationToken);
        // Unlike the other JSON readers here, a missing body or a missing Spk throws
        // InvalidOperationException instead of returning an empty default.
        return result?.Spk ?? throw new InvalidOperationException("Respons studio-mark kosong.");
    }

    public async Task<SpkCatalogResponse> GetSpkCatalogAsync(int spkId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync($"api/native/v1/spk/{spkId}/catalog", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Falls back to an empty SpkCatalogResponse when the body deserializes to null.
        return await response.Content.ReadFromJsonAsync<SpkCatalogResponse>(JsonOptions(), cancellationToken)
               ?? new SpkCatalogResponse();
    }

    public async Task AddSpkCatalogMockupsAsync(int spkId, int jobId, IEnumerable<string> mockupZones, CancellationToken cancellationToken = default)
    {
        // The zone strings are sent as the mockup_zones array; an empty sequence sends [].
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/catalog-mockups",
            new { mockup_zones = mockupZones },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task AddSpkJobsFromCatalogAsync(int spkId, IEnumerable<object> rows, IEnumerable<string>? mockupZones = null, CancellationToken cancellationToken = default)
    {
        // A null mockupZones becomes an empty array, so mockup_zones is never null in the body.
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/from-catalog",
            new { rows, mockup_zones = mockupZones ?? Array.Empty<string>() },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteSpkJobAsync(int spkId, int jobId, CancellationToken cancellationToken = default)
    {
        using var response = await _http.DeleteAsync($"api/native/v1/spk/{spkId}/jobs/{jobId}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<string> RequestSpkDesignerFileAsync(int spkId, int jobId, string kind, string notes,
        string? filePath = null, string? customerName = null, CancellationToken cancellationToken = default)
    {
        // Same request shape and flow as RequestSpkNameRosterDesignerFileAsync, but aimed at the
        // job itself rather than at a name-roster row. It uses a different fallback message.
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(kind), "kind");
        content.Add(new StringContent(notes), "notes");
        if (!string.IsNullOrWhiteSpace(customerName))
            content.Add(new StringContent(customerName.Trim()), "customer_name");
        // The optional stream is disposed in finally, whether the upload succeeds or fails.
        Stream? stream = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                stream = File.OpenRead(filePath);
                content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
            }

            using var response = await _http.PostAsync($"api/native/v1/spk/{spkId}/jobs/{jobId}/minta-file", content, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            var result = await response.Content.ReadFromJsonAsync<SpkMintaFileResponse>(JsonOptions(), cancellationToken);
            return result?.Message ?? "Permintaan minta file dikirim.";
        }
        finally
        {
            if (stream != null)
                await stream.DisposeAsync();
        }
    }

    public async Task ConfirmSpkSalesLogoAsync(int spkId, int jobId, CancellationToken cancellationToken = default)
    {
        // Posts with no body; the route alone identifies the logo being confirmed.
        using var response = await _http.PostAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/confirm-logo",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<SpkEditLayoutSaveResponse> SaveSpkEditLayoutAsync(int spkId, IEnumerable<SpkEditLayoutCard> cards, CancellationToken cancellationToken = default)
    {
        // Sends all cards under "cards" with PUT. An empty response body yields an empty
        // SpkEditLayoutSaveResponse.
        using var response = await _http.PutAsJsonAsync(
            $"api/native/v1/spk/{spkId}/edit-layout",
            new { cards = cards },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SpkEditLayoutSaveResponse>(JsonOptions(), cancellationToken)
               ?? new SpkEditLayoutSaveResponse();
    }

    public async Task<SpkEditLayoutSaveResponse> ResetSpkEditLayoutAsync(int spkId, CancellationToken cancellationToken = default)
    {
        // Posts with no body and reads back the same response type as SaveSpkEditLayoutAsync, with
        // the same empty fallback.
        using var response = await _http.PostAsync(
            $"api/native/v1/spk/{spkId}/edit-layout/reset",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SpkEditLayoutSaveResponse>(JsonOptions(), cancellationToken)
               ?? new SpkEditLayoutSaveResponse();
    }

    public async Task RequestSpkSalesLogoRevisionAsync(int spkId, int jobId, string notes, CancellationToken cancellationToken = default)
    {
        // The revision notes go in the JSON body under "notes".
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/revise-logo",
            new { notes },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UnlockSpkStudioAsync(int spkId, string token, CancellationToken cancellationToken = default)
    {
        // The token is sent in the JSON body under "token", not in a header.
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/unlock",
            new { token },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task RelockSpkStudioAsync(int spkId, CancellationToken cancellationToken = default)
    {
        // Posts with no body; only spkId selects the record.
        using var response = await _http.PostAsync($"api/native/v1/spk/{spkId}/relock", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Uploads an image and returns the url and name from the reply. It reads them from a raw
    /// JsonDocument rather than a model type.
    /// </summary>
    public async Task<(string Url, string Name)> UploadCanvasImageAsync(int spkId, string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        using var response = await _http.PostAsync($"api/native/v1/spk/{spkId}/canvas-images", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = doc.RootElement;
        // A missing property, or one holding JSON null, gives "". GetString throws
        // InvalidOperationException if the property holds a number, object or other non-string
        // value.
        var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
        var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        return (url, name);
    }

    public async Task UploadSpkJobProductionFileAsync(int spkId, int jobId, string filePath, CancellationToken cancellationToken = default)
    {
        // Same single-part multipart upload as the other file methods, aimed at the job's
        // production-file route.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        using var response = await _http.PostAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/production-file",
            content,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Shortcut that uploads a result file with no label, notes or file_id parts.
    /// </summary>
    public Task UploadDesignerProductionFileAsync(int jobId, string filePath, CancellationToken cancellationToken = default)
        => UploadDesignerResultFileAsync(jobId, filePath, null, null, null, cancellationToken);

    /// <summary>
    /// Only "file" is always sent. label, notes and file_id become parts only when non-blank, so
    /// whitespace-only values are dropped.
    /// </summary>
    public async Task UploadDesignerResultFileAsync(int jobId, string filePath, string? label = null, string? notes = null,
        string? fileId = null, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        if (!string.IsNullOrWhiteSpace(label))
            content.Add(new StringContent(label), "label");
        if (!string.IsNullOrWhiteSpace(notes))
            content.Add(new StringContent(notes), "notes");
        if (!string.IsNullOrWhiteSpace(fileId))
            content.Add(new StringContent(fileId), "file_id");
        using var response = await _http.PostAsync(
            $"api/native/v1/designer/jobs/{jobId}/result-files",
            content,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateDesignerResultFileMetaAsync(int jobId, string fileId, string? label, string? notes, CancellationToken cancellationToken = default)
    {
        // Here null means "leave the key out", while an empty string is still sent. For example,
        // label "" with notes null gives {"label": ""}. If both are null, the body is {}.
        var payload = new Dictionary<string, string?>();
        if (label != null)
            payload["label"] = label;
        if (notes != null)
            payload["notes"] = notes;
        using var response = await _http.PatchAsJsonAsync(
            $"api/native/v1/designer/jobs/{jobId}/result-files/{Uri.EscapeDataString(fileId)}",
            payload,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DeleteDesignerResultFileAsync(int jobId, string fileId, CancellationToken cancellationToken = default)
    {
        // Escapes fileId for the same reason as the update call.
        using var response = await _http.DeleteAsync(
            $"api/native/v1/designer/jobs/{jobId}/result-files/{Uri.EscapeDataString(fileId)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task AssignSpkNameRosterFileAsync(int spkId, int jobId, string rowId, int sourceJobId, string fileId, CancellationToken cancellationToken = default)
    {
        // Sends the source job id and file id as JSON. rowId is escaped into the route.
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/name-roster/{Uri.EscapeDataString(rowId)}/assign-file",
            new { source_job_id = sourceJobId, file_id = fileId },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SetSpkJobMockupPreviewAsync(int spkId, int jobId, string mode, string? fileId = null, CancellationToken cancellationToken = default)
    {
        // mode is always sent. A null fileId is written as "file_id": null.
        using var response = await _http.PostAsJsonAsync(
            $"api/native/v1/spk/{spkId}/jobs/{jobId}/mockup-preview",
            new { mode, file_id = fileId },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task CompleteOrphanCetakAsync(int jobId, CancellationToken cancellationToken = default)
    {
        // Uses the production route prefix rather than the designer or SPK ones, and posts with no
        // body.
        using var response = await _http.PostAsync(
            $"api/native/v1/production/jobs/{jobId}/cetak/complete",
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
