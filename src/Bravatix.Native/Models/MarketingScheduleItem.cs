/*
 * Plain models for marketing scheduling, analytics and AI-analysis responses, mapped to snake_case
 * JSON keys through JsonPropertyName for System.Text.Json. The top-level insights object nests the
 * KPI totals, the highlight posts and a list of tips. Most defaults make a missing key read as an
 * empty string, an empty list or a "—" placeholder rather than null. A few read-only properties
 * derive display text or colours from the stored values, and they carry no logic beyond string
 * joins, interpolation and switch mappings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bravatix.Native.Models;

/// <summary>
/// Item satu slot di kalender jadwal posting marketing.
/// </summary>
public sealed class MarketingScheduleItem
{
    [JsonPropertyName("job_id")]      public string JobId { get; set; } = string.Empty;
    [JsonPropertyName("title")]       public string Title { get; set; } = string.Empty;
    [JsonPropertyName("platforms")]   public List<string> Platforms { get; set; } = new();
    [JsonPropertyName("post_type")]   public string PostType { get; set; } = string.Empty;
    /// <summary>
    /// The schedule time and day stay as raw strings; nothing here parses or checks their format.
    /// </summary>
    [JsonPropertyName("scheduled_at")] public string ScheduledAt { get; set; } = string.Empty;
    [JsonPropertyName("scheduled_day")] public string ScheduledDay { get; set; } = string.Empty;
    [JsonPropertyName("cover_url")] public string? CoverUrl { get; set; }
    [JsonPropertyName("has_preview")] public bool HasPreview { get; set; }

    /// <summary>
    /// Joins the platform names in list order with a comma and a space, so ["instagram","tiktok"]
    /// shows as "instagram, tiktok", and an empty list shows as an empty string.
    /// </summary>
    public string PlatformDisplay => string.Join(", ", Platforms);
}

/// <summary>
/// Kpis and Tips start as new instances, so a payload without those keys still gives usable
/// objects, while Highlights stays null when it is absent.
/// </summary>
public sealed class MarketingAnalyticsInsights
{
    [JsonPropertyName("kpis")] public MarketingAnalyticsKpis Kpis { get; set; } = new();
    [JsonPropertyName("highlights")] public MarketingAnalyticsHighlights? Highlights { get; set; }
    [JsonPropertyName("tips")] public List<MarketingAnalyticsTip> Tips { get; set; } = new();
}

public sealed class MarketingAnalyticsKpis
{
    [JsonPropertyName("post_count")] public int PostCount { get; set; }
    [JsonPropertyName("reach")] public int Reach { get; set; }
    [JsonPropertyName("views")] public int Views { get; set; }
    [JsonPropertyName("likes")] public int Likes { get; set; }
    [JsonPropertyName("comments")] public int Comments { get; set; }
    [JsonPropertyName("saves")] public int Saves { get; set; }
    [JsonPropertyName("shares")] public int Shares { get; set; }
    [JsonPropertyName("avg_likes_per_post")] public double AvgLikesPerPost { get; set; }
    [JsonPropertyName("avg_comments_per_post")] public double AvgCommentsPerPost { get; set; }
    /// <summary>
    /// Unlike the two averages above it, the average reach per post is held as an integer.
    /// </summary>
    [JsonPropertyName("avg_reach_per_post")] public int AvgReachPerPost { get; set; }
    /// <summary>
    /// Each rate label is text ready for display, and "—" is what shows when the payload omits it.
    /// </summary>
    [JsonPropertyName("engagement_rate_label")] public string EngagementRateLabel { get; set; } = "—";
    [JsonPropertyName("save_rate_label")] public string SaveRateLabel { get; set; } = "—";
    [JsonPropertyName("comment_rate_label")] public string CommentRateLabel { get; set; } = "—";
    [JsonPropertyName("share_rate_label")] public string ShareRateLabel { get; set; } = "—";
    [JsonPropertyName("like_rate_label")] public string LikeRateLabel { get; set; } = "—";
    [JsonPropertyName("view_density_label")] public string ViewDensityLabel { get; set; } = "—";
    [JsonPropertyName("retention_rate_label")] public string RetentionRateLabel { get; set; } = "—";
    /// <summary>
    /// Defaults to true, so a payload that omits the flag treats retention as an estimate.
    /// </summary>
    [JsonPropertyName("retention_is_estimate")] public bool RetentionIsEstimate { get; set; } = true;
    [JsonPropertyName("retention_note")] public string RetentionNote { get; set; } = string.Empty;
    [JsonPropertyName("avg_watch_time_label")] public string AvgWatchTimeLabel { get; set; } = "—";
    [JsonPropertyName("avg_watch_note")] public string AvgWatchNote { get; set; } = string.Empty;
}

public sealed class MarketingAnalyticsTip
{
    /// <summary>
    /// Severity is matched by exact, case-sensitive string comparison in the properties below, so
    /// "Critical" or "warning" fall through to the default branch.
    /// </summary>
    [JsonPropertyName("severity")] public string Severity { get; set; } = "info";
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("body")] public string Body { get; set; } = string.Empty;
    [JsonPropertyName("metric")] public string? Metric { get; set; }

    /// <summary>
    /// Maps the severity to a display word: "critical", "warn" and "good" get their own label, and
    /// anything else, including the default "info", becomes "Tips".
    /// </summary>
    public string SeverityLabel => Severity switch
    {
        "critical" => "Kritis",
        "warn" => "Perhatian",
        "good" => "Bagus",
        _ => "Tips",
    };

    /// <summary>
    /// Foreground hex colour for the same severity, so "warn" gives "#D97706" and an unknown value
    /// gives "#0284C7".
    /// </summary>
    public string SeverityColor => Severity switch
    {
        "critical" => "#DC2626",
        "warn" => "#D97706",
        "good" => "#059669",
        _ => "#0284C7",
    };

    /// <summary>
    /// Light background tint paired with SeverityColor, so "warn" yields the text colour "#D97706"
    /// on "#FFFBEB".
    /// </summary>
    public string SeverityBg => Severity switch
    {
        "critical" => "#FEF2F2",
        "warn" => "#FFFBEB",
        "good" => "#ECFDF5",
        _ => "#F0F9FF",
    };
}

/// <summary>
/// Either post may be null when the payload has no such highlight.
/// </summary>
public sealed class MarketingAnalyticsHighlights
{
    [JsonPropertyName("best_post")] public MarketingAnalyticsHighlightPost? BestPost { get; set; }
    [JsonPropertyName("needs_attention_post")] public MarketingAnalyticsHighlightPost? NeedsAttentionPost { get; set; }
}

public sealed class MarketingPostAnalyticsItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("platform")] public string Platform { get; set; } = "instagram";
    [JsonPropertyName("platform_label")] public string PlatformLabel { get; set; } = "Instagram";
    [JsonPropertyName("caption")] public string Caption { get; set; } = string.Empty;
    [JsonPropertyName("permalink")] public string Permalink { get; set; } = string.Empty;
    [JsonPropertyName("posted_at")] public string PostedAt { get; set; } = string.Empty;
    [JsonPropertyName("posted_at_date")] public string PostedAtDate { get; set; } = string.Empty;
    /// <summary>
    /// The metric strings come preformatted and default to "—", and the matching numeric fields
    /// further down hold the raw values.
    /// </summary>
    [JsonPropertyName("reach")] public string Reach { get; set; } = "—";
    [JsonPropertyName("views")] public string Views { get; set; } = "—";
    [JsonPropertyName("likes")] public string Likes { get; set; } = "—";
    [JsonPropertyName("comments")] public string Comments { get; set; } = "—";
    [JsonPropertyName("saves")] public string Saves { get; set; } = "—";
    [JsonPropertyName("shares")] public string Shares { get; set; } = "—";
    [JsonPropertyName("engagement_rate_label")] public string EngagementRateLabel { get; set; } = "—";
    [JsonPropertyName("retention_rate_label")] public string RetentionRateLabel { get; set; } = "—";
    [JsonPropertyName("retention_is_estimate")] public bool RetentionIsEstimate { get; set; } = true;
    [JsonPropertyName("avg_watch_time_label")] public string AvgWatchTimeLabel { get; set; } = "—";
    [JsonPropertyName("cover_url")] public string? CoverUrl { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Raw numeric counterparts of the formatted strings above, each defaulting to 0 when absent.
    /// </summary>
    [JsonPropertyName("reach_value")] public int ReachValue { get; set; }
    [JsonPropertyName("views_value")] public int ViewsValue { get; set; }
    [JsonPropertyName("likes_value")] public int LikesValue { get; set; }
    [JsonPropertyName("comments_value")] public int CommentsValue { get; set; }
    [JsonPropertyName("saves_value")] public int SavesValue { get; set; }
    [JsonPropertyName("shares_value")] public int SharesValue { get; set; }
    [JsonPropertyName("engagement_rate")] public double EngagementRate { get; set; }
    [JsonPropertyName("retention_rate")] public double RetentionRate { get; set; }
    /// <summary>
    /// Nullable, so a missing watch time stays null instead of reading as zero seconds.
    /// </summary>
    [JsonPropertyName("avg_watch_time_seconds")] public double? AvgWatchTimeSeconds { get; set; }
    /// <summary>
    /// With no JsonPropertyName, this property uses the serializer's default name, the property
    /// name itself as adjusted by any naming options.
    /// </summary>
    public List<MarketingAnalyticsTip> Tips { get; set; } = new();

    /// <summary>
    /// Builds a one-line summary from the display strings, for example "Instagram, Jangkauan 1200,
    /// Tayangan —, Eng 3.1%, Retensi —".
    /// </summary>
    public string MetricsLine => $"{PlatformLabel}, Jangkauan {Reach}, Tayangan {Views}, Eng {EngagementRateLabel}, Retensi {RetentionRateLabel}";

    /// <summary>
    /// TipPreview and TipSeverity also have no JSON attribute, and TipSeverity starts as "info".
    /// </summary>
    public string TipPreview { get; set; } = string.Empty;
    public string TipSeverity { get; set; } = "info";
    /// <summary>
    /// Uses the same keys as SeverityLabel but a different word for "critical" ("Perbaiki" instead
    /// of "Kritis"), and any other value, including "info", shows "Tips".
    /// </summary>
    public string TipBadgeLabel => TipSeverity switch
    {
        "critical" => "Perbaiki",
        "warn" => "Perhatian",
        "good" => "Bagus",
        _ => "Tips",
    };
}

/// <summary>
/// Per-platform summary card whose metrics are all display strings, each showing "—" when absent.
/// </summary>
public sealed class MarketingAnalyticsCard
{
    [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
    [JsonPropertyName("followers")] public string Followers { get; set; } = "—";
    [JsonPropertyName("reach")] public string Reach { get; set; } = "—";
    [JsonPropertyName("views")] public string Views { get; set; } = "—";
    [JsonPropertyName("likes")] public string Likes { get; set; } = "—";
    [JsonPropertyName("comments")] public string Comments { get; set; } = "—";
    [JsonPropertyName("shares")] public string Shares { get; set; } = "—";
    [JsonPropertyName("saves")] public string Saves { get; set; } = "—";
    [JsonPropertyName("profile_views")] public string ProfileViews { get; set; } = "—";
    [JsonPropertyName("watch_time_label")] public string WatchTimeLabel { get; set; } = "—";
    [JsonPropertyName("engagement_rate_label")] public string EngagementRateLabel { get; set; } = "—";
    [JsonPropertyName("note")] public string Note { get; set; } = string.Empty;
}

public sealed class MarketingAiCategoriesResponse
{
    /// <summary>
    /// Defaults to true, so a response without the key reads as successful, and Error stays null
    /// unless it is sent.
    /// </summary>
    [JsonPropertyName("success")] public bool Success { get; set; } = true;
    [JsonPropertyName("categories")] public List<MarketingAiCategoryItem> Categories { get; set; } = new();
    /// <summary>
    /// The initial dictionary compares metric-field keys ordinally while ignoring case.
    /// </summary>
    [JsonPropertyName("fields")] public Dictionary<string, List<MarketingAiMetricField>> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public sealed class MarketingAiAnalysisResult
{
    /// <summary>
    /// The score is taken as given, and no range is enforced here.
    /// </summary>
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("diagnosis")] public string Diagnosis { get; set; } = string.Empty;
    [JsonPropertyName("strengths")] public List<string> Strengths { get; set; } = new();
    [JsonPropertyName("issues")] public List<string> Issues { get; set; } = new();
    [JsonPropertyName("tips")] public List<MarketingAiTipItem> Tips { get; set; } = new();
    [JsonPropertyName("targets")] public List<string> Targets { get; set; } = new();
}
