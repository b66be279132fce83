/*
 * Converts a subset of Markdown text into a styled WPF FlowDocument. ToFlowDocument reads the
 * input one line at a time and keeps at most one pending paragraph, list, table or code block. It
 * adds a pending block to the document when a different kind of line arrives, and adds any
 * still-pending block at the end. Tables, quotes, images and code are hosted as UI elements inside
 * BlockUIContainer blocks. Images come back empty and are filled in later by a background HTTP
 * download that sets the image on the image's dispatcher. The brushes, fonts and HttpClient are
 * static and shared by every document built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bravatix.Native.Views;

/// <summary>Manual E-Learning — FlowDocument dengan tabel & gambar matang.</summary>
internal static class ManualMarkdownRenderer
{
    /// <summary>
    /// The brushes are frozen so they are read-only and can be shared across every generated
    /// document and any thread.
    /// </summary>
    private static readonly Brush TextBrush = Freeze(Color.FromRgb(0x33, 0x41, 0x55));
    private static readonly Brush HeadingBrush = Freeze(Color.FromRgb(0x0F, 0x17, 0x2A));
    private static readonly Brush AccentBrush = Freeze(Color.FromRgb(0x02, 0x84, 0xC7));
    private static readonly Brush QuoteBrush = Freeze(Color.FromRgb(0xEF, 0xF6, 0xFF));
    private static readonly Brush MutedBrush = Freeze(Color.FromRgb(0x64, 0x74, 0x8B));
    private static readonly Brush TableHeaderBg = Freeze(Color.FromRgb(0xF1, 0xF5, 0xF9));
    private static readonly Brush TableBorder = Freeze(Color.FromRgb(0xE2, 0xE8, 0xF0));
    private static readonly Brush TableAltRow = Freeze(Color.FromRgb(0xF8, 0xFA, 0xFC));
    private static readonly Brush CodeBg = Freeze(Color.FromRgb(0xF8, 0xFA, 0xFC));
    private static readonly FontFamily BodyFont = new("Figtree, Segoe UI");
    private static readonly FontFamily MonoFont = new("Consolas, Cascadia Mono, Courier New");
    /// <summary>
    /// One shared client serves all image downloads. The 12-second timeout applies per request, so
    /// an SVG path that tries three candidates can take up to about 36 seconds before it gives up.
    /// </summary>
    private static readonly HttpClient ImageHttp = new() { Timeout = TimeSpan.FromSeconds(12) };

    public static FlowDocument ToFlowDocument(string markdown)
    {
        // The very large ColumnWidth keeps the content in a single column instead of letting a
        // paginated viewer split it into several columns.
        var doc = new FlowDocument
        {
            FontFamily = BodyFont,
            FontSize = 14,
            PagePadding = new Thickness(22, 14, 26, 32),
            TextAlignment = TextAlignment.Left,
            ColumnWidth = 9999,
            Background = Brushes.White
        };

        // Null, empty or whitespace-only input yields an empty but fully styled document.
        if (string.IsNullOrWhiteSpace(markdown))
            return doc;

        // Line endings are normalised so that "\r\n" input does not leave a trailing '\r' on each
        // line, which would break the end-anchored regexes below.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        Paragraph? currentPara = null;
        List? currentList = null;
        bool inCodeBlock = false;
        var codeLines = new List<string>();
        var tableRows = new List<string[]>();
        bool inTable = false;

        // Emits the collected rows as one table and resets the table state. If no rows were
        // collected, for example when only a separator line was seen, it just resets the state and
        // adds nothing.
        void EndTable()
        {
            if (!inTable || tableRows.Count == 0)
            {
                inTable = false;
                tableRows.Clear();
                return;
            }

            FlushParagraph(doc, ref currentPara);
            FlushList(doc, ref currentList);
            doc.Blocks.Add(BuildTable(tableRows));
            tableRows.Clear();
            inTable = false;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i];

            // A fence line both opens and closes a code block. Anything after the backticks, such
            // as a language tag, is ignored.
            if (raw.StartsWith("```", StringComparison.Ordinal))
            {
                EndTable();
                if (inCodeBlock)
                {
                    FlushCodeBlock(doc, codeLines);
                    codeLines.Clear();
                    inCodeBlock = false;
                }
                else
                {
                    FlushParagraph(doc, ref currentPara);
                    FlushList(doc, ref currentList);
                    inCodeBlock = true;
                }
                continue;
            }

            // Inside a fence, lines are kept verbatim with no Markdown processing, including lines
            // that look like tables or headings.
            if (inCodeBlock)
            {
                codeLines.Add(raw);
                continue;
            }

            // Each pipe-leading line joins the current table. The separator row is dropped but
            // keeps the table open, and the first row kept is later styled as the header.
            if (IsTableRow(raw))
            {
                FlushParagraph(doc, ref currentPara);
                FlushList(doc, ref currentList);
                if (IsTableSeparator(raw))
                {
                    inTable = true;
                    continue;
                }

                tableRows.Add(SplitTableRow(raw));
                inTable = true;
                continue;
            }

            // The first non-table line ends the table, and then falls through to be handled as a
            // normal line.
            if (inTable)
                EndTable();

            // A blank line closes the pending paragraph or list, so the next text starts a new
            // block.
            if (string.IsNullOrWhiteSpace(raw))
            {
                FlushParagraph(doc, ref currentPara);
                FlushList(doc, ref currentList);
                continue;
            }

            if (raw.StartsWith('#'))
            {
                FlushParagraph(doc, ref currentPara);
                FlushList(doc, ref currentList);
                // The heading level is the count of leading '#' characters, and no space is needed
                // after them. For example, "### Setup" gives level 3, the text "Setup" and font
                // size 16. Level 4 and above all use 14.5.
                int level = raw.TakeWhile(c => c == '#').Count();
                string text = raw[level..].Trim();
                doc.Blocks.Add(new Paragraph(new Run(text))
                {
                    FontSize = level switch { 1 => 22, 2 => 18, 3 => 16, _ => 14.5 },
                    FontWeight = FontWeights.Bold,
                    Foreground = HeadingBrush,
                    Margin = new Thickness(0, level == 1 ? 4 : 18, 0, 8)
                });
                continue;
            }

            if (raw.StartsWith("> "))
            {
                FlushParagraph(doc, ref currentPara);
                FlushList(doc, ref currentList);
                string quote = raw[2..].Trim();
                // Consecutive "> " lines are merged into one quote, joined with single spaces.
                while (i + 1 < lines.Length && lines[i + 1].StartsWith("> ", StringComparison.Ordinal))
                {
                    i++;
                    quote += " " + lines[i][2..].Trim();
                }

                var quoteText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = BodyFont,
                    FontSize = 13.5,
                    Foreground = TextBrush
                };
                quoteText.Inlines.Add(InlineFromMarkdown(quote));

                var quoteHost = new Border
                {
                    Background = QuoteBrush,
                    BorderBrush = AccentBrush,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new CornerRadius(0, 4, 4, 0),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 10, 0, 10),
                    Child = quoteText
                };
                doc.Blocks.Add(new BlockUIContainer(quoteHost));
                continue;
            }

            // Only a line that consists entirely of one image becomes an image block. For
            // "![Login](img/login.png)", group 1 is "Login" and group 2 is "img/login.png".
            var imageMatch = Regex.Match(raw.Trim(), @"^!\[([^\]]*)\]\(([^)]+)\)\s*$");
            if (imageMatch.Success)
            {
                FlushParagraph(doc, ref currentPara);
                FlushList(doc, ref currentList);
                doc.Blocks.Add(BuildImageBlock(imageMatch.Groups[1].Value, imageMatch.Groups[2].Value));
                continue;
            }

            // Group 1 captures indentation but is not used, so indented items land in the same
            // flat list. Group 3 is the item text after a "-", "*" or "1." style marker.
            var listMatch = Regex.Match(raw, @"^(\s*)([-*]|\d+\.)\s+(.*)$");
            if (listMatch.Success)
            {
                FlushParagraph(doc, ref currentPara);
                bool ordered = char.IsDigit(listMatch.Groups[2].Value[0]);
                // The marker style is fixed by the first item of a list, so a numbered item that
                // follows bullet items still shows a bullet.
                if (currentList == null)
                {
                    currentList = new List
                    {
                        MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(8, 4, 0, 10),
                        Padding = new Thickness(8, 0, 0, 0)
                    };
                }

                currentList.ListItems.Add(new ListItem(new Paragraph(InlineFromMarkdown(listMatch.Groups[3].Value))
                {
                    Margin = new Thickness(0, 2, 0, 2),
                    FontFamily = BodyFont,
                    Foreground = TextBrush
                }));
                continue;
            }

            // Plain text ends any open list. Consecutive text lines join one paragraph, separated
            // by LineBreaks, so the source line breaks stay visible.
            FlushList(doc, ref currentList);

            currentPara ??= new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = TextBrush,
                FontFamily = BodyFont,
                LineHeight = 22
            };
            if (currentPara.Inlines.Count > 0)
                currentPara.Inlines.Add(new LineBreak());
            currentPara.Inlines.Add(InlineFromMarkdown(raw));
        }

        // Flushes whatever is still pending at the end of input. An unclosed fence still shows its
        // collected lines as code.
        EndTable();
        FlushParagraph(doc, ref currentPara);
        FlushList(doc, ref currentList);
        if (inCodeBlock)
            FlushCodeBlock(doc, codeLines);

        return doc;
    }

    /// <summary>
    /// Only lines whose trimmed form starts with '|' count as table rows. A row written without a
    /// leading pipe is treated as plain text.
    /// </summary>
    private static bool IsTableRow(string line)
    {
        string trimmed = line.Trim();
        return trimmed.StartsWith('|') && trimmed.Contains('|', StringComparison.Ordinal);
    }

    /// <summary>
    /// After the outer pipes are stripped, the line must contain only spaces, pipes, colons and
    /// hyphens, with at least one hyphen. For example, "|---|:--:|" becomes "---|:--:" and matches.
    /// Alignment colons are accepted but have no effect.
    /// </summary>
    private static bool IsTableSeparator(string line)
    {
        string trimmed = line.Trim().Trim('|');
        return Regex.IsMatch(trimmed, @"^[\s|:\-]+$") && trimmed.Contains('-', StringComparison.Ordinal);
    }

    /// <summary>
    /// "| A | B |" is trimmed to " A | B ", split into " A " and " B ", and each part is trimmed to
    /// give ["A", "B"].
    /// </summary>
    private static string[] SplitTableRow(string line)
    {
        return line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
    }

    private static BlockUIContainer BuildTable(List<string[]> rows)
    {
        if (rows.Count == 0)
            return new BlockUIContainer();

        // The column count is the widest row. Shorter rows are padded with empty cells, and all
        // columns share the width equally as star columns.
        int cols = rows.Max(r => r.Length);
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bool isHeader = r == 0;
            for (int c = 0; c < cols; c++)
            {
                string cell = c < rows[r].Length ? rows[r][c] : "";
                // Body rows alternate by index: row 1 uses the alternate shade, row 2 white, and
                // so on. Row 0 is always the header.
                var border = new Border
                {
                    Background = isHeader ? TableHeaderBg : (r % 2 == 0 ? Brushes.White : TableAltRow),
                    BorderBrush = TableBorder,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(10, 8, 10, 8),
                    Child = new TextBlock
                    {
                        Text = StripMd(cell),
                        FontFamily = BodyFont,
                        FontSize = isHeader ? 12.5 : 13,
                        FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = isHeader ? HeadingBrush : TextBrush,
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                // Each cell draws only its right and bottom edges. The first column adds a left
                // edge and the header row adds a top edge, so adjacent cells do not draw doubled
                // lines between them.
                if (c == 0)
                    border.BorderThickness = new Thickness(1, 0, 1, 1);
                if (r == 0)
                    border.BorderThickness = new Thickness(border.BorderThickness.Left, 1, border.BorderThickness.Right, 1);

                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }

        var wrap = new Border
        {
            BorderBrush = TableBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Margin = new Thickness(0, 8, 0, 14),
            Child = grid
        };
        return new BlockUIContainer(wrap);
    }

    private static BlockUIContainer BuildImageBlock(string alt, string path)
    {
        // The block is returned before the image loads. The download runs in the background and
        // fills the image in, or marks the caption, when it finishes.
        string url = ResolveManualImageUrl(path);
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        var image = new Image
        {
            MaxWidth = 560,
            MaxHeight = 320,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            SnapsToDevicePixels = true
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // With no alt text, a fixed default caption is shown, so the caption is non-empty when
        // loading starts.
        var caption = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(alt) ? "Gambar panduan" : alt,
            FontSize = 11,
            Foreground = MutedBrush,
            Margin = new Thickness(0, 6, 0, 0),
            FontFamily = BodyFont
        };

        panel.Children.Add(new Border
        {
            Background = CodeBg,
            BorderBrush = TableBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = image
        });
        panel.Children.Add(caption);

        // The task is discarded on purpose. LoadImageAsync catches all of its own exceptions, so
        // nothing goes unobserved.
        _ = LoadImageAsync(image, url, caption);
        return new BlockUIContainer(panel);
    }

    /// <summary>
    /// Tries each candidate URL in order and shows the first one that decodes as a bitmap. If none
    /// works, it appends a note to the caption.
    /// </summary>
    private static async Task LoadImageAsync(Image image, string url, TextBlock caption)
    {
        try
        {
            var candidates = new List<string> { url };
            // WPF has no built-in SVG decoder, so raster files with the same name are tried first.
            // For ".../a.svg", the order is ".../a.png", then ".../a.jpg", then the SVG itself.
            if (url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                candidates.Insert(0, Regex.Replace(url, @"\.svg$", ".png", RegexOptions.IgnoreCase));
                candidates.Insert(1, Regex.Replace(url, @"\.svg$", ".jpg", RegexOptions.IgnoreCase));
            }

            foreach (string candidate in candidates)
            {
                try
                {
                    using var response = await ImageHttp.GetAsync(candidate);
                    if (!response.IsSuccessStatusCode)
                        continue;

                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    // A response under 32 bytes, or one whose first 64 bytes contain "<svg", is
                    // skipped. Other content that cannot be decoded throws in EndInit, and the
                    // inner catch moves on to the next candidate.
                    if (bytes.Length < 32)
                        continue;
                    string head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(64, bytes.Length));
                    if (head.Contains("<svg", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(bytes);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // The image is decoded at 720 pixels wide with its height scaled in
                    // proportion, which caps memory use for large sources.
                    bmp.DecodePixelWidth = 720;
                    bmp.EndInit();
                    // Freezing makes the bitmap usable from whichever thread finishes the
                    // download. The source is then set on the image's own dispatcher.
                    bmp.Freeze();

                    await image.Dispatcher.InvokeAsync(() => image.Source = bmp);
                    return;
                }
                catch
                {
                }
            }

            // This runs only when every candidate failed. The note keeps the existing caption and
            // appends a failure message to it.
            await image.Dispatcher.InvokeAsync(() =>
            {
                caption.Text = string.IsNullOrWhiteSpace(caption.Text)
                    ? "Gambar tidak dapat ditampilkan di desktop"
                    : caption.Text + ", (gambar tidak dapat ditampilkan)";
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// An absolute http or https path is returned unchanged. Any other path is given a leading '/'
    /// and appended to the configured server URL, minus its trailing slashes. A built-in base is
    /// used when there is no setting. For example, base "X/" and path "img/a.png" give
    /// "X/img/a.png".
    /// </summary>
    private static string ResolveManualImageUrl(string path)
    {
        path = path.Trim();
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return path;

        if (!path.StartsWith('/'))
            path = "/" + path;

        return (App.Settings?.ServerUrl ?? "https://app.learning-portal.example").TrimEnd('/') + path;
    }

    /// <summary>
    /// Table cells support only bold markup. For example, "**Total** 5" becomes "Total 5", and any
    /// other markup stays as literal text.
    /// </summary>
    private static string StripMd(string text) =>
        Regex.Replace(text, @"\*\*(.+?)\*\*", "$1");

    /// <summary>
    /// Inline images reduce to their alt text and links to their label before bold spans are found.
    /// For "Press **Save** now", the result is a Span of "Press ", a semi-bold "Save" and " now".
    /// Text with no bold is returned as a single Run.
    /// </summary>
    private static Inline InlineFromMarkdown(string text)
    {
        text = Regex.Replace(text, @"!\[([^\]]*)\]\([^)]+\)", m => m.Groups[1].Value);
        text = Regex.Replace(text, @"\[([^\]]+)\]\([^)]+\)", m => m.Groups[1].Value);

        var parts = Regex.Matches(text, @"\*\*(.+?)\*\*");
        if (parts.Count == 0)
            return new Run(text) { Foreground = TextBrush };

        var span = new Span();
        int last = 0;
        foreach (Match m in parts)
        {
            if (m.Index > last)
                span.Inlines.Add(new Run(text[last..m.Index]) { Foreground = TextBrush });
            span.Inlines.Add(new Run(m.Groups[1].Value)
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = HeadingBrush
            });
            last = m.Index + m.Length;
        }

        if (last < text.Length)
            span.Inlines.Add(new Run(text[last..]) { Foreground = TextBrush });

        return span;
    }

    /// <summary>
    /// Adds the pending paragraph and clears the reference, so the next text line starts a fresh
    /// paragraph. A null reference is a no-op.
    /// </summary>
    private static void FlushParagraph(FlowDocument doc, ref Paragraph? para)
    {
        if (para == null)
            return;
        doc.Blocks.Add(para);
        para = null;
    }

    /// <summary>
    /// Works the same way for lists, so a later list item starts a new list with its own marker
    /// style.
    /// </summary>
    private static void FlushList(FlowDocument doc, ref List? list)
    {
        if (list == null)
            return;
        doc.Blocks.Add(list);
        list = null;
    }

    /// <summary>
    /// Lines are joined with the platform newline and shown in a wrapping monospace TextBlock. An
    /// empty fence pair produces an empty box.
    /// </summary>
    private static void FlushCodeBlock(FlowDocument doc, List<string> codeLines)
    {
        doc.Blocks.Add(new BlockUIContainer(new Border
        {
            Background = CodeBg,
            BorderBrush = TableBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 8, 0, 8),
            Child = new TextBlock
            {
                Text = string.Join(System.Environment.NewLine, codeLines),
                FontFamily = MonoFont,
                FontSize = 12,
                Foreground = MutedBrush,
                TextWrapping = TextWrapping.Wrap
            }
        }));
    }

    /// <summary>
    /// Creates a frozen solid brush for the static fields.
    /// </summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
