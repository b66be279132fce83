namespace Bravatix.Native.Rules;

/// <summary>Batas diskon kasir yang boleh tanpa persetujuan admin.</summary>
public static class PosDiscountRules
{
    /// <summary>Diskon manual/VIP maksimal 10% dari subtotal tanpa persetujuan.</summary>
    public const decimal MaxVipDiscountRate = 0.10m;

    /// <summary>Diskon manual sampai nominal ini boleh langsung dipakai kasir.</summary>
    public const decimal ManualDiscountAutoMax = 50_000m;
}

/// <summary>Kode perangkat permintaan persetujuan admin dari kasir.</summary>
public static class PosAdminGrantRules
{
    public const string RequestDeviceIdManualDiscount = "pos-manual-discount";
}
