/*
 * Tests NativeApiClient's sales dashboard and team performance calls against a FakeServer. Each
 * case checks the path and query string built from the optional arguments, and how the JSON answer
 * is read into typed results, including defaults for fields the answer leaves out. The last case
 * checks that refused requests raise HttpRequestException carrying the server's message.
 */
using System.Net.Http;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>The sales dashboard and the team performance, through the client as their views call it.</summary>
public class DashboardTests
{
    [Fact]
    public async Task Sales_dashboard_for_a_date_range_reads_totals_tops_and_channels()
    {
        using var server = new FakeServer()
            .Reply(200, """
                {"period":"custom","from":"2026-12-01","to":"2026-12-10","range_label":"1 - 10 Des 2026","show_amounts":false,
                 "summary":{"transactions":42,"produk_qty":120.5,"jasa_qty":30,"total_qty":150.5},
                 "top_produk":[{"rank":1,"product_id":9,"name":"Kaos Polos","qty":48,"total":2400000}],
                 "top_jasa":[],
                 "sale_channels":[{"key":"offline","label":"Offline","transactions":30,"item_qty":100,"omzet":5000000},{"key":"shopee","label":"Shopee","transactions":12,"item_qty":50.5,"omzet":1500000}],
                 "charts":{"hourly_labels":["09","10"],"hourly_values":[4,9],"peak_hour_label":"10:00","peak_hour_count":9}}
                """);
        var api = new NativeApiClient(server.Url);

        // Spaces around the from date are trimmed before it goes into the query.
        var data = await api.GetSalesDashboardAsync("custom", " 2026-12-01 ", "2026-12-10");

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/pos/sales-dashboard?period=custom&from=2026-12-01&to=2026-12-10", server.Last.Path);
        Assert.Equal("1 - 10 Des 2026", data.RangeLabel);
        Assert.False(data.ShowAmounts);
        Assert.Equal(42, data.Summary.Transactions);
        Assert.Equal(150.5m, data.Summary.TotalQty);
        Assert.Equal("Kaos Polos", data.TopProduk[0].Name);
        // QtyLabel is built from qty: 48 gives "48 item".
        Assert.Equal("48 item", data.TopProduk[0].QtyLabel);
        Assert.Empty(data.TopJasa);
        Assert.Equal(new[] { "offline", "shopee" }, data.SaleChannels.Select(c => c.Key));
        Assert.Equal(50.5m, data.SaleChannels[1].ItemQty);
        Assert.Equal("10:00", data.Charts.PeakHourLabel);
        // The answer has no top_limit, so TopLimit falls back to 10.
        Assert.Equal(10, data.TopLimit);
    }

    [Fact]
    public async Task Sales_dashboard_sends_a_seller_and_a_bounded_top_limit_only_when_set()
    {
        // No replies are queued; only the recorded request paths are checked.
        using var server = new FakeServer();
        var api = new NativeApiClient(server.Url);

        // The fourth argument is the seller and the fifth the top limit, as the user_id and
        // top_limit in the paths show.
        await api.GetSalesDashboardAsync("month", null, null, null, 50);
        Assert.Equal("/api/native/v1/pos/sales-dashboard?period=month&top_limit=50", server.Last.Path);

        await api.GetSalesDashboardAsync("week", null, null, 7, 500);
        // A top limit of 500 is sent capped at 100, and seller 7 goes out as user_id.
        Assert.Equal("/api/native/v1/pos/sales-dashboard?period=week&user_id=7&top_limit=100", server.Last.Path);

        // An empty period and seller 0 add nothing, so no query part is left.
        await api.GetSalesDashboardAsync("", null, null, 0);
        Assert.Equal("/api/native/v1/pos/sales-dashboard", server.Last.Path);
    }

    [Fact]
    public async Task Team_performance_per_division_sends_the_dates_and_reads_each_team()
    {
        using var server = new FakeServer()
            .Reply(200, """
                {"label":"Desember 2026","from":"2026-12-01","to":"2026-12-31",
                 "totals":{"sales_omzet":12500000,"sales_orders":80,"production_jobs":64},
                 "by_division":[{"division":"production","production_jobs":64,"people":3}],
                 "production":[{"user_id":4,"name":"Dedi","module":"sablon","jobs_done":40,"qty_done":310.5}],
                 "employees":[{"id":4,"name":"Dedi","username":"dedi","division":"production"}],
                 "divisions":[{"key":"sales","label":"Sales"},{"key":"production","label":"Produksi"}]}
                """)
            .Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        // DateOnly values go out as yyyy-MM-dd and the division is trimmed.
        var data = await api.GetTeamPerformanceAsync(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 31), " production ");

        Assert.Equal("GET", server.Last.Method);
        Assert.Equal("/api/native/v1/admin/team-performance?from=2026-12-01&to=2026-12-31&division=production", server.Last.Path);
        Assert.Equal("Desember 2026", data.Label);
        Assert.Equal(12500000m, data.Totals.SalesOmzet);
        Assert.Equal(64, data.ByDivision[0].ProductionJobs);
        Assert.Equal(310.5m, data.Production[0].QtyDone);
        // Employees print as their name and divisions as their label.
        Assert.Equal("Dedi", data.Employees[0].ToString());
        Assert.Equal("Produksi", data.Divisions[1].ToString());
        // The answer has no sales array, and it reads as an empty list rather than null.
        Assert.Empty(data.Sales);

        // A blank division and no dates leave the bare path, and the "{}" answer gives empty
        // lists.
        var all = await api.GetTeamPerformanceAsync(division: " ");

        Assert.Equal("/api/native/v1/admin/team-performance", server.Last.Path);
        Assert.Empty(all.ByDivision);
    }

    [Fact]
    public async Task Refused_dashboards_raise_the_servers_message()
    {
        using var server = new FakeServer()
            .Reply(403, """{"message":"Hanya admin yang bisa melihat performa tim."}""")
            .Reply(422, """{"errors":{"to":["Tanggal akhir harus setelah tanggal awal."]}}""");
        var api = new NativeApiClient(server.Url);

        // The 403 message comes from "message", and the 422 message from the first entry under
        // "errors".
        var team = await Assert.ThrowsAsync<HttpRequestException>(
            () => api.GetTeamPerformanceAsync(new DateOnly(2026, 12, 1), null, "sales"));
        var sales = await Assert.ThrowsAsync<HttpRequestException>(
            () => api.GetSalesDashboardAsync("custom", "2026-12-10", "2026-12-01"));

        Assert.Equal("Hanya admin yang bisa melihat performa tim.", team.Message);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, team.StatusCode);
        Assert.Equal("Tanggal akhir harus setelah tanggal awal.", sales.Message);
    }
}
