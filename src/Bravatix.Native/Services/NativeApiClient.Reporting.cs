/*
 * Provides team-performance reporting calls that share one optional filter query of from, to,
 * division and user_id. One method deserializes the JSON report; the other buffers an export in
 * memory, checks PDF output and writes it to disk. The obsolete CSV method only forwards to the
 * export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// Each filter is added only when set: dates as yyyy-MM-dd, division trimmed and escaped, and
    /// user_id only when positive. With userId 0 and every other filter null, the request goes to
    /// the bare route with no "?".
    /// </summary>
    public async Task<TeamPerformanceResponse> GetTeamPerformanceAsync(
        DateOnly? from = null,
        DateOnly? to = null,
        string? division = null,
        int? userId = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (from is { } fromDate)
        {
            query.Add($"from={fromDate:yyyy-MM-dd}");
        }

        if (to is { } toDate)
        {
            query.Add($"to={toDate:yyyy-MM-dd}");
        }

        if (!string.IsNullOrWhiteSpace(division))
        {
            query.Add("division=" + Uri.EscapeDataString(division.Trim()));
        }

        if (userId is > 0)
        {
            query.Add($"user_id={userId.Value}");
        }

        var url = "api/native/v1/admin/team-performance";
        if (query.Count > 0)
        {
            url += "?" + string.Join("&", query);
        }

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<TeamPerformanceResponse>(JsonOptions(), cancellationToken)
               ?? new TeamPerformanceResponse();
    }

    public async Task DownloadTeamPerformanceExportAsync(
        string filePath,
        DateOnly? from = null,
        DateOnly? to = null,
        string? division = null,
        int? userId = null,
        string format = "pdf",
        string mode = "full",
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (from is { } fromDate)
        {
            query.Add($"from={fromDate:yyyy-MM-dd}");
        }

        if (to is { } toDate)
        {
            query.Add($"to={toDate:yyyy-MM-dd}");
        }

        if (!string.IsNullOrWhiteSpace(division))
        {
            query.Add("division=" + Uri.EscapeDataString(division.Trim()));
        }

        if (userId is > 0)
        {
            query.Add($"user_id={userId.Value}");
        }

        // Blank format or mode falls back to "pdf" or "full"; other values are trimmed and
        // lower-cased, so " CSV " becomes "csv" and later skips the PDF check.
        format = string.IsNullOrWhiteSpace(format) ? "pdf" : format.Trim().ToLowerInvariant();
        mode = string.IsNullOrWhiteSpace(mode) ? "full" : mode.Trim().ToLowerInvariant();

        query.Add("format=" + Uri.EscapeDataString(format));
        query.Add("mode=" + Uri.EscapeDataString(mode));

        var url = $"api/native/v1/admin/team-performance/export?{string.Join("&", query)}";

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The whole export is held in memory before anything is written.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);

        // Only pdf exports are checked. Fewer than five bytes, or first two bytes other than "%P",
        // throws before any file is touched; other formats are saved unchecked.
        if (format == "pdf" && (bytes.Length < 5 || bytes[0] != (byte)'%' || bytes[1] != (byte)'P'))
        {
            throw new InvalidOperationException("Server tidak mengembalikan PDF yang valid.");
        }

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes directly to filePath and replaces any existing file, with no temporary file as in
        // DownloadPdfAsync.
        await File.WriteAllBytesAsync(filePath, bytes, cancellationToken);
    }

    /// <summary>
    /// Pins format to csv and mode to full.
    /// </summary>
    [Obsolete("Gunakan DownloadTeamPerformanceExportAsync")]
    public Task DownloadTeamPerformanceCsvAsync(
        string filePath,
        DateOnly? from = null,
        DateOnly? to = null,
        string? division = null,
        int? userId = null,
        CancellationToken cancellationToken = default)
        => DownloadTeamPerformanceExportAsync(filePath, from, to, division, userId, "csv", "full", cancellationToken);
}
