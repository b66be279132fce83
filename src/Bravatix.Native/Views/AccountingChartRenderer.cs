/*
 * Draws accounting charts straight onto a WPF Canvas as absolutely positioned shapes and text
 * blocks. It covers bar-plus-line trends, grouped bars, plain bars, ranked channel rows, smooth
 * multi-series trends, hourly columns and a donut. Each public Render method clears the canvas,
 * uses fixed default sizes while the canvas is still under 10 pixels wide or tall, and shows a
 * short hint instead of a chart when there is nothing to draw. Shared helpers draw the gridlines
 * (DrawGrid with compact labels, or NiceScale plus DrawNiceGrid with rounded steps), build the
 * series geometry, and wire hover tooltips through AttachInteractive. Money text goes through
 * FormatRp and FormatCompact, which both check the amount privacy mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bravatix.Native.Views;

internal static class AccountingChartRenderer
{
    /// <summary>
    /// Culture used for most "N0" and "0.#" formatting here. The interpolated "0.#" strings in
    /// FormatCompact and in the donut's tooltips and legend use the current culture instead.
    /// </summary>
    private static readonly CultureInfo IdCulture = new CultureInfo("id-ID");

    /// <summary>
    /// Fallback colours used when a caller passes no colour list. Every use indexes by position
    /// modulo its length, so the ninth item reuses the first entry.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(0x02, 0x84, 0xc7),
        Color.FromRgb(0x08, 0x91, 0xb2),
        Color.FromRgb(0x03, 0x69, 0xa1),
        Color.FromRgb(0x38, 0xbd, 0xf8),
        Color.FromRgb(0x0e, 0x74, 0x90),
        Color.FromRgb(0x67, 0xe8, 0xf9),
        Color.FromRgb(0x1d, 0x4e, 0xd8),
        Color.FromRgb(0x14, 0xb8, 0xa6),
    };

    /// <summary>
    /// Draws series A as bars and the optional series B as a line, both on one DrawGrid scale.
    /// Input first goes through CompactSeries, so every list is cut to the shortest length and,
    /// with compactEmptyDays, long zero stretches are dropped. A title moves the plot top from 10
    /// to 26 pixels.
    /// </summary>
    public static void RenderLineArea(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        IReadOnlyList<double>? values2 = null,
        string? title = null,
        string series1Name = "Omzet",
        string series2Name = "Laba",
        bool compactEmptyDays = true)
    {
        // Clearing first makes each call a full redraw, so repeated calls replace the previous
        // chart instead of stacking elements.
        canvas.Children.Clear();
        // outA is empty only when one of the inputs is empty: with data present but all zero,
        // CompactSeries still returns the last entries, up to seven.
        CompactSeries(labels, values, values2, compactEmptyDays, out var outLabels, out var outA, out var outB);
        if (outA.Count == 0)
        {
            AddEmptyHint(canvas, "Belum ada data tren");
            return;
        }
        // An unmeasured canvas reports ActualWidth 0, and the 10-pixel threshold swaps in 600x220
        // so the layout maths still yields positive sizes.
        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 600;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 220;
        double leftPad = 48, rightPad = 14, topPad = title == null ? 10 : 26, bottomPad = 28;
        // Math.Max(1, ...) keeps the plot area at least one pixel, so a tiny canvas cannot produce
        // negative widths or heights.
        var plotW = Math.Max(1, w - leftPad - rightPad);
        var plotH = Math.Max(1, h - topPad - bottomPad);
        // DefaultIfEmpty stops Max from throwing on an empty list, and a null outB counts as 0.
        var max = Math.Max(outA.DefaultIfEmpty(0).Max(), outB?.DefaultIfEmpty(0).Max() ?? 0);
        // With all values zero or negative, max would be zero and each height division would give
        // infinity or NaN. Forcing 1 draws a flat chart on a 0..1 grid instead.
        if (max <= 0)
        {
            max = 1;
        }

        DrawGrid(canvas, leftPad, topPad, plotW, plotH, max);
        if (title != null)
        {
            // The title is added and then positioned through Children[^1], which only works
            // because it is the element added last.
            canvas.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
            });
            Canvas.SetLeft(canvas.Children[^1], leftPad);
            Canvas.SetTop(canvas.Children[^1], 4);
        }
        // Bars are added before the line so the line sits above them in z-order. DrawSoftBars
        // skips non-positive values, so those days show no bar.
        DrawSoftBars(canvas, outLabels, outA, leftPad, topPad, plotW, plotH, max, Color.FromRgb(0x02, 0x84, 0xc7), series1Name);
        if (outB != null && outB.Count > 0)
        {
            // Dots, and with them the per-point tooltips, are drawn only when series B has 20
            // points or fewer. Above that only the polyline appears.
            AddSeries(canvas, outLabels, outB, leftPad, topPad, plotW, plotH, max, Color.FromRgb(0x0f, 0x76, 0x6e), fill: false, dashed: false, seriesName: series2Name, showDots: outB.Count <= 20);
        }

        // Aims at about seven x labels. For 30 points, ceil(30/7) = 5, which puts labels at
        // indexes 0, 5, 10, 15, 20 and 25.
        var labelEvery = Math.Max(1, (int)Math.Ceiling(outLabels.Count / 7d));
        for (var i = 0; i < outLabels.Count; i += labelEvery)
        {
            // Labels use the same spacing as AddSeries points: the first at leftPad and the last
            // at leftPad + plotW. With a single point the divisor is clamped to 1.
            var lx = leftPad + plotW * i / Math.Max(1, outLabels.Count - 1);
            var xlab = new TextBlock
            {
                Text = outLabels[i],
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
            };
            canvas.Children.Add(xlab);
            // Shifting left by 14 pixels roughly centres a short label on lx.
            Canvas.SetLeft(xlab, lx - 14);
            Canvas.SetTop(xlab, topPad + plotH + 6);
        }
    }

    /// <summary>
    /// Draws two bars per category side by side, A in colorA and B in colorB, with defaults for
    /// both. Both series go through CompactSeries, so every list is cut to the shortest length
    /// before drawing. Each bar's tooltip shows the label, the series name and the FormatRp amount.
    /// </summary>
    public static void RenderGroupedBars(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> valuesA,
        IReadOnlyList<double> valuesB,
        string nameA = "Masuk",
        string nameB = "Keluar",
        Color? colorA = null,
        Color? colorB = null,
        bool compactEmptyDays = true)
    {
        canvas.Children.Clear();
        // After this call the method only reads the compacted lists. Overwriting labels and
        // valuesA keeps later indexing in step with compactB.
        CompactSeries(labels, valuesA, valuesB, compactEmptyDays, out var compactLabels, out var compactA, out var compactB);
        labels = compactLabels;
        valuesA = compactA;
        // compactB is null only when valuesB was null. In that case series B becomes zeros of the
        // same length, and no B bars are drawn.
        var b = compactB ?? Enumerable.Repeat(0d, compactA.Count).ToList();
        if (valuesA.Count == 0)
        {
            AddEmptyHint(canvas, "Belum ada arus kas");
            return;
        }
        var cA = colorA ?? Color.FromRgb(0x05, 0x96, 0x69);
        var cB = colorB ?? Color.FromRgb(0x64, 0x74, 0x8b);
        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 420;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 220;
        var leftPad = 48d;
        var rightPad = 12d;
        var topPad = 10d;
        var bottomPad = 28d;
        var plotW = Math.Max(1, w - leftPad - rightPad);
        var plotH = Math.Max(1, h - topPad - bottomPad);
        var max = Math.Max(valuesA.DefaultIfEmpty(0).Max(), b.DefaultIfEmpty(0).Max());
        if (max <= 0)
        {
            max = 1;
        }

        DrawGrid(canvas, leftPad, topPad, plotW, plotH, max);
        var n = valuesA.Count;
        // The plot is split into n equal cells. For example, n = 10 over a 360-pixel plot gives 36
        // pixels per cell.
        var stride = plotW / Math.Max(1, n);
        // For stride 36, barW = min(28, 25.92) = 25.92 and gap = max(4, 11.96) = 11.96. Each bar
        // is gap wide, and B starts gap + 2 to the right of A, so the pair fits inside barW.
        var barW = Math.Min(28d, stride * 0.72);
        var gap = Math.Max(4d, (barW - 2) / 2);
        for (var i = 0; i < n; i++)
        {
            var cx = leftPad + i * stride + stride / 2;
            var hA = plotH * (valuesA[i] / max);
            var hB = plotH * ((i < b.Count ? b[i] : 0) / max);
            var tipA = $"{labels[i]}, {nameA}\n{FormatRp(valuesA[i])}";
            var tipB = $"{labels[i]}, {nameB}\n{FormatRp(i < b.Count ? b[i] : 0)}";
            // A positive value gets a height of at least 3 so tiny amounts stay visible and
            // hoverable. Zero or negative values end up with height 0.
            var barA = new Border
            {
                Width = gap,
                Height = Math.Max(valuesA[i] > 0 ? 3 : 0, hA),
                Background = new SolidColorBrush(cA),
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Cursor = Cursors.Hand,
                Opacity = 0.95,
            };
            // Only bars with positive height are added, so zero and negative amounts draw nothing
            // and have no tooltip.
            if (barA.Height > 0)
            {
                AttachInteractive(barA, tipA);
                canvas.Children.Add(barA);
                Canvas.SetLeft(barA, cx - barW / 2);
                // Bars grow up from the baseline at topPad + plotH, so the top edge is the
                // baseline minus the height.
                Canvas.SetTop(barA, topPad + plotH - barA.Height);
            }

            var barB = new Border
            {
                Width = gap,
                Height = Math.Max(i < b.Count && b[i] > 0 ? 3 : 0, hB),
                Background = new SolidColorBrush(cB),
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Cursor = Cursors.Hand,
                Opacity = 0.95,
            };
            if (barB.Height > 0)
            {
                AttachInteractive(barB, tipB);
                canvas.Children.Add(barB);
                // B's left edge is A's left edge plus gap + 2, which leaves a 2-pixel gutter
                // between the two bars.
                Canvas.SetLeft(barB, cx - barW / 2 + gap + 2);
                Canvas.SetTop(barB, topPad + plotH - barB.Height);
            }
        }

        // Uses the same "about seven labels" rule as RenderLineArea, but positions each label at
        // the cell centre rather than at a line point.
        var every = Math.Max(1, (int)Math.Ceiling(n / 7d));
        for (var i = 0; i < n; i += every)
        {
            var cx = leftPad + i * stride + stride / 2;
            // Each label is at least 28 pixels and at least one cell wide. It is centred on cx by
            // subtracting half its width.
            var lab = new TextBlock
            {
                Text = labels[i],
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                TextAlignment = TextAlignment.Center,
                Width = Math.Max(28d, stride),
            };
            canvas.Children.Add(lab);
            Canvas.SetLeft(lab, cx - lab.Width / 2);
            Canvas.SetTop(lab, topPad + plotH + 6);
        }
    }

    /// <summary>
    /// Draws one bar per value, either as horizontal rows (label, bar, amount) or as vertical
    /// columns. There is no compaction here, so labels must have at least values.Count entries.
    /// Colours cycle through the caller's list when it is non-empty, otherwise through Palette.
    /// </summary>
    public static void RenderBars(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        bool horizontal = false,
        bool asCurrency = true,
        IReadOnlyList<Color>? colors = null)
    {
        // Amounts are either FormatRp text, which respects the privacy mask, or plain id-ID whole
        // numbers.
        string Fmt(double v) => asCurrency ? FormatRp(v) : v.ToString("N0", IdCulture);

        canvas.Children.Clear();
        if (values.Count == 0)
        {
            AddEmptyHint(canvas, "Belum ada data");
            return;
        }

        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 320;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 220;
        const double pad = 12;
        // No DefaultIfEmpty is needed because empty input has already returned.
        var max = values.Max();
        if (max <= 0)
        {
            max = 1;
        }

        if (horizontal)
        {
            // Column widths follow the canvas width within fixed bounds. At w = 320, labelW = 68
            // (clamped up from 64), valueW = 112 (up from 108.8), and barMax = 320 - 24 - 68 - 112
            // = 116.
            var labelW = Math.Clamp(w * 0.2, 68d, 88d);
            var valueW = Math.Clamp(w * 0.34, 112d, 148d);
            var barMax = Math.Max(40d, w - pad * 2 - labelW - valueW);
            const double gap = 12;
            // Available height is split across the rows, then the 12-pixel gap is removed, capped
            // at 28 and floored at 0. For example, h = 220 with 5 rows gives 196 / 5 - 12 = 27.2.
            var barH = Math.Max(0d, Math.Min(28d, (h - pad * 2) / Math.Max(1, values.Count) - gap));
            for (var i = 0; i < values.Count; i++)
            {
                var top = pad + i * (barH + gap);
                var bw = barMax * (values[i] / max);
                var c = colors != null && colors.Count > 0 ? colors[i % colors.Count] : Palette[i % Palette.Length];
                var tip = labels[i] + "\n" + Fmt(values[i]);
                // A minimum width of 4 keeps a sliver for zero or tiny values, so every row still
                // has a bar carrying the tooltip.
                var bar = new Border
                {
                    Width = Math.Max(4d, bw),
                    Height = barH,
                    Background = new SolidColorBrush(c),
                    CornerRadius = new CornerRadius(2),
                    Cursor = Cursors.Hand,
                    Opacity = 0.95,
                };
                // Bar, label and amount all get the same tooltip, so hovering anywhere in the row
                // shows it. Each element highlights only itself.
                AttachInteractive(bar, tip);
                canvas.Children.Add(bar);
                Canvas.SetLeft(bar, pad + labelW);
                Canvas.SetTop(bar, top);

                // The text is first cut to 12 characters by Truncate, then trimmed again with an
                // ellipsis if it still overflows labelW - 8.
                var lbl = new TextBlock
                {
                    Text = Truncate(labels[i], 12),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                    Width = labelW - 8,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Right,
                };
                AttachInteractive(lbl, tip);
                canvas.Children.Add(lbl);
                Canvas.SetLeft(lbl, pad);
                // (barH - 14) / 2 roughly centres text about 14 pixels tall against the bar. It is
                // clamped at 0 for thin bars.
                Canvas.SetTop(lbl, top + Math.Max(0, (barH - 14) / 2));

                var val = new TextBlock
                {
                    Text = Fmt(values[i]),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)),
                    Width = valueW - 6,
                    TextAlignment = TextAlignment.Left,
                };
                AttachInteractive(val, tip);
                canvas.Children.Add(val);
                // Amounts start after the full barMax width plus 8, so they line up in one column
                // whatever the bar length.
                Canvas.SetLeft(val, pad + labelW + barMax + 8);
                Canvas.SetTop(val, top + Math.Max(0, (barH - 14) / 2));
            }

            return;
        }

        // Vertical layout: equal cells across the width minus padding. Each column is 65% of its
        // cell, capped at 36 pixels.
        var stride = (w - pad * 2) / Math.Max(1, values.Count);
        var colW = Math.Min(36d, stride * 0.65);
        // With 14 columns or fewer every amount is printed. Otherwise only amounts at or above 85%
        // of max are printed.
        var showAllValues = values.Count <= 14;
        for (var i = 0; i < values.Count; i++)
        {
            // The drawable height is h - 12 - 28: 12 pixels of top padding and 28 reserved for
            // labels, so the baseline sits at h - 28. For example, h = 220 and a value of half max
            // gives 90.
            var bh = (h - pad - 28) * (values[i] / max);
            var x = pad + i * stride + (stride - colW) / 2;
            var c = colors != null && colors.Count > 0 ? colors[i % colors.Count] : Palette[i % Palette.Length];
            // In this layout the tooltip always appends " transaksi" after the formatted amount.
            var tip = labels[i] + "\n" + Fmt(values[i]) + " transaksi";
            var bar = new Border
            {
                Width = colW,
                Height = Math.Max(2d, bh),
                Background = new SolidColorBrush(c),
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Cursor = Cursors.Hand,
                Opacity = 0.95,
            };
            AttachInteractive(bar, tip);
            canvas.Children.Add(bar);
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, h - 28 - bh);

            if (showAllValues || values[i] >= max * 0.85)
            {
                // A zero amount gets empty text, so only an invisible TextBlock is placed.
                var val = new TextBlock
                {
                    Text = values[i] > 0 ? Fmt(values[i]) : "",
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(c),
                    Width = Math.Max(colW + 10, 28d),
                    TextAlignment = TextAlignment.Center,
                };
                canvas.Children.Add(val);
                Canvas.SetLeft(val, x - 5);
                // The amount goes 16 pixels above the column top, clamped at 0 so the tallest
                // column's amount stays on the canvas.
                Canvas.SetTop(val, Math.Max(0, h - 28 - bh - 16));
            }

            // With 10 columns or fewer every label shows. Otherwise every (count / 8)-th shows,
            // using integer division: 20 columns shows every 2nd, 15 columns shows all.
            if (i % Math.Max(1, values.Count / 8) == 0 || values.Count <= 10)
            {
                var lbl = new TextBlock
                {
                    Text = Truncate(labels[i], 6),
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                    Width = colW + 10,
                    TextAlignment = TextAlignment.Center,
                };
                canvas.Children.Add(lbl);
                Canvas.SetLeft(lbl, x - 5);
                // Labels sit at h - 22, inside the 28-pixel band below the baseline.
                Canvas.SetTop(lbl, h - 22);
            }
        }
    }

    /// <summary>
    /// Satu baris per saluran: label kiri, bar, jumlah + persen. Mudah dibaca, ada tooltip.
    /// </summary>
    public static void RenderChannelBars(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        IReadOnlyList<Color> colors,
        bool asCurrency = true)
    {
        canvas.Children.Clear();
        // Only the first min(labels, values) entries are used, so extra entries in the longer list
        // are ignored.
        var n = Math.Min(labels.Count, values.Count);
        // Rows are sorted by value, largest first. OrderByDescending is stable, so equal values
        // keep their input order. Colours and labels are still looked up by the original index, so
        // a channel keeps its colour at any rank.
        var orderIdx = Enumerable.Range(0, n)
            .OrderByDescending(i => values[i])
            .ToList();
        // Shows the hint when there are no rows or the first n values sum to zero or less.
        if (orderIdx.Count == 0 || Enumerable.Take(values, n).Sum() <= 0)
        {
            AddEmptyHint(canvas, "Belum ada data");
            return;
        }

        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 420;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 190;
        const double labelW = 138;
        // The bar gets what remains after the 138-pixel label column, the 112 amount column, the
        // 46 percent column and 12 pixels of spacing, with a floor of 40. At w = 420 that is 112.
        var barMax = Math.Max(40, w - labelW - 112 - 46 - 4 - 8);
        var total = Enumerable.Take(values, n).Sum();
        var max = Enumerable.Take(values, n).Max();
        if (max <= 0)
        {
            max = 1;
        }

        // All rows share h - 8, capped at 34 each. Bars are the row height minus 10, capped at 16.
        // At h = 190, 4 rows give 34-pixel rows with 16-pixel bars, while 10 rows give 18.2-pixel
        // rows with 8.2-pixel bars.
        var rowH = Math.Min(34d, (h - 8) / orderIdx.Count);
        var barH = Math.Max(0d, Math.Min(16d, rowH - 10));
        var ci = IdCulture;
        // The formatter is chosen once for the whole loop, and the lambda captures the culture in
        // a local.
        Func<double, string> fmt = asCurrency
            ? v => FormatRp(v)
            : v => v.ToString("N0", ci);

        for (var j = 0; j < orderIdx.Count; j++)
        {
            var idx = orderIdx[j];
            var v = values[idx];
            var rowTop = 4 + j * rowH;
            var barTop = rowTop + (rowH - barH) / 2;
            // centerY roughly centres text about 16 pixels tall within the row.
            var centerY = rowTop + (rowH - 16) / 2;
            // colors must not be null here. If it is empty, the colour falls back to Palette,
            // still indexed by the original position.
            var c = colors.Count > 0 ? colors[idx % colors.Count] : Palette[idx % Palette.Length];
            var tip = $"{labels[idx]}\n{fmt(v)}";

            var lbl = new TextBlock
            {
                Text = labels[idx],
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                Width = 124,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            AttachInteractive(lbl, tip);
            canvas.Children.Add(lbl);
            Canvas.SetLeft(lbl, 4);
            Canvas.SetTop(lbl, centerY);

            // A positive value gets a bar at least 6 pixels wide. Zero or negative values get no
            // bar, but their amount is still printed in the fainter colour.
            var bw = v > 0 ? Math.Max(6, barMax * (v / max)) : 0;
            if (bw > 0)
            {
                var bar = new Border
                {
                    Width = bw,
                    Height = barH,
                    Background = new SolidColorBrush(c),
                    CornerRadius = new CornerRadius(2),
                    Cursor = Cursors.Hand,
                    Opacity = 0.95,
                };
                AttachInteractive(bar, tip);
                canvas.Children.Add(bar);
                Canvas.SetLeft(bar, labelW);
                Canvas.SetTop(bar, barTop);
            }

            var val = new TextBlock
            {
                Text = fmt(v),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(v > 0 ? Color.FromRgb(0x0f, 0x17, 0x2a) : Color.FromRgb(0x94, 0xa3, 0xb8)),
                Width = 112,
                TextAlignment = TextAlignment.Right,
            };
            AttachInteractive(val, tip);
            canvas.Children.Add(val);
            // The amount column is right-aligned 4 pixels from the right edge. The percent column
            // sits 4 pixels to its left.
            Canvas.SetLeft(val, w - 112 - 4);
            Canvas.SetTop(val, centerY);

            // Share of the total with at most one decimal in id-ID, which uses a decimal comma.
            // For example, 30 of 120 shows "25%". Non-positive values leave the text empty.
            var pct = new TextBlock
            {
                Text = v > 0 && total > 0 ? (v / total * 100).ToString("0.#", ci) + "%" : "",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                Width = 46,
                TextAlignment = TextAlignment.Right,
            };
            canvas.Children.Add(pct);
            Canvas.SetLeft(pct, w - 112 - 4 - 46 - 4);
            Canvas.SetTop(pct, centerY + 1);
        }
    }

    /// <summary>Angka pembulatan untuk grid: 0, muat, kelipatan 25%, satuan 1-2-5.</summary>
    private static (double Top, double Step) NiceScale(double raw)
    {
        // Non-positive input returns a fixed 0..4 scale with step 1, so an empty chart still has a
        // labelled grid.
        if (raw <= 0)
        {
            return (4, 1);
        }

        // Aims for four steps. The rough step raw/4 is rounded up to 1, 2, 5 or 10 times its power
        // of ten. For raw 37: rough 9.25, magnitude 1, nice 10, giving step 10 and top 40. For raw
        // 130: rough 32.5, magnitude 10, normalized 3.25, nice 5, giving step 50 and top 200.
        var rough = raw / 4d;
        // The 1e-9 floor keeps Log10 away from zero or negative input.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(rough, 1e-9))));
        var normalized = rough / magnitude;
        var niceNorm = normalized <= 1 ? 1d
            : normalized <= 2 ? 2d
            : normalized <= 5 ? 5d
            : 10d;
        // The step never drops below 1, so grid labels stay whole numbers. For raw 2: rough 0.5,
        // magnitude 0.1, nice 5, step 0.5, raised to 1, giving top 4. Because the step is rounded
        // up, 4 × step is always at least raw.
        var step = Math.Max(1d, niceNorm * magnitude);
        return (step * 4, step);
    }

    /// <summary>
    /// Draws five horizontal lines at 0%, 25%, 50%, 75% and 100% of the height. The labels are step
    /// × index, so they match the line heights when the caller's max equals 4 × step, as the
    /// NiceScale pair guarantees.
    /// </summary>
    private static void DrawNiceGrid(Canvas canvas, double x, double y, double w, double h, double max, double step)
    {
        for (var gI = 0; gI <= 4; gI++)
        {
            var gy = y + h - h * gI / 4;
            // The baseline gets a stronger stroke than the other lines. All grid parts are
            // excluded from hit-testing so hover cells below still receive the mouse.
            canvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x + w,
                Y1 = gy,
                Y2 = gy,
                Stroke = new SolidColorBrush(gI == 0 ? Color.FromRgb(0xcb, 0xd5, 0xe1) : Color.FromRgb(0xee, 0xf2, 0xf7)),
                StrokeThickness = 1,
                IsHitTestVisible = false,
            });
            var v = step * gI;
            // Labels are right-aligned in the left padding, which is x - 8 pixels wide.
            var glbl = new TextBlock
            {
                Text = v.ToString("N0", IdCulture),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
                Width = x - 8,
                TextAlignment = TextAlignment.Right,
                IsHitTestVisible = false,
            };
            canvas.Children.Add(glbl);
            Canvas.SetLeft(glbl, 0);
            Canvas.SetTop(glbl, gy - 8);
        }
    }

    /// <summary>Path halus lewat titik milik data nyata (cubic hermite tertambat sumbu-Y data).</summary>
    private static PathGeometry SmoothPath(IReadOnlyList<Point> pts, bool closeToBaseline, double baseY)
    {
        // pts needs at least one point, and a single point gives no curve segments, which is why
        // callers pad it to two. When closing, the figure starts on the baseline under the first
        // point and rises to it with an unstroked line.
        var fig = new PathFigure { StartPoint = pts[0], IsClosed = closeToBaseline };
        if (closeToBaseline)
        {
            fig.StartPoint = new Point(pts[0].X, baseY);
            fig.Segments.Add(new LineSegment(pts[0], false));
        }

        for (var i = 0; i < pts.Count - 1; i++)
        {
            // Neighbours are clamped at both ends, so the first and last segments reuse their
            // endpoint as the missing neighbour.
            var p0 = pts[Math.Max(0, i - 1)];
            var p1 = pts[i];
            var p2 = pts[i + 1];
            var p3 = pts[Math.Min(pts.Count - 1, i + 2)];
            double ymin = Math.Min(p1.Y, p2.Y), ymax = Math.Max(p1.Y, p2.Y);
            // Control points sit one sixth of the neighbour-to-neighbour vector from each end, as
            // in Catmull-Rom. Y is clamped between the segment's endpoints so the curve never
            // overshoots past a peak or dip. Example: with p1.Y = 100, p2.Y = 50 and p0.Y = 20,
            // the raw c1.Y is 105, which is clamped to 100.
            var c1 = new Point(p1.X + (p2.X - p0.X) / 6, Math.Clamp(p1.Y + (p2.Y - p0.Y) / 6, ymin, ymax));
            var c2 = new Point(p2.X - (p3.X - p1.X) / 6, Math.Clamp(p2.Y - (p3.Y - p1.Y) / 6, ymin, ymax));
            fig.Segments.Add(new BezierSegment(c1, c2, p2, true));
        }

        if (closeToBaseline)
        {
            // Drops an unstroked line to the baseline under the last point. IsClosed then returns
            // to the start, so the fill region has no drawn outline along the bottom.
            fig.Segments.Add(new LineSegment(new Point(pts[^1].X, baseY), false));
        }

        return new PathGeometry(new[] { fig });
    }

    /// <summary>
    /// Draws several series as smooth curves on a NiceScale grid. A legend above shows each series'
    /// total, the highest value gets a marker, and hovering a column shows a guide line and dots.
    /// Series shorter than labels read as 0 through ValueAt, and values beyond labels.Count are
    /// ignored.
    /// </summary>
    public static void RenderTrendLines(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<(string Name, Color Color, IReadOnlyList<double> Values)> series)
    {
        canvas.Children.Clear();
        var n = labels.Count;
        if (n == 0 || series.Count == 0)
        {
            AddEmptyHint(canvas, "Belum ada data tren");
            return;
        }

        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 600;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 260;
        const double leftPad = 44;
        const double rightPad = 18;
        // The 44-pixel top pad leaves room for the two-line legend: names at y 4 and totals at y
        // 19.
        const double topPad = 44;
        const double bottomPad = 28;
        var plotW = Math.Max(1, w - leftPad - rightPad);
        var plotH = Math.Max(1, h - topPad - bottomPad);
        // rawMax starts at 0, so all-zero or negative data reaches NiceScale as 0 and gets the
        // default 0..4 scale.
        double rawMax = 0;
        foreach (var s in series)
        {
            for (var i = 0; i < n; i++)
            {
                rawMax = Math.Max(rawMax, ValueAt(s.Values, i));
            }
        }

        var (max, step) = NiceScale(rawMax);
        DrawNiceGrid(canvas, leftPad, topPad, plotW, plotH, max, step);

        // Legenda di atas, dengan total periode tiap seri
        var lx = leftPad;
        const double ly = 11;
        foreach (var s in series)
        {
            double total = 0;
            for (var i = 0; i < n; i++)
            {
                total += ValueAt(s.Values, i);
            }

            var sw = new Border
            {
                Width = 14,
                Height = 3,
                CornerRadius = new CornerRadius(1),
                Background = new SolidColorBrush(s.Color),
                IsHitTestVisible = false,
            };
            canvas.Children.Add(sw);
            Canvas.SetLeft(sw, lx);
            Canvas.SetTop(sw, ly);
            var nm = new TextBlock
            {
                Text = s.Name,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                IsHitTestVisible = false,
            };
            canvas.Children.Add(nm);
            Canvas.SetLeft(nm, lx + 20);
            Canvas.SetTop(nm, 4);
            // The total is formatted as a count with "transaksi", not through FormatRp, so the
            // privacy mask does not apply to it.
            var tot = new TextBlock
            {
                Text = total.ToString("N0", IdCulture) + " transaksi",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                IsHitTestVisible = false,
            };
            canvas.Children.Add(tot);
            Canvas.SetLeft(tot, lx + 20);
            Canvas.SetTop(tot, 19);
            // Moves to the next legend entry: 20 pixels for the swatch and gap, an estimated name
            // width of 6.6 pixels per character (at least 88), then 22 pixels of spacing. A
            // 20-character name advances 20 + 132 + 22 = 174.
            lx += 20 + Math.Max(s.Name.Length * 6.6, 88) + 22;
        }

        // A single point sits in the middle of the plot. Otherwise points are evenly spaced, with
        // the first and last on the plot edges. Y maps 0 to the baseline and the NiceScale top to
        // topPad.
        double X(int i) => n == 1 ? leftPad + plotW / 2 : leftPad + plotW * i / (n - 1);
        double Y(double v) => topPad + plotH - plotH * (v / max);

        // Path halus (cubic) lewat titik data nyata — lembah tetap nyungsep, bukan lengkung buatan
        var drawFill = true;
        foreach (var s in series)
        {
            var pts = new List<Point>(n);
            // A series with no positive value is drawn dashed, thinner and faded, and is never
            // filled.
            var flat = true;
            for (var i = 0; i < n; i++)
            {
                var v = ValueAt(s.Values, i);
                if (v > 0)
                {
                    flat = false;
                }

                pts.Add(new Point(X(i), Y(v)));
            }

            // A lone point is duplicated 0.01 pixels to the right so SmoothPath has one segment
            // and the line is visible.
            if (n == 1)
            {
                pts.Add(new Point(pts[0].X + 0.01, pts[0].Y));
            }

            if (drawFill && !flat && n > 1)
            {
                var fill = new System.Windows.Shapes.Path
                {
                    Data = SmoothPath(pts, closeToBaseline: true, baseY: topPad + plotH),
                    Fill = new LinearGradientBrush(
                        Color.FromArgb(52, s.Color.R, s.Color.G, s.Color.B),
                        Color.FromArgb(4, s.Color.R, s.Color.G, s.Color.B),
                        new Point(0, 0),
                        new Point(0, 1)),
                    IsHitTestVisible = false,
                };
                canvas.Children.Add(fill);
            }

            var line = new System.Windows.Shapes.Path
            {
                Data = SmoothPath(pts, false, 0),
                Stroke = new SolidColorBrush(s.Color),
                StrokeThickness = flat ? 1.5 : 2.2,
                StrokeDashArray = flat ? new DoubleCollection { 3, 3 } : null,
                Opacity = flat ? 0.55 : 1,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
            };
            canvas.Children.Add(line);
            drawFill = false;
        }

        // Up to about ten x labels. For example, n = 31 gives ceil(3.1) = 4, so every 4th label is
        // shown.
        var labelEvery = Math.Max(1, (int)Math.Ceiling(n / 10d));
        for (var i = 0; i < n; i += labelEvery)
        {
            var xlab = new TextBlock
            {
                Text = labels[i],
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                Width = 48,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false,
            };
            canvas.Children.Add(xlab);
            Canvas.SetLeft(xlab, X(i) - 24);
            Canvas.SetTop(xlab, topPad + plotH + 7);
        }

        // Puncak penjualan ditandai eksplisit, jangan dibiarkan tersamar
        double peak = -1;
        // peak starts at -1, so the first value of 0 or more replaces it. The strict > keeps the
        // earliest column, and the earliest series, on ties.
        var peakI = 0;
        var peakSeries = 0;
        for (var s = 0; s < series.Count; s++)
        {
            for (var i = 0; i < n; i++)
            {
                var v = ValueAt(series[s].Values, i);
                if (v > peak)
                {
                    peak = v;
                    peakI = i;
                    peakSeries = s;
                }
            }
        }

        // The marker appears only for a positive peak, so all-zero data gets no label.
        if (peak > 0)
        {
            var seriesColor = series[peakSeries].Color;
            var pk = new TextBlock
            {
                Text = "Tertinggi " + peak.ToString("N0", IdCulture),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(seriesColor),
                IsHitTestVisible = false,
            };
            canvas.Children.Add(pk);
            // Measuring with unlimited space gives DesiredSize before layout has run. The next
            // lines need that width to centre the label over the peak and keep it within the
            // plot's left and right edges.
            pk.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var peakX = X(peakI);
            var peakLeft = Math.Max(leftPad, Math.Min(peakX - pk.DesiredSize.Width / 2, leftPad + plotW - pk.DesiredSize.Width));
            Canvas.SetLeft(pk, peakLeft);
            // The label goes 20 pixels above the peak point, but never higher than topPad - 16.
            Canvas.SetTop(pk, Math.Max(topPad - 16, Y(peak) - 20));
        }

        // === Hover: satu garis vertikal + titik di setiap seri, tooltip per kolom harian ===
        var guide = new Line
        {
            X1 = 0,
            X2 = 0,
            Y1 = topPad,
            Y2 = topPad + plotH,
            Stroke = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        // The guide line and the dots are created once, start collapsed, and are excluded from
        // hit-testing. Every column's hover handlers reuse them.
        canvas.Children.Add(guide);
        var dots = series.Select(s => new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = new SolidColorBrush(s.Color),
            Stroke = Brushes.White,
            StrokeThickness = 1.8,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        }).ToList();
        foreach (var dc in dots)
        {
            canvas.Children.Add(dc);
        }

        // Each hover cell is as wide as the gap between neighbouring points, so adjacent cells
        // touch, with a minimum of 6. With one point the cell spans the whole plot.
        var hitW = n == 1 ? plotW : plotW / (n - 1);
        for (var i = 0; i < n; i++)
        {
            var hit = new Border
            {
                Width = Math.Max(6, hitW),
                Height = plotH + 8,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            canvas.Children.Add(hit);
            // Cells are centred on X(i), so the first and last cells stick out half a cell beyond
            // the plot edges.
            Canvas.SetLeft(hit, X(i) - Math.Max(6, hitW) / 2);
            Canvas.SetTop(hit, topPad - 4);
            var lines = new List<string> { labels[i] };
            double total = 0;
            foreach (var s in series)
            {
                var v = ValueAt(s.Values, i);
                total += v;
                lines.Add(s.Name + ": " + v.ToString("N0", IdCulture));
            }

            lines.Add("Total: " + total.ToString("N0", IdCulture) + " transaksi");
            // A new, unattached Border is passed as the highlight, so the opacity and shadow
            // changes go to an element that is never shown. Hovering only brings up the tooltip.
            AttachInteractive(hit, string.Join("\n", lines), new Border());
            // idx copies the loop variable, because a for-loop variable is shared by every lambda
            // created in the loop.
            var idx = i;
            hit.MouseEnter += (_, _) =>
            {
                guide.X1 = guide.X2 = X(idx);
                guide.Visibility = Visibility.Visible;
                for (var d = 0; d < dots.Count; d++)
                {
                    Canvas.SetLeft(dots[d], X(idx) - 4.5);
                    // Each dot moves to its series value at the hovered column, offset by 4.5
                    // (half its 9-pixel size) to centre it.
                    Canvas.SetTop(dots[d], Y(ValueAt(series[d].Values, idx)) - 4.5);
                    dots[d].Visibility = Visibility.Visible;
                }
            };
            hit.MouseLeave += (_, _) =>
            {
                guide.Visibility = Visibility.Collapsed;
                foreach (var dc in dots)
                {
                    dc.Visibility = Visibility.Collapsed;
                }
            };
        }
    }

    /// <summary>
    /// Kolom aktivitas per jam (0-23). Bar dibulatkan di atas, nilai tertinggi diberi angka,
    /// garis putus rata-rata jam.
    /// </summary>
    public static void RenderHourlyColumns(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values)
    {
        canvas.Children.Clear();
        // Only the first min(labels, values) entries are used.
        var n = Math.Min(labels.Count, values.Count);
        if (n == 0)
        {
            AddEmptyHint(canvas, "Belum ada data jam");
            return;
        }

        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 600;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 260;
        const double leftPad = 44;
        const double rightPad = 18;
        const double topPad = 26;
        const double bottomPad = 28;
        var plotW = Math.Max(1, w - leftPad - rightPad);
        var plotH = Math.Max(1, h - topPad - bottomPad);
        var rawMax = Enumerable.Take(values, n).DefaultIfEmpty(0).Max();
        var total = Enumerable.Take(values, n).Sum();
        var (max, step) = NiceScale(rawMax);
        DrawNiceGrid(canvas, leftPad, topPad, plotW, plotH, max, step);
        // The average spreads the total over every slot, including zero hours. For example, 24
        // slots with a total of 120 gives 5.
        var avg = total / n;
        var stride = plotW / n;
        // Bars are 62% of the cell, kept between 6 and 40 pixels.
        var barW = Math.Clamp(stride * 0.62, 6d, 40d);
        // Indexes of up to three positive values, highest first. Ties keep the earlier hour
        // because the sort is stable. Only these get a number above the bar.
        var topK = new HashSet<int>(Enumerable.Range(0, n).Where(i => values[i] > 0).OrderByDescending(i => values[i]).Take(3));
        for (var i = 0; i < n; i++)
        {
            var v = values[i];
            // A positive value gets at least 3 pixels. Zero or negative values get no bar.
            var bh = v > 0 ? Math.Max(3, plotH * (v / max)) : 0;
            var x = leftPad + i * stride + (stride - barW) / 2;
            // Three colour tiers relative to the raw maximum, not the NiceScale top: at or above
            // 85%, at or above 50%, and the rest. With rawMax at or below 0, every bar gets the
            // lowest tier.
            var color = rawMax <= 0
                ? Color.FromRgb(0xbf, 0xdb, 0xfe)
                : v >= rawMax * 0.85 ? Color.FromRgb(0x1d, 0x4e, 0xd8)
                : v >= rawMax * 0.5 ? Color.FromRgb(0x3b, 0x82, 0xf6)
                : Color.FromRgb(0xbf, 0xdb, 0xfe);
            var share = total > 0 ? v / total * 100 : 0;
            var tip = $"Jam {labels[i]}\n{v.ToString("N0", IdCulture)} transaksi ({share.ToString("0.#", IdCulture)}% dari total)";

            // A transparent hover cell spans the full column height and is added before the bar,
            // which cannot be hit-tested. Hovering anywhere in the column, even above a short bar,
            // shows the tooltip.
            var hitCell = new Border
            {
                Width = stride,
                Height = plotH + 8,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            canvas.Children.Add(hitCell);
            Canvas.SetLeft(hitCell, leftPad + i * stride);
            Canvas.SetTop(hitCell, topPad - 4);

            if (bh > 0)
            {
                var bar = new Border
                {
                    Width = barW,
                    Height = bh,
                    Background = new SolidColorBrush(color),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    IsHitTestVisible = false,
                };
                canvas.Children.Add(bar);
                Canvas.SetLeft(bar, x);
                Canvas.SetTop(bar, topPad + plotH - bh);
                // The bar is passed as the highlight so hovering the cell brightens the bar. Empty
                // hours pass an unattached Border, so they only show the tooltip.
                AttachInteractive(hitCell, tip, highlight: bar);
            }
            else
            {
                AttachInteractive(hitCell, tip, highlight: new Border());
            }

            if (topK.Contains(i))
            {
                var val = new TextBlock
                {
                    Text = v.ToString("N0", IdCulture),
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)),
                    Width = Math.Max(30, stride),
                    TextAlignment = TextAlignment.Center,
                    IsHitTestVisible = false,
                };
                canvas.Children.Add(val);
                Canvas.SetLeft(val, leftPad + i * stride + (stride - val.Width) / 2);
                // The number goes 17 pixels above the bar top.
                Canvas.SetTop(val, topPad + plotH - bh - 17);
            }

            // Labels every 1, 2 or 3 columns depending on count. With 24 hours every 2nd label is
            // shown (0, 2, ..., 22), and each label is wide enough to span its group of columns.
            var every = n <= 14 ? 1 : n <= 26 ? 2 : 3;
            if (i % every == 0)
            {
                var lb = new TextBlock
                {
                    Text = labels[i],
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                    Width = Math.Max(26, stride * every),
                    TextAlignment = TextAlignment.Center,
                    IsHitTestVisible = false,
                };
                canvas.Children.Add(lb);
                Canvas.SetLeft(lb, leftPad + i * stride + stride / 2 - lb.Width / 2);
                Canvas.SetTop(lb, topPad + plotH + 7);
            }
        }

        // The average line uses the same NiceScale max as the grid, so it sits at the right height
        // against the labelled lines.
        if (avg > 0)
        {
            var avgY = topPad + plotH - plotH * (avg / max);
            canvas.Children.Add(new Line
            {
                X1 = leftPad,
                X2 = leftPad + plotW,
                Y1 = avgY,
                Y2 = avgY,
                Stroke = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                StrokeThickness = 1.2,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            });
            var al = new TextBlock
            {
                Text = $"Rata-rata {avg.ToString("0.#", IdCulture)} per jam",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
                IsHitTestVisible = false,
            };
            canvas.Children.Add(al);
            Canvas.SetLeft(al, leftPad + 4);
            // The average label sits 16 pixels above the line, clamped at 2 so it stays on the
            // canvas.
            Canvas.SetTop(al, Math.Max(2, avgY - 16));
        }
    }

    /// <summary>
    /// Draws positive values as donut slices, starting at the top, with the total and centerCaption
    /// in the middle and an optional legend on the right. The legend is dropped when the donut
    /// would otherwise be narrower than 100 pixels.
    /// </summary>
    public static void RenderDonut(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        bool asCurrency = true,
        string centerCaption = "Total",
        IReadOnlyList<Color>? colors = null,
        bool showLegend = false)
    {
        canvas.Children.Clear();
        // The total includes negative values. A total of zero or less shows the hint. Otherwise
        // negative and zero slices are skipped below but still count in the total used for shares.
        var total = values.Sum();
        if (total <= 0)
        {
            AddEmptyHint(canvas, "Belum ada pembagian");
            return;
        }

        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 320;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 220;
        // Legend width is 40% of w for up to two slices, 48% otherwise, clamped between min(130,
        // legendMax) and legendMax = min(210, w / 2). At w = 320 with 3 slices: 153.6, within
        // 130..160.
        var nonZero = Math.Max(1, values.Count(v => v > 0));
        var legendMax = Math.Min(210, w * 0.5);
        var legendW = showLegend
            ? Math.Clamp(w * (nonZero <= 2 ? 0.4 : 0.48), Math.Min(130, legendMax), legendMax)
            : 0d;
        // The diameter is the smaller of the width left after the legend minus 16 and the height
        // minus 8. At 320x220 with a 153.6 legend that is 150.4. Below 100 the legend is turned
        // off and the donut uses almost the whole canvas.
        var dw = Math.Min(w - legendW - 16, h - 8);
        if (dw < 100)
        {
            dw = Math.Min(w - 8, h - 4);
            legendW = 0;
            showLegend = false;
        }

        // The centre is at half the diameter from the left, so the donut hugs the left edge and
        // the legend sits to its right.
        var cx = dw / 2;
        var cy = h / 2;
        // The outer radius leaves a 14-pixel margin and is at least 28. The hole is 55% of it.
        var outer = Math.Max(28, dw / 2 - 14);
        var inner = outer * 0.55;
        // -90 degrees points straight up on a canvas whose y axis grows downward. Positive sweeps
        // then run clockwise.
        var start = -90.0;

        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] <= 0)
            {
                continue;
            }

            // Sweep is proportional to share. For example, 25 out of a total of 100 gives 90
            // degrees.
            var sweep = 360 * (values[i] / total);
            var share = values[i] / total * 100;
            var valStr = asCurrency ? FormatRp(values[i]) : values[i].ToString("N0", IdCulture);
            var tip = $"{labels[i]}\n{valStr}, {share:0.#}%";
            var c = colors != null && colors.Count > 0 ? colors[i % colors.Count] : Palette[i % Palette.Length];
            // DonutSegment handles a slice covering the whole circle, which happens when only one
            // value is positive and none are negative.
            var path = new System.Windows.Shapes.Path
            {
                Fill = new SolidColorBrush(c),
                Data = DonutSegment(cx, cy, outer, inner, start, sweep),
                Cursor = Cursors.Hand,
                Opacity = 0.95,
                IsHitTestVisible = true,
            };
            AttachInteractive(path, tip);
            canvas.Children.Add(path);
            start += sweep;
        }

        // The total is shown in a box 1.7 times the hole radius (at least 60 wide) that wraps, so
        // long amounts break onto a second line.
        var center = new TextBlock
        {
            Text = asCurrency ? FormatRp(total) : total.ToString("N0", IdCulture),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)),
            TextAlignment = TextAlignment.Center,
            Width = Math.Max(60, inner * 1.7),
            TextWrapping = TextWrapping.Wrap,
        };
        canvas.Children.Add(center);
        Canvas.SetLeft(center, cx - center.Width / 2);
        Canvas.SetTop(center, cy - 14);
        var em = new TextBlock
        {
            Text = centerCaption,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
            TextAlignment = TextAlignment.Center,
            Width = center.Width,
        };
        canvas.Children.Add(em);
        Canvas.SetLeft(em, cx - em.Width / 2);
        Canvas.SetTop(em, cy + 6);

        // Stops here when the legend is off or turned out narrower than 40 pixels.
        if (!showLegend || legendW < 40)
        {
            return;
        }

        var legX = dw + 12;
        var rows = Math.Max(1, values.Count(v => v > 0));
        // Legend rows are 40 to 52 pixels tall. Each row holds the name line and, 18 pixels lower,
        // the amount.
        var legStride = Math.Max(40, Math.Min(52, (h - 8) / rows));
        var legW = Math.Max(72, legendW - 24);
        var row = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] <= 0)
            {
                continue;
            }

            var c = colors != null && colors.Count > 0 ? colors[i % colors.Count] : Palette[i % Palette.Length];
            var share = values[i] / total * 100;
            // row only advances for drawn slices, so skipped values leave no gaps in the legend.
            var ry = 2 + row * legStride;
            var legTip = $"{labels[i]}\n{(asCurrency ? FormatRp(values[i]) : values[i].ToString("N0", IdCulture))}, {share:0.#}%";
            var sw = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(c),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AttachInteractive(sw, legTip);
            canvas.Children.Add(sw);
            Canvas.SetLeft(sw, legX);
            Canvas.SetTop(sw, ry + 3);
            var nm = new TextBlock
            {
                Text = Truncate(labels[i], 24),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)),
                Width = Math.Max(48, legW - 44),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            AttachInteractive(nm, legTip);
            canvas.Children.Add(nm);
            Canvas.SetLeft(nm, legX + 16);
            Canvas.SetTop(nm, ry);
            var pct = new TextBlock
            {
                Text = $"{share:0.#}%",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b)),
                Width = 40,
                TextAlignment = TextAlignment.Right,
            };
            AttachInteractive(pct, legTip);
            canvas.Children.Add(pct);
            Canvas.SetLeft(pct, legX + 16 + Math.Max(48, legW - 44));
            Canvas.SetTop(pct, ry + 1);
            var amt = new TextBlock
            {
                Text = asCurrency ? FormatRp(values[i]) : values[i].ToString("N0", IdCulture),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
                Width = legW,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            AttachInteractive(amt, legTip);
            canvas.Children.Add(amt);
            Canvas.SetLeft(amt, legX + 16);
            Canvas.SetTop(amt, ry + 18);
            row++;
        }
    }

    /// <summary>
    /// Draws each series as a straight-segment polyline with hover dots on a DrawGrid scale, with a
    /// colour legend above. Each series is spread across the full width by its own length, while x
    /// labels are spaced by labels.Count.
    /// </summary>
    public static void RenderLines(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<(string Name, Color Color, IReadOnlyList<double> Values)> series)
    {
        canvas.Children.Clear();
        if (labels.Count == 0 || series.Count == 0)
        {
            AddEmptyHint(canvas, "Belum ada data tren");
            return;
        }

        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 600;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 220;
        double leftPad = 36, rightPad = 16, topPad = 28, bottomPad = 28;
        var plotW = Math.Max(1, w - leftPad - rightPad);
        var plotH = Math.Max(1, h - topPad - bottomPad);
        // max starts at 1, so all-zero data still spans a 0..1 grid and no division by zero
        // happens.
        var max = 1d;
        foreach (var s in series)
        {
            if (s.Values.Count > 0)
            {
                max = Math.Max(max, s.Values.Max());
            }
        }

        var legendX = leftPad;
        foreach (var s in series)
        {
            var sw = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(s.Color),
            };
            canvas.Children.Add(sw);
            Canvas.SetLeft(sw, legendX);
            Canvas.SetTop(sw, 6);
            var nm = new TextBlock
            {
                Text = s.Name,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
            };
            canvas.Children.Add(nm);
            Canvas.SetLeft(nm, legendX + 14);
            Canvas.SetTop(nm, 3);
            // Legend advance estimates 7 pixels per character of the name, between a 14-pixel
            // swatch offset and 16 pixels of spacing.
            legendX += 14 + s.Name.Length * 7 + 16;
        }

        DrawGrid(canvas, leftPad, topPad, plotW, plotH, max);
        foreach (var s in series)
        {
            // No series name is passed, so dot tooltips show only the label and the FormatRp
            // amount.
            AddSeries(canvas, labels, s.Values, leftPad, topPad, plotW, plotH, max, s.Color, false);
        }

        // Integer division: 30 labels give every 3rd, and fewer than 16 labels show every one.
        var step = Math.Max(1, labels.Count / 8);
        for (var i = 0; i < labels.Count; i += step)
        {
            var lx = leftPad + plotW * i / Math.Max(1, labels.Count - 1);
            var lbl = new TextBlock
            {
                Text = labels[i],
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
            };
            canvas.Children.Add(lbl);
            Canvas.SetLeft(lbl, lx - 12);
            Canvas.SetTop(lbl, topPad + plotH + 6);
        }
    }

    /// <summary>
    /// Five lines from 0 to max in quarters, labelled with FormatCompact. For example, max
    /// 4,000,000 gives 0, 1jt, 2jt, 3jt and 4jt. Unlike DrawNiceGrid, these elements stay
    /// hit-testable.
    /// </summary>
    private static void DrawGrid(Canvas canvas, double x, double y, double w, double h, double max)
    {
        for (var i = 0; i <= 4; i++)
        {
            var gy = y + h - h * i / 4;
            canvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x + w,
                Y1 = gy,
                Y2 = gy,
                Stroke = new SolidColorBrush(Color.FromRgb(0xe2, 0xe8, 0xf0)),
                StrokeThickness = 1,
            });
            var val = max * i / 4d;
            var lbl = new TextBlock
            {
                Text = FormatCompact(val),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
            };
            canvas.Children.Add(lbl);
            Canvas.SetLeft(lbl, 0);
            Canvas.SetTop(lbl, gy - 8);
        }
    }

    /// <summary>
    /// Draws one bar per positive value in equal cells, 55% of the cell wide and kept between 4 and
    /// 22 pixels. Bars are at least 3 pixels tall and drawn with alpha 210 of the given colour.
    /// Tooltips fall back to "#n" when labels run short.
    /// </summary>
    private static void DrawSoftBars(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        double x,
        double y,
        double w,
        double h,
        double max,
        Color color,
        string seriesName)
    {
        var n = values.Count;
        var stride = w / Math.Max(1, n);
        var barW = Math.Min(22d, Math.Max(4d, stride * 0.55));
        for (var i = 0; i < n; i++)
        {
            if (values[i] <= 0)
            {
                continue;
            }

            var barH = h * (values[i] / max);
            var cx = x + i * stride + (stride - barW) / 2;
            var tip = $"{(i < labels.Count ? labels[i] : $"#{i + 1}")}, {seriesName}\n{FormatRp(values[i])}";
            var bar = new Border
            {
                Width = barW,
                Height = Math.Max(3, barH),
                Background = new SolidColorBrush(Color.FromArgb(210, color.R, color.G, color.B)),
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Cursor = Cursors.Hand,
            };
            AttachInteractive(bar, tip);
            canvas.Children.Add(bar);
            Canvas.SetLeft(bar, cx);
            Canvas.SetTop(bar, y + h - bar.Height);
        }
    }

    /// <summary>
    /// Aligns up to three lists to their shortest length and, when asked, keeps only days near
    /// activity. It returns new lists and never changes the inputs. outB stays null when values2 is
    /// null.
    /// </summary>
    private static void CompactSeries(
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        IReadOnlyList<double>? values2,
        bool compactEmptyDays,
        out List<string> outLabels,
        out List<double> outA,
        out List<double>? outB)
    {
        outLabels = new List<string>();
        outA = new List<double>();
        outB = values2 != null ? new List<double>() : null;
        var n = Math.Min(labels.Count, values.Count);
        if (values2 != null)
        {
            n = Math.Min(n, values2.Count);
        }

        // Without compaction, or with nothing to compare, every aligned entry is copied unchanged.
        if (!compactEmptyDays || n == 0)
        {
            for (var i = 0; i < n; i++)
            {
                outLabels.Add(labels[i]);
                outA.Add(values[i]);
                outB?.Add(values2![i]);
            }

            return;
        }
        // Marks every day with a positive value in either series, plus the day before and after.
        // Each burst is then framed by a zero on both sides. Example: A = [0,0,5,0,0,0,3] keeps
        // indexes 1, 2, 3, 5 and 6.
        var keep = new bool[n];
        for (var i = 0; i < n; i++)
        {
            // b counts as 0 when there is no second series.
            var b = values2 != null && i < values2.Count ? values2[i] : 0;
            if (values[i] > 0 || b > 0)
            {
                keep[i] = true;
                if (i > 0)
                {
                    keep[i - 1] = true;
                }

                if (i + 1 < n)
                {
                    keep[i + 1] = true;
                }
            }
        }

        // When nothing is positive, the last seven entries (or fewer) are kept, so the chart still
        // has a flat stretch to show.
        if (!keep.Any(x => x))
        {
            for (var i = Math.Max(0, n - 7); i < n; i++)
            {
                outLabels.Add(labels[i]);
                outA.Add(values[i]);
                outB?.Add(values2![i]);
            }

            return;
        }

        for (var i = 0; i < n; i++)
        {
            if (!keep[i])
            {
                continue;
            }

            outLabels.Add(labels[i]);
            outA.Add(values[i]);
            outB?.Add(values2![i]);
        }
    }

    /// <summary>
    /// Turns values into points spread across the full width, with the first point on x and the
    /// last on x + w. It optionally adds a gradient area to the baseline, then the polyline, then
    /// hover dots. Empty values draw nothing.
    /// </summary>
    private static void AddSeries(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        double x,
        double y,
        double w,
        double h,
        double max,
        Color color,
        bool fill,
        bool dashed = false,
        string seriesName = "",
        bool asCurrency = true,
        bool showDots = true)
    {
        if (values.Count == 0)
        {
            return;
        }

        var points = new PointCollection();
        for (var i = 0; i < values.Count; i++)
        {
            var px = x + w * i / Math.Max(1, values.Count - 1);
            // Values are scaled against max. A value of max lands on y, and 0 lands on the
            // baseline y + h.
            var py = y + h - h * values[i] / max;
            points.Add(new Point(px, py));
        }

        // The fill polygon copies the points and closes them down the last point's baseline and
        // back along the baseline to the first.
        if (fill && points.Count > 1)
        {
            var poly = new PointCollection(points);
            poly.Add(new Point(points[^1].X, y + h));
            poly.Add(new Point(points[0].X, y + h));
            canvas.Children.Add(new Polygon
            {
                Points = poly,
                Fill = new LinearGradientBrush(
                    Color.FromArgb(70, color.R, color.G, color.B),
                    Color.FromArgb(8, color.R, color.G, color.B),
                    new Point(0, 0),
                    new Point(0, 1)),
            });
        }

        var line = new Polyline
        {
            Points = points,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = dashed ? 2 : 2.6,
            StrokeDashArray = dashed ? new DoubleCollection { 4, 3 } : null,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        canvas.Children.Add(line);

        if (!showDots)
        {
            return;
        }

        for (var i = 0; i < points.Count; i++)
        {
            var label = i < labels.Count ? labels[i] : $"#{i + 1}";
            var valueLabel = asCurrency ? FormatRp(values[i]) : values[i].ToString("N0", IdCulture);
            var tip = string.IsNullOrWhiteSpace(seriesName)
                ? $"{label}\n{valueLabel}"
                : $"{label}, {seriesName}\n{valueLabel}";
            // Each point gets a 16-pixel transparent circle that catches the mouse and an 8-pixel
            // visible dot that cannot be hit-tested. Hovering the larger target highlights the
            // dot.
            var hit = new Ellipse
            {
                Width = 16,
                Height = 16,
                Fill = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush(color),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false,
                Opacity = 0.95,
            };
            AttachInteractive(hit, tip, dot);
            canvas.Children.Add(hit);
            canvas.Children.Add(dot);
            Canvas.SetLeft(hit, points[i].X - 8);
            Canvas.SetTop(hit, points[i].Y - 8);
            Canvas.SetLeft(dot, points[i].X - 4);
            Canvas.SetTop(dot, points[i].Y - 4);
        }
    }

    /// <summary>Tooltip instan, saat kursor melayang elemen sedikit lebih jelas (highlight bisa elemen terpisah).</summary>
    internal static void AttachInteractive(FrameworkElement element, string tip, UIElement? highlight = null)
    {
        // Without a separate highlight, hovering changes the element itself.
        var target = highlight ?? element;
        // The tooltip follows the mouse position and holds a padded border with wrapped text.
        element.ToolTip = new ToolTip
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            HasDropShadow = false,
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xe2, 0xe8, 0xf0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 8, 10, 8),
                Child = new TextBlock
                {
                    Text = tip,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)),
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        // Tooltip tanpa delay, tetap muncul sampai kursor pergi (durasi 30 detik)
        ToolTipService.SetInitialShowDelay(element, 0);
        ToolTipService.SetBetweenShowDelay(element, 0);
        ToolTipService.SetShowDuration(element, 30000);
        ToolTipService.SetIsEnabled(element, true);
        // On enter the target goes to full opacity and, if it is a Shape, gets a soft shadow. On
        // leave, opacity is set back to 0.95, the value most elements here are created with, and
        // the shadow is removed.
        element.MouseEnter += (_, _) =>
        {
            target.Opacity = 1;
            if (target is System.Windows.Shapes.Shape s)
            {
                s.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.35,
                    Color = Colors.Black,
                };
            }
            else if (target is Border b)
            {
                b.Opacity = 1;
            }
        };
        element.MouseLeave += (_, _) =>
        {
            target.Opacity = 0.95;
            if (target is System.Windows.Shapes.Shape s)
            {
                s.Effect = null;
            }
        };
    }

    /// <summary>
    /// A WPF ArcSegment whose end point equals its start point draws nothing. Sweeps of 359.5
    /// degrees or more are therefore built as two 180-degree halves in one group with Nonzero fill.
    /// </summary>
    private static Geometry DonutSegment(
        double cx,
        double cy,
        double outer,
        double inner,
        double startDeg,
        double sweepDeg)
    {
        if (Math.Abs(sweepDeg) >= 359.5)
        {
            var split = new GeometryGroup { FillRule = FillRule.Nonzero };
            split.Children.Add(DonutSegmentCore(cx, cy, outer, inner, startDeg, 180));
            split.Children.Add(DonutSegmentCore(cx, cy, outer, inner, startDeg + 180, 180));
            return split;
        }

        return DonutSegmentCore(cx, cy, outer, inner, startDeg, sweepDeg);
    }

    /// <summary>
    /// Outer arc clockwise from the start angle to the end angle, a straight line in to the hole,
    /// then the inner arc back counterclockwise. Closing the figure joins it to the start. The
    /// large-arc flag is set for sweeps over 180 degrees.
    /// </summary>
    private static Geometry DonutSegmentCore(
        double cx,
        double cy,
        double outer,
        double inner,
        double startDeg,
        double sweepDeg)
    {
        var a0 = startDeg * Math.PI / 180;
        var a1 = (startDeg + sweepDeg) * Math.PI / 180;
        var large = Math.Abs(sweepDeg) > 180 ? 1 : 0;
        var x0 = cx + outer * Math.Cos(a0);
        var y0 = cy + outer * Math.Sin(a0);
        var x1 = cx + outer * Math.Cos(a1);
        var y1 = cy + outer * Math.Sin(a1);
        var xi0 = cx + inner * Math.Cos(a1);
        var yi0 = cy + inner * Math.Sin(a1);
        var xi1 = cx + inner * Math.Cos(a0);
        var yi1 = cy + inner * Math.Sin(a0);
        var fig = new PathFigure { IsClosed = true, StartPoint = new Point(x0, y0) };
        fig.Segments.Add(new ArcSegment(new Point(x1, y1), new Size(outer, outer), 0, large == 1, SweepDirection.Clockwise, true));
        fig.Segments.Add(new LineSegment(new Point(xi0, yi0), true));
        fig.Segments.Add(new ArcSegment(new Point(xi1, yi1), new Size(inner, inner), 0, large == 1, SweepDirection.Counterclockwise, true));
        return new PathGeometry(new[] { fig });
    }

    /// <summary>
    /// The hint is always placed at (20, 80), whatever the canvas size.
    /// </summary>
    private static void AddEmptyHint(Canvas canvas, string text)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        canvas.Children.Add(tb);
        Canvas.SetLeft(tb, 20);
        Canvas.SetTop(tb, 80);
    }

    /// <summary>
    /// When the privacy mask is on, a fixed run of asterisks replaces every amount. Otherwise, for
    /// example, 1234567 becomes "Rp 1.234.567" with id-ID grouping.
    /// </summary>
    private static string FormatRp(double v)
    {
        if (Bravatix.Native.Services.AccountingAmountPrivacy.IsMasked)
        {
            return "********";
        }

        return "Rp " + v.ToString("N0", IdCulture);
    }

    /// <summary>
    /// Shortens axis numbers. Values of 1,000,000 or more are shown in millions with "jt", values
    /// of 1000 or more in thousands with "rb", each with at most one decimal. For example,
    /// 3,000,000 gives "3jt" and 12,000 gives "12rb". The privacy mask replaces every label with a
    /// short placeholder.
    /// </summary>
    private static string FormatCompact(double v)
    {
        if (Bravatix.Native.Services.AccountingAmountPrivacy.IsMasked)
        {
            return "••";
        }

        if (v >= 1_000_000)
        {
            return $"{v / 1_000_000:0.#}jt";
        }

        if (v >= 1000)
        {
            return $"{v / 1000:0.#}rb";
        }

        return v.ToString("N0", IdCulture);
    }

    /// <summary>
    /// Keeps max - 1 characters and adds an ellipsis, so the result is max characters long. For
    /// example, a 15-character label with max 12 becomes 11 characters plus "…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..Math.Max(0, max - 1)] + "…";

    /// <summary>
    /// An index past the end reads as 0, so series shorter than the labels plot as zeros. A
    /// negative index still throws.
    /// </summary>
    internal static double ValueAt(IReadOnlyList<double> vals, int i) => i < vals.Count ? vals[i] : 0;
}
