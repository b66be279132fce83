/*
 * Builds the reconciliation summary window entirely in code: a header with the title and channel
 * name, two bordered cards of count rows taken from the response, and a footer with a close
 * button. Shared static brushes and three helper builders keep the styling consistent, and the
 * constructor composes them into a DockPanel whose child order decides the layout. The window is
 * borderless and fixed width, grows in height to fit its content, and closes through the button,
 * Enter or Escape.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Metric summary popup shown after the Shopee/TikTok reconciliation run:
/// a small, read-only grid of labelled counts under a bold title, closed from the footer.
/// </summary>
public sealed class MarketplaceReconciliationWindow : Window
{
    /// <summary>
    /// These brushes are static and shared by every instance and helper below, so a change here
    /// restyles all of them.
    /// </summary>
    private static readonly SolidColorBrush Ink = MakeBrush(15, 23, 42);
    private static readonly SolidColorBrush SoftSlate = MakeBrush(100, 116, 139);
    private static readonly SolidColorBrush SoftGray = MakeBrush(71, 85, 105);
    private static readonly SolidColorBrush SoftBorder = MakeBrush(226, 232, 240);
    private static readonly SolidColorBrush SoftField = MakeBrush(248, 250, 252);
    private static readonly SolidColorBrush SoftAccent = MakeBrush(37, 99, 235);

    public MarketplaceReconciliationWindow(string channel, MarketplaceReconciliationResponse data)
    {
        // Only "tiktok", compared case-insensitively, selects the TikTok label; any other value,
        // null included, shows Shopee.
        var label = string.Equals(channel, "tiktok", StringComparison.OrdinalIgnoreCase) ? "TikTok Shop" : "Shopee";
        Title = "Rekonsiliasi";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // With no window chrome there is no title bar or system close button, so the footer button
        // and the key handler are the only ways to close.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        Background = Brushes.White;
        BorderBrush = SoftBorder;
        BorderThickness = new Thickness(1);
        FontFamily = new FontFamily("Figtree, Segoe UI");

        var root = new DockPanel { Margin = new Thickness(20) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        // The header and footer are docked and added before the content because DockPanel's last
        // child fills the remaining space; adding content earlier would leave the footer floating
        // in the middle.
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock
        {
            Text = "Rekonsiliasi",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
        });
        header.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = SoftSlate,
            Margin = new Thickness(0, 2, 0, 0),
        });
        root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);

        var closeBtn = MakeButton("Tutup", primary: true, height: 34, minWidth: 88);
        // Being both default and cancel, the button is clicked by Enter as well as Escape.
        closeBtn.IsDefault = true;
        closeBtn.IsCancel = true;
        closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
        closeBtn.Click += (_, _) => Close();
        footer.Children.Add(closeBtn);
        root.Children.Add(footer);

        var content = new StackPanel();
        content.Children.Add(SectionCard(
            ("Pesanan", data.OrdersTotal),
            ("Fee lengkap", data.FeesComplete),
            ("Fee sebagian", data.FeesPartial),
            ("Fee kosong", data.FeesMissing)));
        content.Children.Add(SectionCard(
            ("Retur belum koreksi", data.ReturnsPendingSaleCorrection),
            ("Settlement cocok", data.SettlementMatched),
            ("Settlement belum", data.SettlementUnmatched),
            ("Escrow belum cair", data.EscrowOpen)));

        root.Children.Add(content);
        Content = root;
        // Enter and Escape are also handled here so the window closes even when the button does
        // not have focus; marking them handled stops them from reaching other handlers.
        KeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Escape or System.Windows.Input.Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Builds one bordered card with a row per tuple, in the order given; only the last row drops
    /// its bottom gap, and an empty array yields an empty card.
    /// </summary>
    private static Border SectionCard(params (string Label, int Value)[] rows)
    {
        var stack = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            stack.Children.Add(MetricRow(rows[i].Label, rows[i].Value, isLast: i == rows.Length - 1));
        }

        var border = new Border
        {
            Background = SoftField,
            BorderBrush = SoftBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = stack
        };
        return border;
    }

    private static DockPanel MetricRow(string label, int value, bool isLast)
    {
        var row = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, isLast ? 0 : 6),
        };
        var valueText = new TextBlock
        {
            Text = value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("id-ID")),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Segoe UI"),
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // The value is docked right and added before the label so the label takes the remaining
        // width and is trimmed with an ellipsis instead of pushing the number out.
        DockPanel.SetDock(valueText, Dock.Right);
        row.Children.Add(valueText);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = SoftGray,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return row;
    }

    private static Button MakeButton(string text, bool primary, double height, double minWidth)
    {
        var button = new Button
        {
            Content = text,
            Height = height,
            MinWidth = minWidth,
            Padding = new Thickness(14, 0, 14, 0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = primary ? Brushes.White : Ink,
        };
        // Replaces the default button chrome with a plain rounded Border; the template has no
        // triggers, so hover and pressed states change nothing visually.
        var template = new FrameworkElementFactory(typeof(Border));
        template.SetValue(Border.BackgroundProperty, primary ? SoftAccent : Brushes.White);
        template.SetValue(Border.BorderBrushProperty, primary ? SoftAccent : SoftBorder);
        template.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        template.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // Binding the Border's padding to the button's Padding keeps the 14-pixel side spacing set
        // above.
        template.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(content);
        button.Template = new ControlTemplate(typeof(Button)) { VisualTree = template };
        return button;
    }

    /// <summary>
    /// Creates a solid brush from RGB components with full opacity.
    /// </summary>
    private static SolidColorBrush MakeBrush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));
}
