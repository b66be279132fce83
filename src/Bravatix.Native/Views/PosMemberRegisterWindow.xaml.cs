/*
 * A modal dialog validates the entered name and phone, creates the customer through App.Api with
 * the chosen tier and optional email, and on success exposes it in CreatedCustomer and closes with
 * DialogResult true.
 */
using System;
using System.Windows;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class PosMemberRegisterWindow : Window
{
    /// <summary>
    /// Set only after a successful create, so it stays null when the dialog is cancelled or the
    /// call throws.
    /// </summary>
    public PosCustomer? CreatedCustomer { get; private set; }

    public PosMemberRegisterWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        NameBox.Focus();
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Hide the previous error first so a retry doesn't show a stale message.
        ErrorText.Visibility = Visibility.Collapsed;

        var name = NameBox.Text.Trim();
        if (name == string.Empty)
        {
            ErrorText.Text = "Nama wajib diisi.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Falls back to "silver" when nothing is selected or the item's Tag isn't a string.
        var tier = (TierCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "silver";
        // Whitespace-only input becomes null, which the check below rejects.
        var phone = string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim();

        // Phone is required for the designer queue.
        if (string.IsNullOrWhiteSpace(phone))
        {
            ErrorText.Text = "No. WhatsApp wajib diisi (untuk antrean desainer).";
            ErrorText.Visibility = Visibility.Visible;
            PhoneBox.Focus();
            return;
        }

        var email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();

        try
        {
            // DialogResult is set only after the await returns, so the caller sees true only when
            // a customer exists.
            CreatedCustomer = await App.Api.CreatePosCustomerAsync(name, phone, email, tier);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The dialog stays open after a failure, so the user can edit and save again.
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
