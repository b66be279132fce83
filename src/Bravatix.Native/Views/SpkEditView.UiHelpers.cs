/*
 * Static factory helpers for the SPK edit view build new, pre-styled WPF elements: buttons in
 * several styles, a white card panel, section labels, two-part label/value text lines and a
 * coloured tile used when a logo image can't be loaded. All their colours pass through Hex, which
 * turns a hex string into a new SolidColorBrush. The image helpers wrap NativeImageLoader and
 * differ only in how they report a failed load. Each helper returns a fresh element, so callers
 * must set children, handlers and placement themselves, and the only shared state is the read-only
 * size list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Path = System.IO.Path;
using MediaPoint = System.Windows.Point;

namespace Bravatix.Native.Views;

/// <summary>
/// Hub Edit SPK native — sidebar Layout / Mockup / Produk / Catatan + footer.
/// </summary>
public sealed partial class SpkEditView : UserControl
{
    /// <summary>Fallback tipe huruf/simbol bila logo PNG gagal dimuat.</summary>
    private static FrameworkElement LogoFallback(string name, double width, double height)
    {
        // The tile takes the exact requested size, with a sky-blue background and slightly rounded
        // corners.
        var tile = new Border
        {
            Width = width,
            Height = height,
            Background = Hex("#0EA5E9"),
            CornerRadius = new CornerRadius(4),
        };
        // Names longer than eight characters are cut to their first eight, so "LongerName" shows
        // as "LongerNa". The shortened text wraps and is centred inside a 2-pixel margin.
        tile.Child = new TextBlock
        {
            Text = name.Length > 8 ? name[..8] : name,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 9,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new Thickness(2),
        };
        return tile;
    }

    /// <summary>
    /// Square form of the fallback tile, so a size of 40 gives a 40 by 40 tile.
    /// </summary>
    private static FrameworkElement LogoFallback(string name, double size) =>
        LogoFallback(name, size, size);

    /// <summary>
    /// Builds one TextBlock from two runs, so the label and the value share a line but keep
    /// separate styles.
    /// </summary>
    private static TextBlock CustLine(string label, string value)
    {
        var tb = new TextBlock
        {
            FontSize = 13,
            Margin = new Thickness(0, 1, 0, 1),
        };
        // The label run is semibold slate grey, which sets it apart from the darker value that
        // follows.
        tb.Inlines.Add(new Run(label)
        {
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Hex("#64748B"),
        });
        // A single space is put before the value, so label "Kota:" with value "A" renders as
        // "Kota: A".
        tb.Inlines.Add(new Run(" " + value)
        {
            Foreground = Hex("#0F172A"),
        });
        return tb;
    }

    /// <summary>
    /// Text is uppercased with invariant culture rules, so the label looks the same whatever the
    /// current UI culture is.
    /// </summary>
    private static TextBlock SecLabel(string t) => new()
    {
        Text = t.ToUpperInvariant(),
        FontSize = 11,
        FontWeight = System.Windows.FontWeights.Bold,
        Foreground = Hex("#475569"),
        Margin = new Thickness(2, 0, 0, 8),
    };

    /// <summary>
    /// A white rounded card with a 1-pixel border and 12-pixel padding; the caller must assign
    /// Child.
    /// </summary>
    private static Border PanelBox() => new()
    {
        Background = System.Windows.Media.Brushes.White,
        BorderBrush = Hex("#E2E8F0"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12),
    };

    /// <summary>
    /// A borderless 22 by 22 button showing a red "x". The font is set explicitly so the glyph
    /// keeps the same size.
    /// </summary>
    private static Button SoftX() => new()
    {
        Content = "x",
        Width = 22,
        Height = 22,
        Background = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Foreground = Hex("#EF4444"),
        FontSize = 13,
        FontWeight = System.Windows.FontWeights.Bold,
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        Cursor = System.Windows.Input.Cursors.Hand,
        Padding = new Thickness(0),
    };

    /// <summary>
    /// Same footprint as SoftX, but shows a blue "+" in a larger font with its content centred in
    /// both directions.
    /// </summary>
    private static Button SoftPlus() => new()
    {
        Content = "+",
        Width = 22,
        Height = 22,
        Background = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Foreground = Hex("#2563EB"),
        FontSize = 16,
        FontWeight = System.Windows.FontWeights.Bold,
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        Cursor = System.Windows.Input.Cursors.Hand,
        Padding = new Thickness(0),
        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
    };

    /// <summary>
    /// The compact flag shrinks the padding from 12,6 to 8,4 and the font size from 12 to 10.
    /// </summary>
    private static Button OutlinePill(string text, bool compact = false) => new()
    {
        Content = text,
        Background = Hex("#EFF6FF"),
        BorderBrush = Hex("#93C5FD"),
        BorderThickness = new Thickness(1),
        Foreground = Hex("#1D4ED8"),
        Padding = compact ? new Thickness(8, 4, 8, 4) : new Thickness(12, 6, 12, 6),
        FontWeight = System.Windows.FontWeights.SemiBold,
        FontSize = compact ? 10 : 12,
        Cursor = System.Windows.Input.Cursors.Hand,
    };

    private static Button OrangeBtn(string text) => new()
    {
        Content = text,
        Background = Hex("#F59E0B"),
        Foreground = System.Windows.Media.Brushes.White,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(10, 4, 10, 4),
        FontWeight = System.Windows.FontWeights.Bold,
        FontSize = 11,
        Cursor = System.Windows.Input.Cursors.Hand,
    };

    private static Button FootOutline(string text) => new()
    {
        Content = text,
        Background = System.Windows.Media.Brushes.White,
        BorderBrush = Hex("#334155"),
        BorderThickness = new Thickness(1.5),
        Foreground = Hex("#0F172A"),
        Padding = new Thickness(16, 9, 16, 9),
        FontWeight = System.Windows.FontWeights.Bold,
        FontSize = 13,
        Cursor = System.Windows.Input.Cursors.Hand,
        MinWidth = 110,
    };

    /// <summary>
    /// The color argument goes through Hex, so it must be a colour string such as "#16A34A". Its
    /// minimum width is 100, compared with 110 for FootOutline.
    /// </summary>
    private static Button FootSolid(string text, string color) => new()
    {
        Content = text,
        Background = Hex(color),
        Foreground = System.Windows.Media.Brushes.White,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(16, 9, 16, 9),
        FontWeight = System.Windows.FontWeights.Bold,
        FontSize = 13,
        Cursor = System.Windows.Input.Cursors.Hand,
        MinWidth = 100,
    };

    /// <summary>
    /// Throws when the loader returns null. Callers that have a fallback, such as LogoFallback, use
    /// TryCreateImage instead.
    /// </summary>
    private static Image CreateImage(string url) =>
        NativeImageLoader.CreateImage(url)
        ?? throw new InvalidOperationException($"Gagal memuat gambar: {url}");

    /// <summary>
    /// Returns null when loading fails, which leaves the caller free to choose a placeholder.
    /// </summary>
    private static Image? TryCreateImage(string url) => NativeImageLoader.CreateImage(url);

    private static string Abs(string url) => NativeImageLoader.AbsoluteUrl(url);

    /// <summary>
    /// Seven garment sizes, ordered from smallest to largest.
    /// </summary>
    private static readonly string[] GarmentSizeOptions = { "XS", "S", "M", "L", "XL", "XXL", "3XL" };

    /// <summary>
    /// ColorConverter.ConvertFromString accepts forms such as "#RRGGBB" and throws on text it
    /// cannot parse. Each call creates a new brush.
    /// </summary>
    private static SolidColorBrush Hex(string hex) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
