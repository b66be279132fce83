using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>Purchasing (request, approve, revise), stock opname and receipt issues, as the logistics views call them.</summary>
public class LogisticsTests
{
    private static readonly PurchaseOrderPlanLineRequest[] Lines =
    {
        new() { ItemType = "product", ItemId = 14, Qty = 12m },
        new() { ItemType = "material", ItemId = 3, Qty = 2.5m },
    };

    [Fact]
    public async Task Restock_lines_are_requested_or_bought_with_their_meta()
    {
        using var server = new FakeServer()
            .Reply(201, """{"purchase_order":{"id":61,"display_number":"FP-0061","status":"pending_approval","deadline_at":"2026-12-24","items":[{"id":501,"item_type":"product","item_id":14,"qty_ordered":12}]}}""")
            .Reply(201, """{"purchase_order":{"id":62,"po_number":"PO-0062","status":"draft"}}""");
        var api = new NativeApiClient(server.Url);
        var meta = new PurchaseOrderMetaRequest
        {
            SupplierName = "CV Benang Jaya",
            ShippingMethod = "jne",
            DeadlineDate = new DateTime(2026, 12, 24),
            Notes = "Stok akhir tahun",
        };

        var requested = await api.CreatePurchaseRequestAsync(Lines, meta);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/purchase-orders/request", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            var items = root.GetProperty("items");
            Assert.Equal(2, items.GetArrayLength());
            Assert.Equal("product", items[0].GetProperty("item_type").GetString());
            Assert.Equal(14, items[0].GetProperty("item_id").GetInt32());
            Assert.Equal(12m, items[0].GetProperty("qty").GetDecimal());
            Assert.Equal(2.5m, items[1].GetProperty("qty").GetDecimal());
            Assert.Equal("CV Benang Jaya", root.GetProperty("supplier_name").GetString());
            Assert.Equal("2026-12-24", root.GetProperty("deadline_at").GetString());
            Assert.Equal("jne", root.GetProperty("shipping_method").GetString());
            Assert.Equal("Stok akhir tahun", root.GetProperty("notes").GetString());
        }
        Assert.Equal(61, requested.Id);
        Assert.Equal("FP-0061", requested.ListTitle);
        Assert.Equal("Menunggu", requested.StatusShort);
        Assert.Equal(new DateTime(2026, 12, 24), requested.DeadlineDate);
        Assert.Equal(12m, requested.Items[0].QtyOrdered);

        // The owner buys directly: same lines, the plan route, no meta.
        var planned = await api.CreateOwnerBuyPlanAsync(Lines);

