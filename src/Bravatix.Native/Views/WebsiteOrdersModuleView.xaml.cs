/*
 * Shows a paged list of website orders filtered by search text, a payment-status chip and a date
 * range, and reloads it from the backend whenever any filter or the page changes. Every handler
 * updates the shared filter fields, usually resets to page 1, and then calls LoadAsync, which
 * reads those fields and the search box at call time. A version counter makes sure only the most
 * recently started load updates the list, status line, chip counts and pager.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Bravatix.Native.Views
{
    public partial class WebsiteOrdersModuleView : UserControl
    {
        /// <summary>
        /// Debounces typing: each keystroke restarts the timer, so a reload runs only after 300 ms
        /// without further changes.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchDebounce = new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        private int _page = 1;
        private string _status = "";
        private string _date = "all";
        /// <summary>
        /// Incremented by every LoadAsync call, so a call can tell whether a newer load started
        /// while it was awaiting the backend.
        /// </summary>
        private int _loadVersion;

        public WebsiteOrdersModuleView()
        {
            this.InitializeComponent();
            // The tick stops the timer so it fires once per typing pause rather than every 300 ms.
            _searchDebounce.Tick += async (_, _) =>
            {
                _searchDebounce.Stop();
                _page = 1;
                await LoadAsync();
            };
            // The first load happens here rather than in the constructor.
            Loaded += OnLoadedAsync;
        }

        private async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Stop followed by Start restarts the interval from zero.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Stopping the timer keeps a pending tick from issuing a second, duplicate load after
            // Enter.
            _searchDebounce.Stop();
            _page = 1;
            await LoadAsync();
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e) => await LoadAsync();

        private async void OnStatusFilterClick(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string tag) return;
            // Makes the toggle buttons act as a single-choice group: only the clicked one stays
            // checked.
            foreach (var b in new[] { StatusAll, StatusUnpaid, StatusPending, StatusPaid, StatusFailed })
                b.IsChecked = b == btn;
            _status = tag;
            _page = 1;
            await LoadAsync();
        }

        private async void OnDateFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the control has loaded; the first load comes
            // from OnLoadedAsync instead.
            if (!IsLoaded) return;
            if (DateCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string val) return;
            _date = val;

            CustomDateBox.Visibility = val == "custom" ? Visibility.Visible : Visibility.Collapsed;

            if (val == "custom")
            {
                // Tunggu user confirm tanggal baru load
                RangePicker.OpenPopup();
                return;
            }

            _page = 1;
            await LoadAsync();
        }

        private async void OnDateRangeApplied(object? sender, EventArgs e)
        {
            // Range changes only matter while the custom date option is selected.
            if (_date != "custom") return;
            _page = 1;
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            var version = ++_loadVersion;
            StatusText.Text = "Memuat…";
            try
            {
                var search = SearchBox.Text.Trim();
                // An empty status tag means no status filter and is sent as null.
                var status = string.IsNullOrWhiteSpace(_status) ? null : _status;

                string? dateRange = _date == "all" ? null : _date;
                string? fromDate  = null;
                string? toDate    = null;

                if (_date == "custom")
                {
                    dateRange = "custom";
                    fromDate  = RangePicker.FromDate.ToString("yyyy-MM-dd");
                    toDate    = RangePicker.ToDate.ToString("yyyy-MM-dd");
                }

                var response = await App.Api.GetWebsiteOrdersAsync(search, status, dateRange,
                    _page, fromDate, toDate);
                // Drops this response if another load started meanwhile, so older results never
                // overwrite newer ones.
                if (version != _loadVersion) return;
                var items    = response.Items;

                Bravatix.Native.Views.OrderDateGrouping.ApplyWebsite(items);

                OrdersList.ItemsSource = items;
                EmptyText.Visibility   = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateChipLabels(response.Counts);

                // Example: page 3, PerPage 20 and 15 items give first = 41 and last = 55; Max(1,
                // …) keeps a zero PerPage from zeroing the offset.
                var first = items.Count == 0 ? 0 : (_page - 1) * Math.Max(1, response.PerPage) + 1;
                var last  = first == 0 ? 0 : first + items.Count - 1;
                StatusText.Text = response.Total == 0
                    ? $"0 transaksi untuk filter ini"
                    : $"Menampilkan {first}–{last} dari {response.Total}";

                // Example: Total 55 with PerPage 20 gives ceil(2.75) = 3 pages; Total 0 still
                // reports 1 page.
                var pageCount = Math.Max(1, (int)Math.Ceiling((double)response.Total / Math.Max(1, response.PerPage)));
                PageText.Text    = $"Halaman {_page} / {pageCount}";
                PrevPageButton.IsEnabled = _page > 1;
                NextPageButton.IsEnabled = _page < pageCount;
            }
            catch (Exception ex)
            {
                // Errors from stale loads are also ignored, leaving the newer load's result in
                // place.
                if (version != _loadVersion) return;
                OrdersList.ItemsSource = null;
                EmptyText.Visibility   = Visibility.Collapsed;
                StatusText.Text        = ex.Message;
            }
        }

        /// <summary>Update label tombol filter dengan hitungan dari backend.</summary>
        private void UpdateChipLabels(Dictionary<string, int>? counts)
        {
            // Without counts the chips keep their previous labels; missing keys show 0.
            if (counts == null) return;
            StatusAll.Content     = $"Semua ({counts.GetValueOrDefault("all")})";
            StatusUnpaid.Content  = $"Belum bayar ({counts.GetValueOrDefault("unpaid")})";
            StatusPending.Content = $"Menunggu ({counts.GetValueOrDefault("pending")})";
            StatusPaid.Content    = $"Lunas ({counts.GetValueOrDefault("paid")})";
            StatusFailed.Content  = $"Gagal / kedaluwarsa ({counts.GetValueOrDefault("failed")})";
        }

        private async void OnPrevPageClick(object sender, RoutedEventArgs e)
        {
            if (_page <= 1) return;
            _page--;
            await LoadAsync();
        }

        private async void OnNextPageClick(object sender, RoutedEventArgs e)
        {
            // The upper limit comes from LoadAsync, which disables the next button on the last
            // page.
            _page++;
            await LoadAsync();
        }

        private void OnOpenUrlClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold a non-blank URL string.
            if (sender is not Button button || button.Tag is not string url || string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to open the URL is shown as a warning instead of propagating.
                MessageBox.Show(ex.Message, "Penjualan Website", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
