/*
 * Wraps the customer list from the "customers" key; an absent key leaves an empty list, not null.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class PosCustomersResponse
{
    [JsonPropertyName("customers")]
    public List<PosCustomer> Customers { get; set; } = new();
}
