/*
 * Combines several label PDFs into one temporary file so they can be printed in one go. A single
 * input path is returned as it is, without a copy, so the caller may get back a file it already
 * owns.
 */
using System.IO;
using PdfSharp.Pdf;

namespace Bravatix.Native.Services;

/// <summary>Gabungkan banyak PDF label ke satu file sementara untuk satu kali print (hindari dialog PDF berulang).</summary>
internal static class MarketplaceLabelPdfMerger
{
    public static string MergeToTempFile(IReadOnlyList<string> pdfPaths)
    {
        if (pdfPaths.Count == 0)
            throw new InvalidOperationException("Tidak ada PDF label untuk digabung.");
        if (pdfPaths.Count == 1)
            return pdfPaths[0];

        using var merged = new PdfDocument();
        foreach (var path in pdfPaths)
        {
            // Blank or missing paths are skipped silently; if every one is skipped, the page-count
            // check below throws.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;
            // Import mode is what allows these pages to be added to another document.
            using var src = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            for (var i = 0; i < src.PageCount; i++)
                merged.AddPage(src.Pages[i]);
        }

        if (merged.PageCount == 0)
            throw new InvalidOperationException("Gagal menggabungkan PDF label.");

        var dir = Path.Combine(Path.GetTempPath(), "BravatixLabels");
        Directory.CreateDirectory(dir);
        // The name has a resolution of one second, so two merges within the same second write to
        // the same file.
        var outPath = Path.Combine(dir, $"labels-batch-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
        merged.Save(outPath);
        return outPath;
    }
}
