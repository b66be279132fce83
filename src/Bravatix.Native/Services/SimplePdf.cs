/*
 * Builds a PDF 1.4 file in memory in which each JPEG becomes one page, with the image stretched
 * over the whole page box. Objects are written in a fixed order: catalog, page tree, then for each
 * page a page object, a content stream and an image object. The byte offset where each object
 * starts is recorded so the cross-reference table at the end can point to it. Numbers are
 * formatted with the invariant culture, so decimals always use a dot.
 */
using System.Globalization;
using System.Text;

namespace Bravatix.Native.Services;

/// <summary>Penulis PDF minimal: satu gambar JPEG penuh per halaman (DCTDecode).</summary>
public static class SimplePdf
{
    /// <param name="jpegPages">Bytes JPEG per halaman (RGB).</param>
    /// <param name="pixelWidth">Lebar piksel setiap JPEG.</param>
    /// <param name="pixelHeight">Tinggi piksel setiap JPEG.</param>
    /// <param name="pageWidthPt">Lebar halaman (pt), mis. 595.28 untuk A4.</param>
    /// <param name="pageHeightPt">Tinggi halaman (pt), mis. 841.89 untuk A4.</param>
    public static byte[] FromJpegPages(IReadOnlyList<byte[]> jpegPages, int pixelWidth, int pixelHeight, double pageWidthPt, double pageHeightPt)
    {
        if (jpegPages == null || jpegPages.Count == 0)
            throw new ArgumentException("Tidak ada halaman untuk PDF.", nameof(jpegPages));

        var inv = CultureInfo.InvariantCulture;
        var w = pageWidthPt.ToString("0.##", inv);
        var h = pageHeightPt.ToString("0.##", inv);
        using var ms = new MemoryStream();
        var offsets = new List<long>();

        void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            ms.Write(bytes, 0, bytes.Length);
        }

        // Pads the offset list so that object id maps to index id-1, then stores the current
        // stream position as that object's start.
        void BeginObject(int id)
        {
            while (offsets.Count < id) offsets.Add(0);
            offsets[id - 1] = ms.Position;
            Write($"{id} 0 obj\n");
        }

        Write("%PDF-1.4\n");

        // 1 = catalog, 2 = pages, lalu per halaman: page, content, image.
        var n = jpegPages.Count;
        // Each page takes three consecutive ids after the two fixed ones: page 0 uses 3, 4 and 5,
        // and page 1 uses 6, 7 and 8.
        int PageId(int i) => 3 + i * 3;
        int ContentId(int i) => 4 + i * 3;
        int ImageId(int i) => 5 + i * 3;

        BeginObject(1);
        Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        BeginObject(2);
        var kids = string.Join(" ", Enumerable.Range(0, n).Select(i => $"{PageId(i)} 0 R"));
        Write($"<< /Type /Pages /Kids [{kids}] /Count {n} >>\nendobj\n");

        for (var i = 0; i < n; i++)
        {
            BeginObject(PageId(i));
            Write($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] " +
                  $"/Resources << /XObject << /Im{i} {ImageId(i)} 0 R >> >> /Contents {ContentId(i)} 0 R >>\nendobj\n");

            // The cm matrix scales the image's unit square to w by h points, so the image fills
            // the MediaBox whatever its pixel size.
            var content = $"q {w} 0 0 {h} 0 0 cm /Im{i} Do Q\n";
            BeginObject(ContentId(i));
            Write($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream\nendobj\n");

            var jpeg = jpegPages[i];
            BeginObject(ImageId(i));
            Write($"<< /Type /XObject /Subtype /Image /Width {pixelWidth} /Height {pixelHeight} " +
                  $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            // The JPEG bytes go into the stream raw; DCTDecode in the dictionary tells readers to
            // decode them as JPEG.
            ms.Write(jpeg, 0, jpeg.Length);
            Write("\nendstream\nendobj\n");
        }

        var xref = ms.Position;
        // Entry 0 is the required free head, so there are offsets plus one entries: two pages give
        // 8 objects and 9 entries.
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets)
            Write(off.ToString("D10", inv) + " 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }
}
