/*
 * Loads completed "bordir" production history from App.Api, filters it by search text and shows it
 * grouped by completion date, with a review pane per SPK. LoadAsync runs on Loaded and on Refresh,
 * stores the fetched items in _allItems and calls ApplyFilter. Each search edit then rebuilds the
 * groups from that cached list without fetching again. _openSpkId remembers the open review so
 * that a reload reopens it, and CloseReview clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class ProductionBordirHistoryView : UserControl
{
    private const string SearchPlaceholder = "Cari invoice, pelanggan, jasa, operator…";
    /// <summary>
    /// Holds the items from the last successful load; ApplyFilter always starts from this list, and
    /// a failed load leaves it unchanged.
    /// </summary>
    private List<ProductionHistoryItem> _allItems = new();
    private string _roleLabel = "Bordir";
    /// <summary>
    /// Set by OpenReviewAsync and cleared only by CloseReview, so a refresh while a review is open
    /// shows that SPK again.
    /// </summary>
    private int? _openSpkId;

    public ProductionBordirHistoryView()
    {
        InitializeComponent();
        // SearchBox_TextChanged returns early on the exact placeholder text, so setting it here
        // runs no filter.
        SetSearchPlaceholder();
        Loaded += async (_, _) => await LoadAsync();
    }

    private void SetSearchPlaceholder()
    {
        SearchBox.Text = SearchPlaceholder;
        SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        // Both focus handlers act only on the placeholder or on blank text, so text the user typed
        // is never replaced.
        SearchBox.GotFocus += (_, _) =>
        {
            if (SearchBox.Text == SearchPlaceholder)
            {
                SearchBox.Text = string.Empty;
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39));
            }
        };
        SearchBox.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = SearchPlaceholder;
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            }
        };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SearchBox.Text == SearchPlaceholder) return;
        ApplyFilter();
    }

    private void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseDetail();

    private void BackFromReview_Click(object sender, RoutedEventArgs e) => CloseReview();

    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        // The clicked Button's Tag must hold a history item with a non-null SpkId; any other click
        // is ignored.
        if (sender is not Button { Tag: ProductionHistoryItem item } || item.SpkId is not int spkId) return;
        await OpenReviewAsync(spkId, item);
    }

    private async Task LoadAsync()
    {
        try
        {
            CountText.Text = "Memuat…";
            var (roleLabel, items) = await App.Api.GetProductionHistoryAsync("bordir");
            _roleLabel = string.IsNullOrWhiteSpace(roleLabel) ? "Bordir" : roleLabel;
            _allItems = items;
            ApplyFilter();

            if (_openSpkId is int openId)
            {
                // The card is null when the SPK is no longer in the reloaded list, and the helper
                // then gets a null EntryJobId.
                var card = _allItems.FirstOrDefault(i => i.SpkId == openId);
                await OpenReviewAsync(openId, card);
            }
        }
        catch (Exception ex)
        {
            // Clearing ItemsSource hides the old groups, and the exception message is shown in the
            // empty panel.
            CountText.Text = "Gagal memuat";
            EmptyPanel.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            DateGroups.ItemsSource = null;
        }
    }

    private void ApplyFilter()
    {
        // The term is trimmed and lower-cased with the invariant culture, and Contains lower-cases
        // each field the same way, so matching ignores case.
        var term = SearchBox.Text == SearchPlaceholder ? string.Empty : SearchBox.Text.Trim().ToLowerInvariant();
        var query = _allItems.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(term))
        {
            query = _allItems.Where(item =>
                Contains(item.Invoice, term) ||
                Contains(item.SpkNumber, term) ||
                Contains(item.Customer, term) ||
                Contains(item.Services, term) ||
                Contains(item.OperatorName, term));
        }

        var list = query.ToList();
        // Items with no CompletedDate share the "unknown" key. Groups are ordered by comparing the
        // key strings, not parsed dates. The label comes from the group's first item, else from a
        // parsable key formatted as a long id-ID date, else "Tanpa tanggal".
        var groups = list
            .GroupBy(i => i.CompletedDate ?? "unknown")
            .OrderByDescending(g => g.Key)
            .Select(g => new ProductionHistoryDateGroup
            {
                DateKey = g.Key,
                DateLabel = g.First().CompletedDateLabel ?? (DateTime.TryParse(g.Key, out var parsed)
                    ? parsed.ToString("dddd, d MMMM yyyy", IdCulture)
                    : "Tanpa tanggal"),
                Items = g.ToList(),
            })
            .ToList();

        DateGroups.ItemsSource = groups;
        // The count covers only the items left after filtering.
        CountText.Text = $"{list.Count} nota selesai, {_roleLabel}";
        EmptyPanel.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = string.IsNullOrWhiteSpace(term)
            ? "Belum ada riwayat produksi bordir selesai."
            : "Tidak ada hasil untuk pencarian ini.";
    }

    /// <summary>
    /// A null or blank field never matches, even when the term is empty.
    /// </summary>
    private static bool Contains(string? value, string term) =>
        !string.IsNullOrWhiteSpace(value) && value.ToLowerInvariant().Contains(term);

    private async Task OpenReviewAsync(int spkId, ProductionHistoryItem? card)
    {
        _openSpkId = spkId;
        // Any open detail panel is closed before the review replaces the list view.
        CloseDetail();

        await ProductionHistoryReviewHelper.ShowAsync(
            this, "bordir", spkId, card?.EntryJobId,
            ListRoot, ReviewRoot, ReviewSpkHost, ReviewPanelHost, ReviewTitle, ReviewSubtitle);
    }

    private void CloseDetail()
    {
        // A zero-width column takes the detail area out of the layout, and clearing its children
        // drops the previous detail content.
        DetailCol.Width = new GridLength(0);
        DetailPanel.Visibility = Visibility.Collapsed;
        DetailContent.Children.Clear();
    }

    private void CloseReview()
    {
        _openSpkId = null;
        ProductionHistoryReviewHelper.Hide(ListRoot, ReviewRoot, ReviewSpkHost, ReviewPanelHost);
    }

    private static readonly System.Globalization.CultureInfo IdCulture = new("id-ID");
}
