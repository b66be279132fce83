/*
 * Shows the saved POS drafts as a list that is filtered locally by sales user, custom date range
 * and search text. ReloadAsync fetches every draft into _allItems, rebuilds the sales dropdown and
 * calls ApplyFilter. ApplyFilter narrows that cached list, sets the date headers, and updates the
 * empty and status texts. Changing a filter never refetches; only load, the reload button, a
 * successful delete or a restore from the history window do. Continue opens the POS module on the
 * draft's id, and delete may be retried with an approval token.
 */
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using Bravatix.Native.Views.Controls;

namespace Bravatix.Native.Views;

public partial class PosDraftsModuleView : UserControl
{
    private readonly MainWindow _host;
    /// <summary>
    /// The full list from the last successful fetch; every filter pass starts from it.
    /// </summary>
    private List<PosDraftSummary> _allItems = new();
    /// <summary>
    /// Only "custom" restricts dates in MatchesDate, but any value other than "all" still counts as
    /// an active filter in the status text.
    /// </summary>
    private string _date = "all";
    private int? _salesUserId;
    /// <summary>
    /// Raised while BindSalesFilter swaps the dropdown items, so the selection changes it causes
    /// are not treated as user choices.
    /// </summary>
    private bool _suppressSalesFilter;

    public PosDraftsModuleView(MainWindow host)
    {
        _host = host;
        InitializeComponent();
        if (_host.CurrentUser?.IsAdmin == true)
            HistoryButton.Visibility = Visibility.Visible;
        // The first fetch waits for Loaded, which is also when IsLoaded turns true and the filter
        // handlers stop ignoring events.
        Loaded += OnLoadedAsync;
    }

    private void OnHistoryClick(object sender, RoutedEventArgs e)
    {
        var win = new PosDraftHistoryWindow { Owner = Window.GetWindow(this) };
        // A restored draft reappears only after this refetch.
        win.DraftRestored += async (_, _) => await ReloadAsync();
        win.Show();
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void OnReloadClick(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void OnBackToPosClick(object sender, RoutedEventArgs e) => _host.OpenModule(PosModuleView.WalkIn(), "POS");

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void OnDateFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while the XAML initialises arrive before load and are ignored.
        if (!IsLoaded)
            return;

        if (DateCombo.SelectedItem is not ComboBoxItem { Tag: string tag })
            return;

        _date = tag;

        CustomDateBox.Visibility = tag == "custom" ? Visibility.Visible : Visibility.Collapsed;

        // A custom range is not applied here; filtering waits for the picker's OnDateRangeApplied.
        if (tag == "custom")
        {
            RangePicker.OpenPopup();
            return;
        }

        ApplyFilter();
    }

    private void OnDateRangeApplied(object sender, EventArgs e)
    {
        if (_date != "custom")
            return;

        ApplyFilter();
    }

    private void OnSalesFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _suppressSalesFilter)
            return;

        if (SalesCombo.SelectedItem is not OrderCashierOption opt)
            return;

        // The "Semua sales" entry has Id 0, which maps to null, meaning no sales filter.
        int? newId = opt.Id > 0 ? opt.Id : null;
        if (newId == _salesUserId)
            return;

