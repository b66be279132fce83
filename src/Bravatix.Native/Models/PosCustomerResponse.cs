/*
 * Wraps one customer from the "customer" key; an absent key leaves an empty customer object.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class PosCustomerResponse
{
    [JsonPropertyName("customer")]
    public PosCustomer Customer { get; set; } = new();
}
