/*
 * Picks a garment size chart (sizes with chest and length in centimetres) by matching keywords
 * against supplier or product-name text. Server DTOs go through FromDto and are stored with their
 * keywords by ReplaceRemoteChartsFromDto. Active returns that remote set when it has entries and
 * the four built-in charts otherwise, so a null or empty server reply falls back to the built-ins.
 * Callers check NeedsRefresh and call Resolve, and Gate guards the remote list and its timestamp.
 */
namespace Bravatix.Native.Services;

/// <summary>
/// Size chart lengan-melintang ala PDF Bravatix. Remote charts from the server take
/// precedence; falls back to built-in order ladders for 607, ellanor, abdul, mars.
/// </summary>
internal static class ProductSizeCharts
{
    /// <summary>
    /// Lets the list and its timestamp be swapped and read together under one lock.
    /// </summary>
    private static readonly object Gate = new();
    private static DateTime _remoteFetchedUtc = DateTime.MinValue;
    private static readonly TimeSpan RemoteTtl = TimeSpan.FromMinutes(10);

    /// <summary>Replaces remote list with charts built from the given DTOs.</summary>
    public static void ReplaceRemoteChartsFromDto(
        IEnumerable<Models.PosSizeChartDto>? dtos)
    {
        var list = new List<StoredChart>();
        if (dtos != null)
        {
            foreach (var dto in dtos)
            {
                var chart = FromDto(dto);
                if (chart == null) continue;
                var kws = dto.MatchKeywords
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Select(k => k.Trim().ToLowerInvariant())
                    .Distinct()
                    .ToList();
                // A chart sent without usable keywords still matches on its own key, e.g. key
                // "Mars" gives the keyword "mars".
                if (kws.Count == 0)
                    kws.Add(chart.SupplierKey.ToLowerInvariant());
                list.Add(new StoredChart(chart, kws));
            }
        }

        lock (Gate)
        {
            _remote = list;
            _remoteFetchedUtc = DateTime.UtcNow;
        }
    }

