/*
 * Runs the POS screen's scanner status chip, the catalog card gestures, barcode/search lookups,
 * cart line merging and the sale channel and payment method pickers. Hardware detection runs on a
 * background task and posts its result back through the dispatcher, where a generation counter
 * drops any result that a newer probe has superseded. A successful scan records the scan time,
 * which also keeps the chip in its connected state, and then narrows the catalog to one card
 * before adding the product. Swipe, arrow and favorite handlers share _catalogSwipeStart and
 * _suppressCatalogCardClick, so a gesture does not also count as a card click that adds the
 * product. Cart additions merge into a matching line, and each new line reports its own edits so
 * the totals stay current.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    /// <summary>
    /// Picks one of four chip states in a fixed priority: busy, then paused, then connected, then
    /// ready to connect. With detectHardware true it also starts a background probe, and that probe
    /// calls back with false, so one refresh never leads to another probe.
    /// </summary>
    private void RefreshScannerStatusUi(bool detectHardware)
    {
        // Returns early when the named chip elements do not exist yet, so the method can be called
        // before the view is built.
        if (ScannerStatusChip is null || ScannerStatusTitle is null)
        {
            return;
        }

        if (detectHardware)
        {
            TryAutoConnectScanner();
            // The check time is stamped when the probe starts, not when it finishes.
            _lastScannerHardwareCheckUtc = DateTime.UtcNow;
        }

        // Capture counts as ready only when the control is shown, loaded and
        // ShouldCaptureGlobalBarcodeScan agrees. The paused tooltip links a false result to focus
        // sitting in a text box.
        var scanTargetReady = IsVisible && IsLoaded && ShouldCaptureGlobalBarcodeScan();
        // A scan within the last 30 minutes counts as connected even without a detected device.
        // For example, a scan 10 minutes ago gives 10 < 30, so the chip shows connected.
        var scannerReadyInSession =
            (DateTime.UtcNow - _lastSuccessfulScanUtc).TotalMinutes < 30;

        var scannerConnected = _scannerDeviceDetected || scannerReadyInSession;

        System.Windows.Media.Brush bg;
        System.Windows.Media.Brush border;
        System.Windows.Media.Brush titleFg;
        System.Windows.Media.Brush subFg;
        System.Windows.Media.Brush dot;
        string title;
        string subtitle;
        string tooltip;

        // Busy wins over every other state, and paused wins over connected, so a detected device
        // still shows paused while typing.
        if (_scanBusy)
        {
            bg = BrushFrom("#EFF6FF");
            border = BrushFrom("#93C5FD");
            titleFg = BrushFrom("#1D4ED8");
            subFg = BrushFrom("#60A5FA");
            dot = BrushFrom("#3B82F6");
            title = "Memproses…";
            subtitle = "Scan sedang dibaca";
            tooltip = "Sedang memproses hasil scan.";
        }
        else if (!scanTargetReady)
        {
            bg = BrushFrom("#FFFBEB");
            border = BrushFrom("#FCD34D");
            titleFg = BrushFrom("#B45309");
            subFg = BrushFrom("#D97706");
            dot = BrushFrom("#F59E0B");
            title = "Scanner pause";
            subtitle = "Sedang di kotak ketik";
            tooltip = "Fokus di kotak teks. Klik area katalog lalu scan lagi.";
        }
        else if (scannerConnected)
        {
            bg = BrushFrom("#ECFDF5");
            border = BrushFrom("#86EFAC");
            titleFg = BrushFrom("#166534");
            subFg = BrushFrom("#16A34A");
            dot = BrushFrom("#22C55E");
            title = "Scanner terhubung";
            subtitle = _scannerDeviceDetected
                ? ShortDeviceLabel(_scannerDeviceName)
                : "Siap scan barcode";
            tooltip = _scannerDeviceDetected
                ? $"Terhubung: {_scannerDeviceName}. Klik untuk ganti / cari perangkat."
                : "Scanner sudah pernah sukses scan di sesi ini. Klik untuk pilih perangkat.";
        }
        else
        {
            bg = BrushFrom("#F0F9FF");
            border = BrushFrom("#7DD3FC");
            titleFg = BrushFrom("#0369A1");
            subFg = BrushFrom("#0EA5E9");
            dot = BrushFrom("#38BDF8");
            title = "Scanner siap";
            subtitle = "Klik untuk hubungkan";
            tooltip = "POS siap scan. Klik untuk auto-detect atau cari nama perangkat USB/Bluetooth.";
        }

        ScannerStatusChip.Background = bg;
        ScannerStatusChip.BorderBrush = border;
        ScannerStatusChip.ToolTip = tooltip;
        ScannerStatusTitle.Text = title;
        ScannerStatusTitle.Foreground = titleFg;
        ScannerStatusSubtitle.Text = subtitle;
        ScannerStatusSubtitle.Foreground = subFg;
        ScannerStatusDot.Fill = dot;
    }

    /// <summary>
    /// Each call raises the generation and probes off the UI thread. It tries AutoConnect first and
    /// falls back to scanning the device list. Any exception becomes "not found" instead of a
    /// faulted task.
    /// </summary>
    private void TryAutoConnectScanner()
    {
        var generation = ++_scannerDetectGeneration;
        _ = Task.Run(() =>
        {
            bool found;
            string? name;
            try
            {
                var connected = BarcodeScannerDeviceService.AutoConnect();
                if (connected is not null)
                {
                    found = true;
                    name = connected.Name;
                }
                else
                {
                    (found, name) = DetectUsbBarcodeScanner();
                }
            }
            catch
            {
                found = false;
                name = null;
            }

            // The result is posted at Background priority, and all field writes happen back on the
            // UI thread.
            _ = Dispatcher.BeginInvoke(() =>
            {
                // This discards a stale probe. If calls produce generations 4 and 5 and probe 4
                // finishes last, then 4 != 5 and its result is ignored.
                if (generation != _scannerDetectGeneration)
                {
                    return;
                }

                _scannerDeviceDetected = found;
                _scannerDeviceName = name;
                RefreshScannerStatusUi(detectHardware: false);
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Names of up to 22 characters are kept whole. Longer ones are cut to 20 characters plus an
    /// ellipsis, so a 30-character name shows as 21 characters. A blank name gets a generic label.
    /// </summary>
    private static string ShortDeviceLabel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "USB terdeteksi";
        }

        return name.Length <= 22 ? name : name[..20] + "…";
    }

    /// <summary>
    /// Builds a new brush from the hex text on each call, then freezes it so WPF treats it as
    /// read-only and cheaper to render.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushFrom(string hex)
    {
        var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(hex)!;
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    /// <summary>
    /// Returns the first listed device flagged LooksLikeScanner. A failure while listing devices
    /// counts as no scanner.
    /// </summary>
    private static (bool Found, string? Name) DetectUsbBarcodeScanner()
    {
        try
        {
            var device = BarcodeScannerDeviceService.ListDevices()
                .FirstOrDefault(d => d.LooksLikeScanner);
            return device is null ? (false, null) : (true, device.Name);
        }
        catch
        {
            return (false, null);
        }
    }

    private static bool LooksLikeBarcodeScannerName(string haystack) =>
        BarcodeScannerDeviceService.LooksLikeBarcodeScannerName(haystack);

    /// <summary>
    /// Button-style click path. Card clicks go through OnCatalogCardClick instead, which honours
    /// the swipe suppression flag.
    /// </summary>
    private async void OnCatalogItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PosCatalogItem item })
        {
            return;
        }

        await AddProductAsync(item);
    }

    /// <summary>
    /// After a swipe or an arrow/favorite press, the flag is consumed here once and the click is
    /// swallowed, so the product is not added. Only that single following click is affected.
    /// </summary>
    private async void OnCatalogCardClick(object sender, MouseButtonEventArgs e)
    {
        if (_suppressCatalogCardClick)
        {
            _suppressCatalogCardClick = false;
            e.Handled = true;
            return;
        }

        if (sender is not FrameworkElement { DataContext: PosCatalogItem item })
        {
            return;
        }

        e.Handled = true;
        await AddProductAsync(item);
    }

    private void OnCatalogImageSwipeDown(object sender, MouseButtonEventArgs e)
    {
        // Records the start relative to the image and clears any stale suppression left from an
        // earlier gesture.
        _catalogSwipeStart = e.GetPosition((IInputElement)sender);
        _suppressCatalogCardClick = false;
    }

    private void OnCatalogImageSwipeMove(object sender, MouseEventArgs e)
    {
        // Tracks movement only between a recorded press and its release, while the left button is
        // held.
        if (_catalogSwipeStart is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: PosCatalogItem item } || !item.HasMultipleViews)
        {
            return;
        }

        // A horizontal drag of at least 48 units flips the view. Pressing at X=100 and moving to
        // 40 gives dx=-60, which shows the next view. Moving to 130 gives dx=30, which is ignored.
        var dx = e.GetPosition((IInputElement)sender).X - _catalogSwipeStart.Value.X;
        if (Math.Abs(dx) < 48)
        {
            return;
        }

        if (dx < 0)
        {
            item.ShowNextView();
        }
        else
        {
            item.ShowPreviousView();
        }

        // Clearing the start ends the gesture, so one drag flips only one view. The suppression
        // flag stops the next click from adding the item.
        _catalogSwipeStart = null;
        _suppressCatalogCardClick = true;
        e.Handled = true;
    }

    private void OnCatalogImageSwipeUp(object sender, MouseButtonEventArgs e)
    {
        // If the gesture swiped, the release is marked handled as well.
        _catalogSwipeStart = null;
        if (_suppressCatalogCardClick)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Arrow presses are handled here and set suppression, so the card click underneath does not
    /// add the product.
    /// </summary>
    private void OnCatalogViewPrevDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _suppressCatalogCardClick = true;
        _catalogSwipeStart = null;
        if (sender is FrameworkElement { DataContext: PosCatalogItem item })
        {
            item.ShowPreviousView();
        }
    }

    private void OnCatalogViewNextDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _suppressCatalogCardClick = true;
        _catalogSwipeStart = null;
        if (sender is FrameworkElement { DataContext: PosCatalogItem item })
        {
            item.ShowNextView();
        }
    }

    /// <summary>
    /// Toggles the favorite at once, then applies the server's answer, or restores the old value
    /// and shows a toast on failure. With favorites-only active, an unfavorited item triggers a
    /// reload without awaiting it, so the card drops out.
    /// </summary>
    private async void OnCatalogFavoriteDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _suppressCatalogCardClick = true;
        _catalogSwipeStart = null;

        if (sender is not FrameworkElement { DataContext: PosCatalogItem item })
        {
            return;
        }

        var previous = item.IsFavorite;
        item.IsFavorite = !previous;
        try
        {
            var result = await App.Api.TogglePosFavoriteAsync(item.Id);
            item.IsFavorite = result.IsFavorite;
            if (_favoritesOnly && !item.IsFavorite)
            {
                _ = LoadCatalogAsync();
            }
        }
        catch (Exception ex)
        {
            item.IsFavorite = previous;
            ShowPosToast(ex.Message);
        }
    }

    /// <summary>
    /// A found product clears the error, stamps the scan time that feeds the chip's 30-minute
    /// connected state, shows a single card and adds it with the scanned variant id. Otherwise the
    /// catalog reloads and the status reports the outcome.
    /// </summary>
    private async Task TryScanOrSearchAsync(string query)
    {
        try
        {
            StatusText.Text = "Cari…";
            var lookup = await App.Api.LookupPosAsync(query);

            if (lookup.Found && lookup.Product is not null)
            {
                CheckoutErrorText.Visibility = Visibility.Collapsed;
                _lastSuccessfulScanUtc = DateTime.UtcNow;
                RefreshScannerStatusUi(detectHardware: false);
                ShowScannedProductCard(lookup.Product);
                await AddCatalogItemAsync(lookup.Product, lookup.Variant?.Id);
                return;
            }

            CheckoutErrorText.Visibility = Visibility.Collapsed;
            await LoadCatalogAsync();
            var catalogCount = _liveCatalog?.Count ?? 0;

            // An error appears only when the input looks like a code and nothing matched. Free
            // text with no results just sets the status.
            if (LooksLikeBarcodeOrSku(query) && catalogCount == 0)
            {
                ShowCheckoutError(lookup.Message ?? $"Barcode/SKU '{query}' tidak ditemukan.");
                StatusText.Text = "Tidak ditemukan";
                return;
            }

            StatusText.Text = catalogCount > 0 ? "Hasil pencarian" : "Tidak ditemukan";
        }
        catch (Exception ex)
        {
            ShowCheckoutError(ex.Message);
            StatusText.Text = "Cari gagal";
        }
    }

    /// <summary>
    /// Cancels any thumbnail load still running before starting a new token, then replaces the
    /// catalog with this one product. Clearing _liveCatalog and setting the lock keep the view on
    /// the scan result.
    /// </summary>
    private void ShowScannedProductCard(PosCatalogItem product)
    {
        _thumbnailLoadCts?.Cancel();
        _thumbnailLoadCts = new CancellationTokenSource();
        var token = _thumbnailLoadCts.Token;

        _catalogLockedToScan = true;
        _liveCatalog = null;
        _pagedCatalog.Clear();
        _pagedCatalog.Add(product);
        CatalogItems.ItemsSource = _pagedCatalog;

        CatalogHint.Text = "Hasil scan — pilih ukuran di popup";
        CatalogHint.Visibility = Visibility.Visible;
        StatusText.Text = product.Name;
        UpdateCatalogPagerUi(0);

        // Re-layout is queued at Loaded priority, so it runs after the new item has been laid out.
        _ = Dispatcher.BeginInvoke(RelayoutCatalogCards, DispatcherPriority.Loaded);
        _ = LoadCatalogThumbnailsAsync([product], token);
    }

    /// <summary>
    /// A code needs at least three characters and no spaces. "ABC" qualifies, while "AB" and "kaos
    /// hitam" do not.
    /// </summary>
    private static bool LooksLikeBarcodeOrSku(string code) =>
        !string.IsNullOrWhiteSpace(code) && !code.Contains(' ') && code.Length >= 3;

    private async Task ScanBarcodeAsync(string code)
    {
        await TryScanOrSearchAsync(code);
    }

    /// <summary>
    /// Routes add failures from click handlers into the checkout error text instead of letting them
    /// escape an async void handler.
    /// </summary>
    private async Task AddProductAsync(PosCatalogItem item)
    {
        try
        {
            await AddCatalogItemAsync(item);
        }
        catch (Exception ex)
        {
            ShowCheckoutError(ex.Message);
        }
    }

    /// <summary>
    /// Skips the fetch when description, material or supplier is already filled, since the item
    /// counts as already enriched. Description, material, supplier and size chart are overwritten
    /// when the server has them, while GoodFor and Specs are filled only if the item's own are
    /// empty. Failures are ignored.
    /// </summary>
    private static async Task EnrichCatalogItemDetailAsync(PosCatalogItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Description)
            || !string.IsNullOrWhiteSpace(item.Material)
            || !string.IsNullOrWhiteSpace(item.Supplier))
        {
            return;
        }

        try
        {
            var detail = (await App.Api.GetPosProductAsync(item.Id)).Product;
            if (!string.IsNullOrWhiteSpace(detail.Description))
            {
                item.Description = detail.Description;
            }

            if (!string.IsNullOrWhiteSpace(detail.Material))
            {
                item.Material = detail.Material;
            }

            if (!string.IsNullOrWhiteSpace(detail.Supplier))
            {
                item.Supplier = detail.Supplier;
            }

            if (detail.SizeChart is not null)
            {
                item.SizeChart = detail.SizeChart;
            }

            if (!string.IsNullOrWhiteSpace(detail.GoodFor) && string.IsNullOrWhiteSpace(item.GoodFor))
            {
                item.GoodFor = detail.GoodFor;
            }

            if (detail.Specs.Count > 0 && item.Specs.Count == 0)
            {
                item.Specs = detail.Specs;
            }
        }
        catch
        {
            /* card click still works without detail */
        }
    }

    private static async Task RefreshPosSizeChartsAsync()
    {
        // Fetches only when ProductSizeCharts reports a refresh is needed. On failure, whatever
        // charts are already loaded stay in use.
        if (!ProductSizeCharts.NeedsRefresh)
        {
            return;
        }

        try
        {
            var response = await App.Api.GetPosSizeChartsAsync();
            ProductSizeCharts.ReplaceRemoteChartsFromDto(response.Charts);
        }
        catch
        {
            /* use cached / default charts */
        }
    }

    /// <param name="preferredVariantId">Ukuran dari QR/SKU scan — preselect di popup.</param>
    private async Task PickVariantAndAddAsync(
        PosCatalogItem product,
        List<PosProductVariant> variants,
        int? preferredVariantId = null)
    {
        // The picker is modal and owned by this window. Cancelling, or closing without a
        // selection, adds nothing.
        var owner = Window.GetWindow(this);
        var picker = new PosVariantPickerWindow(
            product.Name,
            variants,
            owner,
            product,
            preferredVariantId);
        if (picker.ShowDialog() != true || picker.SelectedVariant is null)
        {
            return;
        }

        AddVariantToCart(product, picker.SelectedVariant);
        await Task.CompletedTask;
    }

    private void AddVariantToCart(PosCatalogItem product, PosProductVariant variant)
    {
        // Items with IsProduk and stock of 0 or less are blocked unless AllowZeroStock is on. When
        // it is on, they are added and the status names PO mode. Other items skip the stock check.
        if (product.IsProduk && variant.Stock <= 0 && !PosCatalogItem.AllowZeroStock)
        {
            ShowCheckoutError("Stok habis — klik tombol PO dulu supaya ukuran ini bisa dipilih.");
            StatusText.Text = "Klik PO untuk jual stok 0";
            return;
        }

        if (product.IsProduk && variant.Stock <= 0)
        {
            StatusText.Text = "Mode PO — stok 0 tetap masuk keranjang";
        }

        // Adds a quantity of 1, and AddToCart merges it into an identical line if one exists.
        AddToCart(PosCartLine.FromVariant(product, variant, 1));
        StatusText.Text = $"Ditambahkan: {product.Name}, {variant.Label}";
    }

    /// <summary>
    /// Merges only when ids, notes, name, price, discount kind (case-insensitive) and discount
    /// value (within 0.009) all match. The same variant added twice at 100000 with the same
    /// discount becomes one line with quantity 2. A different price makes a separate line.
    /// </summary>
    private void AddToCart(PosCartLine line)
    {
        var existing = _cart.FirstOrDefault(row =>
            row.ProductId == line.ProductId
            && row.ProductVariantId == line.ProductVariantId
            && row.ParentProductId == line.ParentProductId
            && row.PosAddonId == line.PosAddonId
            && row.Notes == line.Notes
            && string.Equals(row.Name, line.Name, StringComparison.Ordinal)
            && row.UnitPrice == line.UnitPrice
            && string.Equals(row.DiscountKind, line.DiscountKind, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(row.DiscountValue - line.DiscountValue) <= 0.009m);

        if (existing is not null)
        {
            existing.Quantity += line.Quantity;
            UpdateTotals();
        }
        else
        {
            // Each new line subscribes to its own changes, so quantity, price or discount edits
            // made in the cart list recompute totals.
            line.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(PosCartLine.Quantity)
                    or nameof(PosCartLine.UnitPrice)
                    or nameof(PosCartLine.Subtotal)
                    or nameof(PosCartLine.LineDiscountAmount)
                    or nameof(PosCartLine.DiscountKind)
                    or nameof(PosCartLine.DiscountValue))
                {
                    UpdateTotals();
                }
            };
            _cart.Add(line);
        }

        UpdateCartVisibility();
        UpdateTotals();
        CheckoutErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rewrites the size part of a note. "Warna: Hitam · Ukuran: S, M" with size L becomes "Warna:
    /// Hitam · Ukuran: L", because the match stops at the next middle dot. Blank notes give just
    /// "Ukuran: L".
    /// </summary>
    private static string? NotesForSingleSize(string? combinedNotes, string size)
    {
        var label = size.Trim();
        if (string.IsNullOrWhiteSpace(combinedNotes))
        {
            return $"Ukuran: {label}";
        }

        var replaced = Regex.Replace(
            combinedNotes,
            @"Ukuran:\s*[^·]+",
            $"Ukuran: {label}",
            RegexOptions.IgnoreCase);
        // If the note had no size label, nothing was replaced, so the size is appended after a
        // middle dot.
        if (!Regex.IsMatch(replaced, @"Ukuran:\s*", RegexOptions.IgnoreCase))
        {
            replaced = $"{combinedNotes.Trim()} · Ukuran: {label}";
        }

        // Trims stray spaces and middle dots at either end that appending or replacing can leave.
        return replaced.Trim(' ', '·');
    }

    /// <summary>
    /// Draft saving depends only on the repeat-order mode, not on whether the cart is empty. The
    /// studio button needs a non-empty cart and that mode off.
    /// </summary>
    private void UpdateCartVisibility()
    {
        var empty = _cart.Count == 0;
        EmptyCartHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        CartList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        ClearCartButton.IsEnabled = !empty;
        SaveDraftButton.IsEnabled = !IsPesanLagiMode;
        if (StudioBeforePayButton is not null)
        {
            StudioBeforePayButton.IsEnabled = !empty && !IsPesanLagiMode;
        }
    }

    /// <summary>
    /// The line is removed before any prompt, so it is gone either way. Emptying the cart while a
    /// printed-nota lock total above 0.009 exists asks to release the lock. Only a release clears
    /// the active draft id.
    /// </summary>
    private async void OnRemoveLineClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PosCartLine line })
        {
            return;
        }

        _cart.Remove(line);
        if (_cart.Count == 0 && _notaLockTotal is > 0.009m)
        {
            var lockTotal = _notaLockTotal.Value;
            if (!await TryReleaseNotaLockAsync(
                    "Keranjang dikosongkan, tapi masih ada nota tercetak "
                    + $"{FormatIdr(lockTotal)}"
                    + (string.IsNullOrWhiteSpace(_notaLockInvoice) ? "" : $" ({_notaLockInvoice})")
                    + ".\nPilih Ya untuk lepas kunci agar order baru tidak terkunci total lama."
                    + (_isAdminCashier || !ApprovalGateUi.TokensRequired(this)
                        ? ""
                        : "\n(Bukan Admin: setelah Ya akan minta token Admin.)"),
                    true))
            {
                ShowCheckoutError(
                    "Kunci nota masih aktif. Klik Hapus keranjang → Ya"
                    + (_isAdminCashier || !ApprovalGateUi.TokensRequired(this)
                        ? "."
                        : " + token Admin")
                    + ", atau cetak ulang nota sesuai total sekarang.");
            }
            else
            {
                _activeDraftId = null;
            }
        }

        UpdateCartVisibility();
        UpdateTotals();
    }

    /// <summary>
    /// Unlike single-line removal, clearing refuses to reset the order at all until the nota lock
    /// is released.
    /// </summary>
    private async void OnClearCartClick(object sender, RoutedEventArgs e)
    {
        if (_notaLockTotal is > 0.009m)
        {
            var lockTotal = _notaLockTotal.Value;
            if (!await TryReleaseNotaLockAsync(
                    "Keranjang punya nota tercetak "
                    + $"{FormatIdr(lockTotal)}"
                    + (string.IsNullOrWhiteSpace(_notaLockInvoice) ? "" : $" ({_notaLockInvoice})")
                    + ".\nPilih Ya untuk lepas kunci, lalu keranjang dikosongkan."
                    + (_isAdminCashier || !ApprovalGateUi.TokensRequired(this)
                        ? ""
                        : "\n(Bukan Admin: setelah Ya akan minta token Admin.)"),
                    true))
            {
                ShowCheckoutError(
                    "Keranjang belum dikosongkan — kunci nota masih aktif. Klik Hapus lagi, pilih Ya"
                    + (_isAdminCashier || !ApprovalGateUi.TokensRequired(this)
                        ? "."
                        : ", lalu isi token Admin."));
                return;
            }
        }

        ResetCurrentOrder();
    }

    /// <summary>
    /// A placeholder with Id 0 always comes first, followed by any remote channels. The earlier
    /// selection is restored by id.
    /// </summary>
    private void LoadSaleChannelOptions()
    {
        var previousId = SelectedSaleChannelId();
        var channels = new List<PosSaleChannel>
        {
            new() { Id = 0, Name = "Pilih channel" }
        };

        if (_filters?.SaleChannels is { Count: > 0 } remote)
        {
            channels.AddRange(remote);
        }

        SaleChannelCombo.ItemsSource = channels;
        ApplySaleChannel(previousId);
    }

    private void OnSaleChannelHelpClick(object sender, RoutedEventArgs e)
    {
        var channels = SaleChannelCombo?.ItemsSource as IEnumerable<PosSaleChannel>;
        SaleChannelHelpWindow.Show(Window.GetWindow(this), channels);
    }

    /// <summary>
    /// The Id 0 placeholder maps to null, meaning no channel has been chosen.
    /// </summary>
    private int? SelectedSaleChannelId() =>
        SaleChannelCombo?.SelectedItem is PosSaleChannel channel && channel.Id > 0
            ? channel.Id
            : null;

    /// <summary>
    /// A previous id of 3 is reselected if channel 3 is still listed. Otherwise the first entry,
    /// the placeholder, is selected.
    /// </summary>
    private void ApplySaleChannel(int? id)
    {
        if (SaleChannelCombo?.ItemsSource is not IEnumerable<PosSaleChannel> channels)
        {
            return;
        }

        var selected = id is > 0
            ? channels.FirstOrDefault(c => c.Id == id)
            : null;
        selected ??= channels.FirstOrDefault();
        SaleChannelCombo.SelectedItem = selected;
    }

    private void OnSaleChannelChanged(object sender, SelectionChangedEventArgs e) =>
        RefreshPaymentMethodsForChannel();

    /// <summary>
    /// Tempo is allowed only for a real channel flagged AllowsTempo, never for the placeholder.
    /// </summary>
    private bool SelectedChannelAllowsTempo() =>
        SaleChannelCombo?.SelectedItem is PosSaleChannel { Id: > 0 } ch && ch.AllowsTempo;

    private bool IsTempoSelected() =>
        PaymentCombo?.SelectedItem is PosPaymentMethod { IsTempo: true };

    /// <summary>
    /// Rebuilds the list only when tempo availability differs from what the combo shows, appending
    /// a synthetic "tempo" method when allowed. A non-tempo selection is kept by value. A tempo
    /// selection, or none, falls back to the first method and hides the guide panels.
    /// </summary>
    private void RefreshPaymentMethodsForChannel()
    {
        if (PaymentCombo is null || _basePaymentMethods.Count == 0)
        {
            return;
        }

        var allowTempo = SelectedChannelAllowsTempo();
        var hasTempo = PaymentCombo.ItemsSource is IEnumerable<PosPaymentMethod> current
                       && current.Any(m => m.IsTempo);
        if (allowTempo == hasTempo)
        {
            ApplyTempoUi();
            return;
        }

        var selected = PaymentCombo.SelectedItem as PosPaymentMethod;
        var methods = _basePaymentMethods.ToList();
        if (allowTempo)
        {
            methods.Add(new PosPaymentMethod
            {
                Value = "tempo",
                Label = "Tempo",
                Mode = "instant"
            });
        }

        var keep = selected is null || selected.IsTempo
            ? null
            : methods.FirstOrDefault(m => string.Equals(m.Value, selected.Value, StringComparison.OrdinalIgnoreCase));

        // The flag is raised while ItemsSource and SelectedItem are swapped, and the finally block
        // lowers it even if an assignment throws.
        _rebuildingPayments = true;
        try
        {
            PaymentCombo.ItemsSource = methods;
            PaymentCombo.SelectedItem = keep ?? methods.FirstOrDefault();
        }
        finally
        {
            _rebuildingPayments = false;
        }

        if (keep is null)
        {
            HidePaymentGuidePanels();
        }

        RefreshPaymentPickButton();
        ApplyTempoUi();
    }
}
