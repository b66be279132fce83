/*
 * Finds Windows devices that may be barcode scanners using two WMI queries, first PnP entities and
 * then serial ports. It classifies and filters them, then keeps the sorted result in a static
 * cache for 12 seconds behind a lock. ListDevices and AutoConnect both read through
 * GetCachedOrScan, and forceRefresh or InvalidateDeviceCache make the next call rescan. Remember
 * and AutoConnect share the preferred id and name kept in LocalPrefs. Matching relies on a
 * lowercased haystack of each device's properties, compared ordinally against the lowercase hints.
 */
using System.Management;

namespace Bravatix.Native.Services;

/// <summary>
/// Daftar perangkat scanner barcode yang terpasang di Windows.
///
/// Mendukung:
/// - USB HID (scanner via kabel, "keyboard wedge")
/// - Bluetooth (handheld 2.4GHz / Bluetooth Classic / BLE dongle)
/// - Serial/COM port (scanner industri RS-232 / USB-CDC)
///
/// Metode deteksi tidak memakai password/sudo — cukup WMI standar Windows.
/// Hasil enumerasi di-cache agar cross-check tidak boros.
/// </summary>
public static class BarcodeScannerDeviceService
{
    /// <summary>Frase yang sering muncul di nama/desc scanner barcode (EN + ID + brand populer).</summary>
    private static readonly string[] ScannerHints =
    {
        "barcode", "bar code", "bar-code", "scanner", "honeywell", "zebra", "symbol",
        "newland", "datalogic", "cipherlab", "mindeo", "netum", "tawa", "inateck",
        "eyoyo", "nadamoo", "sunlux", "opticon", "motorola", "symbol technologies",
        "xls-", "ds22", "ds46", "li36", "voyager", "quickscan"
    };

