/*
 * Builds an invoice or proforma invoice for a POS receipt as a tree of WPF elements, then turns
 * that tree into an on-screen preview, a PNG, an A4 PDF or a print job. BuildDocument is the
 * single layout path. It stacks the accent bar, header, parties, items table and totals, then adds
 * either the customer notes and footer lines or the proforma terms, bank details and signatures,
 * and wraps everything in a padded white sheet. Fill, RenderToPngBytes, RenderToPdfBytes and Print
 * all call it. The PDF and print paths first go through BuildFittedRoot, which fits the sheet to a
 * fixed content width, and then rasterise it and cut the bitmap into page-height slices. Every
 * element is created fresh on each call, so the only state shared between calls is the static
 * brushes and the Indonesian culture used for money, quantity and date text.
 */
using Bravatix.Native.Models;
using Bravatix.Native.Services;

using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Border = System.Windows.Controls.Border;
using Brush = System.Windows.Media.Brush;
using Colors = System.Windows.Media.Colors;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using PrintDialog = System.Windows.Controls.PrintDialog;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Bravatix.Native.Views;

/// <summary>
/// Dokumen transaksi POS — ditinjau seperti invoice formal (ERP/CRM modern, netral).
/// Dipakai untuk preview di dialog, ekspor PNG/PDF, dan cetak.
/// </summary>
public static class PosInvoiceUi
{
    #region Palet (netral, profesional — bukan biru promo)

    /// <summary>
    /// Colour brushes reused by every element built here. Each one is parsed once from its hex text
    /// by the Brush helper below, when the class is first used.
    /// </summary>
    private static readonly Brush Ink = Brush("#0F172A");
    private static readonly Brush Muted = Brush("#64748B");
    private static readonly Brush Line = Brush("#E2E8F0");
    private static readonly Brush Soft = Brush("#F8FAFC");
    private static readonly Brush SoftAlt = Brush("#F1F5F9");
    private static readonly Brush Brand = Brush("#1D4ED8");
    private static readonly Brush BrandDeep = Brush("#1E3A8A");
    private static readonly Brush Hair = Brush("#CBD5E1");

    /// <summary>
    /// Parses a hex colour string with BrushConverter. The cast to SolidColorBrush relies on the
    /// input being a plain colour value, which holds for every hex literal passed above.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    #endregion

    #region API publik

    /// <param name="receipt">Snapshot data transaksi.</param>
    /// <param name="isProforma">True untuk tampilan Proforma Invoice (tanpa status lunas/pembayaran).</param>
    /// <param name="contentWidth">Lebar isi dokumen.</param>
    public static void Fill(StackPanel panel, PosReceipt receipt, bool isProforma = false, double contentWidth = 720)
    {
        // The previous preview is dropped first, so repeated calls replace the document instead of
        // stacking copies inside the same panel.
        panel.Children.Clear();
        panel.Children.Add(BuildDocument(receipt, isProforma, contentWidth));
    }

    /// <summary>Render invoice ke PNG (untuk stempel QR / unduh manual).</summary>
    /// <param name="isProforma">True untuk Proforma Invoice.</param>
    public static byte[] RenderToPngBytes(PosReceipt receipt, bool isProforma = false, double contentWidth = 720, double dpi = 192)
    {
        var doc = BuildDocument(receipt, isProforma, contentWidth);

        // Kartu putih agar bukti digital selalu terang walaupun tampilan app gelap.
        var page = new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(12),
            Child = doc,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };

        // Display text formatting and the ClearType hint are set on the wrapper before layout and
        // rendering, so the bitmap's text is laid out for pixel alignment.
        TextOptions.SetTextFormattingMode(page, TextFormattingMode.Display);
        RenderOptions.SetClearTypeHint(page, ClearTypeHint.Enabled);

        // The element is never placed in a window, so it must be measured and arranged by hand
        // before RenderTargetBitmap can draw it. Infinite space lets it take its natural size, and
        // that size then becomes the arranged size.
        page.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = page.DesiredSize;
        page.Arrange(new Rect(0, 0, desired.Width, desired.Height));
        page.UpdateLayout();

        // Pixel size is the DIP size scaled by dpi/96, rounded up, and at least 1. With the
        // defaults (720 content plus 96 padding and 2 border gives an 818 sheet, plus 24 of card
        // padding gives 842) at 192 dpi, the bitmap is 1684 pixels wide.
        double scale = dpi / 96.0;
        int width = Math.Max(1, (int)Math.Ceiling(desired.Width * scale));
        int height = Math.Max(1, (int)Math.Ceiling(desired.Height * scale));
        var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(page);

