/*
 * Asks whether an additional order should be merged into its source invoice or kept as a separate
 * one, and reports the answer through MergeIntoParent.
 */
using System;
using System.Windows;

namespace Bravatix.Native.Views;

public partial class PosPesanLagiNotaChoiceWindow : Window
{
    /// <summary>
    /// Both buttons set DialogResult to true, so read this flag to tell them apart. Closing the
    /// window any other way leaves it false.
    /// </summary>
    public bool MergeIntoParent { get; private set; }

    public PosPesanLagiNotaChoiceWindow(string sourceInvoice, string nextInvoice, Window? owner = null)
    {
        InitializeComponent();
        Owner = owner;

        // Blank invoice numbers are replaced by generic wording so the question still reads
        // sensibly.
        var src = string.IsNullOrWhiteSpace(sourceInvoice) ? "nota asal" : sourceInvoice.Trim();
        var next = string.IsNullOrWhiteSpace(nextInvoice) ? "nota tambahan" : nextInvoice.Trim();
        BodyText.Text = $"Mau digabung ke {src} jadi satu nota (total digabung),\n" +
                        $"atau tetap dipisah sebagai {next}?";
    }

    private void OnGabungClick(object sender, RoutedEventArgs e)
    {
        MergeIntoParent = true;
        // Setting DialogResult only works on a window opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void OnPisahClick(object sender, RoutedEventArgs e)
    {
        MergeIntoParent = false;
        DialogResult = true;
        Close();
    }
}
