/*
 * Runs an order list screen. Filter state is held in private fields: channel, payment status, date
 * range, sales user, sale channel and page. LoadAsync sends these to App.Api.GetOrdersAsync, then
 * rebinds the list, the filter combos, the date-group headers and the paging text. Each filter
 * handler updates its field, resets _page to 1, refreshes the subtitle and calls LoadAsync, while
 * search text passes through a 300 ms debounce timer first. Per-order actions come from a context
 * menu built on each click in OnActionsClick. Its items carry the order in Tag so every handler
 * recovers it with OrderFromSender, and actions that change an order call the API, report the
 * outcome in a message box and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views
{
    public partial class OrdersModuleView
    {
        /// <summary>
        /// Restarted on every keystroke, so a search runs only after 300 ms without typing; the
        /// Tick handler stops it because a DispatcherTimer otherwise keeps firing at each interval.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };

        /// <summary>
        /// One-based page number sent to the API; every filter change resets it to 1 so a smaller
        /// result set is not asked for a page past its end.
        /// </summary>
        private int _page = 1;
        private int _total;
        /// <summary>
        /// Only "toko" or "marketplace" once NormalizeChannel has run; it picks the title, the
        /// subtitle, whether the payment and sale-channel filters show, and whether the edit
        /// submenu is offered.
        /// </summary>
        private string _channel = "toko";
        /// <summary>
        /// UpdatePaymentChips and UpdateSubtitle recognise "all", "unpaid", "dp", "pending" and
        /// "paid"; any other tag is stored as given, checks no chip and is labelled as all
        /// statuses.
        /// </summary>
        private string _payment = "all";
        /// <summary>
        /// Holds the Tag of the selected DateCombo item; "all" is sent as no range and "custom"
        /// also sends the picker's from and to dates.
        /// </summary>
        private string _date = "all";
        /// <summary>
        /// Null means all sales users; only positive ids are ever stored here.
        /// </summary>
        private int? _salesUserId;
        /// <summary>
        /// Raised while BindChannelChips rewrites ChannelCombo so the SelectionChanged it causes
        /// does not start another load.
        /// </summary>
        private bool _suppressChannelFilter;
        private int? _saleChannelId;
        private string? _saleChannelName;
        /// <summary>
        /// Raised while BindSalesFilter rewrites SalesCombo, for the same reason as the channel
        /// flag.
        /// </summary>
        private bool _suppressSalesFilter;
        private string? _salesName;

        /// <summary>
        /// The first load waits for Loaded, whose handler also sets the chips and subtitle from the
        /// initial field values.
        /// </summary>
        public OrdersModuleView(string channel = "toko")
        {
            _channel = NormalizeChannel(channel);
            InitializeComponent();
            // A debounced search always restarts from page 1.
            _searchDebounce.Tick += async (_, _) =>
            {
                _searchDebounce.Stop();
                _page = 1;
                await LoadAsync();
            };
            Loaded += OnLoadedAsync;
        }

        /// <summary>
        /// Maps a few marketplace aliases to "marketplace" and anything else, including null or
        /// blank, to "toko". For example " MP " trims and lowercases to "mp" and gives
        /// "marketplace", while "online" gives "toko".
        /// </summary>
        private static string NormalizeChannel(string? channel)
        {
            var value = (channel ?? "toko").Trim().ToLowerInvariant();
            return value is "marketplace" or "mp" or "shopee" or "tiktok" ? "marketplace" : "toko";
        }

        private async void OnLoadedAsync(object sender, RoutedEventArgs e) { UpdatePaymentChips(); UpdateSubtitle(); await LoadAsync(); }

        private async void OnPaymentFilterClick(object sender, RoutedEventArgs e)
        {
            // Only toggle buttons with a string Tag are handled; a blank tag means all statuses.
            if (sender is not ToggleButton button || button.Tag is not string tag) return;
            _payment = string.IsNullOrWhiteSpace(tag) ? "all" : tag.Trim().ToLowerInvariant();
            // "open" is folded into "all", so it selects the same chip and the same query.
            if (_payment == "open") _payment = "all";
            _page = 1;
            // Rechecking every chip from _payment overrides the toggle state that the click gave
            // the button itself.
            UpdatePaymentChips();
            UpdateSubtitle();
            await LoadAsync();
        }

        private async void OnDateFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML sets the initial selection; the guard keeps
            // that from starting a load before the view is shown.
            if (!IsLoaded) return;
            if (DateCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string value) return;
            _date = value;
            CustomDateBox.Visibility = value == "custom" ? Visibility.Visible : Visibility.Collapsed;
            // Choosing custom only opens the range picker; the reload waits for
            // OnDateRangeApplied, so the list keeps its previous rows until a range is applied.
            if (value == "custom")
            {
                RangePicker.OpenPopup();
                return;
            }
            _page = 1;
            UpdateSubtitle();
            await LoadAsync();
        }

        private async void OnDateRangeApplied(object? sender, EventArgs e)
        {
            // Ignored unless the date combo is on custom, so applying a range does nothing while a
            // preset is selected.
            if (_date != "custom") return;
            _page = 1;
            UpdateSubtitle();
            await LoadAsync();
        }

        private async void OnSalesFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _suppressSalesFilter) return;
            if (SalesCombo.SelectedItem is not OrderCashierOption item) return;
            // The leading "Semua sales" entry has Id 0, so any non-positive id becomes null,
            // meaning no sales filter.
            var selectedUserId = item.Id <= 0 ? (int?)null : item.Id;
            // Reselecting the active entry changes nothing and does not reload.
            if (selectedUserId == _salesUserId) return;
            _salesUserId = selectedUserId;
            _salesName = selectedUserId is > 0 ? item.Name : null;
            _page = 1;
            UpdateSubtitle();
            await LoadAsync();
        }

        /// <summary>
        /// Rebuilds SalesCombo from the response's cashiers behind an all-sales entry with Id 0.
        /// The selection prefers the stored filter, then the response's SelectedUserId, then all.
        /// An id missing from the list falls back to all and clears the stored filter: a stored id
        /// 7 absent from Cashiers becomes 0, with _salesUserId set to null.
        /// </summary>
        private void BindSalesFilter(PaginatedResponse<OrderListItem> data)
        {
            // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag makes
            // OnSalesFilterChanged return at once, and the finally clears it even if binding
            // throws.
            _suppressSalesFilter = true;
            try
            {
                var options = new List<OrderCashierOption> { new() { Id = 0, Name = "Semua sales" } };
                options.AddRange(data.Cashiers);
                var selectedId = _salesUserId ?? data.SelectedUserId ?? 0;
                if (selectedId > 0 && options.All(p => p.Id != selectedId))
                {
                    selectedId = 0;
                    _salesUserId = null;
                    _salesName = null;
                }

                SalesCombo.ItemsSource = options;
                SalesCombo.SelectedItem = options.FirstOrDefault(p => p.Id == selectedId) ?? options[0];
                // Takes the name from the list so the subtitle shows the name the latest response
                // gives.
                if (SalesCombo.SelectedItem is OrderCashierOption selected && selected.Id > 0)
                    _salesName = selected.Name;
            }
            finally
            {
                _suppressSalesFilter = false;
            }
        }

        /// <summary>
        /// Shows the sale-channel combo only in the toko module and only when the response lists
        /// channels; otherwise the panel is hidden and the stored channel filter is left untouched.
        /// </summary>
        private void BindChannelChips(PaginatedResponse<OrderListItem> data)
        {
            var options = data.SaleChannels;
            if (_channel != "toko" || options.Count == 0)
            {
                ChannelFilterPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // A stored channel id that the response no longer lists is dropped, so the combo falls
            // back to the all-channels entry.
            if (_saleChannelId is > 0 && options.All(c => c.Id != _saleChannelId))
            {
                _saleChannelId = null;
                _saleChannelName = null;
            }

            ChannelFilterPanel.Visibility = Visibility.Visible;
            _suppressChannelFilter = true;
            try
            {
                var items = new List<OrderCashierOption> { new() { Id = 0, Name = "Semua channel" } };
                items.AddRange(options);
                ChannelCombo.ItemsSource = items;
                // Selects the entry matching the stored id, with 0 meaning all, and falls back to
                // the first entry.
                ChannelCombo.SelectedItem = items.FirstOrDefault(c => c.Id == (_saleChannelId ?? 0)) ?? items[0];
            }
            finally
            {
                _suppressChannelFilter = false;
            }
        }

        private async void OnChannelFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _suppressChannelFilter) return;
            if (ChannelCombo.SelectedItem is not OrderCashierOption item) return;
            // Same mapping as the sales filter: the all-channels entry's Id 0 becomes null.
            var selectedId = item.Id <= 0 ? (int?)null : item.Id;
            if (selectedId == _saleChannelId) return;
            _saleChannelId = selectedId;
            _saleChannelName = selectedId is > 0 ? item.Name : null;
            _page = 1;
            UpdateSubtitle();
            await LoadAsync();
        }

        /// <summary>
        /// Exactly one chip ends up checked when _payment holds one of these five values.
        /// </summary>
        private void UpdatePaymentChips()
        {
            PayAll.IsChecked = _payment == "all";
            PayUnpaid.IsChecked = _payment == "unpaid";
            PayDp.IsChecked = _payment == "dp";
            PayPending.IsChecked = _payment == "pending";
            PayPaid.IsChecked = _payment == "paid";
        }

        /// <summary>
        /// Builds the title and a one-line summary of the active filters. Marketplace gets a fixed
        /// explanatory text and hides the payment chips. Toko joins the payment, date and sales
        /// labels and adds the sale channel only when a positive id with a name is stored. For
        /// example, paid, today, all sales and channel 3 named Online give "Kasir POS, selesai /
        /// lunas, hari ini, semua sales, channel Online."
        /// </summary>
        private void UpdateSubtitle()
        {
            var marketplace = _channel == "marketplace";
            TitleText.Text = marketplace ? "Order Marketplace" : "Order Toko";
            var paymentLabel = _payment switch
            {
                "unpaid" => "belum bayar",
                "dp" => "DP / cicilan",
                "pending" => "menunggu konfirmasi",
                "paid" => "selesai / lunas",
                _ => "semua status bayar",
            };
            var dateLabel = _date switch
            {
                "today" => "hari ini",
                "yesterday" => "kemarin",
                "week" => "7 hari",
                "month" => "bulan ini",
                "custom" => "rentang tanggal",
                _ => "semua tanggal",
            };
            // Uses the all-sales label when no sales user is filtered or the stored name is blank.
            var cashierLabel = _salesUserId is > 0 && !string.IsNullOrWhiteSpace(_salesName) ? _salesName! : "semua sales";
            SubtitleText.Text = marketplace
                ? "Pembeli sudah bayar di Shopee/TikTok (uang di aplikasi marketplace). Daftar ini untuk produksi, nota, dan pengiriman — bukan kasir."
                : $"Kasir POS, {paymentLabel}, {dateLabel}, {cashierLabel}" +
                  (_saleChannelId is > 0 && !string.IsNullOrWhiteSpace(_saleChannelName) ? $", channel {_saleChannelName}." : ".");
            PaymentFilterPanel.Visibility = marketplace ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each keystroke stops and restarts the timer, so only the last change within 300 ms
        /// triggers a load.
        /// </summary>
        private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
        {
            UpdateSearchPlaceholder();
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        /// <summary>
        /// Enter searches at once; stopping the timer first keeps a pending debounce from firing a
        /// second load.
        /// </summary>
        private async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _searchDebounce.Stop();
            _page = 1;
            await LoadAsync();
        }

        private void UpdateSearchPlaceholder()
        {
            // The placeholder shows only while the box is truly empty; whitespace counts as text
            // here.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fetches one page for the current filters and rebinds everything that depends on the
        /// response. The sales and channel combos are rebuilt from each response, and date headers
        /// are set on the items before they are bound. Any exception is shown in StatusText instead
        /// of reaching the async void callers.
        /// </summary>
        private async Task LoadAsync()
        {
            StatusText.Text = "Memuat…";
            try
            {
                string? from = null;
                string? to = null;
                // "all" sends no range and each preset is passed by name; only "custom" also sends
                // dates, formatted yyyy-MM-dd from the picker.
                var range = _date == "all" ? null : _date;
                if (_date == "custom")
                {
                    range = "custom";
                    from = RangePicker.FromDate.ToString("yyyy-MM-dd");
                    to = RangePicker.ToDate.ToString("yyyy-MM-dd");
                }

                var data = await App.Api.GetOrdersAsync(SearchBox.Text.Trim(), _page, _channel, _payment, range, from, to, _salesUserId, _saleChannelId);
                _total = data.Total;
                BindSalesFilter(data);
                BindChannelChips(data);
                ApplyDateGroups(data.Items);
                OrdersList.ItemsSource = data.Items;
                EmptyText.Visibility = data.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // One-based span of the current page: page 3 with PerPage 20 and 15 items gives 41
                // to 55. An empty page gives 0 to 0, and Math.Max stops a PerPage of 0 from
                // collapsing the start.
                var first = data.Items.Count == 0 ? 0 : (_page - 1) * Math.Max(1, data.PerPage) + 1;
                var last = first == 0 ? 0 : first + data.Items.Count - 1;
                StatusText.Text = data.Total == 0 ? "0 order" : $"Menampilkan {first}–{last} dari {data.Total} order";
                // Total 55 with PerPage 20 gives ceil(2.75) = 3 pages. Total 0 still gives 1 page,
                // so the label never reads 1 / 0, and the max on PerPage avoids dividing by zero.
                var totalPages = Math.Max(1, (int)Math.Ceiling(data.Total / (double)Math.Max(1, data.PerPage)));
                PageText.Text = $"Halaman {_page} / {totalPages}";
                PrevPageButton.IsEnabled = _page > 1;
                // OnNextPageClick relies on this button state to stop at the last page.
                NextPageButton.IsEnabled = _page < totalPages;
            }
            catch (Exception ex)
            {
                // Clearing the list and hiding the empty message leaves only the error text in
                // StatusText.
                OrdersList.ItemsSource = null;
                EmptyText.Visibility = Visibility.Collapsed;
                StatusText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Sets a display label and a header flag on each item in list order. A header shows
        /// wherever DateKey differs from the previous item's key, so a key that comes back after a
        /// different one gets a second header. The first item gets a header unless its key is null,
        /// since null equals the starting prevKey.
        /// </summary>
        private static void ApplyDateGroups(IList<OrderListItem> items)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("id-ID");
            string? prevKey = null;
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);
            foreach (var item in items)
            {
                var key = item.DateKey;
                // The label date takes ListDate, then CreatedAt, then CompletedAt, converted to
                // local time; with none set, the item is labelled as having no date.
                var localDate = (item.ListDate ?? item.CreatedAt ?? item.CompletedAt)?.ToLocalTime().DateTime;
                string label;
                if (localDate is { } ld)
                {
                    // Today and yesterday get a prefix before the long date; other dates start
                    // with the weekday name, all formatted with the id-ID culture.
                    label = ld.Date == today
                        ? "Hari ini, " + ld.ToString("d MMMM yyyy", culture)
                        : ld.Date == yesterday
                            ? "Kemarin, " + ld.ToString("d MMMM yyyy", culture)
                            : ld.ToString("dddd, d MMMM yyyy", culture);
                }
                else
                {
                    label = "Tanpa tanggal";
                }

                item.DateGroupLabel = label;
                item.ShowDateHeader = key != prevKey;
                prevKey = key;
            }
        }

        /// <summary>
        /// Shows the payment history modally, owned by this view's window.
        /// </summary>
        private void OnPaymentHistoryClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            var owner = Window.GetWindow(this);
            new OrderPaymentHistoryWindow(order, owner).ShowDialog();
        }

        private async void OnPrevPageClick(object sender, RoutedEventArgs e)
        {
            if (_page <= 1) return;
            _page--;
            await LoadAsync();
        }

        private async void OnNextPageClick(object sender, RoutedEventArgs e)
        {
            // No upper check here; LoadAsync disables the next button on the last page.
            _page++;
            await LoadAsync();
        }

        /// <summary>
        /// Loads the full order detail first, because the quantity editor works on its line items;
        /// an order with no items is refused with a message. The list reloads only when the dialog
        /// returns true, and any API failure is shown rather than thrown.
        /// </summary>
        private async void OnUbahClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            try
            {
                var detail = await App.Api.GetOrderDetailAsync(order.Id);
                if (detail.Items.Count == 0)
                {
                    MessageBox.Show(Window.GetWindow(this), "Nota ini tidak punya barang yang bisa diubah.", "Ubah nota");
                    return;
                }

                var owner = Window.GetWindow(this);
                var dialog = new PosSaleQtyWindow(detail, owner);
                if (dialog.ShowDialog() == true)
                    await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Ubah nota");
            }
        }

        /// <summary>
        /// Same flow as OnUbahClick but opens the size editor.
        /// </summary>
        private async void OnUbahUkuranClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            try
            {
                var detail = await App.Api.GetOrderDetailAsync(order.Id);
                if (detail.Items.Count == 0)
                {
                    MessageBox.Show(Window.GetWindow(this), "Nota ini tidak punya barang.", "Ubah ukuran");
                    return;
                }

                var owner = Window.GetWindow(this);
                var dialog = new PosSaleSizeWindow(detail, owner);
                if (dialog.ShowDialog() == true)
                    await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Ubah ukuran");
            }
        }

        /// <summary>
        /// Changes the order date after the user picks a new one, starting from the order's current
        /// date. Users who are neither admin nor allowed direct record deletion must pass the
        /// approval prompt first; the others send no token.
        /// </summary>
        private async void OnUbahTanggalClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;

            var owner = Window.GetWindow(this);
            // Starts the picker from CompletedAt, then ListDate, then CreatedAt, or from now when
            // none is set.
            var current = order.CompletedAt ?? order.ListDate ?? order.CreatedAt;
            var baseDate = current is null ? DateTime.Now : current.Value.ToLocalTime().DateTime;
            if (!OrderEditDialogs.TryPickNotaDate(owner, baseDate, out var picked)) return;

            string? token = null;
            // Both patterns need the owner to be a MainWindow, so any other owner window also goes
            // through the prompt.
            if (owner is not MainWindow { CurrentUser.IsAdmin: true }
                and not MainWindow { CurrentUser.Permissions.DeleteRecordsDirect: true })
            {
                var prompt = ApprovalGateUi.PromptTokenOrConfirm(
                    this,
                    ApprovalGateUi.TokensRequired(this) ? "Token admin — ubah tanggal nota" : "Ubah tanggal nota",
                    $"Ubah tanggal nota {order.InvoiceNumber}\n" +
                    $"ke {picked:dd/MM/yyyy HH:mm}.\n\n" +
                    "Sales wajib token dari Admin:",
                    $"Ubah tanggal nota {order.InvoiceNumber} ke {picked:dd/MM/yyyy HH:mm}.",
                    "Token karyawan…");
                // A null result means the user cancelled; a blank result is accepted and sent as
                // no token.
                if (prompt is null)
                {
                    MessageBox.Show(owner, ApprovalGateUi.TokensRequired(this) ? "Dibatalkan — token diperlukan." : "Ubah tanggal dibatalkan.", "Ubah tanggal", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                token = string.IsNullOrWhiteSpace(prompt) ? null : prompt;
            }

            try
            {
                // The picked wall-clock time is sent as UTC+7 whatever the machine's zone, so
                // 14:30 becomes 14:30+07:00, which is 07:30 UTC.
                var offset = new DateTimeOffset(picked, TimeSpan.FromHours(7));
                await App.Api.UpdateOrderCompletedAtAsync(order.Id, offset, token);
                MessageBox.Show(owner, $"Tanggal nota diubah ke {picked:dd/MM/yyyy HH:mm}.\nNomor invoice tidak berubah.", "Ubah tanggal", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Ubah tanggal gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void OnUbahMetodeBayarClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            var owner = Window.GetWindow(this);

            try
            {
                // Uses the methods the server lists; an empty list falls back to five built-in
                // methods.
                var methods = (await App.Api.GetPosPaymentMethodsAsync()).Methods;
                if (methods.Count == 0)
                {
                    methods =
                    [
                        new() { Value = "cash", Label = "Tunai" },
                        new() { Value = "transfer", Label = "Transfer" },
                        new() { Value = "qris", Label = "QRIS" },
                        new() { Value = "debit", Label = "Kartu Debit" },
                        new() { Value = "credit", Label = "Kartu Kredit" },
                    ];
                }

                if (!OrderEditDialogs.TryPickPaymentMethod(owner, methods, order.PaymentMethod, out var picked))
                    return;

                // Picking the current method, compared case-insensitively, sends nothing.
                if (string.Equals(picked.Value, order.PaymentMethod, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(owner, "Metode bayar sama — tidak ada perubahan.", "Ubah metode bayar", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Only the method value is sent; the amount is not part of the request.
                await App.Api.UpdateOrderPaymentMethodAsync(order.Id, picked.Value);
                MessageBox.Show(owner, $"Metode bayar diubah ke {picked.Label}.\nNominal tidak berubah.", "Ubah metode bayar", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Ubah metode bayar gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void OnNotaClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            try
            {
                // Requests the receipt in "single" form and shows it modally.
                var receipt = await App.Api.GetPosReceiptAsync(order.Id, "single");
                var owner = Window.GetWindow(this);
                new PosReceiptWindow(receipt, owner).ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        }

        /// <summary>
        /// Builds a fresh context menu for the clicked row on every click and opens it below the
        /// button. Each item holds the order in Tag for OrderFromSender, and most items appear only
        /// when the order's matching Show flag or field allows. Nota is always added, so the
        /// separator and Hapus always end the menu.
        /// </summary>
        private void OnActionsClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            var order = OrderFromSender(sender);
            if (order == null) return;

            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MinWidth = 168 };

            // Local helper that closes over order and menu; show false adds nothing, and danger
            // colours the header red.
            void AddMenuItem(string header, RoutedEventHandler handler, bool show = true, bool danger = false)
            {
                if (!show) return;
                var item = new MenuItem
                {
                    Header = header,
                    Tag = order,
                    FontSize = 13,
                    Padding = new Thickness(10, 6, 10, 6),
                };
                if (danger)
                    item.Foreground = System.Windows.Media.Brushes.Firebrick;
                item.Click += handler;
                menu.Items.Add(item);
            }

            AddMenuItem("WhatsApp", OnWhatsAppClick, show: order.ShowWhatsAppButton);
            // The edit submenu is left out in the marketplace module and for any marketplace
            // order, so those orders offer no edits here.
            if (_channel != "marketplace" && !order.IsMarketplaceChannel)
            {
                var ubah = new MenuItem
                {
                    Header = "Ubah",
                    Tag = order,
                    FontSize = 13,
                    Padding = new Thickness(10, 6, 10, 6),
                };
                void AddSub(string header, RoutedEventHandler handler)
                {
                    var item = new MenuItem
                    {
                        Header = header,
                        Tag = order,
                        FontSize = 13,
                        Padding = new Thickness(10, 6, 10, 6),
                    };
                    item.Click += handler;
                    ubah.Items.Add(item);
                }
                AddSub("Ubah qty", OnUbahClick);
                AddSub("Ubah ukuran", OnUbahUkuranClick);
                AddSub("Tanggal", OnUbahTanggalClick);
                AddSub("Metode pembayaran", OnUbahMetodeBayarClick);
                menu.Items.Add(ubah);
            }
            AddMenuItem("Pesan lagi", OnPesanLagiClick, show: order.ShowReorderButton);
            AddMenuItem("Gabung ke nota asal", OnGabungKeIndukClick, show: order.ParentSaleId is > 0);
            AddMenuItem("Nota", OnNotaClick, show: true);
            AddMenuItem(order.BookCourierLabel, OnBookCourierClick, show: order.ShowBookCourierButton);
            AddMenuItem("Resi", OnShippingLabelClick, show: order.ShowShippingLabelButton);
            AddMenuItem(order.SpkButtonLabel, OnSpkClick, show: order.ShowSpkButton);
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            AddMenuItem("Hapus", OnDeleteClick, show: true, danger: true);

            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Accepts either the row button or a menu item as sender, provided its Tag holds the
        /// order; anything else yields null and the handler returns.
        /// </summary>
        private static OrderListItem? OrderFromSender(object sender) =>
            sender switch
            {
                Button { Tag: OrderListItem order } => order,
                MenuItem { Tag: OrderListItem order } => order,
                _ => null,
            };

        private void OnWhatsAppClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            // Fewer than 10 digits is treated as no number and only shows a hint.
            var digits = order.WhatsAppPhoneDigits;
            if (digits.Length < 10)
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Nomor WhatsApp pelanggan belum ada di data order ini.\nIsi nomor saat checkout POS / edit member.",
                    "WhatsApp",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var name = string.IsNullOrWhiteSpace(order.Customer) ? "Pelanggan" : order.Customer.Trim();
            var inv = string.IsNullOrWhiteSpace(order.InvoiceNumber) ? "" : order.InvoiceNumber.Trim();
            // Names the order in the greeting only when an invoice number exists; the text is
            // percent-escaped for the query string of the WhatsApp link.
            var greeting = string.IsNullOrWhiteSpace(inv)
                ? $"Halo {name},"
                : $"Halo {name}, terkait order {inv}.";
            var url = $"https://wa.me/{digits}?text={Uri.EscapeDataString(greeting)}";
            try
            {
                // Opening through the shell hands the link to the system's default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "WhatsApp");
            }
        }

        private async void OnShippingLabelClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            try
            {
                // Downloads the label to a local path and opens that file with its default shell
                // handler.
                var path = await App.Api.DownloadOrderShippingLabelAsync(order.Id);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        }

        private async void OnBookCourierClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            // An order whose courier is already booked is not booked again; its status and
            // tracking number are shown, with a placeholder when no number is known yet.
            if (order.Biteship.Booked)
            {
                var track = string.IsNullOrWhiteSpace(order.Biteship.TrackingNumber)
                    ? "Resi menyusul dari kurir."
                    : $"Resi: {order.Biteship.TrackingNumber}";
                MessageBox.Show(
                    $"{order.Biteship.StatusLabel ?? "Kurir sudah dipesan."}\n{track}\nPelanggan bisa lacak di website /lacak.",
                    "Bravatix");
                return;
            }

            // Booking uses courier balance, so it needs an explicit Yes; the list reloads
            // afterwards to show the new state.
            if (MessageBox.Show(
                    $"Pesan kurir Biteship untuk {order.InvoiceNumber}?\nPakai kurir/layanan/alamat pilihan pelanggan — tanpa input ulang.\nSaldo Biteship akan terpakai (mode live).",
                    "Bravatix",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                var updated = await App.Api.BookOrderBiteshipAsync(order.Id);
                var track = string.IsNullOrWhiteSpace(updated.Biteship.TrackingNumber)
                    ? "Resi menyusul."
                    : $"Resi: {updated.Biteship.TrackingNumber}";
                MessageBox.Show($"Kurir dipesan.\n{track}", "Bravatix");
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        }

        private void OnPesanLagiClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;

            // Reordering needs the MainWindow to open the POS; the token from its authorisation
            // step is passed on to it.
            if (Window.GetWindow(this) is not MainWindow main)
            {
                MessageBox.Show("Tidak bisa membuka POS dari jendela ini.", "Bravatix");
                return;
            }

            if (!main.TryAuthorizePesanLagi(out var token))
                return;

            main.OpenPosReorder(order.Id, token);
        }

        private async void OnGabungKeIndukClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            // Only follow-on orders with a positive parent id can be merged.
            if (order is not { ParentSaleId: > 0 }) return;
            var owner = Window.GetWindow(this);
            var parentLabel = string.IsNullOrWhiteSpace(order.ParentInvoiceNumber) ? "nota asal" : order.ParentInvoiceNumber;
            if (MessageBox.Show(
                    owner,
                    $"Gabung {order.InvoiceNumber} ke {parentLabel} jadi satu nota?\n\n" +
                    "Item & pembayaran digabung; nomor bagian tambahan dihapus.",
                    "Gabung ke nota asal",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // After the merge, the merged receipt is shown before the list reloads.
                var merged = await App.Api.MergePosFollowOnIntoParentAsync(order.Id);
                MessageBox.Show(owner, $"Sudah digabung ke {merged.InvoiceNumber}.\nTotal {merged.Total:N0}", "Gabung nota", MessageBoxButton.OK, MessageBoxImage.Information);
                new PosReceiptWindow(merged, owner).ShowDialog();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Gabung nota gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Collects a payment for an order that still allows one. An order with no down payment,
        /// nothing paid and a linked POS draft is sent to that draft instead of to the payment
        /// dialog. Otherwise the dialog records the payment, and its result is summarised before
        /// the list reloads.
        /// </summary>
        private async void OnBayarClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;
            if (!order.CanCollectPayment)
            {
                MessageBox.Show("Order ini sudah lunas / tidak bisa ditambah bayar.", "Bravatix");
                return;
            }

            if (!order.IsDownPayment
                && order.PaidAmount <= 0
                && order.PosDraftId is > 0
                && Window.GetWindow(this) is MainWindow poMain)
            {
                poMain.OpenPosWithDraft(order.PosDraftId.Value);
                return;
            }

            var owner = Window.GetWindow(this);
            var dialog = new OrderCollectPaymentWindow(order, owner);
            if (dialog.ShowDialog() != true || dialog.Result == null)
                return;

            var result = dialog.Result;
            var statusLabel = string.IsNullOrWhiteSpace(result.PaymentStatus) ? "—" : result.PaymentStatus;
            // A remaining amount above 0.009 counts as still owed, so 0.005 shows as paid in full;
            // the amount is formatted with id-ID grouping.
            var dueHint = result.AmountDue > 0.009m
                ? $"\nMasih sisa Rp{result.AmountDue.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("id-ID"))} (bisa cicil lagi)."
                : "\nSudah lunas.";
            MessageBox.Show(
                $"Pembayaran OK: {result.InvoiceNumber}\nStatus: {statusLabel}{dueHint}" +
                (result.SpkId is > 0 ? $"\nSPK: {result.SpkNumber}" : ""),
                "Bravatix",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            await LoadAsync();
        }

        /// <summary>
        /// Buat SPK dari order POS yang belum punya SPK. Kalau sudah ada,
        /// langsung buka SPK Studio untuk order/item tersebut.
        /// </summary>
        private async void OnSpkClick(object sender, RoutedEventArgs e)
        {
            // Checks run in order: an existing SPK with a known id opens directly, an SPK without
            // a known id opens the SPK hub instead, and an order without production is refused
            // before anything is created.
            var order = OrderFromSender(sender);
            if (order == null) return;
            try
            {
                // When the owner is not a MainWindow, the null-conditional calls below do nothing.
                var owner = Window.GetWindow(this) as MainWindow;
                if (order.HasSpk && order.FirstSpkId is > 0)
                {
                    owner?.OpenSpkStudio(
                        order.FirstSpkId.Value,
                        order.SpkNumbers.FirstOrDefault());
                    return;
                }

                if (order.HasSpk)
                {
                    owner?.OpenModule(
                        new DraftSpkHubModuleView(owner, new NavItem
                        {
                            Label = "SPK Studio",
                            Tab = "spk",
                            NativeModule = "pos-drafts",
                            Route = "spk.*",
                        }),
                        "SPK Studio");
                    return;
                }

                if (!order.RequiresProduction)
                {
                    MessageBox.Show(
                        "Order ini hanya produk (tanpa jasa/produksi). Tidak perlu membuat SPK.",
                        "Bravatix");
                    return;
                }

                if (MessageBox.Show(
                        $"Buat SPK dari order {order.InvoiceNumber}?",
                        "Bravatix",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                var created = await App.Api.CreateSpkFromOrderAsync(order.Id);
                owner?.OpenSpkStudio(created.SpkId, created.SpkNumber);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        }

        /// <summary>
        /// Needs a non-blank reason. The first delete goes out without a token; if the server says
        /// a token is needed, the user is prompted once and the delete is retried. A null prompt
        /// result cancels, and a blank one retries with no token. A result that is still not Ok
        /// shows its message and skips the reload.
        /// </summary>
        private async void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var order = OrderFromSender(sender);
            if (order == null) return;

            var owner = Window.GetWindow(this);
            var reasonDlg = new OrderDeleteReasonWindow(order.InvoiceNumber, owner);
            if (reasonDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(reasonDlg.Reason))
                return;
            var reason = reasonDlg.Reason;

            try
            {
                var result = await App.Api.DeleteOrderAsync(order.Id, null, reason);
                if (!result.Ok && result.NeedsToken)
                {
                    var token = ApprovalGateUi.PromptTokenOrConfirm(
                        this,
                        ApprovalGateUi.TokensRequired(this) ? "Token hapus order" : "Hapus order",
                        result.Message ?? "Masukkan token dari Owner/Admin.",
                        $"Hapus order {order.InvoiceNumber}.\nAlasan: {reason}",
                        "Token karyawan…");
                    if (token == null) return;
                    result = await App.Api.DeleteOrderAsync(order.Id, string.IsNullOrWhiteSpace(token) ? null : token, reason);
                }

                if (!result.Ok)
                {
                    MessageBox.Show(result.Message ?? "Gagal menghapus order.", "Bravatix");
                    return;
                }

                MessageBox.Show(result.Message ?? "Order dihapus.", "Bravatix");
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        }
    }
}
