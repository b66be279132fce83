/*
 * Builds small WPF pieces for the marketing module view: a header icon button, a metric card, and
 * a parser that turns typed text into numeric metric entries. It also holds the plain row types
 * the view's lists and calendar bind to. Its largest part, AiPostAnalysisDialogContext, keeps
 * every control and piece of state of one AI post-analysis dialog in fields so that its event
 * handlers can share them. On load the dialog fades in and requests an analysis if none is held.
 * The analyze button re-reads the manual metrics and forces a new request. Chat sends wait for an
 * analysis, a category and metrics, and the results and chat go to owner.SaveAiPostCache after
 * successes and again on close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView : UserControl
{
    /// <summary>
    /// Makes a 40x40 button whose content is the glyph centered in a TextBlock, with tip as its
    /// tooltip. The template's visual tree comes from CreateAiHeaderButtonVisualTree, which
    /// replaces the default button chrome. The background is white at alpha 0x30, so whatever lies
    /// behind the button shows through.
    /// </summary>
    internal static Button CreateAiHeaderButton(string glyph, string tip)
    {
        var btn = new Button
        {
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            ToolTip = tip,
            Content = new TextBlock
            {
                Text = glyph,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(0, 1, 0, 0),
            },
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = CreateAiHeaderButtonVisualTree(),
            },
        };
        return btn;
    }

    /// <summary>
    /// Writes target[key] only when raw parses as a number, so blank or unparsable input leaves the
    /// key absent rather than zero. It uses NumberStyles.Any with the invariant culture, so "1,200"
    /// becomes 1200 (the comma is a thousands separator), "1.5" becomes 1.5, and "1.200" becomes
    /// 1.2. A second call with the same key overwrites the first value.
    /// </summary>
    private static void ParseMetric(string key, string raw, Dictionary<string, object?> target)
    {
        // IsNullOrWhiteSpace also covers null, so the Trim below never runs on a null string.
        if (string.IsNullOrWhiteSpace(raw)) return;
        if (double.TryParse(raw.Trim(),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var d))
            target[key] = d;
    }

    /// <summary>
    /// Appends one card to metrics, with the label upper-cased above the large value. A null accent
    /// falls back to the dark default text color. Otherwise accent must be a string ColorConverter
    /// accepts, such as "#16A34A"; an unparsable string makes the conversion throw.
    /// </summary>
    private static void AddMetricCard(string label, string value, string? accent, Panel metrics)
    {
        // The right and bottom margins of 10 keep a gap after each card when several sit side by
        // side or wrap.
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 10, 10),
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = accent == null
                ? new SolidColorBrush(Color.FromRgb(15, 23, 42))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent)),
            Margin = new Thickness(0, 6, 0, 0),
        });
        card.Child = stack;
        metrics.Children.Add(card);
    }

    /// <summary>
    /// Holds a per-platform row whose counts are kept as preformatted strings. They default to "0"
    /// so a platform with no data still shows zeros instead of blanks.
    /// </summary>
    private sealed class AnalyticsPlatformStatRow
    {
        public string Platform { get; set; } = "";
        public string Reach { get; set; } = "0";
        public string Views { get; set; } = "0";
        public string Likes { get; set; } = "0";
        public string Comments { get; set; } = "0";
        public string PostCountLabel { get; set; } = "0 post";
    }

    /// <summary>
    /// Alignment is derived from IsOwn, so a bound template can put the user's own messages on the
    /// right and others on the left without a converter.
    /// </summary>
    private sealed class MarketingDmMessageDisplay
    {
        public string Text { get; init; } = "";
        public string TimeLabel { get; init; } = "";
        public bool IsOwn { get; init; }
        public HorizontalAlignment Alignment => IsOwn ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    /// <summary>
    /// Replies holds more items of the same type, so comments form a tree of any depth. The
    /// init-only setters fix each item's values when it is built.
    /// </summary>
    private sealed class MarketingCommentDisplay
    {
        public string Id { get; init; } = "";
        public string Username { get; init; } = "";
        public string Text { get; init; } = "";
        public string TimeLabel { get; init; } = "";
        public List<MarketingCommentDisplay> Replies { get; init; } = new();
    }

    /// <summary>
    /// Holds one calendar day's summary. Platforms ignores case, so "TikTok" and "tiktok" count
    /// once. Count is set separately and is not computed from Posts.Count.
    /// </summary>
    private sealed class CalendarDayUpload
    {
        public HashSet<string> Platforms { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<CalendarDayPost> Posts { get; } = new();
        public string? CoverUrl { get; set; }
        public int Count { get; set; }
    }

    private sealed class CalendarDayPost
    {
        public string? HistoryId { get; set; }
        public string? ScheduleJobId { get; set; }
        public string Caption { get; set; } = "";
        public List<string> Platforms { get; set; } = new();
        public string StatusLabel { get; set; } = "";
        public string TimeLabel { get; set; } = "";
        public string? PostedAtDate { get; set; }
        public string? CoverUrl { get; set; }
        /// <summary>
        /// Deletion is offered when either identifier is present, so a post known only by its
        /// history entry or only by its schedule job can still be deleted.
        /// </summary>
        public bool CanDelete => !string.IsNullOrWhiteSpace(HistoryId) || !string.IsNullOrWhiteSpace(ScheduleJobId);
    }

    /// <summary>
    /// Type starts as "other" when no type is assigned.
    /// </summary>
    private sealed class MarketingNotifItem
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "other";
        public string Title { get; set; } = "";
        public string WhenLabel { get; set; } = "";
        public string Detail { get; set; } = "";
        public string MetaLabel { get; set; } = "";
        public bool IsUnread { get; set; }
    }

    private sealed class PhotoPreviewItem
    {
        /// <summary>
        /// For a video, PreviewPath stays null so an image bound to it has nothing to load.
        /// FileName keeps only the last path segment, so "C:\media\clip.mp4" gives "clip.mp4".
        /// </summary>
        public PhotoPreviewItem(string path, bool isVideo)
        {
            Path = path;
            IsVideo = isVideo;
            FileName = System.IO.Path.GetFileName(path);
            PreviewPath = isVideo ? null : path;
        }

        public string Path { get; }
        public bool IsVideo { get; }
        public string FileName { get; }
        public string? PreviewPath { get; }
    }

    /// <summary>
    /// Holds the same five pieces the dialog passes to SaveAiPostCache: category, metrics,
    /// analysis, niche note and chat history.
    /// </summary>
    private sealed class AiPostAnalysisCacheEntry
    {
        public string Category { get; set; } = "";
        public Dictionary<string, object?> Metrics { get; set; } = new();
        public MarketingAiAnalysisResult Analysis { get; set; } = new();
        public string NicheNote { get; set; } = "";
        public List<MarketingAiChatMessage> Chat { get; set; } = new();
    }

    private sealed partial class AiPostAnalysisDialogContext
    {
        /// <summary>
        /// These fields are filled by whoever builds the dialog before its handlers run. Of the
        /// controls, only nicheBox is checked for null, in RunAnalysisAsync; the other handlers use
        /// their fields directly.
        /// </summary>
        public Window dlg;
        public Border shell;
        public UniformGrid manualFieldsGrid;
        public Border manualPanel;
        public Button toggleManualBtn;
        public TextBlock diagnosisText;
        public ItemsControl strengthsList;
        public ItemsControl issuesList;
        public ItemsControl tipsList;
        public ItemsControl targetsList;
        public StackPanel targetsPanel;
        public StackPanel resultPanel;
        public TextBox nicheBox;
        /// <summary>
        /// Chooses which boxes ReadManualMetrics reads; reachBox is read only when this is false.
        /// </summary>
        public bool isTikTok;
        public TextBox viewsBox;
        public TextBox likesBox;
        public TextBox commentsBox;
        public TextBox sharesBox;
        public TextBox savesBox;
        public TextBox reachBox;
        /// <summary>
        /// Stays null until a response carries an analysis. OnSendChatClick and the save steps
        /// check it before use.
        /// </summary>
        public MarketingAiAnalysisResult analysis;
        public TextBlock statusText;
        public TextBox chatBox;
        public Button sendBtn;
        /// <summary>
        /// Becomes "unknown" when a forced or manual run finds no metrics. Otherwise it takes
        /// autoCategory, and it is replaced by the response's category when one is returned.
        /// </summary>
        public string category;
        public string autoCategory;
        public Dictionary<string, object?> metrics;
        public MarketingPostAnalyticsItem post;
        public System.Collections.ObjectModel.ObservableCollection<MarketingAiChatMessage> chatMessages;
        public MarketingModuleView owner;
        public string cacheKey;
        public ScrollViewer chatScroll;

        internal void OnCloseClick(object sender, RoutedEventArgs e) => dlg.Close();

        /// <summary>
        /// Toggles between a floating rounded window and full-screen. When restoring, it caps the
        /// size to the work area less 40 and centers it. For example, a 1366x728 work area gives a
        /// width of min(980, 1326) = 980 and a height of min(860, 688) = 688, so Left is the
        /// work-area left plus 193 and Top is the top plus 20.
        /// </summary>
        internal void OnMaximizeToggleClick(object sender, RoutedEventArgs e)
        {
            if (dlg.WindowState == WindowState.Maximized)
            {
                // Specified modal width/height and centered on work area
                dlg.WindowState = WindowState.Normal;
                dlg.Width = Math.Min(980, SystemParameters.WorkArea.Width - 40);
                dlg.Height = Math.Min(860, SystemParameters.WorkArea.Height - 40);
                dlg.Left = SystemParameters.WorkArea.Left +
                    (SystemParameters.WorkArea.Width - dlg.Width) / 2;
                dlg.Top = SystemParameters.WorkArea.Top +
                    (SystemParameters.WorkArea.Height - dlg.Height) / 2;
                // The shell's corner radius, margin, border and shadow return only in the windowed
                // state. Maximizing removes them so the content reaches the screen edges.
                shell.CornerRadius = new CornerRadius(8);
                shell.Margin = new Thickness(12);
                shell.BorderThickness = new Thickness(1);
                shell.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 36,
                    ShadowDepth = 8,
                    Opacity = 0.22,
                    Direction = 270,
                    Color = Colors.Black,
                };
            }
            else
            {
                // Edge to edge of the monitor, no border/rounded corners
                dlg.WindowState = WindowState.Maximized;
                shell.CornerRadius = new CornerRadius(0);
                shell.Margin = new Thickness(0);
                shell.BorderThickness = new Thickness(0);
                shell.Effect = null;
            }
        }

        /// <summary>
        /// Lets the user drag the window by its header, except when the window is maximized or the
        /// press began inside a Button. To detect a button, it walks up the visual parents so that
        /// clicks on header buttons still reach them.
        /// </summary>
        internal void OnHeaderMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
            if (dlg.WindowState == WindowState.Maximized) return;
            if (e.OriginalSource is DependencyObject d)
            {
                while (d != null)
                {
                    if (d is Button) return;
                    d = System.Windows.Media.VisualTreeHelper.GetParent(d);
                }
            }
            // DragMove throws if the left button is no longer pressed; any exception it raises is
            // dropped here.
            try { dlg.DragMove(); } catch { }
        }

        /// <summary>
        /// Wraps the label above the box in a column and adds it to the UniformGrid, so fields fill
        /// the grid cells in the order of the calls.
        /// </summary>
        internal void AddManualField(string label, TextBox box)
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 10, 12) };
            col.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 4),
            });
            col.Children.Add(box);
            manualFieldsGrid.Children.Add(col);
        }

        internal void OnToggleManualClick(object sender, RoutedEventArgs e)
        {
            var show = manualPanel.Visibility != Visibility.Visible;
            manualPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            toggleManualBtn.Content = show ? "Sembunyikan input manual" : "Analisis manual";
        }

        /// <summary>
        /// Shows one-line placeholders when there are no strengths or no issues. Tips are numbered
        /// from 1, so tips A and B show as "1. A" and "2. B". The targets panel is hidden when
        /// there are no targets, and the result panel is revealed last.
        /// </summary>
        internal void ShowAnalysis(MarketingAiAnalysisResult r)
        {
            diagnosisText.Text = r.Diagnosis;
            strengthsList.ItemsSource = r.Strengths.Count > 0 ? r.Strengths : [ "Belum ada poin kuat yang menonjol dari data ini." ];
            issuesList.ItemsSource = r.Issues.Count > 0 ? r.Issues : [ "Tidak ada isu mencolok dari data yang diisi." ];
            var items = r.Tips.Select((t, i) => new MarketingAiTipItem { Title = $"{i + 1}. {t.Title}", Detail = t.Detail }).ToList();
            tipsList.ItemsSource = items;
            targetsList.ItemsSource = r.Targets;
            targetsPanel.Visibility = r.Targets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            resultPanel.Visibility = Visibility.Visible;
        }

        internal string GetNicheNote() => nicheBox.Text?.Trim() ?? "";

        /// <summary>
        /// Keys ignore case. TikTok posts skip reach, and other posts read all six boxes. Boxes
        /// that fail ParseMetric add nothing, and a non-blank niche note is added as niche_note.
        /// </summary>
        internal Dictionary<string, object?> ReadManualMetrics()
        {
            var m = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (isTikTok)
            {
                MarketingModuleView.ParseMetric("views", viewsBox.Text, m);
                MarketingModuleView.ParseMetric("likes", likesBox.Text, m);
                MarketingModuleView.ParseMetric("comments", commentsBox.Text, m);
                MarketingModuleView.ParseMetric("shares", sharesBox.Text, m);
                MarketingModuleView.ParseMetric("saves", savesBox.Text, m);
            }
            else
            {
                MarketingModuleView.ParseMetric("reach", reachBox.Text, m);
                MarketingModuleView.ParseMetric("views", viewsBox.Text, m);
                MarketingModuleView.ParseMetric("likes", likesBox.Text, m);
                MarketingModuleView.ParseMetric("comments", commentsBox.Text, m);
                MarketingModuleView.ParseMetric("saves", savesBox.Text, m);
                MarketingModuleView.ParseMetric("shares", sharesBox.Text, m);
            }
            if (!string.IsNullOrWhiteSpace(GetNicheNote()))
                m["niche_note"] = GetNicheNote();
            return m;
        }

        /// <summary>
        /// First stores the niche note in App.Config and saves it. A forced or manual run then
        /// rebuilds metrics from the boxes. A plain run, as on load, sends the metrics and category
        /// already held, which may be null or empty.
        /// </summary>
        internal async Task RunAnalysisAsync(bool force, bool fromManual)
        {
            if (nicheBox != null)
            {
                App.Config.NicheNote = nicheBox.Text?.Trim() ?? "";
                App.Config.Save();
            }
            if (fromManual || force)
            {
                metrics = ReadManualMetrics();
                // Count includes a niche_note entry, so category becomes "unknown" only when every
                // box is blank and the niche note is blank. With views "500" alone, Count is 1 and
                // autoCategory is used.
                category = metrics.Count > 0 ? autoCategory : "unknown";
                var autoNote = owner.BuildNicheAutoNote(post, autoCategory, App.Config.NicheNote);
                var merged = MarketingModuleView.NicheNotes.Merge(App.Config.NicheNote, autoNote);
                // The niche_note from ReadManualMetrics is replaced by the merge of the saved note
                // and the auto note. When Count is 0 there is nothing to remove.
                if (metrics.Count > 0)
                    metrics["niche_note"] = merged;
                else
                    metrics.Remove("niche_note");
            }

            statusText.Text = force || fromManual
                ? "AI sedang menganalisis..."
                : "Memuat analisis...";
            statusText.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            // Both panels are hidden while the request runs, so results from an earlier run are
            // not shown as if they were current.
            resultPanel.Visibility = Visibility.Collapsed;
            targetsPanel.Visibility = Visibility.Collapsed;

            try
            {
                var request = owner.BuildPostAnalysisRequest(post, category, metrics, force);
                var resp = await App.Api.AnalyzeMarketingContentAiAsync(request);
                // On failure, the previous analysis, category and chat stay as they were; only the
                // status text changes.
                if (!resp.Success || resp.Analysis == null)
                {
                    statusText.Text = resp.Error ?? "Analisis gagal.";
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    return;
                }

                category = resp.Category ?? category;
                analysis = resp.Analysis;
                // The chat list is replaced by the chat carried in the response's ExtraData,
                // rather than appended to.
                chatMessages.Clear();
                foreach (var msg in owner.ParseAiPostChatMessages(resp.ExtraData?.Chat))
                    chatMessages.Add(msg);
                // The cache wording is shown only when the response came from the cache and the
                // run was not forced.
                statusText.Text = resp.FromCache && !force
                    ? "Hasil dari cache (tersimpan di PC ini)."
                    : $"Analisis {resp.Category ?? category}. Hasil disimpan di PC ini.";
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                ShowAnalysis(analysis);
                // On the load path, metrics or category can still be missing, so nothing is saved
                // in that case.
                if (metrics != null && !string.IsNullOrWhiteSpace(category))
                    owner.SaveAiPostCache(cacheKey, category, metrics, analysis, chatMessages, GetNicheNote());
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            }
        }

        /// <summary>
        /// This is an async void handler, so it only awaits. Failures during the request are shown
        /// through statusText by RunAnalysisAsync.
        /// </summary>
        internal async void OnAnalyzeClick(object sender, RoutedEventArgs e)
        {
            await RunAnalysisAsync(force: true, fromManual: true);
        }

        internal async void OnSendChatClick(object sender, RoutedEventArgs e)
        {
            // Rejects an empty message first, then refuses to send until an analysis, a category
            // and metrics are all present.
            var text = chatBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(text))
            {
                statusText.Text = "Isi pesan chat dulu.";
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                return;
            }
            if (analysis == null || string.IsNullOrWhiteSpace(category) || metrics == null)
            {
                statusText.Text = "Tunggu analisis selesai dulu.";
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(217, 119, 6));
                return;
            }

            try
            {
                // The history snapshot is taken before the user's message is added, so the new
                // text is sent once as its own argument and not also inside the history.
                var history = chatMessages.ToList();
                chatMessages.Add(new MarketingAiChatMessage { Role = "user", Content = text });
                chatBox.Text = "";
                // The send button stays disabled during the request to block double sends, and
                // every exit path after this line enables it again. On failure, the user's message
                // stays in the list and the box remains cleared.
                sendBtn.IsEnabled = false;

                var resp = await App.Api.ChatMarketingContentAiAsync(
                    category,
                    metrics,
                    analysis,
                    history,
                    text
                );
                if (!resp.Success || string.IsNullOrWhiteSpace(resp.Reply))
                {
                    statusText.Text = resp.Error ?? "Chat AI gagal.";
                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    sendBtn.IsEnabled = true;
                    return;
                }

                chatMessages.Add(new MarketingAiChatMessage { Role = "assistant", Content = resp.Reply });
                // After each reply, the chat including the new exchange is passed to
                // SaveAiPostCache, and the view scrolls to the latest message.
                owner.SaveAiPostCache(cacheKey, category, metrics, analysis, chatMessages, GetNicheNote());
                chatScroll.ScrollToEnd();
                sendBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                sendBtn.IsEnabled = true;
            }
        }

        internal async void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            // Fades the dialog's opacity from 0 to 1 over 220 ms with an ease-out curve.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            };
            dlg.BeginAnimation(UIElement.OpacityProperty, anim);

            // Skips the request when an analysis is already assigned before the dialog loads.
            if (analysis == null)
                await RunAnalysisAsync(force: false, fromManual: false);
        }

        internal void OnDialogClosed(object sender, EventArgs e)
        {
            // Uses the same guard as the save in RunAnalysisAsync. The niche note is read from the
            // box at the moment of closing.
            if (analysis != null && !string.IsNullOrWhiteSpace(category) && metrics != null)
                owner.SaveAiPostCache(cacheKey, category, metrics, analysis, chatMessages, GetNicheNote());
        }
    }
}
