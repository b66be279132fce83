/*
 * Builds the stock-transfer admin screen and also serves as a hidden product picker for stock
 * opname. On Loaded, ReloadAsync fetches branches and transfer history from App.Api, keeps only
 * active branches, and rebuilds the body: a header, the transfer card (origin and destination
 * combos, swap button, picker button, draft list, notes, submit) and the history panel. The _draft
 * collection is shared state: the product picker fills it, the draft panel renders it, and
 * PickProductsForOpnameAsync reads it back as its result. Search typing is debounced by a timer
 * that resets paging to page 1 before reloading products. The picker relies on _fromBox and _toBox
 * being set beforehand, either by BuildTransferCard or directly by the opname entry point.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Svg.Skia;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using SkiaSharp;

namespace Bravatix.Native.Views;

public sealed partial class StockTransferAdminView : UserControl
{
    private const int CatalogThumbWidth = 220;
    private const int CatalogThumbHeight = 300;
    /// <summary>
    /// Nine cards per page across three picker columns gives a three-by-three grid.
    /// </summary>
    private const int PerPage = 9;
    private const int PickerColumns = 3;

    private int _imageLoadGen;
    private SemaphoreSlim? _thumbGate;
    private CancellationTokenSource? _thumbCts;

    /// <summary>
    /// Reuses the view as a picker without showing it and returns the picked draft lines. On a
    /// branch-load failure, or when no branch exists, it shows a warning and returns an empty
    /// array. Otherwise it opens the picker and maps whatever ended up in _draft.
    /// </summary>
    public static async Task<IReadOnlyList<OpnamePickLine>> PickProductsForOpnameAsync(Window owner)
    {
        // Zero size and collapsed: only the instance's fields and picker dialog are used, not its
        // own layout.
        var view = new StockTransferAdminView(embedded: true)
        {
            Width = 0,
            Height = 0,
            Visibility = Visibility.Collapsed,
        };
        view._opnamePickerMode = true;
        // Keeps the result limited to lines picked in this call.
        view._draft.Clear();

        try
        {
            // Unlike ReloadAsync, this branch list is not filtered by IsActive.
            view._branches = await App.Api.GetStockBranchesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Pilih produk", MessageBoxButton.OK, MessageBoxImage.Warning);
            return Array.Empty<OpnamePickLine>();
        }

        // Prefers the main branch and falls back to the first one. For example, with [A, B(main)]
        // this picks B, and with [A, C] and no main branch it picks A.
        var gudang = view._branches.FirstOrDefault(b => b.IsMain) ?? view._branches.FirstOrDefault();
        if (gudang == null)
        {
            MessageBox.Show(owner, "Belum ada gudang. Buat gudang di Stock Transfer dulu.", "Pilih produk", MessageBoxButton.OK, MessageBoxImage.Warning);
            return Array.Empty<OpnamePickLine>();
        }

        // Plain combos stand in for the ones BuildTransferCard would create, because the picker
        // reads the route from _fromBox and _toBox.
        view._fromBox = new ComboBox { ItemsSource = view._branches, DisplayMemberPath = "Name", SelectedItem = gudang };
        // Destination is the first non-main branch. When every branch is main, for example a
        // single warehouse, it falls back to the origin, so both ends can be the same branch.
        view._toBox = new ComboBox { ItemsSource = view._branches, DisplayMemberPath = "Name", SelectedItem = view._branches.FirstOrDefault(b => !b.IsMain) ?? gudang };

        await view.ShowProductPickerAsync();

        // Copies id, variant, name and quantity per draft line. An empty draft yields an empty
        // list.
        return view._draft
            .Select(d => new OpnamePickLine
            {
                ProductId = d.ProductId,
                ProductVariantId = d.ProductVariantId,
                Name = d.Name,
                Qty = d.Qty,
            })
            .ToList();
    }

    private readonly StackPanel _body = new();
    /// <summary>
    /// Cart of lines chosen in the picker. ReloadAsync does not clear it, so a draft survives a
    /// reload and is redrawn by RefreshDraftPanel.
    /// </summary>
    private readonly ObservableCollection<DraftLine> _draft = new();
    private List<StockBranchDto> _branches = new();
    private List<StockTransferDto> _history = new();
    private ComboBox? _fromBox;
    private ComboBox? _toBox;
    private TextBox? _notesBox;
    private StackPanel? _draftPanel;
    private StackPanel? _historyPanel;
    private StackPanel? _historyCards;
    private TextBlock? _draftSummary;
    private ComboBox? _historyFilter;

    private UniformGrid? _productGrid;
    private ScrollViewer? _pickerScroll;
    private TextBox? _searchBox;
    private TextBlock? _searchPlaceholder;
    private TextBlock? _gridStatus;

    private TextBlock? _categoryLabel;
    private TextBlock? _categoryPickerText;
    private TextBox? _categorySearchBox;
    private TextBlock? _categorySearchPlaceholder;
    private ListBox? _categoryList;
    private TextBlock? _categoryEmptyHint;
    private Popup? _categoryPopup;
    private Border? _categoryPickerBtn;
    private List<PosCategoryFilter> _categoryAllItems = new();
    private List<PosCategoryFilter> _produkCategories = new();
    private List<PosJasaGroupFilter> _jasaGroups = new();
    private PosCategoryFilter? _selectedCategory;

    private Button? _prevPageBtn;
    private Button? _nextPageBtn;
    private StackPanel? _pageNumbers;
    private TextBlock? _pageLabel;
    /// <summary>
    /// One-based page index. _lastPage bounds it for the pager buttons.
    /// </summary>
    private int _page = 1;
    private int _lastPage = 1;

    private StackPanel? _pickerCartList;
    private TextBlock? _pickerCartSummary;

    private Window? _pickerWindow;
    private Button? _tabProdukBtn;
    private Button? _tabJasaBtn;
    private StockTransferProductCard? _picked;
    private string _pickerKind = "produk";
    private bool _loadingProducts;
    private bool _inStockOnly = false;
    private bool _suppressCategoryChange;
    private int? _categoryId;
    private string? _jasaGroup;
    /// <summary>
    /// Set only by PickProductsForOpnameAsync.
    /// </summary>
    private bool _opnamePickerMode;

    /// <summary>
    /// Delays product reloads until typing pauses for 320 ms.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(320),
    };

    private readonly bool _embedded;

    public StockTransferAdminView(bool embedded = false)
    {
        _embedded = embedded;
        Background = UiTheme.PageBg;
        FontFamily = UiTheme.Font;

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = embedded ? new Thickness(0, 0, 20, 0) : new Thickness(24),
            Content = _body,
        };
        Content = scroll;

        _searchDebounce.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per pause rather than repeating every 320
            // ms.
            _searchDebounce.Stop();
            // A new search starts from page 1, so a page number from the previous query is never
            // carried over.
            _page = 1;
            await LoadProductsAsync();
        };

        Loaded += async (_, _) => await ReloadAsync();
        // Stops the timer so a pending search does not reload products after the view leaves the
        // tree.
        Unloaded += (_, _) => _searchDebounce.Stop();
    }

    /// <summary>
    /// Rebuilds the whole body from scratch on each call. If the fetch fails, the header stays and
    /// the error text is shown below it instead of the card and history.
    /// </summary>
    private async Task ReloadAsync()
    {
        _body.Children.Clear();
        // Drops any card selection left over from the previous build.
        _picked = null;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var branchBtn = SoftButton("Kelola gudang");
        branchBtn.Height = 36;
        branchBtn.MinWidth = 120;
        branchBtn.Padding = new Thickness(14, 0, 14, 0);
        branchBtn.HorizontalAlignment = HorizontalAlignment.Left;
        branchBtn.Click += async (_, _) =>
        {
            await ShowBranchManagerAsync();
            // Reloads after the manager closes so new, renamed or deactivated branches appear in
            // the combos.
            await ReloadAsync();
        };
        DockPanel.SetDock(branchBtn, Dock.Left);
        header.Children.Add(branchBtn);
        // Embedded hosts supply their own title, so only the standalone view shows one.
        if (!_embedded)
        {
            header.Children.Add(new TextBlock
            {
                Text = "Transfer stok",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            });
        }
        _body.Children.Add(header);

        try
        {
            // Null requests the unfiltered bundle of branches plus transfer history.
            var bundle = await App.Api.GetStockTransfersAsync(null);
            // Inactive branches are removed here, so they can't be chosen as origin or
            // destination.
            _branches = bundle.Branches.Where(b => b.IsActive).ToList();
            _history = bundle.Items;

            // The card must be built before RefreshDraftPanel, which draws into _draftPanel and
            // _draftSummary created inside it.
            _body.Children.Add(BuildTransferCard());

            _historyPanel = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
            _body.Children.Add(_historyPanel);
            RenderHistory();
            RefreshDraftPanel();
        }
        catch (Exception ex)
        {
            _body.Children.Add(new TextBlock
            {
                Text = ex.Message,
                Foreground = UiTheme.Danger,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            });
        }
    }

    /// <summary>
    /// Lays out the route row (origin, swap, destination in a star/96px/star grid), then the picker
    /// button, draft list, notes and submit button inside a bordered card.
    /// </summary>
    private UIElement BuildTransferCard()
    {
        var stack = new StackPanel();

        var routeGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        routeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        routeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        routeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var fromField = BranchField("Dari (asal)", out var fromBox);
        fromField.Margin = new Thickness(0, 0, 12, 0);
        var toField = BranchField("Ke (tujuan)", out var toBox);
        toField.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(fromField, 0);
        Grid.SetColumn(toField, 2);
        routeGrid.Children.Add(fromField);
        routeGrid.Children.Add(toField);

        // Stored so SwapBranches, the picker and SubmitAsync read the current route from these
        // combos.
        _fromBox = fromBox;
        _toBox = toBox;
        var accent = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        var hover = new SolidColorBrush(Color.FromRgb(219, 234, 254));
        var swapBtn = new Button
        {
            Content = "⇄",
            Width = 44,
            Height = 44,
            FontSize = 18,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 0),
            Background = accent,
            Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
            BorderThickness = new Thickness(1),
            ToolTip = "Tukar asal ↔ tujuan",
            Template = SharpButtonTemplate(accent, hover),
        };
        swapBtn.Click += (_, _) => SwapBranches();
        Grid.SetColumn(swapBtn, 1);
        routeGrid.Children.Add(swapBtn);
        stack.Children.Add(routeGrid);

        // Origin defaults to the main branch, or the first branch if none is main. Destination
        // defaults to the first non-main branch and stays unselected when there is none.
        var main = _branches.FirstOrDefault(b => b.IsMain) ?? _branches.FirstOrDefault();
        var opsi = _branches.FirstOrDefault(b => !b.IsMain);
        if (main != null)
        {
            fromBox.SelectedItem = main;
        }

        if (opsi != null)
        {
            toBox.SelectedItem = opsi;
        }

        var pickBtn = PrimaryButton("Pilih Produk/Jasa", Color.FromRgb(29, 78, 216), enabled: true);
        pickBtn.Height = 40;
        pickBtn.MinWidth = 180;
        pickBtn.Margin = new Thickness(0, 16, 0, 12);
        pickBtn.HorizontalAlignment = HorizontalAlignment.Left;
        pickBtn.Click += async (_, _) => await ShowProductPickerAsync();
        stack.Children.Add(pickBtn);

        stack.Children.Add(Label("Daftar transfer"));

        _draftSummary = new TextBlock
        {
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 0, 0, 4),
        };
        stack.Children.Add(_draftSummary);

        _draftPanel = new StackPanel();
        stack.Children.Add(_draftPanel);

        stack.Children.Add(Label("Catatan (opsional)"));
        _notesBox = new TextBox
        {
            Width = 360,
            Height = 56,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Padding = new Thickness(10, 8, 10, 8),
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        stack.Children.Add(_notesBox);

        var submit = PrimaryButton("Proses transfer", Color.FromRgb(15, 118, 110), enabled: true);
        submit.Height = 42;
        submit.MinWidth = 200;
        submit.Margin = new Thickness(0, 16, 0, 0);
        submit.HorizontalAlignment = HorizontalAlignment.Right;
        // The button is passed along with the click, so SubmitAsync gets the control that started
        // it.
        submit.Click += async (_, _) => await SubmitAsync(submit);
        stack.Children.Add(submit);

        return new Border
        {
            Background = UiTheme.Surface,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 12, 0, 0),
            Child = stack,
        };
    }

    /// <summary>
    /// Creates a labelled branch combo bound to the current _branches list. Because ReloadAsync
    /// replaces that list and rebuilds the card, each rebuild binds new combos to the fresh list.
    /// </summary>
    private StackPanel BranchField(string label, out ComboBox box)
    {
        box = MakeSharpCombo();
        box.ItemsSource = _branches;
        box.DisplayMemberPath = nameof(StockBranchDto.Name);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            Margin = new Thickness(0, 0, 0, 6),
        });
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>
    /// Local values set in the initializer take precedence over the setters of the optional
    /// app-level SharpComboBox style, so that style can only add to them, for example through its
    /// template.
    /// </summary>
    private static ComboBox MakeSharpCombo()
    {
        var box = new ComboBox
        {
            Height = 44,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Foreground = UiTheme.TextPrimary,
        };
        // If the resource is missing, the combo keeps the default look with these local
        // properties.
        if (Application.Current?.TryFindResource("SharpComboBox") is Style style)
        {
            box.Style = style;
        }
        return box;
    }

    /// <summary>
    /// Exchanges the selections and does nothing before the combos exist. If one side is
    /// unselected, the other side becomes unselected after the swap.
    /// </summary>
    private void SwapBranches()
    {
        if (_fromBox == null || _toBox == null) return;
        var tmp = _fromBox.SelectedItem;
        _fromBox.SelectedItem = _toBox.SelectedItem;
        _toBox.SelectedItem = tmp;
    }
}
