/*
 * A modal window collects, for each picked line, how many units were wrong, plus one note shared
 * by all of them. The constructor builds one card per item and keeps each quantity box in `_rows`
 * next to its line. The submit button runs `TryAccept`, which checks the note and every box. Only
 * when all checks pass does it fill `Reports`, set `DialogResult` to true and close. Callers
 * should read `Reports` and `Notes` after `ShowDialog` returns true; otherwise `Reports` stays
 * empty.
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

public sealed class WrongItemReportDialog : Window
{
    private readonly TextBox _notesBox;
    /// <summary>
    /// Pairs each item with its input box in the order the items arrived, so `TryAccept` reads the
    /// boxes and builds reports in that same order.
    /// </summary>
    private readonly List<(WarehousePickLineItem Line, TextBox QtyBox)> _rows = new();

    public string Notes => _notesBox.Text.Trim();
    /// <summary>
    /// Starts as an empty array and is replaced only by a fully validated submission, so a dialog
    /// closed from the title bar leaves it empty.
    /// </summary>
    public IReadOnlyList<(WarehousePickLineItem Line, decimal Qty)> Reports { get; private set; } =
        Array.Empty<(WarehousePickLineItem, decimal)>();

    public WrongItemReportDialog(Window owner, IReadOnlyList<WarehousePickLineItem> items)
    {
        Title = "Lapor salah baju";
        Owner = owner;
        Width = 520;
        MaxHeight = 640;
        // The window grows in height with its content up to `MaxHeight` 640, while the list of
        // cards is held to 360 by the scroll viewer below.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.White;
        FontFamily = UiTheme.Font;

        var root = new StackPanel { Margin = new Thickness(18) };

        root.Children.Add(new TextBlock
        {
            Text = "Isi jumlah salah per baju (kosongkan yang benar). Contoh: S pendek total 4 → isi 1; M pendek total 4 → isi 1.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
            FontSize = 13
        });

        var rowsStack = new StackPanel();
        foreach (var line in items)
        {
            // This display cap is used only for the tooltip and the " / n" label. It is rounded to
            // the nearest even number on a tie and floored at 1, so 2.5 shows 2 and 0 shows 1.
            // `TryAccept` checks against the unrounded `QtyPicked` instead.
            var maxQty = Math.Max(1, (int)Math.Round(line.QtyPicked));
            var qtyBox = new TextBox
            {
                Text = "",
                MinWidth = 72,
                Width = 72,
                MinHeight = 34,
                Height = 34,
                Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 15,
                ToolTip = $"Maks {maxQty}"
            };
            // The row is registered before its card is built, so every box shown has a matching
            // entry that `TryAccept` will read.
            _rows.Add((line, qtyBox));

            var titleText = new TextBlock
            {
                Text = line.WrongItemTitle,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Foreground = UiTheme.TextPrimary
            };

            var totalText = new TextBlock
            {
                Text = line.WrongItemTotalLabel,
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
            };

            var qtyLabel = new TextBlock
            {
                Text = "Jumlah salah",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 13
            };

            var qtyRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };
            qtyRow.Children.Add(qtyLabel);
            qtyRow.Children.Add(qtyBox);
            qtyRow.Children.Add(new TextBlock
            {
                Text = $" / {maxQty}",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
            });

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new StackPanel
                {
                    Children =
                    {
                        titleText,
                        totalText,
                        qtyRow
                    }
                }
            };
            rowsStack.Children.Add(card);
        }

        var scroll = new ScrollViewer
        {
            Content = rowsStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 360,
            Margin = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(scroll);

        root.Children.Add(new TextBlock
        {
            Text = "Keterangan (berlaku untuk semua yang diisi)",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Assigned here rather than at the field declaration because the box is created along with
        // the rest of the layout; `Notes` trims its text.
        _notesBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinHeight = 90,
            Height = 90,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(_notesBox);

        var submit = new Button
        {
            Content = "Lapor & buka ulang pick",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 36,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // This handler is the only place that can set `DialogResult` to true.
        submit.Click += (_, _) => TryAccept();
        root.Children.Add(submit);

        Content = root;
    }

    private void TryAccept()
    {
        // The note is checked before any quantity, so a missing note is reported even when every
        // box is valid.
        if (string.IsNullOrWhiteSpace(_notesBox.Text))
        {
            MessageBox.Show("Isi keterangan dulu (mis. lengan panjang).", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var reports = new List<(WarehousePickLineItem, decimal)>();
        foreach (var (line, qtyBox) in _rows)
        {
            // A blank box means that item was correct, and it produces no report.
            var raw = qtyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            // A value is accepted if either the current culture or the invariant culture can parse
            // it, and the current culture's reading wins when both can. One box that neither can
            // parse stops the whole submission with a message naming that item.
            if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var qty) &&
                !decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out qty))
            {
                MessageBox.Show($"Jumlah salah untuk \"{line.WrongItemTitle}\" harus angka.", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zero or a negative number is treated the same as a blank box and is skipped without
            // a warning.
            if (qty <= 0)
                continue;

            var maxQty = line.QtyPicked;
            // The small tolerance absorbs tiny decimal excess. For example, with `QtyPicked` 4, an
            // entry of 4 or 4.00005 passes, while 4.001 or 5 is rejected and stops the submission.
            if (qty > maxQty + 0.0001m)
            {
                MessageBox.Show($"Jumlah salah untuk \"{line.WrongItemTitle}\" melebihi total ({maxQty:N0}).", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            reports.Add((line, qty));
        }

        // At least one item must have a positive quantity, so a note on its own cannot be
        // submitted.
        if (reports.Count == 0)
        {
            MessageBox.Show("Isi jumlah salah minimal di satu baju.", "Salah baju", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // `Reports` is assigned only after every row has passed, so a failed attempt leaves the
        // earlier empty value in place.
        Reports = reports;
        DialogResult = true;
        Close();
    }
}
