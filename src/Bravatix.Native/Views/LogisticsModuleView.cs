/*
 * Builds a screen for one of three logistics areas, chosen by the string passed to the
 * constructor: a warehouse picking queue, a shipping queue, or an admin area with purchase-order,
 * stock-count and stock-tool tabs. Every server call goes through App.Api. LoadAsync fills the
 * left list. Selecting an item runs ShowDetailAsync, which sends the item to one of the Show…
 * methods; each of these clears and rebuilds the shared _detail pane from a fresh server response.
 * Most action buttons call the server, then reload either the list or the current detail so the
 * screen shows the new server state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Gudang picking, pengiriman, atau logistik admin (stok, PO, opname).</summary>
public class LogisticsModuleView : UserControl
{
    /// <summary>
    /// Any value other than "shipping" or "admin" gives the warehouse picking screen, both in the
    /// title and in every branch that tests it.
    /// </summary>
    private readonly string _area; // warehouse | shipping | admin
    /// <summary>
    /// Tab selector for the admin area only. Its selected string ("PO", "Opname" or "Stok") decides
    /// what LoadAsync puts in the list.
    /// </summary>
    private readonly ComboBox _adminTab = new()
    {
        Width = 140,
        Height = 32,
        Margin = new Thickness(0, 0, 8, 0),
    };
    private readonly ListView _list = new();
    private readonly StackPanel _detail = new() { Margin = new Thickness(16, 0, 0, 0) };
    private readonly TextBlock _status = new();
    /// <summary>
    /// Last warehouse and shipping work responses fetched. Each refresh replaces them; the Show…
    /// methods read them right after assigning them.
    /// </summary>
    private WarehouseWorkResponse? _warehouse;
    private ShippingWorkResponse? _shipping;
    /// <summary>
    /// The pick line that scan, damage and wrong-item actions apply to. ShowDetailAsync sets it to
    /// null, but a warehouse detail refresh keeps it, so the same line stays the target across
    /// reloads.
    /// </summary>
    private WarehousePickLineItem? _selectedLine;

    /// <summary>
    /// Builds the whole layout once: a toolbar on top and, below it, a grid with a 280-wide list
    /// and a detail pane that takes the rest. The first data load waits for the Loaded event.
    /// </summary>
    public LogisticsModuleView(string area)
    {
        _area = area;
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var title = area switch
        {
            "shipping" => "Pengiriman",
            "admin" => "Logistik, Admin",
            _ => "Gudang, Picking",
        };
        toolbar.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            FontFamily = UiTheme.Font,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 0, 16, 0),
        });
        // The admin-only controls are created here. Their handlers can call LoadAsync and
        // ShowOpnameAsync because those methods only read fields already set at this point.
        if (area == "admin")
        {
            _adminTab.ItemsSource = new[] { "PO", "Opname", "Stok" };
            _adminTab.SelectedIndex = 0;
            _adminTab.SelectionChanged += async (_, _) =>
            {
                // The IsLoaded check skips the reload caused by setting SelectedIndex = 0 above;
                // at that point the control is not shown yet, and Loaded does the first load.
                if (IsLoaded) await LoadAsync();
            };
            toolbar.Children.Add(_adminTab);
            var btnRestock = new Button { Content = "PO dari stok rendah", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) };
            btnRestock.Click += async (_, _) =>
            {
                try
                {
                    await App.Api.RemindOwnerRestockAsync();
                    MessageBox.Show("Notifikasi restock dikirim ke Owner.", "Bravatix");
                    // Going back to the PO tab fires the tab handler only if another tab was
                    // selected. The explicit LoadAsync makes sure the PO list is refreshed even
                    // when "PO" was already selected.
                    _adminTab.SelectedIndex = 0;
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            toolbar.Children.Add(btnRestock);
            var btnOpname = new Button { Content = "Buka opname", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) };
            btnOpname.Click += async (_, _) =>
            {
                try
                {
                    // A new stock-count session is opened with a null argument. After the tab
                    // switches to "Opname" and the list is reloaded, the new session's detail is
                    // shown. The order matters: LoadAsync clears the detail pane, so
                    // ShowOpnameAsync has to run after it.
                    var session = await App.Api.OpenOpnameSessionAsync(null);
                    MessageBox.Show($"Opname {session.Code} dibuka.", "Bravatix");
                    _adminTab.SelectedIndex = 1;
                    await LoadAsync();
                    await ShowOpnameAsync(session.Id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            toolbar.Children.Add(btnOpname);
        }

        toolbar.Children.Add(_status);

        // The list holds different item types per area: admin rows are bound by DisplayTitle,
        // while warehouse and shipping sales are bound by InvoiceNumber.
        if (area == "admin")
            _list.DisplayMemberPath = "DisplayTitle";
        else
            _list.DisplayMemberPath = "InvoiceNumber";
        // Any selection change rebuilds the detail pane, including the change caused when
        // LoadAsync replaces ItemsSource and the old selection is lost.
        _list.SelectionChanged += async (_, _) => await ShowDetailAsync();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_list, 0);
        Grid.SetColumn(_detail, 1);
        grid.Children.Add(_list);
        grid.Children.Add(_detail);
        var dock = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        dock.Children.Add(grid);
        Content = dock;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Fills the list for the current area or tab and shows a count in the status text. Errors are
    /// not thrown to the caller; the exception message goes into the status text instead.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            if (_area == "admin")
            {
                // The PO branch is the fallback for any tab value other than "Opname" and "Stok",
                // including a null selection.
                var tab = _adminTab.SelectedItem as string;
                if (tab == "Opname")
                {
                    var opname = await App.Api.GetOpnameSessionsAsync();
                    _list.ItemsSource = opname.Items;
                    _status.Text = $"{opname.Items.Count} sesi";
                }
                else if (tab == "Stok")
                {
                    // Clearing the list first lets any selection-change rebuild run before the
                    // stock tools are drawn. The early return skips the detail clear below, which
                    // would otherwise wipe the tools just built.
                    _list.ItemsSource = null;
                    _status.Text = "Penyesuaian / penerimaan";
                    await ShowStockToolsAsync();
                    return;
                }
                else
                {
                    var po = await App.Api.GetPurchaseOrdersAsync(null);
                    _list.ItemsSource = po.Items;
                    _status.Text = $"{po.Items.Count} PO";
                }
            }
            else
            {
                // Both queue calls return a list used as-is. Count only feeds the status text,
                // e.g. 5 items gives "5 order".
                var items = _area == "shipping"
                    ? await App.Api.GetShippingQueueAsync()
                    : await App.Api.GetWarehouseQueueAsync();
                _list.ItemsSource = items;
                _status.Text = $"{items.Count} order";
            }

            // After a reload nothing is selected any more, so a detail pane left from an earlier
            // item is cleared.
            _detail.Children.Clear();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Sends the selected list item to the matching detail view by its runtime type. Any failure
    /// during loading is shown as red text in the detail pane instead of a message box.
    /// </summary>
    private async Task ShowDetailAsync()
    {
        _detail.Children.Clear();
        // Clearing the target line means a newly opened sale never scans against a line from a
        // different sale.
        _selectedLine = null;
        try
        {
            if (_area == "admin")
            {
                if (_list.SelectedItem is PurchaseOrderItemDto po)
                    await ShowPurchaseOrderAsync(po.Id);
                else if (_list.SelectedItem is OpnameSessionDto ops)
                    await ShowOpnameAsync(ops.Id);
                // Admin items that match neither type, and a null selection, leave the pane empty.
                return;
            }

            if (_list.SelectedItem is not LogisticsSaleItem sale) return;
            if (_area == "shipping")
                await ShowShippingAsync(sale.SaleId);
            else
                await ShowWarehouseAsync(sale.SaleId);
        }
        catch (Exception ex)
        {
            _detail.Children.Add(new TextBlock { Text = ex.Message, Foreground = UiTheme.Danger });
        }
    }

    /// <summary>
    /// Shows one purchase order with Submit and Approve actions and a receive row for each line
    /// that still has quantity left. Each action calls the server and then reruns this method, so
    /// the pane always reflects the reloaded order.
    /// </summary>
    private async Task ShowPurchaseOrderAsync(int poId)
    {
        _detail.Children.Clear();
        var po = await App.Api.GetPurchaseOrderAsync(poId);
        _detail.Children.Add(new TextBlock
        {
            Text = po.PoNumber ?? $"PO #{po.Id}",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
        });
        _detail.Children.Add(new TextBlock { Text = $"Status: {po.Status}, Supplier: {po.SupplierName ?? "—"}", Margin = new Thickness(0, 4, 0, 0) });
        _detail.Children.Add(new TextBlock { Text = $"Pemohon: {po.Requester ?? "—"}", Margin = new Thickness(0, 4, 0, 8) });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var btnSubmit = new Button { Content = "Submit", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) };
        btnSubmit.Click += async (_, _) =>
        {
            // Both buttons capture the fetched po. After either call succeeds the whole pane is
            // rebuilt, so status changes appear without reselecting in the list.
            try { await App.Api.SubmitPurchaseOrderAsync(po.Id); await ShowPurchaseOrderAsync(po.Id); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Bravatix"); }
        };
        actions.Children.Add(btnSubmit);
        var btnApprove = new Button { Content = "Approve", Padding = new Thickness(10, 6, 10, 6) };
        btnApprove.Click += async (_, _) =>
        {
            try { await App.Api.ApprovePurchaseOrderAsync(po.Id, null); await ShowPurchaseOrderAsync(po.Id); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Bravatix"); }
        };
        actions.Children.Add(btnApprove);
        _detail.Children.Add(actions);

        foreach (var line in po.Items)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock
            {
                Text = $"{line.Label}, ordered {line.QtyOrdered:N0}, received {line.QtyReceived:N0}, sisa {line.QtyRemaining:N0}",
                TextWrapping = TextWrapping.Wrap,
            });
            // Lines with nothing left get only the text row. For example, ordered 10 and received
            // 10 gives remaining 0, so no receive box is shown.
            if (line.QtyRemaining > 0)
            {
                var recv = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                // The box is prefilled with the remaining quantity, up to three decimals: 4 shows
                // as "4" and 2.5 as "2.5". It uses the current culture, the same one TryParse uses
                // below, so an unchanged prefill parses back.
                var qtyBox = new TextBox { Text = line.QtyRemaining.ToString("0.###"), Width = 80, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 4, 6, 4) };
                recv.Children.Add(qtyBox);
                var btn = new Button { Content = "Terima", Padding = new Thickness(10, 4, 10, 4) };
                // The line id is copied into a local so each button's handler keeps its own line's
                // id.
                var itemId = line.Id;
                btn.Click += async (_, _) =>
                {
                    // Received quantity must parse and be greater than zero; zero and negative
                    // values are rejected before any server call.
                    if (!decimal.TryParse(qtyBox.Text.Trim(), out var qty) || qty <= 0)
                    {
                        MessageBox.Show("Isi qty terima.", "Bravatix");
                        return;
                    }
                    try
                    {
                        await App.Api.ReceivePurchaseOrderItemAsync(itemId, qty);
                        await ShowPurchaseOrderAsync(poId);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                recv.Children.Add(btn);
                row.Children.Add(recv);
            }

            _detail.Children.Add(row);
        }
    }

    /// <summary>
    /// Shows a stock-count session with one editable counted quantity per line, plus a close button
    /// while the session still counts as open. Saving a count reloads this same session.
    /// </summary>
    private async Task ShowOpnameAsync(int sessionId)
    {
        _detail.Children.Clear();
        var session = await App.Api.GetOpnameSessionAsync(sessionId);
        _detail.Children.Add(new TextBlock
        {
            Text = session.Code ?? $"Opname #{session.Id}",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
        });
        _detail.Children.Add(new TextBlock { Text = $"Status: {session.Status}, {session.Opener}", Margin = new Thickness(0, 4, 0, 8) });

        // The close button shows when the status is "open" or "counting" (any letter case), or
        // when ClosedAt is null and the status is non-null and does not contain "close". For
        // example, "draft" with no close time shows the button; "closed" hides it; a null status
        // with no close time also hides it.
        if (string.Equals(session.Status, "open", StringComparison.OrdinalIgnoreCase)
            || string.Equals(session.Status, "counting", StringComparison.OrdinalIgnoreCase)
            || (session.ClosedAt == null && session.Status != null && !session.Status.Contains("close", StringComparison.OrdinalIgnoreCase)))
        {
            var btnClose = new Button
            {
                Content = "Tutup & apply selisih",
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(12, 8, 12, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            btnClose.Click += async (_, _) =>
            {
                var confirm = MessageBox.Show("Tutup sesi opname?", "Bravatix", MessageBoxButton.YesNo);
                if (confirm != MessageBoxResult.Yes) return;
                try
                {
                    await App.Api.CloseOpnameSessionAsync(session.Id);
                    MessageBox.Show("Opname ditutup.", "Bravatix");
                    // After closing, the list is reloaded, which also clears this pane, so the
                    // closed session's detail is not left on screen.
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(btnClose);
        }

        foreach (var line in session.Items)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock
            {
                Text = $"{line.Label}, sistem {line.SystemQty:N0}{(line.CountedQty is { } counted ? $", hitung {counted:N0}" : "")}",
                TextWrapping = TextWrapping.Wrap,
            });
            var update = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // The box starts from the existing count or, with no count yet, from the system
            // quantity.
            var qtyBox = new TextBox { Text = (line.CountedQty ?? line.SystemQty).ToString("0.###"), Width = 80, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 4, 6, 4) };
            update.Children.Add(qtyBox);
            var btn = new Button { Content = "Simpan hitung", Padding = new Thickness(10, 4, 10, 4) };
            var itemId = line.Id;
            btn.Click += async (_, _) =>
            {
                // Unlike receiving, a count of zero is accepted; only unparsable or negative input
                // is rejected.
                if (!decimal.TryParse(qtyBox.Text.Trim(), out var qty) || qty < 0)
                {
                    MessageBox.Show("Isi qty hitung.", "Bravatix");
                    return;
                }
                try
                {
                    await App.Api.UpdateOpnameItemAsync(itemId, qty);
                    await ShowOpnameAsync(sessionId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            update.Children.Add(btn);
            row.Children.Add(update);
            _detail.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds the "Stok" tab in the detail pane. It has two independent forms: an absolute stock
    /// adjustment for an item found by search, and a goods receipt against an invoice line that
    /// still has quantity left. Both pickers are filled at the end once the controls exist. A
    /// successful receipt rebuilds the whole tab.
    /// </summary>
    private async Task ShowStockToolsAsync()
    {
        _detail.Children.Clear();
        _detail.Children.Add(new TextBlock { Text = "Stok, Adjust / Receive", FontSize = 18, FontWeight = FontWeights.Bold });
        var search = new TextBox { Width = 260, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 12, 8, 0) };
        var btnSearch = new Button { Content = "Cari item", Padding = new Thickness(10, 6, 10, 6) };
        var picker = new ComboBox { Width = 400, Margin = new Thickness(0, 8, 0, 0), DisplayMemberPath = "DisplayTitle" };
        btnSearch.Click += async (_, _) =>
        {
            try
            {
                // The trimmed search text is sent as typed; the picker is replaced with whatever
                // list comes back.
                picker.ItemsSource = await App.Api.SearchStockItemsAsync(search.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        var row0 = new StackPanel { Orientation = Orientation.Horizontal };
        row0.Children.Add(search);
        row0.Children.Add(btnSearch);
        _detail.Children.Add(row0);
        _detail.Children.Add(picker);

        _detail.Children.Add(new TextBlock { Text = "Penyesuaian (stok fisik absolut)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
        var phys = new TextBox { Width = 120, Padding = new Thickness(8, 6, 8, 6) };
        var reason = new TextBox { Width = 360, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0) };
        _detail.Children.Add(new TextBlock { Text = "Qty fisik" });
        _detail.Children.Add(phys);
        _detail.Children.Add(new TextBlock { Text = "Alasan (≥10 karakter)", Margin = new Thickness(0, 4, 0, 0) });
        _detail.Children.Add(reason);
        var btnAdjust = new Button
        {
            Content = "Simpan penyesuaian",
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        btnAdjust.Click += async (_, _) =>
        {
            if (picker.SelectedItem is not StockItemDto stock)
            {
                MessageBox.Show("Pilih item dulu.", "Bravatix");
                return;
            }

            // The entered quantity is the new physical stock level, not a difference. It must be
            // zero or more, and the trimmed reason must be at least 10 characters, e.g. "rusak"
            // (5) is rejected.
            if (!decimal.TryParse(phys.Text.Trim(), out var qty) || qty < 0 || reason.Text.Trim().Length < 10)
            {
                MessageBox.Show("Isi qty ≥ 0 dan alasan ≥ 10 karakter.", "Bravatix");
                return;
            }
            try
            {
                await App.Api.AdjustStockAsync(stock.ItemType, stock.ItemId, qty, reason.Text.Trim());
                MessageBox.Show("Penyesuaian tersimpan.", "Bravatix");
                // The search is run again with the same text, so the picker shows updated stock
                // values. This also resets the picker selection.
                picker.ItemsSource = await App.Api.SearchStockItemsAsync(search.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        _detail.Children.Add(btnAdjust);

        _detail.Children.Add(new TextBlock { Text = "Penerimaan barang (faktur)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 4) });
        var fpPicker = new ComboBox { Width = 420, Margin = new Thickness(0, 4, 0, 0), DisplayMemberPath = "DisplayTitle", Padding = new Thickness(8, 6, 8, 6) };
        var linePicker = new ComboBox { Width = 420, Margin = new Thickness(0, 4, 0, 0), DisplayMemberPath = "Label", Padding = new Thickness(8, 6, 8, 6) };
        var invNo = new TextBox { Width = 420, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0) };
        var supplierBox = new TextBox { Width = 420, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0) };
        // Picking an invoice prefills the supplier invoice number and name and lists only its
        // lines with quantity still remaining, selecting the first one. Anything that is not an
        // invoice, including a null selection, empties the line picker.
        fpPicker.SelectionChanged += (_, _) =>
        {
            if (fpPicker.SelectedItem is not PurchaseOrderDetailDto po)
            {
                linePicker.ItemsSource = null;
                return;
            }

            invNo.Text = po.SupplierInvoiceNo ?? "";
            supplierBox.Text = po.SupplierName ?? "";
            // Filtering by QtyRemaining > 0 keeps fully received lines off the line picker. For
            // example, lines remaining 3, 0 and 5 give a two-item picker.
            var open = po.Items.Where(l => l.QtyRemaining > 0).ToList();
            linePicker.ItemsSource = open;
            if (open.Count > 0) linePicker.SelectedIndex = 0;
        };
        _detail.Children.Add(new TextBlock { Text = "Faktur" });
        _detail.Children.Add(fpPicker);
        _detail.Children.Add(new TextBlock { Text = "No. invoice supplier", Margin = new Thickness(0, 8, 0, 0) });
        _detail.Children.Add(invNo);
        _detail.Children.Add(new TextBlock { Text = "Nama supplier (opsional)", Margin = new Thickness(0, 8, 0, 0) });
        _detail.Children.Add(supplierBox);
        _detail.Children.Add(new TextBlock { Text = "Baris produk", Margin = new Thickness(0, 8, 0, 0) });
        _detail.Children.Add(linePicker);
        var recvQty = new TextBox { Width = 120, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0) };
        _detail.Children.Add(new TextBlock { Text = "Qty masuk", Margin = new Thickness(0, 4, 0, 0) });
        _detail.Children.Add(recvQty);
        var btnReceive = new Button
        {
            Content = "Catat penerimaan",
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        btnReceive.Click += async (_, _) =>
        {
            if (linePicker.SelectedItem is not PurchaseOrderLineDto line)
            {
                MessageBox.Show("Pilih faktur dan baris produk.", "Bravatix");
                return;
            }
            // An invoice number is needed only when the box is blank and the selected invoice has
            // none stored either. If the box is blank but the invoice has a number, the check
            // passes and null is sent for it below.
            if (string.IsNullOrWhiteSpace(invNo.Text)
                && fpPicker.SelectedItem is PurchaseOrderDetailDto inv
                && string.IsNullOrWhiteSpace(inv.SupplierInvoiceNo))
            {
                MessageBox.Show("Isi no. invoice supplier dari nota di karung.", "Bravatix");
                return;
            }
            if (!decimal.TryParse(recvQty.Text.Trim(), out var qty) || qty <= 0)
            {
                MessageBox.Show("Isi qty > 0.", "Bravatix");
                return;
            }
            try
            {
                // Blank invoice and supplier text are sent as null instead of empty strings. The
                // remaining arguments are a fixed null and the fixed value "restock".
                await App.Api.ReceiveGoodsDirectAsync(
                    line.Id,
                    qty,
                    null,
                    string.IsNullOrWhiteSpace(invNo.Text) ? null : invNo.Text.Trim(),
                    string.IsNullOrWhiteSpace(supplierBox.Text) ? null : supplierBox.Text.Trim(),
                    "restock");
                MessageBox.Show("Penerimaan dicatat. Stok naik.", "Bravatix");
                // Rebuilding the whole tab reloads both pickers, so a line that is now fully
                // received drops out of the list.
                await ShowStockToolsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        _detail.Children.Add(btnReceive);

        // Initial fill: every stock item (null search) and the invoices open for receipt, with the
        // first invoice selected so its lines appear. Any failure here is swallowed, leaving the
        // controls empty but still usable for searching.
        try
        {
            picker.ItemsSource = await App.Api.SearchStockItemsAsync(null);
            var po = await App.Api.GetReceivableInvoicesAsync();
            fpPicker.ItemsSource = po.Items;
            if (po.Items.Count > 0) fpPicker.SelectedIndex = 0;
        }
        catch { /* manual entry */ }
    }

    /// <summary>
    /// Shows one sale's pick work: line list, barcode entry, and reports for damage and wrong
    /// items. The fetch happens before clearing, so on failure the previous pane stays and the
    /// exception goes to the caller. Scan, damage and wrong-item actions rebuild the pane by
    /// calling this method again.
    /// </summary>
    private async Task ShowWarehouseAsync(int saleId)
    {
        var work = await App.Api.GetWarehouseWorkAsync(saleId);
        _detail.Children.Clear();
        _warehouse = work;
        var sale = _warehouse.Sale;
        var pick = _warehouse.Pick;
        _detail.Children.Add(new TextBlock { Text = sale.InvoiceNumber, FontSize = 18, FontWeight = FontWeights.Bold });
        _detail.Children.Add(new TextBlock { Text = sale.Customer ?? "—", Margin = new Thickness(0, 4, 0, 0) });
        _detail.Children.Add(new TextBlock { Text = $"Status pick: {pick.Status}, pending {pick.PendingCount}", Margin = new Thickness(0, 8, 0, 0) });

        var linesList = new ListBox
        {
            Height = 220,
            Margin = new Thickness(0, 12, 0, 8),
            DisplayMemberPath = "Label",
            ItemsSource = pick.Lines,
        };
        // Selecting in this list is the only thing in this view that points _selectedLine at a
        // line in this pane.
        linesList.SelectionChanged += (_, _) => _selectedLine = linesList.SelectedItem as WarehousePickLineItem;
        _detail.Children.Add(linesList);
        // The first line is preselected only when no line is held. On a refresh after a scan or
        // report the earlier target is kept and the new list shows no selection.
        if (_selectedLine is null && pick.Lines.Count > 0)
        {
            linesList.SelectedIndex = 0;
            _selectedLine = pick.Lines[0];
        }

        _detail.Children.Add(new TextBlock { Text = "Scan barcode", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) });
        var barcode = new TextBox { Padding = new Thickness(8, 6, 8, 6) };
        _detail.Children.Add(barcode);
        // Pressing Enter, as a scanner usually sends after the code, and clicking the button both
        // run the same scan and then clear the box for the next code.
        barcode.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            await ScanAsync(barcode.Text);
            barcode.Clear();
        };
        var btnScan = new Button { Content = "Konfirmasi scan", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
        btnScan.Click += async (_, _) =>
        {
            await ScanAsync(barcode.Text);
            barcode.Clear();
        };
        _detail.Children.Add(btnScan);

        var btnDamage = new Button { Content = "Lapor kerusakan", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
        btnDamage.Click += async (_, _) =>
        {
            if (_selectedLine is null)
            {
                MessageBox.Show("Pilih baris dulu.", "Bravatix");
                return;
            }
            var notes = new TextBox { Width = 320, Height = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8) };
            var dialog = new Window { Title = "Catatan kerusakan", Width = 380, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this) };
            var panel = new DockPanel { Margin = new Thickness(16) };
            var save = new Button
            {
                Content = "Simpan",
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(12, 6, 12, 6),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            save.Click += (_, _) =>
            {
                dialog.DialogResult = true;
                dialog.Close();
            };
            DockPanel.SetDock(save, Dock.Bottom);
            panel.Children.Add(save);
            panel.Children.Add(notes);
            dialog.Content = panel;
            // Closing the window without saving, or saving blank notes, does nothing and no report
            // is sent.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(notes.Text)) return;
            try
            {
                await App.Api.ReportWarehouseDamageAsync(_selectedLine.Id, notes.Text.Trim());
                await ShowWarehouseAsync(saleId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        _detail.Children.Add(btnDamage);

        var btnWrong = new Button { Content = "Lapor salah baju", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
        btnWrong.Click += async (_, _) =>
        {
            if (_selectedLine is null)
            {
                MessageBox.Show("Pilih baris dulu.", "Bravatix");
                return;
            }
            // The maximum shown in the prompt is the picked quantity rounded, never below 1. For
            // example, QtyPicked 0 gives 1, 3 gives 3, and 2.5 gives 2, because Math.Round rounds
            // halves to the even number by default.
            var maxQty = Math.Max(1, (int)Math.Round(_selectedLine.QtyPicked));
            var qtyBox = new TextBox
            {
                Text = "1",
                MinWidth = 120,
                Width = 120,
                MinHeight = 36,
                Height = 36,
                Padding = new Thickness(10, 6, 10, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var notes = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 110,
                Height = 110,
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 12),
            };
            var save = new Button
            {
                Content = "Lapor & buka ulang pick",
                Margin = new Thickness(0),
                Padding = new Thickness(14, 8, 14, 8),
                MinHeight = 36,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = $"Isi jumlah pcs yang salah saja (maks {maxQty}). Gudang cukup scan ulang sejumlah itu.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            });
            panel.Children.Add(new TextBlock { Text = "Jumlah salah", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(qtyBox);
            panel.Children.Add(new TextBlock { Text = "Keterangan (mis. lengan panjang)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(notes);
            panel.Children.Add(save);
            var dialog = new Window
            {
                Title = "Lapor salah baju",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                MinHeight = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                Content = panel,
                ResizeMode = ResizeMode.NoResize,
            };
            save.Click += (_, _) =>
            {
                dialog.DialogResult = true;
                dialog.Close();
            };
            // Blank notes cancel silently, the same as closing the dialog. The quantity is checked
            // only after the dialog closes, so a bad number means reopening it from the button.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(notes.Text)) return;
            // Only a positive number passes; the prompt's maximum is shown for guidance and is not
            // compared here.
            if (!decimal.TryParse(qtyBox.Text.Trim(), out var qty) || qty <= 0)
            {
                MessageBox.Show("Jumlah salah harus angka lebih dari 0.", "Bravatix");
                return;
            }
            try
            {
                await App.Api.ReportWarehouseWrongItemAsync(_selectedLine.Id, notes.Text.Trim(), qty);
                MessageBox.Show($"Laporan ×{qty:N0} dicatat. Gudang cukup scan ulang sejumlah yang dilaporkan.", "Bravatix");
                await ShowWarehouseAsync(saleId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        _detail.Children.Add(btnWrong);
    }

    /// <summary>
    /// Sends one barcode for the held pick line. On success it reloads the sale currently selected
    /// in the list. A missing line or blank code stops it with a message and no server call.
    /// </summary>
    private async Task ScanAsync(string? code)
    {
        if (_selectedLine is null || string.IsNullOrWhiteSpace(code))
        {
            MessageBox.Show("Pilih baris dan isi barcode.", "Bravatix");
            return;
        }

        try
        {
            // The scan response is stored first. If a sale is still selected, the reload below
            // replaces it with a freshly fetched one.
            _warehouse = await App.Api.ScanWarehouseLineAsync(_selectedLine.Id, code.Trim(), null);
            MessageBox.Show("Scan OK.", "Bravatix");
            if (_list.SelectedItem is LogisticsSaleItem sale)
                await ShowWarehouseAsync(sale.SaleId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    /// <summary>
    /// Shows one sale's shipping work: status, a courier-booking section that depends on the
    /// Biteship state, tracking and courier fields prefilled from the server, label check,
    /// dispatch, and a tracking resend. Like the warehouse view it fetches before clearing, so a
    /// failed fetch leaves the old pane.
    /// </summary>
    private async Task ShowShippingAsync(int saleId)
    {
        var work = await App.Api.GetShippingWorkAsync(saleId);
        _detail.Children.Clear();
        _shipping = work;
        var sale = _shipping.Sale;
        var prefill = _shipping.Prefill;
        _detail.Children.Add(new TextBlock { Text = sale.InvoiceNumber, FontSize = 18, FontWeight = FontWeights.Bold });
        _detail.Children.Add(new TextBlock { Text = sale.Customer ?? "—", Margin = new Thickness(0, 4, 0, 0) });
        _detail.Children.Add(new TextBlock { Text = $"Status: {sale.ShippingStatus}, gudang siap: {(_shipping.WarehouseReady ? "ya" : "belum")}", Margin = new Thickness(0, 8, 0, 0) });

        var biteship = _shipping.Biteship;
        // Exactly one of three forms appears: a refresh button when already booked, a booking
        // button when booking is allowed, or the server's reason text when neither applies. With
        // no reason, none of them appears.
        if (biteship.Booked)
        {
            _detail.Children.Add(new TextBlock
            {
                Text = $"Biteship: {biteship.StatusLabel ?? biteship.Status ?? "dipesan"}"
                      + (string.IsNullOrWhiteSpace(biteship.TrackingNumber) ? "" : $", resi {biteship.TrackingNumber}"),
                Margin = new Thickness(0, 8, 0, 0),
                FontWeight = FontWeights.SemiBold,
            });
            var btnBiteshipRefresh = new Button { Content = "Perbarui status Biteship", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
            btnBiteshipRefresh.Click += async (_, _) =>
            {
                try
                {
                    var work2 = await App.Api.RefreshBiteshipAsync(saleId);
                    _shipping = work2;
                    MessageBox.Show(_shipping.Biteship.StatusLabel ?? "Status Biteship diperbarui.", "Bravatix");
                    // The refresh result is stored for the message box, but the pane is then
                    // rebuilt from a new fetch. Clearing first empties the pane while that fetch
                    // runs.
                    _detail.Children.Clear();
                    await ShowShippingAsync(saleId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(btnBiteshipRefresh);
        }
        else if (biteship.CanBook)
        {
            var btnBiteship = new Button { Content = "Pesan kurir Biteship", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
            btnBiteship.Click += async (_, _) =>
            {
                try
                {
                    var work2 = await App.Api.BookBiteshipAsync(saleId);
                    _shipping = work2;
                    var created = _shipping.Biteship;
                    MessageBox.Show(string.IsNullOrWhiteSpace(created.TrackingNumber)
                        ? "Kurir Biteship dipesan. Resi menyusul."
                        : $"Kurir dipesan. Resi: {created.TrackingNumber}", "Bravatix");
                    _detail.Children.Clear();
                    await ShowShippingAsync(saleId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(btnBiteship);
        }
        else if (!string.IsNullOrWhiteSpace(biteship.Reason))
        {
            _detail.Children.Add(new TextBlock { Text = biteship.Reason!, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        _detail.Children.Add(new TextBlock { Text = "No. resi", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
        // The server's prefill values start these boxes. Whatever the user leaves in them,
        // trimmed, is what dispatch sends.
        var tracking = new TextBox { Text = prefill.Tracking, Padding = new Thickness(8, 6, 8, 6) };
        _detail.Children.Add(tracking);

        _detail.Children.Add(new TextBlock { Text = "Kurir / ekspedisi", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        var courier = new TextBox { Text = prefill.Courier, Padding = new Thickness(8, 6, 8, 6) };
        _detail.Children.Add(courier);

        // The checkbox starts from the sale's stored LabelVerified flag. Only a checked state
        // counts as true when dispatching; unchecked or indeterminate sends false.
        var labelVerify = new CheckBox { Content = "Label/resi sudah diverifikasi (marketplace)", IsChecked = sale.LabelVerified, Margin = new Thickness(0, 12, 0, 0) };
        _detail.Children.Add(labelVerify);

        var btnDispatch = new Button
        {
            Content = "Dispatch / serah kurir",
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
        };
        btnDispatch.Click += async (_, _) =>
        {
            try
            {
                // The last argument is always false from this screen. A successful dispatch
                // reloads the shipping queue, which also clears this pane.
                await App.Api.DispatchShippingAsync(
                    saleId,
                    tracking.Text.Trim(),
                    courier.Text.Trim(),
                    labelVerify.IsChecked == true,
                    false);
                MessageBox.Show("Order dikirim.", "Bravatix");
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        _detail.Children.Add(btnDispatch);

        // The resend button appears only when the sale already has a stored tracking number. A
        // number only typed into the box above does not make it appear.
        if (!string.IsNullOrWhiteSpace(sale.TrackingNumber))
        {
            var btnResend = new Button { Content = "Kirim ulang WA tracking", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
            btnResend.Click += async (_, _) =>
            {
                try
                {
                    await App.Api.ResendShippingWhatsAppAsync(saleId);
                    MessageBox.Show("WA dikirim ulang.", "Bravatix");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(btnResend);
        }
    }
}
