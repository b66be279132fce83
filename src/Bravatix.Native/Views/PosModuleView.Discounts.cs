/*
 * Drives the point-of-sale discount screens: a per-line discount panel, and an order-level overlay
 * with store presets, a free VIP discount, a manual discount and a server-checked promo code. Each
 * apply path stores its result in fields (_vipDiscountKind/_vipDiscountValue,
 * _manualDiscountAmount/_manualDiscountGrant, the _appliedPromo* fields, or the preset selected in
 * DiscountCombo) and then calls UpdateTotals to recompute the cart. The VIP, real-preset and promo
 * paths each clear the other sources first, while the manual path clears only VIP and promo.
 * DiscountPresetCombo mirrors DiscountCombo: chip buttons set the preset combo, and its change
 * handler copies the choice back. Opening the overlay rebuilds each panel from the stored fields,
 * so text that was typed but never applied is discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using Svg.Skia;
using Velopack;
using Bravatix.Native.Models;
using WinForms = System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MediaColor = System.Windows.Media.Color;
using Microsoft.Web.WebView2.Core;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// The radio and the value box both re-render the preview, so switching between percent and
    /// nominal recomputes it from the same typed value.
    /// </summary>
    private void OnLineDiscountKindChanged(object? sender, RoutedEventArgs e) => RefreshLineDiscountPreview();

    private void OnLineDiscountValueChanged(object? sender, TextChangedEventArgs e) => RefreshLineDiscountPreview();

    /// <summary>
    /// Enter runs the same path as the Apply button, and marking the key handled keeps other
    /// handlers from reacting to the same keypress.
    /// </summary>
    private void OnLineDiscountValueKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        OnApplyLineDiscountClick(sender, e);
    }

    private void RefreshLineDiscountPreview()
    {
        // Nothing is previewed until the preview element exists and a cart line is targeted.
        if (LineDiscountPreviewText == null || _lineDiscountTarget == null)
            return;
        var preview = PreviewLineDiscountAmount(_lineDiscountTarget);
        LineDiscountPreviewText.Text = FormatIdr(preview);
    }

    /// <summary>
    /// Computes what applying would give, without touching the line: the text is parsed with
    /// IdCulture, then with the invariant culture, and falls back to 0. Percent is capped at 100
    /// and rounded to whole units away from zero, nominal is taken as is, and the result is clamped
    /// to 0..gross. For example, gross 25,000 at 12.5% gives 3,125, while 150% caps to 100% and
    /// gives 25,000, and a nominal 30,000 becomes 25,000.
    /// </summary>
    private decimal PreviewLineDiscountAmount(PosCartLine line)
    {
        var raw = (LineDiscountValueBox.Text ?? "").Trim();
        if (!decimal.TryParse(raw, NumberStyles.Number, IdCulture, out var value) &&
            !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            value = 0;
        value = Math.Max(0, value);
        decimal gross = line.GrossSubtotal;
        // A line with no positive gross, or a non-positive value, previews as zero.
        if (gross <= 0 || value <= 0)
            return 0;
        decimal preview = (LineDiscountPercentRadio.IsChecked == true)
            ? Math.Round(gross * Math.Min(100, value) / 100, 0, MidpointRounding.AwayFromZero)
            : value;
        return Math.Min(gross, Math.Max(0, preview));
    }

    /// <summary>
    /// Parses the box the same way as the preview, but an entry of 0, or text that neither culture
    /// can parse, clears the line discount instead of storing a zero.
    /// </summary>
    private void OnApplyLineDiscountClick(object? sender, RoutedEventArgs e)
    {
        // With no target line there is nothing to apply, but the panel still closes.
        if (_lineDiscountTarget == null)
        {
            CloseLineDiscountPanel();
            return;
        }

        var raw = (LineDiscountValueBox.Text ?? "").Trim();
        if (!decimal.TryParse(raw, NumberStyles.Number, IdCulture, out var value) &&
            !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            value = 0;
        value = Math.Max(0, value);
        var isPercent = LineDiscountPercentRadio.IsChecked == true;
        if (isPercent)
            value = Math.Min(100, value);
        if (value <= 0)
            _lineDiscountTarget.ClearLineDiscount();
        else
            _lineDiscountTarget.SetLineDiscount(isPercent ? "percent" : "nominal", value);
        // Totals are recomputed before the panel closes, so the cart already shows the new line
        // amount.
        UpdateTotals();
        CloseLineDiscountPanel();
    }

    /// <summary>
    /// The null-conditional lets this run with no target. Totals are still refreshed and the panel
    /// still closes.
    /// </summary>
    private void OnClearLineDiscountClick(object? sender, RoutedEventArgs e)
    {
        _lineDiscountTarget?.ClearLineDiscount();
        UpdateTotals();
        CloseLineDiscountPanel();
    }

    /// <summary>
    /// Opens the order discount overlay. It first closes the cart's extra-actions popup, shares the
    /// preset list with DiscountCombo, then rebuilds chips and panels from the stored state and
    /// flags the Discount button active and the Suket button inactive.
    /// </summary>
    private void OnDiscountPanelClick(object? sender, RoutedEventArgs e)
    {
        if (CartMorePopup?.IsOpen == true)
            CartMorePopup.IsOpen = false;

        // The list is copied only while the preset combo has none, so a later change to
        // DiscountCombo's source is not carried over.
        if (DiscountPresetCombo.ItemsSource == null && DiscountCombo.ItemsSource != null)
            DiscountPresetCombo.ItemsSource = DiscountCombo.ItemsSource;

        // A different selection here raises OnDiscountPresetComboChanged, which writes the item
        // back to DiscountCombo and recalculates totals.
        DiscountPresetCombo.SelectedItem = DiscountCombo.SelectedItem;
        RebuildDiscountPresetButtons();
        RefreshVipDiscountPanel();
        RefreshManualDiscountPanel();
        UpdateDiscountPopupAmount();
        DiscountOverlay.Visibility = Visibility.Visible;
        SetCartActionActive(DiscountButton, true);
        SetCartActionActive(SuketButton, false);
    }

    /// <summary>
    /// Only a saved customer (positive Id) flagged IsVip qualifies.
    /// </summary>
    private bool HasVipCustomerSelected()
        => _selectedCustomer is { Id: > 0, IsVip: true };

    /// <summary>
    /// Shows the VIP panel and refills it from the stored VIP state when a VIP customer is
    /// selected. Otherwise a stored VIP discount is dropped and totals are recomputed, so switching
    /// to a non-VIP customer removes the discount.
    /// </summary>
    private void RefreshVipDiscountPanel()
    {
        var vip = HasVipCustomerSelected();
        VipDiscountPanel.Visibility = vip ? Visibility.Visible : Visibility.Collapsed;
        if (VipDiscountHintText != null)
            VipDiscountHintText.Visibility = Visibility.Collapsed;

        DiscountPopupTitleText.Text = vip
            ? "Diskon pesanan, VIP"
            : "Diskon pesanan";
        if (DiscountPopupHelpBtn != null)
        {
            DiscountPopupHelpBtn.ToolTip = vip
                ? "VIP: isi persen atau nominal bebas di kotak kuning.\nAtau tetap bisa pakai preset / manual / kode promo."
                : "Persen/nominal bebas: member Gold/Platinum.\nLainnya: preset Admin, diskon manual (terpantau), atau kode promo.";
        }

        if (vip)
        {
            // A missing tier falls back to "vip", and the tier is shown uppercased after the
            // member name.
            var tier = (_selectedCustomer!.Tier ?? "vip").Trim().ToUpperInvariant();
            VipDiscountMemberText.Text = _selectedCustomer.Name + ", " + tier;

            // Percent is shown with up to two decimals and nominal as a grouped integer. The
            // radios follow the stored kind.
            if (!string.IsNullOrWhiteSpace(_vipDiscountKind) && _vipDiscountValue > 0)
            {
                VipDiscountValueBox.Text = _vipDiscountKind == "percent"
                    ? _vipDiscountValue.ToString("0.##", IdCulture)
                    : _vipDiscountValue.ToString("N0", IdCulture);
                VipDiscountPercentRadio.IsChecked = _vipDiscountKind == "percent";
                VipDiscountNominalRadio.IsChecked = _vipDiscountKind == "nominal";
                SetVipDiscountStatus(
                    _vipDiscountKind == "percent"
                        ? $"Aktif: {_vipDiscountValue:0.##}%"
                        : "Aktif: " + FormatIdr(_vipDiscountValue),
                    isError: false);
            }
            else
            {
                // With no active VIP discount the box resets to 0 and percent is the default kind.
                VipDiscountValueBox.Text = "0";
                VipDiscountPercentRadio.IsChecked = true;
                SetVipDiscountStatus(string.Empty, false);
            }
            return;
        }

        if (!string.IsNullOrWhiteSpace(_vipDiscountKind))
            ClearVipDiscount(updateTotals: true);
    }

    private void OnVipDiscountKindChanged(object? sender, RoutedEventArgs e)
    {
        // Saat input aktif, belum diterapkan ke keranjang sampai tombol Terapkan (duit belum berubah).
    }

    private void OnVipDiscountValueKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        OnApplyVipDiscountClick(sender, e);
    }

    /// <summary>
    /// Validates and stores a VIP discount. Blank text or "0" removes it. The text has "Rp"
    /// stripped, every dot removed and commas turned into dots, and is then parsed with the
    /// invariant culture, falling back to IdCulture on the raw text. For example, "Rp 1.250.000"
    /// gives 1250000 and "12,5" gives 12.5, but "12.5" becomes 125.
    /// </summary>
    private void OnApplyVipDiscountClick(object? sender, RoutedEventArgs e)
    {
        if (!HasVipCustomerSelected())
        {
            SetVipDiscountStatus("Pilih pelanggan Gold/Platinum terdaftar dulu.", isError: true);
            return;
        }

        var raw = (VipDiscountValueBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw) || raw == "0")
        {
            ClearVipDiscount(updateTotals: true);
            SetVipDiscountStatus("Diskon VIP dihapus.", isError: false);
            UpdateDiscountPopupAmount();
            return;
        }

        decimal amount;
        var cleaned = raw.Replace("Rp", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(".", string.Empty)
            .Replace(",", ".")
            .Trim();
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) &&
            !decimal.TryParse(raw, NumberStyles.Number, IdCulture, out amount))
        {
            SetVipDiscountStatus("Nilai diskon tidak valid.", isError: true);
            return;
        }

        if (amount < 0) amount = 0;
        var isPercent = VipDiscountPercentRadio.IsChecked == true;
        // A percent over 100 is rejected with a message rather than capped, which differs from the
        // line discount.
        if (isPercent && amount > 100)
        {
            SetVipDiscountStatus("Persen maksimal 100%.", isError: true);
            return;
        }

        // Satu sumber diskon: dropdown toko & manual harus lepas agar subtotal/promo/tunai tidak bentrok.
        ClearAppliedPromoCode(clearInput: true);
        ClearManualDiscount(updateTotals: false);
        SetManualDiscountStatus(string.Empty, false);
        if (ManualDiscountValueBox != null)
            ManualDiscountValueBox.Text = "0";
        if (DiscountCombo.Items.Count > 0)
            DiscountCombo.SelectedIndex = 0;
        // Resetting the preset combo can run OnDiscountPresetComboChanged, which recalculates
        // totals before the VIP fields below are set. The UpdateTotals at the end brings the
        // totals up to date.
        if (DiscountPresetCombo.Items.Count > 0)
            DiscountPresetCombo.SelectedIndex = 0;

        // VIP state is written only after every competing source has been cleared.
        _vipDiscountKind = isPercent ? "percent" : "nominal";
        _vipDiscountValue = amount;
        SetVipDiscountStatus(
            isPercent ? $"Aktif: {amount:0.##}%" : "Aktif: " + FormatIdr(amount),
            isError: false);
        UpdateDiscountPopupAmount();
        UpdateTotals();
    }

    private void OnClearVipDiscountClick(object? sender, RoutedEventArgs e)
    {
        ClearVipDiscount(updateTotals: true);
        VipDiscountValueBox.Text = "0";
        SetVipDiscountStatus("Diskon VIP dihapus.", isError: false);
        UpdateDiscountPopupAmount();
    }

    /// <summary>
    /// Resets the VIP fields. Totals are recomputed only when asked and the control is loaded, so
    /// callers that clear several sources pass false and call UpdateTotals once.
    /// </summary>
    private void ClearVipDiscount(bool updateTotals)
    {
        _vipDiscountKind = null;
        _vipDiscountValue = 0;
        if (updateTotals && IsLoaded)
            UpdateTotals();
    }

    private void OnManualDiscountValueKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        OnApplyManualDiscountClick(sender, e);
    }

    /// <summary>
    /// Parses the manual amount the same way as the VIP amount. Unparseable text, blank text or "0"
    /// clears the manual discount. An amount above either ManualDiscountAutoMax or the VIP limit
    /// (gross subtotal × MaxVipDiscountRate) needs admin approval, so only amounts within both
    /// limits apply straight away.
    /// </summary>
    private async void OnApplyManualDiscountClick(object? sender, RoutedEventArgs e)
    {
        var raw = (ManualDiscountValueBox.Text ?? string.Empty).Trim();
        decimal amount;
        var cleaned = raw.Replace("Rp", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(".", string.Empty)
            .Replace(",", ".")
            .Trim();
        var parsed = decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) ||
                     decimal.TryParse(raw, NumberStyles.Number, IdCulture, out amount);
        if (!parsed || raw.Length == 0 || raw == "0")
        {
            amount = 0;
            ClearManualDiscount(updateTotals: true);
            SetManualDiscountStatus(string.Empty, false);
            UpdateDiscountPopupAmount();
            return;
        }

        if (amount < 0)
            amount = 0;

        // The VIP limit is based on GrossSubtotal, the line amounts before line discounts, whereas
        // the promo check uses Subtotal.
        var subtotal = _cart.Sum(l => l.GrossSubtotal);
        var vipMax = subtotal * Rules.PosDiscountRules.MaxVipDiscountRate;
        var needGrant = amount > Rules.PosDiscountRules.ManualDiscountAutoMax || amount > vipMax;

        // VIP and promo are cleared before the approval wait, so they stay removed even if
        // approval is refused. The preset selection is left as it is.
        ClearVipDiscount(updateTotals: false);
        SetVipDiscountStatus(string.Empty, isError: false);
        ClearAppliedPromoCode(clearInput: true);

        if (needGrant)
        {
            // The prompt shows the larger of the two limits, even though exceeding the smaller one
            // is enough to require approval.
            var cap = vipMax > Rules.PosDiscountRules.ManualDiscountAutoMax
                ? vipMax
                : Rules.PosDiscountRules.ManualDiscountAutoMax;
            SetManualDiscountStatus("Menunggu persetujuan dari kasir onsite...", isError: false);
            // The handler yields here while the admin responds, so other UI handlers can run
            // before the result comes back.
            var admin = await App.Api.EnsureAuthenticatedAdminAsync(
                $"Admin memberi diskon manual {FormatIdr(amount)} (batas minimal/VIP {FormatIdr(cap)}). Jika nominal sesuai persetujuan, mohon tekan \"ADMIN MEMBERIKAN DISKON\" pada layar kasir.",
                code: string.Empty,
                deviceId: Rules.PosAdminGrantRules.RequestDeviceIdManualDiscount,
                ownerOnly: false);
            // On refusal the manual discount is cleared, the error is shown and the cashier's
            // original text is restored for editing.
            if (!admin.Ok)
            {
                ClearManualDiscount(updateTotals: true);
                SetManualDiscountStatus(admin.Error ?? "Diskon manual dibatalkan.", isError: true);
                ManualDiscountValueBox.Text = raw;
                UpdateDiscountPopupAmount();
                return;
            }

            _manualDiscountAmount = amount;
            // Links the discount to its approval, using the grant id or, failing that, the request
            // id. Every clear, and every apply under the limits, resets it to null.
            _manualDiscountGrant = admin.GrantId ?? admin.RequestId;
            ManualDiscountValueBox.Text = amount.ToString("N0", IdCulture);
            SetManualDiscountStatus(
                "Diskon terbit: " + FormatIdr(amount) + ".\n" +
                "ID: " + (admin.RequestId ?? "-") + "\n" +
                "Pemberi: " + (admin.AdminEmail ?? "-"),
                isError: false);
            UpdateDiscountPopupAmount();
            UpdateTotals();
            return;
        }

        // Within both limits the discount applies at once, with no grant attached.
        _manualDiscountAmount = amount;
        _manualDiscountGrant = null;
        ManualDiscountValueBox.Text = amount > 0 ? amount.ToString("N0", IdCulture) : string.Empty;
        SetManualDiscountStatus(
            amount > 0
                ? "Diskon manual: " + FormatIdr(amount)
                : string.Empty,
            isError: false);
        UpdateDiscountPopupAmount();
        UpdateTotals();
    }

    private void OnClearManualDiscountClick(object? sender, RoutedEventArgs e)
    {
        ClearManualDiscount(updateTotals: true);
        ManualDiscountValueBox.Text = "0";
        SetManualDiscountStatus("Diskon manual dihapus.", isError: false);
        UpdateDiscountPopupAmount();
    }

    /// <summary>
    /// Follows the same deferred-recalculation rule as ClearVipDiscount.
    /// </summary>
    private void ClearManualDiscount(bool updateTotals)
    {
        _manualDiscountAmount = 0;
        _manualDiscountGrant = null;
        if (updateTotals && IsLoaded)
            UpdateTotals();
    }

    /// <summary>
    /// Error messages are red and others teal. An empty message hides the text entirely.
    /// </summary>
    private void SetManualDiscountStatus(string message, bool isError)
    {
        if (ManualDiscountStatusText == null)
            return;
        ManualDiscountStatusText.Text = message;
        ManualDiscountStatusText.Foreground = new SolidColorBrush(
            isError ? Color.FromRgb(220, 38, 38) : Color.FromRgb(15, 118, 110));
        ManualDiscountStatusText.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the panel from the stored amount, so an unapplied entry is replaced by the active
    /// value or by 0.
    /// </summary>
    private void RefreshManualDiscountPanel()
    {
        if (ManualDiscountValueBox == null)
            return;
        if (_manualDiscountAmount > 0)
        {
            ManualDiscountValueBox.Text = _manualDiscountAmount.ToString("N0", IdCulture);
            SetManualDiscountStatus("Aktif: " + FormatIdr(_manualDiscountAmount), isError: false);
        }
        else
        {
            ManualDiscountValueBox.Text = "0";
            SetManualDiscountStatus(string.Empty, isError: false);
        }
    }

    /// <summary>
    /// Same pattern as the manual status, but uses amber for non-error messages.
    /// </summary>
    private void SetVipDiscountStatus(string message, bool isError)
    {
        VipDiscountStatusText.Text = message;
        VipDiscountStatusText.Foreground = new SolidColorBrush(
            isError ? Color.FromRgb(220, 38, 38) : Color.FromRgb(180, 83, 9));
        VipDiscountStatusText.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnCloseDiscountPanelClick(object? sender, RoutedEventArgs e) => CloseDiscountOverlay();

    /// <summary>
    /// A click on the dimmed backdrop closes the overlay.
    /// </summary>
    private void OnDiscountOverlayClick(object? sender, MouseButtonEventArgs e) => CloseDiscountOverlay();

    private void CloseDiscountOverlay()
    {
        DiscountOverlay.Visibility = Visibility.Collapsed;
        SetCartActionActive(DiscountButton, false);
    }

    /// <summary>
    /// The active state is kept in Tag as "Active", and null clears it.
    /// </summary>
    private static void SetCartActionActive(Button? button, bool active)
    {
        if (button == null)
            return;
        button.Tag = active ? "Active" : null;
    }

    /// <summary>
    /// Marking clicks inside the panel handled stops them from bubbling to the backdrop and closing
    /// the overlay.
    /// </summary>
    private void OnDiscountPanelInnerClick(object? sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Skipped before load, so selections made during setup cannot clear discounts. Only a real
    /// preset (Id &gt; 0) clears promo, VIP and manual. Picking the no-preset entry leaves them
    /// alone, and the choice is then mirrored to DiscountCombo.
    /// </summary>
    private void OnDiscountPresetComboChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        if (DiscountPresetCombo.SelectedItem is not PosDiscountPreset selected)
            return;

        if (selected.Id > 0)
        {
            ClearAppliedPromoCode(clearInput: true);
            ClearVipDiscount(updateTotals: false);
            SetVipDiscountStatus(string.Empty, isError: false);
            ClearManualDiscount(updateTotals: false);
            SetManualDiscountStatus(string.Empty, false);
            if (ManualDiscountValueBox != null)
                ManualDiscountValueBox.Text = "0";
        }

        DiscountCombo.SelectedItem = selected;
        RebuildDiscountPresetButtons();
        UpdateDiscountPopupAmount();
        UpdateTotals();
    }

    /// <summary>
    /// Recreates the chip buttons. Presets come from the preset combo, then the main combo, then an
    /// empty list. A chip counts as selected when Id matches and Name matches case-insensitively.
    /// The layout is a top row holding the no-preset chip, then "Rupiah" and "Persen" groups sorted
    /// by ascending Value, and each group header appears only when that group has chips.
    /// </summary>
    private void RebuildDiscountPresetButtons()
    {
        if (DiscountPresetButtonsHost == null)
            return;
        DiscountPresetButtonsHost.Children.Clear();

        var allPresets = (DiscountPresetCombo.ItemsSource as IEnumerable<PosDiscountPreset>
                          ?? DiscountCombo.ItemsSource as IEnumerable<PosDiscountPreset>
                          ?? Array.Empty<PosDiscountPreset>()).ToList();

        var selected = DiscountPresetCombo.SelectedItem as PosDiscountPreset
                       ?? DiscountCombo.SelectedItem as PosDiscountPreset;

        bool IsSelected(PosDiscountPreset preset)
            => selected != null
               && selected.Id == preset.Id
               && string.Equals(selected.Name, preset.Name, StringComparison.OrdinalIgnoreCase);

        // Only the first entry with a non-positive Id becomes the no-preset chip. Any others are
        // not shown.
        var noneChip = allPresets.FirstOrDefault(p => p.Id <= 0);
        var fixedChips = allPresets.Where(IsFixedDiscountPreset).OrderBy(p => p.Value).ToList();
        var percentChips = allPresets.Where(IsPercentDiscountPreset).OrderBy(p => p.Value).ToList();

        var topLine = new WrapPanel();
        if (noneChip != null)
            topLine.Children.Add(CreateDiscountPresetButton(noneChip, IsSelected(noneChip)));
        // The top row is added even when there is no no-preset entry.
        DiscountPresetButtonsHost.Children.Add(topLine);

        if (fixedChips.Count > 0)
        {
            DiscountPresetButtonsHost.Children.Add(new TextBlock
            {
                Text = "Rupiah",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 8, 0, 4)
            });
            var fixedPanel = new WrapPanel();
            foreach (var preset in fixedChips)
                fixedPanel.Children.Add(CreateDiscountPresetButton(preset, IsSelected(preset)));
            DiscountPresetButtonsHost.Children.Add(fixedPanel);
        }

        if (percentChips.Count > 0)
        {
            DiscountPresetButtonsHost.Children.Add(new TextBlock
            {
                Text = "Persen",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 8, 0, 4)
            });
            var pctPanel = new WrapPanel();
            foreach (var preset in percentChips)
                pctPanel.Children.Add(CreateDiscountPresetButton(preset, IsSelected(preset)));
            DiscountPresetButtonsHost.Children.Add(pctPanel);
        }
    }

    /// <summary>
    /// A preset is percent only when its trimmed Type equals "percent", ignoring case. Any other
    /// positive-Id preset, including one with a null or unknown Type, counts as fixed.
    /// </summary>
    private static bool IsPercentDiscountPreset(PosDiscountPreset preset)
        => preset.Id > 0 && string.Equals((preset.Type ?? string.Empty).Trim(), "percent", StringComparison.OrdinalIgnoreCase);

    private static bool IsFixedDiscountPreset(PosDiscountPreset preset)
        => preset.Id > 0 && !IsPercentDiscountPreset(preset);

    /// <summary>
    /// Value 12.5 as percent gives "12.5%" in the invariant culture. Value 50000 as fixed gives "Rp
    /// 50.000" with id-ID grouping.
    /// </summary>
    private static string PresetChipLabel(PosDiscountPreset preset)
    {
        if (preset.Id <= 0)
            return "Tanpa";
        if (IsPercentDiscountPreset(preset))
            return preset.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        return "Rp " + preset.Value.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));
    }

    private Button CreateDiscountPresetButton(PosDiscountPreset preset, bool selected)
    {
        var label = PresetChipLabel(preset);
        // Trimming commas and spaces from the ends means a missing part leaves no dangling
        // separator, so an empty Name with ValueLabel "10%" gives "10%".
        var tip = preset.Id <= 0
            ? "Tanpa diskon preset"
            : $"{preset.Name}, {preset.ValueLabel}".Trim(',', ' ');

        var background = selected ? Color.FromRgb(226, 232, 240) : Colors.White;
        var border = selected ? Color.FromRgb(15, 23, 42) : Color.FromRgb(203, 213, 225);
        var hover = selected ? Color.FromRgb(203, 213, 225) : Color.FromRgb(241, 245, 249);

        var button = new Button
        {
            Content = label,
            Tag = preset,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 36,
            MinWidth = 64,
            Cursor = Cursors.Hand,
            FontSize = 13,
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium,
            Foreground = new SolidColorBrush(selected ? Color.FromRgb(15, 23, 42) : Color.FromRgb(51, 65, 85)),
            ToolTip = tip,
            Template = BuildDiscountPresetButtonTemplate(background, border, hover)
        };

        // Clicking the chip that is already selected would raise no SelectionChanged, so it only
        // rebuilds. Any other chip sets the combo, whose handler rebuilds the chips and
        // recalculates totals.
        button.Click += (_, _) =>
        {
            if (ReferenceEquals(DiscountPresetCombo.SelectedItem, preset))
            {
                RebuildDiscountPresetButtons();
                return;
            }
            DiscountPresetCombo.SelectedItem = preset;
        };

        return button;
    }

    /// <summary>
    /// Builds a template per chip with its colors fixed in: a Border named "Bd" whose padding is
    /// template-bound to the button's Padding, holding a centered ContentPresenter. An IsMouseOver
    /// trigger swaps Bd's background to the hover color, so the setter's target name must match the
    /// border's Name.
    /// </summary>
    private static ControlTemplate BuildDiscountPresetButtonTemplate(Color background, Color border, Color hover)
    {
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.Name = "Bd";
        borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(background));
        borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(border));
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        borderFactory.AppendChild(contentPresenter);
        template.VisualTree = borderFactory;

        var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hover), "Bd"));
        template.Triggers.Add(trigger);

        return template;
    }

    /// <summary>
    /// Key handlers cannot await, so the task is discarded. The method reports its own failures
    /// through the status text.
    /// </summary>
    private void OnPromoCodeBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        _ = ApplyPromoCodeAsync();
    }

    private async void OnApplyPromoCodeClick(object? sender, RoutedEventArgs e)
        => await ApplyPromoCodeAsync();

    /// <summary>
    /// Applies a promo code: the code is uppercased, and a non-empty code and a positive Subtotal
    /// are required. The server checks it against that subtotal. An invalid code drops any previous
    /// promo but keeps the typed text. A valid one stores the returned code, label, amount and
    /// percent, writes the normalized code back into the box, and clears the preset, VIP and manual
    /// sources.
    /// </summary>
    private async Task ApplyPromoCodeAsync()
    {
        var code = PromoCodeBox.Text.Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            SetPromoCodeStatus("Masukkan kode diskon.", isError: true);
            return;
        }

        var subtotal = _cart.Sum(l => l.Subtotal);
        if (subtotal <= 0)
        {
            SetPromoCodeStatus("Keranjang masih kosong.", isError: true);
            return;
        }

        try
        {
            var validation = await App.Api.ValidatePosPromoAsync(code, subtotal);
            if (!validation.Valid)
            {
                // Status is set after the clear, because clearing blanks the status.
                ClearAppliedPromoCode(clearInput: false);
                SetPromoCodeStatus(validation.Message ?? "Kode tidak valid.", isError: true);
                UpdateTotals();
                return;
            }

            _appliedPromoCode = validation.Code ?? code;
            _appliedPromoLabel = validation.Label ?? code;
            // A missing amount from the server counts as 0, while the percent may stay null.
            _appliedPromoDiscountAmount = validation.DiscountAmount ?? 0;
            _appliedPromoPercent = validation.DiscountPercent;
            PromoCodeBox.Text = _appliedPromoCode;

            // Satu sumber diskon per transaksi: promo mengganti preset/manual/VIP.
            DiscountCombo.SelectedIndex = 0;
            DiscountPresetCombo.SelectedIndex = 0;
            ClearVipDiscount(updateTotals: false);
            SetVipDiscountStatus(string.Empty, isError: false);
            ClearManualDiscount(updateTotals: false);
            SetManualDiscountStatus(string.Empty, false);
            if (ManualDiscountValueBox != null)
                ManualDiscountValueBox.Text = "0";

            SetPromoCodeStatus($"{_appliedPromoLabel}, {_appliedPromoCode}", isError: false);
            UpdateDiscountPopupAmount();
            UpdateTotals();
        }
        catch (Exception ex)
        {
            // Any exception in the block is shown as the promo status. Fields assigned before the
            // failure keep their values.
            SetPromoCodeStatus(ex.Message, isError: true);
        }
    }

    private void SetPromoCodeStatus(string message, bool isError)
    {
        PromoCodeStatusText.Text = message;
        PromoCodeStatusText.Foreground = new SolidColorBrush(
            isError ? Color.FromRgb(220, 38, 38) : Color.FromRgb(5, 150, 105));
        PromoCodeStatusText.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Resets all four promo fields and always blanks the status, so callers that want a message
    /// set it afterwards.
    /// </summary>
    private void ClearAppliedPromoCode(bool clearInput)
    {
        _appliedPromoCode = null;
        _appliedPromoLabel = null;
        _appliedPromoDiscountAmount = 0;
        _appliedPromoPercent = null;
        if (clearInput)
            PromoCodeBox.Text = string.Empty;
        SetPromoCodeStatus(string.Empty, isError: false);
    }

}
