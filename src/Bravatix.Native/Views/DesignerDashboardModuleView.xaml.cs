/*
 * Fetches designer workload and completion figures for a chosen date period and comparison
 * baseline, then fills live cards, comparison badges, charts, an awaiting list and a notification
 * list. User actions on the period buttons, custom range, compare pickers and refresh set the
 * query fields `_period`, `_from`, `_to`, `_compareMode`, `_compareMonth` and `_compareYear`, then
 * call LoadAsync, which queries the API and hands the response to Bind. Bind writes the server's
 * effective period, comparison selection and dates back into those same fields, so the next
 * request repeats what the server reported. Clicking a designer's rank bar toggles a filter that
 * re-renders totals and charts from the cached response without a new request.
 * `_suppressCompareEvents` keeps programmatic picker changes from starting loads, and
 * `_loadVersion` discards responses from superseded requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    public partial class DesignerDashboardModuleView : UserControl, IRefreshableModule
    {
        /// <summary>
        /// Used for every "N0" format here, so thousands are grouped with periods, e.g. 12345 is
        /// shown as "12.345".
        /// </summary>
        private static readonly CultureInfo IdCulture = new CultureInfo("id-ID");
        private static readonly Color JobColor = Color.FromRgb(5, 150, 105);
        private static readonly Color LayoutColor = Color.FromRgb(51, 65, 85);
        private static readonly Color MutedColor = Color.FromRgb(148, 163, 184);

        /// <summary>
        /// True while code itself sets compare picker items or selections, so the SelectionChanged
        /// handlers return early instead of starting a load.
        /// </summary>
        private bool _suppressCompareEvents;
        /// <summary>
        /// Range sent to the API as yyyy-MM-dd strings; set by presets and the range picker, then
        /// overwritten from the server's completion dates in Bind.
        /// </summary>
        private string _from;
        private string _to;
        /// <summary>
        /// Both null for "previous", only the year for "year", both for "month"; recomputed by
        /// SyncCompareSelection before each request.
        /// </summary>
        private int? _compareMonth;
        private int? _compareYear;
        /// <summary>
        /// Last bound response; stays null until a load succeeds, which RenderCompletion,
        /// RenderCharts and OnChartSizeChanged check.
        /// </summary>
        private DesignerDashboardResponse _data;
        private DesignerLiveStats _live;
        /// <summary>
        /// Designer filter, matched case-insensitively; null means totals across all designers.
        /// </summary>
        private string _selectedDesigner;
        private string _period = "month";
        private string _compareMode = "previous";
        /// <summary>
        /// Incremented per request; a response is bound only if no newer request started while it
        /// was awaited.
        /// </summary>
        private int _loadVersion;

        public DesignerDashboardModuleView()
        {
            InitializeComponent();
            InitCompareModeBox();
            ApplyPresetDates("month", false);
            // The first fetch waits for Loaded, and since Loaded can fire again when the control
            // re-enters the visual tree, each such event reloads.
            Loaded += async (_, _) => await LoadAsync();
        }

        private void InitCompareModeBox()
        {
            // Filling and selecting the mode box raises SelectionChanged; without the flag
            // CompareMode_Changed would start a load before any dates were set.
            _suppressCompareEvents = true;
            CompareModeBox.ItemsSource = new[]
            {
                new CompareModeItem("previous", "Periode sebelumnya"),
                new CompareModeItem("month", "Bulan tertentu"),
                new CompareModeItem("year", "Tahun tertentu")
            };
            CompareModeBox.DisplayMemberPath = "Label";
            CompareModeBox.SelectedValuePath = "Value";
            CompareModeBox.SelectedValue = "previous";
            _suppressCompareEvents = false;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        public void RefreshFromHeader()
        {
            // Fire-and-forget is acceptable because LoadAsync reports its own failures in
            // SubtitleText.
            _ = LoadAsync();
        }

        private async void Preset_Click(object sender, RoutedEventArgs e)
        {
            // The preset key comes from the button's Tag; buttons without a string tag are
            // ignored.
            if (sender is not Button button || button.Tag is not string preset)
                return;

            _period = preset;
            HighlightPeriodButtons();
            // Custom only opens the picker; the load happens when the picker raises Applied.
            if (preset == "custom")
            {
                CustomRangePanel.Visibility = Visibility.Visible;
                RangePicker.OpenPopup();
                return;
            }

            CustomRangePanel.Visibility = Visibility.Collapsed;
            ApplyPresetDates(preset, false);
            await LoadAsync();
        }

        private async void RangePicker_Applied(object sender, EventArgs e)
        {
            _period = "custom";
            _from = RangePicker.FromDate.ToString("yyyy-MM-dd");
            _to = RangePicker.ToDate.ToString("yyyy-MM-dd");
            HighlightPeriodButtons();
            CustomRangePanel.Visibility = Visibility.Visible;
            await LoadAsync();
        }

        private async void CompareMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores selections whose value is not a string.
            if (_suppressCompareEvents || CompareModeBox.SelectedValue is not string mode)
                return;

            _compareMode = mode;
            UpdateComparePickersVisibility();
            await LoadAsync();
        }

        private async void CompareSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCompareEvents)
                return;

            // Copies the visible month or year choice into the request fields before loading.
            SyncCompareSelection();
            await LoadAsync();
        }

        /// <summary>
        /// Maps the picker state to the request's month/year by mode; "previous", or a month/year
        /// mode with nothing selected, sends both as null.
        /// </summary>
        private void SyncCompareSelection()
        {
            if (_compareMode == "month" && CompareMonthBox.SelectedItem is DesignerCompareMonthOption month)
            {
                _compareMonth = month.Month;
                _compareYear = month.Year;
                return;
            }

            if (_compareMode == "year" && CompareYearBox.SelectedItem is DesignerCompareYearOption year)
            {
                _compareMonth = null;
                _compareYear = year.Value;
                return;
            }

            _compareMonth = null;
            _compareYear = null;
        }

        private void UpdateComparePickersVisibility()
        {
            CompareMonthBox.Visibility = _compareMode == "month" ? Visibility.Visible : Visibility.Collapsed;
            CompareYearBox.Visibility = _compareMode == "year" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Every preset range ends today. Example: if today is Wednesday the 17th, "week" gives
        /// Monday the 15th to the 17th, and "month" (also the fallback for unknown keys) gives the
        /// 1st to the 17th.
        /// </summary>
        private void ApplyPresetDates(string preset, bool showCustom)
        {
            var today = DateTime.Today;
            var (from, to) = preset switch
            {
                "today" => (today, today),
                "week" => (StartOfWeek(today), today),
                "year" => (new DateTime(today.Year, 1, 1), today),
                _ => (new DateTime(today.Year, today.Month, 1), today)
            };

            RangePicker.SetRange(from, to);
            _from = from.ToString("yyyy-MM-dd");
            _to = to.ToString("yyyy-MM-dd");
            CustomRangePanel.Visibility = showCustom ? Visibility.Visible : Visibility.Collapsed;
            HighlightPeriodButtons();
        }

        private void HighlightPeriodButtons()
        {
            SetSeg(BtnToday, _period == "today");
            SetSeg(BtnWeek, _period == "week");
            SetSeg(BtnMonth, _period == "month");
            SetSeg(BtnYear, _period == "year");
            SetSeg(BtnCustom, _period == "custom");
        }

        private void SetSeg(Button btn, bool active)
        {
            // Both style keys must resolve from this control; FindResource throws otherwise.
            btn.Style = (Style)FindResource(active ? "DdSegBtnActive" : "DdSegBtn");
        }

        private static DateTime StartOfWeek(DateTime date)
        {
            // Monday-based week start. Sunday (0) gives (7 − 1) % 7 = 6 days back, Monday gives 0,
            // Wednesday gives 2; adding 7 keeps the operand non-negative because C# % keeps the
            // sign.
            int diff = (7 + ((int)date.DayOfWeek - 1)) % 7;
            return date.AddDays(-diff).Date;
        }

        private async Task LoadAsync()
        {
            try
            {
                // Hides any earlier error before the new request.
                SubtitleText.Visibility = Visibility.Collapsed;
                // Refreshes the compare fields from the pickers so the query matches what is
                // shown.
                SyncCompareSelection();
                // Captured before the await; the check below compares it with the counter
                // afterwards.
                int version = ++_loadVersion;
                // No cancellation token is passed, so older requests still complete and are only
                // ignored.
                var data = await App.Api.GetDesignerDashboardAsync(_period, _from, _to, _compareMode, _compareMonth, _compareYear, default);
                // Example: Month then Year pressed quickly gives versions 1 and 2; whichever order
                // they return in, only version 2 is bound.
                if (version != _loadVersion)
                    return;
                Bind(data);
            }
            catch (Exception ex)
            {
                // Errors from the request or from Bind are shown in the subtitle; previously bound
                // content remains on screen.
                SubtitleText.Text = ex.Message;
                SubtitleText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills the live cards, adopts the server's period, caches the response, updates
        /// notifications, drops a stale designer filter, binds comparison and charts, toggles the
        /// awaiting panel, and finally syncs the dates, whose early returns are why that step comes
        /// last.
        /// </summary>
        private void Bind(DesignerDashboardResponse data)
        {
            SubtitleText.Text = string.IsNullOrWhiteSpace(data.GeneratedAtLabel) ? "Data terbaru" : data.GeneratedAtLabel;
            LiveCards.ItemsSource = new[]
            {
                new DashLiveCard("Antrean desain", data.Live.Queue.ToString("N0", IdCulture), "Menunggu desain"),
                new DashLiveCard("Antrean layout", data.Live.LayoutQueue.ToString("N0", IdCulture), data.Live.LayoutOpenStrips.ToString("N0", IdCulture) + " strip"),
                new DashLiveCard("Sedang dikerjakan", data.Live.InProgress.ToString("N0", IdCulture), $"Desain {data.Live.JobInProgress}, Layout {data.Live.LayoutInProgress}"),
                new DashLiveCard("Menunggu Studio", data.Live.AwaitingStudioRelease.ToString("N0", IdCulture), "Belum dilepas")
            };

            var completion = data.Completion;
            // When the server supplies a period it replaces the local one, including button
            // highlight and custom panel visibility.
            if (!string.IsNullOrWhiteSpace(completion.Period))
            {
                _period = completion.Period;
                HighlightPeriodButtons();
                CustomRangePanel.Visibility = _period == "custom" ? Visibility.Visible : Visibility.Collapsed;
            }

            // Prefers the range label and falls back to the plain period label.
            CompletionHint.Text = string.IsNullOrWhiteSpace(completion.RangeLabel) ? completion.Label : completion.RangeLabel;
            // Cached before RefreshNotifications, which reads `_live`, and before rendering, which
            // reads `_data`.
            _data = data;
            _live = data.Live;
            RefreshNotifications();

            // Clears the filter when the designer is missing from the new ranking, so the figures
            // fall back to overall totals.
            if (_selectedDesigner != null && !data.Charts.Designers.Any(d => string.Equals(d.Name, _selectedDesigner, StringComparison.OrdinalIgnoreCase)))
                _selectedDesigner = null;

            BindComparison(data);
            RenderCompletion();
            RenderCharts();

            // Shown when either the list or the live counter is non-empty; the title takes the
            // larger, e.g. 3 listed rows and a counter of 5 read "5 nota menunggu Studio SPK".
            if (data.AwaitingStudio.Count > 0 || data.Live.AwaitingStudioRelease > 0)
            {
                AwaitingPanel.Visibility = Visibility.Visible;
                AwaitingTitle.Text = $"{Math.Max(data.AwaitingStudio.Count, data.Live.AwaitingStudioRelease)} nota menunggu Studio SPK";
                AwaitingList.ItemsSource = data.AwaitingStudio;
            }
            else
            {
                AwaitingPanel.Visibility = Visibility.Collapsed;
            }

            // Both dates parsed set both; only From keeps the picker's end; only To keeps the
            // picker's start; neither leaves the range unchanged. Parsing uses the current
            // culture.
            if (DateTime.TryParse(completion.From, out var from) && DateTime.TryParse(completion.To, out var to))
            {
                RangePicker.SetRange(from, to);
                _from = from.ToString("yyyy-MM-dd");
                _to = to.ToString("yyyy-MM-dd");
                return;
            }

            if (DateTime.TryParse(completion.From, out from))
            {
                RangePicker.SetRange(from, RangePicker.ToDate);
                _from = from.ToString("yyyy-MM-dd");
                return;
            }

            if (DateTime.TryParse(completion.To, out to))
            {
                RangePicker.SetRange(RangePicker.FromDate, to);
                _to = to.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// Mirrors the server's comparison choice into the pickers, then fills the current and
        /// baseline figures and change badges.
        /// </summary>
        private void BindComparison(DesignerDashboardResponse data)
        {
            var cmp = data.Comparison;
            var completion = data.Completion;
            _compareMode = string.IsNullOrWhiteSpace(cmp.Mode) ? "previous" : cmp.Mode;

            // Setting SelectedValue, ItemsSource and SelectedItem raises SelectionChanged; without
            // the flag each would start a load, whose Bind would set them again and reload
            // endlessly.
            _suppressCompareEvents = true;
            CompareModeBox.SelectedValue = _compareMode;
            CompareMonthBox.ItemsSource = cmp.Options.Months;
            CompareYearBox.ItemsSource = cmp.Options.Years;

            if (cmp.Options.Months.Count > 0)
            {
                // Picks the option matching the server's month and year, else the first one. These
                // fields are set whatever the mode; SyncCompareSelection resets them per mode on
                // the next load.
                var month = cmp.Options.Months.FirstOrDefault(m => m.Month == cmp.Month && m.Year == cmp.Year) ?? cmp.Options.Months[0];
                CompareMonthBox.SelectedItem = month;
                _compareMonth = month.Month;
                _compareYear = month.Year;
            }

            if (cmp.Options.Years.Count > 0)
            {
                var year = cmp.Options.Years.FirstOrDefault(y => y.Value == cmp.Year) ?? cmp.Options.Years[0];
                CompareYearBox.SelectedItem = year;
                // Only year mode takes the year option's value, so month mode keeps the year
                // belonging to the chosen month option.
                if (_compareMode == "year")
                    _compareYear = year.Value;
            }

            UpdateComparePickersVisibility();
            _suppressCompareEvents = false;

            CompareHint.Text = completion.Label + " vs " + cmp.Label;
            CompareLegendNow.Text = string.IsNullOrWhiteSpace(completion.Label) ? "Periode ini" : completion.Label;
            CompareLegendPrev.Text = string.IsNullOrWhiteSpace(cmp.Label) ? "Pembanding" : cmp.Label;

            InvoiceCompareCurrent.Text = completion.Invoice.ToString("N0", IdCulture);
            JobCompareCurrent.Text = completion.Job.ToString("N0", IdCulture);
            LayoutCompareCurrent.Text = completion.Layout.ToString("N0", IdCulture);

            // Only the invoice line repeats the comparison label after the baseline number.
            InvoiceComparePrev.Text = $"vs {cmp.Baseline.Invoice.ToString("N0", IdCulture)} ({cmp.Label})";
            JobComparePrev.Text = "vs " + cmp.Baseline.Job.ToString("N0", IdCulture);
            LayoutComparePrev.Text = "vs " + cmp.Baseline.Layout.ToString("N0", IdCulture);

            // Each metric gets its own badge from the server's direction and label.
            ApplyChangeBadge(InvoiceChangeBadge, InvoiceChangeText, cmp.Change.Invoice);
            ApplyChangeBadge(JobChangeBadge, JobChangeText, cmp.Change.Job);
            ApplyChangeBadge(LayoutChangeBadge, LayoutChangeText, cmp.Change.Layout);
        }

        /// <summary>
        /// The current ranking entry for the filter; null when there is no filter, no data, or the
        /// name is not in the ranking.
        /// </summary>
        private DesignerRankPoint SelectedDesignerPoint
        {
            get
            {
                if (_selectedDesigner != null && _data != null)
                    return _data.Charts.Designers.FirstOrDefault(d => string.Equals(d.Name, _selectedDesigner, StringComparison.OrdinalIgnoreCase));
                return null;
            }
        }

        /// <summary>
        /// Headline figures show overall completion or, with a filter, the selected designer's; the
        /// chip carries the name with a close mark and clicking it clears the filter.
        /// </summary>
        private void RenderCompletion()
        {
            if (_data == null)
                return;

            var completion = _data.Completion;
            var selected = SelectedDesignerPoint;
            if (selected == null)
            {
                InvoiceValue.Text = completion.Invoice.ToString("N0", IdCulture);
                JobValue.Text = completion.Job.ToString("N0", IdCulture);
                LayoutValue.Text = completion.Layout.ToString("N0", IdCulture);
                FilterChip.Visibility = Visibility.Collapsed;
                return;
            }

            // The rank point's Value, which also sizes its rank bar, fills the invoice figure.
            InvoiceValue.Text = selected.Value.ToString("N0", IdCulture);
            JobValue.Text = selected.Job.ToString("N0", IdCulture);
            LayoutValue.Text = selected.Layout.ToString("N0", IdCulture);
            FilterChipText.Text = selected.Name + "  ✕";
            FilterChip.Visibility = Visibility.Visible;
        }

        private void RenderCharts()
        {
            if (_data == null)
                return;

            var charts = _data.Charts;
            var selected = SelectedDesignerPoint;
            bool byMonth = string.Equals(charts.Grain, "month", StringComparison.OrdinalIgnoreCase);
            DailyTitle.Text = (byMonth ? "Selesai per bulan" : "Selesai per hari") + (selected == null ? string.Empty : ", " + selected.Name);

            var labels = charts.Daily.Select(d => d.Label).ToList();
            var jobs = charts.Daily.Select(d => d.Job).ToList();
            var layouts = charts.Daily.Select(d => d.Layout).ToList();
            // A designer's series is used only when its length matches the labels; otherwise the
            // overall series stays even though the title names the designer. A mismatched layout
            // series becomes zeros, e.g. 30 labels with an empty LayoutDaily yields 30 zeros.
            if (selected != null && selected.JobDaily.Count == labels.Count)
            {
                jobs = selected.JobDaily.ToList();
                layouts = selected.LayoutDaily.Count == labels.Count ? selected.LayoutDaily.ToList() : layouts.Select(_ => 0).ToList();
            }

            // With nothing completed a hint is shown instead; clearing first makes the hint
            // replace the previous chart.
            if (jobs.Sum() + layouts.Sum() == 0)
            {
                ChartDaily.Children.Clear();
                WarehouseChartRenderer.AddHint(ChartDaily, "Belum ada pekerjaan selesai pada periode ini");
            }
            else
            {
                WarehouseChartRenderer.RenderDaily(ChartDaily, labels, jobs, layouts, "Desain", "Layout", JobColor, LayoutColor);
            }

            if (charts.Designers.Count == 0)
            {
                ChartDesigners.Children.Clear();
                WarehouseChartRenderer.AddHint(ChartDesigners, "Belum ada data desainer");
            }
            else
            {
                // Passes the current selection and OnDesignerClick as the callback used for bar
                // clicks.
                WarehouseChartRenderer.RenderRankBars(
                    ChartDesigners,
                    charts.Designers.Select(d => d.Name).ToList(),
                    charts.Designers.Select(d => d.Value).ToList(),
                    _selectedDesigner,
                    JobColor,
                    "nota",
                    OnDesignerClick);
            }

            var live = _data.Live;
            // The five labels, five values and five colors are matched by position, so all three
            // lists must stay in the same order.
            var workloadLabels = new List<string> { "Antrean desain", "Antrean layout", "Desain dikerjakan", "Layout dikerjakan", "Menunggu Studio" };
            var workloadValues = new List<double> { live.Queue, live.LayoutQueue, live.JobInProgress, live.LayoutInProgress, live.AwaitingStudioRelease };
            AccountingChartRenderer.RenderDonut(ChartWorkload, workloadLabels, workloadValues, false, "Total",
                new[] { Color.FromRgb(220, 38, 38), Color.FromRgb(245, 158, 11), JobColor, LayoutColor, MutedColor }, true);

            AccountingChartRenderer.RenderDonut(ChartDivisions,
                charts.Divisions.Select(d => d.Label).ToList(),
                charts.Divisions.Select(d => (double)d.Value).ToList(),
                false, "Nota",
                new[] { JobColor, LayoutColor, Color.FromRgb(2, 132, 199), MutedColor }, true);

            var cmp = _data.Comparison;
            var completion = _data.Completion;
            // Reuses the daily renderer with the three metrics as categories, current figures as
            // the first series and the baseline as the second.
            WarehouseChartRenderer.RenderDaily(ChartCompare,
                new[] { "Invoice", "Desain", "Layout" },
                new[] { completion.Invoice, completion.Job, completion.Layout },
                new[] { cmp.Baseline.Invoice, cmp.Baseline.Job, cmp.Baseline.Layout },
                string.IsNullOrWhiteSpace(completion.Label) ? "Periode ini" : completion.Label,
                string.IsNullOrWhiteSpace(cmp.Label) ? "Pembanding" : cmp.Label,
                JobColor, MutedColor);
        }

        private void OnDesignerClick(string name)
        {
            // Clicking the already selected name, in any letter case, clears the filter; both
            // renders use cached data and send no request.
            _selectedDesigner = string.Equals(_selectedDesigner, name, StringComparison.OrdinalIgnoreCase) ? null : name;
            RenderCompletion();
            RenderCharts();
        }

        private (string Key, string Title, string Detail, int Count)[] NotifSources()
        {
            // Empty until the first bind, so marking read before any data clears the stored map.
            if (_live == null)
                return Array.Empty<(string, string, string, int)>();

            return new[]
            {
                ("queue", "Antrean desain", "Nota menunggu desain file", _live.Queue),
                ("layout", "Antrean layout", "Strip menunggu layout", _live.LayoutQueue),
                ("awaiting", "Menunggu Studio", "Nota belum dilepas ke desainer", _live.AwaitingStudioRelease)
            };
        }

        /// <summary>
        /// Stored last-seen counts live in LocalPrefs. A counter that dropped below its stored
        /// value lowers it, so later rises count as new: seen 10, now 4 stores 4; a later 7 shows 3
        /// unread. A key never seen counts all of its items as unread.
        /// </summary>
        private void RefreshNotifications()
        {
            if (_live == null)
                return;

            var sources = NotifSources();
            var seen = LocalPrefs.DesignerNotifSeen;
            bool changed = false;
            foreach (var source in sources)
            {
                if (seen.TryGetValue(source.Key, out var lastSeen) && lastSeen > source.Count)
                {
                    seen[source.Key] = source.Count;
                    changed = true;
                }
            }

            // The setter is called only when a stored value was lowered.
            if (changed)
                LocalPrefs.DesignerNotifSeen = seen;

            var rows = sources
                .Where(s => s.Count > 0)
                .Select(s =>
                {
                    seen.TryGetValue(s.Key, out var lastSeen);
                    return new DesignerNotifRow(s.Key, s.Title, s.Detail, s.Count, Math.Max(0, s.Count - lastSeen));
                })
                .ToList();

            DesignerNotifList.ItemsSource = rows;
            DesignerNotifEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            int unread = rows.Sum(r => r.Unread);
            // The badge text caps at "9+" while the sum stays exact.
            DesignerNotifBadgeText.Text = unread > 9 ? "9+" : unread.ToString(IdCulture);
            DesignerNotifBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDesignerNotifMarkReadClick(object sender, RoutedEventArgs e)
        {
            // Replaces the whole stored map with the current counts, which makes every row's
            // unread count 0.
            var seen = new Dictionary<string, int>();
            foreach (var source in NotifSources())
                seen[source.Key] = source.Count;

            LocalPrefs.DesignerNotifSeen = seen;
            RefreshNotifications();
        }

        private void OnDesignerNotifBellClick(object sender, RoutedEventArgs e)
        {
            DesignerNotifPopup.IsOpen = !DesignerNotifPopup.IsOpen;
        }

        private void FilterChip_Click(object sender, MouseButtonEventArgs e)
        {
            _selectedDesigner = null;
            RenderCompletion();
            RenderCharts();
        }

        private void OnChartSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redraws only on width changes, and only once data exists.
            if (e.WidthChanged && _data != null)
                RenderCharts();
        }

        private static void ApplyChangeBadge(Border badge, TextBlock text, DesignerChangeMeta meta)
        {
            // A null or unknown direction falls to the neutral arrow and colors.
            string arrow = meta.Direction switch
            {
                "up" => "↑",
                "down" => "↓",
                "new" => "•",
                _ => "→"
            };
            text.Text = arrow + " " + meta.Label;

            var (background, foreground) = meta.Direction switch
            {
                "up" => (Color.FromRgb(236, 253, 245), Color.FromRgb(4, 120, 87)),
                "down" => (Color.FromRgb(255, 241, 242), Color.FromRgb(190, 18, 60)),
                "new" => (Color.FromRgb(240, 249, 255), Color.FromRgb(3, 105, 161)),
                _ => (Color.FromRgb(241, 245, 249), Color.FromRgb(71, 85, 105))
            };
            // New brushes are created on each call, one for the badge and one for its text.
            badge.Background = new SolidColorBrush(background);
            text.Foreground = new SolidColorBrush(foreground);
        }

        /// <summary>
        /// Row for the notification list; CountLabel uses the same id-ID grouping and the dot
        /// appears only when there are unread items.
        /// </summary>
        private sealed record DesignerNotifRow(string Key, string Title, string Detail, int Count, int Unread)
        {
            public string CountLabel => Count.ToString("N0", IdCulture);

            public Visibility DotVisibility => Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One live card: caption, formatted value and a short hint line.
        /// </summary>
        private sealed record DashLiveCard(string Label, string ValueLabel, string Hint);

        /// <summary>
        /// Compare mode option: Value is the API mode key, Label is the displayed text.
        /// </summary>
        private sealed record CompareModeItem(string Value, string Label);
    }
}
