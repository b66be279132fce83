/*
 * Builds a point-of-sale customer receipt from a PosReceipt in three forms: a WPF StackPanel for
 * the screen (Fill), a text-only FlowDocument (BuildPrintDocument), and PNG or printer output made
 * by rendering Fill's panel into a bitmap. Both layouts send items through BuildItemBlocks, which
 * merges lines that differ only by garment size into one block with per-size quantities. Both also
 * compute the totals block (breakdown, PPh deduction, paid, remaining or change) with the same
 * rules, so a change to one totals or payment path usually needs the same change in its twin. For
 * printing, a fixed-width element is built, measured with MeasureReceiptVisual, and only then
 * handed to ReceiptSlicePaginator. The paginator reads the measured height and cuts one 192 DPI
 * bitmap into page-height strips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Stateless helpers only: every method builds new visuals or strings from its arguments, and the
/// static fields below are read-only lookup data.
/// </summary>
public static class PosReceiptUi
{
    /// <summary>Layar nota: teks hitam pekat (hindari abu-abu).</summary>
    private const string Ink = "#000000";
    /// <summary>
    /// InkSoft has the same value as Ink, so secondary header and caption lines render black too;
    /// giving it another value would change only the lines that pass it explicitly.
    /// </summary>
    private const string InkSoft = "#000000";
    private const string InkMuted = "#000000";

    /// <summary>
    /// Used for money, quantity and date formatting; id-ID groups thousands with '.' and uses ','
    /// for decimals, so 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");
    /// <summary>
    /// Serves two roles: the set of accepted size tokens in IsGarmentSizeToken and the sort order
    /// of sizes inside a grouped block. Tokens are compared after NormalizeSizeToken, which turns
    /// "2XL" into "XXL" and "ALLSIZE" into "ALL", so those two entries only matter as raw matches.
    /// </summary>
    private static readonly string[] GarmentSizeOrder =
        { "XS", "S", "M", "L", "XL", "XXL", "2XL", "3XL", "4XL", "5XL", "6XL", "7XL", "ALL", "ALLSIZE" };

    /// <summary>
    /// One size row of a grouped block: the normalized size plus the summed quantity and subtotal
    /// of every line with that size.
    /// </summary>
    private sealed record SizeQty(string Size, decimal Qty, decimal Subtotal);

    /// <summary>
    /// A block holds one of two shapes. With Single set it wraps one receipt line and is rendered
    /// from that item; with Single null it is a merged garment with Title, UnitPrice, UnitLabel and
    /// ExtraNotes copied from the first line of the group and one SizeQty per size.
    /// </summary>
    private sealed class ReceiptItemBlock
    {
        public string Title { get; init; } = "";
        public decimal UnitPrice { get; init; }
        public string UnitLabel { get; init; } = "pcs";
        public List<SizeQty> Sizes { get; init; } = new();
        public string? DimensionNote { get; init; }
        public string? ExtraNotes { get; init; }
        public PosReceiptItem? Single { get; init; }

        /// <summary>
        /// The single line's own subtotal wins; otherwise the sizes are summed, e.g. S 2 lines
        /// worth 100.000 plus M worth 50.000 gives 150.000.
        /// </summary>
        public decimal Subtotal =>
            Single?.Subtotal ?? Sizes.Sum(s => s.Subtotal);

        public decimal Quantity =>
            Single?.Quantity ?? Sizes.Sum(s => s.Qty);

        /// <summary>
        /// Blocks made by ToSingleBlock are never grouped; blocks made from a bucket of two or more
        /// lines always are, because they get at least one size row.
        /// </summary>
        public bool IsGrouped => Single == null && Sizes.Count > 0;
    }

    /// <summary>
    /// Clears the panel and rebuilds the whole receipt top to bottom: store header, invoice data,
    /// items, totals, payment instructions, QR code, footer. PrintReceipt and RenderToPngBytes also
    /// call this, so any change here shows on screen, on paper and in the PNG.
    /// </summary>
    public static void Fill(StackPanel panel, PosReceipt receipt)
    {
        panel.Children.Clear();
        // Display text mode plus ClearType snap glyphs to whole pixels, which keeps small bold
        // text sharp on screen and in the bitmaps rendered from this panel.
        TextOptions.SetTextFormattingMode(panel, TextFormattingMode.Display);
        RenderOptions.SetClearTypeHint(panel, ClearTypeHint.Enabled);

        var store = receipt.Store;
        // Blank or missing store fields fall back to fixed default text, so the header always has
        // a name and a tagline line even when Store is null.
        var storeName = string.IsNullOrWhiteSpace(store?.StoreName) ? "BRAVATIX" : store!.StoreName!;
        var tagline = string.IsNullOrWhiteSpace(store?.Tagline) ? "Percetakan & DTF Palangkaraya" : store!.Tagline!;

        // The logo is optional; when CreateStoreLogo returns null nothing is added and the name
        // line becomes the first element.
        var logo = NativeImageLoader.CreateStoreLogo(store?.LogoUrl, decodeWidth: 160, maxHeight: 56);
        if (logo != null)
        {
            logo.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(logo);
        }

        AddCenter(panel, storeName, 18, FontWeights.Bold);
        AddCenter(panel, tagline, 12, FontWeights.SemiBold, InkSoft);
        if (!string.IsNullOrWhiteSpace(store?.Address))
            AddCenter(panel, store!.Address!, 11, FontWeights.SemiBold, InkSoft);
        if (!string.IsNullOrWhiteSpace(store?.Phone))
            AddCenter(panel, store!.Phone!, 11, FontWeights.SemiBold, InkSoft);

        AddDivider(panel);
        AddRow(panel, "No.", receipt.InvoiceNumber, true);
        // A combined receipt lists every part invoice under the main number. FamilyParts is
        // enumerated without a null check, so a family-scoped receipt needs a non-null FamilyParts
        // or the foreach throws.
        if (IsFamilyScope(receipt))
        {
            AddRow(panel, "", "Nota gabungan", true);
            foreach (var part in receipt.FamilyParts!)
            {
                // A part without its own label is shown by number, e.g. InvoicePart 2 becomes
                // "Bagian 2".
                var label = string.IsNullOrWhiteSpace(part.InvoicePartLabel)
                    ? $"Bagian {part.InvoicePart}"
                    : part.InvoicePartLabel!;
                AddRow(panel, label, part.InvoiceNumber, false);
            }
        }
        else
        {
            // For a single invoice the part label and parent caption are optional rows with an
            // empty left column.
            if (!string.IsNullOrWhiteSpace(receipt.InvoicePartLabel))
                AddRow(panel, "", receipt.InvoicePartLabel!, true);
            if (!string.IsNullOrWhiteSpace(receipt.InvoiceParentCaption))
                AddRow(panel, "", receipt.InvoiceParentCaption!, false);
        }
        AddRow(panel, "Tanggal", FormatDate(receipt.CompletedAt));
        if (!string.IsNullOrWhiteSpace(receipt.Cashier))
            AddRow(panel, "Kasir", receipt.Cashier!);
        if (!string.IsNullOrWhiteSpace(receipt.Customer))
            AddRow(panel, "Pelanggan", receipt.Customer!);

        AddDivider(panel);
        // Items sit between two dividers; grouping and layout are done in RenderReceiptItems.
        RenderReceiptItems(panel, receipt.Items);
        AddDivider(panel);

        AddReceiptTotalsUi(panel, receipt);

        // A receipt counts as awaiting payment when the status is any of these three values,
        // compared case-insensitively; anything else, including null, is treated as not pending.
        var payPending = string.Equals(receipt.PaymentStatus, "pending_confirmation", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(receipt.PaymentStatus, "pending", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(receipt.PaymentStatus, "unpaid", StringComparison.OrdinalIgnoreCase);
        AppendPaymentInstruksiUi(panel, receipt, payPending);

        // Family receipts encode the family number when one exists, otherwise the invoice number;
        // the code is drawn at 96 by 96.
        var barcodeValue = BarcodeValue(receipt);
        panel.Children.Add(InvoiceBarcodeImage.Create(barcodeValue, 96, 96));

        var hint = string.IsNullOrWhiteSpace(store?.BarcodeHint)
            ? "Scan QR untuk rak / lacak order"
            : store!.BarcodeHint!;
        AddCenter(panel, hint, 11, FontWeights.SemiBold, InkSoft);

        AddDivider(panel);
        // The first footer line always appears (with a default), the second only when the store
        // sets it.
        var footer1 = string.IsNullOrWhiteSpace(store?.FooterLine1) ? "Terima kasih" : store!.FooterLine1!;
        AddCenter(panel, footer1, 13, FontWeights.Bold);
        if (!string.IsNullOrWhiteSpace(store?.FooterLine2))
            AddCenter(panel, store!.FooterLine2!, 11, FontWeights.SemiBold, InkSoft);
    }

    /// <summary>
    /// Adds a payment block only when the receipt carries a QR payload or a virtual account number.
    /// With a VA and no QR the title names the VA; in every other case it names QRIS, and when both
    /// exist the VA details come first and the QR follows under the same title.
    /// </summary>
    private static void AppendPaymentInstruksiUi(StackPanel panel, PosReceipt receipt, bool pendingPay)
    {
        var hasQr = !string.IsNullOrWhiteSpace(receipt.PaymentQrUrl);
        var hasVa = !string.IsNullOrWhiteSpace(receipt.PaymentVaNumber);
        if (!hasQr && !hasVa)
            return;

        AddDivider(panel);
        var title = hasVa && !hasQr ? "Bayar via Virtual Account" : "Bayar via QRIS";
        AddCenter(panel, title, 13, FontWeights.Bold, Ink);

        if (hasVa)
        {
            // The bank line prefers the channel label, then the method label, then the literal
            // "VA".
            var bankLine = !string.IsNullOrWhiteSpace(receipt.PaymentChannelLabel)
                ? receipt.PaymentChannelLabel!
                : receipt.PaymentMethodLabel ?? "VA";
            AddCenter(panel, bankLine, 12, FontWeights.SemiBold, Ink);
            AddCenter(panel, receipt.PaymentVaNumber!, 20, FontWeights.Bold, Ink);
            AddCenter(panel, "Salin nomor VA di atas untuk transfer", 11, FontWeights.SemiBold, Ink);
        }

        if (!hasQr)
            return;

        // If the QR image cannot be made, the caption is skipped as well, leaving the VA details
        // (if any) as the only instructions.
        var qr = QrisThermalImage.Create(receipt.PaymentQrUrl, 150);
        if (qr != null)
        {
            panel.Children.Add(qr);
            AddCenter(panel, "Scan QRIS untuk bayar", 11, FontWeights.SemiBold, InkSoft);
        }
    }

    /// <summary>
    /// Splits lines into products and services by IsJasa and renders each group under its own
    /// heading; the services group is preceded by a spacer and a divider so it reads as a separate
    /// section. Each group is merged into blocks separately, so a product and a service never end
    /// up in one size block.
    /// </summary>
    private static void RenderReceiptItems(StackPanel panel, IEnumerable<PosReceiptItem> items)
    {
        var rows = items.ToList();
        var products = rows.Where(i => !i.IsJasa).ToList();
        var services = rows.Where(i => i.IsJasa).ToList();
        if (products.Count == 0 && services.Count == 0)
            products = rows;

        if (products.Count > 0)
        {
            AddText(panel, "PRODUK", 11, Ink, FontWeights.Bold);
            foreach (var block in BuildItemBlocks(products))
                RenderItemBlock(panel, block);
        }

        if (services.Count > 0)
        {
            panel.Children.Add(new Border { Height = 4 });
            AddDivider(panel);
            AddText(panel, "JASA", 11, Ink, FontWeights.Bold);
            foreach (var block in BuildItemBlocks(services))
                RenderItemBlock(panel, block);
        }
    }

    /// <summary>
    /// Walks the lines in order. A line without a garment size (which includes every line with a
    /// print dimension note, since ExtractGarmentSize returns null for those) first flushes all
    /// pending buckets and then becomes its own block, so a merged group is always written before
    /// the ungroupable line that ended it. Lines with a size go into a bucket by GroupKey. Example
    /// at 50.000 each: "Kaos - S", "Kaos - M", "Stiker", "Kaos - L" gives a grouped Kaos block (S,
    /// M), then Stiker, then a single "Kaos - L" block flushed at the end.
    /// </summary>
    private static List<ReceiptItemBlock> BuildItemBlocks(List<PosReceiptItem> items)
    {
        var result = new List<ReceiptItemBlock>();
        var buckets = new Dictionary<string, List<PosReceiptItem>>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            var size = ExtractGarmentSize(item);
            var dim = ExtractPrintDimensionNote(item.Notes);
            if (size == null || dim != null)
            {
                FlushBuckets(buckets, result);
                result.Add(ToSingleBlock(item));
                continue;
            }

            var key = GroupKey(item);
            if (!buckets.TryGetValue(key, out var list))
            {
                list = new List<PosReceiptItem>();
                buckets[key] = list;
            }
            list.Add(item);
        }

        // The final flush emits whatever buckets are still open after the last line.
        FlushBuckets(buckets, result);
        return result;
    }

    /// <summary>
    /// Turns each pending bucket into a block and then empties the dictionary. A bucket of one
    /// stays a single block, so its line keeps its full name and "Ukuran" line; two or more become
    /// a grouped block whose title, price, unit and notes come from the first line of the bucket.
    /// </summary>
    private static void FlushBuckets(
        Dictionary<string, List<PosReceiptItem>> buckets,
        List<ReceiptItemBlock> result)
    {
        foreach (var bucket in buckets.Values)
        {
            if (bucket.Count == 1)
            {
                result.Add(ToSingleBlock(bucket[0]));
                continue;
            }

            var first = bucket[0];
            var baseName = BaseProductName(first);
            // Lines are regrouped by size so repeated sizes add up, e.g. S qty 2 and S qty 1 give
            // "S : 3". Sizes are then ordered by their position in GarmentSizeOrder, and unknown
            // tokens (index 1000) go last in alphabetical order; e.g. XL, S and 2XL sort as S, XL,
            // XXL.
            var sizes = bucket
                .GroupBy(i => ExtractGarmentSize(i) ?? "?", StringComparer.OrdinalIgnoreCase)
                .Select(g => new SizeQty(
                    NormalizeSizeToken(g.Key),
                    g.Sum(x => x.Quantity),
                    g.Sum(x => x.Subtotal)))
                .OrderBy(s => Array.FindIndex(GarmentSizeOrder,
                    x => string.Equals(x, NormalizeSizeToken(s.Size), StringComparison.OrdinalIgnoreCase)) is var idx && idx >= 0
                    ? idx
                    : 1000)
                .ThenBy(s => s.Size, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The grouped unit label falls back to "pcs" when the first line's unit is blank or
            // "ls".
            result.Add(new ReceiptItemBlock
            {
                Title = baseName,
                UnitPrice = first.UnitPrice,
                UnitLabel = FriendlyUnit(first.UnitLabel, preferPcsForGarment: true) ?? "pcs",
                ExtraNotes = NotesWithoutSizeAndDimension(first.Notes),
                Sizes = sizes
            });
        }

        // Clearing is required: the caller keeps reusing the same dictionary, and leftover buckets
        // would be emitted twice.
        buckets.Clear();
    }

    /// <summary>
    /// Wraps one line unchanged; a blank unit label becomes "pcs", and the dimension note and
    /// remaining notes are pre-split from Notes.
    /// </summary>
    private static ReceiptItemBlock ToSingleBlock(PosReceiptItem item) => new()
    {
        Title = item.Name,
        UnitPrice = item.UnitPrice,
        UnitLabel = string.IsNullOrWhiteSpace(item.UnitLabel) ? "pcs" : item.UnitLabel!,
        DimensionNote = ExtractPrintDimensionNote(item.Notes),
        ExtraNotes = NotesWithoutSizeAndDimension(item.Notes),
        Single = item
    };

    /// <summary>
    /// Lines share a key only when their size-stripped name, their price and their notes without
    /// size or dimension all match, ignoring case. E.g. "Kaos Polos - M" at 50000 with notes
    /// "Ukuran: M" keys as "kaos polos|50000.00|" (decimal separator from the current culture), the
    /// same as its S and L siblings; a different price or extra note keeps lines apart.
    /// </summary>
    private static string GroupKey(PosReceiptItem item)
    {
        var baseName = BaseProductName(item).Trim().ToLowerInvariant();
        var notes = (NotesWithoutSizeAndDimension(item.Notes) ?? "").Trim().ToLowerInvariant();
        return $"{baseName}|{item.UnitPrice:0.00}|{notes}";
    }

    /// <summary>
    /// Single blocks go to AddItemBlock. Grouped blocks print title, "price / unit", the size line,
    /// the combined subtotal in the right column, any shared notes, then a 4 DIP spacer.
    /// </summary>
    private static void RenderItemBlock(StackPanel panel, ReceiptItemBlock block)
    {
        if (!block.IsGrouped && block.Single != null)
        {
            AddItemBlock(panel, block.Single);
            return;
        }

        AddText(panel, block.Title, 13, Ink, FontWeights.Bold);
        // Without preferPcsForGarment, FriendlyUnit returns null for blank or "ls", and this line
        // turns that into "pcs".
        var unitFriendly = FriendlyUnit(block.UnitLabel) ?? "pcs";
        AddText(
            panel,
            $"{FormatIdr(block.UnitPrice)} / {unitFriendly}",
            12,
            Ink,
            FontWeights.SemiBold);
        AddText(
            panel,
            FormatSizeQtyLine(block.Sizes),
            13,
            Ink,
            FontWeights.Bold);
        AddRow(panel, "", FormatIdr(block.Subtotal), true);
        if (!string.IsNullOrWhiteSpace(block.ExtraNotes))
            AddText(panel, block.ExtraNotes, 11, Ink, FontWeights.SemiBold);
        panel.Children.Add(new Border { Height = 4 });
    }

    /// <summary>
    /// Example: S qty 2 and M qty 1.5 give "S : 2, M : 1,5", because FormatQty uses the id-ID
    /// decimal comma.
    /// </summary>
    private static string FormatSizeQtyLine(IEnumerable<SizeQty> sizes)
    {
        var parts = sizes.Select(s => $"{s.Size} : {FormatQty(s.Qty)}");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Lays out one receipt line: name (without its size suffix when a size was found), then a
    /// dimension note or an "Ukuran" line, then "qty unit × price", the subtotal in the right
    /// column, leftover notes, and a spacer.
    /// </summary>
    private static void AddItemBlock(StackPanel panel, PosReceiptItem item)
    {
        var sizeToken = ExtractGarmentSize(item);
        var mainTitle = sizeToken != null
            ? BaseProductName(item)
            : item.Name;
        AddText(panel, mainTitle, 13, Ink, FontWeights.Bold);

        var dimNote = ExtractPrintDimensionNote(item.Notes);
        // A print dimension note takes the place of the size line; both cannot apply together
        // because ExtractGarmentSize returns null whenever a dimension note exists.
        if (!string.IsNullOrWhiteSpace(dimNote))
            AddText(panel, dimNote, 12, Ink, FontWeights.Bold);
        else if (sizeToken != null)
            AddText(panel, $"Ukuran {sizeToken}", 12, Ink, FontWeights.Bold);

        // The quantity × price line is hidden only for dimension-priced lines, where the price
        // already covers the printed size and the subtotal alone is shown.
        if (string.IsNullOrWhiteSpace(dimNote) || !IsDimensionPricedLine(item))
        {
            var qty = FormatQty(item.Quantity);
            var unit = FriendlyUnit(item.UnitLabel, preferPcsForGarment: sizeToken != null);
            // When FriendlyUnit yields null the unit is left out, e.g. "2 × Rp 15.000" rather than
            // "2 ls × Rp 15.000"; garment lines get "pcs" instead.
            var mul = unit == null
                ? $"{qty} × {FormatIdr(item.UnitPrice)}"
                : $"{qty} {unit} × {FormatIdr(item.UnitPrice)}";
            AddText(panel, mul, 12, Ink, FontWeights.SemiBold);
        }

        AddRow(panel, "", FormatIdr(item.Subtotal), true);

        var extra = NotesWithoutSizeAndDimension(item.Notes);
        if (!string.IsNullOrWhiteSpace(extra))
            AddText(panel, extra, 11, Ink, FontWeights.SemiBold);

        panel.Children.Add(new Border { Height = 4 });
    }

    /// <summary>
    /// True only when the notes hold a print dimension, the quantity is 1 (within 0.001) and the
    /// unit is m, m2, m², ls or blank. E.g. "Panjang cetak: 2 m" with qty 1 and unit "m" is true;
    /// the same line with qty 3 is false and keeps its "3 m × price" line.
    /// </summary>
    private static bool IsDimensionPricedLine(PosReceiptItem item)
    {
        if (ExtractPrintDimensionNote(item.Notes) == null)
            return false;
        if (Math.Abs(item.Quantity - 1m) > 0.001m)
            return false;
        var u = (item.UnitLabel ?? "").Trim().ToLowerInvariant();
        return u is "m" or "m2" or "m²" or "ls" or "";
    }

    /// <summary>
    /// First looks for "Ukuran cetak:" or "Panjang cetak:"; that match is greedy across '·'
    /// separators, so it runs to the end of the notes and takes any later segments with it. Failing
    /// that, a plain "Ukuran:" value up to the next '·' counts only if it has a digit and a unit
    /// marker (cm, m², m2, ×, x). E.g. "Ukuran: 30 x 40 cm" returns the whole "Ukuran: 30 x 40 cm",
    /// while "Ukuran: XL" returns null and is left for garment size detection.
    /// </summary>
    private static string? ExtractPrintDimensionNote(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        var cetakMatch = System.Text.RegularExpressions.Regex.Match(
            notes,
            @"(?:Ukuran\s+cetak|Panjang cetak):\s*[^·]+(?:\s*·\s*[^·]+)*",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (cetakMatch.Success)
            return cetakMatch.Value.Trim(' ', '·', '\t');

        var ukuranMatch = System.Text.RegularExpressions.Regex.Match(
            notes,
            @"Ukuran:\s*([^·]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!ukuranMatch.Success)
            return null;

        var value = ukuranMatch.Groups[1].Value.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"\d") ||
            !System.Text.RegularExpressions.Regex.IsMatch(value, @"(cm|m\s*²|m2|m²|×|x)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return null;
        }

        return ukuranMatch.Value.Trim(' ', '·', '\t');
    }

    /// <summary>
    /// Searches for a garment size in three places in order: SizeLabel, an "Ukuran:" segment in the
    /// notes, then a size suffix at the end of the name. Any print dimension note wins first and
    /// makes the line non-garment. The result is always normalized, e.g. "Kaos Polos (xl)" yields
    /// "XL" and "Kaos - all size" yields "ALL".
    /// </summary>
    private static string? ExtractGarmentSize(PosReceiptItem item)
    {
        if (ExtractPrintDimensionNote(item.Notes) != null)
            return null;

        if (!string.IsNullOrWhiteSpace(item.SizeLabel) && IsGarmentSizeToken(item.SizeLabel))
            return NormalizeSizeToken(item.SizeLabel);

        if (!string.IsNullOrWhiteSpace(item.Notes))
        {
            var ukuranMatch = System.Text.RegularExpressions.Regex.Match(
                item.Notes,
                @"Ukuran:\s*([^·]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (ukuranMatch.Success && IsGarmentSizeToken(ukuranMatch.Groups[1].Value))
                return NormalizeSizeToken(ukuranMatch.Groups[1].Value);
        }

        var name = item.Name ?? "";
        // The suffix may follow an optional "-", "–" or "·" and may be wrapped in round or square
        // brackets, but it must sit at the very end of the name.
        var suffixMatch = System.Text.RegularExpressions.Regex.Match(
            name,
            @"\s*(?:[-–·]|)\s*[\(\[]?\b(XS|S|M|L|XL|XXL|2XL|3XL|4XL|5XL|6XL|7XL|ALL(?:\s*SIZE)?)[\)\]]?\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (suffixMatch.Success && IsGarmentSizeToken(suffixMatch.Groups[1].Value))
            return NormalizeSizeToken(suffixMatch.Groups[1].Value);

        return null;
    }

    /// <summary>
    /// Removes the detected size from the end of the name so grouped lines share one title. The
    /// first pass strips the normalized token; the second pass strips a dash-separated raw token it
    /// missed, e.g. "Kaos - 2XL" normalizes to "XXL", the first pass finds no "XXL", and the second
    /// removes "- 2XL" to leave "Kaos".
    /// </summary>
    private static string BaseProductName(PosReceiptItem item)
    {
        var full = (item.Name ?? "").Trim();
        var size = ExtractGarmentSize(item);
        if (size == null)
            return full;

        var stripped = System.Text.RegularExpressions.Regex.Replace(
            full,
            @"\s*(?:[-–·]|)\s*[\(\[]?" + System.Text.RegularExpressions.Regex.Escape(size) + @"[\)\]]?\s*$",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

        stripped = System.Text.RegularExpressions.Regex.Replace(
            stripped,
            @"\s*[-–]\s*(XS|S|M|L|XL|XXL|2XL|3XL|4XL|5XL|6XL|7XL)\s*$",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

        // If stripping leaves nothing (a name that is only the size, such as "XL"), the full name
        // is kept so the title is never blank.
        if (!string.IsNullOrWhiteSpace(stripped))
            return stripped;

        return full;
    }

    /// <summary>
    /// Accepts the listed tokens plus any digits followed by XL, so "8XL" counts as a size even
    /// though it is missing from the sort list and will sort after the known sizes.
    /// </summary>
    private static bool IsGarmentSizeToken(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var t = NormalizeSizeToken(raw);
        return GarmentSizeOrder.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase))
               || System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d*XL$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Upper-cases and removes spaces; "all sizes" becomes "ALL" and "2xl" becomes "XXL", so those
    /// spellings group with each other.
    /// </summary>
    private static string NormalizeSizeToken(string raw)
    {
        var t = raw.Trim().ToUpperInvariant().Replace(" ", "");
        if (t is "ALLSIZE" or "ALLSIZES")
            return "ALL";
        return t == "2XL" ? "XXL" : t;
    }

    /// <summary>
    /// Removes every "Ukuran:" segment (garment or dimensional) and any print dimension run, then
    /// trims separators. E.g. "Ukuran: M · Sablon depan" becomes "Sablon depan"; notes holding only
    /// the size become null, so no empty notes line is drawn.
    /// </summary>
    private static string? NotesWithoutSizeAndDimension(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        var cleaned = System.Text.RegularExpressions.Regex.Replace(
            notes,
            @"Ukuran:\s*[^·]+|(?:Ukuran\s+cetak|Panjang cetak):\s*[^·]+(?:\s*·\s*[^·]+)*",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        cleaned = cleaned.Trim(' ', '·', '\t');
        return cleaned.Length == 0 ? null : cleaned;
    }

    private static string? ExtractDimensionNote(string? notes) =>
        ExtractPrintDimensionNote(notes);

    private static string? NotesWithoutDimension(string? notes) =>
        NotesWithoutSizeAndDimension(notes);

    /// <summary>Rp 1.234.567</summary>
    public static string FormatIdr(decimal amount)
    {
        // C0 rounds to whole rupiah (e.g. 1500.6 shows as "Rp 1.501"); the replacements put a
        // normal space after "Rp" and turn non-breaking spaces into plain ones.
        return amount.ToString("C0", IdCulture).Replace("Rp", "Rp ").Replace("\u00A0", " ");
    }

    public static string FormatQty(decimal qty)
    {
        // Fractions print with up to three decimals and no grouping, e.g. 2.5 gives "2,5" and
        // 0.1234 gives "0,123"; whole numbers use grouping, e.g. 1200 gives "1.200".
        if (qty % 1m != 0)
            return qty.ToString("0.###", IdCulture);
        return qty.ToString("N0", IdCulture);
    }

    /// <summary>
    /// Qty ringkasan nota: produk dan jasa dipisah (BravatixWeb checkout).
    /// </summary>
    public static void AddQtyRows(Action<string, string> add, IEnumerable<PosReceiptItem>? items)
    {
        // Takes the row writer as a callback so the screen and print totals share the same
        // wording. A null item list is treated as empty, and totals of zero or below add no row.
        var rows = (items ?? Enumerable.Empty<PosReceiptItem>()).ToList();
        var productQty = rows.Where(i => !i.IsJasa).Sum(i => i.Quantity);
        var jasaQty = rows.Where(i => i.IsJasa).Sum(i => i.Quantity);

        if (productQty > 0m && jasaQty > 0m)
        {
            // Example: 3 product units and 2 service units give "Qty" with "3 produk, 2 jasa".
            add("Qty", $"{FormatQty(productQty)} produk, {FormatQty(jasaQty)} jasa");
        }
        else if (productQty > 0m)
        {
            add("Qty produk", FormatQty(productQty));
        }
        else if (jasaQty > 0m)
        {
            add("Qty jasa", FormatQty(jasaQty));
        }
    }

    /// <summary>
    /// The subtotal rows are shown only when something sits between subtotal and total. The 0.009
    /// threshold treats sub-cent noise as zero, e.g. subtotal 100.000 with total 95.000 needs the
    /// breakdown, while 100.000 against 100.000,004 does not.
    /// </summary>
    private static bool NeedsSubtotalBreakdown(PosReceipt receipt) =>
        receipt.Discount > 0.009m
        || receipt.ShippingFee > 0.009m
        || Math.Abs(receipt.RoundAdjustment) > 0.009m
        || Math.Abs(receipt.Subtotal - receipt.Total) > 0.009m;

    /// <summary>
    /// Writes the totals section in a fixed order: quantity, optional breakdown, money lines or
    /// TOTAL/Bayar/Kembali, tax note, deadline, due date, customer notes, payment method.
    /// AddReceiptTotalsPrint repeats these rules for paper.
    /// </summary>
    private static void AddReceiptTotalsUi(StackPanel panel, PosReceipt receipt)
    {
        AddQtyRows((label, value) => AddRow(panel, label, value), receipt.Items);

        if (NeedsSubtotalBreakdown(receipt))
        {
            AddRow(panel, "Subtotal", FormatIdr(receipt.Subtotal));
            if (receipt.Discount > 0)
                AddRow(panel, "Diskon", $"− {FormatIdr(receipt.Discount)}");

            var courier = (receipt.ShippingCourier ?? string.Empty).Trim().ToLowerInvariant();
            // A shipping row appears when a fee exists or a non-pickup courier is set, so a
            // courier with a zero fee still prints "Rp 0"; a pickup courier prints "Ambil di toko"
            // instead.
            if (receipt.ShippingFee > 0 || (!string.IsNullOrWhiteSpace(courier) && courier != "pickup"))
            {
                var shipLabel = string.IsNullOrWhiteSpace(receipt.ShippingLabel)
                    ? "Ongkir"
                    : $"Ongkir: {receipt.ShippingLabel}";
                AddRow(panel, shipLabel, FormatIdr(receipt.ShippingFee));
            }
            else if (courier == "pickup")
            {
                AddRow(panel, "Pengiriman", "Ambil di toko");
            }

            if (Math.Abs(receipt.RoundAdjustment) > 0.009m)
            {
                // The sign is shown separately with U+2212 and the amount in absolute value, e.g.
                // −250 prints as "− Rp 250".
                var round = receipt.RoundAdjustment > 0 ? "+" : "−";
                AddRow(panel, "Pembulatan", $"{round} {FormatIdr(Math.Abs(receipt.RoundAdjustment))}");
            }
        }
        else if ((receipt.ShippingCourier ?? string.Empty).Trim().ToLowerInvariant() == "pickup")
        {
            AddRow(panel, "Pengiriman", "Ambil di toko");
        }

        // Net amount payable after the PPh deduction, floored at zero, e.g. total 1.000.000 with
        // PPh 5.000 gives 995.000.
        var receiptNetT = Math.Max(0m, receipt.Total - receipt.PphFinalAmount);

        // When the receipt carries ready-made money lines they replace the TOTAL, Bayar and
        // Kembali rows entirely; only the status label is added after them.
        if (receipt.MoneyLines is { Count: > 0 } lines)
        {
            foreach (var line in receipt.MoneyLines)
                AddRow(panel, line.Label, FormatIdr(line.Amount), line.Emphasis);

            if (!string.IsNullOrWhiteSpace(receipt.PaymentStatusLabel))
                AddRow(panel, "Status", receipt.PaymentStatusLabel!, bold: true);
        }
        else
        {
            AddRow(panel, "TOTAL", FormatIdr(receipt.Total), bold: true);
            if (receipt.PphFinalAmount > 0.009m)
            {
                AddRow(panel, "Potongan PPh 0,5%", $"− {FormatIdr(receipt.PphFinalAmount)}");
                AddRow(panel, "Total bayar", FormatIdr(receiptNetT), bold: true);
            }
            // With a PPh deduction the shown payment is PaidAmount plus ChangeAmount; without one
            // it is PaidAmount alone.
            AddRow(panel, "Bayar", FormatIdr(receipt.PaidAmount + (receipt.PphFinalAmount > 0.009m ? receipt.ChangeAmount : 0m)));

            // Counts as short payment when the status is "dp" or "unpaid", or when a positive
            // remaining amount exists and the payment is below the net amount by more than 0.009.
            var kurangBayar = string.Equals(receipt.PaymentStatus, "dp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(receipt.PaymentStatus, "unpaid", StringComparison.OrdinalIgnoreCase)
                || (receipt.RemainingAmount > 0 && (receipt.PaidAmount + 0.009m) < receiptNetT);
            if (kurangBayar)
            {
                AddRow(panel, "Status", receipt.PaymentStatusLabel ?? "DP / Kurang bayar", bold: true);
                // Prefers the stored remaining amount; otherwise computes net minus paid, floored
                // at zero, e.g. net 995.000 and paid 500.000 give 495.000.
                AddRow(panel, "Sisa bayar", FormatIdr(receipt.RemainingAmount > 0 ? receipt.RemainingAmount : Math.Max(0, receiptNetT - receipt.PaidAmount)), bold: true);
            }
            else
            {
                AddRow(panel, "Kembali", FormatIdr(receipt.ChangeAmount));
                if (!string.IsNullOrWhiteSpace(receipt.PaymentStatusLabel))
                    AddRow(panel, "Status", receipt.PaymentStatusLabel!);
            }
        }

        // The tax statement appears whenever a PPh deduction exists, including receipts that use
        // money lines.
        if (receipt.PphFinalAmount > 0.009m)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "NON-PKP (Bebas PPN 11%). Lampiran: Suket UMKM (PPh Final Dipotong 0,5%).",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Colors.Black),
                Margin = new Thickness(0, 6, 0, 2)
            });
        }

        if (!string.IsNullOrWhiteSpace(receipt.DeadlineAtLabel))
            AddRow(panel, "Deadline", receipt.DeadlineAtLabel!, bold: true);

        if (!string.IsNullOrWhiteSpace(receipt.TempoDueAtLabel))
            AddRow(panel, "Jatuh tempo", receipt.TempoDueAtLabel!, bold: true);

        // Internal log lines are removed first; if nothing customer-facing remains, no notes block
        // is added.
        var staffNotes = CustomerFacingNotes(receipt.Notes);
        if (!string.IsNullOrWhiteSpace(staffNotes))
            AddNoteBlock(panel, "Catatan", staffNotes);

        AddRow(panel, "Metode", receipt.PaymentMethodLabel ?? receipt.PaymentMethod);
    }

    /// <summary>
    /// Paper twin of AddReceiptTotalsUi: the same conditions and amounts, written as "label  value"
    /// paragraphs through the caller's callback. Differences: the short-payment status row appears
    /// only when a label exists, notes print inline and bold, and the method row is skipped when
    /// blank.
    /// </summary>
    private static void AddReceiptTotalsPrint(
        Action<string, TextAlignment, bool> addParagraph,
        PosReceipt receipt,
        IReadOnlyList<PosReceiptItem> items)
    {
        // Both helpers make identical paragraphs; this one takes no bold flag so it matches the
        // two-argument callback AddQtyRows expects.
        void AddRow(string label, string value) =>
            addParagraph($"{label}  {value}", TextAlignment.Left, false);

        void AddParagraphRow(string label, string value, bool bold = false) =>
            addParagraph($"{label}  {value}", TextAlignment.Left, bold);

        AddQtyRows(AddRow, items);

        if (NeedsSubtotalBreakdown(receipt))
        {
            AddParagraphRow("Subtotal", FormatIdr(receipt.Subtotal));
            if (receipt.Discount > 0)
                AddParagraphRow("Diskon", $"− {FormatIdr(receipt.Discount)}");

            var courier = (receipt.ShippingCourier ?? string.Empty).Trim().ToLowerInvariant();
            if (receipt.ShippingFee > 0 || (!string.IsNullOrWhiteSpace(courier) && courier != "pickup"))
            {
                var shipLabel = string.IsNullOrWhiteSpace(receipt.ShippingLabel)
                    ? "Ongkir"
                    : $"Ongkir: {receipt.ShippingLabel}";
                AddParagraphRow(shipLabel, FormatIdr(receipt.ShippingFee));
            }
            else if (courier == "pickup")
            {
                AddParagraphRow("Pengiriman", "Ambil di toko");
            }

            if (Math.Abs(receipt.RoundAdjustment) > 0.009m)
            {
                var round = receipt.RoundAdjustment > 0 ? "+" : "−";
                AddParagraphRow("Pembulatan", $"{round} {FormatIdr(Math.Abs(receipt.RoundAdjustment))}");
            }
        }
        else if ((receipt.ShippingCourier ?? string.Empty).Trim().ToLowerInvariant() == "pickup")
        {
            AddParagraphRow("Pengiriman", "Ambil di toko");
        }

        // As on screen, money lines replace the computed TOTAL, Bayar and Kembali rows.
        if (receipt.MoneyLines is { Count: > 0 } lines)
        {
            foreach (var line in receipt.MoneyLines)
                AddParagraphRow(line.Label, FormatIdr(line.Amount), line.Emphasis);

            if (!string.IsNullOrWhiteSpace(receipt.PaymentStatusLabel))
                AddParagraphRow("Status", receipt.PaymentStatusLabel!, bold: true);
        }
        else
        {
            AddParagraphRow("TOTAL", FormatIdr(receipt.Total), bold: true);
            if (receipt.PphFinalAmount > 0.009m)
            {
                var net = Math.Max(0, receipt.Total - receipt.PphFinalAmount);
                AddParagraphRow("Potongan PPh 0,5%", $"− {FormatIdr(receipt.PphFinalAmount)}");
                AddParagraphRow("Total bayar", FormatIdr(net), bold: true);
            }
            AddParagraphRow("Bayar", FormatIdr(receipt.PaidAmount + (receipt.PphFinalAmount > 0.009m ? receipt.ChangeAmount : 0m)));
            // Recomputes the same floored net amount used for the total-to-pay row above, for the
            // short-payment check.
            var receiptNetT = Math.Max(0, receipt.Total - receipt.PphFinalAmount);
            var kurangBayarPrint = string.Equals(receipt.PaymentStatus, "dp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(receipt.PaymentStatus, "unpaid", StringComparison.OrdinalIgnoreCase)
                || (receipt.RemainingAmount > 0 && (receipt.PaidAmount + 0.009m) < receiptNetT);
            if (kurangBayarPrint)
            {
                if (!string.IsNullOrWhiteSpace(receipt.PaymentStatusLabel))
                    AddParagraphRow("Status", receipt.PaymentStatusLabel!, bold: true);
                var sisa = receipt.RemainingAmount > 0 ? receipt.RemainingAmount : Math.Max(0, receiptNetT - receipt.PaidAmount);
                AddParagraphRow("Sisa bayar", FormatIdr(sisa), bold: true);
            }
            else
            {
                AddParagraphRow("Kembali", FormatIdr(receipt.ChangeAmount));
                if (!string.IsNullOrWhiteSpace(receipt.PaymentStatusLabel))
                    AddParagraphRow("Status", receipt.PaymentStatusLabel!);
            }
        }

        if (receipt.PphFinalAmount > 0.009m)
        {
            addParagraph(
                "NON-PKP (Bebas PPN 11%). Lampiran: Suket UMKM (PPh Final Dipotong 0,5%).",
                TextAlignment.Left,
                false);
        }

        if (!string.IsNullOrWhiteSpace(receipt.DeadlineAtLabel))
            AddParagraphRow("Deadline", receipt.DeadlineAtLabel!, bold: true);

        if (!string.IsNullOrWhiteSpace(receipt.TempoDueAtLabel))
            AddParagraphRow("Jatuh tempo", receipt.TempoDueAtLabel!, bold: true);

        var notesText = CustomerFacingNotes(receipt.Notes);
        if (!string.IsNullOrWhiteSpace(notesText))
            AddParagraphRow("Catatan", notesText!, bold: true);

        var method = string.IsNullOrWhiteSpace(receipt.PaymentMethodLabel)
            ? receipt.PaymentMethod
            : receipt.PaymentMethodLabel!;
        if (!string.IsNullOrWhiteSpace(method))
            AddParagraphRow("Metode", method!, bold: true);
    }

    /// <summary>Sembunyikan log internal (offline PC, qty diubah) dari nota pelanggan.</summary>
    public static string? CustomerFacingNotes(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        var lines = System.Text.RegularExpressions.Regex.Split(notes.Trim(), @"\r\n|\r|\n|\s*\|\s*");
        var keep = new List<string>();
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.Length == 0)
                continue;
            if (IsInternalSaleNoteLine(t))
                continue;
            keep.Add(t);
        }

        return keep.Count == 0 ? null : string.Join("\n", keep);
    }

    /// <summary>
    /// A line is internal when it starts with "Offline PC:" or with "Qty" or "Ukuran" followed by
    /// "diubah" or "dikembalikan" as a whole word, ignoring case; every other line is kept for the
    /// customer.
    /// </summary>
    private static bool IsInternalSaleNoteLine(string line)
    {
        if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^Offline\s+PC\s*:", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return true;
        if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^(Qty|Ukuran)\s+(diubah|dikembalikan)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Sums quantities across products and services alike; a null or empty list gives "0".
    /// </summary>
    public static string FormatTotalQty(IEnumerable<PosReceiptItem>? items)
    {
        var list = (items ?? Enumerable.Empty<PosReceiptItem>()).ToList();
        if (list.Count == 0)
            return "0";
        return FormatQty(list.Sum(i => i.Quantity));
    }

    /// <summary>
    /// Blank and "ls" labels mean no unit to show: they return null, or "pcs" for garment lines.
    /// Any other label is returned trimmed as it is.
    /// </summary>
    private static string? FriendlyUnit(string? unitLabel, bool preferPcsForGarment = false)
    {
        var u = (unitLabel ?? "").Trim();
        if (u.Length == 0)
            return preferPcsForGarment ? "pcs" : null;
        if (string.Equals(u, "ls", StringComparison.OrdinalIgnoreCase))
            return preferPcsForGarment ? "pcs" : null;
        return u;
    }

    public static string FormatDate(DateTimeOffset? value)
    {
        // Converts to the machine's local time zone before formatting; a missing date prints "-".
        return value?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", IdCulture) ?? "-";
    }

    /// <summary>
    /// A receipt is combined either by its scope or by carrying the part label "Gabungan", both
    /// compared case-insensitively.
    /// </summary>
    public static bool IsFamilyScope(PosReceipt receipt) =>
        string.Equals(receipt.Scope, "family", StringComparison.OrdinalIgnoreCase)
        || string.Equals(receipt.InvoicePartLabel, "Gabungan", StringComparison.OrdinalIgnoreCase);

    public static string BarcodeValue(PosReceipt receipt)
    {
        if (IsFamilyScope(receipt) && !string.IsNullOrWhiteSpace(receipt.InvoiceFamilyNumber))
            return receipt.InvoiceFamilyNumber!;
        return receipt.InvoiceNumber;
    }

    /// <summary>
    /// Builds a text-only FlowDocument with the same sections as Fill, using 32-dash lines as
    /// dividers and one paragraph per row. Items go through the same BuildItemBlocks grouping. The
    /// local AddParagraph appends to this doc and is also passed as a delegate to the totals and
    /// payment helpers, so paragraphs appear in call order. Unlike Fill, it prints the barcode
    /// value as text and leaves out the second footer line.
    /// </summary>
    public static System.Windows.Documents.FlowDocument BuildPrintDocument(PosReceipt receipt)
    {
        var doc = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            PagePadding = new System.Windows.Thickness(8),
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Ink))
        };

        var store = receipt.Store;
        var storeName = string.IsNullOrWhiteSpace(store?.StoreName) ? "BRAVATIX" : store!.StoreName!;
        var tagline = string.IsNullOrWhiteSpace(store?.Tagline) ? "Percetakan & DTF Palangkaraya" : store!.Tagline!;

        // The print logo may be taller (64) than the screen logo (56); it is wrapped in a
        // BlockUIContainer because a FlowDocument holds only blocks.
        var logo = NativeImageLoader.CreateStoreLogo(store?.LogoUrl, decodeWidth: 160, maxHeight: 64);
        if (logo != null)
        {
            logo.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            doc.Blocks.Add(new System.Windows.Documents.BlockUIContainer(logo));
        }

        AddParagraph(storeName, System.Windows.TextAlignment.Center, true);
        AddParagraph(tagline, System.Windows.TextAlignment.Center, false);
        if (!string.IsNullOrWhiteSpace(store?.Address))
            AddParagraph(store!.Address!, System.Windows.TextAlignment.Center, false);
        if (!string.IsNullOrWhiteSpace(store?.Phone))
            AddParagraph(store!.Phone!, System.Windows.TextAlignment.Center, false);
        AddParagraph(new string('-', 32), System.Windows.TextAlignment.Left, false);
        AddParagraph($"No. {receipt.InvoiceNumber}", System.Windows.TextAlignment.Left, false);
        if (IsFamilyScope(receipt))
        {
            AddParagraph("Nota gabungan", System.Windows.TextAlignment.Left, true);
            // Same precondition as on screen: a family-scoped receipt needs a non-null
            // FamilyParts.
            foreach (var part in receipt.FamilyParts!)
            {
                var label = string.IsNullOrWhiteSpace(part.InvoicePartLabel)
                    ? $"Bagian {part.InvoicePart}"
                    : part.InvoicePartLabel!;
                AddParagraph($"{label}: {part.InvoiceNumber}", System.Windows.TextAlignment.Left, false);
            }
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(receipt.InvoicePartLabel))
                AddParagraph(receipt.InvoicePartLabel!, System.Windows.TextAlignment.Left, true);
            if (!string.IsNullOrWhiteSpace(receipt.InvoiceParentCaption))
                AddParagraph(receipt.InvoiceParentCaption!, System.Windows.TextAlignment.Left, false);
        }
        AddParagraph($"Tanggal {FormatDate(receipt.CompletedAt)}", System.Windows.TextAlignment.Left, false);
        if (!string.IsNullOrWhiteSpace(receipt.Cashier))
            AddParagraph($"Kasir {receipt.Cashier}", System.Windows.TextAlignment.Left, false);
        if (!string.IsNullOrWhiteSpace(receipt.Customer))
            AddParagraph($"Pelanggan {receipt.Customer}", System.Windows.TextAlignment.Left, false);

        AddParagraph(new string('-', 32), System.Windows.TextAlignment.Left, false);
        var items = receipt.Items;
        var products = items.Where(i => !i.IsJasa).ToList();
        var services = items.Where(i => i.IsJasa).ToList();
        if (products.Count == 0 && services.Count == 0)
            products = items.ToList();

        if (products.Count > 0)
        {
            AddParagraph("PRODUK", System.Windows.TextAlignment.Left, true);
            // An empty paragraph works as a blank line between the heading and the first item.
            AddParagraph("", System.Windows.TextAlignment.Left, false);
            foreach (var block in BuildItemBlocks(products))
                AddItemBlockPrint(block);
        }

        if (services.Count > 0)
        {
            AddParagraph(new string('-', 32), System.Windows.TextAlignment.Left, false);
            AddParagraph("JASA", System.Windows.TextAlignment.Left, true);
            AddParagraph("", System.Windows.TextAlignment.Left, false);
            foreach (var block in BuildItemBlocks(services))
                AddItemBlockPrint(block);
        }
        AddParagraph(new string('-', 32), System.Windows.TextAlignment.Left, false);

        AddReceiptTotalsPrint(AddParagraph, receipt, receipt.Items);

        AppendPaymentInstruksiPrint(doc, AddParagraph, receipt);

        var barcodeText = BarcodeValue(receipt);
        // The value is printed as text above the code so it can be typed in when scanning fails.
        AddParagraph(barcodeText, System.Windows.TextAlignment.Center, true);

        var barcodeImg = InvoiceBarcodeImage.Create(barcodeText, 96, 96);
        doc.Blocks.Add(new System.Windows.Documents.BlockUIContainer(barcodeImg));

        // The default hint here differs from the screen one and points the reader to the on-screen
        // receipt.
        var hint = string.IsNullOrWhiteSpace(store?.BarcodeHint)
            ? "Scan QR di layar nota untuk rak penungguan"
            : store!.BarcodeHint!;
        AddParagraph(hint, System.Windows.TextAlignment.Center, false);
        AddParagraph(
            string.IsNullOrWhiteSpace(store?.FooterLine1) ? "Terima kasih" : store!.FooterLine1!,
            System.Windows.TextAlignment.Center,
            false);

        return doc;

        // Zero margin keeps the paragraphs tight like receipt lines; non-bold text is set to
        // Normal, overriding the SemiBold document default.
        void AddParagraph(string text, System.Windows.TextAlignment align, bool bold)
        {
            var p = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text));
            p.TextAlignment = align;
            p.FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            p.Margin = new System.Windows.Thickness(0);
            doc.Blocks.Add(p);
        }

        // Same decisions as AddItemBlock and RenderItemBlock, but on paper the subtotal follows
        // "qty × price" on the same paragraph after four spaces, and dimension-priced lines print
        // the subtotal alone.
        void AddItemBlockPrint(ReceiptItemBlock block)
        {
            if (!block.IsGrouped && block.Single != null)
            {
                var item = block.Single;
                var sizeToken = ExtractGarmentSize(item);
                AddParagraph(
                    sizeToken != null ? BaseProductName(item) : item.Name,
                    System.Windows.TextAlignment.Left,
                    true);

                var dimNote = ExtractPrintDimensionNote(item.Notes);
                if (!string.IsNullOrWhiteSpace(dimNote))
                    AddParagraph(dimNote!, System.Windows.TextAlignment.Left, false);
                else if (sizeToken != null)
                    AddParagraph($"Ukuran {sizeToken}", System.Windows.TextAlignment.Left, false);

                if (string.IsNullOrWhiteSpace(dimNote) || !IsDimensionPricedLine(item))
                {
                    var qty = FormatQty(item.Quantity);
                    var unit = FriendlyUnit(item.UnitLabel, preferPcsForGarment: sizeToken != null);
                    var mul = unit == null
                        ? $"{qty} × {FormatIdr(item.UnitPrice)}"
                        : $"{qty} {unit} × {FormatIdr(item.UnitPrice)}";
                    AddParagraph($"{mul}    {FormatIdr(item.Subtotal)}", System.Windows.TextAlignment.Left, false);
                }
                else
                {
                    AddParagraph($"{FormatIdr(item.Subtotal)}", System.Windows.TextAlignment.Left, false);
                }

                var extra = NotesWithoutSizeAndDimension(item.Notes);
                if (!string.IsNullOrWhiteSpace(extra))
                    AddParagraph(extra!, System.Windows.TextAlignment.Left, false);

                AddParagraph("", System.Windows.TextAlignment.Left, false);
                return;
            }

            AddParagraph(block.Title, System.Windows.TextAlignment.Left, true);
            AddParagraph(
                $"{FormatIdr(block.UnitPrice)} / {FriendlyUnit(block.UnitLabel) ?? "pcs"}",
                System.Windows.TextAlignment.Left,
                false);
            AddParagraph(FormatSizeQtyLine(block.Sizes), System.Windows.TextAlignment.Left, false);
            AddParagraph(FormatIdr(block.Subtotal), System.Windows.TextAlignment.Left, false);
            if (!string.IsNullOrWhiteSpace(block.ExtraNotes))
                AddParagraph(block.ExtraNotes!, System.Windows.TextAlignment.Left, false);
            AddParagraph("", System.Windows.TextAlignment.Left, false);
        }
    }

    /// <summary>
    /// Paper payment block framed by two dash lines. Unlike the screen, the VA and QRIS parts each
    /// get their own heading, the VA heading says "(belum lunas)" while payment is pending, and the
    /// QRIS caption prints even when the QR image could not be made.
    /// </summary>
    private static void AppendPaymentInstruksiPrint(
        System.Windows.Documents.FlowDocument doc,
        Action<string, System.Windows.TextAlignment, bool> addParagraph,
        PosReceipt receipt)
    {
        var hasQr = !string.IsNullOrWhiteSpace(receipt.PaymentQrUrl);
        var hasVa = !string.IsNullOrWhiteSpace(receipt.PaymentVaNumber);
        if (!hasQr && !hasVa)
            return;

        var pendingPay = string.Equals(receipt.PaymentStatus, "pending_confirmation", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(receipt.PaymentStatus, "pending", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(receipt.PaymentStatus, "unpaid", StringComparison.OrdinalIgnoreCase);

        addParagraph(new string('-', 32), System.Windows.TextAlignment.Left, false);
        if (hasVa)
        {
            addParagraph(pendingPay ? "BAYAR VA (belum lunas)" : "Virtual Account",
                System.Windows.TextAlignment.Center, true);
            var bank = string.IsNullOrWhiteSpace(receipt.PaymentChannelLabel)
                ? receipt.PaymentMethodLabel ?? "VA"
                : receipt.PaymentChannelLabel!;
            addParagraph(bank, System.Windows.TextAlignment.Center, false);
            addParagraph(receipt.PaymentVaNumber!, System.Windows.TextAlignment.Center, true);
            addParagraph("Transfer ke nomor VA di atas", System.Windows.TextAlignment.Center, false);
        }

        if (hasQr)
        {
            addParagraph("Bayar via QRIS", System.Windows.TextAlignment.Center, true);
            var qrImg = QrisThermalImage.Create(receipt.PaymentQrUrl, 150);
            if (qrImg != null)
            {
                qrImg.Margin = new System.Windows.Thickness(0, 4, 0, 4);
                doc.Blocks.Add(new System.Windows.Documents.BlockUIContainer(qrImg));
            }

            addParagraph("Scan QRIS di atas untuk bayar", System.Windows.TextAlignment.Center, false);
        }

        addParagraph(new string('-', 32), System.Windows.TextAlignment.Left, false);
    }

    /// <summary>Cetak slip Suket UMKM / Informasi Pajak.</summary>
    public static void PrintSuketSlip()
    {
        // Cancelling the print dialog ends the call without building anything.
        var pd = new PrintDialog();
        if (pd.ShowDialog() != true)
            return;

        // Clamping to 1 keeps later divisions and sizes valid if the driver reports a zero
        // printable area.
        var printableW = Math.Max(1d, pd.PrintableAreaWidth);
        var printableH = Math.Max(1d, pd.PrintableAreaHeight);
        // The slip uses the same width rules as the receipt so it fits the same thermal paper.
        var contentW = ResolveReceiptContentWidth(printableW);

        var contentRoot = new Border
        {
            Width = contentW,
            Background = Brushes.White,
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "KETERANGAN PAJAK",
                        FontWeight = FontWeights.Bold,
                        FontSize = 16,
                        Margin = new Thickness(0, 0, 0, 8)
                    },
                    new TextBlock
                    {
                        Text = "NON-PKP (Bebas PPN 11%).",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 4)
                    },
                    new TextBlock
                    {
                        Text = "Lampiran: Suket UMKM (PPh Final Dipotong 0,5%).",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 4)
                    },
                    new TextBlock
                    {
                        Text =
                            "File Suket asli menyusul. Potongan yang dicatat di nota adalah 0,5% dari total tagihan bruto. Tidak ada PPN 11%.",
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        // Measuring must come before FromElement, which reads DesiredSize to size the bitmap and
        // count the pages.
        MeasureReceiptVisual(contentRoot, contentW);
        pd.PrintDocument(
            ReceiptSlicePaginator.FromElement(contentRoot, new Size(printableW, printableH), contentW),
            "Suket UMKM");
    }

    /// <summary>
    /// Prints the same visual the screen shows: Fill builds a fresh panel, a white border fixes it
    /// to the thermal content width, and the measured element is cut into pages by
    /// ReceiptSlicePaginator. Cancelling the dialog prints nothing.
    /// </summary>
    public static void PrintReceipt(PosReceipt receipt)
    {
        var pd = new PrintDialog();
        if (pd.ShowDialog() != true)
            return;

        var printableW = Math.Max(1d, pd.PrintableAreaWidth);
        var printableH = Math.Max(1d, pd.PrintableAreaHeight);
        var contentW = ResolveReceiptContentWidth(printableW);

        var content = new StackPanel();
        Fill(content, receipt);
        var contentRoot = new Border
        {
            Width = contentW,
            Background = Brushes.White,
            Padding = new Thickness(8, 4, 8, 8),
            Child = content,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        // Same crisp text settings as the screen panel, applied to the root so they cover the
        // border and its padding.
        TextOptions.SetTextFormattingMode(contentRoot, TextFormattingMode.Display);
        RenderOptions.SetClearTypeHint(contentRoot, ClearTypeHint.Enabled);

        MeasureReceiptVisual(contentRoot, contentW);
        pd.PrintDocument(
            ReceiptSlicePaginator.FromElement(contentRoot, new Size(printableW, printableH), contentW),
            $"Nota {receipt.InvoiceNumber}");
    }

    /// <summary>
    /// 96 DIP per inch over 25.4 mm per inch; e.g. 72 mm is about 272.1 DIP and 48 mm about 181.4
    /// DIP.
    /// </summary>
    private static double MmToDip(double mm) => mm * 96d / 25.4d;

    /// <summary>Lebar area teks nota dalam DIP (printer thermal 48/72 mm).</summary>
    private static double ResolveReceiptContentWidth(double printableWidth)
    {
        var paper72 = MmToDip(72d);
        var usable48 = MmToDip(48d);
        if (printableWidth <= MmToDip(62d))
            return Math.Max(120d, Math.Min(printableWidth, usable48));
        if (printableWidth <= MmToDip(100d))
            return Math.Max(160d, Math.Min(printableWidth, paper72));
        return paper72;
    }

    private static void MeasureReceiptVisual(FrameworkElement root, double contentW)
    {
        // Unbounded height lets DesiredSize report the full receipt length instead of clipping to
        // a page.
        root.Measure(new Size(contentW, double.PositiveInfinity));
        // The arrange height is rounded up and kept at least 80 DIP; UpdateLayout then settles the
        // tree so the bitmap render sees the final layout.
        var contentH = Math.Max(80, Math.Ceiling(root.DesiredSize.Height));
        root.Arrange(new Rect(0, 0, contentW, contentH));
        root.UpdateLayout();
    }

    /// <summary>Bitmap nota untuk kirim pesan (label save). Warna print thermal.</summary>
    public static byte[] RenderToPngBytes(PosReceipt receipt, double widthPx = 800)
    {
        var root = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            Padding = new System.Windows.Thickness(36),
            Width = widthPx,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        var panel = new StackPanel();
        Fill(panel, receipt);
        root.Child = panel;
        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
        RenderOptions.SetClearTypeHint(root, ClearTypeHint.Enabled);
        root.Measure(new Size(widthPx, double.PositiveInfinity));
        var height = Math.Max(200, root.DesiredSize.Height);
        root.Arrange(new Rect(0, 0, widthPx, height));
        root.UpdateLayout();
        const double renderScale = 2.0;
        var pixelW = Math.Max(1, (int)Math.Ceiling(widthPx * renderScale));
        var pixelH = Math.Max(1, (int)Math.Ceiling(height * renderScale));
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pixelW,
            pixelH,
            192,
            192,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new System.IO.MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Rekam elemen apa adanya (tampilan dan ukuran nota layar).</summary>
    public static byte[] CaptureElementToPngBytes(FrameworkElement element, double dpi = 192)
    {
        element.UpdateLayout();
        var width = Math.Max(1d, element.ActualWidth);
        var height = Math.Max(1d, element.ActualHeight);
        if (width < 2 || height < 2)
            throw new InvalidOperationException("Nota belum siap digambar.");

        TextOptions.SetTextFormattingMode(element, TextFormattingMode.Display);
        RenderOptions.SetClearTypeHint(element, ClearTypeHint.Enabled);
        var scale = dpi / 96d;
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
        var bitmap = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            dpi,
            dpi,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static void AddCenter(StackPanel panel, string text, double size, FontWeight weight, string? color = null)
    {
        // Each text block gets its own brush parsed from the color string (Ink by default); line
        // height is the font size plus 4.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color ?? Ink)),
            TextAlignment = System.Windows.TextAlignment.Center,
            LineHeight = size + 4,
            Margin = new Thickness(0, 0, 0, 2)
        };
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Display);
        panel.Children.Add(tb);
    }

    /// <summary>
    /// Forwards to the sized overload at 12 pt, reordering weight and color to its parameter order.
    /// </summary>
    private static void AddText(StackPanel panel, string text, FontWeight? weight = null, string? color = null) =>
        AddText(panel, text, 12, color, weight);

    /// <summary>
    /// Weight defaults to SemiBold and text wraps, so long item names and notes stay inside the
    /// receipt width.
    /// </summary>
    private static void AddText(StackPanel panel, string text, double size, string? color = null, FontWeight? weight = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color ?? Ink)),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = size + 4,
            Margin = new Thickness(0, 0, 0, 2)
        };
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Display);
        panel.Children.Add(tb);
    }

    private static void AddRow(StackPanel panel, string label, string value, bool bold = false)
    {
        // Label and value share the width 42:58; the value is right-aligned and wraps under
        // itself, and a bold row also gets a 13 pt value.
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.42, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.58, GridUnitType.Star) });

        var inkBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Ink));
        var left = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = inkBrush,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var right = new TextBlock
        {
            Text = value,
            FontSize = bold ? 13 : 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = inkBrush,
            TextAlignment = System.Windows.TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top
        };
        TextOptions.SetTextFormattingMode(left, TextFormattingMode.Display);
        TextOptions.SetTextFormattingMode(right, TextFormattingMode.Display);

        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        panel.Children.Add(grid);
    }

    /// <summary>
    /// Puts the label above the value instead of beside it, so multi-line notes can use the full
    /// width.
    /// </summary>
    private static void AddNoteBlock(StackPanel panel, string label, string value)
    {
        var ink = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Ink));
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = ink,
            Margin = new Thickness(0, 6, 0, 2)
        });
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 18,
            Margin = new Thickness(0, 0, 0, 6)
        });
    }

    private static void AddDivider(StackPanel panel)
    {
        // A 1.5 DIP black rule with 8 DIP above and below separates the receipt sections.
        panel.Children.Add(new Border
        {
            Height = 1.5,
            Background = new SolidColorBrush(Colors.Black),
            Margin = new Thickness(0, 8, 0, 8)
        });
    }

    /// <summary>
    /// Potong hasil render nota tinggi ke beberapa halaman printer thermal (lebar sedikit di bawah area cetak).
    /// </summary>
    private sealed class ReceiptSlicePaginator : DocumentPaginator
    {
        private readonly BitmapSource _bitmap;
        private readonly Size _pageSize;
        private readonly double _contentWidthDip;
        private readonly double _contentHeightDip;
        private readonly int _pageCount;
        /// <summary>
        /// 192 DPI is 2× the 96 DPI logical unit, matching the render scale used to size and crop
        /// the bitmap.
        /// </summary>
        private const double RenderDpi = 192d;

        private ReceiptSlicePaginator(
            BitmapSource bitmap,
            Size pageSize,
            double contentWidthDip,
            double contentHeightDip)
        {
            _bitmap = bitmap;
            _pageSize = pageSize;
            _contentWidthDip = Math.Max(1d, contentWidthDip);
            _contentHeightDip = Math.Max(1d, contentHeightDip);
            // Page count is the content height over the page height, rounded up, with the page
            // height treated as at least 32; e.g. 1000 DIP of content on 400 DIP pages gives 3
            // pages.
            var pageHeight = Math.Max(32d, pageSize.Height);
            _pageCount = Math.Max(1, (int)Math.Ceiling(_contentHeightDip / pageHeight));
        }

        public static ReceiptSlicePaginator FromElement(
            FrameworkElement element,
            Size pageSize,
            double contentWidthDip)
        {
            // Relies on a prior Measure: an element that was never measured has DesiredSize 0 and
            // yields a one-pixel-high bitmap.
            var contentH = Math.Max(1d, element.DesiredSize.Height);
            const double renderScale = 2.0;
            var pixelW = Math.Max(1, (int)Math.Ceiling(contentWidthDip * renderScale));
            var pixelH = Math.Max(1, (int)Math.Ceiling(contentH * renderScale));
            var bitmap = new RenderTargetBitmap(
                pixelW,
                pixelH,
                RenderDpi,
                RenderDpi,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(element);
            // Freezing makes the bitmap immutable so the print system can read it from another
            // thread.
            bitmap.Freeze();
            return new ReceiptSlicePaginator(bitmap, pageSize, contentWidthDip, contentH);
        }

        /// <summary>
        /// Source strip for a page: top is pageNumber × page height and the height is whatever
        /// remains, capped at one page. E.g. with 400 DIP pages and 1000 DIP of content, page index
        /// 2 starts at 800 and is 200 high, which is pixel rows 1600 to 2000 of the bitmap.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var srcTopDip = pageNumber * _pageSize.Height;
            var srcHeightDip = Math.Min(_pageSize.Height, Math.Max(1d, _contentHeightDip - srcTopDip));

            // Centers the content column, e.g. a 300 DIP page with 272.1 DIP of content leaves a
            // left offset of about 13.9.
            var offsetX = Math.Max(0d, (_pageSize.Width - _contentWidthDip) / 2d);

            // _bitmap is rendered at 2x scale (192 DPI)
            const double renderScale = 2.0;
            var src = new Int32Rect(
                0,
                Math.Max(0, (int)Math.Floor(srcTopDip * renderScale)),
                _bitmap.PixelWidth,
                Math.Max(1, Math.Min(_bitmap.PixelHeight, (int)Math.Ceiling(srcHeightDip * renderScale))));
            // Clamps the crop so it never reaches past the bitmap's last pixel row, which would
            // make CroppedBitmap throw.
            if (src.Y + src.Height > _bitmap.PixelHeight)
                src.Height = Math.Max(1, _bitmap.PixelHeight - src.Y);

            var cropped = new CroppedBitmap(_bitmap, src);
            cropped.Freeze();

            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                // The page is first painted white so areas outside the strip print blank; the
                // strip is drawn at the top of the page at its DIP size.
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(_pageSize));
                dc.DrawImage(cropped, new Rect(offsetX, 0, _contentWidthDip, srcHeightDip));
            }

            // Bleed and content boxes equal the full page, so nothing is trimmed by the paginator.
            var bleed = new Rect(_pageSize);
            var bookmark = new Rect(_pageSize);
            return new DocumentPage(drawing, _pageSize, bleed, bookmark);
        }

        /// <summary>
        /// The count is final once the constructor runs, so it is always reported as valid.
        /// </summary>
        public override bool IsPageCountValid => true;

        public override int PageCount => _pageCount;

        public override Size PageSize
        {
            get => _pageSize;
            // The page size stays the one set at construction; assigned values are discarded.
            set { }
        }

        public override IDocumentPaginatorSource? Source => null;
    }
}
