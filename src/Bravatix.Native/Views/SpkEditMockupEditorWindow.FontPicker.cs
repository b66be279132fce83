/*
 * Turns a ComboBox into a font picker and renders name lines into cached bitmaps.
 * FillFontPreviewCombo fills the combo with fonts and selects the current one. It then calls
 * AttachFontSidePreview, which intercepts the combo's mouse and keyboard input and opens a popup
 * instead. The popup holds a font list beside a preview card, and the list is refilled from the
 * combo each time the popup opens. Hovering over the list changes its selection and refreshes the
 * preview; a click or Enter writes the choice back to combo.SelectedItem. Separately,
 * GetOrRenderNamaLocalBitmap keys a per-logo cache on every render input and only calls
 * RenderNamaPreviewPng and BitmapFromPngBytes when that key changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>
    /// Builds the sample-text choices: the literal "Nama" first, then one entry per roster row of
    /// each non-jasa job, in first-seen order. Duplicates are dropped case-insensitively and the
    /// first spelling is kept, so "Alpha" then "alpha " yields only "Alpha".
    /// </summary>
    private List<string> CollectNamaSampleOptions()
    {
        var list = new List<string> { "Nama" };
        foreach (var job in _spk.Jobs.Where(j => !j.IsJasa))
        {
            foreach (var row in job.NameRoster)
            {
                // A row with at least one line uses its first line; otherwise it uses Name, and a
                // null Name becomes "", which the length check then skips.
                var n = (row.Lines?.Count > 0 ? row.Lines[0] : row.Name ?? "").Trim();
                if (n.Length > 0 && !list.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                    list.Add(n);
            }
        }

        return list;
    }

    /// <summary>
    /// A null job or a null mark compares unequal, so the result is false.
    /// </summary>
    private static bool IsNamaMark(SpkJobItem? job) =>
        string.Equals(job?.StudioJasaMark, "nama", StringComparison.OrdinalIgnoreCase);

    private void FillFontPreviewCombo(ComboBox combo, string current, double previewSize, Func<string>? sampleText = null)
    {
        // Held true for the whole clear, add and select sequence, and reset in finally so it is
        // false again even if filling throws.
        _suppressFontApply = true;
        try
        {
            combo.ItemTemplate = FontPreviewTemplate(previewSize);
            combo.Items.Clear();
            foreach (var f in CorelNamaFonts())
                combo.Items.Add(f);
            // A blank current value falls back to the first CorelNamaFonts entry. A trimmed value
            // that is missing from the list is inserted at index 0 so it can still be selected,
            // e.g. " Foo " becomes "Foo" at the top.
            var cur = string.IsNullOrWhiteSpace(current) ? CorelNamaFonts()[0] : current.Trim();
            if (!combo.Items.Contains(cur))
                combo.Items.Insert(0, cur);
            combo.SelectedItem = cur;
        }
        finally
        {
            _suppressFontApply = false;
        }

        // Runs after the flag is reset; without a sample provider the preview shows "Aa Bb" as its
        // sample.
        AttachFontSidePreview(combo, sampleText ?? (() => "Aa Bb"));
    }

    /// <summary>Popup pratinjau samping: daftar font + kartu vertikal. Tidak memakai ScrollChanged agar scroll mulus.</summary>
    private void AttachFontSidePreview(ComboBox combo, Func<string> sampleText)
    {
        var list = new ListBox { Width = 210, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0, 2, 0, 2) };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        list.ItemTemplate = FontPreviewTemplate(15);
        var itemStyle = new Style(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
        itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        var hover = new Trigger { Property = ListBoxItem.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, Hex("#F1F5F9")));
        itemStyle.Triggers.Add(hover);
        var sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Control.BackgroundProperty, Hex("#E2E8F0")));
        itemStyle.Triggers.Add(sel);
        list.ItemContainerStyle = itemStyle;

        var previewTitle = new TextBlock { Text = "Pratinjau", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Hex("#64748B"), Margin = new Thickness(14, 10, 14, 0) };
        var previewName = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Hex("#0F172A"), Margin = new Thickness(14, 2, 14, 8), TextTrimming = TextTrimming.CharacterEllipsis };
        var previewMain = new TextBlock
        {
            FontSize = 44, FontWeight = FontWeights.Bold, Foreground = Hex("#0F172A"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(16, 8, 16, 4),
        };
        var previewSub = new TextBlock
        {
            Text = "ABC abc 0123",
            FontSize = 18,
            Foreground = Hex("#334155"),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(16, 0, 16, 12),
        };
        var previewCard = new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(12, 0, 12, 12),
            Padding = new Thickness(8),
            MinHeight = 150,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { previewMain, previewSub },
            },
        };
        var previewPane = new DockPanel
        {
            LastChildFill = true,
            Width = 280,
            Children = { previewTitle, previewName, previewCard },
        };
        DockPanel.SetDock(previewTitle, Dock.Top);
        DockPanel.SetDock(previewName, Dock.Top);

        // The three column widths (210 + 1 + 280) must match the constants in ResizePopupToList,
        // which sizes the shell and popup to their sum of 491.
        var body = new Grid { Height = 340 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        var divider = new Border { Background = Hex("#E2E8F0"), Width = 1, Margin = new Thickness(0, 4, 0, 4) };
        Grid.SetColumn(list, 0);
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(previewPane, 2);
        body.Children.Add(list);
        body.Children.Add(divider);
        body.Children.Add(previewPane);

        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(0, 2, 0, 2),
            Child = body,
            SnapsToDevicePixels = true,
        };
        // StaysOpen is true, so clicks elsewhere do not close the popup by themselves; closing on
        // an outside click is handled by the watcher created in Opened.
        var picker = new Popup
        {
            Placement = PlacementMode.Bottom,
            PlacementTarget = combo,
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            PopupAnimation = PopupAnimation.Fade,
            VerticalOffset = 2,
            Child = shell,
        };
        // Shared by the Opened and Closed handlers: it is created on each open and disposed and
        // cleared on each close.
        PopupOutsideClickWatcher? outsideClick = null;

        // Item height comes from the first realized container (at least 24), or 30 when none
        // exists yet. List height is n*itemH+6 clamped to 36..300, e.g. 20 fonts at 30 gives 606,
        // which becomes 300. The preview height is then max(48, 304-120) = 184, with a font size
        // of min(40, 77.28) = 40, or min(22, 51.52) = 22 for handwriting substitutes.
        void ResizePopupToList()
        {
            var itemH = 30.0;
            if (list.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement first)
                itemH = Math.Max(24, first.ActualHeight + first.Margin.Top + first.Margin.Bottom);
            var n = list.HasItems ? list.Items.Count : 1;
            const double listWidth = 210;
            const double dividerWidth = 1;
            const double previewWidth = 280;
            var bodyW = listWidth + dividerWidth + previewWidth;
            var listH = Math.Max(36, Math.Min(300, n * itemH + 6));
            var listOuterH = listH + 4;
            var previewMainH = Math.Max(48, listOuterH - 120);
            previewMain.Height = previewMainH;
            // These sizes last only until the next selection change, because
            // UpdatePreviewFromSelection sets FontSize to 24 or 22.
            previewMain.FontSize = UsesGenericHandwritingSubstitute(combo.SelectedItem as string)
                ? Math.Min(22, previewMainH * 0.28)
                : Math.Min(40, previewMainH * 0.42);
            previewSub.FontSize = UsesGenericHandwritingSubstitute(combo.SelectedItem as string) ? 12 : 16;
            list.Width = listWidth;
            shell.Width = bodyW;
            picker.Width = bodyW;
            list.Height = listH;

            // Changing HorizontalOffset makes the Popup recompute its placement, so the nudge by
            // 0.1 and back re-places it under the combo after the width change.
            void Reposition()
            {
                if (!picker.IsOpen)
                    return;
                picker.HorizontalOffset = 0;
                picker.VerticalOffset = 2;
                var off = picker.HorizontalOffset;
                picker.HorizontalOffset = off + 0.1;
                picker.HorizontalOffset = off;
                if (picker.Child is UIElement child)
                    child.InvalidateVisual();
            }

            Reposition();
            // The second pass runs at Render priority, after layout has applied the new sizes.
            Dispatcher.BeginInvoke(Reposition, System.Windows.Threading.DispatcherPriority.Render);
        }

        // Opening copies every combo item into the list, including a current font that was
        // inserted at index 0, and mirrors the combo's selection before sizing. Closing only
        // clears IsOpen, which raises Closed.
        void TogglePopup(bool open)
        {
            if (open)
            {
                list.Items.Clear();
                foreach (var f in combo.Items)
                    list.Items.Add(f);
                list.SelectedItem = combo.SelectedItem;
                ResizePopupToList();
            }
            picker.IsOpen = open;
        }

        // The font comes from the list selection, then the combo, then "". A blank sample or
        // "Nama" shows the font name alone on one line at size 24; any other sample shows the
        // sample above the font name, wrapped, at size 22. Both cases switch to normal weight and
        // italic.
        void UpdatePreviewFromSelection()
        {
            var font = list.SelectedItem as string ?? combo.SelectedItem as string ?? "";
            var sample = sampleText()?.Trim();
            previewName.Text = font;
            previewMain.FontFamily = FontWithCorelFallback(font);
            previewMain.FontWeight = FontWeights.Normal;
            previewMain.FontStyle = FontStyles.Italic;
            if (string.IsNullOrWhiteSpace(sample) || sample == "Nama")
            {
                previewMain.Text = font;
                previewMain.FontSize = 24;
                previewMain.TextAlignment = TextAlignment.Center;
                previewMain.MaxWidth = double.PositiveInfinity;
                previewMain.TextWrapping = TextWrapping.NoWrap;
                previewMain.LineHeight = double.NaN;
                previewMain.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            }
            else
            {
                previewMain.Text = $"{sample}\n{font}";
                previewMain.FontSize = 22;
                previewMain.TextAlignment = TextAlignment.Center;
                previewMain.MaxWidth = double.PositiveInfinity;
                previewMain.TextWrapping = TextWrapping.Wrap;
                previewMain.LineHeight = double.NaN;
                previewMain.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            }
        }

        picker.Opened += (_, _) =>
        {
            // Refreshed before the deferred resize, so on open the resize's font size is the one
            // that ends up applied.
            outsideClick = new PopupOutsideClickWatcher(combo as FrameworkElement, shell);
            UpdatePreviewFromSelection();
            // Deferred so the list has generated its first container and ResizePopupToList can
            // measure its real height.
            Dispatcher.BeginInvoke(ResizePopupToList, System.Windows.Threading.DispatcherPriority.Render);
        };
        picker.Closed += (_, _) =>
        {
            outsideClick?.Dispose();
            outsideClick = null;
            // Releases the window's mouse capture if it is still held, and clears IsDropDownOpen
            // so DropDownOpened can fire again next time.
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            combo.IsDropDownOpen = false;
        };

        // Marked handled so the combo's built-in dropdown does not open; each click toggles the
        // custom popup instead.
        combo.PreviewMouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            combo.Focus();
            TogglePopup(!picker.IsOpen);
        };

        // While closed, F4, Enter, or Space with a TextBox focused opens the popup. While open,
        // Enter commits the list selection, Escape closes without changes, and arrow or page keys
        // move focus to the list. The key press that moves focus is consumed, so it does not move
        // the selection itself.
        combo.PreviewKeyDown += (_, e) =>
        {
            if (!picker.IsOpen)
            {
                if (e.Key is Key.F4 or Key.Enter || (e.Key == Key.Space && Keyboard.FocusedElement is TextBox))
                {
                    e.Handled = true;
                    TogglePopup(true);
                }

                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                combo.SelectedItem = list.SelectedItem;
                TogglePopup(false);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                TogglePopup(false);
            }
            else if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.PageUp || e.Key == Key.PageDown)
            {
                e.Handled = true;
                list.Focus();
            }
        };

        // Hovering selects the item under the pointer, and through SelectionChanged this updates
        // the preview live.
        list.PreviewMouseMove += (_, e) => list.SelectedItem = FindPopupListItem(list, e.GetPosition(list));
        list.SelectionChanged += (_, _) => UpdatePreviewFromSelection();
        // Commits the item under the pointer, falling back to the current list selection when
        // there is none.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            var item = FindPopupListItem(list, e.GetPosition(list));
            combo.SelectedItem = item ?? list.SelectedItem;
            TogglePopup(false);
        };
        // Handles Enter and Escape once focus is inside the list, since the combo's PreviewKeyDown
        // no longer receives those keys.
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                combo.SelectedItem = list.SelectedItem;
                TogglePopup(false);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                TogglePopup(false);
            }
        };
        // Replaces default wheel scrolling with fixed 40-unit steps clamped to
        // 0..ScrollableHeight. A negative Delta scrolls down, and nothing happens when the content
        // does not overflow.
        list.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            var sv = FindScrollViewer(list);
            var offset = sv?.VerticalOffset ?? 0;
            var maxOff = sv?.ScrollableHeight ?? 0;
            if (sv == null || maxOff <= 0)
                return;
            var step = 40;
            sv.ScrollToVerticalOffset(e.Delta < 0
                ? Math.Min(offset + step, maxOff)
                : Math.Max(offset - step, 0));
        };

        // Covers any other way the combo's dropdown gets opened by routing it to the custom popup.
        combo.DropDownOpened += (_, _) =>
        {
            TogglePopup(true);
        };
    }

    /// <summary>
    /// Both Text and FontFamily bind to the item string itself, so each entry is drawn in the font
    /// it names. Size is fixed per template: 15 in the popup list, and the caller's previewSize in
    /// the combo.
    /// </summary>
    private static DataTemplate FontPreviewTemplate(double size)
    {
        var tpl = new DataTemplate();
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new Binding());
        factory.SetBinding(TextBlock.FontFamilyProperty, new Binding());
        factory.SetValue(TextBlock.FontSizeProperty, size);
        factory.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
        factory.SetValue(TextBlock.FontStyleProperty, FontStyles.Normal);
        factory.SetValue(TextBlock.ForegroundProperty, Brushes.Black);
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));
        factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        tpl.VisualTree = factory;
        return tpl;
    }

    /// <summary>Per logo: reuse bitmap render per konten.</summary>
    private BitmapSource GetOrRenderNamaLocalBitmap(SpkEditLogoEntry logo, SpkJobItem job, SpkDesignPlacement place)
    {
        try
        {
            var lines = ResolveNamaLinesForLogo(logo, job);
            var hex = ResolveNamaColorForLogo(logo, job);
            var align = ResolveNamaAlignForLogo(logo, job);
            // Key parts, joined with "|": content source, color, alignment, each line's text,
            // font, size and style, curve and path offset to three decimals, curve mode, path
            // points to one decimal, and letter spacing. Any change re-renders, but a curve of
            // 0.12345 versus 0.1234 rounds to the same "0.123" and reuses the old bitmap.
            var snapshotHash = string.Join("|",
                HasNamaContentOverride(logo) ? "own" : "job",
                hex,
                align,
                string.Join(";", lines.Select(l => $"{l.Text}:{l.Font}:{l.Size}:{l.Bold}:{l.Italic}")),
                place.EffectiveCurve.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                place.EffectiveCurveMode,
                place.PathPoints is { Count: > 0 }
                    ? string.Join(";", place.PathPoints.Select(p => $"{p.X.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)},{p.Y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}"))
                    : "",
                place.LetterSpacing?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                place.EffectivePathOffset.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            // One entry per logo.Key; a new snapshot replaces the previous bitmap rather than
            // adding another.
            if (_namaLocalBmp.TryGetValue(logo.Key, out var cached) && cached.Item1 == snapshotHash)
                return cached.Item2;

            var bmp = BitmapFromPngBytes(RenderNamaPreviewPng(lines, hex, align, place.EffectiveCurve,
                place.EffectiveCurveMode, place.LetterSpacing, place.EffectivePathOffset, place.PathPoints));
            // A failed decode is not cached, so the next call tries to render again.
            if (bmp == null)
                return null;
            _namaLocalBmp[logo.Key] = (snapshotHash, bmp);
            return bmp;
        }
        catch
        {
            // Any exception falls back to the job's design file, trying DesignFileUrl then
            // DesignerFileUrl, loaded at 512. That result is not cached, and null is returned when
            // both are blank.
            var bmp0 = job.DesignFileUrl ?? job.DesignerFileUrl;
            return string.IsNullOrWhiteSpace(bmp0)
                ? null
                : NativeImageLoader.LoadLogoBitmap(bmp0, 512, _logoCacheBust);
        }
    }

    private static BitmapSource BitmapFromPngBytes(byte[] png)
    {
        // Fewer than 32 bytes is treated as no image.
        if (png == null || png.Length < 32)
            return null;
        using var ms = new MemoryStream(png);
        // OnLoad decodes all pixels before the stream is disposed, and Freeze lets the frame be
        // shared across threads.
        var dec = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = dec.Frames.FirstOrDefault();
        if (frame == null)
            return null;
        if (frame.CanFreeze)
            frame.Freeze();
        return frame;
    }

    /// <summary>Render nama (1–8 baris) ke PNG transparan — glyph per huruf bila arah=lengkung (TextArcLayout).</summary>
    private static byte[] RenderNamaPreviewPng(
        IReadOnlyList<NamaPreviewLine> lines,
        string colorHex,
        string align,
        double curve = 0,
        string curveMode = "arc",
        double? letterSpacing = null,
        double pathOffsetEm = 0,
        IReadOnlyList<SpkAnnotationPoint> pathPoints = null)
    {
        // Keeps at most 8 non-blank lines; with none, a single placeholder "Nama" in Arial at 100,
        // bold, is drawn.
        var named = lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Take(8).ToList();
        if (named.Count == 0)
            named.Add(NamaPreviewLine.FromText("Nama", "Arial", 100, true, false));

        Brush fore;
        try
        {
            // A missing or unparseable color throws in the conversion or cast and falls back to
            // white.
            fore = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)!);
        }
        catch
        {
            fore = Brushes.White;
        }

        if (fore.CanFreeze)
            fore.Freeze();

        // Base size is 136 for one line and 112 for several, with a gap of 18% (112 gives 20.16).
        // Each line's size is max(18, base*Size/100), so Size 50 on a single line gives 68, and
        // Size 10 gives 13.6, which becomes 18.
        var baseSize = named.Count > 1 ? 112d : 136d;
        var gapBetweenLines = baseSize * 0.18;
        var curveMode0 = (curveMode ?? "arc").Trim().ToLowerInvariant();
        var align0 = (align ?? "center").Trim().ToLowerInvariant();

        var perLine = new List<(TextArcLayout.LayoutResult Layout, double GlyphBox, double EmLine)>();
        var chordTotal = 0d;
        foreach (var namaLine in named)
        {
            var sizing = Math.Max(18d, baseSize * (namaLine.Size ?? 100) / 100d);
            // Bold applies unless explicitly false; italic applies only when explicitly true.
            var tf = TextArcLayout.MakeTypeface(namaLine.Font, namaLine.Bold != false, namaLine.Italic == true);
            TextArcLayout.LayoutResult layout;
            if (curveMode0 == "bezier" && pathPoints is { Count: >= 2 })
            {
                // Path points are percentages scaled to a 900-unit square, so (50,20) becomes
                // (450,180). With x running from 90 to 810, the flatness limit is 720*0.045 =
                // 32.4. A smaller vertical spread is laid out as a straight arc with curve 0 and
                // no path offset.
                var pts = pathPoints.Select(p => new Point(p.X / 100d * 900d, p.Y / 100d * 900d)).ToList();
                var minPtY = pts.Min(p => p.Y);
                var maxPtY = pts.Max(p => p.Y);
                var spanX = Math.Abs(pts[pts.Count - 1].X - pts[0].X);
                layout = maxPtY - minPtY <= Math.Max(4d, spanX * 0.045)
                    ? TextArcLayout.LayoutOnArc(namaLine.Text.Trim(), tf, sizing, fore, 0, "arc", letterSpacing, 0, align0, 1600)
                    : TextArcLayout.LayoutOnBezier(namaLine.Text.Trim(), tf, sizing, fore, pts, letterSpacing, pathOffsetEm);
            }
            else
            {
                layout = TextArcLayout.LayoutOnArc(namaLine.Text.Trim(), tf, sizing, fore, curve, curveMode0, letterSpacing, pathOffsetEm, align0, 1600);
            }

            // The tallest glyph height, at least the line size, serves as that line's height and
            // as vertical padding in the bounds pass.
            var glyphBox = Math.Max(sizing, layout.Glyphs.Count > 0 ? layout.Glyphs.Max(g => g.Ft.Height) : sizing);
            perLine.Add((layout, glyphBox, sizing));
            chordTotal = Math.Max(chordTotal, layout.ChordWidth);
        }

        const double padX = 22;
        const double padY = 20;
        var chordH = perLine.Count == 0 ? baseSize : perLine.Max(p => p.GlyphBox);
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        double cumY = 0;
        // Each glyph extends X±Width horizontally and Y±glyphBox vertically, offset by the running
        // total of earlier line heights plus gaps; the drawing loop advances with the same step.
        foreach (var (layout, glyphBox, _) in perLine)
        {
            foreach (var g in layout.Glyphs)
            {
                minX = Math.Min(minX, g.X - g.Width);
                maxX = Math.Max(maxX, g.X + g.Width);
                minY = Math.Min(minY, g.Y + cumY - glyphBox);
                maxY = Math.Max(maxY, g.Y + cumY + glyphBox);
            }

            cumY += glyphBox + gapBetweenLines;
        }

        // Bounds stay inverted only when no line produced any glyph; the box then falls back to
        // the widest chord by the tallest glyph box.
        if (minX > maxX)
        {
            minX = 0;
            maxX = chordTotal;
            minY = 0;
            maxY = chordH;
        }

        // The size is the bounds plus padding on each side plus 20% of chordH, clamped to 8..1800
        // by 8..1200. For example, 600 wide with chordH 136 gives 600+44+27.2, which rounds up to
        // 672. dx and dy move the leftmost and topmost extents to the padding edge.
        var bw = Math.Clamp((int)Math.Ceiling(maxX - minX + padX * 2 + chordH * 0.2), 8, 1800);
        var bh = Math.Clamp((int)Math.Ceiling(maxY - minY + padY * 2 + chordH * 0.2), 8, 1200);
        var dx = padX - minX;
        var dy = padY - minY;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            double cum = 0;
            foreach (var (layout, glyphBox, _) in perLine)
            {
                foreach (var g in layout.Glyphs)
                {
                    var px = g.X + dx;
                    var py = g.Y + dy + cum;
                    // Each glyph rotates by RotDeg around its anchor point and is drawn centered
                    // horizontally on it and vertically within its line's glyph box.
                    dc.PushTransform(new RotateTransform(g.RotDeg, px, py));
                    dc.DrawText(g.Ft, new Point(px - g.Width / 2, py - glyphBox / 2));
                    dc.Pop();
                }

                cum += glyphBox + gapBetweenLines;
            }
        }

        // At 96 dpi one unit equals one pixel, so bw and bh are the pixel size.
        var rtb = new RenderTargetBitmap(bw, bh, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        var displayBmp = CropOpaqueBitmap(rtb, 6);
        // When a curved or bezier result crops below 4 pixels, it is rendered once more flat, with
        // no offset and no path; that call has hadArc false, so it cannot recurse again. A flat
        // result that is still tiny uses the uncropped bitmap.
        var hadArc = Math.Abs(curve) >= 0.01 || curveMode0 == "bezier";
        if ((displayBmp.PixelWidth < 4 || displayBmp.PixelHeight < 4) && hadArc)
            return RenderNamaPreviewPng(lines, colorHex, align, 0, "arc", letterSpacing, 0, null);
        if (displayBmp.PixelWidth < 4 || displayBmp.PixelHeight < 4)
            displayBmp = rtb;

        // Encoded to PNG bytes, which GetOrRenderNamaLocalBitmap decodes back through
        // BitmapFromPngBytes.
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(displayBmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

}
