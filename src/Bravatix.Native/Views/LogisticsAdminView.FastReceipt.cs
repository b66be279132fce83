/*
 * Builds the quick goods-receipt panel inside FastPanel, entirely in code: a document picker with
 * its line cards on the left, a product preview in the middle, and a quantity and action form on
 * the right. RenderFastPanelAsync keeps all selection state in locals that its nested local
 * functions capture: the chosen line, its bucket ("po" or "restock"), the selectable card borders
 * and the queued thumbnail loads. Changing the picked document runs ClearSelection, which rebuilds
 * the card list for that document kind and auto-selects the first open line. SelectLine then
 * prefills the quantity, the labels and the preview. The submit and issue buttons read that shared
 * selection and send it through RunRequestAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    public sealed partial class LogisticsAdminView
    {
        /// <summary>
        /// Rebuilds the whole panel on every call, so any earlier controls, handlers and captured
        /// state are dropped. The UI is laid out first and shows a loading message. The receipt
        /// picks are awaited only at the end, so the controls appear before the document list
        /// arrives.
        /// </summary>
        private async System.Threading.Tasks.Task RenderFastPanelAsync()
        {
            FastPanel.Children.Clear();
            var card = new Border { Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0) };

            // These controls are declared here so the local functions below can capture them. Each
            // one is assigned further down, before the first call to any function that touches it.
            TextBlock previewName = null!;
            TextBlock previewMeta = null!;
            Image previewImg = null!;
            TextBlock previewPlaceholder = null!;
            var lineCardBorders = new List<Border>();

            // Shared selection state. It is written only by SelectLine and ClearSelection, and
            // read by the highlight logic, the quantity check and both action paths. A null
            // selectedLine means nothing is picked, and selectedBucket then falls back to
            // "restock".
            PurchaseOrderLineDto? selectedLine = null;
            string selectedBucket = "restock";

            TextBlock selectedLineLabel = null!;
            TextBox qty = null!;
            TextBox invNo = null!;
            TextBox supplier = null!;
            TextBox notes = null!;
            ComboBox docPicker = null!;
            Button submit = null!;
            StackPanel lineList = null!;
            StackPanel qtyPanel = null!;
            TextBlock actionsHint = null!;
            Border poOnlyHint = null!;
            Grid issueRow = null!;
            // Thumbnail loads queued by MakeLineCard while a list is built. After the cards are
            // added, a copy is handed to LoadPoLineThumbsAsync and the list is emptied, so the
            // next rebuild starts with an empty queue.
            var thumbJobs = new List<(Image Target, string Url)>();

            // Shows a null or blank name as a prompt. The old image is cleared and the placeholder
            // shown first, so a line without a photo never keeps the previous product's picture.
            void SetProductPreview(string? name, string? meta, string? imageUrl)
            {
                previewName.Text = string.IsNullOrWhiteSpace(name) ? "Pilih produk di daftar" : name;
                previewMeta.Text = meta ?? "";
                previewImg.Source = null;
                previewPlaceholder.Visibility = Visibility.Visible;
                if (string.IsNullOrWhiteSpace(imageUrl)) return;
                var url = imageUrl;
                // The bitmap is loaded on a pool thread to keep the UI responsive. The Image may
                // only be changed on its own thread, so the result is marshalled back through its
                // Dispatcher. A null bitmap leaves the placeholder in place.
                _ = Task.Run(async () =>
                {
                    var bmp = Services.NativeImageLoader.LoadBitmap(url, decodeWidth: 360);
                    if (bmp is null) return;
                    await previewImg.Dispatcher.InvokeAsync(() =>
                    {
                        previewImg.Source = bmp;
                        previewPlaceholder.Visibility = Visibility.Collapsed;
                    });
                });
            }

            // Restyles every selectable card on each selection change. A card counts as selected
            // only when both the line Id and the bucket match, because in the fppo branch the same
            // line can appear once under "po" and once under "restock".
            void RefreshLineCardHighlight()
            {
                foreach (var b in lineCardBorders)
                {
                    // The Tag set in MakeLineCard always holds a (line, bucket) tuple, so this
                    // cast holds for every border in lineCardBorders.
                    var (pl, bk) = ((PurchaseOrderLineDto, string))b.Tag;
                    var selected = selectedLine != null && pl.Id == selectedLine.Id && bk == selectedBucket;
                    b.BorderBrush = selected
                        ? new SolidColorBrush(Color.FromRgb(29, 78, 216))
                        : UiTheme.BorderSubtle;
                    b.BorderThickness = new Thickness(selected ? 2 : 1);
                    b.Background = selected
                        ? new SolidColorBrush(Color.FromRgb(239, 246, 255))
                        : UiTheme.PageBg;
                }
            }

            // Makes the line the current selection and fills in everything that depends on it.
            // NetRemaining gives the open quantity for this bucket, which drives the label, the
            // default quantity and the preview meta text.
            void SelectLine(PurchaseOrderLineDto line, string bucket)
            {
                selectedLine = line;
                selectedBucket = bucket;
                var defQty = NetRemaining(line, bucket);
                var kind = bucket == "po" ? "PO pelanggan" : "Restock gudang";
                selectedLineLabel.Text = $"Dipilih: {LogisticsAdminView.CleanLabel(line.Label)}, {kind}, belum {defQty.ToString("0.###", CultureInfo.InvariantCulture)}";
                var prefillQty = defQty;
                // When the warehouse has counted the line, the prefill is capped at the open
                // quantity. Example: 10 open and 12 counted prefills 10, and the label reports 2
                // more than the document. With 7 counted it prefills 7 and reports 3 less. Any
                // difference within 0.0001 counts as equal.
                if (line.QtyCounted is { } counted)
                {
                    prefillQty = Math.Min(counted, defQty);
                    var diff = counted - defQty;
                    var msgDiff = Math.Abs(diff) <= 0.0001m
                        ? "sama dengan sisa dokumen"
                        : diff > 0
                            ? $"lebih {diff.ToString("0.###", CultureInfo.InvariantCulture)} dari sisa dokumen"
                            : $"kurang {(-diff).ToString("0.###", CultureInfo.InvariantCulture)} dari sisa dokumen";
                    selectedLineLabel.Text +=
                        $"\nGudang menghitung {counted.ToString("0.###", CultureInfo.InvariantCulture)}" +
                        (string.IsNullOrWhiteSpace(line.CountedBy) ? "" : $" (oleh {line.CountedBy})") +
                        $", {msgDiff}." +
                        (string.IsNullOrWhiteSpace(line.CountNotes) ? "" : $" Catatan gudang: {line.CountNotes}.");
                }
                qty.Text = prefillQty.ToString("0.###", CultureInfo.InvariantCulture);
                // The submit caption and hint depend on both the bucket and whether the picked
                // document is a sales-PO-only pick. This reads docPicker, so it reflects the
                // document that is selected when the line is chosen.
                var pick0 = docPicker.SelectedItem as ReceiptPick;
                var poOnly = pick0 is { IsSalesPoOnly: true };
                submit.Content = bucket == "po"
                    ? (poOnly ? "Catat datang" : "Catat datang (untuk pelanggan)")
                    : "Catat masuk gudang";
                actionsHint.Text = bucket == "po"
                    ? (poOnly
                        ? "Catat datang = barang bagus untuk pelanggan (dihitung ke PO, stok bebas TIDAK naik). Lapor kurang/rusak menutup qty tanpa naik stok."
                        : "Datang untuk pelanggan: dihitung ke PO (siap diserahkan). Stok gudang bebas TIDAK naik.")
                    : "Masuk gudang (restock): stok naik. Lapor kurang/rusak menutup qty tanpa naik stok.";
                // Ordered quantity falls back from QtyApproved to QtyOrdered when no approval
                // value exists.
                var meta = $"{(string.IsNullOrWhiteSpace(line.Sku) ? "" : line.Sku + ", ")}{kind} belum {defQty.ToString("0.###", CultureInfo.InvariantCulture)}, sudah masuk {line.QtyReceived.ToString("0.###", CultureInfo.InvariantCulture)} dari dipesan {(line.QtyApproved ?? line.QtyOrdered).ToString("0.###", CultureInfo.InvariantCulture)}";
                SetProductPreview(LogisticsAdminView.CleanLabel(line.Label),
                    meta,
                    line.ImageUrl);
                RefreshLineCardHighlight();
            }

            // Builds one card for a line. Its Tag holds (line, bucket) for the highlight logic.
            // Only selectable cards get a click handler and join lineCardBorders, so
            // non-selectable cards are never highlighted. Every call in this method passes
            // selectable: true.
            Border MakeLineCard(PurchaseOrderLineDto line, bool selectable, string bucket, bool showCount = false)
            {
                // Uses the same NetRemaining figure as SelectLine, so the card text matches the
                // label once the line is selected.
                var defQty = NetRemaining(line, bucket);
                var thumb = new Image
                {
                    Stretch = Stretch.Uniform,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
                var imgHost = new Grid();
                imgHost.Children.Add(new TextBlock
                {
                    Text = "◇",
                    FontSize = 18,
                    Foreground = UiTheme.TextMuted,
                    Opacity = 0.4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The thumbnail is added after the glyph, so it draws on top of it once its source
                // is set. The glyph stays visible underneath while no image is loaded.
                imgHost.Children.Add(thumb);
                // Only lines with an image URL queue a load. The load itself runs later, through
                // LoadPoLineThumbsAsync.
                if (!string.IsNullOrWhiteSpace(line.ImageUrl))
                    thumbJobs.Add((thumb, line.ImageUrl!));
                var imgBorder = new Border
                {
                    Width = 56,
                    Height = 56,
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true,
                    Background = UiTheme.Surface,
                    BorderBrush = UiTheme.BorderSubtle,
                    BorderThickness = new Thickness(1),
                    Child = imgHost
                };
                var textStack = new StackPanel
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                textStack.Children.Add(new TextBlock
                {
                    Text = LogisticsAdminView.CleanLabel(line.Label),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                textStack.Children.Add(new TextBlock
                {
                    Text = $"{(string.IsNullOrWhiteSpace(line.Sku) ? "" : line.Sku + ", ")}Belum {(bucket == "po" ? "datang" : "masuk")} {defQty.ToString("0.###", CultureInfo.InvariantCulture)}",
                    FontSize = 11,
                    Foreground = UiTheme.TextMuted,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                // The count row tells uncounted lines apart from counted ones by weight and
                // colour. Counted lines are shown semibold in the brand colour.
                if (showCount)
                {
                    textStack.Children.Add(new TextBlock
                    {
                        Text = line.QtyCounted is { } c
                            ? $"Gudang menghitung {c.ToString("0.###", CultureInfo.InvariantCulture)}"
                            : "Belum dihitung gudang",
                        FontSize = 11,
                        FontWeight = line.QtyCounted is not null ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = line.QtyCounted is not null ? UiTheme.Brand700 : UiTheme.TextMuted,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(imgBorder, 0);
                Grid.SetColumn(textStack, 1);
                grid.Children.Add(imgBorder);
                grid.Children.Add(textStack);

                var border = new Border
                {
                    Tag = (line, bucket),
                    Background = UiTheme.PageBg,
                    BorderBrush = UiTheme.BorderSubtle,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = selectable ? Cursors.Hand : Cursors.Arrow,
                    Child = grid
                };
                if (selectable)
                {
                    // The handler captures this line and bucket, so a click reselects exactly what
                    // the card shows, even if the list is rebuilt later.
                    border.MouseLeftButtonUp += (_, _) => SelectLine(line, bucket);
                    lineCardBorders.Add(border);
                }

                return border;
            }

            void AddBucketHeader(string title, string subtitle)
            {
                lineList.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiTheme.TextPrimary,
                    Margin = new Thickness(0, 8, 0, 2)
                });
                lineList.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11,
                    Foreground = UiTheme.TextMuted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            // Runs on every document change and on an empty pick list. It wipes the list, the
            // selection and the form, then rebuilds the cards for the picked document. With no
            // pick it stops after the wipe, which also removes the loading message. There are
            // three branches: sales-PO-only picks, FP documents that carry a sales PO or have kind
            // "fppo", and plain FP restock documents.
            void ClearSelection()
            {
                lineList.Children.Clear();
                lineCardBorders.Clear();
                thumbJobs.Clear();
                selectedLine = null;
                selectedBucket = "restock";
                selectedLineLabel.Text = "";
                qty.Text = "";
                submit.Content = "Catat masuk gudang";
                SetProductPreview(null, "Pilih baris produk di kanan.", null);
                var pick = docPicker.SelectedItem as ReceiptPick;
                if (pick is null) return;
                // Sales-PO-only picks have no supplier invoice, so the invoice and supplier fields
                // are blanked. The PO-only hint is shown, and the issue buttons stay available.
                if (pick.IsSalesPoOnly && pick.SalesPo != null)
                {
                    qtyPanel.Visibility = Visibility.Visible;
                    poOnlyHint.Visibility = Visibility.Visible;
                    issueRow.Visibility = Visibility.Visible;
                    actionsHint.Visibility = Visibility.Visible;
                    actionsHint.Text = "Catat datang = barang bagus untuk pelanggan (dihitung ke PO, stok bebas TIDAK naik). Lapor kurang/rusak = tutup qty tanpa naik stok.";
                    invNo.Text = "";
                    supplier.Text = "";
                    submit.Content = "Catat datang";

                    // Remaining quantity per PO line prefers QtyRemaining. When that is zero, it
                    // falls back to wait minus arrived minus issue, floored at 0. Example: wait
                    // 10, arrived 3, issue 2 gives 5. Then a line with nothing remaining and
                    // nothing arrived or reported takes its full QtyWait. Lines still at or below
                    // 0.0001 are dropped.
                    var poLines = pick.SalesPo.Items
                        .Select(l => new
                        {
                            Line = l,
                            Rem = l.QtyRemaining > 0.0001m
                                ? l.QtyRemaining
                                : Math.Max(0, l.QtyWait - l.QtyArrived - l.QtyIssue)
                        })
                        .Select(x => x.Rem <= 0.0001m && (x.Line.QtyArrived + x.Line.QtyIssue) <= 0.0001m
                            ? new { x.Line, Rem = x.Line.QtyWait }
                            : x)
                        .Where(x => x.Rem > 0.0001m)
                        .ToList();

                    // When nothing is left open, only a message is shown. Nothing is selected, so
                    // submit and the issue buttons report that no line is picked.
                    if (poLines.Count == 0)
                    {
                        lineList.Children.Add(TextBlockMuted("Semua baris PO sudah dicatat datang / kurang / rusak."));
                        return;
                    }

                    AddBucketHeader("PO pelanggan", "Catat datang per produk — atau lapor kurang/rusak.");
                    PurchaseOrderLineDto? first = null;
                    foreach (var item in poLines)
                    {
                        // Sales PO items are mapped onto PurchaseOrderLineDto so they can reuse
                        // the same card, selection and save code. The Id falls back to ItemId when
                        // the line Id is not positive, and ends at 0 when both are missing.
                        // Example: Id 0 with ItemId 42 gives 42. Remaining and remaining-PO are
                        // both set to the computed Rem.
                        var line = new PurchaseOrderLineDto
                        {
                            Id = item.Line.Id > 0 ? item.Line.Id : (int)(item.Line.ItemId ?? 0),
                            Label = item.Line.Name,
                            Sku = item.Line.Sku,
                            ImageUrl = item.Line.ImageUrl,
                            QtyRemaining = item.Rem,
                            QtyRemainingPo = item.Rem,
                            QtyReceived = item.Line.QtyArrived,
                            QtyOrdered = item.Line.QtyWait,
                            QtyApproved = item.Line.QtyWait,
                            QtyCounted = item.Line.QtyCounted,
                            CountNotes = item.Line.CountNotes,
                            CountedBy = item.Line.CountedBy,
                            CountedAt = item.Line.CountedAt,
                            IsSalesPoLine = true
                        };
                        lineList.Children.Add(MakeLineCard(line, selectable: true, bucket: "po", showCount: true));
                        // Keeps the first listed line so it can be auto-selected once all cards
                        // exist.
                        first ??= line;
                    }
                    // Passes a copy so clearing thumbJobs on the next line cannot change the list
                    // the loader is walking through.
                    _ = LoadPoLineThumbsAsync(thumbJobs.ToList());
                    thumbJobs.Clear();
                    if (first is not null) SelectLine(first, "po");
                    RefreshLineCardHighlight();
                    return;
                }

                // Plain FP and fppo documents keep the PO-only hint hidden. They prefill invoice
                // number and supplier from the document, with empty text for null values.
                qtyPanel.Visibility = Visibility.Visible;
                poOnlyHint.Visibility = Visibility.Collapsed;
                issueRow.Visibility = Visibility.Visible;
                actionsHint.Visibility = Visibility.Visible;
                var fp = pick.Fp;
                if (fp is null) return;
                invNo.Text = fp.SupplierInvoiceNo ?? "";
                supplier.Text = fp.SupplierName ?? "";

                // Documents tied to a sales PO split into two buckets, judged on separate
                // measures. QtyRemainingPo decides the "po" list, and NetRemaining with "restock"
                // decides the warehouse list. The kind check ignores case, so "FPPO" also matches.
                if (fp.HasSalesPo || string.Equals(fp.DocumentKind, "fppo", StringComparison.OrdinalIgnoreCase))
                {
                    var poRemaining = fp.Items.Where(l => l.QtyRemainingPo > 0.0001m).ToList();
                    var restockRemaining = fp.Items.Where(l => NetRemaining(l, "restock") > 0.0001m).ToList();
                    // The early return when both lists are empty guarantees that
                    // restockRemaining[0] below exists whenever poRemaining is empty.
                    if (poRemaining.Count == 0 && restockRemaining.Count == 0)
                    {
                        lineList.Children.Add(TextBlockMuted("Semua baris sudah diterima."));
                        return;
                    }
                    if (poRemaining.Count > 0)
                    {
                        AddBucketHeader("PO pelanggan", "Catat datang untuk pelanggan — dihitung ke PO, tanpa naik stok gudang.");
                        foreach (var line in poRemaining)
                            lineList.Children.Add(MakeLineCard(line, selectable: true, bucket: "po", showCount: true));
                    }
                    if (restockRemaining.Count > 0)
                    {
                        AddBucketHeader("Restock gudang", "Catat masuk gudang — stok naik.");
                        foreach (var line in restockRemaining)
                            lineList.Children.Add(MakeLineCard(line, selectable: true, bucket: "restock", showCount: true));
                    }
                    _ = LoadPoLineThumbsAsync(thumbJobs.ToList());
                    thumbJobs.Clear();
                    // The customer PO bucket takes priority for the automatic first selection.
                    if (poRemaining.Count > 0) SelectLine(poRemaining[0], "po");
                    else SelectLine(restockRemaining[0], "restock");
                    RefreshLineCardHighlight();
                    return;
                }

                // Plain FP documents list only the restock bucket. A line stays listed while more
                // than 0.0001 of it is still open.
                var fppLines = fp.Items.Where(l => NetRemaining(l, "restock") > 0.0001m).ToList();
                if (fppLines.Count == 0)
                {
                    lineList.Children.Add(TextBlockMuted("Semua baris sudah diterima."));
                    return;
                }
                AddBucketHeader("Restock gudang", "FP restock — seluruh qty masuk ke stok.");
                foreach (var line in fppLines)
                    lineList.Children.Add(MakeLineCard(line, selectable: true, bucket: "restock", showCount: true));
                _ = LoadPoLineThumbsAsync(thumbJobs.ToList());
                thumbJobs.Clear();
                SelectLine(fppLines[0], "restock");
                RefreshLineCardHighlight();
            }

            // Reads the quantity with InvariantCulture and NumberStyles.Any, so a dot is the
            // decimal mark and a comma is taken as a group separator. Example: "2.5" gives 2.5,
            // while "1,5" gives 15. Zero, negative and unparsable input are rejected with a
            // message.
            bool TryReadQty(out decimal q)
            {
                if (!decimal.TryParse(qty.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out q) || q <= 0)
                {
                    Flash("Isi qty aksi > 0.", true);
                    return false;
                }
                if (selectedLine is not null)
                {
                    var defQty = NetRemaining(selectedLine, selectedBucket);
                    // Allows 0.0001 of rounding slack over the open quantity. Example: with 5
                    // open, 5.00005 passes and 5.001 is refused.
                    if (q > defQty + 0.0001m)
                    {
                        Flash($"Qty melebihi yang belum dicatat ({defQty.ToString("0.###", CultureInfo.InvariantCulture)}).", true);
                        return false;
                    }
                }
                return true;
            }

            // Sends a shortage or damage report for the selected line. It requires only a positive
            // quantity and does not compare it with the open quantity. After saving it marks the
            // catalog dirty and, when a batch is active, reloads and jumps to that batch's
            // document page.
            async Task ReportIssueAsync(string kind, string title)
            {
                if (selectedLine is null) { Flash("Pilih baris produk di daftar dulu.", true); return; }
                if (!decimal.TryParse(qty.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var q) || q <= 0)
                { Flash("Isi qty aksi > 0.", true); return; }
                await RunRequestAsync(async () =>
                {
                    // The line Id goes with a flag from IsSalesPoBackedSelection, which is worked
                    // out from the picked document. A null error flag in a progress callback is
                    // shown as a normal message.
                    await LogisticsService.IssueReceiptIssueAsync(
                        kind, selectedLine.Id, q,
                        isPurchaseOrderLine: IsSalesPoBackedSelection(docPicker),
                        notes: notes.Text.Trim(), onProgress: (m, e) => Flash(m, e ?? false));
                    await MainWindow.NotifyCatalogDirtyAsync();
                    if (_batchId > 0) JumpToDocumentPageAfterSave(await _logistics.LoadBatchDocumentPageAsync(_batchId));
                    Flash($"{title} tersimpan.");
                });
            }

            var docCol = new StackPanel();
            docCol.Children.Add(new TextBlock
            {
                Text = "Produk di dokumen",
                FontFamily = new FontFamily("Sora"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = UiTheme.TextPrimary
            });
            docCol.Children.Add(new TextBlock
            {
                Text = "Pilih baris — sesuai tab: Masuk gudang (FP) atau Datang PO (PO pelanggan)",
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            docCol.Children.Add(new TextBlock
            {
                Text = "Dokumen",
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // Assigned here, ahead of any call to SelectLine or ClearSelection, which read it for
            // the current pick.
            docPicker = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            docCol.Children.Add(docPicker);
            lineList = new StackPanel();
            lineList.Children.Add(TextBlockMuted("Memuat daftar dokumen…"));
            // The list scrolls within 260 pixels, so long documents do not push the rest of the
            // panel down.
            var lineListScroll = new ScrollViewer
            {
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = lineList
            };
            docCol.Children.Add(lineListScroll);

            var previewCol = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            previewCol.Children.Add(new TextBlock
            {
                Text = "Preview produk",
                FontFamily = new FontFamily("Sora"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = UiTheme.TextPrimary,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
            previewCol.Children.Add(new TextBlock
            {
                Text = "Foto produk pada baris yang dipilih di kiri.",
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });
            previewName = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            previewMeta = new TextBlock
            {
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The image is added to previewHost after the placeholder, so a loaded photo draws
            // over the "no photo" text. SetProductPreview also collapses that text once a bitmap
            // arrives.
            previewImg = new Image
            {
                MaxHeight = 220,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(previewImg, BitmapScalingMode.HighQuality);
            previewPlaceholder = new TextBlock
            {
                Text = "Tidak ada foto",
                FontSize = 12,
                Foreground = UiTheme.TextMuted
            };
            var previewHost = new Grid
            {
                MinHeight = 200,
                MaxWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            previewHost.Children.Add(previewPlaceholder);
            previewHost.Children.Add(previewImg);
            previewCol.Children.Add(previewName);
            previewCol.Children.Add(previewMeta);
            previewCol.Children.Add(new Border
            {
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Child = previewHost
            });
            // Sets the initial empty preview text. This works only because previewName,
            // previewMeta, previewImg and previewPlaceholder are all assigned above.
            SetProductPreview(null, "Pilih baris produk di kanan.", null);

            selectedLineLabel = new TextBlock
            {
                Text = "Belum ada produk dipilih.",
                FontSize = 12,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var actCol = new StackPanel();
            actCol.Children.Add(new TextBlock
            {
                Text = "Aksi qty & bukti",
                FontFamily = new FontFamily("Sora"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = UiTheme.TextPrimary
            });
            actCol.Children.Add(selectedLineLabel);
            var form = new WrapPanel();
            // FieldBlock hands back each TextBox through out. These captured fields are then read
            // by the submit, reset and issue handlers.
            form.Children.Add(FieldBlock("No Faktur", out invNo, width: 160));
            form.Children.Add(FieldBlock("Supplier", out supplier, width: 200));
            var notesStack = FieldBlock("Catatan", out notes, width: 400);
            notes.AcceptsReturn = true;
            notes.Height = 72;
            notes.TextWrapping = TextWrapping.Wrap;
            form.Children.Add(notesStack);
            var uploadHint = new TextBlock
            {
                Text = "Unggah bukti ke batch di tab Unggahan Dokumen (bukan di sini).",
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // qtyPanel holds the quantity box and one row with submit, reset and the issue
            // buttons. ClearSelection toggles visibility on it and on issueRow per document kind.
            qtyPanel = new StackPanel();
            qtyPanel.Children.Add(FieldBlock("Qty (aksi)", out qty, width: 140));
            var qtyRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            qtyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            qtyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            qtyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            issueRow = new Grid { Margin = new Thickness(8, 0, 0, 0) };
            issueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            issueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var shortageBtn = new Button
            {
                Content = "Lapor kurang",
                Padding = new Thickness(12, 8, 12, 8),
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                Foreground = UiTheme.TextTitle,
                Cursor = Cursors.Hand
            };
            // Both issue buttons share ReportIssueAsync, which posts the current selection and the
            // typed quantity. They differ only in the kind string and the title shown in the
            // confirmation.
            shortageBtn.Click += async (_, _) => await ReportIssueAsync("shortage", "Lapor kurang");
            var damageBtn = new Button
            {
                Content = "Lapor rusak",
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                Foreground = UiTheme.TextTitle,
                Cursor = Cursors.Hand
            };
            damageBtn.Click += async (_, _) => await ReportIssueAsync("damage", "Lapor rusak");
            Grid.SetColumn(damageBtn, 1);
            issueRow.Children.Add(shortageBtn);
            issueRow.Children.Add(damageBtn);
            // Submit needs a selected line and a valid quantity before saving.
            // SaveSelectedLineAsync receives the picker, line, bucket, quantity and the trimmed
            // form text, and returns the page to jump to. ResetFastForm runs only when
            // RunRequestAsync reports success.
            submit = PrimaryBtn("Catat", async (_, _) =>
            {
                if (selectedLine is null)
                {
                    Flash("Pilih baris produk di daftar dulu.", true);
                    return;
                }
                if (!TryReadQty(out var q)) return;
                Flash("Menyimpan…");
                await RunRequestAsync(async () =>
                {
                    var lastPage = await SaveSelectedLineAsync(
                        docPicker, selectedLine, selectedBucket, q,
                        invNo.Text.Trim(), supplier.Text.Trim(), notes.Text.Trim());
                    await MainWindow.NotifyCatalogDirtyAsync();
                    JumpToDocumentPageAfterSave(lastPage);
                    Flash("Tersimpan.");
                }, success => { if (success) ResetFastForm(); });
            });
            qtyRow.Children.Add(submit);
            var resetBtn = new Button
            {
                Content = "Reset",
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                Foreground = UiTheme.TextTitle,
                Cursor = Cursors.Hand
            };
            // Reset clears the notes and restores invoice number and supplier from the picked FP
            // document, or blanks them. It then reselects the current line to restore the default
            // quantity and labels, unless the line has no positive Id.
            resetBtn.Click += (_, _) =>
            {
                notes.Text = "";
                if (docPicker.SelectedItem is ReceiptPick rp && rp.Fp is { } rfp)
                {
                    invNo.Text = rfp.SupplierInvoiceNo ?? "";
                    supplier.Text = rfp.SupplierName ?? "";
                }
                else
                {
                    invNo.Text = "";
                    supplier.Text = "";
                }
                if (selectedLine is not null && selectedLine.Id > 0)
                    SelectLine(selectedLine, selectedBucket);
                else
                {
                    qty.Text = "";
                    selectedLineLabel.Text = "";
                }
                Flash("Form di-reset.");
            };
            Grid.SetColumn(resetBtn, 1);
            qtyRow.Children.Add(resetBtn);
            Grid.SetColumn(issueRow, 2);
            qtyRow.Children.Add(issueRow);
            qtyPanel.Children.Add(qtyRow);
            actCol.Children.Add(form);
            actCol.Children.Add(uploadHint);
            actCol.Children.Add(qtyPanel);
            // The initial hint text is replaced by SelectLine or ClearSelection as soon as a
            // document is picked.
            actionsHint = TextBlockMuted("Masuk gudang (restock): stok naik.");
            actCol.Children.Add(actionsHint);
            actCol.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = Brushes.DarkGreen,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Background = UiTheme.Surface,
                Child = new TextBlock
                {
                    Text = "Baris yang ditandai Selesai sudah lengkap diterima / dinyatakan segera masuk. Baris belum terpilih tetap dapat diterima lagi — cek kuantitas gudang di tab Masuk. Form tidak otomatis kosong agar scroll & pilihan tetap tersedia.",
                    FontSize = 12,
                    Foreground = UiTheme.TextPrimary,
                    TextWrapping = TextWrapping.Wrap
                }
            });
            // Starts collapsed. Only the sales-PO-only branch of ClearSelection makes it visible,
            // and the other branches collapse it again.
            poOnlyHint = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Background = UiTheme.Surface,
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = "PO Vendor ini tidak ada stok gudang — hanya untuk pelanggan. \"Catat datang\" menandai barang datang dan menutup qty PO (lapor kurang/rusak jika perlu). Dibayar via tab PO Pelanggan.",
                    FontSize = 12,
                    Foreground = UiTheme.TextPrimary,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            actCol.Children.Add(poOnlyHint);

            // The document list and the action form share the spare width equally, and the preview
            // sits in a fixed 280-pixel middle column.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var middle = new StackPanel();
            middle.Children.Add(previewCol);
            var left = new StackPanel();
            left.Children.Add(docCol);
            Grid.SetColumn(left, 0);
            Grid.SetColumn(middle, 1);
            Grid.SetColumn(actCol, 2);
            grid.Children.Add(left);
            grid.Children.Add(middle);
            grid.Children.Add(actCol);
            card.Child = grid;
            FastPanel.Children.Add(card);

            // Loading the picks is the only await in this method, and it happens after the panel
            // is already in FastPanel.
            var picks = await EnsureReceiptPicksAsync();
            docPicker.ItemsSource = picks;
            docPicker.DisplayMemberPath = "Display";
            // The handler is attached before the first index is set. Selecting index 0 therefore
            // runs ClearSelection and renders that document's lines. With no picks, ClearSelection
            // is called directly and only clears the loading text.
            docPicker.SelectionChanged += (_, _) => ClearSelection();
            if (picks.Count > 0) docPicker.SelectedIndex = 0;
            else ClearSelection();
        }
    }
}
