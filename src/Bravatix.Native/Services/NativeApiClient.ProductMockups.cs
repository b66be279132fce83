/*
 * Provides two helpers: a product-mockup search that adds a trimmed, escaped q only for a
 * non-blank query, and a raw byte download that reports failure as null instead of going through
 * EnsureSuccessAsync.
 */
using System;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    public async Task<ProductMockupListResponse> SearchProductMockupsAsync(string? query, CancellationToken cancellationToken = default)
    {
        var url = "api/native/v1/admin/product-mockups";
        if (!string.IsNullOrWhiteSpace(query))
        {
            url += "?q=" + Uri.EscapeDataString(query.Trim());
        }

        var response = await _http.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ProductMockupListResponse>(JsonOptions(), cancellationToken)
               ?? new ProductMockupListResponse();
    }

    /// <summary>
    /// Returns null for a blank url or any non-success status without reading the body. The using
    /// disposes the response once the bytes are read.
    /// </summary>
    public async Task<byte[]?> DownloadBytesAsync(string url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        using var response = await _http.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }
}
