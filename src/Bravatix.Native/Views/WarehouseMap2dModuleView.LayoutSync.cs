/*
 * Keeps the 2D warehouse floor plan in step with the server when racks and shapes are placed or
 * moved, and opens the view-only rack popups. PlaceAsync first draws a temporary item with a
 * negative id. It then calls the API, drops the temporary item and merges the server's map
 * response through AcceptLayout. AcceptLayout adds new items and updates known ones in place,
 * redrawing only when fields that change their appearance differ. CommitMoveAsync sends the
 * dragged geometry and merges back only coordinates and sizes through MergeGeometry; both methods
 * skip while _busy is set and register undo actions that replay the inverse call. The view-only
 * methods close any open rack window before building a new one, and give unslotted products a cell
 * before a cell popup is shown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    public partial class WarehouseMap2dModuleView : UserControl
    {
        /// <summary>
        /// The x and y arguments are the click point in metres and become the centre of the new
        /// item. The resulting corner is clamped so the item stays inside the map.
        /// </summary>
        private async Task PlaceAsync(double x, double y)
        {
            var map = _data?.Map;
            // Returning while _busy is set keeps a click during a pending save from starting a
            // second create.
            if (map == null || _busy) return;

            // Zona: minta nama dulu biar gampang dicari di denah.
            string? zoneLabel = null;
            if (_tool == "zone")
            {
                var suggest = NextZoneLabel();
                zoneLabel = InputDialog.Show(Window.GetWindow(this),
                    "Nama zona", "Isi nama zona agar mudah dicari di denah (contoh: Area Polo, Area Kaos).",
                    suggest, suggest);
                // A null label means the dialog was cancelled; the method returns before _busy is
                // set, so nothing has to be reset.
                if (zoneLabel == null) { StatusText.Text = "Pembuatan zona dibatalkan."; return; }
            }

            _busy = true;
            // Each placement takes a fresh negative id, which keeps the temporary item apart from
            // server items and lets DropTemp recognise it later.
            var tempId = --_tempId;
            var hanger = _tool == "hanger";
            // Any tool other than "rack" or "hanger" is treated as a shape tool and resolved by
            // ShapeSpec.
            var placingShape = _tool != "rack" && !hanger;
            try
            {
                if (!placingShape)
                {
                    // Hangers are 1.5 × 0.5 m with 2 levels; plain racks are 0.55 × 2.0 m with 1
                    // level.
                    var code = NextRackCode(hanger ? "GANTUNG" : "BARU");
                    var width = hanger ? 1.5 : 0.55;
                    var depth = hanger ? 0.5 : 2.0;
                    var levels = hanger ? 2 : 1;
                    // The clamp range uses Math.Max(0, …) so the upper bound never falls below 0
                    // on a map narrower than the item, because Math.Clamp throws when min exceeds
                    // max. Example: x = 0.1 with width 0.55 gives 0.1 − 0.275 = −0.175, which
                    // clamps to 0.
                    var temp = new WarehouseRackDto
                    {
                        Id = tempId, Code = code, Name = code,
                        XM = Math.Clamp(x - width / 2, 0, Math.Max(0, map.WidthM - width)),
                        YM = Math.Clamp(y - depth / 2, 0, Math.Max(0, map.DepthM - depth)),
                        WidthM = width, DepthM = depth, Color = "#F8FAFC", Notes = hanger ? HangerNote : null, Levels = levels
                    };
                    // The temporary rack is added, drawn and selected before the request, so it
                    // appears at once while the server call runs.
                    _data.Racks.Add(temp);
                    DrawRack(temp, true);
                    _selectedRackId = temp.Id;
                    _selectedShapeId = 0;
                    FillRackList();
                    BuildInspector();
                    Highlight();

                    var created = await App.Api.CreateWarehouseRackAsync(map.Id,
                        new WarehouseRackRequest(code, code, temp.XM, temp.YM, width, depth, 2, temp.Levels, "#F8FAFC", temp.Notes));
                    // The temporary rack is removed before AcceptLayout, otherwise the saved rack
                    // would be drawn next to its placeholder.
                    DropTemp(tempId, false);
                    // The rack with the highest id in the response is taken as the new one; an
                    // empty list gives 0, which also skips the undo entry.
                    _selectedRackId = created.Racks.MaxBy(r => r.Id)?.Id ?? 0;
                    _selectedShapeId = 0;
                    AcceptLayout(created);
                    if (_selectedRackId > 0)
                    {
                        // Copying the id into a local makes the undo lambda keep this rack even
                        // after _selectedRackId changes.
                        var rackId = _selectedRackId;
                        RememberUndo(async () => await UndoCreateAsync(rackId, 0));
                    }
                }
                else
                {
                    var spec = ShapeSpec(_tool);
                    var label = zoneLabel ?? spec.Label;
                    var temp = new WarehouseShapeDto
                    {
                        Id = tempId,
                        Kind = spec.Kind,
                        Label = label,
                        XM = Math.Clamp(x - spec.Width / 2, 0, Math.Max(0, map.WidthM - spec.Width)),
                        YM = Math.Clamp(y - spec.Depth / 2, 0, Math.Max(0, map.DepthM - spec.Depth)),
                        WidthM = spec.Width, DepthM = spec.Depth, Color = spec.Color
                    };
                    _data.Shapes.Add(temp);
                    AddPlacedShape(temp);
                    if (spec.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase)) UpsertZoneTitle(temp);
                    _selectedShapeId = temp.Id;
                    _selectedRackId = 0;
                    FillRackList();
                    BuildInspector();
                    Highlight();

                    var created = await App.Api.CreateWarehouseShapeAsync(map.Id,
                        new WarehouseShapeRequest(spec.Kind, label, temp.XM, temp.YM, spec.Width, spec.Depth, spec.Color));
                    // Same order as the rack branch: the placeholder shape goes before the
                    // server's copy is merged in.
                    DropTemp(tempId, true);
                    _selectedShapeId = created.Shapes.MaxBy(s => s.Id)?.Id ?? 0;
                    _selectedRackId = 0;
                    AcceptLayout(created);
                    if (_selectedShapeId > 0)
                    {
                        var shapeId = _selectedShapeId;
                        RememberUndo(async () => await UndoCreateAsync(0, shapeId));
                    }
                }
                StatusText.Text = "Tersimpan.";
            }
            catch (Exception ex)
            {
                // On failure the placeholder is removed from whichever list it was added to. The
                // selection is cleared only if it still points at that placeholder.
                DropTemp(tempId, placingShape);
                if (_selectedRackId == tempId) _selectedRackId = 0;
                if (_selectedShapeId == tempId) _selectedShapeId = 0;
                FillRackList();
                BuildInspector();
                UpdateHandle();
                StatusText.Text = ex.Message;
            }
            finally
            {
                // Clearing _busy in finally lets the next placement or move run even after a
                // failed request.
                _busy = false;
            }
        }

        /// <summary>
        /// The _start fields hold the geometry from before the edit; they are the baseline for the
        /// change test and the values the undo action restores.
        /// </summary>
        private async Task CommitMoveAsync()
        {
            if (_busy || !TrySelection(out var x, out var y, out var width, out var depth)) return;
            var rackId = _selectedRackId;
            var shapeId = _selectedShapeId;
            var previousX = _startX;
            var previousY = _startY;
            var previousW = _startW;
            var previousD = _startD;
            // A difference above 0.001 m in any value counts as a change. Example: x going from
            // 3.0 to 3.0004 is not a change, so the server is still updated but no undo entry is
            // made.
            var changed = Math.Abs(x - previousX) > 0.001 || Math.Abs(y - previousY) > 0.001 ||
                          Math.Abs(width - previousW) > 0.001 || Math.Abs(depth - previousD) > 0.001;
            _busy = true;
            try
            {
                // A positive rack id selects the rack endpoint; otherwise the selected shape is
                // moved.
                var data = rackId > 0
                    ? await App.Api.MoveWarehouseRackAsync(rackId, Round(x), Round(y), Round(width), Round(depth))
                    : await App.Api.MoveWarehouseShapeAsync(shapeId, Round(x), Round(y), Round(width), Round(depth));
                MergeGeometry(data); // respons pelepasan titik saja — jangan Apply, rak yang sedang di-drag bisa berpindah karenanya
                if (changed)
                {
                    // The undo sends the earlier geometry back and reselects the moved item, so
                    // the inspector and highlight follow it.
                    RememberUndo(async () =>
                    {
                        var restored = rackId > 0
                            ? await App.Api.MoveWarehouseRackAsync(rackId, Round(previousX), Round(previousY), Round(previousW), Round(previousD))
                            : await App.Api.MoveWarehouseShapeAsync(shapeId, Round(previousX), Round(previousY), Round(previousW), Round(previousD));
                        _selectedRackId = rackId;
                        _selectedShapeId = shapeId;
                        MergeGeometry(restored);
                        SyncSelectionVisual();
                        Highlight();
                        if (!Inspector.IsKeyboardFocusWithin) BuildInspector();
                    });
                }
                // The inspector is rebuilt only when it doesn't have keyboard focus, so text being
                // typed there isn't thrown away.
                if (!Inspector.IsKeyboardFocusWithin) BuildInspector();
                StatusText.Text = "Posisi tersimpan.";
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                // After a failed move the whole map is reloaded, so the canvas no longer shows a
                // position the server rejected.
                await ReloadAsync();
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Only position and size of items already on the canvas are copied; items unknown locally
        /// are ignored. Product lists are filled only when the local list is empty and the response
        /// has some.
        /// </summary>
        private void MergeGeometry(WarehouseMapResponse data)
        {
            if (_data == null) { Apply(data); return; }
            foreach (var rack in data.Racks)
            {
                var old = _data.Racks.FirstOrDefault(r => r.Id == rack.Id);
                if (old == null) continue;
                old.XM = rack.XM;
                old.YM = rack.YM;
                old.WidthM = rack.WidthM;
                old.DepthM = rack.DepthM;
                if (old.Products.Count == 0 && rack.Products.Count > 0) old.Products = rack.Products;
            }
            foreach (var shape in data.Shapes)
            {
                var old = _data.Shapes.FirstOrDefault(s => s.Id == shape.Id);
                if (old == null) continue;
                old.XM = shape.XM; old.YM = shape.YM;
                old.WidthM = shape.WidthM; old.DepthM = shape.DepthM;
            }
            SyncSelectionVisual();
        }

        // Respons dari server: rak/bentuk yang baru ditambahkan tampil langsung; yang lain cukup geser
        // tampilannya tanpa membangun ulang seluruh denah — supaya tidak ada yang goyang sedikit pun.
        private void AcceptLayout(WarehouseMapResponse data)
        {
            if (_data == null) { Apply(data); return; }

            var metadataChanged = false;
            foreach (var rack in data.Racks)
            {
                var old = _data.Racks.FirstOrDefault(r => r.Id == rack.Id);
                if (old == null)
                {
                    _data.Racks.Add(rack);
                    DrawRack(rack, true);
                    continue;
                }

                // Levels, row count, rack model and notes decide how a rack is drawn, so a change
                // in any of them forces a full redraw instead of a simple reposition.
                var racksChanged = old.Levels != rack.Levels || old.RowCount != rack.RowCount
                                   || old.RackModelId != rack.RackModelId
                                   || !string.Equals(old.Notes ?? "", rack.Notes ?? "", StringComparison.Ordinal);
                old.Code = rack.Code; old.Name = rack.Name;
                old.Color = rack.Color; old.Notes = rack.Notes;
                old.Levels = rack.Levels; old.RowCount = rack.RowCount;
                // Tipe rak & isi: kadang respons geometri tidak membawa objek navigasi. Jangan timpa bentuk rak (tier/baris) dengan null.
                if (rack.RackModelId > 0)
                {
                    old.RackModelId = rack.RackModelId;
                    if (rack.RackModel != null) old.RackModel = rack.RackModel;
                }
                else if ((old.RackModelId ?? 0) <= 0)
                {
                    old.RackModelId = rack.RackModelId;
                    old.RackModel = rack.RackModel;
                }
                old.XM = rack.XM; old.YM = rack.YM; old.WidthM = rack.WidthM; old.DepthM = rack.DepthM;
                // Products are replaced only when the response includes some. Slot positions held
                // locally (level and row both at least 1) are copied onto incoming products whose
                // own slot is missing or below 1, matched by product id.
                if (rack.Products.Count > 0)
                {
                    var prevSlot = old.Products.Where(p => p.SlotLevel >= 1 && p.SlotRow >= 1)
                        .ToDictionary(p => p.Id, p => (p.SlotLevel, p.SlotRow));
                    old.Products = rack.Products;
                    foreach (var p in old.Products)
                        if (!(p.SlotLevel >= 1 && p.SlotRow >= 1) && prevSlot.TryGetValue(p.Id, out var saved))
                        {
                            p.SlotLevel = saved.SlotLevel;
                            p.SlotRow = saved.SlotRow;
                        }
                }
                if (racksChanged)
                {
                    metadataChanged = true;
                    RedrawRack(old);
                }
                else if (_rackHost.TryGetValue(rack.Id, out var host))
                {
                    LayoutHost(host, rack.XM, rack.YM, rack.WidthM, rack.DepthM);
                    foreach (var element in host.Children)
                        if (element is TextBlock t) t.Text = rack.Code;
                }
            }
            foreach (var shape in data.Shapes)
            {
                var old = _data.Shapes.FirstOrDefault(s => s.Id == shape.Id);
                if (old == null)
                {
                    _data.Shapes.Add(shape);
                    AddPlacedShape(shape);
                    continue;
                }
                // Labels compare by ordinal with null treated as empty; kind and colour compare
                // ignoring case.
                var redrawShape = !string.Equals(old.Kind, shape.Kind, StringComparison.OrdinalIgnoreCase)
                                  || !string.Equals(old.Label ?? "", shape.Label ?? "", StringComparison.Ordinal)
                                  || !string.Equals(old.Color, shape.Color, StringComparison.OrdinalIgnoreCase);
                old.Kind = shape.Kind;
                old.Label = shape.Label;
                old.Color = shape.Color;
                old.XM = shape.XM; old.YM = shape.YM; old.WidthM = shape.WidthM; old.DepthM = shape.DepthM;
                if (redrawShape)
                {
                    // A redraw removes the old host, its box entry and any zone title first, so
                    // AddPlacedShape draws the shape fresh.
                    if (_shapeHost.TryGetValue(shape.Id, out var old2)) FloorCanvas.Children.Remove(old2);
                    _shapeHost.Remove(shape.Id);
                    _shapeBox.Remove(shape.Id);
                    RemoveZoneTitle(shape.Id);
                    AddPlacedShape(shape);
                }
                else if (_shapeHost.TryGetValue(shape.Id, out var host))
                {
                    LayoutHost(host, shape.XM, shape.YM, shape.WidthM, shape.DepthM);
                    LayoutStairs(host);
                    if (shape.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase)) UpsertZoneTitle(old);
                }
            }
            FillRackList();
            // A metadata change rebuilds the inspector even while it has focus, because the fields
            // it shows may no longer match.
            if (metadataChanged || !Inspector.IsKeyboardFocusWithin) BuildInspector();
            Highlight();
        }

        /// <summary>
        /// After drawing, non-marker shapes are moved lower in the canvas child order. They go at
        /// the index of the first rack host found above index 0, or at index 1 when none is found.
        /// Example: with the first such rack host at index 3, the shape is inserted at 3, just
        /// under that rack; markers keep the place DrawShape gave them.
        /// </summary>
        private void AddPlacedShape(WarehouseShapeDto shape)
        {
            DrawShape(shape);
            if (shape.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase)) UpsertZoneTitle(shape);
            if (IsMarker(shape) || !_shapeHost.TryGetValue(shape.Id, out var host)) return;
            FloorCanvas.Children.Remove(host);
            var index = Math.Min(1, FloorCanvas.Children.Count);
            foreach (var rack in _data?.Racks ?? [])
                if (_rackHost.TryGetValue(rack.Id, out var rackHost))
                {
                    var rackIndex = FloorCanvas.Children.IndexOf(rackHost);
                    if (rackIndex > 0) { index = rackIndex; break; }
                }
            FloorCanvas.Children.Insert(index, host);
        }

        // Buang rak/bentuk sementara (id negatif) dari data dan kanvas.
        private void DropTemp(long tempId, bool shape)
        {
            // Non-negative ids belong to saved items and are never removed here.
            if (_data == null || tempId >= 0) return;
            if (shape)
            {
                _data.Shapes.RemoveAll(s => s.Id == tempId);
                if (_shapeHost.TryGetValue(tempId, out var host)) FloorCanvas.Children.Remove(host);
                _shapeHost.Remove(tempId);
                RemoveZoneTitle(tempId);
                _shapeBox.Remove(tempId);
            }
            else
            {
                _data.Racks.RemoveAll(r => r.Id == tempId);
                if (_rackHost.TryGetValue(tempId, out var host)) FloorCanvas.Children.Remove(host);
                _rackHost.Remove(tempId);
                _rackBox.Remove(tempId);
            }
        }

        /// <summary>
        /// Replaces the whole data set, refreshes title and floor boxes when a map is present, then
        /// redraws everything; the selected ids are carried across the swap.
        /// </summary>
        private void Apply(WarehouseMapResponse data)
        {
            var rackId = _selectedRackId;
            var shapeId = _selectedShapeId;
            _data = data;
            _selectedRackId = rackId;
            _selectedShapeId = shapeId;

            var map = data.Map;
            if (map != null)
            {
                // The "0.##" format drops trailing zeros, so 12.5 shows as "12.5" and 12.345 as
                // "12.35".
                MapTitle.Text = $"{map.Name}, {map.WidthM:0.##} m × {map.DepthM:0.##} m";
                SyncFloorBoxes(map);
            }

            FillRackList();
            BuildInspector();
            Redraw();
        }

        private void BuildViewOnlyInspector()
        {
            // Mode lihat-saja pakai popup; panel kanan sengaja dikosongkan.
        }

        /// <summary>
        /// A null bitmap or any load exception leaves the image source as it was.
        /// </summary>
        private static async Task LoadViewOnlyMockupAsync(Image image, string url, int decodeWidth = 420)
        {
            try
            {
                var bmp = await NativeImageLoader.LoadBitmapAsync(url, decodeWidth);
                if (bmp != null) image.Source = bmp;
            }
            catch { /* cover tetap kosong */ }
        }

        /// <summary>
        /// Mode view-only: klik rak membuka popup daftar item (nama + foto mockup).
        /// </summary>
        private void TryOpenViewOnlyRackPopup(WarehouseRackDto rack)
        {
            if (!IsViewOnly || rack == null) return;
            ArmViewOnlyClickGuard();
            ShowViewOnlyRackPopup(rack);
        }

        private void CloseViewOnlyRackWindow()
        {
            // An exception from Close is swallowed, and the field is cleared anyway so the next
            // popup starts from a clean state.
            try { _viewOnlyRackWindow?.Close(); } catch { /* ignore */ }
            _viewOnlyRackWindow = null;
        }

        /// <summary>
        /// Records the open rack id so RefreshOpenViewOnlyRackPopup can rebuild this popup later.
        /// Until products are ready, a loading window is shown instead.
        /// </summary>
        private void ShowViewOnlyRackPopup(WarehouseRackDto rack)
        {
            CloseViewOnlyRackWindow();
            _viewOnlyOpenRackId = rack.Id;

            if (!_productsReady)
            {
                ShowViewOnlyLoadingPopup(rack);
                return;
            }

            if (UsesCells(rack))
            {
                EnsureViewOnlyCellSlots(rack);
                ShowViewOnlyRackCellsPopup(rack);
            }
            else
            {
                ShowViewOnlyRackProductsPopup(rack);
            }
        }

        /// <summary>
        /// Gives each loose product a cell in place, editing its SlotLevel and SlotRow. Products
        /// are taken in case-insensitive name order, and each goes to the cell holding the fewest
        /// products, with ties broken by lower tier and then lower row.
        /// </summary>
        private void EnsureViewOnlyCellSlots(WarehouseRackDto rack)
        {
            if (!UsesCells(rack)) return;

            var tiers = RackTiers(rack);
            var rows = RackRows(rack);
            var loose = LooseProducts(rack, tiers, rows);
            if (loose.Count == 0) return;

            // Every tier × row cell starts at zero, so empty cells are also candidates; only
            // products whose slot lies inside the grid are counted.
            var counts = new Dictionary<(int, int), int>();
            for (var tier = 1; tier <= tiers; tier++)
                for (var row = 1; row <= rows; row++)
                    counts[(tier, row)] = 0;
            foreach (var p in rack.Products)
            {
                var tier = p.SlotLevel ?? 0;
                var row = p.SlotRow ?? 0;
                if (tier >= 1 && tier <= tiers && row >= 1 && row <= rows)
                    counts[(tier, row)]++;
            }

            // For the "display" purpose, only row-1 cells are used when any exist. Example: with 2
            // tiers and 2 rows and counts (1,1)=1 and (2,1)=0, the first loose product goes to
            // (2,1). The next goes to (1,1), since both then hold 1 and tier 1 comes first.
            var preferTop = _purpose == "display";
            foreach (var p in loose.OrderBy(p => p.Name ?? "", StringComparer.OrdinalIgnoreCase))
            {
                var candidates = counts.Keys.ToList();
                IEnumerable<KeyValuePair<(int, int), int>> pool = counts;
                if (preferTop && candidates.Any(k => k.Item2 == 1))
                    pool = counts.Where(kv => kv.Key.Item2 == 1);
                pool = pool
                    .OrderBy(kv => kv.Value)
                    .ThenBy(kv => kv.Key.Item1)
                    .ThenBy(kv => kv.Key.Item2);
                var slot = pool.First().Key;
                p.SlotLevel = slot.Item1;
                p.SlotRow = slot.Item2;
                // Counting the new placement right away spreads the following loose products
                // across the other cells.
                counts[slot]++;
            }
        }

        private void RefreshOpenViewOnlyRackPopup()
        {
            // Rebuilds only when a popup window is open and its rack is still in the data; the
            // rebuild closes and reopens the window.
            if (_viewOnlyOpenRackId <= 0 || _viewOnlyRackWindow == null) return;
            var rack = _data?.Racks.FirstOrDefault(r => r.Id == _viewOnlyOpenRackId);
            if (rack == null) return;
            ShowViewOnlyRackPopup(rack);
        }

        private void ShowViewOnlyLoadingPopup(WarehouseRackDto rack)
        {
            // The title says "Kotak rak" for racks laid out in cells and "Rak" otherwise, followed
            // by the rack code.
            var win = CreateViewOnlyRackWindow(UsesCells(rack) ? "Kotak rak " + rack.Code : "Rak " + rack.Code);
            var root = BuildViewOnlyPopupChrome(
                win,
                rack,
                "Mengintegrasikan produk…",
                [$"{rack.WidthM:0.#}×{rack.DepthM:0.#} m", "memuat…"],
                null,
                out var body);
            body.Child = BuildViewOnlyLoadingState("Sedang mengintegrasikan produk", "");
            win.Content = root;
            win.Show();
            win.Activate();
        }
    }
}
