/*
 * Exercises the marketplace helpers and API calls: merging label PDFs with PdfSharp, reading the
 * EXIF orientation from JPEG bytes, the two-step settlement import and the four-step packing
 * proof. The PDF and JPEG tests build their inputs with MakePdf or Jpeg and check the helper's
 * output directly. The API tests queue one FakeServer reply per call, then check the recorded
 * path, JSON or multipart body and the parsed response. Multipart bodies are read with the same
 * Parts parser used in the marketing tests. Settlement and packing calls must run in order,
 * because the preview's import id and the start call's proof id feed the later paths.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bravatix.Native.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Bravatix.Native.Tests;

/// <summary>Marketplace: label PDFs, photo orientation, settlement import and packing proof, as the views call them.</summary>
public class MarketplaceTests
{
    [Fact]
    public void Merging_two_label_pdfs_keeps_every_page_and_skips_missing_files()
    {
        var dir = TempDir();
        var first = MakePdf(dir, "label-1.pdf", 1);
        var second = MakePdf(dir, "label-2.pdf", 2);

        // The middle path does not exist. The merge is expected to skip it rather than fail, so 1
        // + 2 pages give 3.
        var merged = MarketplaceLabelPdfMerger.MergeToTempFile(new[] { first, Path.Combine(dir, "gone.pdf"), second });

        try
        {
            // The result is a new file inside a BravatixLabels folder, not one of the inputs.
            Assert.NotEqual(first, merged);
            Assert.Equal("BravatixLabels", Path.GetFileName(Path.GetDirectoryName(merged)));
            // Import mode is enough to count pages without changing the merged file.
            using var doc = PdfReader.Open(merged, PdfDocumentOpenMode.Import);
            Assert.Equal(3, doc.PageCount);
        }
        finally
        {
            // The merged file lives outside the test folder, so it is deleted on its own before
            // the folder.
            File.Delete(merged);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Merge_of_one_none_or_only_missing_labels()
    {
        var dir = TempDir();
        var only = MakePdf(dir, "label.pdf", 1);

        // A single label comes back as the same path, so the result may be an input file rather
        // than a temporary copy.
        Assert.Equal(only, MarketplaceLabelPdfMerger.MergeToTempFile(new[] { only }));
        // No input at all and inputs that are all missing fail with different messages.
        var none = Assert.Throws<InvalidOperationException>(() => MarketplaceLabelPdfMerger.MergeToTempFile(Array.Empty<string>()));
        Assert.Equal("Tidak ada PDF label untuk digabung.", none.Message);
        var missing = Assert.Throws<InvalidOperationException>(() =>
            MarketplaceLabelPdfMerger.MergeToTempFile(new[] { Path.Combine(dir, "a.pdf"), " " }));
        Assert.Equal("Gagal menggabungkan PDF label.", missing.Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Exif_orientation_is_read_in_either_byte_order()
    {
        // The orientation should be found in all three layouts: little-endian with a 16-bit value,
        // big-endian after a JFIF segment, and big-endian with a 32-bit type 4 value.
        Assert.Equal(6, JpegExifOrientation.Read(Jpeg(bigEndian: false, type: 3, value: 6)));
        Assert.Equal(8, JpegExifOrientation.Read(Jpeg(bigEndian: true, type: 3, value: 8, jfifFirst: true)));
        Assert.Equal(3, JpegExifOrientation.Read(Jpeg(bigEndian: true, type: 4, value: 3)));
    }

    [Fact]
    public void Jpeg_without_a_usable_orientation_reads_as_upright()
    {
        // full is only used to build the truncated copy below.
        var full = Jpeg(bigEndian: false, type: 3, value: 6);

        // A value of 9 is outside the accepted orientations and reads as 1.
        Assert.Equal(1, JpegExifOrientation.Read(Jpeg(bigEndian: false, type: 3, value: 9)));
        // An entry with a different tag is not taken as the orientation, even though its value is
        // 6.
        Assert.Equal(1, JpegExifOrientation.Read(Jpeg(bigEndian: false, type: 2, value: 6, tag: 0x010F)));
        // The first 24 bytes end right after the IFD entry's tag, before its type and value, so
        // the reader must stop short and return 1 without throwing.
        Assert.Equal(1, JpegExifOrientation.Read(full[..24]));
        // Bytes that do not begin with the FF D8 start marker also read as upright.
        Assert.Equal(1, JpegExifOrientation.Read(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D }));
    }

    [Fact]
    public async Task Settlement_file_is_previewed_then_committed_with_the_chosen_columns()
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "dana-cair.csv");
        File.WriteAllText(file, "Order ID,Net\nTT-1,95000\n");
        // First reply answers the preview, second the commit; the preview rows come from this
        // reply, not from the CSV.
        using var server = new FakeServer()
            .Reply(200, """{"import":{"id":31,"channel":"shopee","original_filename":"dana-cair.csv","row_count":2,"status":"previewed"},"headers":["Order ID","Net"],"suggested_map":{"external_order_id":"Order ID","net_amount":"Net"},"preview_rows":[["TT-1","95000"],["TT-2","40000"]]}""")
            .Reply(200, """{"matched":1,"unmatched":1,"import":{"id":31,"status":"committed"}}""");
        var api = new NativeApiClient(server.Url);

        // Preview uploads the file with its channel and returns the import id, the headers, a
        // suggested column map and sample rows.
        var preview = await api.PreviewMarketplaceSettlementAsync(file, "shopee");

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/marketplace/settlement/preview", server.Last.Path);
        var parts = Parts(server.Last);
        Assert.Equal("dana-cair.csv", parts.Single(p => p.Name == "file").FileName);
        Assert.Equal("shopee", parts.Single(p => p.Name == "channel").Value);
        Assert.Equal(31, preview.Import.Id);
        Assert.Equal(2, preview.Import.RowCount);
        Assert.Equal(new[] { "Order ID", "Net" }, preview.Headers);
        Assert.Equal("Net", preview.SuggestedMap["net_amount"]);
        Assert.Equal("40000", preview.PreviewRows[1][1]);

        // The null! entry checks that an unmapped column is still sent, as a JSON null, rather
        // than dropped.
        var map = new Dictionary<string, string> { ["external_order_id"] = "Order ID", ["net_amount"] = "Net", ["refund_amount"] = null! };
        // The import id from the preview goes into the commit path.
        var result = await api.CommitMarketplaceSettlementAsync(preview.Import.Id, map, postAccounting: false);

        Assert.Equal("/api/native/v1/marketplace/settlement/31/commit", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var columns = body.RootElement.GetProperty("column_map");
            Assert.Equal("Order ID", columns.GetProperty("external_order_id").GetString());
            Assert.Equal(JsonValueKind.Null, columns.GetProperty("refund_amount").ValueKind);
            Assert.False(body.RootElement.GetProperty("post_accounting").GetBoolean());
        }
        Assert.Equal(1, result.Matched);
        Assert.Equal(1, result.Unmatched);
        Assert.Equal("committed", result.Import.Status);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Refused_settlement_file_raises_the_first_field_error()
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "dana.pdf");
        File.WriteAllText(file, "x");
        using var server = new FakeServer().Reply(422, """{"errors":{"file":["File harus berformat xlsx, xls, atau csv."]}}""");
        var api = new NativeApiClient(server.Url);

        // No channel is passed, so the default is sent. The 422 errors object yields the first
        // message of its file field.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.PreviewMarketplaceSettlementAsync(file));

        Assert.Equal("File harus berformat xlsx, xls, atau csv.", ex.Message);
        Assert.Equal("tiktok", Parts(server.Last).Single(p => p.Name == "channel").Value);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Packing_proof_is_started_uploaded_scanned_and_completed()
    {
        var dir = TempDir();
        var video = Path.Combine(dir, "webcam.mp4");
        var clip = Path.Combine(dir, "layar.jpg");
        File.WriteAllText(video, "MP4");
        File.WriteAllText(clip, "JPG");
        // Replies are in call order: start (201), media, scan, complete.
        using var server = new FakeServer()
            .Reply(201, """{"id":88,"order_id":501,"stage":"sales_packing","status":"recording"}""")
            .Reply(200, """{"id":88,"order_id":501,"stage":"sales_packing","webcam_video_url":"https://cdn/v.mp4","screen_clip_url":"https://cdn/c.jpg"}""")
            .Reply(200, """{"id":88,"order_id":501,"stage":"sales_packing","scanned_barcode":"JX123","barcode_matched":true}""")
            .Reply(200, """{"ok":true,"message":"Pesanan TT-1 selesai dipacking.","proof":{"id":88,"status":"completed"}}""");
        var api = new NativeApiClient(server.Url);

        var session = await api.StartMarketplacePackingProofAsync(501, "sales_packing");
        Assert.Equal("/api/native/v1/marketplace/orders/501/packing-proofs", server.Last.Path);
        Assert.Equal("sales_packing", JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("stage").GetString());
        Assert.Equal(88, session.Id);

        // The third path does not exist, so only two parts are expected; a missing file is left
        // out instead of failing the upload.
        var media = await api.UploadMarketplacePackingMediaAsync(501, session.Id, video, clip, Path.Combine(dir, "none.jpg"));
        Assert.Equal("/api/native/v1/marketplace/orders/501/packing-proofs/88/media", server.Last.Path);
        var parts = Parts(server.Last);
        Assert.Equal(new[] { "webcam_video", "screen_clip" }, parts.Select(p => p.Name));
        // For a file part, Value is the file's content, here MP4.
        Assert.Equal(("webcam.mp4", "video/mp4", "MP4"), (parts[0].FileName, parts[0].Type, parts[0].Value));
        Assert.Equal(("layar.jpg", "image/jpeg"), (parts[1].FileName, parts[1].Type));
        Assert.Equal("https://cdn/v.mp4", media.WebcamVideoUrl);

        var scanned = await api.RecordMarketplacePackingScanAsync(501, 88, "JX123");
        Assert.Equal("/api/native/v1/marketplace/orders/501/packing-proofs/88/scan", server.Last.Path);
        Assert.Equal("JX123", JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("barcode").GetString());
        Assert.True(scanned.BarcodeMatched);

        var done = await api.CompleteMarketplacePackingProofAsync(501, 88);
        Assert.Equal("/api/native/v1/marketplace/orders/501/packing-proofs/88/complete", server.Last.Path);
        // With no notes given, complete still sends a notes key, set to null.
        Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("notes").ValueKind);
        Assert.Equal("Pesanan TT-1 selesai dipacking.", done.Message);
        Assert.Equal("completed", done.Proof?.Status);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Refused_packing_scan_raises_the_servers_message()
    {
        using var server = new FakeServer().Reply(422, """{"message":"Barcode tidak cocok dengan resi pesanan."}""");
        var api = new NativeApiClient(server.Url);

        // A 422 carrying only message raises that text and keeps the status code on the exception.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.RecordMarketplacePackingScanAsync(501, 88, "SALAH"));

        Assert.Equal("Barcode tidak cocok dengan resi pesanan.", ex.Message);
        Assert.Equal(System.Net.HttpStatusCode.UnprocessableEntity, ex.StatusCode);
    }

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bx-mp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string MakePdf(string dir, string name, int pages)
    {
        // Blank pages are enough, since the merge tests only count pages.
        using var doc = new PdfDocument();
        for (var i = 0; i < pages; i++)
            doc.AddPage();
        var path = Path.Combine(dir, name);
        doc.Save(path);
        return path;
    }

    /// <summary>SOI, optional JFIF APP0, an APP1 Exif segment with one IFD entry, SOS, EOI.</summary>
    private static byte[] Jpeg(bool bigEndian, ushort type, uint value, bool jfifFirst = false, ushort tag = 0x0112)
    {
        var tiff = new List<byte>();
        // U16 writes in the chosen byte order, so every TIFF field below follows the MM or II
        // mark.
        void U16(int v) => tiff.AddRange(bigEndian ? new[] { (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8) });
        // U32 is two U16 halves, high half first for big-endian and low half first for
        // little-endian.
        void U32(uint v) { if (bigEndian) { U16((int)(v >> 16)); U16((int)v); } else { U16((int)v); U16((int)(v >> 16)); } }

        // II marks little-endian and MM big-endian, as in a TIFF header.
        tiff.AddRange(bigEndian ? "MM"u8.ToArray() : "II"u8.ToArray());
        // 42 and then offset 8 complete the TIFF header; 8 points at the IFD right after these
        // eight bytes.
        U16(42);
        U32(8);
        // One IFD entry follows: tag, type, count 1, then a four-byte value field.
        U16(1);
        U16(tag);
        U16(type);
        U32(1);
        // A type 3 (16-bit) value fills the first two bytes of the field and is padded with zero;
        // any other type fills all four bytes.
        if (type == 3) { U16((int)value); U16(0); } else U32(value);
        // A next-IFD offset of 0 ends the chain.
        U32(0);

        // The Exif header followed by the TIFF block forms the APP1 payload.
        var app1 = "Exif\0\0"u8.ToArray().Concat(tiff).ToArray();
        var jpeg = new List<byte> { 0xFF, 0xD8 };
        // The optional APP0 segment checks that the reader steps over an earlier segment to reach
        // APP1.
        if (jfifFirst)
            jpeg.AddRange(new byte[] { 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
        // The segment length counts its own two bytes plus the payload and is always big-endian,
        // whatever the TIFF order.
        jpeg.AddRange(new byte[] { 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2) });
        jpeg.AddRange(app1);
        // SOS and EOI close the stream; no image data follows.
        jpeg.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x02, 0xFF, 0xD9 });
        return jpeg.ToArray();
    }

    /// <summary>
    /// Same multipart parser as in MarketingTests: one tuple per part, with file name and content
    /// type null for plain fields.
    /// </summary>
    private static List<(string Name, string? FileName, string? Type, string Value)> Parts(FakeServer.Recorded request)
    {
        var boundary = Regex.Match(request.ContentType!, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        var parts = new List<(string, string?, string?, string)>();
        foreach (var chunk in request.Body.Split("--" + boundary))
        {
            var split = chunk.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0)
                continue;
            var head = chunk[..split];
            var file = Regex.Match(head, ";\\s*filename=\"?([^\";\r\n]+)\"?");
            var type = Regex.Match(head, "Content-Type: ([^;\r\n]+)");
            parts.Add((Regex.Match(head, ";\\s*name=\"?([^\";\r\n]+)\"?").Groups[1].Value,
                file.Success ? file.Groups[1].Value : null,
                type.Success ? type.Groups[1].Value : null,
                chunk[(split + 4)..].TrimEnd('\r', '\n')));
        }
        return parts;
    }
}
