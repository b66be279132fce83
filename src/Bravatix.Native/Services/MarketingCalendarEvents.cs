/*
 * Builds the marketing calendar from fixed holidays and custom events. The fixed holidays are
 * generated for the year before, the year of and the year after a given date. Custom events come
 * from LocalPrefs until ReplaceShared is called with server data. From then on only the static
 * shared list is used, for the rest of the process. ForDate, HasEvent and UpcomingReminders all
 * draw from AllAround and drop duplicate ids, keeping the first occurrence.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Services;

public static class MarketingCalendarEvents
{
    /// <summary>
    /// Number of days after today in the reminder window. The range is inclusive, so 7 covers eight
    /// calendar days.
    /// </summary>
    public const int ReminderDays = 7;
    private static bool _serverLoaded;
    private static List<MarketingCustomEvent> _shared = new();

    public static bool ServerLoaded => _serverLoaded;

    /// <summary>
    /// Entries with a blank title or date are dropped. With fromServer false, the list is replaced,
    /// but custom events still come from LocalPrefs unless a server load already happened. Once
    /// set, the server flag is never cleared.
    /// </summary>
    public static void ReplaceShared(IEnumerable<MarketingCustomEvent> events, bool fromServer = true)
    {
        _shared = events.Where(e => !string.IsNullOrWhiteSpace(e.Title) && !string.IsNullOrWhiteSpace(e.Date)).ToList();
        if (fromServer)
            _serverLoaded = true;
    }

    /// <summary>Sebelum server: pakai lokal. Setelah server: hanya server (agar update = satu kalender).</summary>
    private static IEnumerable<MarketingCustomEvent> CustomSource() =>
        !_serverLoaded ? LocalPrefs.MarketingCustomEvents : _shared;

    /// <summary>
    /// Month, day and title of each yearly fixed date.
    /// </summary>
    private static readonly (int M, int D, string T)[] BuiltIn =
    {
        (1, 1, "Tahun Baru"),
        (2, 14, "Hari Valentine"),
        (4, 21, "Hari Kartini"),
        (5, 1, "Hari Buruh"),
        (6, 1, "Hari Pancasila"),
        (8, 17, "Hari Kemerdekaan"),
        (12, 22, "Hari Ibu"),
        (12, 25, "Hari Natal"),
        (12, 31, "Malam Tahun Baru"),
    };

    public static IEnumerable<MarketingDayEvent> AllAround(DateTime around)
    {
        // Three years are generated so windows across the new year work: around 2024-12-28 this
        // yields Tahun Baru on 2025-01-01, with id builtin-2025-01-01.
        foreach (var year in new[] { around.Year - 1, around.Year, around.Year + 1 })
            foreach (var (m, d, t) in BuiltIn)
                yield return new MarketingDayEvent
                {
                    Id = $"builtin-{year:0000}-{m:00}-{d:00}",
                    Title = t,
                    Date = new DateTime(year, m, d),
                    IsBuiltIn = true,
                };

        foreach (var e in CustomSource())
        {
            // Custom events whose date is not exactly in yyyy-MM-dd form are skipped silently.
            if (DateTime.TryParseExact(e.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
            {
                yield return new MarketingDayEvent
                {
                    Id = string.IsNullOrWhiteSpace(e.Id) ? "custom-" + e.Date + "-" + e.Title : e.Id,
                    Title = e.Title,
                    Date = dt.Date,
                    IsBuiltIn = false,
                    CreatedBy = e.CreatedBy,
                    CreatedAt = e.CreatedAt,
                };
            }
        }
    }

    public static IReadOnlyList<MarketingDayEvent> ForDate(DateTime date)
    {
        // Only the date part is compared, and for each id the first occurrence is kept.
        return AllAround(date).Where(e => e.Date.Date == date.Date).GroupBy(e => e.Id).Select(g => g.First()).ToList();
    }

    public static bool HasEvent(DateTime date) => ForDate(date).Count > 0;

    /// <summary>Agenda pengingat dari hari ini s/d H+7 (bell + strip). Dedupe per event.</summary>
    public static IReadOnlyList<MarketingDayEvent> UpcomingReminders(DateTime today)
    {
        // For example, today 2024-12-28 gives an end of 2025-01-04, so Malam Tahun Baru (Dec 31)
        // and Tahun Baru (Jan 1) are both included, sorted by date and then by title.
        var start = today.Date;
        var end = start.AddDays(ReminderDays);
        return AllAround(today)
            .Where(e => e.Date.Date >= start && e.Date.Date <= end)
            .GroupBy(e => e.Id)
            .Select(g => g.First())
            .OrderBy(e => e.Date)
            .ThenBy(e => e.Title)
            .ToList();
    }
}

/// <summary>
/// Display form of a calendar entry with a parsed date. IsBuiltIn tells generated holidays apart
/// from custom events.
/// </summary>
public sealed class MarketingDayEvent
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTime Date { get; init; }
    public bool IsBuiltIn { get; init; }
    public string? CreatedBy { get; init; }
    public string? CreatedAt { get; init; }
}

/// <summary>
/// Custom event as serialised, with snake_case JSON keys fixed by the attributes, including inside
/// the local prefs file. Date is text that AllAround accepts only in yyyy-MM-dd form.
/// </summary>
public sealed class MarketingCustomEvent
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("created_by")] public string? CreatedBy { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}
