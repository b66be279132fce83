/*
 * Handles the Studio-related actions of the POS view. One handler edits the print size of a bundle
 * cart line by reopening the add-on picker and replacing that line with the rebuilt lines. Another
 * sends the cart as a draft to prepare a Studio work order before payment, keeps the returned
 * draft, sale and SPK ids, and opens the Studio. A poll checks QRIS or VA payment status and fills
 * in the paid amount once paid. All three share the view's cart, draft and linked-id fields, the
 * payment state and the totals refresh.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    /// <summary>
    /// Loads the product and its config, then opens the picker prefilled with the line's current
    /// width and length. On confirmation, the one line is swapped for the picker's built lines at
    /// the same cart position.
    /// </summary>
    private async void BundleAddonEdit_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PosCartLine line })
            return;

        // Needs a positive product id and dimensions that can be parsed from Notes. Otherwise it
        // shows an error and leaves the cart as it is.
        if (line.ProductId is not { } productId
            || productId <= 0
            || !PosCartLine.TryParsePrintDimensions(line.Notes, out var currentW, out var currentL))
        {
            ShowCheckoutError("Baris ini tidak punya ukuran cetak yang bisa diubah.");
            return;
        }

        try
        {
            var hostWindow = Window.GetWindow(this);
            // A cached catalog entry is used only if it is a bundle. Otherwise the product detail
            // is fetched, and a missing id or name is filled from the line.
            var prefetched = _liveCatalog?.FirstOrDefault(p => p.Id == productId && p.IsBundle);
            if (prefetched is null)
            {
                var detail = await App.Api.GetPosProductAsync(productId);
                var product = detail.Product;
                if (product.Id <= 0)
                    product.Id = productId;
                if (string.IsNullOrWhiteSpace(product.Name))
                    product.Name = line.Name;
                prefetched = product;
            }

            var config = await App.Api.GetPosProductConfigAsync(productId);
            if (!config.RequiresDimensions)
            {
                ShowCheckoutError("Produk ini tidak memakai input ukuran.");
                return;
            }

            var shareBilling = PosCartLine.ParseShareBillingFromNotes(line.Notes);
            // A zero width or length is passed as null rather than as a size. The admin flag comes
            // from the MainWindow's current user.
            var dialog = new PosAddonPickerWindow(
                config,
                hostWindow,
                prefetched,
                line.ProductVariantId,
                null,
                null,
                line.Quantity,
                null,
                (Window.GetWindow(this) as MainWindow)?.CurrentUser?.IsAdmin == true,
                null,
                currentW > 0 ? currentW : null,
                currentL > 0 ? currentL : null,
                shareBilling,
                true);

            if (dialog.ShowDialog() != true || dialog.BuiltLines.Count == 0)
                return;

            // The line is looked up again after the modal dialog closes. If it is no longer in the
            // cart, nothing is replaced.
            var idx = _cart.IndexOf(line);
            if (idx < 0)
                return;

            // The discount is captured before removal so it can be reapplied to the rebuilt lines.
            var preservedDiscKind = line.DiscountKind;
            var preservedDiscValue = line.DiscountValue;
            _cart.RemoveAt(idx);

            var pos = idx;
            foreach (var built in dialog.BuiltLines)
            {
                // Open pricing applies only to non-addon lines (no positive PosAddonId), and only
                // when the config or the product allows an open price.
                var addonOpenPrice = (!built.PosAddonId.HasValue || built.PosAddonId <= 0)
                    && (config.OpenPrice || prefetched.PosOpenPrice);
                var cartLine = PosCartLine.FromBuiltLine(built, ResolveBuiltLineStock(prefetched, config, built), addonOpenPrice, !prefetched.IsProduk);
                // The old discount moves only to non-addon lines, and only if its kind is
                // non-blank and its value is positive. For example, a percent discount of 10 goes
                // to the rebuilt main line but not to its add-ons.
                if (!string.IsNullOrWhiteSpace(preservedDiscKind) && preservedDiscValue > 0)
                {
                    if (!built.PosAddonId.HasValue || built.PosAddonId <= 0)
                    {
                        cartLine.SetLineDiscount(preservedDiscKind, preservedDiscValue);
                    }
                }

                // New lines get the same PropertyChanged subscription as other cart lines, so
                // later edits reach CartLine_OnPropertyChanged.
                cartLine.PropertyChanged += CartLine_OnPropertyChanged;
                _cart.Insert(pos, cartLine);
                // Advancing the insert position keeps the built lines in the picker's order,
                // starting at the removed line's slot.
                pos++;
            }

            UpdateCartVisibility();
            UpdateTotals();
            StatusText.Text = $"Ukuran diubah: {line.Name}";
            CheckoutErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { ShowCheckoutError(ex.Message); }
    }

    /// <summary>
    /// Checks the mode and the cart first. A cart already linked to an SPK opens that Studio
    /// directly. Otherwise it asks for a draft label, sends the cart and stores the returned ids.
    /// </summary>
    private async void StudioBeforePay_Click(object sender, RoutedEventArgs e)
    {
        if (CartMorePopup?.IsOpen == true)
            CartMorePopup.IsOpen = false;
        if (IsPesanLagiMode)
        {
            ShowCheckoutError("Mode pesan lagi tidak memakai Draft+Studio. Bayar tambahan di Kasir saja.");
            return;
        }

        if (_cart.Count == 0)
        {
            ShowCheckoutError("Keranjang kosong — isi produk/jasa dulu sebelum Studio.");
            return;
        }

        var hostWindow = Window.GetWindow(this);
        // An existing linked SPK is reused instead of preparing a new one.
        if (_linkedSpkId is > 0)
        {
            (hostWindow as MainWindow)?.OpenSpkStudio(_linkedSpkId.Value, null);
            return;
        }

        var total = _cart.Sum(l => l.Subtotal);
        var itemCount = (int)_cart.Sum(l => l.Quantity);
        var customerName = _selectedCustomer?.Name ?? _selectedCustomer?.Phone ?? string.Empty;
        var saveWindow = new PosSaveDraftWindow(hostWindow, customerName, itemCount, total, requireLabel: true);
        if (saveWindow.ShowDialog() != true)
            return;

        var draftLabel = saveWindow.DraftLabel;

        // The button stays disabled during the request so repeated clicks cannot send another
        // prepare call.
        StudioBeforePayButton.IsEnabled = false;
        try
        {
            // Non-positive ids are sent as null, and DiscountPercent is set only for percent
            // discounts. TotalOverride is the plain sum of subtotals, while SubOverride passes
            // that same sum through CalculateDiscount.
            var payload = new
            {
                DraftId = _activeDraftId,
                Lines = _cart.Select(line => new
                {
                    ProductId = line.ProductId > 0 ? line.ProductId : null,
                    VariantId = line.ProductVariantId > 0 ? line.ProductVariantId : null,
                    ParentProductId = line.ParentProductId > 0 ? line.ParentProductId : null,
                    PosAddonId = line.PosAddonId > 0 ? line.PosAddonId : null,
                    Name = line.Name,
                    Quantity = line.Quantity,
                    Price = line.UnitPrice,
                    DiscountAmount = line.LineDiscountAmount,
                    DiscountPercent = line.DiscountKind == "percent" ? line.DiscountValue : (decimal?)null,
                    SkuCode = line.Sku,
                    Unit = line.Unit,
                    Notes = line.Notes
                }).ToList(),
                SubOverride = CalculateDiscount(_cart.Sum(l => l.Subtotal)),
                DiscountPresetId = DiscountCombo.SelectedItem is PosDiscountPreset { Id: > 0 } preset ? preset.Id : (int?)null,
                SaleChannelId = SelectedSaleChannelId(),
                Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                CustomerId = _selectedCustomer?.Id is > 0 ? _selectedCustomer.Id : (int?)null,
                DraftLabel = draftLabel,
                CustomerName = NotaNameForReceipt(),
                FulfillmentMode = _fulfillmentMode,
                TotalOverride = _cart.Sum(l => l.Subtotal)
            };

            var response = await App.Api.PreparePosStudioAsync(payload);
            // Keeps the current draft id if the response carries no draft.
            _activeDraftId = response.Draft?.Id ?? _activeDraftId;
            _linkedSaleId = response.SaleId;
            _linkedSpkId = response.SpkId;
            DraftBanner.Visibility = Visibility.Visible;
            (hostWindow as MainWindow)?.OpenSpkStudio(response.SpkId, response.SpkNumber ?? response.InvoiceNumber);
        }
        catch (Exception ex)
        {
            ShowCheckoutError(ex.Message);
        }
        finally
        {
            // Re-enabled after success or failure, but only when the cart still has lines.
            StudioBeforePayButton.IsEnabled = _cart.Count > 0;
        }
    }

    /// <summary>
    /// Stops the poll timer when there is no active order or payment is already recorded. On a paid
    /// response it records the payment, updates the status text of whichever panel (VA or QRIS) is
    /// visible, and fills the paid amount.
    /// </summary>
    private async Task RefreshQrisStatusAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeQrisOrderId) || _qrisPaid)
        {
            _qrisPollTimer.Stop();
            return;
        }

        try
        {
            var response = await App.Api.GetPosQrisStatusAsync(_activeQrisOrderId);
            // Unpaid responses leave the timer running, so polling continues.
            if (!response.IsPaid)
                return;

            _qrisPaid = true;
            _qrisPollTimer.Stop();
            if (VaPanel?.Visibility == Visibility.Visible)
                VaStatusText.Text = "Pembayaran VA sudah masuk — silakan simpan transaksi.";
            else
                QrisStatusText.Text = "Pembayaran QRIS sudah masuk — silakan simpan transaksi.";

            // Uses the stored QRIS amount when positive, otherwise the current pay amount.
            var amount = _qrisAmount > 0 ? _qrisAmount : CurrentPayAmount();
            // The flag is held true only while code writes the box.
            _formattingPaidAmount = true;
            PaidAmountBox.Text = amount.ToString("N0", IdCulture);
            _formattingPaidAmount = false;
            // Marks the paid amount as touched before totals and the dependent refresh run.
            _paidAmountTouched = true;
            UpdateTotals();
            SchedulePayAmountDependentRefresh();
        }
        catch
        {
            /* Polling next tick. */
        }
    }
}