        // The PNG is encoded into a memory stream and returned as a byte array; nothing is written
        // to disk.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the receipt without changing it and builds the whole sheet top to bottom. Proforma
    /// mode swaps the notes and thank-you footer for the terms, bank and signature blocks. It also
    /// hides the tagline, payment status and amount-paid rows.
    /// </summary>
    public static Border BuildDocument(PosReceipt receipt, bool isProforma = false, double contentWidth = 720)
    {
        var store = receipt.Store;
        var pf = store?.Proforma;
        // The displayed company name falls back in this order: the proforma CompanyName, then
        // StoreName, then the literal BRAVATIX when both are blank or the store is null.
        var storeName = !string.IsNullOrWhiteSpace(pf?.CompanyName)
            ? pf.CompanyName
            : (string.IsNullOrWhiteSpace(store?.StoreName) ? "BRAVATIX" : store!.StoreName);
        // Content width is kept between 480 and 1200 DIP whatever the caller passes. For example,
        // 300 becomes 480 and 2000 becomes 1200. The same clamped value also sizes the items table
        // columns.
        var w = Math.Clamp(contentWidth, 480, 1200);

        var root = new StackPanel { Width = w };
        root.Children.Add(BuildTopAccent());
        root.Children.Add(BuildHeader(store, pf, storeName, isProforma, receipt));
        root.Children.Add(BuildDivider());
        root.Children.Add(BuildParties(receipt, isProforma));
        root.Children.Add(BuildItemsTable(receipt.Items, w));
        root.Children.Add(BuildTotals(receipt, isProforma, pf));

        // Customer notes get their own card only on normal invoices. In proforma mode,
        // BuildParties shows the same cleaned notes under the customer name instead, so they
        // appear once in either mode.
        if (!isProforma)
        {
            var noteBody = PosReceiptUi.CustomerFacingNotes(receipt.Notes);
            if (!string.IsNullOrWhiteSpace(noteBody))
            {
                root.Children.Add(SectionCard("CATATAN", Tb(noteBody, 12, FontWeights.Normal, Ink, t: 6)));
            }

            root.Children.Add(new Border
            {
                Height = 1,
                Background = Line,
                Margin = new Thickness(0, 22, 0, 12),
            });
            // A blank first footer line is replaced by a default thank-you sentence. A blank
            // second line is simply left out.
            var footLine1 = string.IsNullOrWhiteSpace(store?.FooterLine1)
                ? "Terima kasih atas kepercayaan Anda."
                : store!.FooterLine1!;
            root.Children.Add(Tb(footLine1, 12, FontWeights.SemiBold, Ink, align: TextAlignment.Center));
            if (!string.IsNullOrWhiteSpace(store?.FooterLine2))
            {
                root.Children.Add(Tb(store!.FooterLine2!, 11, FontWeights.Normal, Muted, t: 4, align: TextAlignment.Center));
            }
        }
        else
        {
            root.Children.Add(BuildProformaFooterRow(receipt, pf));
            root.Children.Add(BuildProformaSignatures(pf));
        }

        // Sheets whose inner width is 900 DIP or more get larger padding. BuildFittedRoot
        // subtracts exactly these horizontal values plus the 1 DIP border on each side, so
        // changing them here means changing that calculation too.
        var padX = w >= 900 ? 56 : 48;
        var padY = w >= 900 ? 40 : 36;
        var sheet = new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(padX, padY, padX, padY),
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Effect = null,
            Child = root,
        };