    /// <summary>
    /// Shared snapshot from the last scan, or null when nothing has been scanned or the cache was
    /// invalidated. Every read and write happens under CacheGate.
    /// </summary>
    private static List<BarcodeScannerDevice>? _deviceCache;
    private static readonly object CacheGate = new();
    private static DateTime _deviceCacheUtc = DateTime.MinValue;
    /// <summary>
    /// A snapshot younger than this is reused, so repeated calls within 12 seconds skip WMI
    /// entirely.
    /// </summary>
    private static readonly TimeSpan DeviceCacheTtl = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Pendaftaran perangkat yang terdeteksi sebagai potensi scanner barcode.
    /// Diambil dari Win32_PnPEntity yang report sebagai HIDClass (kebanyakan
    /// scanner USB-HID) dan Win32_SerialPort untuk Bluetooth/serial scanner.
    /// </summary>
    public static List<BarcodeScannerDevice> ListDevices(string? search = null, bool forceRefresh = false)
    {
        // The snapshot may be the cached list itself, so both branches return a copy and callers
        // cannot change the cache.
        var snapshot = GetCachedOrScan(forceRefresh);
        if (string.IsNullOrWhiteSpace(search))
            return snapshot.ToList();

        // The trimmed text matches case-insensitively against name, description, transport or id.
        // A null Description counts as no match.
        var q = search.Trim();
        return snapshot
            .Where(d =>
                d.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (d.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || d.Transport.Contains(q, StringComparison.OrdinalIgnoreCase)
                || d.Id.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The lock is released while ScanDevicesNow runs, so a slow WMI query does not block the lock.
    /// Two concurrent callers may each scan, and whichever stores last replaces the cache.
    /// </summary>
    private static List<BarcodeScannerDevice> GetCachedOrScan(bool forceRefresh)
    {
        lock (CacheGate)
        {
            if (!forceRefresh
                && _deviceCache is not null
                && DateTime.UtcNow - _deviceCacheUtc < DeviceCacheTtl)
            {
                return _deviceCache;
            }
        }

        var list = ScanDevicesNow();
        lock (CacheGate)
        {
            _deviceCache = list;
            _deviceCacheUtc = DateTime.UtcNow;
            return list;
        }
    }

    private static List<BarcodeScannerDevice> ScanDevicesNow()
    {
        // Keyed by PnP id, ignoring case. A later entry with the same id replaces an earlier one,
        // so a serial-port entry overrides the PnP entry for that device.
        var dict = new Dictionary<string, BarcodeScannerDevice>(StringComparer.OrdinalIgnoreCase);

        // If this query throws, the PnP results are skipped and serial detection still runs. If
        // both queries fail, the result is an empty list.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Description, PNPDeviceID, PNPClass, Status, Manufacturer "
                + "FROM Win32_PnPEntity "
                + "WHERE Name IS NOT NULL "
                + "AND (PNPClass = 'HIDClass' OR PNPClass = 'Keyboard' OR PNPClass = 'USB' "
                + "OR PNPClass = 'Bluetooth' OR PNPClass = 'Ports' "
                + "OR Name LIKE '%barcode%' OR Name LIKE '%scanner%' OR Name LIKE '%honeywell%' "
                + "OR Name LIKE '%zebra%' OR Name LIKE '%newland%' OR Name LIKE '%datalogic%' "
                + "OR Name LIKE '%cipherlab%' OR Description LIKE '%barcode%')");

            foreach (ManagementObject mo in searcher.Get())
            {
                var name = Convert.ToString(mo["Name"])?.Trim() ?? "";
                if (name.Length == 0) continue;
                var description = Convert.ToString(mo["Description"])?.Trim();
                // Devices without a PNPDeviceID use their name as the key instead.
                var pnpId = Convert.ToString(mo["PNPDeviceID"])?.Trim() ?? name;
                var pnpClass = Convert.ToString(mo["PNPClass"])?.Trim() ?? "";
                var status = Convert.ToString(mo["Status"])?.Trim() ?? "";
                var mfg = Convert.ToString(mo["Manufacturer"])?.Trim() ?? "";

                // Lowercased so the ordinal Contains checks below, which all use lowercase
                // literals, match regardless of case.
                var hay = $"{name} {description} {pnpClass} {mfg} {pnpId}".ToLowerInvariant();
                var transport = ClassifyTransport(hay, pnpClass, pnpId);
                var looks = LooksLikeBarcodeScannerName(hay);

                if (!IsScannerCandidate(hay, pnpClass, transport, looks))
                    continue;

                // Description falls back to the manufacturer. Only a Status of "Error" marks the
                // device as not present.
                dict[pnpId] = new BarcodeScannerDevice
                {
                    Id = pnpId,
                    Name = name,
                    Description = string.IsNullOrWhiteSpace(description) ? mfg : description,
                    Transport = transport,
                    PnpClass = pnpClass,
                    LooksLikeScanner = looks,
                    IsPresent = !status.Equals("Error", StringComparison.OrdinalIgnoreCase)
                };
            }
        }
        catch
        {
            /* WMI mungkin diblok → lanjut ke serial port detection */
        }

        // Serial ports — scanner industri (RS-232 / USB-CDC / Bluetooth SPP)
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Name, Description, PNPDeviceID FROM Win32_SerialPort");

            foreach (ManagementObject mo in searcher.Get())
            {
                // Ports without a DeviceID are skipped. Name falls back to the DeviceID, and the
                // id falls back to "SERIAL:" plus the DeviceID.
                var deviceId = Convert.ToString(mo["DeviceID"])?.Trim() ?? "";
                var name = Convert.ToString(mo["Name"])?.Trim() ?? deviceId;
                if (deviceId.Length == 0) continue;
                var description = Convert.ToString(mo["Description"])?.Trim();
                var pnpId = Convert.ToString(mo["PNPDeviceID"])?.Trim() ?? "SERIAL:" + deviceId;

                var hay = $"{name} {description} {pnpId}".ToLowerInvariant();
                // Serial ports skip IsScannerCandidate, so every port is listed. They are tagged
                // Bluetooth when the text mentions "bth" or "bluetooth", for example a BTHENUM PnP
                // id.
                var transport = hay.Contains("bth", StringComparison.Ordinal)
                               || hay.Contains("bluetooth", StringComparison.Ordinal)
                               ? "Bluetooth" : "Serial";

                // The port is appended to the name, for example "Standard Serial over Bluetooth
                // link (COM5)".
                dict[pnpId] = new BarcodeScannerDevice
                {
                    Id = pnpId,
                    Name = name + " (" + deviceId + ")",
                    Description = description,
                    Transport = transport,
                    PnpClass = "Ports",
                    LooksLikeScanner = LooksLikeBarcodeScannerName(hay),
                    IsPresent = true
                };
            }
        }
        catch { }

        // Likely scanners come first, then the list is grouped by transport and sorted by name.
        // Because of this order, AutoConnect's final fallback picks the top-ranked likely scanner.
        return dict.Values
            .OrderByDescending(d => d.LooksLikeScanner) // yang namanya jelas scanner duluan
            .ThenBy(d => d.Transport)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Auto-connect scanner terakhir yang user pilih (kalau ada di setting).
    /// Kalau tidak ketemu, pakai perangkat pertama yang namanya jelas scanner;
    /// null kalau tidak ada sama sekali.
    /// </summary>
    public static BarcodeScannerDevice? AutoConnect()
    {
        // Goes through the cache, so a device plugged in within the last 12 seconds may not appear
        // until a refresh.
        var all = ListDevices();
        var prefId = LocalPrefs.PreferredScannerDeviceId;
        var prefName = LocalPrefs.PreferredScannerDeviceName;

        if (!string.IsNullOrWhiteSpace(prefId))
        {
            // An exact id match, ignoring case, wins over any name match.
            var hit = all.FirstOrDefault(d => string.Equals(d.Id, prefId, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }
        if (!string.IsNullOrWhiteSpace(prefName))
        {
            // A remembered name matches when it equals a device name or appears inside one,
            // ignoring case. For example, "Zebra" would select "Zebra DS2208 (COM4)".
            var hit = all.FirstOrDefault(d =>
                string.Equals(d.Name, prefName, StringComparison.OrdinalIgnoreCase)
                || d.Name.Contains(prefName, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }
        // Tidak ada preferensi / device tidak ada → scanner pertama yang terdeteksi
        return all.FirstOrDefault(d => d.LooksLikeScanner);
    }

    public static void Remember(BarcodeScannerDevice? device)
    {
        // Passing null clears both preferences, so AutoConnect falls back to the first likely
        // scanner.
        if (device is null)
        {
            LocalPrefs.PreferredScannerDeviceId = null;
            LocalPrefs.PreferredScannerDeviceName = null;
            return;
        }
        LocalPrefs.PreferredScannerDeviceId = device.Id;
        LocalPrefs.PreferredScannerDeviceName = device.Name;
    }

    /// <summary>
    /// Sets the timestamp back to its minimum as well, so the next ListDevices call always rescans.
    /// </summary>
    public static void InvalidateDeviceCache()
    {
        lock (CacheGate)
        {
            _deviceCache = null;
            _deviceCacheUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Expects a lowercase haystack because every comparison is ordinal.
    /// </summary>
    public static bool LooksLikeBarcodeScannerName(string haystack)
    {
        foreach (var hint in ScannerHints)
        {
            if (haystack.Contains(hint, StringComparison.Ordinal))
            {
                // Terlalu umum: camera / webcam / document cam / fingerprint
                if (haystack.Contains("webcam", StringComparison.Ordinal)
                    || haystack.Contains("camera", StringComparison.Ordinal)
                    || haystack.Contains("document", StringComparison.Ordinal)
                    || haystack.Contains("print", StringComparison.Ordinal)
                    || haystack.Contains("fingerprint", StringComparison.Ordinal))
                    continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Heuristik include: PnP device yang kemungkinan scanner.
    /// - HID class adalah jalur HID-keyboard universal (scanner USB kebanyakan)
    /// - Bluetooth class = bluetooth HID / serial
    /// - Name mengandung hint jelas
    /// </summary>
    private static bool IsScannerCandidate(string hay, string pnpClass, string transport, bool looks)
    {
        // Checks run in this order: a name hint, a Bluetooth or Serial transport, a HID or
        // keyboard class, or a USB-class device that mentions hid or input. Any of these includes
        // the device before the exclusion list is reached.
        if (looks) return true;
        if (transport == "Bluetooth" || transport == "Serial") return true;
        if (pnpClass.Equals("HIDClass", StringComparison.OrdinalIgnoreCase)) return true;
        if (pnpClass.Equals("Keyboard", StringComparison.OrdinalIgnoreCase)) return true;
        if (pnpClass.Equals("USB", StringComparison.OrdinalIgnoreCase)
            && (hay.Contains("hid", StringComparison.Ordinal) || hay.Contains("input", StringComparison.Ordinal))) return true;

        // Hindari lebih jelas: monitor, audio, network adapter, disk drive
        if (System.Text.RegularExpressions.Regex.IsMatch(hay, @"\b(disk|volume|display|monitor|audio|speaker|network|ethernet|wifi|wifi|root hub|generic hub|composite)\b"))
            return false;

        // Fallback: perangkat USB dengan HID di namanya, plausible scanner
        return transport == "USB" && hay.Contains("hid", StringComparison.Ordinal);
    }

    /// <summary>
    /// The first matching rule wins: Bluetooth, then Serial, then USB, then HID, otherwise
    /// "Lainnya". A HIDClass device whose PnP id starts with "USB\" is therefore classed USB, and
    /// only HID ids without any usb text come out as HID.
    /// </summary>
    private static string ClassifyTransport(string hay, string pnpClass, string pnpId)
    {
        // The haystack also holds the lowercased PnP id, but the BTHENUM and BTHLE markers are
        // checked on the raw id directly.
        if (pnpId.Contains("BTHENUM", StringComparison.OrdinalIgnoreCase)
            || pnpId.Contains("BTHLE", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("bluetooth", StringComparison.Ordinal)
            || pnpClass.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase))
            return "Bluetooth";

        if (pnpClass.Equals("Ports", StringComparison.OrdinalIgnoreCase)
            || pnpId.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("serial", StringComparison.Ordinal)
            || hay.Contains("com port", StringComparison.Ordinal))
            return "Serial";

        if (pnpId.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
            || pnpClass.Equals("USB", StringComparison.OrdinalIgnoreCase)
            || hay.Contains("usb", StringComparison.Ordinal))
            return "USB";

        if (pnpClass.Equals("HIDClass", StringComparison.OrdinalIgnoreCase)
            || pnpClass.Equals("Keyboard", StringComparison.OrdinalIgnoreCase))
            return "HID";

        return "Lainnya";
    }
}
