/*
 * Modal dialog that cancels one stock request after asking for a reason. The trimmed reason is
 * required; on success DialogResult becomes true and the window closes, while "Kembali" closes
 * without setting it. On failure the API's message is shown and the confirm button is re-enabled
 * for another try.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Batalkan request stok sales dengan alasan. DialogResult true bila berhasil dibatalkan.</summary>
public sealed class StockRequestCancelWindow : Window
{
    /// <summary>
    /// Only the item's Id and ItemLabel are used.
    /// </summary>
    private readonly WarehouseMismatchItem _item;
    private readonly TextBox _reasonBox;
    private readonly TextBlock _error;
    private readonly Button _confirm;

    public StockRequestCancelWindow(WarehouseMismatchItem item)
    {
        _item = item;
        Title = "Batalkan request";
        Width = 420;
        // Height follows content, so a long error message grows the window instead of being
        // clipped.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.White;
        FontFamily = UiTheme.Font;

        _reasonBox = new TextBox
        {
            Height = 80,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(8),
        };
        _error = new TextBlock { Foreground = UiTheme.Danger, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _confirm = new Button { Content = "Batalkan request", Height = 34, MinWidth = 130 };
        UiTheme.ApplyPrimary(_confirm);
        _confirm.Click += async (_, _) => await ConfirmAsync();
        var back = new Button { Content = "Kembali", Height = 34, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        UiTheme.ApplySecondary(back);
        back.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = item.ItemLabel ?? "-", FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "Request yang dibatalkan tetap tercatat di monitoring admin.",
                    Foreground = UiTheme.TextMuted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                },
                new TextBlock { Text = "Alasan batal", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) },
                _reasonBox,
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { back, _confirm },
                },
            },
        };
    }

    private async Task ConfirmAsync()
    {
        var reason = _reasonBox.Text.Trim();
        // A blank or whitespace-only reason is rejected here without calling the API.
        if (reason.Length == 0)
        {
            _error.Text = "Isi alasan batal.";
            return;
        }

        // Disabling before the await stops a second cancel request; the old error is cleared.
        _confirm.IsEnabled = false;
        _error.Text = string.Empty;
        try
        {
            await App.Api.CancelStockRequestAsync(_item.Id, reason);
            // Setting DialogResult needs a window opened with ShowDialog; otherwise it throws and
            // the catch shows that message.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            _error.Text = ex.Message;
            // The button is re-enabled only after a failure, since success closes the window.
            _confirm.IsEnabled = true;
        }
    }
}
