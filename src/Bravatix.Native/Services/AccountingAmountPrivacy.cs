/*
 * Keeps one process-wide flag that decides whether Rupiah amounts on accounting screens are shown
 * or replaced by a fixed mask. Any change to the flag raises Changed so that listeners can redraw.
 * Money formats a number directly. Text looks at free-form display strings and decides what to
 * mask: dashes, percentages, invoice labels and short bare numbers stay visible, while anything
 * that reads as an amount is replaced by the mask.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Bravatix.Native.Services;

/// <summary>
/// Samarkan angka di halaman akuntansi (Rupiah) dengan beberapa bintang —
/// tetap 8 bintang berapa pun besarnya nominal.
/// </summary>
public static class AccountingAmountPrivacy
{
    public const string Masked = "********";

    private static bool _isMasked;

    public static bool IsMasked
    {
        get => _isMasked;
        set
        {
            // Changed is raised only when the value really changes. The sender is null because the
            // class is static.
            if (_isMasked == value) return;
            _isMasked = value;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    public static event EventHandler? Changed;

    public static void Toggle() => IsMasked = !IsMasked;

    /// <summary>
    /// Uses id-ID grouping with no decimals, so 1234000 gives "Rp 1.234.000".
    /// </summary>
    public static string Money(this decimal amount)
        => IsMasked
            ? Masked
            : "Rp " + amount.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));

    public static string Money(double amount) => Money((decimal)amount);

    /// <summary>Teks nominal Rupiah (mis. &quot;Rp 1.234.000&quot;). Persentase & label periode tetap tampil.</summary>
    public static string Text(string? text)
    {
        if (!IsMasked || string.IsNullOrWhiteSpace(text))
            return text ?? "";

        var t = text.Trim();
        if (t == "—" || t == "-" || t == "–")
            return t;

        // Persentase & label periode tetap tampil
        if (t.Contains('%', StringComparison.Ordinal))
            return t;
        if (t.Contains("invoice", StringComparison.OrdinalIgnoreCase))
            return t;
        // Bare numbers of one to four digits, such as "12" or "2024", are kept as counts or period
        // labels. This check must come before LooksLikeMoney, which would mask "2024" because it
        // is at least 1000.
        if (Regex.IsMatch(t, @"^\d{1,4}$"))
            return t;

        if (LooksLikeMoney(t))
            return Masked;

        if (t.Contains("Rp", StringComparison.OrdinalIgnoreCase))
            return Regex.Replace(t, @"Rp\s*[\d.]+", Masked, RegexOptions.IgnoreCase);

        return t;
    }

    private static bool LooksLikeMoney(string t)
    {
        if (t.Contains("Rp", StringComparison.OrdinalIgnoreCase))
            return true;
        // Matches dotted thousands such as "1.234" or "12.345.678".
        if (Regex.IsMatch(t, @"^\d{1,3}(\.\d{3})+$"))
            return true;
        // Dots are removed as group separators and a comma becomes the decimal point. So
        // "1.500,50" becomes 1500.50 and is masked, "-2.000" gives an absolute value of 2000 and
        // is masked, and "999" stays visible.
        if (decimal.TryParse(t.Replace(".", "").Replace(",", "."),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            && Math.Abs(v) >= 1000)
            return true;
        return false;
    }
}
