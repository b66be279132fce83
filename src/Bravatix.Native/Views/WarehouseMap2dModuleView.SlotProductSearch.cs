/*
 * Opens a modal window for placing catalogue products into one rack cell. The window has a pinned
 * title, a search box, a capped list of the products already in the cell and a results list. A
 * bottom bar holds a status line and the done button. The controls, the rack and the cell
 * coordinates all go into one DisplayRakSlotPopupBootstrap object. Its handlers react to the done
 * button, the 280 ms debounce timer, typing, Enter-style keys and the window's load and close
 * events. The two row builders make the cell's detach rows and the search result rows; the result
 * rows use a CellPlacement and a CellPlaceButton to put an item into this cell. The method returns
 * only after the window closes.
 */
#nullable enable

using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    private async Task ShowSlotProductSearchAsync(WarehouseRackDto rack, int slotLevel, int slotRow, Window layoutOwner)
    {
        var cellName = CellTitle(rack, slotLevel, slotRow);
        var workArea = SystemParameters.WorkArea;
        // Each size is capped by the work area minus a 64-pixel margin. On a 1366×728 work area,
        // the width is min(1302, 720) = 720 and the height is min(664, 780) = 664.
        var window = new Window
        {
            Title = $"{cellName}, {rack.Code}",
            Width = Math.Min(workArea.Width - 64, 720),
            Height = Math.Min(workArea.Height - 64, 780),
            MinWidth = 540,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            ResizeMode = ResizeMode.CanResizeWithGrip
        };

        var popupShell = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(12),
            Padding = new Thickness(14)
        };
        // A DockPanel lays out its children in the order they are added, and the last child fills
        // what is left. So the bar, header, search and existing list are added and docked first,
        // and the results scroller comes last to take the remaining height.
        var popup = new DockPanel();
        popupShell.Child = popup;
        window.Content = popupShell;

        // Actions must stay visible even when the existing-products list grows tall.
        var bar = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Margin = new Thickness(0, 10, 0, 0)
        };
        // The bar is docked to the bottom before any other content is added, so it claims its
        // space first and the done button stays reachable.
        DockPanel.SetDock(bar, Dock.Bottom);
        var barGrid = new DockPanel();
        var statusText = new TextBlock
        {
            Text = "",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            FontSize = 12,
            Margin = new Thickness(0, 0, 12, 0)
        };
        var doneBtn = MakeModelDialogButton("Selesai", isPrimary: true);
        // The done button is docked right before the status text is added, so the status fills the
        // rest of the bar and wraps there.
        DockPanel.SetDock(doneBtn, Dock.Right);
        barGrid.Children.Add(doneBtn);
        barGrid.Children.Add(statusText);
        bar.Child = barGrid;
        popup.Children.Add(bar);

        // Title pinned at top; search field stays visible when the POS list grows.
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(headerRow, Dock.Top);
        var title = new TextBlock
        {
            Text = cellName,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            VerticalAlignment = VerticalAlignment.Center
        };
        var codeLabel = new TextBlock
        {
            Text = rack.Code,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // The rack code sits on the right and the cell title, added last, takes the remaining
        // header width.
        DockPanel.SetDock(codeLabel, Dock.Right);
        headerRow.Children.Add(codeLabel);
        headerRow.Children.Add(title);
        popup.Children.Add(headerRow);

        // ── Flat search input at top ──────────────────────────────────────
        var searchBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(searchBorder, Dock.Top);

        // Icon left, label right, and the text box added last, so the box stretches across
        // whatever width remains.
        var searchGrid = new DockPanel();
        // Search icon (Segoe MDL2 magnifier)
        var searchIcon = new TextBlock
        {
            Text = "\uE721",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(searchIcon, Dock.Left);
        // Inline "Mencari…" — visible only during a request, signals slowness.
        var searchingLabel = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        DockPanel.SetDock(searchingLabel, Dock.Right);
        var searchBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 3, 0, 3),
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        searchGrid.Children.Add(searchIcon);
        searchGrid.Children.Add(searchingLabel);
        searchGrid.Children.Add(searchBox);
        searchBorder.Child = searchGrid;
        popup.Children.Add(searchBorder);

        // ── Products already in this cell ──────────────────────────────────
        var existingBorder = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 10),
            MaxHeight = 168
        };
        // With MaxHeight 168 on the border, a long list of existing products scrolls inside its
        // box instead of pushing the results down.
        DockPanel.SetDock(existingBorder, Dock.Top);
        var existingHost = new StackPanel();
        existingBorder.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = existingHost
        };
        popup.Children.Add(existingBorder);

        // Filled by the debounced SearchAsync (never seeds the whole catalog).
        var resultsHost = new StackPanel();
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = resultsHost
        };
        // Added last, this scroller is the fill child and gets all the height the docked parts
        // leave.
        popup.Children.Add(scroll);

        // Search-as-you-type. The generation counter (in the popup state) guarantees
        // that even if an earlier request resolves after a later one, its results are
        // discarded (a slow result for "ta" must not paint over "tal").
        var debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        // All controls and the cell coordinates are handed to this one object, so its event
        // handlers can update the window without closures over this method.
        var popupState = new DisplayRakSlotPopupBootstrap
        {
            window = window,
            view = this,
            rack = rack,
            existingHost = existingHost,
            slotLevel = slotLevel,
            slotRow = slotRow,
            cellName = cellName,
            statusText = statusText,
            debounce = debounce,
            searchBox = searchBox,
            resultsHost = resultsHost,
            searchingLabel = searchingLabel,
        };
        // The timer is only created and wired here, not started.
        doneBtn.Click += popupState.OnCloseClick;
        debounce.Tick += popupState.OnDebounceTick;
        searchBox.TextChanged += popupState.OnSearchTextChanged;
        searchBox.KeyDown += popupState.OnSearchKeyDown;

        // The existing-products list is filled before the window is shown, so it opens already
        // populated.
        popupState.RefreshExisting();

        // This placeholder stays in the results list until a search replaces it; nothing from the
        // catalogue is listed up front.
        resultsHost.Children.Add(new TextBlock
        {
            Text = "Ketik untuk mencari produk.",
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Margin = new Thickness(0, 6, 0, 0)
        });
        window.Closed += popupState.OnWindowClosed;
        // Keep the transient popup above the owning map window until the admin
        // closes it. Otherwise, clicking the 2D/3D map can refresh the collection
        // and make this separate Window look collapsed behind the map.
        window.Loaded += popupState.OnWindowLoaded;
        // Setting Topmost to true and straight back to false raises the window above the others
        // without pinning it on top for good.
        window.Loaded += (_, _) =>
        {
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
        };
        // ShowDialog blocks in a nested message loop until the window closes, so the main window
        // is restored only after the popup is gone.
        window.ShowDialog();
        RestoreMainWindowAfterPopup(Window.GetWindow(this), activate: true);
    }

    private UIElement BuildSlotProductLine(
        WarehouseRackDto rack,
        WarehouseRackProductDto product,
        Window owner,
        Action? afterDetach)
    {
        // Builds one compact row for a product already in the cell: its label plus a "Lepas"
        // button handled by a SlotProductDetach.
        var row = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 4),
            Background = Brushes.White
        };
        var grid = new DockPanel();
        var detach = new Button
        {
            Content = "Lepas",
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(detach, Dock.Right);
        // A null afterDetach becomes a no-op delegate, so the detach handler can always call it.
        var detachState = new SlotProductDetach
        {
            lepas = detach,
            rack = rack,
            product = product,
            view = this,
            owner = owner,
            afterDetach = afterDetach ?? (() => { }),
        };
        detach.Click += detachState.OnDetachClick;
        grid.Children.Add(detach);

        // SKU is appended only when it has text, e.g. name "Kaos" with SKU "K-01" shows "Kaos,
        // K-01". Because the label is trimmed with an ellipsis, the tooltip carries the full name.
        var label = product.Name;
        if (!string.IsNullOrWhiteSpace(product.Sku))
        {
            label = $"{product.Name}, {product.Sku}";
        }
        grid.Children.Add(new TextBlock
        {
            Text = label,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            ToolTip = product.Name
        });
        row.Child = grid;
        return row;
    }

    /// <summary>
    /// Builds one search result row: a 48-pixel thumbnail, the name with an SKU and stock line, and
    /// a right column whose content depends on where the item already sits on the maps.
    /// </summary>
    private UIElement BuildCatalogPickRow(WarehouseRackDto rack, PosCatalogItem item, int slotLevel, int slotRow, Window window, Action? onPlaced = null)
    {
        Image? thumb = null;
        var thumbBorder = new Border
        {
            Width = 48,
            Height = 48,
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            CornerRadius = new CornerRadius(2),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 10, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Child = thumb = new Image { Width = 48, Height = 48, Stretch = Stretch.UniformToFill }
        };
        DockPanel.SetDock(thumbBorder, Dock.Left);
        // FindProductOnMaps gives the rack and product entry where this item is currently placed,
        // or null when it is on no rack.
        var productAccess = FindProductOnMaps(item.Id);
        // The same position needs all three to match: rack id, slot level and slot row. The same
        // rack in another cell still counts as elsewhere.
        var samePosition = productAccess is { } p
            && p.rack.Id == rack.Id
            && p.product.SlotLevel == slotLevel
            && p.product.SlotRow == slotRow;

        // Constant width on the right for Pasang/Pindah so names stay aligned in a
        // single column; "Sudah di posisi ini" reuses the same column with a label.
        var sidePanel = new StackPanel
        {
            MinWidth = 118,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(sidePanel, Dock.Right);
        // An item already in this cell gets only a status label and no button, so it cannot be
        // placed here twice from this row.
        if (samePosition)
        {
            // Already here → no button, just a quiet status label.
            sidePanel.Children.Add(new TextBlock
            {
                Text = "Sudah di posisi ini",
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        else
        {
            // was there → tell the admin, then switch the row into a pindah button.
            if (productAccess is { } map)
            {
                // PlacementCaption shows the item's current place above the button, capped at 140
                // pixels and wrapped.
                sidePanel.Children.Add(new TextBlock
                {
                    Text = PlacementCaption(map.rack, map.product),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4),
                    MaxWidth = 140
                });
            }
            // An item on no rack is offered "Pasang"; an item placed elsewhere is offered "Pindah
            // ke sini".
            var button = MakeModelDialogButton(productAccess is null ? "Pasang" : "Pindah ke sini", isPrimary: true);
            button.HorizontalAlignment = HorizontalAlignment.Right;
            sidePanel.Children.Add(button);

            // The placement keeps the side panel, the target cell, the window and the optional
            // onPlaced callback for the click handler.
            var placement = new CellPlacement
            {
                side = sidePanel,
                item = item,
                view = this,
                rack = rack,
                slotLevel = slotLevel,
                slotRow = slotRow,
                onPlaced = onPlaced,
                window = window,
            };
            // The CellPlaceButton pairs this button with its placement, so each row's click acts
            // on its own item and cell.
            button.Click += new CellPlaceButton { button = button, placement = placement }.OnPlaceClick;
        }

        // Item name is always shown; SKU appended only when a real code exists.
        var nameBlockPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nameBlockPanel.Children.Add(new TextBlock
        {
            Text = item.Name,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
        });
        // SKU + stok on its own muted line, below the name, so the name has the
        // full width and the sku/stok line reads as secondary info.
        var nickname = !string.IsNullOrWhiteSpace(item.Sku) ? item.Sku : "";
        // Stock above zero is added with "0.##" formatting. SKU "A1" with stock 2.50 gives "A1,
        // stok 2.5", and no SKU with stock 3 gives "Stok 3". With stock zero or below and no SKU,
        // the second line is left out.
        if (item.Stock > 0)
        {
            nickname = string.IsNullOrWhiteSpace(nickname)
                ? $"Stok {item.Stock:0.##}"
                : $"{nickname}, stok {item.Stock:0.##}";
        }
        if (!string.IsNullOrWhiteSpace(nickname))
        {
            nameBlockPanel.Children.Add(new TextBlock
            {
                Text = nickname,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
        }

        var rowBorder = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8, 0, 8)
        };
        var grid = new DockPanel();
        // The side column is docked right and the thumbnail left, then the name block is added
        // last so it fills the middle and wraps.
        grid.Children.Add(sidePanel);
        grid.Children.Add(thumbBorder);
        grid.Children.Add(nameBlockPanel);
        rowBorder.Child = grid;

        // The first effective view's image is preferred and the item's own ImageUrl is the
        // fallback. The load is started without awaiting it, so the row is returned at once and
        // the thumbnail fills in later.
        var imageUrl = item.EffectiveViews.FirstOrDefault()?.ImageUrl ?? item.ImageUrl;
        if (!string.IsNullOrWhiteSpace(imageUrl))
            _ = LoadPickerThumbAsync(thumb, imageUrl);

        return rowBorder;
    }

}
