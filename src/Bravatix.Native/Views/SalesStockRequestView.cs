/*
 * Builds a WPF view where a sales user picks products, stages quantities per request type (loan,
 * swap, excess) into separate carts, sends them one line at a time through App.Api, and sees their
 * own request history for the active type. The constructor lays out a fixed-width form card and a
 * history card. State fields such as _type, _product, _variants, _sizeQty and the swap selections
 * drive RenderProduct and RenderCart, which rebuild their hosts from scratch on every change.
 * Search and catalog picks end in SelectProduct, staging goes through StageToCart, and SubmitAsync
 * drains the current cart and then reloads history. A _busy flag guards the search, browse,
 * submit, edit and cancel entry points, and _historySeq discards stale history responses.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Sales membuat permintaan stok ke gudang.</summary>
public sealed class SalesStockRequestView : UserControl
{
    /// <summary>
    /// Every number shown in the view and the history date are formatted with this culture, so 1234
    /// prints as "1.234". Stepper text is also parsed with it.
    /// </summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");
    /// <summary>
    /// Highlight colour for the selected size boxes in swap mode, used for both background and
    /// border.
    /// </summary>
    private static readonly SolidColorBrush Accent = Hex("#0284C7");

    /// <summary>
    /// Keys are the type strings passed to the stock request API calls and used as _carts keys.
    /// Labels feed the tab captions, the send button text and the history title. The hint is shown
    /// beside the tabs for the active type. _type only ever holds one of these keys, which
    /// TypeLabel relies on.
    /// </summary>
    private static readonly (string Key, string Label, string Hint)[] Types =
    {
        ("loan", "Pinjam", "Pinjam stok dari gudang."),
        ("swap", "Tukar", "Tukar ukuran atau produk."),
        ("excess", "Kelebihan", "Lapor stok berlebih."),
    };

    /// <summary>
    /// Emptied and refilled by BuildTabs on every tab switch.
    /// </summary>
    private readonly StackPanel _tabsHost = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _hint = new();

    // Pencarian produk.
    private readonly TextBox _searchBox = new();
    private readonly TextBlock _searchPlaceholder = new();
    private readonly Button _searchButton = new();
    private readonly StackPanel _resultsHost = new();

    // Produk terpilih dan inputnya.
    private readonly ContentControl _productHost = new();

    // Keranjang request, satu per jenis. Tab Pinjam tidak ikut hilang saat pindah
    // ke Tukar atau Kelebihan untuk memeriksa sesuatu, dan sebaliknya.
    private readonly Dictionary<string, List<CartLine>> _carts = new();
    /// <summary>
    /// Returns the list for the current _type, creating and storing an empty one on first access so
    /// callers can add to it directly. Changing _type makes this property point at a different
    /// list.
    /// </summary>
    private List<CartLine> Cart
    {
        get
        {
            if (!_carts.TryGetValue(_type, out var list))
            {
                list = new List<CartLine>();
                _carts[_type] = list;
            }
            return list;
        }
    }

    // Daftar request di keranjang dan kirim.
    private readonly StackPanel _cartHost = new();
    private readonly TextBox _notesBox = new();
    private readonly Button _sendButton = new();
    private readonly TextBlock _message = new();

    // Riwayat request.
    private readonly TextBlock _historyTitle = new();
    private readonly TextBlock _historyCount = new();
    private readonly StackPanel _historyHost = new();

    /// <summary>
    /// Active request type. It starts on loan and only changes in the tab click handler, which then
    /// resets the per-product inputs and re-renders.
    /// </summary>
    private string _type = "loan";
    /// <summary>
    /// Product currently shown in the input card, or null when none is picked. SelectProduct sets
    /// it; ClearProduct clears it, including after a successful stage.
    /// </summary>
    private PosCatalogItem? _product;
    /// <summary>
    /// Variants of _product. An empty list means the product has no sizes, and its quantity is
    /// stored under key 0 in _sizeQty.
    /// </summary>
    private List<PosProductVariant> _variants = new();
    /// <summary>
    /// Quantity for swap mode. Its stepper keeps it between 1 and 999, and it is reset to 1
    /// whenever the product or tab changes.
    /// </summary>
    private int _swapQty = 1;
    /// <summary>
    /// Per-size quantities for loan and excess, keyed by variant Id, or by 0 for a product without
    /// variants. A missing key reads as 0.
    /// </summary>
    private readonly Dictionary<int, int> _sizeQty = new();
    /// <summary>
    /// Old and new size picked in swap mode. StageToCart rejects them when either is missing or
    /// both are the same variant.
    /// </summary>
    private PosProductVariant? _fromVariant;
    private PosProductVariant? _toVariant;
    /// <summary>
    /// True while a search, catalog pick or submit is running. SetBusy keeps it in step with the
    /// search and send buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Incremented on every history load. A response is rendered only if no newer load started
    /// while it was awaited.
    /// </summary>
    private int _historySeq;
    /// <summary>
    /// Limits the automatic history load to the first Loaded event.
    /// </summary>
    private bool _loadedOnce;

    public SalesStockRequestView()
    {
        FontFamily = UiTheme.Font;
        Background = UiTheme.PageBg;

        // Two rows: the tab strip with its hint, then the body, which takes the remaining height.
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var tabsRow = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _tabsHost,
        };
        _hint.FontSize = 12;
        _hint.Foreground = Hex("#64748B");
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.Margin = new Thickness(14, 0, 0, 0);

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(tabsRow, Dock.Left);
        top.Children.Add(tabsRow);
        top.Children.Add(_hint);
        Grid.SetRow(top, 0);
        root.Children.Add(top);

        // Body columns: a 440-wide form, a 12-wide gap, and the history card filling the rest.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var form = BuildFormCard();
        Grid.SetColumn(form, 0);
        body.Children.Add(form);

        var history = BuildHistoryCard();
        Grid.SetColumn(history, 2);
        body.Children.Add(history);

        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;

        // Initial render: the tabs with loan active, no product card, and an empty cart. The first
        // Cart access here creates the empty loan list.
        BuildTabs();
        RenderProduct();
        RenderCart();
        // Loaded can fire again when the control is re-attached to a visual tree, so the flag lets
        // only the first one load history. Later loads come from tab switches, submits, edits,
        // cancels and the refresh button.
        Loaded += async (_, _) =>
        {
            if (_loadedOnce) return;
            _loadedOnce = true;
            await LoadHistoryAsync();
        };
    }

    /// <summary>
    /// Parses a "#RRGGBB" string with WPF's BrushConverter. Each call returns a new brush, and a
    /// string the converter cannot parse throws.
    /// </summary>
    internal static SolidColorBrush Hex(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// First throws if no entry matches, which cannot happen while _type only takes keys from
    /// Types.
    /// </summary>
    private string TypeLabel => Types.First(t => t.Key == _type).Label;

    private void BuildTabs()
    {
        // Rebuilds every tab button so the active one gets the primary style. It runs at start and
        // on each tab switch.
        _tabsHost.Children.Clear();
        foreach (var (key, label, hint) in Types)
        {
            var active = key == _type;
            var tab = new Button
            {
                Content = label,
                Height = 34,
                MinWidth = 96,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 3, 0),
            };
            if (active) UiTheme.ApplyPrimary(tab);
            else UiTheme.ApplySecondary(tab);
            // Switching type clears the message and every per-product input but keeps _product, so
            // the same product is shown again in the new mode. For a product without variants, the
            // key-0 quantity is set back to 1, as SelectProduct does. The new type's cart is then
            // drawn from _carts, and history is reloaded for that type.
            tab.Click += async (_, _) =>
            {
                if (_type == key) return;
                _type = key;
                _message.Text = string.Empty;
                _sizeQty.Clear();
                _fromVariant = null;
                _toVariant = null;
                _swapQty = 1;
                if (_product != null && _variants.Count == 0) _sizeQty[0] = 1;
                BuildTabs();
                RenderProduct();
                RenderCart();
                await LoadHistoryAsync();
            };
            _tabsHost.Children.Add(tab);
            // The hint text follows the tab that is active in this pass.
            if (active) _hint.Text = hint;
        }
        // The send label and the history title are refreshed here because both include the active
        // type's label.
        UpdateSendLabel();
        _historyTitle.Text = "Riwayat " + TypeLabel;
    }

    /// <summary>
    /// Builds the left card: search box with a placeholder overlay, search and browse buttons, the
    /// results host, the product host, the cart host, notes, the send button and the message line,
    /// all inside one scroll viewer.
    /// </summary>
    private Border BuildFormCard()
    {
        var inner = new StackPanel();

        // Pencarian produk.
        inner.Children.Add(FieldLabel("PRODUK"));

        _searchBox.Height = 38;
        _searchBox.FontSize = 13;
        _searchBox.BorderThickness = new Thickness(0);
        _searchBox.Background = Brushes.Transparent;
        _searchBox.VerticalContentAlignment = VerticalAlignment.Center;
        _searchBox.Padding = new Thickness(10, 0, 10, 0);

        _searchPlaceholder.Text = "SKU, barcode, atau nama produk";
        _searchPlaceholder.FontSize = 13;
        _searchPlaceholder.Foreground = Hex("#94A3B8");
        _searchPlaceholder.VerticalAlignment = VerticalAlignment.Center;
        _searchPlaceholder.Margin = new Thickness(10, 0, 0, 0);
        // The placeholder sits over the text box in the same grid cell; turning off hit testing
        // lets clicks reach the box underneath.
        _searchPlaceholder.IsHitTestVisible = false;

        // The placeholder shows only while the box is empty.
        _searchBox.TextChanged += (_, _) =>
            _searchPlaceholder.Visibility = string.IsNullOrEmpty(_searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Enter runs the same search as the Cari button, and marking the key handled stops it from
        // going further.
        _searchBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await SearchAsync(); }
        };

        var inputGrid = new Grid();
        inputGrid.Children.Add(_searchBox);
        inputGrid.Children.Add(_searchPlaceholder);
        var searchBorder = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = inputGrid,
        };

        _searchButton.Content = "Cari";
        _searchButton.Height = 40;
        _searchButton.MinWidth = 76;
        _searchButton.Margin = new Thickness(8, 0, 0, 0);
        UiTheme.ApplyPrimary(_searchButton);
        _searchButton.Click += async (_, _) => await SearchAsync();

        var searchRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The button is docked right and added before the search border, so the border, as the
        // last child, fills the remaining width.
        DockPanel.SetDock(_searchButton, Dock.Right);
        searchRow.Children.Add(_searchButton);
        searchRow.Children.Add(searchBorder);
        inner.Children.Add(searchRow);

        var browseButton = new Button { Content = "Pilih produk" };
        UiTheme.ApplySecondary(browseButton);
        browseButton.Height = 38;
        browseButton.Margin = new Thickness(0, 8, 0, 0);
        browseButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        browseButton.Click += async (_, _) => await BrowseCatalogAsync();
        inner.Children.Add(browseButton);

        inner.Children.Add(_resultsHost);

        _productHost.Margin = new Thickness(0, 12, 0, 0);
        inner.Children.Add(_productHost);

        inner.Children.Add(new Border { Height = 1, Background = Hex("#E2E8F0"), Margin = new Thickness(0, 14, 0, 14) });

        // Daftar request yang masih bisa diubah.
        inner.Children.Add(_cartHost);

        // Kirim.
        _notesBox.Height = 38;
        _notesBox.FontSize = 13;
        // Typing into the notes box stops at 500 characters.
        _notesBox.MaxLength = 500;
        _notesBox.VerticalContentAlignment = VerticalAlignment.Center;
        _notesBox.Padding = new Thickness(10, 0, 10, 0);
        _notesBox.BorderBrush = Hex("#CBD5E1");
        _notesBox.Background = Brushes.White;
        var notesGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        notesGrid.Children.Add(_notesBox);
        var notesPlaceholder = new TextBlock
        {
            Text = "Catatan (opsional)",
            FontSize = 13,
            Foreground = Hex("#94A3B8"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 0, 0, 0),
            IsHitTestVisible = false,
        };
        _notesBox.TextChanged += (_, _) =>
            notesPlaceholder.Visibility = string.IsNullOrEmpty(_notesBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        notesGrid.Children.Add(notesPlaceholder);
        inner.Children.Add(notesGrid);

        _sendButton.Height = 42;
        _sendButton.Margin = new Thickness(0, 14, 0, 0);
        _sendButton.FontWeight = FontWeights.SemiBold;
        UiTheme.ApplyPrimary(_sendButton);
        // SubmitAsync sends the whole cart of the active type, plus any product still waiting in
        // the input card.
        _sendButton.Click += async (_, _) => await SubmitAsync();
        inner.Children.Add(_sendButton);

        _message.FontSize = 12;
        _message.TextWrapping = TextWrapping.Wrap;
        _message.Margin = new Thickness(0, 10, 0, 0);
        inner.Children.Add(_message);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = inner };
        card.Child = scroll;
        return card;
    }

    /// <summary>
    /// Small grey caption placed above each input group; the margin defaults to none.
    /// </summary>
    private static TextBlock FieldLabel(string text, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Foreground = Hex("#94A3B8"),
        Margin = margin ?? new Thickness(0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    // ---------------------------------------------------------------- stepper
    // Dibikin manual dari TextBox raw + Border klik-able supaya bisa mengontrol
    // ukuran dan warna secara eksak. Re-pakai resource theme punya Button (Padding,
    // MinWidth, CornerRadius) bikin mode Error malah balon dan ngubah proporsi.
    internal static UIElement MakeStepper(Func<int> get, Action<int> set, int min, int max, double height = 34)
    {
        // Builds a minus, text and plus stepper around caller-supplied get and set delegates and
        // clamps every value to min..max. The stepper keeps no value of its own, so the field
        // behind the delegates holds the only copy. The box starts from get(), and MaxLength 3
        // fits the 999 maximum used by the callers in this view.
        var box = new TextBox
        {
            // Pakai default Style (polos un-themed TextBoxBase) bukan UiTheme:Base.TextBox
            // yang ada MinHeight 40 dan Padding asimetris — itu yang bikin turunan ini
            // memanjang ke bawah lebih besar dari tinggi yang diminta.
            Style = null,
            Foreground = UiTheme.TextPrimary,
            Padding = new Thickness(0),
            MinHeight = 0,
            Width = 44,
            Height = height,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            MaxLength = 3,
            Text = get().ToString(IdCulture),
        };
        // Raised around text the stepper writes itself, so TextChanged reacts only to typing and
        // does not push that text back through set.
        bool syncing = false;
        // Klik masuk ke kotak teks langsung ketik angka, tanpa harus klik-hapus dulu.
        box.GotKeyboardFocus += (_, _) => box.SelectAll();
        // Typed characters other than digits are rejected, so the keyboard cannot enter a sign or
        // a separator.
        box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        box.TextChanged += (_, _) =>
        {
            if (syncing) return;
            // Text that cannot be parsed, such as an empty box after deleting, stores min. With
            // the swap stepper (min 1), clearing the box stores 1 while the box still looks empty.
            int next = int.TryParse(box.Text.Trim(), NumberStyles.Integer, IdCulture, out int parsed)
                ? parsed : min;
            set(Math.Clamp(next, min, max));
        };
        // Saat fokus hilang, kembalikan teksnya ke nilai yang tersimpan.
        box.LostKeyboardFocus += (_, _) =>
        {
            // On focus loss the box shows the stored value again, so a cleared swap box turns back
            // into 1.
            syncing = true;
            box.Text = get().ToString(IdCulture);
            syncing = false;
        };

        // Border (bukan Button) karena Button punya Padding/MinWidth/CornerRadius
        // bawaan theme yang tidak bisa di-override via Margin/Width.
        Border Cell(string text, int delta)
        {
            // Square clickable cell as tall as the stepper. delta is -1 for minus and +1 for plus.
            var cell = new Border
            {
                Width = height,
                Height = height,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextPrimary,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            cell.MouseEnter += (_, _) => cell.Background = Hex("#F1F5F9");
            cell.MouseLeave += (_, _) => cell.Background = Brushes.Transparent;
            cell.MouseLeftButtonUp += (_, _) =>
            {
                // Adds delta to the stored value and clamps it, so plus at 999 stays 999 and minus
                // at min stays at min. The result goes to the store and to the box, with syncing
                // raised.
                int next = Math.Clamp(get() + delta, min, max);
                set(next);
                syncing = true;
                box.Text = next.ToString(IdCulture);
                syncing = false;
            };
            return cell;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Cell("−", -1));
        row.Children.Add(new Border { Width = 1, Background = Hex("#E2E8F0") });
        row.Children.Add(box);
        row.Children.Add(new Border { Width = 1, Background = Hex("#E2E8F0") });
        row.Children.Add(Cell("+", 1));

        return new Border
        {
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = row,
        };
    }

    /// <summary>
    /// Green for success, red for errors. An empty text clears the line whichever colour is set.
    /// </summary>
    private void SetMessage(string text, bool error)
    {
        _message.Text = text;
        _message.Foreground = Hex(error ? "#B91C1C" : "#166534");
    }

    /// <summary>
    /// Disables only the search and send buttons and shows the wait cursor. The browse, edit and
    /// cancel handlers check _busy themselves.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _searchButton.IsEnabled = !busy;
        _sendButton.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    // ----------------------------------------------------------- pencarian ---

    private async Task SearchAsync()
    {
        // Resolves the typed code in two steps: a direct lookup, whose hit selects the product at
        // once, then a catalog search for the same text. The empty check runs before the busy
        // check, so an empty box shows the hint even while busy.
        string code = _searchBox.Text.Trim();
        if (code.Length == 0)
        {
            SetMessage("Isi SKU, barcode, atau nama produk.", true);
            return;
        }
        if (_busy) return;
        SetBusy(true);
        SetMessage(string.Empty, false);
        _resultsHost.Children.Clear();
        try
        {
            var found = await App.Api.LookupPosAsync(code);
            // A lookup hit preselects a size only when the match type is "variant". Any other
            // match opens the product with no size filled in.
            if (found.Found && found.Product != null)
            {
                SelectProduct(found.Product, found.Variants, found.MatchType == "variant" ? found.Variant : null);
                return;
            }

            // Barcode tidak cocok dengan apa pun: cari berdasarkan SKU atau nama.
            var searched = await App.Api.GetPosCatalogAsync("produk", code, null, null, false);
            // Only the first 8 catalog items are used. Zero shows the lookup's own message if it
            // gave one, exactly one is opened directly as if clicked, and two to eight are listed
            // for the user to choose.
            var matches = searched.Items.Take(8).ToList();
            if (matches.Count == 0) SetMessage(found.Message ?? "Produk tidak ditemukan.", true);
            else if (matches.Count == 1) await PickCatalogItemAsync(matches[0]);
            else RenderResults(matches);
        }
        catch (Exception ex)
        {
            // A failure from either API call lands in the message line, and finally always clears
            // the busy state.
            SetMessage(ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task BrowseCatalogAsync()
    {
        // Opens the product picker modally, seeded with the current search text. Cancelling or
        // closing without a selection returns before any busy state is set.
        if (_busy) return;
        var picker = new StockProductPickerWindow(_searchBox.Text) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true || picker.Selected == null) return;
        SetBusy(true);
        SetMessage(string.Empty, false);
        try
        {
            // The picked catalog item goes through PickCatalogItemAsync to load its variants.
            await PickCatalogItemAsync(picker.Selected);
        }
        catch (Exception ex)
        {
            SetMessage(ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task PickCatalogItemAsync(PosCatalogItem item)
    {
        // Fetches full product details with variants for a catalog item and selects it. Callers
        // set the busy state and catch exceptions, and the results list is cleared only after the
        // fetch succeeds.
        var detail = await App.Api.GetPosProductAsync(item.Id);
        _resultsHost.Children.Clear();
        SelectProduct(detail.Product, detail.Variants, null);
    }

    private void RenderResults(List<PosCatalogItem> items)
    {
        _resultsHost.Children.Clear();
        // Builds the clickable result list. The host's top margin is set here and removed again by
        // SelectProduct.
        _resultsHost.Margin = new Thickness(0, 8, 0, 0);
        // Thumbnails are collected while the rows are built and loaded together afterwards, only
        // for items with a non-blank image URL.
        var thumbQueue = new List<(Image image, string url)>();
        var panel = new StackPanel();
        foreach (var item in items)
        {
            var img = new Image { Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            if (!string.IsNullOrWhiteSpace(item.ImageUrl)) thumbQueue.Add((img, item.ImageUrl!));

            var thumb = new Border
            {
                Width = 36, Height = 46,
                Background = Hex("#F1F5F9"),
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                Child = img,
            };
            var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = item.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis });
            if (!string.IsNullOrWhiteSpace(item.Sku))
                text.Children.Add(new TextBlock { Text = item.Sku, FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = Hex("#94A3B8"), Margin = new Thickness(0, 2, 0, 0) });

            var cellPanel = new DockPanel { Margin = new Thickness(8, 6, 8, 6) };
            DockPanel.SetDock(thumb, Dock.Left);
            cellPanel.Children.Add(thumb);
            cellPanel.Children.Add(text);
            var holder = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Hex("#F1F5F9"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = Cursors.Hand,
                Child = cellPanel,
            };
            holder.MouseEnter += (_, _) => holder.Background = Hex("#F8FAFC");
            holder.MouseLeave += (_, _) => holder.Background = Brushes.Transparent;
            var picked = item;
            // Clicking a row fetches that item's details and selects it, with the same busy and
            // error handling as a search.
            holder.MouseLeftButtonUp += async (_, _) =>
            {
                try
                {
                    SetBusy(true);
                    await PickCatalogItemAsync(picked);
                }
                catch (Exception ex) { SetMessage(ex.Message, true); }
                finally { SetBusy(false); }
            };
            panel.Children.Add(holder);
        }
        // The result list scrolls once it passes 300 high.
        _resultsHost.Children.Add(new Border
        {
            // Maksimal ditampilkan 8 hasil, supaya tidak panjang sekali.
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            MaxHeight = 300,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel },
        });

        // Thumbnail loading starts without awaiting, so the list appears at once and the images
        // fill in later.
        _ = StockAgingUi.LoadThumbsAsync(thumbQueue, 100);
    }

    // ------------------------------------------------------- produk terpilih -

    private void SelectProduct(PosCatalogItem product, List<PosProductVariant>? variants, PosProductVariant? preselected)
    {
        // Replaces the current product and resets all per-product inputs. A product without
        // variants starts with quantity 1 under key 0. A scanned variant starts at 1 in loan and
        // excess, while swap presets nothing. The results list is then hidden and the product card
        // redrawn.
        _product = product;
        _variants = variants ?? new List<PosProductVariant>();
        _sizeQty.Clear();
        _fromVariant = null;
        _toVariant = null;
        _swapQty = 1;
        if (_variants.Count == 0) _sizeQty[0] = 1;
        else if (preselected != null && _type != "swap")
        {
            // Ukuran hasil scan barcode langsung diisi 1, karena scan memang berarti
            // "saya mau 1 unit ini". Untuk tukar, ukuran tidak diisi otomatis.
            var match = _variants.FirstOrDefault(v => v.Id == preselected.Id) ?? preselected;
            // Only the variant Id is used as the key, so the scanned size's row starts at 1.
            _sizeQty[match.Id] = 1;
        }
        _resultsHost.Children.Clear();
        _resultsHost.Margin = new Thickness(0);
        RenderProduct();
    }

    private void ClearProduct()
    {
        // Drops the selected product and its inputs but leaves every cart untouched. The close
        // button uses it, and so does StageToCart after a successful stage.
        _product = null;
        _variants = new List<PosProductVariant>();
        _sizeQty.Clear();
        _fromVariant = null;
        _toVariant = null;
        _swapQty = 1;
        RenderProduct();
    }

    private void RenderProduct()
    {
        // Redraws the whole product card from current state each time, and with no product it
        // empties the host. Quantities survive redraws because the steppers read from _sizeQty and
        // _swapQty.
        if (_product == null)
        {
            _productHost.Content = null;
            return;
        }

        var img = new Image { Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        var thumb = new Border
        {
            Width = 56, Height = 70,
            Background = Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            Child = img,
        };
        // The product thumbnail loads in the background, like the result thumbnails.
        if (!string.IsNullOrWhiteSpace(_product.ImageUrl))
            _ = StockAgingUi.LoadThumbsAsync(new[] { (img, _product.ImageUrl!) }, 160);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = _product.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary, TextWrapping = TextWrapping.Wrap, MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrWhiteSpace(_product.Sku))
            text.Children.Add(new TextBlock { Text = _product.Sku, FontSize = 12, Foreground = Hex("#64748B"), Margin = new Thickness(0, 3, 0, 0) });

        // Tombol lepas: supaya bisa memilih produk lain tanpa harus Submit dulu.
        var close = new Border
        {
            Width = 24,
            Height = 24,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Batal pilih produk",
            Child = new TextBlock
            {
                Text = "✕",
                FontSize = 12,
                Foreground = Hex("#94A3B8"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The close cross clears only the selection, so a half-filled product can be dropped
        // without touching the cart.
        close.MouseEnter += (_, _) => close.Background = Hex("#F1F5F9");
        close.MouseLeave += (_, _) => close.Background = Brushes.Transparent;
        close.MouseLeftButtonUp += (_, _) => ClearProduct();

        var head = new DockPanel();
        // The close button is docked right and the thumbnail left before the text is added, so the
        // text, as the last child, fills the middle.
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        DockPanel.SetDock(thumb, Dock.Left);
        head.Children.Add(thumb);
        head.Children.Add(text);

        var panel = new StackPanel();
        panel.Children.Add(new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10),
            Child = head,
        });

        // Swap mode gets old and new size pickers with one quantity; loan and excess get one
        // quantity row per size.
        if (_type == "swap") BuildSwapOptions(panel);
        else BuildSizeRows(panel);

        // Tambah ke keranjang: tab ini bisa dipakai untuk beberapa item sekaligus.
        var addButton = new Button { Content = "Tambah ke daftar" };
        UiTheme.ApplySecondary(addButton);
        addButton.Height = 38;
        addButton.Margin = new Thickness(0, 14, 0, 0);
        addButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        // StageToCart returns an error string or null, and null clears the message line.
        addButton.Click += (_, _) =>
        {
            var err = StageToCart();
            SetMessage(err ?? string.Empty, err != null);
        };
        panel.Children.Add(addButton);

        _productHost.Content = panel;
    }

    // Pinjam dan Kelebihan: satu produk bisa punya banyak ukuran sekaligus.
    // Angka diisi per ukuran lewat stepper kecil di sebelah kanan.
    private void BuildSizeRows(StackPanel panel)
    {
        // Lists one row per variant with its stock and a 0..999 stepper bound to _sizeQty under
        // the variant Id. A product without variants gets a single Jumlah row under key 0 instead.
        // Rows left at 0 are ignored when staging.
        panel.Children.Add(FieldLabel(
            _variants.Count > 0 ? "UKURAN DAN JUMLAH" : "JUMLAH",
            new Thickness(0, 14, 0, 6)));

        // Baris diisi statis tanpa virtualisasi.
        var list = new StackPanel();
        // Adds one row. The stepper delegates capture key, so each row reads and writes only its
        // own entry, and last drops the bottom divider of the final row.
        void AddRow(string label, string? stock, int key, bool last)
        {
            var row = new DockPanel { Margin = new Thickness(10, 5, 8, 5) };
            var stepper = MakeStepper(
                get: () => _sizeQty.GetValueOrDefault(key, 0),
                set: v => _sizeQty[key] = v,
                min: 0, max: 999, height: 30);
            DockPanel.SetDock(stepper, Dock.Right);
            row.Children.Add(stepper);

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = UiTheme.TextPrimary, MinWidth = 46 });
            if (stock != null)
                left.Children.Add(new TextBlock { Text = "stok " + stock, FontSize = 11, Foreground = Hex("#94A3B8"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(left);

            list.Children.Add(new Border
            {
                BorderBrush = Hex("#F1F5F9"),
                BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
                Child = row,
            });
        }

        if (_variants.Count == 0)
        {
            AddRow("Jumlah", null, 0, true);
        }
        else
        {
            for (int i = 0; i < _variants.Count; i++)
            {
                var v = _variants[i];
                // Blank labels show as "-", and stock gets thousands separators, so 1500 shows as
                // "1.500".
                AddRow(string.IsNullOrWhiteSpace(v.Label) ? "-" : v.Label, v.Stock.ToString("N0", IdCulture), v.Id, i == _variants.Count - 1);
            }
        }
        // The size list scrolls once it passes 280 high, so products with many sizes keep the card
        // compact.
        panel.Children.Add(new Border
        {
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            MaxHeight = 280,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list },
        });
    }

    private void BuildSwapOptions(StackPanel panel)
    {
        // Klik di luar grup tetap memilih, jadi tidak perlu mouse diarahkan tepat ke
        // teksnya yang kecil. Wrap supaya kalau ukurannya banyak tetap rapi.
        if (_variants.Count > 0)
        {
            // Sizes are offered only when the product has variants; without them a swap carries
            // just a quantity. Old-size boxes leave out stock and new-size boxes show it.
            panel.Children.Add(FieldLabel("UKURAN LAMA", new Thickness(0, 14, 0, 6)));
            var fromWrap = new WrapPanel();
            foreach (var v in _variants)
                fromWrap.Children.Add(BuildSizeOption(v, _fromVariant?.Id == v.Id, false,
                    () => _fromVariant = v));
            panel.Children.Add(fromWrap);

            panel.Children.Add(FieldLabel("UKURAN BARU", new Thickness(0, 10, 0, 6)));
            var toWrap = new WrapPanel();
            foreach (var v in _variants)
                toWrap.Children.Add(BuildSizeOption(v, _toVariant?.Id == v.Id, true,
                    () => _toVariant = v));
            panel.Children.Add(toWrap);
        }

        var qtyRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The swap quantity runs from 1 to 999, unlike the size rows, which allow 0.
        var qty = MakeStepper(() => _swapQty, v => _swapQty = v, 1, 999, 34);
        DockPanel.SetDock(qty, Dock.Right);
        qtyRow.Children.Add(qty);
        var qtyLeft = FieldLabel("JUMLAH", new Thickness(0));
        qtyRow.Children.Add(qtyLeft);
        panel.Children.Add(qtyRow);
    }

    // Satu pilihan ukuran sebagai kotak berlabel. Seluruh kotaknya bisa diklik, dan
    // yang dipilih ditandai dengan warna biru, bukan dot kecil bawaan RadioButton.
    private UIElement BuildSizeOption(PosProductVariant v, bool on, bool showStock, Action pick)
    {
        // Draws one size box, and on marks it selected with the accent colour. When stock is
        // shown, zero or negative stock gets a lighter grey than positive stock.
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(v.Label) ? "-" : v.Label,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = on ? Brushes.White : UiTheme.TextPrimary,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        if (showStock)
            content.Children.Add(new TextBlock
            {
                Text = v.Stock.ToString("N0", IdCulture),
                FontSize = 10,
                Foreground = on ? Hex("#E0F2FE") : v.Stock > 0 ? Hex("#64748B") : Hex("#CBD5E1"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });

        var box = new Border
        {
            MinWidth = 54,
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 6),
            Background = on ? Accent : Brushes.White,
            BorderBrush = on ? Accent : Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Cursor = Cursors.Hand,
            Child = content,
        };
        // Only unselected boxes get the hover border, so mouse leave never overwrites the accent
        // border of the selected box.
        if (!on)
        {
            box.MouseEnter += (_, _) => box.BorderBrush = Hex("#64748B");
            box.MouseLeave += (_, _) => box.BorderBrush = Hex("#CBD5E1");
        }
        // Clicking stores the choice and redraws the product card, which rebuilds every box with
        // its new on state.
        box.MouseLeftButtonUp += (_, _) =>
        {
            pick();
            RenderProduct();
        };
        return box;
    }

    // ------------------------------------------------------------ keranjang ---

    private string? StageToCart()
    {
        // Turns the current inputs into cart lines and merges them into the active cart. It
        // returns an error message, or null on success, in which case the product card is then
        // cleared. All checks run before anything is added, so a failure leaves the cart
        // unchanged.
        if (_product == null) return "Cari produk dulu.";

        var staged = new List<CartLine>();
        // In swap mode with sizes, both sizes must be picked and must differ.
        if (_type == "swap")
        {
            if (_variants.Count > 0)
            {
                if (_fromVariant == null) return "Pilih ukuran lama.";
                if (_toVariant == null) return "Pilih ukuran baru.";
                if (_fromVariant.Id == _toVariant.Id) return "Ukuran lama dan baru sama.";
            }
            // In swap mode Variant holds the new size and From the old one, and both stay null for
            // a product without variants. The quantity is at least 1.
            staged.Add(new CartLine { Product = _product, Variant = _toVariant, From = _fromVariant, Qty = Math.Max(1, _swapQty) });
        }
        else if (_variants.Count == 0)
        {
            int qty = _sizeQty.GetValueOrDefault(0, 0);
            // A zero quantity is skipped, so a product without sizes left at 0 stages nothing.
            if (qty > 0) staged.Add(new CartLine { Product = _product, Qty = qty });
        }
        else
        {
            foreach (var v in _variants)
            {
                int qty = _sizeQty.GetValueOrDefault(v.Id, 0);
                // Only sizes with a count produce lines: S=2, M=0, L=1 stages two lines.
                if (qty > 0) staged.Add(new CartLine { Product = _product, Variant = v, Qty = qty });
            }
        }

        // The swap branch either returns an error or adds one line, so this message only appears
        // for loan or excess with every quantity at 0.
        if (staged.Count == 0) return "Isi jumlah pada minimal satu ukuran.";

        foreach (var line in staged)
        {
            // Lines match when product, target size and old size are all the same, with two nulls
            // counting as equal. A match adds to the existing quantity capped at 999, so 998 plus
            // 5 gives 999; otherwise the line is appended.
            var existing = Cart.FirstOrDefault(c =>
                c.Product.Id == line.Product.Id &&
                c.Variant?.Id == line.Variant?.Id &&
                c.From?.Id == line.From?.Id);
            if (existing != null) existing.Qty = Math.Min(999, existing.Qty + line.Qty);
            else Cart.Add(line);
        }

        ClearProduct();
        RenderCart();
        return null;
    }

    private void UpdateSendLabel()
    {
        // The button text includes the line count when the cart has lines, for example "Kirim
        // Pinjam (3 item)".
        int count = Cart.Count;
        _sendButton.Content = count > 0 ? $"Kirim {TypeLabel} ({count} item)" : "Kirim " + TypeLabel;
    }

    private void RenderCart()
    {
        // Rebuilds the list for the active type only. With an empty cart, only the send label is
        // updated.
        _cartHost.Children.Clear();
        UpdateSendLabel();
        if (Cart.Count == 0) return;

        _cartHost.Children.Add(FieldLabel($"DAFTAR REQUEST ({Cart.Count})", new Thickness(0, 0, 0, 6)));
        var panel = new StackPanel();
        foreach (var line in Cart.ToList())
        {
            // Detail line: "Ganti old ke new" for a swap with sizes, "Ukuran X" for a sized line,
            // and empty for a product without variants.
            string detail = line.From != null && line.Variant != null
                ? "Ganti " + line.From.Label + " ke " + line.Variant.Label
                : line.Variant != null ? "Ukuran " + line.Variant.Label : string.Empty;

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = line.Product.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = line.Product.Name });
            if (detail.Length > 0)
                info.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = Hex("#64748B"), Margin = new Thickness(0, 2, 0, 0) });

            // Qty berupa badge kecil, bukan angka besar. Data-nya angka bulat,
            // tidak perlu tampil seperti nilai yang bisa diedit.
            var qty = Chip($"{line.Qty.ToString("N0", IdCulture)} pcs", strong: true);
            qty.Margin = new Thickness(8, 0, 6, 0);
            qty.VerticalAlignment = VerticalAlignment.Center;

            var remove = new Border
            {
                Width = 24,
                Height = 24,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Hapus",
                Child = new TextBlock
                {
                    Text = "✕",
                    FontSize = 12,
                    Foreground = Hex("#94A3B8"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            remove.MouseEnter += (_, _) => remove.Background = Hex("#F1F5F9");
            remove.MouseLeave += (_, _) => remove.Background = Brushes.Transparent;
            // Removal goes through Cart at click time. The list is redrawn on every tab switch, so
            // the row belongs to the active type's list.
            remove.MouseLeftButtonUp += (_, _) =>
            {
                Cart.Remove(line);
                RenderCart();
            };

            var row = new DockPanel { Margin = new Thickness(10, 7, 6, 7) };
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(qty, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(qty);
            row.Children.Add(info);
            panel.Children.Add(new Border { BorderBrush = Hex("#F1F5F9"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row });
        }

        // Batasi tinggi supaya daftar panjang tidak mendorong form keluar layar.
        _cartHost.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            MaxHeight = 260,
            Margin = new Thickness(0, 0, 0, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel },
        });
    }

    private async Task SubmitAsync()
    {
        // Sends every line of the active cart as a separate request, in order, and stops at the
        // first failure.
        if (_busy) return;

        // Kalau ada produk yang sudah di-kartu tapi belum ditambahkan, ikutkan.
        if (_product != null)
        {
            // A product still in the card is staged first. If that fails, the error is shown and
            // nothing is sent; a selected product with all sizes at 0 blocks the submit this way.
            var err = StageToCart();
            if (err != null) { SetMessage(err, true); return; }
        }
        if (Cart.Count == 0) { SetMessage("Cari produk dan tambahkan dulu.", true); return; }

        // Blank notes become null. Non-blank notes are trimmed and attached to every line.
        string? general = string.IsNullOrWhiteSpace(_notesBox.Text) ? null : _notesBox.Text.Trim();
        int sent = 0;
        string? failure = null;

        // The type and the list object are captured before any await, so every request and removal
        // in this run uses the cart the run started with, whatever _type becomes meanwhile.
        string type = _type;
        var cart = Cart;
        SetBusy(true);
        try
        {
            foreach (var line in cart.ToList())
            {
                // A line is sent as a product_variant when it has a variant with a positive Id,
                // and as the product otherwise. In a swap the new size is the item sent.
                string itemType = line.Variant != null && line.Variant.Id > 0 ? "product_variant" : "product";
                int itemId = itemType == "product_variant" ? line.Variant!.Id : line.Product.Id;
                string? notes = general;
                // Swap lines get the size change written into their notes as "Ganti dari" old "ke"
                // new, followed by ". " and the general note when there is one.
                if (line.From != null && line.Variant != null)
                    notes = "Ganti dari " + line.From.Label + " ke " + line.Variant.Label + (general == null ? string.Empty : ". " + general);

                try
                {
                    await App.Api.CreateStockRequestAsync(type, itemType, itemId, line.Qty, notes);
                    // Each line leaves the cart as soon as its request succeeds, so sending again
                    // after a failure only sends what is left.
                    cart.Remove(line);
                    sent++;
                }
                catch (Exception ex)
                {
                    // Berhenti di kegagalan pertama; yang sudah terkirim dibuang
                    // dari keranjang supaya tidak terkirim dua kali.
                    failure = line.Product.Name + ": " + ex.Message;
                    break;
                }
            }

            // On full success the notes box is cleared. On failure it is kept, and the message
            // counts what went through, such as "2 terkirim. Gagal, " followed by the product name
            // and the error.
            if (failure == null)
            {
                SetMessage(sent == 1 ? "Request dikirim ke gudang." : $"{sent} request dikirim ke gudang.", false);
                _notesBox.Text = string.Empty;
            }
            else
            {
                SetMessage((sent > 0 ? $"{sent} terkirim. " : string.Empty) + "Gagal, " + failure, true);
            }

            // The cart view and the history are refreshed in both cases, still under the busy
            // state.
            RenderCart();
            await LoadHistoryAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    // -------------------------------------------------------------- history ---

    private Border BuildHistoryCard()
    {
        // Builds the right card: a title that BuildTabs renames per type, a count, a refresh
        // button, and a scrolling host that LoadHistoryAsync fills.
        _historyTitle.FontSize = 15;
        _historyTitle.FontWeight = FontWeights.Bold;
        _historyTitle.Foreground = UiTheme.TextPrimary;
        _historyTitle.VerticalAlignment = VerticalAlignment.Center;

        _historyCount.FontSize = 12;
        _historyCount.Foreground = Hex("#64748B");
        _historyCount.VerticalAlignment = VerticalAlignment.Center;
        _historyCount.Margin = new Thickness(8, 0, 0, 0);

        // IconRefreshButton: theme base punya MinWidth 92 yang membuat tombol petak
        // muncul sedikit ke luar border kartunya.
        var refresh = new Button { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Muat ulang" };
        // The icon style is applied only when the application resources define it; otherwise the
        // button keeps its default look.
        if (Application.Current?.TryFindResource("IconRefreshButton") is Style iconStyle)
            refresh.Style = iconStyle;
        refresh.Click += async (_, _) => await LoadHistoryAsync();

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(refresh, Dock.Right);
        head.Children.Add(refresh);

        var headLeft = new StackPanel { Orientation = Orientation.Horizontal };
        headLeft.Children.Add(_historyTitle);
        headLeft.Children.Add(_historyCount);
        head.Children.Add(headLeft);

        var inner = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        inner.Children.Add(head);
        // Only the list scrolls, so the header stays docked at the top.
        inner.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _historyHost });

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16),
            Child = inner,
        };
    }

    private async Task LoadHistoryAsync()
    {
        // Each call takes a new sequence number and captures the type. After the await, results or
        // errors are dropped when another load has started since, so switching tabs quickly cannot
        // leave the previous type's history on screen. Errors replace the list with a red message
        // and clear the count.
        int seq = ++_historySeq;
        string type = _type;
        try
        {
            var response = await App.Api.GetMyStockRequestsAsync(type);
            if (seq != _historySeq) return;
            RenderHistory(response.Items);
        }
        catch (Exception ex)
        {
            if (seq != _historySeq) return;
            _historyHost.Children.Clear();
            _historyCount.Text = string.Empty;
            _historyHost.Children.Add(new TextBlock
            {
                Text = ex.Message,
                FontSize = 12,
                Foreground = Hex("#B91C1C"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private void RenderHistory(List<WarehouseMismatchItem> items)
    {
        _historyHost.Children.Clear();
        // The count is blank rather than 0 when there are no items.
        _historyCount.Text = items.Count > 0 ? items.Count.ToString(IdCulture) : string.Empty;

        if (items.Count == 0)
        {
            // Teks tanpa pembungkus apa pun, terasa seperti belum memuat atau sesuatu
            // yang rusak. Beri kotak yang jelas supaya terbaca sebagai kondisi kosong.
            _historyHost.Children.Add(new Border
            {
                Background = Hex("#F8FAFC"),
                BorderBrush = Hex("#E2E8F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(0, 28, 0, 28),
                Child = new TextBlock
                {
                    Text = "Belum ada",
                    FontSize = 13,
                    Foreground = Hex("#64748B"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            });
            return;
        }

        foreach (var item in items)
            _historyHost.Children.Add(BuildHistoryRow(item));
    }

    /// <summary>Kotak kecil "qty" / tanggal, dipakai di keranjang dan riwayat.</summary>
    private static Border Chip(string text, bool strong = false)
    {
        // Bordered label used for quantities, dates and statuses. strong gives a filled background
        // and darker semibold text. The default right margin spaces chips in a row, and callers
        // override it where needed.
        var chip = new Border
        {
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(8, 3, 8, 3),
        };
        chip.Background = strong ? Hex("#F1F5F9") : Brushes.White;
        chip.BorderBrush = Hex("#E2E8F0");
        chip.BorderThickness = new Thickness(1);
        chip.CornerRadius = new CornerRadius(2);
        chip.Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = strong ? Hex("#334155") : Hex("#64748B"),
        };
        return chip;
    }

    private UIElement BuildHistoryRow(WarehouseMismatchItem item)
    {
        // Builds one history card. Cancelled requests get a grey struck-through name and a tinted
        // background, and show their cancel reason when one is given.
        bool cancelled = item.IsCancelled;
        var nameText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.ItemLabel) ? "-" : item.ItemLabel,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = cancelled ? Hex("#94A3B8") : UiTheme.TextPrimary,
            TextDecorations = cancelled ? TextDecorations.Strikethrough : null,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 36,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // Status taruh di kanan, hanya sekali.
        var statusChip = Chip(item.StatusLabel ?? item.Status ?? "-", strong: true);
        // The status text falls back from the label to the raw status, then to "-".
        statusChip.Margin = new Thickness(10, 0, 0, 0);
        statusChip.VerticalAlignment = VerticalAlignment.Top;

        var head = new DockPanel();
        DockPanel.SetDock(statusChip, Dock.Right);
        head.Children.Add(statusChip);
        head.Children.Add(nameText);

        var meta = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        meta.Children.Add(Chip(item.QtyReported.ToString("N0", IdCulture) + " pcs", strong: true));
        // The creation time is converted to local time and printed with the id-ID culture, so
        // month abbreviations come out in Indonesian.
        if (item.CreatedAt.HasValue)
            meta.Children.Add(Chip(item.CreatedAt.Value.ToLocalTime().ToString("d MMM yyyy HH:mm", IdCulture)));
        // The borrower name appears only on loan requests.
        if (item.TypeKey == "loan" && !string.IsNullOrWhiteSpace(item.BorrowerName))
            meta.Children.Add(Chip(item.BorrowerName!));
        // The edit count appears only after at least one edit.
        if (item.EditCount > 0) meta.Children.Add(Chip($"Diedit {item.EditCount}x"));

        var inner = new StackPanel();
        inner.Children.Add(head);
        inner.Children.Add(meta);

        if (item.UsefulNotes != null)
            inner.Children.Add(new TextBlock
            {
                Text = item.UsefulNotes,
                FontSize = 12,
                Foreground = Hex("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });

        if (cancelled && !string.IsNullOrWhiteSpace(item.CancelReason))
            inner.Children.Add(new TextBlock
            {
                Text = "Alasan batal: " + item.CancelReason,
                FontSize = 12,
                Foreground = Hex("#94A3B8"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            });

        // Edit and delete actions appear only for requests that are both pending and marked
        // editable.
        if (item.IsPending && item.CanEdit)
        {
            var editButton = new Button { Content = "Edit", Height = 28, MinWidth = 70, FontSize = 12, Margin = new Thickness(0, 0, 8, 0) };
            UiTheme.ApplySecondary(editButton);
            editButton.Click += async (_, _) => await EditRequestAsync(item);

            var cancelButton = new Button { Content = "Hapus", Height = 28, MinWidth = 70, FontSize = 12 };
            UiTheme.ApplySecondary(cancelButton);
            cancelButton.Click += async (_, _) => await CancelRequestAsync(item);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(editButton);
            actions.Children.Add(cancelButton);
            inner.Children.Add(actions);
        }

        return new Border
        {
            Background = cancelled ? Hex("#F8FAFC") : Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = inner,
        };
    }

    private async Task EditRequestAsync(WarehouseMismatchItem item)
    {
        // Opens the edit dialog modally. Only a true dialog result shows the confirmation and
        // reloads history.
        if (_busy) return;
        var window = new StockRequestEditWindow(item) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true)
        {
            SetMessage("Request diperbarui. Perubahan tercatat di monitoring admin.", false);
            await LoadHistoryAsync();
        }
    }

    private async Task CancelRequestAsync(WarehouseMismatchItem item)
    {
        // Same flow as editing, but with the cancel dialog.
        if (_busy) return;
        var window = new StockRequestCancelWindow(item) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true)
        {
            SetMessage("Request dibatalkan. Tetap tercatat di monitoring admin.", false);
            await LoadHistoryAsync();
        }
    }

    /// <summary>
    /// One staged cart entry. Variant is the requested size, or the new size in a swap, and From is
    /// set only for swaps with sizes. Qty is settable so that staging the same line again can add
    /// to it.
    /// </summary>
    private sealed class CartLine
    {
        public required PosCatalogItem Product { get; init; }
        public PosProductVariant? Variant { get; init; }
        public PosProductVariant? From { get; init; }
        public int Qty { get; set; }
    }
}
