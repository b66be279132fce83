/*
 * Shows a warehouse (branch) list in a panel and runs the size-and-quantity picker dialog for
 * adding a product to a stock transfer draft. LoadBranchesAsync fills listHost with a placeholder,
 * then with one row per branch, an empty-state text or an error text. VariantPickerContext holds
 * the picker's shared state: the product card, the chosen variant, the size panel, the qty box,
 * the dialog window and the owning view. A size button click stores the variant and calls
 * RenderSizes again, which rebuilds every button and then refreshes the stock hint. Confirm
 * validates the quantity, and for physical goods outside opname picker mode also the remaining
 * stock, then hands one draft line to the owner and closes the dialog.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class StockTransferAdminView : UserControl
{
    private sealed partial class BranchManagerList
    {
        /// <summary>
        /// Rebuilds the branch list from scratch on each call, so calling it again replaces all
        /// earlier rows rather than appending to them.
        /// </summary>
        public async Task LoadBranchesAsync()
        {
            // The panel is cleared first so the loading text is the only child while the request
            // is pending.
            listHost.Children.Clear();

            listHost.Children.Add(new TextBlock
            {
                Text = "Memuat…",
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 8, 0, 0)
            });

            try
            {
                // CancellationToken.None means this load cannot be cancelled, and it runs to
                // completion even if the window closes meanwhile.
                var branches = await App.Api.GetStockBranchesAsync(
                    true,
                    CancellationToken.None);

                // Removes the loading placeholder before the rows are added.
                listHost.Children.Clear();

                foreach (var row in branches)
                {
                    // The ??= stores ReloadBranches in reloadBranches on the first row, so every
                    // row of this and later loads receives that same delegate instance.
                    listHost.Children.Add(
                        view.BuildBranchRow(
                            row,
                            reloadBranches ??= ReloadBranches,
                            win));
                }

                // An empty result gets an explicit message instead of a blank panel.
                if (branches.Count == 0)
                {
                    listHost.Children.Add(new TextBlock
                    {
                        Text = "Belum ada gudang.",
                        Foreground = UiTheme.TextMuted
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, from the request or from building a row, discards any partial rows
                // and shows only the exception message.
                listHost.Children.Clear();

                listHost.Children.Add(new TextBlock
                {
                    Text = ex.Message,
                    Foreground = UiTheme.Danger,
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }
    }

    /// <summary>
    /// State and handlers for one picker dialog; its fields are assigned by whoever opens the
    /// dialog before any method here runs, and RenderSizes, Confirm and the click handlers all read
    /// them.
    /// </summary>
    private sealed class VariantPickerContext
    {
        /// <summary>
        /// When true, stock checks are skipped, button counts show a dash and the quantity ceiling
        /// is raised to at least 9999.
        /// </summary>
        public bool isJasa;
        public TextBlock stockHint;
        /// <summary>
        /// Null until a size button is clicked; products without variants keep it null throughout.
        /// </summary>
        public StockTransferVariantOption selected;
        public StockTransferProductCard product;
        public WrapPanel sizeHost;
        public StockTransferAdminView owner;
        public TextBox qtyBox;
        public Window win;

        /// <summary>
        /// Chooses among four hint texts: the service case, a product-level stock count when there
        /// are no variants, a prompt while nothing is selected, or the selected variant's stock.
        /// </summary>
        internal void UpdateStockHint()
        {
            if (isJasa)
            {
                stockHint.Text = selected == null
                    ? "Jasa tidak memakai stok fisik."
                    : "Opsi: " + NormalizeSizeLabel(selected.Size);

                return;
            }

            // Without variants the product's own Available is shown; Trim removes the trailing
            // space when Unit is null or empty.
            if (product.Variants.Count == 0)
            {
                stockHint.Text =
                    ("Sisa stok: " +
                    product.Available
                        .ToString("N0", IdCulture) +
                    " " +
                    product.Unit).Trim();

                return;
            }

            if (selected == null)
            {
                stockHint.Text = "Pilih ukuran untuk melihat sisa stok.";
                return;
            }

            var szn =
                NormalizeSizeLabel(selected.Size);

            stockHint.Text =
                $"Sisa stok {szn}: {selected.Available.ToString("N0", IdCulture)} {product.Unit}"
                    .Trim();

            // Only this branch changes the weight and colour; the other branches leave whatever
            // the hint already had.
            stockHint.FontWeight =
                FontWeights.SemiBold;

            // The colour depends on stock: a variant with Available 0 gets UiTheme.Danger, one
            // with 3 gets the other brush.
            stockHint.Foreground =
                selected.Available > 0
                    ? new SolidColorBrush(
                        Color.FromRgb(3, 105, 161))
                    : UiTheme.Danger;
        }

        /// <summary>
        /// Clears and rebuilds the whole size panel; it runs on first display and again after every
        /// size click.
        /// </summary>
        internal void RenderSizes()
        {
            sizeHost.Children.Clear();

            if (product.Variants.Count == 0)
            {
                sizeHost.Children.Add(new TextBlock
                {
                    Text = isJasa
                        ? "Jasa tanpa opsi ukuran — langsung isi qty."
                        : "Tanpa ukuran — langsung isi qty.",
                    Foreground = UiTheme.TextMuted,
                    FontSize = 12
                });

                UpdateStockHint();
                return;
            }

            // Each variant's button is built from a local copy that the click handler captures.
            foreach (var v in OrderVariants(product.Variants))
            {
                var local = v;

                // Selection is matched by ProductVariantId, so after a re-render the highlight
                // follows the stored variant.
                var isSelected =
                    selected?.ProductVariantId ==
                    local.ProductVariantId;

                // A button is disabled only for physical goods outside opname picker mode with
                // Available at or below zero, e.g. Available 0 gives a disabled button at opacity
                // 0.4.
                var isDisabled =
                    !isJasa &&
                    !owner._opnamePickerMode &&
                    local.Available <= 0;

                var szLabel =
                    NormalizeSizeLabel(local.Size);

                var bg = isSelected
                    ? new SolidColorBrush(
                        Color.FromRgb(14, 165, 233))
                    : Brushes.White;

                var fgMain = isSelected
                    ? Brushes.White
                    : new SolidColorBrush(
                        Color.FromRgb(15, 23, 42));

                var fgSub = isSelected
                    ? new SolidColorBrush(
                        Color.FromArgb(
                            224,
                            255,
                            255,
                            255))
                    : isDisabled
                        ? new SolidColorBrush(
                            Color.FromRgb(
                                148,
                                163,
                                184))
                        : new SolidColorBrush(
                            Color.FromRgb(
                                3,
                                105,
                                161));

                var btn = new Button
                {
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = szLabel,
                                FontSize = 13,
                                FontWeight =
                                    FontWeights.Bold,
                                Foreground = fgMain,
                                HorizontalAlignment =
                                    HorizontalAlignment.Center
                            },

                            new TextBlock
                            {
                                Text = isJasa
                                    ? "—"
                                    : local.Available.ToString(
                                        "N0",
                                        IdCulture),

                                FontSize = 11,
                                FontWeight =
                                    FontWeights.SemiBold,

                                Foreground = fgSub,

                                HorizontalAlignment =
                                    HorizontalAlignment.Center,

                                Margin =
                                    new Thickness(0, 2, 0, 0)
                            }
                        }
                    },

                    Height = 52,
                    MinWidth = 58,

                    Margin =
                        new Thickness(0, 0, 8, 8),

                    Padding =
                        new Thickness(10, 4, 10, 4),

                    Cursor = isDisabled
                        ? Cursors.Arrow
                        : Cursors.Hand,

                    IsEnabled =
                        !isDisabled,

                    Opacity =
                        isDisabled ? .4 : 1,

                    BorderThickness =
                        new Thickness(1),

                    Background = bg,

                    BorderBrush = isSelected
                        ? new SolidColorBrush(
                            Color.FromRgb(
                                14,
                                165,
                                233))
                        : new SolidColorBrush(
                            Color.FromRgb(
                                226,
                                232,
                                240)),

                    Template =
                        SharpButtonTemplate(
                            bg,
                            isSelected
                                ? new SolidColorBrush(
                                    Color.FromRgb(
                                        2,
                                        138,
                                        199))
                                : new SolidColorBrush(
                                    Color.FromRgb(
                                        241,
                                        245,
                                        249)))
                };

                // For services the tooltip is only the size label, since no stock applies.
                btn.ToolTip = isJasa
                    ? szLabel
                    : $"{szLabel}, sisa {local.Available.ToString("N0", IdCulture)}";

                // The click stores the variant and re-renders, which redraws every button's
                // colours and updates the hint.
                btn.Click += (_, _) =>
                {
                    selected = local;
                    RenderSizes();
                };

                sizeHost.Children.Add(btn);
            }

            // Called after the loop so the hint reflects the current selection.
            UpdateStockHint();
        }

        /// <summary>
        /// Services are always selectable and goods only with positive stock; unlike the button
        /// rule, this ignores opname picker mode.
        /// </summary>
        internal bool IsSelectable(StockTransferVariantOption v)
        {
            return isJasa || v.Available > 0;
        }

        /// <summary>
        /// Validates the quantity, works out the variant id, SKU, ceiling and display name, then
        /// adds the draft line and closes the dialog.
        /// </summary>
        internal void Confirm()
        {
            // A comma is turned into a dot before an invariant parse, so "2,5" becomes 2.5; zero,
            // negatives and unparsable text are rejected.
            if (!decimal.TryParse(
                (qtyBox.Text ?? "")
                    .Trim()
                    .Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var qty)
                || qty <= 0)
            {
                MessageBox.Show(
                    "Qty tidak valid.",
                    "Transfer stok");

                return;
            }

            int? vid = null;
            var sku = product.Sku;

            // Starts from product-level values; for services the ceiling is at least 9999, e.g.
            // Available 20 gives 9999.
            var maxQty = isJasa
                ? Math.Max(
                    product.Available,
                    9999m)
                : product.Available;

            var displayName =
                product.Name ??
                (isJasa
                    ? "Jasa"
                    : "Produk");

            // Products with variants require a selection, and the chosen variant's id, SKU, stock
            // and size override the product-level values.
            if (product.Variants.Count > 0)
            {
                if (selected == null)
                {
                    MessageBox.Show(
                        "Pilih ukuran dulu.",
                        "Transfer stok");

                    return;
                }

                vid = selected.ProductVariantId;
                sku = selected.Sku;

                maxQty = isJasa
                    ? Math.Max(
                        selected.Available,
                        9999m)
                    : selected.Available;

                displayName =
                    $"{product.Name} ({selected.Size})";
            }

            // Opname picker mode skips both stock checks, so any positive quantity is accepted.
            if (!owner._opnamePickerMode)
            {
                if (!isJasa && maxQty <= 0)
                {
                    MessageBox.Show(
                        "Stok ukuran ini habis di gudang asal.",
                        "Transfer stok");

                    return;
                }

                // The small tolerance lets values a hair above the maximum pass: with maxQty 5,
                // 5.00005 is accepted but 5.001 is refused.
                if (!isJasa &&
                    qty >
                    (maxQty + 0.0001m))
                {
                    MessageBox.Show(
                        $"Maksimal {maxQty.ToString("N0", IdCulture)}.",
                        "Transfer stok");

                    return;
                }
            }

            // maxQty is passed along with qty, so the owner receives the ceiling that applied
            // here.
            owner.AddDraftLine(
                product.ProductId,
                vid,
                displayName,
                sku,
                product.Unit,
                qty,
                maxQty,
                product.ImageUrl);

            // DialogResult is set before Close so the caller of ShowDialog sees true; cancel
            // closes without setting it.
            win.DialogResult = true;
            win.Close();
        }

        internal void OnConfirmClick(object a, RoutedEventArgs b)
        {
            Confirm();
        }

        internal void OnCancelClick(object a, RoutedEventArgs b)
        {
            win.Close();
        }

        /// <summary>
        /// Decrements only when the value is above 1, so the box never goes below 1 this way, and
        /// unparsable text is left as it is.
        /// </summary>
        internal void OnMinusClick(object a, RoutedEventArgs b)
        {
            if (decimal.TryParse(
                    (qtyBox.Text ?? "1")
                        .Trim()
                        .Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var v) &&
                v > 1)
            {
                // The cast to int drops fractions: 3.5 becomes 2.
                qtyBox.Text =
                    ((int)(v - 1))
                    .ToString(IdCulture);
            }
        }

        internal void OnPlusClick(object a, RoutedEventArgs b)
        {
            // Unparsable text is treated as 1, so the first click on invalid input gives 2.
            if (!decimal.TryParse(
                    (qtyBox.Text ?? "1")
                        .Trim()
                        .Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var v))
            {
                v = 1;
            }

            qtyBox.Text =
                ((int)(v + 1))
                .ToString(IdCulture);
        }
    }
}
