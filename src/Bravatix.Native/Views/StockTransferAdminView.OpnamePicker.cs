/*
 * Shows a modal dialog for one product where the user ticks variant sizes, and keeps a side panel
 * listing what is already in the shared `_draft` list. `ShowOpnameSizePicker` builds the dialog.
 * Its buttons add either the ticked variants or the whole product to `_draft`, then call
 * `RefreshDraftPanel` and `RefreshPickerCartPanel`. `BuildPickerCartPanel` must run before
 * `RefreshPickerCartPanel` has any effect, because it creates the summary text and list that the
 * refresh fills. In `_opnamePickerMode` the panel groups draft lines by product into cards. Each
 * card's size labels are split out of the line names by `TrySplitOpnameName`, and every remove
 * button edits `_draft` and then re-runs both refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using SWColor = System.Windows.Media.Color;
using SWFontFamily = System.Windows.Media.FontFamily;

namespace Bravatix.Native.Views;

public sealed partial class StockTransferAdminView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Builds and shows the size dialog for `product`, blocking until it closes. The owner is
    /// `_pickerWindow` when it is set, otherwise the window hosting this view, so the dialog
    /// centres over whichever one is open.
    /// </summary>
    private void ShowOpnameSizePicker(StockTransferProductCard product)
    {
        var owner = _pickerWindow ?? Window.GetWindow(this);
        var win = new Window
        {
            Title = "Pilih ukuran opname",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            MinWidth = 400,
            MaxHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = new SolidColorBrush(SWColor.FromRgb(248, 250, 252)),
            FontFamily = UiTheme.Font,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow
        };

        // Holds the ticked `ProductVariantId` values. It lives outside `RefreshSizeButtons` so the
        // selection survives each rebuild of the checkboxes.
        var selectedIds = new HashSet<int>();
        var sizeHost = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var hint = new TextBlock
        {
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = product.Variants.Count == 0
                ? "Produk tanpa ukuran — tambahkan ke daftar opname."
                : "Centang ukuran yang dihitung. Qty diisi nanti di halaman opname."
        };

        // Throws away and recreates every checkbox, ordered by `SizeSortIndex`, and takes each
        // `IsChecked` from `selectedIds`. `IsChecked` is set in the initializer before the
        // handlers are attached, so building a checkbox does not fire `Checked` and recurse.
        void RefreshSizeButtons()
        {
            sizeHost.Children.Clear();
            foreach (var v in product.Variants.OrderBy(x => SizeSortIndex(x.Size)))
            {
                var cb = new CheckBox
                {
                    Content = v.Size,
                    IsChecked = selectedIds.Contains(v.ProductVariantId),
                    Margin = new Thickness(0, 0, 0, 6),
                    FontSize = 14,
                    MinWidth = 110
                };
                // The handlers capture only this int id, not the variant object.
                var vid = v.ProductVariantId;
                // Ticking or unticking updates the set first and then rebuilds all boxes, so what
                // is shown always comes back from `selectedIds`.
                cb.Checked += (_, _) =>
                {
                    selectedIds.Add(vid);
                    RefreshSizeButtons();
                };
                cb.Unchecked += (_, _) =>
                {
                    selectedIds.Remove(vid);
                    RefreshSizeButtons();
                };
                sizeHost.Children.Add(cb);
            }
        }

        // Initial fill; for a product with no variants the panel stays empty and only the hint
        // explains why.
        RefreshSizeButtons();

        var imgStroke = new SolidColorBrush(SWColor.FromRgb(226, 232, 240));
        var imgBg = new SolidColorBrush(SWColor.FromRgb(241, 245, 249));
        var previewBorder = new Border
        {
            Width = 88,
            Height = 110,
            CornerRadius = new CornerRadius(3),
            Background = imgBg,
            BorderBrush = imgStroke,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new TextBlock
            {
                Text = "—",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = UiTheme.TextMuted
            }
        };
        // Hands the placeholder border and the product's image URL to `SetImageHost`.
        SetImageHost(previewBorder, product.ImageUrl);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(SWColor.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new DockPanel()
        };

        // The cast cannot fail because `Child` was assigned a new `DockPanel` just above.
        var dock = (DockPanel)card.Child;
        // The preview is docked left and added before `infoStack`, so the stack, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(previewBorder, Dock.Left);
        previewBorder.Margin = new Thickness(0, 0, 14, 0);
        dock.Children.Add(previewBorder);

        var infoStack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        infoStack.Children.Add(new TextBlock
        {
            Text = product.Name ?? "Produk",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UiTheme.TextPrimary
        });
        // When the SKU is blank, the text "Produk" is shown instead.
        infoStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(product.Sku) ? "Produk" : product.Sku,
            FontSize = 12,
            FontFamily = new SWFontFamily("Consolas"),
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 6, 0, 0)
        });
        dock.Children.Add(infoStack);

        var sizeCard = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(SWColor.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Ukuran",
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(SWColor.FromRgb(100, 116, 139))
                    },
                    sizeHost,
                    hint
                }
            }
        };

        var addButton = PrimaryButton("Tambah ukuran terpilih", SWColor.FromRgb(14, 165, 233), true);
        addButton.Height = 40;
        addButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Has three outcomes: with no variants it adds the whole product and closes, with nothing
        // ticked it warns, otherwise it adds each ticked variant and keeps the dialog open.
        addButton.Click += (_, _) =>
        {
            if (product.Variants.Count == 0)
            {
                AddProductToOpnameDraft(product);
                RefreshDraftPanel();
                RefreshPickerCartPanel();
                win.Close();
                return;
            }
            // The warning is owned by `win`, and the dialog stays open so the user can tick a
            // size.
            if (selectedIds.Count == 0)
            {
                MessageBox.Show(win, "Centang minimal satu ukuran.", "Pilihan ukuran", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each id is looked up among this product's variants; an id with no match is skipped
            // rather than failing. Example: ticking ids 11 and 12 adds two variant lines via
            // `AddVariantToDraft`.
            foreach (var id in selectedIds.ToList())
            {
                var variant = product.Variants.FirstOrDefault(x => x.ProductVariantId == id);
                if (variant != null)
                    AddVariantToDraft(variant);
            }
            RefreshDraftPanel();
            RefreshPickerCartPanel();
            // Clearing the selection and rebuilding unticks every box, ready for another batch
            // without reopening the dialog.
            selectedIds.Clear();
            RefreshSizeButtons();
        };

        var opnameAllButton = SoftButton("Opname semua ukuran");
        opnameAllButton.Height = 40;
        opnameAllButton.Margin = new Thickness(0, 8, 0, 0);
        opnameAllButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Only shown when variants exist; for a variantless product the add button already does
        // the same thing.
        opnameAllButton.Visibility = product.Variants.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        opnameAllButton.Click += (_, _) =>
        {
            // Adds the product as a whole through `AddProductToOpnameDraft` rather than variant by
            // variant, then closes.
            AddProductToOpnameDraft(product);
            RefreshDraftPanel();
            RefreshPickerCartPanel();
            win.Close();
        };

        var cancelButton = SoftButton("Batal");
        cancelButton.Height = 40;
        cancelButton.Margin = new Thickness(0, 8, 0, 0);
        cancelButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        cancelButton.Click += (_, _) => win.Close();

        // Relabels the add button because a variantless product has no sizes to pick.
        if (product.Variants.Count == 0)
            addButton.Content = "Tambah ke daftar";

        win.Content = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Children = { card, sizeCard, addButton, opnameAllButton, cancelButton }
            }
        };

        // Whichever way the dialog closed, including Batal, both panels are refreshed afterwards.
        // After the add paths this repeats the refresh already done in the handler.
        win.ShowDialog();
        RefreshDraftPanel();
        RefreshPickerCartPanel();
    }

    /// <summary>
    /// Creates the cart side panel and stores its summary text and list container in
    /// `_pickerCartSummary` and `_pickerCartList` for `RefreshPickerCartPanel` to fill. Selesai
    /// closes `pickerWin`, the window this panel is placed in.
    /// </summary>
    private Border BuildPickerCartPanel(Window pickerWin)
    {
        // Starts collapsed; `RefreshPickerCartPanel` shows it only when `_draft` has lines.
        _pickerCartSummary = new TextBlock
        {
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed
        };

        _pickerCartList = new StackPanel();
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _pickerCartList
        };

        var finishBtn = PrimaryButton("Selesai", SWColor.FromRgb(14, 165, 233), true);
        finishBtn.Height = 44;
        finishBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        finishBtn.Margin = new Thickness(0, 10, 0, 0);
        finishBtn.Click += (_, _) => pickerWin.Close();

        // The finish button is docked bottom and added first, so the scroll viewer, added last,
        // fills the height above it.
        var inner = new DockPanel();
        DockPanel.SetDock(finishBtn, Dock.Bottom);
        inner.Children.Add(finishBtn);
        inner.Children.Add(scroll);

        var panel = new DockPanel { Margin = new Thickness(12) };
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = "Daftar pilih",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 0, 0, 8)
        });
        headerStack.Children.Add(_pickerCartSummary);
        // The header is docked top and added before `inner`, so the list area takes the rest of
        // the panel.
        DockPanel.SetDock(headerStack, Dock.Top);
        panel.Children.Add(headerStack);
        panel.Children.Add(inner);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(SWColor.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = panel
        };
    }

    /// <summary>
    /// Rebuilds the cart list from `_draft`: product groups in `_opnamePickerMode`, otherwise one
    /// row per draft line.
    /// </summary>
    private void RefreshPickerCartPanel()
    {
        // Before `BuildPickerCartPanel` has run there is nothing to fill, so the call is a no-op.
        if (_pickerCartList == null)
            return;

        _pickerCartList.Children.Clear();
        // Only used by the non-opname summary, but summed every time.
        var totalQty = _draft.Sum(d => d.Qty);

        if (_pickerCartSummary != null)
        {
            if (_draft.Count == 0)
            {
                _pickerCartSummary.Text = "";
                _pickerCartSummary.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (_opnamePickerMode)
                {
                    // Counts distinct `ProductId` values. Example: lines for product 7 in sizes S
                    // and M plus product 9 in size L give "2 produk, 3 ukuran".
                    var productGroups = _draft.GroupBy(d => d.ProductId).Count();
                    _pickerCartSummary.Text = $"{productGroups} produk, {_draft.Count} ukuran";
                }
                else
                {
                    // Total quantity is formatted with group separators and no decimals under
                    // `IdCulture`.
                    _pickerCartSummary.Text = $"{_draft.Count} item, qty {totalQty.ToString("N0", IdCulture)}";
                }

                _pickerCartSummary.Visibility = Visibility.Visible;
            }
        }

        if (_opnamePickerMode)
        {
            // Groups are ordered by the full name of each group's first line, which can still
            // include its size suffix.
            foreach (var group in _draft.GroupBy(d => d.ProductId).OrderBy(g => g.First().Name))
            {
                _pickerCartList.Children.Add(BuildOpnamePickerCartGroup(group.ToList()));
            }

            return;
        }

        // Iterates over a copy of `_draft`.
        foreach (var l in _draft.ToList())
        {
            _pickerCartList.Children.Add(BuildPickerCartRow(l));
        }
    }

    /// <summary>
    /// Builds one card for a product: image, base name, size count, a remove-all button and a grid
    /// of size cells. `lines` must be non-empty because `lines[0]` is read; groups from `GroupBy`
    /// always have at least one line.
    /// </summary>
    private Border BuildOpnamePickerCartGroup(IReadOnlyList<DraftLine> lines)
    {
        var first = lines[0];
        var baseName = OpnameBaseProductName(first.Name);

        var imgBorder = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(SWColor.FromRgb(241, 245, 249)),
            ClipToBounds = true,
            Child = new TextBlock
            {
                Text = "—",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = UiTheme.TextMuted,
                FontSize = 11
            }
        };
        SetImageHost(imgBorder, first.ImageUrl);

        var removeGroupBtn = new Button();
        removeGroupBtn.Content = "Hapus";
        removeGroupBtn.FontSize = 11;
        removeGroupBtn.Padding = new Thickness(8, 2, 8, 2);
        removeGroupBtn.Height = 26;
        removeGroupBtn.Cursor = System.Windows.Input.Cursors.Hand;
        removeGroupBtn.Background = System.Windows.Media.Brushes.Transparent;
        removeGroupBtn.Foreground = new SolidColorBrush(SWColor.FromRgb(220, 38, 38));
        removeGroupBtn.BorderThickness = new Thickness(0);
        removeGroupBtn.Template = SharpButtonTemplate(System.Windows.Media.Brushes.Transparent,
            new SolidColorBrush(SWColor.FromRgb(254, 242, 242)));
        removeGroupBtn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        // Removes every line of this group from `_draft`, iterating a copy, then rebuilds both
        // panels. The rebuild discards this card.
        removeGroupBtn.Click += (_, _) =>
        {
            foreach (var line in lines.ToList())
                _draft.Remove(line);
            RefreshDraftPanel();
            RefreshPickerCartPanel();
        };

        // Size cells are ordered by `SizeSortIndex` of the label split from each line's name.
        var orderedLines = lines.OrderBy(x => SizeSortIndex(OpnameSizeLabel(x.Name))).ToList();
        // Maps line count to columns: 1–2 lines use that many columns, 3–4 use 2, 5–6 use 3, 7 or
        // more use 4. Example: 5 sizes give 3 columns, so two rows.
        var columns = orderedLines.Count <= 2 ? orderedLines.Count : orderedLines.Count <= 4 ? 2 : orderedLines.Count <= 6 ? 3 : 4;
        // Only reached with an empty list; keeps the grid at one column.
        if (columns < 1)
            columns = 1;

        var sizeGrid = new UniformGrid
        {
            Columns = columns,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var xBrush = new SolidColorBrush(SWColor.FromRgb(220, 38, 38));
        foreach (var l in orderedLines)
        {
            // The click handler captures this per-cell copy.
            var line = l;
            var sizeLabel = OpnameSizeLabel(line.Name);
            var removeSizeBtn = new Button();
            removeSizeBtn.Content = "×";
            removeSizeBtn.FontSize = 14;
            removeSizeBtn.FontWeight = FontWeights.Bold;
            removeSizeBtn.Width = 22;
            removeSizeBtn.Height = 22;
            removeSizeBtn.Padding = new Thickness(0);
            removeSizeBtn.Margin = new Thickness(4, 0, 0, 0);
            removeSizeBtn.Cursor = System.Windows.Input.Cursors.Hand;
            removeSizeBtn.Background = System.Windows.Media.Brushes.Transparent;
            removeSizeBtn.Foreground = xBrush;
            removeSizeBtn.BorderThickness = new Thickness(0);
            removeSizeBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            removeSizeBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            removeSizeBtn.ToolTip = $"Hapus {sizeLabel}";
            removeSizeBtn.Template = SharpButtonTemplate(System.Windows.Media.Brushes.Transparent,
                new SolidColorBrush(SWColor.FromRgb(254, 242, 242)));
            // Removes just this size's line and rebuilds; when it was the group's last line, the
            // group card disappears.
            removeSizeBtn.Click += (_, _) =>
            {
                _draft.Remove(line);
                RefreshDraftPanel();
                RefreshPickerCartPanel();
            };

            // The button is docked right and added first, so the label fills the rest of the cell.
            var cellContent = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(removeSizeBtn, Dock.Right);
            cellContent.Children.Add(removeSizeBtn);
            cellContent.Children.Add(new TextBlock
            {
                Text = sizeLabel,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(SWColor.FromRgb(15, 23, 42)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            });

            sizeGrid.Children.Add(new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(SWColor.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(10, 8, 6, 8),
                Margin = new Thickness(0, 0, 6, 6),
                MinHeight = 36,
                Child = cellContent
            });
        }

        var textBlock = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        textBlock.Children.Add(new TextBlock
        {
            Text = baseName,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UiTheme.TextPrimary
        });
        textBlock.Children.Add(new TextBlock
        {
            Text = $"{lines.Count} ukuran",
            FontSize = 11,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 2, 0, 0)
        });

        // The image is docked left and the remove button right, both added before the text, so the
        // text block fills the middle.
        var topRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(imgBorder, Dock.Left);
        DockPanel.SetDock(removeGroupBtn, Dock.Right);
        imgBorder.Margin = new Thickness(0, 0, 10, 0);
        removeGroupBtn.Margin = new Thickness(8, 0, 0, 0);
        topRow.Children.Add(imgBorder);
        topRow.Children.Add(removeGroupBtn);
        topRow.Children.Add(textBlock);

        return new Border
        {
            Background = new SolidColorBrush(SWColor.FromRgb(248, 250, 252)),
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel
            {
                Children = { topRow, sizeGrid }
            }
        };
    }

    /// <summary>
    /// Splits a draft line name into base name and size. The last " · " wins first: "Kaos · XL"
    /// gives "Kaos" and "XL", and "A · B · M" gives "A · B" and "M". Failing that, a trailing "
    /// (…)" is used: "Kaos (XL)" gives "Kaos" and "XL". On no match it returns false with the full
    /// name and "—".
    /// </summary>
    private static bool TrySplitOpnameName(string name, out string baseName, out string size)
    {
        baseName = name;
        size = "—";
        var sep = name.LastIndexOf(" · ", StringComparison.Ordinal);
        // Requires the separator to be past index 0, so a name that starts with " · " is not split
        // there.
        if (sep > 0)
        {
            baseName = name[..sep];
            size = name[(sep + 3)..].Trim();
            return true;
        }

        if (name.EndsWith(')'))
        {
            var paren = name.LastIndexOf(" (", StringComparison.Ordinal);
            if (paren > 0)
            {
                baseName = name[..paren];
                // The range skips the two characters of " (" and drops the final ')'.
                size = name[(paren + 2)..^1].Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to the full name when no size suffix is found.
    /// </summary>
    private static string OpnameBaseProductName(string name) =>
        TrySplitOpnameName(name, out var baseName, out _) ? baseName : name;

    /// <summary>
    /// Unsplittable names get the "—" placeholder as their size label.
    /// </summary>
    private static string OpnameSizeLabel(string name) =>
        TrySplitOpnameName(name, out _, out var size) ? size : "—";
}
