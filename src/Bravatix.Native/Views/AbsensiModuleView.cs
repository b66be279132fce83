/*
 * Shows a WPF attendance screen with five tab views: a daily board, a period summary, an
 * employee-to-PIN linking list, one employee's month and a paged raw punch log. Each view is
 * rebuilt from scratch. SwitchTabAsync calls one Build*Async method, which calls FetchAsync with
 * the shared filter fields (_day, _month, _search, _page and the period fields) and then builds a
 * fresh element tree into _host. Every button handler changes one of those fields and calls
 * ReloadActiveAsync, so the fields are the only state that survives a rebuild. FetchAsync also
 * refreshes _canSync and _device. The sync, import and export handlers rely on those two values,
 * so they only work once a tab has loaded. Those handlers read punches and users through
 * LoadPersonnelDataAsync, chosen by _device.SyncMode, and then either upload them with
 * App.Api.ImportAbsensiAsync or write them to a JSON file that ImportFromUsbAsync can upload
 * later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Bravatix.Native.Views.Controls;

namespace Bravatix.Native.Views
{
    /// <summary>Absensi Personnel, native, lihat Admin android bagian Absensi. Sync Personnel device.</summary>
    public sealed class AbsensiModuleView : UserControl
    {
        /// <summary>
        /// Used only for the date and month text shown to the user. Parsing elsewhere uses the
        /// invariant culture or the current culture, never this one.
        /// </summary>
        private static readonly CultureInfo IdCulture = new("id-ID");

        /// <summary>
        /// Banner for short status and error messages. Flash fills and shows it, and _flashTimer
        /// hides it again.
        /// </summary>
        private readonly Border _flash;
        private readonly TextBlock _flashText;
        private readonly TextBlock _titleText;
        /// <summary>
        /// The one container for tab content. SwitchTabAsync clears it and puts in exactly one
        /// child per build.
        /// </summary>
        private readonly Grid _host;
        /// <summary>
        /// One-shot 4-second timer. Flash restarts it, so the banner stays up for 4 seconds after
        /// the latest message, not after the first.
        /// </summary>
        private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromSeconds(4) };

        /// <summary>
        /// Tab chosen from the NavItem at construction. Each Loaded event switches back to this
        /// tab, not to _activeTab.
        /// </summary>
        private readonly string _initialTab;
        private string _activeTab = "beranda";
        /// <summary>
        /// Selected day. It is sent as the date on every fetch, whatever the tab. The dashboard and
        /// the day and week summary periods move it, and ShiftMonth keeps it inside the selected
        /// month.
        /// </summary>
        private DateTime _day = DateTime.Today;
        /// <summary>
        /// Month as a "yyyy-MM" string. FetchAsync replaces it with the server's Month whenever one
        /// is returned, so the server can correct or normalise it.
        /// </summary>
        private string _month = DateTime.Today.ToString("yyyy-MM");
        private string _search = "";
        /// <summary>
        /// Dashboard filter key: "all", "hadir", "toko", "pulang" or "tidak_hadir". "belum" is
        /// treated like "tidak_hadir" everywhere it is checked, and any other value keeps every row
        /// in FilterDaily.
        /// </summary>
        private string _statusFilter = "all";
        /// <summary>
        /// Summary period key: "day", "week", "month", "year" or "custom". It persists across tab
        /// switches because only the period chips change it.
        /// </summary>
        private string _rekapPeriod = "month";
        /// <summary>
        /// Custom range start, initially the first of the current month. It is only sent while
        /// _rekapPeriod is "custom".
        /// </summary>
        private DateTime _rangeFrom = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        private DateTime _rangeUntil = DateTime.Today;
        private int _year = DateTime.Today.Year;
        /// <summary>
        /// Log paging. Both values are clamped to at least 1 after every fetch, and the search
        /// handlers reset _page to 1.
        /// </summary>
        private int _page = 1;
        private int _lastPage = 1;
        /// <summary>
        /// Copied from the last response by FetchAsync. ImportEmployeesFromPersonnelAsync and
        /// SyncAsync refuse to run while this is false.
        /// </summary>
        private bool _canSync;
        /// <summary>
        /// Guard shared by the two device-read paths that upload to the server. It is set before
        /// the first await and cleared in finally, so a failed read cannot leave it stuck.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Device settings from the last response, or an empty default. LoadPersonnelDataAsync
        /// picks its source and connection values from here.
        /// </summary>
        private AbsensiDeviceConfig _device = new();
        /// <summary>
        /// DevicePin of the employee shown on the "karyawan" tab. It survives reloads and month
        /// changes, and is reset when the new month's list does not contain it.
        /// </summary>
        private string? _selectedEmployeePin;

        /// <summary>
        /// Builds the fixed frame once: a small caption, a title that follows the active tab, the
        /// flash banner, and a scrolling host below them. No data is fetched here; the first fetch
        /// waits for Loaded.
        /// </summary>
        public AbsensiModuleView(NavItem? navItem = null)
        {
            // Resolved before the title is built so TitleForTab and the first SwitchTabAsync agree
            // on the same key.
            _initialTab = ResolveInitialTab(navItem);
            _activeTab = _initialTab;
            Background = UiTheme.PageBg;
            FontFamily = UiTheme.Font;

            _flashText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            _flash = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed,
                Child = _flashText
            };
            // Hides the banner and stops the timer so it fires only once per Flash call.
            _flashTimer.Tick += (_, _) =>
            {
                _flash.Visibility = Visibility.Collapsed;
                _flashTimer.Stop();
            };

            _titleText = new TextBlock
            {
                Text = TitleForTab(_initialTab),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
                Margin = new Thickness(0, 2, 0, 12)
            };

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            header.Children.Add(new TextBlock
            {
                Text = "ABSENSI",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.Brand700
            });
            header.Children.Add(_titleText);

            var headerWrap = new StackPanel { Margin = new Thickness(20, 20, 20, 0) };
            headerWrap.Children.Add(header);
            headerWrap.Children.Add(_flash);

            // Docked to the top so the header and banner stay in place while only the tab content
            // scrolls.
            var dock = new DockPanel();
            DockPanel.SetDock(headerWrap, Dock.Top);
            dock.Children.Add(headerWrap);

            _host = new Grid { Margin = new Thickness(20, 8, 20, 20) };
            // Horizontal scrolling is disabled, so content is measured to the view's width and
            // wrapped text wraps instead of widening the page.
            dock.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _host
            });

            Content = dock;
            // WPF can raise Loaded again when the control re-enters the visual tree. Each time,
            // the view refetches and returns to _initialTab.
            Loaded += async (_, _) => await SwitchTabAsync(_initialTab);
            // Stops a pending hide so the timer does not tick against a control that has left the
            // tree.
            Unloaded += (_, _) => _flashTimer.Stop();
        }

        /// <summary>
        /// Keys "mingguan" and "bulanan" share the "Rekap" title with "rekap". Any key not listed,
        /// including "beranda", gets "Dashboard".
        /// </summary>
        private static string TitleForTab(string key)
        {
            return key switch
            {
                "rekap" or "mingguan" or "bulanan" => "Rekap",
                "daftar" => "Daftar karyawan",
                "karyawan" => "Rekap per karyawan",
                "logs" => "Log punch",
                _ => "Dashboard"
            };
        }

        /// <summary>
        /// Tries the NavItem's Tab key first, then keywords in its Label, then falls back to
        /// "beranda". The label checks run in a fixed order. For example, a null Tab with Label
        /// "Daftar karyawan" contains both "daftar" and "karyawan", and resolves to "daftar"
        /// because that check comes first.
        /// </summary>
        private static string ResolveInitialTab(NavItem? item)
        {
            // Null NavItem, null Tab and whitespace all become an empty string, which matches no
            // key and falls through to the label checks.
            var tab = (item?.Tab ?? string.Empty).Trim().ToLowerInvariant();
            if (tab is "beranda" or "rekap" or "daftar" or "karyawan" or "logs")
            {
                return tab;
            }
            if (tab is "mingguan" or "bulanan")
            {
                return "rekap";
            }
            var label = (item?.Label ?? string.Empty).Trim().ToLowerInvariant();
            // "rekap" must equal the whole label, while the other words only need to appear
            // somewhere in it. For example, "Rekap Bulanan" matches through "bulanan", not through
            // "rekap".
            if (label.Contains("mingguan") || label.Contains("bulanan") || label == "rekap")
            {
                return "rekap";
            }
            if (label.Contains("daftar"))
            {
                return "daftar";
            }
            if (label.Contains("karyawan"))
            {
                return "karyawan";
            }
            if (label.Contains("log"))
            {
                return "logs";
            }
            return "beranda";
        }

        /// <summary>
        /// Normalises the alias keys, updates the title, shows a loading text, awaits the chosen
        /// builder and swaps its result into _host. Any exception from the fetch or the build
        /// becomes a red message in place of the tab. Calls are not serialised, so when two
        /// overlap, the one that finishes last leaves its view in _host.
        /// </summary>
        private async Task SwitchTabAsync(string key)
        {
            // "mingguan" and "bulanan" are stored as "rekap", so later reloads and the builder
            // switch only see the five real keys.
            _activeTab = key is "mingguan" or "bulanan" ? "rekap" : key;
            _titleText.Text = TitleForTab(_activeTab);
            _host.Children.Clear();
            ShowHostMessage("Memuat…");

            try
            {
                UIElement view = _activeTab switch
                {
                    "beranda" => await BuildDashboardAsync(),
                    "rekap" => await BuildRekapAsync(),
                    "daftar" => await BuildDaftarKaryawanAsync(),
                    "karyawan" => await BuildEmployeeAsync(),
                    "logs" => await BuildLogsAsync(),
                    _ => Muted("Halaman tidak dikenal.")
                };
                // Clears again to remove the loading text that ShowHostMessage put in before the
                // await.
                _host.Children.Clear();
                _host.Children.Add(view);
            }
            catch (Exception ex)
            {
                _host.Children.Clear();
                _host.Children.Add(Danger(ex.Message));
            }
        }

        /// <summary>
        /// Rebuilds the current tab from the state fields. Every filter, paging and navigation
        /// handler ends by calling this instead of patching the existing controls.
        /// </summary>
        private async Task ReloadActiveAsync()
        {
            await SwitchTabAsync(_activeTab);
        }

        // ---------------- Tab views ----------------

        private async Task<UIElement> BuildDashboardAsync()
        {
            // The dashboard fetches view "daily" for _day. Counts and rows come from the server,
            // and only the status filter runs locally.
            var data = await FetchAsync("daily");
            var stack = new StackPanel();
            // With the "tidak_hadir" or "belum" filter, the dashboard shows only the list of
            // people without a check-in, and the hint text changes to match.
            var notCheckedIn = _statusFilter is "tidak_hadir" or "belum";
            stack.Children.Add(BuildToolbar(showDayNav: true, showMonthNav: false, showImport: true, showSearch: true,
                hint: notCheckedIn ? "Daftar karyawan yang belum absen hari ini" : "3 kotak: Pagi, Siang, Tidak hadir"));

            // A missing Today summary is replaced by a default object, so the four cards still
            // render with the model's default values.
            var today = data.Today ?? new AbsensiTodaySummary();
            var stats = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 14) };
            stats.Children.Add(StatCard("Hadir", $"{today.Present}", "#059669"));
            stats.Children.Add(StatCard("Masih di toko", $"{today.StillWorking}", "#0284C7"));
            stats.Children.Add(StatCard("Tidak hadir", $"{today.NotYet}", "#D97706"));
            stats.Children.Add(StatCard("Log hari ini", $"{today.Total}", "#475569"));
            stack.Children.Add(stats);

            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Each chip sets _statusFilter and reloads. The "tidak_hadir" chip also shows as
            // active when the filter is "belum", since both keys mean the same list.
            foreach (var (key, label) in new[] {
                ("all", "Semua"), ("hadir", "Hadir"), ("toko", "Di toko"),
                ("pulang", "Pulang"), ("tidak_hadir", "Tidak hadir")
            })
            {
                var k = key;
                var b = SoftChip(label, _statusFilter == k || (_statusFilter == "belum" && k == "tidak_hadir"));
                b.Click += async (_, _) => { _statusFilter = k; await ReloadActiveAsync(); };
                chips.Children.Add(b);
            }
            stack.Children.Add(chips);

            // A null board is treated as empty, so both shift columns and the absent column show
            // their empty panels.
            var board = data.DailyBoard ?? new List<AbsensiDailyRow>();
            var filtered = FilterDaily(board);
            // Only rows with HasMasuk and a Shift equal to "pagi", ignoring case, go here. They
            // are sorted by StatusRank and then by name. A row with HasMasuk whose Shift is
            // neither "pagi" nor "siang" appears in neither shift column.
            var shiftPagi = filtered
                .Where(r => r.HasMasuk && string.Equals(r.Shift, "pagi", StringComparison.OrdinalIgnoreCase))
                .OrderBy(StatusRank)
                .ThenBy(r => r.EmployeeName)
                .ToList();
            var shiftSiang = filtered
                .Where(r => r.HasMasuk && string.Equals(r.Shift, "siang", StringComparison.OrdinalIgnoreCase))
                .OrderBy(StatusRank)
                .ThenBy(r => r.EmployeeName)
                .ToList();
            // The absent list comes from the unfiltered board under "all", "tidak_hadir" and
            // "belum". For the other filters it comes from the filtered rows, and those filters
            // all require HasMasuk, so it is empty. For example, under "hadir" the list has zero
            // rows.
            var absent = (_statusFilter is "all" or "tidak_hadir" or "belum" ? board.Where(r => !r.HasMasuk) : filtered.Where(r => !r.HasMasuk))
                .OrderBy(r => r.EmployeeName)
                .ToList();

            if (notCheckedIn)
            {
                stack.Children.Add(AbsentColumn("Tidak hadir", absent, "#D97706"));
                return stack;
            }

            // Two shift columns at 1.15* each. A narrower 0.85* third column for absentees exists
            // only under the "all" filter.
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            var showAbsent = _statusFilter == "all";
            if (showAbsent)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
            }

            var pagiHost = ShiftColumn("Pagi", shiftPagi, "#0369A1");
            Grid.SetColumn(pagiHost, 0);
            pagiHost.Margin = new Thickness(0, 0, 6, 0);
            grid.Children.Add(pagiHost);

            var siangHost = ShiftColumn("Siang", shiftSiang, "#7C3AED");
            Grid.SetColumn(siangHost, 1);
            // The right margin is added only when the absent column follows, so the inner gaps are
            // 6 + 6 and the outer edges stay flush.
            siangHost.Margin = new Thickness(6, 0, showAbsent ? 6 : 0, 0);
            grid.Children.Add(siangHost);

            if (showAbsent)
            {
                var absentHost = AbsentColumn("Tidak hadir", absent, "#D97706");
                Grid.SetColumn(absentHost, 2);
                absentHost.Margin = new Thickness(6, 0, 0, 0);
                grid.Children.Add(absentHost);
            }

            stack.Children.Add(grid);
            return stack;
        }

        /// <summary>Dashboard: daftar nama saja (tanpa jam).</summary>
        private FrameworkElement ShiftColumn(string title, IReadOnlyList<AbsensiDailyRow> rows, string accent)
        {
            // Builds a header with the title in the accent colour and a count on the right, then
            // either an empty panel or one DailyRowCard per row. Each card includes Masuk and
            // Pulang time cells.
            var column = new StackPanel();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var countBadge = new TextBlock
            {
                Text = $"{rows.Count} orang",
                FontSize = 12,
                Foreground = UiTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(countBadge, Dock.Right);
            header.Children.Add(countBadge);
            header.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Hex(accent),
                VerticalAlignment = VerticalAlignment.Center
            });
            column.Children.Add(header);

            // With zero rows the column ends with the empty panel and gets no scroll viewer, so
            // the count still reads "0 orang".
            if (rows.Count == 0)
            {
                column.Children.Add(EmptyPanel("Belum ada data."));
                return column;
            }

            var list = new StackPanel();
            foreach (var row in rows)
            {
                list.Children.Add(DailyRowCard(row));
            }

            // The height cap gives each column its own scroll, so a long shift list does not push
            // the other columns down inside the page's outer ScrollViewer.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 620
            };
            scroll.Content = list;
            column.Children.Add(scroll);
            return column;
        }

        /// <summary>Dashboard: nama tidak hadir.</summary>
        private FrameworkElement AbsentColumn(string title, IReadOnlyList<AbsensiDailyRow> rows, string accent)
        {
            // Same layout as ShiftColumn, with two differences: rows are rendered by
            // AbsentNameRow, showing name and PIN only, and the empty text reads as everyone
            // having checked in.
            var column = new StackPanel();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var countBadge = new TextBlock
            {
                Text = $"{rows.Count} orang",
                FontSize = 12,
                Foreground = UiTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(countBadge, Dock.Right);
            header.Children.Add(countBadge);
            header.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Hex(accent),
                VerticalAlignment = VerticalAlignment.Center
            });
            column.Children.Add(header);

            if (rows.Count == 0)
            {
                column.Children.Add(EmptyPanel("Semua sudah absen."));
                return column;
            }

            var list = new StackPanel();
            foreach (var row in rows)
            {
                list.Children.Add(AbsentNameRow(row));
            }

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 620
            };
            scroll.Content = list;
            column.Children.Add(scroll);
            return column;
        }

        /// <summary>
        /// Compact card for a person without a check-in. Long names are cut with an ellipsis so the
        /// narrow third column keeps its width.
        /// </summary>
        private Border AbsentNameRow(AbsensiDailyRow row)
        {
            var stack = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
            stack.Children.Add(new TextBlock
            {
                Text = row.EmployeeName,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            stack.Children.Add(new TextBlock
            {
                Text = "PIN " + row.DevicePin,
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 2, 0, 0)
            });

            return new Border
            {
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = stack
            };
        }

        /// <summary>
        /// Fetches view "rekap". The year is sent only for the "year" period, and the range dates
        /// only for "custom", as "yyyy-MM-dd". FetchAsync still sends _day and _month every time.
        /// This is why the toolbar shows day navigation for "day" and "week" and month navigation
        /// for "month": those fields drive those periods.
        /// </summary>
        private async Task<UIElement> BuildRekapAsync()
        {
            var data = await FetchAsync("rekap", period: _rekapPeriod, year: _rekapPeriod == "year" ? _year : null,
                dateFrom: _rekapPeriod == "custom" ? _rangeFrom.ToString("yyyy-MM-dd") : null,
                dateUntil: _rekapPeriod == "custom" ? _rangeUntil.ToString("yyyy-MM-dd") : null);
            var report = data.Monthly;
            var stack = new StackPanel();
            stack.Children.Add(BuildToolbar(
                showDayNav: _rekapPeriod is "day" or "week",
                showMonthNav: _rekapPeriod == "month",
                showImport: true, showSearch: true,
                hint: "Pilih jenis rekap, lalu atur tanggal / rentang di bawah"));

            // Period chips replace _rekapPeriod and reload. The period-specific controls below are
            // rebuilt according to the new value.
            var periodRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var (key, label) in new[] {
                ("day", "Per tanggal"), ("week", "Per minggu"), ("month", "Per bulan"),
                ("year", "Per tahun"), ("custom", "Rentang tanggal")
            })
            {
                var k = key;
                var b = SoftChip(label, _rekapPeriod == k);
                b.Click += async (_, _) => { _rekapPeriod = k; await ReloadActiveAsync(); };
                periodRow.Children.Add(b);
            }
            stack.Children.Add(periodRow);

            // Year navigation has no bounds. Each click moves _year by one and refetches, and
            // _year is only sent while the period is "year".
            if (_rekapPeriod == "year")
            {
                var yearNav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
                var yPrev = SoftButton("‹ Tahun");
                yPrev.Click += async (_, _) => { _year--; await ReloadActiveAsync(); };
                var yNext = SoftButton("Tahun ›");
                yNext.Click += async (_, _) => { _year++; await ReloadActiveAsync(); };
                yearNav.Children.Add(yPrev);
                yearNav.Children.Add(new TextBlock
                {
                    Text = $"Tahun {_year}", FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0)
                });
                yearNav.Children.Add(yNext);
                stack.Children.Add(yearNav);
            }

            // A new picker is made on every rebuild and seeded from _rangeFrom and _rangeUntil.
            // Applied copies its dates back into those fields before reloading, so the range
            // survives the rebuild.
            if (_rekapPeriod == "custom")
            {
                var rangePicker = new ModernDateRangePicker
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                rangePicker.SetRange(_rangeFrom, _rangeUntil);
                rangePicker.Applied += async (_, _) =>
                {
                    _rangeFrom = rangePicker.FromDate;
                    _rangeUntil = rangePicker.ToDate;
                    await ReloadActiveAsync();
                };
                stack.Children.Add(rangePicker);
            }

            // The period controls are already in the stack, so with no report the user can still
            // switch period or range and try again.
            if (report == null)
            {
                stack.Children.Add(EmptyPanel("Belum ada data rekap. Impor dari Personnel dulu."));
                return stack;
            }

            // Prefers the server's PeriodLabel. MonthLabel is the fallback when PeriodLabel is
            // null or blank.
            var periodLabel = !string.IsNullOrWhiteSpace(report.PeriodLabel) ? report.PeriodLabel : report.MonthLabel;
            stack.Children.Add(new TextBlock
            {
                Text = periodLabel,
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary, Margin = new Thickness(0, 0, 0, 4)
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"Jam kerja {report.Rules.WorkStart}–{report.Rules.WorkEnd}, {report.Rules.WorkDaysLabel}",
                FontSize = 12, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 12)
            });

            // Minute totals are shown through FormatHm. For example, OvertimeMinutes 135 renders
            // as "2j 15m".
            var summary = report.Summary;
            var stats = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 14) };
            stats.Children.Add(StatCard("Pulang cepat", $"{summary.EarlyLeaveEvents}x", "#EA580C"));
            stats.Children.Add(StatCard("Lembur", FormatHm(summary.OvertimeMinutes), "#7C3AED"));
            stats.Children.Add(StatCard("Rata-rata / hari", FormatHm(summary.AvgWorkMinutes), "#0369A1"));
            stack.Children.Add(stats);

            // An empty employee list gets a message instead of an empty table with only a header.
            if (report.Employees.Count == 0)
            {
                stack.Children.Add(EmptyPanel("Tidak ada karyawan di periode ini."));
                return stack;
            }

            stack.Children.Add(PeriodTable(report.Employees));
            return stack;
        }

        /// <summary>
        /// Fetches view "employees" and lays out two columns. On the left is every employee with an
        /// editable PIN box. On the right is each device PIN not yet linked, with a picker to link
        /// it to an employee.
        /// </summary>
        private async Task<UIElement> BuildDaftarKaryawanAsync()
        {
            var data = await FetchAsync("employees");
            var stack = new StackPanel();

            var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            // Created first but added last to the right-docked panel, so the primary button ends
            // up rightmost after the export and import buttons.
            var autofillBtn = PrimaryButton("Impor pegawai dari Personnel");
            autofillBtn.Click += async (_, _) => await ImportEmployeesFromPersonnelAsync();
            var exportBtn = SoftButton("Export absensi ke USB");
            exportBtn.Click += async (_, _) => await ExportToUsbAsync();
            var importBtn = SoftButton("Impor dari USB");
            importBtn.Click += async (_, _) => await ImportFromUsbAsync();
            tools.Children.Add(exportBtn);
            tools.Children.Add(importBtn);
            tools.Children.Add(autofillBtn);
            DockPanel.SetDock(tools, Dock.Right);
            toolbar.Children.Add(tools);
            // As the last child of the DockPanel this hint fills the space left beside the
            // buttons, and wraps there.
            toolbar.Children.Add(new TextBlock
            {
                Text = "Kiri: karyawan Bravatix, Kanan: pegawai di mesin (full). Klik «Impor pegawai dari Personnel» untuk ambil semua nama dari mesin, lalu tautkan.",
                FontSize = 12,
                Foreground = UiTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            stack.Children.Add(toolbar);

            var stats = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 14) };
            // Server totals win when present. Without Totals the counts are derived locally and
            // machine becomes 0. For example, 12 employees with 5 having a PIN and 3 unmapped pins
            // give 12, 0, 5 and 3, and because machine is 0 the right column shows the import
            // prompt even though 3 pins exist.
            var totals = data.Totals;
            var bravatix = totals?.Bravatix ?? data.Employees.Count;
            var machine = totals?.Machine ?? 0;
            var linked = totals?.Linked ?? data.Employees.Count(e => e.HasPin);
            var unlinked = totals?.Unlinked ?? data.UnmappedPins.Count;
            stats.Children.Add(StatCard("Karyawan Bravatix", $"{bravatix}", "#0369A1"));
            stats.Children.Add(StatCard("Pegawai di mesin", $"{machine}", "#7C3AED"));
            stats.Children.Add(StatCard("Sudah tertautkan", $"{linked}", "#059669"));
            stats.Children.Add(StatCard("Belum tertautkan", $"{unlinked}", "#EA580C"));
            stack.Children.Add(stats);

            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            // Kolom kiri: karyawan Bravatix + PIN di mesin
            var leftStack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            leftStack.Children.Add(new TextBlock
            {
                Text = $"Daftar karyawan Bravatix ({bravatix})",
                FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
                Margin = new Thickness(0, 0, 0, 8)
            });
            if (data.Employees.Count == 0)
            {
                leftStack.Children.Add(EmptyPanel("Belum ada karyawan aktif."));
            }
            else
            {
                var list = new StackPanel();
                // Sorted by FullName locally, whatever order the server returns.
                foreach (var emp in data.Employees.OrderBy(e => e.FullName))
                {
                    list.Children.Add(EmployeePinRow(emp));
                }
                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = 560
                };
                scroll.Content = list;
                leftStack.Children.Add(UiTheme.Card(scroll));
            }
            Grid.SetColumn(leftStack, 0);
            row.Children.Add(leftStack);

            // Kolom kanan: pegawai mesin yang belum tertautkan
            var rightStack = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            rightStack.Children.Add(new TextBlock
            {
                Text = $"Pegawai di mesin ({machine}), belum tertautkan ({unlinked})",
                FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The machine total is checked before the unmapped list. A zero total always shows the
            // import prompt, even when the unmapped list has entries.
            if (machine == 0)
            {
                rightStack.Children.Add(EmptyPanel("Belum ada daftar pegawai mesin. Klik «Impor pegawai dari Personnel» untuk ambil semua karyawan dari mesin (bukan hanya yang pernah absen)."));
            }
            else if (data.UnmappedPins.Count == 0)
            {
                rightStack.Children.Add(EmptyPanel("Semua pegawai mesin sudah tertautkan."));
            }
            else
            {
                var list = new StackPanel();
                // Every unmapped row receives the full employee list, so any employee can be
                // picked, including one who already has a PIN.
                foreach (var pin in data.UnmappedPins)
                {
                    list.Children.Add(UnmappedPinRow(pin, data.Employees));
                }
                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = 560
                };
                scroll.Content = list;
                rightStack.Children.Add(UiTheme.Card(scroll));
            }
            Grid.SetColumn(rightStack, 1);
            row.Children.Add(rightStack);
            stack.Children.Add(row);
            return stack;
        }

        private Border EmployeePinRow(AbsensiEmployeeRow emp)
        {
            // Seeded with the employee's current PIN, or empty. The text is read only when "Simpan
            // PIN" is clicked, not while typing.
            var pinBox = new TextBox
            {
                Text = emp.AttendancePin ?? "",
                Width = 100,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var save = SoftButton("Simpan PIN");
            // Sends the trimmed PIN, and blank or whitespace input sends an empty string. The
            // server's message is flashed in red when Ok is false. The tab reloads only on
            // success, so after a failure the typed value stays in the box.
            save.Click += async (_, _) =>
            {
                try
                {
                    var resp = await App.Api.MapAbsensiPinAsync(new AbsensiMapPinRequest
                    {
                        UserId = emp.Id,
                        AttendancePin = string.IsNullOrWhiteSpace(pinBox.Text) ? "" : pinBox.Text.Trim()
                    });
                    Flash(resp.Message, danger: !resp.Ok);
                    if (resp.Ok) { await ReloadActiveAsync(); }
                }
                catch (Exception ex) { Flash(ex.Message, true); }
            };
            // Name at 2.2*, PIN field at 1.6*, and an Auto column so the save button keeps its
            // natural width.
            var grid = new Grid { Margin = new Thickness(4, 8, 4, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = emp.FullName, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary });
            // Shows "Division, Username" when a division is set. Otherwise it shows Username
            // alone, or nothing when that is null.
            left.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(emp.Division) ? $"{emp.Division}, {emp.Username}" : (emp.Username ?? ""),
                FontSize = 12,
                Foreground = UiTheme.TextMuted
            });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            var pinCol = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            pinCol.Children.Add(new TextBlock { Text = "PIN", FontSize = 11, Foreground = UiTheme.TextMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            pinCol.Children.Add(pinBox);
            Grid.SetColumn(pinCol, 1);
            grid.Children.Add(pinCol);
            Grid.SetColumn(save, 2);
            grid.Children.Add(save);
            // Only a bottom border, so stacked rows read as one list inside the surrounding card.
            return new Border { BorderBrush = UiTheme.BorderSubtle, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        }

        private Border UnmappedPinRow(AbsensiUnmappedPin pin, IReadOnlyList<AbsensiEmployeeRow> employees)
        {
            // The picker lists employees sorted by FullName. Its SelectedValue is the Id property,
            // and the click handler below expects that to be an int.
            var picker = new ComboBox
            {
                Width = 220,
                DisplayMemberPath = "FullName",
                SelectedValuePath = "Id",
                ItemsSource = employees.OrderBy(e => e.FullName).ToList(),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var map = SoftButton("Tautkan");
            map.Click += async (_, _) =>
            {
                // Nothing selected leaves SelectedValue null, so the pattern fails and a red
                // prompt is shown without calling the API.
                if (picker.SelectedValue is not int userId) { Flash("Pilih karyawan Bravatix dulu.", true); return; }
                try
                {
                    // Links by sending this row's DevicePin as the chosen employee's
                    // AttendancePin. This is the same request type as typing the PIN on the left.
                    var resp = await App.Api.MapAbsensiPinAsync(new AbsensiMapPinRequest
                    {
                        UserId = userId,
                        AttendancePin = pin.DevicePin
                    });
                    Flash(resp.Message, danger: !resp.Ok);
                    if (resp.Ok) { await ReloadActiveAsync(); }
                }
                catch (Exception ex) { Flash(ex.Message, true); }
            };
            var grid = new Grid { Margin = new Thickness(4, 8, 4, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = pin.EmployeeName + ", PIN " + pin.DevicePin, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary });
            // A null LastSeenLabel is shown as "—".
            left.Children.Add(new TextBlock { Text = $"{pin.PunchCount} punch, terakhir {pin.LastSeenLabel ?? "—"}", FontSize = 12, Foreground = UiTheme.TextMuted });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            var rightCol = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            rightCol.Children.Add(picker);
            rightCol.Children.Add(map);
            Grid.SetColumn(rightCol, 1);
            grid.Children.Add(rightCol);
            return new Border { BorderBrush = UiTheme.BorderSubtle, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        }

        /// <summary>
        /// Fetches view "employee" for _month and shows one employee at a time. It shows summary
        /// cards, an average line, and a table with one row per recorded day.
        /// </summary>
        private async Task<UIElement> BuildEmployeeAsync()
        {
            var data = await FetchAsync("employee");
            var report = data.Monthly;
            var stack = new StackPanel();
            stack.Children.Add(BuildToolbar(showDayNav: false, showMonthNav: true, showImport: false, showSearch: false,
                hint: "Pilih karyawan untuk melihat rincian harian"));

            // With no report or no employees the picker is not built. _selectedEmployeePin is left
            // unchanged, so a later month that does contain that PIN still shows it.
            if (report == null || report.Employees.Count == 0)
            {
                stack.Children.Add(EmptyPanel("Belum ada data. Impor dari Personnel dulu."));
                return stack;
            }

            var employees = report.Employees.OrderBy(e => e.EmployeeName).ToList();
            // Falls back to the first employee by name when nothing is selected or the selected
            // PIN is absent this month. For example, pin "17" with no data in the new month
            // switches to the alphabetically first employee.
            if (string.IsNullOrWhiteSpace(_selectedEmployeePin) || employees.All(e => e.DevicePin != _selectedEmployeePin))
            {
                _selectedEmployeePin = employees[0].DevicePin;
            }

            // The object initializer sets ItemsSource before SelectedValue, so the value resolves
            // against the items. The SelectionChanged handler is attached afterwards, so setting
            // the initial value does not trigger a reload.
            var picker = new ComboBox
            {
                Width = 320,
                Margin = new Thickness(0, 0, 0, 14),
                DisplayMemberPath = "EmployeeName",
                SelectedValuePath = "DevicePin",
                ItemsSource = employees,
                SelectedValue = _selectedEmployeePin
            };
            // A new selection stores the PIN and rebuilds the whole tab, including this picker,
            // with the new employee preselected.
            picker.SelectionChanged += async (_, _) =>
            {
                if (picker.SelectedValue is string pin)
                {
                    _selectedEmployeePin = pin;
                    await ReloadActiveAsync();
                }
            };
            stack.Children.Add(Labeled("Karyawan", picker));

            // Cannot fail: the check above guarantees _selectedEmployeePin matches one of these
            // employees.
            var empRow = employees.First(e => e.DevicePin == _selectedEmployeePin);
            var stats = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 14) };
            stats.Children.Add(StatCard("Hadir", $"{empRow.PresentDays}/{empRow.ExpectedDays}", "#059669"));
            stats.Children.Add(StatCard("Terlambat", $"{empRow.LateCount}x", "#DC2626"));
            stats.Children.Add(StatCard("Pulang cepat", $"{empRow.EarlyLeaveCount}x", "#EA580C"));
            stats.Children.Add(StatCard("Lembur", FormatHm(empRow.OvertimeMinutes), "#7C3AED"));
            stack.Children.Add(stats);

            // The "0.#" format drops a zero fraction and keeps at most one decimal. For example,
            // 90 shows "90" and 87.46 shows "87.5", with the current culture's decimal separator.
            stack.Children.Add(new TextBlock
            {
                Text = $"Rata-rata kerja {FormatHm(empRow.AvgWorkMinutes)}, kehadiran {empRow.AttendanceRate:0.#}%",
                FontSize = 13, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 12)
            });

            if (empRow.Days.Count == 0)
            {
                stack.Children.Add(EmptyPanel("Belum ada punch di bulan ini."));
                return stack;
            }

            stack.Children.Add(new TextBlock
            {
                Text = $"Rincian harian, {empRow.Days.Count} hari tercatat",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary, Margin = new Thickness(0, 0, 0, 8)
            });

            var dayTable = new StackPanel();
            // The same weight array is passed to the header and to every row, so their star
            // columns line up. TableHeader and TableRow index the weights by column, so the two
            // arrays must have equal length.
            dayTable.Children.Add(TableHeader(new[] { "Tanggal", "Masuk", "Pulang", "Kerja", "Catatan" },
                new[] { 1.2, 0.8, 0.8, 0.8, 1.4 }));
            foreach (var day in empRow.Days)
            {
                // Notes join late minutes, early leave and any positive overtime. For example,
                // LateMinutes 12 with OvertimeMinutes 75 gives "Telat 12m, OT 1j 15m". A day with
                // none of these shows "—", and late days also get a tinted row background.
                var notes = new List<string>();
                if (day.IsLate) { notes.Add($"Telat {day.LateMinutes}m"); }
                if (day.IsEarlyLeave) { notes.Add("Pulang cepat"); }
                if (day.OvertimeMinutes > 0) { notes.Add("OT " + FormatHm(day.OvertimeMinutes)); }
                dayTable.Children.Add(TableRow(
                    new[] { FormatDayLabel(day.Date), day.Masuk ?? "—", day.Pulang ?? "—", FormatHm(day.WorkMinutes), notes.Count == 0 ? "—" : string.Join(", ", notes) },
                    new[] { 1.2, 0.8, 0.8, 0.8, 1.4 },
                    day.IsLate ? "#FEE2E2" : null));
            }
            stack.Children.Add(UiTheme.Card(dayTable));
            return stack;
        }

        /// <summary>
        /// Fetches view "logs" for _page. The pager is built after FetchAsync has updated _page and
        /// _lastPage, so the button states and page text reflect the server's values for this page.
        /// </summary>
        private async Task<UIElement> BuildLogsAsync()
        {
            var data = await FetchAsync("logs");
            var stack = new StackPanel();
            stack.Children.Add(BuildToolbar(showDayNav: false, showMonthNav: false, showImport: true, showSearch: true,
                hint: "Semua punch mentah dari mesin"));

            var pager = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var prev = SoftButton("‹ Sebelumnya");
            prev.IsEnabled = _page > 1;
            // Both handlers clamp to the range 1 to _lastPage. The next fetch clamps again with
            // the server's reply.
            prev.Click += async (_, _) => { _page = Math.Max(1, _page - 1); await ReloadActiveAsync(); };
            var next = SoftButton("Berikutnya ›");
            next.IsEnabled = _page < _lastPage;
            next.Click += async (_, _) => { _page = Math.Min(_lastPage, _page + 1); await ReloadActiveAsync(); };
            var info = new TextBlock
            {
                Text = $"Halaman {_page} / {_lastPage}, {data.Total} log",
                FontSize = 13, Foreground = UiTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0)
            };
            // Previous docks left and next docks right. The info text, added last, fills the
            // middle.
            DockPanel.SetDock(prev, Dock.Left);
            DockPanel.SetDock(next, Dock.Right);
            pager.Children.Add(prev);
            pager.Children.Add(next);
            pager.Children.Add(info);
            stack.Children.Add(pager);

            if (data.Items.Count == 0)
            {
                stack.Children.Add(EmptyPanel("Belum ada log."));
                return stack;
            }

            var list = new StackPanel();
            foreach (var item in data.Items)
            {
                var rowGrid = new DockPanel();
                // Prefers the formatted RecordedLabel, then the raw RecordedAt, then "—".
                var t = new TextBlock
                {
                    Text = !string.IsNullOrWhiteSpace(item.RecordedLabel)
                        ? item.RecordedLabel!
                        : (item.RecordedAt ?? "—"),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.Brand700, VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(t, Dock.Right);
                rowGrid.Children.Add(t);

                var names = new StackPanel();
                names.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(item.EmployeeName) ? "PIN " + item.DevicePin : item.EmployeeName,
                    FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary
                });
                names.Children.Add(new TextBlock
                {
                    Text = "PIN " + item.DevicePin + ", " + item.StatusLabel,
                    FontSize = 12, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 2, 0, 0)
                });
                rowGrid.Children.Add(names);
                list.Children.Add(new Border
                {
                    Background = UiTheme.Surface, BorderBrush = UiTheme.BorderSubtle,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
                    Child = rowGrid
                });
            }

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 640
            };
            scroll.Content = list;
            stack.Children.Add(scroll);
            return stack;
        }

        /// <summary>
        /// Every fetch sends the same shared fields: page, search (null when blank), _day as
        /// "yyyy-MM-dd", view and _month. The period arguments are optional. The response then
        /// overwrites the paging, device and sync state used by the rest of the view.
        /// </summary>
        private async Task<AbsensiResponse> FetchAsync(string view, string? period = null, int? year = null,
            string? dateFrom = null, string? dateUntil = null)
        {
            var data = await App.Api.GetAbsensiAsync(
                page: _page,
                search: string.IsNullOrWhiteSpace(_search) ? null : _search,
                date: _day.ToString("yyyy-MM-dd"),
                view: view,
                month: _month,
                period: period,
                year: year,
                dateFrom: dateFrom,
                dateUntil: dateUntil);
            _canSync = data.CanSync;
            // A null Device becomes an empty config, so LoadPersonnelDataAsync can always read its
            // properties.
            _device = data.Device ?? new AbsensiDeviceConfig();
            // Clamped so an empty result still gives a valid page. For example, LastPage 0 becomes
            // 1, the pager reads "1 / 1", and both buttons are disabled.
            _lastPage = Math.Max(1, data.LastPage);
            _page = Math.Max(1, data.Page);
            // Only a non-blank Month replaces the local one, so an omitted field keeps the user's
            // navigation.
            if (!string.IsNullOrWhiteSpace(data.Month)) { _month = data.Month; }
            return data;
        }

        /// <summary>
        /// Builds a DockPanel with optional action buttons on the right and day navigation, month
        /// navigation and search filling the rest, then adds the hint text below. The flags decide
        /// which parts appear, so each tab uses only the controls that feed its fetch.
        /// </summary>
        private UIElement BuildToolbar(bool showDayNav, bool showMonthNav, bool showImport, bool showSearch, string hint)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };

            if (showImport)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                var exportBtn = SoftButton("Export ke USB");
                exportBtn.Click += async (_, _) => await ExportToUsbAsync();
                var importBtn = SoftButton("Impor dari USB");
                importBtn.Click += async (_, _) => await ImportFromUsbAsync();
                // Label and enabled state are read from _syncing when the toolbar is built and do
                // not change on their own. A click during a running sync that started after this
                // build is caught by the _syncing check in SyncAsync.
                var syncBtn = PrimaryButton(_syncing ? "Mengimpor…" : "Impor dari Personnel");
                syncBtn.IsEnabled = !_syncing;
                syncBtn.Click += async (_, _) => await SyncAsync(silent: false);
                actions.Children.Add(exportBtn);
                actions.Children.Add(importBtn);
                actions.Children.Add(syncBtn);
                DockPanel.SetDock(actions, Dock.Right);
                dock.Children.Add(actions);
            }

            var nav = new StackPanel { Orientation = Orientation.Horizontal };
            if (showDayNav)
            {
                var prev = SoftButton("‹");
                // Day arrows move _day one day at a time with no limit. _month is not touched, so
                // the day can leave the month shown elsewhere until ShiftMonth runs.
                prev.Click += async (_, _) => { _day = _day.AddDays(-1); await ReloadActiveAsync(); };
                var today = SoftButton("Hari ini");
                today.Click += async (_, _) => { _day = DateTime.Today; await ReloadActiveAsync(); };
                var next = SoftButton("›");
                next.Click += async (_, _) => { _day = _day.AddDays(1); await ReloadActiveAsync(); };
                // For example, a Monday is shown with the full Indonesian weekday name, day
                // number, short month and year.
                var lbl = new TextBlock
                {
                    Text = _day.ToString("dddd, d MMM yyyy", IdCulture),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 12, 0)
                };
                nav.Children.Add(prev);
                nav.Children.Add(today);
                nav.Children.Add(next);
                nav.Children.Add(lbl);
            }

            if (showMonthNav)
            {
                var prev = SoftButton("‹ Bulan");
                // ShiftMonth moves the month and pulls _day into it before reloading.
                prev.Click += async (_, _) => { ShiftMonth(-1); await ReloadActiveAsync(); };
                var lbl = new TextBlock
                {
                    Text = MonthLabel(_month),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 12, 0)
                };
                var next = SoftButton("Bulan ›");
                next.Click += async (_, _) => { ShiftMonth(1); await ReloadActiveAsync(); };
                nav.Children.Add(prev);
                nav.Children.Add(lbl);
                nav.Children.Add(next);
            }

            if (showSearch)
            {
                var box = new TextBox
                {
                    Width = 200, Text = _search,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "Cari nama / PIN"
                };
                // Only Enter triggers a search. Enter and the "Cari" button both trim the text,
                // reset to page 1 and reload, so a narrower result never opens on a page past its
                // end.
                box.KeyDown += async (_, e) =>
                {
                    if (e.Key != System.Windows.Input.Key.Enter) return;
                    _search = box.Text.Trim();
                    _page = 1;
                    await ReloadActiveAsync();
                };
                nav.Children.Add(box);
                var go = SoftButton("Cari");
                go.Click += async (_, _) => { _search = box.Text.Trim(); _page = 1; await ReloadActiveAsync(); };
                nav.Children.Add(go);
            }

            // Added after the optional actions so it takes the space left beside them.
            dock.Children.Add(nav);
            var wrap = new StackPanel();
            wrap.Children.Add(dock);
            wrap.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 12, Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 4)
            });
            return wrap;
        }

        /// <summary>
        /// Parses _month as the first of that month, falling back to today when parsing fails. It
        /// adds delta months and stores the result back as "yyyy-MM". _day is then moved into the
        /// new month, keeping its day number where that month is long enough.
        /// </summary>
        private void ShiftMonth(int delta)
        {
            if (!DateTime.TryParseExact(_month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
            {
                d = DateTime.Today;
            }
            d = d.AddMonths(delta);
            _month = d.ToString("yyyy-MM");
            // The day number is clamped to the month's length. For example, day 31 moved into a
            // 30-day month becomes 30, and into February becomes 28 or 29.
            _day = new DateTime(d.Year, d.Month, Math.Min(_day.Day, DateTime.DaysInMonth(d.Year, d.Month)));
        }

        /// <summary>
        /// Draws a row as a thin status bar, name and PIN, Masuk and Pulang time cells, and the
        /// status text. The colours are picked from the exact StatusLabel string, and any other
        /// label gets the last colour pair.
        /// </summary>
        private Border DailyRowCard(AbsensiDailyRow row)
        {
            var (accent, chip) = row.StatusLabel switch
            {
                "Sudah pulang" => ("#059669", "#059669"),
                "Hadir" => ("#10B981", "#10B981"),
                "Masih di toko" => ("#0EA5E9", "#0EA5E9"),
                _ => ("#F59E0B", "#F59E0B")
            };

            // The bar column is 4 pixels wide. The name gets 2.2* and the three value columns 1*
            // each.
            var grid = new Grid { Margin = new Thickness(12, 10, 14, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var bar = new Border { Background = Hex(accent), CornerRadius = new CornerRadius(2) };
            Grid.SetColumn(bar, 0);
            grid.Children.Add(bar);

            var namePanel = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            namePanel.Children.Add(new TextBlock
            {
                Text = row.EmployeeName, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary
            });
            namePanel.Children.Add(new TextBlock
            {
                Text = "PIN " + row.DevicePin, FontSize = 11, Foreground = UiTheme.TextMuted
            });
            Grid.SetColumn(namePanel, 1);
            grid.Children.Add(namePanel);

            // TimeCell shows "—" in muted text when HasMasuk is false, even if a label string is
            // present.
            var inCell = TimeCell("Masuk", row.FirstInLabel, "#059669", row.HasMasuk);
            Grid.SetColumn(inCell, 2);
            grid.Children.Add(inCell);

            var outCell = TimeCell("Pulang", row.LastOutLabel, "#0369A1", row.HasPulang);
            Grid.SetColumn(outCell, 3);
            grid.Children.Add(outCell);

            var statusCell = new TextBlock
            {
                Text = row.StatusLabel,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Hex(chip),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(statusCell, 4);
            grid.Children.Add(statusCell);

            var card = new Border
            {
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid
            };
            return card;
        }

        /// <summary>
        /// One row per employee. Late and early-leave counts show "—" at zero and "Nx" in a
        /// highlight colour when positive. The table sits in a scroll viewer capped at 560 inside a
        /// card.
        /// </summary>
        private UIElement PeriodTable(IReadOnlyList<AbsensiMonthlyEmployee> employees)
        {
            var table = new StackPanel();
            table.Children.Add(TableHeader(
                new[] { "Karyawan", "Hadir", "Terlambat", "Pulang cepat", "Lembur", "Rata-rata" },
                new[] { 2.2, 0.8, 0.9, 1.0, 0.9, 0.9 }));
            // The weights repeat the header's values so the columns align. Changing one array
            // means changing the other.
            foreach (var e in employees)
            {
                table.Children.Add(TableRow(new[]
                {
                    e.EmployeeName,
                    $"{e.PresentDays}/{e.ExpectedDays}",
                    e.LateCount > 0 ? $"{e.LateCount}x" : "—",
                    e.EarlyLeaveCount > 0 ? $"{e.EarlyLeaveCount}x" : "—",
                    FormatHm(e.OvertimeMinutes),
                    FormatHm(e.AvgWorkMinutes)
                }, new[] { 2.2, 0.8, 0.9, 1.0, 0.9, 0.9 }, null,
                    new[] { null, null, e.LateCount > 0 ? "#DC2626" : null,
                        e.EarlyLeaveCount > 0 ? "#EA580C" : null, null, null }));
            }
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 560
            };
            scroll.Content = table;
            return UiTheme.Card(scroll);
        }

        /// <summary>
        /// Adds one star column and one upper-cased label per entry in cols. weights must have at
        /// least as many entries as cols, or indexing it throws.
        /// </summary>
        private static Grid TableHeader(string[] cols, double[] weights)
        {
            var g = new Grid { Margin = new Thickness(4, 0, 4, 8), Background = Hex("#F8FAFC") };
            for (int i = 0; i < cols.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights[i], GridUnitType.Star) });
                var t = new TextBlock
                {
                    Text = cols[i].ToUpperInvariant(),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextMuted,
                    Margin = new Thickness(8, 8, 8, 8)
                };
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            return g;
        }

        /// <summary>
        /// The first cell is semibold. valueColors may be null, shorter than cols or contain nulls,
        /// and any missing entry falls back to TextPrimary. A null accent leaves the row background
        /// transparent.
        /// </summary>
        private static Border TableRow(string[] cols, double[] weights, string? accent = null, string?[]? valueColors = null)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            for (int i = 0; i < cols.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights[i], GridUnitType.Star) });
                var t = new TextBlock
                {
                    Text = cols[i],
                    FontSize = 13,
                    FontWeight = i == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = valueColors != null && valueColors.Length > i && valueColors[i] != null
                        ? Hex(valueColors[i]!)
                        : UiTheme.TextPrimary,
                    Margin = new Thickness(8, 10, 8, 10),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(t, i);
                grid.Children.Add(t);
            }
            var border = new Border
            {
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = accent == null ? Brushes.Transparent : Hex(accent),
                Child = grid
            };
            return border;
        }

        /// <summary>
        /// Shows the value only when hasValue is true and the time text is not blank. Otherwise it
        /// shows a muted "—".
        /// </summary>
        private static StackPanel TimeCell(string label, string time, string color, bool hasValue)
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(), FontSize = 10, Foreground = UiTheme.TextMuted
            });
            panel.Children.Add(new TextBlock
            {
                Text = hasValue && !string.IsNullOrWhiteSpace(time) ? time : "—",
                FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = hasValue ? Hex(color) : UiTheme.TextMuted
            });
            return panel;
        }

        /// <summary>
        /// Every card, the last one included, has a 10-pixel right margin, which forms the gaps
        /// between UniformGrid cells.
        /// </summary>
        private Border StatCard(string label, string value, string color)
        {
            var stack = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            stack.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(), FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextMuted
            });
            stack.Children.Add(new TextBlock
            {
                Text = value, FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = Hex(color), Margin = new Thickness(0, 4, 0, 0)
            });
            return new Border
            {
                Background = UiTheme.Surface, BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 10, 0),
                Child = stack
            };
        }

        /// <summary>
        /// Shared placeholder for empty lists and missing reports. The text wraps and is centred
        /// within the padded card.
        /// </summary>
        private Border EmptyPanel(string text)
        {
            return new Border
            {
                Background = UiTheme.Surface, BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(24),
                Child = new TextBlock
                {
                    Text = text, FontSize = 14, Foreground = UiTheme.TextMuted,
                    TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center
                }
            };
        }

        private static StackPanel Labeled(string label, FrameworkElement input)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(), FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 6)
            });
            stack.Children.Add(input);
            return stack;
        }

        /// <summary>
        /// Left margin, unlike SoftButton's right margin, so a primary button placed after soft
        /// buttons gets its own gap.
        /// </summary>
        private Button PrimaryButton(string text)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(16, 8, 16, 8),
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0)
            };
            UiTheme.ApplyPrimary(button);
            return button;
        }

        private Button SoftButton(string text)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 7, 12, 7),
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0),
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                Foreground = UiTheme.TextPrimary
            };
            UiTheme.ApplySecondary(button);
            return button;
        }

        /// <summary>
        /// The active flag only picks brushes. Unlike SoftButton this does not go through
        /// UiTheme.ApplySecondary, so the colours set here are the ones shown.
        /// </summary>
        private Button SoftChip(string text, bool active)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                Background = active ? UiTheme.Brand50 : UiTheme.Surface,
                BorderBrush = active ? UiTheme.Brand : UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                Foreground = active ? UiTheme.Brand700 : UiTheme.TextMuted
            };
            return button;
        }

        /// <summary>
        /// Shows a text in place of the tab content. SwitchTabAsync uses it for the loading state
        /// before its await.
        /// </summary>
        private void ShowHostMessage(string text)
        {
            _host.Children.Clear();
            _host.Children.Add(Muted(text));
        }

        /// <summary>
        /// Sets text and colours for either normal or error messages, shows the banner and restarts
        /// the timer. Long operations call it several times in a row, so the banner always shows
        /// the latest step.
        /// </summary>
        private void Flash(string message, bool danger = false)
        {
            _flashText.Text = message;
            _flashText.Foreground = danger ? UiTheme.Danger : UiTheme.Brand700;
            _flash.Background = danger ? Hex("#FEF2F2") : UiTheme.Brand50;
            _flash.BorderBrush = danger ? Hex("#FECACA") : UiTheme.Brand;
            _flash.BorderThickness = new Thickness(1);
            _flash.Visibility = Visibility.Visible;
            // Stopping before starting resets the countdown, so an earlier message's timer cannot
            // hide a newer message early.
            _flashTimer.Stop();
            _flashTimer.Start();
        }

        private static TextBlock Muted(string text) => new()
        {
            Text = text, FontSize = 14, Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 24, 0, 0)
        };

        private static TextBlock Danger(string text) => new()
        {
            Text = text, FontSize = 14, Foreground = UiTheme.Danger,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        };

        /// <summary>
        /// Parses a colour string such as "#RRGGBB" into a new brush on each call. A string the
        /// converter cannot parse makes it throw.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Hex(string hex)
        {
            return (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        }

        /// <summary>
        /// Whole hours and remaining minutes. Zero and negative values show "0j 0m". For example,
        /// 135 gives "2j 15m" and 1500 gives "25j 0m", because hours are not wrapped into days.
        /// </summary>
        private static string FormatHm(int minutes)
        {
            if (minutes <= 0) return "0j 0m";
            int h = minutes / 60;
            int m = minutes % 60;
            return $"{h}j {m}m";
        }

        /// <summary>
        /// Appends "-01" and parses with the invariant culture, then formats the full month name
        /// and year in id-ID. An unparseable input is returned unchanged.
        /// </summary>
        private static string MonthLabel(string yyyyMm)
        {
            if (DateTime.TryParseExact(yyyyMm + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
            {
                return d.ToString("MMMM yyyy", IdCulture);
            }
            return yyyyMm;
        }

        /// <summary>
        /// Parses with the current culture. A date string it cannot read is shown as given, not
        /// hidden.
        /// </summary>
        private static string FormatDayLabel(string date)
        {
            if (DateTime.TryParse(date, out var d))
            {
                return d.ToString("ddd, d MMM", IdCulture);
            }
            return date;
        }

        /// <summary>
        /// Keeps rows by the active filter: "hadir" needs HasMasuk, "toko" needs HasMasuk without
        /// HasPulang, "pulang" needs both, and "tidak_hadir" or "belum" needs no HasMasuk. "all"
        /// and any unknown key keep every row.
        /// </summary>
        private List<AbsensiDailyRow> FilterDaily(IReadOnlyList<AbsensiDailyRow> rows)
        {
            return rows.Where(r => _statusFilter switch
            {
                "hadir" => r.HasMasuk,
                "toko" => r.HasMasuk && !r.HasPulang,
                "pulang" => r.HasMasuk && r.HasPulang,
                "tidak_hadir" or "belum" => !r.HasMasuk,
                _ => true
            }).ToList();
        }

        /// <summary>
        /// Sort key for the shift columns: "Masih di toko" first, then "Sudah pulang", then
        /// "Hadir", then every other label.
        /// </summary>
        private static int StatusRank(AbsensiDailyRow r)
        {
            return r.StatusLabel switch
            {
                "Masih di toko" => 0,
                "Sudah pulang" => 1,
                "Hadir" => 2,
                _ => 3
            };
        }

        /// <summary>
        /// Reads punches and users from the source chosen by _device.SyncMode. "easylink" uses
        /// EasyLinkClient, "binary" uses FingerspotBinaryClient, "soap" uses FingerspotClient, and
        /// any other value, blank included, uses PersonnelDbClient. The mode comparisons ignore
        /// case. Connection failures surface as exceptions, which the callers turn into flash
        /// messages.
        /// </summary>
        private async Task<(IReadOnlyList<FingerspotAttLog> Logs, IReadOnlyList<FingerspotUser> Users)> LoadPersonnelDataAsync()
        {
            if (string.Equals(_device.SyncMode, "easylink", StringComparison.OrdinalIgnoreCase))
            {
                // The easylink path needs a device serial number. Without one it throws before any
                // network call.
                if (string.IsNullOrWhiteSpace(_device.DeviceSn))
                {
                    throw new InvalidOperationException("SN mesin belum diisi di Pengaturan Absensi.");
                }

                var easy = new EasyLinkClient(_device.EasyLinkHost, _device.EasyLinkPort, _device.DeviceSn);
                // A failed ping stops the read with a message naming the host and port from the
                // settings.
                if (!await easy.PingAsync())
                {
                    throw new InvalidOperationException(
                        $"EasyLink tidak jalan di {_device.EasyLinkHost}:{_device.EasyLinkPort}.");
                }

                var logs = await easy.GetAllScanLogsAsync();
                var users = await easy.GetAllUsersAsync();
                return (logs, users);
            }

            if (string.Equals(_device.SyncMode, "binary", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_device.SyncMode, "soap", StringComparison.OrdinalIgnoreCase))
            {
                // Only "binary" reaches the binary client here. "soap" passes this check and
                // continues to the connect-best client below.
                if (string.Equals(_device.SyncMode, "binary", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(_device.SyncMode))
                {
                    // Port 5005 is used when DevicePort is zero or negative.
                    var binPort = _device.DevicePort > 0 ? _device.DevicePort : 5005;
                    var binary = new FingerspotBinaryClient(_device.DeviceIp, binPort, 45, _device.ComKey);
                    IReadOnlyList<FingerspotAttLog> rawLogs = await binary.GetAttLogAsync();
                    // Only binary-mode logs are filtered. A log is kept when its DateTime parses
                    // and FingerspotDatetime accepts the value after CoerceToCurrentEra. Logs with
                    // unparseable timestamps are dropped, while users pass through unfiltered.
                    var logs = rawLogs.Where(l =>
                    {
                        return DateTime.TryParse(l.DateTime, out var parsed)
                            && FingerspotDatetime.IsAcceptable(FingerspotDatetime.CoerceToCurrentEra(parsed));
                    }).ToList();
                    IReadOnlyList<FingerspotUser> users = await binary.GetAllUserInfoAsync();
                    return (logs, users);
                }

                // ConnectBestAsync returns a tuple, and only its first item, the client, is used
                // for both reads.
                var client = (await FingerspotClient.ConnectBestAsync(
                    _device.DeviceIp,
                    _device.DevicePort,
                    _device.ComKey)).Item1;
                var soapLogs = await client.GetAttLogAsync();
                var soapUsers = await client.GetAllUserInfoAsync();
                return (soapLogs, soapUsers);
            }

            var personnel = new PersonnelDbClient();
            return await personnel.LoadAsync(90, true);
        }

        /// <summary>
        /// Copies Pin, DateTime, Status and Verified for each log, and Pin and Name for each user,
        /// into the upload request. With usersOnly the log list is sent empty, so only the employee
        /// list reaches the server.
        /// </summary>
        private static AbsensiImportRequest ToImportRequest(
            IReadOnlyList<FingerspotAttLog> logs,
            IReadOnlyList<FingerspotUser> users,
            bool replace,
            bool usersOnly = false)
        {
            return new AbsensiImportRequest
            {
                Replace = replace,
                Logs = usersOnly
                    ? new List<AbsensiImportLog>()
                    : logs.Select(l => new AbsensiImportLog
                    {
                        Pin = l.Pin,
                        DateTime = l.DateTime,
                        Status = l.Status,
                        Verified = l.Verified
                    }).ToList(),
                Users = users.Select(u => new AbsensiImportUser
                {
                    Pin = u.Pin,
                    Name = u.Name
                }).ToList()
            };
        }

        /// <summary>Tarik pegawai dari mesin (EasyLink/TCP) dan simpan ke database untuk tab Daftar karyawan.</summary>
        private async Task ImportEmployeesFromPersonnelAsync()
        {
            // Runs only when no sync is active and the last fetch reported CanSync with a Ready
            // device. It reads the source, uploads only its users without replacing existing data,
            // and then reloads the tab.
            if (_syncing) { return; }
            if (!_canSync || !_device.Ready) { Flash("Pengaturan absensi belum siap.", danger: true); return; }
            _syncing = true;
            try
            {
                Flash("Membaca daftar pegawai dari Personnel…");
                // The source is read in full, but its logs are discarded here.
                var (_, users) = await LoadPersonnelDataAsync();
                // An empty user list stops before any upload. The finally block still clears
                // _syncing.
                if (users.Count == 0)
                {
                    Flash("Tidak ada pegawai di Personnel.", danger: true);
                    return;
                }
                var resp = await App.Api.ImportAbsensiAsync(ToImportRequest(Array.Empty<FingerspotAttLog>(), users, replace: false, usersOnly: true));
                Flash(resp.Message);
                await ReloadActiveAsync();
            }
            catch (Exception ex)
            {
                Flash(FriendlySyncError(ex), danger: true);
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>Tarik log + pegawai dari device/MySQL lalu simpan ke server.</summary>
        private async Task SyncAsync(bool silent)
        {
            // silent suppresses the progress and error messages but not the guard checks. The
            // success message is flashed even when silent is true.
            if (_syncing)
            {
                if (!silent) { Flash("Impor sedang berjalan…"); }
                return;
            }
            if (!_canSync || !_device.Ready)
            {
                if (!silent)
                {
                    Flash("Pengaturan absensi belum siap. Di Admin web → Integrasi → Pengaturan Absensi: aktifkan mode Impor dari Personnel.", danger: true);
                }
                return;
            }

            _syncing = true;
            // The reload is deferred until after finally, so _syncing is already false when the
            // toolbar is rebuilt. The sync button then comes back enabled with its normal label.
            var shouldReload = false;
            try
            {
                if (!silent) { Flash("Membaca database Fingerspot Personnel…"); }
                var (logs, users) = await LoadPersonnelDataAsync();
                // Zero logs stop the upload even when users were read, so a replace never runs
                // with an empty log set.
                if (logs.Count == 0)
                {
                    if (!silent) { Flash("Tidak ada log di Personnel. Download scanlog di Personnel dulu, lalu impor lagi.", danger: true); }
                    return;
                }

                if (!silent) { Flash($"Mengunggah {logs.Count} log ke server…"); }
                // replace: true sends the full log and user set with Replace set, unlike the
                // employee-only import.
                var importResp = await App.Api.ImportAbsensiAsync(ToImportRequest(logs, users, replace: true));
                Flash(importResp.Message + ", Data sama dengan Personnel.");
                // Returns the log tab to page 1, since the new data can have fewer pages than
                // before.
                _page = 1;
                shouldReload = true;
            }
            catch (Exception ex)
            {
                if (!silent) { Flash(FriendlySyncError(ex), danger: true); }
            }
            finally
            {
                _syncing = false;
            }

            if (shouldReload)
            {
                await ReloadActiveAsync();
            }
        }

        /// <summary>
        /// Reads the source first and only then asks for a file, so read failures appear before any
        /// dialog. It runs regardless of _syncing and _canSync and only needs _device from the last
        /// fetch.
        /// </summary>
        private async Task ExportToUsbAsync()
        {
            try
            {
                Flash("Membaca Personnel untuk export USB…");
                var (logs, users) = await LoadPersonnelDataAsync();
                // Aborts only when both lists are empty. A file with users but no logs is still
                // written.
                if (logs.Count == 0 && users.Count == 0)
                {
                    Flash("Tidak ada data untuk di-export.", danger: true);
                    return;
                }

                // The suggested name carries the local time as yyyyMMdd-HHmm. Cancelling the
                // dialog returns without a message.
                var dlg = new SaveFileDialog
                {
                    Title = "Simpan file absensi ke USB / SSD",
                    Filter = "Bravatix Absensi (*.json)|*.json",
                    FileName = $"absensi-{DateTime.Now:yyyyMMdd-HHmm}.json",
                    AddExtension = true,
                    DefaultExt = ".json"
                };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                // Format tag, ISO 8601 round-trip export time and Replace = true go into the file.
                // ImportFromUsbAsync later uploads Replace exactly as stored.
                var package = new AbsensiUsbPackage
                {
                    Format = "bravatix.absensi.v1",
                    ExportedAt = DateTime.Now.ToString("o"),
                    Replace = true,
                    Logs = logs.Select(l => new AbsensiImportLog
                    {
                        Pin = l.Pin,
                        DateTime = l.DateTime,
                        Status = l.Status,
                        Verified = l.Verified
                    }).ToList(),
                    Users = users.Select(u => new AbsensiImportUser
                    {
                        Pin = u.Pin,
                        Name = u.Name
                    }).ToList()
                };

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(package, options);
                await File.WriteAllTextAsync(dlg.FileName, json);
                Flash($"Tersimpan: {dlg.FileName}, {logs.Count} log, {users.Count} pegawai. Bawa file ini ke PC yang ada internet.");
            }
            catch (Exception ex)
            {
                Flash(FriendlySyncError(ex), danger: true);
            }
        }

        /// <summary>
        /// Lets the user pick a JSON file and reads it with case-insensitive property names. It
        /// uploads its logs and users with the file's own Replace flag, then reloads the tab.
        /// Malformed JSON throws and ends in the catch below as a flash message.
        /// </summary>
        private async Task ImportFromUsbAsync()
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Pilih file absensi dari USB / SSD",
                    Filter = "Bravatix Absensi (*.json)|*.json|Semua file (*.*)|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                var json = await File.ReadAllTextAsync(dlg.FileName);
                var package = JsonSerializer.Deserialize<AbsensiUsbPackage>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                // A null result or a package with neither logs nor users is rejected before any
                // server call.
                if (package == null || (package.Logs.Count == 0 && package.Users.Count == 0))
                {
                    Flash("File kosong / tidak valid.", danger: true);
                    return;
                }

                Flash($"Mengunggah dari USB: {package.Logs.Count} log…");
                var importResp = await App.Api.ImportAbsensiAsync(new AbsensiImportRequest
                {
                    Replace = package.Replace,
                    Logs = package.Logs,
                    Users = package.Users
                });
                Flash(importResp.Message + ", Impor dari file USB selesai.");
                await ReloadActiveAsync();
            }
            catch (Exception ex)
            {
                Flash(FriendlySyncError(ex), danger: true);
            }
        }

        /// <summary>
        /// A message mentioning "Personnel" is kept as is. Otherwise a message mentioning "mysql",
        /// in any case, is replaced by a fixed hint, and anything else is passed through. Because
        /// of this order, a message containing both words stays unchanged.
        /// </summary>
        private static string FriendlySyncError(Exception ex)
        {
            var message = ex.Message ?? "Gagal impor.";
            if (message.Contains("Personnel", StringComparison.OrdinalIgnoreCase))
            {
                return message;
            }
            if (message.Contains("mysql", StringComparison.OrdinalIgnoreCase))
            {
                return "Gagal baca MySQL Personnel. Pastikan Personnel terpasang di PC ini.";
            }
            return message;
        }
    }
}
