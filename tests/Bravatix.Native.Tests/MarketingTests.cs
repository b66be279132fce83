/*
 * Exercises the marketing calls of NativeApiClient and the static MarketingCalendarEvents store.
 * Each API test queues one FakeServer reply per expected request and builds the client on the
 * server's URL. It makes one or more calls, then checks the request recorded in Last (method,
 * path, JSON or multipart body) and the parsed result. Multipart bodies are taken apart by the
 * local Parts helper, and media files come from TempDir and Write. Both calendar tests overwrite
 * the shared server events through ReplaceShared before reading them, so neither depends on what
 * the other left behind.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Marketing: the calendar, uploads and drafts, and the AI chat, as the module view calls them.</summary>
public class MarketingTests
{
    [Fact]
    public async Task Calendar_month_shows_the_servers_events_beside_the_built_in_days()
    {
        // The five events cover the cleaning rules the test expects: a second copy of ev-1, an
        // empty id, a date not in yyyy-MM-dd form and a blank title. Only ev-1 and Gajian reach
        // the calendar.
        using var server = new FakeServer()
            .Reply(200, """{"success":true,"data":[{"id":"ev-1","title":"Promo 12.12","date":"2026-12-12","created_by":"Rina"},{"id":"ev-1","title":"Promo 12.12","date":"2026-12-12"},{"id":"","title":"Gajian","date":"2026-12-25"},{"id":"x","title":"Rusak","date":"12/12/2026"},{"id":"y","title":" ","date":"2026-12-01"}]}""");
        var api = new NativeApiClient(server.Url);

        var shared = await api.GetMarketingCalendarEventsAsync();
        // ReplaceShared puts the server list into static state that HasEvent and ForDate read; the
        // test expects ServerLoaded to be true afterwards.
        MarketingCalendarEvents.ReplaceShared(shared.Data);

        Assert.Equal("/api/native/v1/marketing/calendar-events", server.Last.Path);
        Assert.True(MarketingCalendarEvents.ServerLoaded);
        // Runs every December day through HasEvent and keeps ForDate per day, so the keys mix
        // server days (12 and 25) with built-in ones (22, 25 and 31).
        var month = Enumerable.Range(1, 31)
            .Select(d => new DateTime(2026, 12, d))
            .Where(MarketingCalendarEvents.HasEvent)
            .ToDictionary(d => d.Day, d => MarketingCalendarEvents.ForDate(d));
        Assert.Equal(new[] { 12, 22, 25, 31 }, month.Keys);
        var promo = Assert.Single(month[12]);
        // The first ev-1 copy wins, keeping its created_by, and server events are not flagged as
        // built-in.
        Assert.Equal(("ev-1", false, "Rina"), (promo.Id, promo.IsBuiltIn, promo.CreatedBy));
        // On a shared day ForDate lists the built-in event before the server one.
        Assert.Equal(new[] { "Hari Natal", "Gajian" }, month[25].Select(e => e.Title));
        // An empty id is replaced by one built from the date and the title.
        Assert.Equal("custom-2026-12-25-Gajian", month[25][1].Id);
        Assert.True(month[31][0].IsBuiltIn);
    }

    [Fact]
    public void Reminders_run_a_week_ahead_across_the_new_year()
    {
        // Counted from 28 December, a week reaches 4 January, so Flash sale is just inside and the
        // 5 January event just outside.
        MarketingCalendarEvents.ReplaceShared(new[]
        {
            new MarketingCustomEvent { Id = "a", Title = "Flash sale", Date = "2027-01-04" },
            new MarketingCustomEvent { Id = "b", Title = "Terlalu jauh", Date = "2027-01-05" },
            new MarketingCustomEvent { Id = "c", Title = "Awal tahun", Date = "2027-01-01" },
        });

        var upcoming = MarketingCalendarEvents.UpcomingReminders(new DateTime(2026, 12, 28, 15, 30, 0));

        // The expected order is by date. On 1 January the custom event comes before the built-in
        // one, the reverse of ForDate's order on 25 December.
        Assert.Equal(new[] { "Malam Tahun Baru", "Awal tahun", "Tahun Baru", "Flash sale" }, upcoming.Select(e => e.Title));
        // The reminder carries the bare date at midnight even though the reference time is 15:30.
        Assert.Equal(new DateTime(2027, 1, 1), upcoming[2].Date);
    }

    [Fact]
    public async Task Scheduling_a_post_sends_platforms_caption_time_and_media()
    {
        var dir = TempDir();
        // File content is irrelevant here; the expected content types come from the extensions:
        // image/jpeg, video/mp4 and image/png.
        var photo = Write(dir, "promo.jpg");
        var video = Write(dir, "reel.mp4");
        var cover = Write(dir, "sampul.png");
        using var server = new FakeServer().Reply(200, """{"success":true,"message":"Posting dijadwalkan.","job_id":"job-77"}""");
        var api = new NativeApiClient(server.Url);

        // Photo and video go in one media list. The test expects them split into one photos[] part
        // and one video part, with the cover sent as its own part.
        var result = await api.UploadMarketingPostAsync(
            new List<string> { "instagram", "tiktok" }, "Promo 12.12", new List<string> { photo, video }, "2026-12-12 09:00", cover);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/marketing/upload", server.Last.Path);
        // Parts gives name, file name, content type and value for each form part, in body order.
        var parts = Parts(server.Last);
        Assert.Equal(new[] { "instagram", "tiktok" }, parts.Where(p => p.Name == "platforms[]").Select(p => p.Value));
        Assert.Equal("Promo 12.12", parts.Single(p => p.Name == "caption").Value);
        Assert.Equal("2026-12-12 09:00", parts.Single(p => p.Name == "scheduled_at").Value);
        Assert.Equal(("promo.jpg", "image/jpeg"), parts.Where(p => p.Name == "photos[]").Select(p => (p.FileName, p.Type)).Single());
        Assert.Equal(("reel.mp4", "video/mp4"), parts.Where(p => p.Name == "video").Select(p => (p.FileName, p.Type)).Single());
        Assert.Equal(("sampul.png", "image/png"), parts.Where(p => p.Name == "cover").Select(p => (p.FileName, p.Type)).Single());
        Assert.True(result.Success);
        Assert.Equal("job-77", result.JobId);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task A_draft_is_saved_without_a_time_then_published()
    {
        // Two replies for two calls: the save first, then the publish.
        using var server = new FakeServer()
            .Reply(200, """{"success":true,"draft_id":14}""")
            .Reply(200, """{"success":true,"message":"Draft dikirim.","job_id":"job-78"}""");
        var api = new NativeApiClient(server.Url);

        // With no scheduled time and an empty media list, only the platforms[] and caption parts
        // are expected, in that order.
        var saved = await api.SaveMarketingDraftAsync(new List<string> { "facebook" }, "Teks saja", new List<string>());

        Assert.Equal("/api/native/v1/marketing/drafts", server.Last.Path);
        Assert.Equal(new[] { "platforms[]", "caption" }, Parts(server.Last).Select(p => p.Name));
        Assert.Equal(14, saved.DraftId);

        // DraftId is nullable. Here it is 14, and the publish path embeds it.
        var published = await api.PublishMarketingDraftAsync(saved.DraftId!.Value);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/marketing/drafts/14/publish", server.Last.Path);
        Assert.Equal("job-78", published.JobId);
    }

    [Fact]
    public async Task Refused_upload_gives_the_servers_error_its_suggestion_or_the_status()
    {
        var dir = TempDir();
        var media = new List<string> { Write(dir, "promo.jpg") };
        // Four replies, consumed one per Upload call below, each covering a different way a
        // refusal is reported.
        using var server = new FakeServer()
            .Reply(422, """{"success":false,"error":"Akun TikTok belum terhubung."}""")
            .Reply(400, """{"success":false,"error":"{\"error\":{\"type\":\"IGApiException\"}}","suggestion":"Rasio video harus 9:16 untuk Reels."}""")
            .Reply(413, "")
            .Reply(200, """{"success":false,"error":"Caption terlalu panjang."}""");
        var api = new NativeApiClient(server.Url);
        Task<MarketingUploadResponse> Upload() => api.UploadMarketingPostAsync(new List<string> { "tiktok" }, "Promo", media);

        // A 422 whose error is plain text raises that text as the exception message.
        Assert.Equal("Akun TikTok belum terhubung.", (await Assert.ThrowsAsync<HttpRequestException>(Upload)).Message);
        // When error holds nested JSON and a suggestion is present, the suggestion becomes the
        // message.
        Assert.Equal("Rasio video harus 9:16 untuk Reels.", (await Assert.ThrowsAsync<HttpRequestException>(Upload)).Message);
        var tooLarge = await Assert.ThrowsAsync<HttpRequestException>(Upload);
        // An empty body falls back to "HTTP" plus the status code, and the exception's StatusCode
        // is set as well.
        Assert.Equal("HTTP 413", tooLarge.Message);
        Assert.Equal(System.Net.HttpStatusCode.RequestEntityTooLarge, tooLarge.StatusCode);
        // A 200 with success false is not thrown; the caller reads Success and Error instead.
        var refused = await Upload();
        Assert.False(refused.Success);
        Assert.Equal("Caption terlalu panjang.", refused.Error);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Ai_chat_sends_the_analysis_and_history_and_reads_the_reply()
    {
        using var server = new FakeServer()
            .Reply(200, """{"success":true,"reply":"Buka video dengan pertanyaan."}""")
            .Reply(200, """{"success":false,"error":"Kuota AI habis."}""");
        var api = new NativeApiClient(server.Url);
        var metrics = new Dictionary<string, object?> { ["views"] = 1200, ["likes"] = 85 };
        var analysis = new MarketingAiAnalysisResult { Score = 62, Diagnosis = "Hook lemah", Issues = { "3 detik pertama datar" } };
        var history = new[]
        {
            new MarketingAiChatMessage { Role = "user", Content = "Kenapa skornya rendah?" },
            new MarketingAiChatMessage { Role = "assistant", Content = "Hook lemah.", TimeLabel = "09:00" },
        };

        var answer = await api.ChatMarketingContentAiAsync("reels", metrics, analysis, history, "Contoh hook?");

        Assert.Equal("/api/native/v1/marketing/ai/chat", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal("reels", root.GetProperty("category").GetString());
            Assert.Equal(1200, root.GetProperty("metrics").GetProperty("views").GetInt32());
            Assert.Equal(62, root.GetProperty("analysis").GetProperty("score").GetInt32());
            Assert.Equal("3 detik pertama datar", root.GetProperty("analysis").GetProperty("issues")[0].GetString());
            var last = root.GetProperty("history")[1];
            // TimeLabel is not sent: each history entry has exactly role and content, in that
            // order.
            Assert.Equal(new[] { "role", "content" }, last.EnumerateObject().Select(p => p.Name));
            Assert.Equal("assistant", last.GetProperty("role").GetString());
            Assert.Equal("Contoh hook?", root.GetProperty("message").GetString());
        }
        Assert.True(answer.Success);
        Assert.Equal("Buka video dengan pertanyaan.", answer.Reply);

        // As with uploads, a refusal inside a 200 answer comes back as a result, not an exception.
        var failed = await api.ChatMarketingContentAiAsync("reels", metrics, analysis, history, "Lagi?");
        Assert.False(failed.Success);
        Assert.Equal("Kuota AI habis.", failed.Error);
    }

    private static string TempDir()
    {
        // The N-format GUID gives each call its own folder, so repeated or parallel runs never
        // share files.
        var dir = Path.Combine(Path.GetTempPath(), "bx-mkt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Write(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // Writing the upper-cased name makes each file non-empty, with content that can be
        // recognised in a multipart body.
        File.WriteAllText(path, name.ToUpperInvariant());
        return path;
    }

    private static List<(string Name, string? FileName, string? Type, string Value)> Parts(FakeServer.Recorded request)
    {
        // The boundary may be quoted in Content-Type, so the capture stops before a quote or a
        // semicolon.
        var boundary = Regex.Match(request.ContentType!, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        var parts = new List<(string, string?, string?, string)>();
        // Splitting on "--" plus the boundary yields a preamble, one chunk per part and a closing
        // tail. Only chunks containing a blank line (headers, then body) are parts.
        foreach (var chunk in request.Body.Split("--" + boundary))
        {
            var split = chunk.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0)
                continue;
            var head = chunk[..split];
            // The name pattern requires a semicolon and optional spaces right before name=, so it
            // cannot match inside filename=, where "file" sits in between.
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
