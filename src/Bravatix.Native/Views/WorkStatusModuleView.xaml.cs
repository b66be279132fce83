/*
 * Shows a paged, filterable board of work-status orders grouped by entry day, with a detail pane
 * for one order. Filter chips, a sales picker, a date picker, a debounced search box and page
 * buttons each update shared fields (_filter, _salesId, _date, _page) and then call LoadAsync.
 * LoadAsync is the single path to App.Api.GetWorkStatusAsync. It rebuilds the chips, sales
 * options, module toggle and day groups from the response, and it folds overlapping calls into one
 * follow-up load. Opening a card swaps the board for the detail pane and fetches its receipt. The
 * receipt is ignored if another card was opened or the pane was closed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WorkStatusModuleView : UserControl
{
    /// <summary>
    /// One-shot delay for search typing: each keystroke restarts it, and the Tick handler stops it,
    /// so a load runs only after 300 ms without further input.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Current chip key, sent to the API as the status filter; it starts as "active" to match the
    /// first entry in Filters.
    /// </summary>
    private string _filter = "active";
    /// <summary>
    /// One-based page number; it is reset to 1 whenever a filter changes and clamped against the
    /// server's last page after each load.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Null until the first response or sales binding; afterwards 0 stands for the "all sales"
    /// entry that BindSalesOptions prepends.
    /// </summary>
    private int? _salesId;
    /// <summary>
    /// Selected day as a yyyy-MM-dd string, or null for no date filter.
    /// </summary>
    private string? _date;
    private WorkStatusCounts _counts = new();
    /// <summary>
    /// _loading marks a request in flight, and _reloadPending records that another load was asked
    /// for meanwhile; together they let LoadAsync run at most one request at a time.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;
    /// <summary>
    /// Set while code changes SalesFilter or the module toggle itself, so the change handlers
    /// return early instead of treating that change as user input.
    /// </summary>
    private bool _suppressSalesChange;
    private bool _suppressModuleToggle;
    /// <summary>
    /// Stays false until the first BindSalesOptions, so selection events raised while the combo box
    /// is empty or first filled do not start a load.
    /// </summary>
    private bool _salesOptionsReady;
    private WorkStatusItem? _selected;

    public WorkStatusModuleView()
    {
        InitializeComponent();
        // The debounced search restarts from page 1, because the result count can shrink.
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            _page = 1;
            await LoadAsync();
        };
        Loaded += OnLoadedAsync;
    }

    /// <summary>
    /// Order matters here: the chips exist before the first load, and LoadAsync then rebuilds them
    /// with real counts.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        PolishDateFilter();
        BuildFilterChips();
        await LoadAsync();
    }

    private void PolishDateFilter()
    {
        // Sets the picker's language to id-ID, which drives how its displayed dates are formatted.
        DateFilter.Language = System.Windows.Markup.XmlLanguage.GetLanguage("id-ID");

        var textBoxStyle = new Style(typeof(DatePickerTextBox));
        textBoxStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        textBoxStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 0, 28, 0)));
        textBoxStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        textBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        textBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty, HexBrush("#111827")));
        textBoxStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        textBoxStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        // Keyed by type in the picker's own resources, this style applies implicitly to the
        // DatePickerTextBox inside its template.
        DateFilter.Resources[typeof(DatePickerTextBox)] = textBoxStyle;

        // Template parts can only be found once the template is applied, so patching waits for the
        // picker's Loaded event if it has not loaded yet.
        if (DateFilter.IsLoaded)
        {
            PatchDatePicker();
            return;
        }

        DateFilter.Loaded += (_, _) => PatchDatePicker();
    }

    private void PatchDatePicker()
    {
        // FindName returns null if the template has no part by this name, and the pattern check
        // then skips the block.
        if (DateFilter.Template?.FindName("PART_Button", DateFilter) is Button calendarButton)
        {
            calendarButton.VerticalAlignment = VerticalAlignment.Center;
            calendarButton.HorizontalAlignment = HorizontalAlignment.Right;
            calendarButton.Margin = new Thickness(0, 0, 2, 0);
            calendarButton.Width = 28;
            calendarButton.Height = 28;
            calendarButton.Padding = new Thickness(0);
            calendarButton.Background = Brushes.Transparent;
            calendarButton.BorderThickness = new Thickness(0);
            calendarButton.Cursor = Cursors.Hand;
            calendarButton.ToolTip = "Pilih tanggal";
        }

        if (DateFilter.Template?.FindName("PART_TextBox", DateFilter) is DatePickerTextBox textBox)
        {
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            // The 28-pixel right padding matches the 28-pixel calendar button, so typed text does
            // not run under it.
            textBox.Padding = new Thickness(8, 0, 28, 0);
            // The text box's own template must be applied before its watermark part can be found.
            textBox.ApplyTemplate();
            if (textBox.Template?.FindName("PART_Watermark", textBox) is ContentControl watermark)
            {
                watermark.Content = "Pilih tanggal";
            }
        }
    }

    /// <summary>
    /// The chips are drawn in this order; each Key is stored in the button's Tag and passed back to
    /// the API as the filter.
    /// </summary>
    private static readonly (string Key, string Label)[] Filters =
    {
        ("active", "Semua aktif"),
        ("studio", "Sales"),
        ("warehouse", "Logistik-Gudang"),
        ("design", "Desain"),
        ("production", "Produksi"),
        ("shipping", "Logistik-Pengiriman"),
        ("done", "Selesai"),
    };

    private static SolidColorBrush HexBrush(string hex)
    {
        // BrushConverter returns object, so the result is cast; an unparseable string makes
        // ConvertFrom throw.
        return (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
    }

    /// <summary>
    /// Rebuilds every chip from scratch on each call, so counts and the active highlight always
    /// reflect _counts and _filter at that moment. FindResource throws if the FilterChip style
    /// cannot be found.
    /// </summary>
    private void BuildFilterChips()
    {
        FilterPanel.Children.Clear();
        foreach (var filter in Filters)
        {
            var key = filter.Key;
            var label = filter.Label;
            var count = CountFor(key);
            var btn = new Button
            {
                Style = (Style)FindResource("FilterChip"),
                Tag = key,
                Content = BuildChipContent(label, count, key == _filter),
            };
            StyleChip(btn, key == _filter);
            btn.Click += OnFilterClick;
            FilterPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Builds a label followed by a small rounded count badge; the active flag only changes the
    /// badge's background and text colours.
    /// </summary>
    private static UIElement BuildChipContent(string label, int count, bool active)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Background = active ? new SolidColorBrush(Color.FromRgb(0xE0, 0xF2, 0xFE)) : new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)),
            Child = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = active ? new SolidColorBrush(Color.FromRgb(0x03, 0x69, 0xA1)) : new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            },
        });
        return panel;
    }

    /// <summary>
    /// Maps a chip key to its count from the last response; an unknown key yields 0.
    /// </summary>
    private int CountFor(string key) => key switch
    {
        "active" => _counts.Active,
        "studio" => _counts.Studio,
        "warehouse" => _counts.Warehouse,
        "design" => _counts.Design,
        "production" => _counts.Production,
        "shipping" => _counts.Shipping,
        "logistics" => _counts.Logistics,
        "done" => _counts.Done,
        _ => 0,
    };

    private static void StyleChip(Button btn, bool active)
    {
        if (active)
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF9, 0xFF));
            btn.Foreground = new SolidColorBrush(Color.FromRgb(0x0C, 0x4A, 0x6E));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0xBA, 0xE6, 0xFD));
            return;
        }

        btn.Background = Brushes.White;
        btn.Foreground = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63));
        btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB));
    }

    /// <summary>
    /// A click on the chip that is already active is ignored, so it does not reload.
    /// </summary>
    private async void OnFilterClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string key || key == _filter) return;
        _filter = key;
        _page = 1;
        BuildFilterChips();
        await LoadAsync();
    }

    private async void OnDateFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateClearDateVisibility();
        // The clear button is updated even before load. The filter itself changes only once the
        // view is loaded, so selection changes made during initialization do not trigger a
        // request.
        if (!IsLoaded) return;
        // The invariant culture keeps the string as a zero-padded year-month-day with Latin
        // digits, whatever the UI culture is.
        _date = DateFilter.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _page = 1;
        await LoadAsync();
    }

    private async void OnClearDateClick(object sender, RoutedEventArgs e)
    {
        // Returns early when there is nothing to clear, which avoids a pointless reload.
        if (DateFilter.SelectedDate == null && _date == null) return;
        DateFilter.SelectedDate = null;
        _date = null;
        UpdateClearDateVisibility();
        _page = 1;
        await LoadAsync();
    }

    private void UpdateClearDateVisibility()
        => ClearDateButton.Visibility = DateFilter.SelectedDate == null ? Visibility.Collapsed : Visibility.Visible;

    private async void OnSalesFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSalesChange || !IsLoaded || !_salesOptionsReady) return;
        // A missing or non-option selection falls back to 0, the same id as the "all sales" entry.
        _salesId = (SalesFilter.SelectedItem as SpkSalesOption)?.Id ?? 0;
        _page = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Prepends an Id 0 entry labelled for all sales. It reselects the previously chosen id, or
    /// falls back to that first entry if the id is no longer offered, and writes the chosen id back
    /// to _salesId. The suppress flag is cleared in finally, so an exception cannot leave sales
    /// changes muted.
    /// </summary>
    private void BindSalesOptions(IReadOnlyList<SpkSalesOption> options)
    {
        _suppressSalesChange = true;
        try
        {
            var sources = new List<SpkSalesOption> { new() { Id = 0, FullName = "Semua sales" } };
            sources.AddRange(options);
            SalesFilter.ItemsSource = sources;
            var selectedId = _salesId ?? 0;
            SalesFilter.SelectedItem = sources.FirstOrDefault(x => x.Id == selectedId) ?? sources[0];
            _salesId = (SalesFilter.SelectedItem as SpkSalesOption)?.Id ?? 0;
            _salesOptionsReady = true;
        }
        finally { _suppressSalesChange = false; }
    }

    /// <summary>
    /// Restarting the timer means, for example, that typing five characters 100 ms apart starts
    /// only one load, 300 ms after the last one.
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSearchPlaceholder();
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter searches at once: the pending debounce is cancelled so the same query is not
        // loaded twice. Marking the event handled stops further handling of the key.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _searchDebounce.Stop();
        _page = 1;
        await LoadAsync();
    }

    private void UpdateSearchPlaceholder()
        => SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

    private async void OnPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 1) return;
        _page--;
        await LoadAsync();
    }

    /// <summary>
    /// No upper bound is checked here; LoadAsync disables NextPageButton once _page reaches the
    /// last page.
    /// </summary>
    private async void OnNextPageClick(object sender, RoutedEventArgs e)
    {
        _page++;
        await LoadAsync();
    }

    private async void OnCardClick(object sender, RoutedEventArgs e)
    {
        // Cards carry their WorkStatusItem in Tag; any other sender is ignored.
        if (sender is not Button { Tag: WorkStatusItem item }) return;
        await OpenDetailAsync(item);
    }

    private void OnCloseDetailClick(object sender, RoutedEventArgs e) => CloseDetail();

    private async Task OpenDetailAsync(WorkStatusItem item)
    {
        _selected = item;
        BoardPanel.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;

        DetailInvoiceText.Text = item.CardTitle;
        DetailTitleText.Text = item.CardTitle;
        DetailMetaText.Text = item.DetailMetaLabel;
        DetailTimeline.Timeline = item.Timeline;
        DetailStepsList.ItemsSource = item.BuildStepRows();
        DetailProdukList.ItemsSource = item.Produk;
        DetailJasaList.ItemsSource = item.Jasa;
        DetailProdukBox.Visibility = item.ProdukVisibility;
        DetailJasaBox.Visibility = item.JasaVisibility;
        DetailCatalogBox.Visibility = item.CatalogVisibility;
        // The wrong-item button needs both the current user's WarehouseWrongItem permission and a
        // positive SaleId. A missing window, user or permission counts as not allowed.
        var canWrongItem = (Window.GetWindow(this) as MainWindow)?.CurrentUser?.Permissions.WarehouseWrongItem == true
                           && item.SaleId is > 0;
        DetailWrongItemBtn.Visibility = canWrongItem ? Visibility.Visible : Visibility.Collapsed;

        if (!string.IsNullOrWhiteSpace(item.CurrentLabel))
        {
            DetailBadge.Visibility = Visibility.Visible;
            DetailBadge.Background = item.CurrentBadgeBackground;
            DetailBadgeText.Text = item.CurrentLabel;
            DetailBadgeText.Foreground = item.CurrentBadgeForeground;
        }
        else
        {
            DetailBadge.Visibility = Visibility.Collapsed;
        }

        // Any previous receipt is cleared first, so an earlier order's receipt is never shown
        // under this one.
        NotaReceiptPanel.Children.Clear();
        NotaEmptyText.Visibility = Visibility.Visible;
        NotaEmptyText.Text = "Memuat nota…";
        // Without a positive SaleId there is nothing to fetch, and the pane keeps a not-available
        // message.
        if (item.SaleId is not (int saleId and > 0))
        {
            NotaEmptyText.Text = "Nota tidak tersedia untuk pesanan ini.";
            return;
        }

        try
        {
            var receipt = await App.Api.GetPosReceiptAsync(saleId, "single", null);
            // After the await the user may have opened another card or closed the pane (which sets
            // _selected to null); then the result belongs to a stale request and is dropped.
            if (_selected?.Id != item.Id) return;
            NotaEmptyText.Visibility = Visibility.Collapsed;
            PosReceiptUi.Fill(NotaReceiptPanel, receipt);
        }
        catch (Exception ex)
        {
            // The same staleness check keeps an old failure from overwriting a newer order's
            // receipt.
            if (_selected?.Id != item.Id) return;
            NotaEmptyText.Text = "Gagal memuat nota: " + ex.Message;
        }
    }

    private async void OnWrongItemClick(object sender, RoutedEventArgs e)
    {
        if (_selected?.SaleId is not (int saleId and > 0)) return;

        try
        {
            var candidates = await App.Api.GetWarehouseWrongItemCandidatesAsync(saleId);
            // With no candidate items the dialog is not opened; an information message is shown
            // instead.
            if (candidates.Items.Count == 0)
            {
                MessageBox.Show("Belum ada produk yang sudah dikeluarkan gudang untuk order ini.",
                    "Salah baju", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new WrongItemReportDialog(Window.GetWindow(this), candidates.Items);
            if (dialog.ShowDialog() != true || dialog.Reports.Count == 0) return;

            var notes = dialog.Notes;
            var reported = 0;
            // Reports are sent one by one with the shared notes. If one fails, the ones already
            // sent stay recorded and the catch block shows the error.
            foreach (var (lineItem, qty) in dialog.Reports)
            {
                await App.Api.ReportWarehouseWrongItemAsync(lineItem.Id, notes, qty);
                reported++;
            }

            // With one report the message quotes its quantity with thousands separators; otherwise
            // it quotes how many reports were sent.
            MessageBox.Show(reported == 1
                    ? $"Laporan ×{dialog.Reports[0].Item2:N0} dicatat. Gudang cukup scan ulang sejumlah yang dilaporkan."
                    : $"{reported} laporan dicatat (beberapa ukuran). Gudang cukup scan ulang per jumlah yang salah.",
                "Salah baju", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }


    /// <summary>
    /// Clearing _selected also makes any receipt request still in flight discard its result.
    /// </summary>
    private void CloseDetail()
    {
        _selected = null;
        DetailPanel.Visibility = Visibility.Collapsed;
        BoardPanel.Visibility = Visibility.Visible;
        NotaReceiptPanel.Children.Clear();
        DetailTimeline.Timeline = null;
        DetailStepsList.ItemsSource = null;
        DetailWrongItemBtn.Visibility = Visibility.Collapsed;
    }

    private async Task LoadAsync()
    {
        // A call during a load only sets the flag; the finally block of the running call starts
        // one follow-up load. Many clicks during one request therefore cause just one more
        // request.
        if (_loading) { _reloadPending = true; return; }
        _loading = true;
        StatusText.Text = "Memuat…";

        try
        {
            // Reads every filter at call time, so the follow-up load always uses the latest
            // values.
            var res = await App.Api.GetWorkStatusAsync(_filter, SearchBox.Text.Trim(), _page, _date, _salesId);
            // A newer request is queued, so this response is discarded and the finally block
            // reloads.
            if (_reloadPending) return;
            _counts = res.Counts;
            // Example: a response with Page 5 and LastPage 3 leaves _page at 3 after the clamp
            // below, so the label reads 3 / 3 and Next is disabled.
            _page = Math.Max(1, res.Page);
            // The server's sales filter, when present, overrides the local one before the options
            // are bound and reselected.
            if (res.SalesFilter is int salesId) _salesId = salesId;

            BindSalesOptions(res.SalesOptions);
            BuildFilterChips();
            ApplyModuleToggleUi(res.CanToggleModule, res.ModuleEnabled);

            var groups = BuildDayGroups(res.Items);
            StatusList.ItemsSource = groups;
            var visible = groups.Sum(g => g.Items.Count);
            EmptyBox.Visibility = visible == 0 ? Visibility.Visible : Visibility.Collapsed;

            var lastPage = Math.Max(1, res.LastPage);
            if (_page > lastPage) _page = lastPage;

            // visible counts the items on this page, while Total is the server's count across all
            // pages.
            StatusText.Text = res.Total == 0 ? "0 SPK" : $"Menampilkan {visible} dari {res.Total}";
            if (res.CanToggleModule && !res.ModuleEnabled)
                StatusText.Text += ", nonaktif untuk tim";
            PageText.Text = $"Halaman {_page} / {lastPage}";
            PrevPageButton.IsEnabled = _page > 1;
            NextPageButton.IsEnabled = _page < lastPage;
        }
        catch (Exception ex)
        {
            StatusList.ItemsSource = null;
            EmptyBox.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            StatusText.Text = "Gagal memuat";
        }
        finally
        {
            // The flag is cleared before the follow-up call, otherwise that call would only queue
            // itself again.
            _loading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    private void ApplyModuleToggleUi(bool canToggle, bool enabled)
    {
        ModuleToggleHost.Visibility = canToggle ? Visibility.Visible : Visibility.Collapsed;
        if (!canToggle) return;
        // Setting IsOn from server data must not be taken as a user toggle, which could call the
        // API again.
        _suppressModuleToggle = true;
        ModuleEnabledCheck.IsOn = enabled;
        _suppressModuleToggle = false;
    }

    /// <summary>
    /// Only turning the module off asks for confirmation; turning it on goes straight to the API.
    /// </summary>
    private async void OnModuleEnabledChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressModuleToggle || !IsLoaded) return;

        var want = ModuleEnabledCheck.IsOn;
        if (!want)
        {
            var confirm = MessageBox.Show(
                Window.GetWindow(this),
                "Nonaktifkan status dan antrean picking? Antrean yang belum dikerjakan akan dihapus. Nota tetap tersimpan.",
                "Status",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // On refusal the switch is put back on without re-entering this handler.
            if (confirm != MessageBoxResult.Yes)
            {
                _suppressModuleToggle = true;
                ModuleEnabledCheck.IsOn = true;
                _suppressModuleToggle = false;
                return;
            }
        }

        // The switch is disabled while the request runs, so it cannot be toggled again before the
        // result arrives.
        ModuleEnabledCheck.IsEnabled = false;
        try
        {
            var result = await App.Api.ToggleWorkStatusModuleAsync(want);
            _suppressModuleToggle = true;
            // The server's ModuleEnabled value wins over the requested one.
            ModuleEnabledCheck.IsOn = result.ModuleEnabled;
            _suppressModuleToggle = false;
            StatusText.Text = result.Message ?? (result.ModuleEnabled ? "Status aktif" : "Status nonaktif");
        }
        catch (Exception ex)
        {
            _suppressModuleToggle = true;
            // After a failure the switch returns to its value before the click.
            ModuleEnabledCheck.IsOn = !want;
            _suppressModuleToggle = false;
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Status",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ModuleEnabledCheck.IsEnabled = true;
        }
    }

    /// <summary>
    /// Items are sorted newest first by CreatedAt (missing ones last), then by Id, and grouped by
    /// EntryDate. Groups are ordered by date descending, so an EntryDate of DateTime.MinValue,
    /// shown as the no-entry-date group, comes last.
    /// </summary>
    private static List<WorkStatusDayGroup> BuildDayGroups(IEnumerable<WorkStatusItem> items)
    {
        var culture = new CultureInfo("id-ID");
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);

        return items
            .OrderByDescending(i => i.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(i => i.Id)
            .GroupBy(i => i.EntryDate)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var day = g.Key;
                string header;
                // These are plain DateTime equality checks, so a day counts as today or yesterday
                // only if its EntryDate equals that midnight value exactly.
                if (day == DateTime.MinValue)
                {
                    header = "Tanpa tanggal masuk";
                }
                else if (day == today)
                {
                    header = "Hari ini, " + day.ToString("d MMM yyyy", culture);
                }
                else if (day == yesterday)
                {
                    header = "Kemarin, " + day.ToString("d MMM yyyy", culture);
                }
                else
                {
                    // The id-ID full day name is capitalized on its first letter only. The length
                    // check guards the index for an empty name.
                    var dayName = day.ToString("dddd", culture);
                    if (dayName.Length > 0)
                        dayName = char.ToUpper(dayName[0], culture) + dayName[1..];
                    header = dayName + ", " + day.ToString("d MMM yyyy", culture);
                }

                // Each group's items are sorted again by the same keys, so their order within a
                // day is set explicitly.
                var dayItems = g
                    .OrderByDescending(i => i.CreatedAt ?? DateTimeOffset.MinValue)
                    .ThenByDescending(i => i.Id)
                    .ToList();
                return new WorkStatusDayGroup
                {
                    Header = header,
                    CountLabel = dayItems.Count == 1 ? "1 order" : $"{dayItems.Count} order",
                    Items = dayItems,
                };
            })
            .ToList();
    }
}
