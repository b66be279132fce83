/*
 * Builds, entirely in code, a WPF dialog that changes the size variant of one line already on a
 * saved sale. The constructor lays out a header, a scrolling list with one card per sale line, and
 * a footer holding a summary and a save button. Clicking an eligible card selects it, fetches that
 * product's variants through App.Api (cached per product) and shows every other variant as a
 * clickable tile. Choosing a tile fills the footer summary and enables saving. SaveAsync then asks
 * for confirmation and an approval token, sends the line, variant and token to the API, and closes
 * with DialogResult true on success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Ganti ukuran barang yang SUDAH masuk nota: pilih barang, pilih ukuran baru langsung di baris
/// barang itu (gaya POS), lalu simpan lewat persetujuan admin. Backend mengembalikan stok ukuran
/// lama dan mengeluarkan stok ukuran baru sebanyak barang yang sudah diambil pelanggan.
/// </summary>
public sealed class PosSaleSizeWindow : Window
{
    /// <summary>
    /// Culture used only by Money, so amounts get Indonesian digit grouping.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Id = System.Globalization.CultureInfo.GetCultureInfo("id-ID");
    /// <summary>
    /// Figtree font loaded from the application's Assets/Fonts resources and applied to the whole
    /// window.
    /// </summary>
    private static readonly FontFamily UiFont = new(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Figtree");

    private readonly OrderDetail _sale;
    /// <summary>
    /// Variant lists keyed by product id. An entry is filled the first time a line of that product
    /// is selected and reused for any later selection in this window. A failed fetch stores
    /// nothing, so it is tried again next time.
    /// </summary>
    private readonly Dictionary<int, List<PosProductVariant>> _variantsByProduct = new();
    /// <summary>
    /// One entry per sale line, eligible or not, in display order; SelectItem and
    /// LoadThumbnailsAsync both walk it.
    /// </summary>
    private readonly List<ItemCard> _cards = new();
    /// <summary>
    /// Tiles of the currently selected card only, each paired with its option so SelectOption can
    /// restyle them. Cleared whenever another card is selected.
    /// </summary>
    private readonly List<(SizeOption Option, Border Tile)> _tiles = new();

    private readonly TextBlock _summaryTitle;
    private readonly TextBlock _summaryHint;
    private readonly Button _save;

    /// <summary>
    /// Current card and chosen tile. _selectedOption is reset to null whenever the card changes, so
    /// saving always needs a tile picked on the card now shown.
    /// </summary>
    private ItemCard? _selected;
    private SizeOption? _selectedOption;
    /// <summary>
    /// True only while SaveAsync's API call runs; SelectItem, SelectOption and SaveAsync return
    /// early while it is set.
    /// </summary>
    private bool _busy;

    public PosSaleSizeWindow(OrderDetail sale, Window? owner)
    {
        _sale = sale;
        Title = "Ubah ukuran " + sale.InvoiceNumber;
        Width = 820;
        Height = 740;
        MinWidth = 680;
        MinHeight = 540;
        // CenterOwner needs Owner to be set, hence the same null check on the next line.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        if (owner != null) Owner = owner;
        Background = BrushOf(241, 245, 249);
        FontFamily = UiFont;

        var root = new DockPanel();

        // ---- Header ----
        var header = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 18, 24, 16),
        };
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = "UBAH UKURAN",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf(100, 116, 139),
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = sale.InvoiceNumber,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf(15, 23, 42),
            Margin = new Thickness(0, 2, 0, 0),
        });
        // A blank or whitespace customer name falls back to a fixed label; other names are
        // trimmed.
        var customer = string.IsNullOrWhiteSpace(sale.Customer) ? "Tanpa nama pelanggan" : sale.Customer.Trim();
        // The count here is the number of sale lines, including lines whose size cannot be
        // changed.
        headerStack.Children.Add(new TextBlock
        {
            Text = customer + ", " + sale.Items.Count + " barang, Total " + Money(sale.Total),
            FontSize = 13,
            Foreground = BrushOf(71, 85, 105),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        headerStack.Children.Add(new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Background = BrushOf(248, 250, 252),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new TextBlock
            {
                Text = "Klik barang, lalu pilih ukuran barunya. Stok ukuran lama dikembalikan dan stok "
                    + "ukuran baru dikeluarkan sebanyak barang yang sudah diambil.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 18,
                Foreground = BrushOf(71, 85, 105),
            },
        });
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // ---- Footer ----
        var footer = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 16),
        };
        var footerRow = new Grid();
        footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var summary = new Border
        {
            Background = BrushOf(248, 250, 252),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _summaryTitle = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf(15, 23, 42),
            TextWrapping = TextWrapping.Wrap,
        };
        _summaryHint = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 12.5,
            Foreground = BrushOf(100, 116, 139),
            TextWrapping = TextWrapping.Wrap,
        };
        var summaryStack = new StackPanel();
        summaryStack.Children.Add(_summaryTitle);
        summaryStack.Children.Add(_summaryHint);
        summary.Child = summaryStack;
        Grid.SetColumn(summary, 0);
        footerRow.Children.Add(summary);

        // Save starts disabled; as the default button it reacts to Enter only after SelectOption
        // has enabled it.
        _save = SoftButton("Simpan ukuran", primary: true);
        _save.IsDefault = true;
        _save.MinWidth = 140;
        _save.VerticalAlignment = VerticalAlignment.Center;
        _save.IsEnabled = false;
        // The async lambda awaits SaveAsync on the UI thread; API errors are caught inside
        // SaveAsync.
        _save.Click += async (_, _) => await SaveAsync();
        Grid.SetColumn(_save, 1);
        footerRow.Children.Add(_save);

        footer.Child = footerRow;
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // ---- Body ----
        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        // Eligible lines decide the empty-state message and the auto-selection below. Cards are
        // still built for every line, so the whole sale stays visible.
        var eligible = sale.Items.Where(IsSizeEligible).ToList();
        if (eligible.Count == 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Nota ini tidak punya barang yang bisa diganti ukurannya.",
                Foreground = BrushOf(100, 116, 139),
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        foreach (var item in sale.Items)
            body.Children.Add(BuildItemCard(item));

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body,
        };
        // Added last with no dock, so the DockPanel gives the scroll area the remaining space
        // between header and footer.
        root.Children.Add(scroll);

        Content = root;
        // Called after the footer TextBlocks exist and before any selection, so the summary starts
        // with the nothing-selected text.
        ResetSummary();
        // Started without awaiting once _cards is filled. The dialog shows placeholders
        // immediately, and images replace them as they arrive.
        _ = LoadThumbnailsAsync();

        // With exactly one eligible line, it is selected at once, which also starts its variant
        // load. eligible[0] is the same object passed to BuildItemCard, so a reference comparison
        // finds its card.
        if (eligible.Count == 1)
            SelectItem(_cards.First(c => c.Item == eligible[0]));
    }

    /// <summary>Hanya barang master (punya ukuran) yang punya varian pengganti — bukan add-on.</summary>
    private static bool IsSizeEligible(OrderDetailItem item) =>
        item.ProductId is > 0 && item.ProductVariantId is > 0 && item.PosAddonId is null or 0;

    /// <summary>
    /// Current size text for the pill, status line, summary and confirmation; a blank Size shows as
    /// "-".
    /// </summary>
    private static string SizeNow(OrderDetailItem item) =>
        !string.IsNullOrWhiteSpace(item.Size) ? item.Size.Trim() : "-";

    /// <summary>
    /// Builds one line's card: a clickable head row (thumbnail, name with price and quantity,
    /// current-size pill) above a collapsed panel for new-size tiles, then registers it in _cards.
    /// Ineligible lines get grey text, an arrow cursor, a fixed pill text and no click handler.
    /// </summary>
    private Border BuildItemCard(OrderDetailItem item)
    {
        var eligible = IsSizeEligible(item);

        // Gambar barang.
        var thumb = new Border
        {
            Width = 84,
            Height = 84,
            CornerRadius = new CornerRadius(2),
            Background = BrushOf(241, 245, 249),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = PlaceholderGlyph(),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 12, 0) };
        info.Children.Add(new TextBlock
        {
            Text = item.Name,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = eligible ? BrushOf(15, 23, 42) : BrushOf(148, 163, 184),
        });
        info.Children.Add(new TextBlock
        {
            Text = Money(item.UnitPrice) + " / pcs, Qty " + FormatQty(item.Quantity),
            FontSize = 12.5,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = BrushOf(100, 116, 139),
        });

        // Pill ukuran sekarang — kartu ini tombol pilih barang.
        var sizeNowPill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Background = BrushOf(248, 250, 252),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(12, 6, 12, 6),
            MinWidth = 92,
        };
        if (eligible)
        {
            var pill = new StackPanel();
            pill.Children.Add(new TextBlock { Text = "Ukuran sekarang", FontSize = 11, Foreground = BrushOf(100, 116, 139), HorizontalAlignment = HorizontalAlignment.Center });
            pill.Children.Add(new TextBlock { Text = SizeNow(item), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = BrushOf(15, 23, 42), HorizontalAlignment = HorizontalAlignment.Center });
            sizeNowPill.Child = pill;
        }
        else
        {
            sizeNowPill.Child = new TextBlock
            {
                Text = "Tanpa pilihan ukuran",
                FontSize = 12,
                Foreground = BrushOf(148, 163, 184),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
        }

        // A transparent background makes the whole grid hit-testable, so clicks in the gaps
        // between columns still select the card.
        var head = new Grid { Background = System.Windows.Media.Brushes.Transparent, Cursor = eligible ? Cursors.Hand : Cursors.Arrow };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(thumb, 0); Grid.SetColumn(info, 1); Grid.SetColumn(sizeNowPill, 2);
        head.Children.Add(thumb); head.Children.Add(info); head.Children.Add(sizeNowPill);

        // Panel ukuran baru — tersembunyi sampai barang dipilih.
        var sizeHost = new Border { Visibility = Visibility.Collapsed, BorderBrush = BrushOf(226, 232, 240), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(0, 12, 0, 0) };
        // Status line reused for the loading text, the empty or error message, and the instruction
        // once tiles are shown.
        var sizeStatus = new TextBlock { FontSize = 12.5, Foreground = BrushOf(100, 116, 139), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        var tiles = new WrapPanel { Orientation = Orientation.Horizontal };
        var sizeStack = new StackPanel();
        sizeStack.Children.Add(new TextBlock { Text = "Pilih ukuran baru", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrushOf(71, 85, 105), Margin = new Thickness(0, 0, 0, 6) });
        sizeStack.Children.Add(sizeStatus);
        sizeStack.Children.Add(tiles);
        sizeHost.Child = sizeStack;

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8),
        };
        var cardStack = new StackPanel();
        cardStack.Children.Add(head);
        cardStack.Children.Add(sizeHost);
        card.Child = cardStack;

        // Keeps references to the parts that later code changes after the card is built.
        var entry = new ItemCard(item, card, thumb, sizeHost, sizeStatus, tiles);
        _cards.Add(entry);

        // The handler is attached only for eligible lines; SelectItem rechecks eligibility because
        // the constructor also calls it directly.
        if (eligible)
            head.MouseLeftButtonUp += (_, _) => SelectItem(entry);

        return card;
    }

    /// <summary>Pilih barang untuk diganti ukurannya — hanya boleh satu sekaligus.</summary>
    private void SelectItem(ItemCard entry)
    {
        // Ignored while saving, for ineligible lines, and for the card already selected, so
        // clicking it again does not reload its variants.
        if (_busy || !IsSizeEligible(entry.Item) || ReferenceEquals(_selected, entry)) return;

        // The previous card's panel is collapsed and its tiles removed, so at most one card shows
        // tiles and _tiles matches only the new card.
        if (_selected is { } former)
        {
            former.SizeHost.Visibility = Visibility.Collapsed;
            former.Tiles.Children.Clear();
        }

        _selected = entry;
        // A new card invalidates any chosen size, so the option, tile list and save button are
        // reset before the new variants load.
        _selectedOption = null;
        _tiles.Clear();
        _save.IsEnabled = false;

        foreach (var c in _cards)
        {
            var active = ReferenceEquals(c, entry);
            // Every card is restyled: the selected one gets the accent border at thickness 2, and
            // the rest return to the default border at thickness 1.
            c.Card.BorderBrush = BrushOf(active ? (byte)2 : (byte)226, active ? (byte)132 : (byte)232, active ? (byte)199 : (byte)240);
            c.Card.BorderThickness = new Thickness(active ? 2 : 1);
        }

        entry.SizeHost.Visibility = Visibility.Visible;
        entry.SizeStatus.Text = "Memuat ukuran…";
        // Runs after _selected is set, so the footer reads as card chosen, size not yet chosen.
        ResetSummary();
        // Not awaited; LoadVariantsAsync checks _selected itself after its own await.
        _ = LoadVariantsAsync(entry);
    }

    /// <summary>
    /// Fills the selected card's tiles with every variant of the line's product except the one it
    /// already has. Variants come from the cache or from GetPosProductConfigAsync, keeping only ids
    /// above zero.
    /// </summary>
    private async Task LoadVariantsAsync(ItemCard entry)
    {
        var item = entry.Item;
        try
        {
            // ProductId is non-null here because only eligible lines reach this method.
            var productId = item.ProductId!.Value;
            if (!_variantsByProduct.TryGetValue(productId, out var catalog))
            {
                var config = await App.Api.GetPosProductConfigAsync(productId);
                // A null variant list counts as empty, and the result is cached even when it is
                // empty.
                catalog = (config.Variants ?? new List<PosProductVariant>()).Where(v => v.Id > 0).ToList();
                _variantsByProduct[productId] = catalog;
            }

            // If another card was selected during the await, this card's panel is already
            // collapsed and _tiles reset, so nothing is added.
            if (!ReferenceEquals(_selected, entry)) return; // user sudah pindah ke barang lain

            // Excludes the current variant by id. For example, variants 11, 12 and 13 on a line
            // holding variant 12 give tiles for 11 and 13.
            var options = catalog
                .Where(v => v.Id != item.ProductVariantId)
                .Select(v => new SizeOption(v))
                .ToList();

            if (options.Count == 0)
            {
                entry.SizeStatus.Text = "Tidak ada ukuran lain untuk barang ini.";
                return;
            }

            entry.SizeStatus.Text = "Ukuran sekarang " + SizeNow(item) + ". Klik ukuran baru di bawah.";
            foreach (var option in options)
            {
                var tile = BuildTile(option);
                _tiles.Add((option, tile));
                entry.Tiles.Children.Add(tile);
            }
        }
        catch (Exception ex)
        {
            // The error text is shown only if this card is still selected; otherwise it is
            // dropped.
            if (ReferenceEquals(_selected, entry))
                entry.SizeStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// The tile shows the variant label, stock and price. Clicking it passes its SizeOption, whose
    /// reference identifies the tile in _tiles.
    /// </summary>
    private Border BuildTile(SizeOption option)
    {
        var tile = new Border
        {
            MinWidth = 104,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(12, 8, 12, 8),
            Background = Brushes.White,
            BorderBrush = BrushOf(203, 213, 225),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Cursor = Cursors.Hand,
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = option.Variant.Label, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = BrushOf(15, 23, 42), HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = "stok " + FormatQty(option.Variant.Stock), FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), Foreground = BrushOf(100, 116, 139), HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = Money(option.Variant.Price), FontSize = 11.5, Foreground = BrushOf(100, 116, 139), HorizontalAlignment = HorizontalAlignment.Center });
        tile.Child = stack;
        tile.MouseLeftButtonUp += (_, _) => SelectOption(option);
        return tile;
    }

    private void SelectOption(SizeOption option)
    {
        // Ignored while saving or when no card is selected.
        if (_busy || _selected is null) return;
        _selectedOption = option;

        // Only the current card's tiles are in _tiles, so the highlight covers exactly the visible
        // set.
        foreach (var (o, tile) in _tiles)
        {
            var active = ReferenceEquals(o, option);
            tile.BorderBrush = BrushOf(active ? (byte)2 : (byte)203, active ? (byte)132 : (byte)213, active ? (byte)199 : (byte)225);
            tile.BorderThickness = new Thickness(active ? 2 : 1);
            tile.Background = active ? BrushOf(240, 249, 255) : Brushes.White;
        }

        var item = _selected.Item;
        var oldPrice = item.UnitPrice;
        var newPrice = option.Variant.Price;
        _summaryTitle.Text = "Ukuran " + SizeNow(item) + " → " + option.Variant.Label;
        // Differences under half a rupiah count as unchanged. For example, 150000 to 150000.4
        // reads as unchanged, while 150000 to 165000 shows both prices.
        _summaryHint.Text = (Math.Abs(newPrice - oldPrice) < 0.5m
                ? "Harga satuan tetap " + Money(oldPrice) + "."
                : "Harga satuan " + Money(oldPrice) + " → " + Money(newPrice) + ".")
            + " Total nota dihitung ulang setelah disimpan.";
        // The only place saving is enabled, so Save requires both a card and a tile.
        _save.IsEnabled = true;
    }

    /// <summary>
    /// Footer text for the two incomplete states, chosen by whether a card is selected.
    /// </summary>
    private void ResetSummary()
    {
        _summaryTitle.Text = _selected is null ? "Belum ada barang dipilih" : "Belum ada ukuran dipilih";
        _summaryHint.Text = _selected is null ? "Klik salah satu barang di atas." : "Klik ukuran baru di bawah barang.";
    }

    /// <summary>
    /// Loads thumbnails one card at a time. Decoding runs on the thread pool at 160 pixels wide,
    /// and the Image is set through the Dispatcher. A line with no URL, a null bitmap or any
    /// exception keeps its placeholder.
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        foreach (var card in _cards)
        {
            var url = card.Item.ImageUrl;
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                var bitmap = await Task.Run(() => NativeImageLoader.LoadBitmap(url, decodeWidth: 160));
                if (bitmap is null) continue;
                await Dispatcher.InvokeAsync(() => ApplyThumbnail(card, bitmap));
            }
            catch
            {
                // Gambar opsional.
            }
        }

        // Replaces the placeholder. UniformToFill inside the clipping border crops the image to
        // fill the 84 by 84 box.
        static void ApplyThumbnail(ItemCard card, BitmapSource bitmap) =>
            card.ThumbHost.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
    }

    /// <summary>
    /// Icon-font glyph centred in the thumbnail until a real image arrives.
    /// </summary>
    private static FrameworkElement PlaceholderGlyph() => new Grid
    {
        Children =
        {
            new TextBlock
            {
                Text = "\uE91B",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 22,
                Foreground = BrushOf(148, 163, 184),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    /// <summary>
    /// Saves the chosen size. It asks for a Yes/No confirmation, then for an approval token from
    /// ApprovalGateUi, whose prompt title depends on whether tokens are required. With _busy set
    /// and Save disabled, it sends the sale id, line id, new variant id and token to
    /// ChangeOrderItemVariantAsync.
    /// </summary>
    private async Task SaveAsync()
    {
        // Blocks a second call while a save runs, and a call before both a card and a tile are
        // chosen.
        if (_busy || _selected is null || _selectedOption is null) return;
        var item = _selected.Item;
        // Values are captured before the dialogs, so the messages and the API call use the same
        // selection.
        var option = _selectedOption;
        var invoice = _sale.InvoiceNumber;
        var from = SizeNow(item);
        var to = option.Variant.Label;
        if (MessageBox.Show(this, "Ganti ukuran " + item.Name + " dari " + from + " ke " + to + " di nota " + invoice + "?",
                "Ubah ukuran", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var token = ApprovalGateUi.PromptTokenOrConfirm(
            this,
            ApprovalGateUi.TokensRequired(this) ? "Token karyawan — ubah ukuran" : "Ubah ukuran nota",
            "Pergantian ukuran tercatat di token: siapa yang mengubah dan barang apa yang berubah.\n1 token = 1 kali ubah.",
            "Ubah ukuran " + item.Name + " di nota " + invoice + " dari " + from + " ke " + to + ".",
            "Token karyawan…");
        // A null token means the prompt was cancelled, so nothing is sent.
        if (token == null) return;

        // Set only after both prompts, so cancelling either one leaves the window interactive.
        _busy = true;
        _save.IsEnabled = false;
        try
        {
            var result = await App.Api.ChangeOrderItemVariantAsync(_sale.Id, item.Id, option.Variant.Id, token);
            MessageBox.Show(this, result.Message ?? "Ukuran diubah.", "Ubah ukuran", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes a window shown with ShowDialog and hands true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ubah ukuran", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure the chosen tile stays selected, so Save is re-enabled to allow a retry.
            _save.IsEnabled = _selectedOption is not null;
        }
        finally
        {
            // Cleared in finally, so a failed call unblocks selection again.
            _busy = false;
        }
    }

    // =========================================================================
    // styling helpers
    // =========================================================================

    private static Button SoftButton(string label, bool primary)
    {
        // Primary buttons get the accent fill and no border; other buttons are white with a
        // one-pixel border. The custom template is what makes these values show.
        var button = new Button
        {
            Content = label,
            Height = 42,
            Padding = new Thickness(18, 0, 18, 0),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            BorderThickness = primary ? new Thickness(0) : new Thickness(1),
            Background = primary ? BrushOf(2, 132, 199) : Brushes.White,
            Foreground = primary ? Brushes.White : BrushOf(51, 65, 85),
            BorderBrush = BrushOf(203, 213, 225),
            Template = SquareButtonTemplate(),
        };
        return button;
    }

    /// <summary>
    /// Builds a button template from a single Border with corner radius 2 around a centred
    /// ContentPresenter. Background, BorderBrush, BorderThickness and Padding bind to the button
    /// through TemplatedParent. The template itself defines no triggers.
    /// </summary>
    private static ControlTemplate SquareButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Whole quantities print with no decimals and others with up to three; the invariant culture
    /// keeps the dot, so 3 gives "3" and 1.5 gives "1.5".
    /// </summary>
    private static string FormatQty(decimal qty) =>
        qty == decimal.Truncate(qty)
            ? decimal.Truncate(qty).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to whole rupiah with halves away from zero, then groups with id-ID separators:
    /// 12500.5 gives "Rp12.501".
    /// </summary>
    private static string Money(decimal amount) => "Rp" + decimal.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("N0", Id);

    /// <summary>
    /// Frozen brushes are immutable, so they can be shared across elements and threads without
    /// change tracking.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushOf(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Per-line record of the item and the elements that SelectItem, LoadVariantsAsync and
    /// LoadThumbnailsAsync update after the card is built.
    /// </summary>
    private sealed class ItemCard
    {
        public ItemCard(OrderDetailItem item, Border card, Border thumbHost, Border sizeHost, TextBlock sizeStatus, WrapPanel tiles)
        {
            Item = item;
            Card = card;
            ThumbHost = thumbHost;
            SizeHost = sizeHost;
            SizeStatus = sizeStatus;
            Tiles = tiles;
        }

        public OrderDetailItem Item { get; }
        public Border Card { get; }
        public Border ThumbHost { get; }
        public Border SizeHost { get; }
        public TextBlock SizeStatus { get; }
        public WrapPanel Tiles { get; }
    }

    /// <summary>
    /// Wraps a variant so each tile has its own object; SelectOption matches tiles by reference.
    /// </summary>
    private sealed class SizeOption
    {
        public SizeOption(PosProductVariant variant)
        {
            Variant = variant;
        }

        public PosProductVariant Variant { get; }
    }
}
