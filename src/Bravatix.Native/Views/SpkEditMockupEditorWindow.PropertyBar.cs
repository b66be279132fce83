/*
 * Fills the editor's numeric property bar (x, y, width, height, angle) from the current selection
 * and applies edits back to it. The selection is one of three kinds: a shape annotation, a
 * free-text annotation or a logo placement. Positions are stored as percentages of the artboard
 * and converted to and from the chosen measure unit. Shape sizes come from the From–To box, text
 * sizes from measuring the rendered string, and logo sizes from a scale percent.
 * RefreshCorelPropertyBar writes the boxes while _suppressPropUi is set, and the Apply handlers
 * return early during that time. Each Apply handler parses the box text, pushes history, changes
 * the selected object, redraws and refreshes the bar so it shows the clamped result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Bravatix.Native.Models;
using SnHistoryOpKind = Bravatix.Native.Services.SpkHistoryOpKind;
using Bravatix.Native.Services;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfPointSystem = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;

namespace Bravatix.Native.Views
{
    /// <summary>Editor logo di atas produk + acuan dinding pelanggan.</summary>
    internal sealed partial class SpkEditMockupEditorWindow : Window
    {
        /// <summary>
        /// Selection is checked in the order shape, text, logo. Shape and text are both looked up
        /// by _selectedAnnotationId, and the logo branch runs only when both are null, which is why
        /// selected! is used there.
        /// </summary>
        private void RefreshCorelPropertyBar()
        {
            // Outside the design mode given by IsApkDesain the boxes are left as they are.
            if (!IsApkDesain)
            {
                return;
            }

            RefreshPropUnitLabels();
            var selected = SelectedLogo();
            var selectedText = SelectedTextAnnotation();
            var selectedShape = SelectedShapeAnnotation();
            // This flag is raised before any Text assignment so that handlers reacting to the
            // change return at once. The finally block clears it even on the early returns.
            _suppressPropUi = true;
            try
            {
                // With nothing selected every box is blanked, but the lock button is still
                // refreshed.
                if (selected == null && selectedText == null && selectedShape == null)
                {
                    if (_propX != null) _propX.Text = "";
                    if (_propY != null) _propY.Text = "";
                    if (_propScale != null) _propScale.Text = "";
                    if (_propScaleY != null) _propScaleY.Text = "";
                    if (_propAngle != null) _propAngle.Text = "";
                    RefreshLockButton();
                    return;
                }

                if (selectedShape != null)
                {
                    // For shapes, x and y show the box centre rather than the From corner, and
                    // width and height are lengths formatted through FormatLengthCm. The angle is
                    // fixed at "0".
                    var shape = MeasureShapeBox(selectedShape);
                    if (_propX != null) _propX.Text = FormatPos(shape.cx);
                    if (_propY != null) _propY.Text = FormatPosY(shape.cy);
                    if (_propScale != null) _propScale.Text = FormatLengthCm(shape.wCm);
                    if (_propScaleY != null)
                    {
                        _propScaleY.Text = FormatLengthCm(shape.hCm);
                        // The height box stays enabled whenever editing is allowed, because shape
                        // aspect locking is applied in ApplyPropScaleXY instead.
                        _propScaleY.IsEnabled = _canEdit;
                    }
                    if (_propAngle != null) _propAngle.Text = "0";
                    RefreshLockButton();
                    return;
                }

                if (selectedText != null)
                {
                    // Text x and y come straight from the From point, while its size is the
                    // measured rendered block.
                    var (wCm, hCm) = MeasureFreeTextCm(selectedText);
                    if (_propX != null) _propX.Text = FormatPos(selectedText.From.X);
                    if (_propY != null) _propY.Text = FormatPosY(selectedText.From.Y);
                    if (_propScale != null) _propScale.Text = FormatLengthCm(wCm);
                    if (_propScaleY != null)
                    {
                        _propScaleY.Text = FormatLengthCm(hCm);
                        _propScaleY.IsEnabled = _canEdit;
                    }
                    if (_propAngle != null) _propAngle.Text = "0";
                    RefreshLockButton();
                    return;
                }

                // Logo sizes go through FormatSize, which is a scale percent with 100% shown as 8
                // cm, not the cm lengths used above.
                var place = EnsurePlacement(selected!);
                if (_propX != null) _propX.Text = FormatPos(place.X);
                if (_propY != null) _propY.Text = FormatPosY(place.Y);
                if (_propScale != null) _propScale.Text = FormatSize(place.EffectiveScaleX);
                if (_propScaleY != null) _propScaleY.Text = FormatSize(place.EffectiveScaleY);
                if (_propAngle != null) _propAngle.Text = place.EffectiveAngle.ToString("0.#", CultureInfo.InvariantCulture);
                if (_propScaleY != null)
                {
                    // With the aspect lock on, the height box is disabled, so only the width box
                    // can be edited.
                    _propScaleY.IsEnabled = _canEdit && !place.IsAspectLocked;
                }

                RefreshLockButton();
            }
            finally
            {
                _suppressPropUi = false;
            }
        }

        /// <summary>
        /// Returns the annotation only when its Kind is "text" in any letter case. An unknown id or
        /// another kind gives null.
        /// </summary>
        private SpkMockupAnnotation? SelectedTextAnnotation()
        {
            if (string.IsNullOrWhiteSpace(_selectedAnnotationId)) return null;
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == _selectedAnnotationId);
            return string.Equals(ann?.Kind, "text", StringComparison.OrdinalIgnoreCase) ? ann : null;
        }

        private SpkMockupAnnotation? SelectedShapeAnnotation()
        {
            if (string.IsNullOrWhiteSpace(_selectedAnnotationId)) return null;
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == _selectedAnnotationId);
            if (ann == null) return null;
            // Kind is trimmed and lowercased, and a null Kind becomes empty and matches no shape
            // name.
            var kind = (ann.Kind ?? "").Trim().ToLowerInvariant();
            return kind is "rect" or "star" or "rectangle" or "roundrect" or "ellipse" or "diamond" or "triangle" or "rounded_rect"
                ? ann
                : null;
        }

        /// <summary>Pusat (persen) & dimensi (cm) kotak objek (From–To).</summary>
        private (double cx, double cy, double wCm, double hCm) MeasureShapeBox(SpkMockupAnnotation ann)
        {
            // From and To may lie in any order, so min and max normalise the box before the centre
            // and size are taken.
            double minX = Math.Min(ann.From.X, ann.To.X);
            double minY = Math.Min(ann.From.Y, ann.To.Y);
            double maxX = Math.Max(ann.From.X, ann.To.X);
            double maxY = Math.Max(ann.From.Y, ann.To.Y);
            double cx = (minX + maxX) / 2.0;
            double cy = (minY + maxY) / 2.0;
            // Width and height are floored at 0.5 percent, so a zero-size box still reports a
            // size.
            double wPct = Math.Max(0.5, maxX - minX);
            double hPct = Math.Max(0.5, maxY - minY);
            double wCm;
            double hCm;
            // Real centimetres are used only when the pixel-per-cm scale and the artboard are
            // usable. Example: wPct 25, artboard width 800 and _pxPerCm 40 give 0.25 × 800 / 40 =
            // 5 cm.
            if (_pxPerCm > 1 && _artboard.Width > 2 && _artboard.Height > 2)
            {
                wCm = (wPct / 100.0) * _artboard.Width / _pxPerCm;
                hCm = (hPct / 100.0) * _artboard.Height / _pxPerCm;
            }
            else
            {
                // The fallback treats 100% as 8 cm, so 25% gives 2 cm.
                wCm = (wPct / 100.0) * 8.0;
                hCm = (hPct / 100.0) * 8.0;
            }
            return (cx, cy, Math.Max(0.1, wCm), Math.Max(0.1, hCm));
        }

        private void RefreshPropUnitLabels()
        {
            // Percent, and any unit not listed, shows "%".
            var sym = _measureUnit switch
            {
                MeasureUnit.Cm => "cm",
                MeasureUnit.Mm => "mm",
                MeasureUnit.M => "m",
                _ => "%"
            };

            // Kolom untuk objek gambar: Lebar/Tinggi = objek · angle = rotasi
            // Untuk teks tunggal: Lebar/Tinggi = ukuran blok teks (font)
            if (_propXLbl != null) _propXLbl.Text = "x";
            if (_propYLbl != null) _propYLbl.Text = "y";
            if (_propWLbl != null) _propWLbl.Text = "Lebar";
            if (_propHLbl != null) _propHLbl.Text = "Tinggi";

            if (_propX != null) _propX.ToolTip = $"Posisi X ({sym})";
            if (_propY != null) _propY.ToolTip = $"Posisi Y ({sym})";
            if (_propScale != null) _propScale.ToolTip = $"Lebar objek ({sym})";
            if (_propScaleY != null) _propScaleY.ToolTip = $"Tinggi objek ({sym})";
        }

        /// <summary>Panjang/lebar dalam cm (interal layout).</summary>
        private string FormatLengthCm(double cm)
        {
            // Percent here means percent of 8 cm, matching ParseLengthToCm. For example, 4 cm
            // shows as 50 in percent, 40 in mm and 0.04 in m.
            double disp = _measureUnit switch
            {
                MeasureUnit.Mm => cm * 10.0,
                MeasureUnit.M => cm / 100.0,
                MeasureUnit.Percent => cm / 8.0 * 100.0,
                _ => cm
            };
            // Centimetres are rounded to whole numbers, so 2.4 cm shows as "2"; the other units
            // keep up to two decimals.
            return _measureUnit == MeasureUnit.Cm
                ? disp.ToString("0", CultureInfo.InvariantCulture)
                : disp.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Parse lebar/tinggi dari unit tampilan → cm.</summary>
        private double ParseLengthToCm(double value)
            => _measureUnit switch
            {
                MeasureUnit.Mm => value / 10.0,
                MeasureUnit.M => value * 100.0,
                MeasureUnit.Percent => value / 100.0 * 8.0,
                _ => value
            };

        /// <summary>Tinggi cap teks dalam cm — sesuai objek gambar (3 cm @100%).</summary>
        private double TextSizePctToHeightCm(double sizePct)
            => 3.0 * Math.Clamp(sizePct, 20, 200) / 100.0;

        /// <summary>
        /// This is the inverse of TextSizePctToHeightCm at 3 cm per 100%. The clamp to 20–200
        /// limits heights to 0.6–6 cm; for example, 4.5 cm gives 150.
        /// </summary>
        private double TextHeightCmToSizePct(double heightCm)
            => Math.Clamp(heightCm / 3.0 * 100.0, 20, 200);

        /// <summary>
        /// Height comes from the Size percent. Width is found by laying out the text with
        /// FormattedText and scaling that height by the rendered width/height ratio. Blank text is
        /// measured as "Teks" and a blank font as Arial.
        /// </summary>
        private (double wCm, double hCm) MeasureFreeTextCm(SpkMockupAnnotation ann)
        {
            var sizePct = ann.Size ?? 100;
            var hCm = TextSizePctToHeightCm(sizePct);
            var text = string.IsNullOrWhiteSpace(ann.Text) ? "Teks" : ann.Text!;
            var font = string.IsNullOrWhiteSpace(ann.Font) ? "Arial" : ann.Font!;
            // Pixels per cm at 96 DIP per inch, that is 96 / 2.54.
            const double pxPerCm100 = 37.79527559055118;

            // Bold is the default and only an explicit false gives normal weight, while italic
            // applies only when it is true. The em size is floored at 8 DIP.
            var ft = new FormattedText(
                text,
                CultureInfo.GetCultureInfo("id-ID"),
                FlowDirection.LeftToRight,
                new Typeface(
                    new FontFamily(font),
                    ann.Italic == true ? FontStyles.Italic : FontStyles.Normal,
                    ann.Bold == false ? FontWeights.Normal : FontWeights.Bold,
                    FontStretches.Normal),
                Math.Max(8, hCm * pxPerCm100),
                System.Windows.Media.Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Only the ratio matters. Example: hCm 3 with a rendered 226 × 113 gives 6 cm. A
            // near-zero rendered height falls back to a square box.
            double wCm = ft.Height > 0.1 ? hCm * (ft.Width / ft.Height) : hCm;
            return (Math.Max(0.2, wCm), Math.Max(0.2, hCm));
        }

        /// <summary>
        /// Same measurement for one name line, with bold and italic passed as plain flags and blank
        /// text measured as "Nama".
        /// </summary>
        private (double wCm, double hCm) MeasureNamaLineCm(string? text, string font, double sizePct, bool bold, bool italic)
        {
            var hCm = TextSizePctToHeightCm(sizePct);
            const double pxPerCm100 = 37.79527559055118;
            var ft = new FormattedText(
                string.IsNullOrWhiteSpace(text) ? "Nama" : text,
                CultureInfo.GetCultureInfo("id-ID"),
                FlowDirection.LeftToRight,
                new Typeface(
                    new FontFamily(string.IsNullOrWhiteSpace(font) ? "Arial" : font),
                    italic ? FontStyles.Italic : FontStyles.Normal,
                    bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal),
                Math.Max(8, hCm * pxPerCm100),
                System.Windows.Media.Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double wCm = ft.Height > 0.1 ? hCm * (ft.Width / ft.Height) : hCm;
            return (Math.Max(0.2, wCm), Math.Max(0.2, hCm));
        }

        /// <summary>
        /// CRLF and lone CR become LF, lines are trimmed, blank lines are dropped and at most the
        /// first 8 lines are kept.
        /// </summary>
        private static List<string> SplitNamaText(string? text)
            => (text ?? "")
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(s => s.Length > 0)
                .Take(8)
                .ToList();

        /// <summary>
        /// Picks the last non-blank line. If there is none it uses the trimmed fallback, otherwise
        /// "Nama". For example, "A\nB\n" gives "B".
        /// </summary>
        private static string NamaMeasureSource(string? text, string? fallback)
        {
            var lines = SplitNamaText(text);
            if (lines.Count > 0) return lines[^1];
            if (!string.IsNullOrWhiteSpace(fallback)) return fallback.Trim();
            return "Nama";
        }

        /// <summary>
        /// Returns the widest line in cm, skipping blank lines; an empty or all-blank list gives 0.
        /// A missing font takes the first CorelNamaFonts entry, a missing size means 100, and a
        /// line is bold unless Bold is false.
        /// </summary>
        private double WidestNamaLineCm(IReadOnlyList<NamaPreviewLine> lines)
        {
            double max = 0;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line.Text)) continue;
                var (lineW, _) = MeasureNamaLineCm(
                    line.Text,
                    line.Font ?? CorelNamaFonts()[0],
                    line.Size ?? 100,
                    line.Bold != false,
                    line.Italic == true);
                if (lineW > max) max = lineW;
            }
            return max;
        }

        /// <summary>Ukuran P×L nama dalam cm — sinkron drag & panel properti.</summary>
        private (double wCm, double hCm) NamaPlacementSize(SpkDesignPlacement place, double contentAspect)
        {
            // Outside design mode or without a usable pixel-per-cm scale, the size comes from
            // NativeImageLoader.LogoDisplaySizeXy using the artboard width. Otherwise
            // LogoSizeRealCm gives real centimetres.
            if (!IsApkDesain || !(_pxPerCm > 1))
                return NativeImageLoader.LogoDisplaySizeXy(_artboard.Width, place, contentAspect);
            return LogoSizeRealCm(place, contentAspect);
        }

        /// <summary>
        /// X uses RefArtboardCm as the full width and shows one decimal in cm.
        /// </summary>
        private string FormatPos(double pct)
        {
            var u = PosPctToUnit(pct);
            return _measureUnit == MeasureUnit.Cm
                ? u.ToString("0.#", CultureInfo.InvariantCulture)
                : u.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Y scales by RefArtboardHeightCm, so the two axes convert independently.
        /// </summary>
        private string FormatPosY(double pct)
        {
            var u = PosYPctToUnit(pct);
            return _measureUnit == MeasureUnit.Cm
                ? u.ToString("0.#", CultureInfo.InvariantCulture)
                : u.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private string FormatSize(double scalePct)
        {
            var u = SizePctToUnit(scalePct);
            return _measureUnit == MeasureUnit.Cm
                ? u.ToString("0", CultureInfo.InvariantCulture)
                : u.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example with RefArtboardCm 50: 30% gives 15 cm, 150 mm or 0.15 m. Percent passes through
        /// unchanged.
        /// </summary>
        private double PosPctToUnit(double pct)
            => _measureUnit switch
            {
                MeasureUnit.Cm => pct / 100.0 * RefArtboardCm,
                MeasureUnit.Mm => pct / 100.0 * RefArtboardCm * 10.0,
                MeasureUnit.M => pct / 100.0 * RefArtboardCm / 100.0,
                _ => pct
            };

        private double PosYPctToUnit(double pct)
            => _measureUnit switch
            {
                MeasureUnit.Cm => pct / 100.0 * RefArtboardHeightCm,
                MeasureUnit.Mm => pct / 100.0 * RefArtboardHeightCm * 10.0,
                MeasureUnit.M => pct / 100.0 * RefArtboardHeightCm / 100.0,
                _ => pct
            };

        /// <summary>
        /// Inverse of PosPctToUnit. For m with RefArtboardCm 50, 0.15 / 0.5 × 100 = 30%.
        /// </summary>
        private double PosUnitToPct(double value)
            => _measureUnit switch
            {
                MeasureUnit.Cm => value / RefArtboardCm * 100.0,
                MeasureUnit.Mm => value / (RefArtboardCm * 10.0) * 100.0,
                MeasureUnit.M => value / (RefArtboardCm / 100.0) * 100.0,
                _ => value
            };

        private double PosYUnitToPct(double value)
            => _measureUnit switch
            {
                MeasureUnit.Cm => value / RefArtboardHeightCm * 100.0,
                MeasureUnit.Mm => value / (RefArtboardHeightCm * 10.0) * 100.0,
                MeasureUnit.M => value / (RefArtboardHeightCm / 100.0) * 100.0,
                _ => value
            };

        /// <summary>
        /// Logo scale maps 100% to 8 cm, so 50% gives 4 cm, 40 mm or 0.04 m.
        /// </summary>
        private double SizePctToUnit(double scalePct)
            => _measureUnit switch
            {
                MeasureUnit.Cm => 8.0 * scalePct / 100.0,
                MeasureUnit.Mm => 80.0 * scalePct / 100.0,
                MeasureUnit.M => 0.08 * scalePct / 100.0,
                _ => scalePct
            };

        /// <summary>
        /// Inverse of SizePctToUnit; for example, 6 cm gives 75%.
        /// </summary>
        private double SizeUnitToPct(double value)
            => _measureUnit switch
            {
                MeasureUnit.Cm => value / 8.0 * 100.0,
                MeasureUnit.Mm => value / 80.0 * 100.0,
                MeasureUnit.M => value / 0.08 * 100.0,
                _ => value
            };

        /// <summary>
        /// Cuts the string to max characters and appends an ellipsis, so a truncated result is max
        /// + 1 long.
        /// </summary>
        private static string Trunc(string s, int max)
            => s.Length <= max ? s : s[..max] + "…";

        private void ApplyPropPosition()
        {
            // Ignored during a programmatic refresh or when editing is off. An unparsable x or y
            // simply redisplays the current values.
            if (_suppressPropUi || !_canEdit) return;
            if (!TryParseNum(_propX?.Text, out var xv) ||
                !TryParseNum(_propY?.Text, out var yv)) { RefreshCorelPropertyBar(); return; }

            // Both targets are clamped to 0–100 percent of the artboard before any object is
            // touched.
            var xPct = Math.Clamp(PosUnitToPct(xv), 0, 100);
            var yPct = Math.Clamp(PosYUnitToPct(yv), 0, 100);
            // History is pushed before the mutation so the previous state is recorded.
            PushDesignHistory();

            // ── Objek persegi/lingkaran: X/Y = posisi pusat kotak
            var shape = SelectedShapeAnnotation();
            if (shape != null)
            {
                var box = MeasureShapeBox(shape);
                // The shift is limited so neither corner leaves 0–100. Example: a box spanning X
                // 80–95 (centre 87.5) asked to move to 100 gets dx 12.5 cut to 5 and ends at
                // 85–100.
                double dx = Math.Min(Math.Max(xPct - box.cx, -Math.Min(shape.From.X, shape.To.X)), 100 - Math.Max(shape.From.X, shape.To.X));
                double dy = Math.Min(Math.Max(yPct - box.cy, -Math.Min(shape.From.Y, shape.To.Y)), 100 - Math.Max(shape.From.Y, shape.To.Y));
                shape.From.X = Math.Clamp(shape.From.X + dx, 0, 100);
                shape.From.Y = Math.Clamp(shape.From.Y + dy, 0, 100);
                shape.To.X = Math.Clamp(shape.To.X + dx, 0, 100);
                shape.To.Y = Math.Clamp(shape.To.Y + dy, 0, 100);
                DrawLogos();
                RefreshCorelPropertyBar();
                return;
            }

            var textAnn = SelectedTextAnnotation();
            if (textAnn != null)
            {
                // Text moves From to the target and shifts To by the same delta. Only To needs
                // clamping, since the target is already within range.
                double dx = xPct - textAnn.From.X;
                double dy = yPct - textAnn.From.Y;
                textAnn.From.X = xPct;
                textAnn.From.Y = yPct;
                textAnn.To.X = Math.Clamp(textAnn.To.X + dx, 0, 100);
                textAnn.To.Y = Math.Clamp(textAnn.To.Y + dy, 0, 100);
                DrawLogos();
                RefreshCorelPropertyBar();
                return;
            }

            var logo = SelectedLogo();
            if (logo == null) return;
            var place = EnsurePlacement(logo);
            // Logo position is stored directly as percent.
            place.X = xPct;
            place.Y = yPct;

            DrawLogos();
            RefreshCorelPropertyBar();
        }

        private void ApplyPropScaleXY(bool fromX)
        {
            if (_suppressPropUi || !_canEdit) return;
            PushDesignHistory();

            // fromX selects the width box when true and the height box when false.
            var shape = SelectedShapeAnnotation();
            if (shape != null)
            {
                var box = MeasureShapeBox(shape);
                // Aspect comes from the current box. Example: a 4 × 2 cm shape with the lock on,
                // given width 6, becomes 6 × 3.
                double aspect = box.hCm > 0.01 ? box.wCm / box.hCm : 1.0;
                bool locked = _shapeAspectLocked;
                double wCm = box.wCm, hCm = box.hCm;
                if (fromX)
                {
                    if (!TryParseNum(_propScale?.Text, out var wv)) { RefreshCorelPropertyBar(); return; }
                    // Shape lengths are clamped to 0.2–80 cm.
                    wCm = Math.Clamp(ParseLengthToCm(wv), 0.2, 80);
                    if (locked) hCm = wCm / Math.Max(0.05, aspect);
                }
                else
                {
                    if (!TryParseNum(_propScaleY?.Text, out var hv)) { RefreshCorelPropertyBar(); return; }
                    hCm = Math.Clamp(ParseLengthToCm(hv), 0.2, 80);
                    if (locked) wCm = hCm * aspect;
                }
                // The current centre and the new size are passed to ApplyShapeSizeFromCenter.
                ApplyShapeSizeFromCenter(shape, box.cx, box.cy, wCm, hCm);
                DrawLogos();
                RefreshCorelPropertyBar();
                return;
            }

            var textAnn = SelectedTextAnnotation();
            if (textAnn != null)
            {
                // Text stores only a Size percent, so a width edit is turned into a height. With
                // the lock on, height is the new width divided by the current aspect: 6 × 3 cm
                // given width 8 becomes height 4, so Size is about 133.3. Without the lock the
                // height stays at its current value.
                var (wCm, hCm) = MeasureFreeTextCm(textAnn);
                double aspectRef = hCm > 0.01 ? wCm / hCm : 1;
                if (fromX)
                {
                    if (!TryParseNum(_propScale?.Text, out var wv)) { RefreshCorelPropertyBar(); return; }
                    double newW = Math.Clamp(ParseLengthToCm(wv), 0.3, 40);
                    double newH = _textAspectLocked ? newW / Math.Max(0.05, aspectRef) : hCm;
                    textAnn.Size = TextHeightCmToSizePct(newH);
                }
                else
                {
                    if (!TryParseNum(_propScaleY?.Text, out var hv)) { RefreshCorelPropertyBar(); return; }
                    // Although the height is clamped to 0.3–20 cm here, TextHeightCmToSizePct then
                    // limits it to 20–200%, which is 0.6–6 cm.
                    double newH = Math.Clamp(ParseLengthToCm(hv), 0.3, 20);
                    textAnn.Size = TextHeightCmToSizePct(newH);
                }
                DrawLogos();
                RefreshCorelPropertyBar();
                return;
            }

            var logo = SelectedLogo();
            if (logo == null) return;

            var place = EnsurePlacement(logo);

            if (fromX)
            {
                if (!TryParseNum(_propScale?.Text, out var wv))
                {
                    RefreshCorelPropertyBar();
                    return;
                }

                // Logo scale is clamped to 5–400 percent. Width passes the placement's lock flag
                // to SetScaleX, and height passes false to SetScaleY.
                var wPct = Math.Clamp(SizeUnitToPct(wv), 5, 400);
                place.SetScaleX(wPct, place.IsAspectLocked);
            }
            else
            {
                if (!TryParseNum(_propScaleY?.Text, out var hv))
                {
                    RefreshCorelPropertyBar();
                    return;
                }

                var hPct = Math.Clamp(SizeUnitToPct(hv), 5, 400);
                place.SetScaleY(hPct, false);
            }

            DrawLogos();
            // The scale label is updated only on the logo path.
            UpdateScaleLabel();
            RefreshCorelPropertyBar();
        }

        private static bool TryParseNum(string? text, out double value)
        {
            // A comma is turned into a dot before the invariant parse, so "1,5" reads as 1.5.
            var t = (text ?? "").Trim().Replace(',', '.');
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Only logos get an angle; a shape or text selection with no logo returns without change.
        /// </summary>
        private void ApplyPropAngle()
        {
            if (_suppressPropUi || !_canEdit) return;
            var logo = SelectedLogo();
            if (logo == null) return;
            PushDesignHistory();
            var place = EnsurePlacement(logo);

            // A blank box resets the angle to 0. An unparsable value leaves it unchanged, but the
            // redraw and refresh still run.
            if (string.IsNullOrWhiteSpace(_propAngle?.Text))
            {
                place.Angle = 0;
            }
            else if (double.TryParse(_propAngle.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var a))
            {
                // The C# remainder keeps the sign, so 370 becomes 10 while -30 stays -30.
                a %= 360;
                place.Angle = a;
            }

            DrawLogos();
            RefreshCorelPropertyBar();
        }

        /// <summary>Kompatibilitas pemanggil lama — memakai X/Y di panel.</summary>
        private void ApplyPropScale()
            => ApplyPropScaleXY(true);

        /// <summary>
        /// Delegates to PromptAddStandaloneTextAsync with a null argument.
        /// </summary>
        private async Task PromptAddTextLineAsync()
            => await PromptAddStandaloneTextAsync(null);
    }
}
