using System.Net.Http.Json;
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

public sealed partial class NativeApiClient
{
    /// <summary>
    /// Minta persetujuan admin untuk aksi kasir (mis. diskon manual di atas batas).
    /// Server menunggu admin menekan setuju di layar kasir / aplikasinya; hasil ditolak
    /// atau gagal dikembalikan sebagai <see cref="PosAdminGrantResult.Ok"/> = false beserta pesannya.
    /// </summary>
    public async Task<PosAdminGrantResult> EnsureAuthenticatedAdminAsync(
        string message,
        string? code = null,
        string? deviceId = null,
        bool ownerOnly = false,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/native/v1/pos/admin-grant", new
        {
            message,
            code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
            device_id = deviceId,
            owner_only = ownerOnly,
        }, cancellationToken);

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        PosAdminGrantResult? data = null;
        try
        {
            data = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<PosAdminGrantResult>(body, JsonOptions());
        }
        catch (JsonException)
        {
        }

        data ??= new PosAdminGrantResult();
        if (!response.IsSuccessStatusCode)
        {
            data.Ok = false;
            data.Error ??= string.IsNullOrWhiteSpace(data.Message) ? "Persetujuan admin ditolak." : data.Message;
        }

        return data;
    }
}
