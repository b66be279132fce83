/*
 * Wraps the courier list; a missing couriers key leaves an empty list instead of null.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Response GET /api/v1/purchase-orders/couriers.</summary>
public sealed class PurchaseCouriersResponse
{
    [JsonPropertyName("couriers")]
    public List<PurchaseCourierDto> Couriers { get; set; } = new();
}
