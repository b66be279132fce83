/*
 * Builds the WPF pieces of the purchase tables in the logistics admin view: one-row layouts for
 * purchase-order details and sales POs, the column grids and headers they sit in, status badges,
 * clickable row borders, card, footer and empty-state elements, and the toggles above the list.
 * Each row builder places its cells in a Grid through a local Add helper and then wraps that grid
 * in PembelianRowBorder, which opens the same detail as the row's "Buka" button. Widths below 20
 * become star weights and larger ones become fixed pixels, so a header and a row built from the
 * same width list line up. The list stack reads and rewrites the shared fields _fpPane,
 * _selectedPoId and _selectedSalesPoId, then reloads through SwitchTabAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView
{
    /// <summary>
    /// Builds one purchase-order row with nine columns: date, title and requester, kind, supplier
    /// and invoice, item count, deadline, shipping, status badge and the open button. The 90, 110,
    /// 110 and 88 widths are pixels and the rest are star weights.
    /// </summary>
    private System.Windows.Controls.Border BuildPembelianFpRow(PurchaseOrderDetailDto po)
    {
        // The click handlers below close over this local and read its Id only when they are
        // clicked.
        var captured = po;
        var grid = PembelianColGrid(90, 1.3, 0.8, 1.2, 0.7, 110, 1, 110, 88);

        // Sets the attached Grid.Column before adding the element, so the index must fall within
        // the nine column definitions; WPF places an out-of-range index in the last column.
        void Add(int column, UIElement element)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        Add(0, new TextBlock
        {
            Text = captured.DateLabel,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            VerticalAlignment = VerticalAlignment.Center
        });

        var transaksi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        transaksi.Children.Add(new TextBlock
        {
            Text = captured.ListTitle,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.Brand700,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The requester line is added only when it is non-blank, so this cell has either one or
        // two lines.
        if (!string.IsNullOrWhiteSpace(captured.Requester))
        {
            transaksi.Children.Add(new TextBlock
            {
                Text = captured.Requester,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Add(1, transaksi);

        Add(2, new TextBlock
        {
            Text = captured.KindShort,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            VerticalAlignment = VerticalAlignment.Center
        });

        var supplier = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        supplier.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(captured.SupplierName) ? "—" : captured.SupplierName,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // A blank supplier invoice number shows the "Menunggu barang masuk" placeholder in its
        // place.
        supplier.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(captured.SupplierInvoiceNo)
                ? "Menunggu barang masuk"
                : captured.SupplierInvoiceNo,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Add(3, supplier);

        // A null ItemCount is shown as "0 item".
        Add(4, new TextBlock
        {
            Text = $"{captured.ItemCount ?? 0} item",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            VerticalAlignment = VerticalAlignment.Center
        });

        var deadlineStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Exact, case-sensitive match, so only the statuses "received" and "cancelled" count as
        // done and suppress the deadline hint.
        var isDone = captured.Status == "received" || captured.Status == "cancelled";
        deadlineStack.Children.Add(new TextBlock
        {
            Text = captured.DeadlineText,
            FontSize = 13,
            FontWeight = captured.DeadlineDate.HasValue ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = captured.IsOverdue
                ? new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C))
                : new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37))
        });
        // The hint appears only for an order that is not done and has a deadline date. For
        // example, status "ordered" with a date gives two lines, while "received" with a date
        // gives one.
        if (!isDone && captured.DeadlineDate.HasValue)
        {
            deadlineStack.Children.Add(new TextBlock
            {
                Text = captured.DeadlineHint,
                FontSize = 11,
                Foreground = captured.IsOverdue
                    ? new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C))
                    : new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        Add(5, deadlineStack);

        // Wrapping is capped by MaxHeight and trimmed with an ellipsis, so the tooltip carries the
        // full shipping text.
        Add(6, new TextBlock
        {
            Text = captured.ShippingText,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 34,
            ToolTip = captured.ShippingText
        });

        // The badge shows the short label but takes its colour from the raw Status code.
        var status = PembelianStatusBadge(captured.StatusShort, captured.Status);
        status.VerticalAlignment = VerticalAlignment.Center;
        Add(7, status);

        var btnOpen = SecondaryButton("Buka");
        btnOpen.Height = 30;
        btnOpen.Padding = new Thickness(12, 0, 12, 0);
        btnOpen.FontSize = 11;
        btnOpen.HorizontalAlignment = HorizontalAlignment.Right;
        // Marks the event handled and opens the detail. The row's own mouse-up handler ignores
        // clicks that come from inside a button, so one click opens the detail once.
        btnOpen.Click += async (_, e) => { e.Handled = true; await OpenPreOrderDetailAsync(captured.Id); };
        Add(8, btnOpen);

        // A click anywhere else on the row opens the same detail as the button.
        return PembelianRowBorder(grid, async () => await OpenPreOrderDetailAsync(captured.Id));
    }

    /// <summary>
    /// Builds one sales-PO row with seven columns: date, number and item count, cashier, customer
    /// and phone, invoice number and sub-label, status badge and the open button.
    /// </summary>
    private System.Windows.Controls.Border BuildPembelianSalesPoRow(SalesPurchaseOrderDto spo)
    {
        var captured = spo;
        // Seven arguments bind to the fixed seven-parameter overload rather than the params one,
        // so columns 0, 5 and 6 are pixels and columns 1 to 4 are stars.
        var grid = PembelianColGrid(90, 1.3, 1, 1.1, 1.2, 130, 88);

        void Add(int column, UIElement element)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        Add(0, new TextBlock
        {
            Text = captured.DateLabel,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            VerticalAlignment = VerticalAlignment.Center
        });

        var nomor = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nomor.Children.Add(new TextBlock
        {
            Text = captured.Number,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.Brand700,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        nomor.Children.Add(new TextBlock
        {
            Text = captured.ItemCountLabel,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 2, 0, 0)
        });
        Add(1, nomor);

        Add(2, new TextBlock
        {
            Text = captured.CashierLabel,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var customer = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        customer.Children.Add(new TextBlock
        {
            Text = captured.CustomerLabel,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The phone line is added only when ShowCustomerPhone is set.
        if (captured.ShowCustomerPhone)
        {
            customer.Children.Add(new TextBlock
            {
                Text = captured.CustomerPhoneLabel,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Add(3, customer);

        var nota = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nota.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(captured.InvoiceNumber) ? "—" : captured.InvoiceNumber,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        nota.Children.Add(new TextBlock
        {
            Text = captured.NotaSubLabel,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Add(4, nota);

        // The label falls back from ApprovalLabel to StatusLabel, then Status, then a dash. The
        // tone comes from Bucket, or from the label itself when Bucket is null. For example, a
        // null Bucket with the label "Disetujui" gives the key "disetujui", which is blue.
        var status = PembelianStatusBadge(
            captured.ApprovalLabel ?? captured.StatusLabel ?? captured.Status ?? "—",
            captured.Bucket);
        status.VerticalAlignment = VerticalAlignment.Center;
        Add(5, status);

        var btnOpen = SecondaryButton("Buka");
        btnOpen.Height = 30;
        btnOpen.Padding = new Thickness(12, 0, 12, 0);
        btnOpen.FontSize = 11;
        btnOpen.HorizontalAlignment = HorizontalAlignment.Right;
        btnOpen.Click += async (_, e) => { e.Handled = true; await OpenSalesPoDetailAsync(captured.Id); };
        Add(6, btnOpen);

        return PembelianRowBorder(grid, async () => await OpenSalesPoDetailAsync(captured.Id));
    }

    /// <summary>
    /// Units here depend on position, not value: columns 0, 5 and 6 are pixels and columns 1 to 4
    /// are stars, whatever numbers are passed.
    /// </summary>
    private static Grid PembelianColGrid(double c0, double c1, double c2, double c3, double c4, double c5, double c6)
        => new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(c0) },
                new ColumnDefinition { Width = new GridLength(c1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(c2, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(c3, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(c4, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(c5) },
                new ColumnDefinition { Width = new GridLength(c6) }
            }
        };

    /// <summary>
    /// Each width below 20 becomes a star weight and any other becomes pixels. For example, 1.3
    /// gives 1.3* and 110 gives 110 px, so a pixel width under 20 cannot be expressed.
    /// </summary>
    private static Grid PembelianColGrid(params double[] widths)
    {
        var grid = new Grid();
        foreach (var width in widths)
        {
            grid.ColumnDefinitions.Add(
                width < 20 ? new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) }
                           : new ColumnDefinition { Width = new GridLength(width) });
        }

        return grid;
    }

    /// <summary>
    /// Applies the same below-20 rule as the params grid, and its 16/12 padding matches the row
    /// border's padding. Headers built from the same widths as the rows therefore line up column
    /// for column.
    /// </summary>
    private static Border PembelianColumnHeader(params (string Text, double Width)[] cols)
    {
        var header = new Grid();
        for (var i = 0; i < cols.Length; i++)
        {
            var (text, width) = cols[i];
            header.ColumnDefinitions.Add(
                width < 20 ? new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) }
                           : new ColumnDefinition { Width = new GridLength(width) });
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each header text goes into the column with its own index, so the tuple order defines
            // the column order.
            Grid.SetColumn(tb, i);
            header.Children.Add(tb);
        }

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12),
            Child = header
        };
    }

    /// <summary>
    /// Group separator carrying a date label, with a top border that divides it from the rows
    /// above.
    /// </summary>
    private static Border PembelianDateHeader(string label) => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
        BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(16, 10, 16, 8),
        Child = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
        }
    };

    private static Border PembelianStatusBadge(string text, string? toneKey)
    {
        // The key is the tone key or, failing that, the text, trimmed and lowercased with
        // invariant culture. It is matched against status codes and Indonesian labels. For
        // example, " Received " becomes "received", which is green, and any unmatched key falls to
        // the neutral gray pair.
        var key = (toneKey ?? text).Trim().ToLowerInvariant();
        (Color bg, Color fg) tone = key switch
        {
            "pending" or "pending_approval" or "belum disetujui" or "menunggu" or "menunggu owner" or "draft" =>
                (Color.FromRgb(254, 243, 199), Color.FromRgb(146, 64, 14)),
            "ordered" or "dipesan" or "approved" or "disetujui" =>
                (Color.FromRgb(219, 234, 254), Color.FromRgb(30, 64, 175)),
            "selesai" or "received" or "fulfilled" or "completed" or "done" or "closed" =>
                (Color.FromRgb(236, 253, 245), Color.FromRgb(6, 95, 70)),
            "partial" or "sebagian" or "partially_received" =>
                (Color.FromRgb(255, 237, 213), Color.FromRgb(154, 52, 18)),
            "ditolak" or "cancelled" =>
                (Color.FromRgb(254, 226, 226), Color.FromRgb(153, 27, 27)),
            _ => (Color.FromRgb(241, 245, 249), Color.FromRgb(71, 85, 105))
        };

        return new Border
        {
            Background = new SolidColorBrush(tone.bg),
            BorderBrush = new SolidColorBrush(tone.fg) { Opacity = 0.25 },
            BorderThickness = new Thickness(1),
            CornerRadius = PembelianBox,
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(tone.fg)
            }
        };
    }

    /// <summary>
    /// Wraps a row's content in a border that highlights on hover and awaits onOpen on a
    /// left-button release.
    /// </summary>
    private Border PembelianRowBorder(UIElement child, Func<Task> onOpen)
    {
        // Background is Transparent rather than null, which keeps the empty areas of the row
        // hit-testable for hover and clicks.
        var row = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = child
        };

        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(240, 249, 255));
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += async (_, e) =>
        {
            // If the original source sits inside any Button, the event is left unhandled so only
            // the button's Click acts.
            if (e.OriginalSource is DependencyObject dep && FindAncestorButton(dep) is not null)
                return;
            // Marking the event handled stops it bubbling to the containers around the row.
            e.Handled = true;
            await onOpen();
        };

        return row;
    }

    /// <summary>
    /// Walks up the visual tree from the element itself and returns the nearest Button, or null
    /// once the root is passed.
    /// </summary>
    private static Button? FindAncestorButton(DependencyObject? current)
    {
        while (current is not null)
        {
            if (current is Button b)
                return b;
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// White card that clips its content to its bounds.
    /// </summary>
    private static Border PembelianTableCard(UIElement child) => new()
    {
        Background = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
        BorderThickness = new Thickness(1),
        CornerRadius = PembelianCard,
        ClipToBounds = true,
        Child = child
    };

    private static Border PembelianFooter(string text) => new()
    {
        BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
        BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(16, 10, 16, 10),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>
    /// Centred empty-state message with 48 px above and below; the text wraps on narrow widths.
    /// </summary>
    private static TextBlock PembelianEmpty(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
        FontSize = 13,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 48, 0, 48),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Requests the overview with true when _adminPage is "approval", then passes the data on with
    /// a true flag.
    /// </summary>
    private async Task<UIElement> BuildFakturTwoPaneAsync()
    {
        var data = await App.Api.GetPurchaseOrderOverviewAsync(_adminPage == "approval");
        return BuildPembelianPreOrderLike(data, true);
    }

    /// <summary>
    /// Builds two toggle rows from _fpPane: section (invoices or PO) and pane (active or history).
    /// The values used are "open", "history", "sales_po" and "sales_po_history"; any other value
    /// falls into the invoice section and the active pane.
    /// </summary>
    private StackPanel BuildFpListStack(PurchaseOrderOverviewResponse data)
    {
        var stack = new StackPanel();
        var section = _fpPane is "sales_po" or "sales_po_history" ? "po" : "fp";

        var sectionToggle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Switching to the invoice section resets to its active pane, clears the selected sales PO
        // and reloads.
        sectionToggle.Children.Add(PaneToggle("Faktur Aktif", "fp", section, async () =>
        {
            _fpPane = "open";
            _selectedSalesPoId = null;
            await SwitchTabAsync("po");
        }));
        // Switching to the PO section opens its active pane, clears the selected purchase order
        // and reloads.
        sectionToggle.Children.Add(PaneToggle("PO", "po", section, async () =>
        {
            _fpPane = "sales_po";
            _selectedPoId = null;
            await SwitchTabAsync("po");
        }));
        stack.Children.Add(sectionToggle);

        var paneRaw = _fpPane is "history" or "sales_po_history" ? "history" : "aktif";
        var paneToggle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Keeps the current section and picks its active value. For example, the PO section
        // becomes "sales_po".
        paneToggle.Children.Add(PaneToggle("Aktif", "aktif", paneRaw, async () =>
        {
            _fpPane = section == "po" ? "sales_po" : "open";
            await SwitchTabAsync("po");
        }));
        paneToggle.Children.Add(PaneToggle("Riwayat", "history", paneRaw, async () =>
        {
            _fpPane = section == "po" ? "sales_po_history" : "history";
            await SwitchTabAsync("po");
        }));
        stack.Children.Add(paneToggle);

        // The PO section renders the sales-PO list and every other value renders the invoice list,
        // each told whether the history pane is active.
        if (section == "po")
            return BuildSalesPoListPane(stack, data, _fpPane == "sales_po_history");

        return BuildFakturListPane(stack, data, _fpPane == "history");
    }
}
