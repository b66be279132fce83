/*
 * Draws mockup annotations as non-interactive WPF shapes on an overlay Canvas placed over an
 * artboard rectangle. Annotation coordinates are stored as percentages of the artboard and
 * converted to canvas pixels by PctToPoint; PointToPct converts them back. DrawReadonly dispatches
 * each annotation by its Kind to one of the Add* builders, each of which creates an element,
 * positions it and appends it to the overlay. The builders are public and return their elements,
 * and UpdateArrow and PositionLabel reposition elements already built, with IsHitTestVisible off
 * so the overlay never takes mouse input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services;

/// <summary>Gambar anotasi mockup (panah, label, text) di atas kanvas editor / pratinjau.</summary>
public static class MockupAnnotationCanvas
{
    /// <summary>
    /// Renders every annotation, or only those of activeMockupId when it is set, with selected set
    /// to false. Kind is trimmed and lower-cased, and a null Kind counts as "arrow_label". Any kind
    /// not matched below falls to the arrow branch, which draws nothing when Text is blank.
    /// </summary>
    public static void DrawReadonly(Canvas overlay, Rect artboard, IEnumerable<SpkMockupAnnotation> annotations, int? activeMockupId)
    {
        // An artboard under 2 px in either dimension is treated as collapsed and nothing is drawn.
        if (overlay is null || artboard.Width < 2 || artboard.Height < 2) return;

        double aw = artboard.Width;
        double ah = artboard.Height;

        foreach (var ann in annotations)
        {
            if (activeMockupId is { } mid && ann.MockupId != mid) continue;

            var from = PctToPoint(artboard, aw, ah, ann.From.X, ann.From.Y);
            var to = PctToPoint(artboard, aw, ah, ann.To.X, ann.To.Y);
            var kind = (ann.Kind ?? "arrow_label").Trim().ToLowerInvariant();

            if (kind is "rect" or "rectangle" or "ellipse")
            {
                AddShape(overlay, from, to, kind.StartsWith("ellip"), selected: false);
                // Shape captions are drawn only when they differ from the default tool names, so
                // an unrenamed shape gets no label.
                if (!string.IsNullOrWhiteSpace(ann.Text) && !IsDefaultShapeLabel(ann.Text))
                    AddLabel(overlay, from, to, ann.Text!, false);
                continue;
            }

            if (kind is "freehand" or "path")
            {
                AddFreehand(overlay, artboard, aw, ah, ann.Points, from, to, false);
                continue;
            }

            if (kind is "triangle" or "diamond" or "roundrect" or "rounded_rect" or "star")
            {
                AddBasicShape(overlay, from, to, kind, selected: false);
                continue;
            }

            if (kind == "text")
            {
                AddFreeText(overlay, from, ann, false);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(ann.Text))
            {
                AddArrow(overlay, from, to, false);
                AddLabel(overlay, from, to, ann.Text!, false);
            }
        }
    }

    /// <summary>Label default yang tidak perlu ditampilkan di atas kanvas (sudah dipakai sebagai nama tool).</summary>
    public static bool IsDefaultShapeLabel(string? text)
    {
        // Blank or null text counts as default, which suppresses the label.
        if (string.IsNullOrWhiteSpace(text)) return true;
        var t = text.Trim();
        return t is "Kotak" or "Lingkaran" or "Rectangle" or "Ellipse"
            or "Diamond" or "Rounded" or "Bintang" or "Freehand" or "Segitiga" or "Triangle" or "Garis bebas" or "Star"
            or "□" or "○";
    }

    /// <summary>
    /// Builds a rectangle or ellipse in the bounding box of the two points, in either drag
    /// direction. Each side is at least 4 px, so a click without a drag still yields a visible
    /// shape.
    /// </summary>
    public static Shape? AddShape(
        Canvas overlay,
        Point from,
        Point to,
        bool ellipse,
        bool selected,
        double? cornerRadius = null,
        double? strokeWidth = null,
        string? strokeColor = null,
        string? fillColor = null)
    {
        double left = Math.Min(from.X, to.X);
        double top = Math.Min(from.Y, to.Y);
        double w = Math.Max(4, Math.Abs(to.X - from.X));
        double h = Math.Max(4, Math.Abs(to.Y - from.Y));
        var stroke = ResolveStrokeColor(strokeColor, selected);
        var fill = ResolveFillBrush(fillColor);
        double sw = ResolveStrokeWidth(strokeWidth, selected);

        Shape shape;
        if (ellipse)
        {
            shape = new Ellipse { Width = w, Height = h, Stroke = new SolidColorBrush(stroke), StrokeThickness = sw, Fill = fill, IsHitTestVisible = false };
        }
        else
        {
            // cornerRadius is a 0–50 percentage of half the shorter side. For example, with cr=25,
            // w=100 and h=60, rx = 60*0.5*0.5 = 15, and cr=50 gives fully rounded short ends.
            double cr = Math.Clamp(cornerRadius ?? 0, 0, 50);
            double rx = Math.Min(w, h) * 0.5 * (cr / 50.0);
            shape = new Rectangle { Width = w, Height = h, Stroke = new SolidColorBrush(stroke), StrokeThickness = sw, Fill = fill, IsHitTestVisible = false, RadiusX = rx, RadiusY = rx };
        }

        Canvas.SetLeft(shape, left);
        Canvas.SetTop(shape, top);
        overlay.Children.Add(shape);
        return shape;
    }

    /// <summary>
    /// Draws a path from BasicShapeGeometry, whose coordinates lie in a unit square. Stretch.Fill
    /// scales that square to the w×h box, so the same string serves any size.
    /// </summary>
    public static Path? AddBasicShape(Canvas overlay, Point from, Point to, string kind, bool selected, double? strokeWidth = null, string? strokeColor = null, string? fillColor = null)
    {
        double left = Math.Min(from.X, to.X);
        double top = Math.Min(from.Y, to.Y);
        double w = Math.Max(4, Math.Abs(to.X - from.X));
        double h = Math.Max(4, Math.Abs(to.Y - from.Y));
        var stroke = ResolveStrokeColor(strokeColor, selected);
        var path = new Path
        {
            Width = w,
            Height = h,
            Stretch = Stretch.Fill,
            Data = Geometry.Parse(BasicShapeGeometry(kind)),
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = ResolveStrokeWidth(strokeWidth, selected),
            Fill = ResolveFillBrush(fillColor),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(path, left);
        Canvas.SetTop(path, top);
        overlay.Children.Add(path);
        return path;
    }

    private static double ResolveStrokeWidth(double? strokeWidth, bool selected)
    {
        // A null or negative width falls through to the defaults. A given width is capped at 24,
        // so 30 renders as 24.
        if (strokeWidth is >= 0) return Math.Clamp(strokeWidth.Value, 0d, 24d);
        return selected ? 2.2 : 1.8;
    }

    private static Color ResolveStrokeColor(string? strokeColor, bool selected)
    {
        if (!string.IsNullOrWhiteSpace(strokeColor))
        {
            // An unparseable color string is ignored and the default stroke color is used.
            try { return ColorFrom(strokeColor); } catch { /* fall back */ }
        }
        return selected ? ColorFrom("#F59E0B") : ColorFrom("#2563EB");
    }

    private static Brush ResolveFillBrush(string? fillColor)
    {
        // An empty fill gives the faint default tint, and "none" or "transparent" gives no fill.
        // Any parsed color has its alpha replaced with 220, so a supplied alpha is discarded.
        var f = (fillColor ?? "").Trim();
        if (f.Length == 0) return new SolidColorBrush(Color.FromArgb(28, 37, 99, 235));
        if (f.Equals("none", StringComparison.OrdinalIgnoreCase) || f.Equals("transparent", StringComparison.OrdinalIgnoreCase))
            return Brushes.Transparent;
        try
        {
            var c = ColorFrom(f);
            return new SolidColorBrush(Color.FromArgb(220, c.R, c.G, c.B));
        }
        catch
        {
            return new SolidColorBrush(Color.FromArgb(28, 37, 99, 235));
        }
    }

    /// <summary>
    /// Any kind not listed, including null and "triangle", yields the triangle geometry.
    /// </summary>
    public static string BasicShapeGeometry(string? kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        return k switch
        {
            "diamond" => "M 0.5,0 L 1,0.5 L 0.5,1 L 0,0.5 Z",
            "roundrect" or "rounded_rect" => "M 0.15,0 L 0.85,0 Q 1,0 1,0.15 L 1,0.85 Q 1,1 0.85,1 L 0.15,1 Q 0,1 0,0.85 L 0,0.15 Q 0,0 0.15,0 Z",
            "star" => "M 0.5,0 L 0.61,0.35 L 0.98,0.35 L 0.68,0.57 L 0.79,0.91 L 0.5,0.7 L 0.21,0.91 L 0.32,0.57 L 0.02,0.35 L 0.39,0.35 Z",
            _ => "M 0.5,0 L 1,1 L 0,1 Z"
        };
    }

    /// <summary>
    /// Returns the same names that IsDefaultShapeLabel treats as defaults, and the fallback mirrors
    /// BasicShapeGeometry's fallback.
    /// </summary>
    public static string BasicShapeLabel(string? kind)
    {
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "diamond" => "Diamond",
            "roundrect" or "rounded_rect" => "Rounded",
            "star" => "Bintang",
            _ => "Segitiga"
        };
    }

    /// <summary>
    /// Draws a stroke through the stored percentage points. The stroke color and width depend only
    /// on selected and do not take custom colors.
    /// </summary>
    public static Polyline AddFreehand(Canvas overlay, Rect artboard, double aw, double ah,
        IReadOnlyList<SpkAnnotationPoint>? points, Point from, Point to, bool selected)
    {
        var ink = selected ? ColorFrom("#F59E0B") : ColorFrom("#2563EB");
        var line = new Polyline
        {
            Stroke = new SolidColorBrush(ink),
            StrokeThickness = selected ? 2.4 : 2.0,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        // Fewer than two points cannot form a stroke, so a straight segment from 'from' to 'to' is
        // drawn instead.
        if (points is { Count: > 1 })
        {
            foreach (var p in points)
                line.Points.Add(PctToPoint(artboard, aw, ah, p.X, p.Y));
        }
        else
        {
            line.Points.Add(from);
            line.Points.Add(to);
        }
        overlay.Children.Add(line);
        return line;
    }

    /// <summary>
    /// Places free text with its top-left corner at 'from'. Size is a percentage with a default of
    /// 100, clamped to 20–200.
    /// </summary>
    public static TextBlock AddFreeText(Canvas overlay, Point from, SpkMockupAnnotation ann, bool selected, double pxPerCm = 0d)
    {
        double size = Math.Clamp(ann.Size ?? 100, 20, 200);
        // When a pixels-per-centimetre scale is known, 100% means 3 cm. For example, size 50 at 40
        // px/cm gives 1.5 cm, which is 60 px. Without a scale, 100% is 30 px, so size 50 gives 15
        // px and the 11 px floor applies.
        double cm = 3.0 * size / 100.0;
        double fontPx = pxPerCm > 1
            ? Math.Max(8, cm * pxPerCm)
            : Math.Max(11, (size / 100.0) * 30.0);
        var color = ColorFrom(string.IsNullOrWhiteSpace(ann.Color) ? "#FFFFFF" : ann.Color!);
        var tb = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(ann.Text) ? "Teks" : ann.Text,
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(ann.Font) ? "Arial" : ann.Font),
            FontSize = fontPx,
            FontWeight = ann.Bold == false ? FontWeights.Normal : FontWeights.Bold,
            FontStyle = ann.Italic == true ? FontStyles.Italic : FontStyles.Normal,
            Foreground = new SolidColorBrush(color),
            TextAlignment = (ann.Align ?? "center").ToLowerInvariant() switch
            {
                "left" => TextAlignment.Left,
                "right" => TextAlignment.Right,
                _ => TextAlignment.Center
            },
            IsHitTestVisible = false,
            Effect = selected ? new DropShadowEffect { Color = ColorFrom("#F59E0B"), BlurRadius = 6, ShadowDepth = 0, Opacity = 0.85 } : null
        };
        Canvas.SetLeft(tb, from.X);
        Canvas.SetTop(tb, from.Y);
        overlay.Children.Add(tb);
        return tb;
    }

    /// <summary>
    /// Adds the shaft first and the head second, so the head is drawn on top of the line's end.
    /// </summary>
    public static (Line line, Polygon head) AddArrow(Canvas overlay, Point from, Point to, bool selected)
    {
        var stroke = selected ? ColorFrom("#F59E0B") : ColorFrom("#DC2626");
        var line = new Line
        {
            X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y,
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = selected ? 2.2 : 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        overlay.Children.Add(line);

        var head = BuildArrowHead(from, to, stroke);
        overlay.Children.Add(head);
        return (line, head);
    }

    /// <summary>
    /// Builds a triangle whose tip is at 'to' and whose base lies 7 px back along the line, 3.5 px
    /// to each side. For example, from (0,0) to (10,0) gives base points (3,3.5) and (3,-3.5).
    /// </summary>
    public static Polygon BuildArrowHead(Point from, Point to, Color stroke)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        // Flooring the length at 1 avoids division by zero when the points coincide, and the head
        // then collapses to the single point 'to'.
        double len = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / len;
        double uy = dy / len;
        const double size = 7.0;
        var p1 = new Point(to.X - ux * size - uy * size * 0.5, to.Y - uy * size + ux * size * 0.5);
        var p2 = new Point(to.X - ux * size + uy * size * 0.5, to.Y - uy * size - ux * size * 0.5);
        var poly = new Polygon
        {
            Points = new PointCollection { to, p1, p2 },
            Fill = new SolidColorBrush(stroke),
            IsHitTestVisible = false
        };
        return poly;
    }

    /// <summary>
    /// Moves an existing arrow in place. It repeats BuildArrowHead's geometry, so the two must
    /// change together or a moved arrow's head will differ from a new one.
    /// </summary>
    public static void UpdateArrow(Line line, Polygon head, Point from, Point to)
    {
        line.X1 = from.X; line.Y1 = from.Y; line.X2 = to.X; line.Y2 = to.Y;
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double len = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / len;
        double uy = dy / len;
        const double size = 7.0;
        var p1 = new Point(to.X - ux * size - uy * size * 0.5, to.Y - uy * size + ux * size * 0.5);
        var p2 = new Point(to.X - ux * size + uy * size * 0.5, to.Y - uy * size - ux * size * 0.5);
        head.Points = new PointCollection { to, p1, p2 };
    }

    public static Border AddLabel(Canvas overlay, Point from, Point to, string text, bool selected)
    {
        var label = new Border
        {
            Background = new SolidColorBrush(ColorFrom(selected ? "#CCFEF3C7" : "#E6FEF2F2")),
            BorderBrush = new SolidColorBrush(ColorFrom(selected ? "#F59E0B" : "#FECACA")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 3, 7, 3),
            MaxWidth = 160,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ColorFrom("#991B1B")),
                TextWrapping = TextWrapping.Wrap
            }
        };
        // The label is positioned before it is added to the canvas, and PositionLabel measures it
        // itself.
        PositionLabel(label, from, to);
        overlay.Children.Add(label);
        return label;
    }

    /// <summary>
    /// Places the label beside 'from', the tail end of the arrow, and centres it vertically on
    /// from.Y.
    /// </summary>
    public static void PositionLabel(Border label, Point from, Point to)
    {
        // The 160 px measuring width matches MaxWidth, so the measured size matches the wrapped
        // text.
        label.Measure(new Size(160, 200));
        double w = Math.Max(40, label.DesiredSize.Width);
        double h = Math.Max(18, label.DesiredSize.Height);
        // If 'from' is right of or level with 'to', the label starts 8 px right of 'from'.
        // Otherwise its right edge ends 8 px left of 'from', so it sits away from the arrow shaft.
        int dir = from.X >= to.X ? 1 : -1;
        double x = from.X + dir * 8 - (dir < 0 ? w : 0);
        double y = from.Y - h / 2;
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
    }

    /// <summary>
    /// Creates an arrow-and-label annotation pointing leftward from 90% to 55% of the width. Each
    /// index moves it 10 points lower so that successive defaults don't overlap. For example, index
    /// 3 gives y=54, and index 5 would give 74, which is capped at 70.
    /// </summary>
    public static SpkMockupAnnotation CreateDefault(int mockupId, string text, int index = 0)
    {
        double y = Math.Clamp(24 + index * 10, 18, 70);
        return new SpkMockupAnnotation
        {
            Id = Guid.NewGuid().ToString("N"),
            MockupId = mockupId,
            Kind = "arrow_label",
            From = new SpkAnnotationPoint { X = 90, Y = y },
            To = new SpkAnnotationPoint { X = 55, Y = y + 4 },
            Text = text
        };
    }

    /// <summary>
    /// Percentages are clamped to 2–98, so stored values can never place a point on or beyond the
    /// artboard edge. For example, x=0 on an artboard with X=10 and width 500 maps to 10 + 0.02*500
    /// = 20.
    /// </summary>
    public static Point PctToPoint(Rect artboard, double aw, double ah, double xPct, double yPct)
    {
        double nx = Math.Clamp(xPct, 2, 98) / 100.0;
        double ny = Math.Clamp(yPct, 2, 98) / 100.0;
        return new Point(artboard.X + nx * aw, artboard.Y + ny * ah);
    }

    /// <summary>
    /// Inverts PctToPoint with the same 2–98 clamp. The dimensions are floored at 1 to avoid
    /// division by zero.
    /// </summary>
    public static (double xPct, double yPct) PointToPct(Rect artboard, double aw, double ah, Point p)
    {
        double xPct = (p.X - artboard.X) / Math.Max(1, aw) * 100.0;
        double yPct = (p.Y - artboard.Y) / Math.Max(1, ah) * 100.0;
        return (Math.Clamp(xPct, 2, 98), Math.Clamp(yPct, 2, 98));
    }

    /// <summary>
    /// Throws if the string is not a recognised color. ResolveStrokeColor and ResolveFillBrush
    /// catch this; other callers do not.
    /// </summary>
    private static Color ColorFrom(string hex)
        => (Color)ColorConverter.ConvertFromString(hex);
}
