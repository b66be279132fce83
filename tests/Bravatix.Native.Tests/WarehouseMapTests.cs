/*
 * Checks the warehouse map calls of NativeApiClient: reading the building layout, moving and
 * editing racks, and attaching products to rack slots. Every write call answers with a full map,
 * which the client parses the same way as a read, so the tests reuse one shared map document. The
 * query string is built from the layout flag and the purpose, and an unrecognised purpose falls
 * back to building. Write bodies are checked key by key, including the keys left out when an
 * optional slot is incomplete. A refused save surfaces the server's message and the HTTP status on
 * the exception.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

/// <summary>The warehouse maps: loading the building, moving racks and placing products in slots, through the client.</summary>
public class WarehouseMapTests
{
    /// <summary>
    /// This shared map answer serves the load test, the rack edit and the product attach, since
    /// each of those calls reads back a whole map.
    /// </summary>
    private const string MapJson = """
        {"map":{"id":1,"name":"Gudang Utama","width_m":24,"depth_m":14,"height_m":6},
         "can_edit":true,
         "racks":[{"id":7,"code":"A","name":"Rak A","x_m":2.5,"y_m":1,"width_m":2.4,"depth_m":0.6,"levels":4,"row_count":3,
                   "rack_model_id":3,"rack_model":{"id":3,"name":"Gantungan","face":"gantungan","levels":4,"row_count":3,
                   "slots":{"design_w":800,"design_h":600,"cells":[{"level":1,"row":2,"x":10,"y":20,"w":100,"h":80}]}},
                   "products":[{"id":55,"name":"Kaos Hitam","sku":"KH-01","stock":12,"slot_level":1,"slot_row":2,
                                "size_stocks":[{"size":"XL","stock":4}]}]}],
         "shapes":[{"id":9,"kind":"door","label":null,"x_m":0,"y_m":0},{"id":10,"kind":"zone","label":" Packing ","x_m":5,"y_m":5}]}
        """;

    [Fact]
    public async Task Loading_the_building_map_reads_racks_slots_and_shapes()
    {
        using var server = new FakeServer().Reply(200, MapJson);
        var api = new NativeApiClient(server.Url);

        var map = await api.GetWarehouseMapBuildingAsync();

        Assert.Equal("GET", server.Last.Method);
        // The default arguments ask for the layout and the building purpose.
        Assert.Equal("/api/native/v1/warehouse-map/building?layout=1&purpose=building", server.Last.Path);
        Assert.True(map.CanEdit);
        Assert.Equal("Gudang Utama", map.Map?.Name);
        Assert.Equal(24, map.Map!.WidthM);
        var rack = Assert.Single(map.Racks);
        Assert.Equal(2.5, rack.XM);
        Assert.Equal(3, rack.RowCount);
        Assert.Equal("gantungan", rack.RackModel?.Face);
        var cell = Assert.Single(rack.RackModel!.Slots!.Cells);
        // A tuple compares the level, row and width of the only slot cell in one assert.
        Assert.Equal((1, 2, 100.0), (cell.Level, cell.Row, cell.W));
        var product = Assert.Single(rack.Products);
        Assert.Equal(1, product.SlotLevel);
        Assert.Equal(2, product.SlotRow);
        Assert.Equal("XL", product.SizeStocks[0].Size);
        // A door with a null label gets the caption "Pintu", and the zone's label " Packing " is
        // trimmed to "Packing".
        Assert.Equal(new[] { "Pintu", "Packing" }, map.Shapes.Select(s => s.Caption));
    }

    [Fact]
    public async Task The_display_map_asks_for_products_and_an_unknown_purpose_falls_back_to_building()
    {
        // There are two empty answers, one for each call below.
        using var server = new FakeServer().Reply(200, "{}").Reply(200, "{}");
        var api = new NativeApiClient(server.Url);

        var display = await api.GetWarehouseMapBuildingAsync(false, "display");
        Assert.Equal("/api/native/v1/warehouse-map/building?purpose=display", server.Last.Path);
        // An empty object gives a null Map but an empty, non-null rack list, so callers can
        // enumerate racks without a null check.
        Assert.Null(display.Map);
        Assert.Empty(display.Racks);

        // "admin" is not a recognised purpose, so it becomes building, and layout=1 is added
        // because the first argument is true.
        await api.GetWarehouseMapBuildingAsync(true, "admin");
        Assert.Equal("/api/native/v1/warehouse-map/building?layout=1&purpose=building", server.Last.Path);
    }

    [Fact]
    public async Task Saving_a_moved_rack_puts_its_position_and_reads_the_new_map()
    {
        using var server = new FakeServer()
            .Reply(200, """{"racks":[{"id":7,"code":"A","x_m":4.25,"y_m":3,"width_m":1.8,"depth_m":0.6}],"can_edit":true}""");
        var api = new NativeApiClient(server.Url);

        // The arguments are x, y, width and depth, and the body sends them under the short keys
        // checked below.
        var map = await api.MoveWarehouseRackAsync(7, 4.25, 3, 1.8, 0.6);

        Assert.Equal("PUT", server.Last.Method);
        Assert.Equal("/api/native/v1/warehouse-map/racks/7/position", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            var root = body.RootElement;
            Assert.Equal(4.25, root.GetProperty("x").GetDouble());
            Assert.Equal(3, root.GetProperty("y").GetDouble());
            Assert.Equal(1.8, root.GetProperty("width").GetDouble());
            Assert.Equal(0.6, root.GetProperty("depth").GetDouble());
        }
        Assert.Equal(4.25, map.Racks[0].XM);
        Assert.Equal(1.8, map.Racks[0].WidthM);
    }

    [Fact]
    public async Task Saving_a_rack_puts_the_keys_of_the_rack_edit_form()
    {
        using var server = new FakeServer().Reply(200, MapJson);
        var api = new NativeApiClient(server.Url);

        // The constructor arguments follow the same order as the body keys asserted below, from
        // "A" for code through null for notes.
        var map = await api.UpdateWarehouseRackAsync(7, new WarehouseRackRequest("A", "A", 2.5, 1, 2.4, 0.6, 2, 4, "#F8FAFC", null));

        Assert.Equal("PUT", server.Last.Method);
        Assert.Equal("/api/native/v1/warehouse-map/racks/7", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            // These keys are camelCase, unlike the snake_case used elsewhere, and "notes" is
            // written out even though its value is null, so the whole key set is always sent.
            Assert.Equal(
                new[] { "code", "label", "xm", "ym", "widthM", "depthM", "bays", "levels", "color", "notes" },
                body.RootElement.EnumerateObject().Select(p => p.Name));
            Assert.Equal(2.4, body.RootElement.GetProperty("widthM").GetDouble());
        }
        // "Rak A" comes from the shared map answer, which shows the result is the reparsed map and
        // not the request echoed back.
        Assert.Equal("Rak A", map.Racks[0].Name);
    }

    [Fact]
    public async Task A_refused_rack_save_raises_the_servers_reason()
    {
        using var server = new FakeServer().Reply(422, """{"message":"Rak keluar dari batas denah."}""");
        var api = new NativeApiClient(server.Url);

        // An x of 30 lies outside the map's 24 m width, and the server's "message" text becomes
        // the exception message.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.MoveWarehouseRackAsync(7, 30, 3, 1.8, 0.6));

        Assert.Equal("Rak keluar dari batas denah.", ex.Message);
        // The status code is kept on the exception, so callers can tell a validation refusal from
        // other failures.
        Assert.Equal(System.Net.HttpStatusCode.UnprocessableEntity, ex.StatusCode);
    }

    [Fact]
    public async Task Placing_a_product_in_a_slot_posts_the_slot_and_reads_the_rack()
    {
        // There are two replies, one for each attach call in this test.
        using var server = new FakeServer()
            .Reply(200, MapJson)
            .Reply(200, MapJson);
        var api = new NativeApiClient(server.Url);

        var map = await api.AttachWarehouseRackProductAsync(7, 55, 1, 2);

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/warehouse-map/racks/7/products", server.Last.Path);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal(55, body.RootElement.GetProperty("product_id").GetInt32());
            Assert.Equal(1, body.RootElement.GetProperty("slot_level").GetInt32());
            Assert.Equal(2, body.RootElement.GetProperty("slot_row").GetInt32());
        }
        Assert.Equal(55, map.Racks[0].Products[0].Id);

        // Without a full slot (no row), the product goes on the rack as a whole.
        await api.AttachWarehouseRackProductAsync(7, 55, 1, null);
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal(55, body.RootElement.GetProperty("product_id").GetInt32());
            // Level 1 was passed but is dropped as well, so slot_level and slot_row are only sent
            // together.
            Assert.False(body.RootElement.TryGetProperty("slot_level", out _));
            Assert.False(body.RootElement.TryGetProperty("slot_row", out _));
        }
    }
}
