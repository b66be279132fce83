/*
 * Drives a WPF accounting screen that shows one section at a time, chosen by a mode string: a home
 * summary, expenses, a financial report, receivables, a tax pack, a balance sheet, or a hosted
 * payment inbox. The constructor normalizes the incoming mode and maps it to an optional hub,
 * which adds a tab strip for switching between related sections. It then shows the matching panel
 * and loads data once the control is loaded. Each Load*Async method fetches a response from
 * App.Api, caches it in a field and passes it to an Apply/Bind method that fills the controls, so
 * privacy toggles and canvas resizes can redraw without refetching. The _suppress* flags are
 * raised while code changes a selector itself, so the matching change handler does not start a
 * reload.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Pusat akuntansi: Piutang &amp; Cek Bayar; Keuangan &amp; Neraca.</summary>
public partial class AccountingModuleView : UserControl
{
    /// <summary>
    /// Indonesian culture used for date labels and for formatting and parsing expense amounts,
    /// whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");
    /// <summary>
    /// Hub tab buttons keyed by tab key, case-insensitively, so SyncHubTabStyles can match them
    /// against _mode.
    /// </summary>
    private readonly Dictionary<string, Button> _hubTabButtons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current tab key from NormalizeMode or from the hub strip; every switch, load and rebind
    /// dispatches on it.
    /// </summary>
    private string? _mode;
    /// <summary>
    /// "laporan" or "piutang" when the entry mode belongs to a hub, otherwise null, which hides the
    /// tab strip; fixed at construction.
    /// </summary>
    private readonly string? _hub;

    /// <summary>
    /// One-based page sent to the expense query; reset to 1 on every filter change and clamped to
    /// the last page after a load.
    /// </summary>
    private int _expensePage = 1;
    /// <summary>
    /// Category value sent to the expense query; null when the "Semua kategori" entry or nothing is
    /// selected.
    /// </summary>
    private string? _expenseCategoryFilter;
    /// <summary>
    /// Expense date bounds; both null for the "all" preset, which leaves the query unbounded by
    /// date.
    /// </summary>
    private DateTime? _expenseFrom;
    private DateTime? _expenseTo;
    /// <summary>
    /// Last expense date preset tag; "custom" gates the range picker's Applied handler and chooses
    /// the label in DescribeExpenseFilter.
    /// </summary>
    private string _expenseDatePreset = "all";
    /// <summary>
    /// Date in the add/edit expense form, kept without a time part and sent as yyyy-MM-dd.
    /// </summary>
    private DateTime _expenseFormDate = DateTime.Today;
    /// <summary>
    /// Raised while LoadExpensesAsync replaces the category filter items, so CategoryFilter_Changed
    /// does not start another load.
    /// </summary>
    private bool _suppressCategoryFilter;
    /// <summary>
    /// Raised while the form calendar is preset to the current form date, so
    /// ExpenseDateCalendar_Changed ignores that selection.
    /// </summary>
    private bool _suppressExpenseFormCalendar;
    /// <summary>
    /// As-of date for the balance sheet; its calendar uses the suppression flag below in the same
    /// way as the expense form calendar.
    /// </summary>
    private DateTime _balanceAsOfDate = DateTime.Today;
    private bool _suppressBalanceCalendar;
    /// <summary>
    /// Categories and payment methods from the last expense load; ResetExpenseForm and
    /// DescribeExpenseFilter read them.
    /// </summary>
    private List<OptionItem> _categories = new();
    private List<OptionItem> _paymentMethods = new();

    /// <summary>
    /// Created on first entry to the payment tab and reused afterwards.
    /// </summary>
    private PaymentInboxModuleView? _paymentInbox;
    /// <summary>
    /// Revenue-by-channel rows of the latest report, reused by RenderReportCharts to build the
    /// revenue donut.
    /// </summary>
    private List<AccountingReportChannelRow> _reportChannels = new();
    /// <summary>
    /// Active report preset (today, week, month or custom); decides which period button looks
    /// active.
    /// </summary>
    private string _reportPeriod = "month";
    private bool _suppressTaxPeriod;
    private bool _suppressComplimentFilter;
    /// <summary>
    /// Salesperson filter for compliments; null means all. It survives reloads of the home summary.
    /// </summary>
    private int? _complimentUserId;
    /// <summary>
    /// Latest compliment data; its From/To bound the refetch when the sales filter changes.
    /// </summary>
    private AccountingComplimentResponse? _complimentData;
    /// <summary>
    /// Chart payloads kept so a canvas resize can redraw without a new request.
    /// </summary>
    private AccountingChartsPayload? _homeCharts;
    private AccountingChartsPayload? _reportCharts;
    /// <summary>
    /// True while a PDF export runs.
    /// </summary>
    private bool _reportPdfBusy;
    /// <summary>
    /// Latest response of each section, kept so RebindPrivacySensitiveUi can redraw the active
    /// section when masking toggles.
    /// </summary>
    private AccountingSummaryResponse? _homeData;
    private AccountingBalanceSheetResponse? _balanceData;
    private AccountingReportResponse? _reportData;
    private AccountingReceivablesResponse? _receivablesData;
    private AccountingTaxPackResponse? _taxData;
    private AccountingExpensesResponse? _expensesData;
    /// <summary>
    /// Receivable date filter state, handled by the same rules as the expense filter fields.
    /// </summary>
    private string _receivableDatePreset = "all";
    private DateTime? _receivableFrom;
    private DateTime? _receivableTo;

    public AccountingModuleView(string? mode)
    {
        // Example: mode "Laporan Keuangan" normalizes to "report" and resolves to hub "laporan"
        // with the report tab active; "pengeluaran" gives "expenses" with no hub.
        var resolved = ResolveHub(NormalizeMode(mode));
        _hub = resolved.Hub;
        _mode = resolved.EntryTab;
        // _hub and _mode are set before the XAML loads, so BuildHubTabs and ConfigureForMode
        // already see them.
        InitializeComponent();
        BuildHubTabs();
        ConfigureForMode();
        InitTaxPeriodPickers();
        SyncPrivacyEyeUi();
        // The privacy handler is added on each Loaded and removed on Unloaded, so it runs only
        // while the view is loaded.
        Loaded += (_, _) => AccountingAmountPrivacy.Changed += OnPrivacyChanged;
        Unloaded += (_, _) =>
        {
            AccountingAmountPrivacy.Changed -= OnPrivacyChanged;
        };
        // Data loads on Loaded, after ConfigureForMode has chosen the panel; the load runs again
        // whenever the control is loaded again.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Report, balance-sheet and tax-pack entries open in the "laporan" hub. Receivables and
    /// payment entries open in the "piutang" hub, where payment and cek-bayar open the Cek Bayar
    /// tab and the rest open Piutang. Expenses and home return a null hub and keep the entry as the
    /// tab.
    /// </summary>
    private static (string? Hub, string EntryTab) ResolveHub(string entry)
    {
        return entry switch
        {
            "report" or "balance-sheet" or "tax-pack" or "laporan" => ("laporan", entry == "laporan" ? "report" : entry),
            "payment" or "piutang" or "receivables" or "cek-bayar" => ("piutang", entry is "payment" or "cek-bayar" ? "payment" : "receivables"),
            _ => (null, entry),
        };
    }

    private void PrivacyEye_Click(object sender, RoutedEventArgs e)
    {
        AccountingAmountPrivacy.Toggle();
    }

    private void OnPrivacyChanged(object? sender, EventArgs e)
    {
        // If the event arrives off the UI thread, the handler re-invokes itself synchronously on
        // the dispatcher before touching controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnPrivacyChanged(sender, e));
            return;
        }

        SyncPrivacyEyeUi();
        RebindPrivacySensitiveUi();
    }

    private void SyncPrivacyEyeUi()
    {
        // Returns quietly if any of the eye elements is absent.
        if (PrivacyEyeGlyph is null || PrivacyEyeChrome is null || PrivacyEyeButton is null)
        {
            return;
        }

        // Masked state gives an amber-tinted button and the reveal tooltip; unmasked state gives
        // neutral colors and the hide tooltip.
        var masked = AccountingAmountPrivacy.IsMasked;
        PrivacyEyeGlyph.FontFamily = new FontFamily("Segoe MDL2 Assets");
        PrivacyEyeGlyph.Text = masked ? "\uE7B3" : "\uE890";
        PrivacyEyeGlyph.FontSize = 14;
        PrivacyEyeGlyph.Foreground = new SolidColorBrush(masked
            ? Color.FromRgb(180, 83, 9)
            : Color.FromRgb(51, 65, 85));
        PrivacyEyeChrome.Background = new SolidColorBrush(masked ? Color.FromRgb(254, 243, 199) : Colors.White);
        PrivacyEyeChrome.BorderBrush = new SolidColorBrush(masked ? Color.FromRgb(245, 158, 11) : Color.FromRgb(226, 232, 240));
        PrivacyEyeButton.ToolTip = masked
            ? "Angka disensor — klik untuk tampilkan"
            : "Sensor angka keuangan — klik untuk sembunyikan";
    }

    /// <summary>
    /// Re-applies the cached response of the active section so amount labels are rebuilt under the
    /// new masking state; nothing is fetched.
    /// </summary>
    private void RebindPrivacySensitiveUi()
    {
        switch (_mode)
        {
            case "expenses" when _expensesData is not null:
                // Clearing ItemsSource first makes the list regenerate its items even though the
                // same list is assigned back.
                ExpenseList.ItemsSource = null;
                ExpenseList.ItemsSource = _expensesData.Data;
                break;

            case "report" when _reportData is not null:
                ApplyReportLabels(_reportData);
                break;

            case "receivables" when _receivablesData is not null:
                ApplyReceivables(_receivablesData);
                break;

            case "tax-pack" when _taxData is not null:
                ApplyTaxPack(_taxData);
                break;

            case "balance-sheet" when _balanceData is not null:
                BindBalanceSheet(_balanceData);
                break;

            // A section with no cached response does nothing; its next load binds under the
            // current masking state.
            case "expenses":
            case "report":
            case "receivables":
            case "tax-pack":
            case "balance-sheet":
                break;

            // Every other mode, home included, reapplies the cached summary when there is one.
            default:
                if (_homeData is not null)
                {
                    ApplyHome(_homeData);
                }

                break;
        }
    }

    /// <summary>
    /// Trims and lower-cases the input and accepts the English keys plus Indonesian names, e.g. "
    /// Cek Bayar " becomes "payment". Null, empty or unknown text falls back to "home".
    /// </summary>
    private static string NormalizeMode(string? mode) =>
        (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "expenses" or "pengeluaran" => "expenses",
            "report" or "laporan" or "laporan keuangan" => "report",
            "receivables" or "piutang" or "piutang & bayar" or "piutang dan bayar" => "receivables",
            "tax-pack" or "paket pajak" or "taxpack" or "pajak" => "tax-pack",
            "neraca" or "balance-sheet" => "balance-sheet",
            "payment" or "cek-bayar" or "cek bayar" or "pembayaran" => "payment",
            _ => "home",
        };

    private void BuildHubTabs()
    {
        // The strip is rebuilt from scratch, so repeated calls do not duplicate buttons.
        HubTabHost.Children.Clear();
        _hubTabButtons.Clear();
        if (_hub is null)
        {
            HubTabStrip.Visibility = Visibility.Collapsed;
            return;
        }

        HubTabStrip.Visibility = Visibility.Visible;
        // The laporan hub gets three tabs and the piutang hub two; the first item of each pair is
        // the mode key, the second the caption.
        var tabs = _hub == "laporan"
            ? new[] { ("report", "Keuangan"), ("balance-sheet", "Neraca"), ("tax-pack", "Pajak") }
            : new[] { ("receivables", "Piutang"), ("payment", "Cek Bayar") };

        foreach (var (key, label) in tabs)
        {
            var button = new Button
            {
                Content = label,
                Tag = key,
                Cursor = Cursors.Hand,
                Style = (Style)FindResource("AccHubSegBtn"),
            };
            // Each button captures its own key from the deconstructed loop variable.
            button.Click += async (_, _) => await SwitchHubTabAsync(key);
            _hubTabButtons[key] = button;
            HubTabHost.Children.Add(button);
        }

        SyncHubTabStyles();
    }

    private void SyncHubTabStyles()
    {
        foreach (var (key, button) in _hubTabButtons)
        {
            // Keys are unique, so at most one button gets the active style; for modes outside the
            // hub, such as home, none does.
            var active = string.Equals(key, _mode, StringComparison.OrdinalIgnoreCase);
            button.Style = (Style)FindResource(active ? "AccHubSegBtnActive" : "AccHubSegBtn");
        }
    }

    private async Task SwitchHubTabAsync(string key)
    {
        // Clicking the already active tab does nothing, avoiding a needless reload.
        if (string.Equals(_mode, key, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The mode is set first so ConfigureForMode shows the right panel before LoadAsync fetches
        // its data.
        _mode = key;
        ConfigureForMode();
        SyncHubTabStyles();
        await LoadAsync();
    }

    private void ConfigureForMode()
    {
        // Every panel is collapsed and the main scroller shown first, so exactly one content panel
        // is visible after the switch.
        HomePanel.Visibility = Visibility.Collapsed;
        BalanceSheetPanel.Visibility = Visibility.Collapsed;
        ExpensesPanel.Visibility = Visibility.Collapsed;
        ReportPanel.Visibility = Visibility.Collapsed;
        ReceivablesPanel.Visibility = Visibility.Collapsed;
        TaxPackPanel.Visibility = Visibility.Collapsed;
        PaymentHostPanel.Visibility = Visibility.Collapsed;
        MainScroll.Visibility = Visibility.Visible;

        switch (_mode)
        {
            case "expenses":
                SubtitleText.Text = "Daftar dan pencatatan pengeluaran";
                ExpensesPanel.Visibility = Visibility.Visible;
                // Entering the expenses tab resets the form date to today.
                SetExpenseFormDate(DateTime.Today);
                break;
            case "report":
                SubtitleText.Text = _hub == "laporan"
                    ? "Laporan: laba rugi, arus kas, produk, PDF"
                    : "Laba rugi, arus kas, produk terjual, PDF";
                ReportPanel.Visibility = Visibility.Visible;
                // Resets the range to the current month without loading, because LoadAsync runs
                // after this step in both the constructor path and SwitchHubTabAsync.
                ApplyReportPresetDates("month", reload: false);
                break;
            case "receivables":
                SubtitleText.Text = _hub == "piutang"
                    ? "Piutang & Bayar: invoice belum lunas dan aging"
                    : "Invoice belum lunas dan aging";
                ReceivablesPanel.Visibility = Visibility.Visible;
                break;
            case "payment":
                SubtitleText.Text = "Piutang & Bayar: verifikasi bukti transfer";
                // The payment inbox is hosted outside MainScroll, so the scroller is hidden and
                // the host panel shown instead.
                MainScroll.Visibility = Visibility.Collapsed;
                PaymentHostPanel.Visibility = Visibility.Visible;
                EnsurePaymentInbox();
                break;
            case "tax-pack":
                SubtitleText.Text = _hub == "laporan"
                    ? "Laporan: ringkasan bulanan untuk pelaporan pajak"
                    : "Ringkasan bulanan untuk pelaporan";
                TaxPackPanel.Visibility = Visibility.Visible;
                break;
            case "balance-sheet":
                SubtitleText.Text = _hub == "laporan"
                    ? "Laporan: posisi keuangan (aset, kewajiban, ekuitas)"
                    : "Posisi keuangan — aset, kewajiban, ekuitas";
                BalanceSheetPanel.Visibility = Visibility.Visible;
                // Each entry to the balance sheet resets its as-of date to today.
                SetBalanceAsOfDate(DateTime.Today);
                break;
            default:
                SubtitleText.Text = "Omzet, pengeluaran, piutang, dan compliment";
                HomePanel.Visibility = Visibility.Visible;
                // The compliment detail panel starts closed each time home is shown.
                ComplimentDetailPanel.Visibility = Visibility.Collapsed;
                break;
        }

        SyncHubTabStyles();
    }

    private void ComplimentDetail_Click(object sender, RoutedEventArgs e)
    {
        ComplimentDetailPanel.Visibility = Visibility.Visible;
        // BringIntoView scrolls the enclosing scroller so the newly opened panel is on screen.
        ComplimentDetailPanel.BringIntoView();
    }

    private void ComplimentDetailClose_Click(object sender, RoutedEventArgs e)
    {
        ComplimentDetailPanel.Visibility = Visibility.Collapsed;
    }

    private void EnsurePaymentInbox()
    {
        // Created once, then reused on later visits to the payment tab.
        if (_paymentInbox is not null)
        {
            return;
        }

        _paymentInbox = new PaymentInboxModuleView();
        PaymentHost.Content = _paymentInbox;
    }

    private void InitTaxPeriodPickers()
    {
        // Blocks TaxPeriod_Changed while the pickers receive their initial items and selection.
        _suppressTaxPeriod = true;
        var now = DateTime.Today;
        // Each month item carries its number as value and the current culture's month name as
        // label; SelectedValuePath lets the current month be selected by number.
        TaxMonthBox.ItemsSource = Enumerable.Range(1, 12)
            .Select(m => new TaxMonthOption(m, CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m)))
            .ToList();
        TaxMonthBox.DisplayMemberPath = "Label";
        TaxMonthBox.SelectedValuePath = "Month";
        TaxMonthBox.SelectedValue = now.Month;

        // Five years centered on the current year: for year Y the list runs from Y-2 to Y+2.
        TaxYearBox.ItemsSource = Enumerable.Range(now.Year - 2, 5).ToList();
        TaxYearBox.SelectedItem = now.Year;
        _suppressTaxPeriod = false;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void ReportRangePicker_Applied(object? sender, EventArgs e)
    {
        // Applying the picker always switches to the custom period and reloads with the picker's
        // dates.
        _reportPeriod = "custom";
        HighlightReportPeriodButtons();
        await LoadReportAsync();
    }

    private async void ReportPreset_Click(object sender, RoutedEventArgs e)
    {
        // The preset name comes from the clicked button's Tag; buttons without a string Tag are
        // ignored.
        if (sender is not Button { Tag: string period })
        {
            return;
        }

        ApplyReportPresetDates(period, reload: false);
        // Custom only opens the range popup; loading waits for ReportRangePicker_Applied.
        if (period == "custom")
        {
            ReportCustomDateBox.Visibility = Visibility.Visible;
            ReportRangePicker.OpenPopup();
            return;
        }

        await RunSafeAsync(LoadReportAsync);
    }

    /// <summary>
    /// Computes the range for a preset and writes it into the range picker, which LoadReportAsync
    /// and the PDF export read. It then updates the button styles and, when asked, starts a reload
    /// without awaiting it. Custom keeps the picker's current dates, and an unknown period behaves
    /// like month.
    /// </summary>
    private void ApplyReportPresetDates(string period, bool reload)
    {
        _reportPeriod = period;
        var today = DateTime.Today;
        // Example on a Wednesday the 17th: today gives 17–17, week gives Monday the 15th to the
        // 17th, month gives the 1st to the 17th.
        var (from, to) = period switch
        {
            "today" => (today, today),
            "week" => (StartOfWeek(today), today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            "custom" => (ReportRangePicker.FromDate.Date, ReportRangePicker.ToDate.Date),
            _ => (new DateTime(today.Year, today.Month, 1), today),
        };

        ReportRangePicker.SetRange(from, to);
        ReportCustomDateBox.Visibility = period == "custom" ? Visibility.Visible : Visibility.Collapsed;

        HighlightReportPeriodButtons();

        if (reload)
        {
            _ = LoadReportAsync();
        }
    }

    private static DateTime StartOfWeek(DateTime date)
    {
        // Days back to Monday, with Sunday as the last day of the week: Wednesday gives (7+3-1)%7
        // = 2, Sunday (7+0-1)%7 = 6, Monday 0. Adding 7 keeps the left operand non-negative before
        // the modulo.
        var diff = (7 + (int)date.DayOfWeek - (int)DayOfWeek.Monday) % 7;
        return date.AddDays(-diff).Date;
    }

    private void HighlightReportPeriodButtons()
    {
        ReportBtnToday.Style = ReportStyleFor("today");
        ReportBtnWeek.Style = ReportStyleFor("week");
        ReportBtnMonth.Style = ReportStyleFor("month");
        ReportBtnCustom.Style = ReportStyleFor("custom");
    }

    private Style ReportStyleFor(string period)
    {
        // Only the button whose period equals _reportPeriod gets the active style.
        var key = _reportPeriod == period ? "AccSegBtnActive" : "AccSegBtn";
        return (Style)FindResource(key);
    }

    private async void ReportPdf_Click(object sender, RoutedEventArgs e)
    {
        // The busy flag and the disabled button keep a second click from starting a parallel
        // download.
        if (_reportPdfBusy)
        {
            return;
        }

        _reportPdfBusy = true;
        ReportPdfBtn.IsEnabled = false;
        try
        {
            // The API gets the range as yyyy-MM-dd; the file name uses the compact yyyyMMdd form,
            // laporan-<from>-<to>.pdf, so the same range always gives the same name.
            var from = ReportRangePicker.FromDate.ToString("yyyy-MM-dd");
            var to = ReportRangePicker.ToDate.ToString("yyyy-MM-dd");
            // Saves under Downloads in the user profile folder and creates that folder if needed.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            var name = $"laporan-{ReportRangePicker.FromDate:yyyyMMdd}-{ReportRangePicker.ToDate:yyyyMMdd}.pdf";
            var savePath = Path.Combine(dir, name);
            await App.Api.DownloadAccountingPeriodReportPdfAsync(from, to, savePath);
            try
            {
                // Opens the saved file with the shell's default handler; a failure here is
                // swallowed, so the saved-path message still appears.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = savePath,
                    UseShellExecute = true,
                });
            }
            catch
            {
                // ignore open failure
            }

            MessageBox.Show($"PDF tersimpan:\n{savePath}", "Laporan PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Errors from the path handling or the download show in a warning box rather than the
            // error panel.
            MessageBox.Show($"Gagal unduh PDF: {ex.Message}", "Laporan PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and failure, so the button always becomes usable again.
            _reportPdfBusy = false;
            ReportPdfBtn.IsEnabled = true;
        }
    }

    private async void ApplyBalanceSheet_Click(object sender, RoutedEventArgs e)
    {
        await RunSafeAsync(LoadBalanceSheetAsync);
    }

    private void BalanceAsOfBtn_Click(object sender, RoutedEventArgs e)
    {
        // Presetting the calendar can raise its selection handler; the flag makes
        // BalanceAsOfCalendar_Changed ignore it, so the popup stays open.
        _suppressBalanceCalendar = true;
        try
        {
            BalanceAsOfCalendar.SelectedDate = _balanceAsOfDate;
            BalanceAsOfCalendar.DisplayDate = _balanceAsOfDate;
        }
        finally
        {
            _suppressBalanceCalendar = false;
        }

        BalanceAsOfPopup.IsOpen = true;
    }

    private void BalanceAsOfCalendar_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the preset and a cleared selection. A real pick stores the date and closes the
        // popup; the balance sheet reloads only through ApplyBalanceSheet_Click.
        if (_suppressBalanceCalendar || BalanceAsOfCalendar.SelectedDate is not { } picked)
        {
            return;
        }

        SetBalanceAsOfDate(picked);
        BalanceAsOfPopup.IsOpen = false;
    }

    private void SetBalanceAsOfDate(DateTime date)
    {
        // Stores the date without its time and shows it in Indonesian long form: day, full month
        // name, year.
        _balanceAsOfDate = date.Date;
        BalanceAsOfText.Text = _balanceAsOfDate.ToString("d MMMM yyyy", IdCulture);
    }

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Tiny sizes, such as during layout of a collapsed panel, are skipped. Only the active
        // section's cached charts are redrawn, and other modes ignore the resize.
        if (e.NewSize.Width < 10 || e.NewSize.Height < 10)
        {
            return;
        }

        if (_mode == "home" && _homeCharts is not null)
        {
            RenderHomeCharts(_homeCharts);
            return;
        }

        if (_mode == "report" && _reportCharts is not null)
        {
            RenderReportCharts(_reportCharts);
        }
    }

    private async void CategoryFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCategoryFilter)
        {
            return;
        }

        // A new category always starts from page 1.
        _expensePage = 1;
        // The "Semua kategori" entry has an empty Value, which maps to a null filter, as does no
        // selection.
        _expenseCategoryFilter = CategoryFilterBox.SelectedItem is OptionItem { Value: { Length: > 0 } v } ? v : null;
        await RunSafeAsync(LoadExpensesAsync);
    }

    private async void ExpenseDateFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised before the view has loaded, so setting the initial
        // selection does not start a load.
        if (!IsLoaded)
        {
            return;
        }

        if (ExpenseDateFilterBox.SelectedItem is not ComboBoxItem { Tag: string preset })
        {
            return;
        }

        _expenseDatePreset = preset;
        ExpenseCustomDateBox.Visibility = preset == "custom" ? Visibility.Visible : Visibility.Collapsed;

        if (preset == "custom")
        {
            // Without an earlier range, the picker opens on the last seven days, today included;
            // loading waits for ExpenseDateRange_Applied.
            ExpenseRangePicker.SetRange(_expenseFrom ?? DateTime.Today.AddDays(-6), _expenseTo ?? DateTime.Today);
            ExpenseRangePicker.OpenPopup();
            return;
        }

        ApplyExpenseDatePreset(preset);
        _expensePage = 1;
        await RunSafeAsync(LoadExpensesAsync);
    }

    private async void ExpenseDateRange_Applied(object? sender, EventArgs e)
    {
        // A late Applied from the picker is ignored once another preset has been chosen.
        if (_expenseDatePreset != "custom")
        {
            return;
        }

        _expenseFrom = ExpenseRangePicker.FromDate;
        _expenseTo = ExpenseRangePicker.ToDate;
        _expensePage = 1;
        await RunSafeAsync(LoadExpensesAsync);
    }

    /// <summary>
    /// Turns a preset into inclusive bounds. Today and yesterday give a single day, week gives
    /// today minus six days through today, and month gives the first of the month through today.
    /// Any other tag, "all" included, clears both bounds. This week is a rolling seven days, unlike
    /// the report's Monday-based week.
    /// </summary>
    private void ApplyExpenseDatePreset(string tag)
    {
        var today = DateTime.Today;
        switch (tag)
        {
            case "today":
                _expenseFrom = _expenseTo = today;
                break;
            case "yesterday":
                var yesterday = today.AddDays(-1);
                _expenseFrom = _expenseTo = yesterday;
                break;
            case "week":
                _expenseFrom = today.AddDays(-6);
                _expenseTo = today;
                break;
            case "month":
                _expenseFrom = new DateTime(today.Year, today.Month, 1);
                _expenseTo = today;
                break;
            default:
                _expenseFrom = _expenseTo = null;
                break;
        }
    }

    private void ExpenseDateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Same guard as the balance calendar: the preset selection must not close the popup or
        // change the form date.
        _suppressExpenseFormCalendar = true;
        try
        {
            ExpenseDateCalendar.SelectedDate = _expenseFormDate;
            ExpenseDateCalendar.DisplayDate = _expenseFormDate;
        }
        finally
        {
            _suppressExpenseFormCalendar = false;
        }

        ExpenseDatePopup.IsOpen = true;
    }

    private void ExpenseDateCalendar_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressExpenseFormCalendar || ExpenseDateCalendar.SelectedDate is not { } picked)
        {
            return;
        }

        SetExpenseFormDate(picked);
        ExpenseDatePopup.IsOpen = false;
    }

    private void SetExpenseFormDate(DateTime date)
    {
        _expenseFormDate = date.Date;
        ExpenseDateText.Text = _expenseFormDate.ToString("d MMMM yyyy", IdCulture);
    }

    private async void ExpensePrev_Click(object sender, RoutedEventArgs e)
    {
        // Page 1 is the floor; the Prev button is also disabled there after each load.
        if (_expensePage <= 1)
        {
            return;
        }

        _expensePage--;
        await RunSafeAsync(LoadExpensesAsync);
    }

    private async void ExpenseNext_Click(object sender, RoutedEventArgs e)
    {
        // There is no upper check here: the Next button is disabled on the last page, and
        // LoadExpensesAsync clamps an overshoot.
        _expensePage++;
        await RunSafeAsync(LoadExpensesAsync);
    }

    private void ExpenseList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Copies the selected row into the form and stores its id in SaveExpenseBtn.Tag, which
        // switches SaveExpense_Click from create to update.
        if (ExpenseList.SelectedItem is not AccountingExpenseItem item)
        {
            return;
        }

        // An unparsable date leaves the previous form date in place.
        if (DateTime.TryParse(item.ExpenseDate, out var picked))
        {
            SetExpenseFormDate(picked);
        }
        ExpenseDescriptionBox.Text = item.Description;
        // The amount is written with Indonesian formatting and at most two decimals, e.g. 1500.5
        // shows as 1500,5, which SaveExpense_Click parses back with the same culture.
        ExpenseAmountBox.Text = item.Amount.ToString("0.##", IdCulture);
        ExpenseReferenceBox.Text = item.ReferenceNo ?? string.Empty;
        // Selects category and payment by Value; a blank value keeps the current selection.
        SelectCombo(ExpenseCategoryBox, item.Category);
        SelectCombo(ExpensePaymentBox, item.PaymentMethod);
        SaveExpenseBtn.Content = "Perbarui";
        SaveExpenseBtn.Tag = item.Id;
    }

    private async void SaveExpense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Validation runs in order (description, amount, category), and the first failure
            // shows its message and stops.
            ClearError();
            var desc = ExpenseDescriptionBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(desc))
            {
                ShowError("Deskripsi wajib diisi.");
                return;
            }

            // Tries Indonesian formatting first, where the comma is the decimal separator
            // ("1.500,50" reads as 1500.50), and invariant formatting only if that fails.
            if (!decimal.TryParse(ExpenseAmountBox.Text.Trim(), NumberStyles.Number, IdCulture, out var amount) &&
                !decimal.TryParse(ExpenseAmountBox.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                ShowError("Nominal tidak valid.");
                return;
            }

            if (ExpenseCategoryBox.SelectedItem is not OptionItem category)
            {
                ShowError("Pilih kategori.");
                return;
            }

            var expenseDate = _expenseFormDate.ToString("yyyy-MM-dd");
            // Payment method and reference are optional and sent as null when empty.
            var payment = ExpensePaymentBox.SelectedItem is OptionItem pm ? pm.Value : null;
            var referenceNo = string.IsNullOrWhiteSpace(ExpenseReferenceBox.Text) ? null : ExpenseReferenceBox.Text.Trim();

            // An int Tag means an existing row is being edited; a null Tag means a new expense.
            if (SaveExpenseBtn.Tag is int id)
            {
                await App.Api.UpdateAccountingExpenseAsync(id, expenseDate, category.Value, desc, amount, payment, referenceNo, null, null);
                ShowFlash("Pengeluaran diperbarui.");
            }
            else
            {
                await App.Api.CreateAccountingExpenseAsync(expenseDate, category.Value, desc, amount, payment, referenceNo, null, null);
                ShowFlash("Pengeluaran dicatat.");
            }

            // After either path the form is cleared and the list reloaded with the current page
            // and filters.
            ResetExpenseForm();
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void DeleteExpense_Click(object sender, RoutedEventArgs e)
    {
        // The row's delete button carries the expense id in its Tag.
        if (sender is not Button { Tag: int id })
        {
            return;
        }

        if (MessageBox.Show("Hapus pengeluaran ini?", "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ClearError();
            await App.Api.DeleteAccountingExpenseAsync(id);
            // If the deleted row is the one in the form, the form is reset so a later save does
            // not target the removed id.
            if (SaveExpenseBtn.Tag is int editing && editing == id)
            {
                ResetExpenseForm();
            }

            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void TaxPeriod_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code and changes while another tab is active; the pickers keep
        // their values and are read on the next tax-pack load.
        if (_suppressTaxPeriod || _mode != "tax-pack")
        {
            return;
        }

        await RunSafeAsync(LoadTaxPackAsync);
    }

    /// <summary>
    /// Loads the active section. The subtitle shows a loading text until the section's loader
    /// replaces it with its own summary. Any exception ends in the error panel and a failure
    /// subtitle.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            ClearError();
            SubtitleText.Text = "Memuat…";
            switch (_mode)
            {
                case "expenses":
                    await LoadExpensesAsync();
                    break;
                case "report":
                    await LoadReportAsync();
                    break;
                case "receivables":
                    await LoadReceivablesAsync();
                    break;
                case "payment":
                    // Payment has nothing to fetch here; only the subtitle is restored.
                    SubtitleText.Text = "Piutang & Bayar: verifikasi bukti transfer";
                    break;
                case "tax-pack":
                    await LoadTaxPackAsync();
                    break;
                case "balance-sheet":
                    await LoadBalanceSheetAsync();
                    break;
                default:
                    await LoadHomeAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            SubtitleText.Text = "Gagal memuat data";
        }
    }

    private async Task LoadHomeAsync()
    {
        var data = await App.Api.GetAccountingSummaryAsync();
        _homeData = data;
        // Drops the earlier compliment data so ApplyHome binds the summary's compliment block.
        // Then, if a sales filter is active, compliments are refetched for that person over the
        // summary's range.
        _complimentData = null;
        ApplyHome(data);
        if (_complimentUserId is > 0)
        {
            var compliment = await App.Api.GetAccountingComplimentsAsync(
                from: data.Compliment?.From,
                to: data.Compliment?.To,
                userId: _complimentUserId);
            BindCompliment(compliment);
        }

        SubtitleText.Text = "Omzet, pengeluaran, piutang, neraca, dan compliment";
    }

    private void ApplyHome(AccountingSummaryResponse data)
    {
        // Without a period label, the header shows only the tax regime.
        HomePeriodText.Text = string.IsNullOrWhiteSpace(data.PeriodLabel)
            ? $"Regime: {data.TaxRegime}"
            : $"{data.PeriodLabel}, {data.TaxRegime}";
        HomeCards.ItemsSource = null;
        HomeCards.ItemsSource = data.Cards;
        // Prefers compliment data already loaded for a chosen salesperson, then the summary's
        // block, then an empty response, so the binder always gets an object.
        BindCompliment(_complimentData ?? data.Compliment ?? new AccountingComplimentResponse());
        if (data.BalanceSheet is not null)
        {
            BindHomeBalancePreview(data.BalanceSheet);
        }

        // Charts are cached for resize redraws and drawn only when the payload is present.
        _homeCharts = data.Charts;
        if (_homeCharts is not null)
        {
            RenderHomeCharts(_homeCharts);
        }
    }

    private void BindCompliment(AccountingComplimentResponse data)
    {
        // Stores the response as the current compliment data, which later filter changes use for
        // From/To. A count of zero or below shows the no-compliment text with the range label.
        _complimentData = data;
        ComplimentTotalText.Text = data.DisplayTotalLabel;
        ComplimentMetaText.Text = data.Count <= 0
            ? $"Belum ada compliment, {data.RangeLabel}"
            : $"{data.Count:N0} nota, {data.RangeLabel}";
        ComplimentGiverList.ItemsSource = null;
        ComplimentGiverList.ItemsSource = data.ByGiver;
        ComplimentGiverEmpty.Visibility = data.ByGiver.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ComplimentRowList.ItemsSource = null;
        ComplimentRowList.ItemsSource = data.Rows;
        ComplimentRowEmpty.Visibility = data.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        BindComplimentSalesFilter(data);
    }

    private void BindComplimentSalesFilter(AccountingComplimentResponse data)
    {
        // Raised while the selector is rebuilt, so the selection handler does not refetch.
        _suppressComplimentFilter = true;
        try
        {
            // Id 0 stands for all salespeople and is always the first option.
            var options = new List<AccountingComplimentPerson>
            {
                new() { Id = 0, Name = "Semua sales" },
            };
            options.AddRange(data.SalesPeople);

            // Selection prefers the locally chosen person, then the server's selected user, then
            // all. An id missing from the new list resets to all and clears the local filter.
            var selectedId = _complimentUserId ?? data.SelectedUserId ?? 0;
            if (selectedId > 0 && options.All(p => p.Id != selectedId))
            {
                selectedId = 0;
                _complimentUserId = null;
            }

            ComplimentSalesFilter.ItemsSource = options;
            ComplimentSalesFilter.SelectedItem = options.FirstOrDefault(p => p.Id == selectedId)
                ?? options[0];
        }
        finally
        {
            _suppressComplimentFilter = false;
        }
    }

    private async void ComplimentSalesFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to user changes while the home tab is active.
        if (_suppressComplimentFilter || _mode != "home")
        {
            return;
        }

        if (ComplimentSalesFilter.SelectedItem is not AccountingComplimentPerson picked)
        {
            return;
        }

        // The all entry maps to null; choosing the person already active returns without a
        // request.
        int? requestedId = picked.Id > 0 ? picked.Id : null;
        if (requestedId == _complimentUserId)
        {
            return;
        }

        _complimentUserId = requestedId;
        try
        {
            ClearError();
            // Keeps the current compliment range and changes only the person.
            var data = await App.Api.GetAccountingComplimentsAsync(
                from: _complimentData?.From,
                to: _complimentData?.To,
                userId: _complimentUserId);
            BindCompliment(data);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void BindHomeBalancePreview(AccountingBalanceSheetResponse balance)
    {
        HomeBalanceAsOfText.Text = $"Per {balance.AsOf}";
        HomeTotalAssetsText.Text = balance.TotalAssetsLabel;
        HomeTotalEquityText.Text = balance.TotalEquityLabel;
        HomeBalanceLines.ItemsSource = null;
        // Shows at most five lines, assets first and then equity; liabilities are not part of the
        // preview.
        HomeBalanceLines.ItemsSource = balance.Assets.Concat(balance.Equity).Take(5).ToList();
    }

    private void RenderHomeCharts(AccountingChartsPayload charts)
    {
        // Draws four charts from one payload: revenue and net profit over the daily labels,
        // expense bars, cash in versus out per day, and a payment donut with legend.
        AccountingChartRenderer.RenderLineArea(
            HomeTrendChart,
            charts.DailyLabels,
            charts.DailyRevenue,
            charts.DailyNetProfit,
            series1Name: "Omzet",
            series2Name: "Laba bersih");
        AccountingChartRenderer.RenderBars(
            HomeExpenseChart,
            charts.ExpenseLabels,
            charts.ExpenseValues,
            horizontal: false);
        AccountingChartRenderer.RenderGroupedBars(
            HomeCashChart,
            charts.DailyLabels,
            charts.DailyCashIn,
            charts.DailyCashOut,
            nameA: "Masuk",
            nameB: "Keluar");
        AccountingChartRenderer.RenderDonut(
            HomePaymentChart,
            charts.PaymentLabels,
            charts.PaymentValues,
            centerCaption: "Total",
            showLegend: true);
    }

    private async Task LoadBalanceSheetAsync()
    {
        // The as-of date goes to the API as yyyy-MM-dd; the subtitle uses the AsOf text the API
        // returns.
        var asOf = _balanceAsOfDate.ToString("yyyy-MM-dd");
        var data = await App.Api.GetAccountingBalanceSheetAsync(asOf);
        _balanceData = data;
        BindBalanceSheet(data);
        SubtitleText.Text = $"Neraca per {data.AsOf}";
    }

    private void BindBalanceSheet(AccountingBalanceSheetResponse data)
    {
        BalanceTotalAssetsText.Text = data.TotalAssetsLabel;
        // The liabilities total is formatted here with Money(), while assets and equity use labels
        // from the response.
        BalanceTotalLiabilitiesText.Text = data.TotalLiabilities.Money();
        BalanceTotalEquityText.Text = data.TotalEquityLabel;
        BalanceAssetsList.ItemsSource = null;
        BalanceAssetsList.ItemsSource = data.Assets;
        BalanceLiabilitiesList.ItemsSource = null;
        BalanceLiabilitiesList.ItemsSource = data.Liabilities;
        BalanceEquityList.ItemsSource = null;
        BalanceEquityList.ItemsSource = data.Equity;
        // A placeholder text replaces the liabilities list when it is empty.
        BalanceNoLiabilitiesText.Visibility = data.Liabilities.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async Task LoadExpensesAsync()
    {
        // Sends the category, page and date bounds; null bounds are left out of the range. The
        // filter and form combos are then refreshed from the categories and payment methods in the
        // same response.
        var from = _expenseFrom?.ToString("yyyy-MM-dd");
        var to = _expenseTo?.ToString("yyyy-MM-dd");
        var data = await App.Api.GetAccountingExpensesAsync(_expenseCategoryFilter, _expensePage, from, to);
        _categories = data.Categories;
        _paymentMethods = data.PaymentMethods;

        // Replacing the filter items raises CategoryFilter_Changed; the flag makes it ignore this,
        // so the load does not restart itself.
        _suppressCategoryFilter = true;
        var filterItems = new List<OptionItem> { new() { Value = string.Empty, Label = "Semua kategori" } };
        filterItems.AddRange(_categories);
        CategoryFilterBox.ItemsSource = filterItems;
        CategoryFilterBox.DisplayMemberPath = "Label";

        // A null filter selects the all entry; a filter value not found among the categories also
        // shows the all entry in the box.
        if (_expenseCategoryFilter is null)
        {
            CategoryFilterBox.SelectedIndex = 0;
        }
        else
        {
            CategoryFilterBox.SelectedItem = filterItems.FirstOrDefault(c => c.Value == _expenseCategoryFilter)
                ?? filterItems[0];
        }

        ExpenseCategoryBox.ItemsSource = _categories;
        ExpensePaymentBox.ItemsSource = _paymentMethods;
        // The form combos default to their first item only when they have no selection after the
        // new items are set.
        if (ExpenseCategoryBox.SelectedItem is null && _categories.Count > 0)
        {
            ExpenseCategoryBox.SelectedIndex = 0;
        }

        if (ExpensePaymentBox.SelectedItem is null && _paymentMethods.Count > 0)
        {
            ExpensePaymentBox.SelectedIndex = 0;
        }

        _suppressCategoryFilter = false;

        _expensesData = data;
        ExpenseList.ItemsSource = null;
        ExpenseList.ItemsSource = data.Data;
        // LastPage 0 displays as page x / 1. Next is enabled only below the last page.
        ExpensePageText.Text = $"Halaman {data.Meta.CurrentPage} / {Math.Max(1, data.Meta.LastPage)}";
        ExpensePrevBtn.IsEnabled = data.Meta.CurrentPage > 1;
        ExpenseNextBtn.IsEnabled = data.Meta.CurrentPage < data.Meta.LastPage;

        // If the requested page is past the last page, e.g. page 4 when a filter leaves 3 pages,
        // the page becomes 3 and the load repeats. With no results LastPage is 0, no clamp happens
        // and the empty page 1 stays.
        if (_expensePage > data.Meta.LastPage && data.Meta.LastPage > 0)
        {
            _expensePage = data.Meta.LastPage;
            await LoadExpensesAsync();
            return;
        }

        // Subtitle and filter hint are written only by the in-range load.
        SubtitleText.Text = $"{data.Meta.Total} pengeluaran tercatat";
        ExpenseFilterHint.Text = DescribeExpenseFilter();
    }

    private async Task LoadReportAsync()
    {
        // Reads the range straight from the range picker.
        var from = ReportRangePicker.FromDate.ToString("yyyy-MM-dd");
        var to = ReportRangePicker.ToDate.ToString("yyyy-MM-dd");
        var data = await App.Api.GetAccountingReportAsync(from, to);
        _reportData = data;
        ApplyReportLabels(data);
        SubtitleText.Text = $"{data.From} – {data.To}";
        // Thumbnails start without being awaited, so the report shows before its images arrive.
        _ = LoadReportProductThumbnailsAsync(data.ProductsSold);
    }

    private void ApplyReportLabels(AccountingReportResponse data)
    {
        ReportRevenueText.Text = data.RevenueLabel;
        ReportCogsText.Text = data.CogsLabel;
        ReportGrossProfitText.Text = data.GrossProfitLabel;
        ReportExpensesText.Text = data.TotalExpensesLabel;
        ReportProfitText.Text = data.NetProfitLabel;
        // Net margin is rounded to at most one decimal place: 12.34 shows as 12.3, 12.0 as 12.
        ReportNetMarginText.Text = $"{data.NetMargin:0.#}%";
        ReportCashInText.Text = data.CashInLabel;
        ReportCashOutText.Text = data.CashOutLabel;
        ReportNetCashText.Text = data.NetCashFlowLabel;
        ReportCategoryList.ItemsSource = null;
        ReportCategoryList.ItemsSource = data.ExpensesByCategory;
        // Kept in a field because RenderReportCharts, called just below and on resize, builds the
        // revenue donut from these rows.
        _reportChannels = data.RevenueByChannel;
        ReportChannelList.ItemsSource = null;
        ReportChannelList.ItemsSource = _reportChannels;
        ReportChannelEmpty.Visibility = _reportChannels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReportPaymentList.ItemsSource = null;
        ReportPaymentList.ItemsSource = data.RevenueByPayment;
        ReportPaymentEmpty.Visibility = data.RevenueByPayment.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReportProductsList.ItemsSource = null;
        ReportProductsList.ItemsSource = data.ProductsSold;
        ReportProductsEmpty.Visibility = data.ProductsSold.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The title shows the product count only when there are products.
        ReportProductsTitle.Text = data.ProductsSold.Count == 0
            ? "Produk & jasa terjual"
            : $"Produk & jasa terjual ({data.ProductsSold.Count})";
        _reportCharts = data.Charts;
        if (_reportCharts is not null)
        {
            RenderReportCharts(_reportCharts);
        }
    }

    private async Task LoadReportProductThumbnailsAsync(List<AccountingProductSoldRow> products)
    {
        if (products.Count == 0)
        {
            return;
        }

        // Images load on a pool thread. Rows without a URL are skipped, and a failed image is
        // swallowed so the other rows still load.
        await Task.Run(() =>
        {
            foreach (var row in products)
            {
                if (string.IsNullOrWhiteSpace(row.ImageUrl))
                {
                    continue;
                }

                try
                {
                    row.Thumbnail = NativeImageLoader.LoadBitmap(row.ImageUrl, 220, true);
                }
                catch
                {
                    // thumbnail optional
                }
            }
        });

        // If another report load has replaced _reportData in the meantime, these rows are no
        // longer shown and the list is left alone.
        if (!ReferenceEquals(_reportData?.ProductsSold, products))
        {
            return;
        }

        // Resetting ItemsSource regenerates the cards so they show the thumbnails set above.
        ReportProductsList.ItemsSource = null;
        ReportProductsList.ItemsSource = products;
    }

    private void ReportProductCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Each card carries its row as DataContext; any other sender is ignored.
        if (sender is not FrameworkElement { DataContext: AccountingProductSoldRow row })
        {
            return;
        }

        MessageBox.Show(
            $"{row.Name}\n\n" +
            $"Tipe: {row.TypeLabel}\n" +
            $"SKU: {row.SkuLabel}\n" +
            $"Qty terjual: {row.QtyLabel}\n" +
            $"Total omzet: {row.Total.Money()}",
            "Detail produk terjual",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void RenderReportCharts(AccountingChartsPayload charts)
    {
        AccountingChartRenderer.RenderLineArea(
            ReportTrendChart,
            charts.DailyLabels,
            charts.DailyRevenue,
            charts.DailyNetProfit,
            series1Name: "Omzet",
            series2Name: "Laba");
        // The revenue donut uses revenue by channel without the marketplace channel, matched
        // case-insensitively. If nothing is left or the remaining totals sum to zero or less, it
        // falls back to the payment series in the chart payload. Example: store 300 and
        // marketplace 200 give a single slice of 300.
        var channelRows = _reportChannels
            .Where(r => !string.Equals(r.Channel, "marketplace", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var paymentLabels = channelRows.Select(r => r.Label).ToList();
        var paymentValues = channelRows.Select(r => (double)r.Total).ToList();
        if (paymentLabels.Count == 0 || paymentValues.Sum() <= 0)
        {
            paymentLabels = charts.PaymentLabels;
            paymentValues = charts.PaymentValues;
        }

        AccountingChartRenderer.RenderDonut(
            ReportPaymentChart,
            paymentLabels,
            paymentValues,
            centerCaption: "Omzet",
            showLegend: false);
        AccountingChartRenderer.RenderDonut(
            ReportExpenseChart,
            charts.ExpenseLabels,
            charts.ExpenseValues,
            centerCaption: "Total",
            showLegend: false);
    }

    private async Task LoadReceivablesAsync()
    {
        // Null bounds (the "all" preset) leave the receivables query unbounded by date.
        var from = _receivableFrom?.ToString("yyyy-MM-dd");
        var to = _receivableTo?.ToString("yyyy-MM-dd");
        var data = await App.Api.GetAccountingReceivablesAsync(from, to);
        _receivablesData = data;
        ApplyReceivables(data);
        SubtitleText.Text = data.CountLabel;
        ReceivableFilterHint.Text = DescribeReceivableFilter();
    }

    private async void ReceivableDateFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events before load and while the receivables tab is not active.
        if (!IsLoaded || _mode != "receivables")
        {
            return;
        }

        if (ReceivableDateFilterBox.SelectedItem is not ComboBoxItem { Tag: string preset })
        {
            return;
        }

        _receivableDatePreset = preset;
        ReceivableCustomDateBox.Visibility = preset == "custom" ? Visibility.Visible : Visibility.Collapsed;

        if (preset == "custom")
        {
            // Without an earlier range, the picker opens on the last seven days; loading waits for
            // ReceivableDateRange_Applied.
            ReceivableRangePicker.SetRange(_receivableFrom ?? DateTime.Today.AddDays(-6), _receivableTo ?? DateTime.Today);
            ReceivableRangePicker.OpenPopup();
            return;
        }

        ApplyReceivableDatePreset(preset);
        await RunSafeAsync(LoadReceivablesAsync);
    }

    private async void ReceivableDateRange_Applied(object? sender, EventArgs e)
    {
        // A late Applied is ignored once another preset has been chosen.
        if (_receivableDatePreset != "custom")
        {
            return;
        }

        _receivableFrom = ReceivableRangePicker.FromDate;
        _receivableTo = ReceivableRangePicker.ToDate;
        await RunSafeAsync(LoadReceivablesAsync);
    }

    /// <summary>
    /// Same preset rules as ApplyExpenseDatePreset: single days for today and yesterday, a rolling
    /// seven days for week, month to date for month, and no bounds otherwise.
    /// </summary>
    private void ApplyReceivableDatePreset(string tag)
    {
        var today = DateTime.Today;
        switch (tag)
        {
            case "today":
                _receivableFrom = _receivableTo = today;
                break;
            case "yesterday":
                var yesterday = today.AddDays(-1);
                _receivableFrom = _receivableTo = yesterday;
                break;
            case "week":
                _receivableFrom = today.AddDays(-6);
                _receivableTo = today;
                break;
            case "month":
                _receivableFrom = new DateTime(today.Year, today.Month, 1);
                _receivableTo = today;
                break;
            default:
                _receivableFrom = _receivableTo = null;
                break;
        }
    }

    private string DescribeReceivableFilter()
    {
        // A custom range with both bounds shows one date for a single day and day/month for both
        // ends otherwise. A custom range without bounds, "all" and unknown tags show "Semua
        // tanggal".
        var label = _receivableDatePreset switch
        {
            "today" => "Hari ini",
            "yesterday" => "Kemarin",
            "week" => "7 hari terakhir",
            "month" => "Bulan ini",
            "custom" when _receivableFrom is { } f && _receivableTo is { } t => f.Date == t.Date
                ? f.ToString("d MMM yyyy", IdCulture)
                : $"{f:dd/MM}–{t:dd/MM}",
            _ => "Semua tanggal",
        };
        return label;
    }

    private void ApplyReceivables(AccountingReceivablesResponse data)
    {
        // A synthetic total card built from the response totals goes ahead of the aging buckets.
        var cards = new List<AccountingReceivableBucket>
        {
            new() { Key = "total", Label = "Total piutang", Total = data.Total, Count = data.Count },
        };
        cards.AddRange(data.Buckets);
        ReceivableKpiHost.ItemsSource = null;
        ReceivableKpiHost.ItemsSource = cards;

        // Newest invoice date first. Undated invoices sort last through DateTime.MinValue, and
        // equal dates are ordered by invoice number descending. The grouping below relies on this
        // order keeping same-date items adjacent.
        var orderedItems = data.Items
            .OrderByDescending(i => i.InvoiceDateValue ?? DateTime.MinValue)
            .ThenByDescending(i => i.InvoiceNumber)
            .ToList();
        ApplyReceivableDateGroups(orderedItems);
        ReceivableList.ItemsSource = null;
        ReceivableList.ItemsSource = orderedItems;
        RenderReceivableCharts(data);
    }

    private static void ApplyReceivableDateGroups(IList<AccountingReceivableItem> items)
    {
        // Today and yesterday get prefixed labels, other dates the Indonesian weekday and full
        // date, and undated items share "Tanpa tanggal". A header appears only when DateKey
        // differs from the previous item's: keys A, A, B give headers on the first and third
        // items.
        string? previousKey = null;
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);

        foreach (var item in items)
        {
            var key = item.DateKey;
            string label;
            if (item.InvoiceDateValue is { } date)
            {
                if (date.Date == today)
                {
                    label = "Hari ini, " + date.ToString("d MMMM yyyy", IdCulture);
                }
                else if (date.Date == yesterday)
                {
                    label = "Kemarin, " + date.ToString("d MMMM yyyy", IdCulture);
                }
                else
                {
                    label = date.ToString("dddd, d MMMM yyyy", IdCulture);
                }
            }
            else
            {
                label = "Tanpa tanggal";
            }

            item.DateGroupLabel = label;
            item.ShowDateHeader = key != previousKey;
            previousKey = key;
        }
    }

    private void ReceivableChart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Redraws from cached data, only while the receivables tab is active.
        if (_mode == "receivables" && _receivablesData is not null)
        {
            RenderReceivableCharts(_receivablesData);
        }
    }

    /// <summary>
    /// Nested lists (pengeluaran, piutang) do not scroll the outer page. Handle the wheel here and
    /// mark it handled so ListView.HandleMouseWheel never runs; then scroll only MainScroll.
    /// </summary>
    private void NestedList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Skips when another handler already took the event, or when MainScroll is hidden on the
        // payment tab.
        if (e.Handled || MainScroll.Visibility != Visibility.Visible)
        {
            return;
        }

        e.Handled = true;
        // Delta is positive when the wheel turns away from the user, so subtracting it scrolls up;
        // one notch is typically 120 units.
        MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
    }

    /// <summary>
    /// When the pointer is over a chart or non-list area, scroll the page instead.
    /// Listed inside a ListView is left alone so pengeluaran / piutang lists stay page-locked.
    /// </summary>
    private void MainScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Events from inside a ListView are left to NestedList_PreviewMouseWheel.
        if (FindAncestor<ListView>(source) is not null)
        {
            return;
        }

        // Only pointers over a Canvas or an Image are redirected; other areas keep MainScroll's
        // normal scrolling.
        if (FindAncestor<Canvas>(source) is null && FindAncestor<Image>(source) is null)
        {
            return;
        }

        e.Handled = true;
        MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
    }

    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        // Starts with the element itself and walks visual parents, returning the nearest T, or
        // null once the root is passed.
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private void RenderReceivableCharts(AccountingReceivablesResponse data)
    {
        // Both charts share the bucket labels and totals; the synthetic total card added in
        // ApplyReceivables is not part of them.
        var labels = data.Buckets.Select(b => b.Label).ToList();
        var values = data.Buckets.Select(b => (double)b.Total).ToList();
        AccountingChartRenderer.RenderDonut(
            ReceivableAgingChart,
            labels,
            values,
            centerCaption: "Piutang",
            showLegend: true);
        AccountingChartRenderer.RenderBars(
            ReceivableBucketChart,
            labels,
            values,
            horizontal: false);
    }

    private async Task LoadTaxPackAsync()
    {
        // Falls back to the current month and year when a picker has no int selection.
        var month = TaxMonthBox.SelectedValue is int m ? m : DateTime.Today.Month;
        var year = TaxYearBox.SelectedItem is int y ? y : DateTime.Today.Year;
        var data = await App.Api.GetAccountingTaxPackAsync(month, year);
        _taxData = data;
        ApplyTaxPack(data);
        // The month in the subtitle comes from the response and is named in the current culture.
        SubtitleText.Text = $"Paket {CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(data.Month)} {data.Year}";
    }

    private void ApplyTaxPack(AccountingTaxPackResponse data)
    {
        TaxPeriodText.Text = data.PeriodLabel;
        TaxRegimeText.Text = data.TaxRegime;
        // Indonesian digit grouping, e.g. 1200 shows as 1.200.
        TaxIncompleteText.Text = data.IncompleteBukti.ToString("N0", IdCulture);
        TaxRevenueText.Text = data.RevenueLabel;
        TaxExpensesText.Text = data.TotalExpensesLabel;
        TaxReceivablesText.Text = data.ReceivablesTotalLabel;
    }

    private void ResetExpenseForm()
    {
        // Returns the form to create mode: the Tag holding the edited id is cleared, the date
        // reset to today, the text fields emptied, and the first category and payment method
        // selected when any exist.
        SaveExpenseBtn.Content = "Simpan";
        SaveExpenseBtn.Tag = null;
        SetExpenseFormDate(DateTime.Today);
        ExpenseDescriptionBox.Text = string.Empty;
        ExpenseAmountBox.Text = string.Empty;
        ExpenseReferenceBox.Text = string.Empty;
        if (_categories.Count > 0)
        {
            ExpenseCategoryBox.SelectedIndex = 0;
        }

        if (_paymentMethods.Count > 0)
        {
            ExpensePaymentBox.SelectedIndex = 0;
        }

        // With the list selection cleared, ExpenseList_SelectionChanged returns early instead of
        // refilling the form.
        ExpenseList.SelectedItem = null;
    }

    private string DescribeExpenseFilter()
    {
        // The category label comes from the loaded categories; an unknown value shows as the raw
        // value. The result reads e.g. "Bulan ini, Semua kategori".
        var cat = string.IsNullOrEmpty(_expenseCategoryFilter)
            ? "Semua kategori"
            : _categories.FirstOrDefault(c => c.Value == _expenseCategoryFilter)?.Label ?? _expenseCategoryFilter;
        var range = _expenseDatePreset switch
        {
            "today" => "Hari ini",
            "yesterday" => "Kemarin",
            "week" => "7 hari",
            "month" => "Bulan ini",
            "custom" when _expenseFrom is { } f && _expenseTo is { } t => f.Date == t.Date
                ? f.ToString("d MMM yyyy", IdCulture)
                : $"{f:dd/MM}–{t:dd/MM}",
            _ => "Semua tanggal",
        };
        return $"{range}, {cat}";
    }

    private static void SelectCombo(ComboBox box, string? value)
    {
        // A blank value, or a box whose items are not OptionItem, leaves the selection unchanged.
        // Otherwise the item with an equal Value is selected, and with no match the selection
        // becomes null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (box.ItemsSource is IEnumerable<OptionItem> items)
        {
            box.SelectedItem = items.FirstOrDefault(i => i.Value == value);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        ErrorText.Text = string.Empty;
    }

    /// <summary>
    /// Used by async void handlers so that an exception from a load shows in the error panel
    /// instead of escaping the handler.
    /// </summary>
    private async Task RunSafeAsync(Func<Task> load)
    {
        try
        {
            await load();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowFlash(string message)
    {
        // Success messages reuse the subtitle line; the reload after a save replaces it with its
        // own text.
        SubtitleText.Text = message;
    }

    /// <summary>
    /// Month picker item: Month is the selected value and Label the displayed name.
    /// </summary>
    private sealed record TaxMonthOption(int Month, string Label);
}
