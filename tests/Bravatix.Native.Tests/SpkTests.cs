/*
 * Tests the SPK calls of NativeApiClient: reading one SPK with its jobs, mockups and saved edit
 * layout, saving that layout with PUT, and finalizing Studio with an empty POST. One SpkJson
 * sample backs every successful reply, so the read, the save answer and the finalize answer all
 * parse the same shape. The checks cover the lenient parts of the model. Preview lines may be
 * plain strings or styled objects, and placement scales split into X and Y under an aspect lock.
 * Computed members must stay out of the JSON that is sent back.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>SPK work orders: loading one, saving the Edit SPK layout and finalizing Studio, as SpkEditView and SpkStudioDetailView call them.</summary>
public class SpkTests
{
    /// <summary>
    /// Job 502 mixes a plain string, a blank string and a styled object in nama_preview_lines. Its
    /// placement has scale 90, scale_y 60 and the lock off. The read test depends on all of this.
    /// </summary>
    private const string SpkJson = """
        {"id":31,"spk_number":"SPK-031","invoice_number":"INV-0088","sale_id":88,"customer":"SMA 3","status":"studio",
         "deadline_at":"2026-12-14T10:00:00+07:00","studio_locked":false,"can_edit_studio":true,
         "jobs":[
           {"id":501,"name":"Kaos Polo Hitam","produk":"Kaos Polo","quantity":24,"is_jasa":false,"ukuran_summary":"L:12, XL:12"},
           {"id":502,"name":"Nama punggung","is_jasa":true,"jasa_type":"dtf","studio_jasa_mark":"nama",
            "nama_preview_lines":["Budi"," ",{"text":"10","font":"Anton","size":48,"bold":true}],
            "design_placement":{"x":50,"y":20,"scale":90,"scale_y":60,"proportional_lock":false},
            "name_roster":[{"id":"r1","name":"Budi","size":"L","qty":1}]}],
         "mockups":[{"id":7,"name":"Depan","image_url":"/m/7.png"}],
         "edit_layout":[{"id":"c1","type":"size_card","title":"Ukuran L","active_mockup_id":7,
            "items":[{"key":"i1","job_id":501,"kind":"produk","mockup_id":7}]}]}
        """;

    [Fact]
    public async Task Loading_an_spk_reads_its_jobs_mockups_and_layout()
    {
        // GetSpkAsync expects the SPK under an spk key, so the sample is embedded there.
        using var server = new FakeServer().Reply(200, "{\"spk\":" + SpkJson + "}");
        var api = new NativeApiClient(server.Url);

        var spk = await api.GetSpkAsync(31);

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/spk/31", server.Last.Path);
        Assert.Equal("SPK-031", spk.SpkNumber);
        Assert.Equal(88, spk.SaleId);
        Assert.True(spk.CanEditStudio);
        // The deadline keeps the same instant: 10:00 at +07:00 equals 03:00 at UTC, and
        // DateTimeOffset equality compares instants.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 3, 0, 0, TimeSpan.Zero), spk.DeadlineAt);
        Assert.Equal(2, spk.Jobs.Count);
        Assert.False(spk.Jobs[0].IsJasa);
        var nama = spk.Jobs[1];
        Assert.Equal("nama", nama.StudioJasaMark);
        // Old plain strings and styled lines both read; blank lines are dropped.
        Assert.Equal(new[] { "Budi", "10" }, nama.NamaPreviewLines!.Select(l => l.Text));
        // A plain string has no font, so Font stays null. The styled object sits at index 1
        // because the blank line was removed, and it keeps size 48 and bold.
        Assert.Null(nama.NamaPreviewLines![0].Font);
        Assert.Equal(48, nama.NamaPreviewLines[1].Size);
        Assert.True(nama.NamaPreviewLines[1].Bold);
        // With the lock off, scale 90 becomes the X scale and scale_y 60 the Y scale, so the two
        // effective values differ.
        Assert.Equal(90, nama.DesignPlacement!.EffectiveScaleX);
        Assert.Equal(60, nama.DesignPlacement.EffectiveScaleY);
        Assert.False(nama.DesignPlacement.IsAspectLocked);
        Assert.Equal("L", nama.NameRoster[0].Size);
        Assert.Equal(7, spk.Mockups[0].Id);
        Assert.Equal(501, spk.EditLayout![0].Items[0].JobId);
        Assert.Equal(7, spk.EditLayout[0].ActiveMockupId);
    }

    [Fact]
    public async Task An_spk_answer_without_the_spk_is_an_error()
    {
        // A 200 answer whose spk is null is still a failure. It is raised as
        // InvalidOperationException, not HttpRequestException, because the request itself
        // succeeded.
        using var server = new FakeServer().Reply(200, """{"spk":null}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetSpkAsync(31));

        Assert.Equal("Detail SPK kosong.", ex.Message);
    }

    [Fact]
    public async Task Saving_the_layout_puts_the_cards_and_reads_the_saved_spk()
    {
        using var server = new FakeServer()
            .Reply(200, "{\"message\":\"Layout disimpan.\",\"spk\":" + SpkJson + "}");
        var api = new NativeApiClient(server.Url);
        // SetScaleX with keepAspect makes Y follow X, so setting 130 gives both scale_x and
        // scale_y as 130 in the body.
        var placement = new SpkDesignPlacement { X = 40, Y = 25, Curve = 35, CurveMode = "circle" };
        placement.SetScaleX(130, keepAspect: true);
        // The first card is a size card with a mockup, an item and a placed logo; the second is a
        // note card. Both card kinds must serialize.
        var cards = new List<SpkEditLayoutCard>
        {
            new()
            {
                // Type and item kind are not set here, yet the body carries size_card and produk,
                // so these are the model's defaults.
                Id = "c1", Title = "Ukuran L", ActiveMockupId = 7,
                Mockups = { new SpkEditMockupEntry { Key = "m1", MockupId = 7 } },
                Items = { new SpkEditItemEntry { Key = "i1", JobId = 501, MockupId = 7 } },
                LogoJobs =
                {
                    new SpkEditLogoEntry
                    {
                        // The first line has surrounding spaces and a style, while the second has
                        // text only and must be written without a font key.
                        Key = "l1", JobId = 502, MockupId = 7, Placed = true, Placement = placement, Z = 3,
                        NamaLines = [NamaPreviewLine.FromText(" Budi ", "Anton", 48, true), NamaPreviewLine.FromText("10")],
                    },
                },
            },
            new() { Id = "c2", Type = "catatan_khusus", NoteId = "n1", Tag = "Produksi", Text = "Jahit rapi" },
        };

        var saved = await api.SaveSpkEditLayoutAsync(31, cards);

        Assert.Equal("PUT", server.Last.Method);
        Assert.Equal("/api/native/v1/spk/31/edit-layout", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var sent = body.RootElement.GetProperty("cards");
            Assert.Equal(2, sent.GetArrayLength());
            var card = sent[0];
            Assert.Equal("size_card", card.GetProperty("type").GetString());
            Assert.Equal(7, card.GetProperty("active_mockup_id").GetInt32());
            Assert.Equal(7, card.GetProperty("mockups")[0].GetProperty("mockup_id").GetInt32());
            Assert.Equal("produk", card.GetProperty("items")[0].GetProperty("kind").GetString());
            Assert.Equal(501, card.GetProperty("items")[0].GetProperty("job_id").GetInt32());
            var logo = card.GetProperty("logo_jobs")[0];
            Assert.True(logo.GetProperty("placed").GetBoolean());
            var p = logo.GetProperty("placement");
            Assert.Equal(40, p.GetProperty("x").GetDouble());
            Assert.Equal(130, p.GetProperty("scale_x").GetDouble());
            Assert.Equal(130, p.GetProperty("scale_y").GetDouble());
            Assert.Equal("circle", p.GetProperty("curve_mode").GetString());
            // EffectiveScaleX is computed, so neither its C# name nor a camelCase form may appear
            // in the sent placement.
            Assert.False(p.TryGetProperty("EffectiveScaleX", out _));
            Assert.False(p.TryGetProperty("effectiveScaleX", out _));
            var lines = logo.GetProperty("nama_lines");
            // The spaces given to FromText do not reach the body; the text arrives trimmed.
            Assert.Equal("Budi", lines[0].GetProperty("text").GetString());
            Assert.Equal(48, lines[0].GetProperty("size").GetInt32());
            Assert.True(lines[0].GetProperty("bold").GetBoolean());
            // A null font is left out of the JSON rather than written as null.
            Assert.False(lines[1].TryGetProperty("font", out _));
            Assert.Equal("catatan_khusus", sent[1].GetProperty("type").GetString());
            Assert.Equal("Jahit rapi", sent[1].GetProperty("text").GetString());
        }
        // The save answer carries both the server's message and the saved SPK, so no further
        // request is needed to show the result.
        Assert.Equal("Layout disimpan.", saved.Message);
        Assert.Equal("SPK-031", saved.Spk?.SpkNumber);
    }

    [Fact]
    public async Task A_refused_layout_save_raises_the_servers_message()
    {
        using var server = new FakeServer()
            .Reply(423, """{"message":"SPK sudah dikunci Studio. Buka kunci dulu."}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(
            () => api.SaveSpkEditLayoutAsync(31, new List<SpkEditLayoutCard> { new() { Id = "c1" } }));

        // On a 423, the exception message still comes from the body, and the numeric status is
        // kept on StatusCode.
        Assert.Equal("SPK sudah dikunci Studio. Buka kunci dulu.", ex.Message);
        Assert.Equal((System.Net.HttpStatusCode)423, ex.StatusCode);
    }

    [Fact]
    public async Task Finalizing_studio_posts_without_a_body_and_reads_the_locked_spk()
    {
        // Only studio_locked changes in the sample, so StudioLocked being true shows that the SPK
        // from this answer is the one read.
        var locked = SpkJson.Replace("\"studio_locked\":false", "\"studio_locked\":true");
        using var server = new FakeServer()
            .Reply(200, "{\"ok\":true,\"message\":\"Studio selesai, SPK masuk produksi.\",\"spk\":" + locked + "}");
        var api = new NativeApiClient(server.Url);

        var result = await api.FinalizeSpkStudioAsync(31);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/spk/31/finalize-studio", server.Last.Path);
        // No body is sent at all, not even {}.
        Assert.Equal(string.Empty, server.Last.Body);
        Assert.True(result.Ok);
        Assert.Equal("Studio selesai, SPK masuk produksi.", result.Message);
        Assert.True(result.Spk?.StudioLocked);
    }
}