        return sheet;
    }

    /// <summary>
    /// Thin brand-coloured bar with rounded top corners that opens the sheet, 18 DIP above the
    /// header.
    /// </summary>
    private static UIElement BuildTopAccent()
        => new Border
        {
            Height = 4,
            Background = Brand,
            CornerRadius = new CornerRadius(2, 2, 0, 0),
            Margin = new Thickness(0, 0, 0, 18),
        };

    /// <summary>
    /// Two-column header. The store identity sits on the left with a 1.35 star share, and the
    /// document title with the number/date box sits on the right with a 1 share.
    /// </summary>
    private static UIElement BuildHeader(PosReceiptStore? store, PosProformaSettings? pf, string storeName, bool isProforma, PosReceipt receipt)
    {

        var header = new Grid { Margin = new Thickness(4, 0, 4, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel();

        // Logo toko (jika tersedia) — ditaruh di area kiri atas sebelum nama toko.
        var storeLogo = NativeImageLoader.CreateStoreLogo(store?.LogoUrl, 220, 64);
        // The logo is capped at 160x56 DIP after loading, which is smaller than the 220x64
        // requested from the loader. It is skipped entirely when the loader returns null, for
        // example when the store has no logo.
        if (storeLogo != null)
        {
            storeLogo.MaxWidth = 160;
            storeLogo.MaxHeight = 56;
            storeLogo.HorizontalAlignment = HorizontalAlignment.Left;
            storeLogo.Margin = new Thickness(0, 0, 0, 10);
            left.Children.Add(storeLogo);
        }

        left.Children.Add(new TextBlock { Text = storeName, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ink });
        // The tagline is hidden on proforma documents, while the address and contact line show in
        // both modes.
        if (!string.IsNullOrWhiteSpace(store?.Tagline) && !isProforma)
        {
            left.Children.Add(Tb(store!.Tagline!, 11, FontWeights.Normal, Muted, t: 2));
        }

        if (!string.IsNullOrWhiteSpace(store?.Address))
            left.Children.Add(Tb(store!.Address!, 11, FontWeights.Normal, Muted, t: 8));

        // Phone and email are joined on one line with a comma. A non-blank proforma email takes
        // precedence over the store email, and the whole line is omitted when neither a phone nor
        // an email is present.
        var contact = new List<string>();
        if (!string.IsNullOrWhiteSpace(store?.Phone)) contact.Add("Telp/WA " + store!.Phone);
        var emailDisp = string.IsNullOrWhiteSpace(pf?.Email) ? store?.Email : pf!.Email;
        if (!string.IsNullOrWhiteSpace(emailDisp))
            contact.Add(emailDisp!);
        if (contact.Count > 0)
            left.Children.Add(Tb(string.Join(", ", contact), 11, FontWeights.Normal, Muted, t: 3));

        Grid.SetColumn(left, 0);
        header.Children.Add(left);

        var metaCol = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        metaCol.Children.Add(new TextBlock
        {
            Text = isProforma ? "PROFORMA INVOICE" : "INVOICE",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = BrandDeep,
            HorizontalAlignment = HorizontalAlignment.Right,
        });

        // The meta box is right aligned with a 230 DIP minimum width, so short values do not
        // shrink it below the width of the title above it.
        var meta = new Border
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(24, 10, 0, 0),
            MinWidth = 230,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = BuildMetaRows(receipt, isProforma, pf),
        };
        metaCol.Children.Add(meta);

        Grid.SetColumn(metaCol, 1);
        header.Children.Add(metaCol);
        return header;
    }

    /// <summary>
    /// Number and date rows always appear. The third row is the validity period for proforma
    /// documents, or the payment status for invoices, and it is omitted for invoices with no status
    /// label.
    /// </summary>
    private static UIElement BuildMetaRows(PosReceipt receipt, bool isProforma, PosProformaSettings? pf)
    {
        var sp = new StackPanel();
        sp.Children.Add(MetaRow(isProforma ? "No. PI" : "No.", receipt.InvoiceNumber));
        // Proforma dates omit the time of day, while invoice dates include hours and minutes. A
        // null completion time falls back to the current time in both formatters.
        sp.Children.Add(MetaRow("Tanggal", isProforma ? FormatDateLong(receipt.CompletedAt) : FormatDate(receipt.CompletedAt)));
        if (isProforma)
        {
            // Validity uses the configured days only when they are positive. Null settings, zero
            // or negative values all become 14, which matches the fallback used for the
            // validity_days placeholder in the terms block.
            var validityDays = (pf?.ValidityDays ?? 0) > 0 ? pf!.ValidityDays : 14;
            sp.Children.Add(MetaRow("Berlaku", validityDays + " hari"));
        }
        else if (!string.IsNullOrWhiteSpace(receipt.PaymentStatusLabel))
        {
            sp.Children.Add(MetaRow("Status", receipt.PaymentStatusLabel));
        }

        return sp;
    }

    /// <summary>
    /// A 2 DIP brand rule with equal space above and below that separates the header from the party
    /// cards.
    /// </summary>
    private static UIElement BuildDivider()
        => new Border
        {
            Height = 2,
            Background = Brand,
            Margin = new Thickness(0, 16, 0, 16),
            Opacity = 0.9,
        };

    /// <summary>
    /// Two equal-width cards separated by a fixed 12 DIP gutter column: the recipient on the left
    /// and the transaction details on the right.
    /// </summary>
    private static UIElement BuildParties(PosReceipt receipt, bool isProforma)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 18),
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition { Width = new GridLength(12) },
                new ColumnDefinition(),
            },
        };

        var left = new StackPanel();
        left.Children.Add(SectionLabel(isProforma ? "KEPADA YTH" : "DITAGIHKAN KEPADA"));
        // A blank customer name becomes the walk-in label, so the card never shows an empty name
        // line.
        var custLabel = string.IsNullOrWhiteSpace(receipt.Customer) ? "Umum / Walk-in" : receipt.Customer!;
        left.Children.Add(Tb(custLabel, 14, FontWeights.SemiBold, Ink, t: 6));
        if (!string.IsNullOrWhiteSpace(receipt.CustomerPhone))
            left.Children.Add(Tb(receipt.CustomerPhone!, 12, FontWeights.Normal, Muted, t: 3));

        // Proforma: tampilkan catatan/judul pekerjaan dari field Notes (sudah disimpan di POS).
        var proformaNotes = PosReceiptUi.CustomerFacingNotes(receipt.Notes);
        // Notes appear here only for proforma documents; invoices show them in a separate card
        // after the totals.
        if (isProforma && !string.IsNullOrWhiteSpace(proformaNotes))
            left.Children.Add(Tb(proformaNotes!, 11, FontWeights.Normal, Muted, t: 8));

        var cardL = PartyCard(left);
        Grid.SetColumn(cardL, 0);
        grid.Children.Add(cardL);

        var mid = new StackPanel();
        mid.Children.Add(SectionLabel("INFORMASI"));
        // Optional info rows are added only when their text is present, so the card's height
        // varies from receipt to receipt.
        if (!string.IsNullOrWhiteSpace(receipt.Cashier))
            mid.Children.Add(InfoLine("Kasir", receipt.Cashier!));
        // The payment method always gets a row: the display label if it is not null, else the raw
        // method code, else a dash. Because ?? only tests for null, an empty label still counts as
        // present.
        mid.Children.Add(InfoLine("Metode", receipt.PaymentMethodLabel ?? receipt.PaymentMethod ?? "—"));
        if (!string.IsNullOrWhiteSpace(receipt.DeadlineAtLabel))
            mid.Children.Add(InfoLine("Deadline", receipt.DeadlineAtLabel!));
        if (!string.IsNullOrWhiteSpace(receipt.TempoDueAtLabel))
            mid.Children.Add(InfoLine("Jatuh tempo", receipt.TempoDueAtLabel!));
        if (!string.IsNullOrWhiteSpace(receipt.SpkNumber))
            mid.Children.Add(InfoLine("SPK", receipt.SpkNumber!));

        var cardM = PartyCard(mid);
        Grid.SetColumn(cardM, 2);
        grid.Children.Add(cardM);

        return grid;
    }

    /// <summary>
    /// Shared tinted card with a thin border, used for both party panels.
    /// </summary>
    private static Border PartyCard(UIElement child)
        => new()
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 12, 14, 12),
            Child = child,
        };

    /// <summary>
    /// Five-column table: item number, a description that takes all remaining width, then three
    /// fixed-width columns. The header occupies row 0 and items start at row 1.
    /// </summary>
    private static UIElement BuildItemsTable(IReadOnlyList<PosReceiptItem> items, double width)
    {
        var grid = new Grid();

        // The fixed columns grow with the sheet but never fall below 70, 110 and 120 DIP. At width
        // 720 they are 72, 115.2 and 122.4, which leaves 370.4 for the description after the 40
        // DIP number column. They are assigned to grid columns 2, 3 and 4 in that order.
        double noW = 40;
        double priceW = Math.Max(70, width * 0.10);
        double qtyW = Math.Max(110, width * 0.16);
        double totalW = Math.Max(120, width * 0.17);

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(noW) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(priceW) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(qtyW) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(totalW) });

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Local helper that closes over grid and places one dark, bold header cell in row 0 of the
        // given column.
        void HCell(int col, string text, TextAlignment align = TextAlignment.Left)
        {
            var cell = new Border
            {
                Background = BrandDeep,
                Padding = new Thickness(10, 10, 10, 10),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    TextAlignment = align,
                },
            };
            Grid.SetColumn(cell, col);
            Grid.SetRow(cell, 0);
            grid.Children.Add(cell);
        }

        HCell(0, "No");
        HCell(1, "Deskripsi barang / jasa");
        HCell(2, "Qty", TextAlignment.Center);
        HCell(3, "Harga satuan", TextAlignment.Right);
        HCell(4, "Total", TextAlignment.Right);

        // row tracks the grid row and no tracks the printed item number. Both start at 1 because
        // row 0 holds the header.
        int row = 1;
        int no = 1;
        foreach (var it in items)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Even grid rows get the alternate tint, so the first item is white, the second is
            // tinted, and so on.
            var bg = row % 2 == 0 ? SoftAlt : Brushes.White;
            // Size and per-item notes are appended on their own lines under the name. Body cells
            // wrap, so the row grows in height to fit them.
            var desc = it.Name;
            if (!string.IsNullOrWhiteSpace(it.SizeLabel))
                desc += $"\nUkuran: {it.SizeLabel}";
            if (!string.IsNullOrWhiteSpace(it.Notes))
                desc += $"\n{it.Notes}";

            AddBodyCell(grid, row, 0, no.ToString(IdCulture), bg);
            AddBodyCell(grid, row, 1, desc, bg);
            AddBodyCell(grid, row, 2, FormatQty(it.Quantity, it.UnitLabel), bg, TextAlignment.Center);
            AddBodyCell(grid, row, 3, FormatIdr(it.UnitPrice), bg, TextAlignment.Right);
            AddBodyCell(grid, row, 4, FormatIdr(it.Subtotal), bg, TextAlignment.Right);
            row++;
            no++;
        }

        // An empty item list still gets one placeholder row at row 1, so the table never shows
        // just a header.
        if (items.Count == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddBodyCell(grid, 1, 0, "—", Soft);
            AddBodyCell(grid, 1, 1, "Tidak ada item", Soft);
            AddBodyCell(grid, 1, 2, "—", Soft, TextAlignment.Center);
            AddBodyCell(grid, 1, 3, "—", Soft, TextAlignment.Right);
            AddBodyCell(grid, 1, 4, "—", Soft, TextAlignment.Right);
        }

        // ClipToBounds keeps the cell backgrounds inside the rounded outer border.
        return new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Child = grid,
            ClipToBounds = true,
        };
    }

    /// <summary>
    /// Each body cell is its own Border with only a bottom rule, and these rules draw the row
    /// separators. The caller must add the matching RowDefinition before using a new row index.
    /// </summary>
    private static void AddBodyCell(Grid grid, int row, int col, string text, Brush bg, TextAlignment align = TextAlignment.Left)
    {
        var cell = new Border
        {
            Background = bg,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 9, 10, 9),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = Ink,
                TextAlignment = align,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
            },
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// A fixed 320 DIP box docked to the right. The row order is: quantity rows (invoice only),
    /// subtotal, discount, shipping, PPN (proforma only), the highlighted total bar, then paid and
    /// either remaining or change (invoice only).
    /// </summary>
    private static UIElement BuildTotals(PosReceipt receipt, bool isProforma = false, PosProformaSettings? pf = null)
    {
        var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) };

        var totalsBox = new Border
        {
            Width = 320,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 12, 14, 12),
        };
        DockPanel.SetDock(totalsBox, Dock.Right);

        var stack = new StackPanel();
        if (!isProforma)
            PosReceiptUi.AddQtyRows((label, value) => AddTotalRow(stack, label, value), receipt.Items);
        AddTotalRow(stack, "Subtotal", FormatIdr(receipt.Subtotal));
        // The discount row appears only when the discount is positive, shown as a minus sign
        // before the formatted amount.
        if (receipt.Discount > 0)
            AddTotalRow(stack, "Diskon", "− " + FormatIdr(receipt.Discount));
        // A shipping label counts as custom only when it is non-blank and is not just the generic
        // word Pengiriman, compared case-insensitively.
        var hasShipLabel = !string.IsNullOrWhiteSpace(receipt.ShippingLabel)
            && !string.Equals(receipt.ShippingLabel, "Pengiriman", StringComparison.OrdinalIgnoreCase);
        // The shipping row is skipped for the pickup courier or for labels containing Ambil.
        // Otherwise it needs a positive fee or a custom label. For example, a fee of 0 with the
        // label JNE REG still shows "Ongkir, JNE REG" with Rp 0.
        if (!string.Equals(receipt.ShippingCourier, "pickup", StringComparison.OrdinalIgnoreCase)
            && receipt.ShippingLabel?.Contains("Ambil", StringComparison.OrdinalIgnoreCase) != true
            && (receipt.ShippingFee > 0 || hasShipLabel))
        {
            var shipLabel = !hasShipLabel
                ? (isProforma ? "Ongkos Kirim" : "Ongkir")
                : (isProforma ? "Ongkos Kirim" : "Ongkir") + ", " + receipt.ShippingLabel;
            AddTotalRow(stack, shipLabel, FormatIdr(receipt.ShippingFee));
        }

        if (isProforma)
        {
            // The PPN line defaults to shown when the settings are missing. It always displays
            // receipt.Tax, under the configured label or a Non-PKP default.
            if (pf?.ShowPpnLine ?? true)
            {
                var ppnLabel = string.IsNullOrWhiteSpace(pf?.PpnLabel) ? "PPN (Non-PKP)" : pf!.PpnLabel!;
                AddTotalRow(stack, ppnLabel, FormatIdr(receipt.Tax));
            }
        }

        stack.Children.Add(new Border
        {
            Background = BrandDeep,
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(12, 11, 12, 11),
            Margin = new Thickness(0, 8, 0, 0),
            Child = TotalPair(isProforma ? "GRAND TOTAL" : "TOTAL", FormatIdr(receipt.Total),
                Brushes.White, Brushes.White, bold: true),
        });

        if (!isProforma)
        {
            AddTotalRow(stack, "Dibayar", FormatIdr(receipt.PaidAmount));
            // Differences of 0.009 or less count as settled, so sub-cent leftovers from decimal
            // arithmetic do not produce a balance row.
            if (receipt.RemainingAmount > 0.009m || receipt.PaidAmount + 0.009m < receipt.Total)
            {
                // Prefers the stored remaining amount. Otherwise it derives the balance as Total
                // minus Paid, floored at zero. Example: total 100.000 and paid 60.000, with no
                // remaining amount stored, gives Sisa bayar Rp 40.000.
                var sisa = receipt.RemainingAmount > 0 ? receipt.RemainingAmount : Math.Max(0, receipt.Total - receipt.PaidAmount);
                AddTotalRow(stack, "Sisa bayar", FormatIdr(sisa), emphasize: true);
            }
            else if (receipt.ChangeAmount > 0)
            {
                // Change is shown only when nothing is outstanding, so the remaining-balance and
                // change rows never appear together.
                AddTotalRow(stack, "Kembali", FormatIdr(receipt.ChangeAmount));
            }
        }

        totalsBox.Child = stack;
        row.Children.Add(totalsBox);
        return row;
    }

    #endregion

    #region Blok Penawaran (Proforma)

    /// <summary>Blok syarat & ketentuan, lalu data rekening di bawahnya, setelah totals.</summary>
    private static UIElement BuildProformaFooterRow(PosReceipt receipt, PosProformaSettings? pf)
    {
        // Stacks the terms card and, 10 DIP below it, the bank card, starting 16 DIP under the
        // totals.
        var sp = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        sp.Children.Add(BuildProformaTerms(receipt, pf));
        sp.Children.Add(new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Child = BuildProformaBank(pf),
        });
        return sp;
    }

    private static UIElement BuildProformaTerms(PosReceipt receipt, PosProformaSettings? pf)
    {
        // The DP percent is used only when it lies within 0 to 100 inclusive. Null settings or
        // out-of-range values fall back to 50.
        var dpPct = pf?.DpPercent is >= 0 and <= 100 ? pf.DpPercent : 50;
        // The down payment is rounded to whole rupiah, with halves rounded away from zero. A total
        // of 1.001 at 50% gives 500,5, shown as Rp 501; a total of 1.250.000 gives Rp 625.000.
        var dpAmt = Math.Round(receipt.Total * dpPct / 100m, 0, MidpointRounding.AwayFromZero);
        var validityDays = (pf?.ValidityDays ?? 0) > 0 ? pf!.ValidityDays : 14;
        var leadTime = string.IsNullOrWhiteSpace(pf?.LeadTimeText) ? "7-10 hari kerja" : pf!.LeadTimeText!;
        // The PPh term is kept unless it is explicitly switched off; null settings count as
        // switched on.
        var showPphTerm = pf?.ShowPphTerm ?? true;

        // Custom terms replace the built-in four-point text entirely. Either text may contain the
        // placeholders substituted below.
        var raw = string.IsNullOrWhiteSpace(pf?.TermsText)
            ? "1. Pembayaran: DP {dp_percent}% ({dp_amount}) setelah PO diterbitkan, pelunasan sisanya sebelum barang dikirim.\n2. Estimasi Pengerjaan: {lead_time} setelah DP diterima dan desain/sampel disetujui.\n3. Harga di atas belum termasuk pemotongan PPh Pasal 23 (jika berlaku).\n4. Dokumen ini merupakan tagihan sementara (Proforma) dan bukan bukti pembayaran sah."
            : pf!.TermsText!;

        // Placeholders are matched case-insensitively, and any that do not appear are left alone.
        // grand_total and validity_days are available to custom texts even though the default text
        // does not use them.
        var terms = raw
            .Replace("{dp_percent}", dpPct.ToString(IdCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{dp_amount}", FormatIdr(dpAmt), StringComparison.OrdinalIgnoreCase)
            .Replace("{grand_total}", FormatIdr(receipt.Total), StringComparison.OrdinalIgnoreCase)
            .Replace("{lead_time}", leadTime, StringComparison.OrdinalIgnoreCase)
            .Replace("{validity_days}", validityDays.ToString(IdCulture), StringComparison.OrdinalIgnoreCase);

        // Renumbering runs after substitution, so dropping the PPh line leaves no gap in the
        // numbering.
        terms = FilterAndRenumberTerms(terms, showPphTerm);

        return SectionCard("SYARAT & KETENTUAN",
            Tb(terms, 11, FontWeights.Normal, Ink, t: 8));
    }

    /// <summary>Saring baris PPh bila toggle mati, lalu nomori ulang 1., 2., 3., … secara berurutan.</summary>
    private static string FilterAndRenumberTerms(string terms, bool showPphTerm)
    {
        // Line endings are normalised, lines are trimmed and blank lines are dropped. When the
        // toggle is off, any line that mentions PPh or Pasal 23 is removed. Example: "1. A", "",
        // "3. PPh 23 …", "4. B" with the toggle off becomes "1. A" and "2. B".
        var lines = terms.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Where(l => showPphTerm || (!l.Contains("PPh", StringComparison.OrdinalIgnoreCase)
                                        && !l.Contains("Pasal 23", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            // Hapus penomoran lama di depan ("1." / "1)" / "1 -"), lalu tulis pakai posisi baru.
            var body = Regex.Replace(lines[i], @"^\d+[\.\)\-]\s*", "");
            lines[i] = $"{i + 1}. {body}";
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Bank name, account number and holder appear as three equal columns. Blank values show a dash
    /// so the columns keep their shape.
    /// </summary>
    private static UIElement BuildProformaBank(PosProformaSettings? pf)
    {
        // Rekening di 3 kolom bersebelahan.
        UIElement BankCell(string label, string value)
        {
            var cell = new StackPanel();
            cell.Children.Add(Tb(label, 10, FontWeights.SemiBold, Muted));
            cell.Children.Add(Tb(value, 13, FontWeights.SemiBold, Ink, t: 4));
            return cell;
        }

        var sp = new StackPanel();
        sp.Children.Add(SectionLabel("PEMBAYARAN KE REKENING RESMI"));
        var bankName = string.IsNullOrWhiteSpace(pf?.BankName) ? "—" : pf!.BankName!;
        var accNo = string.IsNullOrWhiteSpace(pf?.BankAccountNumber) ? "—" : pf!.BankAccountNumber!;
        var accName = string.IsNullOrWhiteSpace(pf?.BankAccountName) ? "—" : pf!.BankAccountName!;

        var bankGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        bankGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bankGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bankGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // cell0 stays in column 0 by default, so only the other two cells need Grid.SetColumn.
        var cell0 = BankCell("Bank", bankName);
        var cell1 = BankCell("No. Rekening", accNo);
        var cell2 = BankCell("Atas Nama", accName);
        Grid.SetColumn(cell1, 1);
        Grid.SetColumn(cell2, 2);
        bankGrid.Children.Add(cell0);
        bankGrid.Children.Add(cell1);
        bankGrid.Children.Add(cell2);
        sp.Children.Add(bankGrid);

        return new Border
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 12, 14, 12),
            Child = sp,
        };
    }

    /// <summary>
    /// Two equal signature cards around a fixed 40 DIP spacer column: the issuer on the left and
    /// the client on the right.
    /// </summary>
    private static UIElement BuildProformaSignatures(PosProformaSettings? pf)
    {
        // Hormat kami (kolom 0) | kolom pemisah | Disetujui (kolom 2) — simetris.
        var grid = new Grid { Margin = new Thickness(0, 28, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A blank signer name becomes an underscore line to write on by hand. The signer title and
        // client label fall back to default texts.
        var signerName = string.IsNullOrWhiteSpace(pf?.SignerName) ? "________________" : pf!.SignerName!;
        var signerTitle = string.IsNullOrWhiteSpace(pf?.SignerTitle) ? "Owner / Admin" : pf!.SignerTitle!;
        var clientSign = string.IsNullOrWhiteSpace(pf?.ClientSignLabel) ? "Nama PIC Klien" : pf!.ClientSignLabel!;

        var colL = SigCol("Hormat kami,", "Stempel & tanda tangan", signerName, signerTitle);
        // The client column has no subtitle, so SigCol skips that line for it.
        var colR = SigCol("Disetujui oleh,", "TTD & stempel klien", clientSign, null);
        Grid.SetColumn(colL, 0);
        Grid.SetColumn(colR, 2);

        grid.Children.Add(colL);
        grid.Children.Add(colR);
        return grid;
    }

    /// <summary>
    /// Signature card: the title, then a 72 DIP box whose bottom rule is the signing line with a
    /// small hint just above it, then the name and an optional subtitle.
    /// </summary>
    internal static Border SigCol(string title, string hint, string name, string? sub)
    {
        var stack = new StackPanel();
        stack.Children.Add(Tb(title, 12, FontWeights.SemiBold, Ink));
        stack.Children.Add(new Border
        {
            Height = 72,
            Margin = new Thickness(0, 8, 0, 0),
            BorderBrush = Hair,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = hint,
                FontSize = 10,
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6),
            },
        });
        stack.Children.Add(Tb(name, 12, FontWeights.SemiBold, Ink, t: 10));
        if (!string.IsNullOrWhiteSpace(sub))
            stack.Children.Add(Tb(sub!, 11, FontWeights.Normal, Muted, t: 2));
        return new Border
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 12, 14, 12),
            Child = stack,
        };
    }

    #endregion

    #region Partial UI pieces

    /// <summary>
    /// Tinted bordered card with a small section label above the given body. It is used for the
    /// notes and terms.
    /// </summary>
    private static Border SectionCard(string title, UIElement body)
    {
        var inner = new StackPanel();
        inner.Children.Add(SectionLabel(title));
        inner.Children.Add(body);
        return new Border
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(14, 12, 14, 12),
            Child = inner,
        };
    }

    /// <summary>
    /// Small bold brand-coloured caption that heads cards and sections.
    /// </summary>
    private static TextBlock SectionLabel(string text)
        => new()
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = BrandDeep,
        };

    /// <summary>
    /// Label in a fixed 110 DIP column with a wrapping bold value beside it, so long values wrap
    /// within their own column instead of running under the label.
    /// </summary>
    private static UIElement InfoLine(string label, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Top });
        var v = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(v, 1);
        row.Children.Add(v);
        return row;
    }

    /// <summary>
    /// Label, colon and value in three columns. The fixed 72 DIP label column keeps the colons
    /// aligned across every meta row.
    /// </summary>
    private static UIElement MetaRow(string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        var sep = new TextBlock { Text = ":", FontSize = 11, Foreground = Muted, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(sep, 1);
        grid.Children.Add(sep);
        var val = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(val, 2);
        grid.Children.Add(val);
        return grid;
    }

    /// <summary>
    /// Emphasized rows draw the label in the brand colour and in bold. They are used for the
    /// outstanding balance.
    /// </summary>
    private static void AddTotalRow(StackPanel box, string label, string value, bool emphasize = false)
    {
        box.Children.Add(new Border
        {
            Padding = new Thickness(2, 4, 2, 4),
            Child = TotalPair(label, value, emphasize ? Brand : Muted, Ink, bold: emphasize),
        });
    }

    /// <summary>
    /// The label column stretches and the value takes its natural width on the right. The bold
    /// variant raises the sizes to 13 and 15 for the total bar.
    /// </summary>
    private static UIElement TotalPair(string label, string value, Brush labelBrush, Brush valueBrush, bool bold = false)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        var l = new TextBlock
        {
            Text = label,
            FontSize = bold ? 13 : 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = labelBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var v = new TextBlock
        {
            Text = value,
            FontSize = bold ? 15 : 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = valueBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(v, 1);
        grid.Children.Add(l);
        grid.Children.Add(v);
        return grid;
    }

    /// <summary>
    /// Wrapping TextBlock helper. l, t, r and b are the margin sides; most callers only set t for
    /// spacing below the previous element.
    /// </summary>
    private static TextBlock Tb(string text, double size, FontWeight weight, Brush brush,
        double l = 0, double t = 0, double r = 0, double b = 0, TextAlignment align = TextAlignment.Left)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = brush,
            Margin = new Thickness(l, t, r, b),
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
        };

    #endregion

    #region Formatting

    /// <summary>
    /// Indonesian culture: N0 groups thousands with dots, N2 uses a decimal comma, and dates use
    /// Indonesian month names.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Shows whole rupiah only, because N0 prints no decimals. For example, 1250000 becomes Rp
    /// 1.250.000.
    /// </summary>
    private static string FormatIdr(decimal amount) => "Rp " + amount.ToString("N0", IdCulture);

    private static string FormatQty(decimal qty, string? unit)
    {
        // Whole quantities print without decimals and others with two: 3 becomes 3, and 1.5
        // becomes 1,50. The unit is appended after a space when it is given.
        var q = qty == decimal.Truncate(qty)
            ? qty.ToString("N0", IdCulture)
            : qty.ToString("N2", IdCulture);
        return string.IsNullOrWhiteSpace(unit) ? q : $"{q} {unit}";
    }

    private static string FormatDate(DateTimeOffset? at)
    {
        // A null time falls back to now, and values are converted to the machine's local time zone
        // before formatting.
        var dt = (at ?? DateTimeOffset.Now).ToLocalTime();
        return dt.ToString("d MMMM yyyy, HH:mm", IdCulture);
    }

    /// <summary>Tanggal tanpa jam — untuk lini waktu profesional di proforma.</summary>
    private static string FormatDateLong(DateTimeOffset? at)
    {
        var dt = (at ?? DateTimeOffset.Now).ToLocalTime();
        return dt.ToString("d MMMM yyyy", IdCulture);
    }

    #endregion

    #region Render A4 fitted-to-width

    /// <summary>Lebar konten A4 dikurangi padding + border di BuildDocument (48+48 / 56+56).</summary>
    private static Border BuildFittedRoot(PosReceipt receipt, bool isProforma, double contentW)
    {
        // Subtracts BuildDocument's horizontal padding and border so the sheet comes out exactly
        // contentW wide: 48+48+2 = 98, or 56+56+2 = 114 once the inner width reaches 900. The A4
        // PDF width of 721.7 gives 623.7, and 623.7 + 98 = 721.7.
        var docW = contentW - 98;
        if (docW >= 900)
            docW = contentW - 114;
        var doc = BuildDocument(receipt, isProforma, docW);
        // If BuildDocument clamps a small width up to 480, the sheet becomes wider than contentW
        // and the Viewbox shrinks it uniformly to fit. DownOnly means a narrower sheet is never
        // enlarged.
        var root = new Border
        {
            Width = contentW,
            Background = Brushes.White,
            SnapsToDevicePixels = true,
            Child = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = doc,
            },
        };
        // Measured at the fixed width with unlimited height so the fitted document reports its
        // full height. Callers read DesiredSize afterwards, so this layout pass must happen before
        // any rendering.
        root.Measure(new Size(contentW, double.PositiveInfinity));
        var unclampedH = Math.Max(200, Math.Ceiling(root.DesiredSize.Height));
        root.Arrange(new Rect(0, 0, contentW, unclampedH));
        root.UpdateLayout();
        return root;
    }

    /// <summary>
    /// Print paginator that holds one pre-rendered bitmap of the whole document and returns one
    /// page for each vertical slice of the printable height.
    /// </summary>
    private sealed class InvoiceSlicePaginator : DocumentPaginator
    {
        private readonly BitmapSource _bitmap;
        private readonly Size _pageSize;
        private readonly double _contentWidthDip;
        private readonly double _contentHeightDip;
        private readonly double _margin;
        private readonly int _pageCount;
        /// <summary>
        /// Bitmaps at 192 DPI put two pixels in each DIP, which is why the supersample factor of 2
        /// used below lines up with it.
        /// </summary>
        private const double RenderDpi = 192; // ketajaman tinggi di printer 300/600 dpi

        private InvoiceSlicePaginator(BitmapSource bitmap, Size pageSize, double contentWidthDip, double contentHeightDip, double margin)
        {
            _bitmap = bitmap;
            _pageSize = pageSize;
            _contentWidthDip = Math.Max(1, contentWidthDip);
            _contentHeightDip = Math.Max(1, contentHeightDip);
            _margin = Math.Max(0, margin);
            // Each page shows the printable height minus the top and bottom margins, never less
            // than 32 DIP. A printable height of 1056 with a 36 margin gives 984 per page, so a
            // 2000 DIP document needs 3 pages.
            var sliceH = Math.Max(32, pageSize.Height - _margin * 2);
            _pageCount = Math.Max(1, (int)Math.Ceiling(_contentHeightDip / sliceH));
        }

        /// <summary>
        /// Expects the element to be measured and arranged already, as BuildFittedRoot does,
        /// because its DesiredSize height sets the bitmap height. The width comes from the caller
        /// instead.
        /// </summary>
        public static InvoiceSlicePaginator FromElement(FrameworkElement element, Size pageSize, double contentWidthDip, double margin)
        {
            var contentHeightDip = Math.Max(1, element.DesiredSize.Height);
            // Supersample 2x — tetap tajam saat di-upscale printer.
            const double supersample = 2.0;
            int pixW = Math.Max(1, (int)Math.Ceiling(contentWidthDip * supersample));
            int pixH = Math.Max(1, (int)Math.Ceiling(contentHeightDip * supersample));
            var bmp = new RenderTargetBitmap(pixW, pixH, RenderDpi, RenderDpi, PixelFormats.Pbgra32);
            bmp.Render(element);
            // Frozen so every GetPage call can crop it as a read-only source.
            bmp.Freeze();
            return new InvoiceSlicePaginator(bmp, pageSize, contentWidthDip, contentHeightDip, margin);
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // Slice y starts at pageNumber times the slice height, and the last slice holds only
            // what is left. For example, page 3 of a 2000 DIP document at 984 per page is 32 DIP
            // tall.
            var sliceH = Math.Max(32, _pageSize.Height - _margin * 2);
            double y = pageNumber * sliceH;
            double h = Math.Min(sliceH, Math.Max(1, _contentHeightDip - y));
            // Konten ditengah secara horizontal, minimal sejauh margin dari tepi.
            double horizMargin = Math.Max(_margin, (_pageSize.Width - _contentWidthDip) / 2.0);

            // DIP offsets become source pixels using the same 2x factor as the render. The start
            // row is floored and the height rounded up, then trimmed so the crop never runs past
            // the bitmap's bottom edge.
            const double supersample = 2.0;
            var dpr = supersample;
            var srcRect = new Int32Rect(
                0,
                Math.Max(0, (int)Math.Floor(y * dpr)),
                _bitmap.PixelWidth,
                Math.Max(1, Math.Min(_bitmap.PixelHeight, (int)Math.Ceiling(h * dpr))));

            if (srcRect.Y + srcRect.Height > _bitmap.PixelHeight)
                srcRect.Height = Math.Max(1, _bitmap.PixelHeight - srcRect.Y);

            var crop = new CroppedBitmap(_bitmap, srcRect);
            crop.Freeze();

            // Fills the page white, then places the slice at the centred horizontal offset and the
            // top margin, at its DIP size.
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(_pageSize));
                dc.DrawImage(crop, new Rect(horizMargin, _margin, _contentWidthDip, h));
            }

            // The bleed and content boxes are both the full page rectangle.
            var bb = new Rect(_pageSize);
            return new DocumentPage(vis, _pageSize, bb, bb);
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => _pageCount;
        public override Size PageSize { get => _pageSize; set { } }
        public override IDocumentPaginatorSource Source => null!;
    }

    /// <summary>
    /// PDF A4: dokumen WPF dirender per halaman ke JPEG, lalu dibungkus menjadi PDF.
    /// </summary>
    public static byte[] RenderToPdfBytes(PosReceipt receipt, bool isProforma = false)
    {
        // Page constants are in DIP at 96 per inch. A4 is 793.7 x 1122.5, and removing the 36 DIP
        // margin on each side leaves the 721.7 x 1050.5 content area.
        const double supersample = 2.0;
        const double contentW = 721.7;   // lebar isi A4 (DIP) di dalam margin kertas
        const double contentH = 1050.5;  // tinggi isi per halaman
        const double pageW = 793.7;      // A4 pada 96 DPI
        const double pageH = 1122.5;
        const double pageMargin = 36;

        // Builds the sheet fitted to the A4 content width; its measured height decides whether the
        // PDF has one page or several.
        var root = BuildFittedRoot(receipt, isProforma, contentW);
        var docH = Math.Max(1, root.DesiredSize.Height);

        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
        // The whole document is rendered once at 192 DPI with doubled pixel size, so there are two
        // pixels per DIP and slices can be cut by doubling DIP offsets.
        var docBmp = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(contentW * supersample)),
            Math.Max(1, (int)Math.Ceiling(docH * supersample)),
            192, 192, PixelFormats.Pbgra32);
        docBmp.Render(root);
        docBmp.Freeze();

        // Documents up to 30% taller than one content area (1365.65 DIP) are squeezed onto a
        // single page rather than split. Taller ones are cut into ceil(height / 1050.5) pages; for
        // example, 2500 DIP gives 3.
        bool singleFit = docH <= contentH * 1.3;
        int pageCount = singleFit ? 1 : Math.Max(1, (int)Math.Ceiling(docH / contentH));
        // Each page bitmap is 1588 x 2245 pixels: the A4 DIP size doubled and rounded up.
        int pixW = (int)Math.Ceiling(pageW * supersample);
        int pixH = (int)Math.Ceiling(pageH * supersample);

        var pages = new List<byte[]>();
        for (var i = 0; i < pageCount; i++)
        {
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageW, pageH));
                if (singleFit)
                {
                    // Satu halaman: diperkecil bila sedikit melebihi tinggi isi.
                    var scale = Math.Min(1, contentH / docH);
                    // The scale only ever shrinks. A 1200 DIP document scales by 0.875 to 631.5
                    // wide and is centred within the content width, with its left edge at about 36
                    // + 45.1.
                    var drawW = contentW * scale;
                    dc.DrawImage(docBmp, new Rect(pageMargin + (contentW - drawW) / 2, pageMargin, drawW, docH * scale));
                }
                else
                {
                    // Slice i starts at i x 1050.5 DIP and the last slice holds only the
                    // remainder, for example 2500 - 2101 = 399 DIP on page 3. Its drawn height is
                    // the cropped pixel count divided by 2.
                    var y0 = i * contentH;
                    var sliceH = Math.Min(contentH, docH - y0);
                    int srcY = Math.Max(0, (int)Math.Floor(y0 * supersample));
                    int srcH = Math.Max(1, Math.Min(docBmp.PixelHeight - srcY, (int)Math.Ceiling(sliceH * supersample)));
                    var crop = new CroppedBitmap(docBmp, new Int32Rect(0, srcY, docBmp.PixelWidth, srcH));
                    crop.Freeze();
                    dc.DrawImage(crop, new Rect(pageMargin, pageMargin, contentW, srcH / supersample));
                }
            }

            var pageBmp = new RenderTargetBitmap(pixW, pixH, 192, 192, PixelFormats.Pbgra32);
            pageBmp.Render(vis);
            // JPEG cannot hold alpha, so each page is converted to opaque 24-bit BGR before being
            // encoded at quality 92.
            var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(pageBmp, PixelFormats.Bgr24, null, 0)));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            pages.Add(ms.ToArray());
        }

        // Pages are handed to SimplePdf together with their pixel size and the A4 size in PDF
        // points, 595.28 x 841.89.
        return SimplePdf.FromJpegPages(pages, pixW, pixH, 595.28, 841.89);
    }

    #endregion

    #region Print

    /// <summary>
    /// Cetak lewat PrintDialog: pilih printer dan ukuran kertas, lalu dokumen
    /// dirender dan dipotong per halaman sesuai area cetak.
    /// </summary>
    public static void Print(PosReceipt receipt, bool isProforma = false, InvoicePaperOption? paper = null)
    {
        // When no paper is chosen, the entry at index 1 of InvoicePaperOption.Defaults is used.
        paper ??= InvoicePaperOption.Defaults[1];

        var dlg = new PrintDialog();
        // Cancelling the dialog ends the call without printing anything.
        if (dlg.ShowDialog() != true) return;
        // The paper size is requested on the print ticket. If setting it throws, the exception is
        // swallowed and the printer's current size stays in effect.
        try { dlg.PrintTicket.PageMediaSize = new PageMediaSize(paper.Media); } catch { /* tidak didukung printer: pakai default */ }

        // Layout follows the printable area that the dialog reports. A3 gets a 40 DIP margin and
        // other sizes get 36, and the content width never drops below 200.
        var printableW = Math.Max(1, dlg.PrintableAreaWidth);
        var printableH = Math.Max(1, dlg.PrintableAreaHeight);
        var printMargin = paper.Media == PageMediaSizeName.ISOA3 ? 40.0 : 36.0;
        var printContentW = Math.Max(200, printableW - printMargin * 2);
        var printRoot = BuildFittedRoot(receipt, isProforma, printContentW);

        // The page size passed in is the printable area, so slicing and horizontal centring happen
        // within the region the printer can mark.
        var paginator = InvoiceSlicePaginator.FromElement(printRoot,
            new Size(printableW, printableH), printContentW, printMargin);
        // The job name combines the document type, invoice number and paper label.
        dlg.PrintDocument(paginator, (isProforma ? "Proforma " : "Invoice ") + receipt.InvoiceNumber + " (" + paper.Label + ")");
    }

    #endregion
}
