/*
 * Builds the product tiles for the stock-transfer picker grid and the modal size-and-quantity
 * dialog that opens when a tile is clicked. BuildProductCard puts together a letter placeholder,
 * an optional photo, the name, the SKU and a per-size stock row. Clicking a tile that is in stock
 * highlights it through SelectCard and then opens ShowSizeQtyPicker. Photos come from an in-memory
 * thumbnail cache, or from LoadCardImageAsync, which waits on a shared gate and drops its result
 * once cancellation is requested or _imageLoadGen no longer matches the value captured when the
 * load started. Size labels are normalized and sorted the same way for the card and the dialog.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class StockTransferAdminView : UserControl
{
    private UIElement BuildProductCard(StockTransferProductCard item)
    {
        // A tile is treated as a service either because the item says so or because the whole
        // picker is in "jasa" mode. Service tiles are never marked out of stock.
        var jasaTile = item.IsJasa || _pickerKind == "jasa";
        // Zero or negative availability counts as out of stock. Such a card is dimmed, shows an
        // arrow cursor and ignores clicks.
        var outOfStock = !jasaTile && item.Available <= 0;
        var card = new Border
        {
            Margin = new Thickness(6),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Cursor = outOfStock ? Cursors.Arrow : Cursors.Hand,
            Opacity = outOfStock ? 0.55 : 1,
            Tag = item,
            Padding = new Thickness(8),
            ClipToBounds = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
        };
        // The placeholder shows the uppercased first letter of the name, so "kaos" gives "K". A
        // null or whitespace name gives a dash instead.
        var imgHost = new Border
        {
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.Name)
                    ? "—"
                    : item.Name[..Math.Min(1, item.Name.Length)].ToUpperInvariant(),
                FontSize = 44,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            },
        };
        // Either swaps the placeholder for a cached photo right away or starts a background load.
        // Without a URL the letter placeholder stays.
        SetImageHost(imgHost, item.ImageUrl);
        // Keep placeholder and photo coordinates identical (uniform grid + inner stretch can desync otherwise).
        var imageArea = new Grid { ClipToBounds = true };
        imageArea.Children.Add(imgHost);
        // The red badge shares the image grid cell, so it is drawn over the top-left corner of the
        // picture.
        if (outOfStock)
        {
            imageArea.Children.Add(new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(8),
                Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(8, 4, 8, 4),
                Child = new TextBlock
                {
                    Text = "HABIS",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                },
            });
        }

        // Only a null name falls back to "Jasa"/"Produk". An empty string is shown as it is.
        var title = new TextBlock
        {
            Text = item.Name ?? (jasaTile ? "Jasa" : "Produk"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 38,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        };
        var sku = new TextBlock
        {
            Text = item.Sku ?? "",
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 3, 0, 0),
        };
        // The stock row is built for every tile, but for service tiles it is replaced just below.
        var stock = BuildSizeStockRow(item, jasaTile);
        System.Windows.UIElement[] info =
        [
            title,
            sku,
            stock,
        ];
        // Service tiles swap the size and stock row for a plain "Jasa" label.
        if (jasaTile)
            info =
            [
                title,
                sku,
                new TextBlock
                {
                    Text = "Jasa",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161)),
                    Margin = new Thickness(0, 6, 0, 0),
                },
            ];
        var infoPanel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
        };
        foreach (var child in info)
            infoPanel.Children.Add(child);

        // The star row gives the image all height left over after the auto-sized info panel.
        var gridSurface = new Grid();
        gridSurface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        gridSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(imageArea, 0);
        Grid.SetRow(infoPanel, 1);
        gridSurface.Children.Add(imageArea);
        gridSurface.Children.Add(infoPanel);
        card.Child = gridSurface;
        // Selection runs before the dialog so the highlight is already visible while the modal is
        // open. Marking the event handled stops it from reaching parent handlers.
        card.MouseLeftButtonUp += (_, e) =>
        {
            if (outOfStock)
                return;
            SelectCard(card, item);
            ShowSizeQtyPicker(item);
            e.Handled = true;
        };
        return card;
    }

    /// <summary>
    /// Returns an empty zero-height Border for services or items without variants, so callers
    /// always get an element. At most ten variants are shown after sorting, and any others are left
    /// out without notice.
    /// </summary>
    private static UIElement BuildSizeStockRow(StockTransferProductCard item, bool isJasa)
    {
        if (isJasa || item.Variants.Count == 0)
            return new Border { Height = 0 };
        var panel = new WrapPanel();
        foreach (var variant in OrderVariants(item.Variants).Take(10))
        {
            // Each chip reads like "M : 1.234": the normalized label plus the count formatted with
            // N0 under IdCulture, which gives grouping and no decimals. Empty sizes appear with a
            // "-" label.
            var outOfStock = variant.Available <= 0;
            var label = NormalizeSizeLabel(variant.Size);
            panel.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(6, 3, 6, 3),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Opacity = outOfStock ? 0.45 : 1,
                Child = new TextBlock
                {
                    Text = label + " : " + variant.Available.ToString("N0", IdCulture),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = outOfStock
                        ? new SolidColorBrush(Color.FromRgb(148, 163, 184))
                        : new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                },
            });
        }

        // The Σ total shows item.Available, not a sum of the chips shown. It can therefore differ
        // when more than ten variants exist or when the two values disagree.
        var total = new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(8, 3, 8, 3),
            Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = "Σ " + item.Available.ToString("N0", IdCulture),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
            },
        };

        // The total is docked right and added first. LastChildFill then lets the chip panel take
        // the remaining width, and reversing the order would stretch the total instead.
        var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(total, Dock.Right);
        dock.Children.Add(total);
        dock.Children.Add(panel);
        return dock;
    }

    /// <summary>
    /// Sorts by position in GarmentSizeOrder, with unknown sizes sharing index 500 so they come
    /// after known ones. Ties are broken alphabetically by normalized label, ignoring case. For
    /// example, unknown "FREE" and "ALL" end up as "ALL", "FREE".
    /// </summary>
    private static IEnumerable<StockTransferVariantOption> OrderVariants(IEnumerable<StockTransferVariantOption> variants)
        => variants
            .OrderBy(v => SizeSortIndex(v.Size))
            .ThenBy(v => NormalizeSizeLabel(v.Size), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trims and uppercases, so " xl " becomes "XL". Empty or null becomes "-". Some aliases are
    /// folded: "3L"/"XXXL" become "3XL" and "2XL" becomes "XXL". Any other text is returned
    /// uppercased unchanged.
    /// </summary>
    private static string NormalizeSizeLabel(string? size)
    {
        var raw = (size ?? "").Trim();
        if (raw.Length == 0)
            return "-";
        var u = raw.ToUpperInvariant();
        return u switch
        {
            "3L" or "XXXL" => "3XL",
            "4L" or "XXXXL" => "4XL",
            "5L" or "XXXXXL" => "5XL",
            "2XL" => "XXL",
            _ => u,
        };
    }

    /// <summary>
    /// The lookup uses the normalized label, so "xxxl" and "3L" get the same position as "3XL". A
    /// label not in the table returns 500.
    /// </summary>
    private static int SizeSortIndex(string? size)
    {
        var norm = NormalizeSizeLabel(size);
        var i = Array.FindIndex(GarmentSizeOrder,
            x => string.Equals(x, norm, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? 500 : i;
    }

    /// <summary>
    /// Runs on the UI thread. A memory-cache hit becomes the child at once. Otherwise the current
    /// generation and token are captured and the load runs without being awaited.
    /// </summary>
    private void SetImageHost(Border imgHost, string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        var memoryHit = NativeImageLoader.TryGetMemoryCachedCatalogThumb(url!, CatalogThumbWidth, CatalogThumbHeight);
        if (memoryHit is not null)
        {
            imgHost.Child = new Image
            {
                Source = memoryHit,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            return;
        }
        // When no thumbnail token source exists, CancellationToken.None is used, and only the
        // generation check can stop the load.
        _ = LoadCardImageAsync(imgHost, url!, _imageLoadGen, _thumbCts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// The gate is copied to a local so the same semaphore that was waited on is the one released,
    /// even if the field is replaced meanwhile.
    /// </summary>
    private async Task LoadCardImageAsync(Border host, string url, int gen, CancellationToken ct)
    {
        var gate = _thumbGate;
        if (gate is null)
            return;
        try
        {
            // If the wait is cancelled, the gate was never acquired, so the method returns before
            // the try/finally that releases it.
            await gate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            // Checked again after the wait, because the grid may have been rebuilt or cancelled
            // while this load was queued.
            if (ct.IsCancellationRequested || gen != _imageLoadGen)
                return;
            // Loading and decoding happen on a thread pool thread so the UI does not stall. A null
            // result leaves the placeholder in place.
            var raw = await Task.Run(
                () => NativeImageLoader.LoadCatalogThumbRaw(url, CatalogThumbWidth),
                ct);
            if (raw is null || gen != _imageLoadGen || ct.IsCancellationRequested)
                return;
            // Marshals back to the UI thread at Background priority and rechecks the generation
            // and token, since either can change while the callback waits in the dispatcher queue.
            await Dispatcher.InvokeAsync(() =>
            {
                if (gen != _imageLoadGen || ct.IsCancellationRequested)
                    return;
                // The fitted image, not the raw one, goes into the cache under the same width and
                // height that SetImageHost looks up. A later card for the same URL then takes the
                // synchronous path.
                var fitted = NativeImageLoader.FitToCanvas(
                    raw,
                    CatalogThumbWidth,
                    CatalogThumbHeight,
                    cover: false);
                NativeImageLoader.StoreCatalogThumbCache(url, CatalogThumbWidth, CatalogThumbHeight, fitted);
                host.Child = new Image
                {
                    Source = fitted,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // The release is wrapped in its own try so an error there cannot escape the
            // fire-and-forget task.
            try
            {
                gate.Release();
            }
            catch { }
        }
    }

    /// <summary>
    /// _picked is updated even when no grid exists. Only direct Border children of the grid are
    /// restyled: the card matched by reference gets a 2px blue border, and every other card is
    /// reset to the subtle 1px theme border.
    /// </summary>
    private void SelectCard(Border card, StockTransferProductCard item)
    {
        _picked = item;
        if (_productGrid is null)
            return;
        foreach (UIElement child in _productGrid.Children)
        {
            if (child is not Border b)
                continue;
            var sel = ReferenceEquals(b, card);
            b.BorderBrush = sel
                ? new SolidColorBrush(Color.FromRgb(29, 78, 216))
                : UiTheme.BorderSubtle;
            b.BorderThickness = new Thickness(sel ? 2 : 1);
        }
    }

    /// <summary>
    /// In opname mode a different picker takes over completely. Otherwise a modal tool window is
    /// owned by the picker window if there is one, or else by this control's window.
    /// </summary>
    private void ShowSizeQtyPicker(StockTransferProductCard product)
    {
        if (_opnamePickerMode)
        {
            ShowOpnameSizePicker(product);
            return;
        }
        var owner = _pickerWindow ?? Window.GetWindow(this);
        // Uses the same service test as the tile, so a "jasa" picker treats every product as a
        // service even when IsJasa is false.
        var isJasa = product.IsJasa || _pickerKind == "jasa";
        var picker = new Window
        {
            Title = isJasa ? "Pilih opsi jasa & qty" : "Pilih ukuran & qty",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            MinWidth = 400,
            MaxHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontFamily = UiTheme.Font,
            ShowInTaskbar = false,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStyle = System.Windows.WindowStyle.ToolWindow,
        };

        var sizeHost = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var stockHint = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161)),
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        // Quantity starts at "1". The plus, minus and confirm handlers on the context read and
        // change this box.
        var qtyBox = new TextBox
        {
            Width = 72,
            Height = 40,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Text = "1",
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
        };

        // The context holds the controls and the product, so its handlers can redraw size buttons,
        // update the stock hint and close the window without capturing locals.
        var ctx = new VariantPickerContext
        {
            isJasa = isJasa,
            stockHint = stockHint,
            product = product,
            sizeHost = sizeHost,
            owner = this,
            qtyBox = qtyBox,
            win = picker,
        };
        // Preselects the first variant, in display order, that the context considers selectable.
        // If none qualifies, selected is null despite the null-forgiving operator.
        ctx.selected = OrderVariants(product.Variants).FirstOrDefault(ctx.IsSelectable)!;
        ctx.RenderSizes();

        var addBtn = PrimaryButton("Tambah ke daftar", Color.FromRgb(14, 165, 233), true);
        addBtn.Height = 42;
        addBtn.MinWidth = 160;
        // Confirm and cancel are both handled by the context, which owns closing the window.
        addBtn.Click += ctx.OnConfirmClick;
        var cancelBtn = SoftButton("Batal");
        cancelBtn.Height = 42;
        cancelBtn.Margin = new Thickness(8, 0, 0, 0);
        cancelBtn.Click += ctx.OnCancelClick;

        var thumb = new Border
        {
            Width = 88,
            Height = 110,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new TextBlock
            {
                Text = "—",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = UiTheme.TextMuted,
            },
        };
        // The dialog thumbnail goes through the same cache and async loader as the grid cards, so
        // the same generation and cancellation rules apply to it.
        SetImageHost(thumb, product.ImageUrl);

        var head = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new DockPanel(),
        };
        // The head was created with an empty DockPanel child, which is fetched here so the
        // thumbnail and text can be added.
        var headDock = (DockPanel)((Border)head).Child;
        // The thumbnail is docked left and added before the text panel, so the text fills the
        // remaining width.
        DockPanel.SetDock(thumb, Dock.Left);
        thumb.Margin = new Thickness(0, 0, 14, 0);
        headDock.Children.Add(thumb);
        headDock.Children.Add(new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = product.Name ?? "Produk",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = UiTheme.TextPrimary,
                },
                new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(product.Sku) ? (isJasa ? "Jasa" : "Produk") : product.Sku!,
                    FontSize = 12,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = UiTheme.TextMuted,
                    Margin = new Thickness(0, 6, 0, 0),
                },
            },
        });

        var minusBtn = MakePagerBtn("−", false);
        minusBtn.Width = 40;
        minusBtn.Height = 40;
        minusBtn.Click += ctx.OnMinusClick;
        var plusBtn = MakePagerBtn("+", false);
        plusBtn.Width = 40;
        plusBtn.Height = 40;
        plusBtn.Margin = new Thickness(0);
        plusBtn.Click += ctx.OnPlusClick;

        var qtyButtons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "Qty",
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0),
                },
                minusBtn,
                qtyBox,
                plusBtn,
            },
        };
        // The margin is set after construction, and the box is already in the row, so it spaces
        // the box between the minus and plus buttons.
        qtyBox.Margin = new Thickness(6, 0, 6, 0);

        var sizeCard = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = isJasa ? "Opsi" : "Ukuran",
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    },
                    sizeHost,
                    stockHint,
                },
            },
        };

        var qtyCard = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 10, 0, 0),
            Child = qtyButtons,
        };

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Children = { addBtn, cancelBtn },
        };

        // The content stacks top to bottom: header, size card, quantity card, then the
        // right-aligned buttons. The window height follows this content up to MaxHeight.
        picker.Content = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Children =
                {
                    head,
                    sizeCard,
                    qtyCard,
                    actions,
                },
            },
        };

        // ShowDialog blocks until the window closes. The two refreshes run after both confirm and
        // cancel, so the draft and cart panels reflect whatever the context changed.
        picker.ShowDialog();
        RefreshDraftPanel();
        RefreshPickerCartPanel();
    }
}
