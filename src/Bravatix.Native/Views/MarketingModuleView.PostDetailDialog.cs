/*
 * Opens a borderless, semi-transparent modal window that shows one analytics post's detail and
 * tips when a post card is clicked. The click handler takes the post from the clicked element's
 * Tag, or from its DataContext if the Tag is not a post, and passes it to ShowAnalyticsPostDetail.
 * That method calls AttachPostTips before building anything, so the footer reads post.Tips.Count
 * only after that call. The window is built in code: a rounded, shadowed shell holding a DockPanel
 * with a header, a footer and a scrolling body from BuildAnalyticsPostDetailPanel. It starts
 * invisible, fades and scales in once loaded, and ShowDialog blocks until one of the close buttons
 * closes it.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Fonts;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView : UserControl
{
    private void AnalyticsPostCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Tag and DataContext exist only on FrameworkElement, so any other sender is ignored.
        if (sender is not FrameworkElement element)
            return;

        // Tag is checked first; if it is null or holds some other type, the DataContext is tried
        // instead.
        var post = element.Tag as MarketingPostAnalyticsItem
                   ?? element.DataContext as MarketingPostAnalyticsItem;
        if (post is null)
            return;

        // The click is marked handled only once a post is found, so clicks with no post still
        // bubble up to parent handlers.
        e.Handled = true;
        ShowAnalyticsPostDetail(post);
    }

    private void ShowAnalyticsPostDetail(MarketingPostAnalyticsItem post)
    {
        // This runs before any layout is built, because both the footer's tip count and the detail
        // panel read from the post.
        AttachPostTips(post);

        // WPF requires WindowStyle.None when AllowsTransparency is true. The transparent
        // background, together with the shell's 18px margin, leaves room for the drop shadow.
        // Opacity starts at 0 so the window stays hidden until the Loaded fade.
        var dlg = new Window
        {
            Title = "Detail konten & tips",
            Width = 760,
            Height = 780,
            MinWidth = 680,
            MinHeight = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Figtree, Segoe UI"),
            Owner = Window.GetWindow(this),
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Opacity = 0
        };

        // Outer shell (rounded, with drop shadow).
        var shell = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(18),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 36,
                ShadowDepth = 8,
                Opacity = 0.22,
                Direction = 270,
                Color = Colors.Black
            },
            ClipToBounds = true
        };

        // With the DockPanel default LastChildFill, the header and footer are docked first, and
        // the scroll viewer, added last, fills the space left between them.
        var outer = new DockPanel { Margin = new Thickness(0) };

        // Header — dark navy with title + close X.
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            Padding = new Thickness(22, 16, 16, 16)
        };
        var headerDock = new DockPanel();
        var closeBtn = new Button
        {
            Content = "✕",
            Width = 36,
            Height = 36,
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Closing the window makes the ShowDialog call at the end of this method return.
        closeBtn.Click += (_, _) => dlg.Close();
        // The button is docked right before the title text is added, so the text fills the width
        // to its left.
        DockPanel.SetDock(closeBtn, Dock.Right);
        headerDock.Children.Add(closeBtn);

        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headerText.Children.Add(new TextBlock
        {
            Text = "Detail konten & tips",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        });
        // A blank or whitespace date shows a placeholder instead. For example, PlatformLabel
        // "Instagram" with an empty PostedAt gives "Instagram, tanpa tanggal".
        headerText.Children.Add(new TextBlock
        {
            Text = post.PlatformLabel + ", " + (string.IsNullOrWhiteSpace(post.PostedAt) ? "tanpa tanggal" : post.PostedAt),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        headerDock.Children.Add(headerText);
        header.Child = headerDock;
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);

        // Footer — Tutup button and optional permalink shortcut.
        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 14, 22, 14)
        };
        var footerDock = new DockPanel();
        var tutupBtn = new Button
        {
            Content = "Tutup",
            Height = 42,
            MinWidth = 120,
            Padding = new Thickness(18, 0, 18, 0),
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        tutupBtn.Click += (_, _) => dlg.Close();
        // Right-docked children stack inward from the right edge. Tutup is added first and sits
        // outermost, so the link button lands to its left, with its 10px right margin as the gap.
        DockPanel.SetDock(tutupBtn, Dock.Right);
        footerDock.Children.Add(tutupBtn);

        // The link button is created only when the post has a non-blank permalink.
        if (!string.IsNullOrWhiteSpace(post.Permalink))
        {
            var linkBtn = new Button
            {
                Content = "Buka di sosmed →",
                Height = 42,
                MinWidth = 160,
                Margin = new Thickness(0, 0, 10, 0),
                Padding = new Thickness(16, 0, 16, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            linkBtn.Click += (_, _) =>
            {
                // UseShellExecute hands the permalink to the system's default handler. Any
                // exception is swallowed, so a failed launch leaves the dialog open and silent.
                try { Process.Start(new ProcessStartInfo(post.Permalink) { UseShellExecute = true }); }
                catch { }
            };
            DockPanel.SetDock(linkBtn, Dock.Right);
            footerDock.Children.Add(linkBtn);
        }

        // As the last footer child, this text fills the space left of the buttons.
        footerDock.Children.Add(new TextBlock
        {
            Text = $"{post.Tips.Count} tips untuk konten ini",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
            VerticalAlignment = VerticalAlignment.Center
        });

        footer.Child = footerDock;
        DockPanel.SetDock(footer, Dock.Bottom);
        outer.Children.Add(footer);

        // Body — scrollable post detail panel.
        var detail = BuildAnalyticsPostDetailPanel(post);
        // Auto shows the scrollbar only when the detail panel is taller than the space between the
        // header and the footer.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(22, 20, 22, 8),
            Content = detail
        };
        outer.Children.Add(scroll);

        shell.Child = outer;
        dlg.Content = shell;

        // Pop-in animation: fade 0→1 + scale 0.96→1.
        dlg.Loaded += (_, _) =>
        {
            // The whole window's opacity is animated from the 0 it was created with.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            dlg.BeginAnimation(Window.OpacityProperty, fade);

            // The transform is set here and centred on the shell, so the shell grows outward from
            // its middle rather than from its top-left corner.
            shell.RenderTransform = new System.Windows.Media.ScaleTransform(0.96, 0.96);
            shell.RenderTransformOrigin = new Point(0.5, 0.5);
            var scaleAnim = new DoubleAnimation(0.96, 1.0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            shell.RenderTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnim);
            // A clone of the same animation drives Y, so both axes go from 0.96 to 1 together over
            // 260 ms, 40 ms longer than the fade.
            shell.RenderTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnim.Clone());
        };

        // This blocks until the dialog closes; the Loaded animation runs while it is showing.
        dlg.ShowDialog();
    }
}
