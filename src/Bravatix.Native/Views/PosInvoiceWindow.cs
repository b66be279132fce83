/*
 * A window that previews a POS receipt as an A4 invoice or a proforma and can print it or save it
 * as a PDF. PosInvoiceUi does the preview, the printing and the PDF bytes, always from the same
 * receipt and the current state of the proforma checkbox. The paper choice is used only for
 * printing. Ticking or unticking the proforma box rebuilds the preview, and print or save errors
 * appear in warning message boxes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Pratinjau invoice A4 / proforma dari nota POS: cetak atau simpan PDF.</summary>
public sealed class PosInvoiceWindow : Window
{
    private readonly PosReceipt _receipt;
    private readonly StackPanel _docHost = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 16) };
    private readonly CheckBox _proformaCheck = new() { Content = "Proforma", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly ComboBox _paperCombo = new() { Width = 120, Margin = new Thickness(0, 0, 8, 0) };

    public PosInvoiceWindow(PosReceipt receipt, Window? owner = null)
    {
        _receipt = receipt;
        Owner = owner;
        Title = "Invoice " + receipt.InvoiceNumber;
        Width = 860;
        Height = 900;
        // Centres on the owner when one is given, otherwise on the screen.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));

        _paperCombo.ItemsSource = InvoicePaperOption.Defaults;
        // The entry at index 1 of InvoicePaperOption.Defaults is preselected.
        _paperCombo.SelectedIndex = 1;
        // Both events re-render, so the preview always matches the checkbox.
        _proformaCheck.Checked += (_, _) => Render();
        _proformaCheck.Unchecked += (_, _) => Render();

        var printButton = new Button { Content = "Cetak", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        printButton.Click += (_, _) => OnPrint();
        var pdfButton = new Button { Content = "Simpan PDF", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        pdfButton.Click += (_, _) => OnSavePdf();
        // IsCancel lets the Escape key press this button.
        var closeButton = new Button { Content = "Tutup", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
        closeButton.Click += (_, _) => Close();

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 10) };
        toolbar.Children.Add(_proformaCheck);
        toolbar.Children.Add(new TextBlock { Text = "Kertas", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        toolbar.Children.Add(_paperCombo);
        toolbar.Children.Add(printButton);
        toolbar.Children.Add(pdfButton);
        toolbar.Children.Add(closeButton);

        var root = new DockPanel();
        var toolbarBorder = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = toolbar,
        };
        // The toolbar docks to the top; the ScrollViewer added last fills the rest of the
        // DockPanel.
        DockPanel.SetDock(toolbarBorder, Dock.Top);
        root.Children.Add(toolbarBorder);
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _docHost,
        });
        Content = root;

        // The first render runs after the layout exists, because Render writes into _docHost.
        Render();
    }

    /// <summary>
    /// IsChecked is bool?; a null value counts as not proforma.
    /// </summary>
    private bool IsProforma => _proformaCheck.IsChecked == true;

    private void Render()
    {
        // Cleared first so that Fill does not stack a second preview under the old one.
        _docHost.Children.Clear();
        PosInvoiceUi.Fill(_docHost, _receipt, IsProforma);
    }

    private void OnPrint()
    {
        try
        {
            // Passes null for the paper when the selected item is not an InvoicePaperOption.
            PosInvoiceUi.Print(_receipt, IsProforma, _paperCombo.SelectedItem as InvoicePaperOption);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cetak invoice gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSavePdf()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = (IsProforma ? "Proforma-" : "Invoice-") + SafeFileName(_receipt.InvoiceNumber) + ".pdf",
        };
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            // The PDF is rendered only after a path has been chosen, and rendering or writing
            // failures land in the catch block.
            File.WriteAllBytes(dlg.FileName, PosInvoiceUi.RenderToPdfBytes(_receipt, IsProforma));
            MessageBox.Show(this, "PDF tersimpan:\n" + dlg.FileName, "Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Simpan PDF gagal", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string SafeFileName(string? value)
    {
        // A null or blank invoice number falls back to "nota"; every invalid file-name character
        // is then replaced with '-'.
        var text = string.IsNullOrWhiteSpace(value) ? "nota" : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            text = text.Replace(c, '-');
        return text;
    }
}
