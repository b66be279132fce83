/*
 * Small holder classes that bind the map inspector's and dialogs' controls to
 * WarehouseMap2dModuleView operations. Each captures the view, the rack or shape being edited, and
 * the relevant input boxes. Its methods serve as button or key handlers. Save paths read the
 * current text, send it through App.Api, and pass the returned layout to AcceptLayout before
 * updating StatusText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    /// <summary>
    /// Binds rotate and duplicate buttons to one captured rack or shape. Only the field matching
    /// the method is used.
    /// </summary>
    private sealed class MapItemActions
    {
        public WarehouseMap2dModuleView view = null!;
        public WarehouseRackDto rack = null!;
        public WarehouseShapeDto shape = null!;

        internal Task RotateRack() => view.RotateRackAsync(rack);

        internal Task DuplicateRack() => view.DuplicateRackAsync(rack);

        internal Task RotateShape() => view.RotateShapeAsync(shape);

        internal Task DuplicateShape() => view.DuplicateShapeAsync(shape);
    }

    private sealed class RackEditFields
    {
        public TextBox name = null!;
        public TextBox width = null!;
        public TextBox depth = null!;
        public MapItemActions actions = null!;

        /// <summary>
        /// Sends the current name and size text along with the colour, so unsaved edits in those
        /// boxes are saved together with it.
        /// </summary>
        internal Task SaveColor(string hex) =>
            actions.view.SaveRackColorAsync(actions.rack, name.Text, width.Text, depth.Text, hex);

        internal async Task SaveAsync()
        {
            var view = actions.view;
            var rack = actions.rack;
            var label = NormalizeRackLabel(name.Text);
            // An empty label after normalising stops the save before any API call is made.
            if (label.Length == 0)
            {
                view.StatusText.Text = "Nama rak wajib diisi.";
                return;
            }

            view.StatusText.Text = "Menyimpan rak…";
            // Code and Label both take the same label. Position, levels, rows and colour are
            // resent unchanged, and Bays is always 2. ParseNum gets the existing width and depth
            // as its second argument.
            var layout = await App.Api.UpdateWarehouseRackAsync(rack.Id, new
            {
                Code = label,
                Label = label,
                rack.XM,
                rack.YM,
                WidthM = ParseNum(width.Text, rack.WidthM),
                DepthM = ParseNum(depth.Text, rack.DepthM),
                Bays = 2,
                rack.Levels,
                rack.RowCount,
                rack.Color,
                rack.Notes,
                rack.RackModelId,
            });
            view.AcceptLayout(layout);
            // The inspector is rebuilt from the accepted layout so its fields show the saved
            // values.
            view.BuildInspector();
            view.StatusText.Text = IsHanger(rack) ? "Gantungan disimpan." : "Rak disimpan.";
        }
    }

    private sealed class RackProductSearch
    {
        public TextBox search = null!;
        public RackEditFields fields = null!;

        internal async Task SearchAsync()
        {
            var query = search.Text.Trim();
            if (query.Length == 0)
            {
                fields.actions.view.StatusText.Text = "Ketik nama atau SKU dulu.";
                return;
            }
            await fields.actions.view.ShowProductPickerAsync(fields.actions.rack, query);
        }

        internal async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // Handled must be set before the await. Once the method yields, routing of this event
            // has already finished.
            e.Handled = true;
            await SearchAsync();
        }
    }

    private sealed class ShapeEditFields
    {
        public TextBox label = null!;
        public TextBox width = null!;
        public TextBox depth = null!;
        public bool isZone;
        public MapItemActions actions = null!;

        internal Task SaveColor(string hex) =>
            actions.view.SaveShapeAsync(actions.shape, label.Text, width.Text, depth.Text, hex);

        internal async Task SaveAsync()
        {
            var shape = actions.shape;
            // Unlike the rack save, this sends the trimmed label even when it is empty. Kind,
            // position, rotation and colour are passed through unchanged.
            var layout = await App.Api.UpdateWarehouseShapeAsync(shape.Id, new
            {
                shape.Kind,
                Label = label.Text.Trim(),
                shape.XM,
                shape.YM,
                WidthM = ParseNum(width.Text, shape.WidthM),
                DepthM = ParseNum(depth.Text, shape.DepthM),
                shape.RotationDeg,
                shape.Color,
            });
            actions.view.AcceptLayout(layout);
            actions.view.StatusText.Text = isZone ? "Nama zona disimpan." : "Bentuk disimpan.";
        }
    }

    private sealed class CellSlotPicker
    {
        public WarehouseRackDto rack = null!;
        public long productId;
        public (int, int)? chosen;
        public Window window = null!;
        public UniformGrid grid = null!;

        internal void AddCellButton(int level, int row)
        {
            var title = CellTitle(rack, level, row);
            // Counts other products already in this slot. The product being placed and entries
            // with non-positive Id are left out.
            var occupied = rack.Products.Count(p =>
                p.Id > 0 && p.Id != productId && p.SlotLevel == level && p.SlotRow == row);
            var button = new Button
            {
                Margin = new Thickness(4),
                MinHeight = 68,
                Padding = new Thickness(8),
            };
            button.Content = occupied == 0 ? title : title + "\n" + occupied + " produk";
            // chosen is set before DialogResult. Setting DialogResult closes a modal window, and
            // the caller reads chosen after ShowDialog returns.
            button.Click += (_, _) =>
            {
                chosen = (level, row);
                window.DialogResult = true;
            };
            grid.Children.Add(button);
        }

        /// <summary>
        /// Closing without a choice leaves chosen as it was, null unless set earlier.
        /// </summary>
        internal void OnCancel(object sender, RoutedEventArgs e) => window.Close();
    }

    private sealed class RackDivisionControls
    {
        public WarehouseMap2dModuleView view = null!;
        public UniformGrid division = null!;
        public WarehouseRackDto rack = null!;
        public int tiers;
        public int rows;

        internal void AddButton(string text, Func<Task> action)
        {
            var button = view.ActionButton(text, action);
            button.Margin = new Thickness(0, 0, 6, 6);
            division.Children.Add(button);
        }

        /// <summary>
        /// Uses the tier count captured when the controls were built, so with tiers 3 this requests
        /// 4 and RemoveTier requests 2. Rows stay unchanged.
        /// </summary>
        internal Task AddTier() => view.SetRackDivisionAsync(rack, tiers + 1, rows);

        internal Task RemoveTier() => view.SetRackDivisionAsync(rack, tiers - 1, rows);
    }

    private sealed partial class RackModelPicker
    {
        public WarehouseMap2dModuleView view = null!;
        public WarehouseRackDto rack = null!;
        public WarehouseRackModelsResponse list = null!;
        public Window window = null!;
        public StackPanel listPanel = null!;

        /// <summary>
        /// Prefers the latest copy of the rack from view._data, matched by Id. It falls back to the
        /// captured instance when _data is null or lacks the rack.
        /// </summary>
        internal WarehouseRackDto CurrentRack() =>
            view._data?.Racks.FirstOrDefault(r => r.Id == rack.Id) ?? rack;

        internal bool IsRack(WarehouseRackDto r) => r.Id == rack.Id;

        internal void OnClose(object sender, RoutedEventArgs e) => window.Close();
    }
}
