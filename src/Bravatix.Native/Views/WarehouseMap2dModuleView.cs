/*
 * Holds the state and event handlers behind several dialogs of the warehouse map view: a slot
 * editor where green boxes are dragged and resized on a canvas and saved as JSON, a display-rack
 * popup that rebuilds its shelf and opens a product search for a tapped cell, a cell popup with a
 * debounced catalog search, and a per-product line holder. Each holder keeps references back to
 * the owning view and its window, and handlers update the view's cached `_data` racks so other
 * panels see changes without a reload. Dragging depends on order: a mouse-down on a box sets the
 * drag state that mouse-move and mouse-up then act on.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    private sealed partial class SlotEditBootstrap
    {
        public WarehouseMap2dModuleView owf = null!;
        public WarehouseRackModelDto model = null!;
        public string? localImagePath;
        public Window window = null!;
        public Canvas stage = null!;
        public Button saveBtn = null!;
        /// <summary>
        /// Size of the design area; drags and resizes are clamped to it, and on save it is rounded
        /// to whole numbers as DesignW and DesignH.
        /// </summary>
        public double designW;
        public double designH;
        public List<SlotEditorBox> boxes = new();
        public SlotEditorBox? selected;
        public Action<SlotEditorBox> owl = null!;
        /// <summary>
        /// Non-null only between a mouse-down and mouse-up on a box, so mouse-move handlers of
        /// other boxes ignore the gesture.
        /// </summary>
        public Border? dragBox;
        /// <summary>
        /// Point inside the box where it was pressed, subtracted during moves so the box does not
        /// jump its top-left corner to the pointer.
        /// </summary>
        public Point dragOffset;
        /// <summary>
        /// Set only after a successful save, to the slots the server returned or the locally built
        /// ones.
        /// </summary>
        public WarehouseRackModelSlotsDto? result;

        internal async void OnSaveClick(
            object _,
            RoutedEventArgs __)
        {
            // Besides requiring one box, this keeps `Max` below from running on an empty list,
            // which throws.
            if (boxes.Count == 0)
            {
                MessageBox.Show(window, "Minimal satu kotak hijau.", window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each box becomes a cell with its canvas position and size rounded to two decimals,
            // e.g. a left of 12.3456 is saved as 12.35.
            var cells = boxes.Select(static l => new WarehouseRackModelSlotCellDto
            {
                Level = l.Level,
                Row = l.Row,
                X = Math.Round(Canvas.GetLeft(l.Box), 2),
                Y = Math.Round(Canvas.GetTop(l.Box), 2),
                W = Math.Round(l.Box.Width, 2),
                H = Math.Round(l.Box.Height, 2)
            }).ToList();

            // Level and row counts are the highest index used, clamped to 1..10; cells on levels 1
            // and 3 in row 2 give 3 levels and 2 rows, while a highest level of 14 is saved as 10.
            var saveLevels = Math.Clamp(cells.Max(static c => c.Level), 1, 10);
            var saveRows = Math.Clamp(cells.Max(static c => c.Row), 1, 10);
            var slots = new WarehouseRackModelSlotsDto
            {
                DesignW = (int)Math.Round(designW),
                DesignH = (int)Math.Round(designH),
                Cells = cells
            };

            // Snake-case naming turns DesignW into design_w and Cells into cells in the stored
            // JSON.
            var json = JsonSerializer.Serialize(slots, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            });

            try
            {
                // Disabled while the request is awaited so a second click cannot send a duplicate
                // save; `finally` re-enables it on success and failure.
                saveBtn.IsEnabled = false;
                var r = await App.Api.UpdateWarehouseRackModelAsync(
                    model.Id,
                    model.Name,
                    model.Face,
                    saveLevels,
                    saveRows,
                    localImagePath,
                    json);
                // Prefers the slots the server returned for this model id and falls back to the
                // locally built slots if the response lacks the model.
                result = r.Models.FirstOrDefault(m => m.Id == model.Id)?.Slots ?? slots;
                model.Levels = saveLevels;
                model.RowCount = saveRows;
                model.Slots = result;
                owf.StatusText.Text = "Kotak hijau model disimpan.";
                // Copies the new counts and slots onto every cached rack built from this model so
                // the map matches the saved model.
                if (owf._data != null)
                {
                    foreach (var rack in owf._data.Racks.Where(r => r.RackModelId == model.Id))
                    {
                        rack.Levels = saveLevels;
                        rack.RowCount = saveRows;
                        if (rack.RackModel != null)
                        {
                            rack.RackModel.Slots = result;
                            rack.RackModel.Levels = saveLevels;
                            rack.RackModel.RowCount = saveRows;
                        }
                    }
                }

                // Closes the dialog with a true result only after every update above has run.
                window.DialogResult = true;
            }
            catch (Exception ex)
            {
                // The model fields are only changed after the await, so a failed request leaves
                // them as they were and the dialog stays open.
                MessageBox.Show(window, ex.Message, "Gagal simpan kotak", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                saveBtn.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Per-box handlers for moving and resizing one box; each instance links its box and item to
    /// the shared editor state.
    /// </summary>
    private sealed class SlotEditorBoxBootstrap
    {
        public SlotEditorBox item = null!;

        public Border box = null!;
        public SlotEditBootstrap editor = null!;
        internal void OnBoxMouseDown(
            object _,
            MouseButtonEventArgs e)
        {
            // Presses that land inside a resize Thumb are left to the thumb, so a resize does not
            // also start a move.
            if (e.OriginalSource is DependencyObject d && FindAncestor<Thumb>(d) != null)
            {
                return;
            }

            editor.owl(item);
            editor.dragBox = box;
            editor.dragOffset = e.GetPosition(box);
            // Capturing keeps move and up events coming to this box even when the pointer leaves
            // it during a fast drag.
            box.CaptureMouse();
            e.Handled = true;
        }
        internal void OnBoxMouseMove(
            object _,
            MouseEventArgs e)
        {
            if (editor.dragBox != box || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var p = e.GetPosition(editor.stage);
            // Keeps the box inside the design area: with designW 400, a 100-wide box, pointer X
            // 390 and offset 10, left is 380 and is clamped to 300.
            var left = Math.Clamp(p.X - editor.dragOffset.X, 0, editor.designW - box.Width);
            var top = Math.Clamp(p.Y - editor.dragOffset.Y, 0, editor.designH - box.Height);
            Canvas.SetLeft(box, left);
            Canvas.SetTop(box, top);
            SyncCoordText(item);
        }
        internal void OnBoxMouseUp(
            object _,
            MouseButtonEventArgs e)
        {
            // Only the box that started the drag may end it.
            if (editor.dragBox != box)
            {
                return;
            }

            box.ReleaseMouseCapture();
            editor.dragBox = null;
            e.Handled = true;
        }
        internal void OnResizeDelta(
            object _,
            DragDeltaEventArgs e)
        {
            editor.owl(item);
            var left = Canvas.GetLeft(box);
            var top = Canvas.GetTop(box);
            // Width grows by the thumb's delta, bounded below by Px and above by the space left to
            // the right edge; a box at left 300 in a 400-wide area can be at most 100 wide.
            box.Width = Math.Clamp(box.Width + e.HorizontalChange, Px, editor.designW - left);
            box.Height = Math.Clamp(box.Height + e.VerticalChange, Px, editor.designH - top);
            SyncCoordText(item);
        }
    }

    private sealed class DisplayRakPopupBootstrap
    {
        /// <summary>
        /// True while a product search for a tapped cell is open, so taps made during that await
        /// are ignored.
        /// </summary>
        public bool picking;
        public WarehouseMap2dModuleView view = null!;
        public Window window = null!;
        public WarehouseRackDto rack = null!;
        public int levels;
        public int rows;
        internal async Task PickSlotAsync(WarehouseRackDto current, int level, int row, Action<int, int> paintSelection)
        {
            if (picking)
            {
                return;
            }

            picking = true;
            try
            {
                paintSelection(level, row);
                // Reads the rack again from the view's data by id, since that data may have been
                // replaced since the popup opened.
                var tapped = view._data?.Racks.FirstOrDefault(r => r.Id == current.Id) ?? current;
                await view.ShowSlotProductSearchAsync(tapped, level, row, window);
                // After the search dialog closes, the popup and inspector are rebuilt so newly
                // attached products appear.
                Rebuild();
                view.BuildInspector();
            }
            finally
            {
                // Reset in `finally` so an exception from the search does not block later taps.
                picking = false;
            }
        }
        /// <summary>
        /// Rebuilds the whole popup content from the current rack; the new hit areas get fresh
        /// handlers that are bound to this rebuild's rack and selection painter.
        /// </summary>
        internal void Rebuild()
        {
            var current = view._data?.Racks.FirstOrDefault(r => r.Id == rack.Id) ?? rack;
            levels = WarehouseMap2dModuleView.RackTiers(current);
            rows = WarehouseMap2dModuleView.RackRows(current);
            string[] meta =
            [
                $"{levels} tingkat",
                $"{rows} baris",
                current.Products.Count == 0 ? "kosong" : $"{current.Products.Count} produk"
            ];
            var outer = view.BuildViewOnlyPopupChrome(
                window,
                current,
                "Klik gambar baju untuk pasang produk",
                meta,
                null,
                out var border);
            border.Padding = new Thickness(12, 10, 12, 14);

            var shelf = view.BuildInteractiveDisplayRakShelf(
                current,
                levels,
                rows,
                out var hits,
                out var paintSelection,
                true);
            // Starts with cell (0, 0) painted as selected.
            paintSelection(0, 0);

            foreach (var hit in hits)
            {
                hit.Host.PreviewMouseLeftButtonDown += (sender, e) =>
                {
                    // Marks the press handled so it does not travel on to other elements.
                    e.Handled = true;
                    WarehouseMap2dModuleView.AnimateDisplayRakMarkerPress(hit.Marker);
                    // The task is discarded; errors inside PickSlotAsync are not observed here,
                    // though its `finally` still clears `picking`.
                    _ = PickSlotAsync(current, hit.Level, hit.Row, paintSelection);
                };
            }

            border.Child = shelf;
            window.Content = outer;
        }
        internal bool MatchesRack(WarehouseRackDto r) => r.Id == rack.Id;
    }

    private sealed class DisplayRakSlotPopupBootstrap
    {
        public Window window = null!;
        public WarehouseMap2dModuleView view = null!;
        public WarehouseRackDto rack = null!;
        public StackPanel existingHost = null!;
        public int slotLevel;
        public int slotRow;
        public string cellName = null!;
        public TextBlock statusText = null!;
        public DispatcherTimer debounce = null!;
        public TextBox searchBox = null!;
        public StackPanel resultsHost = null!;
        public TextBlock searchingLabel = null!;
        /// <summary>
        /// Increases with each search that sends a request; a result is shown only if no newer
        /// search started while it was awaited.
        /// </summary>
        public int searchGen;
        /// <summary>
        /// Both callbacks are created once through `??=` and then reused, so every row built gets
        /// the same delegate instance.
        /// </summary>
        public Action? detachedCallback;
        public Action? savedCallback;
        internal void OnCloseClick(
            object _,
            RoutedEventArgs __)
        {
            window.Close();
        }
        internal WarehouseRackDto CurrentRack()
        {
            return view._data?.Racks.FirstOrDefault(r => r.Id == rack.Id) ?? rack;
        }
        internal bool MatchesRack(WarehouseRackDto r) => r.Id == rack.Id;
        internal void RefreshExisting()
        {
            existingHost.Children.Clear();
            var cur = CurrentRack();
            var levels = WarehouseMap2dModuleView.RackTiers(cur);
            var rows = WarehouseMap2dModuleView.RackRows(cur);
            var items = WarehouseMap2dModuleView.ProductsInCell(cur, slotLevel, slotRow, levels, rows);
            existingHost.Children.Add(new TextBlock
            {
                Text = items.Count == 0 ? $"Kosong, {cellName}" : $"{items.Count} produk, {cellName}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
            });
            // Iterates a copy of the cell's products while adding one line per product.
            foreach (var p in items.ToList())
            {
                existingHost.Children.Add(view.BuildSlotProductLine(cur, p, window, detachedCallback ??= OnDetached));
            }
        }
        internal void OnDetached()
        {
            RefreshExisting();
            // Search results are rerun after a detach so the catalog rows reflect the change.
            _ = RunSearchAsync();
            statusText.Text = "Dilepas.";
        }
        internal async void OnDebounceTick(
            object _,
            EventArgs __)
        {
            // Stopping the timer makes each pause in typing trigger a single search.
            debounce.Stop();
            await RunSearchAsync();
        }
        internal async Task RunSearchAsync()
        {
            var query = (searchBox.Text ?? string.Empty).Trim();
            // Queries shorter than two characters send no request and only show the hint, e.g. "a"
            // after trimming.
            if (query.Length < 2)
            {
                resultsHost.Children.Clear();
                resultsHost.Children.Add(new TextBlock
                {
                    Text = "Ketik nama / SKU (min. 2 huruf).",
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    Margin = new Thickness(0, 6, 0, 0)
                });
                searchingLabel.Text = "";
                return;
            }

            // If search 1 is awaited when search 2 starts, `searchGen` becomes 2 and search 1's
            // result, or its error, is dropped when it returns.
            var gen = ++searchGen;
            searchingLabel.Text = "…";
            PosCatalogResponse response;
            try
            {
                response = await App.Api.GetPosCatalogAsync("produk", query, null, null, false);
            }
            catch (Exception ex)
            {
                if (gen != searchGen)
                {
                    return;
                }

                resultsHost.Children.Clear();
                resultsHost.Children.Add(new TextBlock
                {
                    Text = ex.Message,
                    Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                    TextWrapping = TextWrapping.Wrap
                });
                searchingLabel.Text = "";
                return;
            }

            if (gen != searchGen)
            {
                return;
            }

            // At most 40 catalog items are shown.
            var items = response.Items.Take(40).ToList();
            resultsHost.Children.Clear();
            searchingLabel.Text = items.Count == 0 ? "0" : $"{items.Count}";
            if (items.Count == 0)
            {
                resultsHost.Children.Add(new TextBlock
                {
                    Text = "Tidak ada hasil.",
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Margin = new Thickness(0, 6, 0, 0)
                });
                return;
            }

            var cur = CurrentRack();
            foreach (var item in items)
            {
                resultsHost.Children.Add(view.BuildCatalogPickRow(cur, item, slotLevel, slotRow, window, savedCallback ??= OnSaved));
            }
        }
        internal void OnSaved()
        {
            RefreshExisting();
            statusText.Text = "Tersimpan.";
            _ = RunSearchAsync();
        }
        internal void OnSearchTextChanged(
            object _,
            TextChangedEventArgs __)
        {
            // Restarting the timer on every keystroke pushes the search back by one interval each
            // time.
            debounce.Stop();
            debounce.Start();
        }
        internal async void OnSearchKeyDown(
            object _,
            KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter searches at once and cancels any pending tick, so the same query is not sent
            // again.
            e.Handled = true;
            debounce.Stop();
            await RunSearchAsync();
        }
        internal void OnWindowClosed(
            object _,
            EventArgs __)
        {
            // Stops the timer so no tick fires after close, and refreshes the inspector to show
            // slot changes.
            debounce.Stop();
            view.BuildInspector();
        }
        internal void OnWindowLoaded(
            object _,
            RoutedEventArgs __)
        {
            // Sets both logical focus and keyboard focus so typing goes to the search box as soon
            // as the window loads.
            searchBox.Focus();
            Keyboard.Focus(searchBox);
        }
    }

    private sealed partial class SlotProductLineBootstrap
    {
        /// <summary>
        /// Holds the references used to build one product line in a cell popup, including the
        /// callback to run after the product is detached.
        /// </summary>
        public Button lepas = null!;
        public WarehouseRackDto rack = null!;
        public WarehouseRackProductDto product = null!;
        public WarehouseMap2dModuleView view = null!;
        public Action? afterDetach;
        public Window owner = null!;
        public Predicate<WarehouseRackProductDto>? matchesProduct;
        /// <summary>
        /// Products are matched by id only, not by reference.
        /// </summary>
        internal bool MatchesProduct(WarehouseRackProductDto p) => p.Id == product.Id;
    }
}
