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
        if (_overlay is null) return;
        System.Windows.Point? last = null;

        grip.PreviewMouseRightButtonUp += (_, e) =>
        {
            if (!_canEdit) return;
            _selectedAnnotationId = ann.Id;
            _selectedLogoKey = null;
            RefreshCorelPropertyBar();
            RefreshNamaStyleBar(SelectedLogo(), showPanel: true);
            RefreshCorelObjectList();
            ShowTextObjectContextMenu(grip, false);
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var alreadySelected = ann.Id == _selectedAnnotationId;
            _selectedAnnotationId = ann.Id;
            _selectedLogoKey = null;
            if (!alreadySelected)
            {
                DrawLogos();
                RefreshCorelPropertyBar();
                RefreshNamaStyleBar(SelectedLogo(), showPanel: true);
                RefreshCorelObjectList();
                e.Handled = true;
                return;
            }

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
            ann.From.X = Math.Clamp(ann.From.X + dxPct, 0, 100);
            ann.From.Y = Math.Clamp(ann.From.Y + dyPct, 0, 100);
            ann.To.X = Math.Clamp(ann.To.X + dxPct, 0, 100);
            ann.To.Y = Math.Clamp(ann.To.Y + dyPct, 0, 100);

            // Reposition the live shape + grip without redrawing the whole overlay.
            var wp1 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.From.X, ann.From.Y);
            var wp2 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.To.X, ann.To.Y);
            var left = Math.Min(wp1.X, wp2.X);
            var top = Math.Min(wp1.Y, wp2.Y);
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
            onMoved?.Invoke();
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

    // Resize handles for placed vector paths. CorelDRAW-style — 8 handles around
    // the path's world-space bounding box. Corner handles scale with aspect ratio
    // (Shift frees it); edge handles change width or height only (Shift grows both
    // opposing sides). Returns a refresh action the outer drag can re-call
    // to re-layout handles after a move.
    private System.Action AttachShapeResizeHandles(
        System.Windows.FrameworkElement grip,
        SpkMockupAnnotation ann,
        System.Windows.Shapes.Shape shape)
    {
        var specs = new[]
        {
            (0.0, 0.0, System.Windows.Input.Cursors.SizeNWSE, "nw"),
            (0.5, 0.0, System.Windows.Input.Cursors.SizeNS, "n"),
            (1.0, 0.0, System.Windows.Input.Cursors.SizeNESW, "ne"),
            (1.0, 0.5, System.Windows.Input.Cursors.SizeWE, "e"),
            (1.0, 1.0, System.Windows.Input.Cursors.SizeNWSE, "se"),
            (0.5, 1.0, System.Windows.Input.Cursors.SizeNS, "s"),
            (0.0, 1.0, System.Windows.Input.Cursors.SizeNESW, "sw"),
            (0.0, 0.5, System.Windows.Input.Cursors.SizeWE, "w"),
        };
        var handles = new List<System.Windows.Controls.Border>(8);
        // Declare upfront so Remeasure and the handle handlers share the same
        // bounds as we move the path by dragging its edges.
        double startLeft = 0, startTop = 0, startW = 0, startH = 0;
        System.Windows.Point? resizeStart = null;
        string? activeEdge = null;
        const double size = 10.0;

        void Remeasure()
        {
            var vp = CurrentVisualPoints();
            if (vp.Count < 2) return;
            var (wx1, wy1) = (vp[0].X, vp[0].Y);
            var (wx2, wy2) = (vp[0].X, vp[0].Y);
            foreach (var p in vp)
            {
                if (p.X < wx1) wx1 = p.X;
                if (p.X > wx2) wx2 = p.X;
                if (p.Y < wy1) wy1 = p.Y;
                if (p.Y > wy2) wy2 = p.Y;
            }
            // TextAnchors cover the text STROKES but not the real glyph advance, so the
            // node box (grip + corner handles) ends up much smaller than the rendered
            // text. Pad the box from the immutable ann.Size (the intended
            // text height, never mutated here) so the selection follows the letters.
            {
                const double glyphPad = 0.55;
                var ty = ann.To.Y;
                if (double.TryParse(ann.Size?.ToString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var sz)
                    && sz > 0 && sz <= 140 && (ty < 2 || ty > 98))
                {
                    var renderH = MockupAnnotationCanvas.ArcTextVisualHeight(sz, _pxPerCm);
                    var halfY = renderH * 0.5;
                    var extY = Math.Max(0, halfY - (wy2 - wy1) * 0.5);
                    if (extY > 0)
                    {
                        wy1 -= extY;
                        wy2 += extY;
                    }
                    // Widen by the glyph HEIGHT too (or the ink floor for thin strokes)
                    // so narrow weights still get a tappable selection node.
                    var pad = Math.Max(halfY * glyphPad, MockupAnnotationCanvas.MinArcSelectionInkPx * 0.5);
                    wx1 -= pad;
                    wx2 += pad;
                }
            }
            var margin = 14.0;
            var left = wx1 - margin;
            var top = wy1 - margin;
            var w = Math.Max(24, (wx2 - wx1) + 2 * margin);
            var h = Math.Max(24, (wy2 - wy1) + 2 * margin);
            // NEVER scale or offset text here. A squashed text-arc viewport (tiny Width/Height)
            // makes WPF clip glyphs. Transform = identity so DrawLogos repaints TextAnchors
            // at true size after every ResizeArt.
            ann.ResizeScale = null;
            ann.ResizeWidthScale = null;
            ann.ResizeHeightScale = null;
            ann.AutoMeasure = false;
            System.Windows.Controls.Canvas.SetLeft(grip, left);
            System.Windows.Controls.Canvas.SetTop(grip, top);
            grip.Width = w;
            grip.Height = h;
            shape.RenderTransform = null;
            startLeft = left; startTop = top; startW = w; startH = h;
            for (var i = 0; i < handles.Count && i < specs.Length; i++)
            {
                var (fx, fy, _, _) = specs[i];
                System.Windows.Controls.Canvas.SetLeft(handles[i], left + fx * w - size / 2);
                System.Windows.Controls.Canvas.SetTop(handles[i], top + fy * h - size / 2);
            }
        }

        // Seed startW/startH from CURRENT grip bounds — Remeasure may not have run
        // its layout pass yet at attach time, so the *only* reliable seed is the
        // grip's own rendered size. Also re-proof with handle positions afterward.
        void readBounds()
        {
            // GetLeft/GetTop return NaN when Canvas.Left/Top are unset — common for
            // grips sitting on the L:0 T:0 layout. Guard on range so only positive,
            // sane values are taken.
            double cl = System.Windows.Controls.Canvas.GetLeft(grip);
            double ct = System.Windows.Controls.Canvas.GetTop(grip);
            var l = !double.IsNaN(cl) && cl > 0.1     && cl < 16384 ? cl : 0;
            var t = !double.IsNaN(ct) && ct > 0.1     && ct < 16384 ? ct : 0;
            var w = grip.Width  is > 0.1 and < 16384 ? grip.Width  : 1;
            var h = grip.Height is > 0.1 and < 16384 ? grip.Height : 1;
            if (w < 1) w = 1;
            if (h < 1) h = 1;
            // If handles already have positions, infer bounds = handle min/max.
            // Otherwise fall back to grip bounds, so an edge drag does not jump
            // to 0,0 before Remeasure's Canvas bounds have applied.
            if (handles.Count >= specs.Length)
            {
                var minX = double.MaxValue; var minY = double.MaxValue;
                var maxX = double.MinValue; var maxY = double.MinValue;
                foreach (var hm in handles)
                {
                    var hl = System.Windows.Controls.Canvas.GetLeft(hm);
                    var ht = System.Windows.Controls.Canvas.GetTop(hm);
                    if (!double.IsNaN(hl)) { minX = Math.Min(minX, hl); maxX = Math.Max(maxX, hl + size); }
                    if (!double.IsNaN(ht)) { minY = Math.Min(minY, ht); maxY = Math.Max(maxY, ht + size); }
                }
                if (minX != double.MaxValue && minX < maxX) { l = minX; w = maxX - minX; }
                if (minY != double.MaxValue && minY < maxY) { t = minY; h = maxY - minY; }
            }
            startLeft = l; startTop = t; startW = w; startH = h;
            resizeStart = null;
            activeEdge = null;
        }

        foreach (var (fx, fy, cursor, edge) in specs)
        {
            var hnd = new System.Windows.Controls.Border
            {
                Width = size, Height = size,
                Background = Hex("#38BDF8"),
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new System.Windows.Thickness(1),
                Cursor = cursor,
                ToolTip = edge switch
                {
                    "n" => "Tarik atas. Shift: atas dan bawah ikut.",
                    "s" => "Tarik bawah. Shift: atas dan bawah ikut.",
                    "e" => "Tarik kanan. Shift: kiri dan kanan ikut.",
                    "w" => "Tarik kiri. Shift: kiri dan kanan ikut.",
                    _ => "Tarik sudut (proporsional). Shift: membesar dari tengah.",
                },
            };
            System.Windows.Controls.Panel.SetZIndex(hnd, 120);
            handles.Add(hnd);
            _overlay.Children.Add(hnd);

            hnd.PreviewMouseLeftButtonDown += (_, e) =>
            {
                readBounds();
                resizeStart = e.GetPosition(_overlay);
                // "n"/"s"/"e"/"w" = side handle, else corner. Lets the MouseMove compute the
                // correct single-axis scale instead of always fitting both axes.
                activeEdge = edge;
                hnd.CaptureMouse();
                e.Handled = true;
            };

            hnd.PreviewMouseMove += (_, e) =>
            {
                if (resizeStart is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                if (_artboard.Width < 2) return;
                var cur = e.GetPosition(_overlay);
                var dx = cur.X - resizeStart.Value.X;
                var dy = cur.Y - resizeStart.Value.Y;
                var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                var isSide = activeEdge != null && (activeEdge == "n" || activeEdge == "s" || activeEdge == "e" || activeEdge == "w");
                // Shift inverts the default. For SIDE handles, plain = positive-axis only
                // (CorelDRAW behavior) and Shift = both opposing sides (symmetric grow).
                // Corner handles are always proportional; Shift toggles aspect preservation.
                var useBothSides = isSide ? shift : false;
                var keepAspect = isSide ? false : !shift;
                ResizeArtShape(ann, activeEdge ?? "se", dx, dy, keepAspect, useBothSides, startW, startH);
                DrawLogos();
                var vp = CurrentVisualPoints();
                var (wx1, wy1) = (vp[0].X, vp[0].Y);
                var (wx2, wy2) = (vp[0].X, vp[0].Y);
                foreach (var p in vp)
                {
                    if (p.X < wx1) wx1 = p.X;
                    if (p.X > wx2) wx2 = p.X;
                    if (p.Y < wy1) wy1 = p.Y;
                    if (p.Y > wy2) wy2 = p.Y;
                }
                System.Windows.Controls.Canvas.SetLeft(grip, wx1 - 14);
                System.Windows.Controls.Canvas.SetTop(grip, wy1 - 14);
                grip.Width = Math.Max(24, (wx2 - wx1) + 28);
                grip.Height = Math.Max(24, (wy2 - wy1) + 28);
                for (var i = 0; i < handles.Count && i < specs.Length; i++)
                {
                    var (fx, fy, _, _) = specs[i];
                    System.Windows.Controls.Canvas.SetLeft(handles[i], (wx1 - 14) + fx * grip.Width - size / 2);
                    System.Windows.Controls.Canvas.SetTop(handles[i], (wy1 - 14) + fy * grip.Height - size / 2);
                }
                e.Handled = true;
            };

            hnd.PreviewMouseLeftButtonUp += (_, e) =>
            {
                if (hnd.IsMouseCaptured) hnd.ReleaseMouseCapture();
                resizeStart = null;
                activeEdge = null;
                e.Handled = true;
                DrawLogos();
            };
        }
        Remeasure();
        return Remeasure;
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
            ann.From.X = Math.Clamp(ann.From.X + dxPct, 0, 100);
            ann.From.Y = Math.Clamp(ann.From.Y + dyPct, 0, 100);
            ann.To.X = Math.Clamp(ann.To.X + dxPct, 0, 100);
            ann.To.Y = Math.Clamp(ann.To.Y + dyPct, 0, 100);
            if (ann.Points is { Count: > 0 })
                foreach (var p in ann.Points) { p.X = Math.Clamp(p.X + dxPct, 0, 100); p.Y = Math.Clamp(p.Y + dyPct, 0, 100); }
            poly.Points.Clear();
            if (ann.Points is { Count: > 1 })
                foreach (var p in ann.Points) poly.Points.Add(MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, p.X, p.Y));
            var wp1 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.From.X, ann.From.Y);
            var wp2 = MockupAnnotationCanvas.PctToPoint(_artboard, aw, ah, ann.To.X, ann.To.Y);
            var left = Math.Min(wp1.X, wp2.X);
            var top = Math.Min(wp1.Y, wp2.Y);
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
        origin = from;
        var sizePct = Math.Clamp(ann.Size ?? 100d, 20d, 200d);
        var sizeCm = 3d * sizePct / 100d;
        // pxPerCm comes from _pxPerCm on this window. Fallback to an
        // estimate if pxPerCm isn't known yet (cold layout).
        var em = _pxPerCm > 1 ? Math.Max(8, sizeCm * _pxPerCm) : Math.Max(11, sizePct / 100d * 30);
        System.Windows.Media.Color textColor;
        try { textColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
            string.IsNullOrWhiteSpace(ann.Color) ? "#FFFFFF" : ann.Color); }
        catch { textColor = System.Windows.Media.Colors.White; }
        var brush = new System.Windows.Media.SolidColorBrush(textColor);
        if (brush.CanFreeze) brush.Freeze();
        var tf = TextArcLayout.MakeTypeface(ann.Font, ann.Bold != false, ann.Italic ?? false);
        var txt = string.IsNullOrWhiteSpace(ann.Text) ? "Teks" : ann.Text!;
        var mode = ann.EffectiveCurveMode;
        var chordNaturalW = Math.Max(40d, Math.Abs(to.X - from.X));

        if (mode == "bezier")
        {
            var curved = ann.PathPoints;
            if (curved is { Count: >= 2 } && _artboard.Width > 2)
            {
                var pts = curved.Select(p =>
                    MockupAnnotationCanvas.PctToPoint(_artboard, _artboard.Width, _artboard.Height, p.X, p.Y)).ToList();
                var ys = pts.Select(p => p.Y).ToList();
                var minY = ys.Min();
                var maxY = ys.Max();
                var chordPx = Math.Abs(pts[^1].X - pts[0].X);
                var flatThresholdPx = Math.Max(3, chordPx * 0.045);
                if (maxY - minY <= flatThresholdPx)
                {
                    var flat = MockupAnnotationCanvas.AddFreeText(_overlay, from, ann, selected, _pxPerCm);
                    width = flat.Width;
                    height = flat.Height;
                    origin = from;
                    return flat;
                }

                var layout = TextArcLayout.LayoutOnBezier(txt, tf, em, brush, pts, ann.LetterSpacing, ann.EffectivePathOffset);
                var minX = layout.Glyphs.Min(g => g.X - g.Width);
                var minYL = layout.Glyphs.Min(g => g.Y - em);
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

        if (Math.Abs(ann.EffectiveCurve) >= 0.5)
        {
            var gl = TextArcLayout.LayoutOnArc(txt, tf, em, brush, ann.EffectiveCurve, mode, ann.LetterSpacing, ann.EffectivePathOffset, ann.Align ?? "center",
                Math.Max(chordNaturalW, 200));
            width = Math.Max(40, gl.ChordWidth);
            height = Math.Max(24, gl.BandHeight);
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

    /// <summary>
    /// Corner+edge resize handles for FreeText, matching the placed-art handles.
    /// Returns a refresh action that re-lays out grip and handles.
    /// </summary>
    private System.Action AttachFreeTextResizeHandles(
        System.Windows.FrameworkElement grip,
        SpkMockupAnnotation ann,
        System.Windows.FrameworkElement textVisual)
    {
        var specs = new[]
        {
            (0.0, 0.0, System.Windows.Input.Cursors.SizeNWSE, "nw"),
            (0.5, 0.0, System.Windows.Input.Cursors.SizeNS, "n"),
            (1.0, 0.0, System.Windows.Input.Cursors.SizeNESW, "ne"),
            (1.0, 0.5, System.Windows.Input.Cursors.SizeWE, "e"),
            (1.0, 1.0, System.Windows.Input.Cursors.SizeNWSE, "se"),
            (0.5, 1.0, System.Windows.Input.Cursors.SizeNS, "s"),
            (0.0, 1.0, System.Windows.Input.Cursors.SizeNESW, "sw"),
            (0.0, 0.5, System.Windows.Input.Cursors.SizeWE, "w"),
        };
        var handles = new List<System.Windows.Controls.Border>(8);
        const double size = 10.0;
        double startLeft = 0, startTop = 0, startW = 0, startH = 0, startSize = 100;
        System.Windows.Point? resizeStart = null;
        string? activeEdge = null;

        void Remeasure()
        {
            const double margin = 14.0;
            double left, top, w, h;
            var artbw = _artboard.Width;
            var artbh = _artboard.Height > 0 ? _artboard.Height : 1;
            var from = MockupAnnotationCanvas.PctToPoint(_artboard, artbw, artbh, ann.From.X, ann.From.Y);
            var to = MockupAnnotationCanvas.PctToPoint(_artboard, artbw, artbh, ann.To.X, ann.To.Y);
            if (ann.From.Y < 2 || ann.From.Y > 98 && ann.To.X > 0)
            {
                var (cw, chrH) = MockupAnnotationCanvas.FreeTextExtentPx(ann, Math.Max(artbw, 200));
                left = from.X;
                top = from.Y;
                w = Math.Max(chrH, cw);
                h = chrH;
            }
            else
            {
                left = Math.Min(from.X, to.X);
                top = Math.Min(from.Y, to.Y);
                w = Math.Max(40, Math.Abs(to.X - from.X));
                h = Math.Max(24, Math.Abs(to.Y - from.Y) + 8);
            }
            System.Windows.Controls.Canvas.SetLeft(grip, left - margin);
            System.Windows.Controls.Canvas.SetTop(grip, top - margin);
            grip.Width = w + 2 * margin;
            grip.Height = h + 2 * margin;
            startLeft = left;
            startTop = top;
            startW = w;
            startH = h;
            startSize = Math.Clamp(ann.Size ?? 100, 20, 200);
            const double glyphPad = 0.55;
            {
                var ty = ann.To.Y;
                if ((ty < 2 || ty > 98))
                {
                    var renderH = MockupAnnotationCanvas.ArcTextVisualHeight(startSize, _pxPerCm);
                    var halfY = renderH * 0.5;
                    var extY = Math.Max(0, halfY - startH * 0.5);
                    if (extY > 0)
                    {
                        startTop -= extY;
                        startH += extY * 2;
                    }
                    var padX = Math.Max(halfY * glyphPad, MockupAnnotationCanvas.MinArcSelectionInkPx * 0.5);
                    startLeft -= padX;
                    startW += padX * 2;
                }
            }
            for (var i = 0; i < handles.Count && i < specs.Length; i++)
            {
                var (fx, fy, _, _) = specs[i];
                System.Windows.Controls.Canvas.SetLeft(handles[i], startLeft + fx * startW - size / 2);
                System.Windows.Controls.Canvas.SetTop(handles[i], startTop + fy * startH - size / 2);
            }
        }

        foreach (var (fx, fy, cursor, edge) in specs)
        {
            var hnd = new System.Windows.Controls.Border
            {
                Width = size, Height = size,
                Background = Hex("#38BDF8"),
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(2),
                Cursor = cursor,
                ToolTip = "Tarik untuk besar-kecilkan teks",
            };
            System.Windows.Controls.Panel.SetZIndex(hnd, 9200);
            handles.Add(hnd);
            _overlay.Children.Add(hnd);

            hnd.PreviewMouseLeftButtonDown += (_, e) =>
            {
                resizeStart = e.GetPosition(_overlay);
                activeEdge = edge;
                startLeft = System.Windows.Controls.Canvas.GetLeft(grip);
                startTop = System.Windows.Controls.Canvas.GetTop(grip) + 14;
                startW = Math.Max(40, grip.Width - 28);
                startH = Math.Max(24, grip.Height - 28);
                startSize = Math.Clamp(ann.Size ?? 100, 20, 200);
                hnd.CaptureMouse();
                e.Handled = true;
            };

            hnd.PreviewMouseMove += (_, e) =>
            {
                if (resizeStart is null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                if (_artboard.Width < 2) return;
                var cur = e.GetPosition(_overlay);
                var dx = cur.X - resizeStart.Value.X;
                var dy = cur.Y - resizeStart.Value.Y;
                var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                var isSide = activeEdge != null && (activeEdge == "n" || activeEdge == "s" || activeEdge == "e" || activeEdge == "w");
                var useBothSides = isSide ? shift : false;
                var keepAspect = isSide ? false : !shift;
                ResizeArtShape(ann, activeEdge ?? "se", dx, dy, keepAspect, useBothSides, startW, startH);
                MockupAnnotationCanvas.ApplyTextResizeTransform(textVisual, ann);
                Remeasure();
                e.Handled = true;
            };

            hnd.PreviewMouseLeftButtonUp += (_, e) =>
            {
                if (hnd.IsMouseCaptured) hnd.ReleaseMouseCapture();
                resizeStart = null;
                activeEdge = null;
                e.Handled = true;
            };
        }

        Remeasure();
        return Remeasure;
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
        var didDrag = false;

        grip.PreviewMouseRightButtonUp += (_, e) =>
        {
            if (!_canEdit) return;
            SelectAnnId(ann.Id, false);
            RefreshCorelPropertyBar();
            RefreshNamaStyleBar(showPanel: true);
            RefreshCorelObjectList();
            ShowTextObjectContextMenu(grip, true);
            e.Handled = true;
        };

        grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var extend = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var alreadySelected = IsAnnSelected(ann.Id);
            SelectAnnId(ann.Id, extend);
            if (e.ClickCount >= 2 && !extend)
            {
                e.Handled = true;
                ShowEditFreeTextDialog(ann);
                return;
            }
            if (extend || !alreadySelected)
            {
                DrawLogos();
                RefreshCorelPropertyBar();
                RefreshNamaStyleBar(showPanel: true);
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
            if (!didDrag && Math.Abs(dx) < 2 && Math.Abs(dy) < 2) return;
            if (!didDrag) PushDesignHistory();
            didDrag = true;
            last = cur;
            var aw = _artboard.Width;
            var ah = _artboard.Height;
            var dxPct = (dx / aw) * 100d;
            var dyPct = (dy / ah) * 100d;

            MoveAnnotationByPercent(ann, dxPct, dyPct);
            if (SelectionCount() > 1)
            {
                NudgeSelectionByPercent(dxPct, dyPct, excludeAnnId: ann.Id);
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
            if (grip.IsMouseCaptured) grip.ReleaseMouseCapture();
            last = null;
            e.Handled = true;
            DrawLogos();
            RefreshCorelPropertyBar();
            UpdateSelectionStatus();
        };
    }
}
