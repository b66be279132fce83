/*
 * Holds frozen shared brushes, the app font lookup and a style lookup, plus helpers that give
 * buttons a primary or secondary look and wrap content in a bordered card. Both button helpers set
 * their colours first and then share ApplyShape for border width, font, padding and a hand cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravatix.Native.Views;

/// <summary>The app's shared brushes and button looks for views that build their UI in code.</summary>
public static class UiTheme
{
    /// <summary>
    /// Brushes are frozen once when the type initializes, which makes them read-only and usable
    /// from any thread, so every view can share one instance.
    /// </summary>
    public static readonly SolidColorBrush Brand = Freeze("#F97316");
    public static readonly SolidColorBrush Brand50 = Freeze("#FFF7ED");
    public static readonly SolidColorBrush Brand700 = Freeze("#C2410C");
    public static readonly SolidColorBrush TextTitle = Freeze("#0F172A");
    public static readonly SolidColorBrush TextPrimary = Freeze("#1E293B");
    public static readonly SolidColorBrush TextMuted = Freeze("#64748B");
    public static readonly SolidColorBrush BorderSubtle = Freeze("#E2E8F0");
    public static readonly SolidColorBrush Surface = Freeze("#FFFFFF");
    public static readonly SolidColorBrush PageBg = Freeze("#F8FAFC");
    public static readonly SolidColorBrush Danger = Freeze("#DC2626");

    /// <summary>
    /// Looked up on every access. Falls back to Segoe UI when there is no application, or when the
    /// FigtreeFont resource is missing or is not a FontFamily.
    /// </summary>
    public static FontFamily Font =>
        Application.Current?.TryFindResource("FigtreeFont") as FontFamily ?? new FontFamily("Segoe UI");

    /// <summary>A style from the app resources (App.xaml), or null when it is not defined.</summary>
    public static Style? Style(string key) => Application.Current?.TryFindResource(key) as Style;

    /// <summary>
    /// Colours are set as local values, which take precedence over any style setters for those
    /// properties.
    /// </summary>
    public static void ApplyPrimary(Button button)
    {
        button.Background = Brand;
        button.BorderBrush = Brand700;
        button.Foreground = Brushes.White;
        ApplyShape(button);
    }

    public static void ApplySecondary(Button button)
    {
        button.Background = Surface;
        button.BorderBrush = BorderSubtle;
        button.Foreground = TextPrimary;
        ApplyShape(button);
    }

    /// <summary>Wraps content in a white rounded card with a subtle border.</summary>
    public static Border Card(UIElement child) => new()
    {
        Background = Surface,
        BorderBrush = BorderSubtle,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14),
        Child = child,
    };

    /// <summary>
    /// Shared sizing and cursor for both button variants.
    /// </summary>
    private static void ApplyShape(Button button)
    {
        button.BorderThickness = new Thickness(1);
        button.FontFamily = Font;
        button.Padding = new Thickness(12, 6, 12, 6);
        button.Cursor = System.Windows.Input.Cursors.Hand;
    }

    /// <summary>
    /// Parses a hex colour string. ConvertFromString throws on text it cannot parse, so a bad
    /// constant fails during type initialization.
    /// </summary>
    private static SolidColorBrush Freeze(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
