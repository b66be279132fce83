/*
 * Builds and runs a modal picker window for choosing stock-transfer items from the selected source
 * branch. The window combines kind tabs, a category picker, a search box, a paged card grid and a
 * cart panel. ShowProductPickerAsync resets the per-picker state, builds the layout and wires the
 * search and pager controls to LoadProductsAsync. It then loads the filters and the first page,
 * and blocks in ShowDialog until the window closes. LoadProductsAsync queries the API with the
 * current page, kind, search text and filter fields, and hands the result to RenderProductGrid and
 * UpdatePickerPagerUi. RelayoutPickerGrid sizes the grid to the scroll viewport, and the Closed
 * handler nulls the shared control fields so the loader and layout methods stop touching the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using WpfHA = System.Windows.HorizontalAlignment;
using WpfVA = System.Windows.VerticalAlignment;

namespace Bravatix.Native.Views;

public sealed partial class StockTransferAdminView : UserControl
{
    private async Task ShowProductPickerAsync()
    {
        // The picker browses stock of the source branch, so without a selected "Dari" branch no
        // window is built at all.
        var fromB = _fromBox?.SelectedItem as StockBranchDto;
        if (fromB == null)
        {
            MessageBox.Show("Pilih gudang asal (Dari) terlebih dahulu.", "Transfer stok");
            return;
        }
        // Window.GetWindow returns null when this control is not hosted in a window, in which case
        // the picker simply has no owner.
        var owner = Window.GetWindow(this);
        var work = SystemParameters.WorkArea;
        var win = new Window
        {
            Title = _opnamePickerMode ? $"Pilih produk opname, {fromB.Name}" : $"Pilih item, {fromB.Name}",
            WindowStyle = WindowStyle.SingleBorderWindow,
            ResizeMode = ResizeMode.CanResize,
            ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = UiTheme.PageBg,
            FontFamily = UiTheme.Font,
            MinWidth = 560,
            MinHeight = 460,
            Width = Math.Min(1100, work.Width * 0.8),
            Height = Math.Min(760, work.Height * 0.9),
        };
        // The window opens maximized, so the Width and Height computed from the work area only
        // take effect as the restored size.
        win.WindowState = WindowState.Maximized;
        // --- State pencarian/paginasi per pemanggilan picker ---
        _page = 1;
        _picked = null;
        _pickerKind = "produk";
        _categoryId = null;
        _jasaGroup = null;
        _inStockOnly = false;
        // The image generation counter is bumped here and again on every render, giving each batch
        // of cards its own generation number.
        _imageLoadGen++;
        // Any earlier token source is cancelled and disposed before being replaced, and a fresh
        // semaphore with three free slots is created for this picker session.
        _thumbCts?.Cancel(); _thumbCts?.Dispose(); _thumbCts = new CancellationTokenSource();
        _thumbGate?.Dispose(); _thumbGate = new SemaphoreSlim(3);
        _productGrid = new UniformGrid
        {
            Columns = 3,
            HorizontalAlignment = WpfHA.Stretch,
            VerticalAlignment = WpfVA.Top,
        };
        _gridStatus = new TextBlock { FontSize = 12, Foreground = UiTheme.TextMuted, VerticalAlignment = WpfVA.Center };
        _searchBox = new TextBox
        {
            Height = 38,
            FontSize = 13,
            VerticalContentAlignment = WpfVA.Center,
            Padding = new Thickness(12, 0, 12, 0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        _searchPlaceholder = new TextBlock
        {
            Text = "Cari produk / SKU...",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = WpfVA.Center,
            Margin = new Thickness(12, 0, 0, 0),
            IsHitTestVisible = false,
        };
        // Enter bypasses the debounce: the pending timer is stopped, paging restarts at page 1 and
        // the load runs immediately.
        _searchBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _searchDebounce.Stop();
                _page = 1;
                await LoadProductsAsync();
                e.Handled = true;
            }
        };
        // Every edit toggles the placeholder and restarts the debounce timer, so a pause in
        // typing, not each keystroke, is what triggers a reload.
        _searchBox.TextChanged += (_, _) =>
        {
            if (_searchPlaceholder != null)
                _searchPlaceholder.Visibility =
                    string.IsNullOrEmpty(_searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            _searchDebounce.Stop();
            _searchDebounce.Start();
        };
        var cariBtn = PrimaryButton("Cari", Color.FromRgb(14, 165, 233), true);
        cariBtn.Height = 38;
        cariBtn.MinWidth = 78;
        cariBtn.Margin = new Thickness(8, 0, 0, 0);
        // The Cari button behaves exactly like pressing Enter.
        cariBtn.Click += async (_, _) => { _searchDebounce.Stop(); _page = 1; await LoadProductsAsync(); };

        var kindTabsBorder = BuildPickerKindTabs();
        var categoryPicker = BuildCategoryPicker();

        var searchFieldHost = new Grid();
        searchFieldHost.Children.Add(_searchBox);
        searchFieldHost.Children.Add(_searchPlaceholder);

        var searchFrame = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Height = 38,
            Child = searchFieldHost,
        };

        // The tabs, the category picker and the button size to their content, while the star
        // column gives the search field all remaining width.
        var filtersRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        filtersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filtersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filtersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filtersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        kindTabsBorder.Margin = new Thickness(0, 0, 10, 0);
        categoryPicker.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(kindTabsBorder, 0);
        Grid.SetColumn(categoryPicker, 1);
        Grid.SetColumn(searchFrame, 2);
        Grid.SetColumn(cariBtn, 3);

        filtersRow.Children.Add(kindTabsBorder);
        filtersRow.Children.Add(categoryPicker);
        filtersRow.Children.Add(searchFrame);
        filtersRow.Children.Add(cariBtn);

        var statusRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        statusRow.Children.Add(_gridStatus);

        _pickerScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            Padding = new Thickness(10, 8, 10, 8),
            Content = _productGrid,
        };
        // Resizing the viewport recomputes the grid's columns and cell height.
        _pickerScroll.SizeChanged += (_, _) => RelayoutPickerGrid();

        var scrollFrame = new Border
        {
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            Child = _pickerScroll,
        };
        SyncPickerKindUi();

        _pageLabel = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            VerticalAlignment = WpfVA.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Text = "Halaman 1",
        };
        _prevPageBtn = MakePagerBtn("‹");
        _prevPageBtn.ToolTip = "Halaman sebelumnya";
        // The previous-page button does nothing on page 1.
        _prevPageBtn.Click += async (_, _) =>
        {
            if (_page > 1) { _page--; await LoadProductsAsync(); }
        };
        _nextPageBtn = MakePagerBtn("›");
        _nextPageBtn.ToolTip = "Halaman berikutnya";
        _nextPageBtn.Margin = new Thickness(0);
        _nextPageBtn.Click += async (_, _) =>
        {
            // _lastPage comes from the last API response, so paging forward stops at the server's
            // last page.
            if (_page < _lastPage) { _page++; await LoadProductsAsync(); }
        };
        _pageNumbers = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        var pagerInner = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = WpfVA.Center,
            HorizontalAlignment = WpfHA.Right,
            Children = { _pageLabel, _prevPageBtn, _pageNumbers, _nextPageBtn },
        };
        var pagerFrame = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            Child = pagerInner,
        };
        // The pager is docked to the bottom and added first, so the scroll frame, as the last
        // child, fills whatever height remains.
        var rightStack = new DockPanel();
        DockPanel.SetDock(pagerFrame, Dock.Bottom);
        rightStack.Children.Add(pagerFrame);
        rightStack.Children.Add(scrollFrame);

        var cartPanel = BuildPickerCartPanel(win);
        var dualColumns = new Grid();
        dualColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The cart column starts at 320 and is narrowed to 250 when the window is under 900 wide.
        var cartCol = new ColumnDefinition { Width = new GridLength(320) };
        dualColumns.ColumnDefinitions.Add(cartCol);
        rightStack.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(rightStack, 0);
        Grid.SetColumn(cartPanel, 1);
        dualColumns.Children.Add(rightStack);
        dualColumns.Children.Add(cartPanel);

        // The filter and status rows are docked on top, and the two-column area fills the rest.
        var root = new DockPanel { Margin = new Thickness(14) };
        var topStack = new StackPanel { Children = { filtersRow, statusRow } };
        DockPanel.SetDock(topStack, Dock.Top);
        root.Children.Add(topStack);
        root.Children.Add(dualColumns);

        win.Content = root;
        // _pickerWindow is set before the cart panel is refreshed, and it is cleared again on
        // close.
        _pickerWindow = win;
        RefreshPickerCartPanel();
        // The Closed handler stops the debounce, cancels thumbnail work and drops every control
        // reference. After that, LoadProductsAsync and RelayoutPickerGrid return early because
        // _productGrid is null.
        win.Closed += (_, _) =>
        {
            _searchDebounce.Stop();
            _thumbCts?.Cancel(); _thumbCts?.Dispose(); _thumbCts = null;
            _thumbGate?.Dispose(); _thumbGate = null;
            _productGrid = null;
            _pickerScroll = null;
            _searchBox = null; _searchPlaceholder = null; _gridStatus = null;
            _categoryLabel = null;
            _categoryPickerText = null;
            _categorySearchBox = null;
            _categorySearchPlaceholder = null;
            _categoryList = null;
            _categoryEmptyHint = null;
            _categoryPopup = null;
            _categoryPickerBtn = null;
            _categoryAllItems = [];
            _selectedCategory = null;
            _prevPageBtn = null; _nextPageBtn = null; _pageNumbers = null; _pageLabel = null;
            _pickerCartList = null; _pickerCartSummary = null;
            _pickerWindow = null;
            _tabProdukBtn = null;
            _tabJasaBtn = null;
            _picked = null;
        };
        // Before layout, the viewport sizes are zero and RelayoutPickerGrid bails out below 120,
        // so these events rerun it once real sizes exist.
        win.ContentRendered += (_, _) => RelayoutPickerGrid();
        win.Loaded += (_, _) => RelayoutPickerGrid();
        win.SizeChanged += (_, _) =>
        {
            cartCol.Width = new GridLength(win.ActualWidth < 900 ? 250 : 320);
            RelayoutPickerGrid();
        };
        // Filters must be loaded before the category options are built, and the first page is
        // loaded before ShowDialog blocks. The draft panel is refreshed only after the dialog
        // closes.
        await LoadPickerFiltersAsync();
        RefreshCategoryOptions();
        await LoadProductsAsync();
        win.ShowDialog();
        RefreshDraftPanel();
    }

    private async Task LoadPickerFiltersAsync()
    {
        try
        {
            // A failed filter request leaves both lists empty instead of aborting, so the picker
            // still opens.
            var filters = await App.Api.GetStockTransferFiltersAsync();
            _produkCategories = filters.ProdukCategories ?? [];
            _jasaGroups = filters.JasaGroups ?? [];
        }
        catch
        {
            _produkCategories = [];
            _jasaGroups = [];
        }
    }

    private async Task LoadProductsAsync()
    {
        // A load that starts while another is in flight is dropped, not queued. Loads are also
        // skipped after close, when _productGrid is null, or when no source branch is selected.
        if (_productGrid == null || _fromBox?.SelectedItem is not StockBranchDto fromB || _loadingProducts)
            return;
        _loadingProducts = true;
        if (_gridStatus != null)
        {
            _gridStatus.Text = "Memuat…";
            _gridStatus.Foreground = UiTheme.TextMuted;
            _gridStatus.Visibility = Visibility.Visible;
        }
        try
        {
            var search = (_searchBox?.Text ?? "").Trim();
            // Any kind other than "jasa" is treated as "produk".
            var kind = _pickerKind == "jasa" ? "jasa" : "produk";
            // The in-stock filter applies only to products.
            var inStock = kind == "produk" && _inStockOnly;
            // Pages hold 9 cards. Blank search is sent as null, the category goes only with
            // products and the service group only with services.
            var res = await App.Api.BrowseStockTransferProductsAsync(
                fromB.Id, string.IsNullOrEmpty(search) ? null : search, _page, 9, inStock, kind,
                kind == "produk" ? _categoryId : null, kind == "jasa" ? _jasaGroup : null);
            // The page number echoed by the server replaces the local one. _lastPage is forced to
            // at least 1, so the label never shows zero pages.
            _page = res.Page;
            _lastPage = Math.Max(1, res.LastPage);
            RenderProductGrid(res.Items);
            if (_gridStatus != null)
            {
                if (res.Items.Count == 0)
                {
                    _gridStatus.Text = kind == "jasa" ? "Tidak ada jasa." : "Tidak ada produk.";
                    _gridStatus.Foreground = UiTheme.TextMuted;
                    _gridStatus.Visibility = Visibility.Visible;
                }
                else
                {
                    _gridStatus.Text = "";
                    _gridStatus.Visibility = Visibility.Collapsed;
                }
            }
            UpdatePickerPagerUi(res.Total, kind == "jasa" ? "jasa" : "produk");
        }
        catch (Exception ex)
        {
            if (_gridStatus != null)
            {
                _gridStatus.Text = ex.Message;
                _gridStatus.Foreground = UiTheme.Danger;
                _gridStatus.Visibility = Visibility.Visible;
            }
        }
        finally { _loadingProducts = false; }
    }

    private void UpdatePickerPagerUi(int total, string kindLabel)
    {
        // With page 2 of 5 and 45 items, the label reads "Halaman 2 / 5, 45 produk", formatted
        // with N0 in IdCulture.
        if (_pageLabel != null)
            _pageLabel.Text = $"Halaman {_page.ToString("N0", IdCulture)} / {_lastPage.ToString("N0", IdCulture)}, {total.ToString("N0", IdCulture)} {kindLabel}";
        if (_prevPageBtn != null)
            _prevPageBtn.IsEnabled = _page > 1;
        if (_nextPageBtn != null)
            _nextPageBtn.IsEnabled = _page < _lastPage;

        if (_pageNumbers == null)
            return;

        _pageNumbers.Children.Clear();
        // Indexes are zero-based, and a negative entry marks a gap that is drawn as an ellipsis
        // instead of a button.
        foreach (var idx in BuildVisiblePageIndexes(_lastPage, _page - 1))
        {
            if (idx < 0)
            {
                _pageNumbers.Children.Add(new TextBlock
                {
                    Text = "…",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    VerticalAlignment = WpfVA.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                });
                continue;
            }
            var isActive = idx == _page - 1;
            var pageBtn = MakePagerBtn((idx + 1).ToString(IdCulture), isActive);
            // Each button captures its own one-based target. Clicking the current page is ignored
            // so it does not trigger a reload.
            var target = idx + 1;
            pageBtn.Click += async (_, _) =>
            {
                if (_page == target) return;
                _page = target;
                await LoadProductsAsync();
            };
            _pageNumbers.Children.Add(pageBtn);
        }
    }

    /// <summary>
    /// Returns nothing for one page and every index for up to seven pages. Otherwise it keeps the
    /// first and last pages and the current page with its neighbours, inserting -1 wherever indexes
    /// skip. For example, 20 pages at index 9 give 0, -1, 8, 9, 10, -1, 19, and index 0 gives 0, 1,
    /// -1, 19.
    /// </summary>
    private static List<int> BuildVisiblePageIndexes(int pageCount, int currentZeroBased)
    {
        if (pageCount <= 1) return [];
        if (pageCount <= 7) return Enumerable.Range(0, pageCount).ToList();

        var set = new HashSet<int> { 0, pageCount - 1, currentZeroBased };
        for (var d = currentZeroBased - 1; d <= currentZeroBased + 1; d++)
        {
            if (d >= 0 && d < pageCount) set.Add(d);
        }

        var ordered = set.OrderBy(x => x).ToList();
        var result = new List<int>();
        // Starting prev at -2 keeps the first kept index from ever being preceded by a gap marker.
        var prev = -2;
        foreach (var idx in ordered)
        {
            if (prev >= 0 && idx - prev > 1) result.Add(-1);
            result.Add(idx);
            prev = idx;
        }
        return result;
    }

    /// <summary>
    /// The active page is filled blue with white text, and the arrow glyphs get a larger font than
    /// the page numbers.
    /// </summary>
    private static Button MakePagerBtn(string content, bool active = false) => new()
    {
        Content = content,
        MinWidth = 34,
        Height = 34,
        Margin = new Thickness(0, 0, 6, 0),
        Padding = new Thickness(8, 0, 8, 0),
        FontSize = content == "‹" || content == "›" ? 16 : 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(active ? Color.FromRgb(255, 255, 255) : Color.FromRgb(51, 65, 85)),
        Background = new SolidColorBrush(active ? Color.FromRgb(2, 132, 199) : Colors.White),
        BorderBrush = new SolidColorBrush(active ? Color.FromRgb(2, 132, 199) : Color.FromRgb(226, 232, 240)),
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand,
        Template = SharpButtonTemplate(
            new SolidColorBrush(active ? Color.FromRgb(2, 132, 199) : Colors.White),
            new SolidColorBrush(active ? Color.FromRgb(3, 105, 161) : Color.FromRgb(240, 249, 255))),
    };

    private void RenderProductGrid(IReadOnlyList<StockTransferProductCard> items)
    {
        if (_productGrid == null) return;
        _imageLoadGen++;
        _productGrid.Children.Clear();
        // The previous selection is cleared because the cards it referred to are being replaced.
        _picked = null;
        if (items.Count == 0)
        {
            // The empty message takes a single 1×1 cell. RelayoutPickerGrid counts only Border
            // children, so it sees zero cards and leaves this layout untouched.
            _productGrid.Columns = 1;
            _productGrid.Rows = 1;
            _productGrid.Children.Add(new TextBlock
            {
                Text = "Kosong — coba hapus filter atau ganti kata kunci.",
                Foreground = UiTheme.TextMuted,
                FontSize = 14,
                Margin = new Thickness(16),
                HorizontalAlignment = WpfHA.Left,
                VerticalAlignment = WpfVA.Top,
            });
            return;
        }

        foreach (var p in items)
            _productGrid.Children.Add(BuildProductCard(p));

        // Layout runs now and again at Loaded and Render dispatcher priority, so the sizing is
        // redone once the new cards have been measured.
        RelayoutPickerGrid();
        Dispatcher.BeginInvoke(new Action(RelayoutPickerGrid), System.Windows.Threading.DispatcherPriority.Loaded);
        Dispatcher.BeginInvoke(new Action(RelayoutPickerGrid), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>Layout produk memenuhi area scroll: N kolom × baris cukup agar (biasanya) tanpa footer scroll.</summary>
    private void RelayoutPickerGrid()
    {
        if (_productGrid == null || _pickerScroll == null) return;

        // ViewportWidth and ViewportHeight can be zero or unset before the first layout pass, so
        // the padded ActualWidth and ActualHeight are used as a fallback.
        var vpW = _pickerScroll.ViewportWidth;
        var vpH = _pickerScroll.ViewportHeight;
        if (vpW < 80 || double.IsNaN(vpW) || double.IsInfinity(vpW))
            vpW = _pickerScroll.ActualWidth - _pickerScroll.Padding.Left - _pickerScroll.Padding.Right;
        if (vpH < 80 || double.IsNaN(vpH) || double.IsInfinity(vpH))
            vpH = _pickerScroll.ActualHeight - _pickerScroll.Padding.Top - _pickerScroll.Padding.Bottom;
        // Until the viewport is at least 120 in both directions, the grid keeps its previous
        // layout.
        if (vpW < 120 || vpH < 120) return;

        var n = _productGrid.Children.OfType<Border>().Count();
        if (n == 0) return;

        // For example, nine cards in a viewport 900 wide and 700 high give 3 columns and 3 rows.
        // The cell height becomes max(280, 696 / 3) = 280, so the grid is 840 high and scrolls.
        var cols = vpW >= 820 ? 3 : vpW >= 500 ? 2 : 1;
        var rows = Math.Max(1, (int)Math.Ceiling(n / (double)cols));

        // The divisor is capped at three rows, so more rows keep the three-row cell height and the
        // grid grows taller.
        var safeCell = Math.Max(280, (vpH - 4) / Math.Min(rows, 3));
        // A single row fills the viewport height, clamped to 300–560. For example, two cards at
        // height 700 get 560.
        if (rows == 1)
            safeCell = Math.Clamp(vpH - 8, 300, 560);

        // With fewer than three columns the cell height is held between 300 and 380, so the
        // two-card example above ends at 380.
        if (cols < 3) safeCell = Math.Max(300, Math.Min(safeCell, 380));

        _productGrid.Columns = cols;
        _productGrid.Rows = rows;
        // The width is kept 2 below the viewport and pinned with MaxWidth, so the grid cannot push
        // past the disabled horizontal scrollbar.
        _productGrid.Width = Math.Max(120, vpW - 2);
        _productGrid.Height = safeCell * rows;
        _productGrid.MaxWidth = _productGrid.Width;
        _productGrid.MaxHeight = _productGrid.Height;
        _productGrid.HorizontalAlignment = WpfHA.Stretch;
        _productGrid.VerticalAlignment = WpfVA.Top;
    }
}
