/*
 * Talks to an attendance machine's SOAP-style web interface. Each command is built as an XML
 * element that carries the comm key and is posted as text/xml to /iWsService. The reply element is
 * cut out of the raw reply text, and its Row children are mapped to log or user records.
 * ConnectBestAsync tries port and key combinations with a cheap GetDate call before handing back a
 * client. The cut-out and parse helpers are static, so they can run on any reply text or element.
 */
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Baca mesin absensi Fingerspot lewat antarmuka web SOAP mesin (<c>POST /iWsService</c>,
/// perintah GetAttLog dan GetAllUserInfo dengan Comm Key). Alamat mesin datang dari Pengaturan Absensi.
/// </summary>
public sealed class FingerspotClient
{
    /// <summary>
    /// Either supplied by the caller or created here with the given timeout, 30 seconds by default;
    /// every command goes through it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Written into every request by BuildRequest; 0 is also a value ConnectBestAsync tries.
    /// </summary>
    private readonly int _comKey;

    public FingerspotClient(string host, int port, int comKey, HttpClient? http = null, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("IP mesin absensi belum diisi di Pengaturan Absensi.");
        }

        Host = host.Trim();
        // A non-positive port, for example 0 or -1, falls back to 80.
        Port = port > 0 ? port : 80;
        _comKey = comKey;
        _http = http ?? new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        Endpoint = new Uri($"http://{Host}:{Port}/iWsService");
    }

    public string Host { get; }
    public int Port { get; }
    public Uri Endpoint { get; }

    /// <summary>
    /// Coba port yang diisi dulu, lalu port web bawaan mesin (80), dengan Comm Key yang diisi lalu 0.
    /// Mengembalikan klien yang menjawab dan keterangan kombinasi yang dipakai.
    /// </summary>
    public static async Task<(FingerspotClient Client, string Via)> ConnectBestAsync(
        string host,
        int port,
        int comKey,
        CancellationToken cancellationToken = default)
    {
        // Order of tries: the given port, then 80 unless it was already given; for each port, the
        // given key, then 0. Port 4370 with key 123 tries 4370/123, 4370/0, 80/123, 80/0; port 80
        // with key 0 tries only 80/0.
        var ports = new List<int>();
        if (port > 0) ports.Add(port);
        if (!ports.Contains(80)) ports.Add(80);
        var keys = comKey != 0 ? new[] { comKey, 0 } : new[] { 0 };

        Exception? last = null;
        foreach (var p in ports)
        {
            foreach (var key in keys)
            {
                // The probe uses an 8-second timeout so dead combinations fail fast; the client
                // returned below is built fresh and gets the default 30-second timeout.
                var client = new FingerspotClient(host, p, key, timeout: TimeSpan.FromSeconds(8));
                try
                {
                    // GetDate is used only to see whether the machine answers; its reply is
                    // discarded.
                    await client.PostAsync(client.BuildRequest("GetDate", "<Arg></Arg>"), "GetDateResponse", cancellationToken);
                    return (new FingerspotClient(host, p, key), $"{host}:{p}, Comm Key {key}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // Cancellation by the caller propagates. Every other failure, including an
                    // HTTP timeout (which raises a cancellation exception while the caller's token
                    // is not cancelled), is kept and the next combination is tried.
                    last = ex;
                }
            }
        }

        // Only the last failure's message is reported, and it is attached as the inner exception.
        throw new InvalidOperationException(
            $"Mesin absensi di {host} tidak menjawab ({last?.Message ?? "tanpa jawaban"}).", last);
    }

    public async Task<IReadOnlyList<FingerspotAttLog>> GetAttLogAsync(CancellationToken cancellationToken = default)
    {
        // The PIN value "All" asks for the logs of every user.
        var body = BuildRequest("GetAttLog", "<Arg><PIN xsi:type=\"xsd:integer\">All</PIN></Arg>");
        var response = await PostAsync(body, "GetAttLogResponse", cancellationToken);
        return ParseAttLogs(response);
    }

    public async Task<IReadOnlyList<FingerspotUser>> GetAllUserInfoAsync(CancellationToken cancellationToken = default)
    {
        var body = BuildRequest("GetAllUserInfo", "<Arg></Arg>");
        var response = await PostAsync(body, "GetAllUserInfoResponse", cancellationToken);
        return ParseUsers(response);
    }

    /// <summary>
    /// Only the key is escaped; the arg XML is inserted as given.
    /// </summary>
    private string BuildRequest(string command, string arg) =>
        $"<{command}><ArgComKey xsi:type=\"xsd:integer\">{SecurityElement.Escape(_comKey.ToString())}</ArgComKey>{arg}</{command}>";

    private async Task<XElement> PostAsync(string body, string responseTag, CancellationToken cancellationToken)
    {
        using var content = new StringContent(body, Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
        using var response = await _http.PostAsync(Endpoint, content, cancellationToken);
        // A non-2xx status throws before the body is read.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        return ExtractResponse(text, responseTag);
    }

    /// <summary>Ambil elemen jawaban dari teks mesin (mesin kadang menaruh sampah sebelum/ sesudah XML).</summary>
    public static XElement ExtractResponse(string text, string responseTag)
    {
        // The match is case-insensitive: the first opening tag and the first closing tag. For
        // "junk<GetDateResponse>..</GetDateResponse>junk", the text from that '<' through the
        // closing '>' is kept. A missing tag, or a close that comes before the open, throws.
        var start = text.IndexOf("<" + responseTag, StringComparison.OrdinalIgnoreCase);
        var endTag = "</" + responseTag + ">";
        var end = text.IndexOf(endTag, StringComparison.OrdinalIgnoreCase);
        if (start < 0 || end < start)
        {
            throw new InvalidOperationException("Jawaban mesin absensi tidak dikenali.");
        }

        var xml = text.Substring(start, end + endTag.Length - start);
        // Throws an XmlException if the cut-out slice is not well-formed XML.
        return XElement.Parse(xml);
    }

    /// <summary>
    /// Only direct Row children are read. Rows without a PIN or DateTime are dropped, DateTime
    /// stays as text, and non-numeric numbers become 0.
    /// </summary>
    public static List<FingerspotAttLog> ParseAttLogs(XElement response) =>
        response.Elements("Row")
            .Select(row => new FingerspotAttLog
            {
                Pin = Value(row, "PIN"),
                DateTime = Value(row, "DateTime"),
                Verified = IntValue(row, "Verified"),
                Status = IntValue(row, "Status"),
                WorkCode = IntValue(row, "WorkCode"),
            })
            .Where(l => l.Pin.Length > 0 && l.DateTime.Length > 0)
            .ToList();

    public static List<FingerspotUser> ParseUsers(XElement response) =>
        response.Elements("Row")
            .Select(row => new FingerspotUser
            {
                Pin = Value(row, "PIN2") is { Length: > 0 } pin2 ? pin2 : Value(row, "PIN"),
                Name = Value(row, "Name"),
                Privilege = IntValue(row, "Privilege"),
                Card = Value(row, "Card") is { Length: > 0 } card && card != "0" ? card : null,
            })
            .Where(u => u.Pin.Length > 0)
            .ToList();

    /// <summary>
    /// A missing element reads as an empty string, and surrounding whitespace is trimmed.
    /// </summary>
    private static string Value(XElement row, string name) => (row.Element(name)?.Value ?? string.Empty).Trim();

    private static int IntValue(XElement row, string name) =>
        int.TryParse(Value(row, name), out var v) ? v : 0;
}
