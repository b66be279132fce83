/*
 * Shows finished production jobs for one module, "printing" by default, in a searchable list, and
 * double-clicking a job opens a locked review of its work panel. The list and review grids share
 * the same cell of the root grid, and ProductionHistoryReviewHelper.ShowAsync and Hide switch
 * between them and fill or clear the review hosts. LoadAsync fetches the role label and all items
 * into _allItems. ApplyFilter then narrows them in memory on every keystroke without a new
 * request. Loads run on the refresh button, on header refresh and when the view is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Riwayat produksi printing / merchandise: nota selesai + lihat ulang panel kerja (terkunci).</summary>
public sealed class ProductionPrintingHistoryView : UserControl, IRefreshableModule
{
    /// <summary>
    /// Sent both to the history API and to the review helper; a blank argument becomes "printing".
    /// </summary>
    private readonly string _module;
    private readonly Grid _listRoot = new();
    /// <summary>
    /// Starts collapsed, so the list shows until a job is opened.
    /// </summary>
    private readonly Grid _reviewRoot = new() { Visibility = Visibility.Collapsed };
    private readonly DockPanel _reviewSpkHost = new() { Margin = new Thickness(0, 0, 8, 0) };
    private readonly Border _reviewPanelHost = new() { Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _reviewTitle = new() { FontSize = 18, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _reviewSubtitle = new() { Foreground = Brushes.Gray };
    private readonly TextBox _search = new() { Padding = new Thickness(8, 6, 8, 6) };
    private readonly TextBlock _count = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
    private readonly ListView _list = new();
    /// <summary>
    /// The full result of the last successful load; every filter pass starts from it.
    /// </summary>
    private List<ProductionHistoryItem> _allItems = [];
    /// <summary>
    /// Role name shown in the count line; it falls back to "Printing" when the server sends none.
    /// </summary>
    private string _roleLabel = "Printing";

    public ProductionPrintingHistoryView(string module = "printing")
    {
        _module = string.IsNullOrWhiteSpace(module) ? "printing" : module;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var refresh = new Button { Content = "Muat ulang", Padding = new Thickness(12, 4, 12, 4) };
        refresh.Click += async (_, _) => await LoadAsync();
        // Docked right before the title is added, so the title fills the remaining width.
        DockPanel.SetDock(refresh, Dock.Right);
        header.Children.Add(refresh);
        header.Children.Add(new TextBlock { Text = "Riwayat Produksi Printing", FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The same docking pattern lets the search box fill the width left of the count.
        DockPanel.SetDock(_count, Dock.Right);
        searchRow.Children.Add(_count);
        searchRow.Children.Add(_search);
        _search.TextChanged += (_, _) => ApplyFilter();

        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = "Selesai", Width = 150, DisplayMemberBinding = new Binding(nameof(ProductionHistoryItem.CompletedAtLabel)) });
        view.Columns.Add(new GridViewColumn { Header = "Invoice", Width = 160, DisplayMemberBinding = new Binding(nameof(ProductionHistoryItem.Invoice)) });
        view.Columns.Add(new GridViewColumn { Header = "SPK", Width = 130, DisplayMemberBinding = new Binding(nameof(ProductionHistoryItem.SpkNumber)) });
        view.Columns.Add(new GridViewColumn { Header = "Pelanggan", Width = 180, DisplayMemberBinding = new Binding(nameof(ProductionHistoryItem.Customer)) });
        view.Columns.Add(new GridViewColumn { Header = "Jasa", Width = 220, DisplayMemberBinding = new Binding(nameof(ProductionHistoryItem.Services)) });
        view.Columns.Add(new GridViewColumn { Header = "Operator", Width = 140, DisplayMemberBinding = new Binding(nameof(ProductionHistoryItem.OperatorName)) });
        _list.View = view;
        _list.MouseDoubleClick += async (_, _) =>
        {
            // Only items with a SpkId open the review; their EntryJobId goes along to the helper.
            if (_list.SelectedItem is ProductionHistoryItem { SpkId: { } spkId } item)
                await ProductionHistoryReviewHelper.ShowAsync(this, _module, spkId, item.EntryJobId,
                    _listRoot, _reviewRoot, _reviewSpkHost, _reviewPanelHost, _reviewTitle, _reviewSubtitle);
        };

        var listDock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(searchRow, Dock.Top);
        listDock.Children.Add(header);
        listDock.Children.Add(searchRow);
        listDock.Children.Add(new TextBlock
        {
            Text = "Klik dua kali nota untuk lihat ulang panel kerja.",
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 6),
        });
        // [^1] is the hint text just added; docking it to the top leaves _list, added last, to
        // fill the remaining space.
        DockPanel.SetDock(listDock.Children[^1], Dock.Top);
        listDock.Children.Add(_list);
        _listRoot.Children.Add(listDock);

        // An auto-height header row above a star row that takes the rest of the review height.
        _reviewRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _reviewRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var reviewHeader = new DockPanel { Margin = new Thickness(16) };
        var back = new Button { Content = "Kembali", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        back.Click += (_, _) => ProductionHistoryReviewHelper.Hide(_listRoot, _reviewRoot, _reviewSpkHost, _reviewPanelHost);
        DockPanel.SetDock(back, Dock.Left);
        reviewHeader.Children.Add(back);
        reviewHeader.Children.Add(new StackPanel { Children = { _reviewTitle, _reviewSubtitle } });
        _reviewRoot.Children.Add(reviewHeader);
        var reviewBody = new Grid { Margin = new Thickness(16, 0, 16, 16) };
        // Two equal star columns: the SPK host on the left and the work panel host on the right.
        reviewBody.ColumnDefinitions.Add(new ColumnDefinition());
        reviewBody.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_reviewPanelHost, 1);
        reviewBody.Children.Add(_reviewSpkHost);
        reviewBody.Children.Add(_reviewPanelHost);
        Grid.SetRow(reviewBody, 1);
        _reviewRoot.Children.Add(reviewBody);

        // Both roots sit in the same cell, so their visibility decides which one is shown.
        var root = new Grid { Background = new SolidColorBrush(Color.FromRgb(249, 250, 251)) };
        root.Children.Add(_listRoot);
        root.Children.Add(_reviewRoot);
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    public void RefreshFromHeader() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            _count.Text = "Memuat…";
            var (role, items) = await App.Api.GetProductionHistoryAsync(_module);
            _roleLabel = string.IsNullOrWhiteSpace(role) ? "Printing" : role;
            // Replaced before ApplyFilter so the current search text applies to the new data.
            _allItems = items;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // The error replaces the count and the list is emptied, but _allItems is kept, so
            // typing a search afterwards lists the previous rows again.
            _count.Text = ex.Message;
            _list.ItemsSource = null;
        }
    }

    private void ApplyFilter()
    {
        // Both the term and the fields are lower-cased, so matching ignores case.
        var term = _search.Text.Trim().ToLowerInvariant();
        // An empty term shows the whole list; otherwise a row matches when any of the five fields
        // contains the term, e.g. "0042" matches invoice "INV-0042". Null or blank fields are
        // skipped.
        var list = string.IsNullOrWhiteSpace(term)
            ? _allItems
            : _allItems.Where(i => new[] { i.Invoice, i.SpkNumber, i.Customer, i.Services, i.OperatorName }
                .Any(v => !string.IsNullOrWhiteSpace(v) && v!.ToLowerInvariant().Contains(term))).ToList();
        _list.ItemsSource = list;
        // Example: three matching rows with role "Printing" show "3 nota selesai, Printing".
        _count.Text = $"{list.Count} nota selesai, {_roleLabel}";
    }
}
