/*
 * Sizes, pages and filters the point-of-sale catalog grid. Splitter drags and density buttons
 * reset the cached layout fields (_lastCatalogColumns, _lastCardHeight, _lastCatalogUsedRows,
 * _lastCatalogPageSize) and then call RelayoutCatalogCards. That method derives the column count
 * and card size from the available width, sizes the UniformGrid inside CatalogItems, and calls
 * RefreshCatalogPage. RefreshCatalogPage copies one page of _liveCatalog into _pagedCatalog,
 * rebuilds the pager, matches the grid rows to the page and starts thumbnail loading. Tab handlers
 * change _catalogType or _favoritesOnly, go back to page 0 and reload the catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class PosModuleView
{
    /// <summary>
    /// Runs when the user releases the splitter between the catalog and the order panel, and keeps
    /// the new order panel width if it is usable.
    /// </summary>
    private void OnOrderSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        _splitterDragging = false;
        var orderW = OrderColumn.ActualWidth;
        // A width under 200 or NaN is not saved or applied; the catalog is only laid out again at
        // the current widths.
        if (orderW < 200 || double.IsNaN(orderW))
        {
            ScheduleCatalogRelayout();
            return;
        }

        // The width is saved to preferences and the order column gets a fixed pixel width, so the
        // star-sized catalog column takes all the remaining space.
        _orderWidthManual = true;
        LocalPrefs.PosOrderPanelWidth = orderW;
        CatalogColumn.Width = new GridLength(1, GridUnitType.Star);
        OrderColumn.Width = new GridLength(orderW);
        // Setting the cached layout values to -1 makes the next relayout fail its "nothing
        // changed" check, so the grid is sized again for the new width.
        _lastCatalogColumns = -1;
        _lastCatalogUsedRows = -1;
        _lastCardHeight = -1;
        // Posting at Loaded priority lets the layout pass apply the new column widths before
        // RelayoutCatalogCards reads ActualWidth.
        Dispatcher.BeginInvoke(new Action(RelayoutCatalogCards), DispatcherPriority.Loaded);
    }

    private void OnCatalogDensityClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
            return;
        // A missing Tag is read as "0", which is auto density; any other Tag must be an integer
        // string, or Convert.ToInt32 throws.
        var raw = btn.Tag?.ToString() ?? "0";
        var cols = Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
        // The value is normalized before it is saved, so the stored preference and the button
        // highlight show the same setting.
        _preferredCatalogColumns = NormalizeCatalogColumns(cols);
        LocalPrefs.PosCatalogColumns = _preferredCatalogColumns;
        ApplyCatalogDensityButtonStyles();
        _lastCatalogColumns = -1;
        _lastCatalogUsedRows = -1;
        _lastCatalogPageSize = -1;
        _lastCardHeight = -1;
        RelayoutCatalogCards();
    }

    /// <summary>
    /// Gives the density button matching _preferredCatalogColumns the active style and the other
    /// three the inactive style.
    /// </summary>
    private void ApplyCatalogDensityButtonStyles()
    {
        Style? inactive;
        Style? active;
        // FindResource throws when a key is missing; in that case the buttons keep their current
        // styles.
        try
        {
            inactive = (Style)FindResource("PosDensityBtn");
            active = (Style)FindResource("PosDensityBtnActive");
        }
        catch
        {
            return;
        }

        ApplyOne(DensityAutoBtn, 0);
        ApplyOne(Density2Btn, 2);
        ApplyOne(Density4Btn, 4);
        ApplyOne(Density6Btn, 6);

        // A null button is skipped, so a density button missing from the template does not stop
        // the others from being styled.
        void ApplyOne(Button? b, int n)
        {
            if (b == null)
                return;
            var preferred = _preferredCatalogColumns;
            b.Style = preferred == n ? active : inactive;
        }
    }

    /// <summary>Hitung ulang lebar & tinggi kartu katalog (tanpa scroll horizontal).</summary>
    private void RelayoutCatalogCards()
    {
        // Layout must run on the UI thread, so a call from another thread is posted to the
        // dispatcher and returns at once.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RelayoutCatalogCards), DispatcherPriority.Loaded);
            return;
        }

        try
        {
            // Before the view has loaded, or while its named parts are null, there is nothing to
            // measure.
            if (!IsLoaded || CatalogScroll == null || CatalogItems == null)
                return;

            // The viewport width is NaN or tiny before the first layout, so ActualWidth is used as
            // a fallback.
            var vw = CatalogScroll.ViewportWidth;
            if (double.IsNaN(vw) || vw < 40)
                vw = CatalogScroll.ActualWidth;

            // When the grid column is known, the width is capped at that width minus 20. For
            // example, viewport 700 and column 650 give min(700, 630) = 630.
            var colW = CatalogColumn.ActualWidth;
            if (!double.IsNaN(colW) && colW > 100)
            {
                var fromGrid = colW - 20;
                vw = vw > 40 ? Math.Min(vw, fromGrid) : fromGrid;
            }

            var availW = vw - (CatalogScroll.Padding.Left + CatalogScroll.Padding.Right);

            // A width that cannot be used means layout has not settled yet. The method retries at
            // Loaded priority while the view is visible, at most 20 times in a row.
            if (availW < 100 || double.IsNaN(availW) || double.IsInfinity(availW))
            {
                _lastCatalogColumns = -1;
                _lastCatalogUsedRows = -1;
                if (IsVisible && _layoutRetry < 20)
                {
                    _layoutRetry++;
                    Dispatcher.BeginInvoke(new Action(RelayoutCatalogCards), DispatcherPriority.Loaded);
                }

                return;
            }

            // A usable width resets the retry budget, so later layout races get 20 tries again.
            _layoutRetry = 0;

            // A fixed density of 2, 4 or 6 is kept only while cards can be at least 110 px wide;
            // auto density fits cards of about 122 px, between 2 and 6 columns. For example, auto
            // at 500 px gives floor(500/122) = 4 columns.
            var cols = _preferredCatalogColumns is 2 or 4 or 6
                ? Math.Min(
                    _preferredCatalogColumns,
                    Math.Max(2, (int)Math.Floor(availW / 110)))
                : Math.Clamp((int)Math.Floor(availW / 122), 2, 6);
            // When the width cannot hold the preferred count, the count is rounded down to 2, 4 or
            // 6. For example, preferred 6 at 350 px gives floor(350/110) = 3, which becomes 2.
            if (_preferredCatalogColumns is 2 or 4 or 6 && cols != _preferredCatalogColumns)
            {
                cols = cols >= 6 ? 6 : cols >= 4 ? 4 : 2;
            }
            // Cards take the full width with no gaps, so there is never a horizontal scrollbar.
            var cardW = availW / cols;

            var viewportH = CatalogScroll.ViewportHeight;
            if (double.IsNaN(viewportH) || viewportH < 80)
                viewportH = CatalogScroll.ActualHeight;

            // The height ratio and its limits depend on the column count. For example, 4 columns
            // at 125 px wide give 125 × 1.55 = 193.75, which is raised to the 260 minimum.
            double cardH;
            if (cols == 2)
            {
                // 2 kolom = kartu besar; jika hanya 1 baris, pakai tinggi viewport agar batalkan tidak terpotong.
                cardH = Math.Clamp(cardW * 1.35, 320, 620);
                // With 2 columns the card may grow toward the viewport height. For example, cardW
                // 300 and viewport 600 give max(405, min(576, 435)) = 435.
                if (viewportH > 200)
                {
                    cardH = Math.Max(cardH, Math.Min(viewportH - 24, cardW * 1.45));
                }
            }
            else if (cols == 4)
                cardH = Math.Clamp(cardW * 1.55, 260, 480);
            else
                cardH = Math.Clamp(cardW * 1.62, 220, 420);

            // The UniformGrid only exists after the items panel is generated, so it can be null on
            // early calls.
            var grid = FindVisualChild<UniformGrid>(CatalogItems);
            var pageSize = cols * 5;
            var itemsOnPage = EstimateCatalogItemsOnPage(pageSize);
            var usedRows = CatalogUsedRows(itemsOnPage, cols);
            // The method returns early when columns, page size, rows and card height (within 2 px)
            // all match the last layout, which avoids rebuilding the container style on every
            // resize event.
            if (cols == _lastCatalogColumns
                && Math.Abs(cardH - _lastCardHeight) < 2
                && pageSize == _lastCatalogPageSize
                && usedRows == _lastCatalogUsedRows
                && grid != null)
            {
                return;
            }

            // Pinning Width and MaxWidth to availW, with clipping on, stops the item panel from
            // widening beyond the viewport.
            CatalogItems.Width = availW;
            CatalogItems.MaxWidth = availW;
            CatalogItems.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            CatalogItems.VerticalAlignment = VerticalAlignment.Top;
            CatalogItems.ClipToBounds = true;

            // The cached values are stored only when the grid was actually sized. Without a grid
            // they stay at -1, and a retry is scheduled.
            if (grid != null)
            {
                _lastCatalogColumns = cols;
                _lastCardHeight = cardH;
                _lastCatalogPageSize = pageSize;
                _lastCatalogUsedRows = usedRows;
                ApplyCatalogGridDimensions(grid, cols, cardH, usedRows, availW);
            }
            else
            {
                _lastCatalogColumns = -1;
                _lastCatalogUsedRows = -1;
                if (IsVisible && _layoutRetry < 20)
                {
                    _layoutRetry++;
                    Dispatcher.BeginInvoke(new Action(RelayoutCatalogCards), DispatcherPriority.Loaded);
                }
            }

            // The new card size is passed to the shared PosCatalogCardMetrics instance.
            PosCatalogCardMetrics.Instance.Update(cardW, cardH);

            // Equal minimum and maximum sizes fix every item container to exactly one card, so
            // content cannot stretch a grid cell.
            var containerStyle = new Style(typeof(ContentPresenter));
            containerStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, cardW));
            containerStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, cardH));
            containerStyle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, cardW));
            containerStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, cardW));
            containerStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, cardH));
            containerStyle.Setters.Add(new Setter(FrameworkElement.MaxHeightProperty, cardH));
            containerStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Stretch));
            containerStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Top));
            containerStyle.Setters.Add(new Setter(UIElement.ClipToBoundsProperty, true));
            CatalogItems.ItemContainerStyle = containerStyle;

            // The page is sliced again after layout because the page size depends on the new
            // column count.
            RefreshCatalogPage();
        }
        catch
        {
            // ignore layout races during first load
        }
    }

    /// <summary>
    /// Page size is five rows of the current column count. Before any successful layout it falls
    /// back to 5 columns, so 25 items.
    /// </summary>
    private int CatalogPageSize
    {
        get
        {
            var cols = Math.Max(_lastCatalogColumns > 0 ? _lastCatalogColumns : 5, 1);
            return cols * 5;
        }
    }

    /// <summary>
    /// Fills _pagedCatalog with the current page of _liveCatalog and brings the pager, grid rows
    /// and thumbnails up to date.
    /// </summary>
    private void RefreshCatalogPage()
    {
        // While the catalog is locked to a scan, the page list is left unchanged and the pager is
        // hidden.
        if (_catalogLockedToScan)
        {
            UpdateCatalogPagerUi(0);
            return;
        }

        if (_liveCatalog == null || _liveCatalog.Count == 0)
        {
            _pagedCatalog.Clear();
            if (!ReferenceEquals(CatalogItems.ItemsSource, _pagedCatalog))
                CatalogItems.ItemsSource = _pagedCatalog;
            UpdateCatalogPagerUi(0);
            return;
        }

        // For example, 53 items at page size 20 give 3 pages. The index is clamped to 0..2, so a
        // page index left over from a longer list becomes the last page.
        var pageSize = CatalogPageSize;
        var pageCount = Math.Max(1, (int)Math.Ceiling(_liveCatalog.Count / (double)pageSize));
        _catalogPageIndex = Math.Clamp(_catalogPageIndex, 0, pageCount - 1);

        var skip = _catalogPageIndex * pageSize;
        var slice = _liveCatalog.Skip(skip).Take(pageSize).ToList();
        // If the page already holds the same item objects in the same order, the collection is
        // left alone, so the item containers are not regenerated.
        var sameSlice = ReferenceEquals(CatalogItems.ItemsSource, _pagedCatalog)
            && _pagedCatalog.Count == slice.Count
            && _pagedCatalog.Zip(slice, (a, b) => ReferenceEquals(a, b)).All(x => x);
        if (!sameSlice)
        {
            _pagedCatalog.Clear();
            foreach (var item in slice)
                _pagedCatalog.Add(item);
            if (!ReferenceEquals(CatalogItems.ItemsSource, _pagedCatalog))
                CatalogItems.ItemsSource = _pagedCatalog;
        }

        UpdateCatalogPagerUi(pageCount);
        // A page change can alter the row count without a full relayout, so the grid height is
        // matched to the new number of items.
        SyncCatalogGridToPageItems();
        EnsurePageThumbnails();
    }

    /// <summary>
    /// Rows needed for a page are between 1 and 5, because a page holds at most cols × 5 items. For
    /// example, 13 items in 4 columns give ceil(3.25) = 4 rows.
    /// </summary>
    private static int CatalogUsedRows(int itemCount, int cols)
    {
        cols = Math.Max(1, cols);
        if (itemCount <= 0)
            return 1;
        var rows = (int)Math.Ceiling(itemCount / (double)cols);
        return Math.Clamp(rows, 1, 5);
    }

    /// <summary>
    /// Uses the current page count when the page is filled; otherwise it computes the count from
    /// the total and the page index.
    /// </summary>
    private int EstimateCatalogItemsOnPage(int pageSize)
    {
        if (_pagedCatalog.Count > 0)
            return _pagedCatalog.Count;
        var total = _liveCatalog?.Count ?? 0;
        if (total <= 0 || pageSize <= 0)
            return 0;
        // For example, 53 items, page index 2 and page size 20 give start 40 and min(20, 13) = 13
        // items.
        var start = Math.Clamp(_catalogPageIndex, 0, int.MaxValue) * pageSize;
        return Math.Min(pageSize, Math.Max(0, total - start));
    }

    /// <summary>
    /// Sets the grid to a fixed number of columns and rows. Its height is exactly rows × card
    /// height, for example 260 × 4 = 1040.
    /// </summary>
    private void ApplyCatalogGridDimensions(
        UniformGrid grid,
        int cols,
        double cardHeight,
        int usedRows,
        double availW)
    {
        grid.Columns = cols;
        grid.Rows = usedRows;
        grid.Width = availW;
        grid.MaxWidth = availW;
        var panelH = cardHeight * usedRows;
        grid.Height = panelH;
        grid.MaxHeight = panelH;
        grid.MinHeight = 0;
        grid.VerticalAlignment = VerticalAlignment.Top;
        grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
    }

    /// <summary>Selaras jumlah baris grid dengan jumlah produk di halaman saat ini.</summary>
    private void SyncCatalogGridToPageItems()
    {
        // Nothing can be matched until RelayoutCatalogCards has stored positive column and
        // card-height values.
        if (_lastCatalogColumns <= 0 || _lastCardHeight <= 0)
            return;

        var grid = FindVisualChild<UniformGrid>(CatalogItems);
        if (grid == null)
            return;

        var usedRows = CatalogUsedRows(_pagedCatalog.Count, _lastCatalogColumns);
        // The grid is left alone when the row count and its height (within 2 px) already match.
        if (usedRows == _lastCatalogUsedRows && Math.Abs(grid.Height - _lastCardHeight * usedRows) < 2)
            return;

        _lastCatalogUsedRows = usedRows;
        // The width falls back from the grid width to the items control width and then to the
        // viewport width, whichever is first above 40.
        var availW = grid.Width > 40 ? grid.Width : CatalogItems.Width;
        if (double.IsNaN(availW) || availW < 40)
            availW = CatalogScroll.ViewportWidth;

        ApplyCatalogGridDimensions(
            grid,
            _lastCatalogColumns,
            _lastCardHeight,
            usedRows,
            availW);
    }

    /// <summary>Thumbnail katalog dari in-memory cache (tanpa decode jumbo).</summary>
    private void EnsurePageThumbnails()
    {
        if (_pagedCatalog.Count == 0)
            return;

        // First pass: thumbnails already in the memory cache are applied at once, so they appear
        // without an async round trip.
        foreach (var item in _pagedCatalog)
        {
            if (!item.HasImage || item.HasThumbnail)
                continue;
            // The URL is taken from the view at ViewIndex, then from the first view, then from the
            // item's own ImageUrl.
            var slot = item.ViewIndex;
            var url = item.EffectiveViews.ElementAtOrDefault(slot)?.ImageUrl
                      ?? item.EffectiveViews.FirstOrDefault()?.ImageUrl
                      ?? item.ImageUrl;
            var cached = NativeImageLoader.TryGetMemoryCachedCatalogThumb(
                url,
                CatalogThumbWidth,
                CatalogThumbHeight);
            // The slot count is requested as slot + 1 (at least 1) before the thumbnail is stored
            // at that slot index.
            if (cached != null)
            {
                item.EnsureLoadedSlots(Math.Max(1, slot + 1));
                item.SetLoadedView(slot, cached);
            }
        }

        // When every image on the page has its thumbnail and no item has more than one view, no
        // async load is started.
        if (_pagedCatalog.All(i => !i.HasImage || i.HasThumbnail)
            && !_pagedCatalog.Any(i => i.HasImage && i.EffectiveViews.Count > 1))
            return;

        // Any earlier load is cancelled before a new one starts, so a load for a previous page
        // stops instead of running alongside.
        _thumbnailLoadCts?.Cancel();
        _thumbnailLoadCts?.Dispose();
        _thumbnailLoadCts = new CancellationTokenSource();
        // The async load gets a copy of the page list, so clearing _pagedCatalog later does not
        // change what it walks through. The returned task is not awaited.
        _ = LoadCatalogThumbnailsAsync(_pagedCatalog.ToList(), _thumbnailLoadCts.Token);
    }

    /// <summary>
    /// Shows or hides the pager and rebuilds its label, arrow buttons and page number buttons for
    /// the current page.
    /// </summary>
    private void UpdateCatalogPagerUi(int pageCount)
    {
        if (CatalogPagerControls == null || CatalogPageLabel == null)
            return;

        // The pager is hidden when there is only one page, the catalog is empty, or the view is
        // locked to a scan.
        if (pageCount <= 1 || _liveCatalog == null || _liveCatalog.Count == 0 || _catalogLockedToScan)
        {
            CatalogPagerControls.Visibility = Visibility.Collapsed;
            return;
        }

        CatalogPagerControls.Visibility = Visibility.Visible;
        CatalogPageLabel.Text =
            $"Halaman {(_catalogPageIndex + 1).ToString("N0", IdCulture)} / {pageCount.ToString("N0", IdCulture)}, {_liveCatalog.Count.ToString("N0", IdCulture)} produk";

        CatalogPrevBtn.IsEnabled = _catalogPageIndex > 0;
        CatalogNextBtn.IsEnabled = _catalogPageIndex < pageCount - 1;

        // The number buttons are created again on each call. The old ones are removed with Clear,
        // and each new button gets its own Click handler.
        CatalogPageNumbers.Children.Clear();
        var visible = BuildVisiblePageIndexes(pageCount, _catalogPageIndex);
        foreach (var p in visible)
        {
            if (p == -1)
            {
                CatalogPageNumbers.Children.Add(new TextBlock
                {
                    Text = "…",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                });
                continue;
            }

            // Tag holds the page index as an int, which OnCatalogPageNumber_Click reads back.
            var isCurrent = p == _catalogPageIndex;
            var btn = new Button
            {
                Content = (p + 1).ToString(IdCulture),
                Tag = p,
                Style = (Style)FindResource(isCurrent ? "PosPagerBtnActive" : "PosPagerBtn")
            };
            btn.Click += OnCatalogPageNumber_Click;
            CatalogPageNumbers.Children.Add(btn);
        }
    }

    /// <summary>
    /// Lists the page indexes to show, with -1 marking a gap drawn as an ellipsis. Up to 7 pages
    /// are all listed.
    /// </summary>
    private static List<int> BuildVisiblePageIndexes(int pageCount, int current)
    {
        if (pageCount <= 7)
            return Enumerable.Range(0, pageCount).ToList();

        // The list always holds the first page, the last page, the current page and its
        // neighbours. For example, 20 pages at current 9 give 0, -1, 8, 9, 10, -1, 19; at current
        // 0 they give 0, 1, -1, 19.
        var set = new HashSet<int> { 0, pageCount - 1, current };
        for (var i = current - 1; i <= current + 1; i++)
        {
            if (i >= 0 && i < pageCount)
                set.Add(i);
        }

        var sorted = set.OrderBy(x => x).ToList();
        var result = new List<int>();
        // Starting prev at -2 means no gap marker is placed before the first index.
        var prev = -2;
        foreach (var p in sorted)
        {
            if (prev >= 0 && p - prev > 1)
                result.Add(-1);
            result.Add(p);
            prev = p;
        }

        return result;
    }

    private void OnCatalogPrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_catalogPageIndex <= 0)
            return;
        _catalogPageIndex--;
        RefreshCatalogPage();
    }

    /// <summary>
    /// The page count is worked out with the same formula as RefreshCatalogPage, so the handler
    /// never moves past the last page.
    /// </summary>
    private void OnCatalogNextPage_Click(object sender, RoutedEventArgs e)
    {
        var pageSize = CatalogPageSize;
        var pageCount = _liveCatalog == null || pageSize <= 0
            ? 1
            : Math.Max(1, (int)Math.Ceiling(_liveCatalog.Count / (double)pageSize));
        if (_catalogPageIndex >= pageCount - 1)
            return;
        _catalogPageIndex++;
        RefreshCatalogPage();
    }

    private void OnCatalogPageNumber_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is an int page index are handled. Clicking the current page does
        // not refresh.
        if (sender is not Button { Tag: int page })
            return;
        if (page == _catalogPageIndex)
            return;
        _catalogPageIndex = page;
        RefreshCatalogPage();
    }

    /// <summary>
    /// Searches depth-first in child order, going through each child's whole subtree before its
    /// next sibling, and returns the first element of type T.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;
            var found = FindVisualChild<T>(child);
            if (found != null)
                return found;
        }

        return null;
    }

    private void OnTabProdukClick(object sender, RoutedEventArgs e)
    {
        // The early return applies only when the same type is already shown with favorites off;
        // otherwise the tab is restyled, categories are rebuilt and the catalog reloads from page
        // 0.
        if (_catalogType == "produk" && !_favoritesOnly)
            return;
        _catalogType = "produk";
        ApplyCatalogTabStyles();
        RefreshCategoryOptions();
        _catalogPageIndex = 0;
        LoadCatalogAsync(false);
    }

    private void OnTabJasaClick(object sender, RoutedEventArgs e)
    {
        if (_catalogType == "jasa" && !_favoritesOnly)
            return;
        _catalogType = "jasa";
        ApplyCatalogTabStyles();
        RefreshCategoryOptions();
        _catalogPageIndex = 0;
        LoadCatalogAsync(false);
    }

    /// <summary>
    /// Switches favorites-only on or off and reloads from page 0, keeping the current catalog type.
    /// </summary>
    private void OnTabFavoritesClick(object sender, RoutedEventArgs e)
    {
        _favoritesOnly = !_favoritesOnly;
        ApplyCatalogTabStyles();
        _catalogPageIndex = 0;
        LoadCatalogAsync(false);
    }

    private void ApplyCatalogTabStyles()
    {
        var brand = (Brush)FindResource("Brand500");
        var muted = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        // The type is treated as two-way: any value other than "produk" highlights the Jasa tab.
        var tabProdukActive = _catalogType == "produk";
        TabProduk.Background = tabProdukActive ? brand : Brushes.Transparent;
        TabProduk.Foreground = tabProdukActive ? Brushes.White : muted;
        TabJasa.Background = !tabProdukActive ? brand : Brushes.Transparent;
        TabJasa.Foreground = !tabProdukActive ? Brushes.White : muted;
        var favBg = new SolidColorBrush(Color.FromRgb(254, 243, 199));
        var favBorder = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        var favFg = new SolidColorBrush(Color.FromRgb(180, 83, 9));
        var favOff = Brushes.White;
        var favOffBorder = new SolidColorBrush(Color.FromRgb(229, 231, 235));
        var favOffFg = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        TabFavorites.Background = _favoritesOnly ? favBg : favOff;
        TabFavorites.BorderBrush = _favoritesOnly ? favBorder : favOffBorder;
        TabFavorites.Foreground = _favoritesOnly ? favFg : favOffFg;
        TabFavorites.Content = _favoritesOnly ? "★" : "☆";
        TabFavorites.ToolTip = _favoritesOnly
            ? "Tampilkan semua produk/jasa"
            : "Tampilkan favorit saya";

        CategoryLabel.Text = _catalogType == "produk" ? "KATEGORI" : "JENIS";
        SearchPlaceholder.Text = _favoritesOnly
            ? (_catalogType == "produk" ? "Cari favorit produk…" : "Cari favorit jasa…")
            : (_catalogType == "produk" ? "Cari produk / SKU..." : "Cari nama / SKU jasa…");
        UpdatePlaceholders();
    }

    /// <summary>
    /// Rebuilds the category picker for the current catalog type. With preserveSelection it keeps
    /// the user's current choice if that category still exists.
    /// </summary>
    private void RefreshCategoryOptions(bool preserveSelection = false)
    {
        if (_filters == null)
            return;
        // A preserving refresh is skipped while the category popup is open, so the list does not
        // change under the user's cursor.
        if (preserveSelection && CategoryPopup.IsOpen)
            return;

        List<PosCategoryFilter> all;
        if (_catalogType == "jasa")
        {
            // Jasa entries get consecutive ids after blank keys are filtered out, because Select
            // numbers the items left after Where. Id 0 is the "all" entry.
            all = new List<PosCategoryFilter>
            {
                new() { Id = 0, Name = "Semua jasa", JasaGroupKey = null }
            };
            all.AddRange(_filters.JasaGroups
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .Select((g, i) => new PosCategoryFilter
                {
                    Id = i + 1,
                    Name = g.Label,
                    JasaGroupKey = g.Key
                }));
        }
        else
        {
            // Product categories come from the filters as they are, with an "all" entry of id 0
            // placed first.
            var allProduk = new PosCategoryFilter { Id = 0, Name = "Semua produk" };
            var produkCat = _filters.ProdukCategories;
            all = new List<PosCategoryFilter>(1 + produkCat.Count) { allProduk };
            all.AddRange(produkCat);
        }

        // If a preserving refresh finds the same list, only the picker label is updated and the
        // search box is left as it is.
        if (preserveSelection && CategoryListsEqual(_categoryAllItems, all))
        {
            SyncCategoryPickerLabel();
            return;
        }

        // The previous choice is looked up in the new list. If it is not found, or the selection
        // is not being preserved, the first entry ("all") is selected.
        var previousCategory = preserveSelection ? _selectedCategory : null;
        _categoryAllItems = all;

        if (preserveSelection && previousCategory != null)
        {
            _selectedCategory = FindMatchingCategory(all, previousCategory)
                                ?? all.FirstOrDefault();
        }
        else
        {
            _selectedCategory = all.FirstOrDefault();
        }

        CategorySearchBox.Text = string.Empty;
        UpdateCategorySearchPlaceholder();
        ApplyCategoryListFilter(selectCurrent: true);
        SyncCategoryPickerLabel();
    }
}
