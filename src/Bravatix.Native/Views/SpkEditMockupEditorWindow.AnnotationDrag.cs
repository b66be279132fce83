/*
 * Wires mouse handling onto grip elements that sit over annotation visuals, so shapes, freehand
 * paths and free text can be selected, dragged and right-clicked. It also builds the free-text
 * visual that those grips cover. Each Wire method keeps the last pointer position in a closure
 * shared by its handlers. Left-button down records that position and captures the mouse, each move
 * turns the pixel delta into percent of the artboard and shifts the annotation's stored
 * coordinates, and button up releases capture and calls DrawLogos. While dragging, only the
 * affected visual and grip are repositioned in place, and the press handlers update the window's
 * selection fields before refreshing the property bars and object list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow
{
    /// <summary>
    /// CorelDRAW-style drag via a grip overlay on top of a shape. On drag, we compute
    /// the mouse delta in artboard percent and translate both endpoints of the shape.
    /// </summary>
    private void WireShapeDrag(
        System.Windows.FrameworkElement grip,
        SpkMockupAnnotation ann,
        System.Windows.Shapes.Shape shape,
        System.Action? onMoved = null)
    {
        // Without the overlay there is no coordinate space for GetPosition, so no handlers are
        // attached at all.
        if (_overlay is null) return;
        // Null means no drag is in progress; the move handler ignores the pointer until a left
        // press on an already selected shape sets it.
        System.Windows.Point? last = null;

        // Right-click selects the annotation, clears any logo selection and opens the context menu
        // with false as its flag; a window that cannot edit leaves the event unhandled.
        grip.PreviewMouseRightButtonUp += (_, e) =>
        {
            if (!_canEdit) return;
            _selectedAnnotationId = ann.Id;
            _selectedLogoKey = null;
            RefreshCorelPropertyBar();
            RefreshNamaStyleBar(SelectedLogo(), force: true);
            RefreshCorelObjectList();
            ShowTextObjectContextMenu(grip, false);
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // This is read before the assignment below: a first click on an unselected shape only
            // selects and redraws, so a drag needs a second press once the shape is selected.
            var alreadySelected = ann.Id == _selectedAnnotationId;
            _selectedAnnotationId = ann.Id;
            _selectedLogoKey = null;
            if (!alreadySelected)
            {
                DrawLogos();
                RefreshCorelPropertyBar();
                RefreshNamaStyleBar(SelectedLogo(), force: true);
                RefreshCorelObjectList();
                e.Handled = true;
                return;
            }

            // The position is in overlay coordinates, and capturing the mouse keeps move and up
            // events coming to the grip even when the pointer leaves it.
            last = e.GetPosition(_overlay);
            grip.CaptureMouse();
            e.Handled = true;
        };

        grip.PreviewMouseMove += (_, e) =>
        {
            if (last is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            // Guards the percent conversion below against a zero or near-zero artboard width.
            if (_artboard.Width < 2) return;
            var cur = e.GetPosition(_overlay);
            var dx = cur.X - last.Value.X;
            var dy = cur.Y - last.Value.Y;
            // Deltas are incremental: last advances on every move, so each event shifts the
            // annotation only by the distance since the previous event.
            last = cur;

            var aw = _artboard.Width;
            var ah = _artboard.Height;
            var dxPct = (dx / aw) * 100d;
            var dyPct = (dy / ah) * 100d;
            // Limits the delta so the box spanned by both endpoints stays inside 0..100 and keeps
            // its size. For example, From.X 10, To.X 30 and dxPct -15 give bounds of -10 and 70,
            // so dxPct becomes -10 and the endpoints land at 0 and 20.
            dxPct = Math.Max(-Math.Min(ann.From.X, ann.To.X), Math.Min(100 - Math.Max(ann.From.X, ann.To.X), dxPct));
            dyPct = Math.Max(-Math.Min(ann.From.Y, ann.To.Y), Math.Min(100 - Math.Max(ann.From.Y, ann.To.Y), dyPct));
            // The clamps keep each stored value in 0..100; after the limit above they normally
            // leave the sum unchanged.
            ann.From.X = Math.Clamp(ann.From.X + dxPct, 0, 100);
            ann.From.Y = Math.Clamp(ann.From.Y + dyPct, 0, 100);
            ann.To.X = Math.Clamp(ann.To.X + dxPct, 0, 100);
            ann.To.Y = Math.Clamp(ann.To.Y + dyPct, 0, 100);

            // Reposition the live shape + grip without redrawing the whole overlay.
            var wp1 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.From.X, ann.From.Y);
            var wp2 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.To.X, ann.To.Y);
            var left = Math.Min(wp1.X, wp2.X);
            var top = Math.Min(wp1.Y, wp2.Y);
            // The 4 px floor gives a shape whose endpoints share an X or a Y value a non-zero area
            // for the shape and its grip.
            var w = Math.Max(4, Math.Abs(wp2.X - wp1.X));
            var h = Math.Max(4, Math.Abs(wp2.Y - wp1.Y));
            System.Windows.Controls.Canvas.SetLeft(shape, left);
            System.Windows.Controls.Canvas.SetTop(shape, top);
            shape.Width = w;
            shape.Height = h;
            System.Windows.Controls.Canvas.SetLeft(grip, left);
            System.Windows.Controls.Canvas.SetTop(grip, top);
            grip.Width = w;
            grip.Height = h;
            // Runs after every processed move, with the new coordinates already stored on the
            // annotation.
            onMoved?.Invoke();
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Calls DrawLogos and refreshes the property bar, so the result reflects the final
            // stored coordinates rather than the in-place adjustments made during the drag.
            if (grip.IsMouseCaptured) grip.ReleaseMouseCapture();
            last = null;
            e.Handled = true;
            DrawLogos();
            RefreshCorelPropertyBar();
        };
    }

    /// <summary>
    /// CorelDRAW-style drag for a <b>freehand pen/brush</b> path. Translates the
    /// absolute world path (<see cref="SpkMockupAnnotation.Points"/>) and its endpoints together.
    /// </summary>
    private void WireFreehandDrag(
        System.Windows.FrameworkElement grip,
        SpkMockupAnnotation ann,
        System.Windows.Shapes.Polyline poly)
    {
        if (_overlay is null) return;
        System.Windows.Point? last = null;

        grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _selectedAnnotationId = ann.Id;
            _selectedLogoKey = null;
            // A double-click selects the path but starts no drag. A single press starts dragging
            // at once, even if the path was not selected before, and does not redraw first.
            if (e.ClickCount >= 2) { e.Handled = true; return; }
            last = e.GetPosition(_overlay);
            grip.CaptureMouse();
            e.Handled = true;
        };

        grip.PreviewMouseMove += (_, e) =>
        {
            if (last is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (_artboard.Width < 2) return;
            var cur = e.GetPosition(_overlay);
            var dx = cur.X - last.Value.X;
            var dy = cur.Y - last.Value.Y;
            last = cur;
            var aw = _artboard.Width;
            var ah = _artboard.Height;
            var dxPct = (dx / aw) * 100d;
            var dyPct = (dy / ah) * 100d;
            // The shared move helper updates the annotation, and the polyline is then rebuilt from
            // ann.Points in pixels.
            MoveAnnotationByPercent(ann, dxPct, dyPct);
            poly.Points.Clear();
            // With fewer than two stored points, the polyline stays empty until the next full
            // redraw.
            if (ann.Points is { Count: > 1 })
                foreach (var p in ann.Points) poly.Points.Add(MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, p.X, p.Y));
            var wp1 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.From.X, ann.From.Y);
            var wp2 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.To.X, ann.To.Y);
            var left = Math.Min(wp1.X, wp2.X);
            var top = Math.Min(wp1.Y, wp2.Y);
            // The grip is sized from the endpoints only, with a 12 px floor, so it keeps an area
            // to hit even when the endpoints nearly coincide.
            var w = Math.Max(12, Math.Abs(wp2.X - wp1.X));
            var h = Math.Max(12, Math.Abs(wp2.Y - wp1.Y));
            System.Windows.Controls.Canvas.SetLeft(grip, left);
            System.Windows.Controls.Canvas.SetTop(grip, top);
            grip.Width = w;
            grip.Height = h;
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (grip.IsMouseCaptured) grip.ReleaseMouseCapture();
            last = null;
            e.Handled = true;
            DrawLogos();
            RefreshCorelPropertyBar();
        };
    }

    /// <summary>
    /// Adds the FreeText visual to the overlay: glyphs laid out on a Bezier path, glyphs
    /// on an arc, or a flat editable TextBlock. Glyph canvases are not hit-testable, so
    /// the grip handles drag/select.
    /// Returns the visual + sets out width, height, origin.
    /// </summary>
    private System.Windows.FrameworkElement AddFreeTextVisual(
        SpkMockupAnnotation ann,
        System.Windows.Point from,
        System.Windows.Point to,
        bool selected,
        out double width,
        out double height,
        out System.Windows.Point origin)
    {
        // Defaults to the From point; only the Bezier branch moves it, to the top-left corner of
        // its glyph box.
        origin = from;
        // A null Size means 100 percent, and the value is held to the range 20..200.
        var sizePct = Math.Clamp(ann.Size ?? 100d, 20d, 200d);
        // At 100 percent the text is 3 cm; for example, Size 150 gives 4.5 cm, and with _pxPerCm
        // at 40 the em becomes 180 px.
        var sizeCm = 3d * sizePct / 100d;
        // pxPerCm comes from _pxPerCm on this window. Fallback to an
        // estimate if pxPerCm isn't known yet (cold layout).
        var em = _pxPerCm > 1 ? Math.Max(8, sizeCm * _pxPerCm) : Math.Max(11, sizePct / 100d * 30);
        // An empty color becomes white, and any string that ColorConverter rejects also falls back
        // to white instead of throwing.
        System.Windows.Media.Color textColor;
        try { textColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
            string.IsNullOrWhiteSpace(ann.Color) ? "#FFFFFF" : ann.Color); }
        catch { textColor = System.Windows.Media.Colors.White; }
        var brush = new System.Windows.Media.SolidColorBrush(textColor);
        // Once frozen, the single brush can be shared by every glyph TextBlock below.
        if (brush.CanFreeze) brush.Freeze();
        // Bold is on unless it is explicitly false, so a null Bold renders bold; a null Italic
        // renders upright.
        var tf = TextArcLayout.MakeTypeface(ann.Font, ann.Bold != false, ann.Italic ?? false);
        var txt = string.IsNullOrWhiteSpace(ann.Text) ? "Teks" : ann.Text!;
        var mode = ann.EffectiveCurveMode;
        // The width between the endpoints, at least 40 px; the arc branch raises it to at least
        // 200 before layout.
        var chordNaturalW = Math.Max(40d, Math.Abs(to.X - from.X));

        if (mode == "bezier")
        {
            // Bezier text needs at least two path points and an artboard wider than 2; otherwise
            // control falls through to the arc test and then to flat text.
            var curved = ann.PathPoints;
            if (curved is { Count: >= 2 } && _artboard.Width > 2)
            {
                var pts = curved.Select(p =>
                    MockupAnnotationCanvas.PctToPoint(_artboard, _artboard.Width, _artboard.Height, p.X, p.Y)).ToList();
                var ys = pts.Select(p => p.Y).ToList();
                var minY = ys.Min();
                var maxY = ys.Max();
                var chordPx = Math.Abs(pts[^1].X - pts[0].X);
                // A nearly straight path is drawn as flat text. The allowed vertical spread is 4.5
                // percent of the horizontal chord, with a minimum of 3 px; for example, a 200 px
                // chord allows 9 px.
                var flatThresholdPx = Math.Max(3, chordPx * 0.045);
                if (maxY - minY <= flatThresholdPx)
                {
                    var flat = MockupAnnotationCanvas.AddFreeText(_overlay, from, ann, selected, _pxPerCm);
                    flat.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    width = flat.DesiredSize.Width;
                    height = flat.DesiredSize.Height;
                    origin = from;
                    return flat;
                }

                var layout = TextArcLayout.LayoutOnBezier(txt, tf, em, brush, pts, ann.LetterSpacing, ann.EffectivePathOffset);
                // Each bound lies one full glyph width, or one em, beyond the glyph centers,
                // leaving a margin around every glyph.
                var minX = layout.Glyphs.Min(g => g.X - g.Width);
                var minYL = layout.Glyphs.Min(g => g.Y - em);
                // The origin is the top-left corner of that box in overlay pixels; the canvas is
                // placed there and each glyph is drawn relative to it.
                origin = new System.Windows.Point(minX, minYL);
                width = Math.Max(40, layout.Glyphs.Max(g => g.X + g.Width) - minX);
                height = Math.Max(24, layout.Glyphs.Max(g => g.Y + em) - minYL);
                var canvas = new System.Windows.Controls.Canvas { Width = width, Height = height, IsHitTestVisible = false };
                foreach (var g in layout.Glyphs)
                {
                    var tb = new System.Windows.Controls.TextBlock
                    {
                        Text = g.Text,
                        FontFamily = tf.FontFamily,
                        FontSize = em,
                        FontWeight = tf.Weight,
                        FontStyle = tf.Style,
                        Foreground = brush,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                        RenderTransform = new System.Windows.Media.RotateTransform(g.RotDeg),
                    };
                    // Each glyph is centered on its layout point, and the rotation about its own
                    // center tilts it by the angle from the layout.
                    System.Windows.Controls.Canvas.SetLeft(tb, g.X - minX - g.Width / 2);
                    System.Windows.Controls.Canvas.SetTop(tb, g.Y - minYL - em / 2);
                    canvas.Children.Add(tb);
                }
                System.Windows.Controls.Canvas.SetLeft(canvas, origin.X);
                System.Windows.Controls.Canvas.SetTop(canvas, origin.Y);
                _overlay.Children.Add(canvas);
                return canvas;
            }
        }

        // A curve smaller than 0.5 in magnitude counts as straight text.
        if (Math.Abs(ann.EffectiveCurve) >= 0.5)
        {
            var gl = TextArcLayout.LayoutOnArc(txt, tf, em, brush, ann.EffectiveCurve, mode, ann.LetterSpacing, ann.EffectivePathOffset, ann.Align ?? "center",
                Math.Max(chordNaturalW, 200));
            width = Math.Max(40, gl.ChordWidth);
            height = Math.Max(24, gl.BandHeight);
            // The canvas is 8 px larger in each dimension than the reported width and height, and
            // it is anchored at the From point.
            var canvas = new System.Windows.Controls.Canvas { Width = width + 8, Height = height + 8, IsHitTestVisible = false };
            foreach (var g in gl.Glyphs)
            {
                var tb = new System.Windows.Controls.TextBlock
                {
                    Text = g.Text,
                    FontFamily = tf.FontFamily,
                    FontSize = em,
                    FontWeight = tf.Weight,
                    FontStyle = tf.Style,
                    Foreground = brush,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = new System.Windows.Media.RotateTransform(g.RotDeg),
                };
                System.Windows.Controls.Canvas.SetLeft(tb, g.X - g.Width / 2);
                System.Windows.Controls.Canvas.SetTop(tb, g.Y - em / 2);
                canvas.Children.Add(tb);
            }
            System.Windows.Controls.Canvas.SetLeft(canvas, from.X);
            System.Windows.Controls.Canvas.SetTop(canvas, from.Y);
            _overlay.Children.Add(canvas);
            origin = from;
            return canvas;
        }

        // CorelDRAW parity: straight text is a LIVE editable TextBlock (scales via grip),
        // not a baked glyph Canvas. Bezier/arc text stays as glyph layout above.
        var flatTb = MockupAnnotationCanvas.AddFreeText(_overlay, from, ann, selected, _pxPerCm);
        flatTb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        width = flatTb.DesiredSize.Width;
        height = flatTb.DesiredSize.Height;
        return flatTb;
    }

    /// <summary>Drag to move FreeText. Double-click opens the text-edit dialog;
    /// Ctrl+click extends the selection.</summary>
    private void WireFreeTextDrag(
        System.Windows.FrameworkElement grip,
        SpkMockupAnnotation ann,
        System.Windows.FrameworkElement tb,
        System.Action? onMoved = null)
    {
        if (_overlay is null) return;
        System.Windows.Point? last = null;
        // Stays false until the pointer passes the dead zone, so a plain click neither records
        // history nor moves anything.
        var didDrag = false;

        // Right-click replaces the selection with this text alone, then shows the context menu
        // with true as its flag.
        grip.PreviewMouseRightButtonUp += (_, e) =>
        {
            if (!_canEdit) return;
            SelectAnnId(ann.Id, false);
            RefreshCorelPropertyBar();
            RefreshNamaStyleBar(SelectedLogo(), force: true);
            RefreshCorelObjectList();
            ShowTextObjectContextMenu(grip, true);
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var extend = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // This is read before SelectAnnId changes the selection, so a press on text that was
            // already selected can start a drag immediately.
            var alreadySelected = IsAnnSelected(ann.Id);
            SelectAnnId(ann.Id, extend);
            // A double-click opens the editor without starting a drag; with Ctrl held, it is
            // handled as a selection click instead.
            if (e.ClickCount >= 2 && !extend)
            {
                e.Handled = true;
                ShowEditFreeTextDialog(ann);
                return;
            }
            // Ctrl-clicks and clicks on unselected text only change the selection and redraw;
            // moving needs a press without Ctrl on text that is already selected.
            if (extend || !alreadySelected)
            {
                DrawLogos();
                RefreshCorelPropertyBar();
                RefreshNamaStyleBar(SelectedLogo(), force: true);
                RefreshCorelObjectList();
                UpdateSelectionStatus();
                e.Handled = true;
                return;
            }
            last = e.GetPosition(_overlay);
            didDrag = false;
            grip.CaptureMouse();
            e.Handled = true;
        };

        grip.PreviewMouseMove += (_, e) =>
        {
            if (last is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (_artboard.Width < 2) return;
            var cur = e.GetPosition(_overlay);
            var dx = cur.X - last.Value.X;
            var dy = cur.Y - last.Value.Y;
            // Moves under 2 px on both axes since the press are ignored, and last stays at the
            // press point, so small moves add up. For example, 1 px and then another 1.5 px to the
            // right gives a dx of 2.5, which starts the drag.
            if (!didDrag && Math.Abs(dx) < 2 && Math.Abs(dy) < 2) return;
            // One history entry is taken per drag, before the first coordinate change, so undo
            // returns the text to where it was before the drag.
            if (!didDrag) PushDesignHistory();
            didDrag = true;
            last = cur;
            var aw = _artboard.Width;
            var ah = _artboard.Height;
            var dxPct = (dx / aw) * 100d;
            var dyPct = (dy / ah) * 100d;

            MoveAnnotationByPercent(ann, dxPct, dyPct);
            // With several items selected, the others move by the same percent in the model and by
            // the same pixels on screen; this text is excluded because it is moved here.
            if (SelectionCount() > 1)
            {
                NudgeSelectionByPercent(dxPct, dyPct, exceptAnnId: ann.Id);
                TranslateSelectionVisuals(dx, dy, "ann:" + ann.Id);
            }

            // Reposition the live visual/grip the same way for curved and flat FreeText
            // (From anchor).
            var wp = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.From.X, ann.From.Y);
            System.Windows.Controls.Canvas.SetLeft(tb, wp.X);
            System.Windows.Controls.Canvas.SetTop(tb, wp.Y);
            System.Windows.Controls.Canvas.SetLeft(grip, wp.X);
            System.Windows.Controls.Canvas.SetTop(grip, wp.Y);
            onMoved?.Invoke();
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Release also runs after a click that only selected the text, redrawing and
            // refreshing the property bar and selection status.
            if (grip.IsMouseCaptured) grip.ReleaseMouseCapture();
            last = null;
            e.Handled = true;
            DrawLogos();
            RefreshCorelPropertyBar();
            UpdateSelectionStatus();
        };
    }
}
