using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows.Media;
using Bravatix.Native.Services;

namespace Bravatix.Native.Models;

/// <summary>Stok satu ukuran dari sebuah produk katalog (dipakai katalog POS dan peta gudang).</summary>
public sealed class PosCatalogSizeStock
{
    [JsonPropertyName("size")]
    public string Size { get; set; } = string.Empty;

    [JsonPropertyName("stock")]
    public double Stock { get; set; }

    [JsonIgnore]
    public string DisplaySize => ProductSizeCharts.DisplaySizeLabel(Size);

    /// <summary>Teks chip, mis. "XL 12".</summary>
    [JsonIgnore]
    public string ChipLabel => $"{DisplaySize} {Stock.ToString("N0", CultureInfo.GetCultureInfo("id-ID"))}";

    /// <summary>A WPF brush, typed object so the model loads without WPF (tests on Linux).</summary>
    [JsonIgnore]
    public object ChipForeground => new SolidColorBrush(Stock <= 0
        ? Color.FromRgb(148, 163, 184)
        : Color.FromRgb(51, 65, 85));
}
