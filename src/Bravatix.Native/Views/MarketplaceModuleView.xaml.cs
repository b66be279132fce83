/*
 * Runs a WPF order screen for one marketplace channel. The filter state lives in fields: channel,
 * status tab, sub-queue, date, sort, delivery, search and page. Each filter handler resets the
 * page and calls LoadAsync, which fetches one page from App.Api and rebuilds the tab chips,
 * counts, list and pager from the response. Row and bulk actions (products, arrange shipment,
 * labels, convert to POS) call the API, then reload and sometimes reopen the detail overlay.
 * Packing mode swaps the list for the embedded packing page, and ApplySourceVisuals recolours and
 * hides parts of the layout to match. The _loading and _reloadPending flags turn overlapping loads
 * into a single follow-up reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Bravatix.Native.Views.Controls;
using System.Windows.Media.Effects;
using WpfSolidBrush = System.Windows.Media.SolidColorBrush;
using WpfMouseEvent = System.Windows.Input.MouseButtonEventArgs;
using System.Windows.Threading;

namespace Bravatix.Native.Views;

public partial class MarketplaceModuleView : UserControl
{
    /// <summary>
    /// Channel key sent with every API call and used for theming. The source click handlers only
    /// accept the locked channel, so after construction it is only ever set to the _lockedChannel
    /// value.
    /// </summary>
    private string _source = "shopee";
    /// <summary>
    /// Fixed for the lifetime of the view. It is "tiktok" only when the constructor receives
    /// "tiktok" in any letter case; every other value, including null, gives "shopee". It decides
    /// which channel button is visible and which source click handler does anything.
    /// </summary>
    private readonly string _lockedChannel = "shopee";
    /// <summary>
    /// Status tab key sent to the API. "completed" and "cancelled" count as archive statuses (see
    /// IsArchiveStatus), which switch the date filter to the remembered archive period and show the
    /// export button.
    /// </summary>
    private string _status = "to_process";
    /// <summary>
    /// Sub-queue inside the "to_process" tab of the "tiktok" channel. The value "all" means
    /// LoadAsync sends no sub filter at all.
    /// </summary>
    private string _tiktokSub = "awaiting_shipment";
    /// <summary>
    /// One-based page number. Every filter change sets it back to 1, and LoadAsync takes it from
    /// the response, never below 1.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// True while the embedded packing page replaces the list. ApplySourceVisuals and
    /// ApplyChannelTheme read it to pick layout and palette.
    /// </summary>
    private bool _packingMode;
    /// <summary>
    /// Set while a load or sync is in flight. LoadAsync called during that time does not start a
    /// second request; it only sets _reloadPending.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Records that at least one load was requested while another was running. The finally block of
    /// LoadAsync turns any number of such requests into exactly one extra load that uses the field
    /// values current at that point.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Guard raised while code changes a combo selection itself. The three filter SelectionChanged
    /// handlers return early while it is set, so programmatic changes don't trigger their own load.
    /// </summary>
    private bool _dateUpdating;
    /// <summary>
    /// Date combo tag. "all" is sent to the order list as no period, "custom" makes the request
    /// carry the RangePicker dates, and any other tag is passed through as the period.
    /// </summary>
    private string _date = "all";
    private string _sort = "newest";
    /// <summary>
    /// Delivery filter, always one of "all", "instant" or "regular" after normalisation in
    /// OnDeliveryFilterChanged.
    /// </summary>
    private string _delivery = "all";
    /// <summary>
    /// Instant-order count from the last successful response, shown in the quick button label.
    /// </summary>
    private int _instantCount;
    /// <summary>
    /// Period remembered for the archive tabs, so switching away to an active tab (which forces
    /// "all") and back restores it. Starts as "month".
    /// </summary>
    private string _archiveDate = "month";
    /// <summary>
    /// Search debounce. Each keystroke restarts the 350 ms interval, so typing five characters
    /// quickly produces one load, 350 ms after the last key.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Hides the toast 5 seconds after it was last shown or refreshed.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Notification history bound to the popup list, newest first and capped at 40 entries by
    /// PushMpNotif.
    /// </summary>
    private readonly ObservableCollection<MpNotifItem> _mpNotifs = new();
    /// <summary>
    /// Per-tab counts keyed case-insensitively. LoadAsync replaces the whole dictionary on each
    /// successful response, using an empty one when the server sends none.
    /// </summary>
    private Dictionary<string, int> _tabCounts = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _tiktokSubCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tab and sub-filter definitions from the server. When a list is empty, RebuildStatusTabs and
    /// RebuildTiktokSubTabs fall back to built-in definitions.
    /// </summary>
    private List<MarketplaceTabOption> _tabs = [];
    private List<MarketplaceTabOption> _tiktokSubFilters = [];
    /// <summary>
    /// Order currently shown in the detail overlay. The convert and packing buttons in the overlay
    /// act on it.
    /// </summary>
    private MarketplaceOrderDetail? _detail;
    private DateTime? _lastLoadedAt;
    /// <summary>
    /// Shown in the status footer. It starts at 15 and is overwritten only by positive values from
    /// a sync or load response.
    /// </summary>
    private int _syncIntervalMinutes = 15;

    /// <summary>
    /// initialSource picks the locked channel; null or any value other than "tiktok" locks the view
    /// to "shopee". Nothing is fetched here: the first load waits for the Loaded event.
    /// </summary>
    public MarketplaceModuleView(string? initialSource = null)
    {
        InitializeComponent();
        BtnShopeeIcon.Source = BrandNavIcons.ShopeeLight;
        BtnTiktokIcon.Source = BrandNavIcons.TikTokLight;
        _lockedChannel = string.Equals(initialSource, "tiktok", StringComparison.OrdinalIgnoreCase) ? "tiktok" : "shopee";
        _source = _lockedChannel;
        // The debounce tick stops the timer first so it fires once per pause in typing, then
        // reloads from page 1.
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            _page = 1;
            await LoadAsync();
        };
        // Stops itself so the toast is hidden once and not every 5 seconds.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            if (MpToast is not null)
            {
                MpToast.Visibility = Visibility.Collapsed;
            }
        };
        // Named popup elements are null-checked throughout before use. Binding here makes later
        // inserts into _mpNotifs appear without rebinding.
        if (MpNotifList is not null)
        {
            MpNotifList.ItemsSource = _mpNotifs;
        }

        // Loaded can fire again if the control is re-added to a tree, and each time it runs a
        // fresh load.
        Loaded += OnLoadedAsync;
        // Only the toast timer is stopped on unload, so no pending hide fires on a detached
        // control.
        Unloaded += (_, _) => _toastTimer.Stop();
        PackingPage.ExitRequested += OnPackingExitRequested;
        RangePicker.Applied += OnDateRangeApplied;
        // Runs before any data exists, so _tabs is empty and the chip bar is built from the
        // fallback tab list with zero counts.
        ApplySourceVisuals();
        RefreshMpNotifBadge();
    }

    /// <summary>
    /// Called by the packing page when the user leaves it. It returns to list mode on the locked
    /// channel and reloads without awaiting, because the event handler has no async signature.
    /// </summary>
    private void OnPackingExitRequested()
    {
        _packingMode = false;
        _source = _lockedChannel;
        ApplySourceVisuals();
        _ = LoadAsync();
    }

    /// <summary>
    /// The IsLoaded check ignores selection changes raised while the XAML initialises, and
    /// _dateUpdating ignores those made by SetDateFilter. On an archive tab the choice is also
    /// remembered in _archiveDate. Picking "custom" only reveals the date box and opens the range
    /// picker. The load then waits for RangePicker.Applied (OnDateRangeApplied), so no request goes
    /// out with a half-chosen range.
    /// </summary>
    private async void OnDateFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _dateUpdating)
        {
            return;
        }

        if (DateCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return;
        }

        _date = tag;
        if (IsArchiveStatus(_status))
        {
            _archiveDate = tag;
        }

        CustomDateBox.Visibility = tag == "custom" ? Visibility.Visible : Visibility.Collapsed;
        if (tag == "custom")
        {
            RangePicker.OpenPopup();
            return;
        }

        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Any tag other than "oldest" (any letter case) becomes "newest", so the API only ever
    /// receives those two values.
    /// </summary>
    private async void OnSortFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _dateUpdating)
        {
            return;
        }

        if (SortCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return;
        }

        _sort = string.Equals(tag, "oldest", StringComparison.OrdinalIgnoreCase) ? "oldest" : "newest";
        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Unknown tags fall back to "all". The quick button is restyled before the load so its active
    /// state matches the combo at once.
    /// </summary>
    private async void OnDeliveryFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _dateUpdating)
        {
            return;
        }

        if (DeliveryCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return;
        }

        _delivery = tag switch
        {
            "instant" => "instant",
            "regular" => "regular",
            _ => "all"
        };
        RefreshInstantQuickButton();
        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Toggles between "instant" and "all". The matching combo item is selected under _dateUpdating
    /// so OnDeliveryFilterChanged does not start a second load. Then exactly one load runs here. If
    /// no combo item has the new tag, the combo keeps its old selection while _delivery still
    /// changes.
    /// </summary>
    private async void OnInstantQuickClick(object sender, RoutedEventArgs e)
    {
        _delivery = _delivery == "instant" ? "all" : "instant";
        _dateUpdating = true;
        try
        {
            foreach (var item in DeliveryCombo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is string tag && string.Equals(tag, _delivery, StringComparison.OrdinalIgnoreCase))
                {
                    DeliveryCombo.SelectedItem = item;
                    break;
                }
            }
        }
        finally
        {
            _dateUpdating = false;
        }

        RefreshInstantQuickButton();
        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Three styles: active (delivery is "instant"), inactive with at least one instant order, and
    /// inactive with none. The label always shows the last known count, for example "Instan (3)".
    /// </summary>
    private void RefreshInstantQuickButton()
    {
        if (BtnInstantQuick is null)
        {
            return;
        }

        var active = _delivery == "instant";
        BtnInstantQuick.Content = $"Instan ({_instantCount})";
        if (active)
        {
            BtnInstantQuick.Background = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            BtnInstantQuick.Foreground = System.Windows.Media.Brushes.White;
            BtnInstantQuick.BorderBrush = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(153, 27, 27));
            return;
        }

        if (_instantCount > 0)
        {
            BtnInstantQuick.Background = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
            BtnInstantQuick.Foreground = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(153, 27, 27));
            BtnInstantQuick.BorderBrush = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
        }
        else
        {
            BtnInstantQuick.Background = System.Windows.Media.Brushes.White;
            BtnInstantQuick.Foreground = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
            BtnInstantQuick.BorderBrush = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
        }
    }

    /// <summary>
    /// Applying a range matters only while the date filter is "custom". If the user switched away,
    /// the picker's Applied event is ignored.
    /// </summary>
    private async void OnDateRangeApplied(object? sender, EventArgs e)
    {
        if (_date != "custom")
        {
            return;
        }

        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Only these two keys are treated as archive tabs, which get a default period and the CSV
    /// export.
    /// </summary>
    private static bool IsArchiveStatus(string status) =>
        status is "completed" or "cancelled";

    /// <summary>
    /// Archive tabs restore the remembered period, or "month" when that is blank, and other tabs
    /// reset to "all". No load happens here because SetDateFilter suppresses the combo handler;
    /// callers start the load themselves.
    /// </summary>
    private void ApplyDateForStatus(string status)
    {
        if (IsArchiveStatus(status))
        {
            var preferred = string.IsNullOrWhiteSpace(_archiveDate) ? "month" : _archiveDate;
            SetDateFilter(preferred);
        }
        else
        {
            SetDateFilter("all");
        }

        BtnExport.Visibility = IsArchiveStatus(status) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Updates _date and the combo together under the _dateUpdating guard; the finally block clears
    /// the guard even if selection throws. The tag match is an exact, case-sensitive comparison,
    /// and without a match the combo selection stays unchanged.
    /// </summary>
    private void SetDateFilter(string tag)
    {
        _dateUpdating = true;
        try
        {
            _date = tag;
            CustomDateBox.Visibility = tag == "custom" ? Visibility.Visible : Visibility.Collapsed;
            foreach (var item in DateCombo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is string itemTag && itemTag == tag)
                {
                    DateCombo.SelectedItem = item;
                    break;
                }
            }
        }
        finally
        {
            _dateUpdating = false;
        }
    }

    /// <summary>
    /// Works only on archive tabs. Unlike LoadAsync, a "all" period is passed through as is rather
    /// than as null, and a blank period becomes "month". A "custom" period adds the picker dates as
    /// yyyy-MM-dd. The suggested name joins channel, tab word and today's date, for example
    /// marketplace-shopee-selesai- followed by the yyyyMMdd date.
    /// </summary>
    private async void OnExportClick(object sender, RoutedEventArgs e)
    {
        if (!IsArchiveStatus(_status))
        {
            return;
        }

        string? fromDate = null;
        string? toDate = null;
        var archivePeriod = string.IsNullOrWhiteSpace(_date) ? "month" : _date;
        if (_date == "custom")
        {
            archivePeriod = "custom";
            fromDate = RangePicker.FromDate.ToString("yyyy-MM-dd");
            toDate = RangePicker.ToDate.ToString("yyyy-MM-dd");
        }

        var tabLabel = _status == "cancelled" ? "pembatalan" : "selesai";
        var dlg = new SaveFileDialog
        {
            Title = "Unduh pesanan marketplace",
            FileName = $"marketplace-{_source}-{tabLabel}-{DateTime.Now:yyyyMMdd}.csv",
            DefaultExt = ".csv",
            Filter = "CSV (*.csv)|*.csv",
            AddExtension = true
        };
        // ShowDialog returns a nullable bool; only an explicit true (Save pressed) continues.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The button is disabled for the duration of the download and re-enabled in finally
            // whether the download succeeds or throws.
            BtnExport.IsEnabled = false;
            // Sends the same trimmed search text and filters that the list uses, so the CSV covers
            // the tab as currently filtered.
            await App.Api.DownloadMarketplaceArchiveCsvAsync(
                dlg.FileName,
                search: SearchBox.Text.Trim(),
                source: _source,
                status: _status,
                date: archivePeriod,
                dateFrom: fromDate,
                dateTo: toDate);
            MessageBox.Show($"File disimpan:\n{dlg.FileName}", "Unduh", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Unduh", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnExport.IsEnabled = true;
        }
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    /// <summary>
    /// Does nothing unless the view is locked to "shopee". It is also ignored when the Shopee list
    /// is already showing, so it acts as a way back from packing mode. It resets the tab to
    /// "to_process", the sub-queue to "all" and the page to 1, then applies the matching date
    /// filter before reloading.
    /// </summary>
    private async void OnSourceShopeeClick(object sender, RoutedEventArgs e)
    {
        if (_lockedChannel != "shopee") return;
        if (_source == "shopee" && !_packingMode) return;
        _source = "shopee";
        _packingMode = false;
        _status = "to_process";
        _tiktokSub = "all";
        _page = 1;
        ApplyDateForStatus(_status);
        ApplySourceVisuals();
        await LoadAsync();
    }

    /// <summary>
    /// Mirror of the Shopee handler for a view locked to "tiktok". The sub-queue resets to
    /// "awaiting_shipment" so the first view shows unworked orders rather than both queues.
    /// </summary>
    private async void OnSourceTiktokClick(object sender, RoutedEventArgs e)
    {
        if (_lockedChannel != "tiktok") return;
        if (_source == "tiktok" && !_packingMode) return;
        _source = "tiktok";
        _packingMode = false;
        _status = "to_process";
        _tiktokSub = "awaiting_shipment";
        _page = 1;
        ApplyDateForStatus(_status);
        ApplySourceVisuals();
        await LoadAsync();
    }

    private async void OnSourcePengerjaanClick(object sender, RoutedEventArgs e)
    {
        await OpenPackingPageAsync();
    }

    /// <summary>
    /// Closes any open detail overlay and switches the visuals first so the packing page is visible
    /// before it activates. A null id leaves the choice of order to the packing page.
    /// </summary>
    private async Task OpenPackingPageAsync(int? preferOrderId = null)
    {
        CloseDetailOverlay();
        _packingMode = true;
        ApplySourceVisuals();
        await PackingPage.ActivateAsync(preferOrderId);
    }

    /// <summary>
    /// Marks the click handled so it does not also reach the row underneath. Rows without a
    /// positive id are ignored.
    /// </summary>
    private async void OnRowPackingClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button btn || btn.Tag is not MarketplaceOrderItem item || item.Id <= 0)
        {
            return;
        }

        await OpenPackingPageAsync(item.Id);
    }

    /// <summary>
    /// Only the first selected order that is not yet converted and has a positive id is handed
    /// over. With no such order, the packing page gets null.
    /// </summary>
    private async void OnBulkPackingClick(object sender, RoutedEventArgs e)
    {
        var items = SelectedItems().Where(i => !i.Converted && i.Id > 0).ToList();
        await OpenPackingPageAsync(items.FirstOrDefault()?.Id);
    }

    /// <summary>
    /// Clicking the active tab does nothing. On the "tiktok" channel, entering "to_process" resets
    /// the sub-queue to "awaiting_shipment". Chips are rebuilt before the load so the new tab looks
    /// active immediately; LoadAsync rebuilds them again with fresh counts.
    /// </summary>
    private async void OnStatusTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string key || key == _status)
        {
            return;
        }

        _status = key;
        if (_source == "tiktok" && key == "to_process")
        {
            _tiktokSub = "awaiting_shipment";
        }

        ApplyDateForStatus(_status);
        _page = 1;
        RebuildStatusTabs();
        RebuildTiktokSubTabs();
        await LoadAsync();
    }

    /// <summary>
    /// Same pattern for the sub-queue chips: the active chip is ignored, and the page resets before
    /// the reload.
    /// </summary>
    private async void OnTiktokSubClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string key || key == _tiktokSub)
        {
            return;
        }

        _tiktokSub = key;
        _page = 1;
        RebuildTiktokSubTabs();
        await LoadAsync();
    }

    /// <summary>
    /// Restarting the timer on every change is what turns a burst of keystrokes into one delayed
    /// load.
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSearchPlaceholder();
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    /// <summary>
    /// Enter cancels the pending debounce and loads right away, so the typed text does not trigger
    /// a second load 350 ms later.
    /// </summary>
    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        _searchDebounce.Stop();
        _page = 1;
        await LoadAsync();
    }

    private void UpdateSearchPlaceholder()
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Never goes below page 1; the button is also disabled there by LoadAsync.
    /// </summary>
    private async void OnPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 1)
        {
            return;
        }

        _page--;
        await LoadAsync();
    }

    /// <summary>
    /// No upper bound is checked here. LoadAsync disables the button on the last page.
    /// </summary>
    private async void OnNextPageClick(object sender, RoutedEventArgs e)
    {
        _page++;
        await LoadAsync();
    }

    /// <summary>
    /// Opens the detail overlay for the order behind the clicked thumbnail area; a click that
    /// resolves to no order is ignored.
    /// </summary>
    private async void OnProductThumbsClick(object sender, WpfMouseEvent e)
    {
        e.Handled = true;
        var item = ResolveOrderFromSender(sender);
        if (item is null) return;
        await ShowDetailAsync(item.Id);
    }

    private void OnCloseDetailClick(object sender, RoutedEventArgs e)
    {
        CloseDetailOverlay();
    }

    private void OnDetailOverlayBackdropClick(object sender, WpfMouseEvent e)
    {
        CloseDetailOverlay();
    }

    private void CloseDetailOverlay()
    {
        DetailOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Checks the sender's Tag first. Then it walks up the visual tree, testing each element's
    /// DataContext and then its Tag, so a click on any nested element inside a row template still
    /// finds the row's order. Returns null when the root is reached without a match.
    /// </summary>
    private static MarketplaceOrderItem? ResolveOrderFromSender(object sender)
    {
        if (sender is FrameworkElement fe && fe.Tag is MarketplaceOrderItem item)
        {
            return item;
        }

        var depObj = sender as DependencyObject;
        while (depObj is not null)
        {
            if (depObj is FrameworkElement element && element.DataContext is MarketplaceOrderItem ctx)
            {
                return ctx;
            }

            if (depObj is FrameworkElement el2 && el2.Tag is MarketplaceOrderItem tagged)
            {
                return tagged;
            }

            depObj = System.Windows.Media.VisualTreeHelper.GetParent(depObj);
        }

        return null;
    }

    /// <summary>
    /// Handled so the check click does not bubble to row handlers. The item's IsSelected change
    /// also refreshes the bar through the handler added in LoadAsync.
    /// </summary>
    private void OnRowCheckClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RefreshSelectionBar();
    }

    /// <summary>
    /// Affects only the items of the current page, because OrderList holds one page at a time.
    /// </summary>
    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        var isOn = SelectAllBox.IsChecked == true;
        if (OrderList.ItemsSource is IEnumerable<MarketplaceOrderItem> items)
        {
            foreach (var item in items)
            {
                item.IsSelected = isOn;
            }
        }

        RefreshSelectionBar();
    }

    private void OnClearSelectionClick(object sender, RoutedEventArgs e)
    {
        ClearSelection();
    }

    /// <summary>
    /// Clears both the item flags and the select-all box, then hides the selection bar.
    /// </summary>
    private void ClearSelection()
    {
        if (OrderList.ItemsSource is IEnumerable<MarketplaceOrderItem> items)
        {
            foreach (var item in items)
            {
                item.IsSelected = false;
            }
        }

        SelectAllBox.IsChecked = false;
        RefreshSelectionBar();
    }

    /// <summary>
    /// Returns an empty list when the list has no item source, for example after a failed load set
    /// it to null.
    /// </summary>
    private List<MarketplaceOrderItem> SelectedItems()
    {
        if (OrderList.ItemsSource is not IEnumerable<MarketplaceOrderItem> items)
        {
            return [];
        }

        return items.Where(i => i.IsSelected).ToList();
    }

    /// <summary>
    /// The bar appears only with at least one selection and shows the count, for example "3
    /// dipilih".
    /// </summary>
    private void RefreshSelectionBar()
    {
        var selected = SelectedItems();
        SelectionBar.Visibility = selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionCountText.Text = $"{selected.Count} dipilih";
    }

    /// <summary>
    /// Fetches the product lines of a single order and shows them in a window owned by this view's
    /// window; API errors become a warning box.
    /// </summary>
    private async void OnRowProductsClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button btn || btn.Tag is not MarketplaceOrderItem item)
        {
            return;
        }

        try
        {
            var response = await App.Api.GetMarketplaceProductsAsync(item.Id);
            MarketplaceWorkflowUi.ShowProducts(Window.GetWindow(this), response);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Produk", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Keeps only positive, distinct ids. With none left, it prompts the user to tick an order
    /// instead of calling the API.
    /// </summary>
    private async void OnBulkProductsClick(object sender, RoutedEventArgs e)
    {
        var ids = SelectedItems().Where(i => i.Id > 0).Select(i => i.Id).Distinct().ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show("Centang minimal satu pesanan dulu.", "Produk");
            return;
        }

        try
        {
            var response = await App.Api.GetMarketplaceProductsBulkAsync(ids);
            MarketplaceWorkflowUi.ShowProducts(Window.GetWindow(this), response);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Produk", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// If the clicked row is part of a selection of two or more arrangeable orders, the whole
    /// selection is arranged in one prompt. For example, three selected arrangeable orders
    /// including this row take the bulk path, while an unselected row, or a selection of one, takes
    /// the single path.
    /// </summary>
    private async void OnRowArrangeClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button btn || btn.Tag is not MarketplaceOrderItem item)
        {
            return;
        }

        var selected = SelectedItems().Where(i => i.CanArrangeShipment).Select(i => i.Id).Distinct().ToList();
        if (selected.Count > 1 && selected.Contains(item.Id))
        {
            await ArrangeManyAsync(selected);
            return;
        }

        await ArrangeOneAsync(item.Id);
    }

    /// <summary>
    /// A single eligible order goes through the single flow, which also reloads and opens its
    /// detail; two or more use the bulk flow.
    /// </summary>
    private async void OnBulkArrangeClick(object sender, RoutedEventArgs e)
    {
        var ids = SelectedItems().Where(i => i.CanArrangeShipment).Select(i => i.Id).ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show("Pilih pesanan yang siap diatur pengirimannya (tombol Kirim masih tampil).", "Atur pengiriman");
            return;
        }

        if (ids.Count == 1)
        {
            await ArrangeOneAsync(ids[0]);
            return;
        }

        await ArrangeManyAsync(ids);
    }

    /// <summary>
    /// Expects a non-empty list, since it reads ids[0]. The preview for the first order alone feeds
    /// the courier prompt, and the chosen courier and pickup type are applied to every id.
    /// Cancelling the prompt ends without a request. The result message falls back to the queued
    /// count, for example "Pengiriman 4 pesanan diatur.".
    /// </summary>
    private async Task ArrangeManyAsync(List<int> ids)
    {
        try
        {
            var preview = await App.Api.GetMarketplaceArrangePreviewAsync(ids[0]);
            var picked = MarketplaceWorkflowUi.PromptArrange(Window.GetWindow(this), preview, _source);
            if (picked is null)
            {
                return;
            }

            var response = await App.Api.ArrangeMarketplaceBulkAsync(ids, picked.Value.Courier, picked.Value.PickupType);
            MessageBox.Show(response.Message ?? $"Pengiriman {response.Queued} pesanan diatur.", "Atur pengiriman");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Atur pengiriman", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs the prompt-and-arrange step, then reloads the list and reopens the order's detail so
    /// the new shipping state is visible. Failures shown inside the step end here without a reload.
    /// </summary>
    private async Task ArrangeOneAsync(int orderId)
    {
        try
        {
            if (!await ArrangeWithPromptAsync(orderId, showSuccessMessage: true))
            {
                return;
            }

            await LoadAsync();
            await ShowDetailAsync(orderId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Atur pengiriman", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns false when the prompt is cancelled or the server answers not Ok; the failure text
    /// prefers Reason, then Message, then a default. Exceptions from the API are not caught here
    /// and reach the caller's catch block.
    /// </summary>
    private async Task<bool> ArrangeWithPromptAsync(int orderId, bool showSuccessMessage)
    {
        var preview = await App.Api.GetMarketplaceArrangePreviewAsync(orderId);
        var picked = MarketplaceWorkflowUi.PromptArrange(Window.GetWindow(this), preview, _source);
        if (picked is null)
        {
            return false;
        }

        var response = await App.Api.ArrangeMarketplaceOrderAsync(orderId, picked.Value.Courier, picked.Value.PickupType);
        if (!response.Ok)
        {
            MessageBox.Show(response.Reason ?? response.Message ?? "Gagal atur pengiriman.", "Atur pengiriman", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (showSuccessMessage)
        {
            MessageBox.Show(response.Message ?? "Pengiriman berhasil diatur.", "Atur pengiriman");
        }

        return true;
    }

    /// <summary>
    /// Handled so the row itself does not react; the actual work is in LabelOneAsync.
    /// </summary>
    private async void OnRowLabelClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button btn || btn.Tag is not MarketplaceOrderItem item)
        {
            return;
        }

        await LabelOneAsync(item);
    }

    /// <summary>
    /// Takes only selected orders that can fetch a label or already have one. It first asks the
    /// server to fetch labels for all of them in one call, then downloads each one through
    /// EnsureLabelDownloadedAsync. Every failure is recorded by external order id, with the error
    /// text when an exception occurred.
    /// </summary>
    private async void OnBulkLabelClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems().Where(i => i.CanFetchLabel || i.HasStoredLabel).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Pilih pesanan yang sudah diatur pengiriman / punya label.", "Cetak label");
            return;
        }

        try
        {
            await App.Api.FetchMarketplaceLabelBulkAsync(selected.Select(i => i.Id));

            var paths = new List<string>();
            var failed = new List<string>();
            foreach (var item in selected)
            {
                try
                {
                    var path = await EnsureLabelDownloadedAsync(item);
                    if (path is not null)
                    {
                        paths.Add(path);
                    }
                    else
                    {
                        failed.Add(item.ExternalOrderId);
                    }
                }
                catch (Exception ex)
                {
                    failed.Add(item.ExternalOrderId + ": " + ex.Message);
                }
            }

            // When nothing downloaded, up to eight failures are listed and the list is reloaded so
            // label flags refresh.
            if (paths.Count == 0)
            {
                MessageBox.Show(
                    failed.Count > 0
                        ? "Tidak ada label yang siap.\n" + string.Join("\n", failed.Take(8))
                        : "Tidak ada label yang siap dicetak.",
                    "Cetak label",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                await LoadAsync();
                return;
            }

            // The downloaded files are merged into one temporary PDF and opened. A partial failure
            // is then reported with up to six entries, for example "Membuka 5 label dalam 1 PDF.
            // Belum ikut: 2".
            var mergedPath = MarketplaceLabelPdfMerger.MergeToTempFile(paths);
            MarketplaceWorkflowUi.OpenPdf(mergedPath);
            if (failed.Count > 0)
            {
                MessageBox.Show(
                    $"Membuka {paths.Count} label dalam 1 PDF.\nBelum ikut: {failed.Count}\n" + string.Join("\n", failed.Take(6)),
                    "Cetak label",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            await LoadAsync();

            // The prompt defaults to Yes. Packing opens with the first order of the filtered
            // selection.
            var goPacking = MessageBox.Show(
                "Label sudah dibuka.\n\nLanjut ke halaman Pengerjaan (rekam webcam + scan)?",
                "Pengerjaan",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);
            if (goPacking == MessageBoxResult.Yes)
            {
                await OpenPackingPageAsync(selected.FirstOrDefault()?.Id);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cetak label", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An order with a stored label is downloaded at once. Otherwise up to 8 fetch attempts run,
    /// with 1200 ms between them. A finished fetch is downloaded, and its exceptions propagate. A
    /// queued fetch is tried for download, and a download failure moves on to the next attempt. A
    /// failed fetch gets one download try, returning null if that throws. The longest path waits 7
    /// × 1.2 s = 8.4 s plus the calls, then makes one final download try.
    /// </summary>
    private static async Task<string?> EnsureLabelDownloadedAsync(MarketplaceOrderItem item)
    {
        if (item.HasStoredLabel)
        {
            return await App.Api.DownloadMarketplaceLabelAsync(item.Id);
        }

        for (var attempt = 0; attempt < 8; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(1200);
            }

            var fetch = await App.Api.FetchMarketplaceLabelAsync(item.Id);
            if (fetch.Ok && !fetch.Queued)
            {
                return await App.Api.DownloadMarketplaceLabelAsync(item.Id);
            }

            if (fetch.Ok && fetch.Queued)
            {
                try
                {
                    return await App.Api.DownloadMarketplaceLabelAsync(item.Id);
                }
                catch
                {
                    continue;
                }
            }

            try
            {
                return await App.Api.DownloadMarketplaceLabelAsync(item.Id);
            }
            catch
            {
                return null;
            }
        }

        try
        {
            return await App.Api.DownloadMarketplaceLabelAsync(item.Id);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An order with a stored label is opened at once and packing is offered. An order that cannot
    /// fetch gets an explanation, which tells the user to arrange shipment first when that is still
    /// possible. Otherwise up to 4 fetch attempts run 1500 ms apart, at most 4.5 s of waiting. A
    /// queued result keeps polling with the server's text, and any other failure stops at once.
    /// </summary>
    private async Task LabelOneAsync(MarketplaceOrderItem item)
    {
        try
        {
            if (item.HasStoredLabel)
            {
                var path = await App.Api.DownloadMarketplaceLabelAsync(item.Id);
                MarketplaceWorkflowUi.OpenPdf(path);
                await OfferPackingAfterLabelAsync(item.Id);
                return;
            }

            if (!item.CanFetchLabel)
            {
                MessageBox.Show(
                    item.CanArrangeShipment
                        ? "Atur pengiriman dulu (tombol Kirim), baru Ambil label muncul."
                        : "Label belum tersedia untuk pesanan ini.",
                    "Label",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string? lastMessage = null;
            for (var attempt = 0; attempt < 4; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(1500);
                }

                var fetch = await App.Api.FetchMarketplaceLabelAsync(item.Id);
                if (fetch.Ok && !fetch.Queued)
                {
                    var path = await App.Api.DownloadMarketplaceLabelAsync(item.Id);
                    MarketplaceWorkflowUi.OpenPdf(path);
                    await LoadAsync();
                    await OfferPackingAfterLabelAsync(item.Id);
                    return;
                }

                if (fetch.Ok && fetch.Queued)
                {
                    lastMessage = fetch.Message ?? "Label sedang diambil…";
                    continue;
                }

                lastMessage = fetch.Reason ?? fetch.Message ?? "Gagal mengambil label.";
                break;
            }

            // Reached when all attempts were queued or a fetch failed. The last server text is
            // shown, then the list reloads.
            MessageBox.Show(lastMessage ?? "Gagal mengambil label.", "Label", MessageBoxButton.OK, MessageBoxImage.Warning);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Label", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only orders flagged CanConvert are sent, after a confirmation naming the count. The summary
    /// lists converted, skipped and failed counts plus at most eight invoice numbers. The selection
    /// is then cleared and the list reloaded.
    /// </summary>
    private async void OnBulkConvertClick(object sender, RoutedEventArgs e)
    {
        var ids = SelectedItems().Where(i => i.CanConvert).Select(i => i.Id).ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show("Pilih pesanan yang belum dikonversi ke POS.", "Ke POS");
            return;
        }

        var confirm = MessageBox.Show($"Konversi {ids.Count} pesanan ke POS?", "Ke POS", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var response = await App.Api.BulkConvertMarketplaceAsync(ids);
            var summary = $"Berhasil: {response.Converted}, dilewati: {response.Skipped}, gagal: {response.Failed}";
            if (response.Invoices.Count > 0)
            {
                summary += "\n" + string.Join(", ", response.Invoices.Take(8));
            }

            MessageBox.Show(summary, "Ke POS");
            ClearSelection();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ke POS", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// List thumbnails are 40 units square, decoded at 80 pixels wide, twice the display size.
    /// </summary>
    private void OnListThumbLoaded(object sender, RoutedEventArgs e)
    {
        AttachThumbImage(sender, 40, 80);
    }

    /// <summary>
    /// Detail thumbnails are 44 units square, decoded at 88 pixels wide.
    /// </summary>
    private void OnDetailThumbLoaded(object sender, RoutedEventArgs e)
    {
        AttachThumbImage(sender, 44, 88);
    }

    /// <summary>
    /// The Border's Tag carries the image URL. A non-Border sender, a blank URL or a null image
    /// from NativeImageLoader leaves the border unchanged. The image fills the square and is
    /// cropped to keep its proportions.
    /// </summary>
    private static void AttachThumbImage(object sender, double size, int decodeWidth)
    {
        if (sender is not Border border)
        {
            return;
        }

        if (border.Tag is not string url || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var image = NativeImageLoader.CreateImage(url, decodeWidth);
        if (image is null)
        {
            return;
        }

        image.Width = size;
        image.Height = size;
        image.Stretch = System.Windows.Media.Stretch.UniformToFill;
        border.Child = image;
    }

    /// <summary>
    /// Acts on the order in the detail overlay. When the warehouse has not marked it prepared, an
    /// extra warning defaulting to No comes first; then a confirmation defaulting to Yes. After the
    /// conversion the list and the detail are both reloaded, so _detail is replaced with the fresh
    /// order. The button is re-enabled in finally.
    /// </summary>
    private async void OnConvertClick(object sender, RoutedEventArgs e)
    {
        if (_detail is null || !_detail.CanConvert)
        {
            return;
        }

        if (!_detail.Prepared)
        {
            var ignore = MessageBox.Show(
                "Gudang belum menandai pesanan ini siap.\nLanjut konversi ke POS sekarang?",
                "Marketplace",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (ignore != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var confirm = MessageBox.Show(
            $"Konversi pesanan {_detail.ExternalOrderId} ke POS?",
            "Marketplace",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ConvertButton.IsEnabled = false;
            await App.Api.ConvertMarketplaceOrderAsync(_detail.Id);
            await LoadAsync();
            await ShowDetailAsync(_detail.Id);
            MessageBox.Show("Order dikonversi ke POS.", "Marketplace", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Marketplace", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ConvertButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applies the palette, then shows only the locked channel's button and highlights it only
    /// outside packing mode. The packing button is highlighted in packing mode.
    /// </summary>
    private void ApplySourceVisuals()
    {
        ApplyChannelTheme();

        var showShopee = _lockedChannel == "shopee";
        var showTiktok = _lockedChannel == "tiktok";
        BtnShopee.Visibility = showShopee ? Visibility.Visible : Visibility.Collapsed;
        BtnTiktok.Visibility = showTiktok ? Visibility.Visible : Visibility.Collapsed;

        var activeShopee = showShopee && !_packingMode && _source == "shopee";
        var activeTiktok = showTiktok && !_packingMode && _source == "tiktok";
        StyleSource(BtnShopee, BtnShopeeLabel, activeShopee, System.Windows.Media.Color.FromRgb(238, 77, 45), System.Windows.Media.Colors.White);
        StyleSource(BtnTiktok, BtnTiktokLabel, activeTiktok, System.Windows.Media.Color.FromRgb(17, 17, 17), System.Windows.Media.Colors.White);
        StyleSource(BtnPengerjaan, BtnPengerjaanLabel, _packingMode, System.Windows.Media.Color.FromRgb(220, 38, 38), System.Windows.Media.Colors.White);
        BtnShopeeIcon.Source = BrandNavIcons.ShopeeLight;
        BtnTiktokIcon.Source = BrandNavIcons.TikTokLight;
        if (BtnShopeeBadge is not null)
        {
            BtnShopeeBadge.Background = new WpfSolidBrush(activeShopee
                ? System.Windows.Media.Color.FromRgb(194, 65, 12)
                : System.Windows.Media.Color.FromRgb(238, 77, 45));
        }

        if (BtnTiktokBadge is not null)
        {
            BtnTiktokBadge.Background = new WpfSolidBrush(activeTiktok
                ? System.Windows.Media.Color.FromRgb(63, 63, 70)
                : System.Windows.Media.Color.FromRgb(17, 17, 17));
        }
        // Packing mode collapses the header rows to zero height and hides the list, so the packing
        // page takes the freed space.
        ListCard.Visibility = _packingMode ? Visibility.Collapsed : Visibility.Visible;
        PackingPage.Visibility = _packingMode ? Visibility.Visible : Visibility.Collapsed;
        HeaderCard.Visibility = _packingMode ? Visibility.Collapsed : Visibility.Visible;
        HeaderRow.Height = _packingMode ? new GridLength(0) : GridLength.Auto;
        HeaderGapRow.Height = _packingMode ? new GridLength(0) : new GridLength(12);
        StatusTabs.Visibility = _packingMode ? Visibility.Collapsed : Visibility.Visible;
        PengerjaanHint.Visibility = Visibility.Collapsed;
        SearchShell.Visibility = _packingMode ? Visibility.Collapsed : Visibility.Visible;
        if (MpNotifHost is not null)
        {
            MpNotifHost.Visibility = _packingMode ? Visibility.Collapsed : Visibility.Visible;
        }

        // Hides every list-only element in packing mode, including any visible toast, whose timer
        // is stopped so it does not fire later.
        if (_packingMode)
        {
            TiktokSubBar.Visibility = Visibility.Collapsed;
            SelectionBar.Visibility = Visibility.Collapsed;
            if (MpToast is not null)
            {
                MpToast.Visibility = Visibility.Collapsed;
            }

            _toastTimer.Stop();

            if (DateLabel.Parent is FrameworkElement dGroup)
            {
                dGroup.Visibility = Visibility.Collapsed;
            }

            CustomDateBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Back in list mode the date group returns and the chips are rebuilt, which also sets
            // the sub-queue bar's visibility.
            if (DateLabel.Parent is FrameworkElement dGroup)
            {
                dGroup.Visibility = Visibility.Visible;
            }

            RebuildStatusTabs();
            RebuildTiktokSubTabs();
        }
    }

    /// <summary>
    /// Three palettes: packing mode, the "tiktok" list, and otherwise the "shopee" list. Each
    /// colour variable picks from them in that order. New brushes are created on every call, so the
    /// method can run repeatedly whenever mode or channel changes.
    /// </summary>
    private void ApplyChannelTheme()
    {
        var tiktokTheme = !_packingMode && _source == "tiktok";

        var canvasBg = _packingMode
            ? System.Windows.Media.Color.FromRgb(255, 241, 242)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(244, 244, 245)
                : System.Windows.Media.Color.FromRgb(255, 244, 240);
        var cardBorder = _packingMode
            ? System.Windows.Media.Color.FromRgb(254, 202, 202)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(39, 39, 42)
                : System.Windows.Media.Color.FromRgb(254, 215, 170);
        var softBg = _packingMode
            ? System.Windows.Media.Color.FromRgb(254, 242, 242)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(250, 250, 250)
                : System.Windows.Media.Color.FromRgb(255, 247, 237);
        var chipBg = _packingMode
            ? System.Windows.Media.Color.FromRgb(254, 242, 242)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(24, 24, 27)
                : System.Windows.Media.Color.FromRgb(255, 247, 237);
        var chipFg = tiktokTheme && !_packingMode
            ? System.Windows.Media.Colors.White
            : System.Windows.Media.Color.FromRgb(107, 114, 128);
        var accent = _packingMode
            ? System.Windows.Media.Color.FromRgb(220, 38, 38)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(17, 17, 17)
                : System.Windows.Media.Color.FromRgb(238, 77, 45);
        var labelMuted = _packingMode
            ? System.Windows.Media.Color.FromRgb(185, 28, 28)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(63, 63, 70)
                : System.Windows.Media.Color.FromRgb(194, 65, 12);
        var iconMuted = _packingMode
            ? System.Windows.Media.Color.FromRgb(220, 38, 38)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(0, 0, 0)
                : System.Windows.Media.Color.FromRgb(234, 88, 12);
        var searchText = _packingMode
            ? System.Windows.Media.Color.FromRgb(185, 28, 28)
            : tiktokTheme
                ? System.Windows.Media.Color.FromRgb(113, 113, 122)
                : System.Windows.Media.Color.FromRgb(234, 88, 12);

        RootShell.Background = new WpfSolidBrush(canvasBg);
        HeaderCard.Background = System.Windows.Media.Brushes.White;
        HeaderCard.BorderBrush = new WpfSolidBrush(cardBorder);
        // The header shadow takes its colour from the icon colour of the current palette and is
        // slightly stronger on the "tiktok" palette.
        HeaderCard.Effect = new DropShadowEffect
        {
            BlurRadius = 10,
            ShadowDepth = 1,
            Opacity = tiktokTheme ? 0.12 : 0.08,
            Color = iconMuted
        };
        AccentStrip.Background = new WpfSolidBrush(accent);
        SearchShell.Background = System.Windows.Media.Brushes.White;
        SearchShell.BorderBrush = new WpfSolidBrush(cardBorder);
        SearchShell.BorderThickness = new Thickness(1);
        SearchBox.Foreground = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(17, 17, 17));
        SearchBox.CaretBrush = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(17, 17, 17));
        SearchGlyph.Foreground = new WpfSolidBrush(searchText);
        SearchPlaceholder.Foreground = new WpfSolidBrush(searchText);
        DateLabel.Foreground = new WpfSolidBrush(labelMuted);
        SortLabel.Foreground = new WpfSolidBrush(labelMuted);
        RefreshIcon.Foreground = new WpfSolidBrush(labelMuted);
        if (MpNotifBellIcon is not null)
        {
            MpNotifBellIcon.Foreground = new WpfSolidBrush(labelMuted);
        }

        if (MpNotifPopupTitle is not null)
        {
            MpNotifPopupTitle.Text = tiktokTheme ? "Notifikasi TikTok" : "Notifikasi Shopee";
        }

        if (MpNotifBellBtn is not null)
        {
            // Forcing the template makes the "Bd" template part findable even before the button
            // has been rendered.
            MpNotifBellBtn.ApplyTemplate();
            if (MpNotifBellBtn.Template.FindName("Bd", MpNotifBellBtn) is Border mpBell)
            {
                mpBell.Background = new WpfSolidBrush(softBg);
                mpBell.BorderBrush = new WpfSolidBrush(cardBorder);
            }
        }

        // FindResource throws if the style key is missing, so both keys must exist in the
        // control's resources.
        var comboStyle = (Style)FindResource(tiktokTheme ? "MpFilterComboTiktok" : "MpFilterComboShopee");
        DateCombo.Style = comboStyle;
        SortCombo.Style = comboStyle;
        DeliveryCombo.Style = comboStyle;
        DeliveryLabel.Foreground = new WpfSolidBrush(labelMuted);
        RefreshInstantQuickButton();

        var bubbleScrollBar = (Style)FindResource(tiktokTheme ? "MpScrollBarTiktok" : "MpScrollBarShopee");
        // Registering the style under the ScrollBar type as an implicit style makes every
        // scrollbar inside these scroll viewers use the channel's style.
        OrdersScroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = bubbleScrollBar;
        if (DetailScroll is not null)
        {
            DetailScroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = bubbleScrollBar;
        }

        ListCard.BorderBrush = new WpfSolidBrush(cardBorder);
        DetailCard.BorderBrush = new WpfSolidBrush(cardBorder);

        TableHeader.Background = new WpfSolidBrush(chipBg);
        TableHeader.BorderBrush = new WpfSolidBrush(cardBorder);
        // The table header's text colour is set by walking its children, since the header's
        // TextBlocks are not individually named here.
        ApplyForegroundToTextBlocks(TableHeader, chipFg);

        TiktokSubBar.Background = new WpfSolidBrush(softBg);
        TiktokSubBar.BorderBrush = new WpfSolidBrush(cardBorder);
        TiktokFilterLabel.Foreground = new WpfSolidBrush(labelMuted);

        SelectionBar.Background = new WpfSolidBrush(softBg);
        SelectionBar.BorderBrush = new WpfSolidBrush(cardBorder);
        SelectionCountText.Foreground = new WpfSolidBrush(labelMuted);

        StatusText.Foreground = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(82, 82, 91));
    }

    /// <summary>
    /// The first loop walks the visual tree recursively. The second walks logical content through
    /// Panel children, Decorator.Child and ContentControl.Content, which reaches TextBlocks even
    /// where a control's visual tree has not been generated yet. Some TextBlocks are visited by
    /// both walks and simply get the same brush again.
    /// </summary>
    private static void ApplyForegroundToTextBlocks(DependencyObject root, System.Windows.Media.Color color)
    {
        var brush = new WpfSolidBrush(color);
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock tb)
            {
                tb.Foreground = brush;
            }

            ApplyForegroundToTextBlocks(child, color);
        }

        if (root is Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is TextBlock tb)
                {
                    tb.Foreground = brush;
                }
                else if (child is DependencyObject dep)
                {
                    ApplyForegroundToTextBlocks(dep, color);
                }
            }
        }
        else if (root is Decorator deco && deco.Child is DependencyObject decoChild)
        {
            ApplyForegroundToTextBlocks(decoChild, color);
        }
        else if (root is ContentControl cc && cc.Content is DependencyObject ccContent)
        {
            ApplyForegroundToTextBlocks(ccContent, color);
        }
    }

    /// <summary>
    /// Accent used as the active chip background on status and sub-queue chips, chosen by channel.
    /// </summary>
    private System.Windows.Media.Color ThemeAccent => _source == "tiktok"
        ? System.Windows.Media.Color.FromRgb(17, 17, 17)
        : System.Windows.Media.Color.FromRgb(238, 77, 45);

    private System.Windows.Media.Color ThemeAccentSoft => _source == "tiktok"
        ? System.Windows.Media.Color.FromRgb(82, 82, 91)
        : System.Windows.Media.Color.FromRgb(253, 186, 116);

    /// <summary>
    /// Active buttons use the given colour for both background and border. Inactive ones get a
    /// fixed neutral style. The optional label is recoloured alongside, because a TextBlock with
    /// its own Foreground ignores the button's.
    /// </summary>
    private static void StyleSource(Button btn, TextBlock? label, bool active, System.Windows.Media.Color activeBg, System.Windows.Media.Color activeFg)
    {
        if (active)
        {
            btn.Background = new WpfSolidBrush(activeBg);
            btn.Foreground = new WpfSolidBrush(activeFg);
            btn.BorderBrush = new WpfSolidBrush(activeBg);
            if (label is not null)
            {
                label.Foreground = new WpfSolidBrush(activeFg);
            }

            return;
        }

        btn.Background = System.Windows.Media.Brushes.White;
        btn.Foreground = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(75, 85, 99));
        btn.BorderBrush = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(229, 231, 235));
        if (label is not null)
        {
            label.Foreground = new WpfSolidBrush(System.Windows.Media.Color.FromRgb(75, 85, 99));
        }
    }

    /// <summary>
    /// Rebuilds all status chips from scratch, with new buttons and handlers each time; Clear drops
    /// the old ones. Without server tabs, five built-in tabs are used. Counts come from _tabCounts,
    /// and a missing key shows 0.
    /// </summary>
    private void RebuildStatusTabs()
    {
        StatusTabs.Children.Clear();
        var tabs = _tabs is { Count: > 0 }
            ? _tabs
            : new List<MarketplaceTabOption>
              {
                  new() { Key = "to_process", Label = "Perlu diproses" },
                  new() { Key = "processed", Label = "Telah diproses" },
                  new() { Key = "shipped", Label = "Sudah dikirim" },
                  new() { Key = "completed", Label = "Selesai" },
                  new() { Key = "all", Label = "Semua" }
              };

        foreach (var tab in tabs)
        {
            var key = tab.Key;
            var active = key == _status;
            var count = _tabCounts.TryGetValue(key, out var c) ? c : 0;
            // On the "tiktok" channel, the "to_process" chip shows only the "awaiting_shipment"
            // count. For example, with 7 awaiting shipment and 3 awaiting collection it reads 7,
            // whatever the server tab count says.
            if (_source == "tiktok" && key == "to_process")
            {
                count = _tiktokSubCounts.GetValueOrDefault("awaiting_shipment");
            }

            var fg = active ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(63, 63, 70);
            var chipPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            chipPanel.Children.Add(new TextBlock
            {
                Text = tab.Label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                Foreground = new WpfSolidBrush(fg),
                FontWeight = FontWeights.SemiBold
            });
            chipPanel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Background = active
                    ? new WpfSolidBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255))
                    : new WpfSolidBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                Child = new TextBlock
                {
                    Text = count.ToString(),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = active
                        ? System.Windows.Media.Brushes.White
                        : new WpfSolidBrush(System.Windows.Media.Color.FromRgb(82, 82, 91))
                }
            });

            // That same chip gets a tooltip listing both sub-queue counts; every other chip uses
            // the server hint.
            var hint = tab.Hint;
            if (_source == "tiktok" && key == "to_process")
            {
                var need = _tiktokSubCounts.GetValueOrDefault("awaiting_shipment");
                var transit = _tiktokSubCounts.GetValueOrDefault("awaiting_collection");
                hint = $"Belum dikerjakan: {need} menunggu pengiriman. Sudah atur kirim / menunggu kurir: {transit} (lihat filter di bawah).";
            }

            var chip = new Button
            {
                Style = (Style)FindResource("MpChip"),
                Content = chipPanel,
                Tag = key,
                ToolTip = hint,
                Margin = new Thickness(0, 0, 6, 6)
            };
            StyleSource(chip, null, active, ThemeAccent, System.Windows.Media.Colors.White);
            chip.Click += OnStatusTabClick;
            StatusTabs.Children.Add(chip);
        }

        RebuildTiktokSubTabs();
    }

    /// <summary>
    /// Shown only for "to_process" on the "tiktok" channel and cleared otherwise. Without server
    /// filters, two built-in queues are used. The two known keys always get fixed labels, while
    /// other keys keep the server label.
    /// </summary>
    private void RebuildTiktokSubTabs()
    {
        TiktokSubTabs.Children.Clear();
        var show = _source == "tiktok" && _status == "to_process";
        TiktokSubBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            return;
        }

        TiktokFilterLabel.Text = "Antrian kerja";
        var filters = _tiktokSubFilters.Count > 0
            ? _tiktokSubFilters
            : new List<MarketplaceTabOption>
              {
                  new() { Key = "awaiting_shipment", Label = "Belum dikerjakan" },
                  new() { Key = "awaiting_collection", Label = "Sudah atur kirim" }
              };

        foreach (var tab in filters)
        {
            var key = tab.Key;
            var subLabel = key switch
            {
                "awaiting_shipment" => "Belum dikerjakan",
                "awaiting_collection" => "Sudah atur kirim (menunggu kurir)",
                _ => tab.Label
            };
            var count = _tiktokSubCounts.TryGetValue(key, out var c) ? c : 0;
            AddTiktokSubChip(key, subLabel, count);
        }

        // The trailing "all" chip shows the sum of the two known queues. With 7 and 3 it shows 10,
        // and missing keys count as 0.
        var allCount = _tiktokSubCounts.GetValueOrDefault("awaiting_shipment")
            + _tiktokSubCounts.GetValueOrDefault("awaiting_collection");
        AddTiktokSubChip("all", "Semua Perlu dikirim", allCount);
    }

    /// <summary>
    /// Builds one sub-queue chip the same way as a status chip, with no tooltip and no bottom
    /// margin, since the chips sit on a single row.
    /// </summary>
    private void AddTiktokSubChip(string key, string label, int count)
    {
        var active = _tiktokSub == key;
        var fg = active ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(63, 63, 70);
        var chipPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        chipPanel.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = new WpfSolidBrush(fg),
            FontWeight = FontWeights.SemiBold
        });
        chipPanel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            Background = active
                ? new WpfSolidBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255))
                : new WpfSolidBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
            Child = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = active
                    ? System.Windows.Media.Brushes.White
                    : new WpfSolidBrush(System.Windows.Media.Color.FromRgb(82, 82, 91))
            }
        });

        var chip = new Button
        {
            Style = (Style)FindResource("MpChip"),
            Content = chipPanel,
            Tag = key,
            Margin = new Thickness(0, 0, 6, 0)
        };
        StyleSource(chip, null, active, ThemeAccent, System.Windows.Media.Colors.White);
        chip.Click += OnTiktokSubClick;
        TiktokSubTabs.Children.Add(chip);
    }

    /// <summary>
    /// Refused while any load or sync runs. _loading stays set during the sync so loads requested
    /// meanwhile are only marked pending. It is cleared just before the reload, because otherwise
    /// that LoadAsync would itself only mark a reload pending. A pending request then runs after
    /// this load finishes.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        BtnRefresh.IsEnabled = false;
        StatusText.Text = "Menyinkronkan dari marketplace…";

        try
        {
            var sync = await App.Api.RefreshMarketplaceAsync(_source);
            _syncIntervalMinutes = sync.SyncIntervalMinutes > 0 ? sync.SyncIntervalMinutes : _syncIntervalMinutes;
            _page = 1;
            _loading = false;
            await LoadAsync(refreshStats: true);

            // The headline prefers the server message. Otherwise it names the channel and reports
            // success, or completion with warnings when the sync was not Ok.
            var headline = !string.IsNullOrWhiteSpace(sync.Message)
                ? sync.Message
                : sync.Ok
                    ? $"Sinkron {(_source == "tiktok" ? "TikTok Shop" : "Shopee")} berhasil."
                    : $"Sinkron {(_source == "tiktok" ? "TikTok Shop" : "Shopee")} selesai dengan peringatan.";
            if (!string.IsNullOrWhiteSpace(sync.Message))
            {
                // Appended after the reload, because LoadAsync has already replaced the status
                // text with the footer.
                StatusText.Text = $"{StatusText.Text}, {sync.Message}";
            }

            NotifyMarketplace(sync.Ok ? "Sinkron berhasil" : "Sinkron selesai", headline, danger: !sync.Ok);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Gagal refresh";
            NotifyMarketplace("Sinkron gagal", ex.Message, danger: true);
        }
        finally
        {
            BtnRefresh.IsEnabled = true;
            _loading = false;
        }
    }

    /// <summary>
    /// When a load is running, the call only sets _reloadPending and returns at once. It does not
    /// wait for data, so callers that await it may continue before any new data exists.
    /// </summary>
    private async Task LoadAsync(bool refreshStats = false)
    {
        if (_loading)
        {
            _reloadPending = true;
            return;
        }

        _loading = true;
        StatusText.Text = "Memuat…";

        try
        {
            // The sub-queue is sent only for the "tiktok" channel's "to_process" tab and only when
            // it is not "all". In every other case it is null.
            var tiktokSub = _source == "tiktok" && _status == "to_process" && _tiktokSub != "all"
                ? _tiktokSub
                : null;
            string? fromDate = null;
            string? toDate = null;
            // "all" is sent as no period. "custom" adds the picker range as yyyy-MM-dd strings,
            // and other tags are sent unchanged.
            var datePeriod = _date == "all" ? null : _date;
            if (_date == "custom")
            {
                datePeriod = "custom";
                fromDate = RangePicker.FromDate.ToString("yyyy-MM-dd");
                toDate = RangePicker.ToDate.ToString("yyyy-MM-dd");
            }

            var response = await App.Api.GetMarketplaceOrdersAsync(
                SearchBox.Text.Trim(),
                _page,
                _source,
                _status,
                unconvertedOnly: false,
                tiktokSub,
                refreshStats,
                datePeriod,
                fromDate,
                toDate,
                sort: _sort,
                delivery: _delivery);
            _instantCount = response.InstantCount;
            RefreshInstantQuickButton();
            if (response.SyncIntervalMinutes > 0)
            {
                _syncIntervalMinutes = response.SyncIntervalMinutes;
            }

            _lastLoadedAt = DateTime.Now;
            // Null collections in the response are replaced with empty ones, so the rebuild code
            // never sees null and falls back to built-in tabs.
            _tabCounts = response.TabCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _tabs = response.Tabs ?? [];
            _tiktokSubFilters = response.TiktokSubFilters ?? [];
            _tiktokSubCounts = response.TiktokSubCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _page = Math.Max(1, response.Page);
            RebuildStatusTabs();
            OrderDateGrouping.ApplyMarketplace(response.Items);
            OrderList.ItemsSource = response.Items;
            // Each load binds new item objects, so the handlers are attached to this page's items
            // only. They keep the selection bar in step when a checkbox binding changes
            // IsSelected.
            foreach (var item in response.Items)
            {
                item.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(MarketplaceOrderItem.IsSelected))
                    {
                        RefreshSelectionBar();
                    }
                };
            }
            EmptyBox.Visibility = response.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? "Tidak ada pesanan di tab ini."
                : "Tidak ada hasil pencarian.";
            RefreshSelectionBar();
            SelectAllBox.IsChecked = false;

            // Uses the server's LastPage when positive; otherwise ceil(Total / PerPage), with
            // PerPage at least 1. For example, Total 45 and PerPage 20 give ceil(2.25) = 3, and
            // Total 0 gives 0, raised to 1.
            var lastPage = Math.Max(
                1,
                response.LastPage > 0
                    ? response.LastPage
                    : (int)Math.Ceiling(response.Total / (double)Math.Max(1, response.PerPage)));
            if (_page > lastPage)
            {
                _page = lastPage;
            }

            StatusText.Text = response.Total == 0
                ? BuildStatusFooter(0, 0)
                : BuildStatusFooter(response.Items.Count, response.Total);
            PageText.Text = $"Halaman {_page} / {lastPage}";
            PrevPageButton.IsEnabled = _page > 1;
            NextPageButton.IsEnabled = _page < lastPage;
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and the error text shown in the empty box as well as
            // in a danger toast, so SelectedItems returns nothing until a later load succeeds.
            OrderList.ItemsSource = null;
            EmptyBox.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            StatusText.Text = "Gagal memuat";
            NotifyMarketplace("Gagal memuat", ex.Message, danger: true);
        }
        finally
        {
            // The flag is cleared before the pending reload runs, so that reload can proceed. It
            // runs once, with refreshStats false.
            _loading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Blank messages are dropped. Otherwise the trimmed text goes both to the history list and to
    /// the toast.
    /// </summary>
    private void NotifyMarketplace(string title, string message, bool danger = false)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        PushMpNotif(title, message.Trim());
        ShowMpToast(title, message.Trim(), danger);
    }

    /// <summary>
    /// Two palettes: danger and normal. The glyph switches between "!" and a check mark. Restarting
    /// the timer gives each new toast the full 5 seconds, even if one is already showing.
    /// </summary>
    private void ShowMpToast(string title, string message, bool danger)
    {
        if (MpToast is null || MpToastText is null)
        {
            return;
        }

        if (MpToastTitle is not null)
        {
            MpToastTitle.Text = title;
            MpToastTitle.Foreground = new WpfSolidBrush(danger
                ? System.Windows.Media.Color.FromRgb(153, 27, 27)
                : System.Windows.Media.Color.FromRgb(180, 83, 9));
        }

        MpToastText.Text = message;
        MpToastText.Foreground = new WpfSolidBrush(danger
            ? System.Windows.Media.Color.FromRgb(127, 29, 29)
            : System.Windows.Media.Color.FromRgb(120, 53, 15));
        MpToast.Background = new WpfSolidBrush(danger
            ? System.Windows.Media.Color.FromRgb(254, 242, 242)
            : System.Windows.Media.Color.FromRgb(255, 251, 235));
        MpToast.BorderBrush = new WpfSolidBrush(danger
            ? System.Windows.Media.Color.FromRgb(248, 113, 113)
            : System.Windows.Media.Color.FromRgb(245, 158, 11));
        if (MpToastAccent is not null)
        {
            MpToastAccent.Background = new WpfSolidBrush(danger
                ? System.Windows.Media.Color.FromRgb(239, 68, 68)
                : System.Windows.Media.Color.FromRgb(245, 158, 11));
        }

        if (MpToastGlyph is not null)
        {
            MpToastGlyph.Text = danger ? "!" : "✓";
        }

        MpToast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// Dismisses the toast at once and stops the pending hide.
    /// </summary>
    private void OnMpToastClick(object sender, MouseButtonEventArgs e)
    {
        _toastTimer.Stop();
        if (MpToast is not null)
        {
            MpToast.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The newest entry goes in at index 0, and the oldest are removed until 40 remain; the 41st
    /// insert drops the last item.
    /// </summary>
    private void PushMpNotif(string title, string message)
    {
        _mpNotifs.Insert(0, new MpNotifItem(title, message));
        while (_mpNotifs.Count > 40)
        {
            _mpNotifs.RemoveAt(_mpNotifs.Count - 1);
        }

        if (MpNotifEmptyText is not null)
        {
            MpNotifEmptyText.Visibility = Visibility.Collapsed;
        }

        RefreshMpNotifBadge();
    }

    /// <summary>
    /// Counts unread entries. Zero hides the badge, and more than nine shows "9+"; for example, 12
    /// unread reads "9+".
    /// </summary>
    private void RefreshMpNotifBadge()
    {
        if (MpNotifBadge is null || MpNotifBadgeText is null)
        {
            return;
        }

        var unread = _mpNotifs.Count(n => n.IsUnread);
        if (unread <= 0)
        {
            MpNotifBadge.Visibility = Visibility.Collapsed;
            return;
        }

        MpNotifBadgeText.Text = unread > 9 ? "9+" : unread.ToString();
        MpNotifBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The empty text is recomputed before each toggle, so it shows only when the history has no
    /// entries.
    /// </summary>
    private void OnMpNotifBellClick(object sender, RoutedEventArgs e)
    {
        if (MpNotifPopup is null)
        {
            return;
        }

        if (MpNotifEmptyText is not null)
        {
            MpNotifEmptyText.Visibility = _mpNotifs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        MpNotifPopup.IsOpen = !MpNotifPopup.IsOpen;
    }

    /// <summary>
    /// Marks every entry read; the badge then hides because the unread count is 0.
    /// </summary>
    private void OnMpNotifMarkReadClick(object sender, RoutedEventArgs e)
    {
        foreach (var item in _mpNotifs)
        {
            item.IsUnread = false;
        }

        RefreshMpNotifBadge();
    }

    /// <summary>
    /// With 20 shown of 45 and a 15-minute interval, this gives "Menampilkan 20 dari 45, Sinkron
    /// otomatis ~15 menit", followed by ", diperbarui" and the HH:mm of the last successful load. A
    /// total of 0 gives "0 pesanan" instead.
    /// </summary>
    private string BuildStatusFooter(int shown, int total)
    {
        var countLabel = total == 0
            ? "0 pesanan"
            : $"Menampilkan {shown} dari {total}";
        var syncLabel = $"Sinkron otomatis ~{_syncIntervalMinutes} menit";
        if (_lastLoadedAt.HasValue)
        {
            syncLabel += $", diperbarui {_lastLoadedAt:HH:mm}";
        }

        return $"{countLabel}, {syncLabel}";
    }

    /// <summary>
    /// The overlay is shown before the request so it appears at once. _detail is assigned only
    /// after a successful fetch, so a failure closes the overlay and leaves the previous order in
    /// _detail.
    /// </summary>
    private async Task ShowDetailAsync(int orderId)
    {
        DetailOverlay.Visibility = Visibility.Visible;
        DetailScrollHost.Visibility = Visibility.Visible;

        try
        {
            var order = await App.Api.GetMarketplaceOrderAsync(orderId);
            _detail = order;

            var tiktokTheme = string.Equals(order.Source, "tiktok", StringComparison.OrdinalIgnoreCase);
            DetailSourceBar.Background = new WpfSolidBrush(tiktokTheme
                ? System.Windows.Media.Color.FromRgb(17, 17, 17)
                : System.Windows.Media.Color.FromRgb(238, 77, 45));
            DetailSourceText.Text = order.SourceLabel;
            DetailSourceIcon.Source = BrandNavIcons.TryGetImage(order.Source, attachInRow: true);
            DetailSourceIcon.Visibility = DetailSourceIcon.Source is null ? Visibility.Collapsed : Visibility.Visible;
            DetailStatusText.Text = order.StatusLabel ?? order.Status ?? "—";
            DetailOrderId.Text = order.ExternalOrderId;
            // Header parts join in order: date label, "INSTAN" for instant orders, trimmed
            // courier, and for instant orders only the ship-by limit. Empty parts are skipped.
            var headerParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(order.DateLabel))
            {
                headerParts.Add(order.DateLabel);
            }
            if (order.IsInstant)
            {
                headerParts.Add("INSTAN");
            }
            if (!string.IsNullOrWhiteSpace(order.Courier))
            {
                headerParts.Add(order.Courier.Trim());
            }
            if (order.IsInstant && !string.IsNullOrWhiteSpace(order.ShipByLabel))
            {
                headerParts.Add("Batas kirim " + order.ShipByLabel);
            }
            DetailDate.Text = string.Join(", ", headerParts);
            DetailBuyer.Text = order.BuyerLabel;
            DetailPhone.Text = string.IsNullOrWhiteSpace(order.BuyerPhone) ? "" : order.BuyerPhone;
            DetailPhone.Visibility = string.IsNullOrWhiteSpace(order.BuyerPhone) ? Visibility.Collapsed : Visibility.Visible;
            DetailAddress.Text = string.IsNullOrWhiteSpace(order.ShippingAddress) ? "—" : order.ShippingAddress;
            DetailItems.ItemsSource = order.Items;
            DetailTotal.Text = order.TotalLabel;
            BindFeeBreakdown(order);

            // One status line is chosen in priority order: POS invoice number, converted without
            // invoice, warehouse prepared (with the preparer's name when known), stock allocated,
            // or none.
            if (!string.IsNullOrWhiteSpace(order.InvoiceNumber))
            {
                DetailInvoice.Text = "Invoice POS: " + order.InvoiceNumber;
                DetailInvoice.Visibility = Visibility.Visible;
            }
            else if (order.Converted)
            {
                DetailInvoice.Text = "Sudah dikonversi ke POS";
                DetailInvoice.Visibility = Visibility.Visible;
            }
            else if (order.Prepared)
            {
                var who = string.IsNullOrWhiteSpace(order.PreparedByName)
                    ? ""
                    : ", " + order.PreparedByName;
                DetailInvoice.Text = $"Gudang siap{who} — lanjut packing / label / konversi";
                DetailInvoice.Visibility = Visibility.Visible;
            }
            else if (order.StockAllocated)
            {
                DetailInvoice.Text = "Stok sudah dipotong, menunggu gudang siap";
                DetailInvoice.Visibility = Visibility.Visible;
            }
            else
            {
                DetailInvoice.Visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrWhiteSpace(order.TrackingNumber))
            {
                DetailTracking.Text = "Resi: " + order.TrackingNumber;
                DetailTracking.Visibility = Visibility.Visible;
            }
            else
            {
                DetailTracking.Visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrWhiteSpace(order.ConversionNote))
            {
                DetailNote.Text = order.ConversionNote;
                DetailNote.Visibility = Visibility.Visible;
            }
            else
            {
                DetailNote.Visibility = Visibility.Collapsed;
            }

            // Convert follows the server's CanConvert flag. Packing stays available until the
            // order is converted, and its caption changes once packing proof exists.
            ConvertButton.Visibility = order.CanConvert ? Visibility.Visible : Visibility.Collapsed;
            PackingButton.Visibility = !order.Converted ? Visibility.Visible : Visibility.Collapsed;
            PackingButton.Content = order.HasSalesPackingProof
                ? "Pengerjaan lagi"
                : "Pengerjaan packing";
        }
        catch (Exception ex)
        {
            CloseDetailOverlay();
            MessageBox.Show(ex.Message, "Marketplace", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Needs an order in the overlay with a positive id; otherwise the click is ignored.
    /// </summary>
    private async void OnPackingClick(object sender, RoutedEventArgs e)
    {
        if (_detail is null || _detail.Id <= 0) return;
        await OpenPackingPageAsync(_detail.Id);
    }

    /// <summary>
    /// Offered after a single label is opened. The default is Yes, so pressing Enter goes straight
    /// to packing.
    /// </summary>
    private async Task OfferPackingAfterLabelAsync(int orderId)
    {
        var confirm = MessageBox.Show(
            "Label sudah dibuka.\n\nLanjut ke halaman Pengerjaan (Mulai rekam webcam)?",
            "Pengerjaan",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);
        if (confirm == MessageBoxResult.Yes)
        {
            await OpenPackingPageAsync(orderId);
        }
    }

    /// <summary>
    /// The card is hidden only when there is no breakdown, no fee total and no net estimate. Each
    /// figure prefers the breakdown, then the order-level value, then a fallback: gross falls back
    /// to the order total, deductions to 0, and net to max(0, gross − deductions). For example,
    /// 100000 gross with 12500 deducted gives 87500, and deductions above gross give 0.
    /// </summary>
    private void BindFeeBreakdown(MarketplaceOrderDetail order)
    {
        var breakdown = order.FeeBreakdown;
        if (breakdown is null && order.FeeTotal is null && order.FeeNetEstimate is null)
        {
            DetailFeeCard.Visibility = Visibility.Collapsed;
            return;
        }

        DetailFeeCard.Visibility = Visibility.Visible;
        var quality = order.FeeDataQualityLabel ?? breakdown?.FeeDataQualityLabel ?? "—";
        DetailFeeQualityText.Text = quality;

        var gross = breakdown?.FeeGross ?? order.FeeGross ?? order.Total;
        var deducted = breakdown?.FeeTotal ?? order.FeeTotal ?? 0m;
        var net = breakdown?.FeeNetEstimate ?? order.FeeNetEstimate ?? Math.Max(0m, gross - deducted);
        DetailFeeSummary.Text =
            $"Omzet Rp {gross:N0}, Potongan Rp {deducted:N0}, Estimasi cair Rp {net:N0}";

        // Itemised deductions are shown when present, otherwise the general lines, otherwise an
        // empty list.
        var lines = breakdown?.Deductions is { Count: > 0 }
            ? breakdown.Deductions
            : breakdown?.Lines ?? new List<MarketplaceFeeLine>();
        DetailFeeLines.ItemsSource = lines;

        // The hint appears only for the "tiktok" channel when the fee data quality is "partial" or
        // "missing" (any letter case), or when no lines are listed.
        var tiktokMissing = string.Equals(order.Source, "tiktok", StringComparison.OrdinalIgnoreCase)
            && (string.Equals(order.FeeDataQuality, "partial", StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.FeeDataQuality, "missing", StringComparison.OrdinalIgnoreCase)
                || lines.Count == 0);
        DetailFeeHint.Text = tiktokMissing
            ? "Data komisi TikTok dari Ginee sering kosong. Lengkapi lewat Upload Excel settlement."
            : "";
        DetailFeeHint.Visibility = tiktokMissing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the settlement import as a modal window owned by this view's window. A channel other
    /// than the two known keys falls back to "tiktok" here.
    /// </summary>
    private void OnSettlementUploadClick(object sender, RoutedEventArgs e)
    {
        var channel = _source is "tiktok" or "shopee" ? _source : "tiktok";
        var dlg = new MarketplaceSettlementImportWindow(channel)
        {
            Owner = Window.GetWindow(this),
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// A server message with no items is shown as information instead of opening an empty returns
    /// window. The fallback channel here is "shopee".
    /// </summary>
    private async void OnReturnsClick(object sender, RoutedEventArgs e)
    {
        var channel = _source is "tiktok" or "shopee" ? _source : "shopee";
        try
        {
            var response = await App.Api.GetMarketplaceReturnsAsync(channel);
            if (!string.IsNullOrWhiteSpace(response.Message) && response.Items.Count == 0)
            {
                MessageBox.Show(response.Message, "Retur / Refund", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new MarketplaceReturnsWindow(channel, response.Items)
            {
                Owner = Window.GetWindow(this),
            };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Retur / Refund", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Loads the reconciliation data for the channel and shows it in a modal window; API errors
    /// become a warning box.
    /// </summary>
    private async void OnReconcileClick(object sender, RoutedEventArgs e)
    {
        var channel = _source is "tiktok" or "shopee" ? _source : "shopee";
        try
        {
            var data = await App.Api.GetMarketplaceReconciliationAsync(channel);
            var dlg = new MarketplaceReconciliationWindow(channel, data)
            {
                Owner = Window.GetWindow(this),
            };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Rekonsiliasi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
