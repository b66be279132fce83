/*
 * Builds a placeholder card for a module shown in the shell. The card is a white rounded border
 * holding the label as a bold heading, above a message picked by module key. The listed keys get
 * fixed messages, and any other key gets a message quoting that key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal static class ShellView
{
    public static UIElement ForModule(string module, string label, SessionResponse? session = null)
    {
        // Unmatched keys reach the default arm, which embeds the raw module key in quotes.
        var body = module switch
        {
            "admin-token" =>
                "Token karyawan hanya di Chrome:\nhttps://app.portal.example/admin/approval-token",
            "manual" =>
                "Panduan lengkap di Chrome:\nhttps://app.portal.example/panduan",
            "edukasi" =>
                "Materi edukasi di Chrome:\nhttps://app.portal.example/edukasi",
            "web-fallback" =>
                "Menu ini belum terhubung ke modul native. Coba restart aplikasi setelah update, atau buka ulang dari menu.",
            _ =>
                $"Modul \"{module}\" belum tersedia di native WPF.\n\nKalau ini Kasir/POS/marketplace/SPK — pastikan API navigation sudah di-deploy."
        };

        // The margin separates the card from its host, and the padding keeps the text off the
        // rounded edges.
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(16),
            Padding = new Thickness(24),
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = UiTheme.Font,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Wrapping lets long messages fit the card width, while the embedded newlines force line
        // breaks.
        panel.Children.Add(new TextBlock
        {
            Text = body,
            FontFamily = UiTheme.Font,
            FontSize = 14,
            Foreground = UiTheme.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22
        });

        card.Child = panel;
        return card;
    }
}
