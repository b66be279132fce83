/*
 * Lets staff build a follow-up order from an earlier sale and check it out against that sale. On
 * load it fetches discount presets, payment methods and the reorder cart for the sale id, and
 * turns the cart items into editable lines in `_lines`. Catalog search then adds more lines, and
 * quantity, discount and payment controls feed `UpdateTotal`. Every line's PropertyChanged is
 * routed to `OnLinePropertyChanged` so totals follow edits, and `_searchSeq` discards stale search
 * responses. `OnPayClick` posts one checkout request linked to the parent sale and closes with
 * DialogResult true, leaving the receipt in `CompletedReceipt`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class PosPesanLagiWindow : Window
{
    /// <summary>
    /// Used only by FormatIdr, so amounts come out in Indonesian currency style with no decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IdCulture = new("id-ID");

    private readonly int _saleId;
    private readonly string? _approvalToken;
    /// <summary>
    /// Bound to ItemsList. Every line added here is subscribed to OnLinePropertyChanged, and
    /// OnRemoveLineClick unsubscribes before removing, so only listed lines drive the totals.
    /// </summary>
    private readonly ObservableCollection<PesanLagiLine> _lines = new();
    private readonly ObservableCollection<PesanLagiSearchHit> _searchHits = new();
    /// <summary>
    /// Each keystroke or type toggle stops and restarts this timer. The tick stops it and runs one
    /// search, so a burst of typing produces a single request 280 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(280) };
    /// <summary>
    /// Stays null until the reorder cart loads. OnPayClick returns at once while it is null, so a
    /// failed load leaves Pay inert.
    /// </summary>
    private PosReorderCart? _cart;
    private PosDiscountPreset? _selectedDiscount;
    private bool _paying;
    /// <summary>
    /// Incremented by every search that starts and by every query too short to search. A response
    /// is applied only if its captured value still matches, so older in-flight replies are dropped.
    /// </summary>
    private int _searchSeq;
    /// <summary>
    /// Either "produk" or "jasa". It is sent to the catalog API and decides which toggle button is
    /// painted as checked.
    /// </summary>
    private string _searchType = "produk";

    /// <summary>
    /// Set only after checkout succeeds, just before DialogResult becomes true. On cancel or any
    /// failure it stays null.
    /// </summary>
    public PosReceipt? CompletedReceipt { get; private set; }

    /// <summary>
    /// The approval token is forwarded to the reorder-cart fetch and is the default token for
    /// checkout, unless a prompt in OnPayClick replaces it.
    /// </summary>
    public PosPesanLagiWindow(int saleId, string? approvalToken = null, Window? owner = null)
    {
        _saleId = saleId;
        _approvalToken = approvalToken;
        InitializeComponent();
        Owner = owner;

        ItemsList.ItemsSource = _lines;
        SearchResults.ItemsSource = _searchHits;
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await RunSearchAsync();
        };
        // All network work waits until the window is shown.
        Loaded += OnLoadedAsync;
        // Paints the default "produk" state now; OnLoadedAsync may switch it to match the cart.
        StyleSearchTypeButtons();
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var filters = await App.Api.GetPosFiltersAsync();
            // Keeps presets with a positive id and a ValueActive that is null or positive, and
            // treats a null list as empty. The inserted Id 0 entry is recognised by
            // CalculateDiscount (Id <= 0), so choosing it yields no discount.
            var discounts = (filters.DiscountPresets
                               ?.Where(d => d.Id > 0 && (d.ValueActive is null or > 0))
                               .ToList()
                             ?? new List<PosDiscountPreset>());
            discounts.Insert(0, new PosDiscountPreset
            {
                Id = 0,
                Name = "Tanpa diskon",
                Type = "fixed",
                Value = 0,
            });
            DiscountCombo.ItemsSource = discounts;
            DiscountCombo.SelectedIndex = 0;

            try
            {
                // Only this call has its own catch. An error or an empty list falls back to the
                // built-in methods, while failures of the other loads go to the outer catch.
                var pm = await App.Api.GetPosPaymentMethodsAsync();
                PaymentCombo.ItemsSource = pm.Methods?.Count > 0 ? pm.Methods : DefaultPaymentMethods();
            }
            catch
            {
                PaymentCombo.ItemsSource = DefaultPaymentMethods();
            }
            PaymentCombo.SelectedIndex = 0;

            // A blank token is sent as null rather than as an empty string.
            _cart = await App.Api.GetPosReorderCartAsync(
                _saleId,
                string.IsNullOrWhiteSpace(_approvalToken) ? null : _approvalToken);

            TitleText.Text = $"Pesan lagi · {_cart.ParentInvoice}";
            SubtitleText.Text = string.IsNullOrWhiteSpace(_cart.CustomerName)
                ? "Mockup dari pesanan sebelumnya. Geser-geser ikut loket — tiket DISPATCH sama, catatan baru di bawah."
                : $"{_cart.CustomerName} · mockup dari pesanan sebelumnya";

            // Search starts on the type of the last product in the cart. Only a case-insensitive
            // "jasa" selects jasa; any other value, including null, selects produk.
            _searchType = string.Equals(_cart.LastProductType, "jasa", StringComparison.OrdinalIgnoreCase)
                ? "jasa"
                : "produk";
            StyleSearchTypeButtons();
            LoadingOverlay.Visibility = Visibility.Collapsed;

            foreach (var item in _cart.Items)
            {
                // A null ProductId becomes 0, and checkout later sends 0 as null. The variant is
                // rebuilt as an object carrying only its id.
                var line = new PesanLagiLine
                {
                    ProductId = item.ProductId ?? 0,
                    ParentProductId = item.ParentProductId,
                    PosAddonId = item.PosAddonId,
                    Name = item.Name,
                    Sku = item.Sku,
                    UnitLabel = item.UnitLabel,
                    ImageUrl = item.ImageUrl,
                    QtyTakeNow = item.QtyTakeNow,
                    QtyWait = item.QtyWait,
                    NameRoster = item.NameRoster,
                    Notes = item.Notes,
                    UnitPrice = item.UnitPrice,
                    Quantity = item.Quantity,
                    SelectedVariant = item.ProductVariantId is > 0 ? new PosProductVariant { Id = item.ProductVariantId.Value } : null,
                };
                // Subscribed after the initializer has set the values, so building the line does
                // not trigger UpdateTotal; the single call after the loops covers that.
                line.PropertyChanged += OnLinePropertyChanged;
                _lines.Add(line);
            }

            foreach (var line in _lines)
            {
                // Mockups load fire-and-forget after every line is in place. Each card fills in on
                // its own, and errors are not observed here.
                _ = line.LoadMockupAsync();
            }
            UpdateTotal();
            SearchBox.Focus();
        }
        catch (Exception ex)
        {
            // The overlay is collapsed only after the cart arrives, so a failure before that
            // leaves it covering the list, with the error shown.
            ShowError(HumanizeError(ex.Message));
        }
    }

    private void OnSearchTypeClick(object sender, RoutedEventArgs e)
    {
        // The toggle's Tag string becomes the search type; clicks on anything without a string Tag
        // are ignored.
        if (sender is not System.Windows.Controls.Primitives.ToggleButton b
            || b.Tag is not string type) return;
        _searchType = type;
        StyleSearchTypeButtons();
        // Restarting the debounce reruns the current query under the new type.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void StyleSearchTypeButtons()
    {
        // Both buttons are painted on every call, so the checked state and colours always mirror
        // `_searchType`.
        void Paint(System.Windows.Controls.Primitives.ToggleButton btn, bool on)
        {
            btn.IsChecked = on;
            btn.Background = on
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x02, 0x84, 0xC7))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF1, 0xF5, 0xF9));
            btn.Foreground = on
                ? System.Windows.Media.Brushes.White
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69));
            btn.BorderThickness = new Thickness(0);
            btn.FontWeight = FontWeights.SemiBold;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
        }
        Paint(SearchTypeProduk, _searchType == "produk");
        Paint(SearchTypeJasa, _searchType == "jasa");
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter skips the debounce: it cancels any pending tick, searches immediately, and adds
        // the hit directly when exactly one is found.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _searchDebounce.Stop();
            await RunSearchAsync();
            if (_searchHits.Count == 1) await AddSearchHitAsync(_searchHits[0]);
        }
        else if (e.Key == Key.Down && SearchResults.Visibility == Visibility.Visible && _searchHits.Count > 0)
        {
            SearchResults.Focus();
            SearchResults.SelectedIndex = 0;
        }
    }

    private async void OnSearchResultActivate(object sender, MouseButtonEventArgs e)
    {
        if (SearchResults.SelectedItem is PesanLagiSearchHit hit)
            await AddSearchHitAsync(hit);
    }

    private async void OnSearchResultKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (SearchResults.SelectedItem is not PesanLagiSearchHit hit) return;
        e.Handled = true;
        await AddSearchHitAsync(hit);
    }

    private async System.Threading.Tasks.Task RunSearchAsync()
    {
        // A query under 2 characters after trimming bumps the sequence so any in-flight reply is
        // discarded, then clears the results.
        var q = (SearchBox.Text ?? string.Empty).Trim();
        if (q.Length < 2)
        {
            _searchSeq++;
            _searchHits.Clear();
            SearchResults.Visibility = Visibility.Collapsed;
            SearchHintText.Text = "Ketik minimal 2 huruf untuk cari produk/jasa.";
            return;
        }
        // Worked example: typing "ka" starts search 1 and "kab" starts search 2. When reply 1
        // arrives, 1 != 2, so it is ignored and only reply 2 fills the list.
        var seq = ++_searchSeq;
        SearchHintText.Text = "Mencari…";
        try
        {
            var res = await App.Api.GetPosCatalogAsync(_searchType, q);
            if (seq != _searchSeq) return;
            _searchHits.Clear();
            // At most 12 hits are shown.
            foreach (var it in res.Items.Take(12))
                _searchHits.Add(PesanLagiSearchHit.FromCatalog(it));

            var has = _searchHits.Count > 0;
            SearchResults.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            SearchHintText.Text = has
                ? $"Ketemu {_searchHits.Count}, Enter / dobel-klik untuk tambah."
                : "Tidak ketemu. Coba kata lain.";
        }
        catch (Exception ex)
        {
            if (seq != _searchSeq) return;
            SearchHintText.Text = HumanizeError(ex.Message);
            SearchResults.Visibility = Visibility.Collapsed;
        }
    }

    private async System.Threading.Tasks.Task AddSearchHitAsync(PesanLagiSearchHit hit)
    {
        try
        {
            HideError();
            // Picks the first variant with stock, else the first variant at all, else null when
            // the product has none.
            var variants = (await App.Api.GetPosProductConfigAsync(hit.ProductId))
                .Variants ?? new List<PosProductVariant>();
            var selected = variants.FirstOrDefault(v => v.Stock > 0) ?? variants.FirstOrDefault();

            // Same product-size already in the list? Just bump quantity instead of
            // adding a near-twin row.
            var existing = _lines.FirstOrDefault(l =>
                l.ProductId == hit.ProductId
                && ((selected is null && l.ProductVariantId is null)
                    || (selected is not null && l.ProductVariantId == selected.Id)));

            if (existing is not null)
            {
                existing.Quantity += 1m;
            }
            else
            {
                // A new row starts at quantity 1. Its subscription is added after that assignment,
                // so UpdateTotal below is what counts it.
                var line = PesanLagiLine.FromCatalog(
                    hit.Name, hit.ProductId, hit.UnitLabel, hit.ImageUrl, hit.Price,
                    variants, selected);
                line.Quantity = 1m;
                line.PropertyChanged += OnLinePropertyChanged;
                _lines.Add(line);
                // Fire-and-forget mockup load — card fills in when the image lands.
                _ = line.LoadMockupAsync();
            }

            // Reveals the list again, since removing the last row may have left the overlay up.
            // Clearing SearchBox also fires OnSearchTextChanged, whose debounced search just
            // clears the results for the empty query.
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ItemsScroll.Visibility = Visibility.Visible;
            SearchBox.Text = string.Empty;
            _searchHits.Clear();
            SearchResults.Visibility = Visibility.Collapsed;
            SearchHintText.Text = "Ditambahkan. Cari lagi bila perlu.";
            UpdateTotal();
        }
        catch (Exception ex)
        {
            ShowError(HumanizeError(ex.Message));
        }
    }

    private void OnRemoveLineClick(object sender, RoutedEventArgs e)
    {
        // The row's button carries its line in Tag.
        if (sender is not Button b || b.Tag is not PesanLagiLine line) return;
        // Only ad-hoc extras can be dropped; catalog lines can be edited
        // to qty 0 via the field itself.
        if (!line.IsExtra) return;
        // Unsubscribing first keeps a removed line from recalculating totals if it changes later.
        line.PropertyChanged -= OnLinePropertyChanged;
        _lines.Remove(line);
        UpdateTotal();
        // With no rows left, the overlay reappears with a prompt to search.
        if (_lines.Count == 0)
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingOverlay.Text = "Belum ada item. Cari produk/jasa di atas untuk menambah.";
        }
    }

    private void OnLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only properties that can change a line's subtotal trigger a recalculation; other
        // changes, such as a mockup arriving, are ignored.
        if (e.PropertyName is nameof(PesanLagiLine.Quantity)
            or nameof(PesanLagiLine.QuantityText)
            or nameof(PesanLagiLine.UnitPrice)
            or nameof(PesanLagiLine.SelectedVariant))
        {
            UpdateTotal();
        }
    }

    private void UpdateTotal()
    {
        // The sum covers every row, including zero-quantity ones. The total is clamped at 0.
        var subtotal = _lines.Sum(l => l.Subtotal);
        var discount = CalculateDiscount(subtotal);
        var total = Math.Max(0m, subtotal - discount);
        SubtotalHintText.Text = "Subtotal " + FormatIdr(subtotal);
        // The discount line and the check mark on the button appear only when a discount actually
        // applies.
        if (discount > 0)
        {
            DiscountHintText.Text = "Diskon − " + FormatIdr(discount);
            DiscountHintText.Visibility = Visibility.Visible;
            DiscountButton.Content = "% Diskon ✓";
        }
        else
        {
            DiscountHintText.Visibility = Visibility.Collapsed;
            DiscountButton.Content = "% Diskon";
        }
        TotalText.Text = FormatIdr(total);
    }

    private decimal CalculateDiscount(decimal subtotal)
    {
        var preset = _selectedDiscount;
        // No discount without a preset, for the Id 0 placeholder, or when the subtotal is not
        // positive. Percent example: subtotal 150000 at Value 10 gives 15000, rounded to whole
        // rupiah. A fixed Value of 200000 on a 150000 subtotal is capped at 150000, and a negative
        // result becomes 0.
        if (preset == null || preset.Id <= 0 || subtotal <= 0) return 0m;
        var d = string.Equals(preset.Type, "percent", StringComparison.OrdinalIgnoreCase)
            ? Math.Round(subtotal * preset.Value / 100m, 0)
            : preset.Value;
        return Math.Min(subtotal, Math.Max(0m, d));
    }

    private void OnDiscountClick(object sender, RoutedEventArgs e)
    {
        DiscountPanel.Visibility = DiscountPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnDiscountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Stores the chosen preset, so both UpdateTotal and OnPayClick read it from
        // `_selectedDiscount`.
        _selectedDiscount = DiscountCombo.SelectedItem as PosDiscountPreset;
        UpdateTotal();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancelling leaves CompletedReceipt null.
        DialogResult = false;
        Close();
    }

    private void OnQtyMinusClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is PesanLagiLine line)
            line.Quantity = Math.Max(0m, line.Quantity - 1m);
    }

    private void OnQtyPlusClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is PesanLagiLine line)
            line.Quantity = line.Quantity + 1m;
    }

    private void OnQtyBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is PesanLagiLine line)
        {
            // Typed quantities are committed only when the box loses focus, and totals are
            // refreshed explicitly afterwards.
            line.CommitQuantityText();
            UpdateTotal();
        }
    }

    private async void OnPayClick(object sender, RoutedEventArgs e)
    {
        // `_paying` blocks a second submission while a checkout request is in flight.
        if (_paying || _cart is null) return;
        HideError();

        // Only rows with a positive quantity are sent, and subtotal and discount are recomputed
        // over just those rows.
        var activeLines = _lines.Where(l => l.Quantity > 0).ToList();
        if (activeLines.Count == 0)
        {
            ShowError("Isi qty tambahan minimal 1 item.");
            return;
        }
        var pm = PaymentCombo.SelectedItem as PosPaymentMethod;
        if (pm == null || string.IsNullOrWhiteSpace(pm.Value))
        {
            ShowError("Pilih metode bayar.");
            return;
        }

        var subtotal = activeLines.Sum(l => l.Subtotal);
        var discount = CalculateDiscount(subtotal);
        var gross = Math.Max(0m, subtotal - discount);
        // Non-digits are dropped, so "Rp 1.250.000" parses to 1250000. An empty box gives 0.
        var paid = ParseIdr(PaidAmountBox.Text);
        // Admin status comes from the owner MainWindow, or else the first open MainWindow. With no
        // window or no user, the person is treated as non-admin.
        var mainWin = Owner as MainWindow
            ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        var isAdmin = mainWin?.CurrentUser?.IsAdmin == true;

        // Bayar/DP ditinggal kosong: non-admin butuh token atau konfirmasi;
        // admin boleh lanjut tanpa membayar.
        var approvalToken = _approvalToken;

        // The gate applies only when something is owed, nothing is paid, and the user is not an
        // admin. A null prompt means cancelled. A non-blank answer replaces the token, and a blank
        // confirmation proceeds with the existing token.
        if (gross > 0 && paid <= 0 && !isAdmin)
        {
            var prompt = ApprovalGateUi.PromptTokenOrConfirm(
                this,
                ApprovalGateUi.TokensRequired(this) ? "Token admin — tanpa bayar" : "Bayar tanpa DP",
                "Bayar/DP masih kosong.\nIsi DP/lunas, atau masukkan token Admin:",
                "Bayar/DP masih kosong.\nBoleh lanjut tanpa DP — tetap tercatat.",
                "Token karyawan…");
            if (prompt is null)
            {
                ShowError(ApprovalGateUi.TokensRequired(this)
                    ? "Isi Bayar/DP, atau masukkan token admin."
                    : "Bayar tanpa DP dibatalkan.");
                return;
            }
            if (!string.IsNullOrWhiteSpace(prompt))
                approvalToken = prompt;
        }

        // With gross 100000: paid 0 shows no payment, paid 150000 shows Lunas with kembalian
        // 50000, and paid 40000 shows DP with sisa 60000.
        var payLabel = paid <= 0
            ? "Tanpa bayar (DP 0)"
            : paid >= gross
                ? $"Lunas {FormatIdr(paid)}" + (paid > gross ? $", kembalian {FormatIdr(paid - gross)}" : "")
                : $"DP {FormatIdr(paid)} (sisa {FormatIdr(gross - paid)})";
        var discountLabel = discount > 0 ? $"\nDiskon: − {FormatIdr(discount)}" : "";

        var ok = MessageBox.Show(
            $"Konfirmasi pesan lagi?\n\nSubtotal: {FormatIdr(subtotal)}{discountLabel}\nTotal: {FormatIdr(gross)}\nBayar: {payLabel}",
            "Pesan lagi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;

        _paying = true;
        PayButton.IsEnabled = false;
        try
        {
            var items = activeLines.Select(line =>
            {
                // A line that had waiting quantity and nothing taken now sends its whole quantity
                // as wait. For example, QtyWait 2, QtyTakeNow 0 and Quantity 3 give takeNow 0 and
                // wait 3; every other line sends its whole quantity as take-now.
                var takeNow = line.QtyWait > 0m && line.QtyTakeNow <= 0m ? 0m : line.Quantity;
                var wait = line.QtyWait > 0m && line.QtyTakeNow <= 0m ? line.Quantity : 0m;
                return new PosCheckoutItem
                {
                    ProductId = line.ProductId > 0 ? line.ProductId : null,
                    ProductVariantId = line.ProductVariantId is > 0 ? line.ProductVariantId : null,
                    ParentProductId = line.ParentProductId is > 0 ? line.ParentProductId : null,
                    PosAddonId = line.PosAddonId is > 0 ? line.PosAddonId : null,
                    Name = line.CheckoutName,
                    Quantity = line.Quantity,
                    QtyTakeNow = takeNow,
                    QtyWait = wait,
                    UnitPrice = line.UnitPrice,
                    Sku = line.Sku,
                    UnitLabel = line.UnitLabel,
                    Notes = line.Notes,
                    NameRoster = line.NameRoster,
                };
            }).ToList();

            var selectedDiscount = _selectedDiscount;
            var request = new PosCheckoutRequest
            {
                PaymentMethod = pm!.Value!.Trim().ToLowerInvariant(),
                PaidAmount = paid,
                Discount = discount,
                DiscountPresetId = selectedDiscount != null && selectedDiscount.Id > 0
                    ? selectedDiscount.Id
                    : null,
                CustomerId = _cart.CustomerId is > 0 ? _cart.CustomerId : null,
                NeedsDelivery = false,
                FulfillmentMode = "pickup",
                ApprovalToken = approvalToken,
                ParentSaleId = _cart.ParentSaleId,
                Items = items,
            };

            // On success the window closes with true. On failure it stays open with the error
            // shown, and the finally block re-enables Pay.
            var receipt = await App.Api.CheckoutPosAsync(request);
            CompletedReceipt = receipt;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError(HumanizeError(ex.Message));
        }
        finally
        {
            _paying = false;
            PayButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Built-in methods used when the API call fails or returns none.
    /// </summary>
    private static List<PosPaymentMethod> DefaultPaymentMethods() =>
    [
        new PosPaymentMethod { Value = "cash", Label = "Tunai" },
        new PosPaymentMethod { Value = "transfer", Label = "Transfer Bank" },
        new PosPaymentMethod { Value = "qris", Label = "QRIS" },
        new PosPaymentMethod { Value = "debit", Label = "Kartu Debit" },
        new PosPaymentMethod { Value = "credit", Label = "Kartu Kredit" }
    ];

    private static string FormatIdr(decimal amount) =>
        amount.ToString("C0", IdCulture).Replace("Rp", "Rp ").Replace("\u00A0", " ");

    private static decimal ParseIdr(string? raw)
    {
        // Every non-digit is removed, including separators and signs, so "1.500,50" becomes
        // 150050. A value too large for decimal fails TryParse and gives 0.
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return decimal.TryParse(digits, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }

    /// <summary>Strip raw JSON error bodies down to their first message for dialogs.</summary>
    private static string HumanizeError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "Gagal memproses pesan lagi.";

        // Only text that looks like JSON is parsed. For {"message":"x","errors":["Stok kurang"]}
        // it returns "Stok kurang": the first non-empty array property wins, and its first element
        // must be a string. Any parse or type error falls back to the original text, and root
        // arrays are returned unchanged.
        if (message.TrimStart().StartsWith('{') || message.TrimStart().StartsWith('['))
        {
            try
            {
                using var doc = JsonDocument.Parse(message);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.Array
                            && prop.Value.GetArrayLength() > 0)
                        {
                            return prop.Value[0].GetString() ?? message;
                        }
                    }
                }
            }
            catch
            {
                // keep original message
            }
        }

        return message;
    }
}
