/*
 * Builds the code-only WPF parts of the stock transfer admin screen: shared button and label
 * factories, the transfer draft list, the transfer history with its status filter, transfer
 * submission, and the rows of the warehouse management dialog. Draft lines live in the shared
 * _draft list. AddDraftLine and the row handlers edit that list and then call RefreshDraftPanel
 * and, where needed, RefreshPickerCartPanel, which rebuild their panels from scratch instead of
 * patching single rows. History rendering has two stages: RenderHistory rebuilds the header and
 * filter combo, then RenderHistoryCards redraws only the cards, so picking a filter leaves the
 * header alone. Warehouse edits go through RunBranchActionAsync, which calls the API and then the
 * caller's reload callback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Daftar transfer (draft), riwayat, kirim transfer, dan baris kelola gudang; plus tombol/label bersama semua bagian view ini.
/// </summary>
public sealed partial class StockTransferAdminView : UserControl
{
    /// <summary>
    /// Indonesian culture for the "N0" counts shown to users, so 1234 is shown as "1.234".
    /// Quantities put into text boxes use the invariant culture instead.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Garment size labels in a fixed order from smallest to largest, with the catch-all labels
    /// last.
    /// </summary>
    private static readonly string[] GarmentSizeOrder =
        { "XS", "S", "M", "L", "XL", "XXL", "2XL", "3XL", "4XL", "5XL", "6XL", "7XL", "ALL", "ALLSIZE" };

    private static readonly SolidColorBrush BrandCyan = new(Color.FromRgb(14, 165, 233));

    /// <summary>Closure kelola gudang: memuat daftar gudang (termasuk nonaktif) ke <c>listHost</c>.</summary>
    private sealed partial class BranchManagerList
    {
        /// <summary>
        /// Fields that share state between the warehouse dialog and its handlers: the owning view,
        /// the panel that receives the rows, the dialog window and an optional reload callback.
        /// </summary>
        public StockTransferAdminView view = null!;
        public StackPanel listHost = null!;
        public Window win = null!;
        public Func<Task>? reloadBranches;

        /// <summary>
        /// Hands the work to LoadBranchesAsync; no other logic is added here.
        /// </summary>
        private Task ReloadBranches() => LoadBranchesAsync();
    }

    // ============================================================
    // Tombol & label
    // ============================================================

    private static ControlTemplate SharpButtonTemplate(Brush background, Brush hover)
    {
        // The border is named "Bd" so the hover trigger's setter can target it. Its background is
        // the brush passed in, not a binding to Button.Background, so setting Background on the
        // button later does not change what is drawn. Border brush, thickness and padding are
        // template-bound, so those can still be changed per button.
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        border.SetValue(Border.BackgroundProperty, background);
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        // The content presenter inherits Foreground from the button, which is why setting
        // Foreground after creation, as the "Hapus" buttons do, still takes effect.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        // While the mouse is over the button, the border background swaps to the hover brush. When
        // the mouse leaves, the trigger ends and the base brush comes back.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Bd"));
        template.Triggers.Add(hoverTrigger);
        return template;
    }

    private static Button PrimaryButton(string text, Color color, bool enabled)
    {
        // The hover colour is each channel scaled by 0.85 and truncated by the byte cast. For
        // example, (37, 99, 235) becomes (31, 84, 199), a slightly darker shade of the same hue.
        var background = new SolidColorBrush(color);
        var hover = new SolidColorBrush(Color.FromRgb(
            (byte)(color.R * 0.85), (byte)(color.G * 0.85), (byte)(color.B * 0.85)));
        return new Button
        {
            Content = text,
            Height = 38,
            Padding = new Thickness(16, 0, 16, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = background,
            BorderBrush = background,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            IsEnabled = enabled,
            Template = SharpButtonTemplate(background, hover),
        };
    }

    /// <summary>
    /// White secondary button with a slate border that turns light grey on hover. Callers often
    /// override Height or Foreground afterwards.
    /// </summary>
    private static Button SoftButton(string text) => new()
    {
        Content = text,
        Height = 38,
        Padding = new Thickness(14, 0, 14, 0),
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
        Background = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand,
        Template = SharpButtonTemplate(Brushes.White, new SolidColorBrush(Color.FromRgb(241, 245, 249))),
    };

    /// <summary>
    /// Form field caption. The 12 top and 6 bottom margin separate it from the field above and keep
    /// it close to the input below.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
        Margin = new Thickness(0, 12, 0, 6),
    };

    // ============================================================
    // Draft transfer
    // ============================================================

    private void AddDraftLine(
        int productId,
        int? variantId,
        string name,
        string? sku,
        string? unit,
        decimal qty,
        decimal maxQty,
        string? imageUrl)
    {
        // Lines are keyed by product and variant together, so adding the same product and size
        // again merges into the existing line instead of adding a duplicate.
        var existing = _draft.FirstOrDefault(d => d.ProductId == productId && d.ProductVariantId == variantId);
        // The cap is checked on the merged total, not on the amount just added. For example, with
        // 3 already listed, 4 added and maxQty 5, the total of 7 is cut to 5 and a warning is
        // shown.
        var total = (existing?.Qty ?? 0) + qty;
        // The cap is skipped in opname picker mode and when maxQty is 0 or less, which means no
        // limit is known.
        if (!_opnamePickerMode && maxQty > 0 && total > maxQty)
        {
            MessageBox.Show(
                $"Total di daftar melebihi sisa stok ({maxQty.ToString("N0", IdCulture)}). Qty disesuaikan.",
                "Transfer stok");
            total = maxQty;
        }

        if (existing != null)
        {
            existing.Qty = total;
            // MaxQty is overwritten with the latest value passed in, so later edits in the qty box
            // use the most recent stock figure.
            existing.MaxQty = maxQty;
        }
        else
        {
            _draft.Add(new DraftLine
            {
                ProductId = productId,
                ProductVariantId = variantId,
                Name = name,
                Sku = sku,
                Unit = unit,
                Qty = total,
                MaxQty = maxQty,
                ImageUrl = imageUrl,
            });
        }

        // Both the draft panel and the picker cart show the same _draft list, so both are rebuilt.
        RefreshDraftPanel();
        RefreshPickerCartPanel();
    }

    /// <summary>Mode opname: satu ukuran produk yang sedang dipilih masuk daftar (qty diisi di halaman opname).</summary>
    private void AddVariantToDraft(StockTransferVariantOption variant)
    {
        // This depends on _picked being set by the caller; with no picked product it does nothing.
        // A variant already in the list is skipped, so selecting the same size twice adds one
        // line.
        var product = _picked;
        if (product == null || _draft.Any(d => d.ProductId == product.ProductId && d.ProductVariantId == variant.ProductVariantId))
            return;
        // Qty and MaxQty are left unset here, because in opname mode the quantity is entered later
        // on the opname page.
        _draft.Add(new DraftLine
        {
            ProductId = product.ProductId,
            ProductVariantId = variant.ProductVariantId,
            Name = $"{product.Name} ({NormalizeSizeLabel(variant.Size)})",
            Sku = variant.Sku,
            Unit = product.Unit,
            ImageUrl = product.ImageUrl,
        });
    }

    /// <summary>Mode opname: semua ukuran produk (atau produk tanpa ukuran) masuk daftar.</summary>
    private void AddProductToOpnameDraft(StockTransferProductCard product)
    {
        // _picked is set first because AddVariantToDraft reads the product from it and not from a
        // parameter.
        _picked = product;
        if (product.Variants.Count == 0)
        {
            // A product without sizes is stored as one line with a null variant id. It is skipped
            // if that line already exists.
            if (_draft.Any(d => d.ProductId == product.ProductId && d.ProductVariantId == null))
                return;
            _draft.Add(new DraftLine
            {
                ProductId = product.ProductId,
                Name = product.Name ?? "Produk",
                Sku = product.Sku,
                Unit = product.Unit,
                ImageUrl = product.ImageUrl,
            });
            return;
        }

        // Sizes are added in the order that OrderVariants returns. Each one goes through the same
        // duplicate check as a single size selection.
        foreach (var variant in OrderVariants(product.Variants))
            AddVariantToDraft(variant);
    }

    private void RefreshDraftPanel()
    {
        // Returns quietly before the panel is built, so callers can run it at any time.
        if (_draftPanel == null)
            return;

        _draftPanel.Children.Clear();
        if (_draftSummary != null)
        {
            // The summary shows the line count and the total of all quantities. For example, 2
            // lines of 1500 and 3 give "2 item, qty 1.503".
            _draftSummary.Text = _draft.Count == 0
                ? "Belum ada item. Klik \"Pilih Produk/Jasa\" untuk menambah."
                : $"{_draft.Count.ToString("N0", IdCulture)} item, qty {_draft.Sum(d => d.Qty).ToString("N0", IdCulture)}";
        }

        // Loops over a copy of the list. The remove and qty handlers act on the line object
        // captured here and then rebuild the whole panel.
        foreach (var line in _draft.ToList())
        {
            var qtyBox = new TextBox
            {
                Text = line.Qty.ToString("0.###", CultureInfo.InvariantCulture),
                Width = 70,
                Height = 32,
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
            };
            qtyBox.LostFocus += (_, _) =>
            {
                // A comma is turned into a dot before parsing, so both "1,5" and "1.5" read as
                // 1.5. Text that cannot be parsed, or a value of zero or less, puts the previous
                // quantity back and changes nothing.
                if (!decimal.TryParse(qtyBox.Text.Trim().Replace(',', '.'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                {
                    qtyBox.Text = line.Qty.ToString("0.###", CultureInfo.InvariantCulture);
                    return;
                }

                // Same cap as in AddDraftLine: it applies only when MaxQty is positive, and a
                // value over it is cut to the maximum after a warning.
                if (line.MaxQty > 0 && qty > line.MaxQty)
                {
                    MessageBox.Show($"Maksimal {line.MaxQty.ToString("N0", IdCulture)}.", "Transfer stok");
                    qty = line.MaxQty;
                }

                line.Qty = qty;
                // The rebuild refreshes the summary total. It also replaces this text box, so a
                // focus change does not leave a stale row behind.
                RefreshDraftPanel();
            };

            var remove = SoftButton("Hapus");
            remove.Height = 32;
            remove.Foreground = UiTheme.Danger;
            remove.Click += (_, _) =>
            {
                _draft.Remove(line);
                RefreshDraftPanel();
            };

            var row = new DockPanel { LastChildFill = true };
            // With LastChildFill, the two right-docked controls are added first: "Hapus" takes the
            // far right and the qty box sits to its left. The text stack added last fills the
            // space that remains.
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(qtyBox, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(qtyBox);
            row.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = line.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = UiTheme.TextPrimary },
                    new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(line.Sku) ? (line.Unit ?? string.Empty) : $"{line.Sku}  {line.Unit}".Trim(),
                        FontSize = 11,
                        Foreground = UiTheme.TextMuted,
                    },
                },
            });

            _draftPanel.Children.Add(new Border
            {
                Background = Brushes.White,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 6),
                Child = row,
            });
        }
    }

    private Border BuildPickerCartRow(DraftLine line)
    {
        // The placeholder dash stays visible until SetImageHost puts an image in this border for
        // the line's URL.
        var thumb = new Border
        {
            Width = 40,
            Height = 48,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = "—",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = UiTheme.TextMuted,
            },
        };
        SetImageHost(thumb, line.ImageUrl);

        var remove = new Button
        {
            Content = "×",
            Width = 26,
            Height = 26,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = "Hapus dari daftar",
            VerticalAlignment = VerticalAlignment.Top,
            Template = SharpButtonTemplate(Brushes.Transparent, new SolidColorBrush(Color.FromRgb(254, 242, 242))),
        };
        // Removing from the cart updates the draft panel as well, since both show _draft.
        remove.Click += (_, _) =>
        {
            _draft.Remove(line);
            RefreshDraftPanel();
            RefreshPickerCartPanel();
        };

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(thumb, Dock.Left);
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(thumb);
        row.Children.Add(remove);
        row.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = line.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = UiTheme.TextPrimary },
                new TextBlock
                {
                    Text = $"× {line.Qty.ToString("N0", IdCulture)} {line.Unit}".Trim(),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161)),
                    Margin = new Thickness(0, 2, 0, 0),
                },
            },
        });

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = row,
        };
    }

    // ============================================================
    // Riwayat & kirim
    // ============================================================

    private void RenderHistory()
    {
        // The whole history section is rebuilt on each call, including a new filter combo.
        if (_historyPanel == null)
            return;

        _historyPanel.Children.Clear();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Status names come from StatusLabel, falling back to Status. Blank values are dropped,
        // and case-insensitive duplicates collapse into the first spelling found.
        var statuses = _history
            .Select(t => t.StatusLabel ?? t.Status)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The old selection is read before the combo is replaced. It is kept only when that status
        // still appears, otherwise the filter falls back to "Semua status".
        var previous = _historyFilter?.SelectedItem as string;
        _historyFilter = MakeSharpCombo();
        _historyFilter.Height = 34;
        _historyFilter.MinWidth = 160;
        _historyFilter.ItemsSource = new List<string> { "Semua status" }.Concat(statuses!).ToList();
        _historyFilter.SelectedItem = previous != null && statuses.Contains(previous) ? previous : "Semua status";
        // The handler is attached after SelectedItem is set, so the initial selection does not
        // trigger an extra render. The cards are drawn explicitly below.
        _historyFilter.SelectionChanged += (_, _) => RenderHistoryCards();
        // The filter combo is docked right, and the title added after it fills the remaining
        // header width.
        DockPanel.SetDock(_historyFilter, Dock.Right);
        header.Children.Add(_historyFilter);
        header.Children.Add(new TextBlock
        {
            Text = "Riwayat transfer",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _historyPanel.Children.Add(header);

        _historyCards = new StackPanel();
        _historyPanel.Children.Add(_historyCards);
        RenderHistoryCards();
    }

    private void RenderHistoryCards()
    {
        if (_historyCards == null)
            return;

        _historyCards.Children.Clear();
        // "Semua status" or no selection shows every transfer. Any other value keeps rows whose
        // StatusLabel, or Status when the label is null, matches it ignoring case.
        var filter = _historyFilter?.SelectedItem as string;
        var rows = _history
            .Where(t => filter is null or "Semua status"
                || string.Equals(t.StatusLabel ?? t.Status, filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The same empty message appears both when there is no history and when the filter matches
        // nothing.
        if (rows.Count == 0)
        {
            _historyCards.Children.Add(new TextBlock
            {
                Text = "Belum ada transfer.",
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 8, 0, 0),
            });
            return;
        }

        foreach (var t in rows)
            _historyCards.Children.Add(BuildHistoryCard(t));
    }

    private async Task SubmitAsync(Button submit)
    {
        // The checks run in order: both warehouses chosen, then different warehouses, then a
        // non-empty draft. Only the first failure is reported.
        if (_fromBox?.SelectedItem is not StockBranchDto from || _toBox?.SelectedItem is not StockBranchDto to)
        {
            MessageBox.Show("Pilih gudang asal dan tujuan.", "Transfer stok");
            return;
        }

        if (from.Id == to.Id)
        {
            MessageBox.Show("Gudang asal dan tujuan tidak boleh sama.", "Transfer stok");
            return;
        }

        if (_draft.Count == 0)
        {
            MessageBox.Show("Daftar transfer masih kosong.", "Transfer stok");
            return;
        }

        // Each line is sent as an object with product_id, product_variant_id and qty members.
        // Lines with no size send a null variant id.
        var items = _draft
            .Select(d => (object)new { product_id = d.ProductId, product_variant_id = d.ProductVariantId, qty = d.Qty })
            .ToList();
        // Notes that are empty or only whitespace are sent as null. Otherwise they are trimmed.
        var notes = string.IsNullOrWhiteSpace(_notesBox?.Text) ? null : _notesBox!.Text.Trim();

        // Disabling the button blocks a second submit while the request runs. The finally block
        // turns it back on whether the call succeeds or fails.
        submit.IsEnabled = false;
        try
        {
            var transfer = await App.Api.CreateStockTransferAsync(from.Id, to.Id, items, notes);
            // The transfer number is shown when present, otherwise "#" and its id.
            MessageBox.Show(
                $"Transfer {transfer.Number ?? "#" + transfer.Id} diproses: {from.Name} → {to.Name}.",
                "Transfer stok",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The draft is cleared only after the server accepts the transfer. On any exception it
            // stays as it was, so the user can try again.
            _draft.Clear();
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Transfer stok", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }

    // ============================================================
    // Kelola gudang
    // ============================================================

    private UIElement BuildBranchRow(StockBranchDto branch, Func<Task> onChanged, Window owner)
    {
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = $"{branch.Code}, {branch.Name}" + (branch.IsMain ? " (utama)" : string.Empty),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = branch.IsActive ? UiTheme.TextPrimary : UiTheme.TextMuted,
        });
        info.Children.Add(new TextBlock
        {
            Text = (string.IsNullOrWhiteSpace(branch.Address) ? "Tanpa alamat" : branch.Address)
                   + (branch.IsActive ? string.Empty : ", nonaktif"),
            FontSize = 11,
            Foreground = UiTheme.TextMuted,
            TextWrapping = TextWrapping.Wrap,
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var edit = SoftButton("Ubah");
        edit.Height = 30;
        edit.Click += async (_, _) =>
        {
            // Name and address are asked for one after the other. Cancelling either prompt stops
            // the edit without an API call.
            var name = PromptText(owner, "Ubah gudang", "Nama gudang", branch.Name);
            if (name == null)
                return;
            var address = PromptText(owner, "Ubah gudang", "Alamat", branch.Address ?? string.Empty);
            if (address == null)
                return;
            // Both values are trimmed before sending. An empty name is not rejected here.
            await RunBranchActionAsync(owner, onChanged,
                () => App.Api.UpdateStockBranchAsync(branch.Id, name: name.Trim(), address: address.Trim()));
        };
        actions.Children.Add(edit);

        // The main warehouse gets no activate or deactivate button; it can only be edited.
        if (!branch.IsMain)
        {
            var toggle = SoftButton(branch.IsActive ? "Nonaktifkan" : "Aktifkan");
            toggle.Height = 30;
            toggle.Margin = new Thickness(6, 0, 0, 0);
            if (branch.IsActive)
                toggle.Foreground = UiTheme.Danger;
            toggle.Click += async (_, _) =>
            {
                // Only deactivation asks for confirmation. Activation calls the API right away.
                if (branch.IsActive && MessageBox.Show(owner, $"Nonaktifkan gudang {branch.Name}?", "Kelola gudang",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Deactivation and activation use different API calls. Activation is an update
                // with isActive set to true.
                await RunBranchActionAsync(owner, onChanged, () => branch.IsActive
                    ? App.Api.DeactivateStockBranchAsync(branch.Id)
                    : App.Api.UpdateStockBranchAsync(branch.Id, isActive: true));
            };
            actions.Children.Add(toggle);
        }

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(info);
        return new Border
        {
            Background = branch.IsActive ? Brushes.White : new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 8, 0, 0),
            Child = row,
        };
    }

    /// <summary>
    /// The reload callback runs only after the action finishes without error. An exception from
    /// either the action or the reload is shown as a warning owned by the dialog, so nothing
    /// propagates to the click handler.
    /// </summary>
    private static async Task RunBranchActionAsync(Window owner, Func<Task> onChanged, Func<Task<StockBranchDto>> action)
    {
        try
        {
            await action();
            await onChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Kelola gudang", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns the box text, untrimmed and possibly empty, only when "Simpan" set DialogResult to
    /// true. Closing the window any other way gives null, which callers treat as cancel.
    /// </summary>
    private static string? PromptText(Window owner, string title, string label, string value)
    {
        var box = new TextBox { Text = value, Height = 34, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
        var ok = PrimaryButton("Simpan", Color.FromRgb(37, 99, 235), enabled: true);
        ok.Height = 34;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 12, 0, 0);
        // The prompt is modal and owned by the caller's window, centred on it. It sizes its height
        // to the caption, box and button.
        var win = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontFamily = UiTheme.Font,
            Content = new StackPanel { Margin = new Thickness(16), Children = { Label(label), box, ok } },
        };
        ok.Click += (_, _) => { win.DialogResult = true; win.Close(); };
        return win.ShowDialog() == true ? box.Text : null;
    }
}
