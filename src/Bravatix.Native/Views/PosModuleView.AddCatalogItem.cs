/*
 * Adds a catalog product to the POS cart, choosing a path from the product's stock, its fetched
 * config and its variants. Out-of-stock items are refused before any API call. Otherwise size
 * charts and item detail are refreshed, and the config then fills only the item fields that are
 * still empty. Open-price products show a price dialog first, and the result is either added
 * straight to the cart or passed on to the addon picker. Items that need neither dialog are added
 * as one unit, or go through a variant pick.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Bravatix.Native.Models;
using ZXing;
using ZXing.Common;

namespace Bravatix.Native.Views;

public partial class PosModuleView
{
    private async Task AddCatalogItemAsync(PosCatalogItem item, int? preferredVariantId = null)
    {
        // Checked first so no API call or dialog happens for an item with no stock; the status
        // text points the user to the PO button.
        if (item.IsOutOfStock)
        {
            ShowCheckoutError("Stok habis — klik tombol PO dulu supaya kartu bisa dipilih.");
            StatusText.Text = "Klik PO untuk jual stok 0";
            return;
        }

        // Both awaits finish before the config is read, so the blank-only copies below never
        // overwrite values the item already holds.
        await RefreshPosSizeChartsAsync();
        await EnrichCatalogItemDetailAsync(item);

        PosProductConfigResponse config = await App.Api.GetPosProductConfigAsync(item.Id);

        if (string.IsNullOrWhiteSpace(item.Description) && !string.IsNullOrWhiteSpace(config.Description))
            item.Description = config.Description;
        if (string.IsNullOrWhiteSpace(item.Supplier) && !string.IsNullOrWhiteSpace(config.Supplier))
            item.Supplier = config.Supplier;
        if (item.SizeChart == null && config.SizeChart != null)
            item.SizeChart = config.SizeChart;

        Window? owner = Window.GetWindow(this);
        string? customName = null;
        decimal? openUnitPrice = null;
        decimal openQty = 1;
        string? openNotes = null;
        IReadOnlyList<PosOpenPriceSizeLine>? openSizeLines = null;

        // Either the config flag or the item flag turns on the open-price dialog, but not when
        // dimensions are required.
        if ((config.OpenPrice || item.PosOpenPrice) && !config.RequiresDimensions)
        {
            // When addon groups exist or a variant is required, the dialog values are kept for the
            // addon picker instead of being added here.
            var modalRelation = config.AddonGroups.Count > 0 || config.RequiresVariant;
            var pick = new PosOpenPriceWindow(owner, modalRelation);
            if (pick.ShowDialog() != true)
                return;
            customName = pick.CustomName;
            openUnitPrice = pick.UnitPrice;
            openQty = pick.Quantity;
            openNotes = pick.Notes;
            openSizeLines = pick.SizeLines;
            if (!modalRelation)
            {
                if (pick.SizeLines.Count > 0)
                {
                    foreach (var size in pick.SizeLines)
                    {
                        // One cart line per size, e.g. name "Kaos" with size "XL" gives "Kaos
                        // (XL)". A size price of 0 or less falls back to the dialog's unit price,
                        // so size price 0 with a dialog price of 50000 gives 50000.
                        var sizeName = customName + " (" + size.Size + ")";
                        var sizeNote = NotesForSingleSize(openNotes, size.Size);
                        AddToCart(new PosCartLine
                        {
                            ProductId = item.Id,
                            Name = sizeName,
                            Sku = item.Sku,
                            Unit = item.Unit,
                            UnitPrice = size.UnitPrice > 0 ? size.UnitPrice : openUnitPrice!.Value,
                            OriginalUnitPrice = size.UnitPrice > 0 ? size.UnitPrice : openUnitPrice!.Value,
                            Quantity = size.Quantity,
                            Notes = sizeNote,
                            IsOpenPrice = true,
                            AvailableStock = null,
                        });
                    }
                    StatusText.Text = $"Ditambahkan: {customName} ({pick.SizeLines.Count} ukuran)";
                }
                else
                {
                    AddToCart(new PosCartLine
                    {
                        ProductId = item.Id,
                        Name = customName!,
                        Sku = item.Sku,
                        Unit = item.Unit,
                        UnitPrice = openUnitPrice!.Value,
                        OriginalUnitPrice = openUnitPrice!.Value,
                        Quantity = openQty,
                        Notes = openNotes,
                        IsOpenPrice = true,
                        AvailableStock = null,
                    });
                    StatusText.Text = $"Ditambahkan: {customName}";
                }

                return;
            }
        }

        if (config.NeedsModal)
        {
            // True only when the hosting window is a MainWindow whose current user is an admin. A
            // missing window or user gives false.
            var addonDebitOnly = (Window.GetWindow(this) as MainWindow)?.CurrentUser?.IsAdmin == true;
            var picker = new PosAddonPickerWindow(
                config,
                owner!,
                item,
                preferredVariantId,
                customName,
                openUnitPrice,
                openQty,
                openNotes,
                addonDebitOnly,
                openSizeLines);
            if (picker.ShowDialog() != true)
                return;
            foreach (var built in picker.BuiltLines)
            {
                // The open-price flag comes from the config or the item. Stock is enforced on each
                // built line unless the item is flagged IsProduk.
                var isOpenLine = config.OpenPrice || item.PosOpenPrice;
                AddToCart(PosCartLine.FromBuiltLine(
                    built,
                    ResolveBuiltLineStock(item, config, built),
                    isOpenLine,
                    enforceStock: !item.IsProduk));
            }

            StatusText.Text = $"Ditambahkan: {customName ?? item.Name}";
            return;
        }

        // With no variants on the item or in the config, one unit is added at the catalog price.
        if (!item.HasVariants && config.Variants.Count == 0)
        {
            AddToCart(PosCartLine.FromCatalogItem(item, 1));
            StatusText.Text = $"Ditambahkan: {item.Name}";
            return;
        }

        // Config variants win. Only when they are empty is the full product fetched, and if it has
        // none either, one unit is added with no status text.
        var variants = config.Variants.Count > 0
            ? config.Variants
            : (await App.Api.GetPosProductAsync(item.Id)).Variants;
        if (variants.Count == 0)
        {
            AddToCart(PosCartLine.FromCatalogItem(item, 1));
            return;
        }

        await PickVariantAndAddAsync(item, variants, preferredVariantId);
    }
}
