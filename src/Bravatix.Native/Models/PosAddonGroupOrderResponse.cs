/*
 * Carries add-on display ordering: group names in order, integer lists per key, and an optional
 * message.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>Query Add-on laci (kategori) → susunan grup & order tampil.</summary>
public sealed class PosAddonGroupOrderResponse
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("group_order")]
    public List<string> GroupOrder { get; set; } = new();

    /// <summary>
    /// The comparer makes key lookups on the initial dictionary ignore letter case.
    /// </summary>
    [JsonPropertyName("item_order")]
    public Dictionary<string, List<int>> ItemOrder { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
