/*
 * Builds the read-only pop-out pieces of the 2D warehouse map: a centered message card, a
 * shelf-cell face that previews up to four products, a window listing every product on a rack, and
 * a cells window for a rack. The cells window either shows an interactive shelf, where clicks pick
 * a cell, or, when UsesWarehouseShelfArt is true, two side-by-side columns of compact product
 * cards filled by ProductsInBay. Its selection state lives in a ViewOnlyCellsPopup object that
 * also holds the local BuildCellsPage builder, so the popup can rebuild the cells page after
 * leaving it. Escape and other keys are routed through that object. Product images are requested
 * with LoadViewOnlyMockupAsync without awaiting, so every element is returned before its picture
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Map 2D gudang — layout + pop-out produk (read-only).</summary>
public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// Returns a bordered card stacking a glyph, a title and an optional hint. The spinner is
    /// always created but is only added to the card when the glyph equals one specific code.
    /// </summary>
    private static UIElement BuildViewOnlyMessageState(string glyph, string title, string hint, Color glyphColor)
    {
        var spinner = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 6,
            Margin = new Thickness(0, 18, 0, 0),
            Maximum = 100,
            MinWidth = 180,
            Foreground = new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)),
            Background = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(0)
        };
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(
            new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 36,
                Foreground = new SolidColorBrush(glyphColor),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        panel.Children.Add(
            new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            });
        // A null, empty or whitespace hint adds no third line, so the card then has only the glyph
        // and the title.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            panel.Children.Add(
                new TextBlock
                {
                    Text = hint,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                    MaxWidth = 320
                });
        }
        if (glyph == "\uE895")
            panel.Children.Add(spinner);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(28, 36, 28, 36),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = panel
        };
    }
    /// <summary>
    /// Builds one cell face as a single Grid whose children overlap, so the order they are added is
    /// the paint order. It stacks a background, the tiles or an empty state, a bottom gradient, an
    /// optional hanger bar, a title badge and a count chip, with each later layer drawn above the
    /// earlier ones.
    /// </summary>
    private UIElement BuildGarmentShelfCellFace(string title, IReadOnlyList<WarehouseRackProductDto> items, bool hanging)
    {
        // Local factory for one image tile. The margin passed in is what makes the thin gaps
        // between neighbouring tiles.
        Border MakeTile(WarehouseRackProductDto product, Thickness margin)
        {
            var img = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            var host = new Border
            {
                Margin = margin,
                Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xF7)),
                ClipToBounds = true,
                Child = img
            };
            // The load is started but not awaited, so the tile is returned at once and the Image
            // stays empty until the load finishes. A blank ImageUrl swaps the Image for a
            // placeholder glyph instead.
            if (!string.IsNullOrWhiteSpace(product.ImageUrl))
                LoadViewOnlyMockupAsync(img, product.ImageUrl, 520);
            else
            {
                host.Child = new TextBlock
                {
                    Text = "\uE8B7",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 36,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            return host;
        }

        var stage = new Grid { ClipToBounds = true };
        stage.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)) });

        // Only the first four items get tiles, while the chip further down still reports the full
        // count.
        var shown = items.Count == 0 ? new List<WarehouseRackProductDto>() : items.Take(4).ToList();
        // With no items, the face shows a large glyph above "Kosong" instead of tiles. Hanging
        // racks use a different glyph from boxed ones.
        if (items.Count == 0)
        {
            stage.Children.Add(
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = hanging ? "\uE718" : "\uE8B7",
                            FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            FontSize = 56,
                            Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0x94, 0xA3, 0xB8)),
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Kosong",
                            FontSize = 14,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 8, 0, 0)
                        }
                    }
                });
        }
        else
        {
            var grid = new Grid { Margin = new Thickness(0) };
            // One item fills the whole face. Two items share two equal columns, split by a 1 px
            // margin on each inner edge, which gives a 2 px gap.
            if (shown.Count == 1)
                grid.Children.Add(MakeTile(shown[0], new Thickness(0)));
            else if (shown.Count == 2)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var left = MakeTile(shown[0], new Thickness(0, 0, 1, 0));
                var right = MakeTile(shown[1], new Thickness(1, 0, 0, 0));
                Grid.SetColumn(left, 0);
                Grid.SetColumn(right, 1);
                grid.Children.Add(left);
                grid.Children.Add(right);
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // Three or four items go into a 2×2 grid, with index i placed at row i/2 and
                // column i%2. Each tile gets a 1 px margin only on the sides that face a
                // neighbour. For example, i=0 gets (0,0,1,1) and i=3 gets (1,1,0,0). With three
                // items, the bottom-right cell stays empty.
                for (var i = 0; i < shown.Count; i++)
                {
                    var row = i / 2;
                    var col = i % 2;
                    var tile = MakeTile(shown[i], new Thickness(col == 0 ? 0 : 1, row == 0 ? 0 : 1, col == 1 ? 0 : 1, row == 1 ? 0 : 1));
                    Grid.SetRow(tile, row);
                    Grid.SetColumn(tile, col);
                    grid.Children.Add(tile);
                }
            }

            stage.Children.Add(grid);
            // A 72 px gradient fades from transparent to dark toward the bottom so the white chip
            // stays readable over photos. It is not hit-testable, so clicks reach the tiles under
            // it.
            stage.Children.Add(
                new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Height = 72,
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush(
                        Color.FromArgb(0x00, 0x0F, 0x17, 0x2A),
                        Color.FromArgb(0x99, 0x0F, 0x17, 0x2A),
                        90)
                });
        }

        // The hanger bar sits 10 px from the top and is 6 px tall. This is why the title badge
        // below moves down to 22 px on hanging faces.
        if (hanging)
        {
            stage.Children.Add(
                new Border
                {
                    Height = 6,
                    Margin = new Thickness(14, 10, 14, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x46)),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 6,
                        ShadowDepth = 2,
                        Opacity = 0.35,
                        Color = Colors.Black
                    }
                });
        }

        stage.Children.Add(
            new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, hanging ? 22 : 10, 10, 0),
                Background = new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 5, 10, 5),
                Child = new TextBlock
                {
                    Text = title,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A))
                }
            });

        // An empty list shows "Kosong". Any other count shows the full number followed by "baju",
        // so seven items read "7 baju" even though only four tiles are drawn.
        var chip = items.Count == 0
            ? "Kosong"
            : items.Count > 4
                ? $"{items.Count} baju"
                : items.Count == 1 ? "1 baju" : $"{items.Count} baju";
        stage.Children.Add(
            new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(10),
                Background = items.Count == 0
                    ? new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF))
                    : new SolidColorBrush(Color.FromArgb(0xF2, 0x0F, 0x76, 0x6E)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 5, 10, 5),
                Child = new TextBlock
                {
                    Text = chip,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = items.Count == 0
                        ? new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
                        : Brushes.White
                }
            });

        return stage;
    }

    /// <summary>
    /// Opens a non-modal window with every product on the rack in a gallery. The chrome builder
    /// returns the window content and hands back, through its out parameter, the body Border that
    /// this method then fills.
    /// </summary>
    private void ShowViewOnlyRackProductsPopup(WarehouseRackDto rack)
    {
        var window = CreateViewOnlyRackWindow($"Rak {rack.Code}");
        var content = BuildViewOnlyPopupChrome(
            window,
            rack,
            "Semua produk di rak ini",
            new[] { $"{rack.WidthM:0.#}×{rack.DepthM:0.#} m", rack.Products.Count == 0 ? "kosong" : $"{rack.Products.Count} produk" },
            null,
            out Border body);
        body.Padding = new Thickness(16);
        body.Child = BuildPremiumProductGallery(rack.Products);
        window.Content = content;
        // Show opens the window without blocking. Activate then brings it to the front above the
        // map.
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Opens the cells window for a rack. Tiers, rows, the hanger flag and the shelf-art choice are
    /// computed once here and reused by every rebuild of the page.
    /// </summary>
    private void ShowViewOnlyRackCellsPopup(WarehouseRackDto rack)
    {
        var levels = RackTiers(rack);
        var rows = RackRows(rack);
        var hanging = IsHanger(rack);
        var warehouseSplit = UsesWarehouseShelfArt(rack);
        var window = CreateViewOnlyRackWindow(hanging ? $"Gantungan {rack.Code}" : $"Kotak rak {rack.Code}");
        // Counts only products that have both a positive SlotLevel and a positive SlotRow. The
        // pattern "is > 0" is false for null, so unplaced products are left out of the chip.
        var cellProducts = rack.Products.Count(p => p.SlotLevel is > 0 && p.SlotRow is > 0);
        var shelfChips = new[]
        {
            $"{rack.WidthM:0.#}×{rack.DepthM:0.#} m",
            $"{levels} tingkat",
            $"{rows} baris",
            hanging ? HangerNote : "kotak",
            cellProducts == 0 ? "kosong" : $"{cellProducts} produk"
        };

        // Keadaan popup (sel terpilih, halaman produk) dan tombol panahnya ada di ViewOnlyCellsPopup.
        var popup = new ViewOnlyCellsPopup
        {
            view = this,
            rack = rack,
            window = window,
            levels = levels,
            rows = rows,
            gridCols = rows,
            hanging = hanging,
            warehouseSplit = warehouseSplit,
            cellOrder = BuildViewOnlyCellOrder(levels, rows, true),
            picked = DefaultViewOnlyCell(rack, levels, rows, true),
        };

        // Rebuilds the whole cells page, including the chrome, and replaces the window content.
        // Because every call creates a fresh shelf and fresh hit hosts, the click handlers are
        // attached again to the new elements each time.
        void BuildCellsPage()
        {
            popup.onProductsPage = false;
            // Sorts rack.Products in place by level, then row, then SKU ignoring case. Missing
            // level or row values become int.MaxValue, so unplaced products sort last. The list on
            // the rack object keeps this order after the window closes.
            rack.Products.Sort((a, b) =>
            {
                var la = a.SlotLevel ?? int.MaxValue;
                var lb = b.SlotLevel ?? int.MaxValue;
                if (la != lb) return la.CompareTo(lb);
                var ra = a.SlotRow ?? int.MaxValue;
                var rb = b.SlotRow ?? int.MaxValue;
                if (ra != rb) return ra.CompareTo(rb);
                return string.Compare(a.Sku, b.Sku, StringComparison.OrdinalIgnoreCase);
            });

            var chrome = BuildViewOnlyPopupChrome(
                window,
                rack,
                hanging ? "Klik bagian gantungan untuk melihat produk" : "Klik kotak untuk melihat produk",
                shelfChips,
                null,
                out Border body);
            body.Padding = new Thickness(12, 10, 12, 14);
            // The shelf-art layout has no clickable cells, so paintSelection is cleared to null
            // and the two bay columns are shown instead.
            if (warehouseSplit)
            {
                popup.paintSelection = null;
                body.Child = BuildWarehousePendekPanjangPanel(rack, levels, rows);
            }
            else
            {
                // The shelf builder hands back its hit regions and a paint callback through out
                // parameters. Each hit host gets its own RackCellClick that carries the hit and
                // the shared popup state.
                var shelf = BuildInteractiveDisplayRakShelf(rack, levels, rows, out var hits, out var paint, true);
                popup.paintSelection = paint;
                foreach (var hit in hits)
                    hit.Host.MouseLeftButtonDown += new RackCellClick { hit = hit, popup = popup }.OnMouseLeftButtonDown;
                // The current pick is painted immediately, so the selection highlight survives
                // every rebuild of the page.
                paint(popup.picked.Item1, popup.picked.Item2);
                body.Child = shelf;
            }
            window.Content = chrome;
        }

        // The builder is stored on the popup object so the popup can show the cells page again
        // later.
        popup.showCellsPage = BuildCellsPage;
        // This overwrites the view-level escape hook with this popup's TryReturnToRack, replacing
        // whatever an earlier popup had set.
        _viewOnlyEscapeOverride = popup.TryReturnToRack;
        window.PreviewKeyDown += popup.HandleKeyDown;

        BuildCellsPage();
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Splits the rack into two equal columns, "Pendek" for bay 1 and "Panjang" for bay 2. Both
    /// columns share the single star row, so they stretch to the same height.
    /// </summary>
    private System.Windows.FrameworkElement BuildWarehousePendekPanjangPanel(WarehouseRackDto rack, int levels, int rows)
    {
        var pendek = ProductsInBay(rack, 1, levels, rows);
        var panjang = ProductsInBay(rack, 2, levels, rows);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var left = BuildWarehouseBayColumn("Pendek", pendek, levels);
        var right = BuildWarehouseBayColumn("Panjang", panjang, levels);
        // Only the right column gets a left margin, which leaves an 8 px gutter between the two
        // columns.
        right.Margin = new Thickness(8, 0, 0, 0);

        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Builds one titled column with a count badge and a scrolling list of compact cards. An empty
    /// list shows "Belum ada produk" in place of cards, and the badge then reads 0.
    /// </summary>
    private Border BuildWarehouseBayColumn(string title, IReadOnlyList<WarehouseRackProductDto> products, int levels)
    {
        var stack = new StackPanel();
        if (products.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Belum ada produk",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
                Margin = new Thickness(2, 8, 2, 0)
            });
        }
        else
        {
            foreach (var product in products)
                stack.Children.Add(BuildCompactWarehouseProductCard(product));
        }

        // CanContentScroll set to false makes WPF scroll by pixels rather than by whole child
        // items, so tall cards move smoothly. Disabling horizontal scrolling makes cards take the
        // column width.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            Content = stack
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var countBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = products.Count.ToString(Inv),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69))
            }
        };
        // The badge is docked right and added before the title. The title is added last, so it
        // fills the remaining width of the header.
        DockPanel.SetDock(countBadge, Dock.Right);
        header.Children.Add(countBadge);
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            VerticalAlignment = VerticalAlignment.Center
        });

        // The header is docked to the top and the ScrollViewer is the last child, so it fills the
        // remaining height. That bounded height is what lets the list scroll.
        var panelRoot = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        panelRoot.Children.Add(header);
        panelRoot.Children.Add(scroll);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10),
            ClipToBounds = true,
            Child = panelRoot
        };
    }

    /// <summary>
    /// Builds one clickable card with a 64 px thumbnail, the product name, a line of SKU and style,
    /// and a size and stock line from BuildCompactSizeStockLine.
    /// </summary>
    private Border BuildCompactWarehouseProductCard(WarehouseRackProductDto product)
    {
        var thumb = new Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var thumbHost = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)),
            ClipToBounds = true,
            Child = thumb,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Requests a smaller image (160) than the shelf tiles do (520). A blank URL swaps the
        // thumbnail for a placeholder glyph.
        if (!string.IsNullOrWhiteSpace(product.ImageUrl))
            LoadViewOnlyMockupAsync(thumb, product.ImageUrl, 160);
        else
        {
            thumbHost.Child = new TextBlock
            {
                Text = "\uE8B9",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 20,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // SKU and style are joined with ", " only when they are not blank. If both are blank, that
        // line is left out entirely.
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(product.Sku))
            metaParts.Add(product.Sku);
        if (!string.IsNullOrWhiteSpace(product.Style))
            metaParts.Add(product.Style);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // A blank name falls back to "Produk". MaxHeight together with the ellipsis cuts off long
        // names.
        textStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(product.Name) ? "Produk" : product.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 34
        });
        if (metaParts.Count > 0)
        {
            textStack.Children.Add(new TextBlock
            {
                Text = string.Join(", ", metaParts),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        textStack.Children.Add(BuildCompactSizeStockLine(product));

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(thumbHost, Dock.Left);
        row.Children.Add(thumbHost);
        row.Children.Add(textStack);

        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            ToolTip = "Klik untuk lihat detail produk",
            Child = row
        };

        // Marking the event handled stops the click from bubbling up to parent elements. The
        // detail view opens only when ShouldIgnoreProductDetailClick returns false.
        card.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            if (ShouldIgnoreProductDetailClick())
                return;
            await ShowWarehouseProductDetailAsync(product);
        };

        return card;
    }
}
