/*
 * Lists payments waiting for transfer-proof verification one page at a time, filtered by search
 * text, status and source, and lets the user open a proof or confirm a payment. Every action ends
 * in LoadAsync, which reads the page number and the filter controls, fetches one page from the
 * API, groups the rows by date, and recomputes the page count and paging buttons. A _loading flag
 * ignores calls made while a load is running. Filter and search changes go back to page 1 before
 * loading, and a confirmation reloads the current page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Cek bayar: daftar pembayaran (POS dan website) yang menunggu verifikasi bukti transfer.</summary>
public partial class PaymentInboxModuleView : UserControl
{
    /// <summary>
    /// One-based page to request; the paging handlers change it before calling LoadAsync.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Page count taken from the last successful response; NextPage_Click checks against it.
    /// </summary>
    private int _lastPage = 1;
    private bool _loading;

    public PaymentInboxModuleView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Returns the selected item's Tag only when it is a non-empty string; otherwise the API gets
    /// null for that filter.
    /// </summary>
    private static string? TagOf(ComboBox box) =>
        box.SelectedItem is ComboBoxItem { Tag: string tag } && tag.Length > 0 ? tag : null;

    private async Task LoadAsync()
    {
        // A call made during a running load is dropped, not queued.
        if (_loading)
        {
            return;
        }

        _loading = true;
        StatusText.Text = "Memuat…";
        try
        {
            var data = await App.Api.GetPaymentInboxAsync(
                search: string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim(),
                status: TagOf(StatusFilterBox),
                source: TagOf(SourceFilterBox),
                page: _page);
            var items = data.Items;
            // The rows pass through OrderDateGrouping.ApplyPaymentInbox before they are bound.
            OrderDateGrouping.ApplyPaymentInbox(items);
            // Setting null first forces the list to rebind even when the same collection instance
            // comes back.
            InboxList.ItemsSource = null;
            InboxList.ItemsSource = items;
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Example: Total 45 and PerPage 20 give ceil(2.25) = 3 pages; Total 0 still gives 1
            // page, and PerPage 0 is treated as 1 to avoid dividing by zero.
            _lastPage = Math.Max(1, (int)Math.Ceiling(data.Total / (double)Math.Max(1, data.PerPage)));
            // Clamps the page number used for the label and for later paging when the current page
            // lies past the end; it does not fetch again.
            if (_page > _lastPage)
            {
                _page = _lastPage;
            }

            StatusText.Text = data.Total == 0 ? "0 pembayaran" : $"{data.Total:N0} pembayaran";
            PageText.Text = $"Halaman {_page} / {_lastPage}";
            PrevPageButton.IsEnabled = _page > 1;
            NextPageButton.IsEnabled = _page < _lastPage;
        }
        catch (Exception ex)
        {
            // On failure the list is cleared and the empty hint hidden, so only the error message
            // shows.
            InboxList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Collapsed;
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Released in finally so a failed load does not block later loads.
            _loading = false;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the view is loaded; the Loaded handler does the
        // first load.
        if (!IsLoaded)
        {
            return;
        }

        _page = 1;
        await LoadAsync();
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        _page = 1;
        await LoadAsync();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (_page <= 1)
        {
            return;
        }

        _page--;
        await LoadAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_page >= _lastPage)
        {
            return;
        }

        _page++;
        await LoadAsync();
    }

    private void Proof_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its payment item in Tag.
        if (sender is not Button { Tag: PaymentInboxListItem item })
        {
            return;
        }

        // The transfer proof is preferred; the summary URL is the fallback.
        var url = !string.IsNullOrWhiteSpace(item.PaymentProofUrl) ? item.PaymentProofUrl : item.SummaryUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("Belum ada bukti transfer untuk pembayaran ini.", "Cek bayar",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with its default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cek bayar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Payments the item marks as not confirmable are ignored, even if their button is clicked.
        if (sender is not Button { Tag: PaymentInboxListItem item } button || !item.CanConfirm)
        {
            return;
        }

        // Yes confirms with an attached proof file, No confirms without one, and Cancel aborts.
        var answer = MessageBox.Show(
            Window.GetWindow(this),
            $"Konfirmasi pembayaran {item.Ref} ({item.TotalLabel})?\n\nYes: lampirkan bukti transfer\nNo: konfirmasi tanpa lampiran",
            "Konfirmasi pembayaran",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel)
        {
            return;
        }

        string? proofPath = null;
        if (answer == MessageBoxResult.Yes)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Pilih bukti transfer",
                Filter = "Gambar / PDF|*.jpg;*.jpeg;*.png;*.webp;*.pdf",
            };
            // Cancelling the file picker aborts the whole confirmation.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            proofPath = dialog.FileName;
        }

        button.IsEnabled = false;
        try
        {
            // proofPath stays null on the No branch, so nothing is attached.
            var result = await App.Api.ConfirmPaymentInboxAsync(item.Source, item.Id, null, proofPath);
            StatusText.Text = string.IsNullOrWhiteSpace(result.Message) ? "Pembayaran dikonfirmasi." : result.Message;
            // The page reloads only after a successful confirmation; on failure the list stays as
            // it was.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Konfirmasi pembayaran", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
}
