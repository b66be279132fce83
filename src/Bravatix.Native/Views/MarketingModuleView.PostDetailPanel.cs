/*
 * Builds the detail view for one analytics post and derives rule-based tips from that post's
 * numeric metrics. AttachPostTips calls BuildPostTips and stores the resulting list on the post,
 * along with a chosen severity and a preview line. BuildAnalyticsPostDetailPanel renders whatever
 * is in post.Tips as severity-colored cards, so tips must be attached before the panel is built
 * for them to appear. FormatWatchDuration formats seconds for the tip text.
 * TryGetAnalyticsPostDate reads a day from either a strict date field or the leading part of a
 * display string. ApplyLiveInstagramSummary overwrites the Instagram card totals with sums over
 * the given posts, and ResetAnalytics_Click asks for confirmation, resets through the API and then
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Bravatix.Native;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using WpfMessageBox = System.Windows.MessageBox;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView : UserControl
{
    /// <summary>
    /// Returns a new, unparented vertical stack with four parts in order: a bordered header holding
    /// the cover and the post info, a "Metrik performa" title, a three-column metric grid, then a
    /// tips header followed by one animated card per tip.
    /// </summary>
    private static UIElement BuildAnalyticsPostDetailPanel(MarketingPostAnalyticsItem post)
    {
        var stack = new StackPanel();

        var detailRoot = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 18)
        };

        var post_detail = new Grid();
        // The fixed 168 px first column holds the 152 px cover with some space to spare, and the
        // second column takes all remaining width for the text.
        post_detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });
        post_detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var coverBorder = new Border
        {
            Width = 152,
            Height = 190,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(30, 27, 75)),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The placeholder text is added before the image, and both sit in the same Grid cell, so a
        // loaded image draws on top of it. If CoverUrl is blank or the Uri cannot be built, the
        // placeholder stays visible.
        var coverInner = new Grid();
        coverInner.Children.Add(new TextBlock
        {
            Text = "No cover",
            Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253)),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (!string.IsNullOrWhiteSpace(post.CoverUrl))
        {
            // new Uri with UriKind.Absolute throws on a relative or malformed string. The empty
            // catch swallows that and leaves only the placeholder.
            try
            {
                var img = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Source = new BitmapImage(new Uri(post.CoverUrl, UriKind.Absolute))
                };
                coverInner.Children.Add(img);
            }
            catch { }
        }
        coverBorder.Child = coverInner;
        Grid.SetColumn(coverBorder, 0);
        post_detail.Children.Add(coverBorder);

        var postInfo = new StackPanel
        {
            Margin = new Thickness(16, 2, 4, 2),
            VerticalAlignment = VerticalAlignment.Top
        };
        var platformBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 226, 255)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // PlatformLabel is upper-cased with no null check, so it must be non-null for the panel to
        // build.
        platformBadge.Child = new TextBlock
        {
            Text = post.PlatformLabel.ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 33, 182))
        };
        postInfo.Children.Add(platformBadge);
        postInfo.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(post.PostedAt) ? "Tanpa tanggal" : post.PostedAt,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 10, 0, 0)
        });
        // With LineHeight 24, a MaxHeight of 120 allows about five lines. Longer captions are cut
        // with an ellipsis.
        postInfo.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(post.Caption) ? "(tanpa caption)" : post.Caption!,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 24,
            Margin = new Thickness(0, 10, 0, 0),
            MaxHeight = 120,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The note line is only added when there is text, so the height of the info column varies
        // from post to post.
        if (!string.IsNullOrWhiteSpace(post.Note))
        {
            postInfo.Children.Add(new TextBlock
            {
                Text = post.Note!,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        Grid.SetColumn(postInfo, 1);
        post_detail.Children.Add(postInfo);

        detailRoot.Child = post_detail;
        stack.Children.Add(detailRoot);

        stack.Children.Add(new TextBlock
        {
            Text = "Metrik performa",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(2, 0, 0, 12)
        });

        // The UniformGrid has three columns, so the nine AddMetric calls below fill three rows of
        // three, in call order.
        var metrics = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
        // This local function closes over metrics, and each call appends one fixed 122×72 tile.
        // The accent is compared as an exact string, so only the three hex strings listed get a
        // color. Any other value, including null or a lowercase variant such as "#7c3aed", falls
        // back to the dark text color.
        void AddMetric(string label, string? value, string? accent = null)
        {
            var accentBrush = new SolidColorBrush(
                accent == "#7C3AED" ? Color.FromRgb(124, 58, 237)
                : accent == "#0F766E" ? Color.FromRgb(15, 118, 110)
                : accent == "#0369A1" ? Color.FromRgb(3, 105, 161)
                : Color.FromRgb(15, 23, 42));
            var mb = new Border
            {
                Width = 122,
                Height = 72,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(4)
            };
            var mp = new StackPanel();
            mp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
            // A blank or null value is shown as "-", so a tile never renders empty.
            mp.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "-" : value!, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = accentBrush, Margin = new Thickness(0, 2, 0, 0) });
            mb.Child = mp;
            metrics.Children.Add(mb);
        }

        AddMetric("Jangkauan", post.Reach);
        AddMetric("Tayangan", post.Views);
        AddMetric("Suka", post.Likes);
        AddMetric("Komentar", post.Comments);
        AddMetric("Simpan", post.Saves);
        AddMetric("Share", post.Shares);
        AddMetric("Engagement", post.EngagementRateLabel, "#7C3AED");
        AddMetric("Retention", post.RetentionRateLabel, "#0F766E");
        AddMetric("Watch Time", post.AvgWatchTimeLabel, "#0369A1");
        stack.Children.Add(metrics);

        // The count badge is docked right and added before the title. Because the title is the
        // last child, it fills the space that remains.
        var tipHeader = new DockPanel { Margin = new Thickness(2, 10, 0, 14) };
        var tipCountBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        tipCountBadge.Child = new TextBlock
        {
            Text = $"{post.Tips.Count} item",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        DockPanel.SetDock(tipCountBadge, Dock.Right);
        tipHeader.Children.Add(tipCountBadge);
        tipHeader.Children.Add(new TextBlock
        {
            Text = "Tips & rekomendasi",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(tipHeader);

        // tipIndex is 1-based and drives both the "#NN" label and the stagger delay of each card.
        var tipIndex = 0;
        foreach (var tip in post.Tips)
        {
            tipIndex++;
            // Severity is matched exactly, so any unknown value, including "info", gets the blue
            // pair. The two switches list the same keys, which keeps each accent paired with its
            // background.
            var tipAccent = tip.Severity switch
            {
                "critical" => Color.FromRgb(220, 38, 38),
                "warn" => Color.FromRgb(217, 119, 6),
                "good" => Color.FromRgb(5, 150, 105),
                _ => Color.FromRgb(2, 132, 199)
            };
            var tipBg = tip.Severity switch
            {
                "critical" => Color.FromRgb(254, 242, 242),
                "warn" => Color.FromRgb(255, 251, 235),
                "good" => Color.FromRgb(236, 253, 245),
                _ => Color.FromRgb(240, 249, 255)
            };
            // The border reuses the accent color with alpha 60 out of 255, which gives a faint
            // outline in the same hue as the bar.
            var tipCard = new Border
            {
                Background = new SolidColorBrush(tipBg),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, tipAccent.R, tipAccent.G, tipAccent.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 12),
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 12),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Opacity = 0.08,
                    Direction = 270,
                    Color = Colors.Black
                }
            };

            var tipRow = new DockPanel();
            // Only the left corners are rounded, with the same radius of 8 as the card, so the bar
            // follows the card's left edge.
            var accentBar = new Border
            {
                Width = 5,
                Background = new SolidColorBrush(tipAccent),
                CornerRadius = new CornerRadius(8, 0, 0, 8)
            };
            DockPanel.SetDock(accentBar, Dock.Left);
            tipRow.Children.Add(accentBar);

            var tipContent = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };

            var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var severityBadge = new Border
            {
                Background = new SolidColorBrush(tipAccent),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            severityBadge.Child = new TextBlock
            {
                Text = tip.SeverityLabel.ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            DockPanel.SetDock(severityBadge, Dock.Left);
            topRow.Children.Add(severityBadge);
            topRow.Children.Add(new TextBlock
            {
                Text = $"#{tipIndex:00}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            });
            tipContent.Children.Add(topRow);

            tipContent.Children.Add(new TextBlock
            {
                Text = tip.Title,
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            tipContent.Children.Add(new TextBlock
            {
                Text = tip.Body,
                FontSize = 13.5,
                LineHeight = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                TextWrapping = TextWrapping.Wrap
            });

            tipRow.Children.Add(tipContent);
            tipCard.Child = tipRow;
            stack.Children.Add(tipCard);

            // The delay grows by 55 ms per tip: the first card starts at 135 ms, the second at 190
            // ms and the third at 245 ms. It is computed in each iteration, so every handler
            // captures its own value.
            var animDelay = TimeSpan.FromMilliseconds(80 + tipIndex * 55);
            // WPF can raise Loaded again when an element is re-attached. Each time it does, both
            // animations restart from 0 opacity and a 12 px offset.
            tipCard.Loaded += (_, _) =>
            {
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
                {
                    BeginTime = animDelay,
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                var slideUp = new System.Windows.Media.Animation.DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(320))
                {
                    BeginTime = animDelay,
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                // These animations keep their final value after they finish, so the card stays at
                // opacity 1 and offset 0.
                tipCard.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                // The type test only starts the slide when RenderTransform is still the
                // TranslateTransform that was set above.
                if (tipCard.RenderTransform is System.Windows.Media.TranslateTransform tt)
                    tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideUp);
            };
        }

        return stack;
    }

    /// <summary>
    /// Mutates the post by setting Tips, TipSeverity and TipPreview. With the builder shown, the
    /// list always holds at least the engagement tip and the checklist, so the null branch only
    /// covers an empty list.
    /// </summary>
    private static void AttachPostTips(MarketingPostAnalyticsItem post)
    {
        var tips = BuildPostTips(post);
        post.Tips = tips;
        // critical and warn share the top rank, and the first one in list order wins. For example,
        // if engagement is "warn" and retention is "critical", the engagement tip is chosen
        // because it comes first. If no critical or warn tip exists, the first "good" tip is used,
        // and failing that, the first tip of any kind.
        var primary = tips.FirstOrDefault(t => t.Severity is "critical" or "warn") ?? tips.FirstOrDefault(t => t.Severity == "good") ?? tips.FirstOrDefault();
        if (primary is null)
        {
            post.TipSeverity = "info";
            post.TipPreview = "Klik untuk lihat detail metrik.";
            return;
        }

        post.TipSeverity = primary.Severity;
        // The preview joins the title and body of the chosen tip with an em dash.
        post.TipPreview = $"{primary.Title} — {primary.Body}";
    }

    /// <summary>
    /// Rule groups run in a fixed order: engagement, retention, watch time, save, comment, share,
    /// views per reach, then a checklist. Engagement, retention, watch time, save and the checklist
    /// each add exactly one tip. Comment and share add a tip only when low, and views per reach
    /// adds at most one, so the list holds six to nine tips.
    /// </summary>
    private static List<MarketingAnalyticsTip> BuildPostTips(MarketingPostAnalyticsItem post)
    {
        var tips = new List<MarketingAnalyticsTip>();
        // Reach is clamped to 1 so the rates never divide by zero. With zero reach, each rate
        // becomes the raw count times 100: for example, 3 likes with no other interactions give
        // 300% engagement.
        var reach = Math.Max(post.ReachValue, 1);
        var views = post.ViewsValue;
        var likes = post.LikesValue;
        var comments = post.CommentsValue;
        var saves = post.SavesValue;
        var shares = post.SharesValue;
        // Worked example: reach 1000, likes 20, comments 5, saves 4 and shares 1 give 30 × 100 /
        // 1000 = 3.0%, which is the "warn" band.
        var engagement = (likes + comments + saves + shares) * 100.0 / reach;
        var saveRate = saves * 100.0 / reach;
        var commentRate = comments * 100.0 / reach;
        var shareRate = shares * 100.0 / reach;
        // This uses the unclamped ReachValue, so zero reach gives a ratio of 0, and the
        // views-per-reach rule then adds no tip.
        var viewsPerReach = post.ReachValue > 0 ? (double)views / post.ReachValue : 0;
        // For an estimate, retention is interactions per view, capped at 100, and is 0 when there
        // are no views. For example, 30 interactions over 600 views give 5%, which is "warn".
        // Otherwise the stored RetentionRate is used as is.
        var retention = post.RetentionIsEstimate
            ? (views > 0 ? Math.Min(100, (likes + comments + saves + shares) * 100.0 / Math.Max(views, 1)) : 0)
            : post.RetentionRate;
        var watchSec = post.AvgWatchTimeSeconds;

        // Below 1.5% is critical, below 3.5% is warn, and anything else is good. The "0.##" format
        // drops trailing zeros, so 3.0 prints as "3".
        if (engagement < 1.5)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "critical",
                Title = "Engagement Rate rendah",
                Body = $"Engagement {engagement:0.##}%. Perkuat hook 3 detik pertama, CTA jelas, dan posting di jam aktif audiens."
            });
        else if (engagement < 3.5)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "warn",
                Title = "Engagement bisa naik",
                Body = $"Engagement {engagement:0.##}%. Coba carousel tips, konten serial, atau pertanyaan di caption."
            });
        else
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "good",
                Title = "Engagement bagus",
                Body = $"Engagement {engagement:0.##}%. Pertahankan format visual & caption seperti konten ini."
            });

        // Below 2.5% is critical and below 6% is warn. Only the critical branch words its message
        // differently for an estimated value.
        if (retention < 2.5)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "critical",
                Title = "Retention Rate kecil",
                Body = post.RetentionIsEstimate
                    ? $"Estimasi retensi {retention:0.##}%. Perpendek video, naikkan pacing, teks on-screen di awal."
                    : $"Retensi {retention:0.##}%. Potong bagian lambat dan ganti hook pembuka."
            });
        else if (retention < 6)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "warn",
                Title = "Retention perlu naik",
                Body = $"Retensi {retention:0.##}%. Tambah cliffhanger dan pattern interrupt tiap 2–3 detik."
            });
        else
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "good",
                Title = "Retention sehat",
                Body = $"Retensi {retention:0.##}%. Cocok dilanjutkan jadi part 2 / series."
            });

        // The null check must come first. A null nullable double compares false with 5 and 12, so
        // it would fall through to the last branch, where .Value throws.
        if (watchSec is null)
        {
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "info",
                Title = "Average Watch Time belum tersedia",
                Body = "Platform belum mengirim durasi tonton untuk post ini. Pakai Retention & Engagement sebagai acuan."
            });
        }
        else if (watchSec < 5)
        {
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "critical",
                Title = "Average Watch Time rendah",
                Body = $"Rata-rata {FormatWatchDuration(watchSec.Value)}. Kurangi intro, sampaikan nilai di detik pertama."
            });
        }
        else if (watchSec < 12)
        {
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "warn",
                Title = "Watch Time masih pendek",
                Body = $"Rata-rata {FormatWatchDuration(watchSec.Value)}. Uji A/B dua hook dan tambah subtitle."
            });
        }
        else
        {
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "good",
                Title = "Watch Time solid",
                Body = $"Rata-rata {FormatWatchDuration(watchSec.Value)}. Soft-selling di sepertiga akhir video bisa dicoba."
            });
        }

        // The save rate has a single cutoff of 0.8% of reach, and every post gets either a warn
        // tip or a good tip here.
        if (saveRate < 0.8)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "warn",
                Title = "Save Rate rendah",
                Body = $"Save {saveRate:0.##}%. Buat checklist / before-after / “simpan biar tidak hilang”."
            });
        else
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "good",
                Title = "Save Rate oke",
                Body = $"Save {saveRate:0.##}%. Format ini layak diulang di konten berikutnya."
            });

        // The comment rule has no "good" branch, so this tip only appears when the rate is below
        // 0.3%. The share rule below works the same way with a 0.2% cutoff.
        if (commentRate < 0.3)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "warn",
                Title = "Komentar sepi",
                Body = $"Comment rate {commentRate:0.##}%. Akhiri caption dengan pertanyaan spesifik atau “komen A/B”."
            });

        if (shareRate < 0.2)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "warn",
                Title = "Share Rate rendah",
                Body = $"Share {shareRate:0.##}%. Coba quote kuat, fakta singkat, atau ajakan tag teman."
            });

        // A ratio of 1.8 or more is good, and a ratio strictly between 0 and 0.85 is info. A ratio
        // from 0.85 up to 1.8 adds nothing: for example, 1200 views over 1000 reach gives 1.2 and
        // no tip.
        if (viewsPerReach >= 1.8)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "good",
                Title = "Banyak tayangan ulang",
                Body = $"Views/Reach {viewsPerReach:0.##}×. Buat lanjutan (part 2) dari topik yang sama."
            });
        else if (viewsPerReach > 0 && viewsPerReach < 0.85 && post.ReachValue > 0)
            tips.Add(new MarketingAnalyticsTip
            {
                Severity = "info",
                Title = "Jangkauan > tayangan",
                Body = "Banyak melihat sekilas. Perkuat cover frame & teks pembuka."
            });

        // The checklist is always appended, so it is the last tip in every list.
        tips.Add(new MarketingAnalyticsTip
        {
            Severity = "info",
            Title = "Checklist cepat",
            Body = "Balas komentar 1 jam pertama, simpan sebagai template, jadwalkan versi serupa di Kalender."
        });

        return tips;
    }

    /// <summary>
    /// Values under 60 seconds get one optional decimal, so 7.46 shows as "7.5 dtk". Longer values
    /// are split into whole minutes and a rounded remainder: 125.4 gives floor(2.09) = 2 minutes
    /// and round(5.4) = 5 seconds, shown as "2 m 5 dtk".
    /// </summary>
    private static string FormatWatchDuration(double seconds)
    {
        if (seconds < 60)
            return $"{seconds:0.#} dtk";
        var m = (int)Math.Floor(seconds / 60);
        var s = (int)Math.Round(seconds % 60);
        return $"{m} m {s} dtk";
    }

    /// <summary>
    /// Tries PostedAtDate first in the exact "yyyy-MM-dd" format, using the invariant culture.
    /// Failing that, it parses the text before the first '·' in PostedAt with US English rules and
    /// drops the time part. When neither works, it returns false with the default DateTime.
    /// </summary>
    private static bool TryGetAnalyticsPostDate(MarketingPostAnalyticsItem post, out DateTime date)
    {
        if (!string.IsNullOrWhiteSpace(post.PostedAtDate)
            && DateTime.TryParseExact(post.PostedAtDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date))
            return true;

        if (!string.IsNullOrWhiteSpace(post.PostedAt))
        {
            // Split returns the whole string when '·' is absent, so a PostedAt without the
            // separator is parsed in full.
            var datePart = post.PostedAt.Split('·')[0].Trim();
            if (DateTime.TryParse(datePart, new CultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out date))
            {
                // Truncating to .Date makes this path yield a midnight value, the same form the
                // exact-format branch produces.
                date = date.Date;
                return true;
            }
        }

        date = default;
        return false;
    }

    /// <summary>
    /// Finds the first card whose Platform equals "Instagram", ignoring case, and does nothing if
    /// none exists. Reach, Views, Likes and Comments are replaced by sums over the given posts
    /// only, so any earlier values on the card are lost.
    /// </summary>
    private static void ApplyLiveInstagramSummary(List<MarketingAnalyticsCard> cards,
        List<MarketingPostAnalyticsItem> posts)
    {
        var card = cards.Find(c =>
            string.Equals(c.Platform, "Instagram", StringComparison.OrdinalIgnoreCase));
        if (card is null)
            return;

        card.Reach = posts.Sum(p => p.ReachValue).ToString();
        card.Views = posts.Sum(p => p.ViewsValue).ToString();
        card.Likes = posts.Sum(p => p.LikesValue).ToString();
        card.Comments = posts.Sum(p => p.CommentsValue).ToString();
        // With an empty list, every sum is 0, so the card shows zeros together with the
        // no-live-posts note.
        card.Note = posts.Count == 0
            ? "Belum ada post yang masih tayang."
            : "Dari post Instagram yang masih tayang.";
    }

    /// <summary>
    /// The handler is async void, so the try block is what keeps failures from escaping. The
    /// confirmation dialog blocks until the user answers, and any answer other than Yes returns
    /// before any API call is made.
    /// </summary>
    private async void ResetAnalytics_Click(object sender, RoutedEventArgs e)
    {
        var result = WpfMessageBox.Show(
            "Nolkan jangkauan, tayangan, suka, dan komentar Instagram di aplikasi?\n\nFollowers tidak diubah. Posting baru akan dihitung dari 0.",
            "Mulai dari awal",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // The old error is cleared first, so a message left over from an earlier failure does
            // not remain shown after a successful reset.
            ClearError();
            await App.Api.ResetMarketingAnalyticsAsync();
            // The reload runs only after the reset completes, so the view shows the data after the
            // reset. If the reset throws, the reload is skipped and the message is shown instead.
            await LoadAnalyticsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }
}
