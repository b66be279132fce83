/*
 * Finishes mouse drags on the 2D warehouse floor and places, detaches or re-slots products in rack
 * cells. Placement and drag-removal change the local racks in _data first and redraw the affected
 * rack, then call the API; the dialog detach waits for the server before touching local state. The
 * small nested classes hold the state a button click handler needs, and they call back into the
 * view's PlaceOnCellAsync, RedrawRack, Highlight and BuildInspector. Failures go to the status
 * text, to a message box, or to a product reload that resynchronises local state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SkiaSharp;
using Svg.Skia;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    private async void EndFloorDrag()
    {
        // The drag flags and the pending rack id are copied before being reset, because the reset
        // below clears the values that decide between committing and opening a popup.
        bool wasDragging = _moving || _resizing;
        bool moved = _moved;
        long pendingViewOnlyRackId = _pendingViewOnlyRackId;
        // Clearing the pending id here means a repeated call cannot open the same view-only popup
        // a second time.
        _pendingViewOnlyRackId = 0L;
        _moving = false;
        _resizing = false;
        _guideX = null;
        _guideY = null;
        FloorHost.ReleaseMouseCapture();
        UpdateHandle();
        // A move is committed only when a drag was active and the pointer actually moved; a click
        // without movement falls through to the view-only check.
        if (wasDragging && moved)
        {
            await CommitMoveAsync().ConfigureAwait(true);
            return;
        }
        if (IsViewOnly && pendingViewOnlyRackId > 0 && !moved)
        {
            // The rack is looked up again by id in the current data, so pendingRack is null if
            // that rack is no longer present.
            WarehouseRackDto? pendingRack = _data?.Racks.FirstOrDefault(r => r.Id == pendingViewOnlyRackId);
            TryOpenViewOnlyRackPopup(pendingRack);
        }
    }

    private async Task PlaceOnCellAsync(WarehouseRackDto rack, WarehouseRackProductDto product, int slotLevel, int slotRow, bool refreshInspector)
    {
        // The rack instance held in _data is preferred over the argument, so edits land on the
        // object the map draws; the argument is used only when no match exists.
        WarehouseRackDto target = _data?.Racks.FirstOrDefault(r => r.Id == rack.Id) ?? rack;
        // On shelf-art racks with at least two rows, a chosen level lets the product's detected
        // sleeve bay override the requested row.
        if (UsesWarehouseShelfArt(target) && RackRows(target) >= 2 && slotLevel > 0)
        {
            int? sleeveRow = DetectSleeveBayRow(product);
            if (sleeveRow.HasValue)
            {
                slotRow = sleeveRow.Value;
            }
        }
        // The product is removed from every other rack, so locally it sits in at most one rack.
        foreach (WarehouseRackDto otherRack in _data?.Racks ?? new List<WarehouseRackDto>())
        {
            if (otherRack.Id != target.Id)
            {
                otherRack.Products.RemoveAll(p => p.Id == product.Id);
            }
        }
        // An existing entry is reused, so re-slotting within the same rack updates it in place
        // instead of adding a duplicate.
        WarehouseRackProductDto? placed = target.Products.FirstOrDefault(p => p.Id == product.Id);
        if (placed == null)
        {
            placed = new WarehouseRackProductDto
            {
                Id = product.Id,
                Name = product.Name,
                Sku = product.Sku,
                Barcode = product.Barcode,
                Stock = product.Stock,
                Style = product.Style,
                ImageUrl = product.ImageUrl,
                SizeStocks = product.SizeStocks
            };
            target.Products.Add(placed);
        }
        // Non-positive slot numbers mean "no slot", so slotLevel 0 with slotRow 3 becomes level
        // null and row 3.
        int? level = slotLevel > 0 ? slotLevel : null;
        int? row = slotRow > 0 ? slotRow : null;
        placed.SlotLevel = level;
        placed.SlotRow = row;
        // Only non-blank incoming fields overwrite the stored ones, so a sparse product DTO cannot
        // erase an existing name, SKU, style or image.
        if (!string.IsNullOrWhiteSpace(product.Name))
        {
            placed.Name = product.Name;
        }
        if (!string.IsNullOrWhiteSpace(product.Sku))
        {
            placed.Sku = product.Sku;
        }
        if (!string.IsNullOrWhiteSpace(product.Style))
        {
            placed.Style = product.Style;
        }
        if (!string.IsNullOrWhiteSpace(product.ImageUrl))
        {
            placed.ImageUrl = product.ImageUrl;
        }
        if (_rackHost.ContainsKey(target.Id))
        {
            RedrawRack(target);
            Highlight();
        }
        // Rebuilding while the inspector has keyboard focus would replace the control being
        // edited, so the rebuild is skipped then.
        if (refreshInspector && !Inspector.IsKeyboardFocusWithin)
        {
            BuildInspector();
        }
        WarehouseMapResponse response = await App.Api.AttachWarehouseRackProductAsync(target.Id, (int)product.Id, level, row).ConfigureAwait(true);
        AcceptLayout(response);
        // The saved entry is looked up in _data again, not taken from placed, so it reflects
        // whatever AcceptLayout left there.
        WarehouseRackProductDto? saved = _data?.Racks.FirstOrDefault(r => r.Id == target.Id)?.Products.FirstOrDefault(p => p.Id == product.Id);
        // If a full slot was requested but the returned entry lacks one, the requested values are
        // restored; after a sleeve override slotRow holds the detected row. Example: request (2,
        // 1) answered with level 2 and row null is set back to (2, 1).
        if (saved != null && slotLevel > 0 && slotRow > 0 && !(saved.SlotLevel > 0 && saved.SlotRow > 0))
        {
            saved.SlotLevel = slotLevel;
            saved.SlotRow = slotRow;
        }
    }

    private sealed partial class SlotProductDetach
    {
        public Button lepas = null!;
        public WarehouseRackDto rack = null!;
        public WarehouseRackProductDto product = null!;
        public WarehouseMap2dModuleView view = null!;
        public Action afterDetach = null!;
        public Window owner = null!;

        /// <summary>
        /// The server call comes first, so on failure the local racks are left unchanged and only
        /// the button is re-enabled.
        /// </summary>
        internal async void OnDetachClick(object? sender, RoutedEventArgs e)
        {
            // Disabling the button keeps a second click from sending another detach while the
            // first is pending.
            lepas.IsEnabled = false;
            try
            {
                long targetId = rack.Id;
                await App.Api.DetachWarehouseRackProductAsync(targetId, product.Id).ConfigureAwait(true);
                // The product is removed from all racks, not only the one it was detached from.
                foreach (WarehouseRackDto rackDto in view._data?.Racks ?? new List<WarehouseRackDto>())
                {
                    List<WarehouseRackProductDto> products = rackDto.Products;
                    products.RemoveAll(p => p.Id == product.Id);
                }
                WarehouseRackDto? targetRack = view._data?.Racks.FirstOrDefault(r => r.Id == targetId);
                if (targetRack != null && view._rackHost.ContainsKey(targetRack.Id))
                {
                    view.RedrawRack(targetRack);
                    view.Highlight();
                }
                view.StatusText.Text = "Produk dilepas.";
                afterDetach();
            }
            catch (Exception ex)
            {
                lepas.IsEnabled = true;
                MessageBox.Show(owner, ex.Message, "Gagal lepas", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }

    /// <summary>
    /// Holds the context of one cell-placement row; side must be set before ShowPlaced runs.
    /// </summary>
    private sealed class CellPlacement
    {
        public StackPanel? side;

        public PosCatalogItem item;

        public WarehouseMap2dModuleView view;

        public WarehouseRackDto rack;

        public int slotLevel;

        public int slotRow;

        public Action? onPlaced;

        public Window window;

        internal void ShowPlaced()
        {
            // The side panel's content is replaced by a confirmation label.
            side!.Children.Clear();
            side.Children.Add(new TextBlock
            {
                Text = "Sudah di sini",
                Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.0,
                HorizontalAlignment = HorizontalAlignment.Right
            });
        }
    }

    private sealed class CellPlaceButton
    {
        public Button button;

        public CellPlacement? placement;

        /// <summary>
        /// The button shows an ellipsis while saving, and its previous content returns only on
        /// failure; on success the row switches to the placed state.
        /// </summary>
        internal async void OnPlaceClick(object sender, RoutedEventArgs e)
        {
            button.IsEnabled = false;
            object oldContent = button.Content;
            button.Content = "…";
            try
            {
                // The first effective view's image is preferred, so an item with views uses that
                // image instead of its own ImageUrl.
                string imageUrl = placement!.item.EffectiveViews.FirstOrDefault()?.ImageUrl ?? placement.item.ImageUrl;
                // refreshInspector is false, so placing from this list does not rebuild the
                // inspector.
                await placement.view.PlaceOnCellAsync(placement.rack, new WarehouseRackProductDto
                {
                    Id = placement.item.Id,
                    Name = placement.item.Name,
                    Sku = placement.item.Sku,
                    Stock = (double)placement.item.Stock,
                    ImageUrl = imageUrl
                }, placement.slotLevel, placement.slotRow, false).ConfigureAwait(true);
                placement.view.StatusText.Text = "Tersimpan di " + CellTitle(placement.rack, placement.slotLevel, placement.slotRow) + ".";
                placement.ShowPlaced();
                placement.onPlaced?.Invoke();
            }
            catch (Exception ex)
            {
                placement!.view.StatusText.Text = ex.Message;
                button.IsEnabled = true;
                button.Content = oldContent;
                MessageBox.Show(placement.window, ex.Message, "Gagal simpan", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }

    private sealed class RackProductDetach
    {
        public WarehouseMap2dModuleView view;

        public WarehouseRackDto rack;

        public long productId;

        /// <summary>
        /// The product is removed locally and the views refreshed before the API call, so the
        /// change shows at once.
        /// </summary>
        internal async void OnDetachClick(object sender, RoutedEventArgs e)
        {
            long productId = this.productId;
            foreach (WarehouseRackDto rackDto in view._data?.Racks ?? new List<WarehouseRackDto>())
            {
                List<WarehouseRackProductDto> products = rackDto.Products;
                products.RemoveAll(p => p.Id == productId);
            }
            if (view._rackHost.ContainsKey(rack.Id))
            {
                view.RedrawRack(rack);
                view.Highlight();
            }
            view.BuildInspector();
            view.StatusText.Text = "Melepas…";
            try
            {
                await App.Api.DetachWarehouseRackProductAsync(rack.Id, productId).ConfigureAwait(true);
                // A non-positive id produces the marketplace-code message instead of the product
                // message.
                view.StatusText.Text = ((productId > 0) ? "Produk dilepas dari rak." : "Kode marketplace dilepas dari rak ini.");
            }
            catch (Exception ex)
            {
                view.StatusText.Text = ex.Message;
                // After a failed request, products are reloaded so the optimistic local removal is
                // reconciled with the server.
                view.LoadProductsAsync();
            }
        }
    }

    private sealed class RackProductMove
    {
        public WarehouseRackDto rack = null!;
        public WarehouseRackProductDto product = null!;
        public WarehouseRackDto target = null!;

        /// <summary>
        /// Each predicate compares only ids, so different DTO instances of the same rack or product
        /// match.
        /// </summary>
        internal bool IsSourceRack(WarehouseRackDto r) => r.Id == rack.Id;

        internal bool IsProduct(WarehouseRackProductDto p) => p.Id == product.Id;

        internal bool IsSameProduct(WarehouseRackProductDto p) => p.Id == product.Id;

        internal bool IsTargetRack(WarehouseRackDto r) => r.Id == target.Id;

        internal bool IsMovedProduct(WarehouseRackProductDto p) => p.Id == product.Id;


        public WarehouseRackProductDto moving;

        public Button pick;

        public RackProductDetach detach;

        /// <summary>
        /// The slot is chosen through AskSlot on the rack and view held by detach; a cancelled
        /// dialog returns null and nothing changes.
        /// </summary>
        internal async void OnPickClick(object sender, RoutedEventArgs e)
        {
            (int Level, int Row)? pickedSlot = detach.view.AskSlot(detach.rack, moving.Name, moving.Id, Window.GetWindow(detach.view));
            if (!pickedSlot.HasValue)
            {
                return;
            }
            (int Level, int Row) slot = pickedSlot.Value;
            pick.IsEnabled = false;
            try
            {
                // refreshInspector is true here, so the inspector is rebuilt unless it has
                // keyboard focus.
                await detach.view.PlaceOnCellAsync(detach.rack, moving, slot.Level, slot.Row, true).ConfigureAwait(true);
                detach.view.StatusText.Text = "Produk dipasang di " + CellTitle(detach.rack, slot.Level, slot.Row) + ".";
            }
            catch (Exception ex)
            {
                detach.view.StatusText.Text = ex.Message;
                detach.view.LoadProductsAsync();
            }
        }
    }
}
