/*
 * Builds the purchase-order detail pane: it fetches one order from App.Api, assembles a StackPanel
 * of header, meta pills, status notes, action buttons, item cards and revision history, and then
 * swaps it into the supplied ContentControl inside a ScrollViewer. Which buttons and notes appear
 * depends on the order's Status string and its Can* flags. Before wiring buttons it stores the
 * order, its id, the target control and the qty-box dictionary in instance fields, so the named
 * click handlers act on the order shown last. The reject handler instead re-renders through
 * ShowPurchaseOrderAsync itself. BuildRevisionCard turns one revision record into a bordered card
 * of per-line changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    public sealed partial class LogisticsAdminView : UserControl
    {
        /// <summary>
        /// Renders the order with id poId into detail; any earlier content is replaced first by a
        /// loading text and then by the finished view.
        /// </summary>
        async Task ShowPurchaseOrderAsync(int poId, ContentControl detail)
        {
            detail.Content = TextBlockMuted("Memuat detail faktur…");
            // If this call throws, the exception leaves the method and the loading text stays in
            // place, because detail.Content is only replaced at the end.
            PurchaseOrderDetailDto po = await App.Api.GetPurchaseOrderAsync(poId);

            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            Grid top = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The star column gives the title the remaining width, so long titles wrap while the
            // status chips keep their natural width in the Auto column.
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = new TextBlock
            {
                Text = po.ListTitle,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"),
                Foreground = UiTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(title, 0);
            top.Children.Add(title);
            StackPanel chips = StatusChipRow(po.Status);
            chips.Margin = new Thickness(12, 0, 0, 0);
            chips.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chips, 1);
            top.Children.Add(chips);
            panel.Children.Add(top);

            WrapPanel meta = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            // A non-blank label from the server wins; otherwise the kind is inferred from
            // HasSalesPo, e.g. HasSalesPo true gives "FPPO (beli + PO)".
            string kindLabel = string.IsNullOrWhiteSpace(po.DocumentKindLabel)
                ? (po.HasSalesPo ? "FPPO (beli + PO)" : "FP (restock)")
                : po.DocumentKindLabel;
            meta.Children.Add(MetaPill(kindLabel));
            if (po.LinkedSalesPoNumbers.Count > 0)
            {
                // Linked sales PO numbers are joined into one pill, e.g. two numbers appear as
                // "PO-S: A, B".
                meta.Children.Add(MetaPill("PO-S: " + string.Join(", ", po.LinkedSalesPoNumbers)));
            }
            // A blank invoice number shows a note that it is filled in at goods receipt rather
            // than an empty "Invoice:" pill.
            string procurementLine = string.IsNullOrWhiteSpace(po.SupplierInvoiceNo)
                ? "Invoice diisi saat barang masuk"
                : "Invoice: " + po.SupplierInvoiceNo;
            meta.Children.Add(MetaPill(procurementLine));
            meta.Children.Add(MetaPill("Supplier: " + (po.SupplierName ?? "—")));
            meta.Children.Add(MetaPill("Pemohon: " + (po.Requester ?? "—")));
            // This pattern match is case-sensitive, unlike the OrdinalIgnoreCase checks further
            // down; it drives both the deadline text and whether the edit button is offered.
            bool settledPurchase = po.Status is "received" or "cancelled";
            // Three cases: no deadline date gives "belum diisi"; a received or cancelled order
            // shows only DeadlineText; an open order also appends DeadlineHint after a comma.
            Border deadlinePill = MetaPill(
                po.DeadlineDate == null
                    ? "Deadline: belum diisi"
                    : settledPurchase
                        ? $"Deadline: {po.DeadlineText}"
                        : $"Deadline: {po.DeadlineText}, {po.DeadlineHint}");
            // The red restyle is applied only when MetaPill's Border holds a TextBlock directly;
            // otherwise the pill keeps its normal look even when overdue.
            if (po.IsOverdue && deadlinePill.Child is TextBlock deadlineTb)
            {
                deadlineTb.Foreground = Hex("#B91C1C");
                deadlineTb.FontWeight = FontWeights.SemiBold;
                deadlinePill.BorderBrush = Hex("#FCA5A5");
                deadlinePill.Background = Hex("#FEF2F2");
            }
            meta.Children.Add(deadlinePill);
            meta.Children.Add(MetaPill("Pengiriman: " + po.ShippingText));
            if (po.Items.Count > 0)
            {
                // The product count pill is left out for an order with no items rather than
                // showing "0 produk".
                meta.Children.Add(MetaPill(po.Items.Count + " produk"));
            }
            panel.Children.Add(meta);

            if (string.Equals(po.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
            {
                // Rejection may be null or have blank fields; each falls back separately, so a
                // missing reason still shows "Owner" or the recorded name.
                string rejectBy = string.IsNullOrWhiteSpace(po.Rejection?.By) ? "Owner" : po.Rejection!.By!;
                string rejectReason = string.IsNullOrWhiteSpace(po.Rejection?.Reason) ? "Tanpa alasan tercatat." : po.Rejection!.Reason!;
                StackPanel lines = new StackPanel();
                lines.Children.Add(new TextBlock
                {
                    Text = "Permintaan ditolak oleh " + rejectBy,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Hex("#991B1B")
                });
                lines.Children.Add(new TextBlock
                {
                    Text = "Alasan: " + rejectReason,
                    FontSize = 12,
                    Foreground = UiTheme.TextPrimary,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                lines.Children.Add(new TextBlock
                {
                    Text = "Stok tidak berubah. Ajukan lagi dari Restock Alert bila masih perlu.",
                    FontSize = 11,
                    Foreground = UiTheme.TextMuted,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                panel.Children.Add(new Border
                {
                    Background = Hex("#FEF2F2"),
                    BorderBrush = Hex("#FCA5A5"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = lines
                });
            }

            // ApprovedAt is converted to local time before formatting; a null value yields null so
            // the texts below can drop the timestamp sentence.
            string approvedText = po.ApprovedAt is DateTimeOffset ap
                ? ap.ToLocalTime().ToString("d MMMM yyyy, HH.mm", IdCulture)
                : null;
            // Only the "direct" and "approved" kinds produce a note; any other kind, including
            // null, yields null and no approval box is drawn.
            string approveNote = po.ApprovalKind switch
            {
                "direct" => "Dibeli langsung oleh " + (po.Requester ?? "Admin/Owner"),
                "approved" => "Disetujui oleh " + (po.Approver ?? "Admin/Owner"),
                _ => null
            };
            // Uses the same two keys as approveNote, so approveDetail is non-null exactly when
            // approveNote is.
            string approveDetail = po.ApprovalKind switch
            {
                "direct" => "Admin/Owner boleh membeli apa saja tanpa persetujuan, jadi faktur ini langsung berstatus Disetujui." + (approvedText != null ? " Dicatat " + approvedText + "." : ""),
                "approved" => "Diajukan oleh " + (po.Requester ?? "Logistik Admin") + "." + (approvedText == null ? "" : " Disetujui " + approvedText + "."),
                _ => null
            };
            if (approveNote != null)
            {
                StackPanel approveLines = new StackPanel();
                approveLines.Children.Add(new TextBlock { Text = approveNote, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary });
                approveLines.Children.Add(new TextBlock { Text = approveDetail, FontSize = 12, Foreground = UiTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                panel.Children.Add(new Border
                {
                    Background = Hex("#F8FAFC"),
                    BorderBrush = Hex("#E2E8F0"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = approveLines
                });
            }

            // The same dictionary instance is stored in the field and passed to every PoLineCard
            // call below, so the approve handler sees whatever the cards put in it.
            Dictionary<int, TextBox> approveBoxes = new Dictionary<int, TextBox>();
            // Keadaan detail untuk handler tombol (OnApproveClick, OnEditMetaClick, ...).
            this.po = po;
            // These fields are overwritten on every call, so the named handlers always work on the
            // most recently rendered order.
            this.poId = poId;
            this.detail = detail;
            this.approveBoxes = approveBoxes;
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // Deadline and shipping can be edited only while the order is neither received nor
            // cancelled.
            if (!settledPurchase)
            {
                Button editBtn = SecondaryButton("Ubah deadline dan pengiriman");
                editBtn.Click += OnEditMetaClick;
                actions.Children.Add(editBtn);
            }
            if (po.CanSubmit)
            {
                Button send = SecondaryButton("Kirim pengingat ke Owner");
                send.Click += OnRemindClick;
                actions.Children.Add(send);
            }
            if (po.CanDelete)
            {
                Button deleteBtn = SecondaryButton("Hapus faktur");
                // Buttons after the first get an 8-unit left margin so they sit spaced apart; the
                // first button in the row gets none.
                deleteBtn.Margin = new Thickness(actions.Children.Count > 0 ? 8 : 0, 0, 0, 0);
                deleteBtn.Foreground = UiTheme.Danger;
                deleteBtn.Click += OnDeleteClick;
                actions.Children.Add(deleteBtn);
            }
            if (po.CanReject)
            {
                Button rejectBtn = SecondaryButton("Tolak");
                rejectBtn.Margin = new Thickness(actions.Children.Count > 0 ? 8 : 0, 0, 0, 0);
                rejectBtn.Foreground = UiTheme.Danger;
                // This handler uses the captured locals po, poId and detail rather than the
                // fields, so it acts on the order it was built for even if another order was
                // rendered since.
                rejectBtn.Click += async (_, _) =>
                {
                    RejectDialogResult result = PromptReject(
                        "Tolak permintaan pembelian " + po.DisplayNumber,
                        "Alasan ditampilkan ke Logistik Admin. Stok tidak berubah.");
                    // A null result means the dialog was dismissed, and nothing is sent.
                    if (result == null)
                    {
                        return;
                    }
                    try
                    {
                        await App.Api.RejectPurchaseOrderAsync(poId, result.Reason);
                        // When the chosen inventory action moves the identifier to Wone, the mark
                        // is removed after the rejection and the view navigates away instead of
                        // reloading.
                        if (IsIdentifierMovedToWone(result.InventoryAction))
                        {
                            try
                            {
                                // A failure here is caught on its own, so the rejection that
                                // already succeeded is reported with a warning and the navigation
                                // below still runs.
                                WoneStockUnmarkResult unmark = await App.Api.RemoveWoneStockMarkByIdentifierAsync(
                                    po.MarkBarcode,
                                    result.Reason ?? string.Empty);
                                MessageBox.Show(
                                    "Tandai Wone dicabut untuk barcode " + unmark.Barcode + ".",
                                    "Tandai Wone dicabut",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                            catch (Exception markEx)
                            {
                                MessageBox.Show(
                                    "PO ditolak, tetapi gagal mencabut Tandai Wone: " + markEx.Message,
                                    "Buka Inventory",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                            }

                            // If the control is not hosted in a MainWindow, main is null and both
                            // the notice and navigation are skipped, but the handler still returns
                            // without reloading.
                            MainWindow main = Window.GetWindow(this) as MainWindow;
                            main?.ShowNotice(
                                "PO ditolak. Identifier diarahkan ke sistem Wone dan dicabut dari daftar OOS.",
                                true);
                            main?.Navigate("NavOos");
                            return;
                        }
                        // The list is reloaded before the detail is rebuilt, so both show the
                        // cancelled status; errors from either call land in the catch below.
                        await LoadPurchaseOrdersAsync();
                        await ShowPurchaseOrderAsync(poId, detail);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Gagal", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                actions.Children.Add(rejectBtn);
            }
            // Approvers get an explanatory box and the approve button; non-approvers looking at a
            // pending_approval order get only a waiting note.
            if (po.CanApprove)
            {
                panel.Children.Add(new Border
                {
                    Background = Hex("#F8FAFC"),
                    BorderBrush = Hex("#E2E8F0"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = new TextBlock
                    {
                        Text = "Diajukan oleh " + (po.Requester ?? "Logistik Admin") + ", menunggu persetujuan Anda. Cek qty di bawah (boleh diubah), lalu klik Setujui pembelian atau Tolak.",
                        FontSize = 12,
                        Foreground = UiTheme.TextMuted,
                        TextWrapping = TextWrapping.Wrap
                    }
                });

                Button approve = PrimaryButton("Setujui pembelian");
                approve.Margin = new Thickness(actions.Children.Count > 0 ? 8 : 0, 0, 0, 0);
                approve.Click += OnApproveClick;
                actions.Children.Add(approve);
            }
            else if (string.Equals(po.Status, "pending_approval", StringComparison.OrdinalIgnoreCase))
            {
                panel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = new TextBlock
                    {
                        Text = "Permintaan sudah dikirim ke Admin/Owner. Belum bisa dibeli sampai disetujui (menu Admin, Approval Pembelian).",
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
            if (po.CanRevise)
            {
                Button revise = SecondaryButton("Revisi qty");
                revise.Margin = new Thickness(actions.Children.Count > 0 ? 8 : 0, 0, 0, 0);
                revise.Click += OnReviseClick;
                actions.Children.Add(revise);
            }
            if (actions.Children.Count > 0)
            {
                panel.Children.Add(actions);
            }

            // In approval inbox mode, the packing button appears when PoNumber is set, or when
            // DisplayNumber is set, differs from "Pengingat restock" and CanDownloadPackingPdf is
            // true; e.g. a blank PoNumber with DisplayNumber "Pengingat restock" shows no button.
            if (_approvalInboxMode
                && (!string.IsNullOrWhiteSpace(po.PoNumber)
                    || (!string.IsNullOrWhiteSpace(po.DisplayNumber) && po.DisplayNumber != "Pengingat restock")))
            {
                if (po.CanDownloadPackingPdf
                    || !string.IsNullOrWhiteSpace(po.PoNumber))
                {
                    Button packingBtn = SecondaryButton("Unduh PDF packing");
                    packingBtn.Margin = new Thickness(0, 0, 0, 14);
                    packingBtn.HorizontalAlignment = HorizontalAlignment.Left;
                    packingBtn.Click += OnPackingClick;
                    panel.Children.Add(packingBtn);
                }
            }

            if (po.CanAddItem)
            {
                panel.Children.Add(SectionLabel(po.CanApprove
                    ? "Tambah produk yang akan dibeli"
                    : po.HasSalesPo ? "Tambah restock ke FPPO ini" : "Tambah restock ke FP ini"));
                (StackPanel pickerRow, ComboBox picker) = ItemPicker(_ => { });
                panel.Children.Add(pickerRow);
                panel.Children.Add(picker);
                StackPanel addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 14) };
                TextBox qtyAdd = null!;
                qtyAdd = Input("1", 90);
                // Stored so OnRestockClick can read the selected item and quantity, which starts
                // at "1".
                this.picker = picker;
                this.qtyAdd = qtyAdd;
                addRow.Children.Add(qtyAdd);
                Button addBtn = PrimaryButton(po.CanApprove ? "Tambah + qty" : "Tambah restock");
                addBtn.Margin = new Thickness(8, 0, 0, 0);
                addBtn.Click += OnRestockClick;
                addRow.Children.Add(addBtn);
                panel.Children.Add(addRow);
            }

            // The receiving hint is shown only for approved or partially received orders, pointing
            // to the Receiving menu for stock intake.
            if (string.Equals(po.Status, "approved", StringComparison.OrdinalIgnoreCase)
                || string.Equals(po.Status, "partially_received", StringComparison.OrdinalIgnoreCase))
            {
                string receiveNote = string.IsNullOrWhiteSpace(po.SupplierInvoiceNo)
                    ? "No. invoice supplier diisi di menu Receiving saat karung sampai (nota biasanya di dalam)."
                    : "Invoice supplier: " + po.SupplierInvoiceNo + ". Penerimaan stok lewat menu Receiving.";
                panel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = new TextBlock
                    {
                        Text = receiveNote,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }

            if (po.Bills.Count > 0)
            {
                string billLines = string.Join("\n", po.Bills.Select(b =>
                {
                    // Status "paid" shows "lunas", "partial" shows the paid amount, and anything
                    // else shows "belum dibayar".
                    string billState = string.Equals(b.Status, "paid", StringComparison.OrdinalIgnoreCase)
                        ? "lunas"
                        : string.Equals(b.Status, "partial", StringComparison.OrdinalIgnoreCase)
                            ? $"dibayar {b.PaidAmount.ToString("#,##0", IdCulture)}"
                            : "belum dibayar";
                    string invRef = string.IsNullOrWhiteSpace(b.InvoiceNo) ? string.Empty : $" ({b.InvoiceNo})";
                    // For example Amount 1500000 with InvoiceNo "INV-7" and Status "paid" gives
                    // "Tagihan (INV-7): Rp " plus 1500000 grouped by IdCulture's thousands
                    // separator, then ", lunas"; a blank InvoiceNo drops the bracket part.
                    return $"Tagihan{invRef}: Rp {b.Amount.ToString("#,##0", IdCulture)}, {billState}";
                }));
                panel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = billLines,
                                FontSize = 12,
                                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = "Bila qty direvisi, nominal tagihan tidak berubah otomatis. Cocokkan di Akuntansi, menu Payables.",
                                FontSize = 11,
                                Foreground = UiTheme.TextMuted,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 4, 0, 0)
                            }
                        }
                    }
                });
            }

            panel.Children.Add(SectionLabel(po.CanApprove ? "Isi qty yang akan dibeli" : "Produk yang dibeli / restock"));
            // Each line card receives this list; after the view is placed, the collected image and
            // URL pairs are passed to LoadPoLineThumbsAsync.
            var thumbTargets = new List<(Image Img, string Url)>();
            foreach (PurchaseOrderLineDto line in po.Items)
            {
                panel.Children.Add(PoLineCard(line, po, poId, detail, approveBoxes, thumbTargets));
            }

            if (po.Revisions.Count > 0)
            {
                panel.Children.Add(SectionLabel("Riwayat revisi"));
                foreach (PurchaseOrderRevisionDto rev in po.Revisions)
                {
                    panel.Children.Add(BuildRevisionCard(rev));
                }
            }

            // The whole panel is swapped in at once, replacing the loading text set at the start.
            detail.Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel
            };
            LoadPoLineThumbsAsync(thumbTargets);
        }

        /// <summary>
        /// Builds one card: a timestamp and author line, the reason in bold, then one line per
        /// change.
        /// </summary>
        Border BuildRevisionCard(PurchaseOrderRevisionDto rev)
        {
            StackPanel lines = new StackPanel();
            // A null At gives an empty timestamp, and a blank By adds nothing, so the header line
            // can be empty.
            string when = rev.At?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", IdCulture) ?? "";
            string who = string.IsNullOrWhiteSpace(rev.By) ? "" : ", " + rev.By;
            lines.Children.Add(new TextBlock { Text = when + who, FontSize = 11, Foreground = UiTheme.TextMuted });
            lines.Children.Add(new TextBlock
            {
                Text = "Alasan: " + rev.Reason,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 6)
            });
            foreach (PurchaseOrderRevisionChangeDto ch in rev.Changes)
            {
                string label = CleanLabel(ch.Label);
                // "removed" shows the old qty; "added" with From 0 or less shows only the new qty,
                // otherwise From and To; any other type shows From "menjadi" To, e.g. From 3 and
                // To 5 gives "label: 3 menjadi 5" as formatted by Fmt.
                string diff = ch.Type switch
                {
                    "removed" => label + ": dihapus (semula " + Fmt(ch.From) + ")",
                    "added" => ch.From <= 0 ? label + ": ditambah " + Fmt(ch.To) : $"{label}: ditambah, {Fmt(ch.From)} menjadi {Fmt(ch.To)}",
                    _ => $"{label}: {Fmt(ch.From)} menjadi {Fmt(ch.To)}"
                };
                lines.Children.Add(new TextBlock
                {
                    Text = diff,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
            return new Border
            {
                Background = UiTheme.Surface,
                BorderBrush = UiTheme.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = lines
            };
        }
    }
}
