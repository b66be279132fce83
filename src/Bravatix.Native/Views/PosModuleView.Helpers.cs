/*
 * Turns cart lines into checkout items, deciding for each line how much is handed over now and how
 * much waits, based on the view's PO mode and per-line allocations. It also builds a product's
 * catalog images, adding one front view from the main image when none exist. Two small nested
 * types carry a tempo option and a phone prompt's answer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class PosModuleView : UserControl
{
    private static readonly CultureInfo IdCulture = new("id-ID");

    private PosCheckoutItem ToCheckoutItem(PosCartLine line)
    {
        // The allocation is fetched for every line but only read in "partial" mode, where its two
        // items are the take-now and wait amounts.
        _poQtys.TryGetValue(CartLineKey(line), out var alloc);
        decimal qtyTakeNow;
        decimal qtyWait;
        // Lines that don't draw on warehouse stock are handed over in full whatever the mode.
        if (!LineUsesWarehouseStock(line))
        {
            qtyTakeNow = line.Quantity;
            qtyWait = 0m;
        }
        else if (_poMode == "full")
        {
            qtyTakeNow = 0m;
            qtyWait = line.Quantity;
        }
        else if (_poMode == "partial")
        {
            qtyTakeNow = alloc.Item1;
            qtyWait = alloc.Item2;
        }
        else
        {
            // The line's own split is treated as all or nothing: Quantity 5 with QtyWait 2 and
            // QtyTakeNow 0 gives 0 now and 5 waiting, while QtyTakeNow 3 gives 5 now.
            if (line.QtyWait > 0 && line.QtyTakeNow <= 0)
            {
                qtyTakeNow = 0m;
                qtyWait = line.Quantity;
            }
            else
            {
                qtyTakeNow = line.Quantity;
                qtyWait = 0m;
            }
        }
        // Ids of zero or less become null, and DiscountPercent is set only for "percent"
        // discounts.
        return new PosCheckoutItem
        {
            ProductId = line.ProductId > 0 ? line.ProductId : null,
            ProductVariantId = line.ProductVariantId is > 0 ? line.ProductVariantId : null,
            ParentProductId = line.ParentProductId is > 0 ? line.ParentProductId : null,
            PosAddonId = line.PosAddonId is > 0 ? line.PosAddonId : null,
            Name = line.Name,
            Quantity = line.Quantity,
            QtyTakeNow = qtyTakeNow,
            QtyWait = qtyWait,
            UnitPrice = line.UnitPrice,
            Discount = line.LineDiscountAmount,
            DiscountPercent = line.DiscountKind == "percent" ? line.DiscountValue : null,
            PriceOverrideGrant = line.HasPriceOverride ? line.PriceOverrideGrant : null,
            Sku = line.Sku,
            UnitLabel = line.Unit,
            Notes = line.Notes,
            NameRoster = line.NameRoster,
        };
    }

    internal static List<PosCatalogViewImage> BuildCatalogViews(PosCatalogItem item)
    {
        var views = item.EffectiveViews.ToList();
        // The fallback applies only when there are no effective views and ImageUrl is not blank.
        if (views.Count == 0 && !string.IsNullOrWhiteSpace(item.ImageUrl))
        {
            views.Add(new PosCatalogViewImage { Zone = "depan", Label = "Depan", ImageUrl = item.ImageUrl });
        }
        return views;
    }

    private sealed record TempoOption(int Days, string Label)
    {
        /// <summary>
        /// Label is the text shown wherever the option is rendered through ToString.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class PhonePromptResult
    {
        public string Phone { get; init; } = "";
        public string? Name { get; init; }
    }
}
