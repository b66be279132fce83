/*
 * Mouse handlers for selecting, dragging and resizing logo marks, shape annotations and text
 * annotations on the editor's overlay canvas. A LogoDrag selects its logo on mouse-down. When the
 * logo was already selected, it records a start point and captures the mouse, so later moves shift
 * the wrap and its handles and rewrite the placement centre as a percentage of the artboard;
 * mouse-up snaps that percentage and redraws. Each resize class holds state shared with one
 * per-handle drag object: the drag object fills in the start box and edge on mouse-down, and the
 * resize object's move handler rebuilds the box from the pointer delta. Mouse-down must come
 * first, because every move handler returns early while its start point is null.
 */
using System;
using System.Collections.Generic;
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
    private sealed partial class LogoDrag
    {
        /// <summary>
        /// Right-click makes this logo the only selection and refreshes the scale label, style bar,
        /// property bar and object list. Only marks accepted by IsNamaMark get the text context
        /// menu and mark the event handled; for other marks the event keeps routing.
        /// </summary>
        internal void OnRightMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!logoScope.artboard.window._canEdit)
            {
                return;
            }
            logoScope.artboard.window.SelectLogoKey(logoScope.logo.Key, additive: false);
            logoScope.artboard.window.UpdateScaleLabel();
            logoScope.artboard.window.RefreshNamaStyleBar(logoScope.logo, true);
            logoScope.artboard.window.RefreshCorelPropertyBar();
            logoScope.artboard.window.RefreshCorelObjectList();
            if (SpkEditMockupEditorWindow.IsNamaMark(job))
            {
                logoScope.artboard.window.ShowTextObjectContextMenu(wrap, true);
                e.Handled = true;
            }
        }

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!logoScope.artboard.window._canEdit)
            {
                return;
            }
            // In IsApkDesain mode, tool values 1 through 6 leave the press unhandled and change
            // nothing here. Only tool 0 or values above 6 fall through to selection and dragging.
            if (logoScope.artboard.window.IsApkDesain)
            {
                int tool = (int)logoScope.artboard.window._corelTool;
                if (tool >= 1 && tool <= 6)
                {
                    return;
                }
            }
            // wasSelected is read before SelectLogoKey changes the selection, so the branches
            // below can tell a first click from a press on a logo that was already selected. Ctrl
            // adds to the selection instead of replacing it.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool wasSelected = logoScope.artboard.window.IsLogoSelected(logoScope.logo.Key);
            logoScope.artboard.window.SelectLogoKey(logoScope.logo.Key, ctrl);
            // A double-click without Ctrl in IsApkDesain mode opens the text edit dialog; the
            // returned task is kept in a local and not awaited.
            if (logoScope.artboard.window.IsApkDesain && e.ClickCount >= 2 && !ctrl)
            {
                logoScope.artboard.window.UpdateScaleLabel();
                logoScope.artboard.window.RefreshNamaStyleBar(logoScope.logo, true);
                e.Handled = true;
                object task = logoScope.artboard.window.ShowEditTextDialogAsync(logoScope.logo);
            }
            else if (ctrl || !wasSelected)
            {
                // A Ctrl-click, or a click on a logo that was not selected, only updates the
                // selection and redraws. No drag starts, so moving a logo that was just selected
                // takes a second press.
                logoScope.artboard.window.DrawLogos();
                logoScope.artboard.window.UpdateScaleLabel();
                logoScope.artboard.window.RefreshCorelPropertyBar();
                logoScope.artboard.window.RefreshNamaStyleBar(logoScope.logo, true);
                logoScope.artboard.window.RefreshCorelObjectList();
                logoScope.artboard.window.UpdateSelectionStatus();
                e.Handled = true;
            }
            else
            {
                // A press on an already selected logo starts a drag. The current placement
                // percentages seed lastPlX/lastPlY for the per-move deltas, the start point is
                // taken in overlay coordinates, and capture keeps move events arriving after the
                // pointer leaves the wrap.
                SpkDesignPlacement placement = logoScope.artboard.window.EnsurePlacement(logoScope.logo);
                lastPlX = placement.X;
                lastPlY = placement.Y;
                dragStart = e.GetPosition(logoScope.artboard.window._overlay);
                didDrag = false;
                wrap.CaptureMouse();
                e.Handled = true;
            }
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored until OnMouseDown has recorded a start point, and also once the
            // left button is up.
            if (!dragStart.HasValue || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (!wrap.IsMouseCaptured)
            {
                wrap.CaptureMouse();
            }
            Point point = e.GetPosition(logoScope.artboard.window._overlay);
            double dx = point.X - dragStart.Value.X;
            double dy = point.Y - dragStart.Value.Y;
            // The 2 px dead zone applies only before the drag begins. For example, dx = 1.5 and dy
            // = -1 is still a click, while dx = 2 on either axis starts the drag.
            if (!didDrag && Math.Abs(dx) < 2.0 && Math.Abs(dy) < 2.0)
            {
                return;
            }
            // History is pushed once, on the first move past the dead zone, so one undo reverts
            // the whole drag.
            if (!didDrag)
            {
                logoScope.artboard.window.PushDesignHistory();
            }
            didDrag = true;
            // dx/dy are measured from the previous move, because dragStart is reset to the current
            // point below. The wrap and handles therefore move step by step rather than from a
            // fixed origin.
            double left = Canvas.GetLeft(wrap) + dx;
            double top = Canvas.GetTop(wrap) + dy;
            Canvas.SetLeft(wrap, left);
            Canvas.SetTop(wrap, top);
            foreach (Border handle in handles)
            {
                Canvas.SetLeft(handle, Canvas.GetLeft(handle) + dx);
                Canvas.SetTop(handle, Canvas.GetTop(handle) + dy);
            }
            dragStart = point;
            SpkDesignPlacement placement = logoScope.artboard.window.EnsurePlacement(logoScope.logo);
            // The placement stores the wrap's centre relative to the artboard origin, as a
            // percentage of artboard size. Example: artboard X = 100, aw = 400, left = 250 and
            // width = 100 give (250 + 50 - 100) / 400 * 100 = 50.
            double pctX = (left + wrap.Width / 2.0 - logoScope.artboard.window._artboard.X) / logoScope.artboard.aw * 100.0;
            double pctY = (top + wrap.Height / 2.0 - logoScope.artboard.window._artboard.Y) / logoScope.artboard.ah * 100.0;
            // The percentages are clamped to 2..98, but the canvas position is not. A logo dragged
            // past the limit can be drawn beyond its stored centre until the next redraw.
            placement.X = Math.Clamp(pctX, 2.0, 98.0);
            placement.Y = Math.Clamp(pctY, 2.0, 98.0);
            // The deltas are taken after clamping, so while this logo sits at a limit the rest of
            // a multi-selection stops too.
            double deltaX = placement.X - lastPlX;
            double deltaY = placement.Y - lastPlY;
            lastPlX = placement.X;
            lastPlY = placement.Y;
            // With more than one item selected, the others follow by the same percentage in the
            // model and by the same pixel step on screen. This logo's key and a "logo:"-prefixed
            // id are passed along with the deltas.
            if (logoScope.artboard.window.SelectionCount() > 1 && (Math.Abs(deltaX) > 0.0001 || Math.Abs(deltaY) > 0.0001))
            {
                logoScope.artboard.window.NudgeSelectionByPercent(deltaX, deltaY, logoScope.logo.Key, null);
                logoScope.artboard.window.TranslateSelectionVisuals(dx, dy, "logo:" + logoScope.logo.Key);
            }
            // The snap guides are computed from the unclamped percentages.
            logoScope.artboard.window.ShowSnapGuides(SpkEditMockupEditorWindow.NearSnapGuide(pctX), SpkEditMockupEditorWindow.NearSnapGuide(pctY));
            // Any real drag marks the logo as placed and assigns it to the currently active
            // mockup.
            logoScope.logo.Placed = true;
            logoScope.logo.MockupId = logoScope.artboard.activeMockupId;
            e.Handled = true;
        }

        internal void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (wrap.IsMouseCaptured)
            {
                wrap.ReleaseMouseCapture();
            }
            if (didDrag)
            {
                SpkDesignPlacement placement = logoScope.artboard.window.EnsurePlacement(logoScope.logo);
                // On release, each percentage is snapped with SnapPct and then clamped to 2..98.
                // The deltas for the other selected items are taken before clamping, so they move
                // by the snap offset.
                double snappedX = SpkEditMockupEditorWindow.SnapPct(placement.X, out var _);
                double snappedY = SpkEditMockupEditorWindow.SnapPct(placement.Y, out var _);
                double deltaX = snappedX - placement.X;
                double deltaY = snappedY - placement.Y;
                placement.X = Math.Clamp(snappedX, 2.0, 98.0);
                placement.Y = Math.Clamp(snappedY, 2.0, 98.0);
                if (logoScope.artboard.window.SelectionCount() > 1 && (Math.Abs(deltaX) > 0.0001 || Math.Abs(deltaY) > 0.0001))
                {
                    logoScope.artboard.window.NudgeSelectionByPercent(deltaX, deltaY, logoScope.logo.Key, null);
                }
            }
            // Clearing dragStart ends the drag. The full redraw then replaces the step-by-step
            // visuals with ones built from the stored placement.
            dragStart = null;
            logoScope.artboard.window.ClearSnapGuides();
            e.Handled = true;
            logoScope.artboard.window.DrawLogos();
            logoScope.artboard.window.UpdateScaleLabel();
            logoScope.artboard.window.RefreshCorelPropertyBar();
            logoScope.artboard.window.UpdateSelectionStatus();
        }
    }

    /// <summary>
    /// Resize state for one logo. LogoHandleDrag fills the start fields in overlay pixels on
    /// mouse-down, and OnHandleMouseMove reads them. The namaBottom fields track the bottom line's
    /// size for the text-size drag. baseLogoW is the width that maps to scale 100 in SetScaleX
    /// below.
    /// </summary>
    private sealed class LogoResizeHandles
    {
        public double contentAspect;
        public (double Dx, double Dy, Cursor cursor, string Edge)[] specs;
        public Point? resizeStart;
        public string activeEdge;
        public double startW;
        public double startH;
        public double startLeft;
        public double startTop;
        public bool namaFontDrag;
        public int namaBottomStart;
        public int namaBottomLive;
        public double namaBottomTop;
        public double namaBottomLeft;
        public double baseLogoW;
        public LogoDrag logoDrag;
        public MouseEventHandler mouseMoveHandler;

        /// <summary>
        /// Returns the logo's box size. In IsApkDesain mode with a px-per-cm above 1, the size
        /// comes from LogoSizeRealCm; otherwise it comes from NativeImageLoader.LogoDisplaySizeXy,
        /// using the artboard width and 22.0. Both paths use contentAspect.
        /// </summary>
        internal (double W, double H) LogoBoxSize(SpkDesignPlacement pl)
        {
            if (!logoDrag.logoScope.artboard.window.IsApkDesain || !(logoDrag.logoScope.artboard.window._pxPerCm > 1.0))
            {
                return NativeImageLoader.LogoDisplaySizeXy(logoDrag.logoScope.artboard.aw, pl, contentAspect, 22.0);
            }
            return logoDrag.logoScope.artboard.window.LogoSizeRealCm(pl, contentAspect);
        }

        /// <summary>
        /// Each handle's point is a fraction of the wrap's size, put through the wrap's
        /// RenderTransform, and centred on that point by subtracting half the handle's own size.
        /// Example: spec (1, 0) on a 100 px wide wrap starts as local point (100, 0) before the
        /// transform.
        /// </summary>
        internal void PositionHandles()
        {
            double left = Canvas.GetLeft(logoDrag.wrap);
            double top = Canvas.GetTop(logoDrag.wrap);
            double width = logoDrag.wrap.Width;
            double height = logoDrag.wrap.Height;
            for (int i = 0; i < logoDrag.handles.Count; i++)
            {
                // specs and handles are read by the same index, so specs needs at least as many
                // entries as handles.
                var (dx, dy, _, _) = specs[i];
                Point local = logoDrag.wrap.RenderTransform.Transform(new Point(width * dx, height * dy));
                Canvas.SetLeft(logoDrag.handles[i], left + local.X - logoDrag.handles[i].Width / 2);
                Canvas.SetTop(logoDrag.handles[i], top + local.Y - logoDrag.handles[i].Height / 2);
            }
        }

        internal void OnHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (!resizeStart.HasValue || e.LeftButton != MouseButtonState.Pressed || activeEdge == null)
            {
                return;
            }
            Point point = e.GetPosition(logoDrag.logoScope.artboard.window._overlay);
            double dx = point.X - resizeStart.Value.X;
            double dy = point.Y - resizeStart.Value.Y;
            // Holding Shift resizes about the centre, so each delta is doubled: both opposite
            // sides move by the pointer distance.
            bool fromCenter = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            // The bottom handle of a nama mark changes the bottom line's size instead of scaling
            // the logo, as long as its starting size is at least 20. The size is start + dy / 1.8,
            // rounded and clamped to 20..160; for example, start 100 and dy 36 give 120. The size
            // is only saved on mouse-up.
            if (!fromCenter && SpkEditMockupEditorWindow.IsNamaMark(logoDrag.job) && activeEdge == "s" && namaBottomStart >= 20)
            {
                namaFontDrag = true;
                namaBottomLive = (int)Math.Clamp(Math.Round(namaBottomStart + dy / 1.8), 20.0, 160.0);
                // The box grows in proportion to the size change, over a divisor of at least 40.
                // Start 100, live 120 and startH 80 give grow = 16 and a height of 96. The mark
                // keeps its start size, top-aligned, and the wrap stays at its press position.
                double grow = startH * (namaBottomLive - namaBottomStart) / Math.Max(40, namaBottomStart);
                logoDrag.wrap.Width = startW;
                logoDrag.wrap.Height = Math.Max(28.0, startH + grow);
                logoDrag.mark.Width = startW;
                logoDrag.mark.Height = startH;
                logoDrag.mark.VerticalAlignment = VerticalAlignment.Top;
                logoDrag.mark.HorizontalAlignment = HorizontalAlignment.Center;
                Canvas.SetLeft(logoDrag.wrap, namaBottomLeft);
                Canvas.SetTop(logoDrag.wrap, namaBottomTop);
                PositionHandles();
                logoDrag.logoScope.artboard.window.SetCorelStatus($"Baris bawah {logoDrag.logoScope.artboard.window.TextSizePctToHeightCm(namaBottomLive):0.##} cm");
                e.Handled = true;
                return;
            }
            namaFontDrag = false;
            SpkDesignPlacement placement = logoDrag.logoScope.artboard.window.EnsurePlacement(logoDrag.logoScope.logo);
            string edge = activeEdge;
            // Only corners can keep the aspect ratio, and only when the placement is
            // aspect-locked. Dragging any side edge unlocks the aspect on the placement itself,
            // not just for this drag.
            bool isCorner = edge == "nw" || edge == "ne" || edge == "se" || edge == "sw";
            bool keepAspect = isCorner && placement.IsAspectLocked;
            if (!isCorner)
            {
                placement.SetAspectLocked(false);
            }
            double newW = startW;
            double newH = startH;
            // Edges are named by compass letters; corner names hold two letters, so a corner drag
            // changes both width and height.
            if (edge.Contains('e'))
            {
                newW = startW + (fromCenter ? (dx * 2.0) : dx);
            }
            if (edge.Contains('w'))
            {
                newW = startW - (fromCenter ? (dx * 2.0) : dx);
            }
            if (edge.Contains('s'))
            {
                newH = startH + (fromCenter ? (dy * 2.0) : dy);
            }
            if (edge.Contains('n'))
            {
                newH = startH - (fromCenter ? (dy * 2.0) : dy);
            }
            // Both axes are limited to 28 px minimum and three times baseLogoW maximum. Height is
            // also bounded by the base width.
            newW = Math.Clamp(newW, 28.0, baseLogoW * 3.0);
            newH = Math.Clamp(newH, 28.0, baseLogoW * 3.0);
            // On a locked corner, the height follows the width at the starting ratio. Example: a
            // 100 × 50 start with newW 160 gives newH 80.
            if (keepAspect && startW > 1.0)
            {
                newH = Math.Clamp(newW * (startH / startW), 28.0, baseLogoW * 3.0);
            }
            // Scale is stored as a whole-number percentage of baseLogoW, so newW 150 with base 100
            // gives 150. A locked drag sets only X, with the flag true. An unlocked drag sets X
            // and Y separately, and Y is also divided by the base width.
            if (keepAspect)
            {
                placement.SetScaleX(Math.Round(newW / baseLogoW * 100.0, 0), true);
            }
            else
            {
                placement.SetScaleX(Math.Round(newW / baseLogoW * 100.0, 0), false);
                placement.SetScaleY(Math.Round(newH / baseLogoW * 100.0, 0), false);
            }
            // The box drawn is read back from the placement through LogoBoxSize, not taken from
            // newW/newH. This way the rounding of the scale and the current sizing mode show on
            // screen.
            var (w, h) = LogoBoxSize(placement);
            double right = startLeft + startW;
            double bottom = startTop + startH;
            double centerX = startLeft + startW / 2.0;
            double centerY = startTop + startH / 2.0;
            double left;
            double top;
            if (fromCenter)
            {
                left = centerX - w / 2.0;
                top = centerY - h / 2.0;
            }
            else
            {
                // Without Shift, the side opposite the dragged handle stays fixed. North and south
                // drags keep the horizontal centre; east and west drags keep the vertical centre.
                bool anchorLeft = edge == "e" || edge == "ne" || edge == "se";
                bool anchorRight = edge == "w" || edge == "nw" || edge == "sw";
                bool anchorTop = edge == "s" || edge == "se" || edge == "sw";
                bool anchorBottom = edge == "n" || edge == "ne" || edge == "nw";
                left = (anchorLeft ? startLeft : (anchorRight ? (right - w) : (centerX - w / 2.0)));
                top = (anchorTop ? startTop : (anchorBottom ? (bottom - h) : (centerY - h / 2.0)));
            }
            // The new centre is stored as a percentage. Math.Max(1, ...) avoids dividing by a zero
            // artboard size, and unlike during a drag, the value is not clamped.
            placement.X = (left + w / 2.0 - logoDrag.logoScope.artboard.window._artboard.X) / Math.Max(1.0, logoDrag.logoScope.artboard.aw) * 100.0;
            placement.Y = (top + h / 2.0 - logoDrag.logoScope.artboard.window._artboard.Y) / Math.Max(1.0, logoDrag.logoScope.artboard.ah) * 100.0;
            logoDrag.wrap.Width = w;
            logoDrag.wrap.Height = h;
            logoDrag.mark.Width = w;
            logoDrag.mark.Height = h;
            // Stretch alignment, and Fill for images, make the mark fill the new box, even when
            // that changes its aspect ratio.
            logoDrag.mark.HorizontalAlignment = HorizontalAlignment.Stretch;
            logoDrag.mark.VerticalAlignment = VerticalAlignment.Stretch;
            if (logoDrag.mark is Image image)
            {
                image.Stretch = Stretch.Fill;
            }
            Canvas.SetLeft(logoDrag.wrap, left);
            Canvas.SetTop(logoDrag.wrap, top);
            PositionHandles();
            logoDrag.logoScope.artboard.window.UpdateScaleLabel();
            logoDrag.logoScope.artboard.window.SetCorelStatus(edge switch
            {
                "n" => fromCenter ? "Atas dan bawah" : "Atas",
                "s" => fromCenter ? "Atas dan bawah" : "Bawah",
                "e" => fromCenter ? "Kiri dan kanan" : "Kanan",
                "w" => fromCenter ? "Kiri dan kanan" : "Kiri",
                _ => fromCenter ? "Sudut, dari tengah" : "Sudut",
            });
            e.Handled = true;
        }
    }

    /// <summary>
    /// One instance per logo handle; it links a handle border and its edge name to the shared
    /// LogoResizeHandles.
    /// </summary>
    private sealed class LogoHandleDrag
    {
        public string edge;
        public Border hnd;
        public LogoResizeHandles resize;

        /// <summary>
        /// Sets _selectedLogoKey directly, without the selection refresh calls used elsewhere. The
        /// start size comes from the placement through LogoBoxSize, not from the wrap's Width.
        /// </summary>
        internal void OnHandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            resize.logoDrag.logoScope.artboard.window._selectedLogoKey = resize.logoDrag.logoScope.logo.Key;
            resize.resizeStart = e.GetPosition(resize.logoDrag.logoScope.artboard.window._overlay);
            resize.activeEdge = edge;
            var (width, height) = resize.LogoBoxSize(resize.logoDrag.logoScope.artboard.window.EnsurePlacement(resize.logoDrag.logoScope.logo));
            resize.startW = width;
            resize.startH = height;
            resize.startLeft = Canvas.GetLeft(resize.logoDrag.wrap);
            resize.startTop = Canvas.GetTop(resize.logoDrag.wrap);
            // Canvas.GetLeft/GetTop return NaN when no position has been set; that case counts as
            // 0.
            if (double.IsNaN(resize.startLeft))
            {
                resize.startLeft = 0.0;
            }
            if (double.IsNaN(resize.startTop))
            {
                resize.startTop = 0.0;
            }
            resize.namaFontDrag = false;
            // For the bottom handle of a nama mark, records the last line's Size. It falls back to
            // 100 when there are no lines or the size is null. A value below 20 keeps the move
            // handler from entering size mode.
            if (SpkEditMockupEditorWindow.IsNamaMark(resize.logoDrag.job) && edge == "s")
            {
                List<NamaPreviewLine> lines = SpkEditMockupEditorWindow.ResolveNamaLinesForLogo(resize.logoDrag.logoScope.logo, resize.logoDrag.job);
                resize.namaBottomStart = ((lines.Count > 0) ? (lines[lines.Count - 1].Size ?? 100) : 100);
                resize.namaBottomLive = resize.namaBottomStart;
                resize.namaBottomTop = resize.startTop;
                resize.namaBottomLeft = resize.startLeft;
            }
            hnd.CaptureMouse();
            e.Handled = true;
        }

        internal void OnHandleMouseUp(object sender, MouseButtonEventArgs e)
        {
            hnd.ReleaseMouseCapture();
            // The new size is saved only if the move handler switched to size mode and both sizes
            // are valid and differ. It is read before the fields are reset to -1.
            bool commitFont = resize.namaFontDrag && SpkEditMockupEditorWindow.IsNamaMark(resize.logoDrag.job) && edge == "s" && resize.namaBottomStart >= 20 && resize.namaBottomLive >= 20 && resize.namaBottomLive != resize.namaBottomStart;
            int bottomSize = resize.namaBottomLive;
            resize.resizeStart = null;
            resize.activeEdge = null;
            // The -1 values keep the size path, which needs at least 20, off until the next press
            // sets the fields again.
            resize.namaBottomStart = -1;
            resize.namaBottomLive = -1;
            e.Handled = true;
            // A saved size goes into the last line, which becomes the active line, and
            // CommitNamaStyleAsync is started with the current colour and alignment. That path
            // returns without DrawLogos; every other release redraws from the placement.
            if (commitFont && resize.logoDrag.job != null)
            {
                List<NamaPreviewLine> lines = SpkEditMockupEditorWindow.ResolveNamaLinesForLogo(resize.logoDrag.logoScope.logo, resize.logoDrag.job);
                if (lines.Count > 0)
                {
                    lines[lines.Count - 1].Size = bottomSize;
                    resize.logoDrag.logoScope.artboard.window._activeTextLineIndex = lines.Count - 1;
                    object task = resize.logoDrag.logoScope.artboard.window.CommitNamaStyleAsync(resize.logoDrag.logoScope.logo, resize.logoDrag.job, SpkEditMockupEditorWindow.ResolveNamaColorForLogo(resize.logoDrag.logoScope.logo, resize.logoDrag.job), lines, SpkEditMockupEditorWindow.ResolveNamaAlignForLogo(resize.logoDrag.logoScope.logo, resize.logoDrag.job));
                    return;
                }
            }
            resize.logoDrag.logoScope.artboard.window.DrawLogos();
        }
    }

    /// <summary>
    /// Resize state for one shape annotation. The grip covers the shape, and the annotation's
    /// From/To corners are stored as artboard percentages clamped to 0..100.
    /// </summary>
    private sealed class ShapeResizeHandles
    {
        public FrameworkElement grip;
        public (double Dx, double Dy, Cursor cursor, string Edge)[] specs;
        public List<Border> handles;
        public SpkEditMockupEditorWindow window;
        public Shape shape;
        public SpkMockupAnnotation ann;
        public Point? resizeStart;
        public string activeEdge;
        public double startLeft;
        public double startTop;
        public double startW;
        public double startH;
        public MouseEventHandler mouseMoveHandler;

        /// <summary>
        /// Handles are placed at fractions of the grip box and shifted by a fixed 5 px. No render
        /// transform is applied, unlike the logo version.
        /// </summary>
        internal void PositionHandles()
        {
            double left = Canvas.GetLeft(grip);
            double top = Canvas.GetTop(grip);
            double width = grip.Width;
            double height = grip.Height;
            if (double.IsNaN(left))
            {
                left = 0.0;
            }
            if (double.IsNaN(top))
            {
                top = 0.0;
            }
            for (int i = 0; i < handles.Count; i++)
            {
                var (dx, dy, _, _) = specs[i];
                Canvas.SetLeft(handles[i], left + width * dx - 5.0);
                Canvas.SetTop(handles[i], top + height * dy - 5.0);
            }
        }

        /// <summary>
        /// Does nothing while the artboard is narrower than 2 px. Otherwise it applies an 8 px
        /// minimum, moves the shape and grip together, and converts both corners to percentages.
        /// The status text shows the size in cm when px-per-cm is above 1; for example, 150 px at
        /// 30 px/cm shows 5.
        /// </summary>
        internal void ApplyShapeBox(double left, double top, double w, double h)
        {
            if (window._artboard.Width < 2.0)
            {
                return;
            }
            w = Math.Max(8.0, w);
            h = Math.Max(8.0, h);
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            shape.Width = w;
            shape.Height = h;
            Canvas.SetLeft(grip, left);
            Canvas.SetTop(grip, top);
            grip.Width = w;
            grip.Height = h;
            var (fromX, fromY) = MockupAnnotationCanvas.PointToPct(window._artboard, window._artboard.Width, window._artboard.Height, new Point(left, top));
            var (toX, toY) = MockupAnnotationCanvas.PointToPct(window._artboard, window._artboard.Width, window._artboard.Height, new Point(left + w, top + h));
            ann.From.X = Math.Clamp(fromX, 0.0, 100.0);
            ann.From.Y = Math.Clamp(fromY, 0.0, 100.0);
            ann.To.X = Math.Clamp(toX, 0.0, 100.0);
            ann.To.Y = Math.Clamp(toY, 0.0, 100.0);
            PositionHandles();
            if (window._pxPerCm > 1.0)
            {
                window.SetCorelStatus($"Ukuran {w / window._pxPerCm:0.##} × {h / window._pxPerCm:0.##} cm");
            }
        }

        internal void OnHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (!resizeStart.HasValue || e.LeftButton != MouseButtonState.Pressed || activeEdge == null)
            {
                return;
            }
            Point point = e.GetPosition(window._overlay);
            double dx = point.X - resizeStart.Value.X;
            double dy = point.Y - resizeStart.Value.Y;
            bool fromCenter = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            string edge = activeEdge;
            bool isCorner = edge == "nw" || edge == "ne" || edge == "se" || edge == "sw";
            double newW = startW;
            double newH = startH;
            if (edge.Contains('e'))
            {
                newW = startW + (fromCenter ? (dx * 2.0) : dx);
            }
            if (edge.Contains('w'))
            {
                newW = startW - (fromCenter ? (dx * 2.0) : dx);
            }
            if (edge.Contains('s'))
            {
                newH = startH + (fromCenter ? (dy * 2.0) : dy);
            }
            if (edge.Contains('n'))
            {
                newH = startH - (fromCenter ? (dy * 2.0) : dy);
            }
            // A shape can be at most 98% of the artboard on each axis, but never less than 8 px.
            double maxW = Math.Max(8.0, window._artboard.Width * 0.98);
            double maxH = Math.Max(8.0, window._artboard.Height * 0.98);
            newW = Math.Clamp(newW, 8.0, maxW);
            newH = Math.Clamp(newH, 8.0, maxH);
            // Shape corners always keep the starting aspect ratio, with no lock flag; side edges
            // change only their own axis.
            if (isCorner && startW > 1.0)
            {
                newH = Math.Clamp(newW * (startH / startW), 8.0, maxH);
            }
            double right = startLeft + startW;
            double bottom = startTop + startH;
            double centerX = startLeft + startW / 2.0;
            double centerY = startTop + startH / 2.0;
            double left;
            double top;
            if (fromCenter)
            {
                left = centerX - newW / 2.0;
                top = centerY - newH / 2.0;
            }
            else
            {
                bool anchorLeft = edge == "e" || edge == "ne" || edge == "se";
                bool anchorRight = edge == "w" || edge == "nw" || edge == "sw";
                bool anchorTop = edge == "s" || edge == "se" || edge == "sw";
                bool anchorBottom = edge == "n" || edge == "ne" || edge == "nw";
                // Unlike the logo version, a side that is not anchored falls back to startLeft or
                // startTop rather than the centre. North and south keep the left edge; east and
                // west keep the top edge.
                left = (anchorLeft ? startLeft : (anchorRight ? (right - newW) : startLeft));
                top = (anchorTop ? startTop : (anchorBottom ? (bottom - newH) : startTop));
                if (edge == "n" || edge == "s")
                {
                    left = startLeft;
                }
                if (edge == "e" || edge == "w")
                {
                    top = startTop;
                }
            }
            ApplyShapeBox(left, top, newW, newH);
            e.Handled = true;
        }
    }

    private sealed class ShapeHandleDrag
    {
        public string edge;
        public Border hnd;
        public ShapeResizeHandles resize;

        internal void OnHandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Selects the annotation and clears any logo selection, so only the shape stays
            // selected.
            resize.window._selectedAnnotationId = resize.ann.Id;
            resize.window._selectedLogoKey = null;
            resize.resizeStart = e.GetPosition(resize.window._overlay);
            resize.activeEdge = edge;
            resize.startLeft = Canvas.GetLeft(resize.grip);
            resize.startTop = Canvas.GetTop(resize.grip);
            if (double.IsNaN(resize.startLeft))
            {
                resize.startLeft = 0.0;
            }
            if (double.IsNaN(resize.startTop))
            {
                resize.startTop = 0.0;
            }
            // The start size gets the same 8 px minimum as ApplyShapeBox, so the resize math never
            // starts from a zero-sized box.
            resize.startW = Math.Max(8.0, resize.grip.Width);
            resize.startH = Math.Max(8.0, resize.grip.Height);
            hnd.CaptureMouse();
            e.Handled = true;
        }

        internal void OnHandleMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (hnd.IsMouseCaptured)
            {
                hnd.ReleaseMouseCapture();
            }
            resize.resizeStart = null;
            resize.activeEdge = null;
            e.Handled = true;
            // Clears the resize state and redraws everything, then refreshes the property bar so
            // it shows the new size.
            resize.window.DrawLogos();
            resize.window.RefreshCorelPropertyBar();
        }
    }

    private sealed partial class TextResizeHandles
    {
        public FrameworkElement grip;
        public (double Dx, double Dy, Cursor cursor, string Edge)[] specs;
        public List<Border> handles;
        public double startH;
        public SpkMockupAnnotation ann;
        public double startSize;
        public FrameworkElement textVisual;
        public SpkEditMockupEditorWindow window;
        public Point? resizeStart;
        public string activeEdge;
        public double startLeft;
        public double startTop;
        public double startW;
        public MouseEventHandler mouseMoveHandler;

        /// <summary>
        /// Works like the shape version: NaN canvas positions count as 0, and each handle sits at
        /// its spec fraction of the grip box, shifted by a fixed 5 px.
        /// </summary>
        internal void PositionHandles()
        {
            double left = Canvas.GetLeft(grip);
            double top = Canvas.GetTop(grip);
            double width = grip.Width;
            double height = grip.Height;
            if (double.IsNaN(left))
            {
                left = 0.0;
            }
            if (double.IsNaN(top))
            {
                top = 0.0;
            }
            for (int i = 0; i < handles.Count; i++)
            {
                var (dx, dy, _, _) = specs[i];
                Canvas.SetLeft(handles[i], left + width * dx - 5.0);
                Canvas.SetTop(handles[i], top + height * dy - 5.0);
            }
        }
    }
}
