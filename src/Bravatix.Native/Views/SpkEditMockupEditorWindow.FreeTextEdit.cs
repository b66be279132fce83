/*
 * Resizes free-text annotations on a mockup artboard by dragging edge and corner handles, and
 * holds the working state of a text-edit dialog. A mouse-down on a handle records the starting
 * box, font size and edge on a shared TextResizeHandles instance. Each mouse-move then computes a
 * new box. ApplyTextBox turns that box into a scale on the text visual, a new annotation Size and
 * new From/To percentages. Mouse-up clears the drag state, drops the temporary scale and refreshes
 * the editor bars. TextEditDialogState and ColorSwatchPick keep dialog toggles, alignment, colour
 * and linked centimetre height/width boxes in step.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Cursors = System.Windows.Input.Cursors;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using WinPoint = System.Windows.Point;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window {
    private sealed partial class TextResizeHandles {
        /// <summary>
        /// Font size follows the height ratio to the drag's start. With startH 40, h 60 and
        /// startSize 80, scale is 1.5 and Size becomes 120, always kept within 20..200.
        /// </summary>
        internal void ApplyTextBox(double left, double top, double w, double h) {
            w = Math.Max(16d, w);
            h = Math.Max(16d, h);
            // Needs startH from OnHandleMouseDown; the guard avoids dividing by a near-zero start
            // height.
            var scale = startH > 1d ? h / startH : 1d;
            ann.Size = Math.Clamp(startSize * scale, 20d, 200d);
            Canvas.SetLeft(grip, left);
            Canvas.SetTop(grip, top);
            grip.Width = w;
            grip.Height = h;
            // Scaling from the top-left corner keeps the enlarged text anchored where the box is
            // placed.
            textVisual.RenderTransformOrigin = new WinPoint(0d, 0d);
            textVisual.RenderTransform = new ScaleTransform(scale, scale);
            Canvas.SetLeft(textVisual, left);
            Canvas.SetTop(textVisual, top);
            // From/To are stored as artboard percentages; they are left unchanged while the
            // artboard has no usable width.
            if (window._artboard.Width > 2d) {
                var (fromX, fromY) = MockupAnnotationCanvas.PointToPct(window._artboard, window._artboard.Width, window._artboard.Height, new WinPoint(left, top));
                var (toX, toY) = MockupAnnotationCanvas.PointToPct(window._artboard, window._artboard.Width, window._artboard.Height, new WinPoint(left + w, top + h));
                ann.From.X = Math.Clamp(fromX, 0d, 100d);
                ann.From.Y = Math.Clamp(fromY, 0d, 100d);
                ann.To.X = Math.Clamp(toX, 0d, 100d);
                ann.To.Y = Math.Clamp(toY, 0d, 100d);
            }
            PositionHandles();
            // The status text is shown only once a pixels-per-centimetre value is known; a null
            // Size counts as 100.
            if (window._pxPerCm > 1d) {
                window.SetCorelStatus($"Ukuran teks {window.TextSizePctToHeightCm(ann.Size ?? 100d):0.##} cm");
            }
        }

        internal void OnHandleMouseMove(object sender, MouseEventArgs e) {
            // Acts only during a drag begun by OnHandleMouseDown while the left button stays held.
            if (resizeStart is not { } start || e.LeftButton != MouseButtonState.Pressed || activeEdge == null) {
                return;
            }
            var pos = e.GetPosition(window._overlay);
            var dx = pos.X - start.X;
            var dy = pos.Y - start.Y;
            // With Shift the box grows around its centre, so the delta is doubled because both
            // opposite sides move.
            var fromCenter = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            var edge = activeEdge;
            var w = startW;
            var h = startH;
            // Edge names are built from n/e/s/w letters, so a corner such as "se" changes both
            // width and height.
            if (edge.Contains('e')) {
                w = startW + (fromCenter ? dx * 2d : dx);
            }
            if (edge.Contains('w')) {
                w = startW - (fromCenter ? dx * 2d : dx);
            }
            if (edge.Contains('s')) {
                h = startH + (fromCenter ? dy * 2d : dy);
            }
            if (edge.Contains('n')) {
                h = startH - (fromCenter ? dy * 2d : dy);
            }
            // The box may take at most 98% of the artboard, but never less than 16 px.
            var maxW = Math.Max(16d, window._artboard.Width * 0.98);
            var maxH = Math.Max(16d, window._artboard.Height * 0.98);
            w = Math.Clamp(w, 16d, maxW);
            h = Math.Clamp(h, 16d, maxH);
            // Height is rederived from width at the start aspect ratio. With startW 100, startH 40
            // and w 150, h becomes 60.
            if (startW > 1d) {
                h = Math.Clamp(w * (startH / startW), 16d, maxH);
            }
            var right = startLeft + startW;
            var bottom = startTop + startH;
            var centerX = startLeft + startW / 2d;
            var centerY = startTop + startH / 2d;
            double left, top;
            // In centre mode the original centre stays fixed.
            if (fromCenter) {
                left = centerX - w / 2d;
                top = centerY - h / 2d;
            } else {
                var east = edge is "e" or "ne" or "se";
                var west = edge is "w" or "nw" or "sw";
                var south = edge is "s" or "se" or "sw";
                var north = edge is "n" or "ne" or "nw";
                // Dragging an east edge keeps the left side fixed. Dragging a west edge keeps the
                // right side, so left = right - w.
                left = east ? startLeft : west ? right - w : startLeft;
                top = south ? startTop : north ? bottom - h : startTop;
                // Side handles change both dimensions through the aspect lock, so the box is
                // re-centred on the other axis.
                if (edge is "n" or "s") {
                    left = startLeft + (startW - w) / 2d;
                }
                if (edge is "e" or "w") {
                    top = startTop + (startH - h) / 2d;
                }
            }
            ApplyTextBox(left, top, w, h);
            e.Handled = true;
        }
    }

    /// <summary>
    /// One instance per handle. It carries that handle's edge name and the TextResizeHandles it
    /// shares with its sibling handles.
    /// </summary>
    private sealed class TextHandleDrag {
        public string edge;
        public Border handle;
        public TextResizeHandles resize;

        /// <summary>
        /// Selects the annotation, clears any logo selection and snapshots the start geometry that
        /// OnHandleMouseMove measures against.
        /// </summary>
        internal void OnHandleMouseDown(object sender, MouseButtonEventArgs e) {
            resize.window._selectedAnnotationId = resize.ann.Id;
            resize.window._selectedLogoKey = null;
            resize.resizeStart = e.GetPosition(resize.window._overlay);
            resize.activeEdge = edge;
            resize.startLeft = Canvas.GetLeft(resize.grip);
            resize.startTop = Canvas.GetTop(resize.grip);
            // Canvas.GetLeft/GetTop return NaN when no position has been set, so they fall back to
            // 0.
            if (double.IsNaN(resize.startLeft)) {
                resize.startLeft = 0d;
            }
            if (double.IsNaN(resize.startTop)) {
                resize.startTop = 0d;
            }
            // Uses the same 16 px floor as the move clamp, so the first move does not jump.
            resize.startW = Math.Max(16d, resize.grip.Width);
            resize.startH = Math.Max(16d, resize.grip.Height);
            // Uses the same 20..200 range that ApplyTextBox clamps to.
            resize.startSize = Math.Clamp(resize.ann.Size ?? 100d, 20d, 200d);
            // Capturing the mouse keeps move and up events coming even when the pointer leaves the
            // small handle.
            handle.CaptureMouse();
            e.Handled = true;
        }

        internal void OnHandleMouseUp(object sender, MouseButtonEventArgs e) {
            if (handle.IsMouseCaptured) {
                handle.ReleaseMouseCapture();
            }
            resize.resizeStart = null;
            resize.activeEdge = null;
            // The scale was only a live preview. Size and From/To already hold the result when the
            // refresh calls below run.
            resize.textVisual.RenderTransform = Transform.Identity;
            e.Handled = true;
            resize.window.DrawLogos();
            resize.window.RefreshCorelPropertyBar();
            resize.window.RefreshNamaStyleBar(null, true);
        }
    }

    /// <summary>
    /// Holds the edit dialog's controls and working values, which the handlers below read and
    /// write.
    /// </summary>
    private sealed class TextEditDialogState {
        public Window dlg;
        public Button lockSizeBtn;
        public bool sizeLock;
        public TextBox hBox;
        public TextBox box;
        public ComboBox fontCb;
        public SpkMockupAnnotation ann;
        public SpkEditMockupEditorWindow owner;
        public bool boldOn;
        public bool italicOn;
        public TextBox wBox;
        public double initH;
        public double initW;
        public string alignNow;
        public WrapPanel alignRow;
        public string colorHex;
        public WrapPanel colorRow;
        public Button boldBtn;
        public Button italicBtn;

        internal void OnCancel(object sender, RoutedEventArgs e) {
            dlg.DialogResult = false;
        }

        internal void OnOk(object sender, RoutedEventArgs e) {
            dlg.DialogResult = true;
        }

        internal void UpdateLockButton() {
            // Blue and fully opaque when the width/height lock is on; otherwise grey and dimmed.
            lockSizeBtn.Background = sizeLock ? Hex("#1D4ED8") : Hex("#475569");
            lockSizeBtn.Opacity = sizeLock ? 1d : 0.75;
        }

        internal void OnToggleLock(object sender, RoutedEventArgs e) {
            sizeLock = !sizeLock;
            UpdateLockButton();
        }

        /// <summary>
        /// Parses the height in cm and clamps it to 0.3..20. It then measures a probe annotation
        /// built from the current text, font and style, and writes the measured width only while
        /// the lock is on.
        /// </summary>
        internal void SyncWidthFromHeight() {
            if (!TryParseNum(hBox.Text, out var heightCm)) {
                return;
            }
            heightCm = Math.Clamp(heightCm, 0.3, 20d);
            var probe = new SpkMockupAnnotation {
                Text = box.Text,
                Font = fontCb.SelectedItem as string ?? ann.Font,
                Size = owner.TextHeightCmToSizePct(heightCm),
                Bold = boldOn,
                Italic = italicOn
            };
            var widthCm = owner.MeasureFreeTextCm(probe).Item1;
            if (sizeLock) {
                wBox.Text = widthCm.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        internal void SyncHeightFromWidth() {
            // Scales by the initial width/height ratio rather than by measuring. With initW 10,
            // initH 2 (ratio 5) and width 15, height becomes 3.
            if (!TryParseNum(wBox.Text, out var widthCm) || !sizeLock) {
                return;
            }
            widthCm = Math.Clamp(widthCm, 0.3, 40d);
            var ratio = initH > 0.01 ? initW / initH : 1d;
            // Floors the ratio at 0.05 so a very narrow ratio cannot give a huge height.
            var heightCm = widthCm / Math.Max(0.05, ratio);
            hBox.Text = heightCm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal void OnHeightChanged(object sender, RoutedEventArgs e) {
            SyncWidthFromHeight();
        }

        internal void OnWidthChanged(object sender, RoutedEventArgs e) {
            SyncHeightFromWidth();
        }

        internal Button MakeToggleButton(string label, bool on, Action<bool> onToggle) {
            // The button's Tag holds its on/off state as a bool, and each click flips it before
            // calling onToggle.
            var b = new Button {
                Content = label,
                Width = 44d,
                Height = 34d,
                Margin = new Thickness(0d, 0d, 8d, 0d),
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Background = on ? Hex("#0F172A") : owner.ThemeInputBg(),
                Foreground = on ? Brushes.White : owner.ThemeText(),
                BorderBrush = owner.ThemeInputBorder(),
                BorderThickness = new Thickness(on ? 0 : 1),
                Tag = on
            };
            b.Click += (_, _) => {
                // A missing or non-bool Tag counts as off.
                var now = !((b.Tag as bool?) ?? false);
                b.Tag = now;
                b.Background = now ? Hex("#0F172A") : owner.ThemeInputBg();
                b.Foreground = now ? Brushes.White : owner.ThemeText();
                b.BorderThickness = new Thickness(now ? 0 : 1);
                onToggle(now);
            };
            return b;
        }

        internal void SetBold(bool v) {
            boldOn = v;
        }

        internal void SetItalic(bool v) {
            italicOn = v;
        }

        internal Button MakeAlignButton(string label, string align) {
            var active = alignNow == align;
            // The Tag holds this button's align value. Each click repaints every button in
            // alignRow by comparing Tags with alignNow.
            var b = new Button {
                Content = label,
                MinWidth = 88d,
                Height = 34d,
                Margin = new Thickness(0d, 0d, 8d, 6d),
                Padding = new Thickness(12d, 0d, 12d, 0d),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Background = active ? Hex("#2563EB") : owner.ThemeInputBg(),
                Foreground = active ? Brushes.White : owner.ThemeText(),
                BorderBrush = owner.ThemeInputBorder(),
                BorderThickness = new Thickness(active ? 0 : 1),
                Tag = align
            };
            b.Click += (_, _) => {
                alignNow = align;
                // The foreach cast assumes every child of alignRow is a Button.
                foreach (Button other in alignRow.Children) {
                    var selected = string.Equals(other.Tag as string, alignNow, StringComparison.Ordinal);
                    other.Background = selected ? Hex("#2563EB") : owner.ThemeInputBg();
                    other.Foreground = selected ? Brushes.White : owner.ThemeText();
                    other.BorderThickness = new Thickness(selected ? 0 : 1);
                }
            };
            return b;
        }

        internal void OnPrintTest(object sender, RoutedEventArgs e) {
            // An empty or blank trimmed text falls back to the annotation's stored text.
            var text = box.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text)) {
                text = ann.Text;
            }
            var sizePct = ann.Size ?? 100d;
            // The height box wins when it parses; otherwise the stored Size, or 100, is used.
            if (TryParseNum(hBox.Text, out var heightCm)) {
                sizePct = owner.TextHeightCmToSizePct(heightCm);
            }
            // Font falls back from the selection to the annotation's font to the first listed
            // font. The bold and italic button Tags take precedence over the boldOn and italicOn
            // fields.
            owner.PrintNamaTestDtf(
                text,
                fontCb.SelectedItem as string ?? ann.Font ?? CorelNamaFonts()[0],
                sizePct,
                (boldBtn.Tag as bool?) ?? boldOn,
                (italicBtn.Tag as bool?) ?? italicOn,
                colorHex,
                alignNow);
        }

        internal void OnDialogLoaded(object sender, RoutedEventArgs e) {
            // Focusing and selecting everything lets the user type over the existing text at once.
            box.Focus();
            box.SelectAll();
        }
    }

    /// <summary>
    /// One instance per colour swatch, pointing back at the shared dialog state.
    /// </summary>
    private sealed class ColorSwatchPick {
        public string hex;
        public TextEditDialogState dialog;

        internal void OnSwatchMouseDown(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
            dialog.colorHex = hex;
            // Every child of colorRow is cast to Border. Tags are compared ignoring case so hex
            // spelling differences still match.
            foreach (Border swatch in dialog.colorRow.Children) {
                var selected = string.Equals(swatch.Tag as string, dialog.colorHex, StringComparison.OrdinalIgnoreCase);
                swatch.BorderBrush = selected ? Hex("#38BDF8") : Hex("#64748B");
                swatch.BorderThickness = new Thickness(selected ? 2 : 1);
            }
        }
    }
}