    public static Chart? FromDto(Models.PosSizeChartDto dto)
    {
        if (dto == null || dto.Rows.Count == 0) return null;
        var rows = dto.Rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Size))
            .Select(r => new Row(DisplaySizeLabel(r.Size), r.ChestCm, r.LengthCm))
            .ToList();
        if (rows.Count == 0) return null;

        // Key falls back to the name and the name to the key, so either field alone identifies the
        // chart.
        var key = string.IsNullOrWhiteSpace(dto.Key) ? dto.Name : dto.Key;
        var name = string.IsNullOrWhiteSpace(dto.Name) ? key : dto.Name;
        return new Chart(key.Trim(), name.Trim(), rows);
    }

    /// <summary>
    /// True before the first replace and again once more than ten minutes have passed since the
    /// last one, even if that replace stored an empty list.
    /// </summary>
    public static bool NeedsRefresh
    {
        get
        {
            lock (Gate)
                return _remote == null
                    || DateTime.UtcNow - _remoteFetchedUtc > RemoteTtl;
        }
    }

    public sealed record Row(string Size, int ChestCm, int LengthCm);

    public sealed record Chart(string SupplierKey, string DisplayName,
        IReadOnlyList<Row> Rows);

    private sealed record StoredChart(Chart Chart, IReadOnlyList<string> Keywords);

    private static StoredChart Store(string key, string name, string[] keywords, Row[] rows) =>
        new(new Chart(key, name, rows), keywords);

    private static readonly StoredChart[] Builtin =
    [
        Store("607", "607", ["607"],
        [
            new("S", 97, 70), new("M", 102, 72), new("L", 107, 74), new("XL", 112, 76),
            new("XXL", 117, 78), new("3XL", 122, 80), new("4XL", 127, 82), new("5XL", 132, 84),
        ]),
        Store("ellanor", "Ellanor", ["ellanor"],
        [
            new("S", 96, 68), new("M", 100, 70), new("L", 104, 72), new("XL", 108, 74),
            new("XXL", 112, 76), new("3XL", 116, 78), new("4XL", 120, 80), new("5XL", 124, 82),
        ]),
        Store("abdul", "Abdul", ["abdul"],
        [
            new("S", 99, 68), new("M", 103, 70), new("L", 107, 72), new("XL", 111, 74),
            new("XXL", 115, 76), new("3XL", 119, 78), new("4XL", 123, 80), new("5XL", 127, 82),
        ]),
        Store("mars", "Mars", ["mars"],
        [
            new("S", 99, 68), new("M", 103, 70), new("L", 107, 72), new("XL", 111, 74),
            new("XXL", 115, 76), new("4XL", 119, 78), new("5XL", 123, 80), new("6XL", 127, 82),
        ]),
    ];

    private static IReadOnlyList<StoredChart> _remote = null!;

    private static IReadOnlyList<StoredChart> Active()
    {
        lock (Gate)
            if (_remote is { Count: > 0 })
                return _remote;
        return Builtin;
    }

    public static Chart? Resolve(string? supplier, string? productName,
        Chart? preferred = null)
    {
        if (preferred != null && preferred.Rows.Count > 0)
            return preferred;
        // The product name is tried only when the supplier text gives no match.
        return MatchText(supplier) ?? MatchText(productName);
    }

    private static Chart? MatchText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var hay = text.Trim().ToLowerInvariant();
        // Charts are ordered by their longest keyword, so "ellanor 607" matches Ellanor (7
        // letters) before 607 (3); ties keep list order because the sort is stable.
        foreach (var chart in Active()
                     .OrderByDescending(s => s.Keywords.Max(k => k.Length)))
        {
            foreach (var kw in chart.Keywords)
            {
                if (kw.Length == 0) continue;
                // A digit-only keyword such as "607" is accepted as a standalone word or as a
                // plain substring, and other keywords as a substring of the lowercased text.
                if (kw.All(char.IsDigit))
                {
                    if (!ContainsWord(hay, kw) && !hay.Contains(kw, StringComparison.Ordinal))
                        continue;
                }
                else if (!hay.Contains(kw, StringComparison.Ordinal))
                {
                    continue;
                }

                return chart.Chart;
            }
        }
        return null;
    }

    private static bool ContainsWord(string haystack, string word)
    {
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(word)) return false;
        var idx = 0;
        while (idx <= haystack.Length - word.Length)
        {
            var pos = haystack.IndexOf(word, idx, StringComparison.Ordinal);
            if (pos < 0) return false;
            // A boundary is the string edge or any non-letter, non-digit character, so "607"
            // counts as a word in "kaos 607-m" but not in "a6070".
            var before = pos == 0 || !char.IsLetterOrDigit(haystack[pos - 1]);
            var afterPos = pos + word.Length;
            var after = afterPos >= haystack.Length || !char.IsLetterOrDigit(haystack[afterPos]);
            if (before && after) return true;
            idx = pos + 1;
        }
        return false;
    }

    public static IReadOnlyList<string> KnownSupplierLabels =>
        Active().Select(c => c.Chart.DisplayName).ToArray();

    /// <summary>Kanonisasi nama ukuran: XXXL→3XL, XXXXL→4XL, dst.</summary>
    public static string DisplaySizeLabel(string? raw)
    {
        var u = (raw ?? "").Trim().ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal);
        // Case and spaces are normalised only for the comparison: "xxx l" becomes "XXXL" and maps
        // to "3XL", while an unmatched label is returned trimmed as given, so "m" stays "m" and
        // null gives an empty string.
        return u switch
        {
            "XXXL" or "3L" or "3XLARGE" => "3XL",
            "XXXXL" or "4L" or "4XLARGE" => "4XL",
            "5L" or "XXXXXL" or "5XLARGE" => "5XL",
            "6L" or "XXXXXXL" or "6XLARGE" => "6XL",
            _ => (raw ?? "").Trim(),
        };
    }
}
