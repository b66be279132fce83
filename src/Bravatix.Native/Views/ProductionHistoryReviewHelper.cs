/*
 * Shows a locked, read-only review of a production job that is already recorded, in place of a
 * list view. ShowAsync swaps the list container for the review container, fetches the SPK and the
 * review data from App.Api at the same time, and renders the SPK sheet scaled inside a scroll
 * viewer. Beside it, it places a work panel built from the review response. The panel shows DTF
 * cards (an optional strip card plus per-size press cards) when the response carries DtfJobCards,
 * and plain line cards otherwise. Cards with files get a clickable download block that opens a
 * save dialog, downloads through App.Api and reports the result in a message box. Hide reverses
 * the visibility swap and drops the built content, so callers pass it the same four containers
 * they gave ShowAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Mode lihat ulang: SPK + panel kerja setelah produksi tercatat (isi dikunci).</summary>
internal static class ProductionHistoryReviewHelper
{
    /// <summary>
    /// Indonesian culture, used only by FormatQty, so the decimal separator is a comma: 2.5 is
    /// shown as "2,5".
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Sets a loading state on every control before the first await, so the switch to review mode
    /// is visible right away. Any exception from either API call or from building the UI lands in
    /// the catch block, which shows the message in the header and the panel area.
    /// </summary>
    public static async Task ShowAsync(
        FrameworkElement host,
        string module,
        int spkId,
        int? entryJobId,
        Grid listRoot,
        Grid reviewRoot,
        DockPanel spkHost,
        Border panelHost,
        TextBlock titleText,
        TextBlock subtitleText)
    {
        listRoot.Visibility = Visibility.Collapsed;
        reviewRoot.Visibility = Visibility.Visible;
        titleText.Text = "Memuat…";
        subtitleText.Text = "Mode lihat ulang — pekerjaan sudah selesai.";
        // Removes the previous review's sheet so a reopened review does not show the old SPK while
        // the new one loads.
        spkHost.Children.Clear();
        panelHost.Child = new TextBlock
        {
            Text = "Memuat panel…",
            Margin = new Thickness(16),
            Foreground = Brush("#64748B"),
        };

        try
        {
            // Both requests start before anything is awaited, so they run concurrently. WhenAll
            // throws if either one fails, and that sends control to the catch block.
            var spkTask = App.Api.GetSpkAsync(spkId);
            var reviewTask = App.Api.GetProductionHistoryReviewAsync(spkId, module, entryJobId);
            await Task.WhenAll(spkTask, reviewTask);

            // Both tasks have already completed at this point, so these awaits only unwrap their
            // results.
            var spk = await spkTask;
            var review = await reviewTask;

            titleText.Text = "Riwayat: " + review.Spk.Title;
            // The middle part falls back from DivisionLabel to RoleLabel to the raw module string.
            // Example: Customer null, DivisionLabel null, RoleLabel "Operator" gives "—, Operator,
            // Mode lihat ulang".
            subtitleText.Text = $"{review.Spk.Customer ?? "—"}, " +
                                $"{review.DivisionLabel ?? review.RoleLabel ?? module}, " +
                                "Mode lihat ulang";

            // Clearing again right before the add keeps exactly one sheet in the host, even if
            // another ShowAsync call added one while this call was awaiting.
            spkHost.Children.Clear();
            var sheet = SpkPrintPreviewWindow.CreateEmbeddableSheet(spk, spk.EditLayout);
            // Disabling horizontal scrolling gives the Viewbox a finite width, so the sheet is
            // scaled by width. DownOnly only shrinks the sheet and never enlarges it. Vertical
            // scrolling handles sheets taller than the host.
            var spkScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Brush("#E2E8F0"),
                Padding = new Thickness(12),
                Content = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = sheet,
                },
            };
            spkHost.Children.Add(spkScroll);

            panelHost.Child = BuildWorkPanel(review, host);
        }
        catch (Exception ex)
        {
            // On failure the SPK area keeps whatever it had at the moment of the exception, which
            // is empty if the API calls failed.
            titleText.Text = "Gagal memuat";
            subtitleText.Text = ex.Message;
            panelHost.Child = new TextBlock
            {
                Text = ex.Message,
                Margin = new Thickness(16),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("#DC2626"),
            };
        }
    }

    /// <summary>
    /// Restores the list view and releases the sheet and the panel, so nothing from the closed
    /// review stays in the visual tree.
    /// </summary>
    public static void Hide(Grid listRoot, Grid reviewRoot, DockPanel spkHost, Border panelHost)
    {
        reviewRoot.Visibility = Visibility.Collapsed;
        listRoot.Visibility = Visibility.Visible;
        spkHost.Children.Clear();
        panelHost.Child = null;
    }

    /// <summary>
    /// The order of the DockPanel children matters. Header (top) and footer (bottom) are added
    /// first, and the ScrollViewer comes last so that it fills the remaining space as the last
    /// child.
    /// </summary>
    private static UIElement BuildWorkPanel(ProductionHistoryReviewResponse review, FrameworkElement host)
    {
        var root = new DockPanel();

        var header = new Border
        {
            BorderBrush = Brush("#F3F4F6"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 10, 12, 10),
            Background = Brushes.White,
        };
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = "Panel kerja",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#111827"),
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = review.Spk.Title,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas"),
            Foreground = Brush("#C2410C"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = $"{review.Spk.Customer ?? "—"}, {review.DivisionLabel ?? review.RoleLabel ?? "—"}",
            FontSize = 11,
            Foreground = Brush("#6B7280"),
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);

        var footer = new Border
        {
            Background = Brush("#F8FAFC"),
            BorderBrush = Brush("#E5E7EB"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
        };
        var footerStack = new StackPanel();
        footerStack.Children.Add(new TextBlock
        {
            Text = "Mode lihat ulang — pekerjaan sudah selesai.",
            FontSize = 11,
            Foreground = Brush("#4B5563"),
            TextAlignment = TextAlignment.Center,
        });
        footerStack.Children.Add(new TextBlock
        {
            Text = $"Selesai produksi: {review.CompletedAtLabel ?? "—"}",
            FontSize = 11,
            Foreground = Brush("#4B5563"),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        });
        footer.Child = footerStack;
        DockPanel.SetDock(footer, Dock.Bottom);

        var body = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };

        // In the DTF case only OtherLines is listed after the DTF cards, and review.Lines is not
        // shown. Without DTF data, every entry of Lines becomes a simple card.
        var dtf = review.DtfJobCards;
        if (dtf is not null)
        {
            AppendDtfCards(body, dtf, host);
            foreach (var line in review.OtherLines)
                body.Children.Add(BuildSimpleLineCard(line, host));
        }
        else
        {
            foreach (var line in review.Lines)
                body.Children.Add(BuildSimpleLineCard(line, host));
        }

        body.Margin = new Thickness(12, 10, 12, 16);

        root.Children.Add(header);
        root.Children.Add(footer);
        // CanContentScroll false makes the StackPanel scroll by pixels instead of whole children,
        // so tall cards don't jump. Focusable false keeps the viewer itself out of keyboard focus.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            Focusable = false,
            Content = body,
        });

        return root;
    }

    /// <summary>
    /// The strip section appears only when a strip exists. The heading for the job list changes to
    /// match: "Press per ukuran" with a strip, "Baris DTF" without one. The invoice press footnote
    /// is added only when its label is non-blank.
    /// </summary>
    private static void AppendDtfCards(StackPanel body, ProductionDtfHistoryCards cards, FrameworkElement host)
    {
        if (cards.Strip is not null)
        {
            body.Children.Add(SectionTitle("Layout strip (1× per invoice)"));
            body.Children.Add(BuildStripCard(cards.Strip, host));
        }

        body.Children.Add(SectionTitle(cards.Strip is null ? "Baris DTF" : "Press per ukuran"));

        foreach (var job in cards.Jobs)
            body.Children.Add(BuildDtfJobCard(job, host));

        if (!string.IsNullOrWhiteSpace(cards.PressCompletedAtLabel))
        {
            body.Children.Add(new TextBlock
            {
                Text = $"Press invoice, {cards.PressCompletedAtLabel}",
                FontSize = 10,
                Foreground = Brush("#6B7280"),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
    }

    /// <summary>
    /// Builds one card with the strip number and status badge on top, then the optional
    /// instruction, run progress, completion time and a layout download block.
    /// </summary>
    private static Border BuildStripCard(ProductionDtfHistoryStrip strip, FrameworkElement host)
    {
        var stack = new StackPanel();
        var numRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        numRow.Children.Add(StatusBadge(strip.Status));
        // Children[^1] is the badge that was just added. It is docked right before the number text
        // is added, so the text fills the remaining width as the last child and trims with an
        // ellipsis.
        DockPanel.SetDock(numRow.Children[^1], Dock.Right);
        numRow.Children.Add(new TextBlock
        {
            Text = strip.StripNumber ?? "—",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas"),
            Foreground = Brush("#0C4A6E"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(numRow);

        if (!string.IsNullOrWhiteSpace(strip.Instruction))
        {
            stack.Children.Add(new TextBlock
            {
                Text = strip.Instruction,
                FontSize = 10,
                Foreground = Brush("#4B5563"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Example: RunsDone 2 and RunsTarget 3 gives "2/3× cetak film".
        stack.Children.Add(new TextBlock
        {
            Text = $"{strip.RunsDone}/{strip.RunsTarget}× cetak film",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#111827"),
            Margin = new Thickness(0, 4, 0, 0),
        });

        if (!string.IsNullOrWhiteSpace(strip.CompletedAtLabel))
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"Selesai cetak: {strip.CompletedAtLabel}",
                FontSize = 10,
                Foreground = Brush("#6B7280"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        // The download block needs both the layout flag and a non-null Id. The pattern binds the
        // Id to stripId so the click closure uses a plain int.
        if (strip.HasLayoutFile && strip.Id is { } stripId)
        {
            stack.Children.Add(DownloadAction(
                "Unduh layout strip",
                strip.LayoutFileName,
                async () =>
                {
                    // The suggested name falls back to a zip name built from the Id: Id 42 gives
                    // "strip-42.zip".
                    var dialog = new SaveFileDialog
                    {
                        FileName = string.IsNullOrWhiteSpace(strip.LayoutFileName)
                            ? $"strip-{stripId}.zip"
                            : strip.LayoutFileName,
                        Filter = "Semua file|*.*",
                    };
                    // ShowDialog returns a nullable bool, so comparing with true treats both
                    // cancel and null as "do nothing".
                    if (dialog.ShowDialog(Window.GetWindow(host)) != true)
                        return;
                    try
                    {
                        await App.Api.DownloadProductionStripLayoutAsync(stripId, dialog.FileName);
                        MessageBox.Show(Window.GetWindow(host), "Layout strip tersimpan.", "Unduh",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(Window.GetWindow(host), ex.Message, "Gagal unduh",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }));
        }

        return FileCard(stack);
    }

    /// <summary>
    /// Builds a card with the title and a quantity pill on top, the optional placement, one row per
    /// press phase, optional print and press times, and an optional handoff download.
    /// </summary>
    private static Border BuildDtfJobCard(ProductionDtfHistoryJobCard job, FrameworkElement host)
    {
        var stack = new StackPanel();
        var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        topRow.Children.Add(new Border
        {
            Background = Brush("#F3F4F6"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(job.Qty) ? "—" : $"{job.Qty} pcs",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#374151"),
            },
        });
        // Same docking pattern as the strip card: the quantity pill is docked right, and the title
        // added after it takes the rest of the row.
        DockPanel.SetDock(topRow.Children[^1], Dock.Right);
        topRow.Children.Add(new TextBlock
        {
            Text = job.Title ?? "—",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#111827"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(topRow);

        if (!string.IsNullOrWhiteSpace(job.Placement))
        {
            stack.Children.Add(new TextBlock
            {
                Text = job.Placement,
                FontSize = 10,
                Foreground = Brush("#6B7280"),
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        // Each press row gets a compact badge. Example: PhaseLabel "Depan", Done 2.5, Target 10
        // gives "Depan: 2,5/10 press".
        foreach (var row in job.PressRows)
        {
            var pressRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var badge = StatusBadge(row.Status, compact: true);
            DockPanel.SetDock(badge, Dock.Right);
            pressRow.Children.Add(badge);
            pressRow.Children.Add(new TextBlock
            {
                Text = $"{row.PhaseLabel}: {FormatQty(row.Done)}/{FormatQty(row.Target)} press",
                FontSize = 11,
                Foreground = Brush("#334155"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(pressRow);
        }

        // The two-column grid appears when at least one of the two times exists. A missing time is
        // shown as "—" so the columns stay aligned.
        if (!string.IsNullOrWhiteSpace(job.CetakAtLabel) || !string.IsNullOrWhiteSpace(job.PressAtLabel))
        {
            var meta = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            meta.ColumnDefinitions.Add(new ColumnDefinition());
            meta.ColumnDefinitions.Add(new ColumnDefinition());
            var left = MetaCell("Cetak", job.CetakAtLabel ?? "—");
            Grid.SetColumn(left, 0);
            meta.Children.Add(left);
            var right = MetaCell("Press", job.PressAtLabel ?? "—");
            Grid.SetColumn(right, 1);
            meta.Children.Add(right);
            stack.Children.Add(meta);
        }

        // Uses the job's JobId with the shared handoff download, which names the file after the
        // job title.
        if (job.HasHandoffFile)
        {
            stack.Children.Add(DownloadAction("File produksi", null, async () =>
            {
                await DownloadHandoffAsync(host, job.JobId, job.Title);
            }));
        }

        return FileCard(stack);
    }

    /// <summary>
    /// Builds a card with title and quantity, printing progress for printing lines, and up to two
    /// download blocks (handoff file and embroidery machine file), which can both appear.
    /// </summary>
    private static Border BuildSimpleLineCard(ProductionHistoryLine line, FrameworkElement host)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = line.Title ?? "—",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#111827"),
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Qty: " + (string.IsNullOrWhiteSpace(line.Qty) ? "—" : line.Qty),
            FontSize = 12,
            Foreground = Brush("#6B7280"),
            Margin = new Thickness(0, 2, 0, 0),
        });

        // Division is compared without regard to case, and a zero or negative target hides the
        // line. This prevents a meaningless "0/0 pcs" for printing lines without a target.
        if (string.Equals(line.Division, "printing", StringComparison.OrdinalIgnoreCase) &&
            line.PrintingTarget > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"Progres: {FormatQty(line.PrintingDone)}/{FormatQty(line.PrintingTarget)} pcs",
                FontSize = 11,
                Foreground = Brush("#334155"),
                Margin = new Thickness(0, 6, 0, 0),
            });
        }

        if (line.HasHandoffFile)
        {
            stack.Children.Add(DownloadAction("Unduh file produksi", null, async () =>
            {
                await DownloadHandoffAsync(host, line.Id, line.Title);
            }));
        }

        if (line.HasBordirMachineFile)
        {
            stack.Children.Add(DownloadAction("Unduh file mesin", null, async () =>
            {
                // The suggested name has no extension: Id 7 gives "bordir-mesin-7".
                var dialog = new SaveFileDialog
                {
                    FileName = $"bordir-mesin-{line.Id}",
                    Filter = "Semua file|*.*",
                };
                if (dialog.ShowDialog(Window.GetWindow(host)) != true)
                    return;
                try
                {
                    await App.Api.DownloadBordirMachineFileAsync(line.Id, dialog.FileName);
                    MessageBox.Show(Window.GetWindow(host), "File mesin tersimpan.", "Unduh",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Window.GetWindow(host), ex.Message, "Gagal unduh",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }));
        }

        return FileCard(stack);
    }

    /// <summary>
    /// Exceptions from the download are caught and shown here rather than passed on, so the
    /// awaiting click handler does not see them. Only the save dialog step sits outside the try
    /// block.
    /// </summary>
    private static async Task DownloadHandoffAsync(FrameworkElement host, int jobId, string? title)
    {
        var dialog = new SaveFileDialog
        {
            FileName = string.IsNullOrWhiteSpace(title) ? $"produksi-{jobId}" : SanitizeFileName(title),
            Filter = "Semua file|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(host)) != true)
            return;
        try
        {
            await App.Api.DownloadProductionHandoffFileAsync(jobId, dialog.FileName);
            MessageBox.Show(Window.GetWindow(host), "File produksi tersimpan.", "Unduh",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(host), ex.Message, "Gagal unduh",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces every character the platform rejects in file names with a hyphen, one character at
    /// a time. The length is kept, and an input made only of invalid characters becomes all
    /// hyphens.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
            name = name.Replace(ch, '-');
        return name;
    }

    /// <summary>
    /// Shared card frame. The bottom margin of 8 spaces the stacked cards in the body.
    /// </summary>
    private static Border FileCard(UIElement child) => new()
    {
        Background = Brushes.White,
        BorderBrush = Brush("#F3F4F6"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10),
        Margin = new Thickness(0, 0, 0, 8),
        ClipToBounds = false,
        SnapsToDevicePixels = true,
        Child = child,
    };

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 10,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brush("#64748B"),
        Margin = new Thickness(0, 4, 0, 6),
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Only "done" and "partial" get colours, and anything
    /// else, including null or "Done", falls to the grey "—" badge. Compact mode shrinks the
    /// padding and font for press rows.
    /// </summary>
    private static Border StatusBadge(string status, bool compact = false)
    {
        var (label, bg, fg) = status switch
        {
            "done" => ("OK", "#DCFCE7", "#166534"),
            "partial" => ("½", "#FEF3C7", "#92400E"),
            _ => ("—", "#F3F4F6", "#6B7280"),
        };
        return new Border
        {
            Background = Brush(bg),
            CornerRadius = new CornerRadius(6),
            Padding = compact ? new Thickness(6, 0, 6, 0) : new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = label,
                FontSize = compact ? 9 : 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(fg),
            },
        };
    }

    /// <summary>
    /// Label above value. The right margin keeps the left cell's text from touching the right
    /// column.
    /// </summary>
    private static StackPanel MetaCell(string label, string value) => new()
    {
        Margin = new Thickness(0, 0, 8, 0),
        Children =
        {
            new TextBlock { Text = label, FontSize = 10, Foreground = Brush("#94A3B8") },
            new TextBlock { Text = value, FontSize = 11, Foreground = Brush("#334155") },
        },
    };

    /// <summary>Indikasi tombol unduh — bukan tombol cetak.</summary>
    private static Border DownloadAction(string label, string? sub, Func<Task> onClick)
    {
        // Label on top, with the optional sub-line under it. In the strip card the sub-line is the
        // layout file name.
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#0C4A6E"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        // A blank sub-line adds no second TextBlock, so blocks without a file name stay one line
        // tall.
        if (!string.IsNullOrWhiteSpace(sub))
        {
            inner.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 10,
                Foreground = Brush("#0369A1"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                Opacity = 0.9,
            });
        }

        // Only the Hand cursor and the colours mark this Border as clickable. It has no keyboard
        // or focus behaviour of its own.
        var border = new Border
        {
            Background = Brush("#F0F9FF"),
            BorderBrush = Brush("#BAE6FD"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = false,
            SnapsToDevicePixels = true,
            Child = inner,
        };
        // The handler is an async lambda on a routed event.
        border.MouseLeftButtonUp += async (_, e) =>
        {
            // Handled is set before the await, because the event's routing continues once the
            // handler yields. This stops the click from bubbling to parent elements.
            e.Handled = true;
            await onClick();
        };
        return border;
    }

    /// <summary>
    /// "0.##" drops trailing zeros and rounds to at most two decimals: 3 gives "3", 2.5 gives
    /// "2,5", 1.234 gives "1,23".
    /// </summary>
    private static string FormatQty(decimal n) => n.ToString("0.##", IdCulture);

    /// <summary>
    /// Parses the hex colour into a new brush on every call. BrushConverter returns a
    /// SolidColorBrush for "#RRGGBB" strings, which the cast relies on.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
