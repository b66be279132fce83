using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class ManualChaptersResponse
{
    [JsonPropertyName("chapters")] public List<ManualChapterSummary> Chapters { get; set; } = new();
}
