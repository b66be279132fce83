/*
 * Code-behind for the point-of-sale cart that turns cart lines, discounts, shipping, manual
 * rounding and the optional PPh Final deduction into the figures shown in the totals panel, and
 * keeps the paid amount, change and down-payment remainder in step. Quantity and price text boxes
 * commit their edits on Enter, on focus loss, or when a click lands elsewhere. Most of these edits
 * end in UpdateTotals, which recalculates and redraws everything. Price changes by non-admin
 * cashiers can require a one-time token that is consumed on the server and stored on the line.
 * Customer search, selection and the customer check before digital payment share
 * _selectedCustomer, which also drives the VIP discount tier.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;
using System.Threading.Tasks;

namespace Bravatix.Native.Views
{
    public partial class PosModuleView : UserControl
    {
        /// <summary>
        /// Shows the discount for the current subtotal in the discount popup; the preset buttons
        /// are rebuilt only while the overlay is visible.
        /// </summary>
        private void UpdateDiscountPopupAmount()
        {
            var subtotal = _cart.Sum(line => line.Subtotal);
            var amount = CalculateDiscount(subtotal);
            if (DiscountPopupAmountText != null)
                DiscountPopupAmountText.Text = FormatIdr(amount);
            if (DiscountOverlay?.Visibility == Visibility.Visible)
                RebuildDiscountPresetButtons();
        }

        /// <summary>
        /// Enter commits the quantity and hands focus back for the barcode scanner; Handled stops
        /// the key from being processed further.
        /// </summary>
        private void OnCartQtyKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            CommitCartQty(sender as TextBox);
            FocusForScannerReady();
        }

        /// <summary>
        /// Leaving the box commits the same way as Enter, so a typed quantity is never left
        /// uncommitted.
        /// </summary>
        private void OnCartQtyLostFocus(object? sender, RoutedEventArgs e)
        {
            CommitCartQty(sender as TextBox);
        }

        /// <summary>
        /// The text box's Tag carries its cart line; a box without a PosCartLine tag is ignored.
        /// </summary>
        private void CommitCartQty(TextBox? box)
        {
            if (box?.Tag is not PosCartLine line)
                return;
            // Dots are treated as thousand separators and a comma as the decimal mark: "1.250"
            // becomes 1250, and "2,5" becomes "2.5", which parses to 2.5.
            var raw = box.Text.Replace(".", string.Empty).Replace(",", ".");
            // Invariant parsing of the normalised text is tried first, with IdCulture as the
            // fallback; if both fail, the quantity stays unchanged.
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) ||
                decimal.TryParse(raw, NumberStyles.Number, IdCulture, out qty))
            {
                line.Quantity = qty;
            }
            // The box is always rewritten from the line's stored quantity in N0 format, so invalid
            // input is replaced by the last valid value.
            box.Text = line.Quantity.ToString("N0", IdCulture);
            UpdateTotals();
        }

        /// <summary>
        /// Same flow as the quantity box, but the price commit is awaited because it may prompt for
        /// approval and call the API.
        /// </summary>
        private async void OnCartPriceKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            await CommitCartPriceAsync(sender as TextBox);
            FocusForScannerReady();
        }

        private async void OnCartPriceLostFocus(object? sender, RoutedEventArgs e)
        {
            await CommitCartPriceAsync(sender as TextBox);
        }

        /// <summary>
        /// A click outside the focused cart text box commits that box first, because the click may
        /// act on the cart before LostFocus would fire.
        /// </summary>
        private async void OnPosPreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // Only reacts when the focused element is a cart-line text box.
            if (Keyboard.FocusedElement is not TextBox activeBox || activeBox.Tag is not PosCartLine)
                return;
            // Clicks inside the active box itself, or on its children, are normal editing and need
            // no commit.
            if (e.OriginalSource is DependencyObject src && (Equals(src, activeBox) || activeBox.IsAncestorOf(src)))
                return;

            if (IsCartPriceField(activeBox))
            {
                var typed = ParseIdr(activeBox.Text);
                if (typed < 0)
                    typed = 0;
                // Handled is set before the await because, once the await starts, the click has
                // already been routed; a real price change swallows the click so approval can
                // finish first.
                if (Math.Abs(typed - ((PosCartLine)activeBox.Tag).UnitPrice) > 0.001m)
                    e.Handled = true; // commit ubah harga dulu, lalu baru pindah klik
                await CommitCartPriceAsync(activeBox);
                return;
            }

            // Any other cart-line box is treated as a quantity field.
            CommitCartQty(activeBox);
        }

        /// <summary>
        /// Price and quantity boxes are told apart only by their right-aligned content; changing
        /// the price box's alignment in the template changes which commit runs.
        /// </summary>
        private static bool IsCartPriceField(TextBox box) =>
            box.HorizontalContentAlignment == HorizontalAlignment.Right;

        /// <summary>Semua kasir boleh ubah harga.</summary>
        private void ResolvePriceEditPermission()
        {
            // The admin flag depends on the host MainWindow's current user; price editing itself
            // is always enabled, and refreshing the list re-evaluates the item bindings.
            _isAdminCashier = (Window.GetWindow(this) as MainWindow)?.CurrentUser?.IsAdmin == true;
            CanEditCartPrice = true;
            CartList.Items.Refresh();
        }

        /// <summary>Harga jual dari kasir: admin langsung; kasir butuh token sekali pakai / produk / admin.</summary>
        private async Task CommitCartPriceAsync(TextBox? box)
        {
            // The flag blocks a second commit while one is in progress, for example when the
            // approval dialog takes focus and LostFocus fires again.
            if (_committingCartPrice || box?.Tag is not PosCartLine line)
                return;
            var parsed = ParseIdr(box.Text);
            if (parsed < 0)
                parsed = 0;
            // Differences within 0.001 count as no change, and the box is only re-formatted;
            // negative input has already been clamped to zero.
            if (Math.Abs(parsed - line.UnitPrice) <= 0.001m)
            {
                box.Text = line.UnitPrice.ToString("N0", IdCulture);
                return;
            }

            // The flag is cleared in finally, so a cancelled prompt or a failed API call still
            // leaves later commits possible.
            _committingCartPrice = true;
            try
            {
                // Admin cashiers and open-price lines skip approval; only other cashiers on
                // fixed-price lines go through the gate below.
                if (!_isAdminCashier && !line.IsOpenPrice)
                {
                    // The comparison is against the original price, not the current one, so
                    // setting a line back to its original price needs no approval and drops any
                    // grant.
                    if (Math.Abs(parsed - line.OriginalUnitPrice) > 0.001m)
                    {
                        // When tokens are required, the dialog asks for a code; otherwise it asks
                        // for confirmation only. A null result means the cashier cancelled, and
                        // the typed price is reverted.
                        var tokenOn = ApprovalGateUi.TokensRequired(this);
                        var code = ApprovalGateUi.PromptTokenOrConfirm(
                            this,
                            tokenOn ? "Token admin — ubah harga" : "Ubah harga",
                            "1 token hanya untuk 1 produk ini.\n" +
                            "Produk lain yang mau diubah harganya harus minta token baru ke Admin.\n\n" +
                            "Atau aktifkan «Sales boleh ubah harga» di admin untuk jasa ini.",
                            $"Ubah harga «{line.Name}» ke {FormatIdr(parsed)}.",
                            "Token karyawan…");
                        if (code == null)
                        {
                            box.Text = line.UnitPrice.ToString("N0", IdCulture);
                            ShowCheckoutError(tokenOn ? "Ubah harga dibatalkan — token diperlukan." : "Ubah harga dibatalkan.");
                            return;
                        }

                        if (tokenOn)
                        {
                            try
                            {
                                // The token is checked against this product and variant, the new
                                // price and the previous unit price; the returned grant is kept on
                                // the line so the approval travels with it.
                                var grant = await App.Api.ConsumePriceOverrideTokenAsync(
                                    code,
                                    line.ProductId,
                                    line.ProductVariantId,
                                    parsed,
                                    line.Name,
                                    line.UnitPrice);
                                line.PriceOverrideGrant = grant;
                            }
                            catch (Exception ex)
                            {
                                // On a failed token check, the box is reset to the existing price
                                // and the server's message is shown; the line keeps its old price
                                // and grant.
                                box.Text = line.UnitPrice.ToString("N0", IdCulture);
                                ShowCheckoutError(ex.Message);
                                return;
                            }
                        }
                        else
                            line.PriceOverrideGrant = null;
                    }
                    else
                        line.PriceOverrideGrant = null;
                }
                else if (line.IsOpenPrice)
                    line.PriceOverrideGrant = null;

                // Reached only after approval or when none is needed; the new price is stored,
                // re-formatted and the totals are recalculated.
                line.UnitPrice = parsed;
                box.Text = line.UnitPrice.ToString("N0", IdCulture);
                UpdateTotals();
            }
            finally
            {
                _committingCartPrice = false;
            }
        }

        /// <summary>Ongkir hanya ikut pesanan kalau delivery.</summary>
        private decimal CurrentShippingFee() =>
            _fulfillmentMode == "delivery"
                ? Math.Max(0, _shippingFee)
                : 0m;

        /// <summary>
        /// Pre-rounding total: line subtotals minus the order discount plus shipping, never below
        /// zero. For example, 100,000 − 10,000 + 15,000 gives 105,000.
        /// </summary>
        private decimal BaseTotalBeforeRounding()
        {
            var subtotal = _cart.Sum(line => line.Subtotal);
            var discount = CalculateDiscount(subtotal);
            return Math.Max(0, subtotal - discount + CurrentShippingFee());
        }

        /// <summary>
        /// Signed difference between the rounding target and the base total. A base of 105,300 with
        /// a target of 105,000 gives −300; with no target it is zero.
        /// </summary>
        private decimal CurrentRoundAdjustment() =>
            _roundTargetTotal.HasValue
                ? _roundTargetTotal.Value - BaseTotalBeforeRounding()
                : 0m;

        /// <summary>
        /// A non-negative rounding target replaces the computed total; otherwise the base total is
        /// used.
        /// </summary>
        private decimal CurrentOrderTotal()
        {
            if (_roundTargetTotal.HasValue && _roundTargetTotal.Value >= 0)
                return _roundTargetTotal.Value;

            return BaseTotalBeforeRounding();
        }

        /// <summary>
        /// An empty or zero paid field counts as paying exactly the order total.
        /// </summary>
        private decimal CurrentPayAmount()
        {
            var total = CurrentOrderTotal();
            var paid = ParseIdr(PaidAmountBox.Text);
            return paid > 0 ? paid : total;
        }

        private void OnPphFinalChanged(object sender, RoutedEventArgs e) => UpdateTotals();

        /// <summary>
        /// Opening the Suket popup closes the cart "more" popup and marks the Suket button active,
        /// and it also clears the discount button's active look.
        /// </summary>
        private void OnSuketPanelClick(object sender, RoutedEventArgs e)
        {
            if (SuketPopup == null)
                return;
            if (CartMorePopup?.IsOpen == true)
                CartMorePopup.IsOpen = false;
            SuketPopup.IsOpen = !SuketPopup.IsOpen;
            SetCartActionActive(SuketButton, SuketPopup.IsOpen);
            if (SuketPopup.IsOpen)
                SetCartActionActive(DiscountButton, false);
        }

        /// <summary>
        /// Downloads the Suket PDF, writes it to a fixed temp file name (overwritten on each
        /// download) and opens it with the shell's default viewer.
        /// </summary>
        private async void OnSuketClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var pdf = await App.Api.DownloadSuketAsync();
                if (pdf is { Length: > 0 })
                {
                    // Any exception shows a warning and stops; only an empty or null download
                    // falls through to the NON-PKP slip question below.
                    var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Suket-UMKM.pdf");
                    await System.IO.File.WriteAllBytesAsync(tmp, pdf);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Suket UMKM", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(
                    "File Suket asli belum diunggah.\n\nCetak keterangan NON-PKP sekarang? Nanti file Suket bisa dilampirkan.",
                    "Suket UMKM",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                PosReceiptUi.PrintSuketSlip();
            }
        }

        /// <summary>
        /// Only the qris, va and transfer modes depend on the payment amount, so only they schedule
        /// a QRIS refresh.
        /// </summary>
        private void SchedulePayAmountDependentRefresh()
        {
            if (PaymentCombo.SelectedItem is not PosPaymentMethod method)
                return;
            var mode = method.EffectiveMode;
            if (mode is "qris" or "va" or "transfer")
            {
                ScheduleQrisRefreshIfNeeded();
            }
        }

        /// <summary>
        /// Central recalculation: computes the subtotals, discount, shipping, rounding and PPh,
        /// then updates every total label, the paid amount, the change and the down-payment
        /// remainder.
        /// </summary>
        private void UpdateTotals()
        {
            // The gross subtotal is shown as Subtotal, and line discounts get their own row; the
            // order discount is calculated from the net line subtotals.
            var grossSubtotal = _cart.Sum(line => line.GrossSubtotal);
            var lineDiscountTotal = _cart.Sum(line => line.LineDiscountAmount);
            var subtotal = _cart.Sum(line => line.Subtotal);
            var discount = CalculateDiscount(subtotal);
            var shipFee = CurrentShippingFee();
            var preRounded = Math.Max(0, subtotal - discount + shipFee);

            // A rounding target is dropped once it drifts from the computed total by more than the
            // larger of 10,000 or 30%. With a preRounded of 50,000 the limit is 15,000, so a stale
            // target of 105,000 is cleared.
            if (_roundTargetTotal.HasValue
                && Math.Abs(_roundTargetTotal.Value - preRounded)
                > Math.Max(10_000m, preRounded * 0.3m) + 0.001m)
            {
                _roundTargetTotal = null;
            }

            // Must run after the reset above, so a cleared target is not used for the total or the
            // adjustment.
            var total = CurrentOrderTotal();
            var roundAdjustment = CurrentRoundAdjustment();

            SubtotalText.Text = FormatIdr(grossSubtotal);
            if (LineDiscountRow != null && LineDiscountText != null)
            {
                if (lineDiscountTotal > 0.001m)
                {
                    LineDiscountRow.Visibility = Visibility.Visible;
                    LineDiscountText.Text = "−" + FormatIdr(lineDiscountTotal);
                }
                else
                {
                    LineDiscountRow.Visibility = Visibility.Collapsed;
                    LineDiscountText.Text = FormatIdr(0);
                }
            }
            DiscountText.Text = FormatIdr(discount);

            // The shipping row is shown for delivery mode even when the fee is zero, so the
            // cashier can see that shipping is still missing.
            if (shipFee > 0 || _fulfillmentMode == "delivery")
            {
                ShippingFeeRow.Visibility = Visibility.Visible;
                var couriersShip = "Ongkir";
                if (_selectedShipRate != null)
                {
                    // The label prefers the courier and service display names and falls back to
                    // their codes, with "Kurir" as the last fallback for the courier.
                    couriersShip = "Ongkir: " + (_selectedShipRate.CourierName ?? _selectedShipRate.Courier ?? "Kurir").Trim();
                    if (!string.IsNullOrWhiteSpace(_selectedShipRate.ServiceName ?? _selectedShipRate.Service))
                        couriersShip += ", " + (_selectedShipRate.ServiceName ?? _selectedShipRate.Service)!.Trim();
                }

                ShippingFeeLabel.Text = couriersShip;
                ShippingFeeText.Text = FormatIdr(shipFee);
            }
            else
                ShippingFeeRow.Visibility = Visibility.Collapsed;

            if (RoundingRow != null && RoundingText != null)
            {
                // The rounding row shows the adjustment's sign next to its absolute value and is
                // hidden when there is no adjustment.
                if (Math.Abs(roundAdjustment) > 0.001m)
                {
                    RoundingRow.Visibility = Visibility.Visible;
                    var sign = roundAdjustment > 0 ? "+" : "−";
                    RoundingText.Text = sign + FormatIdr(Math.Abs(roundAdjustment));
                }
                else
                {
                    RoundingRow.Visibility = Visibility.Collapsed;
                    RoundingText.Text = FormatIdr(0);
                }
            }

            if (RoundTotalButton != null && RoundTotalButtonLabel != null)
            {
                var roundActive = Math.Abs(roundAdjustment) > 0.001m;
                RoundTotalButtonLabel.Text = roundActive ? "Pembulatan ✓" : "Pembulatan";
                // Local brush values are cleared so the active-state styling from
                // SetCartActionActive takes effect.
                RoundTotalButton.ClearValue(Control.BackgroundProperty);
                RoundTotalButton.ClearValue(Control.BorderBrushProperty);
                SetCartActionActive(RoundTotalButton, roundActive);
            }

            // PPh Final 0,5% — rounded to whole Rupiah
            var pphOn = PphFinalCheck?.IsChecked == true;
            // For example, a total of 105,000 gives 525, and the customer is billed 104,475.
            // Midpoints round away from zero, so 0.5 becomes 1.
            var pphFinal = pphOn
                ? decimal.Round(total * 0.005m, 0, MidpointRounding.AwayFromZero)
                : 0m;
            // The cap and the Max below keep the billed amount from going negative.
            if (pphFinal > total)
                pphFinal = total;
            var totalWithPph = Math.Max(0, total - pphFinal);

            if (PphFinalRow != null && PphFinalText != null)
            {
                PphFinalRow.Visibility = pphOn ? Visibility.Visible : Visibility.Collapsed;
                PphFinalText.Text = "−" + FormatIdr(pphFinal);
            }

            if (TotalCaptionText != null)
                TotalCaptionText.Text = pphOn ? "Total tagihan" : "Total";

            TotalText.Text = FormatIdr(total);
            CartCountBadge.Text = _cart.Count.ToString(CultureInfo.InvariantCulture);
            CheckoutTotalLabel.Text = FormatIdr(totalWithPph);
            RefreshDraftBanner(total);

            // The paid box is synced before it is read, so for digital payments the change and DP
            // figures use the new total.
            SyncAutoPaidAmountWithTotal(totalWithPph);
            var paid = ParseIdr(PaidAmountBox.Text);
            // Change is never negative; underpayment shows up as the DP remainder instead.
            var change = Math.Max(0, paid - totalWithPph);
            ChangeText.Text = FormatIdr(change);
            ChangePanel.Visibility = change > 0 ? Visibility.Visible : Visibility.Collapsed;

            // A partial payment, for example 50,000 paid on 104,475, shows a remainder of 54,475
            // as a down payment.
            if (paid > 0 && paid < totalWithPph)
            {
                DpRemainPanel.Visibility = Visibility.Visible;
                DpRemainText.Text = $"Sisa DP: {FormatIdr(totalWithPph - paid)}";
            }
            else
            {
                DpRemainPanel.Visibility = Visibility.Collapsed;
            }

            if (DiscountPopupAmountText != null)
                DiscountPopupAmountText.Text = FormatIdr(discount);

            ScheduleQrisRefreshIfNeeded();
        }

        /// <summary>Non tunai: bayar = total sampai kasir isi manual; tunai left empty.</summary>
        private void SyncAutoPaidAmountWithTotal(decimal total)
        {
            // Stops once the cashier has edited the paid amount, or when there is nothing to pay.
            if (_paidAmountTouched || total <= 0)
                return;
            if (PaymentCombo.SelectedItem is not PosPaymentMethod method)
                return;
            var mode = method.EffectiveMode;
            // Cash and any other mode are left alone, so the cashier enters the tendered amount.
            if (mode is not ("qris" or "va" or "transfer"))
                return;

            // Skipping an unchanged value avoids rewriting the box and moving the caret.
            if (Math.Abs(ParseIdr(PaidAmountBox.Text) - total) <= 0.001m)
                return;

            // The flag is held true only while the text is assigned.
            _formattingPaidAmount = true;
            PaidAmountBox.Text = total.ToString("N0", IdCulture);
            _formattingPaidAmount = false;
        }

        /// <summary>
        /// Only the first matching source applies, in this order: promo code, VIP tier, manual
        /// amount, selected preset. Each result is clamped to the range 0 to subtotal.
        /// </summary>
        private decimal CalculateDiscount(decimal subtotal)
        {
            // A promo uses its percent when one is set, otherwise its fixed amount. Percentages
            // are rounded to whole rupiah, so 10% of 123,450 gives 12,345.
            if (!string.IsNullOrWhiteSpace(_appliedPromoCode) && subtotal > 0)
            {
                decimal d;
                if (_appliedPromoPercent is { } pct)
                    d = decimal.Round(subtotal * pct / 100m, 0);
                else
                    d = _appliedPromoDiscountAmount;
                return Math.Min(subtotal, Math.Max(0, d));
            }

            // Tier diskon: hanya member/VIP (bukan pelanggan biasa); preset di kasir lewat jalur lain.
            if (HasVipCustomerSelected() && !string.IsNullOrWhiteSpace(_vipDiscountKind) && _vipDiscountValue > 0 && subtotal > 0)
            {
                var d = _vipDiscountKind == "percent"
                    ? decimal.Round(subtotal * _vipDiscountValue / 100m, 0)
                    : _vipDiscountValue;
                return Math.Min(subtotal, Math.Max(0, d));
            }

            // A manual amount larger than the subtotal is capped, so 150,000 off a subtotal of
            // 120,000 gives 120,000.
            if (_manualDiscountAmount > 0 && subtotal > 0)
                return Math.Min(subtotal, Math.Max(0, _manualDiscountAmount));

            // A preset Id of zero or less stands for no preset.
            if (DiscountCombo.SelectedItem is not PosDiscountPreset preset || preset.Id <= 0 || subtotal <= 0)
                return 0;

            var legacy = preset.Type == "percent"
                ? decimal.Round(subtotal * preset.Value / 100m, 0)
                : preset.Value;
            return Math.Min(subtotal, Math.Max(0, legacy));
        }

        private bool CartHasJasa() => _cart.Any(line => line.IsJasa);

        /// <summary>
        /// Restarts the debounce timer on each keystroke, so the search runs only after typing
        /// pauses; no search runs once a customer is chosen or before the view has loaded.
        /// </summary>
        private void OnCustomerSearchChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            if (!IsLoaded || _selectedCustomer != null)
                return;

            // Stop and Start together reset the interval.
            _customerDebounce.Stop();
            _customerDebounce.Start();
        }

        private async Task SearchCustomersAsync()
        {
            var q = CustomerSearchBox.Text.Trim();
            // Queries shorter than two characters clear and hide the results instead of calling
            // the API.
            if (q.Length < 2)
            {
                CustomerResults.ItemsSource = null;
                CustomerResults.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                var rows = await App.Api.SearchPosCustomersAsync(q);
                // Suppression stops the new ItemsSource from triggering SelectionChanged and
                // picking a customer automatically.
                _suppressCustomerSelection = true;
                CustomerResults.ItemsSource = rows;
                CustomerResults.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                _suppressCustomerSelection = false;
            }
            catch
            {
                CustomerResults.Visibility = Visibility.Collapsed;
            }
        }

        private void OnCustomerResultSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCustomerSelection || CustomerResults.SelectedItem is not PosCustomer c)
                return;

            SelectCustomer(c);
        }

        /// <summary>
        /// Handles a click on the already-selected item, where SelectionChanged does not fire.
        /// </summary>
        private void OnCustomerResultClick(object sender, MouseButtonEventArgs e)
        {
            if (CustomerResults.SelectedItem is not PosCustomer c)
                return;

            SelectCustomer(c);
        }

        /// <summary>
        /// Switches the active customer, shows the name, VIP tier and phone, fills the receipt name
        /// and closes the search UI.
        /// </summary>
        private void SelectCustomer(PosCustomer customer)
        {
            // Captured before _selectedCustomer is replaced, so a VIP discount from the previous
            // customer can be cleared.
            var wasVip = HasVipCustomerSelected();
            _selectedCustomer = customer;
            SelectedCustomerName.Text = customer.IsVip ? $"{customer.Name}, VIP {customer.Tier?.ToUpperInvariant()}" : customer.Name;
            if (!string.IsNullOrWhiteSpace(customer.Phone))
                SelectedCustomerName.Text += $", {customer.Phone}";

            SelectedCustomerPanel.Visibility = Visibility.Visible;
            NotaNamePanel.Visibility = Visibility.Visible;
            NotaNameBox.Text = customer.Name ?? string.Empty;
            CustomerSearchPanel.Visibility = Visibility.Collapsed;
            CustomerSearchBox.Text = string.Empty;
            CustomerResults.ItemsSource = null;
            CustomerResults.Visibility = Visibility.Collapsed;

            // Only a saved VIP customer (Id > 0) keeps the tier discount; otherwise any leftover
            // VIP discount is cleared and the totals are recalculated.
            if (!(customer.IsVip && customer.Id > 0))
            {
                if (wasVip || !string.IsNullOrWhiteSpace(_vipDiscountKind))
                    ClearVipDiscount(updateTotals: true);
            }
            else if (DiscountOverlay.Visibility == Visibility.Visible)
                RefreshVipDiscountPanel();
        }

        /// <summary>
        /// Returns true when digital payment may proceed; a phone number is required whenever the
        /// cart contains a service (jasa) item.
        /// </summary>
        private async Task<bool> EnsureCustomerForDigitalPayAsync()
        {
            var requirePhone = CartHasJasa();
            var requireName = false;
            // A saved customer who already meets the requirements passes without a prompt.
            if (_selectedCustomer is { Id: > 0 } && (!requireName || !string.IsNullOrWhiteSpace(_selectedCustomer.Name))
                && (!requirePhone || !string.IsNullOrWhiteSpace(_selectedCustomer.Phone)))
                return true;

            // With nothing required and no usable saved customer, an unsaved placeholder is
            // cleared and checkout continues without a customer.
            if (!requirePhone && !requireName && (_selectedCustomer == null || _selectedCustomer.Id <= 0 ||
                                                  string.IsNullOrWhiteSpace(_selectedCustomer.Name)))
            {
                if (_selectedCustomer is { Id: <= 0 })
                    ClearSelectedCustomer();
                return true;
            }

            // Unsaved or missing customer: the typed name is kept for the prompt before the
            // placeholder is cleared.
            if (_selectedCustomer == null || _selectedCustomer.Id <= 0)
            {
                var typedName = _selectedCustomer?.Name;
                if (_selectedCustomer is { Id: <= 0 })
                    ClearSelectedCustomer();

                try
                {
                    var input = PromptWhatsAppPhone(typedName, walkIn: false, requireName, requirePhone);
                    if (input == null)
                        return false;
                    if (requirePhone && string.IsNullOrWhiteSpace(input.Phone))
                    {
                        ShowCheckoutError("No. HP wajib diisi jika ada jasa di keranjang.");
                        return false;
                    }
                    if (requireName && string.IsNullOrWhiteSpace(input.Name))
                    {
                        ShowCheckoutError("Nama pelanggan wajib diisi.");
                        return false;
                    }
                    // Leaving both fields empty is allowed here and continues without a customer
                    // record.
                    if (string.IsNullOrWhiteSpace(input.Name) && string.IsNullOrWhiteSpace(input.Phone))
                        return true;

                    // A phone number looks up or creates the customer by phone, with "Pelanggan"
                    // as the default name; a name alone creates a new regular customer.
                    if (!string.IsNullOrWhiteSpace(input.Phone))
                    {
                        _selectedCustomer = await App.Api.EnsurePosCustomerByPhoneAsync(input.Phone, string.IsNullOrWhiteSpace(input.Name) ? "Pelanggan" : input.Name!);
                    }
                    else
                    {
                        _selectedCustomer = await App.Api.CreatePosCustomerAsync(input.Name, null, null, "regular");
                    }

                    SelectCustomer(_selectedCustomer);
                    return (!requireName || !string.IsNullOrWhiteSpace(_selectedCustomer.Name))
                           && (!requirePhone || !string.IsNullOrWhiteSpace(_selectedCustomer.Phone));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Gagal simpan data pelanggan: " + ex.Message, "Bravatix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            // Saved customer without a required phone: the cashier is prompted, and an entered
            // phone is written to that customer's record.
            try
            {
                var input = PromptWhatsAppPhone(_selectedCustomer.Name, walkIn: false, requireName, requirePhone);
                if (input == null)
                    return false;
                if (requirePhone && string.IsNullOrWhiteSpace(input.Phone))
                {
                    ShowCheckoutError("No. HP wajib diisi jika ada jasa di keranjang.");
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(input.Phone) || !string.IsNullOrWhiteSpace(input.Name))
                {
                    if (!string.IsNullOrWhiteSpace(input.Phone))
                    {
                        _selectedCustomer = await App.Api.UpdatePosCustomerPhoneAsync(
                            _selectedCustomer.Id,
                            input.Phone,
                            string.IsNullOrWhiteSpace(input.Name) ? _selectedCustomer.Name : input.Name!);
                    }
                    else if (!string.IsNullOrWhiteSpace(input.Name) && !string.Equals(_selectedCustomer.Name, input.Name, StringComparison.Ordinal))
                    {
                        NotaNameBox.Text = input.Name;
                    }
                }

                // The result is re-checked against the refreshed customer, so a record saved
                // without a phone still blocks a jasa checkout.
                SelectCustomer(_selectedCustomer);
                return (!requireName || !string.IsNullOrWhiteSpace(_selectedCustomer.Name))
                       && (!requirePhone || !string.IsNullOrWhiteSpace(_selectedCustomer.Phone));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal simpan data pelanggan: " + ex.Message, "Bravatix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
    }
}
