/*
 * Shows an existing sale in a WPF window built entirely in code and lets the user change each
 * item's quantity before sending the new quantities to the API. The constructor builds one card
 * per item through BuildRow and records it as a QtyRow in _rows. Each row's TextBox holds the
 * current quantity, parsed again on every read. Any text change calls RefreshSummary, which prices
 * every line with LineNet, gets the new total, refund and amount still owed from Preview, and
 * rewrites the footer. SaveAsync checks the input, asks for confirmation and an approval token,
 * then submits every row and closes the window with DialogResult true when the call succeeds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Ubah qty nota lama.
/// </summary>
public sealed class PosSaleQtyWindow : Window
{
    /// <summary>
    /// Indonesian culture, used both to format money and for the first attempt at parsing a
    /// quantity; it uses a comma as the decimal separator and a dot to group thousands.
    /// </summary>
    private static readonly CultureInfo Id = CultureInfo.GetCultureInfo("id-ID");
    private static readonly FontFamily UiFont = new(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Figtree");

    /// <summary>
    /// The sale as loaded; its quantities and totals are the baseline for change detection and for
    /// Preview, and nothing here modifies it.
    /// </summary>
    private readonly OrderDetail _sale;
    /// <summary>
    /// Filled by BuildRow in the same order as sale.Items; RefreshSummary, Preview, SaveAsync and
    /// LoadThumbnailsAsync all iterate it.
    /// </summary>
    private readonly List<QtyRow> _rows = new();
    private readonly TextBlock _summaryBefore;
    private readonly TextBlock _summaryTitle;
    private readonly TextBlock _summaryHint;
    private readonly Button _save;
    /// <summary>
    /// Blocks a second save while the API call is pending; it is set only after confirmation and
    /// the token prompt have passed.
    /// </summary>
    private bool _busy;

    public PosSaleQtyWindow(OrderDetail sale, Window owner)
    {
        _sale = sale;
        Title = "Ubah " + sale.InvoiceNumber;
        Width = 820;
        Height = 740;
        MinWidth = 680;
        MinHeight = 540;
        // The owner parameter is checked for null even though its type is not nullable; without an
        // owner the window centers on the screen.
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        if (owner is not null)
        {
            Owner = owner;
        }

        Background = BrushOf(241, 245, 249);
        FontFamily = UiFont;

        var root = new DockPanel { Margin = new Thickness(0) };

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
            Text = "UBAH QTY",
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
        // A blank or whitespace-only customer name is replaced by a fixed label; other names are
        // trimmed.
        var customer = string.IsNullOrWhiteSpace(sale.Customer) ? "Tanpa nama pelanggan" : sale.Customer.Trim();
        headerStack.Children.Add(new TextBlock
        {
            Text = customer + ", " + sale.Items.Count + " barang, Total lama " + Money(sale.Total),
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
                Text = "Sesuaikan qty tiap barang. Total, sisa bayar, dan stok ikut berubah. " +
                       "Jika nota sudah lunas dan total turun, kembalikan selisih ke pelanggan.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 18,
                Foreground = BrushOf(71, 85, 105),
            },
        });
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 16),
        };
        var footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var summaryBox = new Border
        {
            Background = BrushOf(248, 250, 252),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var summaryStack = new StackPanel();
        _summaryBefore = new TextBlock
        {
            FontSize = 12,
            Foreground = BrushOf(100, 116, 139),
        };
        _summaryTitle = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf(15, 23, 42),
        };
        _summaryHint = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 12.5,
            Foreground = BrushOf(100, 116, 139),
            TextWrapping = TextWrapping.Wrap,
        };
        summaryStack.Children.Add(_summaryBefore);
        summaryStack.Children.Add(_summaryTitle);
        summaryStack.Children.Add(_summaryHint);
        summaryBox.Child = summaryStack;
        Grid.SetColumn(summaryBox, 0);
        footerGrid.Children.Add(summaryBox);
        _save = SoftButton("Simpan", primary: true);
        // IsDefault makes Enter trigger Save from anywhere in the window, including while a
        // quantity box has focus.
        _save.IsDefault = true;
        _save.MinWidth = 128;
        // The async lambda lets SaveAsync await the API without blocking the UI thread; re-entry
        // is stopped by _busy and the disabled button.
        _save.Click += async (_, _) => await SaveAsync();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        buttons.Children.Add(_save);
        Grid.SetColumn(buttons, 1);
        footerGrid.Children.Add(buttons);
        footer.Child = footerGrid;
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0),
        };
        var rows = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        // With no items, _rows stays empty, Preview sums a zero subtotal, and SaveAsync stops at
        // its "unchanged" check because All is true on an empty list.
        if (sale.Items.Count == 0)
        {
            rows.Children.Add(new TextBlock
            {
                Text = "Tidak ada barang di nota ini.",
                Foreground = BrushOf(100, 116, 139),
                Margin = new Thickness(8),
            });
        }
        else
        {
            foreach (var item in sale.Items)
            {
                rows.Children.Add(BuildRow(item));
            }
        }
        scroll.Content = rows;
        root.Children.Add(scroll);

        Content = root;
        // Must run after every row exists and the three summary TextBlocks are assigned, because
        // it writes into all of them.
        RefreshSummary();
        // Started without awaiting so the window opens at once; each image failure is caught
        // inside the loop, so the discarded task does not surface errors.
        _ = LoadThumbnailsAsync();
    }

    /// <summary>
    /// Per-item state: the sale line, its quantity box, the thumbnail slot, the card whose
    /// background marks a change, and the two labels RefreshSummary rewrites.
    /// </summary>
    private sealed class QtyRow
    {
        public QtyRow(OrderDetailItem item, TextBox box, Border thumbHost, Border card)
        {
            Item = item;
            Box = box;
            ThumbHost = thumbHost;
            Card = card;
        }

        public OrderDetailItem Item { get; }

        public TextBox Box { get; }

        public Border ThumbHost { get; }

        public Border Card { get; }

        /// <summary>
        /// Settable and nullable because BuildRow creates the labels after the row is constructed;
        /// RefreshSummary checks for null before using them.
        /// </summary>
        public TextBlock? LineTotal { get; set; }

        public TextBlock? QtyMeta { get; set; }

        /// <summary>
        /// Parsed from the box on every read, with the original quantity as the fallback for
        /// unreadable text; an empty box reads as 0, not as the original.
        /// </summary>
        public decimal Quantity => ParseQty(Box.Text, Item.Quantity);
    }

    private Border BuildRow(OrderDetailItem item)
    {
        var thumb = new Border
        {
            Width = 84,
            Height = 84,
            CornerRadius = new CornerRadius(2),
            Background = BrushOf(241, 245, 249),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
            Child = PlaceholderGlyph(),
        };

        var qty = new TextBox
        {
            Text = FormatQty(item.Quantity),
            Width = 68,
            Height = 40,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(4, 0, 4, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = BrushOf(203, 213, 225),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Padding = new Thickness(0),
        };

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // The row is registered before TextChanged is attached, so RefreshSummary always finds the
        // row in _rows when the user first types.
        var row = new QtyRow(item, qty, thumb, card);
        _rows.Add(row);

        qty.TextChanged += (_, _) => RefreshSummary();
        var lineTotalText = new TextBlock
        {
            MinWidth = 112,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Foreground = BrushOf(15, 23, 42),
        };
        row.LineTotal = lineTotalText;
        var metaText = new TextBlock
        {
            Text = "Semula " + FormatQty(item.Quantity),
            FontSize = 11.5,
            Foreground = BrushOf(148, 163, 184),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0),
        };
        row.QtyMeta = metaText;

        // Both step buttons pass the original quantity as the fallback, so pressing them on
        // unreadable text steps from the original value.
        var minus = StepButton("−", () => ChangeQty(qty, item.Quantity, -1m));
        var plus = StepButton("+", () => ChangeQty(qty, item.Quantity, 1m));
        var qtyRow = new Border
        {
            Background = BrushOf(248, 250, 252),
            CornerRadius = new CornerRadius(2),
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { minus, qty, plus },
            },
        };

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 12, 0),
        };
        info.Children.Add(new TextBlock
        {
            Text = item.Name,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushOf(15, 23, 42),
        });
        info.Children.Add(new TextBlock
        {
            Text = Money(item.UnitPrice) + " / pcs",
            FontSize = 12.5,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = BrushOf(100, 116, 139),
        });
        // Discounts at or below 0.009 are treated as none and get no label.
        if (item.Discount > 0.009m)
        {
            info.Children.Add(new TextBlock
            {
                Text = "Diskon baris " + Money(item.Discount),
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = BrushOf(100, 116, 139),
            });
        }

        var right = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var qtyStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        qtyStack.Children.Add(qtyRow);
        qtyStack.Children.Add(lineTotalText);
        right.Children.Add(qtyStack);
        right.Children.Add(metaText);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(thumb, 0);
        Grid.SetColumn(info, 1);
        Grid.SetColumn(right, 2);
        grid.Children.Add(thumb);
        grid.Children.Add(info);
        grid.Children.Add(right);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Loads images one after another, each decode running on a thread-pool thread, and swaps the
    /// placeholder for the image on the dispatcher thread. Rows with no URL or a null bitmap keep
    /// the placeholder.
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        foreach (var row in _rows)
        {
            var url = row.Item.ImageUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            try
            {
                var bitmap = await Task.Run(() => NativeImageLoader.LoadBitmap(url, 160, true));
                if (bitmap is null)
                {
                    continue;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    row.ThumbHost.Child = new Image
                    {
                        Source = bitmap,
                        Stretch = Stretch.UniformToFill,
                        SnapsToDevicePixels = true,
                    };
                });
            }
            catch
            {
                // gambar opsional
            }
        }
    }

    /// <summary>
    /// Grey icon from the Segoe MDL2 Assets font, shown until a thumbnail replaces it.
    /// </summary>
    private static FrameworkElement PlaceholderGlyph()
    {
        var grid = new Grid();
        grid.Children.Add(new TextBlock
        {
            Text = "\uE91B",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 22,
            Foreground = BrushOf(148, 163, 184),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return grid;
    }

    /// <summary>
    /// Steps the quantity by whole units from whatever the box holds and never goes below zero.
    /// Setting Text raises TextChanged, which refreshes the summary. Example: "2,5" minus 1 parses
    /// to 2.5 and becomes 1.5, written back as "1.5".
    /// </summary>
    private void ChangeQty(TextBox box, decimal original, decimal delta)
    {
        var current = ParseQty(box.Text, original);
        var next = Math.Max(0m, current + delta);
        box.Text = FormatQty(next);
    }

    /// <summary>
    /// Recomputes everything from the current box texts. Each line total is redrawn, a changed card
    /// gets a tinted background and a "from → to" label, and the footer shows the old total, the
    /// new total and one payment hint.
    /// </summary>
    private void RefreshSummary()
    {
        var (newTotal, refund, remaining) = Preview();
        foreach (var row in _rows)
        {
            if (row.LineTotal is not null)
            {
                row.LineTotal.Text = Money(LineNet(row));
            }
            // A tolerance of 0.0001 decides "changed", so differences too small to notice do not
            // tint the card.
            var changed = Math.Abs(row.Quantity - row.Item.Quantity) > 0.0001m;
            // The border is reset to the same neutral colour on every refresh; only the background
            // marks a change.
            row.Card.BorderBrush = BrushOf(226, 232, 240);
            row.Card.Background = changed ? BrushOf(248, 250, 252) : Brushes.White;
            if (row.QtyMeta is not null)
            {
                row.QtyMeta.Text = changed
                    ? "Semula " + FormatQty(row.Item.Quantity) + " → " + FormatQty(row.Quantity)
                    : "Semula " + FormatQty(row.Item.Quantity);
                row.QtyMeta.Foreground = BrushOf(100, 116, 139);
            }
        }

        _summaryBefore.Text = "Total lama " + Money(_sale.Total);
        _summaryTitle.Text = "Total baru " + Money(newTotal);
        // Refund and amount still owed cannot both be positive (see Preview), so the order of
        // these branches only picks which one applies. When both are zero the payment still covers
        // the new total.
        if (refund > 0)
        {
            _summaryHint.Text = "Kembalikan " + Money(refund) + " ke pelanggan.";
        }
        else if (remaining > 0)
        {
            _summaryHint.Text = "Sisa bayar " + Money(remaining) + ".";
        }
        else
        {
            _summaryHint.Text = "Pembayaran tetap lunas.";
        }
        _summaryHint.Foreground = BrushOf(71, 85, 105);
    }

    /// <summary>
    /// The steps run in a fixed order: re-entry guard, no-change check, all-zero check,
    /// confirmation, token, then the API call. Every early return happens before _busy is set or
    /// the button is disabled, so those paths restore nothing.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_busy)
        {
            return;
        }

        var (newTotal, refund, remaining) = Preview();
        // This uses exact decimal equality, unlike the tolerance used for tinting. Decimal 2 and
        // 2.0 compare equal, so trailing zeros do not count as a change.
        if (_rows.All(row => row.Quantity == row.Item.Quantity))
        {
            MessageBox.Show(this, "Jumlahnya masih sama.", "Ubah nota", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // At least one line must keep a positive quantity. Zeroing every line is refused and the
        // user is sent to delete instead.
        if (_rows.All(row => row.Quantity <= 0m))
        {
            MessageBox.Show(
                this,
                "Minimal satu barang harus tersisa. Kalau order dibatalkan semua, pakai Hapus.",
                "Ubah nota",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var preview = "Simpan qty baru untuk " + _sale.InvoiceNumber + "?" +
                      "\nTotal menjadi " + Money(newTotal) + ".";
        if (refund > 0)
        {
            preview += "\nKembalikan " + Money(refund) + " ke pelanggan.";
        }
        else if (remaining > 0)
        {
            preview += "\nSisa bayar " + Money(remaining) + ".";
        }

        var ok = MessageBox.Show(this, preview, "Ubah nota", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes)
        {
            return;
        }

        // The title depends on whether tokens are required for this window. A null result means
        // the user cancelled, and nothing is sent.
        var token = ApprovalGateUi.PromptTokenOrConfirm(
            this,
            ApprovalGateUi.TokensRequired(this) ? "Token karyawan — ubah qty" : "Ubah qty nota",
            "Pengurangan atau penambahan barang tercatat di token: siapa yang mengubah, dan produk mana yang berubah.\n1 token = 1 kali ubah.",
            "Ubah qty nota " + _sale.InvoiceNumber + ".\nSiapa yang mengubah dan barang yang berubah akan tercatat.",
            "Token karyawan…");
        if (token is null)
        {
            return;
        }

        _busy = true;
        _save.IsEnabled = false;
        try
        {
            // Every row is sent as an (item id, quantity) pair, changed or not, using the parsed
            // and clamped quantity. The token goes along with the request.
            var result = await App.Api.AdjustOrderQuantitiesAsync(
                _sale.Id,
                _rows.Select(row => (row.Item.Id, row.Quantity)).ToList(),
                token);
            MessageBox.Show(
                this,
                result.Message ?? "Nota diubah.",
                "Ubah nota",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Ubah nota", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The button is re-enabled only on failure so the user can retry; on success the
            // window is closing.
            _save.IsEnabled = true;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Estimates the new grand total and how it compares with what was paid. Example: old subtotal
    /// 100000, discount 10000, tax 9000, shipping 5000, paid 104000, new subtotal 80000. The ratio
    /// is 0.8, tax becomes 7200 and the total 82200, so the refund is 21800 and nothing remains.
    /// </summary>
    private (decimal NewTotal, decimal Refund, decimal Remaining) Preview()
    {
        var subtotal = _rows.Sum(LineNet);
        // If the original subtotal is zero the ratio stays 1, which avoids dividing by zero and
        // leaves tax unchanged.
        var ratio = _sale.Subtotal > 0m ? subtotal / _sale.Subtotal : 1m;
        // The order discount is kept as a fixed amount, not scaled; it is only capped so it never
        // exceeds the new subtotal.
        var discount = Math.Min(subtotal, _sale.Discount);
        var tax = Math.Round(_sale.Tax * ratio, 2, MidpointRounding.AwayFromZero);
        var grand = Math.Max(0m, subtotal - discount + tax + _sale.ShippingFee);
        var paid = _sale.PaidAmount;
        var refund = Math.Max(0m, paid - grand);
        // Equivalent to the total minus what was paid, floored at zero, since paid is capped at
        // the total first.
        var remaining = Math.Max(0m, grand - Math.Min(paid, grand));
        return (grand, refund, remaining);
    }

    /// <summary>
    /// Net value of one line at its current quantity. The line discount scales with the quantity
    /// ratio and is capped at the gross amount. Example: 3 at 10000 with discount 3000, changed to
    /// 2, gives ratio 2/3, discount 2000 and net 18000.
    /// </summary>
    private static decimal LineNet(QtyRow row)
    {
        var qty = row.Quantity;
        // A line whose original quantity is zero or less has no ratio to scale by, so its discount
        // is ignored and only price times quantity is used.
        if (row.Item.Quantity <= 0m)
        {
            return Math.Round(row.Item.UnitPrice * qty, 2, MidpointRounding.AwayFromZero);
        }

        var ratio = qty / row.Item.Quantity;
        var discount = row.Item.Discount * ratio;
        var gross = row.Item.UnitPrice * qty;
        if (discount > gross)
        {
            discount = gross;
        }

        return Math.Round(gross - discount, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Square 36-pixel step button that runs the given action on click.
    /// </summary>
    private static Button StepButton(string label, Action click)
    {
        var button = new Button
        {
            Content = label,
            Width = 36,
            Height = 36,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(0),
            Background = Brushes.White,
            BorderBrush = BrushOf(226, 232, 240),
            BorderThickness = new Thickness(1),
            Foreground = BrushOf(30, 41, 59),
            Cursor = Cursors.Hand,
            Template = SquareButtonTemplate(),
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Footer button; primary gives a filled blue background with white text, otherwise white with
    /// a border.
    /// </summary>
    private static Button SoftButton(string label, bool primary)
    {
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
    /// Replaces the default button chrome with a plain border with slightly rounded corners. The
    /// border takes Background, BorderBrush, BorderThickness and Padding from the button through
    /// TemplatedParent bindings. The template defines no triggers, so it adds no hover or pressed
    /// visuals.
    /// </summary>
    private static ControlTemplate SquareButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Spaces are removed, empty text means 0, negatives become 0, and text neither culture can
    /// read returns the fallback. Thousands grouping is not allowed in the Indonesian pass. "1,5"
    /// gives 1.5 there. "1.5" fails there, and the invariant pass reads it as 1.5. "1.000" also
    /// falls through to the invariant pass and reads as 1.
    /// </summary>
    private static decimal ParseQty(string text, decimal fallback)
    {
        var value = (text ?? "").Trim().Replace(" ", "");
        if (value.Length == 0)
        {
            return 0m;
        }

        return decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, Id, out var parsedId)
            ? Math.Max(0m, parsedId)
            : decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedInv)
                ? Math.Max(0m, parsedInv)
                : fallback;
    }

    /// <summary>
    /// Whole numbers print with no decimals and others with up to three, always with a dot. For
    /// example, 2.50 prints as "2.5" and 1.23456 as "1.235". ParseQty reads this output back
    /// through its invariant pass.
    /// </summary>
    private static string FormatQty(decimal qty)
    {
        if (qty == decimal.Truncate(qty))
        {
            return decimal.Truncate(qty).ToString("0", CultureInfo.InvariantCulture);
        }

        return qty.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to whole rupiah, with halves away from zero, and groups digits the Indonesian way:
    /// 1234567.5 becomes "Rp1.234.568".
    /// </summary>
    private static string Money(decimal amount)
    {
        var bulat = decimal.Round(amount, 0, MidpointRounding.AwayFromZero);
        return "Rp" + bulat.ToString("N0", Id);
    }

    /// <summary>
    /// Creates a new brush on every call and freezes it, which makes it immutable and usable from
    /// any thread.
    /// </summary>
    private static SolidColorBrush BrushOf(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
