/*
 * Hosts three map views in PageHost at once and switches between them by visibility, so each view
 * is created once and keeps its state while hidden. Every tab change goes through Show, which sets
 * the chosen view visible, collapses the other two and restyles the three tab buttons to match.
 * Closing from the header is passed only to the 3D view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravatix.Native.Views;

/// <summary>
/// Modul peta gudang - hanya berisi pemilih tab (Peta Gudang 2D /
/// Visualisasi 3D / Peta Posisi). Tampilan dipisah ke
/// <see cref="WarehouseMap2dModuleView"/>, <see cref="WarehouseMap3dModuleView"/>
/// dan <see cref="WarehouseMapDisplayModuleView"/>, lalu ditempelkan sekaligus
/// dan visibilitasnya bergantian sesuai tab yang dipilih.
/// </summary>
public partial class WarehouseMapsModuleView : UserControl, IClosableModule
{
    /// <summary>
    /// The building map and the position map are both instances of the 2D view class, told apart by
    /// the first constructor argument ("building" versus "display").
    /// </summary>
    private readonly WarehouseMap2dModuleView _map2d = new("building", false);
    private readonly WarehouseMap2dModuleView _mapDisplay = new("display", false);
    private readonly WarehouseMap3dModuleView _map3d = new();
    private string _tab = "2d";

    public WarehouseMapsModuleView(string initialTab = "2d")
    {
        // InitializeComponent must run first because PageHost and the tab buttons are created from
        // the XAML.
        InitializeComponent();
        PageHost.Children.Add(_map2d);
        PageHost.Children.Add(_map3d);
        PageHost.Children.Add(_mapDisplay);
        // A tab value other than "2d", "3d" or "display" leaves all three views collapsed and no
        // button highlighted.
        Show(initialTab);
    }

    /// <summary>
    /// Dipanggil header saat tab peta ditutup - diteruskan ke tampilan 3D.
    /// </summary>
    public void CloseFromHeader() => _map3d.CloseFromHeader();

    // ---------------------------------------------------------------------
    // Tab
    // ---------------------------------------------------------------------

    private void OnTabGudang(object sender, RoutedEventArgs e) => Show("2d");
    private void OnTab3d(object sender, RoutedEventArgs e) => Show("3d");
    private void OnTabDisplay(object sender, RoutedEventArgs e) => Show("display");

    private void Show(string tab)
    {
        _tab = tab;
        _map2d.Visibility = tab == "2d" ? Visibility.Visible : Visibility.Collapsed;
        _map3d.Visibility = tab == "3d" ? Visibility.Visible : Visibility.Collapsed;
        _mapDisplay.Visibility = tab == "display" ? Visibility.Visible : Visibility.Collapsed;
        PaintTab(TabGudang, tab == "2d");
        PaintTab(Tab3d, tab == "3d");
        PaintTab(TabDisplay, tab == "display");
    }

    /// <summary>
    /// Each call assigns new brushes and a new template, so the button's look depends only on the
    /// latest selected flag. When selected, background and border share one color, so the 1-pixel
    /// border blends into the fill.
    /// </summary>
    private static void PaintTab(Button button, bool selected)
    {
        button.Background = new SolidColorBrush(
            selected ? Color.FromRgb(2, 132, 199) : Color.FromRgb(241, 245, 249));
        button.Foreground = new SolidColorBrush(
            selected ? Colors.White : Color.FromRgb(51, 65, 85));
        button.BorderBrush = new SolidColorBrush(
            selected ? Color.FromRgb(2, 132, 199) : Color.FromRgb(226, 232, 240));
        button.BorderThickness = new Thickness(1);
        button.Template = SharpTabTemplate();
    }

    /// <summary>
    /// The template defines no triggers, so hover and press do not change the colors PaintTab sets.
    /// It draws a Border with rounded corners whose background, border brush, thickness and padding
    /// are bound to the button's own properties, and it centers the content.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate SharpTabTemplate()
    {
        var template = new System.Windows.Controls.ControlTemplate(typeof(Button));
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty,
            new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty,
            new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty,
            new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty,
            new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
        // Snapping keeps the 1-pixel border sharp instead of blurred across two pixels.
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }
}
