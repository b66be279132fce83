/*
 * Drives the POS draft calls of NativeApiClient against FakeServer, whose queued replies answer
 * successive requests in turn. The calls covered are listing, opening, saving, deleting with an
 * approval token, and reading and restoring the deletion history. Each test checks the method and
 * path the client used, and sometimes the JSON body, then how the answer was mapped or which
 * exception it raised. Several tests add a second reply to reach the other branch of the same
 * call, such as a PUT after a POST or a token after a refusal.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>POS drafts: the list, opening, saving, deleting and the deletion history, as the drafts views call the client.</summary>
public class PosDraftTests
{
    [Fact]
    public async Task Listing_drafts_reads_the_items()
    {
        // The second item leaves out most fields, showing what the mapped properties hold when the
        // server omits them.
        using var server = new FakeServer()
            .Reply(200, """{"items":[{"id":31,"title":"Pak Budi - kaos tim","kind_label":"Draft","cashier_id":7,"cashier":"Rina","total":450000,"updated_at":"2026-12-10T08:30:00+07:00"},{"id":30,"title":"Walk-in","total":0}]}""");
        var api = new NativeApiClient(server.Url);

        var drafts = await api.GetPosDraftsAsync();

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/drafts", server.Last.Path);
        Assert.Equal(new[] { 31, 30 }, drafts.Select(d => d.Id));
        Assert.Equal("Rina", drafts[0].Cashier);
        Assert.Equal(450000m, drafts[0].Total);
        // DateTimeOffset equality compares instants, so 08:30 at +07:00 equals 01:30 UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 1, 30, 0, TimeSpan.Zero), drafts[0].UpdatedAt);
        // A missing updated_at leaves UpdatedAt null rather than a default date.
        Assert.Null(drafts[1].UpdatedAt);
    }

    [Fact]
    public async Task Opening_a_draft_reads_its_cart_and_an_answer_without_draft_is_an_error()
    {
        // The first cart line carries every pricing field and the second is a service line with no
        // product id, covering both line shapes in one cart.
        using var server = new FakeServer()
            .Reply(200, """{"draft":{"id":31,"title":"Pak Budi - kaos tim","customer_id":9,"payment_method":"transfer","paid_amount":200000,"cart":[{"product_id":12,"product_variant_id":40,"name":"Kaos Polos Hitam (L)","quantity":10,"unit_price":42000,"original_unit_price":45000,"price_override_grant":"GR-1","discount_kind":"percent","discount_value":5,"is_open_price":false},{"name":"Sablon DTF","quantity":10,"unit_price":3000,"is_jasa":true}]}}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        var draft = await api.GetPosDraftAsync(31);

        Assert.Equal("/api/native/v1/pos/drafts/31", server.Last.Path);
        Assert.Equal(9, draft.CustomerId);
        Assert.Equal(200000m, draft.PaidAmount);
        Assert.Equal(2, draft.Cart.Count);
        var kaos = draft.Cart[0];
        Assert.Equal(40, kaos.ProductVariantId);
        Assert.Equal(45000m, kaos.OriginalUnitPrice);
        Assert.Equal("GR-1", kaos.PriceOverrideGrant);
        Assert.Equal("percent", kaos.DiscountKind);
        Assert.Equal(5m, kaos.DiscountValue);
        Assert.True(draft.Cart[1].IsJasa);
        // The service line keeps ProductId null because the answer had no product_id.
        Assert.Null(draft.Cart[1].ProductId);

        // The second reply "{}" has no draft object, and the client turns that into an
        // InvalidOperationException with "Draft kosong." instead of returning null.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetPosDraftAsync(32));
        Assert.Equal("Draft kosong.", ex.Message);
    }

    [Fact]
    public async Task Saving_a_draft_posts_a_new_one_and_puts_an_existing_one()
    {
        using var server = new FakeServer()
            .Reply(201, """{"draft":{"id":33,"title":"Walk-in","cart":[]}}""")
            .Reply(200, """{"draft":{"id":33,"title":"Bu Sari","cart":[]}}""");
        var api = new NativeApiClient(server.Url);

        // Without an id the draft is created with POST to the collection path. The returned id,
        // 33, is passed to the next save.
        var created = await api.SavePosDraftAsync(new { title = "Walk-in", cart = Array.Empty<object>() });
        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/drafts", server.Last.Path);
        Assert.Equal("Walk-in", JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("title").GetString());

        // Passing an id switches the save to PUT on that draft's own path.
        var updated = await api.SavePosDraftAsync(new { title = "Bu Sari" }, created.Id);
        Assert.Equal("PUT", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/drafts/33", server.Last.Path);
        Assert.Equal("Bu Sari", updated.Title);
    }

    [Fact]
    public async Task Deleting_a_draft_sends_the_approval_token_when_the_server_asks_for_one()
    {
        using var server = new FakeServer()
            .Reply(200, """{"ok":false,"needs_token":true,"message":"Draft milik kasir lain. Masukkan token Owner."}""")
            .Reply(200, """{"ok":true}""");
        var api = new NativeApiClient(server.Url);

        // A refusal that needs a token comes as 200 with ok false, so it is returned for the view
        // to ask for a token rather than thrown.
        var first = await api.DeletePosDraftAsync(31);

        Assert.Equal("DELETE", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/drafts/31", server.Last.Path);
        Assert.False(first.Ok);
        Assert.True(first.NeedsToken);
        Assert.Equal("Draft milik kasir lain. Masukkan token Owner.", first.Message);

        var second = await api.DeletePosDraftAsync(31, "AB 12+3");

        // The token goes in the query string URL-encoded: the space becomes %20 and the plus %2B,
        // so "AB 12+3" arrives intact instead of the plus reading as a space.
        Assert.Equal("/api/native/v1/pos/drafts/31?approval_token=AB%2012%2B3", server.Last.Path);
        Assert.True(second.Ok);
    }

    [Fact]
    public async Task Deletion_history_is_read_and_a_deleted_draft_restored()
    {
        using var server = new FakeServer()
            .Reply(200, """{"items":[{"id":77,"draft_id":31,"title":"Pak Budi - kaos tim","deleted_by_label":"Rina","used_token":true,"item_count":2,"total_label":"Rp 450.000","lines":["10x Kaos Polos Hitam (L)","10x Sablon DTF"],"restored":false}]}""")
            .Reply(200, """{"message":"Draft #31 dikembalikan."}""")
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        var history = await api.GetPosDraftDeletionsAsync();

        // The history call asks for limit=500 in its query.
        Assert.Equal("/api/native/v1/pos/draft-deletions?limit=500", server.Last.Path);
        var deleted = Assert.Single(history);
        Assert.Equal(31, deleted.DraftId);
        Assert.True(deleted.UsedToken);
        Assert.Equal(2, deleted.Lines.Count);
        Assert.False(deleted.Restored);

        // Restoring posts to the deletion entry's id (77), not to the draft id (31).
        var message = await api.RestorePosDraftDeletionAsync(deleted.Id);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/draft-deletions/77/restore", server.Last.Path);
        Assert.Equal("Draft #31 dikembalikan.", message);
        // The third reply "{}" has no message, so the client returns its own default text.
        Assert.Equal("Draft dikembalikan.", await api.RestorePosDraftDeletionAsync(77));
    }

    [Fact]
    public async Task Refused_delete_and_restore_raise_the_servers_message()
    {
        using var server = new FakeServer()
            .Reply(403, "")
            .Reply(422, """{"message":"Draft ini sudah dikembalikan."}""");
        var api = new NativeApiClient(server.Url);

        var deleteEx = await Assert.ThrowsAsync<HttpRequestException>(() => api.DeletePosDraftAsync(31, "salah"));
        var restoreEx = await Assert.ThrowsAsync<HttpRequestException>(() => api.RestorePosDraftDeletionAsync(77));

        Assert.Equal("Tidak punya akses.", deleteEx.Message);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, deleteEx.StatusCode);
        Assert.Equal("Draft ini sudah dikembalikan.", restoreEx.Message);
    }
}
