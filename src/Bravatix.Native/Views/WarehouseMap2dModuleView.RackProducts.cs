/*
 * Builds the rack inspector's product listing and sends rack division changes. The listing is
 * either one labelled section of product rows or a bordered card per cell with a count in its
 * header. Each row shows the name and, for a catalogue product, its SKU. Outside view-only mode,
 * each row also gets a detach button and, for cell-based racks, a button to pick or move the
 * product's cell. Both buttons share one RackProductDetach object. The division update clamps
 * tiers and rows, saves the rack through the API and applies the layout the server returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    private void AddRackProducts(WarehouseRackDto rack)
    {
        // An empty rack adds nothing to the inspector, not even the section label.
        if (rack.Products.Count == 0)
        {
            return;
        }
        Inspector.Children.Add(SectionLabel("Produk di rak"));
        // ToList iterates over a copy, so a change to rack.Products while the rows are built
        // cannot break the enumeration.
        foreach (var product in rack.Products.ToList())
        {
            Inspector.Children.Add(ProductLine(rack, product));
        }
    }

    private void AddCellCard(WarehouseRackDto rack, string title, List<WarehouseRackProductDto> items)
    {
        var stack = new StackPanel();
        // The header gets a bottom gap only when product rows follow it.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, items.Count == 0 ? 0 : 2) };
        var countText = new TextBlock { Text = items.Count == 0 ? "Kosong" : $"{items.Count} produk", Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // The count is docked right and added before the title, so the title, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(countText, Dock.Right);
        header.Children.Add(countText);
        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)) });
        stack.Children.Add(header);
        foreach (var product in items)
        {
            stack.Children.Add(ProductLine(rack, product));
        }
        // A card for an empty cell gets a pale background and a filled card stays white, so empty
        // cells stand out in the list.
        Inspector.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Background = items.Count == 0
                ? new SolidColorBrush(Color.FromRgb(248, 250, 252))
                : Brushes.White,
            Child = stack
        });
    }

    private StackPanel ProductLine(WarehouseRackDto rack, WarehouseRackProductDto product)
    {
        var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // A pure marketplace product (hit from the Tokopedia/Shopee search that
        // isn't linked into this POS catalog as a regular row) has no internal Id,
        // so we flag it here — staff can still see and detach it, even if it can't
        // be re-queried against the local catalog.
        var productLabel = product.Name;
        if (product.Id <= 0) productLabel += ", marketplace";
        row.Children.Add(new TextBlock { Text = productLabel, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)) });
        // The SKU line stays for a regular catalog row; a marketplace one usually
        // has no SKU (its "name" already IS the search label), so skip it then.
        if (product.Id > 0 && !string.IsNullOrWhiteSpace(product.Sku) && !product.Name.Contains(product.Sku, StringComparison.OrdinalIgnoreCase))
        {
            row.Children.Add(new TextBlock { Text = product.Sku, Margin = new Thickness(0, 2, 0, 0), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
        }
        // POS mode ends at display. Catalogue assignment belongs to the Warehouse
        // editor, where an authorised admin can select a cell and decide the move.
        if (IsViewOnly)
        {
            return row;
        }
        var productActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // This one detach object is handed to both the "Lepas" button and the move handler below,
        // so both act on the same rack and product id.
        var detachState = new RackProductDetach { view = this, rack = rack, productId = product.Id };
        if (UsesCells(rack) && product.Id > 0)
        {
            // A SlotLevel above zero means the product already sits in a cell, so the button
            // offers a move; otherwise it offers a first pick.
            var pick = new Button { Content = product.SlotLevel > 0 ? "Pindah kotak" : "Pilih kotak", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 0) };
            // At the start, moving is the same product that the row shows.
            var move = new RackProductMove { rack = rack, product = product, moving = product, pick = pick, detach = detachState };
            pick.Click += move.OnPickClick;
            productActions.Children.Add(pick);
        }
        var detach = new Button { Content = "Lepas", Padding = new Thickness(8, 3, 8, 3) };
        detach.Click += detachState.OnDetachClick;
        productActions.Children.Add(detach);
        row.Children.Add(productActions);
        return row;
    }

    private async Task SetRackDivisionAsync(WarehouseRackDto rack, int tiers, int rows)
    {
        // Hangers allow at most 3 tiers and other racks 10; rows always stay between 1 and 10. For
        // example, 12 tiers on a non-hanger become 10, and 0 rows become 1.
        var maxTiers = IsHanger(rack) ? 3 : 10;
        tiers = Math.Clamp(tiers, 1, maxTiers);
        rows = Math.Clamp(rows, 1, 10);
        // Every other rack field is sent back unchanged; only tierCount and levelCount carry the
        // new values, and rackType is always sent as 2.
        var updated = await App.Api.UpdateWarehouseRackAsync(rack.Id, new
        {
            code = rack.Code,
            name = rack.Name,
            xM = rack.XM,
            yM = rack.YM,
            widthM = rack.WidthM,
            depthM = rack.DepthM,
            rackType = 2,
            tierCount = tiers,
            levelCount = rows,
            color = rack.Color,
            notes = rack.Notes,
            rackModelId = rack.RackModelId
        });
        // The rack stays selected across the layout refresh that AcceptLayout applies from the
        // server's reply.
        _selectedRackId = rack.Id;
        AcceptLayout(updated);
        var currentTiers = RackTiers(rack);
        var currentRows = RackRows(rack);
        StatusText.Text = IsHanger(rack)
            ? $"{currentTiers} tingkat gantungan, {currentRows} baris."
            : $"{currentTiers} tingkat, {currentRows} baris.";
    }
}