        _salesUserId = newId;
        ApplyFilter();
    }

    private async Task ReloadAsync()
    {
        StatusText.Text = "Memuat draft…";

        try
        {
            _allItems = await App.Api.GetPosDraftsAsync();
            BindSalesFilter();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // _allItems is not replaced on failure, so it still holds the previous fetch.
            EmptyText.Visibility = Visibility.Collapsed;
            DraftList.ItemsSource = null;
            StatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "Draft order", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BindSalesFilter()
    {
        _suppressSalesFilter = true;
        try
        {
            var options = new List<OrderCashierOption>
            {
                new() { Id = 0, Name = "Semua sales" }
            };

            // Builds one option per distinct positive CashierId, named after the first draft in
            // the group and sorted ignoring case. For example, id 5 as "Budi " and as "budi" gives
            // a single option, 5, named "Budi".
            options.AddRange(_allItems
                .Where(d => d.CashierId is > 0 && !string.IsNullOrWhiteSpace(d.Cashier))
                .GroupBy(d => d.CashierId!.Value)
                .Select(g => new OrderCashierOption
                {
                    Id = g.Key,
                    Name = g.First().Cashier!.Trim()
                })
                .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase));

            var selectedId = _salesUserId ?? 0;
            // If the chosen sales user has no drafts in the new fetch, the selection falls back to
            // all and the filter is cleared.
            if (selectedId > 0 && options.All(p => p.Id != selectedId))
            {
                selectedId = 0;
                _salesUserId = null;
            }

            SalesCombo.ItemsSource = options;
            SalesCombo.SelectedItem = options.FirstOrDefault(p => p.Id == selectedId) ?? options[0];
        }
        finally
        {
            // Always reset, even if binding throws, or later sales choices would be ignored.
            _suppressSalesFilter = false;
        }
    }

    private void ApplyFilter()
    {
        var q = (SearchBox.Text ?? string.Empty).Trim();
        IEnumerable<PosDraftSummary> filtered = _allItems;

        if (_salesUserId is > 0)
        {
            var salesId = _salesUserId.Value;
            filtered = filtered.Where(d => d.CashierId == salesId);
        }

        filtered = filtered.Where(MatchesDate);

        if (!string.IsNullOrWhiteSpace(q))
        {
            // Case-insensitive substring match on four fields; null or blank fields never match.
            filtered = filtered.Where(d =>
                Contains(d.Title, q) || Contains(d.Notes, q) || Contains(d.KindLabel, q)
                || Contains(d.Cashier, q));
        }

        var items = filtered.ToList();
        // Headers are computed on the filtered list, so each visible run starts with its own
        // header.
        ApplyDateGroups(items);
        DraftList.ItemsSource = items;
        var empty = items.Count == 0;
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        DraftList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        var hasFilter = !string.IsNullOrWhiteSpace(q) || _salesUserId is > 0 || _date != "all";
        EmptyText.Text = _allItems.Count == 0
            ? "Belum ada draft. Di Kasir, isi keranjang lalu tekan Draft untuk menunda order pelanggan."
            : "Tidak ada draft yang cocok dengan filter ini.";
        // For example, 3 matches out of 10 drafts with a filter gives "3 hasil, dari 10 draft".
        StatusText.Text = empty
            ? hasFilter ? "0 hasil filter" : "0 draft"
            : hasFilter ? $"{items.Count} hasil, dari {_allItems.Count} draft"
                : $"{items.Count} draft, urut terbaru";
    }

    private static void ApplyDateGroups(IList<PosDraftSummary> items)
    {
        // The Indonesian culture supplies the day and month names in the labels.
        var id = System.Globalization.CultureInfo.GetCultureInfo("id-ID");
        string? previousKey = null;
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);

        foreach (var d in items)
        {
            // Grouping uses DateKey while the label comes from UpdatedAt. A header appears only
            // where the key differs from the preceding item, so the same key split by other items
            // gets a header again.
            var key = d.DateKey;
            string label;
            if (d.UpdatedAt is { } at)
            {
                // Converted to local time before comparing with DateTime.Today.
                var dt = at.ToLocalTime().DateTime;
                if (dt.Date == today)
                    label = "Hari ini, " + dt.ToString("d MMMM yyyy", id);
                else if (dt.Date == yesterday)
                    label = "Kemarin, " + dt.ToString("d MMMM yyyy", id);
                else
                    label = dt.ToString("dddd, d MMMM yyyy", id);
            }
            else
            {
                label = "Tanpa tanggal";
            }

            d.DateGroupLabel = label;
            d.ShowDateHeader = key != previousKey;
            previousKey = key;
        }
    }

    private bool MatchesDate(PosDraftSummary d)
    {
        if (_date != "custom")
            return true;
        // Under a custom range, drafts without a date are excluded.
        if (d.UpdatedAt is not { } at)
            return false;
        var day = at.ToLocalTime().Date;
        // Both ends are inclusive and compared by date only. With a range of the 1st to the 3rd, a
        // draft at 23:00 local on the 3rd is kept.
        return day >= RangePicker.FromDate.Date && day <= RangePicker.ToDate.Date;
    }

    private static bool Contains(string? haystack, string needle) =>
        !string.IsNullOrWhiteSpace(haystack)
        && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the draft id.
        if (sender is not Button { Tag: int id })
            return;

        _host.OpenModule(new PosModuleView(id), "Kasir, Draft");
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int id })
            return;

        if (MessageBox.Show(
                "Hapus draft ini? Keranjang yang tersimpan tidak bisa dikembalikan.",
                "Hapus draft",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var result = await App.Api.DeletePosDraftAsync(id);
            // The first attempt sends no token; only a reply that needs one leads to the prompt
            // and a second call.
            if (!result.Ok && result.NeedsToken)
            {
                var token = ApprovalGateUi.PromptTokenOrConfirm(
                    this,
                    ApprovalGateUi.TokensRequired(this) ? "Token hapus draft" : "Hapus draft",
                    result.Message ?? "Masukkan token dari Owner/Admin.",
                    "Hapus draft order. Aksi ini tidak bisa dibatalkan dari kasir.",
                    "Token karyawan…");
                // Null means the prompt was cancelled. A blank answer is sent as no token, meaning
                // a plain confirmation.
                if (token is null)
                    return;
                result = await App.Api.DeletePosDraftAsync(id,
                    string.IsNullOrWhiteSpace(token) ? null : token);
            }

            if (!result.Ok)
            {
                MessageBox.Show(result.Message ?? "Gagal menghapus draft.", "Draft order", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Refetches so the deleted draft leaves the list and the sales options are rebuilt.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Draft order", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
