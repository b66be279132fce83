/*
 * Shows gray placeholder text in an empty TextBox by swapping its background for a brush that
 * paints the hint, and checks whether every logo job on a layout card uses flat printing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Helpers;

internal static class TextBoxPlaceholder
{
    /// <summary>Teks abu-abu di dalam TextBox selama kosong (hilang saat diketik).</summary>
    public static void SetPlaceholder(this TextBox box, string placeholder)
    {
        if (string.IsNullOrWhiteSpace(box.Text))
            box.Tag = placeholder;

        var hint = new VisualBrush
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Center,
            Visual = new TextBlock
            {
                Text = placeholder,
                FontSize = box.FontSize,
                Foreground = Brushes.Gray,
                Margin = new Thickness(box.Padding.Left + 2, 0, 0, 0),
            },
        };
        // The background is captured once, so Update restores it when text is typed. A background
        // set after this call is overwritten on the next text change.
        var normal = box.Background;

        void Update() => box.Background = string.IsNullOrEmpty(box.Text) ? hint : normal;

        box.TextChanged += (_, _) => Update();
        Update();
    }
}

internal static class SpkEditCardExt
{
    /// <summary>
    /// Returns false when the card has no logo jobs, or when any logo job's JobId matches no job in
    /// spk.Jobs, or that job's UsesPrintingFlat is null or false.
    /// </summary>
    public static bool UsesPrintingFlatOnly(this SpkEditLayoutCard card, SpkDetail spk) =>
        card.LogoJobs.Count > 0
        && card.LogoJobs.All(l =>
            spk.Jobs.FirstOrDefault(j => j.Id == l.JobId)?.UsesPrintingFlat == true);
}
