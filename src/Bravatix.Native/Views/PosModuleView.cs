/*
 * Sets up the cashier screen: it holds the state for the cart, catalog, payment, shipping,
 * scanner, QRIS and reorder flow, wires timers and lifecycle events in the constructor, sizes the
 * order panel against the catalog, and starts or cancels a "Pesan lagi" reorder. Most timers are
 * one-shot debounces: each tick handler stops its timer first, so the work runs once after a quiet
 * interval. Size changes go through AdaptOrderPanelWidth and then a 60 ms relayout debounce.
 * BeginPesanLagiAsync empties the current order, fetches reorder data from App.Api and fills the
 * _pesanLagi fields that IsPesanLagiMode reads; ClearPesanLagiState empties them again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Pdf;
using Velopack;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using System.Threading;
using System.Windows.Media;
using ZXing;
using ZXing.Common;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    /// <summary>
    /// Reorder mode is on only when a parent sale id greater than zero is stored; null or 0 both
    /// count as off.
    /// </summary>
    private bool IsPesanLagiMode => _pesanLagiParentSaleId is > 0;

    public bool CartPriceIsReadOnly => false;

    /// <summary>
    /// The tooltip text is chosen only by _isAdminCashier; the price field itself stays editable
    /// either way, since CartPriceIsReadOnly is always false.
    /// </summary>
    public string CartPriceToolTip
        => _isAdminCashier
            ? "Ubah harga satuan (Admin)"
            : "Ubah harga — tercatat/terpantau (kecuali kartu harga bebas di admin)";

    public Brush CartPriceBackground => Brushes.White;
    /// <summary>
    /// Starts true and can only be changed from inside this class.
    /// </summary>
    public bool CanEditCartPrice { get; private set; } = true;
    private Bravatix.Native.Models.PosFiltersResponse? _filters;
    private readonly ObservableCollection<Bravatix.Native.Models.PosCartLine> _cart = new();
    /// <summary>
    /// 250 ms quiet period before the catalog reloads; the tick handler stops the timer, so each
    /// start gives one LoadCatalogAsync call.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Same one-shot pattern for customer search, with a 300 ms wait.
    /// </summary>
    private readonly DispatcherTimer _customerDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private List<PosPaymentMethod> _basePaymentMethods = new();
    private string _catalogType = "produk";
    private string _fulfillmentMode = "pickup";

    /// <summary>Kelompok rate per kurir.</summary>
    private List<(string Key, string Display, List<PosShippingRate> Rates)> _shipCourierGroups = new();

    private bool _paidAmountTouched;
    private bool _formattingPaidAmount;
    private bool _rebuildingPayments;
    private int? _activeDraftId;
    private int? _linkedSaleId;
    private int? _linkedSpkId;

    /// <summary>Sale parent saat Pesan lagi (nota belanja baru).</summary>
    private int? _pesanLagiParentSaleId;
    private string? _pesanLagiApprovalToken;
    private string? _pesanLagiSourceInvoice;
    private string? _pesanLagiNextInvoice;
    private decimal? _notaLockTotal;
    private string? _notaLockInvoice;

    private bool _favoritesOnly;
    private decimal? _roundTargetTotal;

    /// <summary>Tarif ongkir terpilih (null = ambil di tempat).</summary>
    private Bravatix.Native.Models.PosShippingRate? _selectedShipRate;
    private int _shippingFee;
    private double? _shipLat;
    private double? _shipLng;
    private string? _activeShipCourierKey;
    private bool _suppressShipFeeManual;
    private string? _poMode;
    private bool _poCatalogArmed;
    /// <summary>
    /// Ordinal comparer makes the keys case-sensitive, so keys differing only in case are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, (decimal, decimal)> _poQtys = new(StringComparer.Ordinal);
    private PosCustomer? _selectedCustomer;
    private DateTime? _deadlineAt;
    private string? _appliedPromoCode;
    private string? _appliedPromoLabel;
    private decimal _appliedPromoDiscountAmount;
    private decimal? _appliedPromoPercent;
    private string? _vipDiscountKind;
    private decimal _vipDiscountValue;
    private decimal _manualDiscountAmount;
    private string? _manualDiscountGrant;
    private PosCartLine? _lineDiscountTarget;
    private bool _suppressCustomerSelection;
    private bool _suppressFilterChanged;
    private PosCategoryFilter? _selectedCategory;
    private List<PosCategoryFilter> _categoryAllItems = new();
    private bool _categoryPopupAnimating;
    private int _catalogLoadGeneration;
    private CancellationTokenSource? _thumbnailLoadCts;
    private readonly DispatcherTimer _layoutDebounce = new() { Interval = TimeSpan.FromMilliseconds(60) };
    /// <summary>
    /// -1 means no value has been recorded yet; the splitter drag handler sets _lastCatalogColumns
    /// and _lastCatalogUsedRows back to -1.
    /// </summary>
    private int _lastCatalogColumns = -1;
    private double _lastCardHeight = -1;
    private Point? _catalogSwipeStart;
    private bool _suppressCatalogCardClick;
    private bool _backgroundRefreshPaused;
    private bool _scanBusy;
    private bool _catalogBusy;
    private readonly StringBuilder _scanBuffer = new();
    /// <summary>
    /// 120 ms idle timer whose tick goes to OnScanIdleTick.
    /// </summary>
    private readonly DispatcherTimer _scanIdleTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer _catalogPoll = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _scannerStatusTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5.5) };
    private readonly ObservableCollection<Bravatix.Native.Views.PosNotifItem> _posNotifs = new();
    /// <summary>Katalog terkunci ke barang yg dipindai.</summary>
    private bool _catalogLockedToScan;

    /// <summary>
    /// MinValue makes any elapsed-time check against these fields huge, so for example the first
    /// scanner-status tick sees far more than 45 seconds since the last hardware check.
    /// </summary>
    private DateTime _lastScanCharUtc = DateTime.MinValue;
    private DateTime _lastSuccessfulScanUtc = DateTime.MinValue;
    private DateTime _lastScannerHardwareCheckUtc = DateTime.MinValue;
    private bool _scannerDeviceDetected;
    private string? _scannerDeviceName;
    private int _scannerDetectGeneration;
    private bool _isAdminCashier;
    private bool _committingCartPrice;
    private ObservableCollection<PosCatalogItem>? _liveCatalog;
    private readonly ObservableCollection<PosCatalogItem> _pagedCatalog = new();
    private int _layoutRetry;
    private int _catalogPageIndex;
    private int _lastCatalogPageSize = -1;
    private int _lastCatalogUsedRows = -1;
    private const int CatalogThumbWidth = 280;
    private const int CatalogThumbHeight = 360;

    /// <summary>Baris per halaman katalog.</summary>
    private const int CatalogRowsPerPage = 5;
    /// <summary>Jumlah kolom target owner: 0 = otomatis dari lebar, 2/4/6.
    /// Tersimpan di LocalPrefs.</summary>
    private int _preferredCatalogColumns;
    private bool _orderWidthManual;
    private bool _splitterDragging;

    private string? _activeQrisOrderId;
    private string? _activeQrisUrl;
    private bool _qrisPaid;
    private decimal _qrisAmount;
    private bool _qrisLoading;
    private readonly DispatcherTimer _qrisPollTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _qrisRefreshDebounce = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private Popup? _paymentPopup;

    /// <summary>
    /// One shared instance across the app, created lazily by WalkIn.
    /// </summary>
    private static PosModuleView? _walkIn;

    /// <summary>Instance "mulai kosong" untuk modul Kasir (walk-in, tanpa ID draft).</summary>
    public static PosModuleView WalkIn() => _walkIn ??= new PosModuleView();
    /// <summary>
    /// Clearing the field makes the next WalkIn call build a fresh view; code still holding the old
    /// instance keeps using it.
    /// </summary>
    public static void DiscardWalkIn() => _walkIn = null;

    /// <summary>
    /// Chains to the main constructor with no draft id, which is the walk-in case.
    /// </summary>
    public PosModuleView() : this(null)
    {
    }

    public PosModuleView(int? draftId = null)
    {
        // The draft id is stored before InitializeComponent, so it is already set while the XAML
        // is built.
        _activeDraftId = draftId;
        InitializeComponent();

        if (SuketPopup != null)
        {
            // Closing the Suket popup also turns off the Suket button's active state, so the two
            // cannot get out of step.
            SuketPopup.Closed += (_, _) => SetCartActionActive(SuketButton, false);
        }

        // Binding to the observable cart lets adds and removes show in the list without manual
        // refresh.
        CartList.ItemsSource = _cart;
        _layoutDebounce.Tick += (_, _) =>
        {
            // Stopping first makes the debounce fire once; without it RelayoutCatalogCards would
            // repeat every 60 ms.
            _layoutDebounce.Stop();
            RelayoutCatalogCards();
        };
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await LoadCatalogAsync(false);
        };
        _customerDebounce.Tick += async (_, _) =>
        {
            _customerDebounce.Stop();
            await SearchCustomersAsync();
        };
        _scanIdleTimer.Tick += OnScanIdleTick;
        // The catalog is polled every 30 seconds once this timer is started.
        _catalogPoll.Tick += async (_, _) => await PollCatalogAsync();
        _scannerStatusTimer.Tick += (_, _) =>
        {
            // While background refresh is paused, the 3-second status tick does nothing.
            if (_backgroundRefreshPaused)
            {
                return;
            }

            // Only a gap of at least 45 seconds since the last recorded hardware check asks for a
            // hardware recheck; other ticks refresh the UI without it.
            var checkHardware = (DateTime.UtcNow - _lastScannerHardwareCheckUtc).TotalSeconds >= 45;
            RefreshScannerStatusUi(checkHardware);
        };
        _toastTimer.Tick += (_, _) =>
        {
            // One-shot: the toast hides 5.5 seconds after the timer starts.
            _toastTimer.Stop();
            if (PosToast != null)
            {
                PosToast.Visibility = Visibility.Collapsed;
            }
        };
        _qrisPollTimer.Tick += async (_, _) => await RefreshQrisStatusAsync();
        _qrisRefreshDebounce.Tick += QrisDebounceTick;

        Loaded += OnLoadedAsync;
        IsVisibleChanged += OnPosVisibilityChanged;
        // Passing true subscribes to focus events even when a child control has already marked
        // them handled.
        AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPosKeyboardFocusChanged), true);
        AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPosKeyboardFocusChanged), true);
        // Unloading stops the catalog poll, scanner status, toast, QRIS and the layout and search
        // debounces, and resets the static AllowZeroStock flag, which is shared by every
        // PosCatalogItem rather than this view alone.
        Unloaded += (_, _) =>
        {
            _catalogPoll.Stop();
            _scannerStatusTimer.Stop();
            _toastTimer.Stop();
            _qrisPollTimer.Stop();
            _qrisRefreshDebounce.Stop();
            _layoutDebounce.Stop();
            _searchDebounce.Stop();
            PosCatalogItem.AllowZeroStock = false;
            _poCatalogArmed = false;
        };

        if (PosNotifList != null)
        {
            PosNotifList.ItemsSource = _posNotifs;
        }

        UpdatePlaceholders();
        RefreshScannerStatusUi(false);
        RefreshPosNotifBadge();
        // Any saved value other than 2, 4 or 6 becomes 0, meaning automatic columns; for example a
        // saved 3 turns into 0.
        _preferredCatalogColumns = NormalizeCatalogColumns(LocalPrefs.PosCatalogColumns);
        // A saved order panel width greater than zero switches the panel to manual width mode.
        _orderWidthManual = LocalPrefs.PosOrderPanelWidth is > 0;
        ApplyCatalogDensityButtonStyles();
    }

    private static int NormalizeCatalogColumns(int value)
        => value is 2 or 4 or 6 ? value : 0;

    /// <summary>
    /// Lets the host trigger the same resize path as a real size change, using the current root
    /// width.
    /// </summary>
    public void NotifyHostSizeChanged()
    {
        AdaptOrderPanelWidth(RootLayout.ActualWidth);
        ScheduleCatalogRelayout();
    }

    private void OnRootLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skips events in which neither dimension actually changed.
        if (!e.WidthChanged && !e.HeightChanged)
        {
            return;
        }

        AdaptOrderPanelWidth(RootLayout.ActualWidth);
        ScheduleCatalogRelayout();
    }

    private void OnCatalogScrollSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged || e.HeightChanged)
        {
            ScheduleCatalogRelayout();
        }
    }

    private void ScheduleCatalogRelayout()
    {
        // Stop then Start restarts the 60 ms interval, so a burst of size events ends in a single
        // relayout.
        _layoutDebounce.Stop();
        _layoutDebounce.Start();
    }

    /// <summary>
    /// Caps the order panel at 52% of the width, kept between 280 and 640, so the 260 minimum never
    /// exceeds the cap and Math.Clamp cannot get min above max. Example: width 1000 gives a cap of
    /// min(640, max(280, 520)) = 520 and the auto size 340; width 400 gives a cap of 280, so the
    /// preferred 300 is clamped to 280.
    /// </summary>
    private void AdaptOrderPanelWidth(double totalWidth)
    {
        // While the splitter is being dragged the user's width is left alone; widths under 100 are
        // ignored.
        if (_splitterDragging || totalWidth < 100)
        {
            return;
        }

        var maxOrderWidth = Math.Min(640, Math.Max(280, totalWidth * 0.52));
        // The catalog column is forced back to star sizing so it takes whatever the order column
        // leaves.
        if (!CatalogColumn.Width.IsStar)
        {
            CatalogColumn.Width = new GridLength(1, GridUnitType.Star);
        }

        if (_orderWidthManual)
        {
            // Manual mode uses the saved preference, else the current actual width; NaN or under
            // 100 falls back to the column's absolute Width, else 360.
            var saved = LocalPrefs.PosOrderPanelWidth ?? OrderColumn.ActualWidth;
            if (double.IsNaN(saved) || saved < 100)
            {
                saved = OrderColumn.Width.IsAbsolute ? OrderColumn.Width.Value : 360;
            }

            // Example: a saved 700 at total width 1400 has a cap of 640, so the panel becomes 640.
            var manualWidth = Math.Clamp(saved, 260, maxOrderWidth);
            OrderColumn.MinWidth = 260;
            OrderColumn.MaxWidth = maxOrderWidth;
            OrderColumn.Width = new GridLength(manualWidth);
            return;
        }

        double preferred;
        // Breakpoints give 300, 340, 380 or 400 pixels for widths under 900, under 1100, under
        // 1280, and above.
        if (totalWidth < 900)
        {
            preferred = 300;
        }
        else if (totalWidth < 1100)
        {
            preferred = 340;
        }
        else if (totalWidth < 1280)
        {
            preferred = 380;
        }
        else
        {
            preferred = 400;
        }

        OrderColumn.MinWidth = 260;
        OrderColumn.MaxWidth = maxOrderWidth;
        OrderColumn.Width = new GridLength(Math.Clamp(preferred, 260, maxOrderWidth));
    }

    private void OnOrderSplitterDragStarted(object sender, DragStartedEventArgs e)
    {
        // While this flag is set, AdaptOrderPanelWidth returns without touching the columns.
        _splitterDragging = true;
    }

    private void OnOrderSplitterDragDelta(object sender, DragDeltaEventArgs e)
    {
        // Forgetting the last column and row counts before scheduling means the relayout during a
        // drag does not reuse stale values.
        _lastCatalogColumns = -1;
        _lastCatalogUsedRows = -1;
        ScheduleCatalogRelayout();
    }

    /// <summary>
    /// Pesan lagi: siapkan kasir dari nota customer.
    /// </summary>
    public async System.Threading.Tasks.Task BeginPesanLagiAsync(int saleId, string? approvalToken = null)
    {
        // Non-positive sale ids are ignored without any prompt.
        if (saleId <= 0)
        {
            return;
        }

        var owner = Window.GetWindow(this);
        // Any cart line, draft, linked sale or running reorder counts as work in progress that
        // would be lost.
        var hasActiveOrder = _cart.Count > 0
            || _activeDraftId is > 0
            || _linkedSaleId is > 0
            || IsPesanLagiMode;
        // Asks only when something is active; any answer other than Yes aborts before anything is
        // cleared.
        if (hasActiveOrder
            && MessageBox.Show(
                owner,
                "Keranjang kasir masih berisi / draft / pesan lagi aktif.\n\nKosongkan dulu dan mulai Pesan lagi dari nota ini?",
                "Pesan lagi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The order, reorder state and customer are all cleared before the fetch, so a failed
        // request still leaves an empty cashier.
        ResetCurrentOrder();
        ClearPesanLagiState();
        OnClearCustomerClick(this, new RoutedEventArgs());
        try
        {
            var reorder = await App.Api.GetPosReorderCartAsync(saleId, approvalToken, default);
            // Uses the server's parent id when it is positive; otherwise falls back to the
            // requested saleId.
            _pesanLagiParentSaleId = reorder.ParentSaleId > 0 ? reorder.ParentSaleId : saleId;
            // A blank token is stored as null and other values are trimmed; the invoice numbers
            // follow the same rule.
            _pesanLagiApprovalToken = string.IsNullOrWhiteSpace(approvalToken) ? null : approvalToken.Trim();
            _pesanLagiSourceInvoice = string.IsNullOrWhiteSpace(reorder.SourceInvoiceNumber) ? null : reorder.SourceInvoiceNumber.Trim();
            _pesanLagiNextInvoice = string.IsNullOrWhiteSpace(reorder.NextInvoiceNumber) ? null : reorder.NextInvoiceNumber.Trim();

            // A customer id greater than zero selects a customer record, named "Pelanggan" when
            // the name is blank; with a name alone, only the nota name box is filled and shown.
            if (reorder.CustomerId is > 0)
            {
                var customer = new PosCustomer
                {
                    Id = reorder.CustomerId.Value,
                    Name = string.IsNullOrWhiteSpace(reorder.Customer) ? "Pelanggan" : reorder.Customer.Trim(),
                    Phone = reorder.CustomerPhone,
                };
                SelectCustomer(customer);
            }
            else if (!string.IsNullOrWhiteSpace(reorder.Customer) && NotaNameBox != null)
            {
                NotaNameBox.Text = reorder.Customer.Trim();
                NotaNamePanel.Visibility = Visibility.Visible;
            }

            RefreshDraftBanner();
            UpdateCartVisibility();
            FocusForScannerReady();
        }
        catch (Exception ex)
        {
            // On failure the reorder fields are cleared so IsPesanLagiMode turns off, and the
            // already-reset order stays empty.
            ClearPesanLagiState();
            RefreshDraftBanner();
            MessageBox.Show(owner, ex.Message, "Pesan lagi gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClearPesanLagiState()
    {
        _pesanLagiParentSaleId = null;
        _pesanLagiApprovalToken = null;
        _pesanLagiSourceInvoice = null;
        _pesanLagiNextInvoice = null;
        if (PesanLagiCancelButton != null)
        {
            PesanLagiCancelButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCancelPesanLagiClick(object sender, RoutedEventArgs e)
    {
        // Does nothing outside reorder mode.
        if (!IsPesanLagiMode)
        {
            return;
        }

        var owner = Window.GetWindow(this);
        // Confirms only when the cart has lines; an empty cart is cancelled without asking.
        if (_cart.Count > 0
            && MessageBox.Show(
                owner,
                "Batalkan pesan lagi dan kosongkan keranjang?",
                "Batalkan pesan lagi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The reorder fields are cleared before the reset, so the banner refresh afterwards sees
        // normal mode.
        ClearPesanLagiState();
        ResetCurrentOrder();
        RefreshDraftBanner();
        UpdateCartVisibility();
    }
}
