/*
 * Shows an admin view of goods leaving the warehouse on one date: a table of invoices and a table
 * of individual pick lines, both filled from App.Api.GetWarehouseOutboundDailyAsync. A load runs
 * when the view loads, when the date changes, on Muat ulang and on RefreshFromHeader. A version
 * counter keeps only the newest result. The status line shows the invoice count and total
 * quantity, a no-data message for an empty day, or the error text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using static Bravatix.Native.Views.ReportUi;

namespace Bravatix.Native.Views;

/// <summary>Barang keluar harian (admin): nota dan baris pengambilan gudang pada satu tanggal.</summary>
public sealed class WarehouseOutboundDailyModuleView : UserControl, IRefreshableModule
{
    /// <summary>
    /// Indonesian grouping for the total quantity in the status line.
    /// </summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");

    private readonly DatePicker _date = new() { Width = 140, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid _invoices;
    private readonly DataGrid _events;
    /// <summary>
    /// Incremented per load so that results from older, slower loads are dropped.
    /// </summary>
    private int _loadVersion;

    public WarehouseOutboundDailyModuleView()
    {
        FontFamily = UiTheme.Font;
        Background = UiTheme.PageBg;

        // The date is set before the change handler is attached, so this does not start a load;
        // the first load comes from Loaded.
        _date.SelectedDate = DateTime.Today;
        // Every date change starts a new load, and _loadVersion sorts out quick successive
        // changes.
        _date.SelectedDateChanged += async (_, _) => await LoadAsync();

        var reload = new Button { Content = "Muat ulang" };
        UiTheme.ApplySecondary(reload);
        reload.Click += async (_, _) => await LoadAsync();

        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        filters.Children.Add(new TextBlock { Text = "Tanggal", Foreground = UiTheme.TextMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        filters.Children.Add(_date);
        filters.Children.Add(reload);

        // The third tuple value is the column format. PickedAt columns use a day, short-month,
        // year and 24-hour time pattern.
        _invoices = Table(
            ("Nota", nameof(WarehouseOutboundInvoiceRow.Invoice), null),
            ("Pelanggan", nameof(WarehouseOutboundInvoiceRow.Customer), null),
            ("Qty", nameof(WarehouseOutboundInvoiceRow.Qty), "N0"),
            ("Dijual oleh", nameof(WarehouseOutboundInvoiceRow.SoldBy), null),
            ("Diambil oleh", nameof(WarehouseOutboundInvoiceRow.PickedBy), null),
            ("Waktu ambil", nameof(WarehouseOutboundInvoiceRow.PickedAt), "dd MMM yyyy HH:mm"));
        _events = Table(
            ("Nota", nameof(WarehouseOutboundEventRow.Invoice), null),
            ("Pelanggan", nameof(WarehouseOutboundEventRow.Customer), null),
            ("Produk", nameof(WarehouseOutboundEventRow.Product), null),
            ("SKU", nameof(WarehouseOutboundEventRow.Sku), null),
            ("Qty", nameof(WarehouseOutboundEventRow.Qty), "N0"),
            ("Dijual oleh", nameof(WarehouseOutboundEventRow.SoldBy), null),
            ("Diambil oleh", nameof(WarehouseOutboundEventRow.PickedBy), null),
            ("Waktu ambil", nameof(WarehouseOutboundEventRow.PickedAt), "dd MMM yyyy HH:mm"));

        var header = new StackPanel();
        header.Children.Add(Title("Barang keluar harian"));
        header.Children.Add(filters);
        header.Children.Add(_status);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(UiTheme.Card(header));
        body.Children.Add(Section("Nota", _invoices));
        body.Children.Add(Section("Rincian pengambilan", _events));

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Loaded += async (_, _) => await LoadAsync();
    }

    public void RefreshFromHeader() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        ShowStatus("Memuat data…", false);
        try
        {
            // A cleared picker sends null.
            DateOnly? date = _date.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
            var data = await App.Api.GetWarehouseOutboundDailyAsync(date);
            // A later load started meanwhile, so this result is dropped.
            if (version != _loadVersion) return;
            _invoices.ItemsSource = data.Invoices;
            _events.ItemsSource = data.Events;
            // The empty message appears only when both lists are empty. Otherwise, 3 invoices with
            // TotalQty 1250 read "3 nota, total 1.250 pcs". TotalQty is taken from the response,
            // not summed here.
            ShowStatus(
                data.Invoices.Count == 0 && data.Events.Count == 0
                    ? "Tidak ada barang keluar pada tanggal ini."
                    : $"{data.Invoices.Count} nota, total {data.TotalQty.ToString("N0", IdCulture)} pcs",
                false);
        }
        catch (Exception ex)
        {
            // Errors from superseded loads are ignored so that they cannot replace a newer status.
            if (version == _loadVersion)
                ShowStatus(ex.Message, true);
        }
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? UiTheme.Danger : UiTheme.TextMuted;
    }
}
