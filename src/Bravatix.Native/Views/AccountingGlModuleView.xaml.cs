/*
 * Shows a general-ledger screen in which the selected tab and date period decide which App.Api
 * call runs and which Render method turns the returned JSON into WPF elements built in code. The
 * tab key, period key and date range live in fields. Button and picker handlers update them,
 * restyle the buttons and call LoadAsync, which clears ContentHost, fetches one JSON payload and
 * passes it to the matching renderer. Renderers build cards, KPI rows, tables and charts from the
 * shared helper builders. They read JSON through Str, Dbl, Int and Arr, which return empty or zero
 * values when a property is missing or of another kind. Every amount goes through the shared
 * privacy formatter, and a change of its masking state reloads the whole view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bravatix.Native.Services;
using Bravatix.Native.Views.Controls;

namespace Bravatix.Native.Views;

public partial class AccountingGlModuleView : UserControl
{
    /// <summary>
    /// Culture for counts and the period label, so thousands separators and month names follow
    /// id-ID. The dates sent to the API use a fixed yyyy-MM-dd pattern instead.
    /// </summary>
    static readonly CultureInfo Id = new("id-ID");

    /// <summary>
    /// Tab key taken from the clicked button's Tag. LoadAsync matches six keys explicitly, and
    /// anything else, including journals itself, falls to the journals branch.
    /// </summary>
    string _tab = "journals";
    /// <summary>
    /// Period preset key: month, last_month, year or custom. Only custom takes its dates from the
    /// range picker; the presets are computed from today.
    /// </summary>
    string _period = "month";
    /// <summary>
    /// Inclusive day range used for dated tabs. The range picker can set it in reverse order, which
    /// CurrentRange and RefreshPeriodLabel handle by swapping local copies rather than the fields.
    /// </summary>
    DateTime _fromDate = DateTime.Today;
    DateTime _toDate = DateTime.Today;

    public AccountingGlModuleView()
    {
        // InitializeComponent has to run first because the calls below touch named XAML elements
        // such as RangePicker, PeriodBar and the tab buttons.
        InitializeComponent();
        // Starts on the month preset, so the first load covers the first of this month through
        // today.
        ApplyDefaultDates();
        SyncPrivacyEyeUi();
        SyncTabStyles();
        SyncPeriodStyles();
        // The privacy Changed event is reached through the type, so it is static. The handler is
        // attached on Loaded and removed on Unloaded so that the static event does not hold this
        // view after it leaves the visual tree.
        Loaded += (_, _) => AccountingAmountPrivacy.Changed += OnPrivacyChanged;
        Unloaded += (_, _) => AccountingAmountPrivacy.Changed -= OnPrivacyChanged;
        // Loading runs on every Loaded rather than once in the constructor, so coming back to the
        // view fetches fresh data. LoadAsync catches its own exceptions, so the awaited lambda
        // does not surface failures.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void PrivacyEye_Click(object sender, RoutedEventArgs e)
    {
        // Only flips the shared masking state. The glyph update and the reload happen in
        // OnPrivacyChanged once the Changed event fires.
        AccountingAmountPrivacy.Toggle();
    }

    private void OnPrivacyChanged(object? sender, EventArgs e)
    {
        // If Changed is raised on a thread other than the UI thread, the handler re-enters itself
        // through Dispatcher.Invoke so that element access and LoadAsync run on the dispatcher
        // thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnPrivacyChanged(sender, e));
            return;
        }
        SyncPrivacyEyeUi();
        // A full reload rebuilds every card, so amounts already on screen pick up the new masking.
        // The task is discarded because LoadAsync reports errors itself.
        _ = LoadAsync();
    }

    private void SyncPrivacyEyeUi()
    {
        // Returns quietly if any of the three named elements is null, so the method can be called
        // at any point in the view's life.
        if (PrivacyEyeGlyph is null || PrivacyEyeChrome is null || PrivacyEyeButton is null) return;
        var masked = AccountingAmountPrivacy.IsMasked;
        // Glyph, colours and tooltip all switch on the same IsMasked value, so every part of the
        // button shows one consistent state.
        PrivacyEyeGlyph.Text = masked ? "\uE7B3" : "\uE890";
        PrivacyEyeGlyph.Foreground = Brush(masked ? "#B45309" : "#334155");
        PrivacyEyeChrome.Background = Brush(masked ? "#FEF3C7" : "#FFFFFF");
        PrivacyEyeChrome.BorderBrush = Brush(masked ? "#F59E0B" : "#E2E8F0");
        PrivacyEyeButton.ToolTip = masked
            ? "Angka disensor — klik untuk tampilkan"
            : "Sensor angka keuangan — klik untuk sembunyikan";
    }

    /// <summary>
    /// Reloads with the current tab, period and range left unchanged.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Tab_Click(object sender, RoutedEventArgs e)
    {
        // A button without a string Tag is ignored. Otherwise its Tag becomes the new tab key,
        // used both for styling and for picking the API call.
        if (sender is not Button { Tag: string tab }) return;
        _tab = tab;
        SyncTabStyles();
        // The period bar is hidden for accounts, annual and opening, whose API calls take no date
        // range. NeedsPeriod keeps this in step with LoadAsync.
        PeriodBar.Visibility = NeedsPeriod(_tab) ? Visibility.Visible : Visibility.Collapsed;
        await LoadAsync();
    }

    private async void Period_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string period }) return;
        _period = period;
        SyncPeriodStyles();

        // A preset recalculates the range and loads at once. Custom only reveals the panel and
        // opens the picker, and loading waits for RangePicker_Applied.
        if (_period != "custom")
        {
            ApplyPresetDates(_period);
            CustomDatePanel.Visibility = Visibility.Collapsed;
            await LoadAsync();
        }
        else
        {
            CustomDatePanel.Visibility = Visibility.Visible;
            // Seeding the picker with the current range means custom starts from whichever preset
            // was active last.
            RangePicker.SetRange(_fromDate, _toDate);
            RangePicker.OpenPopup();
        }
    }

    private async void RangePicker_Applied(object? sender, EventArgs e)
    {
        // Applied is ignored unless custom is selected, so picker changes cannot override preset
        // dates.
        if (_period != "custom") return;
        // .Date strips any time part, so the range is always whole days.
        _fromDate = RangePicker.FromDate.Date;
        _toDate = RangePicker.ToDate.Date;
        RefreshPeriodLabel();
        await LoadAsync();
    }

    /// <summary>
    /// Tabs whose API call takes from and to. Toggling PeriodBar from this keeps the visible
    /// controls matched to what LoadAsync actually sends.
    /// </summary>
    static bool NeedsPeriod(string tab) => tab is "journals" or "trial" or "cash" or "pnl";

    void ApplyDefaultDates()
    {
        ApplyPresetDates("month");
        // The bar starts visible because the initial tab is journals, which is a dated tab.
        PeriodBar.Visibility = Visibility.Visible;
    }

    void ApplyPresetDates(string period)
    {
        var today = DateTime.Today;
        // For a month M, month gives the first of M to today, and last_month gives the first of
        // M−1 to the day before the first of M, which is the last day of M−1 whatever its length.
        // Year gives 1 January to today, and custom keeps the current fields. Any unknown key
        // behaves like month.
        var (from, to) = period switch
        {
            "last_month" => (
                new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            "year" => (new DateTime(today.Year, 1, 1), today),
            "custom" => (_fromDate, _toDate),
            _ => (new DateTime(today.Year, today.Month, 1), today),
        };
        _fromDate = from.Date;
        _toDate = to.Date;
        // Keeps the picker in step, so a later switch to custom opens on this same range.
        RangePicker.SetRange(_fromDate, _toDate);
        RefreshPeriodLabel();
    }

    void RefreshPeriodLabel()
    {
        var from = _fromDate;
        var to = _toDate;
        // The swap touches only locals, so a reversed range is displayed in order while the fields
        // stay as set.
        if (from > to) (from, to) = (to, from);
        PeriodLabel.Text = $"{from.ToString("dd MMM yyyy", Id)} – {to.ToString("dd MMM yyyy", Id)}";
    }

    (string From, string To) CurrentRange()
    {
        var from = _fromDate;
        var to = _toDate;
        if (from > to) (from, to) = (to, from);
        // Also refreshes the label, so every load shows the range it actually requested.
        RefreshPeriodLabel();
        // The smaller date always goes first. A range picked backwards still sends from ≤ to, and
        // both are formatted as yyyy-MM-dd for the API.
        return (from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));
    }

    void SyncTabStyles()
    {
        // Exactly one tab button gets the active style: the one whose key equals _tab.
        // FindResource throws if either style key is absent from the resources.
        Style For(string tab) => (Style)FindResource(_tab == tab ? "GlSegBtnActive" : "GlSegBtn");
        TabJournals.Style = For("journals");
        TabAccounts.Style = For("accounts");
        TabTrial.Style = For("trial");
        TabCash.Style = For("cash");
        TabPnl.Style = For("pnl");
        TabAnnual.Style = For("annual");
        TabOpening.Style = For("opening");
    }

    void SyncPeriodStyles()
    {
        // Same scheme as the tabs: the button matching _period gets the active style and the other
        // three get the plain style.
        Style For(string period) => (Style)FindResource(_period == period ? "GlPeriodBtnActive" : "GlPeriodBtn");
        PeriodMonth.Style = For("month");
        PeriodLastMonth.Style = For("last_month");
        PeriodYear.Style = For("year");
        PeriodCustom.Style = For("custom");
        // The custom date panel follows the selected period here as well, so restyling after any
        // period click leaves its visibility consistent.
        CustomDatePanel.Visibility = _period == "custom" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Single formatting path for every amount on this view, so all money text follows the shared
    /// privacy setting.
    /// </summary>
    static string Money(double amount) => AccountingAmountPrivacy.Money(amount);

    async Task LoadAsync()
    {
        try
        {
            // Hides any earlier error and empties the content before fetching, so the previous
            // tab's cards are gone while the overlay shows the new request in progress.
            ErrorPanel.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Visible;
            ContentHost.Children.Clear();
            // The range is computed for every tab, including those that ignore it, which keeps
            // PeriodLabel current.
            var (from, to) = CurrentRange();

            // Header and subtitle are set before the await, so they already describe the new tab
            // while data loads. Dated tabs embed the yyyy-MM-dd strings in the subtitle.
            HeaderTitleText.Text = _tab switch
            {
                "accounts" => "Daftar Akun",
                "trial" => "Neraca Saldo",
                "cash" => "Buku Kas",
                "pnl" => "Laba Rugi GL",
                "annual" => "Pajak Tahunan",
                "opening" => "Saldo Awal",
                _ => "Jurnal Umum",
            };
            SubtitleText.Text = _tab switch
            {
                "accounts" => "Chart of accounts — akun aktif dikelompokkan menurut jenis.",
                "trial" => $"{from} s/d {to} — total debit harus sama dengan kredit.",
                "cash" => $"{from} s/d {to} — mutasi akun kas & bank.",
                "pnl" => $"{from} s/d {to} — omzet, HPP, beban (termasuk komisi marketplace), laba bersih.",
                "annual" => "Paket pajak tahunan & checklist penutupan.",
                "opening" => "Status cut-over GL dan panduan saldo awal.",
                _ => $"{from} s/d {to} — entri jurnal berpasangan.",
            };

            // Each branch awaits one API call and passes its JSON to the matching renderer. The
            // default branch covers journals and any unrecognised key.
            switch (_tab)
            {
                case "accounts":
                {
                    var json = await App.Api.GetAccountingGlAccountsAsync();
                    RenderAccounts(json);
                    break;
                }
                case "trial":
                {
                    var json = await App.Api.GetAccountingGlTrialBalanceAsync(from, to);
                    RenderTrial(json);
                    break;
                }
                case "cash":
                {
                    var json = await App.Api.GetAccountingGlCashBookAsync(from, to);
                    RenderCash(json);
                    break;
                }
                case "pnl":
                {
                    var json = await App.Api.GetAccountingGlProfitLossAsync(from, to);
                    RenderPnl(json);
                    break;
                }
                case "annual":
                {
                    var json = await App.Api.GetAccountingGlAnnualTaxAsync();
                    RenderAnnual(json);
                    break;
                }
                case "opening":
                {
                    var json = await App.Api.GetAccountingGlSettingsAsync();
                    RenderOpening(json);
                    break;
                }
                default:
                {
                    var json = await App.Api.GetAccountingGlJournalsAsync(from, to);
                    RenderJournals(json);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from either the fetch or a renderer land here. Content is cleared again
            // because a renderer may have added some cards before it failed, and the message
            // replaces them as an empty state.
            ErrorText.Text = ex.Message;
            ErrorPanel.Visibility = Visibility.Visible;
            SubtitleText.Text = "Gagal memuat buku besar";
            ContentHost.Children.Clear();
            ContentHost.Children.Add(EmptyState("Tidak bisa memuat data", ex.Message));
        }
        finally
        {
            // Runs on success and failure alike, so the loading overlay cannot stay up after a
            // load ends.
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    // ═══ Render: Journals ══════════════════════════════════════
    private void RenderJournals(JsonElement json)
    {
        // Echoed from the response rather than taken from the fields, so the KPI row shows the
        // range the server actually used.
        var from = Str(json, "from");
        var to = Str(json, "to");
        var items = Arr(json, "data");
        // The total prefers meta.total from a paged response. Without meta it falls back to the
        // rows received, so 25 rows and no meta shows 25.
        var total = json.TryGetProperty("meta", out var meta) && meta.TryGetProperty("total", out var t) ? t.GetInt32() : items.Count;

        // The KPI row is added before the empty check, so the count and period still appear when
        // there are no entries.
        ContentHost.Children.Add(KpiRow(
            ("Jurnal", total.ToString("N0", Id), "Entri di periode"),
            ("Dari", from, "Tanggal awal"),
            ("Sampai", to, "Tanggal akhir"),
            ("Sumber", "Penjualan, Beban, Manual, Marketplace", "Campuran otomatis & manual")));

        ContentHost.Children.Add(SectionTitle("Daftar jurnal", "Tiap entri wajib balance (debit = kredit)."));

        if (items.Count == 0)
        {
            ContentHost.Children.Add(EmptyState("Belum ada jurnal", "Belum ada entri pada periode ini. Coba ganti rentang tanggal."));
            return;
        }

        foreach (var j in items)
            ContentHost.Children.Add(JournalCard(j));

        // The paging hint appears only when meta.last_page is above 1. Only the returned page is
        // rendered, so narrowing the period is the way to see the remaining journals.
        if (json.TryGetProperty("meta", out meta) && meta.TryGetProperty("last_page", out var lp) && lp.GetInt32() > 1)
            ContentHost.Children.Add(Hint($"Menampilkan halaman {Int(meta, "current_page")} dari {lp.GetInt32()}, total {Int(meta, "total")} jurnal. " +
                                          "Sempitkan periode untuk melihat semua."));
    }

    /// <summary>
    /// Builds one card per journal: a header with number, date and memo, a four-column line table,
    /// a total footer and an optional creator line.
    /// </summary>
    private Border JournalCard(JsonElement j)
    {
        var card = Card();
        var stack = new StackPanel();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var src = SourceTag(Str(j, "source_label"));
        // The source tag is docked right and added first, so the StackPanel added after it fills
        // the remaining width as the DockPanel's last child.
        DockPanel.SetDock(src, Dock.Right);
        header.Children.Add(src);
        header.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = $"{Str(j, "number")}, {Str(j, "entry_date")}",
                    FontSize = 14, FontWeight = FontWeights.Bold,
                    Foreground = Brush("#0F172A"),
                },
                new TextBlock
                {
                    Text = Str(j, "memo"), FontSize = 12.5, Foreground = Brush("#475569"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
                },
            },
        });
        stack.Children.Add(header);

        // header lines
        stack.Children.Add(TableHeader("Akun", "Keterangan", "Debit", "Kredit"));
        foreach (var line in Arr(j, "lines"))
        {
            // Passing null for c4 keeps the row at four columns, matching the four-column header
            // above it.
            stack.Children.Add(TableRow(
                $"{Str(line, "account_code")}  {Str(line, "account_name")}",
                Str(line, "description"),
                Money(Dbl(line, "debit")),
                Money(Dbl(line, "credit")),
                null,
                emphasizeRight: true));
        }

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The footer shows the journal's own total_debit and total_credit fields rather than sums
        // of the lines drawn above.
        footer.Children.Add(new TextBlock
        {
            Text = $"Total  D {Money(Dbl(j, "total_debit"))}, K {Money(Dbl(j, "total_credit"))}",
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("#0F172A"),
            HorizontalAlignment = HorizontalAlignment.Right,
        });
        stack.Children.Add(footer);

        // The creator line is skipped when the name is missing or blank.
        if (!string.IsNullOrWhiteSpace(Str(j, "created_by_name")))
            stack.Children.Add(new TextBlock
            {
                Text = $"Dicatat oleh {Str(j, "created_by_name")}",
                FontSize = 11.5, Foreground = Brush("#94A3B8"), Margin = new Thickness(0, 6, 0, 0),
            });

        card.Child = stack;
        card.Margin = new Thickness(0, 0, 0, 10);
        return card;
    }

    // ═══ Render: Accounts ═════════════════════════════════════
    private void RenderAccounts(JsonElement json)
    {
        // Each account appears once in the KPI counts and once in the grouped tables below.
        var accounts = Arr(json, "accounts");
        // Groups by the display label and orders the groups by the type of each group's first
        // account: asset first with 0, unknown types last with 9. Only the first account's type is
        // read, so a label mixing types sorts by whichever account came first.
        var groups = accounts.GroupBy(a => Str(a, "type_label")).OrderBy(g =>
            TypeOrder(Str(g.First(), "type"))).ToList();

        // Type counts compare case-insensitively through CountType, and accounts with a missing
        // type are counted in no column.
        ContentHost.Children.Add(KpiRow(
            ("Total akun", accounts.Count.ToString("N0", Id), "Aktif di COA"),
            ("Aset", CountType(accounts, "asset").ToString("N0", Id), "Kas, bank, piutang, stok"),
            ("Pendapatan", CountType(accounts, "revenue").ToString("N0", Id), "Omzet"),
            ("Beban", CountType(accounts, "expense").ToString("N0", Id), "Termasuk komisi marketplace")));

        ContentHost.Children.Add(SectionTitle("Chart of Accounts", "Akun dikelompokkan menurut jenis. Kode di depan dipakai di semua jurnal."));

        if (accounts.Count == 0)
        {
            ContentHost.Children.Add(EmptyState("Belum ada akun", "Chart of accounts kosong atau GL belum di-seed."));
            return;
        }

        foreach (var g in groups)
        {
            var card = Card();
            var stack = new StackPanel();
            var title = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Also docks the count pill right inline, because the pill is created inside an
            // expression.
            title.Children.Add(Pill($"{g.Count()} akun", "#F1F5F9", "#475569").Also(p => DockPanel.SetDock(p, Dock.Right)));
            title.Children.Add(new TextBlock
            {
                Text = g.Key, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = Brush(TypeColor(Str(g.First(), "type"))), VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(title);

            stack.Children.Add(TableHeader("Kode", "Nama akun", "Saldo normal", "Catatan"));
            // Codes sort as strings, not numbers, so codes of unequal length order by characters,
            // e.g. "10" before "9".
            foreach (var a in g.OrderBy(x => Str(x, "code")))
            {
                var notes = new List<string>();
                // is_cash counts only when the JSON value is the literal true. A string "true" is
                // ignored.
                if (a.TryGetProperty("is_cash", out var ic) && ic.ValueKind == JsonValueKind.True) notes.Add("Kas/Bank");
                if (!string.IsNullOrWhiteSpace(Str(a, "ppn_role"))) notes.Add($"PPN: {Str(a, "ppn_role")}");
                if (!string.IsNullOrWhiteSpace(Str(a, "expense_category"))) notes.Add(Str(a, "expense_category"));

                // Any normal_balance other than debit in any letter case shows as Kredit,
                // including a missing value.
                stack.Children.Add(TableRow(
                    Str(a, "code"),
                    Str(a, "name"),
                    Str(a, "normal_balance").Equals("debit", StringComparison.OrdinalIgnoreCase) ? "Debit" : "Kredit",
                    notes.Count == 0 ? "—" : string.Join(", ", notes)));
            }

            card.Child = stack;
            card.Margin = new Thickness(0, 0, 0, 12);
            ContentHost.Children.Add(card);
        }
    }

    // ═══ Render: Trial balance ════════════════════════════════
    private void RenderTrial(JsonElement json)
    {
        // Rows hold only accounts with movement in the period, and the summary totals come from
        // the response rather than being summed here.
        var rows = Arr(json, "rows");
        var debit = Dbl(json, "total_debit");
        var credit = Dbl(json, "total_credit");
        // Totals within 0.02 count as balanced: 1000.00 against 1000.01 passes, while 1000.00
        // against 1000.05 does not.
        var balanced = Math.Abs(debit - credit) < 0.02;

        ContentHost.Children.Add(KpiRow(
            ("Total debit", Money(debit), $"{Str(json, "from")} →"),
            ("Total kredit", Money(credit), $"← {Str(json, "to")}"),
            ("Selisih", Money(Math.Abs(debit - credit)), balanced ? "Balance ✓" : "Belum balance"),
            ("Akun bergerak", rows.Count.ToString("N0", Id), "Ada mutasi di periode")));

        // The banner gets the same balanced flag, so it always agrees with the Selisih KPI
        // caption.
        ContentHost.Children.Add(BalanceBanner(balanced, debit, credit));

        // Mini bar chart → top balances
        var top = rows.Select(r => new
        {
            Code = Str(r, "code"),
            Name = Str(r, "name"),
            Amount = Math.Abs(Dbl(r, "balance")),
        }).Where(x => x.Amount > 0).OrderByDescending(x => x.Amount).Take(8).ToList();

        if (top.Count > 0)
        {
            ContentHost.Children.Add(SectionTitle("Akun dengan saldo terbesar", "Membantu lihat posisi yang paling material."));
            var card = Card();
            var canvas = new Canvas { Height = 240, ClipToBounds = true };
            // The chart is drawn on every size change and once more at Loaded priority after the
            // card joins the tree, because the canvas has no ActualWidth until layout has run.
            canvas.SizeChanged += (_, _) => AccountingChartRenderer.RenderBars(canvas,
                top.Select(x => x.Code ?? "").ToList(), top.Select(x => x.Amount).ToList(), horizontal: true);
            card.Child = canvas;
            card.Margin = new Thickness(0, 0, 0, 12);
            ContentHost.Children.Add(card);
            Dispatcher.BeginInvoke(new Action(() => AccountingChartRenderer.RenderBars(canvas,
                top.Select(x => x.Code ?? "").ToList(), top.Select(x => x.Amount).ToList(), horizontal: true)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Full table
        ContentHost.Children.Add(SectionTitle("Rincian neraca saldo", "Hanya akun yang punya mutasi pada periode."));
        var table = Card();
        var inner = new StackPanel();
        inner.Children.Add(TableHeader("Akun", "Jenis", "Debit", "Kredit", "Saldo"));
        // With no rows, the empty-state card goes inside the table card and the TOTAL row is
        // omitted.
        if (rows.Count == 0)
        {
            inner.Children.Add(EmptyState("Tidak ada mutasi", "Belum ada jurnal posted di rentang ini."));
        }
        else
        {
            // Rows are grouped by type label in the same type order as the accounts tab, each
            // group under a banner coloured by TypeColor.
            foreach (var g in rows.GroupBy(r => Str(r, "type_label")).OrderBy(g =>
                TypeOrder(Str(g.First(), "type"))))
            {
                inner.Children.Add(GroupBanner(g.Key, TypeColor(Str(g.First(), "type"))));
                foreach (var r in g)
                    inner.Children.Add(TableRow(
                        $"{Str(r, "code")}  {Str(r, "name")}",
                        Str(r, "type_label"),
                        Money(Dbl(r, "debit")), Money(Dbl(r, "credit")), Money(Dbl(r, "balance")),
                        emphasizeRight: true));
            }

            // The TOTAL balance is debit minus credit, so a balanced period shows about zero. With
            // five cells and emphasizeRight off, only the last two cells align right.
            inner.Children.Add(TableRow("TOTAL", "", Money(debit), Money(credit), Money(debit - credit),
                emphasizeRight: false, bold: true));
        }

        table.Child = inner;
        ContentHost.Children.Add(table);
    }

    // ═══ Render: Cash book ════════════════════════════════════
    private void RenderCash(JsonElement json)
    {
        var accounts = Arr(json, "accounts");
        // The combined closing adds every cash account, negative closings included. The line count
        // adds each account's full line list, before the 80-row display cap in CashAccountCard.
        ContentHost.Children.Add(KpiRow(
            ("Akun kas/bank", accounts.Count.ToString("N0", Id), "Ditandai is_cash"),
            ("Periode", $"{Str(json, "from")} → {Str(json, "to")}", "Mutasi masuk/keluar"),
            ("Saldo akhir gabungan", Money(accounts.Sum(b => Dbl(b, "closing"))), "Semua akun kas"),
            ("Baris mutasi", accounts.Sum(b => Arr(b, "lines").Count).ToString("N0", Id), "Di periode")));

        if (accounts.Count == 0)
        {
            ContentHost.Children.Add(EmptyState("Belum ada akun kas", "Tidak ada akun bertanda kas/bank di chart of accounts."));
            return;
        }

        // Visual: komposisi saldo akhir kas
        var closings = accounts
            .Select(b =>
            {
                // GetProperty throws when account is missing, which sends LoadAsync into its error
                // branch.
                var acc = b.GetProperty("account");
                // Negative closings are clamped to 0 and then filtered out, so overdrawn accounts
                // are left out of the donut but still get their own card below.
                return (Label: $"{Str(acc, "code")} {Str(acc, "name")}", Amount: Math.Max(0, Dbl(b, "closing")));
            })
            .Where(x => x.Amount > 0)
            .ToList();

        if (closings.Count > 0)
        {
            ContentHost.Children.Add(SectionTitle("Komposisi saldo kas", "Proporsi saldo akhir tiap akun kas/bank."));
            var card = Card();
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var canvas = new Canvas { Width = 240, Height = 240, HorizontalAlignment = HorizontalAlignment.Center };
            var legend = new StackPanel { Margin = new Thickness(16, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Legend colours come from PaletteColor by position, so the legend row order follows
            // the closings list order.
            for (var i = 0; i < closings.Count; i++)
                legend.Children.Add(LegendRow(closings[i].Label, Money(closings[i].Amount), PaletteColor(i)));

            Grid.SetColumn(canvas, 0);
            Grid.SetColumn(legend, 1);
            row.Children.Add(canvas);
            row.Children.Add(legend);
            card.Child = row;
            card.Margin = new Thickness(0, 0, 0, 12);
            ContentHost.Children.Add(card);
            // A local function, so the resize handler and the deferred first draw pass identical
            // labels, values and caption.
            void RenderCashDonut()
                => AccountingChartRenderer.RenderDonut(canvas,
                    closings.Select(c => c.Label).ToList(), closings.Select(c => c.Amount).ToList(), true, centerCaption: "Kas");
            canvas.SizeChanged += (_, _) => RenderCashDonut();
            Dispatcher.BeginInvoke(new Action(RenderCashDonut), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Each account gets its own card regardless of whether it made it into the donut.
        foreach (var book in accounts)
            ContentHost.Children.Add(CashAccountCard(book));
    }

    private Border CashAccountCard(JsonElement book)
    {
        var acc = book.GetProperty("account");
        var lines = Arr(book, "lines");
        var card = Card();
        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = $"{Str(acc, "code")}  {Str(acc, "name")}",
            FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brush("#0F172A"),
        });

        // Opening / closing summary
        var stats = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 12) };
        stats.Children.Add(MiniStat("Saldo awal", Money(Dbl(book, "opening"))));
        stats.Children.Add(MiniStat("Mutasi", $"{lines.Count} baris"));
        stats.Children.Add(MiniStat("Saldo akhir", Money(Dbl(book, "closing"))));
        stack.Children.Add(stats);

        stack.Children.Add(TableHeader("Tanggal", "Keterangan", "Masuk", "Keluar", "Saldo"));

        if (lines.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Tidak ada mutasi di periode ini.",
                Foreground = Brush("#94A3B8"), FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0),
            });
        }
        else
        {
            // At most 80 lines are shown per account. The hint below reports the full count when
            // there are more.
            foreach (var l in lines.Take(80))
            {
                // A blank description falls back to memo, and a non-blank number is then prefixed,
                // e.g. number A1 with description Fee becomes "A1: Fee".
                var desc = !string.IsNullOrWhiteSpace(Str(l, "description")) ? Str(l, "description") : Str(l, "memo");
                if (!string.IsNullOrWhiteSpace(Str(l, "number"))) desc = $"{Str(l, "number")}: {desc}";

                stack.Children.Add(TableRow(
                    Str(l, "date"),
                    desc,
                    Money(Dbl(l, "debit")),
                    Money(Dbl(l, "credit")),
                    Money(Dbl(l, "balance")),
                    emphasizeRight: true));
            }

            if (lines.Count > 80)
                stack.Children.Add(Hint($"Menampilkan 80 dari {lines.Count} baris. Sempitkan periode untuk detail penuh."));
        }

        card.Child = stack;
        card.Margin = new Thickness(0, 0, 0, 12);
        return card;
    }

    // ═══ Render: P&L ══════════════════════════════════════════
    private void RenderPnl(JsonElement json)
    {
        // Summary figures are taken straight from the response and not recomputed here, so gross
        // and net profit appear exactly as the API sends them.
        var revenue = Dbl(json, "revenue");
        var cogs = Dbl(json, "cogs");
        var grossProfit = Dbl(json, "gross_profit");
        var expenses = Dbl(json, "expenses");
        var net = Dbl(json, "net_profit");
        var rows = Arr(json, "rows");

        ContentHost.Children.Add(KpiRow(
            ("Omzet", Money(revenue), "Pendapatan GL"),
            ("HPP", Money(cogs), "Harga pokok"),
            ("Laba kotor", Money(grossProfit), "Omzet − HPP"),
            ("Laba bersih", Money(net), net >= 0 ? "Untung" : "Rugi")));

        ContentHost.Children.Add(SectionTitle("Alur laba rugi", "Dari omzet sampai laba bersih."));
        var flowCard = Card();
        var flowCanvas = new Canvas { Height = 200, ClipToBounds = true };
        var labels = new List<string> { "Omzet", "HPP", "Laba kotor", "Beban", "Laba bersih" };
        // Gross and net profit are drawn from their absolute values, so a loss still has a
        // positive-length bar. The sign is carried by the last colour entry and the KPI caption.
        var values = new List<double> { revenue, cogs, Math.Abs(grossProfit), expenses, Math.Abs(net) };
        // One colour per bar position, matching the five labels. Only the net colour changes,
        // depending on whether net is at least zero.
        var flowColors = new List<System.Windows.Media.Color>
        {
            System.Windows.Media.Color.FromRgb(2, 132, 199),
            System.Windows.Media.Color.FromRgb(245, 158, 11),
            System.Windows.Media.Color.FromRgb(13, 148, 136),
            System.Windows.Media.Color.FromRgb(225, 29, 72),
            net >= 0 ? System.Windows.Media.Color.FromRgb(5, 150, 105) : System.Windows.Media.Color.FromRgb(190, 18, 60),
        };
        flowCanvas.SizeChanged += (_, _) => AccountingChartRenderer.RenderBars(flowCanvas, labels, values, horizontal: true, colors: flowColors);
        flowCard.Child = flowCanvas;
        flowCard.Margin = new Thickness(0, 0, 0, 12);
        ContentHost.Children.Add(flowCard);
        Dispatcher.BeginInvoke(new Action(() => AccountingChartRenderer.RenderBars(flowCanvas, labels, values, horizontal: true, colors: flowColors)),
            System.Windows.Threading.DispatcherPriority.Loaded);

        // Contribution donut
        var expenseRows = rows
            .Where(r => (Str(r, "type") is "expense" or "cogs"))
            .Select(r => (Label: $"{Str(r, "code")} {Str(r, "name")}", Amount: Math.Abs(Dbl(r, "balance"))))
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .Take(10)
            .ToList();

        if (expenseRows.Count > 0)
        {
            ContentHost.Children.Add(SectionTitle("Komposisi beban & HPP", "Akun beban terbesar di periode ini (termasuk komisi marketplace)."));
            var card = Card();
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var canvas = new Canvas { Width = 240, Height = 240 };
            var legend = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            for (var i = 0; i < expenseRows.Count; i++)
                legend.Children.Add(LegendRow(expenseRows[i].Label, Money(expenseRows[i].Amount), PaletteColor(i)));

            Grid.SetColumn(canvas, 0);
            Grid.SetColumn(legend, 1);
            row.Children.Add(canvas);
            row.Children.Add(legend);
            card.Child = row;
            card.Margin = new Thickness(0, 0, 0, 12);
            ContentHost.Children.Add(card);
            void RenderExpenseDonut()
                => AccountingChartRenderer.RenderDonut(canvas,
                    expenseRows.Select(x => x.Label).ToList(), expenseRows.Select(x => x.Amount).ToList(), true, centerCaption: "Beban");
            canvas.SizeChanged += (_, _) => RenderExpenseDonut();
            Dispatcher.BeginInvoke(new Action(RenderExpenseDonut), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        ContentHost.Children.Add(SectionTitle("Rincian akun laba rugi", "Semua akun pendapatan, HPP, dan beban yang bergerak."));
        var table = Card();
        var stack = new StackPanel();
        stack.Children.Add(TableHeader("Akun", "Jenis", "Debit", "Kredit", "Saldo"));
        if (rows.Count == 0)
        {
            stack.Children.Add(EmptyState("Belum ada angka", "Tidak ada mutasi pendapatan/beban di periode ini."));
        }
        else
        {
            // Unlike the trial balance, groups keep the order in which their labels first appear.
            // Accounts inside a group sort by absolute balance, largest first.
            foreach (var g in rows.GroupBy(r => Str(r, "type_label")))
            {
                stack.Children.Add(GroupBanner(g.Key, TypeColor(Str(g.First(), "type"))));
                foreach (var r in g.OrderByDescending(x => Math.Abs(Dbl(x, "balance"))))
                {
                    stack.Children.Add(TableRow(
                        $"{Str(r, "code")}  {Str(r, "name")}",
                        Str(r, "type_label"),
                        Money(Dbl(r, "debit")), Money(Dbl(r, "credit")), Money(Dbl(r, "balance")),
                        emphasizeRight: true));
                }
            }
        }
        table.Child = stack;
        ContentHost.Children.Add(table);

        // Marketplace insight
        if (revenue > 0 && expenses <= 0.009 && cogs <= 0.009)
        {
            ContentHost.Children.Add(Hint(
                "Beban masih Rp 0. Potongan marketplace (komisi Shopee/TikTok) baru muncul di sini setelah dijurnal ke akun 6180/6181. " +
                "Cek juga di Marketplace → detail order → Rincian potongan, lalu pastikan fee sudah tersinkron."));
        }
    }

    // ═══ Render: Annual ═══════════════════════════════════════
    private void RenderAnnual(JsonElement json)
    {
        // Year is read with Int, so a missing year shows 0. Regime and amounts fall back to empty
        // text and 0.
        ContentHost.Children.Add(KpiRow(
            ("Tahun", Int(json, "year").ToString(), "Paket pajak"),
            ("Rezim", Str(json, "tax_regime"), "Profil perusahaan"),
            ("Omzet", Money(Dbl(json, "revenue")), "Setahun"),
            ("Laba", Money(Dbl(json, "net_profit")), "Setelah beban")));

        // Summary card
        var summary = Card();
        summary.Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "Ringkasan tahunan", FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = Brush("#0F172A"),
                },
                MiniStatRow("Omzet", Money(Dbl(json, "revenue"))),
                MiniStatRow("Beban", Money(Dbl(json, "expenses"))),
                MiniStatRow("Laba / rugi", Money(Dbl(json, "net_profit"))),
            },
        };
        summary.Margin = new Thickness(0, 0, 0, 12);
        ContentHost.Children.Add(summary);

        // Checklist
        ContentHost.Children.Add(SectionTitle("Checklist penutupan", "Ikuti sebelum menutup buku tahunan."));
        var checklist = Card();
        var list = new StackPanel();
        // Each checklist entry is read with GetString, which throws for kinds other than string or
        // null. That ends in LoadAsync's error branch.
        foreach (var item in Arr(json, "checklist"))
        {
            list.Children.Add(new Border
            {
                Background = Brush("#F8FAFC"),
                BorderBrush = Brush("#E2E8F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock { Text = "✓  " + item.GetString(), FontSize = 13, Foreground = Brush("#334155"), TextWrapping = TextWrapping.Wrap },
            });
        }
        checklist.Child = list;
        checklist.Margin = new Thickness(0, 0, 0, 12);
        ContentHost.Children.Add(checklist);

        // Example PKP journals (learning)
        if (json.TryGetProperty("learn_pkp_example", out var example) &&
            example.ValueKind == JsonValueKind.Array &&
            example.GetArrayLength() > 0)
        {
            ContentHost.Children.Add(SectionTitle("Contoh jurnal PKP (mode belajar)", "Simulasi PPN untuk latihan — bukan jurnal live."));
            var card = Card();
            var stack = new StackPanel();
            stack.Children.Add(TableHeader("Akun", "Catatan", "Debit", "Kredit"));
            foreach (var line in example.EnumerateArray())
            {
                stack.Children.Add(TableRow(
                    Str(line, "account"),
                    Str(line, "note"),
                    Money(Dbl(line, "debit")),
                    Money(Dbl(line, "credit")),
                    null,
                    emphasizeRight: true));
            }
            card.Child = stack;
            ContentHost.Children.Add(card);
        }
    }

    // ═══ Render: Opening ══════════════════════════════════════
    private void RenderOpening(JsonElement json)
    {
        // GL counts as enabled only when gl_enabled is the literal true. Banner colours, text and
        // the cut-over KPI all follow this flag.
        var enabled = json.TryGetProperty("gl_enabled", out var e) && e.ValueKind == JsonValueKind.True;

        // Status banner
        var banner = Card();
        banner.Background = Brush(enabled ? "#ECFDF5" : "#FFF7ED");
        banner.BorderBrush = Brush(enabled ? "#A7F3D0" : "#FED7AA");
        banner.Child = new StackPanel
        {
            Children =
            {
                Pill(enabled ? "GL AKTIF" : "GL BELUM AKTIF",
                    enabled ? "#D1FAE5" : "#FFEDD5",
                    enabled ? "#047857" : "#C2410C"),
                new TextBlock
                {
                    Text = enabled ? $"Buku besar aktif sejak {Str(json, "cutover_date")}" : "Buku besar belum diaktifkan",
                    FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brush("#0F172A"),
                    Margin = new Thickness(0, 10, 0, 4),
                },
                new TextBlock
                {
                    Text = enabled
                        ? "Jurnal penjualan, beban, marketplace, dan kas sudah masuk ke GL selama setelah tanggal cut-over."
                        : "Aktifkan cut-over agar penjualan & beban mulai tercatat sebagai jurnal berpasangan.",
                    FontSize = 13, Foreground = Brush("#475569"), TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        banner.Margin = new Thickness(0, 0, 0, 12);
        ContentHost.Children.Add(banner);

        // ppn_rate is a fraction scaled to a percent with format 0.#, e.g. 0.11 shows as 11% and
        // 0.115 as 11.5%, using the current culture's separator.
        ContentHost.Children.Add(KpiRow(
            ("Akun COA", Int(json, "accounts_count").ToString("N0", Id), "Aktif"),
            ("Rezim pajak", Str(json, "tax_regime"), $"PPN {Dbl(json, "ppn_rate") * 100:0.#}%"),
            ("Mode belajar PKP", json.TryGetProperty("learn_pkp_mode", out var lpm) && lpm.ValueKind == JsonValueKind.True ? "ON" : "OFF", "Simulasi PPN"),
            ("Cut-over", enabled ? Str(json, "cutover_date") : "—", "Tanggal mulai GL")));

        // Guided steps
        ContentHost.Children.Add(SectionTitle("Cara mengisi saldo awal", "Agar neraca balance di hari pertama GL."));

        // The four steps are fixed text and do not depend on the response, unlike the banner and
        // KPI row above.
        ContentHost.Children.Add(StepCard(1, "Pastikan COA lengkap",
            "Kas, bank, piutang, stok, utang, modal, pendapatan, beban, dan akun marketplace (6180/6181, 1210) sudah ada."));
        ContentHost.Children.Add(StepCard(2, "Aktifkan GL / cut-over",
            "Tentukan tanggal mulai. Transaksi sebelum tanggal itu tidak otomatis masuk jurnal."));
        ContentHost.Children.Add(StepCard(3, "Input saldo awal",
            "Debit aset (kas/piutang/stok), kredit utang & modal sampai total debit = kredit."));
        ContentHost.Children.Add(StepCard(4, "Cek Neraca Saldo",
            "Buka tab Neraca Saldo untuk periode setelah cut-over — selisih harus nol."));

        ContentHost.Children.Add(Hint(
            "Escrow marketplace (1210) dan beban komisi (6180/6181) dipakai untuk Shopee/TikTok: omzet kotor di pendapatan, potongan sebagai beban, kas hanya yang cair."));
    }

    // ═══ Reusable UI helpers ══════════════════════════════════
    private Border Card()
    {
        // Every card shares the GlCard style. Callers then set margin, padding or colours as local
        // values, which override the style's setters.
        return new Border { Style = (Style)FindResource("GlCard") };
    }

    /// <summary>
    /// Static builder for a small rounded label. The background and text colours are hex strings
    /// parsed by Brush.
    /// </summary>
    static Border Pill(string text, string bg, string fg)
    {
        var b = new Border
        {
            Background = Brush(bg), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2), Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Child = new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Brush(fg), VerticalAlignment = VerticalAlignment.Center,
        };
        return b;
    }

    /// <summary>
    /// A blank label shows an em dash so the tag never renders empty. Other labels are trimmed.
    /// </summary>
    static Border SourceTag(string label) =>
        Pill(string.IsNullOrWhiteSpace(label) ? "—" : label.Trim(), "#F8FAFC", "#334155");

    /// <summary>
    /// Columns are clamped to the range 1 to 4: two items give two columns, six items give four
    /// columns that wrap onto a second row, and zero items still set one column.
    /// </summary>
    UIElement KpiRow(params (string Label, string Value, string Sub)[] items)
    {
        var grid = new UniformGrid
        {
            Columns = Math.Min(4, Math.Max(1, items.Length)),
            Margin = new Thickness(0, 0, 0, 12),
        };
        foreach (var (label, value, sub) in items)
        {
            var card = Card();
            card.Margin = new Thickness(0, 0, 8, 0);
            card.Padding = new Thickness(14);
            card.Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = Brush("#94A3B8"),
                    },
                    new TextBlock
                    {
                        Text = value, FontSize = 18, FontWeight = FontWeights.Bold,
                        Foreground = Brush("#0F172A"), Margin = new Thickness(0, 6, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        Text = sub, FontSize = 11.5, Foreground = Brush("#64748B"),
                        Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                    },
                },
            };
            grid.Children.Add(card);
        }
        return grid;
    }

    /// <summary>
    /// The subtitle line is added only when it is not blank.
    /// </summary>
    UIElement SectionTitle(string title, string subtitle)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
        sp.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Brush("#0F172A"),
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            sp.Children.Add(new TextBlock
            {
                Text = subtitle, FontSize = 12.5, Foreground = Brush("#64748B"),
                Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
            });
        }
        return sp;
    }

    /// <summary>
    /// Reused both for empty data and, from LoadAsync, for load errors, with the exception message
    /// as the body.
    /// </summary>
    Border EmptyState(string title, string body)
    {
        var card = Card();
        card.Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = Brush("#0F172A"),
                },
                new TextBlock
                {
                    Text = body, FontSize = 13, Foreground = Brush("#64748B"),
                    Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        return card;
    }

    Border Hint(string text)
    {
        var b = new Border
        {
            Background = Brush("#F8FAFC"),
            BorderBrush = Brush("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 8, 0, 0),
        };
        b.Child = new TextBlock
        {
            Text = text, FontSize = 12.5, Foreground = Brush("#475569"), TextWrapping = TextWrapping.Wrap,
        };
        return b;
    }

    /// <summary>
    /// Takes the balanced flag from the caller instead of retesting, so it matches the KPI row
    /// built from the same 0.02 comparison.
    /// </summary>
    Border BalanceBanner(bool balanced, double debit, double credit)
    {
        var b = new Border
        {
            Background = Brush(balanced ? "#ECFDF5" : "#FEF2F2"),
            BorderBrush = Brush(balanced ? "#A7F3D0" : "#FECACA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 12),
        };
        b.Child = new TextBlock
        {
            Text = balanced
                ? $"Neraca balance — debit {Money(debit)} sama dengan kredit {Money(credit)}."
                : $"Neraca belum balance — selisih {Money(Math.Abs(debit - credit))}. Periksa jurnal yang belum lengkap.",
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Brush(balanced ? "#047857" : "#B91C1C"),
            TextWrapping = TextWrapping.Wrap,
        };
        return b;
    }

    /// <summary>
    /// The number badge is docked left, and the title and body stack fills the rest as the last
    /// child.
    /// </summary>
    Border StepCard(int n, string title, string body)
    {
        var card = Card();
        card.Margin = new Thickness(0, 0, 0, 8);
        var grid = new DockPanel();
        grid.Children.Add(new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(3),
            Background = Brush("#F1F5F9"), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text = n.ToString(), FontWeight = FontWeights.Bold, Foreground = Brush("#0F172A"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        }.Also(b => DockPanel.SetDock(b, Dock.Left)));
        grid.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("#0F172A"),
                },
                new TextBlock
                {
                    Text = body, FontSize = 12.5, Foreground = Brush("#64748B"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
                },
            },
        });
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Tile used in the cash account summary grid, with a small label above a bold value.
    /// </summary>
    static Border MiniStat(string label, string value)
    {
        return new Border
        {
            Background = Brush("#F8FAFC"), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, FontSize = 11, Foreground = Brush("#94A3B8") },
                    new TextBlock
                    {
                        Text = value, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brush("#0F172A"),
                        Margin = new Thickness(0, 4, 0, 0),
                    },
                },
            },
        };
    }

    /// <summary>
    /// The value is docked right and added first, so the label fills the remaining width on the
    /// left.
    /// </summary>
    static UIElement MiniStatRow(string label, string value)
    {
        var grid = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        grid.Children.Add(new TextBlock
        {
            Text = value, FontWeight = FontWeights.Bold, Foreground = Brush("#0F172A"), FontSize = 14,
        }.Also(t => DockPanel.SetDock(t, Dock.Right)));
        grid.Children.Add(new TextBlock
        {
            Text = label, Foreground = Brush("#64748B"), FontSize = 13,
        });
        return grid;
    }

    // ── Generic table helpers ─
    static Border GroupBanner(string title, string color)
    {
        return new Border
        {
            Background = Brush("#F8FAFC"), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 8, 0, 4),
            Child = new TextBlock
            {
                Text = title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brush(color),
            },
        };
    }

    /// <summary>
    /// Add order sets the layout: the swatch docks left, the value docks right, and the label fills
    /// the middle and wraps.
    /// </summary>
    static UIElement LegendRow(string label, string value, System.Windows.Media.Color color)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
            Background = new System.Windows.Media.SolidColorBrush(color),
            Margin = new Thickness(0, 4, 8, 0), VerticalAlignment = VerticalAlignment.Top,
        }.Also(b => DockPanel.SetDock(b, Dock.Left)));
        row.Children.Add(new TextBlock
        {
            Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#0F172A"),
            Margin = new Thickness(8, 0, 0, 0),
        }.Also(t => DockPanel.SetDock(t, Dock.Right)));
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = Brush("#475569"), TextWrapping = TextWrapping.Wrap,
        });
        return row;
    }

    /// <summary>
    /// Column 0 is always star-sized, and with four or more columns so is column 1. Every other
    /// column is 110 px, so four headers give star, star, 110, 110.
    /// </summary>
    Grid TableHeader(params string[] cols)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        for (var i = 0; i < cols.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 0 || (cols.Length >= 4 && i == 1)
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(110),
            });
            var tb = new TextBlock
            {
                Text = cols[i], FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#94A3B8"),
                TextAlignment = i >= cols.Length - 2 && cols.Length >= 3 ? TextAlignment.Right : TextAlignment.Left,
            };
            Grid.SetColumn(tb, i);
            grid.Children.Add(tb);
        }
        return grid;
    }

    /// <summary>
    /// c3 and c4 are added only when non-null, so an empty string still makes a column while null
    /// drops it. Widths follow the TableHeader rule, so a row lines up with a header of the same
    /// column count.
    /// </summary>
    Border TableRow(string c0, string c1, string c2, string? c3 = null, string? c4 = null,
        bool emphasizeRight = false, bool bold = false)
    {
        var cols = new List<string> { c0, c1, c2 };
        if (c3 != null) cols.Add(c3);
        if (c4 != null) cols.Add(c4);

        var grid = new Grid();
        for (var i = 0; i < cols.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 0 || (cols.Count >= 4 && i == 1)
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(110),
            });
            // With emphasizeRight, cells from index count−3 align right for four or more cells and
            // from count−2 otherwise. Five cells right-align columns 2 to 4, and four cells
            // right-align columns 1 to 3.
            var alignRight = emphasizeRight && i >= cols.Count - (cols.Count >= 4 ? 3 : 2);
            var tb = new TextBlock
            {
                Text = cols[i],
                FontSize = 12.5,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Brush("#0F172A"),
                TextAlignment = alignRight || i >= cols.Count - 2 && cols.Count >= 3 && i != 1
                    ? TextAlignment.Right : TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = cols[i],
            };
            Grid.SetColumn(tb, i);
            grid.Children.Add(tb);
        }

        var row = new Border
        {
            BorderBrush = Brush("#F1F5F9"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8, 0, 8),
            Child = grid,
        };
        // Bold rows, used for totals, get a tinted background so they stand apart from ordinary
        // rows.
        row.Background = bold ? Brush("#F8FAFC") : Brushes.Transparent;
        return row;
    }

    /// <summary>
    /// Str returns "" for a missing type, which never equals a real type name, so such accounts are
    /// not counted.
    /// </summary>
    static int CountType(List<JsonElement> accounts, string type) =>
        accounts.Count(a => Str(a, "type").Equals(type, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sort rank for account types, compared case-insensitively. Unknown or missing types get 9 and
    /// sort after all known types.
    /// </summary>
    static int TypeOrder(string type) => type.ToLowerInvariant() switch
    {
        "asset" => 0,
        "liability" => 1,
        "equity" => 2,
        "revenue" => 3,
        "cogs" => 4,
        "expense" => 5,
        _ => 9,
    };

    /// <summary>
    /// Uses the same keys as TypeOrder, so each group's banner colour and sort rank come from the
    /// same type value.
    /// </summary>
    static string TypeColor(string type) => type.ToLowerInvariant() switch
    {
        "asset" => "#0369A1",
        "liability" => "#B45309",
        "equity" => "#6D28D9",
        "revenue" => "#047857",
        "cogs" => "#C2410C",
        "expense" => "#BE123C",
        _ => "#334155",
    };

    /// <summary>
    /// Wraps by modulo over eight colours, e.g. index 9 returns the colour at index 1. The array is
    /// rebuilt on each call.
    /// </summary>
    static System.Windows.Media.Color PaletteColor(int i)
    {
        var colors = new[]
        {
            System.Windows.Media.Color.FromRgb(2, 132, 199),
            System.Windows.Media.Color.FromRgb(8, 145, 178),
            System.Windows.Media.Color.FromRgb(13, 148, 136),
            System.Windows.Media.Color.FromRgb(245, 158, 11),
            System.Windows.Media.Color.FromRgb(225, 29, 72),
            System.Windows.Media.Color.FromRgb(124, 58, 237),
            System.Windows.Media.Color.FromRgb(29, 78, 216),
            System.Windows.Media.Color.FromRgb(20, 184, 166),
        };
        return colors[i % colors.Length];
    }

    /// <summary>
    /// Creates a new brush for each call. ConvertFromString throws on a string it cannot parse.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Strings are returned as is and numbers as their raw JSON text, e.g. 1210 becomes "1210".
    /// Anything else, or a missing property, gives "", so callers can format and test with
    /// IsNullOrWhiteSpace without null checks.
    /// </summary>
    static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" :
        el.TryGetProperty(name, out var n) && n.ValueKind == JsonValueKind.Number ? n.ToString() : "";

    /// <summary>
    /// Only JSON numbers are read. A numeric string such as "12.5", null or a missing property
    /// gives 0, so absent amounts show as zero.
    /// </summary>
    static double Dbl(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>
    /// A missing property or non-number gives 0. GetInt32 throws for a number with a fraction or
    /// outside the Int32 range.
    /// </summary>
    static int Int(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Copies the array into a list so callers can use Count and enumerate more than once. A
    /// missing property or non-array gives a new empty list.
    /// </summary>
    static List<JsonElement> Arr(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();
}

// Tiny extension so I can inline properties on objects created as expressions (no third-party dependency).
static class GlUiExtensions
{
    /// <summary>
    /// Runs config on the object and returns that same object. This lets attached properties such
    /// as DockPanel.Dock be set inside an object-creation expression.
    /// </summary>
    public static T Also<T>(this T obj, Action<T> config)
    {
        config(obj);
        return obj;
    }
}
