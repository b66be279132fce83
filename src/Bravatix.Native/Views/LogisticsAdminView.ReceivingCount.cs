/*
 * Builds the receiving-count screen: a clickable list of purchase documents beside an editor where
 * staff enter the quantity that actually arrived for each line. RenderCountList draws one card per
 * document. Clicking a card stores its id in _countDocId, redraws the list with that card
 * selected, and rebuilds the editor in the shared detail host. BuildCountEditor shows one row per
 * line that still has quantity left to receive. On save it collects only the edited lines and
 * sends each to the API, using a separate call for sales-PO lines, then reloads the receiving tab.
 * Image URLs are gathered while rows are built and loaded after the editor is in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    /// <summary>
    /// Clears and rebuilds every card on each call. Selection is matched by Id, so selectedDoc only
    /// needs the same Id as a list item, not the same instance.
    /// </summary>
    private void RenderCountList(StackPanel listStack, List<PurchaseOrderDetailDto> docs, PurchaseOrderDetailDto selectedDoc, ContentControl detailHost)
    {
        listStack.Children.Clear();
        foreach (var doc in docs)
        {
            var captured = doc;
            var selected = captured.Id == selectedDoc.Id;

            // The chips count only purchase lines, and a line is pending while it has no saved
            // count. Example: with 5 purchase lines of which 2 are uncounted, the chips read "5
            // item" and "3 dihitung". With all uncounted, or with no lines at all (0 < 0 is
            // false), the second chip reads "Belum dihitung".
            var lines = captured.Items.Where(l => l.IsPurchaseLine).ToList();
            var pending = lines.Count(l => l.QtyCounted == null);
            var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            chips.Children.Add(CountChip($"{lines.Count} item"));
            chips.Children.Add(CountChip(pending < lines.Count ? $"{lines.Count - pending} dihitung" : "Belum dihitung"));
            // A deadline chip appears only when a deadline date exists, and an overdue document
            // also shows its hint.
            if (captured.DeadlineDate is not null)
                chips.Children.Add(CountChip(captured.IsOverdue
                    ? $"Deadline {captured.DeadlineText}, {captured.DeadlineHint}"
                    : $"Deadline {captured.DeadlineText}"));
            if (!string.IsNullOrWhiteSpace(captured.ShippingLabel))
                chips.Children.Add(CountChip(captured.ShippingLabel!));

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = captured.DisplayTitle,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
            });
            // The kind label falls back to "FP" when it is null, with or without a supplier name.
            info.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(captured.SupplierName)
                    ? $"{captured.DocumentKindLabel ?? "FP"}, {captured.SupplierName}"
                    : captured.DocumentKindLabel ?? "FP",
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            info.Children.Add(chips);

            // The selected card gets a tinted background, the brand border and a 2-pixel border
            // instead of 1.
            var card = new Border
            {
                Background = selected ? new SolidColorBrush(Color.FromRgb(248, 250, 252)) : Brushes.White,
                BorderBrush = selected ? UiTheme.Brand700 : UiTheme.BorderSubtle,
                BorderThickness = new Thickness(selected ? 2 : 1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Child = info,
            };
            // The order matters: the id is stored first, then the list is redrawn so the highlight
            // moves, then the editor is rebuilt for the clicked document.
            card.MouseLeftButtonUp += (_, _) =>
            {
                _countDocId = captured.Id;
                RenderCountList(listStack, docs, captured, detailHost);
                BuildCountEditor(detailHost, captured);
            };
            listStack.Children.Add(card);
        }
    }

    private void BuildCountEditor(ContentControl detailHost, PurchaseOrderDetailDto selected)
    {
        // Unlike the list chips, this filter keeps any line whose remaining quantity is above
        // 0.0001, so fully received lines get no row. The tolerance absorbs tiny decimal
        // leftovers.
        var lines = selected.Items.Where(l => l.QtyRemaining > 0.0001m).ToList();
        // Each line is paired with its two text boxes so the save handler can read them back
        // later. Image targets are collected here and loaded only after the editor is shown.
        var inputs = new List<(PurchaseOrderLineDto Line, TextBox Counted, TextBox Notes)>();
        var thumbs = new List<(System.Windows.Controls.Image Img, string Url)>();
        var panel = new StackPanel();

        // Tindakan utama dirapatkan ke judul, bukan dilipat di bawah.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var save = PrimaryButton("Simpan hitungan");
        save.Height = 36;
        save.Padding = new Thickness(14, 0, 14, 0);
        // The button is added before the title because the DockPanel fills its last child. That
        // lets the title take the space left of the right-docked button.
        DockPanel.SetDock(save, Dock.Right);
        header.Children.Add(save);
        header.Children.Add(new TextBlock
        {
            Text = selected.DisplayTitle,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = "Isi jumlah yang benar-benar datang per produk. Boleh disimpan bertahap, dan bisa dikoreksi.",
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (var l in lines)
        {
            var img = new System.Windows.Controls.Image
            {
                Stretch = Stretch.UniformToFill,
                SnapsToDevicePixels = true,
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var thumb = new Grid { Children = { img } };
            // Only lines with an image URL are queued. The others keep an empty frame on the page
            // background.
            if (!string.IsNullOrWhiteSpace(l.ImageUrl)) thumbs.Add((img, l.ImageUrl!));
            var thumbFrame = new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Background = UiTheme.PageBg,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                Child = thumb,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var info = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = CleanLabel(l.Label),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
            });
            // The ordered figure prefers the approved quantity and falls back to the originally
            // ordered quantity.
            var orderedRef = l.QtyApproved ?? l.QtyOrdered;
            info.Children.Add(new TextBlock
            {
                Text = $"{(string.IsNullOrWhiteSpace(l.Sku) ? "" : $"{l.Sku}, ")}dipesan {Fmt(orderedRef)}, sudah masuk {Fmt(l.QtyReceived)}, sisa {Fmt(l.QtyRemaining)}",
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            // Shows the saved count with who counted it and when, with the timestamp converted to
            // local time.
            if (l.QtyCounted is not null)
                info.Children.Add(new TextBlock
                {
                    Text = $"Tersimpan {Fmt(l.QtyCounted!.Value)}{(string.IsNullOrWhiteSpace(l.CountedBy) ? "" : $", oleh {l.CountedBy}")}" +
                           (l.CountedAt is null ? "" : $", {l.CountedAt.Value.ToLocalTime():dd/MM HH:mm}"),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.Brand700,
                    Margin = new Thickness(0, 2, 0, 0),
                });

            // Prefills the saved count with up to three decimals in invariant format, for example
            // 12.5 becomes "12.5" and 3 becomes "3". The box stays empty when the line was never
            // counted.
            var counted = Input(l.QtyCounted?.ToString("0.###", CultureInfo.InvariantCulture) ?? "", 90);
            counted.Height = 36;
            counted.TextAlignment = TextAlignment.Center;
            counted.FontWeight = FontWeights.SemiBold;
            var notes = Input(l.CountNotes ?? "", 200);
            notes.Height = 36;
            notes.MaxLength = 500;
            inputs.Add((l, counted, notes));

            var countedCol = new StackPanel { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            countedCol.Children.Add(new TextBlock { Text = "Dihitung", FontSize = 10, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 3) });
            countedCol.Children.Add(counted);
            var notesCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            notesCol.Children.Add(new TextBlock { Text = "Catatan", FontSize = 10, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 3) });
            notesCol.Children.Add(notes);

            // Four columns hold the fixed thumbnail, the info text that takes the spare width, the
            // count box and the notes box.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(thumbFrame, 0);
            Grid.SetColumn(info, 1);
            Grid.SetColumn(countedCol, 2);
            Grid.SetColumn(notesCol, 3);
            row.Children.Add(thumbFrame);
            row.Children.Add(info);
            row.Children.Add(countedCol);
            row.Children.Add(notesCol);

            panel.Children.Add(new Border
            {
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = row,
            });
        }

        // The handler reads the inputs list captured while the rows were built, so it sees exactly
        // the boxes shown in this editor.
        save.Click += async (_, _) => await GuardedAsync(async () =>
        {
            var changes = new List<(PurchaseOrderLineDto Line, decimal Counted, string? Notes)>();
            foreach (var (l, counted, notes) in inputs)
            {
                var raw = counted.Text.Trim();
                // Blank notes become null, so they compare equal to a stored null note.
                var nextNotes = string.IsNullOrWhiteSpace(notes.Text) ? null : notes.Text.Trim();

                decimal value;
                if (raw.Length == 0)
                {
                    // Kolom kosong: baris yang sudah pernah dihitung disimpan sebagai nol.
                    // Baris yang belum pernah dihitung diabaikan, bukan disimpan sebagai
                    // nol, agar daftar "Dihitung x/y" tidak berbohong.
                    if (l.QtyCounted is null) continue;
                    value = 0;
                }
                else if (!decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value) || value < 0)
                {
                    Flash($"Jumlah untuk {CleanLabel(l.Label)} tidak valid.", true);
                    return;
                }

                // A line is skipped when both its count and its notes match what is stored. A
                // never-counted line has a null count, which never equals a number. Example:
                // stored 4 with no note, input "4" and a blank note, so nothing is sent.
                if (value == l.QtyCounted && string.Equals(nextNotes, l.CountNotes, StringComparison.Ordinal))
                    continue;
                changes.Add((l, value, nextNotes));
            }

            // This also happens when the editor has no rows at all, since the inputs list is then
            // empty.
            if (changes.Count == 0)
            {
                Flash("Belum ada perubahan hitungan.", true);
                return;
            }

            // Changes are sent one by one, each awaited before the next. Sales-PO lines go to
            // their own endpoint.
            foreach (var (l, counted, nextNotes) in changes)
            {
                if (l.IsSalesPoLine)
                    await App.Api.SaveWarehouseSalesPoCountAsync(l.Id, counted, nextNotes);
                else
                    await App.Api.SaveWarehouseCountAsync(l.Id, counted, nextNotes);
            }

            // A count is over when it exceeds the remaining quantity by more than 0.0001. Example:
            // remaining 10 and counted 12 counts as one over.
            var over = changes.Count(c => c.Counted > c.Line.QtyRemaining + 0.0001m);
            Flash(over == 0
                ? $"{changes.Count} hitungan disimpan. Menunggu verifikasi Logistik Admin."
                : $"{changes.Count} hitungan disimpan, {over} lebih dari sisa dokumen. Admin akan memeriksa.", false);
            // Reloading the receiving tab shows the saved counts and the new chip totals.
            await SwitchTabAsync("receiving");
        });

        // The empty message is added below the header, so the save button stays visible even when
        // there are no rows.
        if (lines.Count == 0)
            panel.Children.Add(PembelianEmpty("Semua baris faktur ini sudah masuk."));

        detailHost.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        // The thumbnail load is started without an await, so the editor appears before the images
        // arrive.
        LoadPoLineThumbsAsync(thumbs);
    }
}
