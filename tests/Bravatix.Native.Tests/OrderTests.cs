/*
 * Exercises order calls of NativeApiClient and the list date grouping. Each client test runs
 * against a FakeServer whose queued replies answer requests in order, so the first call gets the
 * first reply and the next call the next. Tests read the last request's method, path and body from
 * the server to see what the client sent, then check the returned object or the thrown exception
 * to see how the answer was read. Only the grouping test needs no server, since it calls
 * OrderDateGrouping directly on a list.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Bravatix.Native.Views;

namespace Bravatix.Native.Tests;

/// <summary>Orders: the date headers of the lists, collecting a payment, deleting an order and making its SPK.</summary>
public class OrderTests
{
    [Fact]
    public void Date_grouping_puts_one_header_on_the_first_row_of_each_day()
    {
        // Labels use id-ID month names, so the expected strings are built from today's date with
        // the same culture rather than hard-coded.
        var id = CultureInfo.GetCultureInfo("id-ID");
        var today = DateTime.Today;
        // Rows come newest first: two today, one yesterday, one on a fixed date, then two without
        // a date.
        var items = new List<WebsiteOrderListItem>
        {
            new() { Id = 1, CreatedAt = new DateTimeOffset(today.AddHours(10)) },
            new() { Id = 2, CreatedAt = new DateTimeOffset(today.AddHours(8)) },
            new() { Id = 3, CreatedAt = new DateTimeOffset(today.AddDays(-1).AddHours(15)) },
            new() { Id = 4, CreatedAt = new DateTimeOffset(new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Local)) },
            new() { Id = 5, CreatedAt = null },
            new() { Id = 6, CreatedAt = null },
        };

        OrderDateGrouping.ApplyWebsite(items);

        // A header shows only where a row's day differs from the row above. Rows 1 and 2 share
        // today and rows 5 and 6 share the no-date group, so each second row of a pair gets false.
        Assert.Equal(new[] { true, false, true, true, true, false }, items.Select(i => i.ShowDateHeader));
        Assert.Equal("Hari ini, " + today.ToString("d MMMM yyyy", id), items[0].DateGroupLabel);
        Assert.Equal(items[0].DateGroupLabel, items[1].DateGroupLabel);
        Assert.Equal("Kemarin, " + today.AddDays(-1).ToString("d MMMM yyyy", id), items[2].DateGroupLabel);
        // A day older than yesterday gets the weekday name before the full id-ID date instead of a
        // relative prefix.
        Assert.Equal("Senin, 2 Maret 2026", items[3].DateGroupLabel);
        Assert.Equal("Tanpa tanggal", items[4].DateGroupLabel);
    }

    [Fact]
    public async Task Collecting_a_payment_gives_the_token_message_the_window_checks_then_reads_the_new_status()
    {
        // The 403 answer carries only a message, and the client raises it as the exception text;
        // the window looks for the word token in that text.
        using var server = new FakeServer()
            .Reply(403, """{"message":"Butuh token override Admin/Owner."}""")
            .Reply(200, """{"sale_id":88,"invoice_number":"INV-0088","payment_status":"paid","amount_due":0,"spk_id":31,"spk_number":"SPK-031"}""");
        var api = new NativeApiClient(server.Url);
        var request = new { paymentMethod = "transfer", paid = 150000m };

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.PayPosStudioSaleAsync(88, request));
        Assert.Contains("token", ex.Message, StringComparison.OrdinalIgnoreCase);

        // The second queued reply is the 200 answer, so the same call now succeeds and its
        // snake_case fields map to PaymentStatus, AmountDue and SpkId.
        var result = await api.PayPosStudioSaleAsync(88, request);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/studio-pay/88", server.Last.Path);
        Assert.Equal("paid", result.PaymentStatus);
        Assert.Equal(0m, result.AmountDue);
        Assert.Equal(31, result.SpkId);
    }

    [Fact]
    public async Task Deleting_an_order_asks_for_a_token_then_sends_it_trimmed_with_the_reason()
    {
        using var server = new FakeServer()
            .Reply(200, """{"ok":false,"needs_token":true,"message":"Masukkan token dari Owner/Admin."}""")
            .Reply(200, """{"ok":true,"message":"Order dihapus."}""");
        var api = new NativeApiClient(server.Url);

        // With a null token the body holds only the reason. The needs_token answer is returned as
        // a result, not thrown, because the server replied 200.
        var first = await api.DeleteOrderAsync(88, null, "Salah input");

        Assert.Equal("DELETE", server.Last.Method);
        Assert.Equal("/api/native/v1/orders/88", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal("Salah input", body.RootElement.GetProperty("reason").GetString());
            Assert.False(body.RootElement.TryGetProperty("approval_token", out _));
        }
        Assert.False(first.Ok);
        Assert.True(first.NeedsToken);
        Assert.Equal("Masukkan token dari Owner/Admin.", first.Message);

        // Surrounding spaces are trimmed before sending, so "  TK-1234 " arrives as "TK-1234".
        var second = await api.DeleteOrderAsync(88, "  TK-1234 ", "Salah input");

        Assert.Equal("TK-1234", JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("approval_token").GetString());
        Assert.True(second.Ok);
        Assert.Equal("Order dihapus.", second.Message);
    }

    [Fact]
    public async Task Changing_the_completed_date_sends_it_in_wib_with_colons_under_the_indonesian_culture()
    {
        using var server = new FakeServer().Reply(200, "{}");
        var api = new NativeApiClient(server.Url);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("id-ID"); // an async test's culture ends with the test

        // 09:30 UTC plus the seven hours of WIB gives 16:30. It is sent as yyyy-MM-dd HH:mm:ss
        // with colons even though the current culture is id-ID, and the token " TK-1 " is trimmed.
        await api.UpdateOrderCompletedAtAsync(88, new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.Zero), " TK-1 ");

        Assert.Equal(("PATCH", "/api/native/v1/orders/88/completed-at"), (server.Last.Method, server.Last.Path));
        var body = JsonDocument.Parse(server.Last.Body).RootElement;
        Assert.Equal("2026-03-02 16:30:00", body.GetProperty("completed_at").GetString());
        Assert.Equal("TK-1", body.GetProperty("approval_token").GetString());
    }

    [Fact]
    public async Task Creating_an_spk_from_an_order_reads_the_new_spk()
    {
        using var server = new FakeServer()
            .Reply(201, """{"spk_id":31,"spk_number":"SPK-031","message":"SPK dibuat."}""");
        var api = new NativeApiClient(server.Url);

        var created = await api.CreateSpkFromOrderAsync(88);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/orders/88/spk", server.Last.Path);
        // Creating an SPK sends no body; the order id in the path is all the request carries.
        Assert.Equal(string.Empty, server.Last.Body);
        Assert.Equal(31, created.SpkId);
        Assert.Equal("SPK-031", created.SpkNumber);
    }

    [Fact]
    public async Task A_refused_spk_from_an_order_raises_the_first_validation_error()
    {
        using var server = new FakeServer()
            .Reply(422, """{"errors":{"sale":["Order ini sudah punya SPK."]}}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.CreateSpkFromOrderAsync(88));

        // A 422 with an errors map becomes an HttpRequestException whose text is the first field's
        // first message, with StatusCode kept as 422.
        Assert.Equal("Order ini sudah punya SPK.", ex.Message);
        Assert.Equal(System.Net.HttpStatusCode.UnprocessableEntity, ex.StatusCode);
    }
}
