/*
 * Shows a small modal form filled with a waiting stock request's reported quantity and notes,
 * checks the quantity when Simpan is clicked, and sends the update through
 * App.Api.UpdateStockRequestAsync. On success it sets DialogResult to true and closes. On failure
 * the exception message appears in the red error line and the form stays open for another try.
 * Batal closes without setting DialogResult. The window must be opened with ShowDialog, because
 * WPF only allows DialogResult to be set on a modal window.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Ubah qty/catatan request stok sales yang masih menunggu. DialogResult true bila tersimpan.</summary>
public sealed class StockRequestEditWindow : Window
{
    /// <summary>
    /// The request being edited. Its Id, ItemType and ItemId go to the update call unchanged; only
    /// the quantity and notes come from the form.
    /// </summary>
    private readonly WarehouseMismatchItem _item;
    private readonly TextBox _qtyBox;
    private readonly TextBox _notesBox;
    private readonly TextBlock _error;
    private readonly Button _save;

    public StockRequestEditWindow(WarehouseMismatchItem item)
    {
        _item = item;
        Title = "Edit request";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.White;
        FontFamily = UiTheme.Font;

        // The quantity is shown with up to three decimals and a dot separator whatever the user's
        // culture, so 12.5 shows as "12.5" and 10 as "10". This matches the invariant parse in
        // SaveAsync.
        _qtyBox = new TextBox
        {
            Text = item.QtyReported.ToString("0.###", CultureInfo.InvariantCulture),
            Width = 100,
            Height = 34,
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Multi-line notes; a null Notes value starts as empty text.
        _notesBox = new TextBox
        {
            Text = item.Notes ?? string.Empty,
            Height = 80,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(8),
        };
        _error = new TextBlock { Foreground = UiTheme.Danger, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _save = new Button { Content = "Simpan", Height = 34, MinWidth = 96 };
        UiTheme.ApplyPrimary(_save);
        // The async lambda lets Click await SaveAsync. SaveAsync catches failures from the update
        // call and shows them in _error, so they do not escape the handler.
        _save.Click += async (_, _) => await SaveAsync();
        var cancel = new Button { Content = "Batal", Height = 34, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        UiTheme.ApplySecondary(cancel);
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = item.ItemLabel ?? "-", FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Jumlah (pcs)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) },
                _qtyBox,
                new TextBlock { Text = "Catatan", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) },
                _notesBox,
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { cancel, _save },
                },
            },
        };
    }

    private async Task SaveAsync()
    {
        // Commas become dots before an invariant parse, so "2,5" and "2.5" both read as 2.5. Zero,
        // negative and non-numeric input stop here with a message and no request is sent.
        if (!decimal.TryParse(_qtyBox.Text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty)
            || qty <= 0)
        {
            _error.Text = "Jumlah harus angka lebih dari 0.";
            return;
        }

        // Save is disabled while the request runs, so a second click cannot send a duplicate
        // update. It is enabled again only on failure, because success closes the window.
        _save.IsEnabled = false;
        _error.Text = string.Empty;
        try
        {
            await App.Api.UpdateStockRequestAsync(_item.Id, _item.ItemType, _item.ItemId, qty, _notesBox.Text.Trim());
            // True tells the caller that opened this with ShowDialog that the request was saved.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The exception message is shown as it is, and the typed values stay in place for a
            // retry.
            _error.Text = ex.Message;
            _save.IsEnabled = true;
        }
    }
}
