/*
 * Draws the Shopee bag with its S and the TikTok note from path geometry into frozen
 * DrawingImages. Each variant is built on first use and then reused from a static field.
 * TryGetImage picks the white or the coloured variant from a channel code. TryCreateNavIcon
 * decides from a menu's module, label and tab whether the menu gets a small coloured badge holding
 * the white logo. Both return null when nothing matches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravatix.Native.Views;

/// <summary>
/// Logo kanal (Shopee, TikTok Shop) digambar sebagai vektor, untuk menu samping,
/// tombol kanal marketplace dan badge detail pesanan.
/// "Light" = logo putih untuk latar berwarna (oranye Shopee / hitam TikTok).
/// </summary>
internal static class BrandNavIcons
{
    // Tas belanja dengan pegangan (Shopee).
    private const string ShopeeBagPath =
        "M5,8 L19,8 L18,21 C18,21.6 17.6,22 17,22 L7,22 C6.4,22 6,21.6 6,21 Z " +
        "M8.5,8 C8.5,4.5 10,2.5 12,2.5 C14,2.5 15.5,4.5 15.5,8 L14,8 C14,5.3 13.1,4 12,4 C10.9,4 10,5.3 10,8 Z";

    // Huruf "S" di badan tas.
    private const string ShopeeSPath =
        "M14.2,12.2 C13.7,11.6 12.9,11.3 12,11.3 C10.8,11.3 10,11.9 10,12.8 C10,14.8 14.4,14 14.4,16.6 " +
        "C14.4,17.7 13.4,18.5 12,18.5 C11,18.5 10.1,18.1 9.6,17.4";

    // Not musik (TikTok).
    private const string TikTokPath =
        "M13,2.5 L16,2.5 C16.3,4.6 17.7,6 19.8,6.2 L19.8,9.2 C18.4,9.2 17.1,8.8 16,8 L16,15 " +
        "C16,18.6 13.4,21.5 9.9,21.5 C6.9,21.5 4.5,19.2 4.5,16.2 C4.5,12.9 7.4,10.4 10.8,10.9 L10.8,14 " +
        "C9.3,13.6 7.6,14.6 7.6,16.2 C7.6,17.5 8.6,18.5 9.9,18.5 C11.6,18.5 13,17.2 13,15 Z";

    /// <summary>
    /// Filled lazily by the properties below and shared by every caller; the images are frozen, so
    /// they can be used from any thread.
    /// </summary>
    private static ImageSource? _shopeeLight;
    private static ImageSource? _tiktokLight;
    private static ImageSource? _shopeeColor;
    private static ImageSource? _tiktokColor;

    /// <summary>
    /// The letter brush is null, so BuildShopee strokes the S in its orange fallback and the letter
    /// stays visible on the white bag.
    /// </summary>
    public static ImageSource ShopeeLight => _shopeeLight ??= BuildShopee(Brushes.White, null);
    public static ImageSource TikTokLight => _tiktokLight ??= BuildTikTok(Brushes.White);
    /// <summary>
    /// The coloured variant is an orange bag with a white S.
    /// </summary>
    public static ImageSource ShopeeColor => _shopeeColor ??= BuildShopee(
        Frozen(new SolidColorBrush(Color.FromRgb(238, 77, 45))), Brushes.White);
    public static ImageSource TikTokColor => _tiktokColor ??= BuildTikTok(
        Frozen(new SolidColorBrush(Color.FromRgb(17, 17, 17))));

    /// <summary>Logo kanal menurut kode sumber ("shopee"/"tiktok"). Null bila kanal tak dikenal.</summary>
    public static ImageSource? TryGetImage(string? source, bool attachInRow = false)
    {
        // Matching is by substring after trimming and lowercasing. TikTok is tested first, so a
        // code containing both names gets the TikTok logo.
        var key = (source ?? "").Trim().ToLowerInvariant();
        if (key.Contains("tiktok"))
        {
            // attachInRow asks for the white variant, which is meant for a coloured background.
            return attachInRow ? TikTokLight : TikTokColor;
        }

        if (key.Contains("shopee"))
        {
            return attachInRow ? ShopeeLight : ShopeeColor;
        }

        return null;
    }

    /// <summary>Ikon brand untuk item menu (Shopee/TikTok), null bila menu ini tidak punya logo brand.</summary>
    public static UIElement? TryCreateNavIcon(string? nativeModule, string? label, string? tab)
    {
        var module = (nativeModule ?? "").Trim().ToLowerInvariant();
        var text = ((label ?? "") + " " + (tab ?? "")).ToLowerInvariant();
        // A menu qualifies either by a "marketplace" module prefix or by naming a brand in its
        // label or tab; anything else returns early.
        if (!module.StartsWith("marketplace", StringComparison.Ordinal) && !text.Contains("shopee") && !text.Contains("tiktok"))
        {
            return null;
        }

        ImageSource? image = null;
        Color badge = default;
        if (text.Contains("tiktok"))
        {
            image = TikTokLight;
            badge = Color.FromRgb(17, 17, 17);
        }
        else if (text.Contains("shopee") || module is "marketplace" or "marketplace-orders")
        {
            image = ShopeeLight;
            badge = Color.FromRgb(238, 77, 45);
        }

        if (image is null)
        {
            return null;
        }

        // A 14 px logo centred in a 22 px rounded square leaves 4 px of badge colour on each side.
        return new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(badge),
            Margin = new Thickness(2, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Image { Source = image, Width = 14, Height = 14, Stretch = Stretch.Uniform },
        };
    }

    private static ImageSource BuildShopee(Brush bag, Brush? letter)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(bag, null, Geometry.Parse(ShopeeBagPath)));
        // When no letter brush is given, the S falls back to the orange used for the coloured bag;
        // rounded caps soften the open stroke ends.
        var letterPen = new Pen(letter ?? Frozen(new SolidColorBrush(Color.FromRgb(238, 77, 45))), 1.6)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        group.Children.Add(new GeometryDrawing(null, letterPen, Geometry.Parse(ShopeeSPath)));
        return Frozen(new DrawingImage(group));
    }

    private static ImageSource BuildTikTok(Brush note)
    {
        var drawing = new GeometryDrawing(note, null, Geometry.Parse(TikTokPath));
        return Frozen(new DrawingImage(drawing));
    }

    /// <summary>
    /// Freezing makes the object read-only and usable across threads; an object that can't be
    /// frozen is returned unchanged.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        if (freezable.CanFreeze)
        {
            freezable.Freeze();
        }

        return freezable;
    }
}
