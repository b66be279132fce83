/*
 * Shows finished DTF production history as cards grouped by completion date, with a text filter
 * and a review pane. Each load or refresh fetches the role and items from App.Api, keeps the full
 * list in _allItems, and ApplyFilter rebuilds the groups from that list whenever the search text
 * changes. Opening a review stores its SPK id in _openSpkId, so a later reload reopens the same
 * review, and closing the review clears the id. The search box imitates a placeholder by writing
 * text into itself, so every filtering path must skip that text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class ProductionDtfHistoryView : UserControl
{
    private static readonly CultureInfo IdCulture = new("id-ID");
    /// <summary>
    /// Unfiltered result of the last successful load; filtering only reads it.
    /// </summary>
    private List<ProductionHistoryItem> _allItems = [];
    private const string SearchPlaceholder = "Cari invoice, pelanggan, jasa, operator…";
    private string _roleLabel = "DTF";
    /// <summary>
    /// Null while no review is open; set by OpenReviewAsync and cleared by CloseReview.
    /// </summary>
    private int? _openSpkId;

    public ProductionDtfHistoryView()
    {
        InitializeComponent();
        SetSearchPlaceholder();
        // Loaded can be raised again when the control re-enters the visual tree, and each time
        // starts a fresh load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void SetSearchPlaceholder()
    {
        // Setting the placeholder raises TextChanged, which SearchBox_TextChanged ignores, so the
        // list is not filtered by the placeholder.
        SearchBox.Text = SearchPlaceholder;
        SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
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

    private void BackFromReview_Click(object sender, RoutedEventArgs e)
    {
        CloseReview();
    }

    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons tagged with an item that has an SpkId open a review; other clicks do
        // nothing.
        if (sender is not Button { Tag: ProductionHistoryItem item } || !item.SpkId.HasValue) return;
        await OpenReviewAsync(item.SpkId.Value, item);
    }

    private async Task LoadAsync()
    {
        try
        {
            CountText.Text = "Memuat…";
            var (role, items) = await App.Api.GetProductionHistoryAsync("dtf");
            _roleLabel = string.IsNullOrWhiteSpace(role) ? "DTF" : role;
            _allItems = items;
            ApplyFilter();
            // Restores the remembered review after a reload; if the SPK is no longer listed, card
            // is null and no entry job id is passed.
            if (_openSpkId is { } openId)
            {
                var card = _allItems.FirstOrDefault(i => i.SpkId == openId);
                await OpenReviewAsync(openId, card);
            }
        }
        catch (Exception ex)
        {
            // The error message goes into the empty panel and the groups are cleared, but
            // _allItems keeps the previous data.
            CountText.Text = "Gagal memuat";
            EmptyPanel.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            DateGroups.ItemsSource = null;
        }
    }

    private void ApplyFilter()
    {
        // The term is lowercased the same way Contains lowercases each field, so "Budi" matches
        // "budi santoso".
        var term = SearchBox.Text == SearchPlaceholder ? string.Empty : SearchBox.Text.Trim().ToLowerInvariant();
        IEnumerable<ProductionHistoryItem> filtered = _allItems;
        if (!string.IsNullOrWhiteSpace(term))
        {
            filtered = _allItems.Where(item =>
                Contains(item.Invoice, term) ||
                Contains(item.SpkNumber, term) ||
                Contains(item.Customer, term) ||
                Contains(item.Services, term) ||
                Contains(item.OperatorName, term) ||
                Contains(item.CetakAtLabel, term) ||
                Contains(item.PressAtLabel, term));
        }

        var list = filtered.ToList();
        // Items with no CompletedDate share the "unknown" key, which fails DateTime.TryParse and
        // is labelled "Tanpa tanggal". The label comes from the first item's CompletedDateLabel,
        // falling back to the parsed key in Indonesian long-date form.
        var groups = list
            .GroupBy(i => i.CompletedDate ?? "unknown")
            .OrderByDescending(g => g.Key)
            .Select(g => new ProductionHistoryDateGroup
            {
                DateKey = g.Key,
                DateLabel = g.First().CompletedDateLabel
                    ?? (DateTime.TryParse(g.Key, out var d) ? d.ToString("dddd, d MMMM yyyy", IdCulture) : "Tanpa tanggal"),
                Items = g.ToList()
            })
            .ToList();

        DateGroups.ItemsSource = groups;
        CountText.Text = $"{list.Count} nota selesai, {_roleLabel}";
        EmptyPanel.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With no term an empty list means no history at all; with a term it means no search
        // match.
        EmptyText.Text = string.IsNullOrWhiteSpace(term)
            ? "Belum ada riwayat produksi DTF selesai."
            : "Tidak ada hasil untuk pencarian ini.";
    }

    /// <summary>
    /// Null or whitespace fields never match, even an empty term.
    /// </summary>
    private static bool Contains(string? value, string term) =>
        !string.IsNullOrWhiteSpace(value) && value.ToLowerInvariant().Contains(term);

    private async Task OpenReviewAsync(int spkId, ProductionHistoryItem? card)
    {
        // Stored before the helper runs, so a reload during or after it reopens this SPK.
        _openSpkId = spkId;
        CloseDetail();
        await ProductionHistoryReviewHelper.ShowAsync(
            this,
            "dtf",
            spkId,
            card?.EntryJobId,
            ListRoot,
            ReviewRoot,
            ReviewSpkHost,
            ReviewPanelHost,
            ReviewTitle,
            ReviewSubtitle);
    }

    private void CloseDetail()
    {
        DetailCol.Width = new GridLength(0);
        DetailPanel.Visibility = Visibility.Collapsed;
        DetailContent.Children.Clear();
    }

    private void CloseReview()
    {
        // Clearing the id stops LoadAsync from reopening the review.
        _openSpkId = null;
        ProductionHistoryReviewHelper.Hide(ListRoot, ReviewRoot, ReviewSpkHost, ReviewPanelHost);
    }
}
