/*
 * Builds the read-only product detail panel for a warehouse rack product, using a POS detail
 * response as the main source and the rack entry as a fallback. BuildPosWarehouseProductDetail
 * stacks several parts into one StackPanel: a hero image with a clickable thumbnail strip, an info
 * card, a description card, optional related-product chips and variant rows. The small card, title
 * and tile factories below give these parts a shared style. Images are started by fire-and-forget
 * calls to LoadViewOnlyMockupAsync, so the panel is returned before any picture arrives. Clicking
 * a related chip puts a loading state into the given ScrollViewer and starts
 * LoadWarehouseProductDetailBodyAsync for that product, which is why body, titleLabel and
 * hostWindow are passed through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// POS-parity detail produk: foto, stok per size, harga toko, deskripsi, spesifikasi,
    /// rekomendasi, dan detail varian.
    /// </summary>
    private UIElement BuildPosWarehouseProductDetail(
        WarehouseRackProductDto rackProduct,
        PosProductDetailResponse detail,
        ScrollViewer? body = null,
        TextBlock? titleLabel = null,
        Window? hostWindow = null)
    {
        var product = detail.Product;
        var root = new StackPanel();

        // The hero Image is created before its source is known so the thumbnail click handlers
        // below can later point the same control at another picture.
        var hero = new Image { Stretch = Stretch.Uniform, MaxHeight = 360, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The source is the first view with a non-blank URL, then the product URL, then the rack
        // URL. The ?? operator only skips null, so an empty but non-null product.ImageUrl ends the
        // chain, and the check below then skips loading.
        var heroSource = product.Views.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v.ImageUrl))?.ImageUrl
            ?? product.ImageUrl
            ?? rackProduct.ImageUrl;
        if (!string.IsNullOrWhiteSpace(heroSource))
        {
            // The returned task is discarded, so loading runs without being awaited. The hero
            // passes 900 as the size argument, while thumbnails pass 160 and related chips pass
            // 180.
            _ = LoadViewOnlyMockupAsync(hero, heroSource!, 900);
        }

        var heroStack = new StackPanel();
        heroStack.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                CornerRadius = new CornerRadius(6),
                MinHeight = 220,
                MaxHeight = 380,
                Child = hero,
            },
        });

        // The strip needs more than one view in the raw list, and blank-URL views are counted. Two
        // views with one blank URL therefore give a strip with a single tile.
        if (product.Views.Count > 1)
        {
            var viewStrip = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var view in product.Views.Where(v => !string.IsNullOrWhiteSpace(v.ImageUrl)))
            {
                var thumb = new Image { Stretch = Stretch.Uniform, Width = 52, Height = 52 };
                _ = LoadViewOnlyMockupAsync(thumb, view.ImageUrl!, 160);
                var tile = new Border
                {
                    Width = 56,
                    Height = 56,
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = string.IsNullOrWhiteSpace(view.Label) ? "Foto" : view.Label,
                    Child = thumb,
                };
                // Each handler captures its own loop variable, so clicking a tile reloads the
                // shared hero with that tile's URL. Marking the event handled keeps the click from
                // bubbling to parent handlers.
                tile.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    _ = LoadViewOnlyMockupAsync(hero, view.ImageUrl!, 900);
                };
                viewStrip.Children.Add(tile);
            }

            heroStack.Children.Add(viewStrip);
        }

        root.Children.Add(heroStack);

        var info = WarehouseDetailCard();
        var infoStack = new StackPanel();
        infoStack.Children.Add(new TextBlock
        {
            Text = product.Name,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            TextWrapping = TextWrapping.Wrap,
        });

        // Only non-blank parts are joined, so SKU "A1" with a blank category and style "B" gives
        // "A1, B". Style comes from the rack product, not from the detail response.
        var subtitle = new List<string>();
        if (!string.IsNullOrWhiteSpace(product.Sku)) subtitle.Add(product.Sku!);
        if (!string.IsNullOrWhiteSpace(product.Category)) subtitle.Add(product.Category!);
        if (!string.IsNullOrWhiteSpace(rackProduct.Style)) subtitle.Add(rackProduct.Style!);
        if (subtitle.Count > 0)
        {
            infoStack.Children.Add(new TextBlock
            {
                Text = string.Join(", ", subtitle),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        // The N0 format adds group separators and drops decimals under the current culture, so
        // 125000 shows as "125,000" in an en-US culture.
        infoStack.Children.Add(new TextBlock
        {
            Text = $"Harga toko  Rp {product.Price:N0}",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
            Margin = new Thickness(0, 10, 0, 0),
        });

        infoStack.Children.Add(new TextBlock
        {
            Text = "Stok per ukuran",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            Margin = new Thickness(0, 14, 0, 8),
        });

        // Size stocks from the detail response take priority; the rack entry's list is used only
        // when that one is empty.
        var sizeStocks = product.SizeStocks.Count > 0 ? product.SizeStocks : rackProduct.SizeStocks;
        if (sizeStocks.Count > 0)
        {
            // A throwaway rack DTO carries just the summed total and the size list, so sizes of 3
            // and 5 give Stock 8.
            var sizeRack = new WarehouseRackProductDto { Stock = sizeStocks.Sum(s => s.Stock), SizeStocks = sizeStocks };
            infoStack.Children.Add(BuildProductSizeStockBlock(sizeRack, true));
        }
        else
        {
            // This branch is reached only when both size lists are empty, so the block receives
            // the rack entry's own Stock with no size rows.
            infoStack.Children.Add(BuildProductSizeStockBlock(rackProduct, true));
        }

        info.Child = infoStack;
        root.Children.Add(info);

        // A top margin of 12 instead of the default 14 pulls this card slightly closer to the info
        // card.
        var descCard = WarehouseDetailCard(12);
        var descStack = new StackPanel();
        descStack.Children.Add(WarehouseDetailSectionTitle("Deskripsi"));
        // A blank description is replaced by a fixed placeholder sentence, so this card always has
        // body text.
        descStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(product.Description) ? "Deskripsi produk belum diisi." : product.Description,
            FontSize = 13,
            LineHeight = 20,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        if (!string.IsNullOrWhiteSpace(product.GoodFor))
        {
            descStack.Children.Add(WarehouseDetailSectionTitle("Bagus untuk"));
            descStack.Children.Add(new TextBlock
            {
                Text = product.GoodFor,
                FontSize = 13,
                LineHeight = 20,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            });
        }

        // Dua kolom sama lebar: Bahan kiri, Supplier kanan.
        var factsGrid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        factsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        factsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Blank material or supplier values show an em dash, so both tiles keep the same layout
        // even when a value is missing.
        var materialTile = WarehouseFactTile("Bahan", string.IsNullOrWhiteSpace(product.Material) ? "—" : product.Material);
        var supplierTile = WarehouseFactTile("Supplier", string.IsNullOrWhiteSpace(product.Supplier) ? "—" : product.Supplier);
        Grid.SetColumn(materialTile, 0);
        Grid.SetColumn(supplierTile, 1);
        // The inner margins of 6 on each side leave a 12-pixel gap between the tiles without
        // adding space at the outer edges.
        materialTile.Margin = new Thickness(0, 0, 6, 0);
        supplierTile.Margin = new Thickness(6, 0, 0, 0);
        factsGrid.Children.Add(materialTile);
        factsGrid.Children.Add(supplierTile);
        descStack.Children.Add(factsGrid);

        // The heading depends on the raw Specs count, so a list whose values are all blank still
        // shows the heading above an empty wrap.
        if (product.Specs.Count > 0)
        {
            descStack.Children.Add(WarehouseDetailSectionTitle("Spesifikasi", 14));
            var specsWrap = new WrapPanel();
            foreach (var spec in product.Specs.Where(s => !string.IsNullOrWhiteSpace(s.Value)))
            {
                specsWrap.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = new TextBlock
                    {
                        Text = spec.Label + ": " + spec.Value,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    },
                });
            }

            descStack.Children.Add(specsWrap);
        }

        descCard.Child = descStack;
        root.Children.Add(descCard);

        // The click handler replaces body.Content, so recommendations are shown only when a
        // ScrollViewer is supplied. Without one, the section is omitted entirely.
        if (detail.Related.Count > 0 && body != null)
        {
            var relatedCard = WarehouseDetailCard(12);
            var relatedStack = new StackPanel();
            relatedStack.Children.Add(WarehouseDetailSectionTitle("Rekomendasi mirip"));
            relatedStack.Children.Add(new TextBlock
            {
                Text = "Produk sejenis di kategori yang sama.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 10),
            });

            var relatedWrap = new WrapPanel();
            foreach (var related in detail.Related)
            {
                var relatedChip = BuildRelatedProductChip(related);
                relatedChip.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    // Only the fields a related product provides are copied into a minimal rack
                    // DTO. Math.Round uses round-half-to-even by default, so a stock of 2.5
                    // becomes 2 and 3.5 becomes 4.
                    var relatedRack = new WarehouseRackProductDto
                    {
                        Id = related.Id,
                        Name = related.Name,
                        Sku = related.Sku,
                        ImageUrl = related.ImageUrl,
                        Stock = (int)Math.Round(related.Stock),
                    };
                    // The loading state and the new title appear at once, before the asynchronous
                    // load starts.
                    body.Content = BuildViewOnlyLoadingState("Memuat produk…", related.Name);
                    if (titleLabel != null)
                        titleLabel.Text = related.Name;
                    // The load is not awaited; the panel built by this method is replaced in body
                    // once the new detail is built.
                    _ = LoadWarehouseProductDetailBodyAsync(body, relatedRack, titleLabel, hostWindow);
                };
                relatedWrap.Children.Add(relatedChip);
            }

            relatedStack.Children.Add(relatedWrap);
            relatedCard.Child = relatedStack;
            root.Children.Add(relatedCard);
        }

        // Variant rows go straight into root with their own bordered boxes, after an outer heading
        // with a top margin of 16, rather than into a shared card.
        if (detail.Variants.Count > 0)
        {
            root.Children.Add(WarehouseDetailSectionTitle("Detail varian", 16));
            foreach (var variant in detail.Variants)
            {
                var stock = new TextBlock
                {
                    Text = $"Stok {variant.Stock:N0}",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The stock label is docked right and added first. Because DockPanel fills its
                // last child by default, the label-and-price stack then takes the remaining width
                // to its left.
                DockPanel.SetDock(stock, Dock.Right);

                var variantPanel = new DockPanel();
                variantPanel.Children.Add(stock);
                variantPanel.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            // A blank variant label falls back to "Varian", and a blank SKU leaves
                            // only the price on the second line.
                            Text = string.IsNullOrWhiteSpace(variant.Label) ? "Varian" : variant.Label,
                            FontWeight = FontWeights.SemiBold,
                            FontSize = 13,
                        },
                        new TextBlock
                        {
                            Text = string.IsNullOrWhiteSpace(variant.Sku)
                                ? $"Rp {variant.Price:N0}"
                                : $"{variant.Sku}, Rp {variant.Price:N0}",
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                            Margin = new Thickness(0, 2, 0, 0),
                        },
                    },
                });
                root.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = variantPanel,
                });
            }
        }

        return root;
    }

    /// <summary>
    /// This is the shared white card used by the info, description and related sections; only the
    /// top margin varies, defaulting to 14.
    /// </summary>
    private static Border WarehouseDetailCard(double top = 14) =>
        new()
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, top, 0, 0),
        };

    /// <summary>
    /// The section heading factory takes a caller-chosen top margin and always leaves 6 below, so
    /// the content after it sits close.
    /// </summary>
    private static TextBlock WarehouseDetailSectionTitle(string text, double top = 0) =>
        new()
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(0, top, 0, 6),
        };

    /// <summary>
    /// The fact tile shows a small grey label above a larger wrapped value. Callers set its Margin
    /// and grid column afterwards.
    /// </summary>
    private static Border WarehouseFactTile(string label, string value) =>
        new()
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    },
                    new TextBlock
                    {
                        Text = value,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 0),
                    },
                },
            },
        };

    /// <summary>
    /// The chip attaches no click handler itself; the caller adds one so it can swap the detail
    /// body.
    /// </summary>
    private Border BuildRelatedProductChip(PosRelatedProduct related)
    {
        // The thumbnail is loaded only for a non-blank URL; otherwise the chip keeps an empty
        // 84-high image area.
        var thumb = new Image { Stretch = Stretch.Uniform, Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center };
        if (!string.IsNullOrWhiteSpace(related.ImageUrl))
            _ = LoadViewOnlyMockupAsync(thumb, related.ImageUrl!, 180);

        var panel = new StackPanel { Width = 148 };
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            CornerRadius = new CornerRadius(4),
            Height = 84,
            Child = thumb,
            Margin = new Thickness(0, 0, 0, 8),
        });
        // MaxHeight together with wrapping and ellipsis trimming caps how much of a long name the
        // chip shows.
        panel.Children.Add(new TextBlock
        {
            Text = related.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 36,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        });
        // The material is shown before the price when present, matching the SKU-and-price pattern
        // used by the variant rows.
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(related.Material)
                ? $"Rp {related.Price:N0}"
                : $"{related.Material}, Rp {related.Price:N0}",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        return new Border
        {
            Width = 164,
            Margin = new Thickness(0, 0, 10, 10),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Lihat detail produk ini",
            Child = panel,
        };
    }

    /// <summary>
    /// The empty state shares its layout with the loading state and differs only in the glyph and a
    /// grey accent colour.
    /// </summary>
    private static UIElement BuildViewOnlyEmptyState(string title, string hint) =>
        BuildViewOnlyMessageState("\uE8B7", title, hint, Color.FromRgb(148, 163, 184));

    /// <summary>
    /// The loading state uses a blue accent and is what a related-chip click shows while the next
    /// product loads.
    /// </summary>
    private static UIElement BuildViewOnlyLoadingState(string title, string hint) =>
        BuildViewOnlyMessageState("\uE895", title, hint, Color.FromRgb(2, 132, 199));
}
