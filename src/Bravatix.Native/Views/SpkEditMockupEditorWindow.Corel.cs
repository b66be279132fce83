/*
 * Adds design-mode editor behaviour. It provides a modal dialog that adds a standalone text
 * annotation to the active mockup, centimetre rulers on the top and left canvases, percentage
 * snapping with red dashed centre guides on the overlay, a key handler that switches tools and
 * runs edit commands, and an object context menu. Most entry points return early unless
 * IsApkDesain is true, and anything that edits also requires _canEdit. After changing
 * _card.Annotations or _corelTool, the code calls the toolbox, drawing, object-list and
 * property-bar refreshes so those panels match the new state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

// Corel Draw GUI untuk SpkEditMockupEditorWindow: teks baru, ruler, snap guide, shortcut keyboard, context menu objek.

internal sealed partial class SpkEditMockupEditorWindow
{
    private async Task PromptAddStandaloneTextAsync(Point? clickOnOverlay)
    {
        // Returns silently when editing is off or the editor is not in design mode. Only a missing
        // active mockup produces a message box.
        if (!_canEdit || !IsApkDesain) return;
        var mu = ResolveActiveMockup();
        if (mu == null)
        {
            MessageBox.Show("Pilih mockup aktif dulu.", "Desain");
            return;
        }

        // Owner = this with CenterOwner centres the dialog over the editor, and ShowDialog below
        // makes it modal.
        var win = new Window
        {
            Title = "Teks baru",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MinHeight = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = ThemePanelBg(),
        };
        // Only the OK button sets this. Closing the dialog any other way leaves it null, which the
        // check after ShowDialog treats as a cancel.
        string? result = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Teks baru (objek terpisah, bukan baris Nama):",
            Foreground = ThemeText(),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
        });
        // Setting Style to null drops an inherited implicit TextBox style, so the explicit size
        // and theme brushes below are what show.
        var box = new TextBox
        {
            Style = null,
            Height = 40,
            MinHeight = 40,
            FontSize = 15,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = ThemeInputBg(),
            Foreground = ThemeText(),
            BorderBrush = ThemeInputBorder(),
            CaretBrush = ThemeText(),
        };
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock
        {
            Text = "Untuk menambah baris di teks Nama, pakai tombol + di property bar Character.",
            FontSize = 11,
            Foreground = ThemeMuted(),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        var btnOk = new Button
        {
            Content = "Tambah teks",
            Margin = new Thickness(0, 14, 0, 0),
            Height = 36,
            Background = Hex("#2563EB"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(16, 0, 16, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsDefault = true,
        };
        // Assigning DialogResult closes the dialog and makes ShowDialog return true. IsDefault
        // lets Enter take the same path.
        btnOk.Click += (_, _) =>
        {
            result = box.Text;
            win.DialogResult = true;
        };
        panel.Children.Add(btnOk);
        win.Content = panel;
        // Focus is given on Loaded, after the dialog exists on screen, so the user can type at
        // once.
        win.Loaded += (_, _) => box.Focus();
        // Empty or whitespace-only text counts as a cancel, and no annotation is created.
        if (win.ShowDialog() != true || string.IsNullOrWhiteSpace(result)) return;

        double posXPct = 50;
        double posYPct = 28;
        // Without a click point, or when the artboard is 2 px wide or less, the anchor stays at
        // the default 50% across and 28% down.
        if (clickOnOverlay is { } cp && _artboard.Width > 2)
        {
            (posXPct, posYPct) = MockupAnnotationCanvas.PointToPct(
                _artboard, _artboard.Width, _artboard.Height, cp);
            // Clamping to 2..98 keeps the anchor inside the artboard. For example, a click that
            // converts to 99.5% becomes 98.
            posXPct = Math.Clamp(posXPct, 2, 98);
            posYPct = Math.Clamp(posYPct, 2, 98);
        }

        // To is From plus 18 and 8 percentage points, capped at 98. So text anchored at X 90 gets
        // To.X 98, a box only 8 points wide. The text is trimmed, and the font is the first entry
        // of CorelNamaFonts().
        var ann = new SpkMockupAnnotation
        {
            Id = Guid.NewGuid().ToString("N"),
            MockupId = mu.Id,
            Kind = "text",
            From = new SpkAnnotationPoint { X = posXPct, Y = posYPct },
            To = new SpkAnnotationPoint { X = Math.Min(98, posXPct + 18), Y = Math.Min(98, posYPct + 8) },
            Text = result.Trim(),
            Font = CorelNamaFonts()[0],
            Size = 100,
            Color = "#FFFFFF",
            Bold = true,
            Italic = false,
            Align = "center",
            Z = NextLayerZ()
        };
        // The list is updated before the refresh calls below because they read it to show the new
        // object.
        _card.Annotations.Add(ann);
        SelectAnnId(ann.Id, false);
        // Switching to Pick lets the freshly selected object be dragged right away.
        _corelTool = CorelTool.Pick;
        RebuildToolboxButtons();
        DrawLogos();
        RefreshCorelObjectList();
        RefreshCorelPropertyBar();
        SetCorelStatus("Teks baru ditambah (objek terpisah), double-klik untuk edit, Delete untuk hapus");
        await Task.CompletedTask;
    }

    // ---------- Corel Draw GUI: ruler ----------

    private static TextBlock RulerLabel(string text, Brush brush) => new()
    {
        Text = text,
        FontSize = 10,
        Foreground = brush,
        IsHitTestVisible = false,
    };

    /// <summary>Lebar teks ruler (setelah Measure).</summary>
    private static double RulerLabelWidth(string text)
    {
        // Measuring against infinite space yields the natural single-line width. It is rounded up
        // to whole pixels, and the brush has no effect on the result.
        var tb = RulerLabel(text, Brushes.Black);
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(tb.DesiredSize.Width);
    }

    private void DrawRulers()
    {
        // Both rulers are rebuilt from the current artboard, zoom and scroll, and only in design
        // mode.
        if (!IsApkDesain) return;
        DrawOneRuler(_rulerTop, true);
        DrawOneRuler(_rulerLeft, false);
    }

    /// <summary>Ruler cm: jarak tick dan label menyesuaikan zoom.</summary>
    private void DrawOneRuler(Canvas? canvas, bool horizontal)
    {
        if (canvas is null) return;
        // The canvas is cleared before the length check, so a ruler shorter than 10 px is left
        // blank rather than stale.
        canvas.Children.Clear();
        double len = horizontal ? canvas.ActualWidth : canvas.ActualHeight;
        if (len < 10) return;
        var brush = Hex(_lightTheme ? "#6B7280" : "#9CA3AF");

        // A scale of 1 px/cm or less counts as unknown and sends drawing to the pixel fallback
        // further down.
        double pxPerCm = _pxPerCm > 1 ? _pxPerCm : 0;
        double originPx = horizontal ? _artboard.X : _artboard.Y;
        // The artboard's own cm size is used when it exceeds 1. Otherwise the reference constants
        // are used.
        double totalCm = horizontal
            ? (_artboardCmW > 1 ? _artboardCmW : RefArtboardCm)
            : ( _artboardCmH > 1 ? _artboardCmH : RefArtboardHeightCm);

        if (pxPerCm > 1 && _artboard.Width > 2 && _canvasScroll is not null)
        {
            // Zoom is floored at 0.05 so a zero or negative value cannot collapse the scale.
            double zoom = Math.Max(0.05, _canvasZoom);
            double offset = horizontal ? _canvasScroll.HorizontalOffset : _canvasScroll.VerticalOffset;
            double pxPerCmVisual = pxPerCm * zoom;
            // Below 0.15 visual px per cm the ruler is left empty, since it was already cleared.
            if (pxPerCmVisual < 0.15) return;

            // Picks the first step whose ticks land at least 6 px apart. If none qualifies, the
            // loop ends holding 100. For example, at 3 px/cm step 1 gives 3 px and step 2 gives 6
            // px, so ticks fall every 2 cm.
            int tickStepCm = 1;
            foreach (int step in new[] { 1, 2, 5, 10, 20, 50, 100 })
            {
                tickStepCm = step;
                if (step * pxPerCmVisual >= 6) break;
            }
            // The label step is the first entry not below the tick step whose spacing fits the
            // widest possible label, which is the total length plus "cm", plus 8 px. If none fits,
            // it ends at 500. For example, at 3 px/cm with a 40 px label, 5→15 and 10→30 are too
            // small and 20→60 fits, so labels go every 20 cm.
            int labelStepCm = tickStepCm;
            int totalCmInt = (int)Math.Ceiling(totalCm);
            double maxLabelW = RulerLabelWidth(totalCmInt + "cm") + 8;
            foreach (int step in new[] { 5, 10, 20, 50, 100, 200, 500 })
            {
                if (step < tickStepCm) continue;
                labelStepCm = step;
                if (step * pxPerCmVisual >= maxLabelW) break;
            }
            // Ticks run one tick step past the artboard length.
            int endCm = totalCmInt + tickStepCm;
            double lastLabelEnd = double.NegativeInfinity;
            for (int cm = 0; cm <= endCm; cm += tickStepCm)
            {
                // Screen position is the artboard origin scaled by zoom, minus the scroll offset,
                // plus the cm distance. Ticks more than 2 px outside the canvas are skipped.
                double pos = originPx * zoom - offset + cm * pxPerCmVisual;
                if (pos < -2 || pos > len + 2) continue;
                // Long ticks fall only on tick values that are also multiples of the label step.
                // For example, tick 2 with label 5 gives long ticks at 0, 10 and 20.
                bool longTick = cm % labelStepCm == 0;
                int tickLen = longTick ? 14 : 7;
                string lbl = cm + "cm";
                double lw = longTick ? RulerLabelWidth(lbl) : 0;
                if (horizontal)
                {
                    canvas.Children.Add(new Line
                    {
                        X1 = pos, X2 = pos, Y1 = 28 - tickLen, Y2 = 28,
                        Stroke = brush, StrokeThickness = 1, IsHitTestVisible = false
                    });
                    // A label is placed only if it ends before the ruler end and starts at least 4
                    // px after the previous label's end, so labels never overlap.
                    if (longTick && pos + 3 + lw < len - 1 && pos + 3 >= lastLabelEnd)
                    {
                        var lblTb = RulerLabel(lbl, brush);
                        Canvas.SetLeft(lblTb, pos + 3);
                        Canvas.SetTop(lblTb, 1);
                        canvas.Children.Add(lblTb);
                        lastLabelEnd = pos + 3 + lw + 4;
                    }
                }
                else
                {
                    canvas.Children.Add(new Line
                    {
                        X1 = 28 - tickLen, X2 = 28, Y1 = pos, Y2 = pos,
                        Stroke = brush, StrokeThickness = 1, IsHitTestVisible = false
                    });
                    if (longTick && pos + 3 + lw < len - 1 && pos + 3 >= lastLabelEnd)
                    {
                        var lblTb = RulerLabel(lbl, brush);
                        // Rotated −90° about its top-left corner, the text runs upward from its
                        // origin. Top is therefore set to the label's far end so the text begins 3
                        // px past the tick.
                        lblTb.RenderTransform = new RotateTransform(-90);
                        lblTb.RenderTransformOrigin = new Point(0, 0);
                        Canvas.SetLeft(lblTb, 2);
                        Canvas.SetTop(lblTb, pos + 3 + lw);
                        canvas.Children.Add(lblTb);
                        lastLabelEnd = pos + 3 + lw + 4;
                    }
                }
            }
            return;
        }

        // Fallback tanpa artboard cm (misal belum render).
        double tickEvery = 10;
        double majorEvery = 50;
        // The fallback ignores zoom and scroll. It draws a tick every 10 px and a longer one every
        // 50 px, and the horizontal ruler also gets a raw pixel-count label from 50 onward.
        for (double d = 0; d < len; d += tickEvery)
        {
            bool major = Math.Abs(d % majorEvery) < 0.1;
            int tickLen = major ? 10 : 5;
            if (horizontal)
            {
                canvas.Children.Add(new Line { X1 = d, X2 = d, Y1 = 28 - tickLen, Y2 = 28,
                    Stroke = brush, StrokeThickness = 1, IsHitTestVisible = false });
                if (major && d > 0)
                {
                    canvas.Children.Add(new TextBlock { Text = ((int)d).ToString(), FontSize = 8,
                        Foreground = brush, IsHitTestVisible = false, Margin = new Thickness(d + 2, 1, 0, 0) });
                }
            }
            else
            {
                canvas.Children.Add(new Line { X1 = 28 - tickLen, X2 = 28, Y1 = d, Y2 = d,
                    Stroke = brush, StrokeThickness = 1, IsHitTestVisible = false });
            }
        }
    }

    // ---------- snap ruler guide ----------
    private static double SnapPct(double value, out bool snapped)
    {
        // Returns the first snap value (the half or a third, in percent) within 0.9 points and
        // sets snapped. Otherwise the value comes back unchanged. For example, 49.3 becomes 50,
        // while 65.5 stays because it is 1.17 from 66.67.
        snapped = false;
        double[] snaps = { 50, 33.33, 66.67 };
        foreach (var s in snaps)
        {
            if (Math.Abs(value - s) <= 0.9)
            {
                snapped = true;
                return s;
            }
        }
        return value;
    }

    private static bool NearSnapGuide(double value)
    {
        // The tolerance is wider than SnapPct's. A value like 48.9 therefore counts as near a
        // guide without being snapped.
        double[] snaps = { 50, 33.33, 66.67 };
        foreach (var s in snaps)
            if (Math.Abs(value - s) <= 1.2) return true;
        return false;
    }

    private void ShowSnapGuides(bool verticalCenterish, bool horizontalCenterish)
    {
        // Old guides are cleared first, so at most one vertical and one horizontal guide exist.
        // Both are always drawn at the artboard centre, whichever snap value triggered them.
        if (_overlay is null || !IsApkDesain) return;
        ClearSnapGuides();
        var red = Hex("#EF4444");
        if (verticalCenterish)
        {
            double x = _artboard.X + _artboard.Width * 0.5;
            _snapGuideV = new Line
            {
                X1 = x, X2 = x, Y1 = _artboard.Y, Y2 = _artboard.Y + _artboard.Height,
                Stroke = red, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            // Z-index 200 lifts the guide above overlay children with a lower index, and
            // IsHitTestVisible = false keeps it from taking mouse input.
            Panel.SetZIndex(_snapGuideV, 200);
            _overlay.Children.Add(_snapGuideV);
        }
        if (horizontalCenterish)
        {
            double y = _artboard.Y + _artboard.Height * 0.5;
            _snapGuideH = new Line
            {
                X1 = _artboard.X, X2 = _artboard.X + _artboard.Width, Y1 = y, Y2 = y,
                Stroke = red, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            Panel.SetZIndex(_snapGuideH, 200);
            _overlay.Children.Add(_snapGuideH);
        }
    }

    private void ClearSnapGuides()
    {
        // Removing the lines and nulling the fields lets the next ShowSnapGuides start clean.
        // Nothing happens without an overlay.
        if (_overlay is null) return;
        if (_snapGuideV is not null) { _overlay.Children.Remove(_snapGuideV); _snapGuideV = null; }
        if (_snapGuideH is not null) { _overlay.Children.Remove(_snapGuideH); _snapGuideH = null; }
    }

    // ---------- keyboard shortcut ----------
    private void OnCorelKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsApkDesain) return;
        // Skipped while a text, password or combo box has focus, so typing there, including
        // Delete, Backspace and Ctrl+C/V, stays with that control.
        if (Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox) return;
        switch (e.Key)
        {
            case Key.F1: _corelTool = CorelTool.Pick; RebuildToolboxButtons(); SetCorelStatus("Tool: Pick (F1) — klik & geser objek"); e.Handled = true; break;
            case Key.F8: _corelTool = CorelTool.Text; RebuildToolboxButtons(); SetCorelStatus("Tool: Teks (F8) — klik canvas untuk tambah baris"); e.Handled = true; break;
            case Key.F6: _corelTool = CorelTool.Rectangle; RebuildToolboxButtons(); SetCorelStatus("Tool: Rectangle (F6) — klik-drag untuk gambar kotak"); e.Handled = true; break;
            case Key.F7: _corelTool = CorelTool.Ellipse; RebuildToolboxButtons(); SetCorelStatus("Tool: Ellipse (F7) — klik-drag untuk gambar lingkaran"); e.Handled = true; break;
            case Key.F9: _corelTool = CorelTool.Freehand; RebuildToolboxButtons(); SetCorelStatus("Tool: Freehand (F9) — tahan & gambar bebas"); e.Handled = true; break;
            case Key.F10: _corelTool = CorelTool.Shape; RebuildToolboxButtons(); SetCorelStatus("Tool: Shape (F10) — pilih bentuk lalu klik-drag"); e.Handled = true; break;
            case Key.Z:
                // Plain Z picks the Zoom tool, Ctrl+Shift+Z redoes and Ctrl alone undoes. Handled
                // is set only when undo or redo returns true, so the key keeps routing when there
                // is nothing to do.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    _corelTool = CorelTool.Zoom;
                    RebuildToolboxButtons();
                    SetCorelStatus("Tool: Zoom — scroll / Ctrl+scroll");
                    e.Handled = true;
                }
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    {
                        if (_canEdit && RedoDesign()) e.Handled = true;
                    }
                    else if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit && UndoDesign())
                        e.Handled = true;
                }
                break;
            // Escape returns to Pick, clears the selection and refreshes every selection-dependent
            // panel, passing null with force: true to the Nama style bar.
            case Key.Escape: _corelTool = CorelTool.Pick; ClearSelection(); RebuildToolboxButtons(); DrawLogos(); RefreshCorelPropertyBar(); RefreshNamaStyleBar(null, force: true); RefreshCorelObjectList(); SetCorelStatus("Tool: Pick — seleksi dibersihkan"); e.Handled = true; break;
            case Key.G:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit)
                {
                    GroupSelectedObjects();
                    e.Handled = true;
                }
                break;
            case Key.U:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit)
                {
                    UngroupSelectedObjects();
                    e.Handled = true;
                }
                break;
            case Key.OemPlus:
            case Key.Add:
                // Zoom steps multiply or divide by 1.1. HasFlag accepts Ctrl combined with other
                // modifiers, unlike the exact == checks used for G, U, Y, X, C, V and D.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    SetCanvasZoom(_canvasZoom * 1.1);
                    e.Handled = true;
                }
                break;
            case Key.D0:
            case Key.NumPad0:
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    // Ctrl+0 on either the main row or the numpad fits the canvas to the view.
                    FitCanvasToView();
                    e.Handled = true;
                }
                break;
            case Key.OemMinus:
            case Key.Subtract:
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    SetCanvasZoom(_canvasZoom / 1.1);
                    e.Handled = true;
                }
                break;
            case Key.Y:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit && RedoDesign())
                    e.Handled = true;
                break;
            case Key.X:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit && CutSelectedDesignObject())
                    e.Handled = true;
                break;
            case Key.C:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit && CopySelectedDesignObject())
                    e.Handled = true;
                break;
            case Key.V:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit && PasteDesignClipboard())
                    e.Handled = true;
                break;
            case Key.D:
                if (Keyboard.Modifiers == ModifierKeys.Control && _canEdit && DuplicateSelectedDesignObject())
                    e.Handled = true;
                break;
            case Key.Delete:
            case Key.Back:
                // Delete and Backspace need no modifier. Handled is set only when an object was
                // actually removed.
                if (_canEdit && TryDeleteSelectedObject())
                    e.Handled = true;
                break;
        }
    }

    // ============================================================
    // Text context menu
    // ============================================================
    private void ShowTextObjectContextMenu(FrameworkElement target, bool forText = true)
    {
        // Does nothing when editing is off. Otherwise it builds a fresh menu on each call, passing
        // forText through, then attaches it to target and opens it at the mouse position.
        if (!_canEdit) return;
        var menu = BuildCorelObjectContextMenu(forText);
        target.ContextMenu = menu;
        menu.PlacementTarget = target;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
    }
}
