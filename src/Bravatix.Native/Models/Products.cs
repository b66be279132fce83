/*
 * Models one aggregated sold-product row and adds the view-only values bound in the list. These
 * are a thumbnail or an initial-letter placeholder, a culture-formatted quantity, a privacy-aware
 * total and an SKU fallback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Text.Json.Serialization;
using Bravatix.Native.Helpers;
using Bravatix.Native.Services;

namespace Bravatix.Native.Models;

/// <summary>Baris agregat produk terjual (dashboard).</summary>
public sealed class AccountingProductSoldRow
{
    [JsonPropertyName("product_id")]
    public int? ProductId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "produk";

    [JsonPropertyName("type_label")]
    public string TypeLabel { get; set; } = "Produk";

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Not part of the JSON, so other code must assign it. The two visibility properties read it on
    /// each access.
    /// </summary>
    [JsonIgnore]
    public ImageSource? Thumbnail { get; set; }

    [JsonIgnore]
    public Visibility ThumbnailVisibility => Thumbnail is not null
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Exact inverse of ThumbnailVisibility, so exactly one of the image and the initial letter is
    /// visible.
    /// </summary>
    [JsonIgnore]
    public Visibility AbbrVisibility => Thumbnail is null
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Trims Name (treating null as "?") and upper-cases its first character, so " kopi " gives
    /// "K". A blank name gives "?".
    /// </summary>
    [JsonIgnore]
    public string Abbr =>
        (Name ?? "?").Trim() is { Length: > 0 } n ? n[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// Indonesian culture, so N0 groups thousands with dots and N2 uses a decimal comma.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Whole quantities drop their decimals, so 1234 gives "1.234". Fractional quantities keep two
    /// places, so 2.5 gives "2,50".
    /// </summary>
    public string QtyLabel => Qty == Math.Truncate(Qty)
        ? ((int)Qty).ToString("N0", IdCulture)
        : Qty.ToString("N2", IdCulture);

    /// <summary>
    /// Formats the numeric Total through AccountingAmountPrivacy.Money instead of using a
    /// server-supplied label.
    /// </summary>
    public string TotalLabel => AccountingAmountPrivacy.Money(Total);

    /// <summary>
    /// Shows an em dash when Sku is null, empty or whitespace.
    /// </summary>
    public string SkuLabel => string.IsNullOrWhiteSpace(Sku) ? "—" : Sku!;
}
