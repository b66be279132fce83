using System.Windows;

namespace Bravatix.Native.Views;

/// <summary>
/// Gerbang persetujuan berdasarkan kebijakan server (per-role). HANYA untuk
/// data sensitif: edit/hapus data operasional, pembatalan transaksi final,
/// diskon manual, whitelist. Utilitas umum (cetak ulang struk, ekspor
/// laporan, QRIS, input produk, pengaturan) TIDAK perlu token pemantauan.
/// Admin (role as-is): tombol konfirmasi saja; karyawan: wajib token.
/// </summary>
internal static class ApprovalGateUi
{
    /// <summary>
    /// Akun yang login di MainWindow wajib token persetujuan?
    /// </summary>
    public static bool TokensRequired(DependencyObject from) =>
        (Window.GetWindow(from) as MainWindow)?.CurrentUser?.Permissions?.ApprovalTokensRequired ?? false;

    /// <summary>
    /// Akun ini wajib token persetujuan? Ditentukan ADMIN di Pengguna (per-user)
    /// Dari user login yang DIPEGANG (tetap benar walau popup/cart-drawer yang memprompt).
    /// </summary>
    public static bool TokensRequiredFromUser(Bravatix.Native.Models.UserPayload? user) =>
        user?.Permissions?.ApprovalTokensRequired == true;

    /// <summary>
    /// Akun ini wajib input persetujuan untuk diskon manual (admin-configurable:
    /// <c>pos.manual_discount_token_required</c>; default ngikut
    /// <see cref="TokensRequired"/> kalau belum dikonfigurasi).
    /// </summary>
    public static bool ManualDiscountTokenRequired(DependencyObject from)
    {
        var perms = (Window.GetWindow(from) as MainWindow)?.CurrentUser?.Permissions;
        // If there is no MainWindow, user or permissions, no token is required, so callers fall
        // back to plain confirmation.
        if (perms is null) return false;
        // A configured manual-discount setting wins, even when false. Only an unset (null) setting
        // falls back to the general approval-token flag.
        return perms.PosManualDiscountTokenRequired ?? perms.ApprovalTokensRequired;
    }

    public static bool ConfirmMonitored(Window? owner, string title, string detail)
    {
        // Blank detail shows only the monitoring notice. Otherwise trailing whitespace is trimmed
        // so exactly one blank line separates the detail from the notice.
        var body = string.IsNullOrWhiteSpace(detail)
            ? "Aksi ini tercatat dan dipantau Admin (siapa, kapan, detail)."
            : detail.TrimEnd() + "\n\nAksi ini tercatat dan dipantau Admin (siapa, kapan, detail).";
        // Only Yes approves; No or closing the box counts as cancel.
        return MessageBox.Show(owner, body, title,
                   MessageBoxButton.YesNo, MessageBoxImage.Warning)
               == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Minta token (karyawan) atau konfirmasi (admin). Null = batal.
    /// </summary>
    public static string? PromptTokenOrConfirm(
        DependencyObject from, string title, string tokenBody, string monitoredDetail,
        string watermark = "Token karyawan…", bool? tokenRequired = null)
    {
        // tokenRequired (mis. dari popup yang punya user-nya sendiri) didahulukan:
        // pemanggilan dari cart drawer (mis. diskon manual) tidak punya
        // MainWindow.CurrentUser yang bisa dibaca dari visual tree-nya.
        var owner = Window.GetWindow(from);
        // An explicit tokenRequired, even false, overrides the MainWindow lookup.
        if (tokenRequired ?? TokensRequired(from))
        {
            var code = InputDialog.Show(owner, title, tokenBody, watermark, isPassword: true);
            // Whitespace-only input counts as cancel; the token is returned trimmed.
            return string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        }
        // Confirmation returns a non-null result with no token text, so callers must test for
        // null, not emptiness, to detect cancel.
        return ConfirmMonitored(owner, title, monitoredDetail) ? "" : null;
    }
}
