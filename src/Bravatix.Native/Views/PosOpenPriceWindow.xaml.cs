/*
 * Runs a WPF dialog that collects one custom point-of-sale line, either a product ("produk") or a
 * service ("jasa"), with a name, a price and a quantity. The price box is reformatted as the user
 * types. Products can also be entered per size: the constructor builds one quantity card per
 * standard size, and each card's price is the base price plus a fixed surcharge per step above XL.
 * The hint text is refreshed whenever a quantity or the price changes. On OK the inputs are
 * validated in order, and the public properties are filled only when every check passes, before
 * DialogResult is set to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bravatix.Native.Views;

public partial class PosOpenPriceWindow : Window
{
    /// <summary>
    /// Used for every price shown to the user, so the id-ID format with "." as the thousands
    /// separator gives "15.000".
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");
    /// <summary>
    /// Re-entrancy guard: the code sets PriceBox.Text itself, which raises TextChanged again, and
    /// this flag makes that nested event a no-op.
    /// </summary>
    private bool _formattingPrice;
    /// <summary>
    /// Sets both the order of the cards in SizeStrip and the order of the collected size lines.
    /// </summary>
    private static readonly string[] StandardSizes = { "S", "M", "L", "XL", "XXL", "3XL", "4XL", "5XL" };
    /// <summary>
    /// Surcharge per size step above XL. The card captions ("+10rb") and the price hint text
    /// hard-code the same amount, so they must be changed together with it.
    /// </summary>
    private static readonly decimal SizeStepExtra = 10_000m;

    /// <summary>
    /// Output properties; callers should read them only after ShowDialog returns true, since
    /// OnOkClick assigns them just before closing.
    /// </summary>
    public string ItemKind { get; private set; } = "produk";
    public string CustomName { get; private set; } = string.Empty;
    public string? Category { get; private set; }
    public string? SizeLabel { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal Quantity { get; private set; } = 1m;
    public string? Notes { get; private set; }
    /// <summary>
    /// Filled only in sized product mode; otherwise OnOkClick assigns an empty list.
    /// </summary>
    public IReadOnlyList<PosOpenPriceSizeLine> SizeLines { get; private set; } = Array.Empty<PosOpenPriceSizeLine>();

    /// <summary>
    /// Both maps are keyed by the labels in StandardSizes, ignoring case, and are refilled by
    /// BuildSizeCards.
    /// </summary>
    private readonly Dictionary<string, TextBox> _sizeQtyBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextBlock> _sizePriceLabels = new(StringComparer.OrdinalIgnoreCase);

    public PosOpenPriceWindow(Window owner, bool hasExtraPopups = false)
    {
        InitializeComponent();
        Owner = owner;

        // With extra popups the OK button reads "Lanjut" and a hint is shown, but validation and
        // results stay the same.
        if (hasExtraPopups)
        {
            HintText.Text =
                "Setelah ini bisa lanjut pilih opsi popup tambahan (jika sudah dipasang di admin).";
            HintText.Visibility = Visibility.Visible;
            OkButton.Content = "Lanjut";
        }

        // The size cards must exist before ApplyKindUi and the price handler run, because both
        // refresh labels through the dictionaries.
        BuildSizeCards();
        ApplyKindUi();
        PriceBox.TextChanged += OnPriceBoxTextChanged;

        Loaded += (_, _) =>
        {
            // Normalises a price that was already in the box when the window opened, for example
            // "15000" becomes "15.000", without running the live caret logic.
            if (!string.IsNullOrWhiteSpace(PriceBox.Text) && TryParseMoney(PriceBox.Text, out var existing))
            {
                _formattingPrice = true;
                PriceBox.Text = existing.ToString("N0", IdCulture);
                _formattingPrice = false;
            }

            RefreshSizePriceLabels();
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnPriceBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips events raised by this class's own Text assignments, so formatting runs once per
        // user edit.
        if (_formattingPrice)
            return;

        FormatPriceBoxLive();
        RefreshSizePriceLabels();
    }

    /// <summary>
    /// Keeps the caret next to the same digit after reformatting. It counts the digits before the
    /// caret in the raw text, rebuilds the number from the digits alone, then walks the formatted
    /// text to the same digit count. Example: "15000" with the caret at 5 gives 5 digits, formatted
    /// "15.000"; the fifth digit sits at index 5, so the caret goes to 6, at the end.
    /// </summary>
    private void FormatPriceBoxLive()
    {
        var box = PriceBox;
        var raw = box.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
            return;

        var caret = Math.Clamp(box.CaretIndex, 0, raw.Length);
        var digitsBeforeCaret = 0;
        for (var i = 0; i < caret; i++)
        {
            if (char.IsDigit(raw[i]))
                digitsBeforeCaret++;
        }

        var digitsOnly = new string(raw.Where(char.IsDigit).ToArray());
        // Text with no digits at all, such as "Rp", is cleared so the box never holds a
        // non-number.
        if (digitsOnly.Length == 0)
        {
            _formattingPrice = true;
            box.Text = string.Empty;
            _formattingPrice = false;
            return;
        }

        // Caps input at 15 digits, which stays well inside decimal range; any extra digits typed
        // are dropped.
        if (digitsOnly.Length > 15)
        {
            digitsOnly = digitsOnly[..15];
            digitsBeforeCaret = Math.Min(digitsBeforeCaret, 15);
        }

        if (!decimal.TryParse(
                digitsOnly,
                System.Globalization.NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return;
        }

        var formatted = value.ToString("N0", IdCulture);
        // When the text is already formatted, returning here avoids a needless Text assignment and
        // caret jump.
        if (string.Equals(formatted, raw, StringComparison.Ordinal))
            return;

        _formattingPrice = true;
        box.Text = formatted;

        var digitsSeen = 0;
        var caretPos = 0;
        for (; caretPos < formatted.Length; caretPos++)
        {
            if (char.IsDigit(formatted[caretPos]))
            {
                digitsSeen++;
                if (digitsSeen >= digitsBeforeCaret)
                {
                    // Places the caret after the matching digit rather than on it.
                    caretPos++;
                    break;
                }
            }
        }

        box.CaretIndex = Math.Clamp(caretPos, 0, formatted.Length);
        _formattingPrice = false;
    }

    /// <summary>
    /// Maps a size label to its number of surcharge steps. Trimming, case folding and aliases such
    /// as "XXXL" or "3L" all map to the same step as "3XL". Any label not listed, including blank,
    /// counts as base size (0).
    /// </summary>
    internal static int SizeExtraSteps(string size)
    {
        return size.Trim().ToUpperInvariant() switch
        {
            "S" or "M" or "L" or "XL" => 0,
            "XXL" or "2XL" or "2L" => 1,
            "3XL" or "XXXL" or "3L" => 2,
            "4XL" or "XXXXL" or "4L" => 3,
            "5XL" or "XXXXXL" or "5L" => 4,
            _ => 0
        };
    }

    /// <summary>
    /// Negative base prices are clamped to 0 before the surcharge is added. Example: base 50.000
    /// and "3XL" gives 2 steps, so 50.000 + 20.000 = 70.000.
    /// </summary>
    internal static decimal PriceForSize(decimal basePrice, string size)
    {
        var steps = SizeExtraSteps(size);
        return Math.Max(0m, basePrice) + (steps * SizeStepExtra);
    }

    /// <summary>
    /// Rebuilds all cards from scratch, clearing the lookup maps first so they hold no stale
    /// controls.
    /// </summary>
    private void BuildSizeCards()
    {
        SizeStrip.Children.Clear();
        _sizeQtyBoxes.Clear();
        _sizePriceLabels.Clear();

        foreach (var size in StandardSizes)
            SizeStrip.Children.Add(BuildSizeQtyCard(size));

        RefreshSizeHint();
        RefreshSizePriceLabels();
    }

    private Border BuildSizeQtyCard(string size)
    {
        var card = new Border
        {
            Width = 122,
            MinHeight = 128,
            Margin = new Thickness(0, 0, 10, 0),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 10, 10, 12),
            ClipToBounds = false,
            SnapsToDevicePixels = true
        };

        var stack = new StackPanel { ClipToBounds = false };
        stack.Children.Add(new TextBlock
        {
            Text = size,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var priceLabel = new TextBlock
        {
            Text = "Rp —",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // The label is registered here so RefreshSizePriceLabels can update it when the price
        // changes.
        _sizePriceLabels[size] = priceLabel;
        stack.Children.Add(priceLabel);

        var extra = SizeExtraSteps(size);
        stack.Children.Add(new TextBlock
        {
            Text = extra == 0 ? "harga dasar" : $"+{extra * 10}rb",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Starts at "0", so a size only counts once the user raises it; CollectSizeLines skips
        // quantities of 0.
        var qtyBox = new TextBox
        {
            Text = "0",
            Width = 36,
            Height = 30,
            MinHeight = 30,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Padding = new Thickness(2, 0, 2, 0),
            Margin = new Thickness(4, 0, 4, 0)
        };

        _sizeQtyBoxes[size] = qtyBox;
        // Updates only the summary; a quantity change has no effect on per-size unit prices.
        qtyBox.TextChanged += (_, _) =>
        {
            RefreshSizeHint();
        };

        var qtyRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var minus = MakeStepButton("−", () => AdjustQty(qtyBox, -1));
        var plus = MakeStepButton("+", () => AdjustQty(qtyBox, 1));

        qtyRow.Children.Add(minus);
        qtyRow.Children.Add(qtyBox);
        qtyRow.Children.Add(plus);
        stack.Children.Add(qtyRow);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// An unparsable or empty price leaves basePrice at 0, and every label then shows "Rp —"
    /// instead of surcharge-only amounts.
    /// </summary>
    private void RefreshSizePriceLabels()
    {
        TryParseMoney(PriceBox?.Text, out var basePrice);
        foreach (var size in StandardSizes)
        {
            if (!_sizePriceLabels.TryGetValue(size, out var label))
                continue;

            var unit = PriceForSize(basePrice, size);
            label.Text = basePrice > 0m ? "Rp " + unit.ToString("N0", IdCulture) : "Rp —";
        }

        RefreshSizeHint();
    }

    /// <summary>
    /// Focusable is false so clicking "+" or "−" leaves keyboard focus where it was.
    /// </summary>
    private static Button MakeStepButton(string label, Action onClick)
    {
        var btn = new Button
        {
            Content = label,
            Width = 30,
            Height = 30,
            MinWidth = 30,
            MinHeight = 30,
            Margin = new Thickness(0),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            Padding = new Thickness(0),
            Focusable = false,
            Template = CreateStepButtonTemplate()
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Builds the button chrome in code. The Border is named "Bd" so the hover trigger's setter can
    /// target it by name and darken its background.
    /// </summary>
    private static ControlTemplate CreateStepButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(241, 245, 249)));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(226, 232, 240)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        template.VisualTree = border;

        var hover = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(226, 232, 240)), "Bd"));
        template.Triggers.Add(hover);

        return template;
    }

    /// <summary>
    /// DragMove throws when the left button is no longer pressed, and the empty catch ignores that
    /// case.
    /// </summary>
    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try { DragMove(); } catch { }
        }
    }

    /// <summary>
    /// Steps through ParseQty, so text such as "abc" is treated as 0 first; the result always stays
    /// within 0 to 9999.
    /// </summary>
    private static void AdjustQty(TextBox box, int delta)
    {
        var current = ParseQty(box.Text);
        var next = Math.Clamp(current + delta, 0m, 9999m);
        box.Text = next.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a card quantity. Commas are read as decimal points, with id-ID parsing as a fallback,
    /// and the result is floored and never below 0. Example: "2,5" becomes 2.5 and then 2;
    /// unreadable text gives 0.
    /// </summary>
    private static decimal ParseQty(string? text)
    {
        if (decimal.TryParse((text ?? "0").Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || decimal.TryParse(text, NumberStyles.Number, IdCulture, out value))
        {
            return Math.Max(0, Math.Floor(value));
        }
        return 0;
    }

    private void RefreshSizeHint()
    {
        // Skips the update when the hint element isn't set.
        if (SizeHintText == null)
            return;

        TryParseMoney(PriceBox?.Text, out var basePrice);
        var lines = CollectSizeLines(basePrice);
        if (lines.Count == 0)
        {
            SizeHintText.Text = "Belum ada ukuran yang diisi";
            SizeHintText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            return;
        }

        // Example: M×2 and XXL×1 at base 50.000 gives 3 pcs and 2×50.000 + 1×60.000, so the text
        // reads "Dipilih: M×2, XXL×1, 3 pcs, Rp 160.000".
        var totalQty = lines.Sum(x => x.Quantity);
        var totalAmount = lines.Sum(x => x.Quantity * x.UnitPrice);
        var labels = string.Join(", ", lines.Select(x => $"{x.Size}×{x.Quantity:0}"));
        SizeHintText.Text = $"Dipilih: {labels}, {totalQty:0} pcs, Rp {totalAmount.ToString("N0", IdCulture)}";
        SizeHintText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
    }

    /// <summary>
    /// Each size line carries its own surcharged unit price, so callers must use the line prices,
    /// not the base price.
    /// </summary>
    private List<PosOpenPriceSizeLine> CollectSizeLines(decimal basePrice)
    {
        var lines = new List<PosOpenPriceSizeLine>();
        foreach (var size in StandardSizes)
        {
            if (!_sizeQtyBoxes.TryGetValue(size, out var box))
                continue;

            var qty = ParseQty(box.Text);
            if (qty <= 0m)
                continue;

            lines.Add(new PosOpenPriceSizeLine
            {
                Size = size,
                Quantity = qty,
                UnitPrice = PriceForSize(basePrice, size)
            });
        }

        return lines;
    }

    private void OnKindChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still loading; the constructor calls
        // ApplyKindUi itself, so before Loaded these handlers do nothing.
        if (!IsLoaded)
            return;

        ApplyKindUi();
        NameBox.Focus();
    }

    private void OnSizeModeChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;

        ApplyKindUi();
    }

    private bool IsProdukSizedMode() =>
        KindProduk.IsChecked == true && SizeModeSized.IsChecked == true;

    /// <summary>
    /// True for services and for plain (unsized) products; only sized products hide the single
    /// quantity box.
    /// </summary>
    private bool UsesSimpleQty() =>
        KindJasa.IsChecked == true || (KindProduk.IsChecked == true && SizeModePlain.IsChecked == true);

    /// <summary>
    /// Derives every mode-dependent visibility, label and tooltip from the radio buttons. Call it
    /// after any change to kind or size mode.
    /// </summary>
    private void ApplyKindUi()
    {
        var isProduk = KindProduk.IsChecked == true;
        var sized = isProduk && SizeModeSized.IsChecked == true;
        var plainProduct = isProduk && SizeModePlain.IsChecked == true;
        ProdukFields.Visibility = isProduk ? Visibility.Visible : Visibility.Collapsed;
        JasaFields.Visibility = isProduk ? Visibility.Collapsed : Visibility.Visible;
        if (SizedProductPanel != null)
            SizedProductPanel.Visibility = sized ? Visibility.Visible : Visibility.Collapsed;
        SimpleQtyPanel.Visibility = UsesSimpleQty() ? Visibility.Visible : Visibility.Collapsed;

        NameLabel.Text = isProduk ? "Nama produk *" : "Nama jasa *";
        NameBox.ToolTip = isProduk
            ? (plainProduct
                ? "Contoh: Perekat, Kancing, Isolasi, Packing"
                : "Contoh: Kaos polos combed, Celana chino")
            : "Contoh: Bordir dada, DTF A3, Jahit perbaikan";

        if (PriceLabel != null)
            PriceLabel.Text = sized ? "Harga dasar (S–XL) *" : "Harga *";

        if (PriceHintText != null)
        {
            PriceHintText.Text = sized
                ? "Di atas XL tiap tingkat + Rp10.000 (XXL/+10rb, 3XL/+20rb, 4XL/+30rb, 5XL/+40rb)."
                : "Ketik angka biasa (contoh 15000 → 15.000). Tanpa ukuran S–5XL.";
        }

        PriceBox.ToolTip = sized
            ? "Ketik angka biasa — otomatis jadi 50.000. XXL +10rb, 3XL +20rb, dst."
            : "Ketik angka biasa — otomatis jadi 50.000.";
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Validates in a fixed order: name, then price, then the size or quantity rules. The first
    /// failure shows its message and returns before any output property is set.
    /// </summary>
    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        var isProduk = KindProduk.IsChecked == true;
        var sizedMode = IsProdukSizedMode();
        var name = (NameBox.Text ?? string.Empty).Trim();
        if (name.Length < 2)
        {
            ErrorText.Text = isProduk
                ? "Isi nama produk (minimal 2 karakter)."
                : "Isi nama jasa (minimal 2 karakter).";
            ErrorText.Visibility = Visibility.Visible;
            NameBox.Focus();
            return;
        }

        string? category = null;
        string? size = null;
        var sizedLines = new List<PosOpenPriceSizeLine>();

        // A price of 0 is accepted; only unparsable or negative values are rejected.
        if (!TryParseMoney(PriceBox.Text, out var price) || price < 0m)
        {
            ErrorText.Text = "Isi harga yang valid (contoh: 15000 atau 15.000).";
            ErrorText.Visibility = Visibility.Visible;
            PriceBox.Focus();
            return;
        }

        if (isProduk)
        {
            var cat = (CategoryBox.Text ?? string.Empty).Trim();
            // A category shorter than two characters is dropped rather than reported as an error.
            category = cat.Length >= 2 ? cat : null;
            if (sizedMode)
            {
                sizedLines = CollectSizeLines(price);
                if (sizedLines.Count == 0)
                {
                    ErrorText.Text = "Isi qty minimal satu ukuran (S–5XL), atau pilih mode Tanpa ukuran.";
                    ErrorText.Visibility = Visibility.Visible;
                    return;
                }
            }
        }
        else
        {
            // Services take a free-text size that only goes into the name and notes, never into
            // SizeLines.
            size = string.IsNullOrWhiteSpace(JasaSizeBox.Text) ? null : JasaSizeBox.Text.Trim();
        }

        decimal qty;
        if (sizedMode)
        {
            // In sized mode the total quantity is the sum of the card quantities, which are whole
            // numbers from ParseQty.
            qty = sizedLines.Sum(x => x.Quantity);
        }
        else
        {
            // The plain quantity is not floored, so "1,5" is accepted as 1.5, unlike the card
            // quantities.
            if (!decimal.TryParse((QtyBox.Text ?? "1").Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out qty)
                && !decimal.TryParse(QtyBox.Text, NumberStyles.Number, IdCulture, out qty))
                qty = 0m;

            if (qty <= 0m)
            {
                ErrorText.Text = "Qty harus lebih dari 0.";
                ErrorText.Visibility = Visibility.Visible;
                QtyBox.Focus();
                return;
            }
        }

        ItemKind = isProduk ? "produk" : "jasa";
        Category = category;
        SizeLines = sizedLines;
        // For sized products this becomes a summary such as "M×2, XXL×1"; otherwise it is the
        // service size, or null for products.
        SizeLabel = sizedMode
            ? string.Join(", ", sizedLines.Select(x => $"{x.Size}×{x.Quantity:0}"))
            : size;

        // Product names get the category prefix but no size; service names get the size in
        // parentheses.
        CustomName = isProduk
            ? BuildDisplayName(true, name, category, null)
            : BuildDisplayName(false, name, null, size);

        // In sized mode this is the base (S–XL) price, while the surcharged prices live in
        // SizeLines.
        UnitPrice = price;
        Quantity = qty;
        var plainProduct = isProduk && !sizedMode;
        Notes = BuildNotes(isProduk, category, SizeLabel, NotesBox.Text, plainProduct);

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Examples: a product with category "Kaos" and name "Polos" gives "Kaos: Polos"; a service
    /// "Bordir" with size "A3" gives "Bordir (A3)".
    /// </summary>
    private static string BuildDisplayName(bool isProduk, string name, string? category, string? size)
    {
        if (isProduk)
        {
            var baseName = string.IsNullOrWhiteSpace(category) ? name : $"{category}: {name}";
            if (!string.IsNullOrWhiteSpace(size))
                return $"{baseName} ({size})";
            return baseName;
        }

        if (!string.IsNullOrWhiteSpace(size))
            return $"{name} ({size})";
        return name;
    }

    /// <summary>
    /// Joins the non-empty parts with " · ". Example: "Kartu khusus · Produk · Kategori: Kaos ·
    /// Ukuran: M×2 · …", where the user's free notes come last.
    /// </summary>
    private static string BuildNotes(
        bool isProduk,
        string? category,
        string? size,
        string? freeNotes,
        bool plainProduct = false)
    {
        var parts = new List<string>
        {
            isProduk
                ? (plainProduct ? "Kartu khusus · Produk (tanpa ukuran)" : "Kartu khusus · Produk")
                : "Kartu khusus · Jasa"
        };

        if (isProduk && !string.IsNullOrWhiteSpace(category))
            parts.Add("Kategori: " + category.Trim());

        if (!string.IsNullOrWhiteSpace(size))
            parts.Add("Ukuran: " + size.Trim());

        var extra = string.IsNullOrWhiteSpace(freeNotes) ? null : freeNotes.Trim();
        if (!string.IsNullOrWhiteSpace(extra))
            parts.Add(extra);

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Accepts "Rp" prefixes and spaces. A dotted value counts as thousands grouping only when it
    /// has no comma, the last group has exactly three digits and all groups are numeric: "15.000"
    /// becomes 15000, while "1.5" stays 1.5.
    /// </summary>
    private static bool TryParseMoney(string? raw, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim().Replace("Rp", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "", StringComparison.Ordinal).Trim();
        if (trimmed.Contains('.') && !trimmed.Contains(','))
        {
            var parts = trimmed.Split('.');
            if (parts.Length > 1 && parts[^1].Length == 3
                && parts.All(p => p.All(char.IsDigit)))
            {
                trimmed = string.Concat(parts);
            }
        }

        // Any remaining comma is read as a decimal point, so "15,5" parses as 15.5. If that fails,
        // the original text is tried with id-ID rules.
        trimmed = trimmed.Replace(",", ".");
        return decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(raw, NumberStyles.Number, IdCulture, out value);
    }
}
