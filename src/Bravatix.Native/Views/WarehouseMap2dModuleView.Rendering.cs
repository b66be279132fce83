/*
 * Draws the warehouse floor, shapes and racks onto FloorCanvas and drives the pan and zoom view
 * over them. It also handles rack search and list selection and merges product data from the API
 * into the loaded racks. Redraw rebuilds the per-id dictionaries of rack and shape hosts and
 * boxes; Highlight, NormalizeStrokes and RedrawRack then look elements up through them. The view
 * is held in _scale, _originX and _originY and pushed to the _zoom and _pan transforms by
 * ApplyView. NormalizeStrokes divides stroke widths and font sizes by the scale, so lines and
 * labels keep the same size on screen at any zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    public partial class WarehouseMap2dModuleView : UserControl
    {
        /// <summary>
        /// Enter in the search box jumps to the first matching rack, selects it, zooms in far
        /// enough for labels and recenters on the rack's middle.
        /// </summary>
        private void OnRackSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key handled stops Enter from reaching other routed-event handlers
            // further up the tree.
            e.Handled = true;

            var query = RackSearch.Text.Trim();
            if (query.Length == 0)
            {
                return;
            }

            var matches = GetMatchingRacks(query);
            if (matches.Count == 0)
            {
                StatusText.Text = $"Tidak ada rak/produk untuk \"{query}\".";
                return;
            }

            var first = matches[0];
            _selectedRackId = first.Id;
            // Clearing the shape id leaves only the rack drawn in the selected colour.
            _selectedShapeId = 0;
            // While _syncingList is set, OnRackListSelection returns at once, so setting the list
            // item from code does not rerun its tool reset and recentering.
            _syncingList = true;
            RackList.SelectedItem = first;
            _syncingList = false;
            // The zoom must come before CenterOn, because CenterOn computes the origin from the
            // current _scale.
            EnsureZoomForRackLabels();
            CenterOn(first.XM + first.WidthM / 2, first.YM + first.DepthM / 2);
            ApplyView();
            Highlight();

            // The count excludes the first rack: with 3 matches the message adds "+2".
            StatusText.Text = matches.Count == 1
                ? $"Ketemu di {first.Code}."
                : $"Ketemu di {first.Code} (+{matches.Count - 1} rak lain).";

            TryOpenViewOnlyRackPopup(first);

            if (IsViewOnly is false)
            {
                BuildInspector();
            }
        }

        /// <summary>
        /// A user selection in the list selects the rack, switches to the select tool and recenters
        /// the view on the rack.
        /// </summary>
        private void OnRackListSelection(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingList || RackList.SelectedItem is not WarehouseRackDto rack)
            {
                return;
            }

            _selectedRackId = rack.Id;
            _selectedShapeId = 0;
            _tool = "select";
            if (IsViewOnly is false)
            {
                // The toolbar is rebuilt only in edit mode, so the switch to the select tool shows
                // there.
                BuildTools();
            }

            // Unlike the search handler, this rebuilds the inspector in view-only mode too.
            BuildInspector();
            CenterOn(rack.XM + rack.WidthM / 2, rack.YM + rack.DepthM / 2);
            ApplyView();
            Highlight();
        }

        /// <summary>
        /// In view-only mode the popup opens from mouse-up, not from SelectionChanged, so clicking
        /// the rack that is already selected still opens it.
        /// </summary>
        private void OnRackListMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsViewOnly || _syncingList || _busy || RackList.SelectedItem is not WarehouseRackDto rack)
            {
                return;
            }

            // Skips the call when a popup for this rack is already pending.
            if (_pendingViewOnlyRackId == rack.Id)
            {
                return;
            }

            TryOpenViewOnlyRackPopup(rack);
        }

        /// <summary>
        /// Fetches product data and merges it into the racks already in _data, redrawing only racks
        /// whose product slot key changed.
        /// </summary>
        private async Task LoadProductsAsync()
        {
            // Guards against overlapping loads; the flag is cleared in finally.
            if (_loadingProducts)
            {
                return;
            }

            _loadingProducts = true;
            // _productsReady stays false during the fetch and is set true on success and on
            // failure, so open popups are refreshed either way.
            _productsReady = false;
            try
            {
                var products = await App.Api.GetWarehouseMapBuildingAsync(false, _purpose);
                // If the map data was cleared during the await, the result is dropped.
                if (_data is null)
                {
                    return;
                }

                foreach (var rack in products.Racks)
                {
                    // Racks in the response that are not on the current map are skipped.
                    var target = _data.Racks.FirstOrDefault(r => r.Id == rack.Id);
                    if (target is null)
                    {
                        continue;
                    }

                    // The key is taken before the merge and compared afterwards to decide whether
                    // the rack needs redrawing.
                    var slotKeyBefore = ProductSlotKey(target);
                    // Products are replaced only when the response has some, or the local rack has
                    // none, so an empty response never wipes a rack's local product list.
                    if (rack.Products.Count > 0 || target.Products.Count == 0)
                    {
                        // Records the local level/row of each product that has both set, keyed by
                        // product id; ToDictionary throws on a duplicate id, and the catch below
                        // handles that.
                        var slotHints = target.Products
                            .Where(p => p.SlotLevel is > 0 && p.SlotRow is > 0)
                            .ToDictionary(p => p.Id, p => (p.SlotLevel, p.SlotRow));
                        target.Products = rack.Products;
                        foreach (var product in target.Products)
                        {
                            // Null or non-positive slot values fail the `is > 0` pattern, so those
                            // products take the local hint if one exists.
                            if (product.SlotLevel is > 0 && product.SlotRow is > 0)
                            {
                                continue;
                            }

                            if (slotHints.TryGetValue(product.Id, out var slot))
                            {
                                product.SlotLevel = slot.SlotLevel;
                                product.SlotRow = slot.SlotRow;
                            }
                        }
                    }

                    // The rack model is taken over only when the response has a positive id, and
                    // the model object only when it is non-null.
                    if (rack.RackModelId is > 0)
                    {
                        target.RackModelId = rack.RackModelId;
                        if (rack.RackModel is not null)
                        {
                            target.RackModel = rack.RackModel;
                        }
                    }

                    // Levels, row count and notes are always overwritten from the response, even
                    // when products were kept.
                    target.Levels = rack.Levels;
                    target.RowCount = rack.RowCount;
                    target.Notes = rack.Notes;

                    if (IsViewOnly)
                    {
                        EnsureViewOnlyCellSlots(target);
                    }

                    // RedrawRack inserts the new host below the marker shapes, so markers stay on
                    // top.
                    if (slotKeyBefore != ProductSlotKey(target))
                    {
                        RedrawRack(target);
                    }
                }

                FillRackList();
                Highlight();
                // The inspector is not rebuilt while it has keyboard focus, so text the user is
                // typing there is not lost.
                if (!Inspector.IsKeyboardFocusWithin)
                {
                    BuildInspector();
                }
                _productsReady = true;
                RefreshOpenViewOnlyRackPopup();
                StatusText.Text = IsViewOnly
                    ? "Produk sudah terintegrasi ke rak. Cari/scan di kiri, atau klik rak."
                    : _data.CanEdit
                        ? "Produk sudah terintegrasi. Geser objek sampai muncul garis bantu, lalu lepas."
                        : "Produk sudah terintegrasi. Akun ini hanya bisa melihat denah.";
            }
            catch (Exception ex)
            {
                // Marked ready even on failure, so an open popup can leave its waiting state.
                _productsReady = true;
                RefreshOpenViewOnlyRackPopup();
                StatusText.Text = "Gagal mengintegrasikan produk: " + ex.Message;
            }
            finally
            {
                _loadingProducts = false;
            }
        }

        /// <summary>
        /// Scales the whole floor to fit the host with a 28 px margin per side and centers it.
        /// Example: host 1056×656, floor 2000×600 px gives min(1000/2000, 600/600) = 0.5, origin
        /// (28, 178).
        /// </summary>
        private void Fit()
        {
            var map = _data?.Map;
            // Skips until the host has been laid out at least one Px wide and high.
            if (map is null || FloorHost.ActualWidth < Px || FloorHost.ActualHeight < Px)
            {
                return;
            }

            var floorW = Math.Max(map.WidthM * Px, 1);
            var floorD = Math.Max(map.DepthM * Px, 1);
            _scale = Math.Min((FloorHost.ActualWidth - 56) / floorW, (FloorHost.ActualHeight - 56) / floorD);
            _scale = Math.Max(_scale, 0.15);
            // The fit scale becomes the baseline for the label-visibility threshold.
            _fitScaleForLabels = _scale;
            _originX = (FloorHost.ActualWidth - floorW * _scale) / 2;
            _originY = (FloorHost.ActualHeight - floorD * _scale) / 2;
            _fitted = true;
            ApplyView();
        }

        /// <summary>
        /// Rack names show from 2.6× the fit scale, but never below 1.05; with a fit of 0.5 the
        /// threshold is 1.3.
        /// </summary>
        private bool ShouldShowRackNames() =>
            _scale >= Math.Max(_fitScaleForLabels * 2.6, 1.05);

        /// <summary>
        /// Zooms in about the viewport center to 2.7× the fit scale, a little above the 2.6× label
        /// threshold, so names are sure to show; it never zooms out.
        /// </summary>
        private void EnsureZoomForRackLabels()
        {
            var targetScale = Math.Max(_fitScaleForLabels * 2.7, 1.1);
            if (_scale >= targetScale)
            {
                return;
            }

            var anchorX = Math.Max(FloorHost.ActualWidth / 2, 1);
            var anchorY = Math.Max(FloorHost.ActualHeight / 2, 1);
            // The world point under the viewport center stays fixed: after the scale changes, the
            // origin is solved so that point maps back to the same anchor.
            var center = ToWorld(new Point(anchorX, anchorY));

            _scale = Math.Clamp(targetScale, 0.2, 8);
            _originX = anchorX - center.X * Px * _scale;
            _originY = anchorY - center.Y * Px * _scale;
            _fitted = true;
        }

        /// <summary>
        /// Sets the origin so world point (x, y), in metres, lands at the host center at the
        /// current scale.
        /// </summary>
        private void CenterOn(double x, double y)
        {
            _originX = FloorHost.ActualWidth / 2 - x * Px * _scale;
            _originY = FloorHost.ActualHeight / 2 - y * Px * _scale;
            _fitted = true;
        }

        private void ApplyView()
        {
            _zoom.ScaleX = _zoom.ScaleY = _scale;
            _pan.X = _originX;
            _pan.Y = _originY;
            // Stroke normalization walks every child, so it runs only when the scale actually
            // changed; a pan alone skips it.
            if (Math.Abs(_appliedScale - _scale) > 0.0001)
            {
                _appliedScale = _scale;
                NormalizeStrokes();
            }
            UpdateHandle();
        }

        /// <summary>
        /// ToScreen and ToWorld are inverses: screen = origin + metres × Px × scale.
        /// </summary>
        private Point ToScreen(double x, double y) => new(_originX + x * Px * _scale, _originY + y * Px * _scale);

        private (double X, double Y) ToWorld(Point p) => ((p.X - _originX) / (Px * _scale), (p.Y - _originY) / (Px * _scale));

        /// <summary>
        /// Rebuilds the whole canvas in draw order: floor, ordinary shapes, racks, then marker
        /// shapes. Later children paint on top.
        /// </summary>
        private void Redraw()
        {
            // The id dictionaries are cleared with the canvas, so no stale host outlives a redraw.
            FloorCanvas.Children.Clear();
            _rackHost.Clear();
            _rackBox.Clear();
            _shapeHost.Clear();
            _shapeBox.Clear();
            _zoneTitle.Clear();

            var map = _data?.Map;
            if (map is null)
            {
                // The handle is still refreshed when there is no map, so it does not point at
                // removed elements.
                UpdateHandle();
                return;
            }

            // The floor is at least 2 units on each side, so a zero-sized map is still drawn.
            var floor = new Rectangle
            {
                Width = Math.Max(map.WidthM * Px, 2),
                Height = Math.Max(map.DepthM * Px, 2),
                Fill = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Stroke = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                StrokeThickness = 1.5
            };
            Canvas.SetLeft(floor, 0);
            Canvas.SetTop(floor, 0);
            FloorCanvas.Children.Add(floor);

            foreach (var shape in _data?.Shapes ?? [])
            {
                if (IsMarker(shape))
                {
                    continue;
                }

                DrawShape(shape);
            }

            foreach (var rack in _data?.Racks ?? [])
            {
                DrawRack(rack, false);
            }

            // plang / kasir / dll. di atas rak — tetap bisa diklik walau menutupi rak.
            foreach (var shape in _data?.Shapes ?? [])
            {
                if (IsMarker(shape))
                {
                    DrawShape(shape);
                }
            }

            // Once every element exists, the selection colours and the view transform are applied
            // to them.
            ClearZoneTitles();
            Highlight();
            ApplyView();
        }

        /// <summary>
        /// Builds a rack as a Canvas whose first child is the box; LayoutHost treats Children[0] as
        /// the body. Hangers get rails, bays and two feet; display racks get tier and bay dividers
        /// plus cell labels; other racks get only the box and code label.
        /// </summary>
        private void DrawRack(WarehouseRackDto rack, bool aboveMarkers)
        {
            var hanger = IsHanger(rack);
            var host = new Canvas { Tag = hanger ? HangerNote : null };
            var box = new Rectangle { Fill = Brushes.White };
            host.Children.Add(box);

            if (hanger)
            {
                var tiers = HangerTiers(rack);
                // Hangers draw one rail per tier, while dividers draw one fewer line than the
                // count, because they sit between sections.
                for (var i = 0; i < tiers; i++)
                {
                    host.Children.Add(new Line { Stroke = InkBrush, Tag = "rail" });
                }

                for (var i = 1; i < RackRows(rack); i++)
                {
                    host.Children.Add(new Line { Stroke = InkBrush, Tag = "bay" });
                }

                host.Children.Add(new Line { Stroke = InkBrush, Tag = "foot-a" });
                host.Children.Add(new Line { Stroke = InkBrush, Tag = "foot-b" });
            }
            else if (_purpose == "display")
            {
                for (var i = 1; i < RackTiers(rack); i++)
                {
                    host.Children.Add(new Line { Stroke = InkBrush, Tag = "tier" });
                }

                for (var i = 1; i < RackRows(rack); i++)
                {
                    host.Children.Add(new Line { Stroke = InkBrush, Tag = "bay" });
                }

                PlaceCellLabels(host, rack);
            }

            PlaceLabel(host, rack.Code, Brushes.Black, 11);
            // The host and box replace any earlier entries under the same rack id.
            _rackHost[rack.Id] = host;
            _rackBox[rack.Id] = box;
            LayoutHost(host, rack.XM, rack.YM, rack.WidthM, rack.DepthM);
            // A full Redraw appends, since markers are added after the racks; a single-rack redraw
            // must go below the markers already on the canvas.
            if (!aboveMarkers)
            {
                FloorCanvas.Children.Add(host);
                return;
            }

            // urutan rak > plang/kasir saat redraw — marker tetap di atas rak.
            var insertAt = FloorCanvas.Children.Count;
            // Finds the lowest canvas index of any marker host. Example: 40 children with markers
            // at 35 and 37 gives insertAt 35.
            foreach (var shape in _data?.Shapes ?? [])
            {
                if (!IsMarker(shape) || !_shapeHost.TryGetValue(shape.Id, out var markerHost))
                {
                    continue;
                }

                var idx = FloorCanvas.Children.IndexOf(markerHost);
                if (idx >= 0 && idx < insertAt)
                {
                    insertAt = idx;
                }
            }

            FloorCanvas.Children.Insert(insertAt, host);
        }

        /// <summary>
        /// Recolours rack outlines by priority: selected is amber, a search match is teal, anything
        /// else is ink.
        /// </summary>
        private void Highlight()
        {
            var query = RackSearch.Text.Trim();
            foreach (var rack in _data?.Racks ?? [])
            {
                if (!_rackBox.TryGetValue(rack.Id, out var box))
                {
                    continue;
                }

                var matched = query.Length > 0 && RackMatchesQuery(rack, query);
                var selected = rack.Id == _selectedRackId;
                box.Stroke = selected ? AmberBrush : matched ? TealBrush : InkBrush;
            }

            foreach (var shape in _data?.Shapes ?? [])
            {
                if (!_shapeBox.TryGetValue(shape.Id, out var box))
                {
                    continue;
                }

                // A shape that is not selected gets a new brush from its own colour, or slate gray
                // if the colour cannot be parsed.
                box.Stroke = shape.Id == _selectedShapeId
                    ? AmberBrush
                    : new SolidColorBrush(ParseColor(shape.Color, Colors.SlateGray));
            }

            // Runs after recolouring because NormalizeStrokes picks the thickness by comparing
            // stroke brushes.
            NormalizeStrokes();
            UpdateHandle();
        }

        /// <summary>
        /// Divides each thickness and font by the scale so it keeps a fixed screen size; the 0.05
        /// floor avoids division by zero. Example: at scale 2 a line gets 0.5 units, which draws as
        /// 1 px.
        /// </summary>
        private void NormalizeStrokes()
        {
            var screenScale = 1 / Math.Max(_scale, 0.05);
            foreach (UIElement child in FloorCanvas.Children)
            {
                switch (child)
                {
                    // A top-level Rectangle is treated as the floor outline.
                    case Rectangle floor:
                        floor.StrokeThickness = 1.5 * screenScale;
                        break;
                    case Canvas host:
                        var showNames = ShouldShowRackNames();
                        foreach (UIElement piece in host.Children)
                        {
                            switch (piece)
                            {
                                case Line line:
                                    line.StrokeThickness = screenScale;
                                    break;
                                case Shape shape:
                                    // A reference comparison with the shared highlight brushes;
                                    // the new brushes made for shapes never match, so those stay
                                    // thin.
                                    var selected = shape.Stroke == AmberBrush
                                        || shape.Stroke == TealBrush
                                        || shape.Stroke == GoldBrush;
                                    shape.StrokeThickness = (selected ? 2.4 : 1.15) * screenScale;
                                    break;
                                case TextBlock text:
                                    // Cell labels are hidden when rack names are hidden; otherwise
                                    // PositionCellLabel places them.
                                    if (text.Tag is CellMark cellMark)
                                    {
                                        if (!showNames)
                                        {
                                            text.Visibility = Visibility.Collapsed;
                                        }
                                        else
                                        {
                                            PositionCellLabel(text, host, cellMark, screenScale);
                                        }
                                        break;
                                    }

                                    // A double in Tag holds the base font size, else 12. Example:
                                    // 11 at scale 2 becomes 5.5 units, which shows as 11 px.
                                    var baseFont = text.Tag is double saved ? saved : 12;
                                    text.FontSize = baseFont * screenScale;
                                    text.Visibility = showNames ? Visibility.Visible : Visibility.Collapsed;
                                    if (showNames)
                                    {
                                        // The label is re-centered because its size changed with
                                        // the font.
                                        text.Measure(new Size(host.Width, host.Height));
                                        Canvas.SetLeft(text, Math.Max(0, (host.Width - text.DesiredSize.Width) / 2));
                                        Canvas.SetTop(text, Math.Max(0, (host.Height - text.DesiredSize.Height) / 2));
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Positions and sizes a host in canvas units (metres × Px), at least 2 per side, and lays
        /// out the body, labels and split lines inside it.
        /// </summary>
        private static void LayoutHost(Canvas host, double x, double y, double w, double d)
        {
            var width = Math.Max(w * Px, 2);
            var height = Math.Max(d * Px, 2);
            Canvas.SetLeft(host, x * Px);
            Canvas.SetTop(host, y * Px);
            host.Width = width;
            host.Height = height;

            if (host.Children.Count > 0 && host.Children[0] is FrameworkElement body)
            {
                body.Width = width;
                body.Height = height;
                // A triangle body is rebuilt inside the new size with a 2-unit inset, and its far
                // corners never drop below 4.
                if (body is Polygon polygon && polygon.Tag is string kind && kind == "triangle")
                {
                    polygon.Points = new PointCollection
                    {
                        new Point(width / 2, 2),
                        new Point(Math.Max(4, width - 2), Math.Max(4, height - 2)),
                        new Point(2, Math.Max(4, height - 2))
                    };
                }
            }

            // Starts at 1 to skip the body and centers plain text; cell labels are placed by
            // NormalizeStrokes instead.
            for (var i = 1; i < host.Children.Count; i++)
            {
                if (host.Children[i] is not TextBlock text || text.Tag is CellMark)
                {
                    continue;
                }

                text.Measure(new Size(width, height));
                Canvas.SetLeft(text, Math.Max(0, (width - text.DesiredSize.Width) / 2));
                Canvas.SetTop(text, Math.Max(0, (height - text.DesiredSize.Height) / 2));
            }

            // LayoutHanger returns at once for a host not tagged as a hanger.
            LayoutHanger(host);
            LayoutTaggedSplits(host, "tier", false);
            LayoutTaggedSplits(host, "bay", true);
        }

        /// <summary>
        /// Replaces one rack's host in place, without a full Redraw, putting it back below the
        /// markers.
        /// </summary>
        private void RedrawRack(WarehouseRackDto rack)
        {
            if (_rackHost.TryGetValue(rack.Id, out var oldHost))
            {
                FloorCanvas.Children.Remove(oldHost);
            }

            _rackHost.Remove(rack.Id);
            _rackBox.Remove(rack.Id);
            DrawRack(rack, true);
        }

        /// <summary>
        /// Spreads the lines with a given tag evenly at (i+1)/(n+1) of one side, inset 8% at each
        /// end. Example: 3 lines sit at 25%, 50% and 75%.
        /// </summary>
        private static void LayoutTaggedSplits(Canvas host, string tag, bool splitLongSide)
        {
            var lines = host.Children.OfType<Line>()
                .Where(l => l.Tag is string lineTag && lineTag == tag)
                .ToList();
            if (lines.Count == 0)
            {
                return;
            }

            var width = host.Width;
            var height = host.Height;
            // Bays split the long side and tiers the short side: a 200×80 host gets vertical bay
            // lines and horizontal tier lines.
            var vertical = splitLongSide ? width >= height : width < height;
            for (var i = 0; i < lines.Count; i++)
            {
                var ratio = (i + 1d) / (lines.Count + 1d);
                var line = lines[i];
                if (vertical)
                {
                    var lineX = width * ratio;
                    line.X1 = lineX;
                    line.X2 = lineX;
                    line.Y1 = height * 0.08;
                    line.Y2 = height * 0.92;
                }
                else
                {
                    var lineY = height * ratio;
                    line.Y1 = lineY;
                    line.Y2 = lineY;
                    line.X1 = width * 0.08;
                    line.X2 = width * 0.92;
                }
            }
        }

        /// <summary>
        /// Rails run along the long side, evenly spaced across the short side. The feet are
        /// crossbars at 12% and 88% of the long side, spanning 18–82% of the short side.
        /// </summary>
        private static void LayoutHanger(Canvas host)
        {
            if (host.Tag is not string note || note != HangerNote)
            {
                return;
            }

            var width = host.Width;
            var height = host.Height;
            var wide = width >= height;

            var rails = host.Children.OfType<Line>()
                .Where(l => l.Tag is string lineTag && lineTag == "rail")
                .ToList();
            for (var i = 0; i < rails.Count; i++)
            {
                var ratio = (i + 1d) / (rails.Count + 1d);
                var rail = rails[i];
                if (wide)
                {
                    var railY = height * ratio;
                    rail.X1 = width * 0.08;
                    rail.X2 = width * 0.92;
                    rail.Y1 = railY;
                    rail.Y2 = railY;
                }
                else
                {
                    var railX = width * ratio;
                    rail.X1 = railX;
                    rail.X2 = railX;
                    rail.Y1 = height * 0.08;
                    rail.Y2 = height * 0.92;
                }
            }

            foreach (var foot in host.Children.OfType<Line>())
            {
                if (foot.Tag is not string footTag || (footTag != "foot-a" && footTag != "foot-b"))
                {
                    continue;
                }

                var at = footTag == "foot-a" ? 0.12 : 0.88;
                if (wide)
                {
                    foot.X1 = width * at;
                    foot.X2 = width * at;
                    foot.Y1 = height * 0.18;
                    foot.Y2 = height * 0.82;
                }
                else
                {
                    foot.Y1 = height * at;
                    foot.Y2 = height * at;
                    foot.X1 = width * 0.18;
                    foot.X2 = width * 0.82;
                }
            }
        }
    }
}
