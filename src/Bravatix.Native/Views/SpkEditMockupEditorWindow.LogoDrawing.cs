/*
 * Builds the logo layer of the mockup editor's artboard, along with helpers used around it.
 * DrawLogos clears the overlay canvas. It then creates one positioned, flipped and rotated Grid
 * for each placed logo job of the active mockup, wires drag handlers to it, and adds resize
 * handles for the main selection. Afterwards it draws annotations, the curve guide for a selected
 * nama mark, and the scale label. DrawSelectedNamaPathGuide edits the placement's PathPoints in
 * place, drops the cached nama bitmap and calls DrawLogos again, so each redraw starts from an
 * empty overlay. Static helpers crop transparent margins, downscale large PNGs, list fonts and
 * swatches, and normalize the hex strings used by the modal RGB picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPoint = System.Windows.Point;
using MediaStretch = System.Windows.Media.Stretch;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>
    /// Finds the bounding box of pixels whose fourth byte is at least 12 and grows it by pad on
    /// each side, clamped to the image. Returns that box as a CroppedBitmap, or the source itself
    /// when no pixel passes or the padded box covers the whole image. Example: in a 100x50 image
    /// with kept pixels at x 10..89 and y 5..44, pad 4 gives Int32Rect(6, 1, 88, 48).
    /// </summary>
    private static BitmapSource CropOpaqueBitmap(BitmapSource source, int pad)
    {
        var w = source.PixelWidth;
        var h = source.PixelHeight;
        // Assumes 4 bytes per pixel, so the test below reads byte 3 of each pixel as its alpha.
        var stride = w * 4;
        var px = new byte[stride * h];
        source.CopyPixels(px, stride, 0);
        // Sentinels: the minimums start past the image and the maximums at -1, so maxX stays
        // negative when no pixel is kept.
        var minX = w;
        var minY = h;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < h; y++)
        {
            var row = y * stride;
            for (var x = 0; x < w; x++)
            {
                // Pixels with alpha below 12 out of 255 are ignored, so nearly invisible pixels do
                // not widen the box.
                if (px[row + x * 4 + 3] < 12)
                {
                    continue;
                }

                if (x < minX)
                {
                    minX = x;
                }

                if (y < minY)
                {
                    minY = y;
                }

                if (x > maxX)
                {
                    maxX = x;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        if (maxX < 0)
        {
            return source;
        }

        minX = Math.Max(0, minX - pad);
        minY = Math.Max(0, minY - pad);
        maxX = Math.Min(w - 1, maxX + pad);
        maxY = Math.Min(h - 1, maxY + pad);
        var cw = maxX - minX + 1;
        var ch = maxY - minY + 1;
        // The early return needs both axes to be full. Cropping along only one axis still produces
        // a CroppedBitmap.
        if (cw >= w && ch >= h)
        {
            return source;
        }

        return new CroppedBitmap(source, new Int32Rect(minX, minY, cw, ch));
    }

    /// <summary>
    /// PNG nama di atas ~900 KB diperkecil resolusinya sebelum upload.
    /// </summary>
    private static byte[] ShrinkNamaPngForUpload(byte[] png)
    {
        const long maxBytes = 900_000;
        // Null input, input under 80 bytes and input already at or under the limit are all
        // returned untouched.
        if (png == null || png.Length < 80 || png.Length <= maxBytes)
        {
            return png;
        }

        try
        {
            using var ms = new MemoryStream(png);
            var frame = BitmapDecoder
                .Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames[0];
            // The scale treats file size as proportional to pixel count, so each side is scaled by
            // the square root of the byte ratio, clamped to 0.35..0.92. Example: a 3,600,000-byte
            // PNG gives sqrt(0.25) = 0.5, so a 2000x1000 frame becomes 1000x500.
            var ratio = Math.Sqrt(maxBytes / (double)png.Length);
            ratio = Math.Clamp(ratio, 0.35, 0.92);
            // Each side is kept at least 8 pixels, so tiny frames never scale to zero.
            var nw = Math.Max(8, (int)Math.Round(frame.PixelWidth * ratio));
            var nh = Math.Max(8, (int)Math.Round(frame.PixelHeight * ratio));
            var scaled = new TransformedBitmap(
                frame,
                new ScaleTransform(nw / (double)frame.PixelWidth, nh / (double)frame.PixelHeight));
            scaled.Freeze();
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(scaled));
            using var omem = new MemoryStream();
            enc.Save(omem);
            var outBytes = omem.ToArray();
            // Only one pass is made. The original bytes are kept if re-encoding did not shrink
            // them, and the output can still be above maxBytes.
            return outBytes.Length < png.Length ? outBytes : png;
        }
        catch
        {
            // A decode or encode failure falls back to the original bytes instead of throwing.
            return png;
        }
    }

    /// <summary>
    /// A fixed list of font family names offered for nama text. Each call builds a new array.
    /// </summary>
    private static string[] CorelNamaFonts() =>
    [
        "Arial Black",
        "Impact",
        "Arial",
        "Arial Narrow",
        "Agency FB",
        "Bahnschrift",
        "Bauhaus 93",
        "Britannic Bold",
        "Century Gothic",
        "Copperplate Gothic Bold",
        "Eras Bold ITC",
        "Franklin Gothic Heavy",
        "Gill Sans Ultra Bold",
        "Haettenschweiler",
        "Playbill",
        "Rockwell Extra Bold",
        "Showcard Gothic",
        "Stencil",
        "Times New Roman",
        "Verdana"
    ];

    /// <summary>
    /// Forty-eight swatches: a ramp of eight greys, then eight groups of five colors.
    /// </summary>
    private static string[] NamaColorSwatches() =>
    [
        "#FFFFFF", "#F5F5F4", "#D4D4D4", "#A3A3A3", "#737373", "#404040", "#171717", "#000000",
        "#FECACA", "#FCA5A5", "#EF4444", "#B91C1C", "#7F1D1D",
        "#FED7AA", "#FDBA74", "#F97316", "#C2410C", "#9A3412",
        "#FEF08A", "#FDE047", "#EAB308", "#A16207", "#854D0E",
        "#BBF7D0", "#86EFAC", "#22C55E", "#15803D", "#14532D",
        "#A5F3FC", "#67E8F9", "#06B6D4", "#0E7490", "#164E63",
        "#BFDBFE", "#93C5FD", "#3B82F6", "#1D4ED8", "#1E3A8A",
        "#DDD6FE", "#C4B5FD", "#8B5CF6", "#6D28D9", "#4C1D95",
        "#FBCFE8", "#F9A8D4", "#EC4899", "#BE185D", "#831843"
    ];

    /// <summary>
    /// Returns an uppercase "#RGB" or "#RRGGBB" string, adding a missing '#', and returns null for
    /// blank, wrong-length or unparsable input. Example: " a1b2c3 " becomes "#A1B2C3". A
    /// nine-character "#AARRGGBB" fails the length check before it is ever parsed.
    /// </summary>
    private static string? NormalizeHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return null;
        }

        var s = hex.Trim();
        if (!s.StartsWith('#'))
        {
            s = "#" + s;
        }

        if (s.Length is not (4 or 7))
        {
            return null;
        }

        try
        {
            // ColorConverter serves only as a validator here. It throws on characters that are not
            // hex, and the catch turns that into null.
            _ = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s);
            return s.ToUpperInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shows a modal RGB dialog seeded from currentHex, using white when it is missing or invalid.
    /// Returns the chosen "#RRGGBB", or null if the dialog closes without Pakai.
    /// </summary>
    private string? PickNamaColor(string? currentHex)
    {
        // White is the default, and any parse failure leaves it unchanged.
        int r = 255, g = 255, b = 255;
        try
        {
            var parsed = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(NormalizeHex(currentHex) ?? "#FFFFFF");
            r = parsed.R;
            g = parsed.G;
            b = parsed.B;
        }
        catch
        {
        }

        // Only the Pakai click handler assigns result.
        string? result = null;
        var dlg = new Window
        {
            Title = "Warna nama",
            Width = 360,
            Height = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = Hex("#0F172A"),
            ResizeMode = ResizeMode.NoResize
        };

        // Declared before UpdatePreview so the local function can capture them. Both are assigned
        // just below, before any slider event can fire.
        Border? preview = null;
        TextBlock? hexLabel = null;

        // Reads the captured r, g and b, which the row callbacks overwrite.
        string CurrentHex() => $"#{r:X2}{g:X2}{b:X2}";

        void UpdatePreview()
        {
            if (preview is not null)
            {
                preview.Background = Hex(CurrentHex());
            }

            if (hexLabel is not null)
            {
                hexLabel.Text = CurrentHex();
            }
        }

        preview = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            Background = Hex(CurrentHex()),
            BorderBrush = Hex("#64748B"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 12, 0)
        };

        hexLabel = new TextBlock
        {
            Text = CurrentHex(),
            Foreground = MediaBrushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas")
        };

        var rowsPanel = new StackPanel { Margin = new Thickness(16) };
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        headerRow.Children.Add(preview);
        headerRow.Children.Add(hexLabel);
        rowsPanel.Children.Add(headerRow);

        // Builds a label, a text box and a 0..255 slider that stay in step. Sliding writes the
        // rounded value into the box. Leaving the box parses the text, clamps it and pushes it to
        // the slider.
        StackPanel RgbRow(string label, int value, Action<int> onChange)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock { Text = label, Width = 22, Foreground = MediaBrushes.White, VerticalAlignment = VerticalAlignment.Center });
            var textBox = new TextBox
            {
                Width = 52,
                Text = value.ToString(),
                Margin = new Thickness(8, 0, 8, 0),
                Background = Hex("#111827"),
                Foreground = MediaBrushes.White,
                BorderThickness = new Thickness(1),
                BorderBrush = Hex("#334155")
            };

            var slider = new Slider { Width = 180, Minimum = 0, Maximum = 255, Value = value, VerticalAlignment = VerticalAlignment.Center };
            // Setting slider.Value from the text box handler also raises this event, which
            // rewrites the box with the clamped number.
            slider.ValueChanged += (_, _) =>
            {
                var v = (int)Math.Round(slider.Value);
                textBox.Text = v.ToString();
                onChange(v);
                UpdatePreview();
            };
            textBox.LostKeyboardFocus += (_, _) =>
            {
                // Unparsable text reverts to the value the row was created with, not to the last
                // slider position. Example: "300" clamps to 255, while "abc" returns to the
                // opening value.
                if (!int.TryParse(textBox.Text.Trim(), out var v))
                {
                    v = value;
                }

                v = Math.Clamp(v, 0, 255);
                slider.Value = v;
                onChange(v);
                UpdatePreview();
            };

            row.Children.Add(textBox);
            row.Children.Add(slider);
            return row;
        }

        // Each callback writes its own captured channel local, which CurrentHex reads when the
        // preview or the result is built.
        rowsPanel.Children.Add(RgbRow("R", r, v => r = v));
        rowsPanel.Children.Add(RgbRow("G", g, v => g = v));
        rowsPanel.Children.Add(RgbRow("B", b, v => b = v));

        var apply = new Button
        {
            Content = "Pakai",
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(16, 8, 16, 8),
            FontWeight = FontWeights.Bold,
            Background = Hex("#2563EB"),
            Foreground = MediaBrushes.White,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand
        };
        apply.Click += (_, _) =>
        {
            result = CurrentHex();
            dlg.DialogResult = true;
            dlg.Close();
        };
        rowsPanel.Children.Add(apply);

        dlg.Content = rowsPanel;

        // Closing the dialog from the title bar leaves DialogResult unset, so ShowDialog is not
        // true and null is returned.
        return dlg.ShowDialog() == true ? result : null;
    }

    private void DrawLogos()
    {
        if (_overlay is null)
        {
            return;
        }

        // Clearing first removes earlier wraps and handles. When the artboard is under 2 pixels in
        // either size, the overlay is left empty.
        _overlay.Children.Clear();
        if (_artboard.Width < 2 || _artboard.Height < 2)
        {
            return;
        }

        var aw = _artboard.Width;
        var ah = _artboard.Height;
        // Falls back to the first mockup when none is marked active. The value is null only when
        // the card has no mockups.
        var activeMockupId = _card.ActiveMockupId ?? _card.Mockups.FirstOrDefault()?.MockupId;
        var artboardScope = new ArtboardScope { window = this, aw = aw, ah = ah, activeMockupId = activeMockupId };

        foreach (var logo in _card.LogoJobs)
        {
            // Skips unplaced logos and logos bound to a different mockup. A logo with no MockupId,
            // or a card with no active mockup, passes this filter.
            if (!logo.Placed
                || (logo.MockupId is { } logoMockupId
                    && activeMockupId is { } shownMockupId
                    && logoMockupId != shownMockupId))
            {
                continue;
            }

            var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            var place = EnsurePlacement(logo);
            BitmapSource? bmp = null;
            // Nama marks get their bitmap from GetOrRenderNamaLocalBitmap. Other jobs load
            // DesignFileUrl, or DesignerFileUrl when that is null, at 512 with _logoCacheBust.
            if (IsNamaMark(job) && job is not null)
            {
                bmp = GetOrRenderNamaLocalBitmap(logo, job, place);
            }
            else
            {
                var logoUrl = job?.DesignFileUrl ?? job?.DesignerFileUrl;
                if (!string.IsNullOrWhiteSpace(logoUrl))
                {
                    bmp = NativeImageLoader.LoadLogoBitmap(logoUrl!, 512, _logoCacheBust);
                }
            }

            // With no bitmap the aspect is 1, so the fallback mark is sized as if the content were
            // square.
            var aspect = bmp != null ? NativeImageLoader.BitmapAspectWh(bmp) : 1d;
            // Stores the aspect of the main selection only, for use outside this loop.
            if (IsLogoSelected(logo.Key) && string.Equals(logo.Key, _selectedLogoKey, StringComparison.Ordinal))
            {
                _selectedContentAspect = aspect;
            }

            double dw;
            double dh;
            // When IsApkDesain is set and _pxPerCm is above 1, the size comes from LogoSizeRealCm.
            // Otherwise NativeImageLoader sizes the logo against the artboard width.
            if (IsApkDesain && _pxPerCm > 1d)
            {
                (dw, dh) = LogoSizeRealCm(place, aspect);
            }
            else
            {
                (dw, dh) = NativeImageLoader.LogoDisplaySizeXy(aw, place, aspect);
            }

            var isSelected = IsLogoSelected(logo.Key);
            var isMainSelected = string.Equals(logo.Key, _selectedLogoKey, StringComparison.Ordinal);

            // The Transparent background, unlike a null one, makes the whole box hit-testable. The
            // Tag "logo:" plus the key identifies the box.
            var wrap = new Grid
            {
                Width = dw,
                Height = dh,
                Cursor = _canEdit ? Cursors.SizeAll : Cursors.Arrow,
                Background = MediaBrushes.Transparent,
                Tag = "logo:" + logo.Key
            };

            if (isSelected)
            {
                // The selection border is added before the mark, so it sits under it in the Grid.
                // It is 2 wide for the main selection and 1 for others.
                wrap.Children.Add(new Border
                {
                    BorderBrush = Hex("#38BDF8"),
                    BorderThickness = new Thickness(isMainSelected ? 2 : 1),
                    CornerRadius = new CornerRadius(3),
                    IsHitTestVisible = false
                });
            }

            UIElement mark;
            if (bmp != null)
            {
                var img = new Image
                {
                    Source = bmp,
                    Width = dw,
                    Height = dh,
                    Stretch = MediaStretch.Fill,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                mark = img;
            }
            else
            {
                mark = LogoFallback(job?.Name ?? "Logo", dw, dh);
                // The fallback mark does not take hits, so mouse input reaches the wrap and its
                // drag handlers.
                mark.IsHitTestVisible = false;
            }

            wrap.Children.Add(mark);

            var topLeft = NativeImageLoader.LogoTopLeft(_artboard, place.X, place.Y, dw, dh);
            Canvas.SetLeft(wrap, topLeft.X);
            Canvas.SetTop(wrap, topLeft.Y);

            // The scale transform comes before the rotation, and both pivot on the box centre. A
            // flip therefore mirrors the content before EffectiveAngle turns it.
            var tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(place.IsFlipX ? -1 : 1, place.IsFlipY ? -1 : 1, dw / 2, dh / 2));
            tg.Children.Add(new RotateTransform(place.EffectiveAngle, dw / 2, dh / 2));
            wrap.RenderTransform = tg;

            Panel.SetZIndex(wrap, LayerPaintZ(logo.Z, 0));
            _overlay.Children.Add(wrap);

            if (_canEdit)
            {
                // Handler klik/geser/resize logo ada di closure LogoDrag/LogoResizeHandles/LogoHandleDrag.
                var drag = new LogoDrag
                {
                    logoScope = new LogoScope { logo = logo, artboard = artboardScope },
                    job = job,
                    wrap = wrap,
                    mark = (FrameworkElement)mark,
                    handles = new List<Border>(),
                    lastPlX = place.X,
                    lastPlY = place.Y
                };
                // Only the main selection gets resize handles. They are added to _overlay rather
                // than to wrap, at ZIndex 120, so the wrap's transform does not apply to them.
                // resize.PositionHandles places them once all are created.
                if (isMainSelected)
                {
                    var resize = new LogoResizeHandles
                    {
                        logoDrag = drag,
                        contentAspect = aspect,
                        specs = ResizeHandleSpecs(),
                        baseLogoW = IsApkDesain && _pxPerCm > 1d ? Math.Max(1, 8 * _pxPerCm) : Math.Max(1, aw * 0.2),
                        namaBottomStart = -1,
                        namaBottomLive = -1
                    };
                    foreach (var (_, _, cursor, edge) in resize.specs)
                    {
                        // Only a nama mark's bottom edge gets the tooltip about moving just the
                        // lowest line.
                        var namaBottomOnly = IsNamaMark(job) && string.Equals(edge, "s", StringComparison.Ordinal);
                        var hnd = new Border
                        {
                            Width = 10,
                            Height = 10,
                            Background = Hex("#38BDF8"),
                            BorderBrush = MediaBrushes.White,
                            BorderThickness = new Thickness(1),
                            Cursor = cursor,
                            ToolTip = edge switch
                            {
                                "n" => "Tarik atas. Shift: atas dan bawah ikut.",
                                "s" when namaBottomOnly => "Tarik bawah: hanya baris paling bawah. Shift: atas dan bawah ikut.",
                                "s" => "Tarik bawah. Shift: atas dan bawah ikut.",
                                "e" => "Tarik kanan. Shift: kiri dan kanan ikut.",
                                "w" => "Tarik kiri. Shift: kiri dan kanan ikut.",
                                _ => "Tarik sudut. Shift: membesar dari tengah."
                            }
                        };
                        drag.handles.Add(hnd);
                        Panel.SetZIndex(hnd, 120);
                        _overlay.Children.Add(hnd);
                        var handleDrag = new LogoHandleDrag { resize = resize, edge = edge, hnd = hnd };
                        hnd.PreviewMouseLeftButtonDown += handleDrag.OnHandleMouseDown;
                        // All handles share one move handler, created on the first pass by ??= and
                        // reused after that.
                        hnd.PreviewMouseMove += resize.mouseMoveHandler ??= resize.OnHandleMouseMove;
                        hnd.PreviewMouseLeftButtonUp += handleDrag.OnHandleMouseUp;
                    }

                    resize.PositionHandles();
                }

                wrap.PreviewMouseRightButtonUp += drag.OnRightMouseUp;
                wrap.PreviewMouseLeftButtonDown += drag.OnMouseDown;
                wrap.PreviewMouseMove += drag.OnMouseMove;
                wrap.PreviewMouseLeftButtonUp += drag.OnMouseUp;
            }
        }

        DrawAnnotations(activeMockupId);
        DrawSelectedNamaPathGuide();
        UpdateScaleLabel();
    }

    /// <summary>
    /// Draws an editable guide over the selected nama mark. This happens only while editing is
    /// allowed, in the Pick tool, and when the curve magnitude is at least 0.5 or the mode is
    /// "bezier".
    /// </summary>
    private void DrawSelectedNamaPathGuide()
    {
        if (_overlay is null || !_canEdit)
        {
            return;
        }

        if (_corelTool != CorelTool.Pick)
        {
            return;
        }

        var logo = SelectedLogo();
        if (logo is null)
        {
            return;
        }

        var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
        if (job is null || !IsNamaMark(job))
        {
            return;
        }

        var place = EnsurePlacement(logo);
        if (Math.Abs(place.EffectiveCurve) < 0.5 && place.EffectiveCurveMode != "bezier")
        {
            return;
        }

        var url = job.DesignFileUrl ?? job.DesignerFileUrl;
        // The aspect here comes from the job's design-file bitmap, or 1 when there is none, and
        // feeds NamaPlacementSize.
        var bmp = string.IsNullOrWhiteSpace(url)
            ? null
            : NativeImageLoader.LoadLogoBitmap(url!, 512, _logoCacheBust);
        var aspect = bmp != null ? NativeImageLoader.BitmapAspectWh(bmp) : 1d;
        var (w, h) = NamaPlacementSize(place, aspect);
        var topLeft = NativeImageLoader.LogoTopLeft(_artboard, place.X, place.Y, w, h);
        List<MediaPoint> pts;
        // In bezier mode with at least three stored points, those points are mapped from
        // logo-local percentages to canvas space. Otherwise a default three-point arch is built.
        if (place.EffectiveCurveMode == "bezier"
            && place.PathPoints is { Count: >= 3 })
        {
            pts = place.PathPoints.Select(p => LogoLocalToCanvas(p, topLeft, w, h)).ToList();
        }
        else
        {
            // The arch ends sit at 8% and 92% of the width on a baseline at 72% of the height. The
            // middle sits at 22% for a curve of zero or more and 88% otherwise. Example: w 200, h
            // 100 at (10, 20) gives (26, 92), (110, 42) and (194, 92).
            var gy = topLeft.Y + h * 0.72;
            pts =
            [
                new MediaPoint(topLeft.X + w * 0.08, gy),
                new MediaPoint(topLeft.X + w * 0.50, topLeft.Y + h * (place.EffectiveCurve >= 0 ? 0.22 : 0.88)),
                new MediaPoint(topLeft.X + w * 0.92, gy)
            ];
        }

        DrawGuidePolyline(
            pts,
            interactive: true,
            onMove: (i, pt) =>
            {
                // The first drag on a built arch switches the placement to bezier and seeds
                // PathPoints from pts, so index i exists below.
                if (place.EffectiveCurveMode != "bezier"
                    || place.PathPoints is not { Count: >= 3 })
                {
                    place.CurveMode = "bezier";
                    place.PathPoints = LogoLocalPathFromCanvas(pts, topLeft, w, h);
                }

                var lp = place.PathPoints![i];
                // Stores the point as a percentage of the box, clamped to -30..130, and Max(1,
                // ...) guards a zero size. Example: pt.X 110 with topLeft.X 10 and w 200 gives 50.
                lp.X = Math.Clamp((pt.X - topLeft.X) / Math.Max(1, w) * 100, -30, 130);
                lp.Y = Math.Clamp((pt.Y - topLeft.Y) / Math.Max(1, h) * 100, -30, 130);
                // Keeping pts in step means a later seed from pts holds the moved positions.
                pts[i] = pt;
            },
            onCommit: () =>
            {
                place.CurveMode = "bezier";
                if (place.PathPoints is not { Count: >= 3 })
                {
                    place.PathPoints = LogoLocalPathFromCanvas(pts, topLeft, w, h);
                }

                // Removing the cached nama bitmap makes the next DrawLogos render it again. That
                // redraw also rebuilds this guide from the new path.
                _namaLocalBmp.Remove(logo.Key);
                DrawLogos();
            });
    }
}
