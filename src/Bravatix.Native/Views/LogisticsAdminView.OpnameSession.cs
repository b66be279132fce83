/*
 * Actions on opname sessions for the logistics admin view: opening, selecting, applying, adding
 * products to and deleting a session. Each action calls App.Api and, on success, shows a Flash
 * message. Most actions then either reload the session detail through ShowOpnameAsync or switch to
 * the "opname" tab. Opening, applying and deleting update the shared _selectedOpnameId before
 * switching tabs; deletion clears it to null.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    private async Task OpenNewOpnameSessionAsync()
    {
        var session = await App.Api.OpenOpnameSessionAsync();
        Flash($"Opname {session.Code} dibuka.");
        _selectedOpnameId = session.Id;
        await SwitchTabAsync("opname");
    }

    /// <summary>
    /// Records the selection, waits for the detail to load, and only then highlights the matching
    /// master row.
    /// </summary>
    private async Task HighlightMasterRowAsync(StackPanel masterStack, Bravatix.Native.Models.OpnameSessionDto op, ContentControl detail)
    {
        _selectedOpnameId = op.Id;
        await ShowOpnameAsync(op.Id, detail);
        HighlightMaster(masterStack, op.Id);
    }

    /// <summary>
    /// Builds a click handler that ignores its sender and event arguments and opens the count popup
    /// with the values captured here.
    /// </summary>
    private MouseButtonEventHandler OpnameCountPopupHandler(
        List<Bravatix.Native.Models.OpnameLineDto> ordered,
        string title,
        int sessionId,
        ContentControl detail,
        bool editable) =>
        (_, _) => ShowOpnameCountPopup(ordered, title, sessionId, detail, editable);

    private async Task ApplyOpnameAsync(OpnameSessionDetailDto session)
    {
        // Any answer other than Yes leaves the session untouched.
        if (MessageBox.Show(Window.GetWindow(this), "Apply langsung ubah stok dan tutup sesi?\nPelaku Apply akan tercatat.", "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await GuardedAsync(async () =>
        {
            await App.Api.CloseOpnameSessionAsync(session.Id);
            Flash("Opname diterapkan.");
            _selectedOpnameId = session.Id;
            await SwitchTabAsync("opname");
        });
    }

    private async Task PickAndAddOpnameAsync(OpnameSessionDetailDto session, int sessionId, ContentControl detail)
    {
        await GuardedAsync(async () =>
        {
            var picks = await StockTransferAdminView.PickProductsForOpnameAsync(Window.GetWindow(this));
            if (picks.Count == 0)
                return;

            // Items are added one by one, each request awaited in turn, and the detail is reloaded
            // once after all of them.
            foreach (var p in picks)
            {
                // A positive variant id selects the variant. For example, ProductVariantId 12
                // sends ("product_variant", 12), while a null or zero variant sends ("product",
                // ProductId).
                var kind = p.ProductVariantId > 0 ? "product_variant" : "product";
                var refId = p.ProductVariantId > 0 ? p.ProductVariantId!.Value : p.ProductId;
                await App.Api.AddOpnameItemAsync(session.Id, kind, refId);
            }

            Flash($"{picks.Count} produk ditambahkan.");
            await ShowOpnameAsync(sessionId, detail);
        });
    }

    private async Task DeleteOpnameSessionAsync(OpnameSessionDetailDto session)
    {
        if (Window.GetWindow(this) is { } w &&
            MessageBox.Show(w, $"Hapus {session.Code}?\nSesi terbuka saja. Stok tidak berubah.",
                "Hapus sesi opname", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await GuardedAsync(async () =>
        {
            await App.Api.DeleteOpnameSessionAsync(session.Id);
            Flash($"Sesi {session.Code} dihapus.");
            _selectedOpnameId = null;
            await SwitchTabAsync("opname");
        });
    }

    /// <summary>
    /// True only for the document whose Id equals _countDocId.
    /// </summary>
    private bool IsCountDocument(Bravatix.Native.Models.PurchaseOrderDetailDto d) =>
        d.Id == _countDocId;
}
