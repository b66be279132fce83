/*
 * A WPF dialog, built entirely in code, shows the quality results for a batch of design files
 * before upload and records whether the user chose to go ahead. The constructor builds a DockPanel
 * with a button footer docked at the bottom and a scrollable list in the remaining space. The list
 * opens with a banner styled by the batch's worst verdict, followed by one card per report from
 * BuildReportCard. Tone and VerdictTitle map each verdict to colors and a heading, with a neutral
 * fallback for any value other than Good, Warning or Bad. Callers read Proceed after the window
 * closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Peringatan kualitas file sebelum unggah desain.
/// </summary>
public sealed class DesignFileQualityWindow : Window
{
    /// <summary>
    /// Only the two footer buttons set this, so closing the window any other way leaves it at its
    /// default false.
    /// </summary>
    public bool Proceed { get; private set; }

    public DesignFileQualityWindow(DesignFileQualityBatch batch, Window? owner = null)
    {
        Owner = owner;
        Title = "Cek kualitas file desain";
        Width = 520;
        // The height follows the content but is clamped to 280–640, so a long batch stops growing
        // at 640 and the list scrolls instead.
        SizeToContent = SizeToContent.Height;
        MinHeight = 280;
        MaxHeight = 640;
        // With an owner the dialog centers over it; without one it centers on the screen.
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        ResizeMode = ResizeMode.NoResize;

        var root = new DockPanel { Margin = new Thickness(18) };

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The footer is added before the ScrollViewer because DockPanel fills the remaining space
        // with its last child. Reversing the order would let the footer take the leftover area.
        DockPanel.SetDock(footer, Dock.Bottom);

        var btnCancel = new Button
        {
            Content = "Batal, ganti file",
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 8, 0),
            Background = Brushes.White,
            BorderBrush = Hex("#D1D5DB"),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        btnCancel.Click += (_, _) => { Proceed = false; Close(); };

        // Both label and color follow the worst verdict. Bad gives red with risk wording, Warning
        // gives amber, and Good or any other value gives green with the plain label.
        var btnProceed = new Button
        {
            Content = batch.WorstVerdict == DesignFileVerdict.Bad ? "Tetap unggah (risiko pecah)" : "Unggah file",
            Padding = new Thickness(14, 8, 14, 8),
            Background = Hex(batch.WorstVerdict == DesignFileVerdict.Bad ? "#DC2626" :
                batch.WorstVerdict == DesignFileVerdict.Warning ? "#F59E0B" : "#22C55E"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        btnProceed.Click += (_, _) => { Proceed = true; Close(); };

        footer.Children.Add(btnCancel);
        footer.Children.Add(btnProceed);
        root.Children.Add(footer);

        var list = new StackPanel();
        // The banner uses all three tone brushes. Report cards below reuse only the border and
        // text colors.
        var (bg, border, titleFg) = Tone(batch.WorstVerdict);
        list.Children.Add(new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = VerdictTitle(batch.WorstVerdict), FontSize = 16, FontWeight = FontWeights.Bold, Foreground = titleFg },
                    new TextBlock { Text = batch.Headline, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Foreground = titleFg, FontSize = 13 }
                }
            }
        });
        list.Children.Add(new TextBlock
        {
            Text = "Standar acuan: ±300 DPI, logo ideal ≥ 1200 px sisi terpanjang.",
            FontSize = 11,
            Foreground = Hex("#64748B"),
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });

        // One card per report, in the order the batch lists them.
        foreach (var r in batch.Reports)
            list.Children.Add(BuildReportCard(r));

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = list
        });

        Content = root;
    }

    private static Border BuildReportCard(DesignFileQualityReport r)
    {
        // The tone background is discarded because every card uses the same light fill. Only the
        // border and summary text change with the verdict.
        var (_, border, fg) = Tone(r.Verdict);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = r.FileName, FontWeight = FontWeights.Bold, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Hex("#0F172A") });
        stack.Children.Add(new TextBlock { Text = r.Summary, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = fg, Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap });

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // Each call appends its own RowDefinition, so the row index passed in must match the
        // number of earlier calls. The rowIndex++ pattern at each call site keeps the two in step.
        void Row(int row, string label, string value)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, FontSize = 11, Foreground = Hex("#94A3B8"), Margin = new Thickness(0, 2, 0, 2) };
            var v = new TextBlock { Text = value, FontSize = 12, Foreground = Hex("#334155"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            Grid.SetRow(l, row); Grid.SetColumn(l, 0);
            Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
        }
        // Labels get a fixed 130 px column and values take the remaining width, wrapping there.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var rowIndex = 0;
        Row(rowIndex++, "Ukuran file", DesignFileQualityAnalyzer.FormatFileSize(r.FileSizeBytes));
        // The raw extension is shown when FormatLabel is null, empty or whitespace.
        Row(rowIndex++, "Format", string.IsNullOrWhiteSpace(r.FormatLabel) ? r.Extension : r.FormatLabel);
        // Resolution, DPI and print-size rows appear only for images with a positive pixel width.
        // Any other file shows just size and format.
        if (r.IsImage && r.PixelWidth > 0)
        {
            Row(rowIndex++, "Resolusi", $"{r.PixelWidth} × {r.PixelHeight} px");
            // When DPI metadata is missing, only an approximate horizontal value is shown. The "0"
            // format rounds it to a whole number, for example 72.4 becomes "72".
            Row(rowIndex++, "DPI", r.DpiMetadataMissing ? $"≈ {r.DpiX:0} (metadata tidak jelas / sering dari HP)" : $"{r.DpiX:0} × {r.DpiY:0}");
            // "0.#" keeps at most one decimal, so 10.16 shows as "10.2" and 20.0 as "20".
            Row(rowIndex++, "Cetak @ 300 DPI", $"{r.PrintWidthCmAt300:0.#} × {r.PrintHeightCmAt300:0.#} cm");
            Row(rowIndex++, "Cetak @ 150 DPI", $"{r.PrintWidthCmAt150:0.#} × {r.PrintHeightCmAt150:0.#} cm (batas longgar)");
            // This row is skipped when the bit depth is zero or less. With alpha it reads, for
            // example, "32 bit, ada transparansi".
            if (r.BitsPerPixel > 0)
                Row(rowIndex++, "Kedalaman warna", $"{r.BitsPerPixel} bit{(r.HasAlpha ? ", ada transparansi" : "")}");
        }
        stack.Children.Add(grid);

        // The heading is written only when there is at least one finding, so no empty section
        // appears.
        if (r.Reasons.Count > 0)
        {
            stack.Children.Add(new TextBlock { Text = "Temuan", FontWeight = FontWeights.SemiBold, FontSize = 11, Foreground = Hex("#475569"), Margin = new Thickness(0, 6, 0, 2) });
            foreach (var reason in r.Reasons)
                stack.Children.Add(new TextBlock { Text = "• " + reason, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Hex("#334155"), Margin = new Thickness(0, 1, 0, 1) });
        }
        // As with findings, the tips section and its heading appear only when the list has
        // entries.
        if (r.Tips.Count > 0)
        {
            stack.Children.Add(new TextBlock { Text = "Saran", FontWeight = FontWeights.SemiBold, FontSize = 11, Foreground = Hex("#475569"), Margin = new Thickness(0, 8, 0, 2) });
            foreach (var tip in r.Tips)
                stack.Children.Add(new TextBlock { Text = "→ " + tip, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Hex("#64748B"), Margin = new Thickness(0, 1, 0, 1) });
        }

        return new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = stack
        };
    }

    private static string VerdictTitle(DesignFileVerdict v) => v switch
    {
        DesignFileVerdict.Good => "✓ File OK",
        DesignFileVerdict.Warning => "⚠ Perlu hati-hati",
        DesignFileVerdict.Bad => "✗ Berisiko pecah",
        _ => "? Tidak bisa dicek penuh"
    };

    /// <summary>
    /// This returns the background, border and foreground brushes for a verdict.
    /// </summary>
    private static (Brush bg, Brush border, Brush fg) Tone(DesignFileVerdict v) => v switch
    {
        DesignFileVerdict.Good => (Hex("#ECFDF5"), Hex("#A7F3D0"), Hex("#065F46")),
        DesignFileVerdict.Warning => (Hex("#FFFBEB"), Hex("#FDE68A"), Hex("#92400E")),
        DesignFileVerdict.Bad => (Hex("#FEF2F2"), Hex("#FECACA"), Hex("#991B1B")),
        _ => (Hex("#F8FAFC"), Hex("#E2E8F0"), Hex("#475569"))
    };

    /// <summary>
    /// A new brush is parsed from the hex string on every call. The cast expects the converter to
    /// return a solid color brush, which a "#RRGGBB" string yields.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Hex(string hex) => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(hex)!;
}
