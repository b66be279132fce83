/*
 * Builds the WPF pieces of a stock-aging list: number and colour helpers, styled buttons and
 * chips, a segmented selector, summary cells, and one five-column row per StockAgingItem.
 * ColumnHeader and ItemRow both start from ListGrid, so header text lines up with the row cells.
 * ItemRow does not load images itself. It appends each row's Image and URL to a job list owned by
 * the caller, who passes the list to LoadThumbsAsync once the rows exist. Those loads share one
 * semaphore, so at most six are in flight. Clicking a thumbnail calls a callback from the caller,
 * and ShowPreviewAsync opens a window that loads a larger decode of the same URL.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SystemPanel = System.Windows.Controls.Panel;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal static class StockAgingUi
{
    /// <summary>
    /// With "N0" this culture rounds to whole numbers and groups digits with a dot, so 12345.6 is
    /// shown as "12.346".
    /// </summary>
    public static readonly CultureInfo IdCulture = new("id-ID");
    public const double ThumbWidth = 56;
    public const double ThumbHeight = 68;
    /// <summary>
    /// MeterWidth sets both the first ListGrid column and the idle meter inside the age column.
    /// </summary>
    public const double MeterWidth = 72;
    /// <summary>
    /// The semaphore is static, so overlapping LoadThumbsAsync calls together still hold at most
    /// six slots; ShowPreviewAsync does not use it.
    /// </summary>
    private static readonly SemaphoreSlim ImageGate = new(6);

    /// <summary>
    /// Keys are the bucket codes read from StockAgingItem.Bucket. ColorFor gives any other code the
    /// same fallback colour that d8_30 uses.
    /// </summary>
    public static readonly Dictionary<string, string> BucketColors = new()
    {
        ["d0_7"] = "#CBD5E1",
        ["d8_30"] = "#94A3B8",
        ["d31_60"] = "#F87171",
        ["d61_90"] = "#EF4444",
        ["d91p"] = "#B91C1C",
        ["never"] = "#334155",
    };

    /// <summary>
    /// Each call parses the string and returns a new brush. A string the converter cannot parse
    /// makes ConvertFromString throw, and all callers here pass literal hex values or ColorFor
    /// results.
    /// </summary>
    public static SolidColorBrush Hex(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    public static string Qty(double qty) => qty.ToString("N0", IdCulture);
    /// <summary>
    /// Same grouping as Qty behind an "Rp " prefix, so 1500000 becomes "Rp 1.500.000".
    /// </summary>
    public static string Rp(double value) => "Rp " + value.ToString("N0", IdCulture);

    public static string ColorFor(string? bucket)
        => BucketColors.GetValueOrDefault(bucket ?? string.Empty, "#94A3B8");

    public static TextBlock SectionLabel(string text, Thickness margin) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Foreground = Hex("#64748B"),
        Margin = margin,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static Border Chip(string text, string? tooltip) => new()
    {
        Background = Brushes.White,
        BorderBrush = Hex("#E2E8F0"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(2),
        Padding = new Thickness(6, 1, 6, 1),
        Margin = new Thickness(0, 0, 6, 0),
        ToolTip = tooltip,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Hex("#475569"),
        },
    };

    /// <summary>
    /// ApplyGhost and ApplyDark set the same padding, weight, cursor and font, so the two button
    /// styles are the same size and differ only in colour.
    /// </summary>
    public static void ApplyGhost(System.Windows.Controls.Button button)
    {
        button.Background = Brushes.White;
        button.BorderBrush = Hex("#CBD5E1");
        button.BorderThickness = new Thickness(1);
        button.Foreground = Hex("#334155");
        button.FontWeight = FontWeights.SemiBold;
        button.Padding = new Thickness(14, 0, 14, 0);
        button.Cursor = Cursors.Hand;
        button.FontFamily = UiTheme.Font;
    }

    public static void ApplyDark(System.Windows.Controls.Button button)
    {
        button.Background = Hex("#0F172A");
        button.BorderBrush = Hex("#0F172A");
        button.BorderThickness = new Thickness(1);
        button.Foreground = Brushes.White;
        button.FontWeight = FontWeights.SemiBold;
        button.Padding = new Thickness(14, 0, 14, 0);
        button.Cursor = Cursors.Hand;
        button.FontFamily = UiTheme.Font;
    }

    /// <summary>
    /// The highlight is fixed when the control is built, because `selected` is captured. After
    /// onSelect, the caller must rebuild the control for a different segment to appear active.
    /// </summary>
    public static Border Segmented(IReadOnlyList<(string Label, string Key, string ToolTip)> options, string selected, Action<string> onSelect)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var opt in options)
        {
            var active = opt.Key == selected;
            var segment = new Border
            {
                Background = active ? Hex("#0F172A") : Brushes.Transparent,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(13, 5, 13, 5),
                Cursor = Cursors.Hand,
                ToolTip = opt.ToolTip,
                Child = new TextBlock
                {
                    Text = opt.Label,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = active ? Brushes.White : Hex("#475569"),
                },
            };
            var key = opt.Key;
            // Clicking the segment that is already active does nothing, so onSelect only fires on
            // a real change.
            segment.MouseLeftButtonUp += (_, _) => { if (key != selected) onSelect(key); };
            row.Children.Add(segment);
        }
        return new Border
        {
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Background = Brushes.White,
            Padding = new Thickness(2),
            Child = row,
        };
    }

    /// <summary>
    /// Stacks label, value and sub-line, each trimmed with an ellipsis. alert only recolours the
    /// value line. The right margin of 10 spaces out cells placed side by side.
    /// </summary>
    public static Border SummaryCell(string label, string value, string sub, bool alert, double valueSize = 22)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Hex("#64748B"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        content.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = valueSize,
            FontWeight = FontWeights.Bold,
            Foreground = alert ? Hex("#B91C1C") : UiTheme.TextPrimary,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        content.Children.Add(new TextBlock
        {
            Text = sub,
            FontSize = 11,
            Foreground = Hex("#94A3B8"),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 10, 0),
            Child = content,
        };
    }

    /// <summary>
    /// Builds a multi-line tooltip and drops blank parts. For example, Name "Kaos", Sku "A1", Stock
    /// 12, with Unit and the label fields null, gives "Kaos\nSKU A1\nStok 12 pcs".
    /// </summary>
    public static string TooltipFor(StockAgingItem item)
    {
        var parts = new List<string> { item.Name };
        if (!string.IsNullOrWhiteSpace(item.Sku)) parts.Add("SKU " + item.Sku);
        if (!string.IsNullOrWhiteSpace(item.SizeLabel)) parts.Add("Ukuran " + item.SizeLabel);
        if (!string.IsNullOrWhiteSpace(item.Location)) parts.Add("Rak " + item.Location);
        parts.Add("Stok " + Qty(item.Stock) + " " + (item.Unit ?? "pcs"));
        // IdleHint is preferred over LastSoldLabel. If both are null, an empty entry is added here
        // and removed by the filter in the Join.
        parts.Add(item.IdleHint ?? item.LastSoldLabel ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(item.LastReceivedLabel)) parts.Add("Diterima " + item.LastReceivedLabel);
        return string.Join("\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Column widths are the meter width for the thumbnail, a star column for the name, then 96,
    /// 158 and 86 pixels. Every call returns a fresh grid, so header and rows stay separate
    /// elements that share these widths.
    /// </summary>
    public static Grid ListGrid() => new()
    {
        ColumnDefinitions =
        {
            new ColumnDefinition { Width = new GridLength(MeterWidth) },
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            new ColumnDefinition { Width = new GridLength(96) },
            new ColumnDefinition { Width = new GridLength(158) },
            new ColumnDefinition { Width = new GridLength(86) },
        },
    };

    public static UIElement ColumnHeader()
    {
        var grid = ListGrid();
        // A local helper that adds one bold caption to the shared grid at the given column and
        // span.
        void Cell(string text, int col, int span, TextAlignment align, Thickness margin)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Hex("#94A3B8"),
                TextAlignment = align,
                Margin = margin,
            };
            Grid.SetColumn(tb, col);
            Grid.SetColumnSpan(tb, span);
            grid.Children.Add(tb);
        }
        // PRODUK spans columns 0 and 1 to cover both thumbnail and name. The margins of the last
        // two headers match the 26-pixel left margin and 14-pixel right margin on the row cells
        // below them.
        Cell("PRODUK", 0, 2, TextAlignment.Left, new Thickness(0));
        Cell("STOK", 2, 1, TextAlignment.Right, new Thickness(0));
        Cell("TERAKHIR TERJUAL", 3, 1, TextAlignment.Left, new Thickness(26, 0, 0, 0));
        Cell("UMUR", 4, 1, TextAlignment.Right, new Thickness(0, 0, 14, 0));
        return new Border
        {
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 8),
            Child = grid,
        };
    }

    /// <summary>
    /// thumbJobs is mutated: one entry is added for each row that has an image URL. staleAfterDays
    /// is compared against IdleDays to pick the alert colour.
    /// </summary>
    public static UIElement ItemRow(StockAgingItem item, int staleAfterDays, List<(Image thumb, string url)> thumbJobs, Action<StockAgingItem> preview)
    {
        var row = ListGrid();

        var thumbImage = new Image { Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(thumbImage, BitmapScalingMode.Fant);
        var thumbStack = new Grid();
        // The glyph is added before the image, so the image draws over it once Source is set.
        // Until then, or if loading fails, the glyph stays visible.
        thumbStack.Children.Add(new TextBlock
        {
            Text = "◇",
            FontSize = 18,
            Foreground = Hex("#CBD5E1"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        thumbStack.Children.Add(thumbImage);
        var thumbBorder = new Border
        {
            Width = ThumbWidth,
            Height = ThumbHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(3),
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = thumbStack,
        };
        // Only rows with an image URL get a hand cursor, a click handler and a load job; the
        // others keep the placeholder.
        if (!string.IsNullOrWhiteSpace(item.ImageUrl))
        {
            thumbBorder.Cursor = Cursors.Hand;
            thumbBorder.ToolTip = "Klik untuk memperbesar gambar";
            thumbBorder.MouseLeftButtonUp += (_, e) =>
            {
                // Marks the routed event handled so ancestors listening in the normal way do not
                // also react to this click.
                e.Handled = true;
                preview(item);
            };
            thumbJobs.Add((thumbImage, item.ImageUrl));
        }
        Grid.SetColumn(thumbBorder, 0);
        row.Children.Add(thumbBorder);

        var identity = new StackPanel { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = item.Name,
        });
        var chips = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        if (!string.IsNullOrWhiteSpace(item.Sku))
        {
            chips.Children.Add(new TextBlock
            {
                Text = item.Sku,
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                Foreground = Hex("#64748B"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
        }
        if (!string.IsNullOrWhiteSpace(item.SizeLabel))
            chips.Children.Add(Chip(item.SizeLabel, null));
        if (!string.IsNullOrWhiteSpace(item.Location))
            chips.Children.Add(Chip(item.Location, "Lokasi rak"));
        identity.Children.Add(chips);
        Grid.SetColumn(identity, 1);
        row.Children.Add(identity);

        var stockText = new TextBlock
        {
            Text = Qty(item.Stock) + (string.IsNullOrWhiteSpace(item.Unit) ? "" : " " + item.Unit),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(stockText, 2);
        row.Children.Add(stockText);

        var lastSold = new StackPanel { Margin = new Thickness(26, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        lastSold.Children.Add(new TextBlock
        {
            Text = item.LastSoldLabel ?? "-",
            FontSize = 12,
            Foreground = item.NeverSold ? Hex("#64748B") : Hex("#334155"),
            FontStyle = item.NeverSold ? FontStyles.Italic : FontStyles.Normal,
        });
        if (!string.IsNullOrWhiteSpace(item.LastReceivedLabel))
        {
            lastSold.Children.Add(new TextBlock
            {
                Text = "Diterima " + item.LastReceivedLabel,
                FontSize = 10,
                Foreground = Hex("#94A3B8"),
                Margin = new Thickness(0, 3, 0, 0),
            });
        }
        Grid.SetColumn(lastSold, 3);
        row.Children.Add(lastSold);

        // The comparison is strict: with staleAfterDays 60, an item idle 60 days is not flagged
        // and one idle 61 days is.
        var alert = item.IdleDays > staleAfterDays;
        var age = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), ToolTip = item.IdleHint };
        age.Children.Add(new TextBlock
        {
            Text = item.IdleLabel ?? "-",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = alert ? Hex("#B91C1C") : Hex("#334155"),
            TextAlignment = TextAlignment.Right,
        });
        age.Children.Add(Meter(item, MeterWidth, new Thickness(0, 6, 0, 0)));
        Grid.SetColumn(age, 4);
        row.Children.Add(age);

        var rowBorder = new Border
        {
            BorderBrush = Hex("#F1F5F9"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 10),
            Background = Brushes.Transparent,
            Child = row,
        };
        rowBorder.MouseEnter += (_, _) => rowBorder.Background = Hex("#F8FAFC");
        rowBorder.MouseLeave += (_, _) => rowBorder.Background = Brushes.Transparent;
        return rowBorder;
    }

    /// <summary>
    /// The fill is IdleDays/90 clamped to the range 0.04 to 1, times width. With width 72: 45 days
    /// gives 36, 0 or negative days give 2.88, and 200 days gives the full 72. The floor keeps a
    /// sliver visible for fresh stock.
    /// </summary>
    public static Grid Meter(StockAgingItem item, double width, Thickness margin)
    {
        var fill = Math.Clamp(item.IdleDays / 90.0, 0.04, 1.0) * width;
        var grid = new Grid { Width = width, Height = 4, Margin = margin, HorizontalAlignment = HorizontalAlignment.Right };
        // The grey track is added first and the left-aligned coloured fill sits on top of it. The
        // fill colour comes from ColorFor, so unknown buckets still get a colour.
        grid.Children.Add(new Border { Background = Hex("#F1F5F9"), CornerRadius = new CornerRadius(2) });
        grid.Children.Add(new Border
        {
            Width = fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Hex(ColorFor(item.Bucket)),
            CornerRadius = new CornerRadius(2),
        });
        return grid;
    }

    /// <summary>
    /// Each job checks the memory cache first and downloads only on a miss, decoding at
    /// decodeWidth, 140 by default. No ConfigureAwait is used, so when this is called from the UI
    /// thread, Source is assigned back on that thread.
    /// </summary>
    public static async Task LoadThumbsAsync(IReadOnlyList<(Image thumb, string url)> jobs, int decodeWidth = 140)
    {
        // With no jobs, the method returns before any task or semaphore work.
        if (jobs.Count == 0) return;
        // Each lambda runs up to WaitAsync as soon as it is enumerated, so all jobs queue on the
        // gate together and proceed six at a time.
        var tasks = jobs.Select(async job =>
        {
            await ImageGate.WaitAsync();
            try
            {
                var bitmap = NativeImageLoader.TryGetMemoryCached(job.url, decodeWidth)
                    ?? await NativeImageLoader.LoadBitmapAsync(job.url, decodeWidth);
                // A null result leaves the placeholder glyph showing.
                if (bitmap is not null) job.thumb.Source = bitmap;
            }
            catch
            {
                // Thumbnail gagal dimuat cukup tampil kosong tanpa mengganggu alur.
            }
            finally
            {
                // Releasing in finally frees the slot even when a load throws. Without it, six
                // failures would leave every later load waiting forever.
                ImageGate.Release();
            }
        });
        // Each job already catches its own exceptions, so this only covers whatever could still
        // surface from WhenAll.
        try { await Task.WhenAll(tasks); } catch { }
    }

    /// <summary>
    /// Does nothing for items without an image URL. The window is shown modelessly before the image
    /// loads, so the caption appears at once. The task completes when the load ends, not when the
    /// window closes.
    /// </summary>
    public static async Task ShowPreviewAsync(Window? owner, StockAgingItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ImageUrl)) return;

        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(16, 16, 16, 8) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        var caption = new StackPanel { Margin = new Thickness(20, 4, 20, 16) };
        caption.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
        });
        caption.Children.Add(new TextBlock
        {
            Text = $"Stok {Qty(item.Stock)} pcs, {item.LastSoldLabel ?? "-"}, umur {item.IdleLabel ?? "-"}",
            FontSize = 12,
            Foreground = Hex("#64748B"),
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        // The caption is docked to the bottom and added first, so LastChildFill gives all the
        // remaining space to the image added after it.
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(caption, Dock.Bottom);
        panel.Children.Add(caption);
        panel.Children.Add(image);

        var win = new Window
        {
            Title = item.Name,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Width = 640,
            Height = 740,
            MinWidth = 360,
            MinHeight = 420,
            Background = Brushes.White,
            Content = panel,
        };
        // Escape closes the window, since it is shown without a close button in its content.
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        win.Show();

        try
        {
            // The larger 1100-pixel decode is requested separately from the 140-pixel thumbnail,
            // so it may hit the cache or download again.
            var full = NativeImageLoader.TryGetMemoryCached(item.ImageUrl, 1100)
                ?? await NativeImageLoader.LoadBitmapAsync(item.ImageUrl, 1100);
            if (full is not null) image.Source = full;
        }
        catch
        {
            // Foto gagal dimuat, jendela pratinjau tetap terbuka sebagai rujukan.
        }
    }
}
