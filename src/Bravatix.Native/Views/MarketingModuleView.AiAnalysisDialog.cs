/*
 * Builds and shows a modal, borderless, full-screen window with AI analysis for one marketing
 * post. It first looks up `_aiPostAnalysisCache` by a key built from the post; on a hit it
 * restores the category, metrics, analysis and chat, otherwise the view starts empty and the
 * metrics come from the post. The method then builds the header, the metric inputs for the post's
 * platform, the result cards and the chat area. An `AiPostAnalysisDialogContext` receives the
 * post, the state and every control that is updated later, and its methods handle every click,
 * drag, load and close. `ShowDialog` blocks the caller until the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView : UserControl
{
    private void ShowAiPostAnalysisDialog(MarketingPostAnalyticsItem post)
    {
        AttachPostTips(post);
        var cacheKey = BuildAiPostCacheKey(post);
        var chatMessages = new ObservableCollection<MarketingAiChatMessage>();
        string? category = null;
        Dictionary<string, object?>? metrics = null;
        MarketingAiAnalysisResult? analysis = null;
        // A cache hit restores the whole session, so reopening the same post shows the earlier
        // analysis and chat without a new request. On a miss, all three stay null and the defaults
        // are filled in when the context is built.
        if (_aiPostAnalysisCache.TryGetValue(cacheKey, out var cached))
        {
            category = cached.Category;
            metrics = cached.Metrics;
            analysis = cached.Analysis;
            // Each cached message is copied into a new object in a new collection. Later chat in
            // this dialog therefore adds to `chatMessages`, not to the cached `Chat` list itself.
            foreach (var msg in cached.Chat)
                chatMessages.Add(new MarketingAiChatMessage { Role = msg.Role, Content = msg.Content });
        }

        // The window is sized and placed on the work area and also maximized, so it covers the
        // screen except the taskbar. Opacity starts at 0, so it stays invisible until something
        // raises it. WPF only accepts `AllowsTransparency = true` together with
        // `WindowStyle.None`; any other style throws when the window is shown.
        var dlg = new Window
        {
            Title = "Analisis AI",
            Width = SystemParameters.WorkArea.Width,
            Height = SystemParameters.WorkArea.Height,
            MinWidth = 720,
            MinHeight = 600,
            Left = SystemParameters.WorkArea.Left,
            Top = SystemParameters.WorkArea.Top,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowState = WindowState.Maximized,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Figtree, Segoe UI"),
            Owner = Window.GetWindow(this),
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Opacity = 0
        };

        var shell = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(0),
            Margin = new Thickness(0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(0),
            ClipToBounds = true
        };

        var dialogShell = new DockPanel();

        var header = new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(15, 118, 110), Color.FromRgb(13, 148, 136), new Point(0, 0.5), new Point(1, 0.5)),
            Padding = new Thickness(22, 16, 18, 16),
            MinHeight = 72
        };

        // `LastChildFill` gives the leftover width to the last child added, which is the title
        // block.
        var headerGrid = new DockPanel { LastChildFill = true };

        var closeBtn = CreateAiHeaderButton("✕", "Tutup");
        closeBtn.Margin = new Thickness(0);

        var maxBtn = CreateAiHeaderButton("⛶", "Fullscreen / kecilkan");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        actions.Children.Add(maxBtn);
        actions.Children.Add(closeBtn);
        // The buttons are docked right and added before the title text, so the text, added last,
        // fills the remaining space. Reversing the order would make the buttons the filling child.
        DockPanel.SetDock(actions, Dock.Right);
        headerGrid.Children.Add(actions);

        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headerText.Children.Add(new TextBlock { Text = "Analisis AI", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        headerText.Children.Add(new TextBlock
        {
            Text = post.PlatformLabel + ", " + (string.IsNullOrWhiteSpace(post.PostedAt) ? "tanpa tanggal" : post.PostedAt),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(204, 240, 240)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        headerGrid.Children.Add(headerText);

        header.Child = headerGrid;
        // The window has no system title bar, so the header is the grab area. It gets a move
        // cursor, and its mouse-down handler is wired further below.
        header.Cursor = Cursors.SizeAll;
        DockPanel.SetDock(header, Dock.Top);
        dialogShell.Children.Add(header);

        // A null platform counts as Instagram, and only the exact lower-cased value "tiktok"
        // selects TikTok. For example, "TikTok" becomes "tiktok" and gives `tiktok_content`.
        // "Facebook" and every other value fall back to `ig_content`.
        var platform = (post.Platform ?? "instagram").ToLowerInvariant();
        var isTikTok = platform == "tiktok";
        var autoCategory = isTikTok ? "tiktok_content" : "ig_content";

        // The niche note comes only from the cache, so on a first open it is empty and shows the
        // hint text.
        var nicheBox = CreateAiManualInput(cached?.NicheNote ?? "", "Mis. kaos custom, DTF, bordir");
        // A metric of zero or less leaves its box empty rather than showing "0". For example,
        // `ReachValue` 0 gives "", and 1520 gives "1520".
        var reachBox = CreateAiManualInput(post.ReachValue > 0 ? post.ReachValue.ToString() : "");
        var viewsBox = CreateAiManualInput(post.ViewsValue > 0 ? post.ViewsValue.ToString() : "");
        var likesBox = CreateAiManualInput(post.LikesValue > 0 ? post.LikesValue.ToString() : "");
        var commentsBox = CreateAiManualInput(post.CommentsValue > 0 ? post.CommentsValue.ToString() : "");
        var savesBox = CreateAiManualInput(post.SavesValue > 0 ? post.SavesValue.ToString() : "");
        var sharesBox = CreateAiManualInput(post.SharesValue > 0 ? post.SharesValue.ToString() : "");

        // Two columns lay the fields out in pairs. Six Instagram fields fill three rows; five
        // TikTok fields also use three rows, with the last cell empty.
        var manualFieldsGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        // The context is created before the rest of the layout because `AddManualField` below
        // needs its grid. The controls built later are assigned to it afterwards. A cached
        // category and metrics take priority. Without them, the category is the platform default
        // and the metrics are built from the post, with an empty niche note when there is no cache
        // entry.
        var ctx = new AiPostAnalysisDialogContext
        {
            owner = this,
            dlg = dlg,
            shell = shell,
            manualFieldsGrid = manualFieldsGrid,
            post = post,
            cacheKey = cacheKey,
            isTikTok = isTikTok,
            autoCategory = autoCategory,
            category = category ?? autoCategory,
            metrics = metrics ?? BuildAiMetricsFromPost(post, autoCategory, cached?.NicheNote ?? ""),
            analysis = analysis,
            chatMessages = chatMessages,
            nicheBox = nicheBox,
            reachBox = reachBox,
            viewsBox = viewsBox,
            likesBox = likesBox,
            commentsBox = commentsBox,
            savesBox = savesBox,
            sharesBox = sharesBox,
        };
        // TikTok gets five fields and no reach field; Instagram and the fallback platforms get
        // six, including reach. The same text boxes are created for both, so an unused `reachBox`
        // still exists in the context.
        if (isTikTok)
        {
            ctx.AddManualField("Views / Impresi", viewsBox);
            ctx.AddManualField("Likes", likesBox);
            ctx.AddManualField("Komentar", commentsBox);
            ctx.AddManualField("Share", sharesBox);
            ctx.AddManualField("Favorit / Save", savesBox);
        }
        else
        {
            ctx.AddManualField("Jangkauan (Reach)", reachBox);
            ctx.AddManualField("Tayangan / Views", viewsBox);
            ctx.AddManualField("Suka", likesBox);
            ctx.AddManualField("Komentar", commentsBox);
            ctx.AddManualField("Simpan (Saves)", savesBox);
            ctx.AddManualField("Share", sharesBox);
        }

        var nicheRow = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        nicheRow.Children.Add(new TextBlock { Text = "Catatan produk / niche (opsional)", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)), Margin = new Thickness(0, 0, 0, 4) });
        nicheRow.Children.Add(nicheBox);

        var analyzeBtn = new Button
        {
            Content = "Analisis sekarang",
            Height = 40,
            MinWidth = 150,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };

        // Manual entry starts collapsed; the toggle button's handler is what shows it.
        var manualPanel = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12),
            Visibility = Visibility.Collapsed
        };
        var manualStack = new StackPanel();
        manualStack.Children.Add(new TextBlock { Text = "Analisis manual", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)) });
        manualStack.Children.Add(new TextBlock { Text = "Ubah angka dari analytics, lalu jalankan analisis ulang.", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap });
        manualStack.Children.Add(nicheRow);
        manualStack.Children.Add(manualFieldsGrid);
        manualStack.Children.Add(analyzeBtn);
        manualPanel.Child = manualStack;

        var toggleManualBtn = new Button
        {
            Content = "Analisis manual",
            Height = 36,
            MinWidth = 140,
            Margin = new Thickness(0, 8, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand,
            Background = Brushes.White,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(153, 246, 228)),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12
        };
        // The status line reflects the state at opening: a waiting message when nothing is cached,
        // and a ready message when a cached analysis exists.
        var statusText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap,
            Text = analysis == null ? "Menganalisis… tips AI sedang disiapkan." : "Analisis siap. Diskusi tips di bawah."
        };

        var diagnosisText = new TextBlock
        {
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            TextWrapping = TextWrapping.Wrap,
            Text = analysis?.Diagnosis ?? ""
        };
        var strengthsList = new ItemsControl { ItemTemplate = CreateAiBulletItemTemplate() };
        var issuesList = new ItemsControl { ItemTemplate = CreateAiBulletItemTemplate() };
        var tipsList = new ItemsControl { ItemTemplate = CreateAiTipItemTemplate() };

        var targetsPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var targetsHeader = new TextBlock
        {
            Text = "TARGET BERIKUTNYA",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        var targetsList = new ItemsControl { ItemTemplate = CreateAiBulletItemTemplate() };
        targetsPanel.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Child = new StackPanel { Children = { targetsHeader, targetsList } }
        });

        var diagnosisCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12),
            Background = new LinearGradientBrush(Color.FromRgb(240, 253, 250), Colors.White, new Point(0, 0), new Point(1, 1)),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "RINGKASAN", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)), Margin = new Thickness(0, 0, 0, 6) },
                    diagnosisText
                }
            }
        };

        var strengthsCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(209, 250, 229)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(153, 236, 253, 245)),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Yang sudah bagus", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(6, 78, 59)), Margin = new Thickness(0, 0, 0, 8) },
                    strengthsList
                }
            }
        };

        var issuesCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(179, 255, 251, 235)),
            Padding = new Thickness(14),
            Margin = new Thickness(6, 0, 0, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Yang perlu diperbaiki", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(69, 26, 3)), Margin = new Thickness(0, 0, 0, 8) },
                    issuesList
                }
            }
        };

        // Two star columns split the width equally. The 6-pixel inner margins of the two cards add
        // up to a 12-pixel gap between them.
        var bulletGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        bulletGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bulletGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(strengthsCard, 0);
        Grid.SetColumn(issuesCard, 1);
        bulletGrid.Children.Add(strengthsCard);
        bulletGrid.Children.Add(issuesCard);

        var tipsCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Tips prioritas", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), Margin = new Thickness(0, 0, 0, 10) },
                    tipsList,
                    targetsPanel
                }
            }
        };

        // The result cards stay collapsed until an analysis exists; with a cached one they are
        // visible from the start.
        var resultPanel = new StackPanel
        {
            Visibility = analysis == null ? Visibility.Collapsed : Visibility.Visible
        };
        resultPanel.Children.Add(diagnosisCard);
        resultPanel.Children.Add(bulletGrid);
        resultPanel.Children.Add(tipsCard);

        // Because `ItemsSource` is the observable collection, every message added to
        // `chatMessages` later appears in the list without rebinding.
        var chatList = new ItemsControl
        {
            ItemsSource = chatMessages,
            ItemTemplate = CreateAiChatItemTemplate()
        };

        // `MaxHeight` keeps a long chat scrolling inside this 280-pixel box instead of making the
        // whole page taller.
        var chatScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10),
            MaxHeight = 280,
            Content = chatList
        };

        var chatBox = new TextBox
        {
            Height = 40,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 13,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
        };

        var sendBtn = new Button
        {
            Content = "Kirim",
            Height = 40,
            MinWidth = 90,
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
        };

        var content = new StackPanel();
        content.Children.Add(BuildAiCompactPostSummary(post));
        content.Children.Add(toggleManualBtn);
        content.Children.Add(manualPanel);
        content.Children.Add(statusText);
        content.Children.Add(resultPanel);

        var chatInputRow = new DockPanel();
        // As in the header, the docked send button is added first so the chat box, added last,
        // fills the rest of the row.
        DockPanel.SetDock(sendBtn, Dock.Right);
        chatInputRow.Children.Add(sendBtn);
        chatInputRow.Children.Add(chatBox);

        var chatSection = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Diskusi tips", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)) },
                    new TextBlock { Text = "Tanya arti tips, minta contoh, atau minta alternatif lain.", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 4, 0, 10) },
                    new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                        CornerRadius = new CornerRadius(8),
                        Margin = new Thickness(0, 0, 0, 10),
                        Child = chatScroll
                    },
                    chatInputRow
                }
            }
        };
        content.Children.Add(chatSection);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(28, 22, 28, 20),
            Content = content
        };

        // The scroll viewer is the last child of `dialogShell`, so it fills everything below the
        // top-docked header.
        dialogShell.Children.Add(scroll);

        shell.Child = dialogShell;
        dlg.Content = shell;
        // These controls are assigned only now, after the layout exists and before `ShowAnalysis`
        // and the event handlers are wired. None of these calls can run while a field is still
        // unset.
        ctx.manualPanel = manualPanel;
        ctx.toggleManualBtn = toggleManualBtn;
        ctx.statusText = statusText;
        ctx.diagnosisText = diagnosisText;
        ctx.strengthsList = strengthsList;
        ctx.issuesList = issuesList;
        ctx.tipsList = tipsList;
        ctx.targetsList = targetsList;
        ctx.targetsPanel = targetsPanel;
        ctx.resultPanel = resultPanel;
        ctx.chatBox = chatBox;
        ctx.sendBtn = sendBtn;
        ctx.chatScroll = chatScroll;
        // Only a cached result is shown here. Without one, the result panel stays collapsed and
        // the status keeps its waiting text.
        if (analysis != null)
            ctx.ShowAnalysis(analysis);

        // All handlers are wired before `ShowDialog`. `Loaded` therefore fires with every handler
        // in place, and `Closed` fires once the user leaves the dialog.
        closeBtn.Click += ctx.OnCloseClick;
        maxBtn.Click += ctx.OnMaximizeToggleClick;
        header.MouseLeftButtonDown += ctx.OnHeaderMouseDown;
        toggleManualBtn.Click += ctx.OnToggleManualClick;
        analyzeBtn.Click += ctx.OnAnalyzeClick;
        sendBtn.Click += ctx.OnSendChatClick;
        dlg.Loaded += ctx.OnDialogLoaded;
        dlg.Closed += ctx.OnDialogClosed;
        // `ShowDialog` blocks until the window closes. Its result is discarded, because the
        // outcome is kept in the context and its handlers, not in a return value.
        _ = dlg.ShowDialog();
    }
}
