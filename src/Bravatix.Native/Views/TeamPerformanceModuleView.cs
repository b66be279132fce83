/*
 * Builds an admin report screen that asks App.Api.GetTeamPerformanceAsync for one date range and
 * an optional division. The result fills six total cards, a per-division table and one table each
 * for sales, design, production, warehouse and shipping. A load starts on Loaded, on Tampilkan and
 * on RefreshFromHeader. A version counter lets only the newest response fill the screen. Each
 * response also rebuilds the division list while keeping the current choice. Ekspor asks for a
 * file and format and passes the same filters to the export download.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Bravatix.Native.Models;
using static Bravatix.Native.Views.ReportUi;

namespace Bravatix.Native.Views;

/// <summary>Team Performance (admin): total, per divisi, dan per orang dalam satu rentang tanggal, plus ekspor.</summary>
public sealed class TeamPerformanceModuleView : UserControl, IRefreshableModule
{
    /// <summary>
    /// Indonesian number formatting for the total cards, so 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");

    private readonly DatePicker _from = new() { Width = 130, Margin = new Thickness(0, 0, 8, 0) };
    private readonly DatePicker _to = new() { Width = 130, Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Division filter. Its first entry, tagged with an empty string, stands for all divisions and
    /// is kept across reloads.
    /// </summary>
    private readonly ComboBox _division = new() { Width = 180, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds the six cards built by FillTotals, one per column.
    /// </summary>
    private readonly UniformGrid _totals = new() { Columns = 6, Margin = new Thickness(0, 12, 0, 0) };
    private readonly DataGrid _byDivision;
    private readonly DataGrid _sales;
    private readonly DataGrid _design;
    private readonly DataGrid _production;
    private readonly DataGrid _warehouse;
    private readonly DataGrid _shipping;
    /// <summary>
    /// Incremented at the start of every LoadAsync. A response is applied only if no later load
    /// started while it was being awaited.
    /// </summary>
    private int _loadVersion;

    public TeamPerformanceModuleView()
    {
        FontFamily = UiTheme.Font;
        Background = UiTheme.PageBg;

        var today = DateTime.Today;
        // The default range runs from the first of the current month through today; on the 17th it
        // covers days 1 to 17.
        _from.SelectedDate = new DateTime(today.Year, today.Month, 1);
        _to.SelectedDate = today;
        _division.Items.Add(new ComboBoxItem { Content = "Semua divisi", Tag = string.Empty });
        _division.SelectedIndex = 0;

        var show = new Button { Content = "Tampilkan", Margin = new Thickness(0, 0, 8, 0) };
        UiTheme.ApplyPrimary(show);
        show.Click += async (_, _) => await LoadAsync();
        var export = new Button { Content = "Ekspor…" };
        UiTheme.ApplySecondary(export);
        export.Click += async (_, _) => await ExportAsync(export);

        var filters = new WrapPanel { Orientation = Orientation.Horizontal };
        filters.Children.Add(Labeled("Dari", _from));
        filters.Children.Add(Labeled("Sampai", _to));
        filters.Children.Add(Labeled("Divisi", _division));
        filters.Children.Add(Labeled(string.Empty, show));
        filters.Children.Add(Labeled(string.Empty, export));

        // Each tuple is the column header, the bound property name and a format (null for plain
        // text). nameof keeps the bindings tied to the model's property names.
        _byDivision = Table(
            ("Divisi", nameof(TeamPerformanceDivisionRow.Division), null),
            ("Orang", nameof(TeamPerformanceDivisionRow.People), "N0"),
            ("Omzet", nameof(TeamPerformanceDivisionRow.SalesOmzet), "Rp {0:N0}"),
            ("Order", nameof(TeamPerformanceDivisionRow.SalesOrders), "N0"),
            ("Desain selesai", nameof(TeamPerformanceDivisionRow.DesignDone), "N0"),
            ("Job produksi", nameof(TeamPerformanceDivisionRow.ProductionJobs), "N0"),
            ("Baris gudang", nameof(TeamPerformanceDivisionRow.WarehouseLines), "N0"),
            ("Pengiriman", nameof(TeamPerformanceDivisionRow.ShippingOrders), "N0"));
        _sales = Table(
            ("Nama", nameof(TeamPerformanceSalesRow.Name), null),
            ("Order", nameof(TeamPerformanceSalesRow.Orders), "N0"),
            ("Omzet", nameof(TeamPerformanceSalesRow.Omzet), "Rp {0:N0}"),
            ("Qty item", nameof(TeamPerformanceSalesRow.ItemsQty), "N0"),
            ("Diskon", nameof(TeamPerformanceSalesRow.Discounts), "Rp {0:N0}"),
            ("Rata-rata nota", nameof(TeamPerformanceSalesRow.AvgTicket), "Rp {0:N0}"));
        _design = Table(
            ("Nama", nameof(TeamPerformanceDesignRow.Name), null),
            ("Layout selesai", nameof(TeamPerformanceDesignRow.LayoutDone), "N0"),
            ("Sedang dikerjakan", nameof(TeamPerformanceDesignRow.InProgress), "N0"));
        _production = Table(
            ("Nama", nameof(TeamPerformanceProductionRow.Name), null),
            ("Modul", nameof(TeamPerformanceProductionRow.Module), null),
            ("Job selesai", nameof(TeamPerformanceProductionRow.JobsDone), "N0"),
            ("Qty selesai", nameof(TeamPerformanceProductionRow.QtyDone), "N0"));
        _warehouse = Table(
            ("Nama", nameof(TeamPerformanceWarehouseRow.Name), null),
            ("Baris pick", nameof(TeamPerformanceWarehouseRow.PickLines), "N0"),
            ("Pick selesai", nameof(TeamPerformanceWarehouseRow.PicksDone), "N0"));
        _shipping = Table(
            ("Nama", nameof(TeamPerformanceShippingRow.Name), null),
            ("Terkirim", nameof(TeamPerformanceShippingRow.Shipped), "N0"));

        var header = new StackPanel();
        header.Children.Add(Title("Team Performance"));
        header.Children.Add(filters);
        header.Children.Add(_status);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(UiTheme.Card(header));
        body.Children.Add(_totals);
        body.Children.Add(Section("Per divisi", _byDivision));
        body.Children.Add(Section("Sales", _sales));
        body.Children.Add(Section("Desain", _design));
        body.Children.Add(Section("Produksi", _production));
        body.Children.Add(Section("Gudang", _warehouse));
        body.Children.Add(Section("Pengiriman", _shipping));

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Loaded can fire again when the view is re-added to the visual tree, and each time it
        // starts another load.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// The task is discarded. LoadAsync catches its own errors and shows them in the status line.
    /// </summary>
    public void RefreshFromHeader() => _ = LoadAsync();

    /// <summary>
    /// Null when no date is picked. The same value feeds both loading and export.
    /// </summary>
    private DateOnly? FromDate => _from.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;

    private DateOnly? ToDate => _to.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;

    /// <summary>
    /// The all-divisions entry's empty tag maps to null, so only a real division key is sent as a
    /// filter.
    /// </summary>
    private string? SelectedDivision =>
        (_division.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } key ? key : null;

    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        ShowStatus("Memuat data…", false);
        try
        {
            var data = await App.Api.GetTeamPerformanceAsync(FromDate, ToDate, SelectedDivision);
            // A newer load started while this one was awaiting. That load's result wins, so this
            // one is dropped without touching the screen.
            if (version != _loadVersion) return;
            // FillDivisions reads SelectedDivision before it rebuilds the list, which is how the
            // user's choice survives the refresh.
            FillDivisions(data.Divisions);
            FillTotals(data.Totals);
            _byDivision.ItemsSource = data.ByDivision;
            _sales.ItemsSource = data.Sales;
            _design.ItemsSource = data.Design;
            _production.ItemsSource = data.Production;
            _warehouse.ItemsSource = data.Warehouse;
            _shipping.ItemsSource = data.Shipping;

            // The server's label is preferred. Otherwise the raw From and To values are joined
            // with "s/d".
            var period = string.IsNullOrWhiteSpace(data.Label) ? $"{data.From} s/d {data.To}" : data.Label;
            ShowStatus("Periode: " + period, false);
        }
        catch (Exception ex)
        {
            // Errors from superseded loads are ignored, so they cannot overwrite the status of a
            // newer load.
            if (version == _loadVersion)
                ShowStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Rebuilds every entry after the fixed first one and reselects the option whose key equals the
    /// previous selection. If the previous key no longer appears in the options, the all-divisions
    /// entry is selected.
    /// </summary>
    private void FillDivisions(List<TeamPerformanceDivisionOption> options)
    {
        var selected = SelectedDivision ?? string.Empty;
        // Removing at index 1 keeps the all-divisions entry at index 0. If the selected item is
        // removed, SelectedIndex drops to -1, and the check below then restores it to 0.
        while (_division.Items.Count > 1)
            _division.Items.RemoveAt(1);
        foreach (var option in options)
        {
            var item = new ComboBoxItem { Content = option.Label, Tag = option.Key };
            _division.Items.Add(item);
            // Exact, case-sensitive comparison against the key saved before the rebuild.
            if (option.Key == selected)
                _division.SelectedItem = item;
        }

        if (_division.SelectedIndex < 0)
            _division.SelectedIndex = 0;
    }

    /// <summary>
    /// Recreates all six cards on every load, in the same order as the six grid columns.
    /// </summary>
    private void FillTotals(TeamPerformanceTotals totals)
    {
        _totals.Children.Clear();
        _totals.Children.Add(TotalCard("Omzet", "Rp " + totals.SalesOmzet.ToString("N0", IdCulture)));
        _totals.Children.Add(TotalCard("Order", totals.SalesOrders.ToString("N0", IdCulture)));
        _totals.Children.Add(TotalCard("Desain selesai", totals.DesignDone.ToString("N0", IdCulture)));
        _totals.Children.Add(TotalCard("Job produksi", totals.ProductionJobs.ToString("N0", IdCulture)));
        _totals.Children.Add(TotalCard("Baris gudang", totals.WarehouseLines.ToString("N0", IdCulture)));
        _totals.Children.Add(TotalCard("Pengiriman", totals.ShippingOrders.ToString("N0", IdCulture)));
    }

    private async Task ExportAsync(Button button)
    {
        // The default file name carries the range in yyyy-MM-dd form; an unpicked date leaves that
        // part empty.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf|CSV (*.csv)|*.csv",
            FileName = $"team-performance-{FromDate:yyyy-MM-dd}-{ToDate:yyyy-MM-dd}.pdf",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // FilterIndex is 1-based, so 2 is the CSV entry and every other index exports PDF.
        var format = dialog.FilterIndex == 2 ? "csv" : "pdf";
        button.IsEnabled = false;
        ShowStatus("Mengekspor…", false);
        try
        {
            // The filters are read when export runs. They can differ from what the tables show if
            // the user changed them without pressing Tampilkan.
            await App.Api.DownloadTeamPerformanceExportAsync(dialog.FileName, FromDate, ToDate, SelectedDivision, format: format);
            ShowStatus("Ekspor tersimpan: " + dialog.FileName, false);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, true);
        }
        finally
        {
            // Runs in finally, so the button is enabled again after both success and failure.
            button.IsEnabled = true;
        }
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? UiTheme.Danger : UiTheme.TextMuted;
    }

    /// <summary>
    /// A small muted label over a large bold value inside a card; the right margin spaces the cards
    /// in the grid.
    /// </summary>
    private static Border TotalCard(string label, string value)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = UiTheme.TextMuted });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = UiTheme.TextTitle, Margin = new Thickness(0, 4, 0, 0) });
        var card = UiTheme.Card(panel);
        card.Margin = new Thickness(0, 0, 8, 0);
        return card;
    }

    /// <summary>
    /// A caption stacked above an input. An empty caption still adds a TextBlock, so buttons line
    /// up with the inputs that have captions.
    /// </summary>
    private static StackPanel Labeled(string label, FrameworkElement input)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 4), VerticalAlignment = VerticalAlignment.Bottom };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = UiTheme.TextMuted });
        panel.Children.Add(input);
        return panel;
    }
}
