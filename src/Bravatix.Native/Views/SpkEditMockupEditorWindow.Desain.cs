/*
 * Builds the design-editor layout for the window and returns a fresh element tree that the caller
 * sets as the window Content. The root DockPanel stacks, in order, a menu bar, a property bar and
 * a mockup tab bar on top, a status bar at the bottom, a palette, a right dock and a toolbox on
 * the sides, and a ruler-plus-canvas grid in the remaining space. Changing the garment size, the
 * sleeve style or the active mockup writes the new value to window state and rebuilds everything
 * through BuildUi, so every control here is recreated from those fields. Initial drawing of the
 * artboard, rulers, lists and fit-to-view waits until the root raises Loaded.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow
{
    /// <summary>Corel Draw style: file menu, toolbox strip, object list, canvas — bukan custom dari nol.</summary>
    private UIElement BuildApkDesainUi()
    {
        // The root DockPanel lets its last-added child fill the space left over, so the
        // ruler/canvas grid must be added after every docked bar and panel.
        var root = new DockPanel { Background = Hex(_lightTheme ? "#E8EEF5" : "#1A2332") };
        var corelMenu = new Border
        {
            Background = Hex(_lightTheme ? "#F3F4F6" : "#111827"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 4, 8, 4)
        };
        var menuBarHost = new DockPanel();
        var trailing = new StackPanel { Orientation = Orientation.Horizontal };
        // The apply button starts disabled at 40% opacity, and code outside this method is
        // expected to enable it; the handler below keeps the opacity in step with IsEnabled.
        _desainApplyBtn = new Button
        {
            Content = "Terapkan",
            Style = null,
            Template = SharpFillButtonTemplate(),
            Height = 26,
            MinHeight = 0,
            Padding = new Thickness(12, 0, 12, 0),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Background = Hex("#2563EB"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            IsEnabled = false,
            Opacity = 0.4,
            ToolTip = "Tampilkan tulisan ini di baju"
        };
        _desainApplyBtn.IsEnabledChanged += (_, _) =>
        {
            if (_desainApplyBtn is not null)
                _desainApplyBtn.Opacity = _desainApplyBtn.IsEnabled ? 1.0 : 0.4;
        };
        // Clicking does nothing when no apply delegate is set; otherwise the delegate is awaited
        // on the UI thread.
        _desainApplyBtn.Click += async (_, _) =>
        {
            if (_applyNamaFromBar is not null)
                await _applyNamaFromBar();
        };
        trailing.Children.Add(_desainApplyBtn);
        // The right-docked trailing panel is added before menuRow, so the apply button stays
        // pinned to the right and menuRow fills what remains.
        DockPanel.SetDock(trailing, Dock.Right);
        menuBarHost.Children.Add(trailing);
        var menuRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        menuRow.Children.Add(new TextBlock
        {
            Text = "Desain",
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Foreground = ThemeText(),
            Margin = new Thickness(4, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        menuRow.Children.Add(CorelFileMenu());
        menuRow.Children.Add(CorelMenuLabel("Edit"));
        menuRow.Children.Add(CorelMenuLabel("View"));
        menuRow.Children.Add(CorelMenuLabel("Arrange"));
        menuRow.Children.Add(CorelMenuLabel("Effects"));
        // Shows the invoice number, falls back to the SPK number, and shows just the comma when
        // both are null.
        menuRow.Children.Add(new TextBlock
        {
            Text = ", " + (_spk.InvoiceNumber ?? _spk.SpkNumber ?? ""),
            FontSize = 11,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        menuRow.Children.Add(new TextBlock
        {
            Text = "Ukuran",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 6, 0)
        });
        var sizeCb = new ComboBox
        {
            Width = 72,
            Height = 24,
            FontSize = 11,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Size chart Kirana (lingkar dada & panjang)"
        };
        // The size list comes straight from the chart's codes, so a new chart entry appears here
        // without any change to this method.
        foreach (var s in GarmentMockup2D.SizeChart)
            sizeCb.Items.Add(s.Code);
        // SelectedItem is set before SelectionChanged is wired, so this initial selection does not
        // trigger a rebuild; a code missing from the chart leaves the box with no selection.
        sizeCb.SelectedItem = _garmentSizeCode;
        // A new size updates the unit labels and then rebuilds the whole UI, which recreates this
        // combo box with the new code already selected.
        sizeCb.SelectionChanged += (_, _) =>
        {
            if (sizeCb.SelectedItem is string code)
            {
                _garmentSizeCode = code;
                RefreshPropUnitLabels();
                Content = BuildUi();
            }
        };
        // The compact style is applied only when the application resource exists, and the inline
        // defaults stay in effect otherwise.
        if (Application.Current?.TryFindResource("SharpComboBoxCompact") is Style sizeCbStyle)
            sizeCb.Style = sizeCbStyle;
        menuRow.Children.Add(sizeCb);

        menuRow.Children.Add(new TextBlock
        {
            Text = "Lengan",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        var sleeveCb = new ComboBox
        {
            Width = 96,
            Height = 24,
            FontSize = 11,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Pendek / ¾ / Panjang"
        };
        sleeveCb.Items.Add("Pendek");
        sleeveCb.Items.Add("¾");
        sleeveCb.Items.Add("Panjang");
        // SleeveLabel must return one of the three strings added above for the box to show a
        // selection, and ParseSleeve turns the chosen label back into the sleeve style.
        sleeveCb.SelectedItem = GarmentMockup2D.SleeveLabel(_sleeveStyle);
        sleeveCb.SelectionChanged += (_, _) =>
        {
            if (sleeveCb.SelectedItem is string lbl)
            {
                _sleeveStyle = GarmentMockup2D.ParseSleeve(lbl);
                Content = BuildUi();
            }
        };
        if (Application.Current?.TryFindResource("SharpComboBoxCompact") is Style sleeveCbStyle)
            sleeveCb.Style = sleeveCbStyle;
        menuRow.Children.Add(sleeveCb);

        // Chest and length are formatted with "0", so they are rounded to whole centimetres; for
        // example a chest of 51.6 is shown as "LD 52".
        var szInfo = GarmentMockup2D.ResolveSize(_garmentSizeCode);
        menuRow.Children.Add(new TextBlock
        {
            Text = $"LD {szInfo.ChestCm:0}, P {szInfo.LengthCm:0} cm",
            FontSize = 10,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Lingkar dada & panjang badan (size chart Kirana)"
        });
        menuBarHost.Children.Add(menuRow);
        corelMenu.Child = menuBarHost;
        DockPanel.SetDock(corelMenu, Dock.Top);
        root.Children.Add(corelMenu);

        var propBar = BuildCorelPropertyBar();
        DockPanel.SetDock(propBar, Dock.Top);
        root.Children.Add(propBar);

        // The tab bar always shows the current mockup first, labelled with the size and sleeve,
        // followed by buttons for the other mockups.
        var tabBar = new Border
        {
            Background = Hex(_lightTheme ? "#E4E4E4" : "#0F172A"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 0, 6, 0),
            Height = 28
        };
        var tabRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        tabRow.Children.Add(new Border
        {
            Background = Hex(_lightTheme ? "#FFFFFF" : "#1E293B"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(1, 1, 1, 0),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 2, 4, 0),
            Child = new TextBlock
            {
                Text = $"Mockup 2D, {_garmentSizeCode}, {GarmentMockup2D.SleeveLabel(_sleeveStyle)}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeText()
            }
        });
        // Extra tabs appear only when the card has more than one mockup. Entries whose mockup is
        // absent from the SPK are skipped, and so is the active one because the fixed tab above
        // already stands for it.
        if (_card.Mockups.Count > 1)
        {
            foreach (var entry in _card.Mockups)
            {
                var m = _spk.Mockups.FirstOrDefault(x => x.Id == entry.MockupId);
                if (m is null || m.Id == _card.ActiveMockupId) continue;
                // The id is copied into a local so each click handler keeps its own mockup id.
                var mid = entry.MockupId;
                var tabBtn = new Button
                {
                    Content = m.Name ?? "#" + mid,
                    Height = 22,
                    FontSize = 10,
                    Margin = new Thickness(0, 4, 4, 0),
                    Padding = new Thickness(8, 0, 8, 0),
                    Background = Hex(_lightTheme ? "#D4D4D4" : "#334155"),
                    Foreground = ThemeMuted(),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                tabBtn.Click += (_, _) =>
                {
                    _card.ActiveMockupId = mid;
                    Content = BuildUi();
                };
                tabRow.Children.Add(tabBtn);
            }
        }
        tabBar.Child = tabRow;
        DockPanel.SetDock(tabBar, Dock.Top);
        root.Children.Add(tabBar);

        var statusBar = new Border
        {
            Background = Hex(_lightTheme ? "#EEF2FF" : "#0F172A"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 4, 10, 4)
        };
        _corelStatus = new TextBlock
        {
            Text = "Pick, Teks, Double-klik = Edit Text, Delete = hapus objek, Ctrl+0 = Fit",
            FontSize = 11,
            Foreground = ThemeMuted()
        };
        // Both fields point to the same TextBlock, so any code that writes a hint to _hintText
        // updates the status bar text.
        _hintText = _corelStatus;
        statusBar.Child = _corelStatus;
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        var palette = BuildCorelColorPalette();
        DockPanel.SetDock(palette, Dock.Right);
        root.Children.Add(palette);

        var rightDock = BuildCorelRightDock();
        DockPanel.SetDock(rightDock, Dock.Right);
        root.Children.Add(rightDock);

        var toolbox = BuildCorelToolbox();
        DockPanel.SetDock(toolbox, Dock.Left);
        root.Children.Add(toolbox);

        // Layout: [ruler corner][ruler top]
        //         [ruler left ][canvas host]
        var main = new Grid { Margin = new Thickness(0) };
        // The 28-pixel first row and column hold the rulers, and the star-sized cell holds the
        // scrollable canvas.
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var rulerCorner = new Border
        {
            Background = Hex(_lightTheme ? "#D1D5DB" : "#374151")
        };
        Grid.SetRow(rulerCorner, 0);
        Grid.SetColumn(rulerCorner, 0);
        main.Children.Add(rulerCorner);

        _rulerTop = new Canvas
        {
            Background = Hex(_lightTheme ? "#E5E7EB" : "#1F2937"),
            ClipToBounds = true
        };
        Grid.SetRow(_rulerTop, 0);
        Grid.SetColumn(_rulerTop, 1);
        main.Children.Add(_rulerTop);

        _rulerLeft = new Canvas
        {
            Background = Hex(_lightTheme ? "#E5E7EB" : "#1F2937"),
            ClipToBounds = true
        };
        Grid.SetRow(_rulerLeft, 1);
        Grid.SetColumn(_rulerLeft, 0);
        main.Children.Add(_rulerLeft);

        // Zoom pada Grid pembungkus, bukan pada Canvas, agar ukuran Canvas sendiri tetap.
        var canvasHost = BuildCanvasHost(rounded: false);
        canvasHost.Margin = new Thickness(0);
        // A LayoutTransform on the wrapper changes its measured size, so the ScrollViewer extent
        // and scroll bars follow the zoom level; a RenderTransform would leave them at the
        // unzoomed size.
        _canvasZoomTransform = new ScaleTransform(_canvasZoom, _canvasZoom);
        var wrapScaled = new Grid { LayoutTransform = _canvasZoomTransform };
        wrapScaled.Children.Add(canvasHost);
        _canvasScroll = new ScrollViewer
        {
            Content = wrapScaled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = ThemeHostBg(),
            PanningMode = PanningMode.None
        };
        // The wheel is handled in the preview phase, before the ScrollViewer scrolls, so
        // OnHostWheel can use it for its own purpose first.
        _canvasScroll.PreviewMouseWheel += OnHostWheel;
        // The rulers are redrawn on every scroll change so their ticks stay aligned with the
        // visible part of the canvas.
        _canvasScroll.ScrollChanged += (_, _) => DrawRulers();
        Grid.SetRow(_canvasScroll, 1);
        Grid.SetColumn(_canvasScroll, 1);
        main.Children.Add(_canvasScroll);

        root.Children.Add(main);

        // This work waits for Loaded so the rulers and canvas have real sizes. The name style bar
        // is refreshed only in edit mode.
        root.Loaded += (_, _) =>
        {
            LayoutArtboard();
            DrawRulers();
            RefreshCorelObjectList();
            RefreshCorelPropertyBar();
            if (_canEdit)
                RefreshNamaStyleBar(SelectedLogo(), force: true);
            // Fit-to-view is queued at ApplicationIdle so it runs after layout has settled and
            // reads the final viewport size.
            Dispatcher.BeginInvoke(new Action(FitCanvasToView), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };
        return root;
    }

    /// <summary>
    /// Builds a wrapping row with one button per mockup on the card, including the active one,
    /// which is shown in the highlight colour.
    /// </summary>
    private UIElement BuildMockupTabs()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var entry in _card.Mockups)
        {
            var m = _spk.Mockups.FirstOrDefault(x => x.Id == entry.MockupId);
            var selected = _card.ActiveMockupId == entry.MockupId;
            var tabBtn = new Button
            {
                Content = m?.Name ?? ("#" + entry.MockupId),
                Background = selected ? Hex("#1D4ED8") : ThemeBtnMuted(),
                Foreground = Brushes.White,
                BorderBrush = ThemeInputBorder(),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand
            };
            // Clicking sets the active mockup and rebuilds the whole UI, so the highlight moves
            // because the buttons are recreated, not because this button is restyled.
            tabBtn.Click += (_, _) =>
            {
                _card.ActiveMockupId = entry.MockupId;
                Content = BuildUi();
            };
            row.Children.Add(tabBtn);
        }
        return row;
    }
}
