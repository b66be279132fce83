/*
 * Shared building blocks for the logistics admin tabs: factories for themed buttons, inputs,
 * captions, chips, cards and scroll wrappers, plus number and label formatting in Indonesian or
 * invariant culture. Server work is wrapped by GuardedAsync or RunRequestAsync. Both turn
 * exceptions into a red message through Flash, which writes to the shared flash banner and
 * restarts its timer. Other helpers split a line's remaining quantity between the customer-PO and
 * restock buckets, load row thumbnails off the UI thread, save and open packing PDFs, and mark the
 * selected row in a master list.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Potongan kecil UI yang dipakai bersama oleh semua tab logistik.</summary>
public sealed partial class LogisticsAdminView
{
    /// <summary>
    /// Indonesian culture, used for number and date text in these tabs.
    /// </summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");
    private static readonly CornerRadius PembelianBox = new(4);
    private static readonly CornerRadius PembelianCard = new(6);

    /// <summary>Panel form "Catat cepat" di tab Receiving.</summary>
    private readonly StackPanel FastPanel = new();

    /// <summary>
    /// Shortcut to the app-wide API client.
    /// </summary>
    private static NativeApiClient _api => App.Api;

    /// <summary>
    /// Parses a colour string such as "#0F172A" and builds a new brush on every call.
    /// </summary>
    private static SolidColorBrush Hex(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Turns " · " separators into commas and trims the result; null gives an empty string.
    /// </summary>
    private static string CleanLabel(string? label) =>
        (label ?? string.Empty).Replace(" · ", ", ").Trim();

    /// <summary>
    /// Uses Indonesian grouping with up to three decimals and no trailing zeros. For example,
    /// 1234.5 becomes "1.234,5".
    /// </summary>
    private static string Fmt(decimal value) => value.ToString("#,##0.###", IdCulture);

    /// <summary>
    /// Uses invariant culture with no grouping. For example, 1234.5 becomes "1234.5" whatever the
    /// machine culture is.
    /// </summary>
    private static string RestockNum(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Sisa qty yang belum masuk untuk satu baris, per jalur (PO pelanggan / restock gudang).</summary>
    private static decimal NetRemaining(PurchaseOrderLineDto line, string bucket)
    {
        // A line counts as split when either target is positive. An unsplit line reports 0 for
        // "po" and keeps its whole QtyRemaining in every other bucket. For example, an unsplit
        // line with QtyRemaining 5 gives po 0 and restock 5.
        var split = line.QtyPoTarget > 0 || line.QtyRestockTarget > 0;
        var remaining = !split
            ? (bucket == "po" ? 0m : line.QtyRemaining)
            : bucket == "po" ? line.QtyRemainingPo : line.QtyRemainingRestock;
        // Negative remainders are clamped to 0.
        return Math.Max(0m, remaining);
    }

    private Button PrimaryButton(string text)
    {
        var button = new Button { Content = text, Height = 36, Padding = new Thickness(16, 0, 16, 0), Cursor = Cursors.Hand };
        UiTheme.ApplyPrimary(button);
        return button;
    }

    private Button SecondaryButton(string text)
    {
        var button = new Button { Content = text, Height = 36, Padding = new Thickness(16, 0, 16, 0), Cursor = Cursors.Hand };
        UiTheme.ApplySecondary(button);
        return button;
    }

    /// <summary>
    /// Same as PrimaryButton, with the click handler attached.
    /// </summary>
    private Button PrimaryBtn(string text, RoutedEventHandler onClick)
    {
        var button = PrimaryButton(text);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// With the default NaN width the box stretches to fill its container; an explicit width
    /// left-aligns it at that width.
    /// </summary>
    private TextBox Input(string text, double width = double.NaN) => new()
    {
        Text = text,
        Width = width,
        Height = 34,
        Padding = new Thickness(8, 0, 8, 0),
        VerticalContentAlignment = VerticalAlignment.Center,
        FontSize = 13,
        BorderBrush = UiTheme.BorderSubtle,
        HorizontalAlignment = double.IsNaN(width) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left
    };

    private static TextBlock FieldCaption(string text, double top = 0) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = UiTheme.TextMuted,
        Margin = new Thickness(0, top, 0, 6),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Puts a caption above a fresh empty input. The input is returned through box so the caller
    /// can read its text later.
    /// </summary>
    private StackPanel FieldBlock(string label, out TextBox box, double width = 200)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 10), Width = width };
        stack.Children.Add(FieldCaption(label));
        box = Input(string.Empty);
        stack.Children.Add(box);
        return stack;
    }

    private static TextBlock TextBlockMuted(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = UiTheme.TextMuted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 12)
    };

    private static TextBlock TextBlockDanger(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = UiTheme.Danger,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 12)
    };

    private static TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.Bold,
        Foreground = UiTheme.TextPrimary,
        Margin = new Thickness(0, 12, 0, 8)
    };

    private static Border Divider() => new()
    {
        Height = 1,
        Background = UiTheme.BorderSubtle,
        Margin = new Thickness(12, 0, 12, 0)
    };

    private static ScrollViewer Scroll(UIElement content) => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Content = content
    };

    private static Border MetaPill(string text) => new()
    {
        Background = Brushes.White,
        BorderBrush = UiTheme.BorderSubtle,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(10, 4, 10, 4),
        Margin = new Thickness(0, 0, 6, 6),
        Child = new TextBlock { Text = text, FontSize = 12, Foreground = UiTheme.TextPrimary, TextWrapping = TextWrapping.Wrap }
    };

    private static Border CountChip(string text) => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(0, 0, 6, 0),
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)) }
    };

    private static StackPanel StatusChipRow(string? status)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The status is trimmed and lower-cased before matching, so " Approved " maps to
        // "Disetujui". An unknown status is shown as given, and a blank one as a dash. The badge
        // receives both the label and the raw status.
        var label = (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "draft" => "Draft",
            "pending" or "pending_approval" => "Menunggu persetujuan",
            "approved" or "ordered" => "Disetujui",
            "partially_received" or "partial" => "Diterima sebagian",
            "received" or "completed" or "closed" => "Selesai",
            "cancelled" => "Ditolak",
            _ => string.IsNullOrWhiteSpace(status) ? "—" : status!
        };
        row.Children.Add(PembelianStatusBadge(label, status));
        return row;
    }

    /// <summary>
    /// Builds a white bordered card with a title strip (bottom border) above the content;
    /// ClipToBounds clips children to the card's bounds.
    /// </summary>
    private static Border CardWithHeader(string title, UIElement content)
    {
        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10),
            Child = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = UiTheme.TextPrimary }
        });
        stack.Children.Add(content);
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = stack
        };
    }

    private Button PaneToggle(string label, string key, string current, Func<Task> onClick)
    {
        // The active state is fixed when the button is built and compared without case. Clicking
        // the already active pane does nothing, so onClick runs only when switching to another
        // pane.
        var active = string.Equals(key, current, StringComparison.OrdinalIgnoreCase);
        var button = active ? PrimaryButton(label) : SecondaryButton(label);
        button.Height = 30;
        button.FontSize = 12;
        button.Margin = new Thickness(0, 0, 6, 0);
        button.Click += async (_, _) =>
        {
            if (!active)
                await onClick();
        };
        return button;
    }

    private void ShowHostMessage(string text)
    {
        // Replaces everything in the host with a single muted message.
        _host.Children.Clear();
        _host.Children.Add(TextBlockMuted(text));
    }

    private void Flash(string message, bool isError = false)
    {
        _flashText.Text = message;
        _flashText.Foreground = isError ? new SolidColorBrush(Color.FromRgb(153, 27, 27)) : new SolidColorBrush(Color.FromRgb(6, 95, 70));
        _flash.Background = isError ? new SolidColorBrush(Color.FromRgb(254, 226, 226)) : new SolidColorBrush(Color.FromRgb(236, 253, 245));
        _flash.Visibility = Visibility.Visible;
        // Stopping then starting restarts the timer, so its interval counts from the latest
        // message.
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    /// <summary>Jalankan aksi ke server; galat tampil sebagai flash merah, bukan crash.</summary>
    private async Task GuardedAsync(Func<Task> action)
    {
        // Any exception from the action, server errors included, becomes a red flash message and
        // is not rethrown.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Flash(ex.Message, true);
        }
    }

    private async Task RunRequestAsync(Func<Task> action, Action<bool>? done = null)
    {
        // done runs after both success and failure and receives the outcome; an exception thrown
        // by done itself is not caught here.
        var success = false;
        try
        {
            await action();
            success = true;
        }
        catch (Exception ex)
        {
            Flash(ex.Message, true);
        }

        done?.Invoke(success);
    }

    private async Task<List<PurchaseCourierDto>> LoadCouriersSafeAsync()
    {
        // Any failure yields an empty list, so the courier choices appear empty instead of showing
        // an error.
        try
        {
            return await App.Api.GetPurchaseCouriersAsync();
        }
        catch
        {
            return new List<PurchaseCourierDto>();
        }
    }

    /// <summary>Muat thumbnail baris secara lazy (di luar thread UI).</summary>
    private static async Task LoadPoLineThumbsAsync(List<(Image Target, string Url)> jobs)
    {
        // Jobs run one at a time. Each decode runs on the thread pool at 160 px width, and the
        // Image source is set after the await on the calling context. A null bitmap leaves the
        // target unchanged.
        foreach (var (target, url) in jobs)
        {
            var bmp = await Task.Run(() => NativeImageLoader.LoadBitmap(url, decodeWidth: 160));
            if (bmp != null)
                target.Source = bmp;
        }
    }

    /// <summary>Tanya lokasi simpan, unduh PDF lewat <paramref name="download"/>, lalu buka.</summary>
    private async Task SavePackingPdfAsync(string fileName, Func<string, Task<string>> download)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = fileName,
            DefaultExt = ".pdf",
            Filter = "PDF (*.pdf)|*.pdf"
        };
        // Cancelling the dialog returns without downloading anything.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        await GuardedAsync(async () =>
        {
            // download receives the chosen path and returns the path actually written. That
            // returned path is the one reported and opened with the shell's default handler.
            var path = await download(dialog.FileName);
            Flash("PDF disimpan: " + path, false);
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        });
    }

    /// <summary>Tandai baris master yang dipilih (Tag = id).</summary>
    private static void HighlightMaster(StackPanel masterStack, int id)
    {
        foreach (var child in masterStack.Children.OfType<Border>())
        {
            // Only Border children count. The one whose Tag equals the int id gets the blue
            // selected look and all others are reset, so calling this again moves the highlight.
            var selected = child.Tag is int tag && tag == id;
            child.Background = selected ? new SolidColorBrush(Color.FromRgb(240, 249, 255)) : Brushes.White;
            child.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(2, 132, 199)) : UiTheme.BorderSubtle;
        }
    }
}
