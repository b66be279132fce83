/*
 * Builds a modal WPF window, entirely in code, that shows the payment history of one order. It has
 * a header with the invoice number, subtitle and status chip, a footer with a close button and an
 * optional combined-receipt button, and a scrollable body with one card per payment. Payments are
 * sorted by paid time, numbered from 1 and turned into cards by BuildRow. Each receipt button
 * fetches a document through App.Api.GetPosReceiptAsync, shows it in a modal PosReceiptWindow
 * owned by this window, then rebuilds the subtitle. The order passed to the constructor is kept in
 * _order for row building and the click handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed class OrderPaymentHistoryWindow : Window
{
    /// <summary>
    /// Kept because BuildRow and the click handlers run after construction and still need the order
    /// id, cashier label and payment-path flags.
    /// </summary>
    private readonly OrderListItem _order;
    /// <summary>
    /// The only element kept for later updates; RefreshSubtitleFromReceipt rewrites its text after
    /// a receipt dialog closes.
    /// </summary>
    private TextBlock? _subtitleText;

    public OrderPaymentHistoryWindow(OrderListItem order, Window? owner = null)
    {
        _order = order;

        Title = "Riwayat pembayaran";
        Owner = owner;
        Width = 580;
        MaxHeight = 720;
        // The window grows with its content up to MaxHeight 720, while the ScrollViewer's own 460
        // cap keeps long histories scrolling inside the body.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = ColorBrush(248, 250, 252);
        FontFamily = UiTheme.Font;
        ShowInTaskbar = false;

        var frame = new Border
        {
            Background = Brushes.White,
            BorderBrush = ColorBrush(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(10),
            Padding = new Thickness(22, 20, 22, 18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.16,
                Color = Color.FromRgb(15, 23, 42),
            },
        };

        // Child order matters here: header (Top) and footer (Bottom) are added before the undocked
        // scroll body, so the body, as last child, fills the space between them.
        var stack = new DockPanel();

        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 16),
            LastChildFill = true,
        };

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = "RIWAYAT PEMBAYARAN",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ColorBrush(2, 132, 199),
        });
        // A blank or whitespace invoice number falls back to the literal "Order".
        titleStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(order.InvoiceNumber) ? "Order" : order.InvoiceNumber,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 2, 0, 0),
        });
        _subtitleText = new TextBlock
        {
            Text = BuildSubtitle(order),
            FontSize = 12,
            Foreground = ColorBrush(100, 116, 139),
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        titleStack.Children.Add(_subtitleText);

        var statusChip = new Border
        {
            Background = StatusChipBg(order),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 4, 0, 0),
            Child = new TextBlock
            {
                Text = order.StatusLabel,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = StatusChipFg(order),
            },
        };
        // The chip is docked right and added before the title stack, so with LastChildFill the
        // title takes the remaining width; reversing the order would stretch the chip instead.
        DockPanel.SetDock(statusChip, Dock.Right);
        header.Children.Add(statusChip);
        header.Children.Add(titleStack);
        DockPanel.SetDock(header, Dock.Top);
        stack.Children.Add(header);

        // Footer actions: lookup nota gabungan order PoS-nya + tutup.
        var footer = new DockPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            LastChildFill = false,
        };

        // IsCancel and IsDefault are both set, so Escape and Enter both activate this button and
        // close the window.
        var closeBtn = new Button
        {
            Content = "Tutup",
            Height = 40,
            Padding = new Thickness(18, 0, 18, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsCancel = true,
            IsDefault = true,
            FontWeight = FontWeights.SemiBold,
        };
        UiTheme.ApplyPrimary(closeBtn);
        closeBtn.Click += (_, _) => Close();
        // Close sits right and the optional receipt button left; LastChildFill is false so neither
        // stretches across the footer.
        DockPanel.SetDock(closeBtn, Dock.Right);
        footer.Children.Add(closeBtn);

        // The combined-receipt button exists only when the order reports family parts; it requests
        // the "family" receipt.
        if (order.HasFamilyParts)
        {
            var receiptBtn = new Button
            {
                Content = "Lihat nota gabungan",
                Height = 40,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Buka nota gabungan order ini",
            };
            UiTheme.ApplySecondary(receiptBtn);
            receiptBtn.Click += OnLihatNotaGabunganClick;
            DockPanel.SetDock(receiptBtn, Dock.Left);
            footer.Children.Add(receiptBtn);
        }

        DockPanel.SetDock(footer, Dock.Bottom);
        stack.Children.Add(footer);

        // Body: daftar riwayat ATAU empty state kalau belum ada riwayat.
        var list = new StackPanel();
        // Null PaidAt maps to MaxValue, so undated payments go last, and Id breaks ties. Example:
        // id 7 at 10:00, id 3 undated, id 5 at 10:00 gives the order 5, 7, 3.
        var sortedPayments = order.Payments.OrderBy(p => p.PaidAt ?? DateTimeOffset.MaxValue).ThenBy(p => p.Id).ToList();
        // With no payments, one explanatory card replaces the rows, so no per-payment receipt
        // buttons appear.
        if (sortedPayments.Count == 0)
        {
            list.Children.Add(new Border
            {
                Background = ColorBrush(248, 250, 252),
                BorderBrush = ColorBrush(226, 232, 240),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(16),
                Child = new TextBlock
                {
                    Text = "Belum ada riwayat pembayaran tercatat untuk order ini.\nRiwayat muncul setelah bayar DP / cicil / lunas dari aplikasi versi baru.",
                    FontSize = 13,
                    Foreground = ColorBrush(100, 116, 139),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20,
                },
            });
        }
        else
        {
            // The step is the 1-based position in the sorted list, shown in each row's chip; it is
            // not the payment id.
            var step = 1;
            foreach (var pay in sortedPayments)
            {
                list.Children.Add(BuildRow(pay, step++));
            }
        }

        // The scrollbar appears only when the rows exceed 460.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 460,
            Content = list,
        };
        stack.Children.Add(scroll);
        frame.Child = stack;
        Content = frame;
    }

    /// <summary>
    /// Joins up to three parts with ", ". Example: blank customer and an order that is not a down
    /// payment gives "Belum ada member, Total " followed by TotalLabel. The remaining-due part is
    /// added only when IsDownPayment is set and RemainingDue is above zero.
    /// </summary>
    private static string BuildSubtitle(OrderListItem order)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(order.Customer))
        {
            parts.Add(order.Customer.Trim());
        }
        else
        {
            parts.Add("Belum ada member");
        }
        parts.Add($"Total {order.TotalLabel}");
        if (order.IsDownPayment && order.RemainingDue > 0)
        {
            parts.Add($"Sisa {order.RemainingDueLabel}");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// PaymentStatus wins over StatusLabel, and both null become empty. Checks run in a fixed order
    /// and the first substring match wins, so "DP lunas" gets the first brush, not the "dp" one.
    /// </summary>
    private static Brush StatusChipBg(OrderListItem order)
    {
        var status = (order.PaymentStatus ?? order.StatusLabel ?? "").Trim().ToLowerInvariant();
        if (status.Contains("lunas") || status.Contains("paid") || status.Contains("selesai"))
        {
            return ColorBrush(236, 253, 245);
        }
        if (status.Contains("menunggu") || status.Contains("pending"))
        {
            return ColorBrush(255, 247, 237);
        }
        if (status.Contains("dp"))
        {
            return ColorBrush(239, 246, 255);
        }
        return ColorBrush(241, 245, 249);
    }

    /// <summary>
    /// Uses the same source and the same check order as StatusChipBg, so each background is paired
    /// with its text color; change both together.
    /// </summary>
    private static Brush StatusChipFg(OrderListItem order)
    {
        var status = (order.PaymentStatus ?? order.StatusLabel ?? "").Trim().ToLowerInvariant();
        if (status.Contains("lunas") || status.Contains("paid") || status.Contains("selesai"))
        {
            return ColorBrush(5, 150, 105);
        }
        if (status.Contains("menunggu") || status.Contains("pending"))
        {
            return ColorBrush(194, 65, 12);
        }
        if (status.Contains("dp"))
        {
            return ColorBrush(2, 132, 199);
        }
        return ColorBrush(71, 85, 105);
    }

    /// <summary>
    /// Kind is trimmed and lowercased before matching. For "initial", a BalanceAfter of 0.01 gives
    /// "DP", while 0.005 or null (treated as 0) gives "Bayar". Unmatched kinds fall back to
    /// pay.KindDisplay.
    /// </summary>
    private static string HistoryKindLabel(OrderPaymentItem pay)
    {
        var k = (pay.Kind ?? "").Trim().ToLowerInvariant();
        var hasRemainingDue = (pay.BalanceAfter ?? 0m) > 0.009m;
        return k switch
        {
            "settlement" => "Pelunasan",
            "installment" => "Cicil",
            "initial" => hasRemainingDue ? "DP" : "Bayar",
            "confirmation" => "Konfirmasi masuk",
            _ => pay.KindDisplay,
        };
    }

    /// <summary>
    /// One card per payment. The accent from KindAccent feeds three derived colors: a darkened
    /// amount, a pale chip background and a darker chip text.
    /// </summary>
    private UIElement BuildRow(OrderPaymentItem pay, int step)
    {
        var kindAccent = KindAccent(pay.Kind);
        var row = new Border
        {
            Background = Brushes.White,
            BorderBrush = ColorBrush(226, 232, 240),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
        };

        var stack = new StackPanel();

        var topRow = new DockPanel { LastChildFill = true };

        // The amount is docked right and added before the label chip, so the chip, as last child,
        // fills the left side.
        var amount = new TextBlock
        {
            Text = pay.AmountLabel,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Darken(kindAccent, 0.15)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        DockPanel.SetDock(amount, Dock.Right);
        topRow.Children.Add(amount);

        var labelChip = new Border
        {
            Background = new SolidColorBrush(Mix(kindAccent, Colors.White, 0.84)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(9, 4, 9, 4),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = $"{step}. {HistoryKindLabel(pay)}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Darken(kindAccent, 0.28)),
            },
        };
        topRow.Children.Add(labelChip);
        stack.Children.Add(topRow);

        stack.Children.Add(new TextBlock
        {
            Text = pay.PaidAtLabel,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 10, 0, 0),
        });

        // Kasir (nama_user dari order receipt, cocok nota-nya) + Diterima (yang catat pembayaran)
        var cashierLabel = _order.CashierLabel;
        if (!string.IsNullOrWhiteSpace(cashierLabel) && cashierLabel != "—")
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"Kasir nota: {cashierLabel}",
                FontSize = 12,
                Foreground = ColorBrush(51, 65, 85),
                Margin = new Thickness(0, 3, 0, 0),
            });
        }
        stack.Children.Add(new TextBlock
        {
            Text = $"Diterima: {pay.RecorderLabel}",
            FontSize = 12,
            Foreground = ColorBrush(100, 116, 139),
            Margin = new Thickness(0, 3, 0, 0),
        });
        // BalanceAfterLabel is appended after a comma only when it is not blank; otherwise only
        // the method shows.
        stack.Children.Add(new TextBlock
        {
            Text = pay.MethodDisplay + (string.IsNullOrWhiteSpace(pay.BalanceAfterLabel) ? "" : $", {pay.BalanceAfterLabel}"),
            FontSize = 11,
            Foreground = ColorBrush(100, 116, 139),
            Margin = new Thickness(0, 2, 0, 0),
        });
        if (!string.IsNullOrWhiteSpace(pay.Note))
        {
            stack.Children.Add(new TextBlock
            {
                Text = pay.Note.Trim(),
                FontSize = 10,
                FontStyle = FontStyles.Italic,
                Foreground = ColorBrush(148, 163, 184),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Action: label tombol nota tergantung jenis pembayaran (pelunasan / cicilan / biasa).
        var kind = (pay.Kind ?? "").Trim().ToLowerInvariant();
        var hasOutstanding = (pay.BalanceAfter ?? 0m) > 0.009m;
        var isSettlement = kind == "settlement";
        // Order-level flags count too, so on a down-payment or installment order every row gets a
        // payment-specific receipt, even an "initial" one. PaymentPath is compared ignoring case.
        // Settlement rows read "Lihat nota pelunasan"; all other such rows read "Lihat nota
        // cicilan".
        var showActionButton = isSettlement || kind == "installment" || hasOutstanding
            || _order.IsDownPayment || _order.WasInstallment
            || string.Equals(_order.PaymentPath, "installment", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_order.PaymentPath, "dp", StringComparison.OrdinalIgnoreCase);
        var receiptBtn = new Button
        {
            Content = !showActionButton
                ? "Lihat nota"
                : isSettlement ? "Lihat nota pelunasan" : "Lihat nota cicilan",
            Height = 32,
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Tag = pay.Id,
        };
        UiTheme.ApplySecondary(receiptBtn);
        // Plain rows request the order receipt without a payment id.
        if (!showActionButton)
        {
            // Row tanpa DP / cicilan: nota lookup by order langsung.
            receiptBtn.Click += OnLihatNotaOrderClick;
        }
        else
        {
            receiptBtn.Click += OnLihatNotaClick;
        }
        stack.Children.Add(receiptBtn);

        row.Child = stack;
        return row;
    }

    /// <summary>
    /// The button stays disabled through both the fetch and the modal dialog, so repeated clicks
    /// cannot start a second request. Finally re-enables it even when the fetch fails, and any
    /// exception message is shown as a warning.
    /// </summary>
    private async void OnLihatNotaGabunganClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }
        btn.IsEnabled = false;
        try
        {
            var doc = await App.Api.GetPosReceiptAsync(_order.Id, "family");
            var win = new PosReceiptWindow(doc) { Owner = this };
            win.ShowDialog();
            // This runs only after ShowDialog returns, that is, once the receipt window is closed.
            RefreshSubtitleFromReceipt(win);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Nota", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same flow as the combined receipt, but in "single" mode with no payment id.
    /// </summary>
    private async void OnLihatNotaOrderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }
        btn.IsEnabled = false;
        try
        {
            var doc = await App.Api.GetPosReceiptAsync(_order.Id, "single");
            var win = new PosReceiptWindow(doc) { Owner = this };
            win.ShowDialog();
            RefreshSubtitleFromReceipt(win);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Nota", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private async void OnLihatNotaClick(object sender, RoutedEventArgs e)
    {
        // A sender that is not a Button, or a Tag that is not a positive int, ends the click
        // silently without any request.
        if (sender is not Button btn || btn.Tag is not int paymentId || paymentId <= 0)
        {
            return;
        }
        btn.IsEnabled = false;
        try
        {
            // Passing the payment id scopes the "single" receipt to this one payment.
            var doc = await App.Api.GetPosReceiptAsync(_order.Id, "single", paymentId);
            var win = new PosReceiptWindow(doc) { Owner = this };
            win.ShowDialog();
            RefreshSubtitleFromReceipt(win);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Nota", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Setelah nota ditutup, subtitle di-update dari data customer order.
    /// </summary>
    private void RefreshSubtitleFromReceipt(PosReceiptWindow win)
    {
        // Runs only when the customer is non-blank and the subtitle exists. The text is rebuilt
        // from _order's current values, so it changes only if those values changed while the
        // dialog was open.
        if (!string.IsNullOrWhiteSpace(_order.Customer) &&
            _subtitleText is not null)
        {
            _subtitleText.Text = BuildSubtitle(_order);
        }
    }

    private static Color KindAccent(string kind)
    {
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "initial"     => Color.FromRgb(2, 132, 199),   // sky
            "installment" => Color.FromRgb(217, 119, 6),   // amber
            "settlement"  => Color.FromRgb(5, 150, 105),   // emerald
            "confirmation" => Color.FromRgb(124, 58, 237), // violet
            _             => Color.FromRgb(100, 116, 139)  // slate (manual/unknown)
        };
    }

    /// <summary>
    /// Every call creates a new brush; none are shared between elements.
    /// </summary>
    private static SolidColorBrush ColorBrush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// Linear interpolation from a (t = 0) to b (t = 1), with t clamped to that range. The byte
    /// cast truncates fractions, and the result is always opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Scales each channel by (1 - amount): 0 leaves the color unchanged and 1 gives black. The
    /// amount is clamped first, so the result stays in byte range.
    /// </summary>
    private static Color Darken(Color c, double amount)
    {
        amount = Math.Clamp(amount, 0.0, 1.0);
        return Color.FromRgb((byte)(c.R * (1 - amount)), (byte)(c.G * (1 - amount)), (byte)(c.B * (1 - amount)));
    }
}
