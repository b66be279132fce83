/*
 * Runs the logistics admin screen as one control whose body is swapped by tab key instead of
 * opening new windows. The constructor, called directly or through the static factory methods,
 * sorts the given NavItem by route, module and label into an approval-inbox flag, an admin page, a
 * warehouse-opname flag and a starting tab. On Loaded, SwitchTabAsync normalizes the key, updates
 * the hub strip, the purchase filter, the tab styling and the main window title, then awaits the
 * matching Build method and puts its result into _host. A sequence counter lets only the newest
 * switch write into the host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Net.Http;
using System.Windows.Documents;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Satu layar native admin logistics (pembelian + stok) — tab dalam satu shell,
/// tanpa membuka jendela lain.
/// Crumb: Pembelian › PO | Receiving; Stok › Opname | Transfer | Salah baju.
/// </summary>
public sealed partial class LogisticsAdminView : UserControl
{
    /// <summary>
    /// Banner shown above the page body for a short message; it starts collapsed and _flashTimer
    /// hides it again.
    /// </summary>
    private readonly Border _flash;
    private readonly TextBlock _flashText;
    /// <summary>
    /// After four seconds the Tick handler set up in the constructor collapses the banner and stops
    /// the timer, so each message shows once and does not re-arm.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly TextBlock _eyebrow;
    private readonly TextBlock _titleText;
    private readonly Border _hubTabStrip;
    /// <summary>
    /// Holds the tab buttons in a horizontal row inside _hubTabStrip; BuildHubTabs clears and
    /// refills it whenever the hub changes.
    /// </summary>
    private readonly StackPanel _hubTabHost = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    /// <summary>
    /// Tab keys match case-insensitively here, which fits the OrdinalIgnoreCase comparison
    /// SyncHubTabStyles uses against _activeTab.
    /// </summary>
    private readonly Dictionary<string, Button> _hubTabButtons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-child page area: each tab switch clears it and adds either a loading message, the
    /// built page or an error text.
    /// </summary>
    private readonly Grid _host = new();
    /// <summary>
    /// Incremented on every SwitchTabAsync call; a load that finishes after a newer switch sees a
    /// different value and drops its result.
    /// </summary>
    private int _switchSeq;

    private string _activeTab = "ringkasan";
    private readonly string _initialTab;
    /// <summary>
    /// Hub group for the active tab, "pembelian", "stok" or null; it stays null in approval inbox
    /// mode, which keeps the hub strip hidden.
    /// </summary>
    private string? _hub;
    private string _fpPane = "open";
    private readonly bool _approvalInboxMode;
    private readonly bool _warehouseOpnameMode;
    /// <summary>
    /// Purchase list filter; the constructor sets it from DefaultPembelianFilter, and
    /// SwitchTabAsync resets it when "po" is entered from another tab or sets it to "stock" for
    /// "restock".
    /// </summary>
    private string _pembelianFilter = "open";
    private string _pembelianSearch = "";
    private string _stockBand = "below";
    private string _stockSearch = "";
    private string _discrepancyType = "loan";
    private string _historyFilter = "done";
    /// <summary>
    /// Draft entries keyed by exact, case-sensitive string.
    /// </summary>
    private readonly Dictionary<string, string> _buyQtyDraft = new(StringComparer.Ordinal);

    private LogisticsAdminDashboardResponse? _dashData;
    private Canvas? _statusChart;
    private int? _selectedPoId;
    private int? _selectedSalesPoId;
    private int? _selectedOpnameId;
    private int? _countDocId;

    private const double RestockPhotoCol = 84;
    private const double RestockNameCol = 270;
    private const int RestockPageSize = 24;

    /// <summary>
    /// XAML text for a CalendarDayButton style, with triggers for hover, today, inactive, selected
    /// and blacked-out days; as a string it must be parsed before it can be used as a Style.
    /// </summary>
    private const string CalendarDayButtonStyleXaml =
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
        "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n" +
        "       xmlns:primitives=\"clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework\"\r\n" +
        "       TargetType=\"primitives:CalendarDayButton\">\r\n" +
        "  <Setter Property=\"Foreground\" Value=\"#0F172A\"/>\r\n" +
        "  <Setter Property=\"Background\" Value=\"Transparent\"/>\r\n" +
        "  <Setter Property=\"MinWidth\" Value=\"26\"/>\r\n" +
        "  <Setter Property=\"MinHeight\" Value=\"24\"/>\r\n" +
        "  <Setter Property=\"HorizontalContentAlignment\" Value=\"Center\"/>\r\n" +
        "  <Setter Property=\"VerticalContentAlignment\" Value=\"Center\"/>\r\n" +
        "  <Setter Property=\"Template\">\r\n" +
        "    <Setter.Value>\r\n" +
        "      <ControlTemplate TargetType=\"primitives:CalendarDayButton\">\r\n" +
        "        <Border x:Name=\"Bd\" Background=\"{TemplateBinding Background}\" BorderBrush=\"Transparent\"\r\n" +
        "                BorderThickness=\"1\" CornerRadius=\"3\" Margin=\"1\">\r\n" +
        "          <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>\r\n" +
        "        </Border>\r\n" +
        "        <ControlTemplate.Triggers>\r\n" +
        "          <Trigger Property=\"IsMouseOver\" Value=\"True\">\r\n" +
        "            <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"#F1F5F9\"/>\r\n" +
        "          </Trigger>\r\n" +
        "          <Trigger Property=\"IsToday\" Value=\"True\">\r\n" +
        "            <Setter TargetName=\"Bd\" Property=\"BorderBrush\" Value=\"#94A3B8\"/>\r\n" +
        "          </Trigger>\r\n" +
        "          <Trigger Property=\"IsInactive\" Value=\"True\">\r\n" +
        "            <Setter Property=\"Foreground\" Value=\"#94A3B8\"/>\r\n" +
        "          </Trigger>\r\n" +
        "          <Trigger Property=\"IsSelected\" Value=\"True\">\r\n" +
        "            <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"#0F172A\"/>\r\n" +
        "            <Setter Property=\"Foreground\" Value=\"White\"/>\r\n" +
        "          </Trigger>\r\n" +
        "          <Trigger Property=\"IsBlackedOut\" Value=\"True\">\r\n" +
        "            <Setter Property=\"Foreground\" Value=\"#CBD5E1\"/>\r\n" +
        "            <Setter TargetName=\"Bd\" Property=\"Background\" Value=\"Transparent\"/>\r\n" +
        "          </Trigger>\r\n" +
        "        </ControlTemplate.Triggers>\r\n" +
        "      </ControlTemplate>\r\n" +
        "    </Setter.Value>\r\n" +
        "  </Setter>\r\n" +
        "</Style>";

    private System.Windows.Controls.Primitives.UniformGrid? _rsGrid;
    private StackPanel? _rsMoreHost;
    private StackPanel? _rsTabs;
    private StackPanel? _rsCartList;
    private TextBlock? _rsCartSummary;
    private ScrollViewer? _rsScroll;
    private DispatcherTimer? _rsSearchTimer;
    private bool _rsCanBuyDirect;
    private bool _rsBandChosen;
    private List<RestockGroup> _rsGroups = new();
    /// <summary>
    /// Lookup keyed by exact string that pairs each entry with the RestockGroup it belongs to.
    /// </summary>
    private readonly Dictionary<string, (RestockGroup, RestockWatchItemDto)> _rsIndex = new(StringComparer.Ordinal);
    private string _rsSearch = "";
    /// <summary>
    /// Starts at one page of RestockPageSize items.
    /// </summary>
    private int _rsLimit = RestockPageSize;
    private string _rsCategory = "";

    /// <summary>
    /// Opens the screen as the pre-order approval inbox; ResolveAdminPage maps this NavItem to
    /// "preorder" and the constructor starts it on "po".
    /// </summary>
    public static LogisticsAdminView ForAdminPoApproval()
    {
        return new LogisticsAdminView(new NavItem { Label = "Approval Pre-Order", Route = "admin.po-approval", Tab = "po", NativeModule = "admin-po-approval" });
    }

    /// <summary>Halaman inbox admin: "approval", "purchasing" atau "preorder"; kosong untuk mode non-inbox.</summary>
    private readonly string _adminPage = "";

    /// <summary>
    /// Checks the purchase-approval markers first, then purchasing, and falls back to "preorder"
    /// only for other approval-inbox items. For example, route "admin.po-approval" matches neither
    /// of the first two checks, IsApprovalInbox returns true, so the result is "preorder"; a
    /// NavItem with no inbox markers gives "".
    /// </summary>
    private static string ResolveAdminPage(NavItem? item)
    {
        var route = (item?.Route ?? string.Empty).Trim().ToLowerInvariant();
        var module = (item?.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        if (route.Contains("admin.purchase-approval") || module == "admin-purchase-approval")
            return "approval";
        if (route.Contains("admin.purchasing") || module == "admin-purchasing")
            return "purchasing";
        if (!IsApprovalInbox(item)) return "";
        return "preorder";
    }

    /// <summary>
    /// The default arm covers both "preorder" and the empty non-inbox page.
    /// </summary>
    private string AdminPageTitle() => _adminPage switch
    {
        "approval" => "Approval Pembelian",
        "purchasing" => "Purchasing",
        _ => "Approval Pre-Order",
    };

    /// <summary>
    /// "purchasing" and the empty page both fall to "open" through the default arm.
    /// </summary>
    private string DefaultPembelianFilter() => _adminPage switch
    {
        "approval" => "pending",
        "preorder" => "po",
        _ => "open",
    };

    public static LogisticsAdminView ForAdminPurchaseApproval()
    {
        return new LogisticsAdminView(new NavItem { Label = "Approval Pembelian", Route = "admin.purchase-approval", Tab = "po", NativeModule = "admin-purchase-approval" });
    }

    public static LogisticsAdminView ForAdminPurchasing()
    {
        return new LogisticsAdminView(new NavItem { Label = "Purchasing", Route = "admin.purchasing", Tab = "po", NativeModule = "admin-purchasing" });
    }

    /// <summary>
    /// Tab "receiving" is not one of the keys ResolveInitialTab accepts, and neither route nor
    /// label matches its checks, so that method returns "ringkasan"; the constructor then replaces
    /// it with "receiving" because IsWarehouseReceiving matches.
    /// </summary>
    public static LogisticsAdminView ForWarehouseReceiving()
    {
        return new LogisticsAdminView(new NavItem { Label = "Receiving", Route = "logistics.warehouse.receiving", Tab = "receiving", NativeModule = "logistics-warehouse-receiving" });
    }

    /// <summary>
    /// Tab "stok" resolves to "opname", and IsWarehouseOpname also matches, so the screen opens on
    /// opname in warehouse mode, hub "stok", with the transfer tab left out.
    /// </summary>
    public static LogisticsAdminView ForWarehouseStockControl()
    {
        return new LogisticsAdminView(new NavItem { Label = "Stock Control", Route = "logistics.warehouse.stock", Tab = "stok", NativeModule = "logistics-warehouse-stock" });
    }

    /// <summary>
    /// An item counts as an inbox if its route or module names any of the three admin pages, or if
    /// its label contains one of the listed phrases; inputs are trimmed and lower-cased first, so
    /// null fields act as empty text.
    /// </summary>
    private static bool IsApprovalInbox(NavItem? item)
    {
        var route = (item?.Route ?? string.Empty).Trim().ToLowerInvariant();
        var module = (item?.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        var label = (item?.Label ?? string.Empty).Trim().ToLowerInvariant();
        var inbox = route.Contains("admin.po-approval")
            || route.Contains("admin.purchase-approval")
            || route.Contains("admin.purchasing")
            || module == "admin-po-approval"
            || module == "admin-purchase-approval"
            || module == "admin-purchasing";
        return inbox || label.Contains("persetujuan po") || label.Contains("persetujuan faktur") || label.Contains("approval pre-order");
    }

    private static bool IsWarehouseReceiving(NavItem? item)
    {
        var module = (item?.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        var route = (item?.Route ?? string.Empty).Trim().ToLowerInvariant();
        return module == "logistics-warehouse-receiving" || route.Contains("logistics.warehouse.receiving");
    }

    private static bool IsWarehouseOpname(NavItem? item)
    {
        var module = (item?.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        var route = (item?.Route ?? string.Empty).Trim().ToLowerInvariant();
        return module == "logistics-warehouse-stock" || route.Contains("logistics.warehouse.stock");
    }

    /// <summary>
    /// Warehouse stock mode turns opname scheduling off; every other mode allows it.
    /// </summary>
    private bool CanScheduleOpname() => !_warehouseOpnameMode;

    public LogisticsAdminView(NavItem? navItem = null)
    {
        // _adminPage must be set before DefaultPembelianFilter runs, because that method switches
        // on it.
        _approvalInboxMode = IsApprovalInbox(navItem);
        _adminPage = ResolveAdminPage(navItem);
        _pembelianFilter = DefaultPembelianFilter();
        _warehouseOpnameMode = IsWarehouseOpname(navItem);
        // Inbox items always start on "po"; the warehouse checks below come after and can still
        // replace the starting tab.
        _initialTab = _approvalInboxMode ? "po" : ResolveInitialTab(navItem);
        if (_warehouseOpnameMode)
            _initialTab = "opname";
        else if (IsWarehouseReceiving(navItem))
            _initialTab = "receiving";

        _activeTab = _initialTab;
        // Computed from the final starting tab so BuildHubTabs below already knows which strip to
        // show.
        _hub = _approvalInboxMode ? null : ResolveHub(_initialTab);

        Background = UiTheme.PageBg;
        FontFamily = UiTheme.Font;

        _flashText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _flash = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 12),
            Visibility = Visibility.Collapsed,
            Child = _flashText
        };
        // Stopping the timer inside Tick makes the banner hide once per message rather than on
        // every interval.
        _flashTimer.Tick += (_, _) => { _flash.Visibility = Visibility.Collapsed; _flashTimer.Stop(); };

        _eyebrow = new TextBlock
        {
            Text = "PROCUREMENT",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.Brand700,
            Visibility = Visibility.Collapsed
        };
        // The title is kept collapsed; SwitchTabAsync updates its text but leaves it hidden, and
        // the visible page title goes to MainWindow through SyncWindowTitle.
        _titleText = new TextBlock
        {
            Text = TitleForTab(_initialTab, _approvalInboxMode),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 2, 0, 8),
            Visibility = Visibility.Collapsed
        };
        _hubTabStrip = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
            Child = _hubTabHost
        };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        header.Children.Add(_eyebrow);
        header.Children.Add(_titleText);

        var stack = new StackPanel { Margin = new Thickness(20, 12, 20, 0) };
        stack.Children.Add(header);
        stack.Children.Add(_hubTabStrip);
        stack.Children.Add(_flash);

        var content = new DockPanel();
        DockPanel.SetDock(stack, Dock.Top);
        content.Children.Add(stack);
        _host.Margin = new Thickness(20, 4, 20, 20);
        content.Children.Add(_host);

        Content = content;

        // Builds the strip for the starting hub before first display, so the active tab is already
        // styled when the page loads.
        BuildHubTabs();

        // The first page load waits for Loaded, so SyncWindowTitle can reach the hosting
        // MainWindow; WPF can raise Loaded again when the control is re-attached, and each time
        // the starting tab is reloaded.
        Loaded += async (_, _) =>
        {
            await SwitchTabAsync(_initialTab);
        };
        // Stops a pending banner timer when the control leaves the visual tree.
        Unloaded += (_, _) => _flashTimer.Stop();
    }

    /// <summary>
    /// The explicit Tab field wins, then the route, then the label, and each stage returns on its
    /// first match, so the order of the checks decides the result. For example, a label "Stock
    /// Control" with empty Tab and Route passes the first two stages and returns "opname"; the
    /// broad "po" label check comes last so the more specific labels match first.
    /// </summary>
    private static string ResolveInitialTab(NavItem? item)
    {
        var tab = (item?.Tab ?? string.Empty).Trim().ToLowerInvariant();
        if (tab == "pembelian") return "po";
        if (tab == "stok") return "opname";
        if (tab is "ringkasan" or "po" or "receipt" or "restock" or "opname" or "transfer" or "salah-baju") return tab;
        if (tab == "adjustment") return "receipt";

        var route = (item?.Route ?? string.Empty).Trim().ToLowerInvariant();
        if (route.Contains("opname")) return "opname";
        if (route.Contains("transfer")) return "transfer";
        if (route.Contains("receipt") || route.Contains("adjustment")) return "receipt";
        if (route.Contains("mismatch") || route.Contains("salah")) return "salah-baju";
        if (route.Contains(".po") || route.Contains("purchase")) return "po";

        var label = (item?.Label ?? string.Empty).Trim().ToLowerInvariant();
        if (label.Contains("stock control") || label == "stok") return "opname";
        if (label.Contains("transfer")) return "transfer";
        if (label.Contains("opname")) return "opname";
        if (label.Contains("barang masuk") || label.Contains("receipt") || label.Contains("penyesuaian") || label.Contains("adjustment")) return "receipt";
        if (label.Contains("discrepancy") || label.Contains("pindahan") || label.Contains("salah baju") || label.Contains("tukar")) return "salah-baju";
        if (label.Contains("restock")) return "restock";
        if (label.Contains("pembelian") || label.Contains("purchase") || label.Contains("faktur") || label.Contains("po")) return "po";
        return "ringkasan";
    }

    /// <summary>
    /// Maps each tab to its hub; "ringkasan", "restock", "receiving" and unknown keys give null,
    /// which hides the hub strip.
    /// </summary>
    private static string? ResolveHub(string tab)
    {
        return tab switch
        {
            "po" or "receipt" or "pembelian" => "pembelian",
            "opname" or "transfer" or "salah-baju" or "stok" => "stok",
            _ => null
        };
    }

    private static string TitleForTab(string key, bool approvalInbox = false)
    {
        return key switch
        {
            "po" => approvalInbox ? "Approval Pre-Order" : "Purchasing",
            "receipt" or "receiving" => "Receiving",
            "opname" => "Stock Opname",
            "transfer" => "Stock Transfer",
            "salah-baju" => "Stock Discrepancy",
            "restock" => "Restock Alert",
            "pembelian" => "Purchasing",
            "stok" => "Stock Control",
            _ => "Dashboard",
        };
    }

    /// <summary>
    /// Clearing both the panel and the dictionary first keeps the buttons and their lookup in step
    /// when the hub changes.
    /// </summary>
    private void BuildHubTabs()
    {
        _hubTabHost.Children.Clear();
        _hubTabButtons.Clear();

        // The strip is shown only for the stok hub, so a pembelian or null hub returns here with
        // the strip collapsed.
        if (_hub is null or "pembelian")
        {
            _hubTabStrip.Visibility = Visibility.Collapsed;
            return;
        }

        _hubTabStrip.Visibility = Visibility.Visible;
        // In warehouse opname mode the transfer tab is left out, which matches SwitchTabAsync
        // sending "transfer" to "opname" in that mode.
        var tabs = _hub == "pembelian"
            ? new[] { ("po", "Purchasing"), ("receipt", "Receiving") }
            : _warehouseOpnameMode
                ? new[] { ("opname", "Stock Opname"), ("salah-baju", "Stock Discrepancy") }
                : new[] { ("opname", "Stock Opname"), ("transfer", "Stock Transfer"), ("salah-baju", "Stock Discrepancy") };

        foreach (var (key, label) in tabs)
        {
            var btn = new Button
            {
                Content = label,
                Tag = key,
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85))
            };
            btn.Template = HubTabTemplate(false);
            // The key is read back from Tag at click time and passed to SwitchTabAsync, which does
            // all the state and style updates.
            btn.Click += async (_, _) =>
            {
                if (btn.Tag is string k)
                    await SwitchTabAsync(k);
            };
            _hubTabButtons[key] = btn;
            _hubTabHost.Children.Add(btn);
        }

        SyncHubTabStyles();
    }

    private void SyncHubTabStyles()
    {
        // Active means the button key equals _activeTab ignoring case; that button gets the filled
        // template and white text, and the others get the transparent one.
        foreach (var (key, btn) in _hubTabButtons)
        {
            var active = string.Equals(key, _activeTab, StringComparison.OrdinalIgnoreCase);
            btn.Template = HubTabTemplate(active);
            // Foreground is set on the button rather than in the template, because the
            // ContentPresenter in the template inherits it.
            btn.Foreground = new SolidColorBrush(active ? Colors.White : Color.FromRgb(51, 65, 85));
        }
    }

    /// <summary>
    /// Builds a fresh template for every call; the only difference between active and inactive is
    /// the Border background.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate HubTabTemplate(bool active)
    {
        var t = new System.Windows.Controls.ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "Bd";
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        bd.SetValue(Border.PaddingProperty, new Thickness(14, 0, 14, 0));
        bd.SetValue(Border.BackgroundProperty, active
            ? new SolidColorBrush(Color.FromRgb(2, 132, 199))
            : Brushes.Transparent);
        var cp = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        return t;
    }

    /// <summary>
    /// Hub keys are turned into their first tab before anything else, so "pembelian" opens "po" and
    /// "stok" opens "opname".
    /// </summary>
    private async Task SwitchTabAsync(string key)
    {
        if (key == "pembelian")
            key = "po";
        else if (key == "stok")
            key = "opname";
        if (_warehouseOpnameMode && key == "transfer")
            key = "opname";

        // Taken before any await; each later write to _host checks it against _switchSeq so only
        // the most recent switch can replace the content.
        var seq = ++_switchSeq;
        var prevTab = _activeTab;
        _activeTab = key;
        var nextHub = _approvalInboxMode ? null : ResolveHub(key);
        // The strip is rebuilt only when the hub group changes; moving between tabs of one hub
        // only restyles the existing buttons.
        var hubChanged = !string.Equals(_hub, nextHub, StringComparison.OrdinalIgnoreCase);
        if (hubChanged)
        {
            _hub = nextHub;
            BuildHubTabs();
        }

        // Going between "po" and "receipt" keeps the user's purchase filter, while entering "po"
        // from any other tab resets it to the page default.
        if (key == "po" && !string.Equals(prevTab, "po", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(prevTab, "receipt", StringComparison.OrdinalIgnoreCase))
        {
            _pembelianFilter = DefaultPembelianFilter();
        }
        else if (key == "restock")
            _pembelianFilter = "stock";

        _titleText.Text = TitleForTab(key, _approvalInboxMode);
        _titleText.Visibility = Visibility.Collapsed;
        _eyebrow.Visibility = Visibility.Collapsed;
        SyncHubTabStyles();
        SyncWindowTitle(key);

        // Clears the old page and shows a loading message straight away, so stale content is not
        // left visible during the await.
        _host.Children.Clear();
        ShowHostMessage("Memuat…");

        try
        {
            // Each key awaits its own builder; "transfer" is built at once, and an unknown key
            // gives a muted message.
            UIElement content = key switch
            {
                "ringkasan" => await BuildRingkasanAsync(),
                "po" => await BuildPurchaseOrdersAsync(),
                "receipt" => await BuildReceiptFormAsync(),
                "receiving" => await BuildWarehouseReceivingAsync(),
                "restock" => await BuildRestockAlertAsync(),
                "opname" => await BuildOpnameAsync(),
                "transfer" => new StockTransferAdminView(true),
                "salah-baju" => await BuildWrongItemMismatchesAsync(),
                _ => TextBlockMuted("Halaman tidak dikenal.")
            };
            // A newer switch has started, so this result is dropped and the newer page is left in
            // place.
            if (seq != _switchSeq) return;
            _host.Children.Clear();
            _host.Children.Add(content);
        }
        catch (Exception ex)
        {
            if (seq != _switchSeq) return;
            _host.Children.Clear();
            _host.Children.Add(TextBlockDanger(ex.Message));
        }
    }

    private void SyncWindowTitle(string key)
    {
        // Does nothing before the control is loaded or when it is not hosted in MainWindow.
        if (!IsLoaded || Window.GetWindow(this) is not MainWindow mw) return;
        mw.PageTitleText.Text = key switch
        {
            "po" => _approvalInboxMode ? AdminPageTitle() : "Purchasing",
            "receipt" or "receiving" => "Receiving",
            "restock" => _adminPage == "purchasing" ? "Purchasing" : "Restock Alert",
            "opname" or "transfer" or "salah-baju" or "stok" => "Stock Control",
            _ => _approvalInboxMode ? TitleForTab(key, true) : "Dashboard",
        };
    }

    /// <summary>
    /// Sets the filter to "stock" itself as well, so the restock page gets that filter even if this
    /// method is called outside SwitchTabAsync, then hands the fetched overview to
    /// BuildRestockAlertPage.
    /// </summary>
    private async Task<UIElement> BuildRestockAlertAsync()
    {
        _pembelianFilter = "stock";
        var data = await App.Api.GetPurchaseOrderOverviewAsync(false);
        return BuildRestockAlertPage(data);
    }
}
