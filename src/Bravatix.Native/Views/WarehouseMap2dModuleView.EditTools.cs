/*
 * Editing support for the 2D warehouse map view. Nested types hold the editable slot boxes, cell
 * marks and the click areas of display racks, and a comparer orders rack codes. Methods rotate
 * racks, supply default shape specs per tool, snap a moved selection to nearby edges and align it
 * to the floor edges. The rest keep a bounded undo stack and build inspector controls. The view's
 * `_busy` and `_undoing` flags are shared by these methods to keep actions from overlapping. Undo
 * entries are async closures: `RememberUndo` pushes them and `UndoAsync` pops the newest.
 */
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Transform = System.Windows.Media.Transform;
using WpfMouse = System.Windows.Input.Mouse;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// One editable slot rectangle for a level/row pair. It keeps its geometry in model coordinates
    /// (`DesignRect`) separate from the WPF elements that draw it. The parameterless constructor
    /// needs an object initializer for the required members; the other constructor sets them all.
    /// </summary>
    private sealed class SlotEditorBox
    {
        public SlotEditorBox()
        {
        }

        /// <summary>
        /// Marks this constructor as assigning `Box`, `Grip` and `Label`, so callers using it need
        /// no object initializer for those required members.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public SlotEditorBox(int level, int row, Rect designRect, FrameworkElement frame, Border rect, TextBlock label, Thumb resizeBR)
        {
            Level = level;
            Row = row;
            DesignRect = designRect;
            Frame = frame;
            Box = rect;
            Grip = resizeBR;
            Label = label;
        }

        public int Level { get; set; }
        public int Row { get; set; }
        public required Border Box { get; init; }
        public required Thumb Grip { get; init; }
        public required TextBlock Label { get; init; }

        /// <summary>Posisi dan ukuran kotak dalam koordinat gambar model.</summary>
        public Rect DesignRect { get; set; }

        /// <summary>Wadah kotak + label + pegangan ukuran di atas gambar.</summary>
        public FrameworkElement Frame { get; init; } = null!;

        /// <summary>
        /// `Rect` and `ResizeBR` are aliases that return the same `Box` and `Grip` instances.
        /// </summary>
        public Border Rect => Box;

        public Thumb ResizeBR => Grip;

        /// <summary>Garis tepi tegas (kotak terpakai) atau redup (tidak menyentuh sel mana pun).</summary>
        public bool Stroke
        {
            // The flag is stored only as the box opacity: it reads true only at full opacity, and
            // false is written as 0.55.
            get => Box.Opacity >= 1;
            set => Box.Opacity = value ? 1 : 0.55;
        }
    }

    /// <summary>Urutan alami kode rak (1.1, 1.2, …, 1.10).</summary>
    private sealed class RackCodeNaturalComparer : IComparer<string?>
    {
        public static readonly RackCodeNaturalComparer Instance = new();

        /// <summary>
        /// Runs of digits are compared by numeric value and other characters case-insensitively;
        /// null is treated as empty. For example, "1.2" vs "1.10" compares 1=1, then '.'='.', then
        /// 2&lt;10, so "1.2" sorts first.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";
            var i = 0;
            var j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    long ni = 0;
                    while (i < x.Length && char.IsDigit(x[i]))
                    {
                        ni = ni * 10 + (x[i] - '0');
                        i++;
                    }

                    long nj = 0;
                    while (j < y.Length && char.IsDigit(y[j]))
                    {
                        nj = nj * 10 + (y[j] - '0');
                        j++;
                    }

                    // Equal values with different digit counts, such as "01" and "1", compare
                    // equal here, and the scan continues.
                    if (ni != nj)
                        return ni.CompareTo(nj);
                }
                else
                {
                    var ca = char.ToUpperInvariant(x[i++]);
                    var cb = char.ToUpperInvariant(y[j++]);
                    if (ca != cb)
                        return ca.CompareTo(cb);
                }
            }

            // When all compared parts match, the longer string sorts after. For example, "01"
            // sorts after "1".
            return x.Length.CompareTo(y.Length);
        }
    }

    /// <summary>
    /// Puts the resize grip 14 px inside the box's bottom-right corner. It reads the box's Canvas
    /// position and size, so it must run again after either one changes.
    /// </summary>
    private static void PlaceSlotGrip(SlotEditorBox item)
    {
        Canvas.SetLeft(item.Grip, Canvas.GetLeft(item.Box) + item.Box.Width - 14);
        Canvas.SetTop(item.Grip, Canvas.GetTop(item.Box) + item.Box.Height - 14);
    }

    private sealed class CellMark
    {
        public int Level { get; init; }
        public int Row { get; init; }
        public int Levels { get; init; }
        public int Rows { get; init; }
        /// <summary>
        /// Defaults to 8 when no size is given.
        /// </summary>
        public double Size { get; init; } = 8;
    }

    /// <summary>Area klik satu slot di rak display.</summary>
    private sealed class DisplayRakHit
    {
        public required Border Host { get; init; }
        public required Border Marker { get; init; }
        public required Border CountBadge { get; init; }
        public required Border HoverOverlay { get; init; }
        public required int Level { get; init; }
        public required int Row { get; init; }
        public bool Selected { get; set; }
    }

    /// <summary>
    /// Static brushes shared by every instance of the view.
    /// </summary>
    private static readonly SolidColorBrush AmberBrush = Freeze(Color.FromRgb(245, 158, 11));
    private static readonly SolidColorBrush TealBrush = Freeze(Color.FromRgb(15, 118, 110));
    private static readonly SolidColorBrush GoldBrush = Freeze(Color.FromRgb(184, 134, 11));

    /// <summary>
    /// Rotates a rack by a quarter turn: width and depth are swapped and the centre is kept, then
    /// the position is clamped into the floor. Example: X=2, width 4, depth 1 gives new width 1 and
    /// newX = 2 + 2 - 0.5 = 3.5. `Math.Max` keeps the clamp range valid when the rack is larger
    /// than the floor.
    /// </summary>
    private async Task RotateRackAsync(WarehouseRackDto rack)
    {
        var map = _data?.Map;
        if (map == null)
            return;

        var newWidth = rack.DepthM;
        var newDepth = rack.WidthM;
        var newX = Math.Clamp(rack.XM + rack.WidthM / 2 - newWidth / 2, 0d, Math.Max(0d, map.WidthM - newWidth));
        var newY = Math.Clamp(rack.YM + rack.DepthM / 2 - newDepth / 2, 0d, Math.Max(0d, map.DepthM - newDepth));
        // Local selection and visuals change only after the server returns. If the call throws,
        // the exception goes to the caller and nothing local is touched.
        var result = await App.Api.MoveWarehouseRackAsync(rack.Id, newX, newY, newWidth, newDepth, CancellationToken.None);
        _selectedRackId = rack.Id;
        MergeGeometry(result);
        SyncSelectionVisual();
        Highlight();
        BuildInspector();
        StatusText.Text = "Gantungan diputar.";
    }

    /// <summary>
    /// Maps a toolbar tool to the shape kind, label, size in metres and colour to create. The
    /// "label" tool creates kind "line", "table" creates a labelled "rect", and any unknown tool
    /// gives a 1.1 × 2 rect.
    /// </summary>
    private static (string Kind, string? Label, double Width, double Depth, string Color) ShapeSpec(string tool) => tool switch
    {
        "wall" => ("wall", null, 4, 0.28, "#111827"),
        "pillar" => ("pillar", null, 0.5, 0.5, "#111827"),
        "stairs" => ("stairs", "TURUN", 1.4, 4.5, "#111827"),
        "door" => ("door", null, 1.1, 0.28, "#0F172A"),
        "zone" => ("zone", null, 6, 4, "#DC2626"),
        "label" => ("line", "Teks", 2.4, 0.7, "#0F172A"),
        "circle" => ("circle", null, 1.4, 1.4, "#2563EB"),
        "triangle" => ("triangle", null, 1.6, 1.6, "#7C3AED"),
        "table" => ("rect", "Meja", 1.6, 0.8, "#92400E"),
        _ => ("rect", null, 1.1, 2, "#111827"),
    };

    /// <summary>
    /// Display title keyed by shape kind rather than by tool, so "rect" (including tables) falls to
    /// the generic title.
    /// </summary>
    private static string ShapeTitle(string kind) => kind switch
    {
        "wall" => "Dinding",
        "stairs" => "Tangga",
        "door" => "Pintu",
        "zone" => "Zona",
        "line" => "Tulisan",
        "pillar" => "Tiang",
        "circle" => "Lingkaran",
        "triangle" => "Segitiga",
        _ => "Bentuk",
    };

    /// <summary>
    /// Pillars always count. A rect counts only when every colour channel is below 56 and its
    /// larger side is at most 0.7 m. An unparsable colour falls back to gray (128 per channel), so
    /// that rect is not a marker. Example: the default rect colour #111827 at 0.5 × 0.5 is a
    /// marker, but the default 1.1 × 2 rect is not.
    /// </summary>
    private static bool IsMarker(WarehouseShapeDto shape)
    {
        if (shape.Kind.Equals("pillar", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!shape.Kind.Equals("rect", StringComparison.OrdinalIgnoreCase))
            return false;

        var color = ParseColor(shape.Color, Colors.Gray);
        return color.R < 56 && color.G < 56 && color.B < 56 && Math.Max(shape.WidthM, shape.DepthM) <= 0.7;
    }

    /// <summary>
    /// Snap candidates on each axis are the floor bounds plus the near edge, far edge and centre of
    /// every other rack and shape. The selected rack and shape are skipped so the selection cannot
    /// snap to itself. Guides are cleared first, so none stay set when nothing is in range.
    /// </summary>
    private void SnapToEdges(ref double x, ref double y, double w, double d, WarehouseMapDto map)
    {
        _guideX = null;
        _guideY = null;
        var xs = new List<double> { 0, map.WidthM };
        var ys = new List<double> { 0, map.DepthM };

        foreach (var rack in _data?.Racks ?? new List<WarehouseRackDto>())
        {
            if (rack.Id == _selectedRackId)
                continue;
            xs.Add(rack.XM);
            xs.Add(rack.XM + rack.WidthM);
            ys.Add(rack.YM);
            ys.Add(rack.YM + rack.DepthM);
            xs.Add(rack.XM + rack.WidthM / 2);
            ys.Add(rack.YM + rack.DepthM / 2);
        }

        foreach (var shape in _data?.Shapes ?? new List<WarehouseShapeDto>())
        {
            if (shape.Id == _selectedShapeId)
                continue;
            xs.Add(shape.XM);
            xs.Add(shape.XM + shape.WidthM);
            xs.Add(shape.XM + shape.WidthM / 2);
            ys.Add(shape.YM);
            ys.Add(shape.YM + shape.DepthM);
            ys.Add(shape.YM + shape.DepthM / 2);
        }

        var left = x;
        var centerX = left + w / 2;
        // Only lines within 0.2 m snap. Each candidate is tested against the left edge, right edge
        // and centre, and only a strictly closer match replaces the current one, so on a tie the
        // earliest match wins. Example: left=3.1, w=2, a rack edge at 5.0: the right edge at 5.1
        // is 0.1 away, so x becomes 3.0 and the guide is 5.0.
        var bestX = 0.2;
        foreach (var gx in xs)
        {
            var dist = Math.Abs(left - gx);
            if (dist < bestX)
            {
                bestX = dist;
                x = gx;
                _guideX = gx;
            }

            dist = Math.Abs(left + w - gx);
            if (dist < bestX)
            {
                bestX = dist;
                // Right-edge and centre snaps are clamped so the object stays on the floor.
                x = Math.Clamp(gx - w, 0d, Math.Max(0d, map.WidthM - w));
                _guideX = gx;
            }

            dist = Math.Abs(centerX - gx);
            if (dist < bestX)
            {
                bestX = dist;
                x = Math.Clamp(gx - w / 2, 0d, Math.Max(0d, map.WidthM - w));
                _guideX = gx;
            }
        }

        var top = y;
        var centerY = top + d / 2;
        // Same threshold and tie rule as on the X axis, applied to top, bottom and centre.
        var bestY = 0.2;
        foreach (var gy in ys)
        {
            var dist = Math.Abs(top - gy);
            if (dist < bestY)
            {
                bestY = dist;
                y = gy;
                _guideY = gy;
            }

            dist = Math.Abs(top + d - gy);
            if (dist < bestY)
            {
                bestY = dist;
                y = Math.Clamp(gy - d, 0d, Math.Max(0d, map.DepthM - d));
                _guideY = gy;
            }

            dist = Math.Abs(centerY - gy);
            if (dist < bestY)
            {
                bestY = dist;
                y = Math.Clamp(gy - d / 2, 0d, Math.Max(0d, map.DepthM - d));
                _guideY = gy;
            }
        }
    }

    /// <summary>
    /// Adds a caption and four edge buttons to the inspector. Errors from a click are shown in the
    /// status bar. The click handler does not set `_busy` itself; `AlignSelectionAsync` returns
    /// early while it is set.
    /// </summary>
    private void AddAlignButtons()
    {
        Inspector.Children.Add(new TextBlock
        {
            Text = "Rapikan ke tepi lantai",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 0, 0, 6)
        });

        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Each iteration deconstructs into new variables, so every click handler captures its own
        // edge.
        foreach (var (edge, caption) in new[] { ("left", "Kiri"), ("right", "Kanan"), ("top", "Atas"), ("bottom", "Bawah") })
        {
            var button = new Button
            {
                Content = caption,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 6, 10, 6)
            };
            button.Click += async (_, _) =>
            {
                try
                {
                    await AlignSelectionAsync(edge);
                }
                catch (Exception ex)
                {
                    StatusText.Text = ex.Message;
                }
            };
            row.Children.Add(button);
        }

        Inspector.Children.Add(row);
    }

    /// <summary>
    /// Each edge changes only one axis. For example, "right" on a 20 m floor with w=3 sets x=17 and
    /// keeps y. It returns without action when there is no map or selection, or while busy.
    /// </summary>
    private async Task AlignSelectionAsync(string edge)
    {
        var map = _data?.Map;
        if (map == null || _busy || !TrySelection(out var x, out var y, out var w, out var d))
            return;

        // The starting geometry is captured before the origin changes; the visual is then synced
        // and the move committed.
        CaptureSelectionStart();
        double newX = edge switch
        {
            "left" => 0d,
            "right" => Math.Max(0d, map.WidthM - w),
            _ => x,
        };
        double newY = edge switch
        {
            "top" => 0d,
            "bottom" => Math.Max(0d, map.DepthM - d),
            _ => y,
        };
        SetSelectionOrigin(newX, newY);
        SyncSelectionVisual();
        await CommitMoveAsync();
        StatusText.Text = "Dirapikan ke tepi lantai.";
    }

    /// <summary>
    /// Skipped during an undo so replaying one does not push new entries. The stack is capped at 25
    /// entries by dropping the oldest.
    /// </summary>
    private void RememberUndo(Func<Task> action)
    {
        if (_undoing)
            return;

        _undo.Add(action);
        if (_undo.Count > 25)
            _undo.RemoveAt(0);
        UndoButton.IsEnabled = true;
    }

    private async void OnUndo(object sender, RoutedEventArgs e)
    {
        await UndoAsync();
    }

    /// <summary>
    /// Runs the newest entry (last in, first out). The entry is removed before it runs, so a
    /// failing undo is dropped rather than retried. `_undoing` and `_busy` are always reset in
    /// `finally`.
    /// </summary>
    private async Task UndoAsync()
    {
        // With entries present but busy or already undoing, it returns silently.
        if (_undo.Count == 0 || _busy || _undoing)
        {
            if (_undo.Count == 0)
                StatusText.Text = "Tidak ada yang bisa dibatalkan.";
            return;
        }

        var action = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        UndoButton.IsEnabled = _undo.Count > 0;
        _undoing = true;
        _busy = true;
        try
        {
            await action();
            StatusText.Text = "Perubahan terakhir dibatalkan.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _undoing = false;
            _busy = false;
        }
    }

    /// <summary>
    /// Deletes the rack when `rackId` is positive, otherwise the shape when `shapeId` is positive.
    /// The local copy is removed in both cases, even when neither id is positive.
    /// </summary>
    private async Task UndoCreateAsync(long rackId, long shapeId)
    {
        if (rackId > 0)
            await App.Api.DeleteWarehouseRackAsync(rackId, CancellationToken.None);
        else if (shapeId > 0)
            await App.Api.DeleteWarehouseShapeAsync(shapeId, CancellationToken.None);
        RemoveSelectionLocal(rackId, shapeId);
    }

    /// <summary>
    /// Builds a full-width inspector button. Clicks are ignored while `_busy` is set; the action
    /// runs with `_busy` set, and errors are shown in the status bar.
    /// </summary>
    private Button ActionButton(string text, Func<Task> action)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10, 7, 10, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        button.Click += async (_, _) =>
        {
            if (_busy)
                return;
            _busy = true;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
            finally
            {
                _busy = false;
            }
        };
        return button;
    }

    private static TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        Margin = new Thickness(0, 12, 0, 6)
    };

    private static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        Margin = new Thickness(0, 0, 0, 10),
        TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8)
    };

    private TextBox Field(string label, string value) => FieldIn(Inspector, label, value);

    /// <summary>
    /// Appends a caption and then a text box to the given panel, and returns the box so the caller
    /// can read its text later.
    /// </summary>
    private static TextBox FieldIn(Panel parent, string label, string value)
    {
        parent.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 2, 0, 2)
        });
        var box = new TextBox
        {
            Text = value,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 8)
        };
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// A comma is turned into a dot before parsing with `Inv`, so "1,5" gives 1.5. "1.234,5"
    /// becomes "1.234.5", which fails and returns the fallback, as does empty text.
    /// </summary>
    private static double ParseNum(string text, double fallback) =>
        double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, Inv, out var value)
            ? value
            : fallback;

    /// <summary>
    /// Rounds to two decimals with the default `Math.Round` mode, which rounds midpoints to the
    /// even digit.
    /// </summary>
    private static double Round(double n) => Math.Round(n, 2);

    /// <summary>
    /// Null or blank text, or text that `ColorConverter` rejects, returns the fallback instead of
    /// throwing.
    /// </summary>
    private static Color ParseColor(string? hex, Color fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(hex) ? fallback : (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return fallback;
        }
    }
}
