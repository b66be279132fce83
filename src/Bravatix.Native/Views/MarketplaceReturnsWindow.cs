/*
 * Shows the return and refund orders of one sales channel and lets the user resolve each order.
 * The constructor builds a search box, a row of filter chips, a summary line and a scrolling list.
 * RebuildList then derives the visible cards from the shared item list, the active filter key and
 * the trimmed query. Each ReturnCard asks for confirmation, sends a restock or mark-none call
 * through App.Api, updates its item in place and calls back so the window recounts the chips and
 * rebuilds the list. Search edits, filter clicks and card actions all end in RebuildList, which
 * clears the list and recreates every card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Keeps the caller's item list by reference, so the in-place edits made by cards show up in later
/// counts and filters without reloading anything.
/// </summary>
public sealed class MarketplaceReturnsWindow : Window
{
    /// <summary>
    /// Filter keys held in _filter and compared by ApplyFilter and AddFilterChip. ApplyFilter has
    /// no case for FilterAll, so that key falls to its default and shows every item.
    /// </summary>
    private const string FilterPending = "pending";
    private const string FilterDone = "done";
    private const string FilterCancelled = "cancelled";
    private const string FilterFailedDelivery = "failed";
    private const string FilterReturned = "returned";
    private const string FilterAll = "all";

    /// <summary>
    /// Passed to each card for its API calls; the value "tiktok" also selects the window title, and
    /// any other value gets the Shopee title.
    /// </summary>
    private readonly string _channel;
    /// <summary>
    /// Not copied: ReturnCard.RunAsync changes flags and labels on these same objects.
    /// </summary>
    private readonly List<MarketplaceReturnItem> _all;
    private readonly WrapPanel _filterBar;
    private readonly TextBlock _summary;
    private readonly TextBlock _searchHint;
    private readonly StackPanel _listHost;
    private readonly TextBox _searchBox;
    private readonly ScrollViewer _listScroll;
    /// <summary>
    /// Set only when RebuildList falls back to searching all items because the active filter had no
    /// hits. A filter click or a query change clears it again.
    /// </summary>
    private bool _searchAcrossAll;
    /// <summary>
    /// Replaced in the constructor by Pending or All, depending on whether any item needs action.
    /// </summary>
    private string _filter = FilterPending;
    /// <summary>
    /// Always stored trimmed; an empty or whitespace value means no search is applied.
    /// </summary>
    private string _query = "";

    public MarketplaceReturnsWindow(string channel, List<MarketplaceReturnItem> items)
    {
        _channel = channel;
        _all = items;
        Title = channel == "tiktok" ? "Retur / Refund TikTok" : "Retur / Refund Shopee";
        Width = 980;
        MinWidth = 820;
        Height = 740;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Slate100;
        FontFamily = new FontFamily("Segoe UI, Figtree");

        var root = new DockPanel { Margin = new Thickness(20) };

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = SoftInk,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var searchChrome = new Border
        {
            Background = Brushes.White,
            BorderBrush = SoftBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10),
        };
        var searchRow = new DockPanel();
        _searchBox = new TextBox
        {
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 36,
            Padding = new Thickness(10, 0, 10, 0),
            BorderBrush = SoftBorder,
            BorderThickness = new Thickness(1),
            Background = SoftFieldBg,
        };
        // Focus styling only: the box swaps to the accent border and a white fill while focused,
        // and back to the soft colours on blur.
        _searchBox.GotFocus += (_, _) =>
        {
            _searchBox.BorderBrush = SoftBlue;
            _searchBox.Background = Brushes.White;
        };
        _searchBox.LostFocus += (_, _) =>
        {
            _searchBox.BorderBrush = SoftBorder;
            _searchBox.Background = SoftFieldBg;
        };
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Forced, so Enter and the Cari button rebuild the list even when the trimmed text
                // equals the current query.
                ApplySearchFromBox(force: true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape clears the box, the query and the across-all flag, then rebuilds with
                // only the active filter applied.
                _searchBox.Text = "";
                _query = "";
                _searchAcrossAll = false;
                RebuildList();
                e.Handled = true;
            }
        };
        // Live search on every keystroke. It is unforced, so an edit that only adds surrounding
        // spaces, such as "123" to "123 ", trims to the same query and does not rebuild.
        _searchBox.TextChanged += (_, _) => ApplySearchFromBox(force: false);

        var resetBtn = SoftButton("Hapus", false);
        resetBtn.Height = 36;
        resetBtn.Margin = new Thickness(8, 0, 0, 0);
        resetBtn.MinWidth = 68;
        // Right-docked children stack inward in the order they are added: Hapus ends up outermost,
        // Cari sits to its left, and searchInner, added last, fills the remaining width.
        DockPanel.SetDock(resetBtn, Dock.Right);
        // Resets the search the same way as Escape, and also returns keyboard focus to the box
        // because the click moved focus onto the button.
        resetBtn.Click += (_, _) =>
        {
            _searchBox.Text = "";
            _query = "";
            _searchAcrossAll = false;
            RebuildList();
            _searchBox.Focus();
        };
        searchRow.Children.Add(resetBtn);

        var search = SoftButton("Cari", primary: true);
        search.Height = 36;
        search.MinWidth = 80;
        search.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(search, Dock.Right);
        search.Click += (_, _) => ApplySearchFromBox(force: true);
        searchRow.Children.Add(search);

        // Column 0 holds the icon well. Column 1 holds both the text box and the placeholder,
        // which overlays the box in the same cell.
        var searchInner = new Grid();
        searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconWell = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(3),
            Background = SoftFieldBg,
            BorderBrush = SoftBorder,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock
            {
                Text = "\uE8FE",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = SoftSlate,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(iconWell, 0);
        searchInner.Children.Add(iconWell);

        Grid.SetColumn(_searchBox, 1);
        searchInner.Children.Add(_searchBox);

        // IsHitTestVisible is false so clicks on the hint text fall through to the text box
        // underneath.
        var placeholder = new TextBlock
        {
            Text = "No. pesanan / resi…",
            FontSize = 13,
            Foreground = SoftMuted,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(placeholder, 1);
        searchInner.Children.Add(placeholder);
        // A second TextChanged handler. It shows the placeholder only while the box is empty and
        // is independent of the search handler.
        _searchBox.TextChanged += (_, _) =>
            placeholder.Visibility = string.IsNullOrEmpty(_searchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;

        searchRow.Children.Add(searchInner);
        searchChrome.Child = searchRow;
        head.Children.Add(searchChrome);

        // Starts collapsed. RebuildList shows it with a result count only while a query is active.
        _searchHint = new TextBlock
        {
            FontSize = 12,
            Foreground = SoftSlate,
            Margin = new Thickness(2, 0, 0, 8),
            Visibility = Visibility.Collapsed,
        };
        head.Children.Add(_searchHint);

        _filterBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(_filterBar);

        _summary = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = SoftGray,
            Margin = new Thickness(2, 2, 0, 0),
        };
        head.Children.Add(_summary);

        root.Children.Add(head);

        // Added before the scroll viewer, because DockPanel fills the remaining space with its
        // last child; the list must be that last child.
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        var close = SoftButton("Tutup", false);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => Close();
        bottom.Children.Add(close);
        root.Children.Add(bottom);

        _listHost = new StackPanel();
        _listScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _listHost,
        };
        root.Children.Add(_listScroll);

        Content = root;

        // Picks the starting filter before the chips are built, so the right chip is drawn active.
        // For example, three items where one has CanRestock start on Pending; if none need action,
        // the window starts on All.
        _filter = _all.Count(NeedsAction) > 0 ? FilterPending : FilterAll;
        RebuildFilters();
        RebuildList();

        // Focus is set on Loaded because during construction the box is not yet in a shown window;
        // Keyboard.Focus also moves the caret there.
        Loaded += (_, _) =>
        {
            _searchBox.Focus();
            Keyboard.Focus(_searchBox);
        };
    }

    /// <summary>
    /// Shared static brushes. Static fields are initialised before any instance constructor runs,
    /// so the constructor can use them safely.
    /// </summary>
    private static readonly SolidColorBrush Slate50 = Brush(248, 250, 252);
    private static readonly SolidColorBrush Slate100 = Brush(241, 245, 249);
    private static readonly SolidColorBrush Slate200 = Brush(226, 232, 240);
    private static readonly SolidColorBrush SoftBlue = Brush(37, 99, 235);
    private static readonly SolidColorBrush SoftBlueDark = Brush(29, 78, 216);
    private static readonly SolidColorBrush Slate700 = Brush(51, 65, 85);
    private static readonly SolidColorBrush SoftSlate = Brush(100, 116, 139);
    private static readonly SolidColorBrush SoftInk = Brush(15, 23, 42);
    private static readonly SolidColorBrush SoftMuted = Brush(148, 163, 184);
    private static readonly SolidColorBrush SoftGray = Brush(71, 85, 105);
    /// <summary>
    /// Aliases that return the same brush instances as Slate200 and Slate50.
    /// </summary>
    private static SolidColorBrush SoftBorder => Slate200;
    private static SolidColorBrush SoftFieldBg => Slate50;

    private static SolidColorBrush Brush(byte r, byte g, byte b) =>
        new(Color.FromRgb(r, g, b));

    /// <summary>
    /// Turns the box text into _query. A null Text becomes "", and the value is trimmed before
    /// comparing, so unforced calls skip the rebuild when nothing effective changed.
    /// </summary>
    private void ApplySearchFromBox(bool force)
    {
        var next = (_searchBox.Text ?? "").Trim();
        if (!force && next == _query)
        {
            return;
        }

        _query = next;
        // A new or re-applied query always starts by searching inside the active filter;
        // RebuildList decides again whether to widen the search.
        _searchAcrossAll = false;
        RebuildList();
    }

    /// <summary>
    /// Recreates all six chips with counts over every item, ignoring the search query. Pending and
    /// Selesai split the items by NeedsAction, so their counts add up to Semua: 10 items with 4
    /// needing action give 4, 6 and 10. It must run again whenever _filter or an item's flags
    /// change, because counts and active styling are fixed when each chip is built.
    /// </summary>
    private void RebuildFilters()
    {
        _filterBar.Children.Clear();
        AddFilterChip(FilterPending, "Perlu diputuskan", _all.Count(NeedsAction));
        AddFilterChip(FilterCancelled, "Batal", CountStatus("CANCELLED"));
        AddFilterChip(FilterFailedDelivery, "Gagal kirim", CountStatus("DELIVERY_FAILED"));
        AddFilterChip(FilterReturned, "Retur", CountStatus("RETURNED"));
        AddFilterChip(FilterDone, "Selesai", _all.Count(i => !NeedsAction(i)));
        AddFilterChip(FilterAll, "Semua", _all.Count);
    }

    /// <summary>
    /// Compares only Status, case-insensitively; null Status never matches.
    /// </summary>
    private int CountStatus(string status) =>
        _all.Count(i => string.Equals(i.Status, status, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds one chip: a label plus a count badge inside a button whose Tag is the filter key. The
    /// active chip is drawn inverted.
    /// </summary>
    private void AddFilterChip(string key, string label, int count)
    {
        var active = _filter == key;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = active ? Brushes.White : SoftInk,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(5, 1, 5, 1),
            Background = active
                ? new SolidColorBrush(Color.FromArgb(64, 255, 255, 255))
                : SoftFieldBg,
            Child = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = active ? Brushes.White : SoftGray,
            },
        });

        var btn = new Button
        {
            Content = panel,
            Tag = key,
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = Cursors.Hand,
            Padding = new Thickness(10, 0, 10, 0),
            Height = 32,
        };
        StyleChip(btn, active);
        // Rebuilds the chips first so the active styling moves to this chip, then rebuilds the
        // list. The current query stays applied.
        btn.Click += (_, _) =>
        {
            _filter = key;
            _searchAcrossAll = false;
            RebuildFilters();
            RebuildList();
        };
        _filterBar.Children.Add(btn);
    }

    /// <summary>
    /// Rebuilds the whole list. It applies the filter, then the search, then a fallback search over
    /// all items, updates the hint and summary, and creates one card per result. It resets
    /// _searchAcrossAll first so the flag reflects only this pass.
    /// </summary>
    private void RebuildList()
    {
        _listHost.Children.Clear();
        _searchAcrossAll = false;

        // Filter first, then search inside the filtered set; both are materialised so their counts
        // can be read.
        var filtered = ApplyFilter(_all).ToList();
        var afterSearch = ApplySearch(filtered).ToList();

        // Fallback when the query finds nothing inside the filter. For example, with Pending
        // active and a query matching only a finished order, that order is shown and the flag is
        // set. If all items also give no hits, the list stays empty.
        if (!string.IsNullOrWhiteSpace(_query) && afterSearch.Count == 0)
        {
            var globalHits = ApplySearch(_all).ToList();
            if (globalHits.Count > 0)
            {
                afterSearch = globalHits;
                _searchAcrossAll = true;
            }
        }

        if (string.IsNullOrWhiteSpace(_query))
        {
            _searchHint.Visibility = Visibility.Collapsed;
        }
        else
        {
            _searchHint.Visibility = Visibility.Visible;
            _searchHint.Text = $"{afterSearch.Count} hasil";
        }

        // The summary counts the rows actually shown, including fallback hits, not the chip's
        // count.
        _summary.Text = afterSearch.Count == 0
            ? "Kosong."
            : $"{afterSearch.Count} pesanan";

        if (afterSearch.Count == 0)
        {
            _listHost.Children.Add(EmptyState("Tidak ada pesanan."));
            return;
        }

        // Tracks the first card so a single result can be expanded after the loop.
        ReturnCard? first = null;
        foreach (var item in afterSearch)
        {
            // Callback for the card's actions. It recounts chips and rebuilds the list, so a
            // resolved item moves from Pending to Selesai right away.
            var card = new ReturnCard(item, _channel, NeedsAction(item), () =>
            {
                RebuildFilters();
                RebuildList();
            }, highlight: MatchesQuery(item) && !string.IsNullOrWhiteSpace(_query));
            first ??= card;
            _listHost.Children.Add(card);
        }

        // With exactly one result, for example a search by tracking number, the card opens its
        // product detail and is scrolled into view.
        if (afterSearch.Count == 1 && first != null)
        {
            first.ExpandDetail();
            // Queued on the dispatcher instead of called inline, so it runs after RebuildList
            // returns and the new card is in the visual tree.
            Dispatcher.BeginInvoke(new Action(() => first.BringIntoView()));
        }
    }

    /// <summary>
    /// Pending and Done are complementary splits by NeedsAction. The three status keys use
    /// StatusIs. Any other key, including FilterAll, returns the source unchanged.
    /// </summary>
    private IEnumerable<MarketplaceReturnItem> ApplyFilter(IEnumerable<MarketplaceReturnItem> source) =>
        _filter switch
        {
            FilterPending => source.Where(NeedsAction),
            FilterDone => source.Where(i => !NeedsAction(i)),
            FilterCancelled => source.Where(i => StatusIs(i, "CANCELLED")),
            FilterFailedDelivery => source.Where(i => StatusIs(i, "DELIVERY_FAILED")),
            FilterReturned => source.Where(i => StatusIs(i, "RETURNED")),
            _ => source,
        };

    /// <summary>
    /// With no query the source passes through as is; otherwise each item must satisfy
    /// MatchesQuery.
    /// </summary>
    private IEnumerable<MarketplaceReturnItem> ApplySearch(IEnumerable<MarketplaceReturnItem> source) =>
        string.IsNullOrWhiteSpace(_query) ? source : source.Where(MatchesQuery);

    /// <summary>
    /// Case-insensitive substring match of the trimmed query. It checks the header fields first,
    /// then each product line's name, SKU and variant, and stops at the first hit.
    /// </summary>
    private bool MatchesQuery(MarketplaceReturnItem i)
    {
        if (string.IsNullOrWhiteSpace(_query)) return true;
        var q = _query.Trim();
        if (Contains(i.OrderNumber, q)
            || Contains(i.TrackingNumber, q)
            || Contains(i.InvoiceNumber, q)
            || Contains(i.Buyer, q)
            || Contains(i.GineeOrderId, q)
            || Contains(i.Id, q))
        {
            return true;
        }

        // For example, the query "sku-1" matches an order whose only link to it is a line with Sku
        // "SKU-12".
        return i.Items.Any(line =>
            Contains(line.Name, q) || Contains(line.Sku, q) || Contains(line.Variant, q));
    }

    /// <summary>
    /// Null, empty or whitespace fields never match, so missing data cannot produce a hit even for
    /// a short query.
    /// </summary>
    private static bool Contains(string? hay, string needle)
    {
        return !string.IsNullOrWhiteSpace(hay)
               && hay.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An item needs a decision while either action is still allowed. RunAsync clears both flags on
    /// success, which moves the item to Done.
    /// </summary>
    private static bool NeedsAction(MarketplaceReturnItem i) => i.CanRestock || i.CanMarkNone;

    /// <summary>
    /// Matches on the exact Status code, or falls back to StatusLabel keywords for the three known
    /// codes. For example, an item whose Status is empty but whose StatusLabel contains "Refund"
    /// passes the RETURNED check. Any other status string uses only the exact comparison.
    /// </summary>
    private static bool StatusIs(MarketplaceReturnItem i, string status)
    {
        return string.Equals(i.Status, status, StringComparison.OrdinalIgnoreCase)
               || (status == "CANCELLED" && (i.StatusLabel?.Contains("Batal", StringComparison.OrdinalIgnoreCase) ?? false))
               || (status == "DELIVERY_FAILED" && (i.StatusLabel?.Contains("gagal", StringComparison.OrdinalIgnoreCase) ?? false))
               || (status == "RETURNED" && ((i.StatusLabel?.Contains("Retur", StringComparison.OrdinalIgnoreCase) ?? false)
                                            || (i.StatusLabel?.Contains("Refund", StringComparison.OrdinalIgnoreCase) ?? false)));
    }

    /// <summary>
    /// Placeholder shown in the list when no rows remain after filtering and searching.
    /// </summary>
    private static Border EmptyState(string message)
    {
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Slate200,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(24),
            Margin = new Thickness(0, 4, 0, 0),
            Child = new TextBlock
            {
                Text = message,
                TextAlignment = TextAlignment.Center,
                Foreground = SoftSlate,
                FontSize = 13,
                LineHeight = 20,
            },
        };
    }

    /// <summary>
    /// Replaces the button's default template with a Border around a ContentPresenter. Padding
    /// comes from the button's own Padding through a template binding. The template has no hover or
    /// pressed triggers, and the active state is fixed here, so chips are recreated to change their
    /// look.
    /// </summary>
    private static void StyleChip(Button btn, bool active)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, active ? SoftInk : Brushes.White);
        border.SetValue(Border.BorderBrushProperty, active ? SoftInk : SoftBorder);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        btn.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>
    /// Same template approach as StyleChip. The primary flag picks the blue fill with white text;
    /// otherwise the button gets a white fill with the soft border.
    /// </summary>
    private static Button SoftButton(string text, bool primary)
    {
        var btn = new Button
        {
            Content = text,
            Height = 34,
            Padding = new Thickness(14, 0, 14, 0),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Foreground = primary ? Brushes.White : SoftInk,
        };
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, primary ? SoftBlue : Brushes.White);
        border.SetValue(Border.BorderBrushProperty, primary ? SoftBlue : SoftBorder);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        btn.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        return btn;
    }

    /// <summary>
    /// One order row. It shows the header, chips and action buttons, plus a product detail area
    /// that fills only when expanded. It reports successful actions to the window through
    /// _onChanged.
    /// </summary>
    private sealed class ReturnCard : Border
    {
        private readonly MarketplaceReturnItem _item;
        private readonly string _channel;
        private readonly Action _onChanged;
        private readonly StackPanel _detailHost;
        private readonly TextBlock _expandHint;
        /// <summary>
        /// Current expand state, toggled by clicks on the card and by ExpandDetail.
        /// </summary>
        private bool _expanded;

        public ReturnCard(MarketplaceReturnItem item, string channel, bool needsAction, Action onChanged, bool highlight = false)
        {
            _item = item;
            _channel = channel;
            _onChanged = onChanged;
            Background = Brushes.White;
            // Highlighted cards, meaning search hits, get the accent border and a tinted
            // background instead of white.
            BorderBrush = highlight ? SoftBlue : SoftBorder;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(12);
            Margin = new Thickness(0, 0, 0, 8);
            Cursor = Cursors.Hand;
            if (highlight)
            {
                Background = SoftFieldBg;
            }

            var root = new StackPanel();
            var grid = new Grid();
            // Fixed 64-unit thumbnail column, flexible middle column, and a fixed 200-unit column
            // for actions.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

            // Uses the first product line's image. With no lines, FirstOrDefault gives null and
            // BuildThumb shows the placeholder icon.
            var thumb = BuildThumb(item.Items.FirstOrDefault()?.ImageUrl, 58);
            Grid.SetColumn(thumb, 0);
            grid.Children.Add(thumb);

            var mid = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
            mid.Children.Add(new TextBlock
            {
                Text = item.OrderNumber,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = SoftInk,
            });
            // Joins only the present parts. For example, Buyer "A", an empty tracking number and
            // Invoice "INV1" give "A, INV1". If all three are blank the line is omitted.
            var meta = string.Join(", ", new[]
            {
                string.IsNullOrWhiteSpace(item.Buyer) ? null : item.Buyer,
                string.IsNullOrWhiteSpace(item.TrackingNumber) ? null : "Resi " + item.TrackingNumber,
                string.IsNullOrWhiteSpace(item.InvoiceNumber) ? null : item.InvoiceNumber,
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(meta))
            {
                mid.Children.Add(new TextBlock
                {
                    Text = meta,
                    FontSize = 12,
                    Foreground = SoftGray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            chips.Children.Add(StatusChip(item));
            chips.Children.Add(Chip(ShortStockLabel(item.StockLabel), SoftFieldBg, SoftInk));
            // The total chip is left out when the total is exactly zero.
            if (item.Total != 0)
            {
                chips.Children.Add(Chip(item.TotalLabel, SoftFieldBg, SoftInk));
            }
            mid.Children.Add(chips);

            _expandHint = new TextBlock
            {
                Text = "Produk ▾",
                FontSize = 11,
                Foreground = SoftBlueDark,
                Margin = new Thickness(0, 6, 0, 0),
            };
            mid.Children.Add(_expandHint);

            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(right, 2);
            // Action buttons appear only for items that still need a decision, one per allowed
            // action; resolved items get a static badge instead.
            if (needsAction)
            {
                if (item.CanRestock)
                {
                    var restock = SoftAction("Kembali ke gudang", primary: true);
                    // Marks the Click event handled so it does not bubble further up the tree,
                    // then runs the confirmation and API call.
                    restock.Click += async (_, e) =>
                    {
                        e.Handled = true;
                        await RunAsync(restockOnly: true, restock);
                    };
                    right.Children.Add(restock);
                }

                if (item.CanMarkNone)
                {
                    var none = SoftAction("Tidak pernah keluar", false);
                    // The top gap is added only when a restock button sits above this one.
                    none.Margin = new Thickness(0, item.CanRestock ? 6 : 0, 0, 0);
                    none.Click += async (_, e) =>
                    {
                        e.Handled = true;
                        await RunAsync(restockOnly: false, none);
                    };
                    right.Children.Add(none);
                }
            }
            else
            {
                right.Children.Add(DoneBadge());
            }

            grid.Children.Add(right);
            root.Children.Add(grid);

            // Starts collapsed and empty; ToggleDetail fills it on each expand.
            _detailHost = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_detailHost);
            Child = root;

            // A left click anywhere on the card toggles the product detail.
            MouseLeftButtonUp += (_, _) => ToggleDetail();
        }

        /// <summary>
        /// Shortens the stock label by keyword, checked in order. For example, "Barang masih
        /// keluar" becomes "Stok masih keluar". An unrecognised label is shown unchanged, and a
        /// blank one becomes "Stok ?".
        /// </summary>
        private static string ShortStockLabel(string? label)
        {
            if (string.IsNullOrWhiteSpace(label)) return "Stok ?";
            return label switch
            {
                var s when s.Contains("masih keluar", StringComparison.OrdinalIgnoreCase) => "Stok masih keluar",
                var s when s.Contains("kembali", StringComparison.OrdinalIgnoreCase) => "Sudah kembali",
                var s when s.Contains("tidak", StringComparison.OrdinalIgnoreCase) => "Tidak keluar",
                _ => label,
            };
        }

        /// <summary>
        /// Expands only; calling it on an already open card does nothing. RebuildList uses it for
        /// single results.
        /// </summary>
        public void ExpandDetail()
        {
            if (!_expanded)
            {
                ToggleDetail();
            }
        }

        /// <summary>
        /// Collapsing only hides the area and swaps the hint text. Expanding rebuilds the contents
        /// from the current item.
        /// </summary>
        private void ToggleDetail()
        {
            _expanded = !_expanded;
            _detailHost.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
            _expandHint.Text = _expanded ? "Sembunyikan ▴" : "Produk ▾";
            if (!_expanded)
            {
                return;
            }

            // Cleared before refilling, so repeated expands do not stack duplicate rows.
            _detailHost.Children.Clear();
            _detailHost.Children.Add(new Border
            {
                Height = 1,
                Background = SoftBorder,
                Margin = new Thickness(0, 0, 0, 10),
            });

            var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            if (!string.IsNullOrWhiteSpace(_item.InvoiceNumber))
            {
                head.Children.Add(Chip("Invoice " + _item.InvoiceNumber, SoftFieldBg, SoftInk));
            }
            if (!string.IsNullOrWhiteSpace(_item.TrackingNumber))
            {
                head.Children.Add(Chip("Resi " + _item.TrackingNumber, SoftFieldBg, SoftInk));
            }
            if (_item.OrderedAt.HasValue)
            {
                // Converted from the stored offset to local time and formatted with the current
                // culture's month names.
                head.Children.Add(Chip(_item.OrderedAt.Value.LocalDateTime.ToString("dd MMM yyyy HH:mm"), SoftFieldBg, SoftInk));
            }
            // The chip row is added only if at least one chip exists.
            if (head.Children.Count > 0)
            {
                _detailHost.Children.Add(head);
            }

            // An order without product lines shows a short message instead of rows.
            if (_item.Items.Count == 0)
            {
                _detailHost.Children.Add(new TextBlock
                {
                    Text = "Detail produk belum ada.",
                    Foreground = SoftSlate,
                });
                return;
            }

            foreach (var line in _item.Items)
            {
                var rowBorder = new Border
                {
                    Background = SoftFieldBg,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Child = BuildProductRow(line),
                };
                _detailHost.Children.Add(rowBorder);
            }
        }

        /// <summary>
        /// One product row: a 48-unit thumbnail docked left, then the name and a joined line of
        /// SKU, variant and quantity label with blanks skipped.
        /// </summary>
        private static DockPanel BuildProductRow(MarketplaceReturnLineItem line)
        {
            var row = new DockPanel();
            var thumb = BuildThumb(line.ImageUrl, 48);
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(new StackPanel
            {
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = line.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = SoftInk },
                    new TextBlock
                    {
                        Text = string.Join(", ", new[]
                        {
                            string.IsNullOrWhiteSpace(line.Sku) ? null : line.Sku,
                            string.IsNullOrWhiteSpace(line.Variant) ? null : line.Variant,
                            line.QtyLabel,
                        }.Where(s => !string.IsNullOrWhiteSpace(s))),
                        FontSize = 12,
                        Foreground = SoftSlate,
                        Margin = new Thickness(0, 2, 0, 0),
                    },
                },
            });
            return row;
        }

        /// <summary>
        /// Asks for confirmation, calls the matching API with the button disabled, then mirrors the
        /// result on the item and triggers a rebuild. A failure re-enables the button and shows the
        /// exception message.
        /// </summary>
        private async Task RunAsync(bool restockOnly, Button btn)
        {
            var win = Window.GetWindow(this);
            var msg = restockOnly
                ? $"Order {_item.OrderNumber}\n\nBarang benar kembali ke gudang?"
                : $"Order {_item.OrderNumber}\n\nYakin barang tidak pernah keluar?";
            // The dialog defaults to No, so pressing Enter without choosing cancels. With no owner
            // window the caption falls back to "Retur".
            if (MessageBox.Show(win, msg, win?.Title ?? "Retur", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Disabled before the await so a second click cannot send the call twice. On
                // success it stays disabled because the rebuild replaces the card.
                btn.IsEnabled = false;
                if (restockOnly)
                {
                    // Sends GineeOrderId when present, otherwise the item's Id.
                    await App.Api.RestockMarketplaceReturnAsync(
                        _channel,
                        _item.OrderNumber,
                        _item.GineeOrderId ?? _item.Id);
                }
                else
                {
                    await App.Api.MarkMarketplaceReturnNoneAsync(
                        _channel,
                        _item.OrderNumber,
                        _item.GineeOrderId ?? _item.Id);
                }

                // Clears both flags so NeedsAction becomes false, and sets the stock label and
                // state that match the chosen action.
                _item.CanRestock = false;
                _item.CanMarkNone = false;
                _item.StockLabel = restockOnly ? "Sudah kembali" : "Tidak keluar";
                _item.StockState = restockOnly ? "back" : "none_declared";
                MessageBox.Show(win, "Selesai.", win?.Title ?? "Retur",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Runs only after the user closes the success message; it rebuilds chips and list,
                // which discards this card.
                _onChanged();
            }
            catch (Exception ex)
            {
                btn.IsEnabled = true;
                MessageBox.Show(win, ex.Message, win?.Title ?? "Retur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static Border StatusChip(MarketplaceReturnItem item)
        {
            // Prefers the readable label, then the raw status code, then a generic word when both
            // are null.
            return Chip(item.StatusLabel ?? item.Status ?? "Status", SoftFieldBg, SoftInk);
        }

        private static Border DoneBadge()
        {
            return new Border
            {
                Background = SoftFieldBg,
                BorderBrush = SoftBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 8, 10, 8),
                Child = new TextBlock
                {
                    Text = "Selesai",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = SoftInk,
                    TextAlignment = TextAlignment.Center,
                },
            };
        }

        /// <summary>
        /// Framed square thumbnail. If the URL is blank, or building the Uri or image throws (for
        /// example on a relative or malformed string), it shows the placeholder glyph.
        /// </summary>
        private static Border BuildThumb(string? url, double size = 58)
        {
            var thumb = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(3),
                Background = SoftFieldBg,
                BorderBrush = SoftBorder,
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
            };
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    thumb.Child = new System.Windows.Controls.Image
                    {
                        Source = new BitmapImage(new Uri(url)),
                        Stretch = Stretch.UniformToFill,
                    };
                }
                catch
                {
                    thumb.Child = Placeholder();
                }
            }
            else
            {
                thumb.Child = Placeholder();
            }
            return thumb;
        }

        private static TextBlock Placeholder()
        {
            return new TextBlock
            {
                Text = "\uE8B7",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = SoftMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Small read-only tag with the shared soft border; the caller picks the fill and text
        /// brushes.
        /// </summary>
        private static Border Chip(string text, Brush bg, Brush fg) =>
            new()
            {
                Background = bg,
                BorderBrush = SoftBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 5, 4),
                Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = fg },
            };

        /// <summary>
        /// Like SoftButton, but with a fixed inner padding and horizontal stretch, so the buttons
        /// fill the card's 200-unit action column.
        /// </summary>
        private static Button SoftAction(string text, bool primary)
        {
            var btn = new Button
            {
                Content = text,
                Height = 34,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Foreground = primary ? Brushes.White : SoftInk,
            };
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, primary ? SoftBlue : Brushes.White);
            border.SetValue(Border.BorderBrushProperty, primary ? SoftBlue : SoftBorder);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(Border.PaddingProperty, new Thickness(8, 0, 8, 0));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            btn.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            return btn;
        }
    }
}
