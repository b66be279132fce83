/*
 * Builds the display-rack drawing for the warehouse map's 2D view and the side inspector panel. A
 * rack's shelf art is drawn in a fixed design space, with a transparent canvas of clickable cell
 * rectangles on top. Those rectangles come from the rack model's own slot cells, scaled to fit.
 * Failing that, fixed layouts cover 2x3, 2x2 and 5x2 grids, and any other grid is split evenly.
 * Helpers sort a rack's products into bays, cells or a loose list by slot level and row, and a
 * name rule can force a bay. BuildInspector clears and rebuilds the inspector for the selected
 * rack, the selected shape or nothing, and its colour callbacks call it again after saving.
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

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// With no size stocks, the line shows the product's plain stock. Otherwise it shows the total,
    /// up to six chip labels and a count of the rest. For example, eight sizes give "Σ total", six
    /// labels, then "+2".
    /// </summary>
    private static UIElement BuildCompactSizeStockLine(WarehouseRackProductDto product)
    {
        // A null SizeStocks list counts as empty, so the plain stock line is shown instead of
        // failing.
        var stocks = product.SizeStocks ?? new List<PosCatalogSizeStock>();
        if (stocks.Count == 0)
        {
            return new TextBlock
            {
                Text = $"Stok {product.Stock:0.##}",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                Margin = new Thickness(0, 4, 0, 0)
            };
        }

        // The total covers every size, including those beyond the six that are listed.
        var sum = stocks.Sum(s => s.Stock);
        var parts = new List<string> { $"Σ {sum:N0}" };
        foreach (var chip in stocks.Take(6))
            parts.Add(chip.ChipLabel);
        if (stocks.Count > 6)
            parts.Add($"+{stocks.Count - 6}");

        return new TextBlock
        {
            Text = string.Join(", ", parts),
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0)
        };
    }

    /// <summary>
    /// Keeps products whose level and row are both positive and whose resolved bay equals bayRow.
    /// It orders them by level, then by name without regard to case, and treats a null name as
    /// empty.
    /// </summary>
    private static List<WarehouseRackProductDto> ProductsInBay(
        WarehouseRackDto rack,
        int bayRow,
        int levels,
        int rows)
    {
        return rack.Products
            .Where(p => p.SlotLevel is > 0 && p.SlotRow is > 0)
            .Where(p => ResolveWarehouseBayRow(p, rows) == bayRow)
            .OrderBy(p => p.SlotLevel ?? 99)
            .ThenBy(p => p.Name ?? "", StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A name-detected bay wins if it lies in 1..max(2, rows), so a long-marked item still goes to
    /// bay 2 when rows is 1. Otherwise the stored SlotRow is used if it lies in 1..rows. Anything
    /// else falls back to bay 1. Example: SlotRow 3, rows 2 and no marker gives bay 1.
    /// </summary>
    private static int ResolveWarehouseBayRow(WarehouseRackProductDto product, int rows)
    {
        var sleeveBay = DetectSleeveBayRow(product);
        // A null result fails the `>= 1` pattern, so undetected items fall through to the stored
        // row.
        if (sleeveBay is >= 1 and var inRange && inRange <= Math.Max(2, rows))
            return inRange;

        var stored = product.SlotRow ?? 0;
        if (stored >= 1 && stored <= rows)
            return stored;

        return 1;
    }

    /// <summary>
    /// The "(Pendek)" and "(Panjang)" suffix checks come first and decide alone. Only after that
    /// are name and style searched for the words. A label with both words, or with neither, returns
    /// null. Example: a name ending "(Pendek)" returns 1 even when the style contains "panjang".
    /// </summary>
    private static int? DetectSleeveBayRow(WarehouseRackProductDto product)
    {
        var name = product.Name ?? "";
        if (name.EndsWith("(Pendek)", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (name.EndsWith("(Panjang)", StringComparison.OrdinalIgnoreCase))
            return 2;

        // Concatenating a null Style yields an empty part, so the search still works when style is
        // missing.
        var label = (name + " " + product.Style).ToLowerInvariant();
        var hasLong = label.Contains("panjang", StringComparison.Ordinal);
        var hasShort = label.Contains("pendek", StringComparison.Ordinal);
        if (hasLong && !hasShort)
            return 2;
        if (hasShort && !hasLong)
            return 1;
        return null;
    }

    /// <summary>
    /// Everything is laid out in design units: 1024 wide, and 1024 tall for shelf-art racks or 932
    /// otherwise. A uniform Viewbox then scales the result into the host, so hit rectangles can be
    /// given in design units. The method fills cellHits through RackCellHitLayer and hands back
    /// that layer's painter as paintSelection.
    /// </summary>
    private Border BuildInteractiveDisplayRakShelf(
        WarehouseRackDto rack,
        int levels,
        int rows,
        out List<DisplayRakHit> cellHits,
        out Action<int, int> paintSelection,
        bool interactive = true)
    {
        var shelfArt = UsesWarehouseShelfArt(rack);
        const double designW = 1024;
        var designH = shelfArt ? 1024d : 932;
        cellHits = new List<DisplayRakHit>();

        var host = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };

        var root = new Grid
        {
            Width = designW,
            Height = designH,
            ClipToBounds = true
        };
        // Normalising the name (trimmed, lower case, spaces removed) lets "Rak 1" and "rak1" match
        // the built-in names.
        var modelName = (rack.RackModel?.Name ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        var shelfArtImage = new Image
        {
            Width = designW,
            Height = designH,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false
        };
        // The five built-in model names always use the default art, even if the model has an
        // ImageUrl. Other models with an ImageUrl load it through a call that is not awaited, so
        // this method continues without waiting for the image.
        if (modelName is "rak1" or "rak2" or "rak3" or "rak4" or "rak5")
            shelfArtImage.Source = new System.Windows.Media.Imaging.BitmapImage(DefaultShelfArtUri(rack));
        else if (!string.IsNullOrWhiteSpace(rack.RackModel?.ImageUrl))
            _ = LoadViewOnlyMockupAsync(shelfArtImage, rack.RackModel.ImageUrl, 1200);
        else
            shelfArtImage.Source = new System.Windows.Media.Imaging.BitmapImage(DefaultShelfArtUri(rack));
        // The image is added first so that the title and hit layer added later draw above it.
        // Because it is not hit-testable, clicks reach the layer above.
        root.Children.Add(shelfArtImage);
        if (!shelfArt)
        {
            var internalRackTitle = new TextBlock
            {
                Text = FormatRackDisplayName(rack),
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Width = 290,
                Margin = new Thickness(367, Px, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            root.Children.Add(internalRackTitle);
        }

        // In the non-interactive case no hit layer is built, cellHits stays empty and painting a
        // selection does nothing.
        if (!interactive)
        {
            paintSelection = (_, _) => { };
            host.Child = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = root,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return host;
        }

        // In WPF a Transparent background, unlike a null one, makes the whole canvas receive mouse
        // hits.
        var hitLayer = new Canvas
        {
            Width = designW,
            Height = designH,
            Background = Brushes.Transparent
        };
        root.Children.Add(hitLayer);

        var cellLayer = new RackCellHitLayer { rack = rack, levels = levels, rows = rows, hitLayer = hitLayer, hits = cellHits };
        // Levels and rows are passed as the grid's rows and columns, so each hit cell is keyed by
        // (level, row).
        foreach (var (level, row, hitRect) in GetDisplayRakHitCells(rack.RackModel, levels, rows, designW, designH))
            cellLayer.AddCell(level, row, hitRect);

        paintSelection = cellLayer.PaintSelection;

        var view = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = root,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        host.Child = view;
        return host;
    }
    /// <summary>
    /// Model cells are scaled from the model's own design size to the target size. A design size of
    /// zero or less counts as the target size, giving a scale of 1. Example: a slots DesignW of 512
    /// into 1024 gives scaleX 2, so a cell at X 100, W 50 becomes X 200, W 100. Only lower bounds
    /// are checked on level and row here.
    /// </summary>
    private static List<(int Level, int Row, Rect Hit)> GetDisplayRakHitCells(
        WarehouseRackModelDto? model,
        int gridRows,
        int gridCols,
        double designW,
        double designH)
    {
        var slots = model?.Slots;
        var cells = slots?.Cells;
        if (cells is { Count: > 0 })
        {
            var scaleX = designW / Math.Max(1, slots!.DesignW <= 0 ? designW : slots.DesignW);
            var scaleY = designH / Math.Max(1, slots.DesignH <= 0 ? designH : slots.DesignH);
            var hits = new List<(int, int, Rect)>();
            foreach (var cell in slots.Cells)
            {
                // Cells with a level or row below 1, or smaller than 8 units in either direction,
                // are skipped.
                if (cell.Level < 1 || cell.Row < 1 || cell.W < 8 || cell.H < 8)
                    continue;
                hits.Add((cell.Level, cell.Row, new Rect(
                    cell.X * scaleX,
                    cell.Y * scaleY,
                    cell.W * scaleX,
                    cell.H * scaleY)));
            }

            // If every model cell was skipped, the computed grid is used, just as when the model
            // has no cells.
            if (hits.Count > 0)
                return hits;
        }

        // Grid index r becomes level r+1 and index c becomes row c+1.
        var gridRects = BuildDisplayRakHitRects(gridRows, gridCols, designW, designH);
        var fallback = new List<(int, int, Rect)>();
        for (var r = 0; r < gridRows; r++)
        {
            for (var c = 0; c < gridCols; c++)
                fallback.Add((r + 1, c + 1, gridRects[r, c]));
        }

        return fallback;
    }

    /// <summary>
    /// Starts from the grid rectangles and overwrites each entry that a model cell covers. Cells
    /// outside the grid are ignored, and if two cells hit the same entry the later one wins.
    /// </summary>
    private static Rect[,] ResolveDisplayRakHitRects(
        WarehouseRackModelDto? model, int gridRows, int gridCols, double designW, double designH)
    {
        var fallback = BuildDisplayRakHitRects(gridRows, gridCols, designW, designH);
        var cells = GetDisplayRakHitCells(model, gridRows, gridCols, designW, designH);
        var final = new Rect[gridRows, gridCols];
        for (var rr = 0; rr < gridRows; rr++)
        {
            for (var cc = 0; cc < gridCols; cc++)
                final[rr, cc] = fallback[rr, cc];
        }

        foreach (var (level, row, hit) in cells)
        {
            var rr = level - 1;
            var cc = row - 1;
            if (rr < 0 || rr >= gridRows || cc < 0 || cc >= gridCols)
                continue;
            final[rr, cc] = hit;
        }

        return final;
    }

    /// <summary>
    /// Three grid shapes have hand-placed rectangles. Every other shape is divided evenly.
    /// </summary>
    private static Rect[,] BuildDisplayRakHitRects(int gridRows, int gridCols, double designW, double designH)
    {
        var rects = new Rect[gridRows, gridCols];
        if (gridRows == 2 && gridCols == 3)
        {
            var boxes = new[]
            {
                new Rect(38, 150, 242, 279),
                new Rect(391, 150, 242, 279),
                new Rect(747, 150, 241, 279)
            };
            var bottomBoxes = new[]
            {
                new Rect(47, 597, 224, 238),
                new Rect(400, 591, 224, 241),
                new Rect(755, 591, 224, 241)
            };
            for (var c = 0; c < 3; c++)
            {
                rects[0, c] = boxes[c];
                rects[1, c] = bottomBoxes[c];
            }

            return rects;
        }

        if (gridRows == 2 && gridCols == 2)
        {
            var bayTopHits = new[]
            {
                new Rect(70, 140, 420, 300),
                new Rect(534, 140, 420, 300)
            };
            var bayBottomHits = new[]
            {
                new Rect(70, 560, 420, 280),
                new Rect(534, 560, 420, 280)
            };
            for (var c = 0; c < 2; c++)
            {
                rects[0, c] = bayTopHits[c];
                rects[1, c] = bayBottomHits[c];
            }

            return rects;
        }

        if (gridRows == 5 && gridCols == 2)
        {
            // The 5x2 layout steps each row 176 units down from y 96, and each box is 170 tall.
            for (var r = 0; r < 5; r++)
            {
                var y = 96 + r * 176;
                rects[r, 0] = new Rect(36, y, 470, 170);
                rects[r, 1] = new Rect(508, y, 470, 170);
            }
            return rects;
        }

        // The even grid spans the width less Px on each side, and the height less 150 at the top
        // and 70 at the bottom. Each cell is inset 8 units per side. Example: a height of 932 with
        // 2 rows gives cells 356 tall, drawn at y 158 and 514 with a height of 340.
        var innerW = designW - Px*2;
        var innerH = designH - 150 - 70;
        var cellW = innerW / Math.Max(1, gridCols);
        var cellH = innerH / Math.Max(1, gridRows);
        for (var r = 0; r < gridRows; r++)
        {
            for (var c = 0; c < gridCols; c++)
            {
                rects[r, c] = new Rect(
                    Px + c * cellW + 8,
                    150 + r * cellH + 8,
                    Math.Max(Px, cellW - 16),
                    Math.Max(Px, cellH - 16));
            }
        }

        return rects;
    }

    /// <summary>
    /// Any running opacity animation is cleared first so that repeated presses restart the pulse.
    /// Opacity goes to 1 at 40 ms, dips to 0.55 at 90 ms and eases back to 1 at 180 ms.
    /// </summary>
    private static void AnimateDisplayRakMarkerPress(Border marker)
    {
        marker.BeginAnimation(OpacityProperty, null);
        var pulse = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
        pulse.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            1,
            System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(40))));
        pulse.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            0.55,
            System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
        pulse.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            1,
            System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        });

        marker.BeginAnimation(OpacityProperty, pulse);
    }


    /// <summary>
    /// With `across` the order is level by level, otherwise row by row. Example for 2 levels and 2
    /// rows: across gives (1,1),(1,2),(2,1),(2,2); otherwise (1,1),(2,1),(1,2),(2,2).
    /// </summary>
    private static List<(int Level, int Row)> BuildViewOnlyCellOrder(int levels, int rows, bool across) =>
        across ? Enumerable.Range(1, levels)
            .SelectMany(level => Enumerable.Range(1, rows).Select(row => (level, row)))
            .ToList()
            : Enumerable.Range(1, rows)
                .SelectMany(row => Enumerable.Range(1, levels).Select(level => (level, row)))
                .ToList();

    /// <summary>
    /// A product matches only on an exact level and row inside 1..levels and 1..rows.
    /// </summary>
    private static List<WarehouseRackProductDto> ProductsInCell(
        WarehouseRackDto rack, int level, int row, int levels, int rows) =>
        rack.Products.Where(product =>
                product.SlotLevel == level && product.SlotRow == row &&
                level is >= 1 && row is >= 1 && level <= levels && row <= rows)
            .ToList();

    /// <summary>
    /// This is the exact complement of ProductsInCell: a null, below-1 or out-of-grid level or row
    /// makes a product loose. Each product therefore lands in one cell or in this list.
    /// </summary>
    private static List<WarehouseRackProductDto> LooseProducts(
        WarehouseRackDto rack, int levels, int rows) =>
        rack.Products.Where(product =>
                product.SlotLevel is null or < 1 || product.SlotRow is null or < 1 || product.SlotLevel > levels || product.SlotRow > rows)
            .ToList();

    /// <summary>
    /// Returns the first non-empty cell in the same order BuildViewOnlyCellOrder uses, or (1,1)
    /// when the rack has no placed products. Each check rescans all products, so the cost grows
    /// with cells times products.
    /// </summary>
    private static (int Level, int Row) DefaultViewOnlyCell(
        WarehouseRackDto rack, int levels, int rows, bool across)
    {
        if (across)
        {
            for (var level = 1; level <= levels; level++)
                for (var row = 1; row <= rows; row++)
                    if (ProductsInCell(rack, level, row, levels, rows).Count > 0)
                        return (level, row);
        }
        else
        {
            for (var row = 1; row <= rows; row++)
                for (var level = 1; level <= levels; level++)
                    if (ProductsInCell(rack, level, row, levels, rows).Count > 0)
                        return (level, row);
        }

        return (1, 1);
    }

    private void BuildInspector()
    {
        // View-only mode also starts from a cleared panel before delegating.
        Inspector.Children.Clear();
        if (IsViewOnly)
        {
            BuildViewOnlyInspector();
            return;
        }

        var rack = SelectedRack();
        if (rack != null)
        {
            Inspector.Children.Add(Title((IsHanger(rack) ? "Gantungan " : "Rak ") + rack.Code));
            AddAlignButtons();

            // The name field shows Code when it has text, and falls back to Name otherwise.
            var nameBox = Field("Nama", string.IsNullOrWhiteSpace(rack.Code) ? rack.Name ?? "" : rack.Code);

            // Ukuran rak dalam meter: lebar dan panjang.
            var sizePanel = new Grid();
            sizePanel.ColumnDefinitions.Add(new ColumnDefinition());
            sizePanel.ColumnDefinitions.Add(new ColumnDefinition());
            var w1 = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            var w2 = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(w2, 1);
            var widthBox = FieldIn(w1, "Lebar m", rack.WidthM.ToString("0.##", Inv));
            var depthBox = FieldIn(w2, "Panjang m", rack.DepthM.ToString("0.##", Inv));
            sizePanel.Children.Add(w1);
            sizePanel.Children.Add(w2);
            Inspector.Children.Add(sizePanel);

            var actions = new MapItemActions { view = this, rack = rack };
            var fields = new RackEditFields { name = nameBox, width = widthBox, depth = depthBox, actions = actions };
            // After a colour is saved the inspector is rebuilt so that it reflects the stored
            // rack.
            AddColorSwatches(rack.Color, async color =>
            {
                await fields.SaveColor(color);
                BuildInspector();
            });
            Inspector.Children.Add(ActionButton("Simpan rak", fields.SaveAsync));
            // Since && binds tighter than ||, display racks of any kind and non-hanger building
            // racks get model buttons. Division buttons go only to hangers outside display mode.
            if (_purpose == "display" || _purpose == "building" && !IsHanger(rack))
                AddRackModelButtons(rack);
            else if (IsHanger(rack))
                AddDivisionButtons(rack);
            if (IsHanger(rack))
                Inspector.Children.Add(ActionButton("Putar", actions.RotateRack));

            // A display or building rack without a model gets only a hint here, and no way to add
            // products.
            if ((_purpose == "display" || _purpose == "building") &&
                !IsHanger(rack) &&
                (rack.RackModelId is null or <= 0))
            {
                Inspector.Children.Add(Hint(_purpose == "building"
                    ? "Pilih model rak gudang dulu. Setelah itu baru bisa isi produk ke slot ukuran."
                    : "Pilih model rak dulu. Setelah itu baru bisa isi produk ke slot."));
            }
            else if (UsesCells(rack))
            {
                AddFillRackButton(rack);
            }
            else
            {
                // Racks without cells list their products directly and offer a name or SKU search
                // that adds to them.
                AddRackProducts(rack);
                Inspector.Children.Add(SectionLabel("Tambah produk"));
                Inspector.Children.Add(Hint("Ketik nama atau SKU, lalu klik Cari."));
                var search = Field("Cari produk", "");
                var productSearch = new RackProductSearch { search = search, fields = fields };
                search.KeyDown += productSearch.OnSearchKeyDown;
                Inspector.Children.Add(ActionButton("Cari", productSearch.SearchAsync));
            }
            Inspector.Children.Add(ActionButton("Salin rak", actions.DuplicateRack));
            Inspector.Children.Add(ActionButton("Hapus rak", () => DeleteSelectionAsync()));
            return;
        }

        var shape = SelectedShape();
        if (shape != null)
        {
            Inspector.Children.Add(Title(ShapeTitle(shape.Kind)));
            AddAlignButtons();

            // The kind check ignores case, and the label field is titled differently for zones.
            var isZone = shape.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase);
            var labelBox = Field(isZone ? "Nama zona" : "Tulisan", shape.Label ?? "");
            if (isZone)
                Inspector.Children.Add(Hint("Nama zona tampil di atas area berwarna di denah."));
            var widthBox = Field("Lebar m", shape.WidthM.ToString("0.##", Inv));
            // The "Tinggi m" field is bound to DepthM, which is the shape's second dimension on
            // the plan.
            var depthBox = Field("Tinggi m", shape.DepthM.ToString("0.##", Inv));

            var actions = new MapItemActions { view = this, shape = shape };
            var fields = new ShapeEditFields { label = labelBox, width = widthBox, depth = depthBox, isZone = isZone, actions = actions };
            AddColorSwatches(shape.Color, async color =>
            {
                await fields.SaveColor(color);
                BuildInspector();
            });

            Inspector.Children.Add(ActionButton("Simpan", fields.SaveAsync));
            Inspector.Children.Add(ActionButton("Putar", actions.RotateShape));
            Inspector.Children.Add(ActionButton("Duplikat", actions.DuplicateShape));
            Inspector.Children.Add(ActionButton("Hapus", () => DeleteSelectionAsync()));
            return;
        }

        // With nothing selected, the panel shows only usage hints.
        Inspector.Children.Add(Title("Belum dipilih"));
        Inspector.Children.Add(Hint(
            "Perbesar lantai dari kotak Ukuran lantai di kiri. Isi lebar dan panjang dalam meter, lalu Terapkan ukuran."));
        Inspector.Children.Add(Hint(
            "Gantungan adalah rak baju: rangka hitam, papan putih, dan rel untuk menggantung. Produk dipasang dengan cara yang sama seperti rak."));
        Inspector.Children.Add(Hint(
            "Mewarnai dinding: klik namanya di Daftar bentuk, atau klik dinding di denah, lalu pilih warna."));
        Inspector.Children.Add(Hint(
            "Perkecil dan Perbesar di atas mengubah tampilan. Roda mouse juga bisa. Klik kanan untuk menggeser denah."));
    }
}
