/*
 * Holds one shared set of catalog card sizes that layout code updates and bound views read,
 * raising PropertyChanged for a size only when it moves by at least half a unit.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bravatix.Native.Services;

/// <summary>
/// Ukuran kartu katalog POS — diperbarui saat jendela/layout berubah (semua kasus kasir).
/// </summary>
public sealed class PosCatalogCardMetrics : INotifyPropertyChanged
{
    public static PosCatalogCardMetrics Instance { get; } = new();

    private double _cardWidth = 180;
    private double _cardHeight = 300;
    private double _mockupHeight = 180;

    public double CardWidth
    {
        get => _cardWidth;
        private set => Set(ref _cardWidth, value);
    }

    public double CardHeight
    {
        get => _cardHeight;
        private set => Set(ref _cardHeight, value);
    }

    public double MockupHeight
    {
        get => _mockupHeight;
        private set => Set(ref _mockupHeight, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Example: Update(150, 320) gives width 150, height 310, mockup 192; Update(60, 120) clamps to
    /// 80, 160 and 100.
    /// </summary>
    public void Update(double cardWidth, double cardHeight)
    {
        const double cardPad = 10;
        const double mockupVertReserve = 118;
        const double minCard = 160;
        const double minMockup = 100;

        var w = Math.Max(80, cardWidth);
        var h = Math.Max(minCard, cardHeight - cardPad);
        var mock = Math.Max(minMockup, h - mockupVertReserve);

        CardWidth = w;
        CardHeight = h;
        MockupHeight = mock;
    }

    private void Set(ref double field, double value, [CallerMemberName] string? name = null)
    {
        // Changes under 0.5 are dropped without storing the new value; the event carries the
        // calling property's name.
        if (Math.Abs(field - value) < 0.5) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
