/*
 * Rack and shape actions for the 2D warehouse map editor: colour swatches in the Inspector, colour
 * and size saves, rotating and duplicating shapes, duplicating racks, deleting the selection, and
 * a product picker that places catalogue items on a rack. Each change goes through App.Api and
 * hands the returned layout to AcceptLayout. Most changes also register, through RememberUndo, a
 * closure that resends the old values or removes a created object. The methods share the _busy
 * flag, the _selectedRackId and _selectedShapeId selection, and the _data model that the picker
 * and code generator read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    /// <summary>
    /// Adds a caption and a wrapping row of twelve fixed colour buttons to the Inspector. The
    /// button whose hex matches current, ignoring case, gets the amber 3-pixel border. A click
    /// passes that button's hex to apply.
    /// </summary>
    private void AddColorSwatches(string current, Func<string, Task> apply)
    {
        Inspector.Children.Add(new TextBlock
        {
            Text = "Pilih warna",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 2, 0, 6),
        });
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        string[] colors =
        {
            "#111827", "#334155", "#FFFFFF", "#DC2626", "#EA580C", "#CA8A04",
            "#16A34A", "#0F766E", "#2563EB", "#7C3AED", "#DB2777", "#92400E",
        };
        foreach (var hex in colors)
        {
            // Each click handler captures its own hex through chosen.
            var chosen = hex;
            var active = string.Equals(current, hex, StringComparison.OrdinalIgnoreCase);
            var swatch = new Button
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush(ParseColor(hex, Colors.Gray)),
                BorderBrush = active ? AmberBrush : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(active ? 3 : 1),
                ToolTip = hex,
            };
            swatch.Click += async (_, _) =>
            {
                // While _busy is set, further clicks are ignored, so only one apply runs at a
                // time. finally clears the flag even when apply throws, and the exception text
                // goes to StatusText.
                if (_busy) return;
                _busy = true;
                try { await apply(chosen); }
                catch (Exception ex) { StatusText.Text = ex.Message; }
                finally { _busy = false; }
            };
            row.Children.Add(swatch);
        }
        Inspector.Children.Add(row);
    }

    /// <summary>
    /// Trims the text and joins whitespace-separated words with single hyphens, so "  Rak  A 1 "
    /// becomes "Rak-A-1". The result is cut to 32 characters. Null or blank input gives "".
    /// </summary>
    private static string NormalizeRackLabel(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return "";
        // A null separator array makes Split break on any whitespace, and RemoveEmptyEntries drops
        // the empty pieces that consecutive spaces leave behind.
        t = string.Join("-", t.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return t.Length > 32 ? t[..32] : t;
    }

    /// <summary>
    /// Sends a full rack update built from the rack's current position, levels and notes plus the
    /// edited name, width, depth and colour. The normalized label goes in as both code and name.
    /// Width and depth fall back to the rack's current size when ParseNum cannot use the text.
    /// </summary>
    private async Task SaveRackColorAsync(
        WarehouseRackDto rack,
        string name,
        string width,
        string depth,
        string color)
    {
        // These values are read before the await, so the undo closure can restore the colour that
        // was in place before this save.
        var previous = rack.Color;
        var rackId = rack.Id;
        var notes = rack.Notes;
        var levels = rack.Levels;
        var label = NormalizeRackLabel(name);
        if (label.Length == 0)
            label = string.IsNullOrWhiteSpace(rack.Code) ? "RAK" : rack.Code;
        var updated = await App.Api.UpdateWarehouseRackAsync(rack.Id, new WarehouseRackRequest(
            label,
            label,
            rack.XM,
            rack.YM,
            ParseNum(width, rack.WidthM),
            ParseNum(depth, rack.DepthM),
            2,
            levels,
            color,
            notes));
        AcceptLayout(updated);
        // An undo step is registered only when the colour really changed, ignoring case. A save
        // that changes only name or size adds no undo.
        if (!string.Equals(previous, color, StringComparison.OrdinalIgnoreCase))
        {
            var undoLabel = label;
            // The undo resends the same label and sizes with the previous colour, then reselects
            // the rack so the restored layout shows it selected.
            RememberUndo(async () =>
            {
                var restored = await App.Api.UpdateWarehouseRackAsync(rackId, new WarehouseRackRequest(
                    undoLabel,
                    undoLabel,
                    rack.XM,
                    rack.YM,
                    ParseNum(width, rack.WidthM),
                    ParseNum(depth, rack.DepthM),
                    2,
                    levels,
                    previous,
                    notes));
                _selectedRackId = rackId;
                AcceptLayout(restored);
            });
        }
        StatusText.Text = "Warna rak disimpan.";
    }

    /// <summary>
    /// Works like SaveRackColorAsync for a free shape. The trimmed label, the parsed width and
    /// depth, and the colour are sent, and kind, position and rotation are kept. Undo is registered
    /// only when the colour changed, and it restores just the old colour.
    /// </summary>
    private async Task SaveShapeAsync(WarehouseShapeDto shape, string label, string width, string depth, string color)
    {
        var previous = shape.Color;
        var shapeId = shape.Id;
        var updated = await App.Api.UpdateWarehouseShapeAsync(shape.Id, new WarehouseShapeRequest(
            shape.Kind,
            label.Trim(),
            shape.XM,
            shape.YM,
            ParseNum(width, shape.WidthM),
            ParseNum(depth, shape.DepthM),
            shape.RotationDeg,
            color));
        AcceptLayout(updated);
        if (!string.Equals(previous, color, StringComparison.OrdinalIgnoreCase))
        {
            RememberUndo(async () =>
            {
                var restored = await App.Api.UpdateWarehouseShapeAsync(shapeId, new WarehouseShapeRequest(
                    shape.Kind,
                    label.Trim(),
                    shape.XM,
                    shape.YM,
                    ParseNum(width, shape.WidthM),
                    ParseNum(depth, shape.DepthM),
                    shape.RotationDeg,
                    previous));
                _selectedShapeId = shapeId;
                AcceptLayout(restored);
            });
        }
        StatusText.Text = "Warna disimpan.";
    }

    /// <summary>
    /// Turns a shape a quarter turn by swapping width and depth around the same centre, then clamps
    /// the new top-left corner inside the map. For example, a 4×2 shape at (1,1) has its centre at
    /// (3,2). The new 2×4 footprint then starts at (2,0). Nothing happens when no map is loaded.
    /// </summary>
    private async Task RotateShapeAsync(WarehouseShapeDto shape)
    {
        var map = _data?.Map;
        if (map is null)
            return;
        var shapeId = shape.Id;
        // The original position and size are kept for the undo closure, which puts them back
        // unchanged.
        var oldX = shape.XM;
        var oldY = shape.YM;
        var oldW = shape.WidthM;
        var oldD = shape.DepthM;
        var width = shape.DepthM;
        var depth = shape.WidthM;
        var centerX = shape.XM + shape.WidthM / 2;
        var centerY = shape.YM + shape.DepthM / 2;
        // Math.Max(0, …) keeps the upper bound from going negative when the rotated shape is wider
        // or deeper than the map. Math.Clamp throws when min exceeds max, so this matters.
        var x = Math.Clamp(centerX - width / 2, 0, Math.Max(0, map.WidthM - width));
        var y = Math.Clamp(centerY - depth / 2, 0, Math.Max(0, map.DepthM - depth));
        var updated = await App.Api.UpdateWarehouseShapeAsync(shape.Id, new WarehouseShapeRequest(
            shape.Kind,
            shape.Label,
            x,
            y,
            width,
            depth,
            shape.Color));
        _selectedShapeId = shape.Id;
        AcceptLayout(updated);
        RememberUndo(async () =>
        {
            var restored = await App.Api.UpdateWarehouseShapeAsync(shapeId, new WarehouseShapeRequest(
                shape.Kind,
                shape.Label,
                oldX,
                oldY,
                oldW,
                oldD,
                shape.Color));
            _selectedShapeId = shapeId;
            AcceptLayout(restored);
        });
        StatusText.Text = "Bentuk diputar.";
    }

    /// <summary>
    /// Creates a copy of the shape 0.4 m to the right, with the same size, label and colour. The x
    /// position is capped so the copy does not pass the map's right edge. For example, on a 10 m
    /// map a 3 m shape at x 6.8 gets x 7 instead of 7.2.
    /// </summary>
    private async Task DuplicateShapeAsync(WarehouseShapeDto shape)
    {
        var map = _data?.Map;
        if (map is null)
            return;
        var updated = await App.Api.CreateWarehouseShapeAsync(map.Id, new WarehouseShapeRequest(
            shape.Kind,
            shape.Label,
            Math.Min(Math.Max(0, map.WidthM - shape.WidthM), shape.XM + .4),
            shape.YM,
            shape.WidthM,
            shape.DepthM,
            shape.Color));
        // The shape with the largest Id in the returned layout is taken as the new copy; an empty
        // shape list gives 0. Rack selection is cleared so only the copy is selected.
        _selectedShapeId = updated.Shapes.MaxBy(s => s.Id)?.Id ?? 0;
        _selectedRackId = 0;
        AcceptLayout(updated);
        var created = _selectedShapeId;
        // Undo passes rack id 0 and the copy's shape id to UndoCreateAsync.
        RememberUndo(async () => await UndoCreateAsync(0, created));
        StatusText.Text = "Bentuk diduplikat.";
    }

    /// <summary>
    /// Searches the product catalogue for query and lists up to 40 hits in a modal window owned by
    /// this view. Each row shows a thumbnail, the name, the SKU and stock, and either a "Pasang"
    /// button or a note saying which rack already holds the item. Search failures and empty results
    /// end with a message in StatusText and open no window.
    /// </summary>
    private async Task ShowProductPickerAsync(WarehouseRackDto rack, string query)
    {
        StatusText.Text = "Mencari produk…";
        PosCatalogResponse catalog;
        try
        {
            catalog = await App.Api.GetPosCatalogAsync("produk", query);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            return;
        }
        var items = catalog.Items.Take(40).ToList();
        if (items.Count == 0)
        {
            StatusText.Text = "Tidak ada produk dengan kata itu. Ketik nama produk atau SKU, lalu Cari.";
            return;
        }

        var list = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        var window = new Window
        {
            Title = "Pilih produk untuk rak " + rack.Code,
            Width = 640,
            Height = 680,
            MinWidth = 520,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Background = Brushes.White,
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list },
        };
        foreach (var item in items)
        {
            var thumb = new Image { Width = 72, Height = 72, Stretch = Stretch.UniformToFill };
            var frame = new Border
            {
                Width = 72,
                Height = 72,
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 14, 0),
                Child = thumb,
            };
            DockPanel.SetDock(frame, Dock.Left);

            // A product counts as already placed when any rack in the current model lists the same
            // product Id. Ids of 0 or less are skipped so they never match.
            var existing = (_data?.Racks ?? new List<WarehouseRackDto>()).FirstOrDefault(r =>
                r.Products.Any(p => p.Id > 0 && p.Id == item.Id));
            Button? pick = null;
            FrameworkElement state;
            if (existing == null)
            {
                pick = new Button
                {
                    Content = "Pasang",
                    Padding = new Thickness(16, 8, 16, 8),
                    MinWidth = 92,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                };
                state = pick;
            }
            else
            {
                // The note separates "already on this rack" from "already on another rack", naming
                // that rack's code.
                state = new TextBlock
                {
                    Text = existing.Id == rack.Id ? "Sudah terpasang" : "Sudah di " + existing.Code,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 110,
                };
            }
            DockPanel.SetDock(state, Dock.Right);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = item.Name,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            });
            // Builds the grey detail line. SKU "AB1" with stock 12.5 gives "AB1, stok 12.5", no
            // SKU with stock 3 gives "Stok 3", and no SKU with zero stock adds no line.
            var meta = string.IsNullOrWhiteSpace(item.Sku) ? "" : item.Sku;
            if (item.Stock > 0)
                meta = string.IsNullOrWhiteSpace(meta) ? $"Stok {item.Stock:0.##}" : $"{meta}, stok {item.Stock:0.##}";
            if (!string.IsNullOrWhiteSpace(meta))
                info.Children.Add(new TextBlock
                {
                    Text = meta,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                });

            // The DockPanel docks state right and frame left, and info, as the last child, fills
            // the space between them.
            var row = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 12, 0, 12),
                Child = new DockPanel { Children = { state, frame, info } },
            };
            list.Children.Add(row);
            // The first entry of EffectiveViews with an image is preferred over the item's own
            // ImageUrl.
            var url = item.EffectiveViews.FirstOrDefault()?.ImageUrl ?? item.ImageUrl;
            if (!string.IsNullOrWhiteSpace(url))
                _ = LoadPickerThumbAsync(thumb, url);
            if (pick != null)
                pick.Click += async (_, _) =>
                {
                    // Rak kotak punya baris x tingkat: kasih tahu pilih di mana.
                    var slotLevel = 0;
                    var slotRow = 0;
                    // For racks that use cells, AskSlot asks for a level and row over the picker
                    // window, and cancelling stops without placing anything. Otherwise level and
                    // row stay 0, and the status message names the whole rack instead of a cell.
                    if (UsesCells(rack))
                    {
                        var picked = AskSlot(rack, item.Name, item.Id, window);
                        if (picked is null)
                            return;
                        slotLevel = picked.Value.level;
                        slotRow = picked.Value.row;
                    }
                    // The button stays disabled while placing, so a second click cannot place the
                    // item twice.
                    pick.IsEnabled = false;
                    StatusText.Text = "Memasang…";
                    try
                    {
                        await PlaceOnCellAsync(
                            rack,
                            new WarehouseRackProductDto
                            {
                                Id = item.Id,
                                Name = item.Name,
                                Sku = item.Sku,
                                Stock = (double)item.Stock,
                                ImageUrl = url,
                            },
                            slotLevel,
                            slotRow,
                            refreshInspector: true);
                        StatusText.Text = slotLevel > 0
                            ? "Produk dipasang di " + CellTitle(rack, slotLevel, slotRow) + "."
                            : "Produk dipasang di rak " + rack.Code + ".";
                        // Closing the picker on success ends the ShowDialog call below.
                        window.Close();
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = ex.Message;
                        // On failure the button is enabled again, and LoadProductsAsync is started
                        // without being awaited.
                        pick.IsEnabled = true;
                        LoadProductsAsync();
                    }
                };
        }

        StatusText.Text = $"{items.Count} produk. Pilih yang mau dipasang.";
        // StatusText is set before ShowDialog, because ShowDialog does not return until the window
        // closes.
        window.ShowDialog();
    }

    private static async Task LoadPickerThumbAsync(Image image, string url)
    {
        try
        {
            // Requests a 144-size bitmap for the 72-pixel frame. A null result or any exception
            // leaves the grey placeholder frame empty.
            var source = await NativeImageLoader.LoadBitmapAsync(url, 144);
            if (source is not null) image.Source = source;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates a copy of the rack with a fresh code from NextRackCode: prefix GANTUNG for hanger
    /// racks, BARU otherwise. The copy keeps the name, size, levels, colour and notes and sits 0.3
    /// m to the right, capped at the map width minus the rack width. The copy is the rack with the
    /// largest Id in the reply, and undo passes its id to UndoCreateAsync.
    /// </summary>
    private async Task DuplicateRackAsync(WarehouseRackDto rack)
    {
        var map = _data?.Map;
        if (map is null)
            return;
        var updated = await App.Api.CreateWarehouseRackAsync(map.Id, new WarehouseRackRequest(
            NextRackCode(IsHanger(rack) ? "GANTUNG" : "BARU"),
            rack.Name,
            Math.Min(map.WidthM - rack.WidthM, rack.XM + .3),
            rack.YM,
            rack.WidthM,
            rack.DepthM,
            2,
            rack.Levels,
            rack.Color,
            rack.Notes));
        _selectedRackId = updated.Racks.MaxBy(r => r.Id)?.Id ?? 0;
        _selectedShapeId = 0;
        AcceptLayout(updated);
        var created = _selectedRackId;
        RememberUndo(async () => await UndoCreateAsync(created, 0));
    }

    /// <summary>
    /// Asks for confirmation, takes a snapshot of the selected rack or shape, removes it from
    /// screen at once, and then deletes it on the server. If both ids are set, only the rack is
    /// deleted. Undo creates the object again from the snapshot, so it comes back with a new Id.
    /// </summary>
    private async Task DeleteSelectionAsync()
    {
        var rackId = _selectedRackId;
        var shapeId = _selectedShapeId;
        if (rackId <= 0 && shapeId <= 0)
            return;
        if (MessageBox.Show("Hapus objek ini dari denah?", "Map gudang", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Untuk undo: tangkap isi objek sebelum dihapus, lalu pulihkan dengan membuat ulang.
        var mapId = _data?.Map?.Id ?? 0;
        // The fallbacks after ?? apply only when the selected object is not found in the model.
        var rack = SelectedRack();
        var shape = SelectedShape();
        var rackCode = rack?.Code ?? "";
        var rackName = rack?.Name;
        var rackX = rack?.XM ?? 0;
        var rackY = rack?.YM ?? 0;
        var rackW = rack?.WidthM ?? 1;
        var rackD = rack?.DepthM ?? 1;
        var rackColor = rack?.Color ?? "#0F766E";
        var rackNotes = rack?.Notes;
        var rackLevels = rack?.Levels ?? 1;
        var shapeKind = shape?.Kind ?? "rect";
        var shapeLabel = shape?.Label;
        var shapeX = shape?.XM ?? 0;
        var shapeY = shape?.YM ?? 0;
        var shapeW = shape?.WidthM ?? 1;
        var shapeD = shape?.DepthM ?? 1;
        var shapeColor = shape?.Color ?? "#64748B";

        // Hapus langsung dari layar, lalu simpan ke DB di belakang. Kalau
        // gagal, reload membawa layar kembali ke kondisi sebenarnya.
        var ownBusy = !_busy;
        // ownBusy records whether this call set _busy. Only then does finally clear it, so a
        // delete started while another action held the flag leaves it set for that action.
        _busy = true;
        RemoveSelectionLocal(rackId, shapeId);
        StatusText.Text = "Dihapus.";
        try
        {
            if (rackId > 0)
            {
                await App.Api.DeleteWarehouseRackAsync(rackId);
                // Undo is registered only after the server delete succeeds, so a failed delete
                // leaves no undo step.
                RememberUndo(async () =>
                {
                    var updated = await App.Api.CreateWarehouseRackAsync(mapId, new WarehouseRackRequest(rackCode, rackName, rackX, rackY, rackW, rackD, 2, rackLevels, rackColor, rackNotes));
                    // The recreated rack is selected as the largest Id in the returned layout.
                    _selectedRackId = updated.Racks.MaxBy(r => r.Id)?.Id ?? 0;
                    _selectedShapeId = 0;
                    AcceptLayout(updated);
                });
            }
            else
            {
                await App.Api.DeleteWarehouseShapeAsync(shapeId);
                RememberUndo(async () =>
                {
                    var updated = await App.Api.CreateWarehouseShapeAsync(mapId, new WarehouseShapeRequest(shapeKind, shapeLabel, shapeX, shapeY, shapeW, shapeD, shapeColor));
                    _selectedShapeId = updated.Shapes.MaxBy(s => s.Id)?.Id ?? 0;
                    _selectedRackId = 0;
                    AcceptLayout(updated);
                });
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            _busy = false;
            // After a failure, _busy is cleared before reloading, and the reload brings the screen
            // back to the server's state, including the object that was removed locally.
            await ReloadAsync();
        }
        finally
        {
            if (ownBusy)
                _busy = false;
        }
    }

    /// <summary>Buang objek dari model + canvas saat itu juga (sebelum disimpan ke server).</summary>
    private void RemoveSelectionLocal(long rackId, long shapeId)
    {
        // Removes the rack, or otherwise the shape, from the model list, from FloorCanvas and from
        // the host and box lookups; shapes also lose their zone title. Selection is then cleared,
        // and the rack list, Inspector and handle are rebuilt so none still refer to the removed
        // object.
        if (_data is null)
            return;
        if (rackId > 0)
        {
            _data.Racks.RemoveAll(r => r.Id == rackId);
            if (_rackHost.TryGetValue(rackId, out var host))
                FloorCanvas.Children.Remove(host);
            _rackHost.Remove(rackId);
            _rackBox.Remove(rackId);
        }
        else if (shapeId > 0)
        {
            _data.Shapes.RemoveAll(s => s.Id == shapeId);
            if (_shapeHost.TryGetValue(shapeId, out var host))
                FloorCanvas.Children.Remove(host);
            _shapeHost.Remove(shapeId);
            _shapeBox.Remove(shapeId);
            RemoveZoneTitle(shapeId);
        }
        _selectedRackId = 0;
        _selectedShapeId = 0;
        FillRackList();
        BuildInspector();
        UpdateHandle();
    }

    /// <summary>
    /// Tries prefix-1, prefix-2 and so on until no rack in the model has that code, ignoring case.
    /// With racks BARU-1 and baru-2 present, it returns BARU-3. With no model loaded it returns
    /// prefix-1.
    /// </summary>
    private string NextRackCode(string prefix = "BARU")
    {
        // Kode otomatis: BARU-1, BARU-2, …
        var n = 1;
        var code = prefix + "-" + n;
        while (_data?.Racks.Any(r => r.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) == true)
            code = prefix + "-" + ++n;
        return code;
    }

    /// <summary>Label 2D: kode rak; nama hanya dipakai bila kode kosong.</summary>
    private static string FormatRackDisplayName(WarehouseRackDto rack)
    {
        // A code that is only whitespace counts as empty, and a null name gives "".
        if (!string.IsNullOrWhiteSpace(rack.Code))
            return rack.Code;
        return rack.Name ?? "";
    }

    /// <summary>
    /// A rack is a hanger when its Notes equal HangerNote, ignoring case.
    /// </summary>
    private static bool IsHanger(WarehouseRackDto rack)
        => string.Equals(rack.Notes, HangerNote, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Levels of 0 or less count as one tier, and the result is capped at 3, so Levels 5 gives 3.
    /// </summary>
    private static int HangerTiers(WarehouseRackDto rack)
        => Math.Clamp(rack.Levels <= 0 ? 1 : rack.Levels, 1, 3);

    /// <summary>
    /// Starts from the rack's levels, limited to 1–3 for hangers and 1–10 otherwise. It raises the
    /// count to the highest cell level in the rack model's slots when that is larger, for example
    /// Levels 2 with cells up to level 4 gives 4. If the model, slots or cells are null, or no cell
    /// has a positive level, fromSlots gives no increase.
    /// </summary>
    private static int RackTiers(WarehouseRackDto rack)
    {
        var tiers = IsHanger(rack)
            ? HangerTiers(rack)
            : Math.Clamp(rack.Levels <= 0 ? 1 : rack.Levels, 1, 10);
        var fromSlots = rack.RackModel?.Slots?.Cells?
            .Where(c => c.Level > 0)
            .Select(c => c.Level)
            .DefaultIfEmpty(0)
            .Max();
        if (fromSlots is > 0 && fromSlots.Value > tiers)
            tiers = Math.Clamp(fromSlots.Value, 1, IsHanger(rack) ? 3 : 10);
        return tiers;
    }
}
