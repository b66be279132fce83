/*
 * Covers the POS sale path. Checkout and reorder run through NativeApiClient against FakeServer.
 * PosOfflineSaleQueue keeps sales on disk and later sends them through a checkout delegate, and
 * PosCatalogCache answers catalog queries from disk when offline. The cart line discount and
 * WhatsApp number rules are also tested. Tests that touch disk wrap the app's own %APPDATA% folder
 * in AppDataFolderGuard, so they start from an empty folder and leave the user's data as it was.
 * The queue and cache are used through their type names, so their state lives in that folder and
 * is shared by every test using it.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>POS sale: checkout through the client, the offline sale queue, the catalog cache and the cart rules.</summary>
public class PosTests
{
    [Fact]
    public async Task Checkout_posts_the_sale_and_reads_the_receipt()
    {
        using var server = new FakeServer()
            .Reply(200, """{"message":"Transaksi berhasil.","sale":{"id":501,"invoice_number":"INV/2026/12/0501","completed_at":"2026-12-10T10:15:00+07:00","cashier":"Rina","items":[{"name":"Kaos Polos Hitam L","quantity":2,"unit_price":45000,"discount":5000,"subtotal":85000}],"total":85000,"paid_amount":100000,"change_amount":15000,"payment_status":"paid"}}""");
        var api = new NativeApiClient(server.Url);
        var request = new PosCheckoutRequest
        {
            ClientCheckoutId = "PC-1",
            CustomerId = 9,
            PaymentMethod = "cash",
            PaidAmount = 100000,
            Items = { new PosCheckoutItem { ProductId = 12, Name = "Kaos Polos Hitam L", Quantity = 2, UnitPrice = 45000, Discount = 5000 } },
        };

        // Request properties go out as snake_case JSON. fulfillment_mode is never set on this
        // request, so the "pickup" in the body is a default.
        var sale = await api.CheckoutPosAsync(request);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/checkout", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal("PC-1", root.GetProperty("client_checkout_id").GetString());
            Assert.Equal(9, root.GetProperty("customer_id").GetInt32());
            Assert.Equal("cash", root.GetProperty("payment_method").GetString());
            Assert.Equal("pickup", root.GetProperty("fulfillment_mode").GetString());
            Assert.Equal(100000m, root.GetProperty("paid_amount").GetDecimal());
            var item = root.GetProperty("items")[0];
            Assert.Equal(12, item.GetProperty("product_id").GetInt32());
            Assert.Equal(2m, item.GetProperty("quantity").GetDecimal());
            Assert.Equal(5000m, item.GetProperty("discount").GetDecimal());
        }
        Assert.Equal(501, sale.Id);
        Assert.Equal("INV/2026/12/0501", sale.InvoiceNumber);
        // completed_at of 10:15 at +07:00 equals 03:15 UTC as an instant.
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 3, 15, 0, TimeSpan.Zero), sale.CompletedAt);
        Assert.Equal(85000m, Assert.Single(sale.Items).Subtotal);
        Assert.Equal(15000m, sale.ChangeAmount);
    }

    [Fact]
    public async Task Ordering_again_reads_the_earlier_orders_items_with_their_mockups()
    {
        using var server = new FakeServer()
            .Reply(200, """{"parent_sale_id":501,"parent_invoice":"INV/2026/12/0501","customer_id":9,"items":[{"product_id":12,"product_variant_id":30,"name":"Kaos Polos Hitam (L)","quantity":2,"qty_wait":2,"unit_price":45000,"image_url":"/storage/mockup/501-1.png","name_roster":"Andi"}]}""");
        var api = new NativeApiClient(server.Url);

        // The approval token goes in the query string URL-encoded, so "TOK 1" becomes TOK%201.
        var cart = await api.GetPosReorderCartAsync(501, "TOK 1");

        Assert.Equal("/api/native/v1/pos/reorder/501?approval_token=TOK%201", server.Last.Path);
        var item = Assert.Single(cart.Items);
        // qty_wait is read as its own decimal next to quantity; both are 2 here.
        Assert.Equal((12, 30, "Kaos Polos Hitam (L)", 2m, 2m, 45000m), (item.ProductId, item.ProductVariantId, item.Name, item.Quantity, item.QtyWait, item.UnitPrice));
        Assert.Equal(("/storage/mockup/501-1.png", "Andi"), (item.ImageUrl, item.NameRoster));
    }

    [Fact]
    public async Task A_refused_or_empty_checkout_answer_is_an_error()
    {
        using var server = new FakeServer()
            .Reply(422, """{"errors":{"items.0.quantity":["Stok Kaos Polos Hitam L tidak cukup."]}}""")
            .Reply(200, "null");
        var api = new NativeApiClient(server.Url);
        var request = new PosCheckoutRequest { Items = { new PosCheckoutItem { ProductId = 12, Name = "Kaos", Quantity = 99 } } };

        // The first reply is a 422 whose errors key is a field path, items.0.quantity, and that
        // field's message becomes the exception text.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.CheckoutPosAsync(request));
        // The second reply is the JSON literal null, a 200 with nothing to read, which the client
        // rejects with InvalidOperationException instead of returning null.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CheckoutPosAsync(request));

        Assert.Equal("Stok Kaos Polos Hitam L tidak cukup.", refused.Message);
        Assert.Equal("Respons checkout kosong.", empty.Message);
    }

    [Fact]
    public async Task A_sale_queued_offline_is_sent_through_checkout_when_flushed()
    {
        // The pos-offline-sales folder starts empty, so the single pending entry asserted below
        // can only be this test's.
        using var folder = new AppDataFolderGuard("pos-offline-sales");
        var request = new PosCheckoutRequest
        {
            PaymentMethod = "cash",
            PaidAmount = 100000,
            Notes = "Bayar pas",
            Items = { new PosCheckoutItem { ProductId = 12, Name = "Kaos Polos Hitam L", Quantity = 2, UnitPrice = 45000 } },
        };

        // Enqueue runs under id-ID and the culture is restored right after. The ServedAt check
        // below shows the stamp still uses colons and a +07:00 offset.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("id-ID");
        // Enqueue stamps the passed request itself: afterwards request.ServedAt holds the serve
        // time, and the entry gets a local id starting with OFF-.
        var entry = PosOfflineSaleQueue.Enqueue(request, 90000, "Budi", "Rina", 7);
        CultureInfo.CurrentCulture = culture;
        PosOfflineSaleQueue.Enqueue(request, 90000, "Budi", "Rina", 7); // same sale saved twice stays one entry

        Assert.StartsWith("OFF-", entry.LocalId);
        Assert.Matches(@"T\d\d:\d\d:\d\d\+07:00$", request.ServedAt);
        // Two Enqueue calls with one request leave one entry. Its Total and CustomerName come from
        // the arguments and its items from the request.
        var pending = Assert.Single(PosOfflineSaleQueue.ListPending());
        Assert.Equal(entry.LocalId, pending.LocalId);
        Assert.Equal(90000m, pending.Total);
        Assert.Equal("Budi", pending.CustomerName);
        Assert.Equal(2m, pending.Request.Items[0].Quantity);

        using var server = new FakeServer().Reply(200, """{"sale":{"id":502,"invoice_number":"INV-502","total":90000}}""");
        var api = new NativeApiClient(server.Url);
        // FlushAsync hands each pending request to the delegate, here a real checkout against the
        // fake server, and returns the counts of successes and failures.
        var (ok, fail) = await PosOfflineSaleQueue.FlushAsync(async (req, ct) => await api.CheckoutPosAsync(req, ct));

        Assert.Equal((1, 0), (ok, fail));
        Assert.Equal("/api/native/v1/pos/checkout", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            // The entry's local id is sent as client_checkout_id, the fifth Enqueue argument as
            // cashier_user_id, and the stamped ServedAt as served_at.
            Assert.Equal(entry.LocalId, root.GetProperty("client_checkout_id").GetString());
            Assert.Equal(7, root.GetProperty("cashier_user_id").GetInt32());
            Assert.Equal(request.ServedAt, root.GetProperty("served_at").GetString());
            // The notes keep the original text followed by " | Offline PC: " and the local id.
            Assert.Equal($"Bayar pas | Offline PC: {entry.LocalId}", root.GetProperty("notes").GetString());
        }
        // A sent entry leaves the queue, and the summary counts it.
        Assert.Equal(0, PosOfflineSaleQueue.PendingCount);
        Assert.Equal("1 transaksi terkirim.", PosOfflineSaleQueue.LastFlushSummary);
    }

    [Fact]
    public async Task Queued_sales_the_server_refuses_stay_queued_with_the_reason()
    {
        using var folder = new AppDataFolderGuard("pos-offline-sales");
        // A per-run suffix gives three fresh ids. When ClientCheckoutId is already set, it becomes
        // the entry's LocalId, as the ListPending check below shows.
        var run = Guid.NewGuid().ToString("N")[..6];
        foreach (var id in new[] { $"T1-{run}", $"T2-{run}", $"T3-{run}" })
        {
            PosOfflineSaleQueue.Enqueue(new PosCheckoutRequest { ClientCheckoutId = id, Items = { new PosCheckoutItem { ProductId = 12, Name = "Kaos", Quantity = 1 } } }, 45000, null, "Rina");
        }
        // The three replies go to the entries in order: T1 succeeds, T2 gets a 422 with a message,
        // and T3 gets a 503 with an empty body.
        using var server = new FakeServer()
            .Reply(200, """{"sale":{"id":503}}""")
            .Reply(422, """{"message":"Stok Kaos tidak cukup."}""")
            .Reply(503, "");
        var api = new NativeApiClient(server.Url);

        var (ok, fail) = await PosOfflineSaleQueue.FlushAsync(async (req, ct) => await api.CheckoutPosAsync(req, ct));

        Assert.Equal((1, 2), (ok, fail));
        // Failed entries stay pending in their original order; only the sent one is removed.
        Assert.Equal(new[] { $"T2-{run}", $"T3-{run}" }, PosOfflineSaleQueue.ListPending().Select(p => p.LocalId));
        // The summary names each failure by local id: the server message when the answer had one,
        // and "jaringan" for the 503 with no body.
        Assert.Equal($"1 terkirim, 2 gagal. T2-{run}: Stok Kaos tidak cukup., T3-{run}: jaringan", PosOfflineSaleQueue.LastFlushSummary);
    }

    [Fact]
    public void The_catalog_cache_reads_back_the_servers_answer_and_filters_the_base_offline()
    {
        using var folder = new AppDataFolderGuard("pos-catalog-cache");
        // With the cache folder empty, both lookups return null rather than an empty result.
        Assert.Null(PosCatalogCache.TryResolve("produk", null, null, null, false));
        Assert.Null(PosCatalogCache.TryLoadFilters());
        var catalog = new PosCatalogResponse
        {
            Type = "produk",
            Total = 3,
            Items =
            {
                new PosCatalogItem { Id = 1, Name = "Kaos Polos Hitam", Sku = "KPH-L", Category = "Kaos", Price = 45000, Stock = 10, IsFavorite = true },
                new PosCatalogItem { Id = 2, Name = "Kemeja Flanel", Sku = "KF-01", Category = "Kemeja", Price = 120000 },
                new PosCatalogItem { Id = 3, Name = "Topi Baseball", Sku = "TB-01", Category = "Aksesoris", Price = 35000 },
            },
        };

        // A save with every filter argument null or false, and with items, becomes the base list.
        // The "flanel" save is kept separately under its query.
        PosCatalogCache.SaveCatalog("produk", null, null, null, false, catalog);
        PosCatalogCache.SaveCatalog("produk", "flanel", null, null, false,
            new PosCatalogResponse { Total = 1, Items = { new PosCatalogItem { Id = 2, Name = "Kemeja Flanel", Price = 110000 } } });
        PosCatalogCache.SaveFilters(new PosFiltersResponse
        {
            ProdukCategories = { new PosCategoryFilter { Id = 4, Name = "Kemeja" } },
            DiscountPresets = { new PosDiscountPreset { Id = 1, Name = "Member", Type = "percent", Value = 10 } },
        });

        var all = PosCatalogCache.TryResolve("produk", null, null, null, false)!;
        Assert.Equal(new[] { 1, 2, 3 }, all.Items.Select(i => i.Id));
        // Cached items come back with their own fields, including price and the favorite flag.
        Assert.Equal(45000m, all.Items[0].Price);
        Assert.True(all.Items[0].IsFavorite);
        Assert.True(PosCatalogCache.HasBaseCatalog("produk"));
        // LastSyncedAt has a value once a base catalog is saved; the next test shows it stays null
        // without one.
        Assert.NotNull(PosCatalogCache.LastSyncedAt);
        // a query saved as such comes back as the server answered it (key ignores case and spaces)
        Assert.Equal(110000m, Assert.Single(PosCatalogCache.TryResolve("produk", " Flanel ", null, null, false)!.Items).Price);
        // queries never saved are filtered from the base list
        Assert.Equal(1, Assert.Single(PosCatalogCache.TryResolve("produk", "kph", null, null, false)!.Items).Id);
        // Category id 4 is passed together with the name "Kemeja", and the offline filter leaves
        // only item 2, whose Category is Kemeja.
        Assert.Equal(2, Assert.Single(PosCatalogCache.TryResolve("produk", null, 4, null, false, "Kemeja")!.Items).Id);
        var favorites = PosCatalogCache.TryResolve("produk", null, null, null, true)!;
        Assert.Equal(1, Assert.Single(favorites.Items).Id);
        // Total is recounted from the filtered items, giving 1 rather than the base's saved 3.
        Assert.Equal(1, favorites.Total);
        var filters = PosCatalogCache.TryLoadFilters()!;
        Assert.Equal("Kemeja", Assert.Single(filters.ProdukCategories).Name);
        // The preset saved with Type "percent" reads back with IsPercent true.
        Assert.True(Assert.Single(filters.DiscountPresets).IsPercent);
    }

    [Fact]
    public void Only_a_non_empty_unfiltered_catalog_becomes_the_offline_base()
    {
        using var folder = new AppDataFolderGuard("pos-catalog-cache");

        // An unfiltered answer with no items is not kept as a base, so the asserts below find no
        // base, no sync time and no unfiltered result.
        PosCatalogCache.SaveCatalog("jasa", null, null, null, false, new PosCatalogResponse { Type = "jasa" });
        PosCatalogCache.SaveCatalog("jasa", "sablon", null, null, false,
            new PosCatalogResponse { Type = "jasa", Total = 1, Items = { new PosCatalogItem { Id = 8, Type = "jasa", Name = "Sablon DTF" } } });

        Assert.False(PosCatalogCache.HasBaseCatalog("jasa"));
        Assert.Null(PosCatalogCache.LastSyncedAt);
        Assert.Null(PosCatalogCache.TryResolve("jasa", null, null, null, false));
        // A query that was never saved has no base to filter, so it returns null. Only the saved
        // "sablon" answer comes back.
        Assert.Null(PosCatalogCache.TryResolve("jasa", "bordir", null, null, false));
        Assert.Equal(8, Assert.Single(PosCatalogCache.TryResolve("jasa", "sablon", null, null, false)!.Items).Id);
    }

    [Fact]
    public void Line_discount_is_rounded_capped_and_cleared()
    {
        // The line's gross is 3 × 33333 = 99999, and every cap and rounding below is measured
        // against it.
        var line = new PosCartLine { Name = "Kaos", UnitPrice = 33333, OriginalUnitPrice = 33333, Quantity = 3 };

        // "Percent " with a trailing space and a capital still acts as percent, as the 15% result
        // and its label show.
        line.SetLineDiscount("Percent ", 15);
        Assert.Equal(15000m, line.LineDiscountAmount); // 14 999,85 rounded to whole rupiah
        // 99999 − 15000 = 84999.
        Assert.Equal(84999m, line.Subtotal);
        Assert.Equal("Diskon 15%", line.LineDiscountLabel);

        // A percent above 100 is stored as 100, which discounts the whole line to 0.
        line.SetLineDiscount("percent", 150);
        Assert.Equal(100m, line.DiscountValue);
        Assert.Equal(0m, line.Subtotal);

        // A nominal discount larger than the gross is capped at 99999, and its label has no
        // percent.
        line.SetLineDiscount("nominal", 250000);
        Assert.Equal(99999m, line.LineDiscountAmount);
        Assert.Equal("Diskon", line.LineDiscountLabel);

        // After quantity drops to 1, the subtotal is recomputed: 33333 − 5000 = 28333.
        line.SetLineDiscount("nominal", 5000);
        line.Quantity = 1;
        Assert.Equal(28333m, line.Subtotal);

        // A zero value clears the discount: the kind goes null and the subtotal returns to the
        // undiscounted 33333.
        line.SetLineDiscount("percent", 0);
        Assert.Null(line.DiscountKind);
        Assert.False(line.HasLineDiscount);
        Assert.Equal(33333m, line.Subtotal);
    }

    [Fact]
    public void WhatsApp_numbers_are_normalized_to_the_62_form()
    {
        // Non-digits are dropped first, then a leading 0 becomes 62, so 0812-0000 1111 gives
        // 6281200001111.
        Assert.Equal("6281200001111", WhatsAppService.NormalizePhone("0812-0000 1111"));
        // A number already starting with 62 keeps that prefix once the plus and spaces are gone.
        Assert.Equal("6281234567890", WhatsAppService.NormalizePhone("+62 812 3456 7890"));
        // A number starting with 8 gets 62 put in front.
        Assert.Equal("6281234567890", WhatsAppService.NormalizePhone("812 3456 7890"));
        // After the brackets are dropped, 021 follows the leading-0 rule and gives 6221555.
        Assert.Equal("6221555", WhatsAppService.NormalizePhone("(021) 555"));
        // Other starting digits are left as they are. Input with no digits, or null, gives an
        // empty string.
        Assert.Equal("12345", WhatsAppService.NormalizePhone("12345"));
        Assert.Equal(string.Empty, WhatsAppService.NormalizePhone("tanpa nomor"));
        Assert.Equal(string.Empty, WhatsAppService.NormalizePhone(null));
    }

    /// <summary>Moves one of the app's %APPDATA%\BravatixNative folders aside for a test and puts it back afterwards.</summary>
    private sealed class AppDataFolderGuard : IDisposable
    {
        /// <summary>
        /// %APPDATA%\BravatixNative; whether it existed before the test decides if Dispose may
        /// remove it.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// The single folder under the root that this test uses.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// A GUID suffix makes the backup name unique, so it cannot clash with a leftover from an
        /// earlier run.
        /// </summary>
        private readonly string _backup;
        private readonly bool _rootExisted;
        private readonly bool _dirExisted;

        public AppDataFolderGuard(string folder)
        {
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravatixNative");
            _dir = Path.Combine(_root, folder);
            _backup = Path.Combine(_root, folder + ".test-backup-" + Guid.NewGuid().ToString("N"));
            _rootExisted = Directory.Exists(_root);
            _dirExisted = Directory.Exists(_dir);
            // An existing folder is moved aside rather than copied, so the test sees no folder and
            // its own writes start from nothing.
            if (_dirExisted)
                Directory.Move(_dir, _backup);
        }

        public void Dispose()
        {
            // Whatever the test wrote is deleted first, leaving the path free for the backup to
            // move back.
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
            // The user's folder is moved back. Otherwise the root is removed, but only if the test
            // created it and it is now empty.
            if (_dirExisted)
                Directory.Move(_backup, _dir);
            else if (!_rootExisted && Directory.Exists(_root) && !Directory.EnumerateFileSystemEntries(_root).Any())
                Directory.Delete(_root);
        }
    }
}
