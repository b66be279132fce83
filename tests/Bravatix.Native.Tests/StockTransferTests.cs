/*
 * Checks NativeApiClient's stock transfer and sales stock request calls against FakeServer. The
 * product browser builds a query from branch, paging, the stock filter, the type, and either a
 * category or a service group. It clamps page and page size and trims and escapes the search text.
 * Code search returns size lines with decimal stock. Creating a transfer posts one line per size,
 * with null for a product without sizes, and reads back the created transfer. A refusal raises the
 * validation message, and an answer without a transfer raises InvalidOperationException.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Stock transfers between branches and sales stock requests, through the client as their views call it.</summary>
public class StockTransferTests
{
    [Fact]
    public async Task Browsing_products_for_a_transfer_sends_the_pickers_filters_and_reads_the_sizes()
    {
        using var server = new FakeServer()
            .Reply(200, """{"items":[{"product_id":55,"name":"Kaos Hitam","sku":"KH","unit":"pcs","available":12,"variants":[{"product_variant_id":901,"size":"M","sku":"KH-M","available":5},{"product_variant_id":902,"size":"XL","sku":"KH-XL","available":7}]}],"page":2,"last_page":4,"total":31}""");
        var api = new NativeApiClient(server.Url);

        // The arguments are branch 3, the search text, page 2, 9 per page, in-stock only, the
        // type, category 14 and no service group. The text is trimmed, and its inner space is
        // escaped as %20.
        var res = await api.BrowseStockTransferProductsAsync(3, " kaos hitam ", 2, 9, true, "produk", 14, null);

        Assert.Equal("GET", server.Last.Method);
        // The query keeps a fixed order: branch, page, per_page, in_stock_only and type, then q
        // and category_id only when they are given.
        Assert.Equal("/api/native/v1/logistics/admin/stock-transfers/products?branch_id=3&page=2&per_page=9&in_stock_only=1&type=produk&q=kaos%20hitam&category_id=14",
            server.Last.Path);
        Assert.Equal((2, 4, 31), (res.Page, res.LastPage, res.Total));
        var card = Assert.Single(res.Items);
        // Stock is read as decimal, so available 12 becomes 12m.
        Assert.Equal(12m, card.Available);
        Assert.Equal(new[] { "M", "XL" }, card.Variants.Select(v => v.Size));
        Assert.Equal(902, card.Variants[1].ProductVariantId);
    }

    [Fact]
    public async Task Browsing_keeps_paging_in_range_and_only_knows_produk_and_jasa()
    {
        using var server = new FakeServer().Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // Page 0 rises to 1 and 500 per page drops to 60, JASA is lowercased, and category 0 does
        // not appear. The service group is trimmed and sent as jasa_group.
        var res = await api.BrowseStockTransferProductsAsync(3, null, 0, 500, false, "JASA", 0, " Sablon ");

        Assert.Equal("/api/native/v1/logistics/admin/stock-transfers/products?branch_id=3&page=1&per_page=60&in_stock_only=0&type=jasa&jasa_group=Sablon",
            server.Last.Path);
        // An empty answer gives no items and a LastPage of 1, not 0.
        Assert.Empty(res.Items);
        Assert.Equal(1, res.LastPage);
    }

    [Fact]
    public async Task Searching_products_by_code_reads_the_size_lines_with_stock()
    {
        using var server = new FakeServer()
            .Reply(200, """{"items":[{"product_id":55,"product_variant_id":902,"name":"Kaos Hitam XL","sku":"KH-XL","unit":"pcs","available":7.5}]}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // The space between the code parts is escaped in q.
        var items = await api.SearchStockTransferProductsAsync(3, "KH XL");

        Assert.Equal("/api/native/v1/logistics/admin/stock-transfers/search?branch_id=3&q=KH%20XL", server.Last.Path);
        var item = Assert.Single(items);
        Assert.Equal(902, item.ProductVariantId);
        // Fractional stock such as 7.5 keeps its decimal part.
        Assert.Equal(7.5m, item.Available);

        // The second reply has no items key, and the search returns an empty list rather than
        // null.
        Assert.Empty(await api.SearchStockTransferProductsAsync(3, "zzz"));
    }

    [Fact]
    public async Task Creating_a_transfer_posts_each_size_line_and_reads_the_transfer()
    {
        // A 201 counts as success just as a 200 does.
        using var server = new FakeServer()
            .Reply(201, """{"transfer":{"id":77,"number":"TRF-0077","status":"completed","from_branch":"Pusat","to_branch":"Cabang Bekasi","items":[{"product_id":55,"product_variant_id":901,"qty":2},{"product_id":55,"product_variant_id":902,"qty":3},{"product_id":60,"product_variant_id":null,"qty":1.5}]}}""");
        var api = new NativeApiClient(server.Url);
        // The lines as StockTransferAdminView builds them from its draft: one per size, null for a product without sizes.
        var items = new List<object>
        {
            new { product_id = 55, product_variant_id = (int?)901, qty = 2m },
            new { product_id = 55, product_variant_id = (int?)902, qty = 3m },
            new { product_id = 60, product_variant_id = (int?)null, qty = 1.5m },
        };

        // The items are anonymous objects whose property names become the JSON keys unchanged, so
        // they must already be snake_case.
        var transfer = await api.CreateStockTransferAsync(1, 2, items, "Isi stok cabang");

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/stock-transfers", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal(1, root.GetProperty("from_branch_id").GetInt32());
            Assert.Equal(2, root.GetProperty("to_branch_id").GetInt32());
            Assert.Equal("Isi stok cabang", root.GetProperty("notes").GetString());
            var lines = root.GetProperty("items").EnumerateArray().ToList();
            Assert.Equal(3, lines.Count);
            Assert.Equal(902, lines[1].GetProperty("product_variant_id").GetInt32());
            Assert.Equal(3m, lines[1].GetProperty("qty").GetDecimal());
            // A null variant id is written as JSON null, not dropped from the line.
            Assert.Equal(JsonValueKind.Null, lines[2].GetProperty("product_variant_id").ValueKind);
            Assert.Equal(1.5m, lines[2].GetProperty("qty").GetDecimal());
        }
        Assert.Equal("TRF-0077", transfer.Number);
        Assert.Equal("Cabang Bekasi", transfer.ToBranch);
        Assert.Equal(new int?[] { 901, 902, null }, transfer.Items.Select(i => i.ProductVariantId));
    }

    [Fact]
    public async Task A_transfer_that_is_refused_or_not_returned_is_an_error()
    {
        // The validation key points at the first item's qty, and only its message is raised.
        using var server = new FakeServer()
            .Reply(422, """{"errors":{"items.0.qty":["Stok gudang asal tidak cukup."]}}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);
        var items = new List<object> { new { product_id = 55, product_variant_id = (int?)901, qty = 99m } };

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.CreateStockTransferAsync(1, 2, items));
        Assert.Equal("Stok gudang asal tidak cukup.", refused.Message);

        // The same call against a 200 {} answer fails because no transfer came back.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateStockTransferAsync(1, 2, items));
        Assert.Equal("Transfer gagal.", empty.Message);
    }

    [Fact]
    public async Task Creating_a_sales_stock_request_posts_the_item_and_reads_the_answer()
    {
        using var server = new FakeServer().Reply(201, """{"id":315,"message":"Request dikirim ke gudang."}""");
        var api = new NativeApiClient(server.Url);

        // SalesStockRequestView sends a size as "product_variant" with the variant's id.
        var result = await api.CreateStockRequestAsync("loan", "product_variant", 902, 2, "Ganti dari M ke XL");

        // Stock requests go to the POS path, not the logistics admin path that transfers use.
        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/stock-requests", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal("loan", root.GetProperty("type").GetString());
            Assert.Equal("product_variant", root.GetProperty("item_type").GetString());
            Assert.Equal(902, root.GetProperty("item_id").GetInt32());
            // The integer quantity 2 is read back from the body as a decimal.
            Assert.Equal(2m, root.GetProperty("qty").GetDecimal());
            Assert.Equal("Ganti dari M ke XL", root.GetProperty("notes").GetString());
        }
        Assert.Equal(315, result.Id);
        Assert.Equal("Request dikirim ke gudang.", result.Message);
    }

    [Fact]
    public async Task A_refused_sales_stock_request_raises_the_servers_message()
    {
        using var server = new FakeServer().Reply(422, """{"message":"Stok gudang tidak mencukupi."}""");
        var api = new NativeApiClient(server.Url);

        // A 422 with a message field raises that message, and UnprocessableEntity stays as the
        // status.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(
            () => api.CreateStockRequestAsync("loan", "product", 55, 50, null!));

        Assert.Equal("Stok gudang tidak mencukupi.", ex.Message);
        Assert.Equal(System.Net.HttpStatusCode.UnprocessableEntity, ex.StatusCode);
    }
}
