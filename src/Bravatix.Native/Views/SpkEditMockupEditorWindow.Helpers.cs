/*
 * Helpers for a garment mockup editor window: they size logos from placement scale, print a name
 * test sheet at physical size, and pick the active mockup. They also set the garment size, sleeve
 * style, body colour and unit, and build the window's buttons, menu items and fallback logo tiles.
 * ApplyDocumentSetup and InferGarmentDefaultsFromSpk write the same fields (_garmentSizeCode,
 * _sleeveStyle, _garmentBodyColor). The setup method overwrites all of them, while inference
 * changes a field only when a keyword matches, so whichever runs later decides the values. The
 * nested classes are plain data holders for clipboard, undo history and text shaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using static Bravatix.Native.Services.GarmentMockup2D;

namespace Bravatix.Native.Views
{
    internal sealed partial class SpkEditMockupEditorWindow : Window
    {
        /// <summary>
        /// The result is in pixels: the centimetre size is multiplied by _pxPerCm. A scale of 100%
        /// maps to 8 cm and is clamped to 10–300%, so scale 150 gives 12 cm wide. Zero or negative
        /// scales count as 100, and an aspect at or below 0.05 counts as 1.
        /// </summary>
        private (double, double) LogoSizeRealCm(SpkDesignPlacement place, double contentAspectWh)
        {
            var aspect = contentAspectWh > 0.05 ? contentAspectWh : 1.0;
            var sx = place.EffectiveScaleX <= 0 ? 100 : place.EffectiveScaleX;
            var width = 8.0 * (Math.Clamp(sx, 10, 300) / 100.0);
            var widthPx = Math.Max(2.0, width * _pxPerCm);
            // When locked, height follows the content aspect. For example, a width of 12 cm with
            // aspect 2.0 gives a height of widthPx / 2. Each side is at least 2 pixels.
            if (place.IsAspectLocked)
            {
                return (widthPx, Math.Max(2.0, widthPx / aspect));
            }

            // When unlocked, height uses its own Y scale with the same default and clamp as width.
            var sy = place.EffectiveScaleY <= 0 ? 100 : place.EffectiveScaleY;
            var height = 8.0 * (Math.Clamp(sy, 10, 300) / 100.0);
            return (widthPx, Math.Max(2.0, height * _pxPerCm));
        }

        /// <summary>
        /// Builds one page containing an info header, the name at its target letter height and a 1
        /// cm reference bar, then sends it to the chosen printer. Nothing is printed if the dialog
        /// is cancelled.
        /// </summary>
        private void PrintNamaTestDtf(string text, string fontName, double sizePct, bool bold, bool italic, string colorHex, string align)
        {
            text = string.IsNullOrWhiteSpace(text) ? "Nama" : text.Trim();
            sizePct = Math.Clamp(sizePct, 20, 200);
            // At 100%, the letter height is 3 cm. The clamp to 20–200% keeps it between 0.6 and 6
            // cm.
            var heightCm = 3.0 * sizePct / 100.0;
            // 37.795… is 96 / 2.54, the number of WPF device-independent units per centimetre. For
            // example, 3 cm becomes an em size of about 113.4, never below 8.
            var em = Math.Max(8, heightCm * 37.79527559055118);
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            var typeface = new Typeface(
                new FontFamily(string.IsNullOrWhiteSpace(fontName) ? "Arial" : fontName),
                italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            Brush brush;
            try
            {
                // A colour string that cannot be parsed falls back to black instead of aborting
                // the print.
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(colorHex) ? "#000000" : colorHex)!);
            }
            catch
            {
                brush = System.Windows.Media.Brushes.Black;
            }

            var dpiInfo = VisualTreeHelper.GetDpi(this);
            var ppd = dpiInfo.PixelsPerDip;
            var ft = new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("id-ID"), FlowDirection.LeftToRight, typeface, em, brush, ppd);
            ft.TextAlignment = (align ?? "center").ToLowerInvariant() switch
            {
                "left" => TextAlignment.Left,
                "right" => TextAlignment.Right,
                _ => TextAlignment.Center,
            };
            // Wrapping width follows the printable area minus margins, with a floor of 120 units
            // on very narrow pages.
            ft.MaxTextWidth = Math.Max(120, dlg.PrintableAreaWidth - 80);
            var ft2 = ft;

            var size = GarmentMockup2D.ResolveSize(_garmentSizeCode);
            var ft3 = new FormattedText(
                $"Uji DTF, tinggi huruf ≈ {heightCm:0.##} cm, {sizePct:0}%, baju {size.Code} LD {size.ChestCm:0} × P {size.LengthCm:0} cm",
                System.Globalization.CultureInfo.GetCultureInfo("id-ID"),
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                11,
                System.Windows.Media.Brushes.DimGray,
                ppd);
            var ftRef = new FormattedText(
                "1 cm (acuan)",
                System.Globalization.CultureInfo.GetCultureInfo("id-ID"),
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                10,
                System.Windows.Media.Brushes.DimGray,
                ppd);

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The items are stacked downward from a 36-unit margin with 28-unit gaps. Each Y
                // position depends on the measured height of the text above it.
                dc.DrawText(ft3, new Point(36, 36));
                var noteY = 36 + ft3.Height + 28;
                dc.DrawText(ft2, new Point(36, noteY));
                var rulerY = noteY + ft2.Height + 28;
                // The bar is exactly 1 cm wide and 3 units tall, so the printed scale can be
                // checked with a ruler.
                dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new Rect(36, rulerY, 37.79527559055118, 3));
                dc.DrawText(ftRef, new Point(36, rulerY + 8));
            }

            dlg.PrintVisual(dv, "Uji cetak nama — " + text);
            SetCorelStatus($"Uji cetak dikirim, tinggi ≈ {heightCm:0.##} cm");
        }

        /// <summary>
        /// Uses the card's ActiveMockupId, or else the first mockup on the card, and then looks up
        /// that id in the SPK's mockup list. Returns null when the card has no mockups or the id is
        /// not in the list.
        /// </summary>
        private SpkMockupItem? ResolveActiveMockup()
        {
            var id = _card.ActiveMockupId ?? _card.Mockups.FirstOrDefault()?.MockupId;
            return id.HasValue ? _spk.Mockups.FirstOrDefault(m => m.Id == id.Value) : null;
        }

        /// <summary>
        /// Overwrites all garment and view fields from the setup. An unparseable body colour
        /// becomes white.
        /// </summary>
        private void ApplyDocumentSetup(DocumentSetup setup)
        {
            _garmentSizeCode = setup.SizeCode;
            _sleeveStyle = setup.Sleeve;
            _viewMode = setup.View;
            _productFrontUrl = setup.FrontImageUrl;
            _productBackUrl = setup.BackImageUrl;
            try
            {
                _garmentBodyColor = (Color)ColorConverter.ConvertFromString(setup.BodyColorHex)!;
            }
            catch
            {
                _garmentBodyColor = System.Windows.Media.Colors.White;
            }

            // A null unit counts as "cm". Matching ignores surrounding spaces and case, and any
            // unknown unit falls back to Cm.
            _measureUnit = (setup.Unit ?? "cm").Trim().ToLowerInvariant() switch
            {
                "mm" => MeasureUnit.Mm,
                "m" => MeasureUnit.M,
                "%" or "percent" => MeasureUnit.Percent,
                _ => MeasureUnit.Cm,
            };
        }

        /// <summary>
        /// Joins the name, title, size summary and unit of the relevant jobs into one string, then
        /// searches it for size, sleeve and colour keywords.
        /// </summary>
        private void InferGarmentDefaultsFromSpk()
        {
            // Only positive JobIds from the card's items count. If the card's jobs are all jasa,
            // or none are found, the method falls back to every non-jasa job.
            var jobIds = _card.Items?.Select(i => i.JobId).Where(id => id > 0).ToHashSet() ?? new HashSet<int>();
            var nonJasa = _spk.Jobs.Where(j => !j.IsJasa).ToList();
            var source = jobIds.Count > 0
                ? nonJasa.Where(j => jobIds.Contains(j.Id)).ToList()
                : nonJasa;
            if (source.Count == 0)
            {
                source = nonJasa;
            }

            var blob = string.Join(" ", source.Select(j => j.Name + " " + j.Title + " " + j.UkuranSummary + " " + j.Unit));
            var size = GarmentMockup2D.MatchSizeCode(blob);
            if (size != null)
            {
                _garmentSizeCode = size;
            }

            // The first matching keyword wins, in order. For example, a string containing both
            // "pendek" and "panjang" gives Short. With no match, the current sleeve style is kept.
            if (blob.Contains("pendek", StringComparison.OrdinalIgnoreCase))
            {
                _sleeveStyle = SleeveStyle.Short;
            }
            else if (blob.Contains("3/4", StringComparison.OrdinalIgnoreCase) || blob.Contains("¾", StringComparison.OrdinalIgnoreCase))
            {
                _sleeveStyle = SleeveStyle.ThreeQuarter;
            }
            else if (blob.Contains("panjang", StringComparison.OrdinalIgnoreCase))
            {
                _sleeveStyle = SleeveStyle.Long;
            }

            // The colour keywords follow the same first-match order, and the current colour is
            // kept when nothing matches.
            if (blob.Contains("hitam", StringComparison.OrdinalIgnoreCase) || blob.Contains("black", StringComparison.OrdinalIgnoreCase))
            {
                _garmentBodyColor = Color.FromRgb(26, 26, 26);
            }
            else if (blob.Contains("putih", StringComparison.OrdinalIgnoreCase) || blob.Contains("white", StringComparison.OrdinalIgnoreCase))
            {
                _garmentBodyColor = Color.FromRgb(245, 245, 244);
            }
            else if (blob.Contains("navy", StringComparison.OrdinalIgnoreCase))
            {
                _garmentBodyColor = Color.FromRgb(30, 58, 95);
            }
        }

        /// <summary>
        /// Creates the placement lazily and stores it on the logo, so later calls return the same
        /// instance. It takes the result of the job's DesignPlacement.Clone() when the job has one,
        /// and otherwise uses a default of X 40, Y 30 and Scale 100.
        /// </summary>
        private SpkDesignPlacement EnsurePlacement(SpkEditLogoEntry logo)
        {
            if (logo.Placement != null)
            {
                return logo.Placement;
            }

            var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            logo.Placement = job?.DesignPlacement?.Clone() ?? new SpkDesignPlacement { X = 40, Y = 30, Scale = 100 };
            return logo.Placement;
        }

        private static Button ScaleBtn(string text) => new()
        {
            Content = text,
            Width = 36,
            Height = 36,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Background = Hex("#334155"),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 4, 0),
        };

        private static Button FootBtn(string text, string color) => new()
        {
            Content = text,
            Background = Hex(color),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 8, 14, 8),
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
        };

        private static FrameworkElement LogoFallback(string name, double width, double height) => new Border
        {
            Width = width,
            Height = height,
            Background = Hex("#0EA5E9"),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(2),
            Child = new TextBlock
            {
                Text = name.Length > 10 ? name[..10] : name,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            },
        };

        private static FrameworkElement LogoFallback(string name, double size) => LogoFallback(name, size, size);

        /// <summary>
        /// Unlike the guarded colour parsing above, this helper throws when the hex string cannot
        /// be parsed.
        /// </summary>
        private static SolidColorBrush Hex(string hex) =>
            new((Color)ColorConverter.ConvertFromString(hex)!);

        private MenuItem CreateMenuItem(string header, string tip, Action action, bool enabled = true)
        {
            // When _canEdit is false, the item is disabled whatever the enabled argument says.
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = enabled && _canEdit,
                FontSize = 12,
                Padding = new Thickness(10, 4, 24, 4),
                ToolTip = tip,
            };
            item.Click += (_, _) => action();
            return item;
        }

        /// <summary>
        /// Returns true when src is root itself or any ancestor of it. Visual and Visual3D nodes
        /// are walked through visual parents; other nodes, which have no visual parent, are walked
        /// through logical parents.
        /// </summary>
        internal static bool IsDescendantOf(DependencyObject? src, DependencyObject root)
        {
            while (src != null)
            {
                if (ReferenceEquals(src, root))
                {
                    return true;
                }

                src = src is System.Windows.Media.Visual || src is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(src)
                    : System.Windows.LogicalTreeHelper.GetParent(src);
            }

            return false;
        }

        /// <summary>
        /// Walks only visual parents up to the nearest ListBoxItem. It prefers string Content, then
        /// a string DataContext, then Content.ToString(). Returns null when no ListBoxItem is
        /// found.
        /// </summary>
        internal static string? FindListBoxItemText(DependencyObject? start)
        {
            for (var d = start; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is ListBoxItem lbi)
                {
                    if (lbi.Content is string s1)
                    {
                        return s1;
                    }

                    if (lbi.DataContext is string s2)
                    {
                        return s2;
                    }

                    return lbi.Content?.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Kind tells which group of the optional members below belongs to a copied item: an
        /// annotation, or name text with its lines, colour, alignment, curve, placement and font.
        /// </summary>
        private sealed class DesignClipboardPayload
        {
            public string Kind { get; init; } = "";

            public SpkMockupAnnotation? Annotation { get; init; }

            public List<NamaPreviewLine>? NamaLines { get; init; }

            public string? NamaColor { get; init; }

            public string? NamaAlign { get; init; }

            public double NamaCurve { get; init; }

            public SpkDesignPlacement? NamaPlacement { get; init; }

            public string? NamaFont { get; init; }

            public string? NamaText { get; init; }

            public int? SourceJobId { get; init; }

            public string? LayerName { get; init; }
        }

        /// <summary>
        /// Snapshot of the logos, annotations, single selection and multi-selection used as one
        /// undo or redo step.
        /// </summary>
        private sealed class DesignHistoryEntry
        {
            public List<SpkEditLogoEntry> Logos { get; init; } = [];

            public List<SpkMockupAnnotation> Annotations { get; init; } = [];

            public string? SelectedLogoKey { get; init; }

            public string? SelectedAnnId { get; init; }

            public List<string> MultiLogoKeys { get; init; } = [];

            public List<string> MultiAnnIds { get; init; } = [];
        }

        /// <summary>
        /// Pairs a vertical centre with a callback that receives a number and a string to apply a
        /// text shape change.
        /// </summary>
        private sealed class TextShapeTarget
        {
            public double CenterY { get; init; }

            public required Action<double, string> Apply { get; init; }
        }
    }
}
