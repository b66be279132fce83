/*
 * Modal dialog that asks for a deletion reason. DialogResult true tells the caller the user
 * confirmed, and Reason is filled in only then.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bravatix.Native.Views;

/// <summary>
/// Dialog untuk meminta alasan penghapusan order.
/// </summary>
public partial class OrderDeleteReasonWindow : Window
{
    public string Reason { get; private set; } = string.Empty;

    public OrderDeleteReasonWindow(string invoiceNumber, Window? owner = null)
    {
        InitializeComponent();
        Owner = owner;
        var invoiceLabel = string.IsNullOrWhiteSpace(invoiceNumber)
            ? "order ini"
            : invoiceNumber.Trim();
        PromptText.Text = $"Hapus {invoiceLabel}? Tindakan ini tidak bisa dibatalkan.\nIsi alasan / catatan penghapusan di bawah.";
        // Focus is moved to the reason box once the window has loaded, so the user can type right
        // away.
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // The trimmed text must be 3 to 500 characters. Otherwise an error is shown, the dialog
        // stays open and Reason keeps its previous value.
        var reason = (ReasonBox.Text ?? string.Empty).Trim();
        if (reason.Length < 3)
        {
            ErrorText.Text = "Alasan wajib diisi (minimal 3 huruf).";
            ErrorText.Visibility = Visibility.Visible;
            ReasonBox.Focus();
            return;
        }
        if (reason.Length > 500)
        {
            ErrorText.Text = "Alasan terlalu panjang (maks. 500 karakter).";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Reason = reason;
        DialogResult = true;
        Close();
    }
}
