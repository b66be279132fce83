/*
 * Handles the POS Bayar (checkout) click. It first checks the cart, PO mode, delivery data,
 * payment method, tempo rules and customer contact, then decides whether an admin token or a
 * confirmation is needed and shows a summary dialog. After that it either pays an existing linked
 * Studio sale, or builds a PosCheckoutRequest and sends it to the server, falling back to a local
 * offline sale when the network is down and the sale qualifies. A successful sale clears the cart
 * and view state, may merge a Pesan lagi nota into its parent, and shows the receipt and an SPK
 * prompt. Shared fields such as _cart, _poMode, _poQtys and _activeDraftId carry state between
 * this handler and the rest of the view.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using ZXing;
using ZXing.Common;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    private async void OnCheckoutClick(object sender, RoutedEventArgs e)
    {
        // Hides the previous error first, so a message from an earlier failed attempt does not
        // stay visible after this attempt passes.
        CheckoutErrorText.Visibility = Visibility.Collapsed;

        if (_cart.Count == 0)
        {
            ShowCheckoutError("Keranjang masih kosong.");
            return;
        }

        foreach (var line in _cart)
        {
            // A line must point to a product or an add-on with a positive id. For example,
            // ProductId 0 with PosAddonId null is rejected.
            if ((line.ProductId is null || line.ProductId <= 0)
                && (line.PosAddonId is null || line.PosAddonId <= 0))
            {
                ShowCheckoutError($"Baris '{line.Name}' tidak punya produk/add-on. Hapus lalu tambahkan ulang.");
                return;
            }
            // Zero and negative quantities fail, and so does anything below 0.001, such as 0.0005.
            if (line.Quantity < 0.001m)
            {
                ShowCheckoutError($"Qty '{line.Name}' tidak valid.");
                return;
            }
            // A unit price of zero is allowed, but a negative price stops checkout.
            if (line.UnitPrice < 0m)
            {
                ShowCheckoutError($"Harga '{line.Name}' tidak valid.");
                return;
            }
        }

        // The PO chooser appears only when the cart needs a sales PO and no mode is chosen yet.
        // The catalog is armed before the prompt, and a cancelled choice stops checkout.
        if (CartNeedsSalesPo() && string.IsNullOrWhiteSpace(_poMode))
        {
            SetPoCatalogArmed(true);
            if (!TryChooseSalesPoMode())
            {
                ShowCheckoutError("Pilih PO full atau PO sebagian dulu.");
                return;
            }
        }

        // Non-digits are removed from the postal code before the 5-digit minimum is checked. "40
        // 123" becomes "40123" and passes, while "401-2" becomes "4012" and fails.
        if (_fulfillmentMode == "delivery")
        {
            var shipAddr = (ShipAddressBox.Text ?? "").Trim();
            var shipPostal = new string((ShipPostalBox.Text ?? "").Where(char.IsDigit).ToArray());
            if (shipAddr.Length == 0 || shipPostal.Length < 5)
            {
                ShowCheckoutError("Kirim paket: isi alamat & kode pos, atau pilih titik di peta.");
                return;
            }

            // Delivery also needs a chosen courier rate and a non-negative fee, which come from
            // the shipping-rate lookup.
            if (_selectedShipRate == null || _shippingFee < 0)
            {
                ShowCheckoutError("Kirim paket: tekan Cek ongkir lalu pilih layanan kurir.");
                return;
            }
        }

        // The pattern match binds method. No selection, or a method with a blank Value, stops
        // here.
        if (PaymentCombo.SelectedItem is not PosPaymentMethod method || string.IsNullOrWhiteSpace(method.Value))
        {
            ShowCheckoutError("Pilih metode bayar.");
            return;
        }

        // Tempo (credit) needs a channel that allows it and a saved customer with a positive Id,
        // so the bill has an owner.
        bool isTempo = method.IsTempo;
        if (isTempo)
        {
            if (!SelectedChannelAllowsTempo())
            {
                ShowCheckoutError("Tempo hanya untuk channel yang mengizinkan (mis. BTG atau Cabang). Pilih channel dulu.");
                return;
            }
            if (_selectedCustomer == null || _selectedCustomer.Id <= 0)
            {
                ShowCheckoutError("Tempo wajib memilih pelanggan (nama instansi atau cabang) supaya tagihannya jelas. Pilih pelanggan, lalu Bayar lagi.");
                return;
            }
        }

        // ConfigureAwait(true) resumes on the UI thread, which matters because the code below
        // reads and writes controls. When the contact step fails, the error text depends on the
        // payment mode and on whether the cart holds jasa lines.
        var phoneOk = await EnsureCustomerForDigitalPayAsync().ConfigureAwait(true);
        if (!phoneOk)
        {
            var mode = method.EffectiveMode;
            var needsWa = mode == "qris" || mode == "va";
            ShowCheckoutError(needsWa
                ? "No. WhatsApp wajib diisi untuk bayar QRIS/VA."
                : CartHasJasa()
                    ? "No. HP wajib diisi jika ada jasa di keranjang."
                    : "Data pelanggan dibatalkan.");
            return;
        }

        // Uses the main window's online flag when it is available and tries to reconnect only when
        // offline. Here this result only decides whether QRIS is loaded; the connection is checked
        // again just before the request is sent.
        var mainOnline = ResolveHostMainWindow();
        bool serverOnline = mainOnline != null && mainOnline.IsServerOnline;
        if (!serverOnline)
        {
            serverOnline = await EnsureServerConnectionForCheckoutAsync().ConfigureAwait(true);
        }

        // VA mode is refused outright, even after the contact check has passed.
        if (method.EffectiveMode == "va")
        {
            ShowCheckoutError("VA iPaymu sudah tidak dipakai. Pilih QRIS BSI atau Transfer Bank.");
            return;
        }

        if (method.EffectiveMode == "qris")
        {
            // QRIS needs a positive Bayar/DP amount. The code generated for the current total is
            // loaded only while online, and a load failure stops checkout with a readable network
            // message.
            if (CurrentPayAmount() <= 0)
            {
                ShowCheckoutError("Isi Bayar/DP dulu untuk QRIS BSI.");
                return;
            }

            if (serverOnline)
            {
                try
                {
                    await EnsureQrisForCurrentTotalAsync(refreshForBiggerTotal: false).ConfigureAwait(true);
                }
                catch (Exception qex)
                {
                    ShowCheckoutError("Gagal muat QRIS BSI: " + NetworkErrors.Humanize(qex));
                    return;
                }
            }

            _activeQrisOrderId = null;
        }

        // beforeDiscount sums the per-line discounts, subtotal sums the line subtotals, and the
        // order-level discount is worked out from subtotal. A tempo sale always counts as paid 0.
        var beforeDiscount = _cart.Sum(line => line.LineDiscountAmount);
        var subtotal = _cart.Sum(line => line.Subtotal);
        var discount = CalculateDiscount(subtotal);
        var shipping = CurrentShippingFee();
        var total = CurrentOrderTotal();
        decimal paidAmount = isTempo ? 0m : ParseIdr(PaidAmountBox.Text);
        int tempoDays = isTempo ? SelectedTempoDays() : 0;
        // isAdmin is false when the host window is not a MainWindow or has no current user.
        var isAdmin = (Window.GetWindow(this) as MainWindow)?.CurrentUser?.IsAdmin == true;
        var selVip = _selectedCustomer?.IsVip == true;

        // Example: a non-admin with total 150000, paid 0, no tempo and a non-VIP customer gets
        // needApproval true. With a VIP customer it is false, unless line discounts and an order
        // discount (each over 0.009) are both present, which sets combo.
        bool paidOrTempo = total <= 0m || paidAmount > 0m || isTempo;
        bool combo = !isAdmin && beforeDiscount > 0.009m && discount > 0.009m;
        bool needApproval = (!isAdmin && total > 0m && !paidOrTempo && !selVip) || combo;

        // When tokens are required, a non-admin cannot check out a fixed-price line whose price
        // was changed without an override grant. The first such line is named in the error.
        if (!isAdmin && ApprovalGateUi.TokensRequired(this))
        {
            var overridden = _cart.FirstOrDefault(l => !l.IsOpenPrice && l.HasPriceOverride && string.IsNullOrWhiteSpace(l.PriceOverrideGrant));
            if (overridden != null)
            {
                ShowCheckoutError($"Harga '{overridden.Name}' diubah tanpa token. Ketik ulang harga lalu masukkan token Admin.");
                return;
            }
        }

        // Starts from any token already held for a Pesan lagi sale, so that token is kept when the
        // prompt is only confirmed.
        string? approvalToken = _pesanLagiApprovalToken;

        if (needApproval)
        {
            bool tokensRequired = ApprovalGateUi.TokensRequired(this);
            // alsoNoPay repeats the no-payment part of needApproval. The combo title is used only
            // when combo applies alone; when both apply, the message adds a note that one token
            // covers both.
            bool alsoNoPay = total > 0m && !paidOrTempo && !selVip;

            var title = combo && !alsoNoPay
                ? (tokensRequired ? "Token admin — diskon gabungan" : "Diskon gabungan")
                : (tokensRequired ? "Token admin — tanpa bayar" : "Bayar tanpa DP");

            var tokenMessage = combo
                ? "Diskon per produk + diskon pesanan dipakai bersamaan.\nSales biasa wajib token dari Admin (bubble Token karyawan)."
                  + (alsoNoPay ? "\n\nBayar/DP juga masih kosong — satu token cukup untuk keduanya." : "")
                : "Bayar/DP masih kosong.\n\nKecuali pelanggan VIP (gold/platinum).\nMinta token ke Admin (bubble Token karyawan), atau isi DP/lunas dulu:";

            var confirmMessage = combo
                ? "Diskon per produk + diskon pesanan dipakai bersamaan."
                  + (alsoNoPay ? "\nBayar/DP juga masih kosong." : "")
                : "Bayar/DP masih kosong (bukan VIP).\nBoleh lanjut tanpa DP — tetap tercatat.";

            // A null answer means the user cancelled, and the error depends on the case and token
            // mode. A blank answer is a plain confirmation that keeps the earlier token. Any other
            // answer is trimmed and used as the token.
            var answer = ApprovalGateUi.PromptTokenOrConfirm(this, title, tokenMessage, confirmMessage, "Token karyawan…");
            if (answer is null)
            {
                ShowCheckoutError(combo
                    ? (tokensRequired
                        ? "Diskon item + diskon pesanan butuh token Admin, atau hapus salah satunya."
                        : "Diskon gabungan dibatalkan.")
                    : (tokensRequired
                        ? "Isi Bayar/DP (DP atau lunas), atau pilih VIP, atau masukkan token admin."
                        : "Bayar tanpa DP dibatalkan."));
                return;
            }

            approvalToken = string.IsNullOrWhiteSpace(answer) ? approvalToken : answer.Trim();
        }

        string? opnameLockToken = null;

        // Builds the payment line for the summary. Example with total 150000: paid 0 shows Rp 0;
        // paid 50000 shows DP with sisa 100000; paid 200000 shows Lunas with kembalian 50000. For
        // tempo, the due date is today plus tempoDays.
        string? payRow = null;
        if (!isTempo)
        {
            if (paidAmount <= 0m)
            {
                payRow = "Rp 0 (tanpa bayar)";
            }
            else if (paidAmount < total)
            {
                payRow = $"DP {FormatIdr(paidAmount)} (sisa {FormatIdr(total - paidAmount)})";
            }
            else
            {
                payRow = $"Lunas {FormatIdr(paidAmount)}" + (paidAmount > total ? $", kembalian {FormatIdr(paidAmount - total)}" : "");
            }
        }
        else
        {
            payRow = $"Tempo {tempoDays} hari (jatuh tempo {DateTime.Today.AddDays(tempoDays).ToString("d MMM yyyy", IdCulture)}), tagihan {FormatIdr(total)}";
        }

        // The shipping row appears only when the fee is positive. Courier and service names fall
        // back to their codes, and TrimEnd removes the trailing space when the service is empty.
        string? shippingPreviewRow = shipping > 0m
            ? FormatIdr(shipping) + (_selectedShipRate == null
                ? ""
                : $", {((_selectedShipRate.CourierName ?? _selectedShipRate.Courier ?? "").Trim())} {((_selectedShipRate.ServiceName ?? _selectedShipRate.Service ?? "").Trim())}".TrimEnd())
            : null;

        // The line-discount row is passed with a minus sign only above 0.009, otherwise null.
        // Declining the dialog returns quietly, before the button is disabled.
        var ok = ConfirmPosCheckout(
            Window.GetWindow(this),
            FormatIdr(_cart.Sum(l => l.GrossSubtotal)),
            FormatIdr(discount),
            shippingPreviewRow,
            FormatIdr(total),
            payRow,
            selVip,
            needApproval,
            beforeDiscount > 0.009m ? "−" + FormatIdr(beforeDiscount) : null);
        if (!ok)
        {
            return;
        }

        // The button stays disabled during the awaits below so the sale cannot be sent twice. The
        // finally block turns it back on for every return and exception.
        CheckoutButton.IsEnabled = false;
        try
        {
            // A linked Studio sale is paid as it stands instead of creating a new one, and this
            // path has no offline fallback. The reconnect attempt runs only when the main window
            // is not already online.
            if (_linkedSaleId is int studioNotaId && studioNotaId > 0)
            {
                var mainS = ResolveHostMainWindow();
                if (!(mainS != null && mainS.IsServerOnline)
                    && !await EnsureServerConnectionForCheckoutAsync().ConfigureAwait(true))
                {
                    ShowCheckoutError("Bayar nota Studio butuh Online — tidak bisa disimpan offline.");
                    return;
                }

                // Sends the method as a trimmed lowercase value and sends tempoDays as null for a
                // non-tempo payment.
                var studioPay = await App.Api.PayPosStudioSaleAsync(
                    studioNotaId,
                    new
                    {
                        method = method.Value!.Trim().ToLowerInvariant(),
                        paidAmount,
                        draftId = _activeDraftId,
                        approvalToken,
                        notaName = NotaNameForReceipt(),
                        tempoDays = isTempo ? tempoDays : (int?)null,
                    }).ConfigureAwait(true);

                // Resets the cart, QRIS panel, PO choice and quantities, amounts, discount,
                // channel, notes, customer, draft and link ids, nota lock and rounding. The totals
                // are then recomputed from the empty state before the result is shown.
                _cart.Clear();
                HideQrisPanel();
                _poMode = null;
                _poQtys.Clear();
                SetPoCatalogArmed(false);
                _paidAmountTouched = false;
                PaidAmountBox.Text = string.Empty;
                DiscountCombo.SelectedIndex = 0;
                ApplySaleChannel(null);
                NotesBox.Text = string.Empty;
                OnClearCustomerClick(this, new RoutedEventArgs());
                _activeDraftId = null;
                _linkedSaleId = null;
                _linkedSpkId = null;
                ClearNotaLockLocal();
                ClearRounding();
                DraftBanner.Visibility = Visibility.Collapsed;
                UpdateCartVisibility();
                UpdateTotals();

                MessageBox.Show(
                    $"Pembayaran OK: {studioPay.InvoiceNumber}\nStatus: {studioPay.PaymentStatus}"
                    + (studioPay.SpkId is int gSpk && gSpk > 0 ? $"\nSPK: {studioPay.SpkNumber}" : "")
                    + "\n\nStudio sudah dikerjakan sebelumnya — lanjut produksi/layout bila siap.",
                    "Bravatix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A manual discount counts as a channel discount only when no promo code is applied,
            // no VIP discount is active and no discount preset with a positive id is selected. Its
            // grant is sent only in that case.
            bool channelDisc = (_manualDiscountAmount > 0.009m)
                && string.IsNullOrWhiteSpace(_appliedPromoCode)
                && !(HasVipCustomerSelected() && !string.IsNullOrWhiteSpace(_vipDiscountKind)
                    && _vipDiscountValue > 0m)
                && !(DiscountCombo.SelectedItem is PosDiscountPreset cp && cp.Id > 0);

            // The preset id is sent only when there is neither a promo code nor a channel
            // discount, so the server gets at most one discount source.
            int? discountPresetId = string.IsNullOrWhiteSpace(_appliedPromoCode) && !channelDisc
                && DiscountCombo.SelectedItem is PosDiscountPreset dp && dp.Id > 0
                ? dp.Id
                : null;

            // The id is "OFF-", a local timestamp and six uppercase hex characters from a new
            // GUID. The same id is kept on the online and offline paths.
            var clientCheckoutId = $"OFF-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}";

            // Optional values are sent as null when empty or non-positive. Delivery payload is
            // attached only for delivery with a chosen rate, and the postal code is cleaned the
            // same way as in validation.
            var checkoutRequest = new PosCheckoutRequest
            {
                ClientCheckoutId = clientCheckoutId,
                PaymentMethod = method.Value!.Trim().ToLowerInvariant(),
                PaidAmount = paidAmount,
                Discount = discount,
                DiscountPresetId = discountPresetId,
                SaleChannelId = SelectedSaleChannelId(),
                TempoDays = isTempo ? tempoDays : null,
                ManualDiscountGrant = channelDisc && !string.IsNullOrWhiteSpace(_manualDiscountGrant)
                    ? _manualDiscountGrant
                    : null,
                PromoCode = string.IsNullOrWhiteSpace(_appliedPromoCode) ? null : _appliedPromoCode,
                RoundAdjustment = CurrentRoundAdjustment(),
                PphFinal = PphFinalCheck?.IsChecked == true,
                Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                CustomerId = _selectedCustomer?.Id is int cid && cid > 0 ? cid : null,
                NotaCustomerName = NotaNameForReceipt(),
                NeedsDelivery = _fulfillmentMode == "delivery",
                FulfillmentMode = _fulfillmentMode == "delivery" ? "delivery" : "pickup",
                IpaymuOrderId = null,
                DeadlineAt = _deadlineAt?.ToString("yyyy-MM-dd HH:mm"),
                Shipping = _fulfillmentMode == "delivery" && _selectedShipRate is not null
                    ? new PosShippingPayload
                    {
                        Address = (ShipAddressBox.Text ?? "").Trim(),
                        PostalCode = new string((ShipPostalBox.Text ?? "").Where(char.IsDigit).ToArray()),
                        Note = string.IsNullOrWhiteSpace(ShipNoteBox.Text) ? null : ShipNoteBox.Text.Trim(),
                        Latitude = _shipLat,
                        Longitude = _shipLng,
                        Courier = _selectedShipRate.Courier,
                        CourierName = _selectedShipRate.CourierName,
                        Service = _selectedShipRate.Service,
                        ServiceName = _selectedShipRate.ServiceName,
                        Fee = _selectedShipRate.Price,
                        Duration = _selectedShipRate.Duration,
                        RecipientName = _selectedCustomer?.Name,
                        RecipientPhone = _selectedCustomer?.Phone,
                    }
                    : null,
                ApprovalToken = approvalToken,
                NotaLockToken = string.IsNullOrWhiteSpace(opnameLockToken) ? null : opnameLockToken.Trim(),
                ParentSaleId = _pesanLagiParentSaleId is > 0 ? _pesanLagiParentSaleId : null,
                PoMode = _poMode,
                DraftId = IsPesanLagiMode ? null : ((_activeDraftId is > 0) ? _activeDraftId : null),
                Items = _cart.Select(line =>
                {
                    // When the line has no entry in _poQtys, poPick stays (0, 0). A partial-mode
                    // line without a pick is then sent with nothing taken now and nothing waiting.
                    _poQtys.TryGetValue(CartLineKey(line), out var poPick);
                    decimal qtyOut;
                    decimal qtyWait;
                    // Lines that do not use warehouse stock always take everything now. In full PO
                    // mode every unit waits. In partial mode the picked pair is used, so qty 10
                    // with (4, 6) gives QtyTakeNow 4 and QtyWait 6. Otherwise a line marked as
                    // waiting, with nothing to take now, waits for its whole quantity.
                    if (!LineUsesWarehouseStock(line))
                    {
                        qtyOut = line.Quantity;
                        qtyWait = 0m;
                    }
                    else if (_poMode == "full")
                    {
                        qtyOut = 0m;
                        qtyWait = line.Quantity;
                    }
                    else if (_poMode == "partial")
                    {
                        qtyOut = poPick.Item1;
                        qtyWait = poPick.Item2;
                    }
                    else if (line.QtyWait > 0m && line.QtyTakeNow <= 0m)
                    {
                        qtyOut = 0m;
                        qtyWait = line.Quantity;
                    }
                    else
                    {
                        qtyOut = line.Quantity;
                        qtyWait = 0m;
                    }

                    // Ids that are not positive become null. DiscountPercent is sent only for
                    // percent discounts, and the grant only when the price was overridden.
                    return new PosCheckoutItem
                    {
                        ProductId = line.ProductId is int pid && pid > 0 ? pid : null,
                        ProductVariantId = line.ProductVariantId is int vid && vid > 0 ? vid : null,
                        ParentProductId = line.ParentProductId is int ppid && ppid > 0 ? ppid : null,
                        PosAddonId = line.PosAddonId is int paid && paid > 0 ? paid : null,
                        Name = line.Name,
                        Quantity = line.Quantity,
                        QtyTakeNow = qtyOut,
                        QtyWait = qtyWait,
                        UnitPrice = line.UnitPrice,
                        Discount = line.LineDiscountAmount,
                        DiscountPercent = line.DiscountKind == "percent" ? line.DiscountValue : null,
                        PriceOverrideGrant = line.HasPriceOverride ? line.PriceOverrideGrant : null,
                        Sku = line.Sku,
                        UnitLabel = line.Unit,
                        Notes = line.Notes,
                        NameRoster = line.NameRoster,
                    };
                }).ToList(),
            };

            // The connection is checked again right before sending, because the dialogs above can
            // take time.
            bool serverReady = await EnsureServerConnectionForCheckoutAsync().ConfigureAwait(true);
            if (!serverReady || string.IsNullOrWhiteSpace(_activeQrisOrderId))
            {
                var payMode = method.EffectiveMode;
                if (payMode == "qris" || payMode == "va")
                {
                    checkoutRequest.IpaymuOrderId = null;
                }
            }

            // A Pesan lagi or follow-on sale must link to its parent nota on the server, so it is
            // never saved offline from this branch.
            bool isFollowOnAttempt = IsPesanLagiMode
                || checkoutRequest.ParentSaleId is > 0;

            // When offline, tempo is refused and CanSaveOfflineSale decides whether a local sale
            // is allowed. FinishOfflineSale then stores it with the totals worked out above.
            if (!serverReady && !isFollowOnAttempt)
            {
                if (isTempo)
                {
                    ShowCheckoutError("Tempo butuh jaringan Online (tagihan dicatat di server). Tunggu Online lalu Bayar lagi.");
                    return;
                }
                if (!CanSaveOfflineSale(method, checkoutRequest))
                {
                    ShowCheckoutError("Jaringan Offline — yang bisa disimpan lokal:\n• Tunai, Transfer, atau QRIS manual\n• Ambil di toko (bukan kirim paket)\n• Tanpa VA iPaymu / PO tunggu gudang\n\nAtau tunggu Online lalu bayar lagi.");
                    return;
                }
                FinishOfflineSale(checkoutRequest, total, paidAmount, method);
                return;
            }

            checkoutRequest.ClientCheckoutId = clientCheckoutId;

            PosReceipt receipt;
            try
            {
                // The exception filters are checked in order, and the first one that matches
                // handles the error. Errors that match neither filter go to the outer catch.
                receipt = await App.Api.CheckoutPosAsync(checkoutRequest).ConfigureAwait(true);
            }
            catch (Exception ex) when (
                NetworkErrors.LooksLikeNetworkFailure(ex)
                && CanSaveOfflineSale(method, checkoutRequest))
            {
                ResolveHostMainWindow()?.SetConnectionStatusPublic(false);
                checkoutRequest.IpaymuOrderId = null;
                checkoutRequest.ClientCheckoutId = clientCheckoutId;
                FinishOfflineSale(checkoutRequest, total, paidAmount, method);
                return;
            }
            catch (Exception saveEx) when (
                NetworkErrors.LooksLikeNetworkFailure(saveEx)
                && isFollowOnAttempt)
            {
                ResolveHostMainWindow()?.SetConnectionStatusPublic(false);
                ShowCheckoutError(
                    "Gagal menghubungkan nota Pesan lagi ke server.\n"
                    + NetworkErrors.Humanize(saveEx)
                    + "\n\nCoba Bayar lagi. Jangan simpan offline — nota tambahan harus terhubung ke nota asal.");
                return;
            }

            // After a successful checkout the server-side draft is deleted. A failure here is
            // ignored, so it cannot undo or hide the completed sale.
            if (_activeDraftId is int draftId && draftId > 0)
            {
                try
                {
                    await App.Api.DeletePosDraftAsync(draftId).ConfigureAwait(true);
                }
                catch
                {
                    // silent
                }
            }

            // These values are read before ClearCartAfterCheckout, so the merge dialog gets this
            // sale's invoice numbers. The child number falls back to the receipt's number when it
            // is not blank.
            bool sayTwoMode = IsPesanLagiMode;
            var mergeParentInvoice = _pesanLagiSourceInvoice;
            var mergeChildInvoice = _pesanLagiNextInvoice ?? (string.IsNullOrWhiteSpace(receipt.InvoiceNumber) ? null : receipt.InvoiceNumber);

            ClearCartAfterCheckout();

            var hostWindow = Window.GetWindow(this);

            var receiptToShow = receipt;
            // A merge is offered only in Pesan lagi mode when the server returned a positive sale
            // id and parent id. If the merge fails, the sale stays paid and separate, and the
            // unmerged receipt is shown.
            if (sayTwoMode && receipt.Id > 0 && receipt.ParentSaleId is int sayOneId && sayOneId > 0)
            {
                var mergeDlg = new PosPesanLagiNotaChoiceWindow(mergeParentInvoice, mergeChildInvoice, hostWindow);
                var mergeRes = mergeDlg.ShowDialog();
                if (mergeRes == true && mergeDlg.MergeIntoParent)
                {
                    try
                    {
                        receiptToShow = await App.Api.MergePosFollowOnIntoParentAsync(receipt.Id)
                            .ConfigureAwait(true);
                    }
                    catch (Exception mergeEx)
                    {
                        MessageBox.Show(
                            hostWindow,
                            $"Bayar sudah berhasil, tapi gagal menggabung nota:\n{mergeEx.Message}\n\nNota tambahan tetap terpisah. Bisa digabung nanti dari menu Aksi.",
                            "Gabung nota",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }

            // The receipt is modal, so the SPK prompt comes after it. The studio opens only when
            // the host is a MainWindow, and the invoice number is used when there is no SPK
            // number.
            var receiptWindow = new PosReceiptWindow(receiptToShow, hostWindow);
            receiptWindow.ShowDialog();

            if (receiptToShow.SpkId is int checkoutSpkId && checkoutSpkId > 0)
            {
                var atAchieve = MessageBox.Show(
                    $"SPK {(receiptToShow.SpkNumber ?? receiptToShow.InvoiceNumber)} sudah dibuat.\nBuka studio sekarang?",
                    "SPK produksi",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (atAchieve == MessageBoxResult.Yes && hostWindow is MainWindow mwAtDone)
                {
                    mwAtDone.OpenSpkStudio(
                        checkoutSpkId,
                        receiptToShow.SpkNumber ?? receiptToShow.InvoiceNumber);
                }
            }
            // After the dialogs, the view is made ready for the scanner again and the catalog is
            // unlocked and reloaded.
            FocusForScannerReady();

            _catalogLockedToScan = false;
            await LoadCatalogAsync(force: false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Network errors are turned into readable text, and other errors show their raw
            // message.
            var shown = NetworkErrors.LooksLikeNetworkFailure(ex)
                ? NetworkErrors.Humanize(ex)
                : ex.Message;

            // A stock-shortage error means the nota was not saved. Choosing a PO mode here lets
            // the next Bayar press send the sale as a PO; otherwise the error is shown through
            // HumanizeCheckoutError.
            if (shown.Contains("melebihi stok gudang", StringComparison.OrdinalIgnoreCase)
                || shown.Contains("Stok tidak boleh negatif", StringComparison.OrdinalIgnoreCase))
            {
                SetPoCatalogArmed(true);
                if (TryChooseSalesPoMode())
                {
                    ShowCheckoutError(
                        "NOTA BELUM TERSIMPAN (stok kurang). Mode PO sudah diisi — tekan Bayar sekali lagi.");
                    return;
                }
            }

            ShowCheckoutError(HumanizeCheckoutError(shown));
        }
        finally
        {
            CheckoutButton.IsEnabled = true;
        }
    }
}
