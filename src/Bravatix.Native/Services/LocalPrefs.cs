/*
 * Keeps this machine's user preferences in one JSON file, BravatixNative/local-prefs.json under
 * the roaming AppData folder. Each public member except NavItemKey loads the whole file through
 * Read. Each change also goes through Read, sets one field on the result and rewrites the whole
 * file through Write. Nothing is cached, so every getter reads the disk. Accessors normalise
 * values by trimming, clamping and dropping blanks, so callers get usable values even from an
 * edited file. Seen and notified id lists are capped by trimming them to their most recently added
 * entries.
 */
using System.IO;

namespace Bravatix.Native.Services;

public static class LocalPrefs
{
    public static string DtfShareFolder
    {
        // A missing value reads as an empty string; the setter stores the value trimmed, with null
        // becoming an empty string.
        get => Read().DtfShareFolder ?? "";
        set
        {
            var d = Read();
            d.DtfShareFolder = value?.Trim() ?? "";
            Write(d);
        }
    }

    public static List<MarketingCustomEvent> MarketingCustomEvents
    {
        // Returns the deserialised list. Changes made to it in place are saved only if the list is
        // assigned back through the setter.
        get => Read().MarketingCustomEvents ?? new List<MarketingCustomEvent>();
        set
        {
            var d = Read();
            d.MarketingCustomEvents = value ?? new List<MarketingCustomEvent>();
            Write(d);
        }
    }

