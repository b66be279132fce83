/*
 * Drives NativeApiClient's shipping calls against FakeServer and checks each request's method,
 * path, and query or body, plus how the snake_case answers map onto models. The dashboard request
 * carries the day span and the channel in its query. The queue, work and history calls read their
 * lists. Dispatch posts a body whose flags depend on whether the parcel is self-delivered. A
 * failing answer becomes HttpRequestException, with the validation message or a fixed text when
 * the body is empty.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Shipping: what the view loads first, the work on one invoice, dispatching it and the history, as the shipping view calls them.</summary>
public class ShippingTests
{
    [Fact]
    public async Task Opening_the_view_loads_the_dashboard_of_seven_days_then_the_queue_reads_its_items()
    {
        // The dashboard reply nests groups, recent invoices and chart series. Keys such as
        // no_tracking and invoice_number must map to NoTracking and InvoiceNumber.
        using var server = new FakeServer()
            .Reply(200, """{"groups":[{"key":"shopee","label":"Shopee","waiting":4,"no_tracking":1,"shipped_today":2,"shipped_week":9}],"recent":[{"sale_id":88,"invoice_number":"INV-0088","ship_group":"shopee"}],"charts":{"daily":[{"label":"Sen","orders":3,"picked":2}],"channels":[{"label":"Shopee","value":9}],"couriers":[]}}""")
            .Reply(200, """{"items":[{"sale_id":90,"invoice_number":"INV-0090","customer":"Toko Sinar"}]}""");
        var api = new NativeApiClient(server.Url);

        // The arguments 7 and "all" go into the query as days=7&channel=all, in that order.
        var dash = await api.GetShippingDashboardAsync(7, "all", CancellationToken.None);

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/shipping/dashboard?days=7&channel=all", server.Last.Path);
        Assert.Equal("shopee", dash.Groups[0].Key);
        Assert.Equal(4, dash.Groups[0].Waiting);
        Assert.Equal(1, dash.Groups[0].NoTracking);
        Assert.Equal("INV-0088", dash.Recent[0].InvoiceNumber);
        Assert.Equal(3, dash.Charts.Daily[0].Orders);
        Assert.Equal(9, dash.Charts.Channels[0].Value);

        // The queue answer wraps its list in items, and the client returns only the list, so
        // Assert.Single works on the result directly.
        var queue = await api.GetShippingQueueAsync(CancellationToken.None);

        Assert.Equal("/api/native/v1/logistics/shipping/queue", server.Last.Path);
        Assert.Equal(90, Assert.Single(queue).SaleId);
    }

    [Fact]
    public async Task Loading_the_shipping_work_of_an_invoice()
    {
        // Fields that are not asserted, such as the label URL and the null booking reason, still
        // have to parse without error.
        using var server = new FakeServer()
            .Reply(200, """{"sale":{"id":88,"invoice_number":"INV-0088","customer":"Toko Sinar","shipping_status":"ready","fulfillment_type":"delivery","ship_group":"shopee","label_verified":false},"prefill":{"courier":"SPX Express","tracking":"SPXID0123","label_url":"https://x.test/label.pdf"},"warehouse_ready":true,"biteship":{"booked":false,"can_book":true,"reason":null}}""");
        var api = new NativeApiClient(server.Url);

        // The invoice id is part of the path, which gives /logistics/shipping/88.
        var work = await api.GetShippingWorkAsync(88);

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/shipping/88", server.Last.Path);
        Assert.Equal(88, work.Sale.Id);
        Assert.Equal("shopee", work.Sale.ShipGroup);
        Assert.Equal("ready", work.Sale.ShippingStatus);
        Assert.Equal("SPX Express", work.Prefill.Courier);
        Assert.Equal("SPXID0123", work.Prefill.Tracking);
        Assert.True(work.WarehouseReady);
        Assert.True(work.Biteship.CanBook);
        Assert.False(work.Biteship.Booked);
    }

    [Fact]
    public async Task Dispatching_with_a_courier_marks_it_packed_and_self_delivery_does_not()
    {
        // Each reply is just {} because the test checks only what was sent.
        using var server = new FakeServer().Reply(200, "{}").Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // Given a courier and labelVerified, the client itself sends printed and packed as true
        // and self_delivery as false; the caller does not pass those three.
        await api.DispatchShippingAsync(88, "SPXID0123", "SPX Express", labelVerified: true);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/shipping/88/dispatch", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal("SPXID0123", root.GetProperty("tracking_number").GetString());
            Assert.Equal("SPX Express", root.GetProperty("courier_name").GetString());
            Assert.True(root.GetProperty("label_verified").GetBoolean());
            Assert.False(root.GetProperty("self_delivery").GetBoolean());
            Assert.True(root.GetProperty("printed").GetBoolean());
            Assert.True(root.GetProperty("packed").GetBoolean());
        }

        // A self-delivery with empty tracking and courier reverses the flags: packed becomes
        // false, and label_verified keeps its false default.
        await api.DispatchShippingAsync(89, "", "", selfDelivery: true);

        Assert.Equal("/api/native/v1/logistics/shipping/89/dispatch", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.True(body.RootElement.GetProperty("self_delivery").GetBoolean());
            Assert.False(body.RootElement.GetProperty("packed").GetBoolean());
            Assert.False(body.RootElement.GetProperty("label_verified").GetBoolean());
        }
    }

    [Fact]
    public async Task The_history_is_read_from_items_with_an_optional_date_range()
    {
        // The second history entry has a null customer and lacks most fields. The second reply has
        // no items key at all.
        using var server = new FakeServer()
            .Reply(200, """{"items":[{"sale_id":88,"invoice_number":"INV-0088","customer":"Toko Sinar","ship_group":"shopee","tracking_number":"SPXID0123","courier":"SPX Express","shipped_at":"2026-12-09T07:30:00Z"},{"sale_id":90,"customer":null}]}""")
            .Reply(200, """{"total":0}""");
        var api = new NativeApiClient(server.Url);

        var history = await api.GetShippingHistoryAsync();

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/shipping/history", server.Last.Path);
        Assert.Equal(2, history.Count);
        Assert.Equal("SPXID0123", history[0].TrackingNumber);
        // A shipped_at ending in Z parses to an offset of zero.
        Assert.Equal(new DateTimeOffset(2026, 12, 9, 7, 30, 0, TimeSpan.Zero), history[0].ShippedAt);
        // A null customer gets a fixed label instead of an empty string.
        Assert.Equal("Tanpa nama pelanggan", history[1].CustomerLabel);

        // Only the date part of each bound reaches the query, so the 18:00 time on the upper bound
        // is dropped.
        var ranged = await api.GetShippingHistoryAsync(new DateTime(2026, 12, 1), new DateTime(2026, 12, 10, 18, 0, 0));

        Assert.Equal("/api/native/v1/logistics/shipping/history?from=2026-12-01&to=2026-12-10", server.Last.Path);
        // An answer without items reads as an empty list, not as null or an error.
        Assert.Empty(ranged);
    }

    [Fact]
    public async Task A_refused_dispatch_or_a_missing_invoice_raises_the_servers_reason()
    {
        // A 422 with an errors map and a 404 with an empty body cover the two kinds of failure
        // checked here.
        using var server = new FakeServer()
            .Reply(422, """{"errors":{"tracking_number":["No. resi wajib diisi."]}}""")
            .Reply(404, "");
        var api = new NativeApiClient(server.Url);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.DispatchShippingAsync(88, "", "JNE"));
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetShippingWorkAsync(404));

        // The message listed under tracking_number in the errors map becomes the exception text.
        Assert.Equal("No. resi wajib diisi.", refused.Message);
        // The empty 404 falls back to the client's fixed not-found text, and the NotFound status
        // stays on the exception.
        Assert.Equal("Data tidak ditemukan.", missing.Message);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
    }
}
