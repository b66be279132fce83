/*
 * Helpers for the 2D warehouse map: they work out a rack's tier and row grid, produce labels and
 * keys for product placement, find where a catalogue product is already placed, and build modal
 * dialogs. RackRows and RackTiers together set the cell grid used by UsesCells,
 * UsesWarehouseShelfArt, AskSlot and AddDivisionButtons. AskSlot and ShowRackModelPicker hand
 * their state to small picker objects, CellSlotPicker and RackModelPicker, whose handlers fill in
 * the result or close the window. The rack model picker reloads its list through a local Refresh
 * function that is also passed to each row, so row actions can redraw the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    private static int RackRows(WarehouseRackDto rack)
    {
        // A row count of zero or less counts as 1, and the result is kept between 1 and 10.
        var rows = Math.Clamp(rack.RowCount <= 0 ? 1 : rack.RowCount, 1, 10);
        // When the rack model defines slot cells, the highest positive cell row can raise the
        // count. DefaultIfEmpty(0) makes a model with no positive rows give 0, which is ignored.
        // For example, RowCount 2 with model cells up to row 4 gives 4, while cells up to row 12
        // give 10.
        var fromSlots = rack.RackModel?.Slots?.Cells?
            .Where(c => c.Row > 0)
            .Select(c => c.Row)
            .DefaultIfEmpty(0)
            .Max();
        if (fromSlots is > 0 && fromSlots.Value > rows)
            rows = Math.Clamp(fromSlots.Value, 1, 10);
        return rows;
    }

    /// <summary>Rak dibagi tingkat × baris (atau memakai model rak): produk dipasang per kotak.</summary>
    private static bool UsesCells(WarehouseRackDto rack) =>
        rack.RackModelId is > 0 || RackTiers(rack) * RackRows(rack) > 1;

    /// <summary>Rak gudang 5 tingkat × 2 baris: gambar rak gudang dengan bagian pendek / panjang.</summary>
    private bool UsesWarehouseShelfArt(WarehouseRackDto rack) =>
        _purpose == "building" && !IsHanger(rack) && RackTiers(rack) == 5 && RackRows(rack) == 2;

    /// <summary>
    /// Hanger racks call the horizontal division "bagian"; other racks call it "baris".
    /// </summary>
    private static string CellTitle(WarehouseRackDto rack, int level, int row) =>
        IsHanger(rack) ? $"Tingkat {level}, bagian {row}" : $"Tingkat {level}, baris {row}";

    /// <summary>
    /// Builds "id:level:row" entries sorted by product id, so the key changes only when placements
    /// change and not when the product order changes. Unset slots appear empty, for example "7::".
    /// </summary>
    private static string ProductSlotKey(WarehouseRackDto rack) =>
        string.Join(";", rack.Products.OrderBy(p => p.Id).Select(p => $"{p.Id}:{p.SlotLevel}:{p.SlotRow}"));

    private static Uri BuiltinRackModelArtUri(WarehouseRackModelDto? model)
    {
        // The model name is lowercased with spaces removed, so "Rak 3" maps to rak3.png. Any name
        // other than rak1 to rak5, including no model, uses rak1.png.
        var name = (model?.Name ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        var file = name is "rak1" or "rak2" or "rak3" or "rak4" or "rak5" ? name : "rak1";
        return new Uri($"pack://application:,,,/Assets/rack-models/{file}.png", UriKind.Absolute);
    }

    private static Uri DefaultShelfArtUri(WarehouseRackDto rack) => BuiltinRackModelArtUri(rack.RackModel);

    private static Button MakeModelDialogButton(string text, bool isPrimary)
    {
        return new Button
        {
            Content = text,
            MinWidth = 76,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(6, 0, 0, 0),
            FontWeight = isPrimary ? FontWeights.SemiBold : FontWeights.Normal,
            Background = isPrimary ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) : Brushes.White,
            Foreground = isPrimary ? Brushes.White : new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderBrush = new SolidColorBrush(isPrimary ? Color.FromRgb(15, 23, 42) : Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>Rak dan baris produk tempat produk katalog ini sudah dipasang, bila ada.</summary>
    private (WarehouseRackDto rack, WarehouseRackProductDto product)? FindProductOnMaps(long productId)
    {
        // Ids of zero or less, or a map with no data loaded, give no match.
        if (productId <= 0)
            return null;
        // Racks are searched in list order, and the first rack holding the product wins.
        foreach (var rack in _data?.Racks ?? new List<WarehouseRackDto>())
        {
            var product = rack.Products.FirstOrDefault(p => p.Id == productId);
            if (product is not null)
                return (rack, product);
        }
        return null;
    }

    /// <summary>
    /// The cell title is added only when both level and row are positive. Otherwise only the rack
    /// code is shown.
    /// </summary>
    private static string PlacementCaption(WarehouseRackDto rack, WarehouseRackProductDto product) =>
        product.SlotLevel is > 0 && product.SlotRow is > 0
            ? $"Sekarang di {rack.Code}, {CellTitle(rack, product.SlotLevel.Value, product.SlotRow.Value)}"
            : $"Sekarang di {rack.Code}";

    private Task OpenViewOnlyRackAsync(long rackId)
    {
        // The pending id is cleared before the lookup, even when the rack is no longer on the map.
        // The method does its work synchronously and returns a completed task.
        _pendingViewOnlyRackId = 0;
        var rack = _data?.Racks.FirstOrDefault(r => r.Id == rackId);
        if (rack is not null)
            TryOpenViewOnlyRackPopup(rack);
        return Task.CompletedTask;
    }

    /// <summary>Setelah model dihapus: muat ulang denah agar rak yang memakainya ikut berubah.</summary>
    private Task RefreshLibrary() => ReloadAsync();

    /// <summary>Pilih kotak (tingkat × baris) untuk produk. Null bila dibatalkan.</summary>
    private (int level, int row)? AskSlot(WarehouseRackDto rack, string productName, long productId, Window? owner)
    {
        var levels = RackTiers(rack);
        var rows = RackRows(rack);
        // One grid column per row, so each grid line shows one tier.
        var picker = new CellSlotPicker
        {
            rack = rack,
            productId = productId,
            grid = new UniformGrid { Columns = rows },
        };
        picker.window = new Window
        {
            Title = "Pilih kotak, " + rack.Code,
            Width = Math.Min(160 * rows + 60, 900),
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
        };
        // Tiers are added from the highest down, so the top tier is drawn as the first grid line,
        // as on a physical rack.
        for (var level = levels; level >= 1; level--)
            for (var row = 1; row <= rows; row++)
                picker.AddCellButton(level, row);

        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new TextBlock
        {
            Text = $"Pasang \"{productName}\" di kotak mana?",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = InkBrush,
            Margin = new Thickness(0, 0, 0, 10),
        };
        DockPanel.SetDock(header, Dock.Top);
        var cancel = MakeModelDialogButton("Batal", false);
        cancel.HorizontalAlignment = HorizontalAlignment.Right;
        cancel.Margin = new Thickness(0, 10, 0, 0);
        cancel.Click += picker.OnCancel;
        DockPanel.SetDock(cancel, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(cancel);
        root.Children.Add(picker.grid);
        picker.window.Content = root;
        // A cell counts only when the dialog closed with a true result and the picker recorded a
        // choice. Cancel or closing the window gives null.
        return picker.window.ShowDialog() == true && picker.chosen is { } c ? c : null;
    }

    private void AddDivisionButtons(WarehouseRackDto rack)
    {
        // The division grid has two columns, so the add-tier and remove-tier buttons sit side by
        // side under the label.
        var controls = new RackDivisionControls
        {
            view = this,
            rack = rack,
            tiers = RackTiers(rack),
            rows = RackRows(rack),
            division = new UniformGrid { Columns = 2 },
        };
        Inspector.Children.Add(SectionLabel(IsHanger(rack)
            ? $"{controls.tiers} tingkat gantungan"
            : $"{controls.tiers} tingkat, {controls.rows} baris"));
        controls.AddButton("Tambah tingkat", controls.AddTier);
        controls.AddButton("Kurangi tingkat", controls.RemoveTier);
        Inspector.Children.Add(controls.division);
    }

    private void AddRackModelButtons(WarehouseRackDto rack)
    {
        Inspector.Children.Add(SectionLabel("Model rak"));
        var name = rack.RackModel?.Name;
        Inspector.Children.Add(Hint(string.IsNullOrWhiteSpace(name)
            ? "Belum memakai model rak."
            : $"Model: {name}"));
        // The button reads "Ganti" when a model id is already set and "Pilih" otherwise. Both open
        // the same picker.
        Inspector.Children.Add(ActionButton(
            rack.RackModelId is > 0 ? "Ganti model rak…" : "Pilih model rak…",
            () => ShowRackModelPickerAsync(rack)));
    }

    private async Task ShowRackModelPickerAsync(WarehouseRackDto rack)
    {
        var picker = new RackModelPicker
        {
            view = this,
            rack = rack,
            listPanel = new StackPanel(),
        };
        picker.window = new Window
        {
            Title = "Model rak " + rack.Code,
            Width = 560,
            Height = Math.Min(SystemParameters.WorkArea.Height - 64, 720),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
        };

        // Fetches the model list again, then rebuilds every row against the current rack. It is
        // passed to each row so row actions can refresh the list. It always returns true.
        async Task<bool> Refresh()
        {
            picker.list = await App.Api.GetWarehouseRackModelsAsync();
            picker.listPanel.Children.Clear();
            var current = picker.CurrentRack();
            foreach (var model in picker.list.Models)
                picker.listPanel.Children.Add(BuildRackModelPickerRow(current, model, picker.window, Refresh));
            if (picker.list.Models.Count == 0)
                picker.listPanel.Children.Add(Hint("Belum ada model rak. Unggah gambar model dulu."));
            return true;
        }

        // The first load runs before the window is built. An error from it leaves this method
        // before any dialog is shown.
        await Refresh();

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var upload = MakeModelDialogButton("Unggah model…", true);
        upload.Click += async (_, _) =>
        {
            try
            {
                // A null model opens the editor for a new upload. The list is reloaded only when
                // the editor reports a save, and upload errors are shown as a warning over the
                // picker.
                if (await EditModelDialogAsync(picker.window, null))
                    await Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(picker.window, ex.Message, "Gagal unggah model", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        var close = MakeModelDialogButton("Tutup", false);
        close.Click += picker.OnClose;
        footer.Children.Add(upload);
        footer.Children.Add(close);

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = picker.listPanel,
        });
        picker.window.Content = root;
        // Modal: this method finishes only after the picker window is closed.
        picker.window.ShowDialog();
    }
}
