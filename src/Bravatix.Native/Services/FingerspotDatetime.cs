using System.Globalization;

namespace Bravatix.Native.Services;

/// <summary>
/// Aturan tanggal scan dari mesin Fingerspot. Jam mesin kadang ter-reset (baterai RTC habis) atau
/// tahun dua digit terbaca di abad yang salah (mis. 1925 untuk 2025); scan seperti itu diluruskan
/// atau dibuang sebelum diunggah.
/// </summary>
public static class FingerspotDatetime
{
    /// <summary>Format tanggal yang dikirim ke server.</summary>
    public const string WireFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Scan sebelum tanggal ini dianggap jam mesin ter-reset.</summary>
    public static readonly DateTime MinAcceptable = new(2015, 1, 1);

    /// <summary>Toleransi jam mesin yang sedikit lebih cepat dari PC.</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromDays(1);

    /// <summary>
    /// Geser tahun yang jatuh di abad lain (hasil tahun dua digit) ke abad sekarang, tanpa
    /// mengubah bulan, tanggal dan jam. Tahun yang sudah di abad sekarang dibiarkan.
    /// </summary>
    public static DateTime CoerceToCurrentEra(DateTime value) => CoerceToCurrentEra(value, DateTime.Now);

    public static DateTime CoerceToCurrentEra(DateTime value, DateTime now)
    {
        var century = now.Year / 100 * 100;
        if (value.Year / 100 * 100 == century)
        {
            return value;
        }

        var year = century + value.Year % 100;
        if (year > now.Year + 1)
        {
            year -= 100;
        }

        var day = Math.Min(value.Day, DateTime.DaysInMonth(year, value.Month));
        return new DateTime(year, value.Month, day, value.Hour, value.Minute, value.Second, value.Kind);
    }

    /// <summary>Scan layak diunggah: tidak sebelum <see cref="MinAcceptable"/> dan tidak lewat besok.</summary>
    public static bool IsAcceptable(DateTime value) => IsAcceptable(value, DateTime.Now);

    public static bool IsAcceptable(DateTime value, DateTime now) =>
        value >= MinAcceptable && value <= now + FutureTolerance;

    /// <summary>Teks tanggal untuk server.</summary>
    public static string Format(DateTime value) => value.ToString(WireFormat, CultureInfo.InvariantCulture);

    /// <summary>Baca tanggal dari mesin ("yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", ISO).</summary>
    public static bool TryParse(string? text, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = text.Trim();
        string[] formats =
        [
            WireFormat, "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "dd-MM-yyyy HH:mm:ss",
        ];
        return DateTime.TryParseExact(t, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
               || DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Tanggal terkemas 32-bit protokol biner mesin (detik sejak 2000-01-01 dengan bulan 31 hari
    /// dan tahun 12 bulan), dibaca ke DateTime.
    /// </summary>
    public static DateTime DecodePacked(uint packed)
    {
        var second = (int)(packed % 60); packed /= 60;
        var minute = (int)(packed % 60); packed /= 60;
        var hour = (int)(packed % 24); packed /= 24;
        var day = (int)(packed % 31) + 1; packed /= 31;
        var month = (int)(packed % 12) + 1; packed /= 12;
        var year = (int)packed + 2000;
        day = Math.Min(day, DateTime.DaysInMonth(year, month));
        return new DateTime(year, month, day, hour, minute, second);
    }
}
