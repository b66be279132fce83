/*
 * Draws two kinds of chart onto a WPF Canvas. RenderDaily converts two integer series to doubles
 * and hands them to AccountingChartRenderer.RenderGroupedBars. RenderRankBars clears the canvas
 * and draws one row per label: the label text, a bar scaled to the largest value, and the
 * formatted value. It can highlight one selected label while dimming the rest and can report
 * clicks by label. AddHint places a grey message, which RenderRankBars uses when there is nothing
 * to draw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bravatix.Native.Views;

/// <summary>Grafik dashboard gudang/pengiriman: batang harian berpasangan dan peringkat batang horizontal yang bisa diklik.</summary>
internal static class WarehouseChartRenderer
{
    private static readonly CultureInfo IdCulture = new("id-ID");

    public static void RenderDaily(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<int> seriesA,
        IReadOnlyList<int> seriesB,
        string nameA,
        string nameB,
        Color colorA,
        Color colorB) =>
        AccountingChartRenderer.RenderGroupedBars(
            canvas,
            labels,
            seriesA.Select(v => (double)v).ToList(),
            seriesB.Select(v => (double)v).ToList(),
            nameA,
            nameB,
            colorA,
            colorB,
            compactEmptyDays: false);

    public static void RenderRankBars(
        Canvas canvas,
        IReadOnlyList<string> labels,
        IReadOnlyList<int> values,
        string? selected,
        Color color,
        string unit,
        Action<string>? onClick)
    {
        canvas.Children.Clear();
        // Only pairs present in both lists are drawn, so surplus labels or values are ignored.
        var count = Math.Min(labels.Count, values.Count);
        if (count == 0)
        {
            AddHint(canvas, "Belum ada data");
            return;
        }

        // ActualWidth and ActualHeight are 0 before layout, so the 320 by 220 fallbacks size a
        // first draw.
        var w = canvas.ActualWidth > 10 ? canvas.ActualWidth : 320;
        var h = canvas.ActualHeight > 10 ? canvas.ActualHeight : 220;
        const double labelW = 110;
        const double valueW = 64;
        // Rows are at most 34 tall and shrink to fit the height. For 10 rows in 220, each row is
        // 22 and each bar is max(8, 12.32) = 12.32.
        var rowH = Math.Min(34, h / count);
        var barH = Math.Max(8, rowH * 0.56);
        // At least 1, so a list of all zeros does not divide by zero when scaling bars.
        var max = Math.Max(1, values.Take(count).Max());
        // Width left for bars after the label and value columns, never below 20. A 320-wide canvas
        // gives 320 - 110 - 64 = 146.
        var plotW = Math.Max(20, w - labelW - valueW);
        // The same colour at alpha 90 out of 255, used for rows that are not selected.
        var dim = Color.FromArgb(90, color.R, color.G, color.B);

        for (var i = 0; i < count; i++)
        {
            var name = labels[i];
            var value = values[i];
            // Case-insensitive match. With no selection at all, every bar keeps the full colour.
            var isSelected = selected is not null && string.Equals(selected, name, StringComparison.OrdinalIgnoreCase);
            var top = i * rowH;

            var label = new TextBlock
            {
                Text = name,
                Width = labelW - 8,
                FontSize = 12,
                FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = name,
            };
            Canvas.SetLeft(label, 0);
            // Treats the text as 16 units tall to centre it vertically in the row.
            Canvas.SetTop(label, top + (rowH - 16) / 2);
            canvas.Children.Add(label);

            // Bar length is value/max of the plot width with a 2-unit minimum. For value 50, max
            // 200 and plotW 146, the bar is 36.5 wide.
            var bar = new Rectangle
            {
                Width = Math.Max(2, plotW * value / max),
                Height = barH,
                RadiusX = 2,
                RadiusY = 2,
                Fill = new SolidColorBrush(selected is null || isSelected ? color : dim),
            };
            Canvas.SetLeft(bar, labelW);
            Canvas.SetTop(bar, top + (rowH - barH) / 2);
            canvas.Children.Add(bar);

            var valueText = new TextBlock
            {
                Text = value.ToString("N0", IdCulture),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            };
            // The value text sits 6 units past the end of the bar.
            Canvas.SetLeft(valueText, labelW + bar.Width + 6);
            Canvas.SetTop(valueText, top + (rowH - 16) / 2);
            canvas.Children.Add(valueText);

            // Passes the name and the formatted value with its unit, on two lines, to
            // AccountingChartRenderer.AttachInteractive for the bar.
            AccountingChartRenderer.AttachInteractive(bar, $"{name}\n{value.ToString("N0", IdCulture)} {unit}");
            if (onClick is not null)
            {
                // Both the bar and its label are clickable. Setting e.Handled stops the click from
                // also being handled by ancestors such as the canvas.
                foreach (var element in new FrameworkElement[] { bar, label })
                {
                    element.Cursor = Cursors.Hand;
                    element.MouseLeftButtonUp += (_, e) =>
                    {
                        // name is declared inside the loop body, so each handler reports its own
                        // row's label.
                        onClick(name);
                        e.Handled = true;
                    };
                }
            }
        }
    }

    /// <summary>
    /// Adds the hint without clearing the canvas. It is centred vertically using a fallback height
    /// of 160 before layout.
    /// </summary>
    public static void AddHint(Canvas canvas, string text)
    {
        var hint = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
        };
        canvas.Children.Add(hint);
        Canvas.SetLeft(hint, 20);
        Canvas.SetTop(hint, Math.Max(0, (canvas.ActualHeight > 10 ? canvas.ActualHeight : 160) / 2 - 8));
    }
}
