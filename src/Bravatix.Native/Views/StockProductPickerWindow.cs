/*
 * Shows the product catalog as a grid of clickable cards so the user can pick one, filtered by
 * name or SKU. The catalog is fetched once when the window loads and kept in memory. Each pause in
 * typing re-filters that list and rebuilds the grid with at most `_limit` cards. `Render` collects
 * image/URL pairs from `BuildCard` and starts a thumbnail load tagged with a sequence number.
 * Clicking a card stores the item in `Selected` and sets `DialogResult` to true; Escape sets it to
 * false.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// Picker produk grid: cari nama/SKU, render cepat untuk katalog besar.
public sealed class StockProductPickerWindow : Window
{
    /// Produk terpilih (null jika dibatalkan).
    public PosCatalogItem? Selected { get; private set; }

    private readonly TextBox _search = new();
    /// <summary>
    /// Overlaid on the search box with hit testing off, so clicks pass through to the text box
    /// underneath.
    /// </summary>
    private readonly TextBlock _placeholder = new();
    private readonly TextBlock _count = new();
    /// <summary>
    /// The starting four columns are replaced by the scroll viewer's `SizeChanged` handler once the
    /// layout has a width.
    /// </summary>
    private readonly UniformGrid _grid = new() { Columns = 4, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Sits below the grid and holds either the "show more" button or a status note, never both.
    /// </summary>
    private readonly StackPanel _moreHost = new();
    private readonly ScrollViewer _scroll = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private const int PageSize = 24;

    /// <summary>
    /// The full catalog from the last successful load; it stays empty until `LoadAsync` succeeds.
    /// </summary>
    private List<PosCatalogItem> _all = new();
    private string _query = "";
    /// <summary>
    /// The number of cards shown: it grows by `PageSize` per "show more" click and goes back to
    /// `PageSize` on each new query.
    /// </summary>
    private int _limit = PageSize;
    /// <summary>
    /// Incremented by every `Render` and passed to the thumbnail load started by that render.
    /// </summary>
    private int _seq;

    public StockProductPickerWindow(string? initialQuery = null)
    {
        Title = "Pilih produk"; Width = 1000; Height = 700; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = UiTheme.PageBg;
        FontFamily = UiTheme.Font;

        _search.Height = 38; _search.FontSize = 13; _search.BorderThickness = new Thickness(0);
        _search.Background = Brushes.Transparent; _search.VerticalContentAlignment = VerticalAlignment.Center;
        _search.Padding = new Thickness(10, 0, 10, 0);
        _placeholder.Text = "Cari nama produk atau SKU"; _placeholder.FontSize = 13;
        _placeholder.Foreground = Hex("#94A3B8"); _placeholder.VerticalAlignment = VerticalAlignment.Center;
        _placeholder.Margin = new Thickness(11, 0, 0, 0); _placeholder.IsHitTestVisible = false;

        // The timer stops itself so it fires once per pause in typing, then commits the trimmed
        // text as the query.
        _timer.Tick += (_, _) => { _timer.Stop(); _query = _search.Text.Trim(); _limit = PageSize; Render(); };
        _search.TextChanged += (_, _) =>
        {
            _placeholder.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Stopping and restarting resets the 250 ms interval, so only the last keystroke of a
            // burst leads to a render.
            _timer.Stop(); _timer.Start();
        };

        var searchStack = new Grid();
        searchStack.Children.Add(_search); searchStack.Children.Add(_placeholder);
        var searchBox = new Border
        {
            Background = Brushes.White, BorderBrush = Hex("#CBD5E1"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Child = searchStack
        };

        _count.FontSize = 12; _count.Foreground = Hex("#64748B");
        _count.VerticalAlignment = VerticalAlignment.Center; _count.Margin = new Thickness(14, 0, 0, 0);
        var top = new DockPanel { Margin = new Thickness(16, 16, 16, 10) };
        DockPanel.SetDock(_count, Dock.Right);
        top.Children.Add(_count);
        top.Children.Add(searchBox);

        var inner = new StackPanel { Margin = new Thickness(8, 8, 8, 12) };
        inner.Children.Add(_grid);
        inner.Children.Add(_moreHost);
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroll.Content = inner;

        // Kolom mengikuti lebar (maks 6, target kartu tetap legibel).
        _scroll.SizeChanged += (_, e) =>
        {
            // About 215 px per card: a width of 900 gives 4 columns, 300 gives 1 which is clamped
            // to 2, and 1500 gives 6.
            var cols = Math.Clamp((int)(e.NewSize.Width / 215), 2, 6);
            if (_grid.Columns != cols) _grid.Columns = cols;
        };

        var panel = new Border
        {
            Background = Brushes.White, BorderBrush = Hex("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(16, 0, 16, 16),
            ClipToBounds = true, Child = _scroll
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(top, 0); Grid.SetRow(panel, 1);
        root.Children.Add(top); root.Children.Add(panel);
        Content = root;

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        Loaded += async (_, _) =>
        {
            // Buka dari 'Daftar Laris' → kotak pencarian langsung berisi nama SKU & hasilnya difilter.
            if (!string.IsNullOrWhiteSpace(initialQuery))
            {
                // Assigning the text also raises `TextChanged`, which starts the debounce timer.
                _search.Text = initialQuery.Trim();
                // `_query` is set directly as well, so the first `Render` after loading already
                // applies the filter.
                _query = initialQuery.Trim();
            }
            _search.Focus();
            await LoadAsync();
        };
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush on every call.
    /// </summary>
    private static SolidColorBrush Hex(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Empties the grid and shows one centered muted line in `_moreHost`; used for loading, empty
    /// and error states.
    /// </summary>
    private void ShowNote(string text)
    {
        _grid.Children.Clear();
        _moreHost.Children.Clear();
        _moreHost.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13, Foreground = UiTheme.TextMuted,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 80, 0, 80)
        });
    }

    private async Task LoadAsync()
    {
        ShowNote("Memuat produk...");
        try
        {
            // On failure the exception message replaces the loading note, `_all` keeps its
            // previous contents and no render happens.
            var resp = await App.Api.GetPosCatalogAsync("produk");
            _all = resp.Items;
        }
        catch (Exception ex)
        {
            ShowNote(ex.Message);
            return;
        }
        Render();
    }

    private void Render()
    {
        // An empty query matches every item; otherwise the match is a case-insensitive substring
        // of the name or SKU, with a null SKU treated as empty.
        var q = _query;
        var filtered = _all.Where(i => q.Length == 0
            || i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (i.Sku ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // The count shows all matches, not just the cards on screen; id-ID formatting groups
        // digits with dots, for example "1.234 produk".
        _count.Text = filtered.Count.ToString("N0", IdCulture) + " produk";
        _grid.Children.Clear();
        _moreHost.Children.Clear();

        if (filtered.Count == 0)
        {
            ShowNote(q.Length == 0 ? "Belum ada produk." : $"Tidak ketemu '{q}'.");
            return;
        }

        var jobs = new List<(Image img, string url)>();
        // Every call rebuilds all visible cards from scratch, including those that were already
        // shown before "show more".
        foreach (var item in filtered.Take(_limit))
            _grid.Children.Add(BuildCard(item, jobs));

        if (filtered.Count > _limit)
        {
            // For example, with 60 matches and a limit of 24 the button reads "(36 lagi)"; a click
            // raises the limit to 48 and renders again.
            var more = new Button { Content = $"Tampilkan lebih banyak ({filtered.Count - _limit} lagi)" };
            UiTheme.ApplySecondary(more);
            more.Height = 34; more.HorizontalAlignment = HorizontalAlignment.Center;
            more.Margin = new Thickness(0, 10, 0, 0);
            more.Click += (_, _) => { _limit += PageSize; Render(); };
            _moreHost.Children.Add(more);
        }

        var seq = ++_seq;
        // Not awaited, so the grid is on screen while thumbnails are still loading.
        _ = LoadThumbsAsync(jobs, seq);
    }

    private async Task LoadThumbsAsync(List<(Image img, string url)> jobs, int seq)
    {
        if (seq != _seq) return;
        await StockAgingUi.LoadThumbsAsync(jobs, 360);
    }

    private UIElement BuildCard(PosCatalogItem item, List<(Image img, string url)> jobs)
    {
        // Placeholder inisial: render gambar sinkron tiap kartu bisa ratusan ms per batch.
        var thumb = new Image { Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
        var initial = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Name) ? "-" : item.Name[..1].ToUpperInvariant(),
            FontSize = 36, FontWeight = FontWeights.Bold, Foreground = Hex("#CBD5E1"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var holder0 = new Grid();
        holder0.Children.Add(initial);
        // The image is added after the initial so it draws on top; until the image has a source,
        // the letter shows through.
        holder0.Children.Add(thumb);
        // Only items with an image URL get a thumbnail job, so the others keep their letter.
        if (!string.IsNullOrWhiteSpace(item.ImageUrl)) jobs.Add((thumb, item.ImageUrl));

        var imgBorder = new Border
        {
            Height = 170, CornerRadius = new CornerRadius(2),
            Background = Hex("#F8FAFC"), BorderBrush = Hex("#E2E8F0"), BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = holder0
        };

        var info = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // A fixed height of 32 with a line height of 16 allows two lines of name, then an
        // ellipsis, so cards line up.
        info.Children.Add(new TextBlock
        {
            Text = item.Name, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextPrimary, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = 16,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Height = 32
        });
        if (!string.IsNullOrWhiteSpace(item.Sku))
            info.Children.Add(new TextBlock
            {
                Text = item.Sku, FontSize = 10, FontFamily = new FontFamily("Consolas"),
                Foreground = Hex("#94A3B8"), Margin = new Thickness(0, 2, 0, 0)
            });

        var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var s in item.SizeStocks)
        {
            // Sizes with zero or negative stock get a lighter grey text colour.
            var off = s.Stock <= 0;
            chips.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(5, 2, 5, 2),
                Background = Brushes.White, BorderBrush = Hex("#E2E8F0"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                Child = new TextBlock
                {
                    Text = $"{s.DisplaySize} : {s.Stock.ToString("N0", IdCulture)}", FontSize = 10,
                    FontWeight = FontWeights.SemiBold, Foreground = Hex(off ? "#94A3B8" : "#334155")
                }
            });
        }
        info.Children.Add(chips);

        var inner = new StackPanel();
        inner.Children.Add(imgBorder);
        inner.Children.Add(info);

        var holder = new Border
        {
            Margin = new Thickness(5), Padding = new Thickness(8),
            Background = Brushes.White, BorderBrush = Hex("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Cursor = Cursors.Hand,
            Child = inner
        };
        // Hover only changes the border colour.
        holder.MouseEnter += (_, _) => holder.BorderBrush = Hex("#0EA5E9");
        holder.MouseLeave += (_, _) => holder.BorderBrush = Hex("#E2E8F0");
        holder.MouseLeftButtonUp += (_, e) =>
        {
            Selected = item;
            // Setting `DialogResult` ends a `ShowDialog` call; `Selected` is assigned first so the
            // caller can read it.
            DialogResult = true;
            e.Handled = true;
        };
        return holder;
    }

    /// <summary>
    /// Indonesian culture used for number grouping in the count and in the stock chips.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IdCulture
        = System.Globalization.CultureInfo.GetCultureInfo("id-ID");
}
