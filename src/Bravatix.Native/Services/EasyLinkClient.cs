/*
 * Reads attendance data from the EasyLink service by posting form fields and parsing JSON replies.
 * Every call goes through PostAsync, and a reply counts as successful only when its "Result" field
 * is true. ReadPagesAsync repeats the same request and hands each row of "Data" to a callback
 * while the reply sets "IsSession" to true. The scan-log and user methods use the callback to
 * collect rows into lists. Rows without a PIN are skipped, and missing or non-numeric number
 * fields become 0.
 */
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Baca mesin Fingerspot lewat layanan EasyLink SDK (HTTP, <c>dev/info</c>, <c>scanlog/all/paging</c>,
/// <c>user/all/paging</c>, form <c>sn</c> + <c>limit</c>). Host, port dan SN dari Pengaturan Absensi.
/// </summary>
public sealed class EasyLinkClient
{
    private const int PageLimit = 100;
    /// <summary>
    /// Caps the paging loop at 1000 requests.
    /// </summary>
    private const int MaxPages = 1000;

    private readonly HttpClient _http;
    private readonly string _sn;

    /// <summary>
    /// Throws when the host is blank or the port is not positive. A null or blank SN is not
    /// rejected and becomes an empty string.
    /// </summary>
    public EasyLinkClient(string host, int port, string sn, HttpClient? http = null)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
        {
            throw new InvalidOperationException("Host / port EasyLink belum diisi di Pengaturan Absensi.");
        }

        _sn = sn?.Trim() ?? string.Empty;
        // Without an injected client, a new one is created with a 60-second timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        BaseUri = new Uri($"http://{host.Trim()}:{port}/");
    }

    public Uri BaseUri { get; }

    /// <summary>EasyLink jalan dan mesin dengan SN ini terhubung.</summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var doc = await PostAsync("dev/info", new Dictionary<string, string> { ["sn"] = _sn }, cancellationToken);
            // Returns false for network errors, timeouts, malformed JSON and a false Result. A
            // TaskCanceledException from the caller's token also returns false instead of
            // throwing.
            return IsResultOk(doc.RootElement);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<FingerspotAttLog>> GetAllScanLogsAsync(CancellationToken cancellationToken = default)
    {
        var logs = new List<FingerspotAttLog>();
        await ReadPagesAsync("scanlog/all/paging", row =>
        {
            var pin = Text(row, "PIN");
            var at = Text(row, "ScanDate");
            // Rows without a PIN or scan date are skipped.
            if (pin.Length == 0 || at.Length == 0) return;
            logs.Add(new FingerspotAttLog
            {
                Pin = pin,
                DateTime = FingerspotDatetime.TryParse(at, out var parsed) ? FingerspotDatetime.Format(parsed) : at,
                Verified = Int(row, "VerifyMode"),
                Status = Int(row, "IOMode"),
                WorkCode = Int(row, "WorkCode"),
            });
        }, cancellationToken);
        return logs;
    }

    public async Task<IReadOnlyList<FingerspotUser>> GetAllUsersAsync(CancellationToken cancellationToken = default)
    {
        var users = new List<FingerspotUser>();
        await ReadPagesAsync("user/all/paging", row =>
        {
            var pin = Text(row, "PIN");
            if (pin.Length == 0) return;
            var card = Text(row, "RFID");
            users.Add(new FingerspotUser
            {
                Pin = pin,
                Name = Text(row, "Name") is { Length: > 0 } name ? name : "PIN " + pin,
                Privilege = Int(row, "Privilege"),
                Card = card.Length == 0 || card == "0" ? null : card,
            });
        }, cancellationToken);
        return users;
    }

    private async Task ReadPagesAsync(string path, Action<JsonElement> onRow, CancellationToken cancellationToken)
    {
        for (var page = 0; page < MaxPages; page++)
        {
            // Every request sends the same form with no page number. Which page comes back next is
            // decided by the service.
            using var doc = await PostAsync(path, new Dictionary<string, string>
            {
                ["sn"] = _sn,
                ["limit"] = PageLimit.ToString(),
            }, cancellationToken);
            var root = doc.RootElement;
            if (!IsResultOk(root))
            {
                // Only a failure on the first page that carries a message throws. Later failures,
                // or failures without a message, end the loop and keep the rows already read.
                if (page == 0 && root.TryGetProperty("message", out var msg))
                {
                    throw new InvalidOperationException("EasyLink: " + msg.GetString());
                }

                return;
            }

            if (root.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in data.EnumerateArray())
                {
                    onRow(row);
                }
            }

            // Another page is requested only while IsSession is literally true.
            var more = root.TryGetProperty("IsSession", out var s) && s.ValueKind == JsonValueKind.True;
            if (!more)
            {
                return;
            }
        }
    }

    private async Task<JsonDocument> PostAsync(string path, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync(new Uri(BaseUri, path), content, cancellationToken);
        // A non-success HTTP status throws HttpRequestException. The returned JsonDocument must be
        // disposed by the caller.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    private static bool IsResultOk(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("Result", out var r)
        && r.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string values such as numbers use their raw JSON text. Values are trimmed, and a missing
    /// property gives an empty string.
    /// </summary>
    private static string Text(JsonElement row, string name) =>
        row.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ToString()).Trim()
            : string.Empty;

    private static int Int(JsonElement row, string name) =>
        int.TryParse(Text(row, name), out var v) ? v : 0;
}
