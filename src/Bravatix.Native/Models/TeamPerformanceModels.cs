/*
 * Plain data classes that System.Text.Json fills from a team-performance report payload, with each
 * property bound to a snake_case key through JsonPropertyName. TeamPerformanceResponse is the
 * root. It holds the label and the from/to range, an optional individual summary and detail user,
 * overall totals, and lists of per-division, per-stage, per-item and per-day rows. A key missing
 * from the payload leaves the initializer value in place: an empty string, an empty list or a
 * fresh totals object.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class TeamPerformanceResponse
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    /// <summary>
    /// Nullable, unlike the other members, so it stays null when the payload omits the key or sends
    /// null, and readers must check it before use.
    /// </summary>
    [JsonPropertyName("individual")]
    public TeamPerformanceIndividual? Individual { get; set; }

    [JsonPropertyName("detail_user")]
    public TeamPerformanceEmployee? DetailUser { get; set; }

    /// <summary>
    /// Kept as raw strings, so no date parsing or range check happens here and the format is
    /// whatever the payload sends.
    /// </summary>
    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    /// <summary>
    /// Starts as a new object, so reading Totals.SalesOmzet after a payload without "totals" gives
    /// 0 instead of throwing.
    /// </summary>
    [JsonPropertyName("totals")]
    public TeamPerformanceTotals Totals { get; set; } = new();

    [JsonPropertyName("by_division")]
    public List<TeamPerformanceDivisionRow> ByDivision { get; set; } = new();

    [JsonPropertyName("sales")]
    public List<TeamPerformanceSalesRow> Sales { get; set; } = new();

    [JsonPropertyName("design")]
    public List<TeamPerformanceDesignRow> Design { get; set; } = new();

    [JsonPropertyName("production")]
    public List<TeamPerformanceProductionRow> Production { get; set; } = new();

    [JsonPropertyName("warehouse")]
    public List<TeamPerformanceWarehouseRow> Warehouse { get; set; } = new();

    [JsonPropertyName("shipping")]
    public List<TeamPerformanceShippingRow> Shipping { get; set; } = new();

    [JsonPropertyName("detail_items")]
    public List<TeamPerformanceItemRow> DetailItems { get; set; } = new();

    [JsonPropertyName("detail_daily")]
    public List<TeamPerformanceDailyRow> DetailDaily { get; set; } = new();

    [JsonPropertyName("employees")]
    public List<TeamPerformanceEmployee> Employees { get; set; } = new();

    [JsonPropertyName("divisions")]
    public List<TeamPerformanceDivisionOption> Divisions { get; set; } = new();
}

/// <summary>
/// Carries the same counters as TeamPerformanceTotals, split by division, plus the number of people
/// counted in that division.
/// </summary>
public sealed class TeamPerformanceDivisionRow
{
    [JsonPropertyName("division")]
    public string Division { get; set; } = "";

    /// <summary>
    /// Money uses decimal, which holds base-10 amounts exactly, while counts use int; a count
    /// beyond the Int32 range makes deserialization throw JsonException.
    /// </summary>
    [JsonPropertyName("sales_omzet")]
    public decimal SalesOmzet { get; set; }

    [JsonPropertyName("sales_orders")]
    public int SalesOrders { get; set; }

    [JsonPropertyName("design_done")]
    public int DesignDone { get; set; }

    [JsonPropertyName("production_jobs")]
    public int ProductionJobs { get; set; }

    [JsonPropertyName("warehouse_lines")]
    public int WarehouseLines { get; set; }

    [JsonPropertyName("shipping_orders")]
    public int ShippingOrders { get; set; }

    [JsonPropertyName("people")]
    public int People { get; set; }
}

/// <summary>
/// Date is left as text, and rows keep the order the payload gives them.
/// </summary>
public sealed class TeamPerformanceDailyRow
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("orders")]
    public int Orders { get; set; }

    [JsonPropertyName("omzet")]
    public decimal Omzet { get; set; }
}

/// <summary>
/// Gathers metrics from every stage on one object, so values for stages the person does not work in
/// simply arrive as 0 or stay at their defaults.
/// </summary>
public sealed class TeamPerformanceIndividual
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("division")]
    public string Division { get; set; } = "";

    /// <summary>
    /// Stored as text with no parsing into a time span.
    /// </summary>
    [JsonPropertyName("work_hours")]
    public string WorkHours { get; set; } = "";

    [JsonPropertyName("sales_omzet")]
    public decimal SalesOmzet { get; set; }

    [JsonPropertyName("sales_orders")]
    public int SalesOrders { get; set; }

    /// <summary>
    /// Quantities are decimal, so fractional values such as 2.5 deserialize without loss.
    /// </summary>
    [JsonPropertyName("items_qty")]
    public decimal ItemsQty { get; set; }

    [JsonPropertyName("discounts")]
    public decimal Discounts { get; set; }

    [JsonPropertyName("avg_ticket")]
    public decimal AvgTicket { get; set; }

    [JsonPropertyName("layout_done")]
    public int LayoutDone { get; set; }

    [JsonPropertyName("in_progress")]
    public int InProgress { get; set; }

    [JsonPropertyName("jobs_done")]
    public int JobsDone { get; set; }

    [JsonPropertyName("qty_done")]
    public decimal QtyDone { get; set; }

    [JsonPropertyName("pick_lines")]
    public int PickLines { get; set; }

    [JsonPropertyName("picks_done")]
    public int PicksDone { get; set; }

    [JsonPropertyName("shipped")]
    public int Shipped { get; set; }
}

/// <summary>
/// Uses the same six keys as the division row, without division and people, so an object shaped
/// like a division row also fills this type.
/// </summary>
public sealed class TeamPerformanceTotals
{
    [JsonPropertyName("sales_omzet")]
    public decimal SalesOmzet { get; set; }

    [JsonPropertyName("sales_orders")]
    public int SalesOrders { get; set; }

    [JsonPropertyName("design_done")]
    public int DesignDone { get; set; }

    [JsonPropertyName("production_jobs")]
    public int ProductionJobs { get; set; }

    [JsonPropertyName("warehouse_lines")]
    public int WarehouseLines { get; set; }

    [JsonPropertyName("shipping_orders")]
    public int ShippingOrders { get; set; }
}
