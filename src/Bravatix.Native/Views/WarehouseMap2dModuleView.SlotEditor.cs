/*
 * Lets the user place and size slot boxes over a rack model image, working in the image's design
 * units rather than screen pixels. ShowModelBoxSettingsDialogAsync builds a modal window whose
 * stage canvas has the design size and is scaled by a Viewbox. It seeds one box per cell from
 * GetDisplayRakHitCells, wires add, delete and selection, and routes each box's mouse and resize
 * events to its own handler object. SyncCoordText copies a box's canvas position back into its
 * DesignRect and label. ClampSlotToDesign fits a box inside the design and finds the cell under
 * its centre, and CollectEditorBoxes renumbers boxes by position into model cells.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    /// <summary>Satu sel grid tingkat × baris pada gambar model (untuk mencocokkan kotak hasil edit).</summary>
    private sealed class EditableSlot
    {
        /// <summary>
        /// Level and row of one grid cell, plus its rectangle in design units;
        /// BoxTouchesAnyEditedCell tests this rectangle against a box's DesignRect.
        /// </summary>
        public int SlotLevel { get; init; }
        public int SlotRow { get; init; }
        public Rect Rect { get; init; }
    }

    /// <summary>
    /// Builds a w×h canvas frame holding a bordered box, a "T{level}-B{row}" label and a 16-unit
    /// resize thumb, then places it through ApplySlotGeometryToFrame with the label pinned to the
    /// box's own corner. The position is clamped into designW×designH: with designW 1024, w 100 and
    /// x 1000, the frame lands at left 924.
    /// </summary>
    private static (Border Rect, TextBlock Label, Thumb ResizeBr, Canvas Frame) BuildSlotGeometry(
        double x,
        double y,
        double w,
        double h,
        int level,
        int row,
        SlotEditorBox? box,
        bool highlightHoverOnLabel,
        double designW,
        double designH)
    {
        var frame = new Canvas { Width = w, Height = h };
        var rect = new Border
        {
            Width = w,
            Height = h,
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderThickness = new Thickness(1.5),
            Cursor = Cursors.SizeAll,
        };
        var label = new TextBlock
        {
            Text = $"T{level}-B{row}",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(200, 15, 23, 42)),
            Padding = new Thickness(6, 2, 6, 2),
            Cursor = Cursors.SizeAll,
        };
        // Hovering the label, not the box, swaps the box border to the highlight colour; leaving
        // restores the same default colour the box was built with.
        if (highlightHoverOnLabel)
        {
            label.MouseEnter += (_, _) => rect.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            label.MouseLeave += (_, _) => rect.BorderBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42));
        }
        var resize = new Thumb
        {
            Width = 16,
            Height = 16,
            Cursor = Cursors.SizeNWSE,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderThickness = new Thickness(1.5),
            Template = CreateSlotResizeThumbTemplate(),
        };
        // Children are added in this order so the label and thumb draw over the box and stay
        // reachable by the mouse.
        frame.Children.Add(rect);
        frame.Children.Add(label);
        frame.Children.Add(resize);
        // Passing x and y both as the label anchor and as the designRect origin makes the label
        // offset 0 + 4, so it sits 4 units inside the frame's top-left corner.
        ApplySlotGeometryToFrame(frame, x, y, w, h, label, x, y, new Rect(x, y, w, h), designW, designH);
        return (rect, label, resize, frame);
    }

    /// <summary>Pasang posisi/ukuran kotak (koordinat desain) ke wadahnya di kanvas.</summary>
    private static void ApplySlotGeometryToFrame(
        FrameworkElement frame,
        double x,
        double y,
        double w,
        double h,
        TextBlock label,
        double labelX,
        double labelY,
        Rect designRect,
        double designW,
        double designH)
    {
        // The upper bound is floored at 0 because Math.Clamp throws when max is below min, so a
        // box wider than the design is pinned at 0 instead. With designW 1024 and w 200, x -30
        // becomes 0 and x 900 becomes 824.
        Canvas.SetLeft(frame, Math.Clamp(x, 0, Math.Max(0, designW - w)));
        Canvas.SetTop(frame, Math.Clamp(y, 0, Math.Max(0, designH - h)));
        frame.Width = w;
        frame.Height = h;
        // A frame that is not a Canvas gets only its own size and position; the label is not
        // placed for it.
        if (frame is not Canvas canvas)
            return;
        // The Border is stretched to fill the frame at its origin and the Thumb moves to the
        // bottom-right corner; the TextBlock label matches neither case and is placed after the
        // loop.
        foreach (var child in canvas.Children.OfType<FrameworkElement>())
        {
            switch (child)
            {
                case Border border:
                    border.Width = w;
                    border.Height = h;
                    Canvas.SetLeft(border, 0);
                    Canvas.SetTop(border, 0);
                    break;
                case Thumb thumb:
                    // For w 120 and a 16-wide thumb the left edge is 104, so the thumb's corner
                    // meets the frame's; Math.Max keeps it from going negative when the frame is
                    // smaller than the thumb.
                    Canvas.SetLeft(thumb, Math.Max(0, w - thumb.Width));
                    Canvas.SetTop(thumb, Math.Max(0, h - thumb.Height));
                    break;
            }
        }
        // Label menempel di pojok kiri atas kotak (labelX/labelY = pojok kotak).
        Canvas.SetLeft(label, Math.Max(0, labelX - designRect.X) + 4);
        // The offset is the anchor minus the designRect origin, floored at 0, plus a 4-unit inset.
        Canvas.SetTop(label, Math.Max(0, labelY - designRect.Y) + 4);
    }

    /// <summary>
    /// Restores the short level-row text and sets a tooltip, dropping the coordinates and size that
    /// SyncCoordText appends to the same label.
    /// </summary>
    private static void RefreshSlotSelectLabels(SlotEditorBox box)
    {
        box.Label.Text = $"T{box.Level}-B{box.Row}";
        box.Label.ToolTip = $"Tingkat {box.Level}, baris {box.Row}";
    }

    /// <summary>
    /// Kotak hasil edit jadi sel model. Nomor tingkat/baris diambil dari urutan posisi:
    /// atas ke bawah = tingkat tertinggi ke 1, kiri ke kanan = baris 1 dst.
    /// </summary>
    private static List<WarehouseRackModelSlotCellDto> CollectEditorBoxes(List<SlotEditorBox> boxes, int levels, int rows)
    {
        // Boxes are sorted by rounded vertical centre and cut into groups of `rows` boxes. Each
        // group is taken as one tier and sorted left to right, so a box whose centre sits out of
        // line with its tier is counted in a neighbouring tier.
        var ordered = boxes
            .OrderBy(b => Math.Round(b.DesignRect.Y + b.DesignRect.Height / 2))
            .Chunk(Math.Max(1, rows))
            .SelectMany(tier => tier.OrderBy(b => b.DesignRect.X))
            .ToList();
        var cells = new List<WarehouseRackModelSlotCellDto>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var box = ordered[i];
            // Index i gives tier i / rows counted from the top, so the top tier gets the highest
            // level. With levels 3 and rows 2, six boxes get levels 3,3,2,2,1,1 and rows
            // 1,2,1,2,1,2. Boxes beyond levels×rows all fall to level 1 through Math.Max, so their
            // level-row pairs repeat. With fewer boxes, the lowest levels are left out.
            box.Level = Math.Max(1, levels - i / Math.Max(1, rows));
            box.Row = i % Math.Max(1, rows) + 1;
            // Level and Row are written back into each box and its label, so the editor shows the
            // new numbering as well as returning the cells.
            RefreshSlotSelectLabels(box);
            var r = box.DesignRect;
            // Coordinates are rounded to two decimals for the stored cell.
            cells.Add(new WarehouseRackModelSlotCellDto
            {
                Level = box.Level,
                Row = box.Row,
                X = Math.Round(r.X, 2),
                Y = Math.Round(r.Y, 2),
                W = Math.Round(r.Width, 2),
                H = Math.Round(r.Height, 2),
            });
        }
        return cells;
    }

    /// <summary>
    /// True when some grid slot whose level and row match an edited cell overlaps the box's
    /// DesignRect; an empty slot list or edited list gives false.
    /// </summary>
    private static bool BoxTouchesAnyEditedCell(
        SlotEditorBox box,
        List<EditableSlot> slots,
        List<WarehouseRackModelSlotCellDto> edited) =>
        slots.Any(slot =>
            edited.Any(c => c.Level == slot.SlotLevel && c.Row == slot.SlotRow)
            && slot.Rect.IntersectsWith(box.DesignRect));

    /// <summary>Jaga kotak tetap di dalam gambar dan cari sel grid di bawah titik tengahnya.</summary>
    private static (Rect Rect, int Level, int Row) ClampSlotToDesign(Rect rect, int levels, int rows, double designW, double designH)
    {
        // Width and height are capped at the design size first, so the clamp bounds below are
        // never negative.
        var w = Math.Min(rect.Width, designW);
        var h = Math.Min(rect.Height, designH);
        var x = Math.Clamp(rect.X, 0, Math.Max(0, designW - w));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, designH - h));
        var cx = x + w / 2;
        var cy = y + h / 2;
        // Each row is designW / rows wide, counted from 1 at the left; each level is designH /
        // levels tall, counted down from levels at the top. In a 1024×932 design with 2 rows and 5
        // levels, a centre at (512, 466) gives row 512 / 512 + 1 = 2 and level 5 - (int)(466 /
        // 186.4) = 3. The clamps catch a centre lying exactly on the right or bottom edge.
        var row = Math.Clamp((int)(cx / (designW / Math.Max(1, rows))) + 1, 1, Math.Max(1, rows));
        var level = Math.Clamp(levels - (int)(cy / (designH / Math.Max(1, levels))), 1, Math.Max(1, levels));
        return (new Rect(x, y, w, h), level, row);
    }

    /// <summary>
    /// Reads the box's canvas position, so Canvas.SetLeft and SetTop must already be set, as AddBox
    /// does first. DesignRect is rebuilt from that position and the Border's size, and that is what
    /// CollectEditorBoxes and BoxTouchesAnyEditedCell read.
    /// </summary>
    private static void SyncCoordText(SlotEditorBox item)
    {
        var x = Canvas.GetLeft(item.Box);
        var y = Canvas.GetTop(item.Box);
        item.DesignRect = new Rect(x, y, item.Box.Width, item.Box.Height);
        // Values are rounded to whole units, for example "T3-B2  412,386  200×160";
        // RefreshSlotSelectLabels later swaps this for the short form.
        item.Label.Text = $"T{item.Level}-B{item.Row}  {x:0},{y:0}  {item.Box.Width:0}×{item.Box.Height:0}";
        Canvas.SetLeft(item.Label, x + 4);
        Canvas.SetTop(item.Label, y + 4);
        PlaceSlotGrip(item);
    }

    /// <summary>
    /// "Setting kotak" model rak: geser/ubah ukuran kotak hijau di atas gambar model,
    /// lalu simpan ke model (tingkat/baris mengikuti kotak).
    /// </summary>
    private async Task ShowModelBoxSettingsDialogAsync(Window owner, WarehouseRackModelDto model, string? localImagePath = null)
    {
        // Levels and rows are clamped to 1–10 before they drive the cell lookup and
        // ClampSlotToDesign.
        var levels = Math.Clamp(model.Levels, 1, 10);
        var rows = Math.Clamp(model.RowCount, 1, 10);
        // The design size comes from model.Slots when positive. Otherwise the width is 1024, and
        // the height is 1024 for a 5-level, 2-row model and 932 for any other.
        var editor = new SlotEditBootstrap
        {
            owf = this,
            model = model,
            localImagePath = localImagePath,
            designW = model.Slots is { DesignW: > 0 } ? model.Slots.DesignW : 1024,
            designH = model.Slots is { DesignH: > 0 } ? model.Slots.DesignH : (levels == 5 && rows == 2 ? 1024 : 932),
        };
        // The stage keeps the design size and is later wrapped in a Viewbox, so it scales on
        // screen while every canvas coordinate stays in design units; ClipToBounds hides anything
        // dragged past the edge.
        editor.stage = new Canvas
        {
            Width = editor.designW,
            Height = editor.designH,
            Background = new SolidColorBrush(Color.FromRgb(184, 184, 184)),
            ClipToBounds = true,
        };
        // The image is not hit-testable, so presses on it fall through to the stage beneath.
        var image = new Image { Width = editor.designW, Height = editor.designH, Stretch = Stretch.Fill, IsHitTestVisible = false };
        // An existing local file is used first, then the model's ImageUrl, then the built-in art.
        // The ImageUrl load is not awaited, so the dialog goes on being built while it runs.
        if (!string.IsNullOrWhiteSpace(localImagePath) && File.Exists(localImagePath))
            image.Source = new BitmapImage(new Uri(localImagePath, UriKind.Absolute));
        else if (!string.IsNullOrWhiteSpace(model.ImageUrl))
            _ = LoadViewOnlyMockupAsync(image, model.ImageUrl, 1200);
        else
            image.Source = new BitmapImage(BuiltinRackModelArtUri(model));
        editor.stage.Children.Add(image);

        // The window is 48 units smaller than the work area in each direction, but never larger
        // than 980×900.
        editor.window = new Window
        {
            Title = $"Setting kotak, {model.Name}",
            Width = Math.Min(SystemParameters.WorkArea.Width - 48, 980),
            Height = Math.Min(SystemParameters.WorkArea.Height - 48, 900),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
        };

        // Selection callback: records the item as selected and recolours every box border, giving
        // the selected one (compared by reference) the highlight colour and the rest the default.
        editor.owl = item =>
        {
            editor.selected = item;
            foreach (var b in editor.boxes)
                b.Box.BorderBrush = new SolidColorBrush(ReferenceEquals(b, item)
                    ? Color.FromRgb(59, 130, 246)
                    : Color.FromRgb(22, 163, 74));
        };

        // Creates one editable box at rect with its grip and label, registers it and syncs its
        // label; the label is not hit-testable, so presses over it reach the box.
        void AddBox(int level, int row, Rect rect)
        {
            var box = new Border
            {
                Width = rect.Width,
                Height = rect.Height,
                Background = new SolidColorBrush(Color.FromArgb(50, 22, 163, 74)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                BorderThickness = new Thickness(2),
                Cursor = Cursors.SizeAll,
            };
            var grip = new Thumb
            {
                Width = 14,
                Height = 14,
                Cursor = Cursors.SizeNWSE,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                BorderThickness = new Thickness(1.5),
                Template = CreateSlotResizeThumbTemplate(),
            };
            var label = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(200, 15, 23, 42)),
                Padding = new Thickness(4, 1, 4, 1),
                IsHitTestVisible = false,
            };
            // The position must be set before SyncCoordText, which reads it back into DesignRect.
            Canvas.SetLeft(box, rect.X);
            Canvas.SetTop(box, rect.Y);
            var item = new SlotEditorBox { Level = level, Row = row, Box = box, Grip = grip, Label = label };
            // Each box gets its own handler object holding the item, the box and the editor, and
            // the box's mouse events and the grip's drag events go there.
            var handlers = new SlotEditorBoxBootstrap { item = item, box = box, editor = editor };
            box.MouseLeftButtonDown += handlers.OnBoxMouseDown;
            box.MouseMove += handlers.OnBoxMouseMove;
            box.MouseLeftButtonUp += handlers.OnBoxMouseUp;
            grip.DragDelta += handlers.OnResizeDelta;
            // This stage order draws the label over the box and the grip over both.
            editor.stage.Children.Add(box);
            editor.stage.Children.Add(label);
            editor.stage.Children.Add(grip);
            editor.boxes.Add(item);
            SyncCoordText(item);
        }

        foreach (var (level, row, rect) in GetDisplayRakHitCells(model, levels, rows, editor.designW, editor.designH))
            AddBox(level, row, rect);

        var addBtn = MakeModelDialogButton("Tambah kotak", true);
        addBtn.Click += (_, _) =>
        {
            // A new 200×160 box is centred on the design and given the cell under its centre: in a
            // 1024×932 design with 2 rows and 5 levels it lands at (412, 386) as level 3, row 2.
            // The new box, last in the list, is then selected.
            var (rect, level, row) = ClampSlotToDesign(
                new Rect(editor.designW / 2 - 100, editor.designH / 2 - 80, 200, 160), levels, rows, editor.designW, editor.designH);
            AddBox(level, row, rect);
            editor.owl(editor.boxes[^1]);
        };
        var delBtn = MakeModelDialogButton("Hapus kotak", false);
        delBtn.Click += (_, _) =>
        {
            // Without a selection the button does nothing; otherwise the box, grip and label leave
            // the stage together and the selection is cleared.
            if (editor.selected is not { } sel)
                return;
            editor.stage.Children.Remove(sel.Box);
            editor.stage.Children.Remove(sel.Grip);
            editor.stage.Children.Remove(sel.Label);
            editor.boxes.Remove(sel);
            editor.selected = null;
        };
        editor.saveBtn = MakeModelDialogButton("Simpan kotak", true);
        editor.saveBtn.Click += editor.OnSaveClick;
        var cancel = MakeModelDialogButton("Batal", false);
        // As a cancel button it answers Esc and closes the modal dialog when clicked.
        cancel.IsCancel = true;

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        tools.Children.Add(addBtn);
        tools.Children.Add(delBtn);
        tools.Children.Add(new TextBlock
        {
            Text = "Tarik kotak untuk geser, sudut kanan bawah untuk ukuran.",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
        });
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        footer.Children.Add(editor.saveBtn);
        footer.Children.Add(cancel);

        // Tools dock to the top and the footer to the bottom; the bordered Viewbox, added last,
        // fills the space between.
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(tools);
        root.Children.Add(footer);
        root.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = editor.stage },
        });
        editor.window.Content = root;
        if (editor.boxes.Count > 0)
            editor.owl(editor.boxes[0]);
        // ShowDialog blocks until the window closes; the inspector is rebuilt only when
        // editor.result has been set.
        editor.window.ShowDialog();
        if (editor.result is not null)
            BuildInspector();
        // The dialog has already closed here, so nothing asynchronous is left to wait for.
        await Task.CompletedTask;
    }
}
