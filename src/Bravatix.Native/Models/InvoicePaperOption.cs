/*
 * Describes the paper sizes offered when printing an invoice. Each option pairs a label, which
 * ToString returns so a list control can show it as text, with a System.Printing media size name.
 * Defaults holds a fixed list of four options.
 */
using System.Printing;

namespace Bravatix.Native.Models;

/// <summary>Ukuran kertas cetak invoice (PrintDialog).</summary>
public sealed class InvoicePaperOption
{
    public string Label { get; init; } = string.Empty;

    public PageMediaSizeName Media { get; init; } = PageMediaSizeName.ISOA4;

    public override string ToString() => Label;

    /// <summary>Pilihan kertas; indeks 1 (A4) adalah bawaan.</summary>
    public static IReadOnlyList<InvoicePaperOption> Defaults { get; } =
    [
        new InvoicePaperOption { Label = "A5", Media = PageMediaSizeName.ISOA5 },
        new InvoicePaperOption { Label = "A4", Media = PageMediaSizeName.ISOA4 },
        new InvoicePaperOption { Label = "Letter", Media = PageMediaSizeName.NorthAmericaLetter },
        new InvoicePaperOption { Label = "F4 / Folio", Media = PageMediaSizeName.NorthAmericaLegal },
    ];
}
