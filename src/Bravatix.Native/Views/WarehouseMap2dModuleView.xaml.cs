/*
 * Shows a warehouse floor map in 2D, for the "building" or "display" purpose, either editable or
 * view-only. On Loaded it builds the tool palette (editable only) and awaits ReloadAsync, which
 * fetches the map through App.Api, fills the rack, shape and zone lists, calls BuildInspector and
 * Redraw, and starts product loading. The canvas is placed by a scale-then-translate transform
 * pair, with _scale and _originX/_originY in screen pixels and Px pixels per metre at scale 1.
 * _busy keeps reloads and floor-size saves from overlapping, and the _syncing flags mute selection
 * handlers while lists are refilled from code.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// Only ever "display" or "building"; the constructor maps every other value to "building".
    /// </summary>
    private readonly string _purpose;
    private readonly bool _viewOnly;
    private Window? _viewOnlyRackWindow;
    private Func<bool>? _viewOnlyEscapeOverride;
    private WarehouseMapResponse? _data;
    /// <summary>
    /// Zero means no rack is selected; selecting a shape or zone sets this back to zero.
    /// </summary>
    private long _selectedRackId;
    private long _selectedShapeId;
    /// <summary>
    /// Holds one Kind from _tools; "select" picks and drags objects, and every other kind places
    /// that object on a floor click.
    /// </summary>
    private string _tool = "select";
    /// <summary>
    /// Zoom factor, kept between 0.2 and 8 by ZoomBy.
    /// </summary>
    private double _scale = 1;
    private double _fitScaleForLabels = 0.35;
    /// <summary>
    /// Screen-pixel position of world point (0, 0) inside the floor host.
    /// </summary>
    private double _originX = 20;
    private double _originY = 20;
    /// <summary>
    /// While false, the next resize or reload calls Fit; manual zoom sets it true so resizing the
    /// window keeps the user's view.
    /// </summary>
    private bool _fitted;
    /// <summary>
    /// Set for the whole of a reload or floor-size save; a second request arriving meanwhile
    /// returns at once instead of queueing.
    /// </summary>
    private bool _busy;
    private bool _panning;
    private bool _moving;
    private bool _resizing;
    private bool _moved;
    private Point _lastScreen;
    private double _grabX;
    private double _grabY;
    private double _startX;
    private double _startY;
    private double _startW;
    private double _startD;
    /// <summary>
    /// True while RackList is refilled from code, so selection events raised by that refill are
    /// ignored.
    /// </summary>
    private bool _syncingList;
    private bool _syncingShapes;
    private bool _syncingZones;
    private bool _undoing;
    /// <summary>
    /// Pixels per metre at scale 1; at scale 2 a 3 m rack is 3 × 40 × 2 = 240 px wide on screen.
    /// </summary>
    private const double Px = 40;
    private double? _guideX;
    private double? _guideY;
    /// <summary>
    /// Floor sizes are written with the invariant culture, so the boxes always show a dot as
    /// decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private bool _loadingProducts;
    private bool _productsReady;
    private long _viewOnlyOpenRackId;
    private long _pendingViewOnlyRackId;
    private DateTime _ignoreProductDetailClicksUntil = DateTime.MinValue;
    private long _tempId;
    private const string HangerNote = "gantungan";
    /// <summary>
    /// Kind is the value stored in _tool; Label is the button text and, lowercased, part of the
    /// placement hint.
    /// </summary>
    private readonly (string Kind, string Label)[] _tools =
    [
        ("select", "Pilih"), ("rack", "Rak"), ("hanger", "Gantungan"), ("wall", "Dinding"), ("pillar", "Tiang"),
        ("stairs", "Tangga"), ("door", "Pintu"), ("zone", "Zona"), ("label", "Tulisan"),
        ("box", "Kotak"), ("circle", "Lingkaran"), ("triangle", "Segitiga"), ("table", "Meja")
    ];
    /// <summary>
    /// Undo steps as async callbacks; the list is cleared and UndoButton disabled on every reload.
    /// </summary>
    private readonly List<Func<Task>> _undo = new();
    /// <summary>
    /// _zoom and _pan are combined in this order on FloorCanvas, so the translation is applied
    /// after scaling and is measured in screen pixels.
    /// </summary>
    private readonly ScaleTransform _zoom = new(1, 1);
    private readonly TranslateTransform _pan = new();
    private readonly Dictionary<long, Canvas> _rackHost = new();
    private readonly Dictionary<long, Rectangle> _rackBox = new();
    private readonly Dictionary<long, Canvas> _shapeHost = new();
    private readonly Dictionary<long, Shape> _shapeBox = new();
    private readonly Dictionary<long, Border> _zoneTitle = new();
    private double _appliedScale = -1;
    /// <summary>
    /// Frozen once and shared by every zone row's text.
    /// </summary>
    private static readonly SolidColorBrush InkBrush = Freeze(Color.FromRgb(15, 23, 42));

    /// <summary>
    /// Any purpose other than "display" falls back to "building"; viewOnly hides editing regardless
    /// of the account's rights.
    /// </summary>
    public WarehouseMap2dModuleView(string purpose = "building", bool viewOnly = false)
    {
        _purpose = purpose == "display"
            ? "display"
            : "building";
        _viewOnly = viewOnly;
        // Must run before Heading, UndoButton and the other named XAML elements are touched below.
        InitializeComponent();
        if (_purpose == "display")
            Heading.Text = "Display Map";
        if (_viewOnly)
        {
            // Replaces the display heading set just above, so view-only maps get the read-only
            // suffix.
            Heading.Text = _purpose == "display" ? "Display Map, lihat saja" : "Warehouse Map, lihat saja";
            UndoButton.Visibility = Visibility.Collapsed;
            ApplyViewOnlyChrome();
        }
        FloorCanvas.RenderTransform = new TransformGroup { Children = { _zoom, _pan } };
        // Registered with handledEventsToo, so the mouse-up still arrives after the ListBox itself
        // has marked the event handled.
        RackList.AddHandler(ListBox.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnRackListMouseUp), true);
        // The palette is skipped in view-only mode because ApplyViewOnlyChrome hides ToolPanel
        // anyway.
        Loaded += async (_, _) =>
        {
            if (!_viewOnly) BuildTools();
            await ReloadAsync();
        };
        SizeChanged += (_, _) => { if (!_fitted) Fit(); };
    }

    /// <summary>
    /// Freezing makes the brush read-only, so one static instance can be shared by every element.
    /// </summary>
    private static SolidColorBrush Freeze(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }

    /// <summary>
    /// Rebuilds every button on each call, so the button for the current _tool gets the blue fill,
    /// white text and blue border and all others the white style.
    /// </summary>
    private void BuildTools()
    {
        ToolPanel.Children.Clear();
        var activeFill = new SolidColorBrush(Color.FromRgb(2, 132, 199));
        var fill = Brushes.White;
        var activeText = Brushes.White;
        var text = new SolidColorBrush(Color.FromRgb(51, 65, 85));
        var activeBorder = new SolidColorBrush(Color.FromRgb(2, 132, 199));
        var border = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        foreach (var tool in _tools)
        {
            var active = tool.Kind == _tool;
            var button = new Button
            {
                Content = tool.Label,
                Tag = tool.Kind,
                Height = 34,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(6, 0, 6, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Background = active ? activeFill : fill,
                Foreground = active ? activeText : text,
                BorderBrush = active ? activeBorder : border,
                BorderThickness = new Thickness(1),
                Template = SharpToolButtonTemplate(),
            };
            // Clicking rebuilds the whole panel, replacing the clicked button with a new one
            // carrying the active style.
            button.Click += (_, _) =>
            {
                _tool = tool.Kind;
                BuildTools();
                StatusText.Text = tool.Kind == "select"
                    ? "Klik objek untuk memilih. Tarik untuk geser. Tarik sudut kanan bawah untuk ubah ukuran. Roda mouse untuk zoom, klik kanan untuk geser denah."
                    : $"Klik lantai untuk menaruh {tool.Label.ToLowerInvariant()}.";
            };
            ToolPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Template of a border with rounded corners around a centred ContentPresenter; background,
    /// border and padding are template-bound so the per-button brushes set in BuildTools show
    /// through. No triggers are added, so hover and press look the same as rest.
    /// </summary>
    private static ControlTemplate SharpToolButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        border.SetValue(FrameworkElement.SnapsToDevicePixelsProperty, true);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }

    private async void OnReload(object sender, RoutedEventArgs e) => await ReloadAsync();
    /// <summary>
    /// Clearing _fitted makes Fit run now and again on the next resize.
    /// </summary>
    private void OnFit(object sender, RoutedEventArgs e) { _fitted = false; Fit(); }
    private void OnZoomIn(object sender, RoutedEventArgs e) => ZoomBy(1.25);
    private void OnZoomOut(object sender, RoutedEventArgs e) => ZoomBy(0.8);
    /// <summary>
    /// Zooms about the host's centre: the world point under the centre is read first, and the
    /// origin is then recomputed so that point stays under the centre. Example: centre x 400, world
    /// x 9.5, scale 1 → 1.25 gives originX = 400 − 9.5 × 40 × 1.25 = −75.
    /// </summary>
    private void ZoomBy(double factor)
    {
        // The floor of 1 keeps the centre valid before layout, when ActualWidth and ActualHeight
        // are still 0.
        double cx = Math.Max(FloorHost.ActualWidth / 2, 1), cy = Math.Max(FloorHost.ActualHeight / 2, 1);
        var (wx, wy) = ToWorld(new Point(cx, cy));
        _scale = Math.Clamp(_scale * factor, 0.2, 8);
        _originX = cx - wx * Px * _scale;
        _originY = cy - wy * Px * _scale;
        // Marks the view as user-chosen so a later SizeChanged does not call Fit over it.
        _fitted = true;
        ApplyView();
    }

    /// <summary>
    /// Saves a new floor width and depth only when a map is loaded, nothing else is busy and the
    /// server reports CanEdit. Each box is parsed with the current dimension as fallback and
    /// clamped to 4–500 m; height is kept, or sent as 5 when it is zero or negative.
    /// </summary>
    private async void OnApplyFloorSize(object sender, RoutedEventArgs e)
    {
        var map = _data?.Map;
        if (map is null || _busy || _data?.CanEdit != true) return;
        double width = Math.Clamp(ParseNum(FloorWidthBox.Text, map.WidthM), 4, 500);
        double depth = Math.Clamp(ParseNum(FloorDepthBox.Text, map.DepthM), 4, 500);
        _busy = true; StatusText.Text = "Menyimpan ukuran lantai…";
        try
        {
            var response = await App.Api.UpdateWarehouseMapAsync(map.Id, new WarehouseMapUpdateRequest(map.Name, width, depth, map.HeightM <= 0 ? 5 : map.HeightM));
            // The server's reply replaces the local layout before Fit, so the view is fitted to
            // the saved size.
            AcceptLayout(response);
            _fitted = false; Fit();
            StatusText.Text = "Ukuran lantai disimpan. Isi yang sudah ada tetap di tempatnya.";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Every step runs under _busy; an exception only shows its message in the status line, and
    /// _busy is released in finally either way.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_busy) return;
        _busy = true;
        StatusText.Text = "Memuat denah…";
        try
        {
            _data = await App.Api.GetWarehouseMapBuildingAsync(true, _purpose);
            var map = _data.Map;
            // An absent map leaves the title empty; sizes print with up to two decimals, e.g.
            // "Gudang, 12.5 m × 30 m".
            MapTitle.Text = map is null ? "" : $"{map.Name}, {map.WidthM:0.##} m × {map.DepthM:0.##} m";
            SyncFloorBoxes(map);
            FillRackList();
            BuildInspector();
            Redraw();
            if (!_fitted) Fit();
            // Undo history does not outlive a reload.
            _undo.Clear();
            UndoButton.IsEnabled = false;
            // Runs after the data arrives because IsViewOnly also depends on CanEdit, which is
            // only known now.
            ApplyViewOnlyChrome();
            _productsReady = false;
            StatusText.Text = IsViewOnly
                ? "Denah siap — sedang mengintegrasikan produk ke rak…"
                : _data.CanEdit
                    ? "Geser objek sampai muncul garis bantu, lalu lepas. Undo membatalkan perubahan terakhir. Mengintegrasikan produk…"
                    : "Akun ini hanya bisa melihat denah. Mengintegrasikan produk…";
            // Called without await, so the finally block clears _busy without waiting for it.
            LoadProductsAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// True for a control built view-only, and also while no data is loaded or whenever the server
    /// does not grant CanEdit.
    /// </summary>
    private bool IsViewOnly => _viewOnly || _data?.CanEdit != true;

    private void ApplyViewOnlyChrome()
    {
        if (!IsViewOnly) return;
        // List and label stay; every editing tool and apply button vanishes.
        FloorSizePanel.Visibility = Visibility.Collapsed;
        AddToolsLabel.Visibility = Visibility.Collapsed;
        ToolPanel.Visibility = Visibility.Collapsed;
        ShapeListPanel.Visibility = Visibility.Collapsed;
        UndoButton.Visibility = Visibility.Collapsed;
        if (ZoneListPanel is not null) ZoneListPanel.Visibility = Visibility.Visible;
        // The left column is widened and the right one closed, since the inspector it held is
        // hidden.
        if (LeftCol is not null) LeftCol.Width = new GridLength(280);
        if (RightCol is not null) RightCol.Width = new GridLength(0);
        if (InspectorHost is not null)
        {
            InspectorHost.Visibility = Visibility.Collapsed;
            InspectorHost.Margin = new Thickness(0);
            InspectorHost.Padding = new Thickness(0);
        }
        if (RackListTitle is not null) RackListTitle.Text = "Cari rak / produk";
        if (ZoneListTitle is not null) ZoneListTitle.Text = "Zona di denah";
    }

    /// <summary>
    /// Filters racks by the trimmed search text, sorts them with RackCodeNaturalComparer, restores
    /// the selected rack if it still matches, then refreshes the shape and zone lists and the
    /// search status.
    /// </summary>
    private void FillRackList()
    {
        string query = RackSearch.Text.Trim();
        var racks = GetMatchingRacks(query);
        _syncingList = true;
        RackList.ItemsSource = racks.OrderBy(r => r.Code, RackCodeNaturalComparer.Instance).ToList();
        // Looks the selection up among the filtered racks; when the selected rack is filtered out,
        // the list shows no selection.
        RackList.SelectedItem = racks.FirstOrDefault(r => r.Id == _selectedRackId);
        // The flag is cleared later at Input priority, so selection-changed events raised while
        // the list re-binds are still ignored.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _syncingList = false);
        FillShapeList();
        FillZoneList();
        UpdateRackSearchStatus(query, racks.Count);
    }

    /// <summary>
    /// An empty or blank query returns every rack; a missing map gives an empty list.
    /// </summary>
    private List<WarehouseRackDto> GetMatchingRacks(string query)
    {
        var racks = _data?.Racks ?? new List<WarehouseRackDto>();
        if (string.IsNullOrWhiteSpace(query)) return racks.ToList();
        return racks.Where(r => RackMatchesQuery(r, query)).ToList();
    }

    /// <summary>
    /// Case-insensitive substring match on the rack's code, name and notes, then on each product's
    /// name, SKU, barcode and style; null fields count as empty. Example: "ab" matches SKU "XAB-1".
    /// </summary>
    private static bool RackMatchesQuery(WarehouseRackDto rack, string query)
    {
        if (rack.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (rack.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
            || (rack.Notes ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var p in rack.Products)
        {
            if ((p.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                || (p.Sku ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                || (p.Barcode ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                || (p.Style ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private void UpdateRackSearchStatus(string query, int matchCount)
    {
        if (RackSearchStatus is null) return;
        // With no query the status counts all racks on the map instead of matches.
        if (query.Length == 0)
        {
            int total = _data?.Racks.Count ?? 0;
            RackSearchStatus.Text = total > 0 ? $"{total} rak di denah" : "Belum ada rak";
        }
        else RackSearchStatus.Text = matchCount == 0 ? "Tidak ketemu — coba SKU / barcode lain"
            : $"{matchCount} rak cocok, Enter untuk loncat ke hasil";
    }

    /// <summary>
    /// Lists every shape except zones, sorted by caption; unlike the rack list the flag is cleared
    /// straight away.
    /// </summary>
    private void FillShapeList()
    {
        _syncingShapes = true;
        var shapes = (_data?.Shapes ?? new()).Where(s => !s.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Caption, StringComparer.OrdinalIgnoreCase).ToList();
        ShapeList.ItemsSource = shapes;
        ShapeList.SelectedItem = shapes.FirstOrDefault(s => s.Id == _selectedShapeId);
        _syncingShapes = false;
    }

    /// <summary>
    /// Rebuilds the zone rows by hand: a colour swatch (red when ParseColor falls back) and the
    /// trimmed label or "Zona". Each item's Tag holds its shape, which OnZoneListSelection reads
    /// back.
    /// </summary>
    private void FillZoneList()
    {
        if (ZoneList is null) return;
        _syncingZones = true;
        var zones = (_data?.Shapes ?? new()).Where(s => s.Kind.Equals("zone", StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Caption, StringComparer.OrdinalIgnoreCase).ToList();
        ZoneList.Items.Clear();
        foreach (var zone in zones)
        {
            var swatch = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(ParseColor(zone.Color, Color.FromRgb(220, 38, 38))), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var body = new DockPanel { LastChildFill = true };
            body.Children.Add(swatch); DockPanel.SetDock(swatch, Dock.Left);
            body.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(zone.Label) ? "Zona" : zone.Label.Trim(), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = InkBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            ZoneList.Items.Add(new ListBoxItem { Content = body, Tag = zone, ToolTip = $"{(string.IsNullOrWhiteSpace(zone.Label) ? "Zona" : zone.Label)}, {zone.WidthM:0.#}×{zone.DepthM:0.#} m" });
        }
        ZoneList.SelectedItem = ZoneList.Items.OfType<ListBoxItem>().FirstOrDefault(item => item.Tag is WarehouseShapeDto zone && zone.Id == _selectedShapeId);
        // The zone panel is hidden when the map has no zones.
        if (ZoneListPanel is not null) ZoneListPanel.Visibility = zones.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _syncingZones = false;
    }

    /// <summary>
    /// Selecting a zone clears the rack selection, switches to the select tool and centres the view
    /// on the zone's middle; the inspector is rebuilt only when editing is allowed.
    /// </summary>
    private void OnZoneListSelection(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingZones || ZoneList.SelectedItem is not ListBoxItem { Tag: WarehouseShapeDto zone }) return;
        _selectedShapeId = zone.Id;
        _selectedRackId = 0;
        _tool = "select";
        BuildTools();
        if (!IsViewOnly) BuildInspector();
        // Centre of the zone's rectangle: a zone at (10, 4) sized 6 × 2 m is centred on (13, 5).
        CenterOn(zone.XM + zone.WidthM / 2, zone.YM + zone.DepthM / 2);
        ApplyView();
        Highlight();
        StatusText.Text = "Zona: " + (string.IsNullOrWhiteSpace(zone.Label) ? "Zona" : zone.Label.Trim());
    }

    private void OnShapeListSelection(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while FillShapeList is setting the selection itself.
        if (_syncingShapes || ShapeList.SelectedItem is not WarehouseShapeDto shape) return;
        // List selection is a navigation action, not only a highlight. Keep the
        // inspector and highlight aligned with the selected shape before zooming.
        _selectedShapeId = shape.Id;
        _selectedRackId = 0;
        _tool = "select";
        BuildTools();
        BuildInspector();
        CenterOn(shape.XM + shape.WidthM / 2, shape.YM + shape.DepthM / 2);
        ApplyView();
        Highlight();
    }

    private void SyncFloorBoxes(WarehouseMapDto? map)
    {
        // Ignore the focused box so reloads do not overwrite half-typed dimensions.
        if (map is null) return;
        // Skipped while either box has keyboard focus, leaving both boxes untouched.
        if (FloorWidthBox.IsKeyboardFocusWithin || FloorDepthBox.IsKeyboardFocusWithin) return;
        FloorWidthBox.Text = map.WidthM.ToString("0.##", Inv);
        FloorDepthBox.Text = map.DepthM.ToString("0.##", Inv);
    }

    /// <summary>
    /// Each keystroke refilters the lists and reapplies the highlight.
    /// </summary>
    private void OnRackSearch(object sender, TextChangedEventArgs e) { FillRackList(); Highlight(); }
}
