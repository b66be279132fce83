/*
 * Draws the card's annotations onto the overlay canvas and wires the mouse editing for each one.
 * Each annotation stores its points as percentages of the artboard.
 * `MockupAnnotationCanvas.PctToPoint` turns those into overlay pixels, and the drag handlers turn
 * pixels back into percentages. Each kind gets a visible element plus, when `_canEdit` is set, a
 * transparent grip or handles placed above it, and those wire up dragging. For the primary
 * selected text, `DrawTextPathGuide` draws a dashed guide through `DrawGuidePolyline`, and moving
 * its handles rewrites the text's `PathPoints` in bezier mode. Releasing a guide handle or an
 * image grip calls `DrawLogos` and then refreshes a side panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>
    /// Shows the text's curve guide only while editing with the Pick tool. The points come either
    /// from stored bezier `PathPoints` (percent to pixel) or from an arc layout measured relative
    /// to `origin`, which is the text's top-left corner.
    /// </summary>
    private void DrawTextPathGuide(SpkMockupAnnotation ann, Point origin)
    {
        if (_overlay == null || !_canEdit || _corelTool != CorelTool.Pick)
        {
            return;
        }

        // Text that is not in bezier mode and has a curve magnitude under 0.5 counts as straight,
        // so no guide is drawn.
        if (ann.EffectiveCurveMode != "bezier" && Math.Abs(ann.EffectiveCurve) < 0.5)
        {
            return;
        }

        List<Point> pts;
        // Stored path points are used only when there are at least three. Fewer than three falls
        // through to the arc layout.
        if (ann.EffectiveCurveMode == "bezier" && ann.PathPoints is { Count: >= 3 })
        {
            pts = ann.PathPoints.Select(p => MockupAnnotationCanvas.PctToPoint(_artboard, _artboard.Width, _artboard.Height, p.X, p.Y)).ToList();
        }
        else
        {
            // Works out the font pixel size from a size percentage clamped to 20–200, defaulting
            // to 100. With `_pxPerCm` above 1, 100% means 3 cm: size 100 at 10 px/cm gives 30 px,
            // with an 8 px floor. Without it, 100% means 30 px, so size 50 gives 15 px, with an 11
            // px floor.
            var sz = Math.Clamp(ann.Size ?? 100, 20, 200);
            var px = _pxPerCm > 1
                ? Math.Max(8, 3 * sz / 100.0 * _pxPerCm)
                : Math.Max(11, sz / 100.0 * 30);
            // Bold is on unless explicitly false, so a null value gives bold. Italic is on only
            // when explicitly true.
            var tf = TextArcLayout.MakeTypeface(ann.Font, bold: ann.Bold != false, italic: ann.Italic == true);
            // The layout runs with a transparent brush because only its `GuidePoints` are used
            // here. Blank text is replaced by a placeholder word so the guide still has a length
            // to follow.
            var layout = TextArcLayout.LayoutOnArc(
                string.IsNullOrWhiteSpace(ann.Text) ? "Teks" : ann.Text, tf, px, Brushes.Transparent,
                ann.EffectiveCurve, ann.EffectiveCurveMode, ann.LetterSpacing, ann.EffectivePathOffset, ann.Align ?? "center", 400);
            // Guide points from the layout are relative to the text, so they are shifted by
            // `origin` into overlay coordinates.
            pts = layout.GuidePoints.Select(p => new Point(origin.X + p.X, origin.Y + p.Y)).ToList();
            // If the layout gives fewer than three guide points, `EnsureBezierPath` is called and
            // the next line reads `PathPoints` as non-null.
            if (pts.Count < 3)
            {
                EnsureBezierPath(ann);
                pts = ann.PathPoints!.Select(p => MockupAnnotationCanvas.PctToPoint(_artboard, _artboard.Width, _artboard.Height, p.X, p.Y)).ToList();
            }
        }

        // On the first move of a guide that came from the arc layout, the whole guide is converted
        // into stored percentage `PathPoints` and the mode switches to bezier. Later moves then
        // edit those stored points.
        DrawGuidePolyline(pts, interactive: true, onMove: (i, pt) =>
        {
            if (ann.EffectiveCurveMode != "bezier" || ann.PathPoints is not { Count: >= 3 })
            {
                ann.CurveMode = "bezier";
                ann.PathPoints = pts.Select(p => new SpkAnnotationPoint
                {
                    X = Math.Clamp((p.X - _artboard.X) / Math.Max(1, _artboard.Width) * 100, 0, 100),
                    Y = Math.Clamp((p.Y - _artboard.Y) / Math.Max(1, _artboard.Height) * 100, 0, 100)
                }).ToList();
            }
            // Pixel to percent uses the artboard's offset and size, with the divisor floored at 1
            // and the result clamped to 0–100. Example: artboard X 100 and width 400, pointer X
            // 300, gives (300−100)/400×100 = 50.
            ann.PathPoints![i].X = Math.Clamp((pt.X - _artboard.X) / Math.Max(1, _artboard.Width) * 100, 0, 100);
            ann.PathPoints![i].Y = Math.Clamp((pt.Y - _artboard.Y) / Math.Max(1, _artboard.Height) * 100, 0, 100);
            // Keeps the captured pixel list in step with the dragged handle, because the
            // conversion above reads from it.
            pts[i] = pt;
        }, onCommit: () =>
        {
            // Releasing a handle always leaves the annotation in bezier curve mode.
            ann.CurveMode = "bezier";
        });
    }

    /// <summary>
    /// Draws a dashed polyline, and optionally a draggable square on each point, which reports the
    /// new position through `onMove`. At least two points are needed, otherwise nothing is drawn.
    /// </summary>
    private void DrawGuidePolyline(IReadOnlyList<Point> pts, bool interactive, Action<int, Point>? onMove, Action? onCommit = null)
    {
        if (_overlay == null || pts.Count < 2)
        {
            return;
        }

        // The line itself ignores hit testing so that clicks pass through to the handles and the
        // elements beneath it.
        var poly = new Polyline
        {
            Stroke = Hex("#64748B"),
            StrokeThickness = 1.2,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            IsHitTestVisible = false
        };
        foreach (var p in pts)
        {
            poly.Points.Add(p);
        }

        // Z-index 9000 for the line and 9001 for the handles keeps the guide above the layered
        // annotation visuals, with the handles on top of the line.
        Panel.SetZIndex(poly, 9000);
        _overlay.Children.Add(poly);

        // In non-interactive mode, or when editing is off, only the line is drawn.
        if (!interactive || onMove == null || !_canEdit)
        {
            return;
        }

        for (var i = 0; i < pts.Count; i++)
        {
            // Copies the loop index so that each handler closure keeps its own point index.
            var idx = i;
            // The first and last points get their own tooltips, and every other point shares the
            // middle one.
            var tip = idx == 0 ? "Titik kiri (bebas geser)" : idx == pts.Count - 1 ? "Titik kanan (bebas geser)" : "Titik tengah (bebas geser)";
            var handle = new Border
            {
                Width = 9,
                Height = 9,
                Background = Brushes.White,
                BorderBrush = Hex("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Cursor = Cursors.SizeAll,
                ToolTip = tip
            };
            // Offsets by half of the 9 px size so that the handle is centred on its point.
            Canvas.SetLeft(handle, pts[i].X - 4.5);
            Canvas.SetTop(handle, pts[i].Y - 4.5);
            Panel.SetZIndex(handle, 9001);
            _overlay.Children.Add(handle);

            Point? last = null;
            // Pressing records the start and captures the mouse, so move events keep arriving
            // after the pointer leaves the small handle.
            handle.PreviewMouseLeftButtonDown += (_, e) =>
            {
                last = e.GetPosition(_overlay);
                handle.CaptureMouse();
                e.Handled = true;
            };
            handle.PreviewMouseMove += (_, e) =>
            {
                // Ignores hover moves and moves after release, since `last` is only set between
                // press and release.
                if (!last.HasValue || e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                var pt = e.GetPosition(_overlay);
                Canvas.SetLeft(handle, pt.X - 4.5);
                Canvas.SetTop(handle, pt.Y - 4.5);
                // Guards the index so that a shorter polyline cannot throw.
                if (idx < poly.Points.Count)
                {
                    poly.Points[idx] = pt;
                }

                last = pt;
                // The callback gets the absolute overlay position, not a delta, so the point
                // follows the pointer exactly.
                onMove(idx, pt);
                e.Handled = true;
            };
            handle.PreviewMouseLeftButtonUp += (_, e) =>
            {
                if (handle.IsMouseCaptured)
                {
                    handle.ReleaseMouseCapture();
                }

                last = null;
                e.Handled = true;
                // The commit runs before `DrawLogos` and the style bar refresh, so both see the
                // committed state.
                onCommit?.Invoke();
                DrawLogos();
                RefreshNamaStyleBar(SelectedLogo(), force: true);
            };
        }
    }

    /// <summary>
    /// Builds the visuals for each annotation in the card. A null id draws every mockup's
    /// annotations, and a value keeps only those whose `MockupId` matches.
    /// </summary>
    private void DrawAnnotations(int? activeMockupId)
    {
        if (_overlay == null || _artboard.Width < 2)
        {
            return;
        }

        var ow = _artboard.Width;
        var oh = _artboard.Height;

        foreach (var ann in _card.Annotations)
        {
            if (activeMockupId.HasValue && ann.MockupId != activeMockupId.Value)
            {
                continue;
            }

            // Kind defaults to arrow_label and is trimmed and lower-cased, so "Rect " matches
            // "rect". Kinds that none of these flags match go to the final arrow-and-label branch.
            var kind = (ann.Kind ?? "arrow_label").Trim().ToLowerInvariant();
            var isRect = kind is "rect" or "rectangle" or "ellipse" or "roundrect" or "rounded_rect";
            var isBasic = kind is "triangle" or "diamond" or "star";
            var isFree = kind is "freehand" or "path";
            var isText = kind == "text";
            var isImage = kind == "image";
            // Shapes, freehand, text and image are drawn even without text, but an arrow-style
            // entry with blank text is skipped.
            if (!isRect && !isBasic && !isFree && !isText && !isImage && string.IsNullOrWhiteSpace(ann.Text))
            {
                continue;
            }

            // `selected` comes from `IsAnnSelected`, while `handleActive` holds only for the
            // single `_selectedAnnotationId`. Shapes get resize handles whenever they are
            // selected, but text gets resize handles and the path guide only when `handleActive`
            // is true.
            var selected = IsAnnSelected(ann.Id);
            var handleActive = string.Equals(ann.Id, _selectedAnnotationId, StringComparison.Ordinal);
            var poA = MockupAnnotationCanvas.PctToPoint(_artboard, ow, oh, ann.From.X, ann.From.Y);
            var poE = MockupAnnotationCanvas.PctToPoint(_artboard, ow, oh, ann.To.X, ann.To.Y);

            if (isImage && !string.IsNullOrWhiteSpace(ann.ImageUrl))
            {
                // The rectangle spans the From/To corners in either order, with a 24 px minimum on
                // each side. `WireImageDrag` repeats this same sizing.
                var ix = Math.Min(poA.X, poE.X);
                var iy = Math.Min(poA.Y, poE.Y);
                var iw = Math.Max(24, Math.Abs(poE.X - poA.X));
                var ih = Math.Max(24, Math.Abs(poE.Y - poA.Y));
                var bmp = NativeImageLoader.LoadBitmap(ann.ImageUrl, decodeWidth: 900);
                var img = new Image { Width = iw, Height = ih, Source = bmp, Stretch = Stretch.Fill, IsHitTestVisible = false };
                Canvas.SetLeft(img, ix);
                Canvas.SetTop(img, iy);
                // The second argument to `LayerPaintZ` places pieces within one annotation: 0 for
                // the visual, 1 for its grip or label, and 2 for arrow endpoint handles.
                Panel.SetZIndex(img, LayerPaintZ(ann.Z, 0));
                _overlay.Children.Add(img);
                // The transparent border is the hit target for dragging, and the image itself
                // ignores hits.
                var imgGrip = new Border
                {
                    Width = iw,
                    Height = ih,
                    Background = Brushes.Transparent,
                    BorderBrush = selected ? Hex("#2563EB") : Brushes.Transparent,
                    BorderThickness = new Thickness(selected ? 1.5 : 0),
                    Cursor = Cursors.SizeAll,
                    ToolTip = ann.Text
                };
                Canvas.SetLeft(imgGrip, ix);
                Canvas.SetTop(imgGrip, iy);
                Panel.SetZIndex(imgGrip, LayerPaintZ(ann.Z, 1));
                _overlay.Children.Add(imgGrip);
                if (_canEdit)
                {
                    WireImageDrag(imgGrip, img, ann);
                }
            }
            else if (isText)
            {
                // `AddFreeTextVisual` reports the measured text size and its top-left corner,
                // which position the grip and the path guide.
                var display = AddFreeTextVisual(ann, poA, poE, selected, out var tw, out var th, out var topLeft);
                display.Tag = "ann:" + ann.Id;
                Panel.SetZIndex(display, LayerPaintZ(ann.Z, 0));
                if (_canEdit)
                {
                    // Transparent hit area (selain tepi jika dipilih)
                    var grip = new Border
                    {
                        Width = Math.Max(40, tw + 8),
                        Height = Math.Max(24, th + 6),
                        Background = Brushes.Transparent,
                        BorderBrush = selected ? Hex("#38BDF8") : Brushes.Transparent,
                        BorderThickness = new Thickness(selected ? (handleActive ? 2 : 1) : 0),
                        Cursor = Cursors.SizeAll,
                        Tag = "ann:" + ann.Id,
                        ToolTip = selected
                            ? "Geser teks. Tarik kotak di sudut/sisi untuk besar-kecilkan. Double-klik edit."
                            : "Geser teks, double-klik edit"
                    };
                    Canvas.SetLeft(grip, topLeft.X);
                    Canvas.SetTop(grip, topLeft.Y);
                    Panel.SetZIndex(grip, LayerPaintZ(ann.Z, 1));
                    _overlay.Children.Add(grip);

                    // The resize action exists only for the primary selection. It is passed to the
                    // drag wiring, or null when there are no handles.
                    Action? textResize = null;
                    if (handleActive)
                    {
                        textResize = AttachFreeTextResizeHandles(grip, ann, display);
                    }

                    WireFreeTextDrag(grip, ann, display, textResize);

                    if (handleActive)
                    {
                        // Receives the text's top-left corner as the origin for the arc guide
                        // points.
                        DrawTextPathGuide(ann, topLeft);
                    }
                }
            }
            else if (isFree)
            {
                var line = MockupAnnotationCanvas.AddFreehand(_overlay, _artboard, ow, oh, ann.Points, poA, poE, selected: selected);
                Panel.SetZIndex(line, LayerPaintZ(ann.Z, 0));
                if (_canEdit)
                {
                    // Bounding box hit area
                    var bx = Math.Min(poA.X, poE.X);
                    var by = Math.Min(poA.Y, poE.Y);
                    var bw = Math.Max(12, Math.Abs(poE.X - poA.X));
                    var bh = Math.Max(12, Math.Abs(poE.Y - poA.Y));
                    var grip = new Border
                    {
                        Width = bw,
                        Height = bh,
                        Background = Brushes.Transparent,
                        Cursor = Cursors.SizeAll,
                        ToolTip = "Geser freehand"
                    };
                    Canvas.SetLeft(grip, bx);
                    Canvas.SetTop(grip, by);
                    Panel.SetZIndex(grip, LayerPaintZ(ann.Z, 1));
                    _overlay.Children.Add(grip);
                    WireFreehandDrag(grip, ann, line);
                }
            }
            else if (isRect || isBasic)
            {
                // An explicit `CornerRadius` always wins. Otherwise the rounded kinds default to
                // 20 and the rest to 0.
                var cornerRadius = ann.CornerRadius ?? (kind is "roundrect" or "rounded_rect" ? 20 : 0);
                var shape = isBasic
                    ? MockupAnnotationCanvas.AddBasicShape(_overlay, poA, poE, kind, selected, ann.StrokeWidth, ann.StrokeColor, ann.FillColor)
                    : MockupAnnotationCanvas.AddShape(_overlay, poA, poE,
                        ellipse: kind.StartsWith("ellip"),
                        selected: selected,
                        cornerRadius: cornerRadius,
                        strokeWidth: ann.StrokeWidth,
                        strokeColor: ann.StrokeColor,
                        fillColor: ann.FillColor);
                Panel.SetZIndex(shape, LayerPaintZ(ann.Z, 0));
                if (_canEdit)
                {
                    var x = Math.Min(poA.X, poE.X);
                    var y = Math.Min(poA.Y, poE.Y);
                    // Uses an 8 px minimum grip size so that a collapsed shape can still be
                    // dragged.
                    var w = Math.Max(8, Math.Abs(poE.X - poA.X));
                    var h = Math.Max(8, Math.Abs(poE.Y - poA.Y));
                    var grip = new Border
                    {
                        Width = w,
                        Height = h,
                        Background = Brushes.Transparent,
                        BorderBrush = selected ? Hex("#38BDF8") : Brushes.Transparent,
                        BorderThickness = new Thickness(selected ? 1.5 : 0),
                        Cursor = Cursors.SizeAll,
                        ToolTip = selected ? "Geser bentuk. Tarik kotak biru di tepi/sudut untuk perbesar atau perkecil." : "Geser bentuk"
                    };
                    Canvas.SetLeft(grip, x);
                    Canvas.SetTop(grip, y);
                    Panel.SetZIndex(grip, LayerPaintZ(ann.Z, 1));
                    _overlay.Children.Add(grip);
                    Action? shapeResize = null;
                    if (selected)
                    {
                        shapeResize = AttachShapeResizeHandles(grip, ann, shape);
                    }

                    WireShapeDrag(grip, ann, shape, shapeResize);
                }
            }
            else
            {
                (Line line, Polygon head) = MockupAnnotationCanvas.AddArrow(_overlay, poA, poE, selected);
                Panel.SetZIndex(line, LayerPaintZ(ann.Z, 0));
                Panel.SetZIndex(head, LayerPaintZ(ann.Z, 0));
                var lab = MockupAnnotationCanvas.AddLabel(_overlay, poA, poE, ann.Text, selected);
                Panel.SetZIndex(lab, LayerPaintZ(ann.Z, 1));
                if (_canEdit)
                {
                    // Hit area on the arrow line (drag whole arrow)
                    var lineHit = new Line
                    {
                        X1 = poA.X,
                        Y1 = poA.Y,
                        X2 = poE.X,
                        Y2 = poE.Y,
                        Stroke = Brushes.Transparent,
                        StrokeThickness = 22,
                        Cursor = Cursors.SizeAll,
                        ToolTip = "Geser garis untuk pindahkan panah"
                    };
                    Panel.SetZIndex(lineHit, LayerPaintZ(ann.Z, 1));
                    _overlay.Children.Add(lineHit);
                    // The hit line and the label use the same drag wiring, and every piece is
                    // passed in so they move together whichever one is grabbed.
                    WireWholeArrowDrag(lineHit, ann, line, head, lab, lineHit);

                    // Teks ikut pindah bersama panah
                    lab.IsHitTestVisible = true;
                    lab.Cursor = Cursors.SizeAll;
                    lab.ToolTip = "Geser teks + panah bersama";
                    Panel.SetZIndex(lab, LayerPaintZ(ann.Z, 1));
                    WireWholeArrowDrag(lab, ann, line, head, lab, lineHit);

                    // The 28 px handles are centred on the endpoints by the −14 offsets. Each
                    // endpoint drag gets every piece, including the other handle and the hit line,
                    // so they can all follow an endpoint move.
                    var handleE = MakeHandle(28, selected ? "#F59E0B" : "#DC2626", accent: true);
                    handleE.ToolTip = "Ujung panah (geser untuk arah)";
                    Canvas.SetLeft(handleE, poE.X - 14);
                    Canvas.SetTop(handleE, poE.Y - 14);
                    Panel.SetZIndex(handleE, LayerPaintZ(ann.Z, 2));
                    _overlay.Children.Add(handleE);
                    var handleA = MakeHandle(28, selected ? "#F59E0B" : "#F8FAFC", accent: false);
                    handleA.ToolTip = "Pangkal panah (geser untuk arah)";
                    Canvas.SetLeft(handleA, poA.X - 14);
                    Canvas.SetTop(handleA, poA.Y - 14);
                    Panel.SetZIndex(handleA, LayerPaintZ(ann.Z, 2));
                    _overlay.Children.Add(handleA);
                    WireEndpointDrag(handleE, ann, isEnd: true, line, head, lab, handleE, handleA, lineHit);
                    WireEndpointDrag(handleA, ann, isEnd: false, line, head, lab, handleE, handleA, lineHit);
                }
            }
        }
    }

    /// <summary>
    /// Dragging an image selects it and clears any logo selection. Each move shifts both From and
    /// To by the same percentage, so the image keeps its size while it moves.
    /// </summary>
    private void WireImageDrag(FrameworkElement grip, Image image, SpkMockupAnnotation ann)
    {
        if (_overlay == null)
        {
            return;
        }

        Point? last = null;
        grip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _selectedAnnotationId = ann.Id;
            _selectedLogoKey = null;
            last = e.GetPosition(_overlay);
            grip.CaptureMouse();
            e.Handled = true;
        };
        grip.PreviewMouseMove += (_, e) =>
        {
            // Moves are skipped before a press or when the artboard is too small to convert into
            // percentages.
            if (!last.HasValue || e.LeftButton != MouseButtonState.Pressed || _artboard.Width < 2)
            {
                return;
            }

            var pt = e.GetPosition(_overlay);
            var dx = pt.X - last.Value.X;
            var dy = pt.Y - last.Value.Y;
            last = pt;

            var ow = _artboard.Width;
            var oh = _artboard.Height;
            // Limits the percentage move so the box stays between 2 and 98. Wrapping the limits in
            // `Math.Min(0, …)` and `Math.Max(0, …)` keeps 0 inside the range, so `Clamp` never
            // gets min above max. Example: with X from 5 to 90 the range is [−3, 8], so a +10 drag
            // becomes +8 and the box ends at 13–98.
            var mx = Math.Clamp(dx / ow * 100,
                Math.Min(0, 2 - Math.Min(ann.From.X, ann.To.X)),
                Math.Max(0, 98 - Math.Max(ann.From.X, ann.To.X)));
            var my = Math.Clamp(dy / oh * 100,
                Math.Min(0, 2 - Math.Min(ann.From.Y, ann.To.Y)),
                Math.Max(0, 98 - Math.Max(ann.From.Y, ann.To.Y)));
            ann.From.X += mx;
            ann.From.Y += my;
            ann.To.X += mx;
            ann.To.Y += my;

            // Recomputes the pixel rectangle from the updated percentages, not from the raw delta,
            // so the clamping shows on screen.
            var poA = MockupAnnotationCanvas.PctToPoint(_artboard, ow, oh, ann.From.X, ann.From.Y);
            var poE = MockupAnnotationCanvas.PctToPoint(_artboard, ow, oh, ann.To.X, ann.To.Y);
            var x = Math.Min(poA.X, poE.X);
            var y = Math.Min(poA.Y, poE.Y);
            var w = Math.Max(24, Math.Abs(poE.X - poA.X));
            var h = Math.Max(24, Math.Abs(poE.Y - poA.Y));
            Canvas.SetLeft(image, x);
            Canvas.SetTop(image, y);
            image.Width = w;
            image.Height = h;
            Canvas.SetLeft(grip, x);
            Canvas.SetTop(grip, y);
            grip.Width = w;
            grip.Height = h;
            e.Handled = true;
        };
        grip.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (grip.IsMouseCaptured)
            {
                grip.ReleaseMouseCapture();
            }

            last = null;
            e.Handled = true;
            // On release the logos are redrawn and the object list is refreshed, so other views
            // see the new position.
            DrawLogos();
            RefreshCorelObjectList();
        };
    }
}
