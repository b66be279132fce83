/*
 * Describes one device offered as a barcode scanner: its id, name, transport label, Plug and Play
 * class and presence. Display adds the description after the name only when it is non-blank and
 * differs from the name, giving for example "Name, Description". Badge simply repeats Transport.
 */
using System.Management;
using System.Windows.Interop;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Bravatix.Native.Services;

/// <summary>
/// Perangkat yang namanya cocok dengan pemindai barcode USB/Bluetooth.
/// </summary>
public sealed class BarcodeScannerDevice
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    /// <summary>USB, Bluetooth, atau Lainnya.</summary>
    public string Transport { get; init; } = "Lainnya";
    public string? PnpClass { get; init; }
    public bool IsPresent { get; init; } = true;
    public bool LooksLikeScanner { get; init; }

    public string Display
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Description) && Description != Name)
                return Name + ", " + Description;
            return Name;
        }
    }

    public string Badge => Transport;
}
