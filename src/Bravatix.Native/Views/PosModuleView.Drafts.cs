/*
 * Handles three checkout tasks in the POS cashier view: checking the server connection, loading a
 * saved draft into the cart, and applying a manual rupiah discount. The connection check trusts
 * the host window's online flag when it is set. Otherwise it probes the API and reports the result
 * back to the host. Draft loading rebuilds the cart and the form fields from one draft fetched by
 * id, and sets the draft, sale and SPK link fields used elsewhere in the class. The manual
 * discount handler parses and caps the typed amount, gates non-admins, and clears the promo, VIP
 * and preset discounts before the manual one takes effect.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using TextDataFormat = System.Windows.DataFormats;

namespace Bravatix.Native.Views;

/// <summary>Layar POS/Kasir — pencarian produk, keranjang, diskon, dan pembayaran.</summary>
public partial class PosModuleView : UserControl
{
    private async Task<bool> EnsureServerConnectionForCheckoutAsync()
    {
        var host = ResolveHostMainWindow();
        if (host != null && host.IsServerOnline)
        {
            return true;
        }

        try
        {
            // The probe gets five seconds; a timeout or any other exception goes to the catch,
            // which marks the host offline and returns false.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await App.Api.GetMeAsync(cts.Token);
            // The host is looked up again only when the first lookup returned null.
            host ??= ResolveHostMainWindow();
            host?.SetConnectionStatusPublic(true);
            return true;
        }
        catch
        {
            host ??= ResolveHostMainWindow();
            host?.SetConnectionStatusPublic(false);
            return false;
        }
    }

    /// <summary>Ambil bon belum lunas (SPK tugas/jasa) ke keranjang POS lewat drafts;</summary>
    private async Task LoadPosDraftAsync(int draftId)
    {
        var detail = await App.Api.GetPosDraftAsync(draftId);
        // When the draft is not found, the cart and form stay as they were.
        if (detail == null)
        {
            return;
        }

        _activeDraftId = detail.Id;
        // Ids of zero or less are stored as null, so they count as no link.
        _linkedSaleId = detail.SaleId is > 0 ? detail.SaleId : null;
        _linkedSpkId = detail.SpkId is > 0 ? detail.SpkId : null;

        // The cart is emptied first, so draft rows replace the current lines instead of merging
        // with them.
        _cart.Clear();
        var priceDiffersFromCatalog = false;
        foreach (var row in detail.Cart)
        {
            // A row is skipped when it has neither a positive product id nor a positive addon id.
            if (row.ProductId is not > 0 && row.PosAddonId is not > 0)
            {
                continue;
            }

            // A row counts as open price when it is flagged so, or when its notes contain "Kartu
            // khusus" in any letter case.
            var isOpenPrice = row.IsOpenPrice == true
                || (!string.IsNullOrWhiteSpace(row.Notes)
                    && row.Notes.Contains("Kartu khusus", StringComparison.OrdinalIgnoreCase));

            decimal? catalogStockForDraft = null;
            // Stock is read from the live catalog only for physical products; services, open-price
            // rows and addons get null stock, and the initializer below enforces the same rule.
            if (!row.IsJasa && !isOpenPrice && row.PosAddonId is not > 0 && _liveCatalog != null)
            {
                var meta = _liveCatalog.FirstOrDefault(c => c.Id == row.ProductId);
                if (meta != null)
                {
                    catalogStockForDraft = meta.Stock;
                }
            }

            // The stored original price wins. Without it, open-price rows use their own unit
            // price, and other rows use the catalog price, falling back to the unit price.
            var originalItemPrice = row.OriginalUnitPrice
                ?? (isOpenPrice ? row.UnitPrice : (row.CatalogUnitPrice ?? row.UnitPrice));

            // Example: catalog 50,000, draft price 55,000 and no grant gives a gap of 5,000, which
            // is above 0.009. The original price becomes 50,000 while UnitPrice stays 55,000, and
            // a warning is flagged. When a grant is present, the overridden price is accepted.
            if (!isOpenPrice && row.CatalogUnitPrice.HasValue
                && Math.Abs(row.UnitPrice - row.CatalogUnitPrice.Value) > 0.009m
                && string.IsNullOrWhiteSpace(row.PriceOverrideGrant))
            {
                originalItemPrice = row.CatalogUnitPrice.Value;
                priceDiffersFromCatalog = true;
            }

            var line = new PosCartLine
            {
                ProductId = row.ProductId,
                ProductVariantId = row.ProductVariantId,
                ParentProductId = row.ParentProductId,
                PosAddonId = row.PosAddonId,
                Name = row.Name,
                Sku = row.Sku,
                Unit = row.UnitLabel,
                UnitPrice = row.UnitPrice,
                OriginalUnitPrice = originalItemPrice,
                PriceOverrideGrant = string.IsNullOrWhiteSpace(row.PriceOverrideGrant) ? null : row.PriceOverrideGrant.Trim(),
                Quantity = row.Quantity,
                Notes = row.Notes,
                IsJasa = row.IsJasa,
                IsOpenPrice = isOpenPrice,
                AvailableStock = isOpenPrice || row.IsJasa || row.PosAddonId is > 0
                    ? null
                    : catalogStockForDraft
            };
            // An explicit discount kind with a positive value takes precedence; otherwise a plain
            // Discount above 0.009 becomes a nominal line discount.
            if (!string.IsNullOrWhiteSpace(row.DiscountKind)
                && row.DiscountValue > 0)
            {
                line.SetLineDiscount(row.DiscountKind, row.DiscountValue);
            }
            else if (row.Discount > 0.009m)
            {
                line.SetLineDiscount("nominal", row.Discount);
            }

            // Each line is hooked so that edits to quantity, price, subtotal or line discount
            // recompute the totals.
            line.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is "Quantity" or "UnitPrice" or "Subtotal" or "LineDiscountAmount")
                {
                    UpdateTotals();
                }
            };
            _cart.Add(line);
        }

        if (priceDiffersFromCatalog)
        {
            // The warning is shown once, after all rows are loaded, however many prices differ.
            ShowCheckoutError("Beberapa harga di draft beda dari katalog (mis. DTF). Ketik ulang harga itu lalu masukkan token Admin sebelum bayar — atau kembalikan ke harga katalog.");
        }

        ApplySaleChannel(detail.SaleChannelId);
        if (detail.DiscountPresetId is > 0)
        {
            // The preset is set in both combos only if its id is in the loaded list; an unknown id
            // leaves the current selection.
            var match = DiscountCombo.ItemsSource?.Cast<PosDiscountPreset>()
                .FirstOrDefault(p => p.Id == detail.DiscountPresetId);
            if (match != null)
            {
                DiscountCombo.SelectedItem = match;
                DiscountPresetCombo.SelectedItem = match;
            }
        }

        var pay = PaymentCombo.ItemsSource?.Cast<PosPaymentMethod>()
            .FirstOrDefault(p => p.Value == detail.PaymentMethod);
        if (pay != null)
        {
            PaymentCombo.SelectedItem = pay;
        }

        // A positive paid amount is shown in N0 format and marks the field as touched; zero leaves
        // the field empty and untouched.
        PaidAmountBox.Text = detail.PaidAmount > 0
            ? detail.PaidAmount.ToString("N0", IdCulture)
            : string.Empty;
        _paidAmountTouched = detail.PaidAmount > 0;
        NotesBox.Text = detail.Notes ?? string.Empty;

        // Nota lock applies only when the locked total is above 0.009; otherwise any local lock is
        // cleared.
        if (detail.NotaLockTotal is > 0.009m)
        {
            SetNotaLock(detail.NotaLockTotal.Value, detail.NotaLockInvoice);
        }
        else
        {
            ClearNotaLockLocal();
        }

        if (detail.CustomerId is > 0)
        {
            // The customer name falls back from CustomerLabel to the draft Title, then to
            // "Pelanggan".
            SelectCustomer(new PosCustomer
            {
                Id = detail.CustomerId.Value,
                Name = string.IsNullOrWhiteSpace(detail.CustomerLabel) ? (string.IsNullOrWhiteSpace(detail.Title) ? "Pelanggan" : detail.Title) : detail.CustomerLabel
            });
            if (!string.IsNullOrWhiteSpace(detail.NotaCustomerName))
            {
                NotaNameBox.Text = detail.NotaCustomerName.Trim();
            }
        }
        else
        {
            ClearSelectedCustomer();
            // Without a customer id, a non-empty label is kept as free text in the search box.
            if (!string.IsNullOrWhiteSpace(detail.CustomerLabel))
            {
                CustomerSearchBox.Text = detail.CustomerLabel.Trim();
                CustomerSearchPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        // Visibility, totals and placeholders are refreshed only after all cart and form state has
        // been set.
        UpdateCartVisibility();
        UpdateTotals();
        UpdatePlaceholders();
    }

    private async void OnUseManualDiscountClicked(object sender, RoutedEventArgs e)
    {
        var raw = (ManualDiscountValueBox.Text ?? string.Empty).Trim();
        // Empty input or "0" removes the manual discount instead of applying it.
        if (string.IsNullOrWhiteSpace(raw) || raw == "0")
        {
            ClearManualDiscount(updateTotals: true);
            ManualDiscountValueBox.Text = "0";
            SetManualDiscountStatus("Diskon manual dihapus.", false);
            UpdateDiscountPopupAmount();
            return;
        }

        // The first parse strips "Rp", drops dots as thousand separators and turns a comma into a
        // decimal point. For example, "Rp 12.500,50" becomes 12500.50. If that fails, the raw text
        // is parsed with IdCulture.
        if (!decimal.TryParse(raw.Replace("Rp", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace(".", string.Empty)
                    .Replace(",", ".")
                    .Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var amount)
            && !decimal.TryParse(raw, NumberStyles.Number, IdCulture, out amount))
        {
            SetManualDiscountStatus("Nilai diskon tidak valid.", true);
            return;
        }

        // Negatives become zero, and the value is rounded to whole rupiah: 12500.5 becomes 12501,
        // while 0.4 becomes 0 and clears the discount.
        amount = Math.Round(Math.Max(0, amount), 0, MidpointRounding.AwayFromZero);
        if (amount <= 0)
        {
            ClearManualDiscount(updateTotals: true);
            ManualDiscountValueBox.Text = "0";
            SetManualDiscountStatus("Diskon manual dihapus.", false);
            UpdateDiscountPopupAmount();
            return;
        }

        var itemsTotal = _cart.Sum(line => line.Subtotal);
        var preview = amount;
        // The discount is capped at the cart subtotal, so 80,000 on a 60,000 cart becomes 60,000.
        // An empty cart with a zero total leaves the amount uncapped.
        if (preview > itemsTotal && itemsTotal > 0)
        {
            preview = Math.Round(itemsTotal, 0, MidpointRounding.AwayFromZero);
        }

        var host = Window.GetWindow(this) as MainWindow;
        var isAdmin = host?.CurrentUser?.IsAdmin == true;
        var requireToken = ApprovalGateUi.ManualDiscountTokenRequired(this);

        string? grant = null;
        // Admins skip the prompt and keep a null grant.
        if (!isAdmin)
        {
            var token = ApprovalGateUi.PromptTokenOrConfirm(
                this,
                requireToken ? "Token admin — diskon manual" : "Diskon manual",
                $"Diskon manual {FormatIdr(preview)} butuh token Admin.\nMinta kode di bubble Token karyawan:",
                $"Diskon manual {FormatIdr(preview)} akan diterapkan dan dicatat untuk monitoring Admin.",
                "Token karyawan…",
                requireToken);
            // A null result means the prompt was cancelled, so nothing is applied.
            if (token == null)
            {
                SetManualDiscountStatus(requireToken ? "Token Admin wajib untuk diskon manual Rupiah." : "Diskon manual dibatalkan.", true);
                return;
            }

            // When no token is required, confirmation alone is enough and the grant stays null. A
            // required token is consumed for the capped amount; if that fails, the API error is
            // shown and the old discount stays.
            if (requireToken)
            {
                try
                {
                    grant = await App.Api.ConsumeManualDiscountTokenAsync(token, preview);
                }
                catch (Exception ex)
                {
                    SetManualDiscountStatus(ex.Message, true);
                    return;
                }
            }
        }

        // Nominal tidak otomatis ikut member — kode/promo manual bukan kartu member.
        ClearAppliedPromoCode(clearInput: true);
        // Totals are not recomputed here because UpdateTotals runs once at the end; both combos
        // are reset to their first item.
        ClearVipDiscount(updateTotals: false);
        SetVipDiscountStatus(string.Empty, false);
        if (DiscountCombo.Items.Count > 0)
        {
            DiscountCombo.SelectedIndex = 0;
        }

        if (DiscountPresetCombo.Items.Count > 0)
        {
            DiscountPresetCombo.SelectedIndex = 0;
        }

        // The capped amount and the grant are stored, and the box is rewritten to show the capped
        // value instead of what was typed.
        _manualDiscountAmount = preview;
        _manualDiscountGrant = grant;
        ManualDiscountValueBox.Text = preview.ToString("N0", IdCulture);
        SetManualDiscountStatus(
            isAdmin
                ? $"Aktif: {FormatIdr(preview)}"
                : requireToken
                    ? $"Aktif: {FormatIdr(preview)}, token dipakai"
                    : $"Aktif: {FormatIdr(preview)}, tercatat di monitoring",
            false);
        UpdateDiscountPopupAmount();
        UpdateTotals();
    }
}
