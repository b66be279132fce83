/*
 * Shows a pop-up that lists the top-ranked sales entries of one kind for a chosen period, with the
 * whole layout built in code. The constructor stores the query arguments and builds a header with
 * a close button, a status line and a scrolling list. It then hooks the Loaded event. LoadAsync
 * fetches the dashboard through App.Api, picks the jasa or produk list according to _kind, binds
 * it to the list and writes the outcome to the status line. Each row is drawn by the template from
 * BuildItemTemplate, which binds RankLabel, QtyLabel and Name on every item.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Pop-up daftar top produk / jasa.
/// </summary>
internal sealed class SalesDashboardTopDetailWindow : Window
{
    /// <summary>
    /// Stays empty until LoadAsync assigns its ItemsSource.
    /// </summary>
    private readonly ItemsControl _list;
    private readonly TextBlock _status;
    /// <summary>
    /// Compared against exactly "jasa". Any other value, including a different casing, selects the
    /// produk list and the blue styling.
    /// </summary>
    private readonly string _kind;
    private readonly string _period;
    /// <summary>
    /// Passed along with _period, without any checks, to the dashboard request.
    /// </summary>
    private readonly string? _from;
    private readonly string? _to;

    public SalesDashboardTopDetailWindow(Window? owner, string kind, string title,
        string period, string? from, string? to)
    {
        _kind = kind;
        _period = period;
        _from = from;
        _to = to;
        Owner = owner;
        Title = title;
        Width = 520;
        Height = 640;
        // Centres on the owner when one is given, and on the screen otherwise.
        WindowStartupLocation = Owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));

        var dock = new DockPanel { Margin = new Thickness(16) };
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var closeBtn = new Button
        {
            Content = "Tutup",
            Height = 30,
            Padding = new Thickness(12, 0, 12, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
        };
        closeBtn.Click += (_, _) => Close();
        // The button is docked right and added before the title, so the title, as the header's
        // last child, fills the width that remains.
        DockPanel.SetDock(closeBtn, Dock.Right);
        headerRow.Children.Add(closeBtn);
        headerRow.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(headerRow, Dock.Top);
        dock.Children.Add(headerRow);

        _status = new TextBlock
        {
            Text = "Memuat…",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(_status, Dock.Top);
        dock.Children.Add(_status);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _list = new ItemsControl();
        _list.ItemTemplate = BuildItemTemplate(kind == "jasa");
        scroll.Content = _list;
        // The scroll viewer is added last without a dock, so the panel's last-child fill gives it
        // all the space below the header and the status line.
        dock.Children.Add(scroll);

        Content = dock;
        // Loading starts only once the window is shown, so the loading text is visible during the
        // request. LoadAsync catches its own exceptions, so none escape this async handler.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Builds the row template with FrameworkElementFactory. When jasa is true the rank badge and
    /// quantity use the green accent, and otherwise they use the blue one.
    /// </summary>
    private static DataTemplate BuildItemTemplate(bool jasa)
    {
        var accent = jasa
            ? Color.FromRgb(4, 120, 87)
            : Color.FromRgb(29, 78, 216);
        var accentBg = jasa
            ? Color.FromRgb(236, 253, 245)
            : Color.FromRgb(239, 246, 255);

        // Despite its name this is a Border, and its bottom-only thickness of 1 draws a separator
        // under every row.
        var grid = new FrameworkElementFactory(typeof(Border));
        grid.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(241, 245, 249)));
        grid.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
        grid.SetValue(Border.PaddingProperty, new Thickness(0, 10, 0, 10));

        var row = new FrameworkElementFactory(typeof(DockPanel));

        var rank = new FrameworkElementFactory(typeof(Border));
        rank.SetValue(DockPanel.DockProperty, Dock.Left);
        rank.SetValue(WidthProperty, 28.0);
        rank.SetValue(HeightProperty, 28.0);
        rank.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        rank.SetValue(Border.BackgroundProperty, new SolidColorBrush(accentBg));
        rank.SetValue(MarginProperty, new Thickness(0, 0, 10, 0));
        var rankText = new FrameworkElementFactory(typeof(TextBlock));
        rankText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("RankLabel"));
        rankText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        rankText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(accent));
        rankText.SetValue(TextBlock.FontSizeProperty, 12.0);
        rankText.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        rankText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        rank.AppendChild(rankText);

        var qty = new FrameworkElementFactory(typeof(TextBlock));
        qty.SetValue(DockPanel.DockProperty, Dock.Right);
        qty.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("QtyLabel"));
        qty.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        qty.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(accent));
        qty.SetValue(TextBlock.FontSizeProperty, 13.0);
        qty.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        qty.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        name.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetValue(TextBlock.FontSizeProperty, 13.0);
        name.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(30, 41, 59)));

        // The name is appended last so it fills the space between the left-docked rank badge and
        // the right-docked quantity. Long names then wrap rather than push the quantity out of
        // view.
        row.AppendChild(rank);
        row.AppendChild(qty);
        row.AppendChild(name);
        grid.AppendChild(row);

        return new DataTemplate { VisualTree = grid };
    }

    private async Task LoadAsync()
    {
        try
        {
            // Requests at most 50 entries for the stored period and range. The fourth argument is
            // left null.
            var data = await App.Api.GetSalesDashboardAsync(
                _period, _from, _to, null, 50);
            var items = _kind == "jasa" ? data.TopJasa : data.TopProduk;
            _list.ItemsSource = items;
            // An empty list shows the no-data message. Otherwise the count is formatted with N0 in
            // the id-ID culture, so 1234 reads "1.234", and the response's RangeLabel follows it.
            _status.Text = items.Count == 0
                ? "Belum ada data di periode ini."
                : $"Menampilkan {items.Count.ToString("N0", CultureInfo.GetCultureInfo("id-ID"))} teratas, {data.RangeLabel}";
        }
        catch (Exception ex)
        {
            // Any failure, including network errors, is shown as its message. The list keeps
            // whatever ItemsSource it already had, which on the first load is none.
            _status.Text = $"Gagal memuat: {ex.Message}";
        }
    }
}
