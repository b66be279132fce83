/*
 * Data shapes for a manual read from JSON: a list of chapter summaries and a single chapter with
 * its Markdown body. Each property maps to a snake_case JSON key through JsonPropertyName.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

public sealed class ManualChaptersResponse
{
    [JsonPropertyName("chapters")] public List<ManualChapterSummary> Chapters { get; set; } = new();
}

/// <summary>
/// Slug and Title default to empty strings, so a missing key leaves them empty rather than null;
/// Subtitle and GroupLabel stay null when absent.
/// </summary>
public sealed class ManualChapterSummary
{
    [JsonPropertyName("slug")] public string Slug { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("subtitle")] public string? Subtitle { get; set; }
    [JsonPropertyName("group_label")] public string? GroupLabel { get; set; }
    [JsonPropertyName("for_all")] public bool ForAll { get; set; }
    [JsonPropertyName("sort")] public int Sort { get; set; }
}

public sealed class ManualChapterResponse
{
    [JsonPropertyName("slug")] public string Slug { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("subtitle")] public string? Subtitle { get; set; }
    [JsonPropertyName("markdown")] public string Markdown { get; set; } = string.Empty;
}
