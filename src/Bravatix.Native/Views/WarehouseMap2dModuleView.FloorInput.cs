/*
 * Draws floor shapes and rack cell captions onto canvases, and turns mouse and keyboard input into
 * panning, zooming, selecting, moving, resizing and nudging of racks and shapes. A drag follows a
 * fixed order: the left press records the item's starting geometry and sets _moving or _resizing,
 * each mouse move writes new values straight into the selected DTO and re-lays its host canvas,
 * and the left release clears the flag and calls CommitMoveAsync only if _moved was set. The
 * selection helpers check the selected rack before the selected shape.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using CanvasShape = System.Windows.Shapes.Shape;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// Builds one child Canvas per shape, registers it in _shapeHost (and its body in _shapeBox),
    /// then sizes it. A line with a non-blank label gets only the label and no body shape.
    /// </summary>
    private void DrawShape(WarehouseShapeDto shape)
    {
        var color = ParseColor(shape.Color, Color.FromRgb(100, 115, 139));
        var host = new Canvas();
        var lineWithLabel = shape.Kind.Equals("line", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(shape.Label);
        Shape? drawn = null;
        if (!lineWithLabel)
        {
            // Near-black means every channel is below 56.
            bool blackOutline = color.R < 56 && color.G < 56 && color.B < 56;
            double small = Math.Min(shape.WidthM, shape.DepthM);
            double large = Math.Max(shape.WidthM, shape.DepthM);
            bool lowDetail = !blackOutline || small <= 0.36 || large <= 0.7;
            bool zone = shape.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase);
            // Zones always get 0.22. Other kinds get 0.35 only when the color is near-black and
            // the shape is larger than 0.36 m on its short side and 0.7 m on its long side;
            // otherwise 0.92. For example, a black 1×2 m shape gets 0.35, a black 0.3×2 m shape
            // gets 0.92, and a red 2×2 m shape gets 0.92.
            double opacity = zone ? 0.22 : !blackOutline || lowDetail ? 0.92 : 0.35;
            var fill = new SolidColorBrush(color) { Opacity = opacity };
            var stroke = new SolidColorBrush(color);
            if (shape.Kind.Equals("circle", StringComparison.OrdinalIgnoreCase))
                drawn = new Ellipse { Fill = fill, Stroke = stroke };
            else if (shape.Kind.Equals("triangle", StringComparison.OrdinalIgnoreCase))
                drawn = new Polygon { Fill = fill, Stroke = stroke, Tag = "triangle" };
            else
            {
                var rectangle = new Rectangle { Fill = fill, Stroke = stroke };
                // Zones get a thicker dashed outline on top of their faint fill.
                if (zone)
                {
                    rectangle.StrokeThickness = 2;
                    rectangle.StrokeDashArray = new DoubleCollection { 4, 2 };
                }

                drawn = rectangle;
            }

            host.Children.Add(drawn);
            // Seven tread lines are tagged 1 to 7 but left without coordinates. LayoutStairs
            // places them once the host has its size.
            if (shape.Kind.Equals("stairs", StringComparison.OrdinalIgnoreCase))
            {
                var tread = new SolidColorBrush(color);
                for (var i = 1; i < 8; i++)
                {
                    host.Children.Add(new Line
                    {
                        Stroke = tread,
                        StrokeThickness = 1,
                        Tag = i,
                    });
                }
            }
        }

        // Zones never get a label here, even when they have one.
        if (!shape.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(shape.Label))
        {
            PlaceLabel(host, shape.Label, new SolidColorBrush(color), 13);
        }

        FloorCanvas.Children.Add(host);
        _shapeHost[shape.Id] = host;
        // Labelled lines have no body, so they have no _shapeBox entry.
        if (drawn is not null) _shapeBox[shape.Id] = drawn;
        LayoutHost(host, shape.XM, shape.YM, shape.WidthM, shape.DepthM);
        // This must run after LayoutHost, because LayoutStairs reads host.Width and host.Height.
        LayoutStairs(host);
    }

    private void ClearZoneTitles()
    {
        foreach (var title in _zoneTitle.Values)
            FloorCanvas.Children.Remove(title);
        _zoneTitle.Clear();
    }

    private void UpsertZoneTitle(WarehouseShapeDto shape)
    {
        // Only drops the title registered for this id, using the shape's Id alone.
        RemoveZoneTitle(shape.Id);
    }

    private void RemoveZoneTitle(long shapeId)
    {
        // An id with no title is a no-op.
        if (!_zoneTitle.TryGetValue(shapeId, out var title)) return;
        FloorCanvas.Children.Remove(title);
        _zoneTitle.Remove(shapeId);
    }

    /// <summary>
    /// Returns the first "Zona n" for n from 1 to 999 that no zone uses, ignoring case and
    /// surrounding spaces. With zones labelled " zona 1" and "Zona 3" it returns "Zona 2". When all
    /// 999 are taken it returns "Zona baru". With no data the set is empty and the result is "Zona
    /// 1".
    /// </summary>
    private string NextZoneLabel()
    {
        var taken = (_data?.Shapes ?? [])
            .Where(s => s.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase))
            .Select(s => (s.Label ?? "").Trim())
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var n = 1; n <= 999; n++)
        {
            var candidate = $"Zona {n}";
            if (!taken.Contains(candidate)) return candidate;
        }
        return "Zona baru";
    }

    /// <summary>
    /// Only Line children with an int Tag are moved. A tread with level k sits at k/8 of the host
    /// height, so on an 80 px host, level 3 lands at y 30. Lines are inset 3 px on each side, and
    /// X2 is at least 4 so a very narrow host still shows a short tread.
    /// </summary>
    private static void LayoutStairs(Canvas host)
    {
        foreach (var child in host.Children)
        {
            if (child is not Line line || line.Tag is not int level) continue;
            var y = host.Height * level / 8.0;
            line.X1 = 3;
            line.X2 = Math.Max(4, host.Width - 3);
            line.Y1 = y;
            line.Y2 = y;
        }
    }

    private void UpdateHandle()
    {
        // The overlay is rebuilt from scratch on each call. With nothing selected it stays empty,
        // which also hides the guides.
        OverlayCanvas.Children.Clear();
        if (!TrySelection(out var x, out var y, out var w, out var d)) return;
        var map = _data?.Map;
        // Vertical guide at world x _guideX, spanning the full map depth. It is hit-test invisible
        // so it never intercepts clicks.
        if (_guideX is { } gx && map is not null) 
        {
            var guideA = ToScreen(gx, 0);
            var guideB = ToScreen(gx, map.DepthM);
            OverlayCanvas.Children.Add(new Line
            {
                X1 = guideA.X,
                Y1 = guideA.Y,
                X2 = guideB.X,
                Y2 = guideB.Y,
                Stroke = TealBrush,
                StrokeThickness = 1.5,
                IsHitTestVisible = false,
            });
        }
        if (_guideY is { } gy && map is not null) 
        {
            var guideA = ToScreen(0, gy);
            var guideB = ToScreen(map.WidthM, gy);
            OverlayCanvas.Children.Add(new Line
            {
                X1 = guideA.X,
                Y1 = guideA.Y,
                X2 = guideB.X,
                Y2 = guideB.Y,
                Stroke = TealBrush,
                StrokeThickness = 1.5,
                IsHitTestVisible = false,
            });
        }

        // The 12×12 resize handle is centred, by the 6 px offsets, on the selection's bottom-right
        // corner. HitHandle tests the same point.
        var p = ToScreen(x + w, y + d);
        var dot = new Rectangle
        {
            Width = 12,
            Height = 12,
            Fill = AmberBrush,
            Stroke = Brushes.White,
            StrokeThickness = 1,
        };
        Canvas.SetLeft(dot, p.X - 6);
        Canvas.SetTop(dot, p.Y - 6);
        OverlayCanvas.Children.Add(dot);
    }

    private static void PlaceCellLabels(Canvas host, WarehouseRackDto rack)
    {
        // Captions are added only when the rack's grid has more than one cell.
        var levels = RackTiers(rack);
        var rows = RackRows(rack);
        if (levels * rows <= 1) return;
        // A null level or row becomes 0, so the range check below drops such products.
        var cells = rack.Products
            .GroupBy(p => (p.SlotLevel ?? 0, p.SlotRow ?? 0));
        foreach (var cell in cells)
        {
            var level = cell.Key.Item1;
            var row = cell.Key.Item2;
            if (level < 1 || level > levels || row < 1 || row > rows) continue;
            // Each caption is the SKU, or the name when the SKU is blank, cut to 14 characters. A
            // cell with several captions shows "{count} produk" instead.
            var items = cell
                .Select(product => string.IsNullOrWhiteSpace(product.Sku)
                    ? product.Name.Trim()
                    : product.Sku.Trim())
                .Where(caption => caption.Length > 0)
                .Select(caption => caption.Length > 14 ? caption[..14] : caption)
                .ToList();
            if (items.Count == 0) continue;
            host.Children.Add(new TextBlock
            {
                Text = items.Count == 1 ? items[0] : $"{items.Count} produk",
                FontWeight = FontWeights.SemiBold,
                Foreground = InkBrush,
                IsHitTestVisible = false,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
                Tag = new CellMark { Level = level, Row = row, Levels = levels, Rows = rows },
            });
        }
    }

    /// <summary>
    /// Places one caption inside its cell. inv scales the font and margins, and sizes are divided
    /// by it before the roominess test. When the host is at least as wide as it is tall, rows run
    /// across and levels run down; otherwise the axes swap. For a 120×40 host with Rows 3 and
    /// Levels 2 at inv 1, a cell is 40×20, and Level 2, Row 3 starts at left 80, top 20. Cells
    /// smaller than 28×14 hide their caption.
    /// </summary>
    private static void PositionCellLabel(TextBlock text, Canvas host, CellMark cell, double inv)
    {
        text.FontSize = cell.Size * inv;
        var cols = host.Width >= host.Height;
        // Math.Max(1, …) keeps a zero count from dividing by zero.
        var cellW = cols ? host.Width / Math.Max(1, cell.Rows) : host.Width / Math.Max(1, cell.Levels);
        var cellH = cols ? host.Height / Math.Max(1, cell.Levels) : host.Height / Math.Max(1, cell.Rows);
        var left = cols ? (cell.Row - 1) * cellW : (cell.Level - 1) * cellW;
        var top = cols ? (cell.Level - 1) * cellH : (cell.Row - 1) * cellH;
        var roomy = cellW / inv >= 28 && cellH / inv >= 14;
        text.Visibility = roomy ? Visibility.Visible : Visibility.Collapsed;
        if (!roomy) return;
        text.Width = Math.Max(4, cellW - 4 * inv);
        Canvas.SetLeft(text, left + 2 * inv);
        // Measuring first gives the DesiredSize that the vertical centring below needs.
        text.Measure(new Size(text.Width, cellH));
        Canvas.SetTop(text, top + Math.Max(0, (cellH - text.DesiredSize.Height) / 2));
    }

    private static void PlaceLabel(Canvas host, string text, Brush brush, double size)
    {
        host.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = brush,
            IsHitTestVisible = false,
            Tag = size,
        });
    }

    /// <summary>
    /// Zooms around the cursor. The world point under the cursor is taken before the scale changes,
    /// then the origin is solved so that point stays put: origin = cursor − world·Px·scale. For
    /// example, if the cursor is at x 400 over world x 10 and Px·scale becomes 50, the new origin X
    /// is −100. Each notch multiplies or divides the scale by 1.12, within 0.2 to 8.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var at = e.GetPosition(FloorHost);
        var world = ToWorld(at);
        _scale = Math.Clamp(_scale * (e.Delta > 0 ? 1.12 : 1 / 1.12), 0.2, 8.0);
        _originX = at.X - world.X * Px * _scale;
        _originY = at.Y - world.Y * Px * _scale;
        _fitted = true;
        ApplyView();
        e.Handled = true;
    }

    private void OnRightDown(object sender, MouseButtonEventArgs e)
    {
        _panning = true;
        _lastScreen = e.GetPosition(FloorHost);
        // Capturing keeps move events coming while the pointer leaves FloorHost mid-pan.
        FloorHost.CaptureMouse();
    }

    private void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        _panning = false;
        FloorHost.ReleaseMouseCapture();
    }

    /// <summary>
    /// Handles the left press in priority order: grab the resize handle, place with the active
    /// tool, hit-test to select, defer for view-only mode, and finally start a move.
    /// </summary>
    private void OnLeftDown(object sender, MouseButtonEventArgs e)
    {
        FloorHost.Focus();
        if (_busy || _data?.Map == null) return;
        var pos = e.GetPosition(FloorHost);
        var world = ToWorld(pos);

        // HitHandle is false with no selection, so resizing always has a target.
        if (!IsViewOnly && HitHandle(pos))
        {
            _resizing = true;
            _moved = false;
            _lastScreen = pos;
            CaptureSelectionStart();
            FloorHost.CaptureMouse();
            return;
        }

        if (_tool != "select" && _data.CanEdit)
        {
            // Placement is started without awaiting it, so the handler returns at once.
            _ = PlaceAsync(world.X, world.Y);
            return;
        }

        var rack = HitRack(world.X, world.Y);
        // A rack under the cursor wins over any shape beneath it.
        var shape = rack is null ? HitShape(world.X, world.Y) : null;
        _selectedRackId = rack?.Id ?? 0;
        _selectedShapeId = shape?.Id ?? 0;
        FillRackList();
        BuildInspector();
        Highlight();

        if (IsViewOnly)
        {
            // Records the hit rack id (0 for none) and returns before any drag state is set.
            _pendingViewOnlyRackId = rack?.Id ?? 0;
            _moved = false;
            return;
        }

        if ((rack != null || shape != null) && _data.CanEdit)
        {
            _moving = true;
            _moved = false;
            _lastScreen = pos;
            CaptureSelectionStart();
            // The grab offset from the item's origin keeps the item from jumping to the cursor
            // when the drag starts.
            var grab = ToWorld(pos);
            _grabX = grab.X - _startX;
            _grabY = grab.Y - _startY;
            FloorHost.CaptureMouse();
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(FloorHost);
        // Panning shifts the origin by the screen-pixel delta since the last event.
        if (_panning)
        {
            _originX += pos.X - _lastScreen.X;
            _originY += pos.Y - _lastScreen.Y;
            _lastScreen = pos;
            _fitted = true;
            ApplyView();
            return;
        }
        if (!_moving && !_resizing) return;
        var world = ToWorld(pos);
        if (!TrySelection(out _, out _, out var w, out var d)) return;
        // _data is non-null here, because _moving and _resizing are set only after OnLeftDown
        // checked its Map.
        var map = _data!.Map;
        if (_moving)
        {
            // The upper bounds keep the whole item inside the map. Math.Max(0, …) keeps each bound
            // non-negative when the item is larger than the map.
            var nx = Math.Clamp(world.X - _grabX, 0, Math.Max(0, map.WidthM - w));
            var ny = Math.Clamp(world.Y - _grabY, 0, Math.Max(0, map.DepthM - d));
            SnapToEdges(ref nx, ref ny, w, d, map);
            SetSelectionOrigin(nx, ny);
        }
        else
        {
            // Resizing keeps the start origin and stretches to the cursor. Racks have a minimum of
            // 0.4×0.3 m and shapes 0.08 m; the maximum reaches the map edge.
            var minW = _selectedRackId > 0 ? 0.4 : 0.08;
            var minD = _selectedRackId > 0 ? 0.3 : 0.08;
            var nw = Math.Clamp(world.X - _startX, minW, map.WidthM - _startX);
            var nd = Math.Clamp(world.Y - _startY, minD, map.DepthM - _startY);
            SetSelectionSize(nw, nd);
        }
        // Marks the drag as having changed values, so the release commits them.
        _moved = true;
        SyncSelectionVisual();
    }

    /// <summary>
    /// Re-lays the selected item's host from the values now in its DTO, then refreshes any zone
    /// title and the handle overlay.
    /// </summary>
    private void SyncSelectionVisual()
    {
        if (!TrySelection(out var x, out var y, out var w, out var d)) return;
        Canvas? host = null;
        if (_selectedRackId > 0)
            _rackHost.TryGetValue(_selectedRackId, out host);
        else if (_selectedShapeId > 0)
            _shapeHost.TryGetValue(_selectedShapeId, out host);
        if (host is null) return;
        LayoutHost(host, x, y, w, d);
        LayoutStairs(host);
        if (_selectedShapeId > 0)
        {
            var shape = SelectedShape();
            if (shape is { Kind: var zk } && zk.Equals("zone", StringComparison.OrdinalIgnoreCase))
            {
                // A copy carrying the live geometry is passed on, so the stored shape is not
                // touched here.
                var tmp = new WarehouseShapeDto
                {
                    Id = shape.Id,
                    Kind = shape.Kind,
                    Label = shape.Label,
                    Color = shape.Color,
                    XM = x,
                    YM = y,
                    WidthM = w,
                    DepthM = d,
                };
                UpsertZoneTitle(tmp);
            }
        }
        UpdateHandle();
    }

    /// <summary>
    /// A release ends at most one of pan, move or resize. Values are committed only when something
    /// actually moved.
    /// </summary>
    private async void OnLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (_panning)
        {
            _panning = false;
            FloorHost.ReleaseMouseCapture();
            return;
        }
        if (IsViewOnly && !_moving && !_resizing)
        {
            EndFloorDrag();
            return;
        }
        if (_moving)
        {
            _moving = false;
            FloorHost.ReleaseMouseCapture();
            if (_moved)
                await CommitMoveAsync();
            else if (IsViewOnly && _pendingViewOnlyRackId > 0)
                await OpenViewOnlyRackAsync(_pendingViewOnlyRackId);
            return;
        }
        if (!_resizing) return;
        _resizing = false;
        FloorHost.ReleaseMouseCapture();
        if (_moved)
            await CommitMoveAsync();
    }

    /// <summary>
    /// Ctrl+Z undoes and Delete removes the selection. The arrow keys nudge it by 0.1 m, or 0.5 m
    /// with Shift, clamped inside the map, and each nudge is committed at once.
    /// </summary>
    private async void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (_data?.CanEdit != true || _busy) return;
        if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            await UndoAsync();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete)
        {
            await DeleteSelectionAsync();
            e.Handled = true;
            return;
        }
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.5 : 0.1;
        double dx = e.Key switch { Key.Left => -step, Key.Right => step, _ => 0 };
        double dy = e.Key switch { Key.Up => -step, Key.Down => step, _ => 0 };
        if (dx == 0 && dy == 0) return;
        if (!TrySelection(out var x, out var y, out var w, out var d)) return;
        var map = _data.Map;
        // The pre-nudge geometry is recorded before the DTO changes.
        CaptureSelectionStart();
        SetSelectionOrigin(
            Math.Clamp(x + dx, 0, Math.Max(0, map.WidthM - w)),
            Math.Clamp(y + dy, 0, Math.Max(0, map.DepthM - d)));
        SyncSelectionVisual();
        await CommitMoveAsync();
        e.Handled = true;
    }

    /// <summary>
    /// With nothing selected, the previous start values are left unchanged.
    /// </summary>
    private void CaptureSelectionStart()
    {
        if (SelectedRack() is { } r)
        {
            _startX = r.XM;
            _startY = r.YM;
            _startW = r.WidthM;
            _startD = r.DepthM;
        }
        else if (SelectedShape() is { } s)
        {
            _startX = s.XM;
            _startY = s.YM;
            _startW = s.WidthM;
            _startD = s.DepthM;
        }
    }

    /// <summary>
    /// Reads the selection's geometry, rack first. It returns false and zeros when neither a rack
    /// nor a shape is selected.
    /// </summary>
    private bool TrySelection(out double x, out double y, out double w, out double d)
    {
        if (SelectedRack() is { } r)
        {
            x = r.XM; y = r.YM; w = r.WidthM; d = r.DepthM;
            return true;
        }
        if (SelectedShape() is { } s)
        {
            x = s.XM; y = s.YM; w = s.WidthM; d = s.DepthM;
            return true;
        }
        x = y = w = d = 0;
        return false;
    }

    /// <summary>
    /// Writes straight into the DTO. Nothing is persisted until CommitMoveAsync runs.
    /// </summary>
    private void SetSelectionOrigin(double x, double y)
    {
        if (SelectedRack() is { } r)
        {
            r.XM = x;
            r.YM = y;
        }
        else if (SelectedShape() is { } s)
        {
            s.XM = x;
            s.YM = y;
        }
    }

    private void SetSelectionSize(double w, double d)
    {
        if (SelectedRack() is { } r)
        {
            r.WidthM = w;
            r.DepthM = d;
        }
        else if (SelectedShape() is { } s)
        {
            s.WidthM = w;
            s.DepthM = d;
        }
    }

    /// <summary>
    /// The 10 px tolerance is in screen pixels, so the grab area is the same at any zoom.
    /// </summary>
    private bool HitHandle(Point pos)
    {
        if (!TrySelection(out var x, out var y, out var w, out var d)) return false;
        var h = ToScreen(x + w, y + d);
        return Math.Abs(pos.X - h.X) <= 10 && Math.Abs(pos.Y - h.Y) <= 10;
    }

    /// <summary>
    /// Bounds are inclusive, and the last matching rack in the list wins.
    /// </summary>
    private WarehouseRackDto? HitRack(double x, double y) =>
        (_data?.Racks ?? []).LastOrDefault(r =>
            x >= r.XM && x <= r.XM + r.WidthM && y >= r.YM && y <= r.YM + r.DepthM);

    private WarehouseShapeDto? HitShape(double x, double y) =>
        (_data?.Shapes ?? []).LastOrDefault(s =>
            x >= s.XM && x <= s.XM + s.WidthM && y >= s.YM && y <= s.YM + s.DepthM);

    /// <summary>
    /// Returns null when there is no data or no rack has the selected id.
    /// </summary>
    private WarehouseRackDto? SelectedRack() =>
        _data?.Racks.FirstOrDefault(r => r.Id == _selectedRackId);

    private WarehouseShapeDto? SelectedShape() =>
        _data?.Shapes.FirstOrDefault(s => s.Id == _selectedShapeId);

}
