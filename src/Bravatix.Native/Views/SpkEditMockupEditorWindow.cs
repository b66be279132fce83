/*
 * Builds the editing surface of the mockup editor window: a host grid that stacks a frame or
 * border, a mockup bitmap and a transparent overlay canvas, plus a property bar and a vertical
 * toolbox. In design mode the bitmap is a product sheet or a rendered garment; otherwise it is the
 * active mockup's image, or a message when there is none. Resizing the host re-runs LayoutArtboard
 * and DrawRulers. The overlay takes pointer input through preview handlers, and the host takes the
 * mouse wheel. The property bar's boxes commit through ApplyPropertyBar, and RebuildToolboxButtons
 * recreates every tool button from current state each time it runs.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Path = System.Windows.Shapes.Path;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>
    /// Sets _host, _pageFrame, _mockupBitmap, _mockupImage and _overlay as side effects, so a
    /// second call replaces them all. Children are added in z-order: frame or border, then the
    /// image or a message, then the overlay on top so it receives mouse input over the image. The
    /// rounded flag only changes the corner radius of the border used outside design mode.
    /// </summary>
    private Grid BuildCanvasHost(bool rounded)
    {
        _host = new Grid
        {
            Background = ThemeHostBg(),
            MinHeight = 320,
            ClipToBounds = true
        };
        if (IsApkDesain)
        {
            // Not hit-testable, so clicks over the frame fall through to the overlay; the shadow
            // opacity is stronger on the dark theme (.55 vs .28).
            _pageFrame = new Border
            {
                Background = ThemeCanvasBg(),
                BorderBrush = Hex(_lightTheme ? "#CBD5E1" : "#475569"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 18,
                    ShadowDepth = 3,
                    Opacity = _lightTheme ? .28 : .55,
                    Direction = 270
                },
                IsHitTestVisible = false
            };
            _host.Children.Add(_pageFrame);
        }
        else
        {
            // Cleared so a frame from an earlier build in design mode does not linger outside
            // design mode.
            _pageFrame = null;
            _host.Children.Add(new Border
            {
                BorderBrush = ThemeInputBorder(),
                BorderThickness = new Thickness(1),
                CornerRadius = rounded ? new CornerRadius(8) : new CornerRadius(0),
                Background = ThemeCanvasBg()
            });
        }

        // Reset first so that any branch that loads nothing, or fails, leaves both fields null
        // instead of still pointing at the previous bitmap.
        _mockupImage = null;
        _mockupBitmap = null;
        if (IsApkDesain)
        {
            // Tries the product sheet built from the front/back URLs first; only when that returns
            // null does it fall back to rendering a garment from size code, sleeve style, body
            // colour and view mode, with 1200 as the last argument.
            _mockupBitmap = GarmentMockup2D.LoadProductSheet(_productFrontUrl, _productBackUrl)
                            ?? GarmentMockup2D.Render(GarmentMockup2D.ResolveSize(_garmentSizeCode), _sleeveStyle,
                                _garmentBodyColor, _viewMode, 1200);
            // Stretch.Fill scales the bitmap to the Image's bounds without keeping aspect ratio;
            // not hit-testable so the overlay above gets the events.
            _mockupImage = new Image
            {
                Source = _mockupBitmap,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(_mockupImage, BitmapScalingMode.HighQuality);
            _host.Children.Add(_mockupImage);
        }
        else
        {
            // A null mockup or a blank ImageUrl skips loading entirely and falls to the message
            // branch below.
            var active = ResolveActiveMockup();
            if (!string.IsNullOrWhiteSpace(active?.ImageUrl))
            {
                // A null result from the loader is treated as a failed load.
                _mockupBitmap = NativeImageLoader.LoadBitmap(active!.ImageUrl, 1600);
                if (_mockupBitmap != null)
                {
                    _mockupImage = new Image
                    {
                        Source = _mockupBitmap,
                        Stretch = Stretch.Fill,
                        IsHitTestVisible = false,
                        SnapsToDevicePixels = true
                    };
                    RenderOptions.SetBitmapScalingMode(_mockupImage, BitmapScalingMode.HighQuality);
                    _host.Children.Add(_mockupImage);
                }
                else
                {
                    // Shows the absolute form of the URL under the message so the address that was
                    // tried is visible.
                    _host.Children.Add(new TextBlock
                    {
                        Text = "Gagal memuat gambar mockup\n" + NativeImageLoader.AbsoluteUrl(active.ImageUrl),
                        Foreground = ThemeMuted(),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24)
                    });
                }
            }
            else
            {
                // The message distinguishes the case with no active mockup (active is null) from
                // one whose ImageUrl is blank.
                _host.Children.Add(new TextBlock
                {
                    Text = active == null ? "Tidak ada mockup aktif" : "Mockup belum punya gambar",
                    Foreground = ThemeMuted(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
        }

        // A Transparent background, unlike a null one, makes empty overlay areas hit-testable, so
        // the preview handlers fire anywhere over the canvas; ClipToBounds false lets content
        // extend past the overlay while _host still clips.
        _overlay = new Canvas
        {
            ClipToBounds = false,
            Background = Brushes.Transparent
        };
        // Preview (tunnelling) events reach the overlay before any shape drawn on it.
        _overlay.PreviewMouseLeftButtonDown += OnOverlayPreviewDown;
        _overlay.PreviewMouseMove += OnOverlayShapeMove;
        _overlay.PreviewMouseLeftButtonUp += OnOverlayShapeUp;
        _host.Children.Add(_overlay);

        _host.PreviewMouseWheel += OnHostWheel;
        // Runs on every host resize, including the first layout pass, so the artboard and rulers
        // always match the current host size.
        _host.SizeChanged += (_, _) =>
        {
            LayoutArtboard();
            DrawRulers();
        };
        return _host;
    }

    /// <summary>
    /// Returns one row of controls (origin grid, x, y, width, height, unit, lock, angle) above the
    /// initially hidden _namaStyleHost, wrapped in a ScrollViewer that scrolls only horizontally.
    /// The created boxes are kept in fields that ApplyPropertyBar and RefreshCorelPropertyBar use.
    /// </summary>
    private UIElement BuildCorelPropertyBar()
    {
        var outer = new Border
        {
            Background = Hex(_lightTheme ? "#F0F0F0" : "#1E293B"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 4, 6, 4)
        };
        var stack = new StackPanel();
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var originCells = new Border[9];
        // UniformGrid fills row by row, so cell index i sits at row i / 3, column i % 3; index 4
        // is the centre.
        var grid = new UniformGrid { Rows = 3, Columns = 3, Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0) };
        for (var i = 0; i < 9; i++)
        {
            // Copies the loop variable, because a C# for variable is shared across iterations and
            // every handler would otherwise see 9.
            var idx = i;
            var cell = new Border { Margin = new Thickness(1), Cursor = Cursors.Hand, ToolTip = "Object origin (titik acuan)" };
            originCells[idx] = cell;
            // Moves the origin first and then repaints, so the highlight follows the new
            // _propOriginCell; Handled stops the click from bubbling further.
            cell.MouseLeftButtonUp += (_, e) => { MovePropertyOriginToCell(idx); RefreshOriginCells(); e.Handled = true; };
            grid.Children.Add(cell);
        }
        // Local function closed over originCells; only the cell equal to _propOriginCell is
        // highlighted, so a value outside 0–8 highlights none.
        void RefreshOriginCells()
        {
            for (var i = 0; i < 9; i++)
            {
                var selected = i == _propOriginCell;
                originCells[i].Background = selected ? Hex("#2563EB") : ThemeInputBg();
                originCells[i].BorderBrush = ThemeInputBorder();
                originCells[i].BorderThickness = new Thickness(1);
            }
        }
        RefreshOriginCells();
        row.Children.Add(grid);

        // Returns the label and also hands it out through tb, so callers can keep a reference in a
        // field such as _propXLbl.
        UIElement Lbl(string text, out TextBlock tb)
        {
            tb = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ThemeMuted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0) };
            return tb;
        }

        row.Children.Add(Lbl("x", out _propXLbl));
        _propX = CorelNumBox(64);
        // Values commit on focus loss or on Enter; Enter is marked handled so it is not processed
        // further. The y, width, height and angle boxes repeat this wiring.
        _propX.LostFocus += (_, _) => ApplyPropertyBar();
        _propX.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPropertyBar(); e.Handled = true; } };
        row.Children.Add(_propX);

        row.Children.Add(Lbl("y", out _propYLbl));
        _propY = CorelNumBox(64);
        _propY.LostFocus += (_, _) => ApplyPropertyBar();
        _propY.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPropertyBar(); e.Handled = true; } };
        row.Children.Add(_propY);

        row.Children.Add(CorelPropSep());
        // Ukuran: pasangan lebar & tinggi — untuk teks = lebar × tinggi huruf
        row.Children.Add(new TextBlock
        {
            Text = "Ukuran", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Ukuran objek terpilih (teks = lebar × tinggi huruf)"
        });
        row.Children.Add(Lbl("Lebar", out _propWLbl));
        // By its tooltip this box holds the object's width, and _propScaleY below holds its
        // height.
        _propScale = CorelNumBox(64);
        _propScale.ToolTip = "Lebar objek (cm) — panjang mendatar teks/logo";
        _propScale.LostFocus += (_, _) => ApplyPropertyBar();
        _propScale.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPropertyBar(); e.Handled = true; } };
        row.Children.Add(_propScale);
        row.Children.Add(Lbl("Tinggi", out _propHLbl));
        _propScaleY = CorelNumBox(64);
        _propScaleY.ToolTip = "Tinggi objek (cm) — tinggi huruf / logo";
        _propScaleY.LostFocus += (_, _) => ApplyPropertyBar();
        _propScaleY.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPropertyBar(); e.Handled = true; } };
        row.Children.Add(_propScaleY);

        _unitCombo = new ComboBox { Width = 64, Height = 26, MinHeight = 0, FontSize = 11, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Satuan ukur" };
        _unitCombo.Items.Add(new ComboBoxItem { Content = "cm", Tag = MeasureUnit.Cm });
        _unitCombo.Items.Add(new ComboBoxItem { Content = "mm", Tag = MeasureUnit.Mm });
        _unitCombo.Items.Add(new ComboBoxItem { Content = "m", Tag = MeasureUnit.M });
        _unitCombo.Items.Add(new ComboBoxItem { Content = "%", Tag = MeasureUnit.Percent });
        // Indices follow the Add order above, and any other unit falls to cm at index 0. Because
        // SelectionChanged is attached afterwards, this initial selection runs no handler.
        _unitCombo.SelectedIndex = _measureUnit switch { MeasureUnit.Mm => 1, MeasureUnit.M => 2, MeasureUnit.Percent => 3, _ => 0 };
        _unitCombo.SelectionChanged += (_, _) =>
        {
            // Ignores the change while _syncingPropBar is true and ignores items whose Tag is not
            // a MeasureUnit. Otherwise it stores the unit, then relabels, refreshes the bar values
            // and updates the status.
            if (_syncingPropBar || _unitCombo.SelectedItem is not ComboBoxItem { Tag: MeasureUnit u }) return;
            _measureUnit = u;
            RefreshPropUnitLabels();
            RefreshCorelPropertyBar();
            RefreshStatus();
        };
        // The compact style is applied only when the application resource exists; otherwise the
        // ComboBox keeps its default style.
        if (Application.Current?.TryFindResource("SharpComboBoxCompact") is Style combo)
            _unitCombo.Style = combo;
        row.Children.Add(_unitCombo);
        // Called once here so the labels match the starting unit before any selection change.
        RefreshPropUnitLabels();

        _lockBtn = new Button
        {
            Content = CorelIconLock(Brushes.White),
            Width = 28,
            Height = 24,
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            Background = Hex("#1D4ED8"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            ToolTip = "Kunci proporsi lebar ↔ tinggi",
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The proportion lock is handled by CorelPropLockButton_Click; the button always draws its
        // icon in white on blue here.
        _lockBtn.Click += CorelPropLockButton_Click;
        row.Children.Add(_lockBtn);
        row.Children.Add(CorelPropSep());

        // The angle label is discarded with out _, so no field keeps it.
        row.Children.Add(Lbl("∠", out _));
        _propAngle = CorelNumBox(48);
        _propAngle.ToolTip = "Angle (derajat)";
        _propAngle.LostFocus += (_, _) => ApplyPropertyBar();
        _propAngle.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPropertyBar(); e.Handled = true; } };
        row.Children.Add(_propAngle);
        stack.Children.Add(row);

        // Hidden rather than Collapsed keeps its 52-pixel MinHeight reserved, so the bar's height
        // does not jump when it is shown.
        _namaStyleHost = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 52,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Hidden
        };
        stack.Children.Add(_namaStyleHost);

        outer.Child = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return outer;
    }

    private static Border CorelPropSep() => new()
    {
        Width = 1,
        Height = 20,
        Background = Hex("#94A3B8"),
        Margin = new Thickness(10, 0, 14, 0),
        Opacity = 0.5
    };

    /// <summary>
    /// Does nothing when no logo is selected or editing is off. Otherwise it inverts the current
    /// flip read through IsFlipX/IsFlipY on the placement from EnsurePlacement, writes it to
    /// FlipX/FlipY, then redraws the logos and the property bar.
    /// </summary>
    private void ToggleLogoFlip(bool horizontal)
    {
        var ent = SelectedLogo();
        if (ent == null || !_canEdit) return;
        var p = EnsurePlacement(ent);
        if (horizontal)
            p.FlipX = !p.IsFlipX;
        else
            p.FlipY = !p.IsFlipY;
        DrawLogos();
        RefreshCorelPropertyBar();
    }

    /// <summary>
    /// Builds a 28×24 themed button that is disabled when _canEdit is false; no click handler is
    /// attached, so callers must wire one.
    /// </summary>
    private Button CorelTinyBtn(object content, string tip)
    {
        var b = new Button
        {
            Content = content, Width = 28, Height = 24, Margin = new Thickness(0, 0, 4, 0),
            FontSize = 12, Cursor = Cursors.Hand,
            Background = _lightTheme ? Brushes.White : Hex("#334155"),
            Foreground = ThemeText(), BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
            BorderThickness = new Thickness(1),
            ToolTip = tip,
            IsEnabled = _canEdit,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        return b;
    }

    /// <summary>
    /// Draws a padlock on a 14×14 canvas: the rectangle body is placed at (2,6), and the path draws
    /// the shackle as an arc from x 4 to x 10 sitting on the body's top edge.
    /// </summary>
    private static UIElement CorelIconLock(Brush stroke)
    {
        var c = new Canvas { Width = 14, Height = 14 };
        c.Children.Add(new Rectangle { Width = 10, Height = 7, RadiusX = 1, RadiusY = 1, Stroke = stroke, StrokeThickness = 1.4, Fill = Brushes.Transparent });
        Canvas.SetLeft(c.Children[0], 2); Canvas.SetTop(c.Children[0], 6);
        c.Children.Add(new Path { Data = Geometry.Parse("M 4,6 L 4,4.5 A 3,3 0 0 1 10,4.5 L 10,6"), Stroke = stroke, StrokeThickness = 1.4, Fill = Brushes.Transparent });
        return c;
    }

    /// <summary>
    /// Dashed vertical axis at x = 8 with filled triangles pointing left and right.
    /// </summary>
    private static UIElement CorelIconMirrorH(Brush stroke)
    {
        var c = new Canvas { Width = 16, Height = 14 };
        c.Children.Add(new Line { X1 = 8, Y1 = 1, X2 = 8, Y2 = 13, Stroke = stroke, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 1.5 } });
        c.Children.Add(new Path { Data = Geometry.Parse("M 6,3 L 1,7 L 6,11 Z"), Fill = stroke });
        c.Children.Add(new Path { Data = Geometry.Parse("M 10,3 L 15,7 L 10,11 Z"), Fill = stroke });
        return c;
    }

    /// <summary>
    /// The same mirror icon turned 90°: a dashed horizontal axis at y = 8 with triangles pointing
    /// up and down.
    /// </summary>
    private static UIElement CorelIconMirrorV(Brush stroke)
    {
        var c = new Canvas { Width = 14, Height = 16 };
        c.Children.Add(new Line { X1 = 1, Y1 = 8, X2 = 13, Y2 = 8, Stroke = stroke, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 1.5 } });
        c.Children.Add(new Path { Data = Geometry.Parse("M 3,6 L 7,1 L 11,6 Z"), Fill = stroke });
        c.Children.Add(new Path { Data = Geometry.Parse("M 3,10 L 7,15 L 11,10 Z"), Fill = stroke });
        return c;
    }

    private UIElement BuildCorelToolbox()
    {
        // The stack is kept in _toolboxHost so RebuildToolboxButtons can refill it later; both
        // layers share the theme background.
        _toolboxHost = new StackPanel
        {
            Width = 48,
            Background = Hex(_lightTheme ? "#F9FAFB" : "#111827")
        };
        var outer = new Border
        {
            Background = Hex(_lightTheme ? "#F9FAFB" : "#111827"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = _toolboxHost,
            Padding = new Thickness(4, 8, 4, 8)
        };
        RebuildToolboxButtons();
        return outer;
    }

    /// <summary>
    /// Returns early until BuildCorelToolbox has created the host. It clears and rebuilds every
    /// child, so the active highlight, the enabled states and the zoom percentage reflect the
    /// current fields only as of this call.
    /// </summary>
    private void RebuildToolboxButtons()
    {
        if (_toolboxHost == null) return;
        _toolboxHost.Children.Clear();
        var iconFg = _lightTheme ? Hex("#1F2937") : Hex("#E2E8F0");
        var iconOn = Brushes.White;

        // A normal tool is active when it equals _corelTool and is enabled by _canEdit. A mockup
        // entry is instead active and enabled exactly when not in design mode, and its click
        // toggles the mockup overlay tool rather than setting a tool.
        void AddTool(Func<Brush, UIElement> iconFactory, string tip, CorelTool t, bool mockup = false)
        {
            // Read once per build and captured by the click handler, so the handler uses the mode
            // as it was when the toolbox was built.
            var apkDesain = IsApkDesain;
            var active = (!mockup && _corelTool == t) || (mockup && !apkDesain);
            var b = new Button
            {
                Content = iconFactory(active ? iconOn : iconFg),
                Width = 34,
                Height = 34,
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                Background = active ? Hex("#2563EB") : Hex(_lightTheme ? "#E2E8F0" : "#293548"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                ToolTip = tip,
                IsEnabled = mockup ? !apkDesain : _canEdit
            };
            b.Click += (_, _) =>
            {
                if (mockup) { if (!apkDesain) ToggleMockupOverlayTool(); return; }
                if (!_canEdit) return;
                if (!mockup) SetTool(t);
            };
            _toolboxHost.Children.Add(b);
        }

        AddTool(CorelIconPick, "Pick tool (F1)", CorelTool.Pick);
        AddTool(CorelIconText, "Text tool (F8)", CorelTool.Text);
        AddTool(CorelIconZoom, "Zoom tool", CorelTool.Zoom);
        _toolboxHost.Children.Add(new Border { Height = 1, Background = ThemeInputBorder(), Margin = new Thickness(4, 4, 4, 8) });
        // The shape tool entry is added by its own method after the separator.
        AddShapeTool();

        _toolboxHost.Children.Add(new TextBlock
        {
            Text = $"{_canvasZoom * 100:0}%",
            FontSize = 9,
            Foreground = ThemeMuted(),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Zoom canvas"
        });
        var fitBtn = new Button
        {
            Content = "Fit",
            Height = 22,
            FontSize = 10,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            Background = Hex(_lightTheme ? "#E5E7EB" : "#334155"),
            Foreground = ThemeText(),
            BorderThickness = new Thickness(0),
            ToolTip = "Reset zoom 100%"
        };
        // Resets the zoom factor to exactly 1, then refreshes the overlay, the status and the zoom
        // HUD.
        fitBtn.Click += (_, _) => { _canvasZoom = 1; RefreshOverlay(); RefreshStatus(); RefreshZoomHud(); };
        _toolboxHost.Children.Add(fitBtn);
        // Runs after the buttons are rebuilt.
        RefreshShapePalette();
    }
}
