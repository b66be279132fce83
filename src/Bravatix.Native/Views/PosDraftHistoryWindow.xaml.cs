/*
 * Lists deleted cashier drafts fetched from App.Api, narrows them by status, method, deleter and
 * free text, shows the selected record in a detail panel and can restore it. ReloadAsync runs on
 * load, on the reload button and after each restore. It replaces _all, rebuilds the deleter
 * choices, then reapplies the filter, so every filter works on the in-memory list. A restore asks
 * for confirmation, calls the API, raises DraftRestored and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Riwayat draft kasir yang sudah dihapus, lengkap dengan isinya, dan bisa dikembalikan.
/// </summary>
public partial class PosDraftHistoryWindow : Window
{
    /// <summary>
    /// Unfiltered result of the last successful load; ApplyFilter always starts from here, and a
    /// failed load leaves the previous list in place while the view is cleared.
    /// </summary>
    private List<PosDraftDeletion> _all = new();
    /// <summary>
    /// Raised only while BindByFilter rebinds ByCombo, so OnFilterChanged returns early on any
    /// event that the rebinding raises; ReloadAsync applies the filter itself afterwards.
    /// </summary>
    private bool _suppress;

    /// <summary>Terpantik setelah kasir mengembalikan draft — jendela induk memuat ulang daftarnya.</summary>
    public event EventHandler? DraftRestored;

    public PosDraftHistoryWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async void OnReloadClick(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        StatusText.Text = "Memuat riwayat…";
        try
        {
            _all = await App.Api.GetPosDraftDeletionsAsync();
            BindByFilter();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // A failed load hides the "no match" text and shows the exception message in the
            // status line instead.
            HistoryList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Collapsed;
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Isi pilihan "Oleh" dari nama yang sungguh muncul di riwayat, jadi filter selalu
    /// menjawab pertanyaan nyata.
    /// </summary>
    private void BindByFilter()
    {
        _suppress = true;
        try
        {
            // Carries the previous deleter choice across reloads; it falls back to "Semua
            // penghapus" when that name is gone from the new data.
            string keep = ByCombo.SelectedItem as string ?? "Semua penghapus";
            var names = new List<string> { "Semua penghapus" };
            // Names are trimmed and de-duplicated ignoring case, so "Kasir" and " kasir " become
            // one entry, and the first spelling seen is kept.
            names.AddRange(_all.Select(d => d.DeletedBy).Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            ByCombo.ItemsSource = names;
            // names.Contains compares exactly, so a kept name that differs only in case from the
            // surviving spelling resets to the first entry.
            ByCombo.SelectedItem = names.Contains(keep) ? keep : names[0];
        }
        finally { _suppress = false; }
    }

    /// <summary>Terpicu tiap teks atau pilihan filter berubah — saring ulang dari daftar penuh.</summary>
    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        // Ignores events that arrive before the window has loaded or while the deleter list is
        // being rebuilt.
        if (!IsLoaded || _suppress) return;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        string q = (SearchBox.Text ?? string.Empty).Trim();
        string method = (MethodCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        string? by = ByCombo.SelectedItem as string;
        bool filterBy = !string.IsNullOrEmpty(by) && by != "Semua penghapus";

        // Only the "restored" tag shows restored records; "all", "manual" and "auto" start from
        // unrestored ones, and the last two then split by Automatic.
        IEnumerable<PosDraftDeletion> q0 = method == "restored"
            ? _all.Where(d => d.Restored)
            : _all.Where(d => !d.Restored); // tiap pilihan lain = catatan yang BELUM dikembalikan

        if (method == "manual") q0 = q0.Where(d => !d.Automatic);
        else if (method == "auto") q0 = q0.Where(d => d.Automatic);

        // Trims the record's name as BindByFilter did and ignores case, so it lines up with the
        // combo entry.
        if (filterBy) q0 = q0.Where(d => string.Equals(d.DeletedBy?.Trim(), by, StringComparison.OrdinalIgnoreCase));

        // Case-insensitive substring test over seven fields; a record passes if any one of them
        // contains the text.
        if (q.Length > 0)
            q0 = q0.Where(d => Has(d.Title, q) || Has(d.Customer, q) || Has(d.Owner, q)
                             || Has(d.DeletedBy, q) || Has(d.Phone, q) || Has(d.DraftNotes, q) || Has(d.Note, q));

        List<PosDraftDeletion> match = q0.ToList();

        // Simpan seleksi lewat refresh — rebind ListBox me-reset SelectedItem ke null.
        int? selectedId = (HistoryList.SelectedItem as PosDraftDeletion)?.Id;
        HistoryList.ItemsSource = match;
        EmptyText.Visibility = match.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells an empty history apart from filters that exclude every record.
        EmptyText.Text = _all.Count == 0 ? "Belum ada draft yang dihapus." : "Tidak ada yang cocok dengan filter.";

        // Hitung dari pilihan yang sedang dipakai, supaya teksnya tidak salah di mode lain.
        int shown = method == "restored" ? _all.Count(d => d.Restored) : _all.Count(d => !d.Restored);
        // The earlier selection comes back only if its Id survived the filter; otherwise the
        // detail panel is cleared explicitly.
        PosDraftDeletion? keep = selectedId is { } id ? match.FirstOrDefault(d => d.Id == id) : null;
        HistoryList.SelectedItem = keep;
        if (keep is null) ShowDetail(null);
        // For example, "manual" mode with 10 unrestored records, 4 of them automatic, gives 6
        // matches out of 10 and reads "6 dari 10 catatan".
        StatusText.Text = match.Count == shown
            ? $"{match.Count} catatan, terbaru di atas"
            : $"{match.Count} dari {shown} catatan";
    }

    private static bool Has(string? hay, string needle)
        => !string.IsNullOrWhiteSpace(hay) && hay!.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Menghidupkan kembali draft terpilih lewat API, sehingga muncul lagi di daftar draft aktif.
    /// </summary>
    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selection or on a record that is already restored.
        if (HistoryList.SelectedItem is not PosDraftDeletion d || d.Restored) return;

        // Catatan otomatis = draft yang dihapus saat nota dibayar, bukan dihapus kasir.
        string autoNote = d.Automatic
            ? "\n\nDraft ini dihapus otomatis saat nota dibayar. Setelah dikembalikan, draft jadi draft biasa (tanpa tautan ke nota atau Studio)."
            : "\n\nDraft kembali atas nama pemilik asal dan muncul lagi di daftar Draft.";

        var confirm = MessageBox.Show(this,
            $"Kembalikan draft \"{d.Title}\" ({d.ItemsLabel}, {d.TotalLabel})?{autoNote}",
            "Kembalikan draft", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        // Blocks a second click while the request runs.
        RestoreButton.IsEnabled = false;
        RestoreButton.Content = "Mengembalikan…";
        try
        {
            string message = await App.Api.RestorePosDraftDeletionAsync(d.Id);
            // Fires before the reload so the parent can refresh its draft list even if reloading
            // this window fails.
            DraftRestored?.Invoke(this, EventArgs.Empty);
            await ReloadAsync(); // catatan ini sekarang berstatus Dikembalikan
            // Written after ReloadAsync so the server's message replaces the count text set by
            // ApplyFilter.
            StatusText.Text = message;
        }
        catch (Exception ex)
        {
            // Only the failure path resets the button here; after success, ShowDetail resets it
            // whenever a record is shown.
            RestoreButton.IsEnabled = true;
            RestoreButton.Content = "Kembalikan draft";
            MessageBox.Show(this, ex.Message, "Kembalikan draft", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => ShowDetail(HistoryList.SelectedItem as PosDraftDeletion);

    /// <summary>
    /// Rincian catatan terpilih, termasuk isi keranjangnya. Bagian yang kosong disembunyikan.
    /// </summary>
    private void ShowDetail(PosDraftDeletion? d)
    {
        // A null record hides the detail panel and shows the hint instead.
        if (d is null)
        {
            DetailScroll.Visibility = Visibility.Collapsed;
            DetailHint.Visibility = Visibility.Visible;
            return;
        }
        DetailHint.Visibility = Visibility.Collapsed;
        DetailScroll.Visibility = Visibility.Visible;
        DetailScroll.ScrollToTop();

        DTitle.Text = d.Title;
        // The button is offered only for unrestored records, and its label and enabled state are
        // reset because an earlier restore may have left it disabled and relabelled.
        RestoreButton.Visibility = d.Restored ? Visibility.Collapsed : Visibility.Visible;
        RestoreButton.IsEnabled = true;
        RestoreButton.Content = "Kembalikan draft";
        RestoredBox.Visibility = d.Restored ? Visibility.Visible : Visibility.Collapsed;
        RestoredText.Text = d.RestoredLabel;
        DBy.Text = d.DeletedByLabel;
        DWhen.Text = d.WhenLabel;
        DMethod.Text = d.UsedToken ? d.MethodLabel + " (pakai token persetujuan)" : d.MethodLabel;
        DOwner.Text = string.IsNullOrWhiteSpace(d.Owner) ? "Tidak tercatat" : d.Owner;

        // Customer and phone are joined with a comma, skipping blank values; the box is hidden
        // when both are blank.
        string contact = string.Join(", ", new[] { d.Customer, d.Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
        DCustomerBox.Visibility = contact.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DCustomer.Text = contact;

        DNoteBox.Visibility = string.IsNullOrWhiteSpace(d.Note) ? Visibility.Collapsed : Visibility.Visible;
        DNote.Text = d.Note ?? string.Empty;

        DDraftNotesBox.Visibility = string.IsNullOrWhiteSpace(d.DraftNotes) ? Visibility.Collapsed : Visibility.Visible;
        DDraftNotes.Text = d.DraftNotes ?? string.Empty;

        DLinesHeader.Text = $"ISI KERANJANG, {d.ItemCount} ITEM";
        DLines.ItemsSource = d.Lines;
        DTotal.Text = d.TotalLabel;
    }
}
