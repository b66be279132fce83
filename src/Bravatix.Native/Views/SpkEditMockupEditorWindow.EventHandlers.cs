/*
 * Event handlers and control builders for the mockup editor: the property bar (lock and angle),
 * the left toolbox, the shape and image-import popups, grouping, templates, delete and layer
 * rename, plus a nested state holder for the name-text edit dialog. Toolbox and shape-menu clicks
 * write the chosen tool into _corelTool and then rebuild the toolbox buttons, so the active
 * highlight follows the current tool. Group, ungroup, template and delete actions return early
 * when _canEdit is false. The dialog state class keeps references to the dialog's controls and the
 * current formatting choices, and its handlers keep the width and height boxes in sync and restyle
 * the toggle, alignment and colour selections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    // ── Property bar: kunci rasio & sudut ──

    private void CorelPropLockButton_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: a selected shape wins over a selected text, and a logo is
        // handled only when neither is selected. The shape and text flags toggle even when
        // _canEdit is false; only the logo branch checks it.
        if (SelectedShapeAnnotation() != null)
        {
            _shapeAspectLocked = !_shapeAspectLocked;
            RefreshLockButton();
            RefreshCorelPropertyBar();
            return;
        }
        if (SelectedTextAnnotation() != null)
        {
            _textAspectLocked = !_textAspectLocked;
            RefreshLockButton();
            RefreshCorelPropertyBar();
            return;
        }

        var logo = SelectedLogo();
        if (logo is null || !_canEdit)
            return;
        // A logo's lock lives on its placement, which EnsurePlacement supplies. Logos are redrawn
        // afterwards because the placement itself changed, while the shape and text branches
        // change only a window flag.
        var place = EnsurePlacement(logo);
        place.SetAspectLocked(!place.IsAspectLocked);
        RefreshLockButton();
        RefreshCorelPropertyBar();
        DrawLogos();
    }

    private void CorelPropAngleApply_Click(object sender, RoutedEventArgs e)
    {
        ApplyPropAngle();
    }

    private void CorelPropAngleBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the angle box applies the angle the same way the Apply button does. Marking the
        // event handled stops the key from being processed further.
        if (e.Key == Key.Enter)
        {
            ApplyPropAngle();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The caller passes its own picker refresh, so this method only records the chosen origin
    /// index and marks the mouse event handled so it does not bubble to parent elements.
    /// </summary>
    private void SelectPropOrigin(MouseButtonEventArgs e, int idx, Action refreshOriginPicker)
    {
        e.Handled = true;
        _propOrigin = idx;
        refreshOriginPicker();
    }

    // ── Toolbox kiri (gaya Corel) ──

    private void AddToolboxButton(
        Func<Brush, UIElement> icon,
        string tip,
        CorelTool tool,
        SolidColorBrush iconOn,
        SolidColorBrush iconFg,
        bool soon = false)
    {
        // A "soon" button never shows as active, even when its tool is current. It gets no click
        // handler, is disabled, and is drawn at half opacity.
        var active = _corelTool == tool && !soon;
        // When _canEdit is false, only Zoom and Pick stay enabled. The icon is built with iconOn
        // when the button is active and iconFg otherwise.
        var btn = new Button
        {
            Width = 36,
            Height = 36,
            Margin = new Thickness(0, 0, 0, 5),
            Padding = new Thickness(0),
            Cursor = soon ? Cursors.Arrow : Cursors.Hand,
            Background = active ? Hex("#2563EB") : Hex(_lightTheme ? "#F3F4F6" : "#1E293B"),
            BorderBrush = active ? Hex("#1D4ED8") : Hex(_lightTheme ? "#C0C0C0" : "#475569"),
            BorderThickness = new Thickness(1),
            ToolTip = soon ? tip + " (segera — tahap berikutnya)" : tip,
            Opacity = soon ? 0.5 : 1d,
            IsEnabled = !soon && (_canEdit || tool == CorelTool.Zoom || tool == CorelTool.Pick),
            Tag = tool,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = icon(active ? iconOn : iconFg),
        };
        if (!soon)
            btn.Click += (_, _) => SelectToolboxTool(tool);
        _toolboxHost.Children.Add(btn);
    }

    /// <summary>
    /// All toolbox buttons are rebuilt rather than patched, so the active highlight moves to the
    /// new tool. Tools without a case get an empty status line.
    /// </summary>
    private void SelectToolboxTool(CorelTool tool)
    {
        _corelTool = tool;
        RebuildToolboxButtons();
        var status = tool switch
        {
            CorelTool.Pick => "Tool: Pick — klik & geser objek (mirip Corel)",
            CorelTool.Text => "Tool: Teks — klik canvas kosong untuk teks baru (objek terpisah)",
            CorelTool.Zoom => "Tool: Zoom — scroll roda: zoom canvas, Ctrl+scroll: zoom cepat",
            CorelTool.Rectangle => "Tool: Rectangle (F6) — klik-drag di canvas untuk gambar kotak",
            CorelTool.Ellipse => "Tool: Ellipse (F7) — klik-drag untuk gambar lingkaran",
            CorelTool.Freehand => "Tool: Freehand (F9) — tahan & gambar bebas",
            CorelTool.Shape => "Tool: Shape (F10) — pilih bentuk lalu klik-drag",
            _ => "",
        };
        SetCorelStatus(status);
        RefreshShapePalette();
    }

    private void ToolboxFitCanvas_Click(object sender, RoutedEventArgs e)
    {
        FitCanvasToView();
    }

    // ── Menu bentuk ──

    private void AddShapeMenuButton(StackPanel panel, string label, CorelTool tool, string? basic = null)
    {
        var btn = new Button
        {
            Content = label,
            Height = 28,
            MinWidth = 120,
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 12,
            Cursor = Cursors.Hand,
            Background = Brushes.White,
            Foreground = Hex("#0F172A"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
        };
        btn.Click += (_, _) => SelectShapeMenuTool(btn, label, tool, basic);
        panel.Children.Add(btn);
    }

    /// <summary>
    /// _basicShapeKind is overwritten only when a basic kind is passed; otherwise the previously
    /// chosen kind stays. _lastShapeTool records the tool picked from this menu.
    /// </summary>
    private void SelectShapeMenuTool(Button btn, string label, CorelTool tool, string? basic)
    {
        _lastShapeTool = tool;
        _corelTool = tool;
        if (basic != null)
            _basicShapeKind = basic;
        // The popup closes only when the button sits in a StackPanel inside a Border inside a
        // Popup. In any other layout the click still selects the tool but leaves the menu open.
        if (btn.Parent is StackPanel stack
            && stack.Parent is Border border
            && border.Parent is Popup popup)
        {
            popup.IsOpen = false;
        }
        RebuildToolboxButtons();
        SetCorelStatus("Bentuk: " + label + ". Klik-drag di kanvas.");
    }

    // ── Grup, template, hapus, layer ──

    private void GroupObjects_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit)
            return;
        GroupSelectedObjects();
    }

    private void UngroupObjects_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit)
            return;
        UngroupSelectedObjects();
    }

    private void AddGroupTemplateButton(WrapPanel shapeWrap, string label, string tip, string templateId)
    {
        var btn = LayerOrderButton(label, tip);
        btn.MinWidth = 0;
        btn.Margin = new Thickness(0, 0, 4, 4);
        btn.IsEnabled = _canEdit;
        // The handler checks _canEdit again at click time instead of relying only on the IsEnabled
        // value captured when the button was built.
        btn.Click += (_, _) =>
        {
            if (!_canEdit)
                return;
            ApplyGroupTextShapeTemplate(templateId);
        };
        shapeWrap.Children.Add(btn);
    }

    private void DeleteObject_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit)
            return;
        TryDeleteSelectedObject();
    }

    private void LayerName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        RenameSelectedLayer();
    }

    /// <summary>
    /// A job belongs to a logo when the job's Id equals the logo's JobId.
    /// </summary>
    private static bool IsJobOfLogo(SpkJobItem job, SpkEditLogoEntry logo) => job.Id == logo.JobId;

    // ── Menu impor gambar ──

    private Button AddImportMenuItem(Popup popup, StackPanel panel, string label)
    {
        var btn = new Button
        {
            Content = label,
            Height = 28,
            MinWidth = 184,
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 12,
            Cursor = Cursors.Hand,
            Background = Brushes.White,
            Foreground = Hex("#0F172A"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
        };
        // The returned button only closes its popup here. The caller attaches the actual menu
        // action to it.
        btn.Click += (_, _) => popup.IsOpen = false;
        panel.Children.Add(btn);
        return btn;
    }

    /// <summary>
    /// async void lets this serve as an event handler. The popup is closed before awaiting the
    /// import, so the menu does not stay open while the import runs.
    /// </summary>
    private async void ImportCanvasImageFromMenu(Popup popup)
    {
        popup.IsOpen = false;
        await ImportCanvasImageAsync();
    }

    private static void ToggleImportMenu(Popup popup)
    {
        popup.IsOpen = !popup.IsOpen;
    }

    private static void AddCorelPropSeparator(StackPanel row)
    {
        row.Children.Add(CorelPropSep());
    }

    // ── Dialog teks nama ──

    private sealed class NamaEditDialogState
    {
        /// <summary>
        /// null! marks references that must be set before any handler runs, because the handlers
        /// below dereference them without checks.
        /// </summary>
        public SpkEditMockupEditorWindow Editor = null!;
        public SpkEditLogoEntry Logo = null!;
        public Window Dlg = null!;
        public TextBox Box = null!;
        public Button LockSizeBtn = null!;
        public bool SizeLock;
        public TextBlock SizeCaption = null!;
        public TextBox HBox = null!;
        public TextBox WBox = null!;
        /// <summary>
        /// Active is the preview line whose text, font and size act as fallbacks when the dialog's
        /// own inputs are empty or unparsable.
        /// </summary>
        public NamaPreviewLine Active = null!;
        public ComboBox FontCb = null!;
        public bool BoldOn;
        public bool ItalicOn;
        /// <summary>
        /// SizePctNow is the size percent used when measuring the line to derive the
        /// width-to-height ratio in SyncHeightFromWidth.
        /// </summary>
        public double SizePctNow;
        public string AlignNow = "";
        public WrapPanel AlignRow = null!;
        public string ColorHex = "";
        public WrapPanel ColorRow = null!;
        public Button BoldBtn = null!;
        public Button ItalicBtn = null!;

        public bool IsLogoJob(SpkJobItem j) => j.Id == Logo.JobId;

        public void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog; false reports a cancel
            // to the caller.
            Dlg.DialogResult = false;
        }

        public void Ok_Click(object sender, RoutedEventArgs e)
        {
            Dlg.DialogResult = true;
        }

        public string CurrentText() => Box.Text;

        public void RefreshLockSizeButton()
        {
            // Locked shows a darker blue at full opacity, and unlocked shows grey at 0.75 opacity.
            LockSizeBtn.Background = SizeLock ? Hex("#1D4ED8") : Hex("#475569");
            LockSizeBtn.Opacity = SizeLock ? 1d : 0.75;
        }

        public void LockSize_Click(object sender, RoutedEventArgs e)
        {
            SizeLock = !SizeLock;
            RefreshLockSizeButton();
        }

        public void RefreshSizeCaption()
        {
            // The text counts as multi-line when SplitNamaText yields more than one line. In that
            // case the caption explains that the height applies only to the bottom line.
            var multiLine = SplitNamaText(Box.Text).Count > 1;
            SizeCaption.Text = multiLine ? "Tinggi hanya baris paling bawah (cm)" : "Ukuran (cm), lebar dan tinggi huruf";
            HBox.ToolTip = multiLine
                ? "Tinggi baris paling bawah. Baris di atas tidak ikut membesar."
                : "Tinggi huruf (cm)";
        }

        public void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshSizeCaption();
        }

        private string MeasureSource() => NamaMeasureSource(Box.Text, Active.Text);

        /// <summary>
        /// The font falls back in order: the combo selection if it is a string, then the active
        /// line's font, then the first entry of CorelNamaFonts.
        /// </summary>
        private string SelectedFont() => FontCb.SelectedItem as string ?? Active.Font ?? CorelNamaFonts()[0];

        /// <summary>
        /// The height is parsed and clamped to 0.3–20 cm, converted to a size percent, and the line
        /// is measured to get its width. For example, a typed 25 is measured as 20. The clamped
        /// value is not written back to HBox. WBox changes only while SizeLock is on, and
        /// unparsable text leaves both boxes untouched.
        /// </summary>
        public void SyncWidthFromHeight()
        {
            if (!TryParseNum(HBox.Text, out var hCm))
                return;
            hCm = Math.Clamp(hCm, 0.3, 20d);
            var font = SelectedFont();
            var wCm = Editor.MeasureNamaLineCm(MeasureSource(), font, Editor.TextHeightCmToSizePct(hCm), BoldOn, ItalicOn).Item1;
            if (SizeLock)
                WBox.Text = wCm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only runs while the size lock is on. The width is clamped to 0.3–40 cm, and the line is
        /// measured at SizePctNow to get its width-to-height ratio. For example, a 12 cm × 3 cm
        /// line gives ratio 4, so a 10 cm width yields 2.5 cm. If the measured height is 0.01 or
        /// less, the ratio is 1, and the 0.05 floor keeps the divisor away from zero.
        /// </summary>
        public void SyncHeightFromWidth()
        {
            if (!TryParseNum(WBox.Text, out var wCm) || !SizeLock)
                return;
            wCm = Math.Clamp(wCm, 0.3, 40d);
            var font = SelectedFont();
            var source = MeasureSource();
            var lineH = Editor.MeasureNamaLineCm(source, font, SizePctNow, BoldOn, ItalicOn).Item2;
            var lineW = Editor.MeasureNamaLineCm(source, font, SizePctNow, BoldOn, ItalicOn).Item1;
            var ratio = lineH > 0.01 ? lineW / lineH : 1d;
            var hCm = wCm / Math.Max(0.05, ratio);
            // With "0.##" and the invariant culture, 2.456 becomes "2.46" and 2.5 stays "2.5",
            // always with a decimal point.
            HBox.Text = hCm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public void HBox_Commit(object sender, RoutedEventArgs e)
        {
            SyncWidthFromHeight();
        }

        public void WBox_Commit(object sender, RoutedEventArgs e)
        {
            SyncHeightFromWidth();
        }

        /// <summary>
        /// The on/off state lives in the button's Tag as a bool. Each click flips it, restyles the
        /// button, and passes the new value to onToggle, for example SetBold or SetItalic.
        /// </summary>
        public Button CreateToggleButton(string label, bool on, Action<bool> onToggle)
        {
            var btn = new Button
            {
                Content = label,
                Width = 40,
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0),
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Background = on ? Hex("#0F172A") : Editor.ThemeInputBg(),
                Foreground = on ? Brushes.White : Editor.ThemeText(),
                BorderBrush = Editor.ThemeInputBorder(),
                BorderThickness = new Thickness(on ? 0 : 1),
                Tag = on,
            };
            btn.Click += (_, _) =>
            {
                // A Tag that is not a bool counts as off, so the first click turns the button on.
                var now = !((btn.Tag as bool?) ?? false);
                btn.Tag = now;
                btn.Background = now ? Hex("#0F172A") : Editor.ThemeInputBg();
                btn.Foreground = now ? Brushes.White : Editor.ThemeText();
                btn.BorderThickness = new Thickness(now ? 0 : 1);
                onToggle(now);
            };
            return btn;
        }

        public void SetBold(bool value) => BoldOn = value;

        public void SetItalic(bool value) => ItalicOn = value;

        /// <summary>
        /// The button starts highlighted when AlignNow already equals its value. On click, every
        /// child of AlignRow is restyled by comparing its Tag, so all children must be Buttons or
        /// the foreach cast throws.
        /// </summary>
        public Button CreateAlignButton(string label, string align)
        {
            var on = AlignNow == align;
            var btn = new Button
            {
                Content = label,
                MinWidth = 88,
                Height = 34,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(12, 0, 12, 0),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Background = on ? Hex("#2563EB") : Editor.ThemeInputBg(),
                Foreground = on ? Brushes.White : Editor.ThemeText(),
                BorderBrush = Editor.ThemeInputBorder(),
                BorderThickness = new Thickness(on ? 0 : 1),
                Tag = align,
            };
            btn.Click += (_, _) =>
            {
                AlignNow = align;
                foreach (Button b in AlignRow.Children)
                {
                    var selected = string.Equals(b.Tag as string, AlignNow, StringComparison.Ordinal);
                    b.Background = selected ? Hex("#2563EB") : Editor.ThemeInputBg();
                    b.Foreground = selected ? Brushes.White : Editor.ThemeText();
                    b.BorderThickness = new Thickness(selected ? 0 : 1);
                }
            };
            return btn;
        }

        /// <summary>
        /// Swatches are matched on their Tag hex without regard to case, so "#ffffff" selects a
        /// swatch tagged "#FFFFFF". Every child of ColorRow must be a Border.
        /// </summary>
        public void SelectColor(MouseButtonEventArgs e, string hex)
        {
            e.Handled = true;
            ColorHex = hex;
            foreach (Border swatch in ColorRow.Children)
            {
                var selected = string.Equals(swatch.Tag as string, ColorHex, StringComparison.OrdinalIgnoreCase);
                swatch.BorderBrush = selected ? Hex("#38BDF8") : Hex("#64748B");
                swatch.BorderThickness = new Thickness(selected ? 2 : 1);
            }
        }

        /// <summary>
        /// Blank text falls back to the active preview's text. The size starts from the active
        /// line's Size, or 100 if it has none, and is replaced by the HBox height converted to a
        /// rounded size percent when it parses. Bold and italic are read from the buttons' Tag
        /// values, falling back to the stored flags.
        /// </summary>
        public void PrintTest_Click(object sender, RoutedEventArgs e)
        {
            var text = Box.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                text = Active.Text;
            var sizePct = Active.Size.GetValueOrDefault(100);
            if (TryParseNum(HBox.Text, out var hCm))
                sizePct = (int)Math.Round(Editor.TextHeightCmToSizePct(hCm));
            Editor.PrintNamaTestDtf(
                text,
                SelectedFont(),
                sizePct,
                (BoldBtn.Tag as bool?) ?? BoldOn,
                (ItalicBtn.Tag as bool?) ?? ItalicOn,
                ColorHex,
                AlignNow);
        }

        /// <summary>
        /// Selecting all text after focusing means the user's first keystroke replaces the current
        /// name.
        /// </summary>
        public void FocusBox(object sender, RoutedEventArgs e)
        {
            Box.Focus();
            Box.SelectAll();
        }
    }
}