    /// <summary>
    /// Returns true only the first time an id is recorded. Blank ids and repeats return false and
    /// leave the file untouched.
    /// </summary>
    public static bool TryMarkEventNotified(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId))
            return false;
        var data = Read();
        data.MarketingEventNotifiedKeys ??= new List<string>();
        if (data.MarketingEventNotifiedKeys.Contains(eventId))
            return false;
        data.MarketingEventNotifiedKeys.Add(eventId);
        // The cap works like this: when an add brings the list to 81 ids, only the 40 most
        // recently added survive, so older ids can be reported as new again.
        if (data.MarketingEventNotifiedKeys.Count > 80)
            data.MarketingEventNotifiedKeys = data.MarketingEventNotifiedKeys.TakeLast(40).ToList();
        Write(data);
        return true;
    }

    /// <summary>
    /// Blank ids count as seen, so they never show as unread.
    /// </summary>
    public static bool IsBellNotifSeen(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId))
            return true;
        return (Read().MarketingBellSeenKeys ?? new List<string>()).Contains(eventId);
    }

    public static Dictionary<string, int> DesignerNotifSeen
    {
        // Each get deserialises a fresh dictionary, so edits must be written back through the
        // setter.
        get => Read().DesignerNotifSeen ?? new Dictionary<string, int>();
        set
        {
            var d = Read();
            d.DesignerNotifSeen = value ?? new Dictionary<string, int>();
            Write(d);
        }
    }

    /// <summary>
    /// This is the shape of the JSON file. The properties carry no JsonPropertyName, so the keys
    /// are the C# property names. Nullable types let a missing key read as null, which the public
    /// accessors turn into their defaults.
    /// </summary>
    private sealed class PrefsData
    {
        public string? DtfShareFolder { get; set; }

        public List<MarketingCustomEvent>? MarketingCustomEvents { get; set; }
        public List<string>? MarketingEventNotifiedKeys { get; set; }
        public List<string>? MarketingBellSeenKeys { get; set; }
        public Dictionary<string, int>? DesignerNotifSeen { get; set; }
        public Dictionary<string, string>? MarketingDayCovers { get; set; }

        public int? PosCatalogColumns { get; set; }

        public double? PosOrderPanelWidth { get; set; }

        public string? PreferredScannerDeviceId { get; set; }

        public string? PreferredScannerDeviceName { get; set; }

        public string? PackingEvidenceRoot { get; set; }

        /// <summary>Order_id yang sudah tap Selesai packing.</summary>
        public List<int>? PackingDoneOrderIds { get; set; }

        public double? QuickFabLeft { get; set; }

        public double? QuickFabTop { get; set; }

        /// <summary>Kunci sub-divisi di sidebar yang disembunyikan staff.</summary>
        public List<string>? HiddenNavDivisionKeys { get; set; }

        /// <summary>Sub-item nav. Key = route|tab|label.</summary>
        public List<string>? HiddenNavItemKeys { get; set; }

        public bool? SleepAutoEnabled { get; set; }
        public int? SleepAutoSeconds { get; set; }
    }

    public static List<string> PeekBellSeenKeys()
    {
        // Returns the bell-seen ids without blanks, with duplicates removed by ordinal comparison.
        return (Read().MarketingBellSeenKeys ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Jumlah kolom grid POS. 0 = otomatis (default).</summary>
    public static int PosCatalogColumns
    {
        get
        {
            var n = Read().PosCatalogColumns ?? 0;
            // Only 2, 4 or 6 columns are kept. Any other value, such as 3, reads and stores as 0,
            // which means automatic.
            return n is 2 or 4 or 6 ? n : 0;
        }
        set
        {
            var d = Read();
            d.PosCatalogColumns = value is 2 or 4 or 6 ? value : 0;
            Write(d);
        }
    }

    /// <summary>Lebar panel keranjang POS (kanan). null = default.</summary>
    public static double? PosOrderPanelWidth
    {
        get
        {
            var v = Read().PosOrderPanelWidth;
            // A stored width outside 220–800, for example from hand editing, reads as null so the
            // default width is used.
            if (v is { } d && (d < 220 || d > 800))
                return null;
            return v;
        }
        set
        {
            var d = Read();
            // Setting clamps the value: 1000 is stored as 800 and 100 as 220. Null clears the
            // value.
            d.PosOrderPanelWidth = value.HasValue
                ? Math.Clamp(value.Value, 220d, 800d)
                : null;
            Write(d);
        }
    }

    /// <summary>Sembunyikan divisi sidebar (efek sampai login ulang / refresh sidebar).</summary>
    public static IReadOnlyList<string> HiddenNavDivisionKeys
    {
        // Blank entries are dropped and the rest trimmed and de-duplicated ignoring case, keeping
        // the first spelling. The setter applies the same cleanup before saving.
        get => (Read().HiddenNavDivisionKeys ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        set
        {
            var d = Read();
            d.HiddenNavDivisionKeys = (value ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            Write(d);
        }
    }

    public static bool IsNavDivisionHidden(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;
        return HiddenNavDivisionKeys.Contains(key.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public static void SetNavDivisionHidden(string? key, bool hidden)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;
        // Works on the cleaned list and saves it back through the property setter, so the cleanup
        // runs again.
        var list = HiddenNavDivisionKeys.ToList();
        var k = key.Trim();
        if (hidden)
        {
            // An entry is added only if no existing entry matches it ignoring case. Unhiding
            // removes every case variant.
            if (!list.Contains(k, StringComparer.OrdinalIgnoreCase))
                list.Add(k);
        }
        else
            list.RemoveAll(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase));
        HiddenNavDivisionKeys = list;
    }

    /// <summary>Format kunci item nav: route|tab|label (tab/label boleh kosong).</summary>
    public static string NavItemKey(string? route, string? tab, string? label) =>
        $"{(route ?? string.Empty).Trim().ToLowerInvariant()}|{(tab ?? string.Empty).Trim().ToLowerInvariant()}|{(label ?? string.Empty).Trim().ToLowerInvariant()}";

    /// <summary>
    /// Hidden item keys compare ordinally (case-sensitive), so they only match keys built the same
    /// way. NavItemKey lowercases and trims each part: (" Pos ", null, "Order") becomes
    /// "pos||order". Each get returns a new set.
    /// </summary>
    public static HashSet<string> HiddenNavItemKeys =>
        (Read().HiddenNavItemKeys ?? new List<string>())
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>Sembunyikan / tampilkan beberapa sub-item sekaligus.</summary>
    public static void SetNavItemsHidden(IEnumerable<string> keys, bool hidden)
    {
        // Keys are added or removed exactly as given, without trimming; blank keys are skipped.
        var set = HiddenNavItemKeys;
        foreach (var k in keys.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            if (hidden)
                set.Add(k);
            else
                set.Remove(k);
        }

        var d = Read();
        // Saved in ordinal order so the file content does not depend on the set's order.
        d.HiddenNavItemKeys = set.OrderBy(x => x, StringComparer.Ordinal).ToList();
        Write(d);
    }

    /// <summary>Matikan idle → sleep PC otomatis.</summary>
    public static bool SleepAutoEnabled
    {
        get => Read().SleepAutoEnabled ?? false;
        set
        {
            var d = Read();
            d.SleepAutoEnabled = value;
            Write(d);
        }
    }

    /// <summary>Detik idle (10–86400). Default 300 (5 menit).</summary>
    public static int SleepAutoSeconds
    {
        // A missing value defaults to 300 seconds. Stored and set values are clamped to 10–86400,
        // so 5 becomes 10.
        get => Math.Clamp(Read().SleepAutoSeconds ?? 300, 10, 86400);
        set
        {
            var d = Read();
            d.SleepAutoSeconds = Math.Clamp(value, 10, 86400);
            Write(d);
        }
    }

    /// <summary>ID alat pembaca resi yang dipilih (kosong = Keyboard wedge).</summary>
    public static string? PreferredScannerDeviceId
    {
        get => Read().PreferredScannerDeviceId;
        set
        {
            var d = Read();
            // Blank input is stored as null, so a cleared choice reads back as null rather than an
            // empty string.
            d.PreferredScannerDeviceId = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Write(d);
        }
    }

    public static string? PreferredScannerDeviceName
    {
        get => Read().PreferredScannerDeviceName;
        set
        {
            var d = Read();
            d.PreferredScannerDeviceName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Write(d);
        }
    }

    /// <summary>Simpan fisik HP/video packing (kosong = default).</summary>
    public static string? PackingEvidenceRoot
    {
        get
        {
            // A whitespace-only path reads as null, so callers fall back to their default
            // location.
            var v = Read().PackingEvidenceRoot?.Trim();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        set
        {
            var d = Read();
            d.PackingEvidenceRoot = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            Write(d);
        }
    }

    /// <summary>
    /// Duplicates are removed on read in case the file holds repeats.
    /// </summary>
    public static IReadOnlyList<int> PackingDoneOrderIds =>
        (Read().PackingDoneOrderIds ?? new List<int>()).Distinct().ToList();

    public static void MarkPackingDone(int orderId)
    {
        // Non-positive order ids are ignored.
        if (orderId <= 0)
            return;
        var data = Read();
        data.PackingDoneOrderIds ??= new List<int>();
        if (!data.PackingDoneOrderIds.Contains(orderId))
            data.PackingDoneOrderIds.Add(orderId);
        // The cap works like this: past 500 ids, only the 300 most recently added are kept. An id
        // marked again while already present keeps its old position.
        if (data.PackingDoneOrderIds.Count > 500)
            data.PackingDoneOrderIds = data.PackingDoneOrderIds.TakeLast(300).ToList();
        Write(data);
    }

    /// <summary>
    /// Returns false for non-positive ids or when no list is stored.
    /// </summary>
    public static bool IsPackingDone(int orderId) =>
        orderId > 0 && (Read().PackingDoneOrderIds?.Contains(orderId) ?? false);

    /// <summary>Posisi FAB buka aplikasi (sudut PiP). Kosong = pojok kanan atas.</summary>
    public static (double Left, double Top)? QuickFabPosition
    {
        get
        {
            var d = Read();
            // Both coordinates must be stored; a single value reads as no position.
            if (d.QuickFabLeft is not { } l || d.QuickFabTop is not { } t)
                return null;
            // The setter stores any values, so positions outside 0–10000 are filtered here and
            // read as null.
            if (l < 0 || t < 0 || l > 10000 || t > 10000)
                return null;
            return (l, t);
        }
        set
        {
            var d = Read();
            if (value is null)
            {
                d.QuickFabLeft = null;
                d.QuickFabTop = null;
            }
            else
            {
                d.QuickFabLeft = value.Value.Left;
                d.QuickFabTop = value.Value.Top;
            }

            Write(d);
        }
    }

    public static void ClearBellSeenKeys()
    {
        var d = Read();
        d.MarketingBellSeenKeys = new List<string>();
        Write(d);
    }

    /// <summary>
    /// Adds each non-blank id that is not already present, in the order given.
    /// </summary>
    public static void MarkBellNotifsSeen(IEnumerable<string> eventIds)
    {
        var d = Read();
        d.MarketingBellSeenKeys ??= new List<string>();
        foreach (var id in eventIds.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            if (!d.MarketingBellSeenKeys.Contains(id))
                d.MarketingBellSeenKeys.Add(id);
        }

        // The cap works like this: past 300 ids, only the newest 150 remain.
        if (d.MarketingBellSeenKeys.Count > 300)
            d.MarketingBellSeenKeys = d.MarketingBellSeenKeys.TakeLast(150).ToList();
        Write(d);
    }

    /// <summary>
    /// Copies the chosen image into BravatixNative/mkt-covers under AppData, named by the day key,
    /// and records the copy's path for that day. A blank argument or a missing source file does
    /// nothing.
    /// </summary>
    public static void RememberScheduleCover(string dayKey, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(dayKey) || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return;
        // Any failure while creating the folder, copying or saving is swallowed. If only the save
        // fails, the copied file is left without a recorded mapping.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BravatixNative", "mkt-covers");
            Directory.CreateDirectory(dir);
            var ext = Path.GetExtension(sourcePath);
            // A missing extension, or one longer than five characters including the dot, becomes
            // ".jpg". Only the file name changes, not the content.
            if (string.IsNullOrWhiteSpace(ext) || ext.Length > 5)
                ext = ".jpg";
            var dest = Path.Combine(dir, dayKey + ext);
            // Overwrites an earlier cover for the same day key and extension.
            File.Copy(sourcePath, dest, true);
            var d = Read();
            d.MarketingDayCovers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            d.MarketingDayCovers[dayKey] = dest;
            Write(d);
        }
        catch
        {
            /* ignore */
        }
    }

    public static string? GetScheduleCover(string dayKey)
    {
        if (string.IsNullOrWhiteSpace(dayKey))
            return null;
        var d = Read();
        if (d.MarketingDayCovers is null)
            return null;
        if (!d.MarketingDayCovers.TryGetValue(dayKey, out var path))
            return null;
        // A recorded path whose file no longer exists reads as no cover.
        return File.Exists(path) ? path : null;
    }

    public static void AddMarketingCustomEvent(string title, DateTime date)
    {
        var d = Read();
        d.MarketingCustomEvents ??= new List<MarketingCustomEvent>();
        // The id is a GUID in 32-digit "N" form, and the date is stored as yyyy-MM-dd text, which
        // is the only format MarketingCalendarEvents parses.
        d.MarketingCustomEvents.Add(new MarketingCustomEvent
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = title.Trim(),
            Date = date.ToString("yyyy-MM-dd"),
        });
        Write(d);
    }

    public static void RemoveMarketingCustomEvent(string id)
    {
        var d = Read();
        // Removes every event whose id matches ordinally. An unknown id still rewrites the file,
        // unchanged.
        d.MarketingCustomEvents = (d.MarketingCustomEvents ?? new List<MarketingCustomEvent>())
            .Where(e => !string.Equals(e.Id, id, StringComparison.Ordinal)).ToList();
        Write(d);
    }

    private static string PathFile()
    {
        // Creates the folder on each call, so the first Write has a directory to write into.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravatixNative");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "local-prefs.json");
    }

    private static PrefsData Read()
    {
        try
        {
            var path = PathFile();
            // A missing file, or any read or parse error below, gives all-default data. The next
            // Write then replaces the file with those defaults plus that one change.
            if (!File.Exists(path))
                return new PrefsData();
            var json = File.ReadAllText(path);
            return System.Text.Json.JsonSerializer.Deserialize<PrefsData>(json) ?? new PrefsData();
        }
        catch
        {
            return new PrefsData();
        }
    }

    private static void Write(PrefsData data)
    {
        var path = PathFile();
        // Writes indented JSON over the whole file. Unlike in Read, errors here are not caught and
        // reach the caller.
        var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
        });
        File.WriteAllText(path, json);
    }
}
