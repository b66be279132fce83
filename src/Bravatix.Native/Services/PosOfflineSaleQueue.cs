/*
 * Stores cashier sales that could not be sent as one JSON file each in AppData, named after the
 * sale's local id, and later replays them. Enqueue fixes the checkout id, cashier id and served-at
 * time on the request before writing, so each replay sends the same id. FlushAsync lists pending
 * files in file-name order, fills any missing fields again, calls the supplied checkout delegate
 * and deletes a file only after that call returns. File access shares the Gate lock, while
 * FlushLock lets only one flush run at a time.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>
/// Request is the payload sent on replay; FlushAsync also reads LocalId, CreatedAt and
/// CashierUserId from the entry.
/// </summary>
public sealed class QueuedOfflineSale
{
    public string LocalId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public decimal Total { get; set; }
    public string? CustomerName { get; set; }
    public string? CashierName { get; set; }
    public int? CashierUserId { get; set; }
    public PosCheckoutRequest Request { get; set; } = new();
}

/// <summary>
/// Antrian penjualan kasir bila HTTPS tidak terjangkau — disimpan di AppData pengguna,
/// otomatis terkirim ke server begitu jaringan kembali.
/// </summary>
public static class PosOfflineSaleQueue
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static readonly object Gate = new();
    /// <summary>
    /// Separate from Gate because FlushAsync awaits network calls, and await is not allowed inside
    /// a lock block.
    /// </summary>
    private static readonly SemaphoreSlim FlushLock = new(1, 1);

    private static string Dir()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BravatixNative",
            "pos-offline-sales");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Counts every *.json file, including ones ListPending skips because they fail to parse.
    /// </summary>
    public static int PendingCount
    {
        get
        {
            lock (Gate)
                return Directory.Exists(Dir()) ? Directory.GetFiles(Dir(), "*.json").Length : 0;
        }
    }

    public static string? LastFlushSummary { get; private set; }

    public static QueuedOfflineSale Enqueue(PosCheckoutRequest request, decimal total, string? customerName, string? cashierName, int? cashierUserId = null)
    {
        // A caller-supplied id is reused trimmed; otherwise "OFF-" plus local date and time plus
        // six uppercase hex characters from a new Guid.
        var localId = string.IsNullOrWhiteSpace(request.ClientCheckoutId)
            ? "OFF-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()
            : request.ClientCheckoutId.Trim();

        request.ClientCheckoutId = localId;
        if (cashierUserId is > 0)
            request.CashierUserId = cashierUserId;

        var now = DateTimeOffset.Now;
        // Filled only when empty, at a fixed UTC+7 offset, so the string ends in "+07:00".
        if (string.IsNullOrWhiteSpace(request.ServedAt))
            request.ServedAt = now.ToOffset(TimeSpan.FromHours(7)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        var entry = new QueuedOfflineSale
        {
            LocalId = localId,
            CreatedAt = now,
            Total = total,
            CustomerName = customerName,
            CashierName = cashierName,
            CashierUserId = cashierUserId is > 0 ? cashierUserId : request.CashierUserId,
            Request = request,
        };

        var path = Path.Combine(Dir(), SanitizeFileName(localId) + ".json");
        lock (Gate)
        {
            // An existing file for this id is kept untouched; the returned entry reflects this
            // call, not the stored one.
            if (File.Exists(path))
                return entry;

            File.WriteAllText(path, JsonSerializer.Serialize(entry, JsonOpts));
        }
        return entry;
    }

    public static IReadOnlyList<QueuedOfflineSale> ListPending()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Dir())) return Array.Empty<QueuedOfflineSale>();
            var list = new List<QueuedOfflineSale>();
            // Generated ids start with a date and time stamp, so those files sort oldest first;
            // caller-supplied ids sort by their own text.
            foreach (var f in Directory.GetFiles(Dir(), "*.json").OrderBy(f => f))
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<QueuedOfflineSale>(File.ReadAllText(f), JsonOpts);
                    // Entries without a Request are skipped but their files stay on disk.
                    if (entry?.Request is not null) list.Add(entry);
                }
                catch
                {
                    // file rusak — abaikan
                }
            }
            return list;
        }
    }

    public static void Remove(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId)) return;
        var path = Path.Combine(Dir(), SanitizeFileName(localId) + ".json");
        lock (Gate)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>Kirim semua transaksi antrian. Mengembalikan (berhasil, gagal).</summary>
    public static async Task<(int Ok, int Fail)> FlushAsync(
        Func<PosCheckoutRequest, CancellationToken, Task> checkoutAsync,
        CancellationToken cancellationToken = default)
    {
        // If a flush is already running, this call waits for it to end, then returns (0, 0)
        // without sending again.
        if (!await FlushLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            await FlushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            FlushLock.Release();
            return (0, 0);
        }

        try
        {
        var pending = ListPending();
        var ok = 0;
        var fail = 0;
        var failNotes = new List<string>();

        foreach (var entry in pending)
        {
            // Cancellation leaves the loop by exception; sales already sent are already removed,
            // and LastFlushSummary keeps its old value.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                entry.Request.ClientCheckoutId = string.IsNullOrWhiteSpace(entry.Request.ClientCheckoutId)
                    ? entry.LocalId
                    : entry.Request.ClientCheckoutId.Trim();

                if (entry.Request.CashierUserId is null or <= 0 && entry.CashierUserId is > 0)
                    entry.Request.CashierUserId = entry.CashierUserId;

                if (string.IsNullOrWhiteSpace(entry.Request.ServedAt))
                    entry.Request.ServedAt = entry.CreatedAt.ToOffset(TimeSpan.FromHours(7)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

                var notes = entry.Request.Notes ?? "";
                // The Contains check stops the "Offline PC" marker from being added twice to the
                // same request.
                if (!notes.Contains(entry.LocalId, StringComparison.OrdinalIgnoreCase))
                    entry.Request.Notes = string.IsNullOrWhiteSpace(notes) ? $"Offline PC: {entry.LocalId}" : $"{notes} | Offline PC: {entry.LocalId}";

                await checkoutAsync(entry.Request, cancellationToken).ConfigureAwait(false);
                // The file is deleted only after checkoutAsync returns without throwing; failed
                // sales stay for the next flush.
                Remove(entry.LocalId);
                ok++;
            }
            catch (Exception ex)
            {
                fail++;
                // Network failures are shortened to "jaringan"; other messages are cut to 80
                // characters plus an ellipsis.
                var note = NetworkErrors.LooksLikeNetworkFailure(ex) ? "jaringan" : ex.Message?.Trim() ?? "gagal";
                if (note.Length > 80) note = note[..80] + "…";
                failNotes.Add($"{entry.LocalId}: {note}");
            }
        }

        // Null when nothing was sent and nothing failed; with failures, at most three notes are
        // shown, e.g. "2 terkirim, 1 gagal. OFF-…: jaringan".
        LastFlushSummary = fail == 0
            ? ok > 0 ? $"{ok} transaksi terkirim." : null
            : $"{ok} terkirim, {fail} gagal. {string.Join(", ", failNotes.Take(3))}";

        return (ok, fail);
        }
        finally
        {
            FlushLock.Release();
        }
    }

    /// <summary>
    /// Unlike the catalog cache's Sanitize, the name is not truncated.
    /// </summary>
    private static string SanitizeFileName(string localId)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            localId = localId.Replace(c, '_');
        return localId;
    }
}
