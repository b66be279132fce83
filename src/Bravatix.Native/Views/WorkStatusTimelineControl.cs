using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Draws one work order's progress as circles on a horizontal line: Sales, then a parallel column
/// for Warehouse and/or Design, then Production, Complete and Shipping. A step whose State is
/// "skipped" takes no column.
/// </summary>
public sealed class WorkStatusTimelineControl : FrameworkElement
{
    /// <summary>
    /// AffectsMeasure matters as well as AffectsRender, because the set of shown steps changes the
    /// required width and height.
    /// </summary>
    public static readonly DependencyProperty TimelineProperty =
        DependencyProperty.Register(
            nameof(Timeline),
            typeof(WorkStatusTimeline),
            typeof(WorkStatusTimelineControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    private const string LabelTrackGudang = "Logistik-Gudang";
    private const string LabelTrackSelesai = "Selesai";

    private double _contentWidth = 420;
    private double _contentHeight = 100;

    public WorkStatusTimelineControl()
    {
        // OnRender spreads the nodes across ActualWidth, so any resize has to redraw.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    public WorkStatusTimeline? Timeline
    {
        get => (WorkStatusTimeline?)GetValue(TimelineProperty);
        set => SetValue(TimelineProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        LayoutMetrics(out _, out var requiredHeight, out var requiredWidth);
        _contentWidth = requiredWidth;
        // The extra 34 is room for labels drawn 18 below each node centre. For example, a design
        // node at y 76 puts its label at 94, past the 98 of h.
        _contentHeight = requiredHeight + 34;
        // With infinite width the control asks only for its fixed-grid width. Otherwise it fills
        // what it is offered, but never less than that width.
        return new Size(double.IsInfinity(availableSize.Width) ? _contentWidth : Math.Max(availableSize.Width, _contentWidth), _contentHeight);
    }

    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    protected override void OnRender(DrawingContext dc)
    {
        // Measure still sizes for a default timeline, but a null Timeline draws nothing.
        if (Timeline == null)
        {
            return;
        }

        LayoutMetrics(out var layout, out _, out _);
        // ActualWidth is 0 before the first arrange, so the measured width stands in.
        SpreadToWidth(layout, ActualWidth > 0 ? ActualWidth : _contentWidth);
        DrawLines(dc, Timeline, layout);
        foreach (var node in layout.Nodes)
        {
            DrawNode(dc, node);
        }
    }

    /// <summary>
    /// Places columns 90 apart starting at x 42. With every step shown, r ends at 42 + 4*90 = 402
    /// and width at 458. With Sales alone, width is 98.
    /// </summary>
    private void LayoutMetrics(out TimelineLayout layout, out double h, out double width)
    {
        layout = new TimelineLayout();

        var timeline = Timeline ?? new WorkStatusTimeline();
        var sales = timeline.Sales;
        var warehouse = timeline.Parallel.Warehouse;
        var design = timeline.Parallel.Design;
        var production = timeline.Production;
        var shipping = timeline.Shipping;
        var complete = timeline.Complete;
        // Only the exact state "skipped" hides a step; empty or unknown states are shown.
        var showWarehouse = warehouse.State != "skipped";
        var showDesign = design.State != "skipped";
        // Two tracks only when both parallel steps show. Then warehouse sits at y 22 and design at
        // y 76 around the main line at 48. Otherwise the one shown sits on the main line.
        var dualTrack = showWarehouse && showDesign;
        var showShipping = shipping.State != "skipped";
        var showProduction = production.State != "skipped";
        var showComplete = complete.State != "skipped";
        var showParallel = showWarehouse || showDesign;
        h = dualTrack ? 98 : 68;
        var cy = dualTrack ? 48d : 34;
        var wy = 22;
        var dy = 76;

        var r = 42d;
        const int gap = 90;
        var xSales = 42d;
        double? xParallel = null;
        double? xFork = null;
        double? xMerge = null;
        double? xProduction = null;
        double? xShipping = null;
        double? xComplete = null;
        if (showParallel)
        {
            r += gap;
            xParallel = r;
            // Fork and merge points for the fixed grid; SpreadToWidth recomputes both whenever it
            // spreads.
            xFork = xSales + 30;
            xMerge = r + gap - 28;
        }

        if (showProduction)
        {
            r += gap;
            xProduction = r;
        }

        if (showComplete)
        {
            r += gap;
            xComplete = r;
        }

        if (showShipping)
        {
            r += gap;
            xShipping = r;
        }

        width = r + 56;

        layout.Sales = sales;
        layout.Warehouse = warehouse;
        layout.Design = design;
        layout.Production = production;
        layout.Shipping = shipping;
        layout.Complete = complete;
        layout.DualTrack = dualTrack;
        layout.ShowWarehouse = showWarehouse;
        layout.ShowDesign = showDesign;
        layout.ShowProduction = showProduction;
        layout.ShowShipping = showShipping;
        layout.ShowComplete = showComplete;
        layout.ShowParallel = showParallel;
        layout.Cy = cy;
        layout.Wy = wy;
        layout.Dy = dy;
        layout.XSales = xSales;
        layout.XParallel = xParallel;
        layout.XFork = xFork;
        layout.XMerge = xMerge;
        layout.XProduction = xProduction;
        layout.XShipping = xShipping;
        layout.XComplete = xComplete;
        layout.PadLeft = 24;
        layout.PadRight = 56;

        // Labels double as keys in SpreadToWidth's switch, so a changed label string must be
        // changed there too. Complete is added before Shipping to match column order.
        layout.Nodes.Add(new TimelineNode(sales, xSales, cy, "Sales"));
        if (showWarehouse && xParallel.HasValue)
        {
            layout.Nodes.Add(new TimelineNode(warehouse, xParallel.Value, dualTrack ? wy : cy, LabelTrackGudang));
        }

        if (showDesign && xParallel.HasValue)
        {
            layout.Nodes.Add(new TimelineNode(design, xParallel.Value, dualTrack ? dy : cy, "Desain"));
        }

        if (showProduction && xProduction.HasValue)
        {
            layout.Nodes.Add(new TimelineNode(production, xProduction.Value, cy, "Produksi"));
        }

        if (showComplete && xComplete.HasValue)
        {
            layout.Nodes.Add(new TimelineNode(complete, xComplete.Value, cy, LabelTrackSelesai));
        }

        if (showShipping && xShipping.HasValue)
        {
            layout.Nodes.Add(new TimelineNode(shipping, xShipping.Value, cy, "Logistik-Pengiriman"));
        }
    }

    /// <summary>
    /// Re-spaces columns evenly over the available width. It leaves the fixed grid in place with
    /// fewer than two columns or under 80 usable pixels.
    /// </summary>
    private static void SpreadToWidth(TimelineLayout layout, double availableWidth)
    {
        if (availableWidth <= 0 || layout.Nodes.Count < 2)
        {
            return;
        }

        // The parallel column counts once, since both tracks share its x. Order here is left to
        // right.
        var nodeCx = new List<double> { layout.XSales };
        if (layout.XParallel is { } parallelX)
        {
            nodeCx.Add(parallelX);
        }

        if (layout.XProduction is { } productionX)
        {
            nodeCx.Add(productionX);
        }

        if (layout.XComplete is { } completeX)
        {
            nodeCx.Add(completeX);
        }

        if (layout.XShipping is { } shippingX)
        {
            nodeCx.Add(shippingX);
        }

        if (nodeCx.Count < 2)
        {
            return;
        }

        var left = layout.PadLeft + 18;
        var right = layout.PadRight;
        var usable = availableWidth - left - right;
        if (usable < 80)
        {
            return;
        }

        var count = nodeCx.Count;
        // Example: width 600 with five columns gives usable 600 - 42 - 56 = 502 and step 125.5.
        // That yields x 42, 167.5, 293, 418.5 and 544.
        var step = usable / (count - 1);
        // Keyed by the old x. Columns never share an x, since each adds 90.
        var map = new Dictionary<double, double>();
        double Map(double x) => map.TryGetValue(x, out var value) ? value : x;
        for (var i = 0; i < count; i++)
        {
            map[nodeCx[i]] = left + (i * step);
        }

        layout.XSales = Map(layout.XSales);
        if (layout.XParallel is { } parallelMapped)
        {
            layout.XParallel = Map(parallelMapped);
        }

        if (layout.XProduction is { } productionMapped)
        {
            layout.XProduction = Map(productionMapped);
        }

        if (layout.XShipping is { } shippingMapped)
        {
            layout.XShipping = Map(shippingMapped);
        }

        if (layout.XComplete is { } completeMapped)
        {
            layout.XComplete = Map(completeMapped);
        }

        if (layout.XParallel is { } parallelFinal)
        {
            // Fork lands 35% of the way from Sales to the parallel column, at least 18 past Sales.
            // Merge does the same toward Production, or sits 18 past the column when Production is
            // hidden.
            layout.XFork = layout.XSales + Math.Max(18, (parallelFinal - layout.XSales) * 0.35);
            layout.XMerge = parallelFinal + Math.Max(18, ((layout.XProduction ?? parallelFinal) - parallelFinal) * 0.35);
        }

        // TimelineNode is a readonly struct, so each node is replaced with its new Cx rather than
        // changed in place.
        for (var i = 0; i < layout.Nodes.Count; i++)
        {
            var node = layout.Nodes[i];
            var cx = node.Label switch
            {
                "Sales" => layout.XSales,
                LabelTrackGudang or "Desain" => layout.XParallel ?? node.Cx,
                "Produksi" => layout.XProduction ?? node.Cx,
                "Logistik-Pengiriman" => layout.XShipping ?? node.Cx,
                LabelTrackSelesai => layout.XComplete ?? node.Cx,
                _ => node.Cx,
            };
            layout.Nodes[i] = node with { Cx = cx };
        }
    }

    /// <summary>
    /// Each segment is coloured by the step it leaves, and ends 14 from node centres: radius 13
    /// plus half the 2-pixel ring.
    /// </summary>
    private static void DrawLines(DrawingContext dc, WorkStatusTimeline timeline, TimelineLayout layout)
    {
        var sales = timeline.Sales;
        var warehouse = timeline.Parallel.Warehouse;
        var design = timeline.Parallel.Design;
        var production = timeline.Production;
        var complete = timeline.Complete;
        // Two tracks: Sales lines fork up and down. The warehouse line carries the merge on to the
        // next main-line node. The design line stops at the merge point.
        if (layout.DualTrack && layout.XFork.HasValue && layout.XParallel.HasValue && layout.XMerge.HasValue)
        {
            var xFork = layout.XFork.Value;
            var xParallel = layout.XParallel.Value;
            var xMerge = layout.XMerge.Value;
            // Without Production or Complete, the joined line runs just past the merge point.
            var xProduction = layout.XProduction ?? layout.XComplete ?? (xMerge + 14);
            DrawPolyline(dc, LineColor(sales), (layout.XSales + 14, layout.Cy), (xFork, layout.Cy));
            DrawPolyline(dc, LineColor(sales), (xFork, layout.Cy), (xFork, layout.Wy), (xParallel - 14, layout.Wy));
            DrawPolyline(dc, LineColor(sales), (xFork, layout.Cy), (xFork, layout.Dy), (xParallel - 14, layout.Dy));
            DrawPolyline(dc, LineColor(warehouse), (xParallel + 14, layout.Wy), (xMerge, layout.Wy), (xMerge, layout.Cy), (xProduction - 14, layout.Cy));
            DrawPolyline(dc, LineColor(design), (xParallel + 14, layout.Dy), (xMerge, layout.Dy), (xMerge, layout.Cy));
        }
        else if (layout.ShowWarehouse && layout.XParallel.HasValue)
        {
            var xParallel = layout.XParallel.Value;
            DrawPolyline(dc, LineColor(sales), (layout.XSales + 14, layout.Cy), (xParallel - 14, layout.Cy));
            if (layout.ShowProduction && layout.XProduction.HasValue)
            {
                var xProduction = layout.XProduction.Value;
                DrawPolyline(dc, LineColor(warehouse), (xParallel + 14, layout.Cy), (xProduction - 14, layout.Cy));
            }
            else if (layout.ShowComplete && layout.XComplete.HasValue)
            {
                var xComplete = layout.XComplete.Value;
                DrawPolyline(dc, LineColor(warehouse), (xParallel + 14, layout.Cy), (xComplete - 14, layout.Cy));
            }
        }
        else if (layout.ShowDesign && layout.XParallel.HasValue)
        {
            var xParallel = layout.XParallel.Value;
            var xNext = layout.XProduction ?? layout.XComplete;
            DrawPolyline(dc, LineColor(sales), (layout.XSales + 14, layout.Cy), (xParallel - 14, layout.Cy));
            if (xNext.HasValue)
            {
                DrawPolyline(dc, LineColor(design), (xParallel + 14, layout.Cy), (xNext.Value - 14, layout.Cy));
            }
        }
        else if (layout.ShowProduction && layout.XProduction.HasValue)
        {
            var xProduction = layout.XProduction.Value;
            DrawPolyline(dc, LineColor(sales), (layout.XSales + 14, layout.Cy), (xProduction - 14, layout.Cy));
        }

        // Production to Complete, independent of the parallel branches drawn above.
        if (layout.ShowProduction && layout.ShowComplete && layout.XProduction.HasValue && layout.XComplete.HasValue)
        {
            var xProduction = layout.XProduction.Value;
            var xComplete = layout.XComplete.Value;
            DrawPolyline(dc, LineColor(production), (xProduction + 14, layout.Cy), (xComplete - 14, layout.Cy));
        }

        // Shipping follows Complete, or Production when Complete is hidden.
        if (layout.ShowComplete && layout.ShowShipping && layout.XComplete.HasValue && layout.XShipping.HasValue)
        {
            var xComplete = layout.XComplete.Value;
            var xShipping = layout.XShipping.Value;
            DrawPolyline(dc, LineColor(complete), (xComplete + 14, layout.Cy), (xShipping - 14, layout.Cy));
        }
        else if (layout.ShowProduction && layout.ShowShipping && !layout.ShowComplete && layout.XProduction.HasValue && layout.XShipping.HasValue)
        {
            var xProduction = layout.XProduction.Value;
            var xShipping = layout.XShipping.Value;
            DrawPolyline(dc, LineColor(production), (xProduction + 14, layout.Cy), (xShipping - 14, layout.Cy));
        }
    }

    private void DrawNode(DrawingContext dc, TimelineNode node)
    {
        var (fill, ring, check) = NodeStyle(node.Step);
        var cx = node.Cx;
        var cy = node.Cy;
        // A current step gets a translucent halo of radius 16 around its radius-13 circle.
        if (node.Step.State == "current")
        {
            var halo = new SolidColorBrush(ring)
            {
                Opacity = 0.25,
            };
            var haloPen = new Pen(halo, 4);
            dc.DrawEllipse(null, haloPen, new Point(cx, cy), 16, 16);
        }

        var fillBrush = new SolidColorBrush(fill);
        var pen = new Pen(new SolidColorBrush(ring), 2);
        dc.DrawEllipse(fillBrush, pen, new Point(cx, cy), 13, 13);

        // Only done steps get the check mark.
        if (node.Step.State == "done")
        {
            var checkPen = new Pen(new SolidColorBrush(check), 2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(cx - 4, cy + 1), isFilled: false, isClosed: false);
                context.LineTo(new Point(cx - 1, cy + 4), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(cx + 5, cy - 3), isStroked: true, isSmoothJoin: false);
            }

            geometry.Freeze();
            dc.DrawGeometry(null, checkPen, geometry);
        }

        var typeface = new Typeface(new FontFamily("Figtree, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var culture = CultureInfo.GetCultureInfo("id-ID");
        // PixelsPerDip keeps the 9-point label sharp on scaled displays.
        var formatted = new FormattedText(node.Label, culture, FlowDirection.LeftToRight, typeface, 9, new SolidColorBrush(Color.FromRgb(55, 65, 81)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Label centred under the circle.
        dc.DrawText(formatted, new Point(cx - (formatted.Width / 2), cy + 18));
    }

    private static void DrawPolyline(DrawingContext dc, Color color, params (double X, double Y)[] points)
    {
        if (points.Length < 2)
        {
            return;
        }

        var pen = new Pen(new SolidColorBrush(color), 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0].X, points[0].Y), isFilled: false, isClosed: false);
            for (var i = 1; i < points.Length; i++)
            {
                context.LineTo(new Point(points[i].X, points[i].Y), isStroked: true, isSmoothJoin: false);
            }
        }

        // Frozen geometry carries no change tracking once handed to the drawing context.
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Green only when the step the line leaves is done; every other state is grey.
    /// </summary>
    private static Color LineColor(WorkStatusStep from)
    {
        if (from.State != "done")
        {
            return Color.FromRgb(203, 213, 225);
        }

        return Color.FromRgb(52, 211, 153);
    }

    private static (Color Fill, Color Ring, Color Check) NodeStyle(WorkStatusStep step)
    {
        if (step.State == "done")
        {
            return (Color.FromRgb(16, 185, 129), Color.FromRgb(5, 150, 105), Colors.White);
        }

        if (step.State == "current")
        {
            // An unknown or empty Tone draws the same as "sky".
            return step.Tone switch
            {
                "amber" => (Color.FromRgb(245, 158, 11), Color.FromRgb(217, 119, 6), Colors.White),
                "red" => (Color.FromRgb(239, 68, 68), Color.FromRgb(220, 38, 38), Colors.White),
                "sky" => (Color.FromRgb(14, 165, 233), Color.FromRgb(2, 132, 199), Colors.White),
                "emerald" => (Color.FromRgb(16, 185, 129), Color.FromRgb(5, 150, 105), Colors.White),
                _ => (Color.FromRgb(14, 165, 233), Color.FromRgb(2, 132, 199), Colors.White),
            };
        }

        // Pending, skipped and unknown states: white fill with grey ring.
        return (Colors.White, Color.FromRgb(203, 213, 225), Color.FromRgb(148, 163, 184));
    }

    /// <summary>
    /// One render pass's positions and visibility, rebuilt on every measure and render.
    /// </summary>
    private sealed class TimelineLayout
    {
        public WorkStatusStep Sales { get; set; } = new();
        public WorkStatusStep Warehouse { get; set; } = new();
        public WorkStatusStep Design { get; set; } = new();
        public WorkStatusStep Production { get; set; } = new();
        public WorkStatusStep Shipping { get; set; } = new();
        public WorkStatusStep Complete { get; set; } = new();
        public bool DualTrack { get; set; }
        public bool ShowWarehouse { get; set; }
        public bool ShowDesign { get; set; }
        public bool ShowProduction { get; set; }
        public bool ShowShipping { get; set; }
        public bool ShowComplete { get; set; }
        public bool ShowParallel { get; set; }
        public double Cy { get; set; }
        public double Wy { get; set; }
        public double Dy { get; set; }
        public double XSales { get; set; }
        public double? XParallel { get; set; }
        public double? XFork { get; set; }
        public double? XMerge { get; set; }
        public double? XProduction { get; set; }
        public double? XShipping { get; set; }
        public double? XComplete { get; set; }
        public double PadLeft { get; set; }
        public double PadRight { get; set; }
        public List<TimelineNode> Nodes { get; } = [];
    }

    /// <summary>
    /// Label identifies the node's column when positions are re-spread.
    /// </summary>
    private readonly record struct TimelineNode(WorkStatusStep Step, double Cx, double Cy, string Label);
}
