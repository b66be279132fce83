/*
 * Shows a point-of-sale receipt in a window and offers actions on it: attaching a member, sharing
 * via WhatsApp, printing, opening an invoice and printing related family or parent receipts. The
 * constructor fills ReceiptPanel from the receipt and decides which buttons show, based on its Id,
 * family flags and parent sale id. The handlers use the _receipt field, which the member-attach
 * handler replaces with the server's returned copy. Each async handler disables its own button
 * while awaiting and re-enables it in finally, showing any exception message in a warning box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Microsoft.Win32;

namespace Bravatix.Native.Views;

public partial class PosReceiptWindow : Window
{
    /// <summary>
    /// Not readonly because attaching a member swaps in the updated receipt, so later print,
    /// WhatsApp and invoice actions use it.
    /// </summary>
    private PosReceipt _receipt;

    public PosReceiptWindow(PosReceipt receipt, Window? owner = null)
    {
        _receipt = receipt;
        InitializeComponent();
        Owner = owner;
        Title = $"Nota — {_receipt.InvoiceNumber}";
        PosReceiptUi.Fill(ReceiptPanel, _receipt);
        WhatsAppButton.Visibility = Visibility.Visible;
        WhatsAppButton.ToolTip = "Salin gambar nota & buka WhatsApp Web (Ctrl+V untuk tempel)";
        // An Id of zero or less marks a receipt not yet stored, which selects the pre-payment hint
        // and hides the member button.
        MistakeHintText.Text = _receipt.Id <= 0
            ? "Nota pra-bayar (laporan pemerintah / teman bos). Setelah laporan, lanjut bayar di kasir — diskon boleh di situ."
            : "Salah bayar? Hapus order dari Daftar order (tercatat/terpantau). Ubah tanggal / metode bayar: menu Aksi di daftar order.";
        if (_receipt.Id <= 0)
            AttachMemberButton.Visibility = Visibility.Collapsed;

        // Family and parent buttons appear only outside family scope, so a combined receipt offers
        // no further combined or parent print.
        var isFamilyScope = PosReceiptUi.IsFamilyScope(_receipt);
        var anyFamilyAction = false;
        if (_receipt.HasFamilyParts && !isFamilyScope)
        {
            PrintFamilyButton.Visibility = Visibility.Visible;
            anyFamilyAction = true;
        }

        // The parent id is kept in Tag for the click handler, e.g. ParentSaleId 42 leads to
        // fetching receipt 42 with scope "single".
        if (_receipt.ParentSaleId is int parentId && parentId > 0 && !isFamilyScope)
        {
            PrintParentButton.Visibility = Visibility.Visible;
            PrintParentButton.Tag = parentId;
            anyFamilyAction = true;
        }

        // The row stays hidden unless at least one of the two buttons was made visible.
        if (anyFamilyAction)
            FamilyActionsRow.Visibility = Visibility.Visible;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private async void OnAttachMemberClick(object sender, RoutedEventArgs e)
    {
        // Repeats the constructor's Id rule in case the handler runs while the button is visible.
        if (_receipt.Id <= 0)
        {
            System.Windows.MessageBox.Show("Nota lokal belum tersimpan — member tidak bisa dihubungkan.", "Member");
            return;
        }

        var picker = new OrderAttachMemberWindow(this);
        // Cancelling, or a customer with Id zero or less, returns without any change.
        if (picker.ShowDialog() != true || picker.SelectedCustomer is not { Id: > 0 } member)
            return;

        AttachMemberButton.IsEnabled = false;
        try
        {
            // Assigned only on success, so a failed call leaves the old receipt in place.
            _receipt = await App.Api.AttachOrderCustomerAsync(_receipt.Id, member.Id);
            // The panel is rebuilt from the returned receipt so the attached member appears.
            ReceiptPanel.Children.Clear();
            PosReceiptUi.Fill(ReceiptPanel, _receipt);
            Title = $"Nota — {_receipt.InvoiceNumber}";
            System.Windows.MessageBox.Show(
                $"Member «{member.Name}» sudah terhubung ke nota {_receipt.InvoiceNumber}.",
                "Member",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                ex.Message,
                "Gagal tambah member",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            AttachMemberButton.IsEnabled = true;
        }
    }

    private void OnWhatsAppClick(object sender, RoutedEventArgs e)
    {
        // The prompt receives the on-screen card element together with the receipt data.
        FrameworkElement receiptCard = ReceiptCardBorder;
        var prompt = new PosWhatsAppPromptWindow(_receipt, this, receiptCard);
        // The instructions appear only when the dialog returns true and reports Sent.
        if (prompt.ShowDialog() == true && prompt.Sent)
        {
            System.Windows.MessageBox.Show(
                "Gambar nota sudah disalin.\n\n" +
                "Di WhatsApp Web / Desktop yang terbuka:\n" +
                "1) Pastikan chat pelanggan aktif\n" +
                "2) Tekan Ctrl+V untuk tempel gambar\n" +
                "3) Kirim.",
                "WhatsApp Web",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void OnPrintThisClick(object sender, RoutedEventArgs e)
        => PosReceiptUi.PrintReceipt(_receipt);

    private void OnInvoiceClick(object sender, RoutedEventArgs e)
        => new PosInvoiceWindow(_receipt, owner: this).ShowDialog();

    private async void OnPrintFamilyClick(object sender, RoutedEventArgs e)
    {
        PrintFamilyButton.IsEnabled = false;
        try
        {
            // The "family" scope requests a combined receipt for this Id, which is printed without
            // changing this window.
            var combined = await App.Api.GetPosReceiptAsync(_receipt.Id, "family");
            PosReceiptUi.PrintReceipt(combined);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Cetak gabungan gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            PrintFamilyButton.IsEnabled = true;
        }
    }

    private async void OnPrintParentClick(object sender, RoutedEventArgs e)
    {
        // Returns if Tag holds no positive int.
        if (PrintParentButton.Tag is not int parentId || parentId <= 0)
            return;
        PrintParentButton.IsEnabled = false;
        try
        {
            var parentReceipt = await App.Api.GetPosReceiptAsync(parentId, "single");
            PosReceiptUi.PrintReceipt(parentReceipt);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Cetak induk gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            PrintParentButton.IsEnabled = true;
        }
    }
}
