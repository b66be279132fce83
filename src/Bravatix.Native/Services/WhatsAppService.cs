namespace Bravatix.Native.Services;

/// <summary>Aturan nomor WhatsApp / HP Indonesia.</summary>
public static class WhatsAppService
{
    /// <summary>
    /// Ubah input bebas ("0812-0000 1111", "+62 812…", "812…") ke bentuk digit internasional "62812…".
    /// Kosong bila tidak ada digit.
    /// </summary>
    public static string NormalizePhone(string? raw)
    {
        var digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return string.Empty;
        if (digits.StartsWith("62", StringComparison.Ordinal))
            return digits;
        if (digits.StartsWith('0'))
            return "62" + digits.TrimStart('0');
        if (digits.StartsWith('8'))
            return "62" + digits;
        return digits;
    }
}
