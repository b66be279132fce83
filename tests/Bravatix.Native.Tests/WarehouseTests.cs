/*
 * Checks the logistics side of NativeApiClient together with two view helpers. On the client side
 * it covers the picking queue, barcode scans on pick lines, wrong-item reports and the stock aging
 * query. Each client test queues canned answers on a FakeServer, calls the client, and then
 * inspects the recorded request and the parsed result. Missing fields in an answer parse to empty
 * lists, false flags or null values rather than failing. The last two tests need no server. They
 * pin down StockAgingUi's colours, quantity format and tooltip text, and MarketplaceRackFormat's
 * normalisation of rack codes and its fallback to the warehouse location.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Bravatix.Native.Views;

namespace Bravatix.Native.Tests;

/// <summary>Warehouse work: the picking queue, scanning lines, wrong items and stock aging, as the warehouse view calls them.</summary>
public class WarehouseTests
{
    [Fact]
    public async Task The_queue_page_reads_the_invoices_and_the_module_switch()
    {
        // The second queue item has only a sale id and a blank customer, so it exercises the
        // fallback labels.
        using var server = new FakeServer()
            .Reply(200, """{"items":[{"sale_id":101,"invoice_number":"INV-0101","customer":"Toko Sinar","item_count":3,"is_pick_opened":true},{"sale_id":102,"customer":" "}],"module_enabled":true,"can_toggle_module":true}""");
        var api = new NativeApiClient(server.Url);

        var page = await api.GetWarehouseQueuePageAsync();

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/warehouse/queue", server.Last.Path);
        Assert.True(page.ModuleEnabled);
        Assert.True(page.CanToggle);
        Assert.Equal(2, page.Items.Count);
        Assert.Equal("INV-0101", page.Items[0].InvoiceNumber);
        Assert.True(page.Items[0].IsPickOpened);
        // The label is "#" followed by the sale id, so sale_id 101 gives "#101".
        Assert.Equal("#101", page.Items[0].QueueNumberLabel);
        // A customer that is only whitespace counts as missing and gets the fallback text.
        Assert.Equal("Tanpa nama pelanggan", page.Items[1].CustomerLabel);
    }

    [Fact]
    public async Task A_queue_answer_without_items_or_flags_reads_as_an_empty_switched_off_queue()
    {
        // An answer with no items and no flags reads as an empty list with both switches false,
        // not as an error.
        using var server = new FakeServer().Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        var page = await api.GetWarehouseQueuePageAsync();

        Assert.Empty(page.Items);
        Assert.False(page.ModuleEnabled);
        Assert.False(page.CanToggle);
    }

    [Fact]
    public async Task Scanning_a_line_posts_the_barcode_and_reads_the_updated_pick()
    {
        // The first reply is a full pick; the second carries only the sale, to test the empty
        // pick.
        using var server = new FakeServer()
            .Reply(200, """{"sale":{"id":101,"invoice_number":"INV-0101","customer":"Toko Sinar"},"pick":{"id":8,"status":"open","is_open":true,"pending_count":1,"lines":[{"id":31,"label":"Kaos Hitam","size_label":"XL","qty_required":3,"qty_picked":2,"qty_remaining":1,"is_complete":false},{"id":32,"label":"Kaos Putih","qty_required":1,"qty_picked":1,"qty_remaining":0,"is_complete":false}]}}""")
            .Reply(200, """{"sale":{"id":101}}""");
        var api = new NativeApiClient(server.Url);

        var work = await api.ScanWarehouseLineAsync(31, "8991234567890");

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/warehouse/lines/31/scan", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal("8991234567890", body.RootElement.GetProperty("barcode").GetString());
            // With no quantity passed, the "qty" key is left out of the body entirely.
            Assert.False(body.RootElement.TryGetProperty("qty", out _));
        }
        Assert.Equal("INV-0101", work.Sale.InvoiceNumber);
        Assert.Equal(1, work.Pick.PendingCount);
        var open = work.Pick.Lines[0];
        Assert.False(open.LineFinished);
        // Picked 2 of a required 3 gives "2 / 3 pcs".
        Assert.Equal("2 / 3 pcs", open.DisplayProgress);
        // The server has not marked it complete, but nothing remains: the line is finished.
        Assert.True(work.Pick.Lines[1].LineFinished);

        // A scan with a quantity sends it; an answer without a pick gives an empty pick, not null.
        var bare = await api.ScanWarehouseLineAsync(31, "8991234567890", 2);
        // The quantity is sent as a JSON number.
        Assert.Equal(2, JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("qty").GetDecimal());
        Assert.Equal(101, bare.Sale.Id);
        Assert.Empty(bare.Pick.Lines);
    }

    [Fact]
    public async Task A_refused_scan_raises_the_servers_message()
    {
        // The server's "message" field becomes the exception text.
        using var server = new FakeServer().Reply(422, """{"message":"Barcode tidak cocok dengan baris ini."}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.ScanWarehouseLineAsync(31, "123"));

        Assert.Equal("Barcode tidak cocok dengan baris ini.", ex.Message);
    }

    [Fact]
    public async Task Reporting_a_wrong_item_posts_the_notes_and_quantity_and_a_refusal_is_raised()
    {
        using var server = new FakeServer()
            .Reply(200, """{"ok":true}""")
            .Reply(422, """{"errors":{"qty":["Jumlah melebihi yang sudah dikeluarkan."]}}""");
        var api = new NativeApiClient(server.Url);

        await api.ReportWarehouseWrongItemAsync(31, "Ukuran L terambil, harusnya XL", 2);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/warehouse/lines/31/wrong-item", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal("Ukuran L terambil, harusnya XL", body.RootElement.GetProperty("notes").GetString());
            Assert.Equal(2, body.RootElement.GetProperty("qty").GetDecimal());
        }

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.ReportWarehouseWrongItemAsync(31, "salah", 9));
        // The first message of the first field error is raised as the exception text.
        Assert.Equal("Jumlah melebihi yang sudah dikeluarkan.", ex.Message);
    }

    [Fact]
    public async Task Stock_aging_sends_the_filters_and_reads_totals_buckets_and_items()
    {
        // The second, empty reply answers the dashboard-style call at the end of the test.
        using var server = new FakeServer()
            .Reply(200, """{"group":"size","stale_after_days":45,"can_see_value":false,"matching":1,"limit":50,"totals":{"units":3,"qty":120,"stale_units":1,"stale_qty":40,"never_units":1,"never_qty":10},"buckets":[{"key":"d0_7","label":"0-7 hari","units":2,"qty":80},{"key":"d31_60","label":"31-60 hari","units":1,"qty":40}],"items":[{"product_id":55,"variant_id":9,"name":"Kaos Hitam","size_label":"XL","stock":40,"bucket":"d31_60","idle_days":41,"idle_label":"41 hari","never_sold":false}]}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // The search text "  kaos hitam " is trimmed before it is sent.
        var aging = await api.GetStockAgingAsync("size", "d31_60", "  kaos hitam ", 50);

        // The query order is group, limit, bucket and then q, with the inner space encoded as %20.
        Assert.Equal("/api/native/v1/logistics/stock-aging?group=size&limit=50&bucket=d31_60&q=kaos%20hitam", server.Last.Path);
        Assert.Equal(45, aging.StaleAfterDays);
        // With can_see_value false and no value field in totals, Value reads as null instead of
        // zero.
        Assert.Null(aging.Totals.Value);
        Assert.Equal(40, aging.Totals.StaleQty);
        Assert.Equal(new[] { "d0_7", "d31_60" }, aging.Buckets.Select(b => b.Key));
        var item = Assert.Single(aging.Items);
        Assert.Equal(9, item.VariantId);
        Assert.Equal("d31_60", item.Bucket);
        Assert.Equal(41, item.IdleDays);

        // The dashboard panel asks without bucket or search.
        await api.GetStockAgingAsync("product", null, " ");
        // A null bucket and a whitespace-only search are both omitted, and the limit defaults to
        // 12 when none is given.
        Assert.Equal("/api/native/v1/logistics/stock-aging?group=product&limit=12", server.Last.Path);
    }

    [Fact]
    public void Stock_aging_buckets_get_their_colour_and_items_a_readable_tooltip()
    {
        Assert.Equal("#CBD5E1", StockAgingUi.ColorFor("d0_7"));
        Assert.Equal("#B91C1C", StockAgingUi.ColorFor("d91p"));
        Assert.Equal("#334155", StockAgingUi.ColorFor("never"));
        // Any unknown bucket key, and null, get the same fallback colour.
        Assert.Equal("#94A3B8", StockAgingUi.ColorFor("d999"));
        Assert.Equal("#94A3B8", StockAgingUi.ColorFor(null));
        // 1234.6 is rounded to 1235 and its thousands are grouped with a dot.
        Assert.Equal("1.235", StockAgingUi.Qty(1234.6));

        var full = new StockAgingItem
        {
            Name = "Kaos Hitam", Sku = "KH-01", SizeLabel = "XL", Location = "A-01-2", Stock = 1200,
            LastSoldLabel = "Terjual 3 hari lalu", LastReceivedLabel = "1 Des 2026",
        };
        // The tooltip joins its lines with "\n" in a fixed order: name, SKU, size, location,
        // stock, last sold, received. With no unit set, "pcs" is used.
        Assert.Equal("Kaos Hitam\nSKU KH-01\nUkuran XL\nRak A-01-2\nStok 1.200 pcs\nTerjual 3 hari lalu\nDiterima 1 Des 2026",
            StockAgingUi.TooltipFor(full));

        var bare = new StockAgingItem { Name = "Topi", Stock = 2, Unit = "lusin", IdleHint = "Belum pernah terjual", LastSoldLabel = "-" };
        // The missing SKU, size, location and received values drop their lines, the set unit
        // replaces pcs, a "-" last-sold label is not shown, and the idle hint appears.
        Assert.Equal("Topi\nStok 2 lusin\nBelum pernah terjual", StockAgingUi.TooltipFor(bare));
    }

    [Fact]
    public void Marketplace_rack_codes_are_normalised_and_spelled_out()
    {
        // The code is trimmed and uppercased, and "/" and "." become dashes.
        Assert.Equal("A-01-2", MarketplaceRackFormat.NormalizeCode(" a/01.2 "));
        // Spaces around dashes and repeated dashes collapse into a single dash.
        Assert.Equal("B-3", MarketplaceRackFormat.NormalizeCode("b -- 3"));
        Assert.Equal(string.Empty, MarketplaceRackFormat.NormalizeCode("  "));
        // A three-part code is spelled out as rack, column and level; the five-part code below
        // stays a plain dashed code, and null gives an empty string.
        Assert.Equal("Rak A, kolom 01, tingkat 2", MarketplaceRackFormat.FullDisplay("a-01-2"));
        Assert.Equal("A-1-2-3-4", MarketplaceRackFormat.FullDisplay("a 1 2 3 4"));
        Assert.Equal(string.Empty, MarketplaceRackFormat.FullDisplay(null));

        var product = new WarehouseMarketplaceProduct { MarketplaceLocation = " ", WarehouseLocation = "c.02" };
        // A blank marketplace location falls back to the warehouse location, normalised from
        // "c.02" to "C-02".
        Assert.Equal("C-02", product.MarketplaceLocationLabel);
        // With neither location set, the label reads "Belum ada rak".
        Assert.Equal("Belum ada rak", new WarehouseMarketplaceProduct().MarketplaceLocationLabel);
    }
}
