/*
 * Builds property-bar controls for the mockup editor. RefreshAnnotationStyleBar fills the current
 * _propRow with text, size, bold/italic, alignment and colour controls. Their handlers write
 * straight into the given SpkMockupAnnotation and call DrawLogos to repaint. AddCurveControls
 * appends a curve slider, a curve-mode combo, a straight button, and spacing and offset boxes. It
 * reads the SpkDesignPlacement only for starting values and reports every edit through its
 * callbacks, leaving history and redraw to the caller. The window-wide flags _suppressPropBar and
 * _propBarCreatingControls are checked on entry and cleared when the rebuild ends.
 */
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    internal sealed partial class SpkEditMockupEditorWindow
    {
        private void RefreshAnnotationStyleBar(SpkMockupAnnotation ann)
        {
            // If a caller has set _suppressPropBar, nothing is rebuilt, and the flag stays set
            // because this return comes before the try/finally that would clear it.
            if (_suppressPropBar)
                return;

            // Types other than plain nama/namaLine are skipped when their text is blank, and
            // layered nama types count as other here. The skip does not apply while controls are
            // being created. Example: a layered nama annotation with Text = "  " returns here,
            // while a namaLine annotation with blank text still gets a bar.
            if ((ann.Type is not ("nama" or "namaLine") || IsLayeredNamaType(ann.Type))
                && string.IsNullOrWhiteSpace(ann.Text)
                && _propBarCreatingControls is false)
                return;

            // The row is captured before RefreshCorelPropertyBar runs and is written back to
            // _propRow afterwards. This way the controls below land in this panel whatever the
            // refresh leaves in the field.
            var row = _propRow;
            if (row is null)
                return;

            // Marks the bar as under construction for code that checks the flag. It is cleared at
            // the end of the try, and again in finally, so an exception cannot leave it set.
            _propBarCreatingControls = true;
            try
            {
                RefreshCorelPropertyBar();
                _propRow = row;

                void Sep() => row.Children.Add(CorelPropSep());

                // The text is assigned before the TextChanged handler is attached, so loading the
                // current value does not write back into ann. From then on every keystroke updates
                // ann.Text, while the object list refreshes only on focus loss.
                _propTextContent!.Text = ann.Text ?? "";
                _propTextContent.TextChanged += (_, _) => ann.Text = _propTextContent.Text;
                _propTextContent.LostKeyboardFocus += (_, _) => RefreshCorelObjectList();
                var displayScale = ResolveDisplayScale(null);
                // A missing size defaults to 100, and the shown value is limited to 20..200. For
                // example, a stored 250 displays as 200.
                var sizeValue = Math.Clamp(ann.Size ?? 100, 20, 200);

                if (_propFontSize is { } sizeBox)
                {
                    SetTextIfNotFocused(sizeBox, sizeValue.ToString("0", CultureInfo.InvariantCulture));
                    sizeBox.IsEnabled = true;
                    sizeBox.Opacity = 1;

                    // Parses with ',' turned into '.' under invariant culture, so "12,5" and
                    // "12.5" both read as 12.5, which is then clamped up to 20. Unparseable text
                    // puts the current size back in the box and changes nothing. A valid value is
                    // clamped, stored, redrawn, and the bar is refreshed.
                    void ApplySize()
                    {
                        if (!double.TryParse((sizeBox.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var sv))
                        {
                            sizeBox.Text = Math.Clamp(ann.Size ?? 100, 20, 200).ToString("0", CultureInfo.InvariantCulture);
                            return;
                        }
                        ann.Size = Math.Clamp(sv, 20, 200);
                        DrawLogos();
                        RefreshCorelPropertyBar();
                    }

                    sizeBox.LostKeyboardFocus += (_, _) => ApplySize();
                    // Enter applies at once and is marked handled so the key goes no further;
                    // losing focus also applies.
                    sizeBox.KeyDown += (_, e) =>
                    {
                        if (e.Key != Key.Enter)
                            return;
                        e.Handled = true;
                        ApplySize();
                    };
                }
                if (_propColorSwatch is not null)
                    _propColorSwatch.Background = Hex(NormalizeHex(ann.Color) ?? "#FFFFFF");

                Sep();

                var boldOn = ann.Bold is true;

                var italicOn = ann.Italic is true;

                // The toggle's look follows its state: blue fill with no border when checked,
                // theme colours with a 1px border when not. These styling handlers are attached
                // here, before the caller adds its own Checked/Unchecked handlers, so both run on
                // every change.
                System.Windows.Controls.Primitives.ToggleButton MakeToggle(string label, bool on, string tip)
                {
                    var b = new System.Windows.Controls.Primitives.ToggleButton
                    {
                        Content = label, IsChecked = on, Width = 26, Height = 24,
                        FontWeight = System.Windows.FontWeights.Bold, FontSize = 12,
                        Margin = new Thickness(0, 0, 3, 0), Cursor = System.Windows.Input.Cursors.Hand,
                        Background = on ? Hex("#2563EB") : (_lightTheme ? Brushes.White : Hex("#334155")),
                        Foreground = on ? Brushes.White : ThemeText(),
                        BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"), BorderThickness = new Thickness(on ? 0 : 1),
                        ToolTip = tip
                    };
                    if (label == "I")
                        b.FontStyle = System.Windows.FontStyles.Italic;
                    b.Checked += (_, _) => { b.Background = Hex("#2563EB"); b.Foreground = Brushes.White; b.BorderThickness = new Thickness(0); };
                    b.Unchecked += (_, _) => { b.Background = _lightTheme ? Brushes.White : Hex("#334155"); b.Foreground = ThemeText(); b.BorderThickness = new Thickness(1); };
                    return b;
                }

                var boldBtn = MakeToggle("B", boldOn, "Tebal");
                // Bold and italic store an explicit true or false and repaint; a null stored value
                // starts the toggle unchecked.
                boldBtn.Checked += (_, _) => { ann.Bold = true; DrawLogos(); };
                boldBtn.Unchecked += (_, _) => { ann.Bold = false; DrawLogos(); };
                row.Children.Add(boldBtn);

                var italicBtn = MakeToggle("I", italicOn, "Miring");
                italicBtn.Checked += (_, _) => { ann.Italic = true; DrawLogos(); };
                italicBtn.Unchecked += (_, _) => { ann.Italic = false; DrawLogos(); };
                row.Children.Add(italicBtn);
                _propBoldButton = boldBtn;
                _propItalicButton = italicBtn;

                Sep();

                // Alignment buttons get their highlighted or plain colours only when built. After
                // a click, the handler stores Align, repaints, and asks RefreshNamaStyleBar to
                // rebuild for the selected logo, which is what moves the highlight. A null Align
                // highlights the centre button.
                System.Windows.Controls.Button MkAlign(string label, bool on, string tip, string align)
                {
                    var b = new System.Windows.Controls.Button
                    {
                        Content = label, Height = 26, MinWidth = 52,
                        Padding = new Thickness(8, 0, 8, 0),
                        FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 11,
                        Margin = new Thickness(0, 0, 4, 0), Cursor = System.Windows.Input.Cursors.Hand,
                        Background = on ? Hex("#0F172A") : (_lightTheme ? Brushes.White : Hex("#334155")),
                        Foreground = on ? Brushes.White : ThemeText(),
                        BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"), BorderThickness = new Thickness(on ? 0 : 1),
                        ToolTip = tip
                    };
                    b.Click += (_, _) => { ann.Align = align; DrawLogos(); RefreshNamaStyleBar(SelectedLogo(), true); };
                    return b;
                }

                row.Children.Add(MkAlign("Kiri", ann.Align == "left", "Rata kiri", "left"));
                row.Children.Add(MkAlign("Tengah", ann.Align is null or "center", "Rata tengah", "center"));
                row.Children.Add(MkAlign("Kanan", ann.Align == "right", "Rata kanan", "right"));
                Sep();

                // The swatch becomes the content of the colour button. Each popup swatch callback
                // sets ann.Color, repaints, and recolours whatever swatch _propColorSwatch holds
                // at click time.
                _propColorSwatch = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(3), BorderBrush = Hex(_lightTheme ? "#CBD5E1" : "#475569"), BorderThickness = new Thickness(1), Background = Hex(NormalizeHex(ann.Color) ?? "#FFFFFF"), Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 6, 0) };
                var warnaBtn = new System.Windows.Controls.Button { Content = _propColorSwatch, Width = 28, Height = 28, Padding = new Thickness(2), ToolTip = "Pilih warna (korel.cdr)", VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var warnaPopup = BuildSpkWarnaPopup((sw, h) => sw.MouseLeftButtonDown += (_, _) => { ann.Color = h; _propColorSwatch.Background = Hex(h); DrawLogos(); });
                // The button toggles the popup open and closed; the popup is also kept in
                // _propWarnaPopup.
                warnaBtn.Click += (_, _) => warnaPopup.IsOpen = !warnaPopup.IsOpen;
                row.Children.Add(warnaBtn);
                _propWarnaPopup = warnaPopup;
                _propBarCreatingControls = false;
            }
            finally
            {
                _suppressPropBar = false;
                _propBarCreatingControls = false;
            }
        }

        /// <summary>
        /// Appends the curve section to a property row. The placement is only read here, and every
        /// edit leaves through one of the callbacks.
        /// </summary>
        private void AddCurveControls(StackPanel row, SpkDesignPlacement place, Action<string> onMode, Action<double> onCurve, Action onStraight, Action<double?> onSpacing, Action<double> onOffset)
        {
            void Sep() => row.Children.Add(CorelPropSep());

            // Wraps onCurve so the slider handler can await it; the callback runs synchronously
            // and the returned task is already complete.
            Task OnCurveAsync(double c)
            {
                onCurve(c);
                return Task.CompletedTask;
            }

            Sep();

            var curveLabel = new TextBlock { Text = "Lengkung", FontSize = 10, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = ThemeSoftText(), Margin = new Thickness(0, 0, 4, 0) };
            row.Children.Add(curveLabel);
            // The start value is Curve, defaulting to 0 and clamped to the slider's own -80..80
            // range. ValueChanged is attached afterwards, so setting the initial value calls
            // nothing, but every later step of a drag makes its own onCurve call.
            var curveSlider = new Slider
            {
                Width = 120,
                Minimum = -80,
                Maximum = 80,
                Value = Math.Clamp(place.Curve ?? 0, -80, 80),
                SmallChange = 1,
                LargeChange = 5,
                TickFrequency = 1,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "Geser untuk melengkungkan teks"
            };
            curveSlider.ValueChanged += async (_, e) => await OnCurveAsync(e.NewValue);
            row.Children.Add(curveSlider);

            Sep();

            var modeLabel = new TextBlock { Text = "Mode", FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = ThemeSoftText(), Margin = new Thickness(0, 0, 4, 0) };
            row.Children.Add(modeLabel);
            var modeCombo = new ComboBox
            {
                Width = 94,
                Height = 20,
                FontSize = 10,
                Padding = new Thickness(5, 0, 3, 0),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = _lightTheme ? Brushes.White : Hex("#334155"),
                Foreground = ThemeText(),
                BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                BorderThickness = new Thickness(1)
            };
            modeCombo.Items.Add("Busur");
            modeCombo.Items.Add("Lingkaran");
            modeCombo.Items.Add("Bezier");
            // Maps the stored CurveMode to an index: "circle" → 1, "bezier" → 2, and anything
            // else, including null, → 0. The index is set before SelectionChanged is hooked, so
            // loading it does not call onMode.
            modeCombo.SelectedIndex = place.CurveMode == "circle" ? 1 : place.CurveMode == "bezier" ? 2 : 0;
            modeCombo.SelectionChanged += (_, _) =>
            {
                var m = modeCombo.SelectedIndex switch
                {
                    1 => "circle",
                    2 => "bezier",
                    _ => "arc"
                };
                onMode(m);
            };
            row.Children.Add(modeCombo);

            var straightBtn = new System.Windows.Controls.Button
            {
                Content = "Lurus",
                Width = 54,
                Height = 20,
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Padding = new Thickness(2, 0, 2, 0),
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = _lightTheme ? Brushes.White : Hex("#334155"),
                Foreground = ThemeText(),
                BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                BorderThickness = new Thickness(1),
                ToolTip = "Kembalikan ke teks lurus"
            };
            // Straightening is left entirely to onStraight; this row resets none of its own
            // controls.
            straightBtn.Click += (_, _) => onStraight();
            row.Children.Add(straightBtn);

            Sep();

            row.Children.Add(new TextBlock { Text = "Spasi", FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = ThemeSoftText(), Margin = new Thickness(0, 0, 4, 0) });
            // A null LetterSpacing shows an empty box; values print with at most two decimals,
            // e.g. 1.234 shows as "1.23".
            var spacingBox = new TextBox
            {
                Width = 58,
                Height = 20,
                FontSize = 9,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Background = _lightTheme ? Brushes.White : Hex("#334155"),
                Foreground = ThemeText(),
                BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                BorderThickness = new Thickness(1),
                Text = place.LetterSpacing is { } ls0 ? ls0.ToString("0.##", CultureInfo.InvariantCulture) : "",
                ToolTip = "Spasi antar huruf (kosong = otomatis)"
            };
            // Spacing and offset apply only on focus loss; Enter in these boxes triggers nothing
            // here.
            spacingBox.LostKeyboardFocus += (_, _) => ApplySpacing(spacingBox.Text ?? "");
            row.Children.Add(spacingBox);

            row.Children.Add(new TextBlock { Text = "Mulai di", FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = ThemeSoftText(), Margin = new Thickness(6, 0, 4, 0) });
            var offsetBox = new TextBox
            {
                Width = 58,
                Height = 20,
                FontSize = 9,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Background = _lightTheme ? Brushes.White : Hex("#334155"),
                Foreground = ThemeText(),
                BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                BorderThickness = new Thickness(1),
                Text = (place.PathOffset ?? 0).ToString("0.##", CultureInfo.InvariantCulture),
                ToolTip = "Geser posisi awal teks di sepanjang jalur (0 = mulai normal, 0,2 = dimulai lebih jauh)"
            };
            offsetBox.LostKeyboardFocus += (_, _) => ApplyOffset(offsetBox.Text ?? "");
            row.Children.Add(offsetBox);

            // Blank text reports null, which the tooltip describes as automatic spacing. Numbers
            // accept ',' or '.' and are clamped to -0.2..1.5, so "2" sends 1.5 and "0,3" sends
            // 0.3. Unparseable text is ignored and stays in the box.
            void ApplySpacing(string text)
            {
                var trimmed = text.Trim();
                if (trimmed.Length == 0)
                {
                    onSpacing(null);
                    return;
                }
                if (double.TryParse(trimmed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var sv))
                    onSpacing(Math.Clamp(sv, -0.2, 1.5));
            }

            // Blank text here fails to parse, so nothing is sent. Valid numbers are clamped to
            // -2..2, so "-3" sends -2.
            void ApplyOffset(string text)
            {
                if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ov))
                    onOffset(Math.Clamp(ov, -2, 2));
            }
        }
    }
}
