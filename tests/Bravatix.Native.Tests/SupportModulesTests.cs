/*
 * Checks the messaging, manual and bug-report calls of NativeApiClient against a FakeServer that
 * answers with canned JSON and records the last request it received. Each test chains its replies
 * in the order the client calls will use them. It then asserts on two things: the method, path and
 * body the client sent, and the typed objects it built from the answer. Refusals are covered too:
 * a missing message object raises InvalidOperationException, and a 422 validation answer becomes
 * an HttpRequestException carrying the first field error.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Messages, the manual and bug reports, through the client as their views call it.</summary>
public class SupportModulesTests
{
    [Fact]
    public async Task Sending_a_message_then_reading_the_thread()
    {
        // The first reply answers the send and the second answers the thread read, so the order of
        // the calls below must match.
        using var server = new FakeServer()
            .Reply(200, """{"message":{"id":41,"body":"Stok kaos hitam habis?","author":"Rina","is_mine":true,"time_label":"09:12"}}""")
            .Reply(200, """{"conversation":{"id":5,"title":"Gudang","is_group":true},"messages":[{"id":40,"body":"Pagi","author":"Budi","is_mine":false,"created_at":"2026-12-10T02:00:00Z"},{"id":41,"body":"Stok kaos hitam habis?","author":"Rina","is_mine":true}]}""");
        var api = new NativeApiClient(server.Url);

        var sent = await api.SendMessageAsync(5, "Stok kaos hitam habis?");

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/messages/conversations/5/messages", server.Last.Path);
        // The text travels as a JSON object under the "body" key, not as a form field.
        Assert.Equal("Stok kaos hitam habis?", JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("body").GetString());
        Assert.Equal(41, sent.Id);
        Assert.True(sent.IsMine);

        var thread = await api.GetConversationAsync(5);

        Assert.Equal("/api/native/v1/messages/conversations/5", server.Last.Path);
        Assert.True(thread.Conversation.IsGroup);
        Assert.Equal("Gudang", thread.Conversation.DisplayTitle);
        Assert.Equal(2, thread.Messages.Count);
        // created_at is read as a UTC instant, and the second message, which has no created_at at
        // all, still parses.
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 2, 0, 0, TimeSpan.Zero), thread.Messages[0].CreatedAt);
    }

    [Fact]
    public async Task A_send_without_a_message_in_the_answer_is_an_error()
    {
        // A 200 status alone is not enough: an answer without a "message" object is treated as a
        // failed send.
        using var server = new FakeServer().Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.SendMessageAsync(5, "halo"));

        Assert.Equal("Kirim pesan gagal.", ex.Message);
    }

    [Fact]
    public async Task Reading_a_manual_chapter()
    {
        // The chapter list carries a null group_label, which must not break parsing; the second
        // reply answers the chapter read.
        using var server = new FakeServer()
            .Reply(200, """{"chapters":[{"slug":"pengantar","title":"Pengantar","group_label":null,"for_all":true,"sort":1}]}""")
            .Reply(200, """{"slug":"pengantar","title":"Pengantar","subtitle":"Mulai di sini","markdown":"# Halo"}""");
        var api = new NativeApiClient(server.Url);

        var list = await api.GetManualChaptersAsync();
        // The slug taken from the list becomes the last path segment of the chapter request.
        var chapter = await api.GetManualChapterAsync(list.Chapters[0].Slug);

        Assert.True(list.Chapters[0].ForAll);
        Assert.Equal("/api/native/v1/manuals/pengantar", server.Last.Path);
        Assert.Equal("# Halo", chapter.Markdown);
        Assert.Equal("Mulai di sini", chapter.Subtitle);
    }

    [Fact]
    public async Task Filing_a_bug_report_sends_a_form_and_reads_the_report()
    {
        // The server answers 201 rather than 200, and the client still reads the body as the
        // created report.
        using var server = new FakeServer()
            .Reply(201, """{"id":12,"public_code":"BR-0012","title":"Struk kosong","body":"Cetak struk kosong","status":"submitted","can_manage":false,"attachments":[],"activities":["Dibuat oleh Rina"]}""");
        var api = new NativeApiClient(server.Url);

        var report = await api.CreateBugReportAsync("Struk kosong", "Cetak struk kosong", "POS", Array.Empty<string>());

        Assert.Equal("/api/native/v1/bug-reports", server.Last.Path);
        // The fields go as multipart form data, so the asserts look for field names and values in
        // the raw body text instead of parsing JSON.
        Assert.StartsWith("multipart/form-data", server.Last.ContentType);
        Assert.Contains("name=title", server.Last.Body);
        Assert.Contains("Struk kosong", server.Last.Body);
        Assert.Contains("name=location", server.Last.Body);
        Assert.Equal("BR-0012", report.PublicCode);
        Assert.Equal("submitted", report.Status);
        Assert.Single(report.Activities);
    }

    [Fact]
    public async Task A_refused_bug_report_raises_the_first_validation_error()
    {
        // The 422 answer keys its errors by field, each with a list of messages, and the first
        // message becomes the exception text.
        using var server = new FakeServer().Reply(422, """{"errors":{"title":["Judul wajib diisi."]}}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(
            () => api.CreateBugReportAsync("", "x", "", Array.Empty<string>()));

        Assert.Equal("Judul wajib diisi.", ex.Message);
    }
}
