/*
 * Wraps built cart lines from the "lines" key; an absent key leaves an empty list, not null.
 */
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class PosBuildCartLinesResponse
{
    [JsonPropertyName("lines")]
    public List<PosBuiltCartLine> Lines { get; set; } = new();
}