        Assert.Equal("/api/native/v1/logistics/admin/purchase-orders/plan", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal(2, body.RootElement.GetProperty("items").GetArrayLength());
            Assert.Equal(JsonValueKind.Null, body.RootElement.GetProperty("deadline_at").ValueKind);
        }
        Assert.Equal("PO-0062", planned.ListTitle);
    }

    [Fact]
    public void The_meta_deadline_date_is_kept_as_yyyy_MM_dd()
    {
        var meta = new PurchaseOrderMetaRequest { DeadlineAt = "2027-01-05" };
        Assert.Equal(new DateTime(2027, 1, 5), meta.DeadlineDate);

        meta.DeadlineAt = "05/01/2027";
        Assert.Null(meta.DeadlineDate);

        meta.DeadlineDate = new DateTime(2027, 2, 1, 15, 30, 0);
        Assert.Equal("2027-02-01", meta.DeadlineAt);

        meta.DeadlineDate = null;
        Assert.Null(meta.DeadlineAt);
    }

    [Fact]
    public async Task Approving_sends_the_approved_qty_per_line_or_nothing_for_all()
    {
        using var server = new FakeServer().Reply(200, "{}").Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        await api.ApprovePurchaseOrderAsync(61, new[]
        {
            new PurchaseOrderApproveLineRequest { Id = 501, QtyApproved = 10m },
            new PurchaseOrderApproveLineRequest { Id = 502, QtyApproved = 0m },
        });

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/purchase-orders/61/approve", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var items = body.RootElement.GetProperty("items");
            Assert.Equal(501, items[0].GetProperty("id").GetInt32());
            Assert.Equal(10m, items[0].GetProperty("qty_approved").GetDecimal());
            Assert.Equal(0m, items[1].GetProperty("qty_approved").GetDecimal());
        }

        // The module view approves the whole request as asked: no lines, no body.
        await api.ApprovePurchaseOrderAsync(61, null);

        Assert.Equal("/api/native/v1/logistics/admin/purchase-orders/61/approve", server.Last.Path);
        Assert.Equal("", server.Last.Body);
    }

    [Fact]
    public async Task A_refused_approval_raises_the_servers_message()
    {
        using var server = new FakeServer()
            .Reply(403, """{"message":"Hanya Owner yang bisa menyetujui pembelian."}""")
            .Reply(422, """{"errors":{"items.0.qty_approved":["Qty disetujui melebihi qty diajukan."]}}""");
        var api = new NativeApiClient(server.Url);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.ApprovePurchaseOrderAsync(61));
        var invalid = await Assert.ThrowsAsync<HttpRequestException>(() => api.ApprovePurchaseOrderAsync(61,
            new[] { new PurchaseOrderApproveLineRequest { Id = 501, QtyApproved = 99m } }));

        Assert.Equal("Hanya Owner yang bisa menyetujui pembelian.", refused.Message);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("Qty disetujui melebihi qty diajukan.", invalid.Message);
    }

    [Fact]
    public async Task Revising_sends_the_reason_lines_and_additions_and_reads_the_bill_notice()
    {
        using var server = new FakeServer()
            .Reply(200, """{"purchase_order":{"id":61},"bill_notice":"Tagihan supplier disesuaikan ke Rp 1.200.000."}""")
            .Reply(200, """{"purchase_order":{"id":61},"bill_notice":null}""");
        var api = new NativeApiClient(server.Url);

        var notice = await api.RevisePurchaseOrderAsync(61, "Supplier kirim sebagian",
            new[] { new PurchaseOrderReviseLineRequest { Id = 501, Qty = 8m } },
            new[] { new PurchaseOrderAddLineRequest { ItemType = "product", ItemId = 15, Qty = 4m, Label = "Kaos Putih XL" } });

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/purchase-orders/61/revise", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal("Supplier kirim sebagian", root.GetProperty("reason").GetString());
            Assert.Equal(501, root.GetProperty("items")[0].GetProperty("id").GetInt32());
            Assert.Equal(8m, root.GetProperty("items")[0].GetProperty("qty").GetDecimal());
            var added = root.GetProperty("additions")[0];
            Assert.Equal("product", added.GetProperty("item_type").GetString());
            Assert.Equal(15, added.GetProperty("item_id").GetInt32());
            Assert.False(added.TryGetProperty("label", out _));
            Assert.False(added.TryGetProperty("Label", out _));
        }
        Assert.Equal("Tagihan supplier disesuaikan ke Rp 1.200.000.", notice);

        var none = await api.RevisePurchaseOrderAsync(61, "Koreksi", new[] { new PurchaseOrderReviseLineRequest { Id = 501, Qty = 6m } });

        Assert.Equal(0, JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("additions").GetArrayLength());
        Assert.Null(none);
    }

    [Fact]
    public async Task An_opname_session_is_opened_counted_and_closed()
    {
        using var server = new FakeServer()
            .Reply(201, """{"session":{"id":12,"code":"OPN-0012","status":"open","opened_at":"2026-12-10T01:00:00Z","items":[{"id":81,"item_type":"product","item_id":14,"label":"Kaos Hitam XL","system_qty":10,"counted_qty":8},{"id":82,"item_type":"product","item_id":15,"label":"Kaos Putih XL","system_qty":4,"counted_qty":null}]}}""")
            .Reply(200, "{}")
            .Reply(200, "{}")
            .Reply(200, """{"session":{"id":12,"code":"OPN-0012","status":"closed","items":[]}}""");
        var api = new NativeApiClient(server.Url);

        var session = await api.OpenOpnameSessionAsync("Opname akhir bulan");

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/opname", server.Last.Path);
        Assert.Equal("Opname akhir bulan", JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("notes").GetString());
        Assert.Equal(12, session.Id);
        Assert.True(session.IsOpen);
        Assert.Equal("OPN-0012, terbuka", session.DisplayTitle);
        Assert.Equal(-2m, session.Items[0].Difference);
        Assert.Null(session.Items[1].Difference);

        await api.UpdateOpnameItemAsync(82, 4.5m);

        Assert.Equal("PATCH", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/opname/items/82", server.Last.Path);
        Assert.Equal(4.5m, JsonDocument.Parse(server.Last.Body).RootElement.GetProperty("counted_qty").GetDecimal());

        await api.CloseOpnameSessionAsync(12);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/logistics/admin/opname/12/close", server.Last.Path);

        var closed = await api.GetOpnameSessionAsync(12);

        Assert.Equal("/api/native/v1/logistics/admin/opname/12", server.Last.Path);
        Assert.False(closed.IsOpen);
        Assert.Equal("OPN-0012, selesai", closed.DisplayTitle);
    }

    [Fact]
    public async Task Opening_an_opname_without_a_session_in_the_answer_or_when_refused_is_an_error()
    {
        using var server = new FakeServer()
            .Reply(200, "{}")
            .Reply(422, """{"message":"Masih ada sesi opname terbuka."}""");
        var api = new NativeApiClient(server.Url);

        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => api.OpenOpnameSessionAsync());
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.OpenOpnameSessionAsync());

        Assert.Equal("Buka opname gagal.", empty.Message);
        Assert.Equal("Masih ada sesi opname terbuka.", refused.Message);
    }

    [Fact]
    public async Task A_receipt_issue_goes_to_the_invoice_line_or_the_customer_po_line()
    {
        using var server = new FakeServer().Reply(200, "{}").Reply(200, "{}");
        var api = new NativeApiClient(server.Url);
        var progress = new List<string>();

        await LogisticsService.IssueReceiptIssueAsync(api, "shortage", 501, 2m, isPurchaseOrderLine: false,
            notes: "Kurang 2", onProgress: (m, _) => progress.Add(m));

        Assert.Equal("/api/native/v1/logistics/admin/goods-receipts", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal(501, body.RootElement.GetProperty("purchase_order_item_id").GetInt32());
            Assert.Equal(2m, body.RootElement.GetProperty("quantity").GetDecimal());
            Assert.Equal("shortage", body.RootElement.GetProperty("issue_kind").GetString());
            Assert.Equal("Kurang 2", body.RootElement.GetProperty("notes").GetString());
        }

        await LogisticsService.IssueReceiptIssueAsync(api, "damage", 77, 1m, isPurchaseOrderLine: true,
            onProgress: (m, _) => progress.Add(m));

        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal(77, body.RootElement.GetProperty("sales_purchase_order_item_id").GetInt32());
            Assert.False(body.RootElement.TryGetProperty("purchase_order_item_id", out _));
            Assert.Equal("damage", body.RootElement.GetProperty("issue_kind").GetString());
        }
        Assert.Equal(new[] { "Menyimpan laporan kurang…", "Menyimpan laporan rusak…" }, progress);
    }

    [Fact]
    public async Task A_receipt_issue_with_an_unknown_kind_or_no_qty_is_refused_before_any_request()
    {
        using var server = new FakeServer();
        var api = new NativeApiClient(server.Url);

        var kind = await Assert.ThrowsAsync<ArgumentException>(
            () => LogisticsService.IssueReceiptIssueAsync(api, "lost", 501, 1m, false));
        var qty = await Assert.ThrowsAsync<ArgumentException>(
            () => LogisticsService.IssueReceiptIssueAsync(api, "damage", 501, 0m, false));

        Assert.Equal("kind", kind.ParamName);
        Assert.Equal("qty", qty.ParamName);
        Assert.Empty(server.Requests);
    }
}
