/*
 * Builds the marketing module's AI analysis pieces in code and turns entered or fetched metrics
 * into key/value dictionaries for `App.Api.AnalyzeMarketingContentAiAsync`. Live-stream analysis
 * runs in a fixed order: a platform tab click stores `_liveAiCategory`, which then decides which
 * input fields are read into the metrics. After a successful response the result is rendered as
 * text and remembered in the `_aiLast*` fields. Per-post analyses are kept in
 * `_aiPostAnalysisCache` under "platform::id" keys. The analytics summary adds up post metrics
 * overall and for each selected platform.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;
using WpfControl = System.Windows.Controls.Control;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView : WpfUserControl
{
    /// <summary>
    /// Builds a button template of a rounded border with centred content. The border's background
    /// is template-bound, so each button's own Background shows through. Naming the border "Bd"
    /// lets template triggers target it by name.
    /// </summary>
    private static FrameworkElementFactory CreateAiHeaderButtonVisualTree()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(WpfControl.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new Thickness(0));
        border.Name = "Bd";

        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        return border;
    }

    /// <summary>
    /// Creates a fixed-height single-line input prefilled with `text`. A tooltip is attached only
    /// when the given one is not blank.
    /// </summary>
    private static TextBox CreateAiManualInput(string text, string? tooltip = null)
    {
        var box = new TextBox
        {
            Height = 38,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 13,
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0xe2, 0xe8, 0xf0)),
            BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.White,
            Text = text,
        };
        if (!string.IsNullOrWhiteSpace(tooltip))
            box.ToolTip = tooltip;
        return box;
    }

    /// <summary>
    /// Maps a raw AI error to a short user-facing message. The checks run in order: blank input,
    /// then busy/overload wording, then timeout, then a "Gemini:" prefix. The first match wins, so
    /// a message containing both "overloaded" and "timeout" gets the busy text.
    /// </summary>
    private static string FriendlyAiError(string raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "Analisis AI gagal. Coba lagi sebentar.";

        var lower = s.ToLowerInvariant();
        if (lower.Contains("high demand") || lower.Contains("resource_exhausted") || lower.Contains("overloaded") ||
            lower.Contains("try again later") || lower.Contains("sibuk"))
        {
            return "Server AI sedang sibuk. Tunggu sebentar lalu klik Analisis ulang.";
        }

        if (lower.Contains("timeout"))
            return "Koneksi AI timeout. Coba lagi sebentar.";

        if (s.StartsWith("Gemini:", StringComparison.OrdinalIgnoreCase))
            return "AI gagal merespons. Coba Analisis ulang sebentar lagi.";

        // Any other error is shown as is, capped in length: a 200-character message keeps its
        // first 177 characters plus an ellipsis, 178 in all.
        return s.Length > 180 ? s[..177] + "…" : s;
    }

    /// <summary>
    /// Builds a compact card for one post: a cover thumbnail on the left and the platform/date,
    /// caption and metrics line stacked on the right.
    /// </summary>
    private static UIElement BuildAiCompactPostSummary(MarketingPostAnalyticsItem post)
    {
        var caption = string.IsNullOrWhiteSpace(post.Caption) ? "(tanpa caption)" : post.Caption.Trim();
        // A 150-character caption becomes its first 137 characters plus "…".
        if (caption.Length > 140) caption = caption[..137] + "…";

        var coverBorder = new Border
        {
            Width = 72,
            Height = 90,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(WpfColor.FromRgb(0x1e, 0x1b, 0x4b)),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 12, 0),
        };

        // The placeholder text is set first and stays whenever there is no cover URL or the image
        // cannot be created.
        coverBorder.Child = new TextBlock
        {
            Text = "Cover",
            Foreground = new SolidColorBrush(WpfColor.FromRgb(0xc4, 0xb5, 0xfd)),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A URL that is not a valid absolute URI makes the Uri constructor throw. The empty catch
        // swallows that so the placeholder remains and the card still renders.
        if (!string.IsNullOrWhiteSpace(post.CoverUrl))
        {
            try
            {
                coverBorder.Child = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Source = new BitmapImage(new Uri(post.CoverUrl!, UriKind.Absolute)),
                };
            }
            catch { }
        }

        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock
        {
            Text = post.PlatformLabel + ", " + (string.IsNullOrWhiteSpace(post.PostedAt) ? "tanpa tanggal" : post.PostedAt),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(0x0f, 0x76, 0x6e)),
        });
        meta.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(0x0f, 0x17, 0x2a)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });
        meta.Children.Add(new TextBlock
        {
            Text = post.MetricsLine,
            FontSize = 11,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(0x64, 0x74, 0x8b)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // The cover is docked left and meta is added last. DockPanel's default LastChildFill gives
        // the text all remaining width.
        var dock = new DockPanel();
        DockPanel.SetDock(coverBorder, Dock.Left);
        dock.Children.Add(coverBorder);
        dock.Children.Add(meta);

        return new Border
        {
            Background = new SolidColorBrush(WpfColor.FromRgb(0xf8, 0xfa, 0xfc)),
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0xe2, 0xe8, 0xf0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 4),
            Child = dock,
        };
    }

    /// <summary>
    /// A missing platform counts as Instagram and the platform is lower-cased, so platform "TikTok"
    /// with id 42 gives "tiktok::42". Posts whose platform differs only in case share one entry.
    /// </summary>
    private static string BuildAiPostCacheKey(MarketingPostAnalyticsItem post) =>
        (post.Platform ?? "instagram").ToLowerInvariant() + "::" + post.Id;

    /// <summary>
    /// Stores or replaces the cache entry for `cacheKey`. The niche note is trimmed, and null
    /// becomes "".
    /// </summary>
    private void SaveAiPostCache(
        string cacheKey,
        string category,
        Dictionary<string, object?> metrics,
        MarketingAiAnalysisResult analysis,
        IEnumerable<MarketingAiChatMessage> chat,
        string nicheNote)
    {
        // The chat messages are copied into new instances, so later edits to the live conversation
        // don't change the cached one. `metrics` and `analysis` are stored by reference.
        _aiPostAnalysisCache[cacheKey] = new AiPostAnalysisCacheEntry
        {
            Category = category,
            Metrics = metrics,
            Analysis = analysis,
            NicheNote = nicheNote?.Trim() ?? "",
            Chat = chat.Select(m => new MarketingAiChatMessage
            {
                Role = m.Role,
                Content = m.Content,
            }).ToList(),
        };
    }

    /// <summary>
    /// Template for a list of plain strings. The "." binding shows the item itself next to a
    /// bullet.
    /// </summary>
    private static DataTemplate CreateAiBulletItemTemplate()
    {
        var tpl = new DataTemplate();
        var sp = new FrameworkElementFactory(typeof(DockPanel));
        sp.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));

        var dot = new FrameworkElementFactory(typeof(TextBlock));
        dot.SetValue(TextBlock.TextProperty, "•");
        dot.SetValue(TextBlock.FontSizeProperty, 12.0);
        dot.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(WpfColor.FromRgb(0x33, 0x41, 0x55)));
        dot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        // The bullet docks left so the wrapping text fills the remaining width and its continued
        // lines stay clear of the bullet.
        dot.SetValue(DockPanel.DockProperty, Dock.Left);

        var txt = new FrameworkElementFactory(typeof(TextBlock));
        txt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(".") { });
        txt.SetValue(TextBlock.FontSizeProperty, 12.0);
        txt.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(WpfColor.FromRgb(0x33, 0x41, 0x55)));
        txt.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);

        sp.AppendChild(dot);
        sp.AppendChild(txt);
        tpl.VisualTree = sp;
        return tpl;
    }

    /// <summary>
    /// Template for tip items. Each bound item needs Title and Detail properties, shown as a bold
    /// heading over wrapped detail text inside a rounded card.
    /// </summary>
    private static DataTemplate CreateAiTipItemTemplate()
    {
        var tpl = new DataTemplate();
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(WpfColor.FromRgb(0xf8, 0xfa, 0xfc)));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(WpfColor.FromRgb(0xf1, 0xf5, 0xf9)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new Thickness(14, 12, 14, 12));
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8));

        var sp = new FrameworkElementFactory(typeof(StackPanel));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        title.SetValue(TextBlock.FontSizeProperty, 13.0);
        title.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(WpfColor.FromRgb(0x0f, 0x17, 0x2a)));
        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Detail"));
        detail.SetValue(TextBlock.FontSizeProperty, 12.0);
        detail.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(WpfColor.FromRgb(0x47, 0x55, 0x69)));
        detail.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        detail.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        sp.AppendChild(title);
        sp.AppendChild(detail);
        border.AppendChild(sp);
        tpl.VisualTree = border;
        return tpl;
    }

    /// <summary>
    /// Template for chat items. Each bound item needs a DisplayLabel shown above its Content
    /// bubble.
    /// </summary>
    private static DataTemplate CreateAiChatItemTemplate()
    {
        var tpl = new DataTemplate();
        var sp = new FrameworkElementFactory(typeof(StackPanel));
        sp.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("DisplayLabel"));
        label.SetValue(TextBlock.FontSizeProperty, 10.0);
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        label.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(WpfColor.FromRgb(0x64, 0x74, 0x8b)));
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));
        var bubble = new FrameworkElementFactory(typeof(Border));
        bubble.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bubble.SetValue(Border.PaddingProperty, new Thickness(12, 10, 12, 10));
        bubble.SetValue(Border.BackgroundProperty, new SolidColorBrush(WpfColor.FromRgb(0xff, 0xff, 0xff)));
        bubble.SetValue(Border.BorderBrushProperty, new SolidColorBrush(WpfColor.FromRgb(0xe2, 0xe8, 0xf0)));
        bubble.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var content = new FrameworkElementFactory(typeof(TextBlock));
        content.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Content"));
        content.SetValue(TextBlock.FontSizeProperty, 12.0);
        content.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(WpfColor.FromRgb(0x0f, 0x17, 0x2a)));
        content.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        bubble.AppendChild(content);
        sp.AppendChild(label);
        sp.AppendChild(bubble);
        tpl.VisualTree = sp;
        return tpl;
    }

    /// <summary>
    /// Handles a live platform tab. The button's Tag string becomes the live category. Only
    /// "tiktok_live" and "shopee_live" are recognised for styling and field visibility. Any other
    /// tag leaves both tabs inactive and both field groups hidden. FindResource throws if a named
    /// style is missing.
    /// </summary>
    private void LivePlatform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not WpfButton b || b.Tag is not string tag) return;
        _liveAiCategory = tag;
        LivePlatTikTokBtn.Style = (Style)FindResource(_liveAiCategory == "tiktok_live"
            ? "MktPlatformTabActive"
            : "MktPlatformTab");
        LivePlatShopeeBtn.Style = (Style)FindResource(_liveAiCategory == "shopee_live"
            ? "MktPlatformTabActive"
            : "MktPlatformTab");
        LiveTikTokFields.Visibility = _liveAiCategory == "tiktok_live" ? Visibility.Visible : Visibility.Collapsed;
        LiveShopeeFields.Visibility = _liveAiCategory == "shopee_live" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the metrics sent for one post's analysis. Keys are matched case-insensitively. The
    /// "tiktok_content" category sends views, likes, comments, shares and saves. Every other
    /// category also sends reach.
    /// </summary>
    private static Dictionary<string, object?> BuildAiMetricsFromPost(MarketingPostAnalyticsItem post, string category, string nicheNote)
    {
        var m = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (category == "tiktok_content")
        {
            m["views"] = post.ViewsValue;
            m["likes"] = post.LikesValue;
            m["comments"] = post.CommentsValue;
            m["shares"] = post.SharesValue;
            m["saves"] = post.SavesValue;
        }
        else
        {
            m["reach"] = post.ReachValue;
            m["views"] = post.ViewsValue;
            m["likes"] = post.LikesValue;
            m["comments"] = post.CommentsValue;
            m["saves"] = post.SavesValue;
            m["shares"] = post.SharesValue;
        }
        // The niche note is added, trimmed, only when it is not blank.
        if (!string.IsNullOrWhiteSpace(nicheNote))
            m["niche_note"] = nicheNote.Trim();
        return m;
    }

    /// <summary>
    /// Sends the live-stream metrics for analysis. As an async void event handler it catches every
    /// exception itself and shows the message, so nothing escapes to the dispatcher.
    /// </summary>
    private async void LiveAnalyze_Click(object sender, RoutedEventArgs e)
    {
        var metrics = BuildLiveAiMetrics();
        if (metrics.Count == 0)
        {
            ShowError("Isi minimal satu metrik live.");
            return;
        }

        try
        {
            ClearError();
            // The previous result is hidden before the request, so a failure never leaves an older
            // result on screen.
            LiveAiResultPanel.Visibility = Visibility.Collapsed;
            var response = await App.Api.AnalyzeMarketingContentAiAsync(_liveAiCategory!, metrics);
            if (!response.Success || response.Analysis == null)
            {
                ShowError(response.Error ?? "Analisis live AI gagal.");
                return;
            }

            // The `_aiLast*` fields are set only after a successful response with an analysis.
            // Failures keep the earlier values.
            ApplyLiveAiAnalysisResult(response.Analysis);
            _aiLastCategory = _liveAiCategory;
            _aiLastMetrics = metrics;
            _aiLastAnalysis = response.Analysis;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Reads the form fields of the current live platform. Any category other than "shopee_live",
    /// including null, reads the TikTok fields. Blank or unparseable fields add no key.
    /// </summary>
    private Dictionary<string, object?> BuildLiveAiMetrics()
    {
        var m = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (_liveAiCategory == "shopee_live")
        {
            TryAddMetricNumber(m, "duration_min", LiveSpDurationMin.Text);
            TryAddMetricNumber(m, "viewers", LiveSpViewers.Text);
            TryAddMetricNumber(m, "orders", LiveSpOrders.Text);
            TryAddMetricNumber(m, "gmv", LiveSpGmv.Text);
        }
        else
        {
            TryAddMetricNumber(m, "duration_min", LiveTtDurationMin.Text);
            TryAddMetricNumber(m, "gmv", LiveTtGmv.Text);
            TryAddMetricNumber(m, "impressions", LiveTtImpressions.Text);
            TryAddMetricNumber(m, "views", LiveTtViews.Text);
        }

        if (!string.IsNullOrWhiteSpace(LiveNicheNote.Text))
            m["niche_note"] = LiveNicheNote.Text.Trim();
        return m;
    }

    /// <summary>
    /// Adds `raw` as a number under `key`, or leaves the dictionary unchanged when it is blank or
    /// not numeric.
    /// </summary>
    private static void TryAddMetricNumber(Dictionary<string, object?> metrics, string key, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        // Dots and commas are stripped before the integer parse, so "12.500" and "12,500" both
        // store 12500 as a long.
        if (long.TryParse(raw.Trim().Replace(".", "").Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var lv))
        {
            metrics[key] = lv;
            return;
        }

        // The double parse runs only when the integer parse fails. For example, "2e3" is rejected
        // by the integer style but parses as 2000.0 here.
        if (double.TryParse(raw.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var dv))
            metrics[key] = dv;
    }

    /// <summary>
    /// Shows a live analysis as plain text. Each list section is an empty string when its list is
    /// empty. Otherwise it is a heading followed by one bullet line per item. Tips show as "Title:
    /// Detail".
    /// </summary>
    private void ApplyLiveAiAnalysisResult(MarketingAiAnalysisResult analysis)
    {
        LiveAiScoreText.Text = analysis.Score.ToString();
        LiveAiDiagnosisText.Text = analysis.Diagnosis;
        LiveAiStrengthsText.Text = analysis.Strengths.Count == 0 ? "" : "Kekuatan:\n• " + string.Join("\n• ", analysis.Strengths);
        LiveAiIssuesText.Text = analysis.Issues.Count == 0 ? "" : "Masalah:\n• " + string.Join("\n• ", analysis.Issues);
        LiveAiTipsText.Text = analysis.Tips.Count == 0
            ? ""
            : "Tips:\n" + string.Join("\n", analysis.Tips.Select(t => "• " + t.Title + ": " + t.Detail));
        LiveAiTargetsText.Text = analysis.Targets.Count == 0 ? "" : "Target:\n• " + string.Join("\n• ", analysis.Targets);
        LiveAiResultPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the analytics summary for the filtered posts. `AttachPostTips` runs on every post
    /// before any totals are computed.
    /// </summary>
    private void ApplyAnalyticsPeriodSummary(List<MarketingPostAnalyticsItem> posts)
    {
        foreach (var post in posts)
            AttachPostTips(post);

        // "N0" formats with the current culture's group separator and no decimals. In an en-US
        // culture 1234567 shows as "1,234,567".
        AnalyticsPeriodReach.Text = posts.Sum(p => p.ReachValue).ToString("N0");
        AnalyticsPeriodViews.Text = posts.Sum(p => p.ViewsValue).ToString("N0");
        AnalyticsPeriodLikes.Text = posts.Sum(p => p.LikesValue).ToString("N0");
        AnalyticsPeriodComments.Text = posts.Sum(p => p.CommentsValue).ToString("N0");
        AnalyticsPeriodPostCount.Text = posts.Count == 0 ? "0 post dalam filter ini" : $"{posts.Count} post dalam filter ini";

        var platformRows = new List<AnalyticsPlatformStatRow>();
        // Rows follow this fixed order and include only platforms in `_analyticsPlatforms`. A
        // selected platform with no posts still gets a row of zeros.
        foreach (var key in new[] { "instagram", "facebook", "tiktok" })
        {
            if (!_analyticsPlatforms.Contains(key)) continue;
            // A post with a blank platform counts as Instagram. Platform names match
            // case-insensitively, so "TikTok" counts under "tiktok".
            var forPlatform = posts
                .Where(p => string.Equals(string.IsNullOrWhiteSpace(p.Platform) ? "instagram" : p.Platform, key, StringComparison.OrdinalIgnoreCase))
                .ToList();
            platformRows.Add(new AnalyticsPlatformStatRow
            {
                Platform = key switch
                {
                    "facebook" => "Facebook",
                    "tiktok" => "TikTok",
                    _ => "Instagram",
                },
                Reach = forPlatform.Sum(p => p.ReachValue).ToString("N0"),
                Views = forPlatform.Sum(p => p.ViewsValue).ToString("N0"),
                Likes = forPlatform.Sum(p => p.LikesValue).ToString("N0"),
                Comments = forPlatform.Sum(p => p.CommentsValue).ToString("N0"),
                PostCountLabel = forPlatform.Count == 0 ? "0 post" : $"{forPlatform.Count} post",
            });
        }

        AnalyticsPlatformStatsList.ItemsSource = platformRows;
    }
}
