/*
 * Builds the editing bar for a free-text annotation in the mockup editor: a row for text, font,
 * size, bold/italic, alignment and colour, and a second row of curve controls. Each control writes
 * its value into the annotation, or hands it to the FreeTextStyleBar instance `fb`, and then
 * refreshes the preview through RenderPreviewAsync. `fb` keeps references to the font combo,
 * toggle chips and colour popup so that its handlers can read them later. The curve row includes a
 * small canvas editor where a vertical drag sets a curve value between -100 and 100. That value is
 * committed only when the mouse is released.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bravatix.Native;
using Bravatix.Native.Models;
using Bravatix.Native.Services.Spk;
using Path = System.Windows.Shapes.Path;

namespace Bravatix.Native.Views
{
    internal sealed partial class SpkEditMockupEditorWindow
    {
        /// <summary>
        /// Adds one new row to `host` with the path-mode combo, the curve line editor, the "Lurus"
        /// button, and the letter-spacing and offset chips. It never touches an annotation itself:
        /// every edit goes out through the five callbacks, so the caller decides what each value
        /// does.
        /// </summary>
        private void AppendTextCurveControls(
            Panel host,
            double curve,
            string curveMode,
            double? letterSpacing,
            double pathOffset,
            Action<double> onCurve,
            Action<string> onMode,
            Action<double?> onSpacing,
            Action<double> onOffset,
            Action onStraight)
        {
            var row = NewNamaStyleRow();
            host.Children.Add(row);

            row.Children.Add(new TextBlock
            {
                Text = "Lengkung",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "Fit Text to Path: busur, lingkaran, atau Bezier. Huruf dihitung per karakter."
            });

            var modeCombo = new ComboBox
            {
                Width = 88,
                Height = 24,
                FontSize = 11,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Mode path teks"
            };
            modeCombo.Items.Add("Busur");
            modeCombo.Items.Add("Lingkaran");
            modeCombo.Items.Add("Bezier");
            // Maps the stored mode to a combo index. "circle" gives 1 and "bezier" gives 2.
            // Anything else, including null or an unknown string, falls to 0 (Busur). The index is
            // set before the SelectionChanged handler is attached, so this initial selection does
            // not call `onMode`.
            modeCombo.SelectedIndex = curveMode switch
            {
                "circle" => 1,
                "bezier" => 2,
                _ => 0
            };
            // The compact combo style is optional. If the resource is not found, the combo keeps
            // its default look.
            var sharpCombo = Application.Current?.TryFindResource("SharpComboBoxCompact") as Style;
            if (sharpCombo != null) modeCombo.Style = sharpCombo;

            void ApplyModeChoice()
            {
                // This is the inverse of the mapping above. Index -1 (nothing selected) also maps
                // to "arc", so `onMode` always receives one of three known strings.
                var mode = modeCombo.SelectedIndex switch
                {
                    1 => "circle",
                    2 => "bezier",
                    _ => "arc"
                };
                onMode(mode);
            }

            modeCombo.SelectionChanged += (_, _) => ApplyModeChoice();
            row.Children.Add(modeCombo);

            // The async lambda adapts the synchronous `onCurve` to `Func<double, Task>`. An
            // exception thrown by `onCurve` ends up in the returned task and is caught by the
            // editor's mouse-up handler.
            var lineEditor = BuildCurveLineEditor(curve, async cv => onCurve(cv));
            row.Children.Add(lineEditor);

            var straightBtn = new Button
            {
                Content = "Lurus",
                Height = 26,
                MinWidth = 52,
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, 0, 6, 0),
                Background = Brushes.White,
                Foreground = ThemeText(),
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "Kembalikan teks ke lurus (hapus lengkung/Bezier)",
                VerticalAlignment = VerticalAlignment.Center
            };
            straightBtn.Click += (_, _) => onStraight();
            row.Children.Add(straightBtn);

            void UpdateCurveModeUi()
            {
                // Visibility is decided once, from the `curve` value passed in. For example, a
                // curve of 0 hides the "Lurus" button and the mode combo, while the line editor
                // always stays visible so a curve can be started.
                var showLine = curve != 0;
                lineEditor.Visibility = Visibility.Visible;
                straightBtn.Visibility = showLine ? Visibility.Visible : Visibility.Collapsed;
                modeCombo.Visibility = showLine ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateCurveModeUi();

            // An empty spacing value shows as an empty box. Values are formatted with "0.###" in
            // the invariant culture, so 1.23456 shows as "1.235". On commit, blank text sends
            // null, meaning automatic spacing. Unparseable text sends nothing, so the previous
            // value stays in effect even though the box still shows what was typed.
            row.Children.Add(BuildLabeledNumChip(
                "Jarak huruf",
                letterSpacing == null ? "" : letterSpacing.Value.ToString("0.###", CultureInfo.InvariantCulture),
                "Letter spacing (em). Kosong = otomatis saat lengkung.",
                56,
                txt =>
                {
                    var t = txt.Trim();
                    if (t.Length == 0)
                    {
                        onSpacing(null);
                        return;
                    }
                    if (double.TryParse(
                            t,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var sp))
                        onSpacing(sp);
                }));

            // Unlike spacing, offset has no "empty" meaning. Blank or unparseable text makes no
            // call, and a parsed number such as "0.5" is passed on unchanged.
            row.Children.Add(BuildLabeledNumChip(
                "Offset",
                pathOffset.ToString("0.###", CultureInfo.InvariantCulture),
                "Jarak teks dari garis path (em). 0 = di garis.",
                52,
                txt =>
                {
                    if (double.TryParse(
                            txt.Trim(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var off))
                        onOffset(off);
                }));
        }

        /// <summary>
        /// Builds a bordered chip holding a label and a TextBox. It passes the box's raw text to
        /// `onCommit` on every commit, so parsing and validation belong to the caller. Commits
        /// happen on lost focus and on Enter. Enter commits and then moves focus to the next
        /// control; when focus does move, LostKeyboardFocus commits the same text a second time.
        /// Callbacks must therefore tolerate repeated identical values.
        /// </summary>
        private Border BuildLabeledNumChip(
            string label,
            string value,
            string tip,
            double boxW,
            Action<string> onCommit)
        {
            var box = new TextBox
            {
                Style = null,
                Width = boxW,
                Height = 22,
                MinHeight = 22,
                FontSize = 11,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Text = value,
                Background = Brushes.White,
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0, 4, 0),
                ToolTip = tip
            };

            box.LostKeyboardFocus += (_, _) => onCommit(box.Text);
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                onCommit(box.Text);
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };

            var cell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            cell.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip
            });
            cell.Children.Add(box);

            var chip = new Border
            {
                Background = Hex("#F8FAFC"),
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = cell,
                ToolTip = tip
            };
            return chip;
        }

        /// <summary>
        /// Does nothing unless the style host exists and editing is allowed. Otherwise it creates
        /// the FreeTextStyleBar `fb`, keeps it in `_freeTextBar`, and fills `fb`'s control fields
        /// as each control is built. It also installs the `_applyNamaFromBar` delegate used by the
        /// apply path and enables the apply button.
        /// </summary>
        private void BuildFreeTextStyleBar(SpkMockupAnnotation ann)
        {
            if (_namaStyleHost == null || !_canEdit)
                return;
            _namaStyleHost.Visibility = Visibility.Visible;
            // Handler bar teks bebas ada di closure FreeTextStyleBar (+ ToggleButtonStyler, AlignOption, ColorSwatch).
            var fb = new FreeTextStyleBar { window = this, ann = ann };
            _freeTextBar = fb;
            var row = NewNamaStyleRow();
            _namaStyleHost.Children.Add(row);

            row.Children.Add(new TextBlock
            {
                Text = "Character",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            _propTextContent = new TextBox
            {
                Style = null,
                Width = 140,
                Height = 24,
                FontSize = 12,
                Padding = new Thickness(6, 2, 6, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = ann.Text ?? "",
                Margin = new Thickness(0, 0, 6, 0),
                Background = Brushes.White,
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                ToolTip = "Isi teks. Nama di panel Layer ikut berubah."
            };
            // Every keystroke copies the text into the annotation and starts a preview render
            // without awaiting it. The layer-name sync waits until the box loses focus.
            _propTextContent.TextChanged += (_, _) =>
            {
                ann.Text = _propTextContent.Text;
                _ = RenderPreviewAsync();
            };
            _propTextContent.LostKeyboardFocus += (_, _) => SkemaAutoName.SyncDesainAnnotationNameFromText(ann);
            row.Children.Add(_propTextContent);

            var fontCombo = new ComboBox
            {
                Width = 150,
                Height = 24,
                FontSize = 11,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                MaxDropDownHeight = 380,
                ToolTip = "Font teks"
            };
            var sharpCombo = Application.Current?.TryFindResource("SharpComboBoxCompact") as Style;
            if (sharpCombo != null)
                fontCombo.Style = sharpCombo;
            // The text is passed as a getter rather than a value, so each call reads the
            // annotation's current text.
            FillFontPreviewCombo(fontCombo, ann.Font, 14, () => ann.Text);
            fb.fontCombo = fontCombo;
            row.Children.Add(fontCombo);

            row.Children.Add(new TextBlock
            {
                Text = "Ukuran",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
                ToolTip = "Besar huruf (%). Bisa juga tarik handle di kanvas."
            });
            // Shows the stored size as a whole number in 20–200. A missing size shows "100", and a
            // stored 250 shows "200".
            var sizeBox = new TextBox
            {
                Style = null,
                Width = 48,
                Height = 24,
                MinHeight = 24,
                FontSize = 11,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                Text = Math.Clamp(ann.Size ?? 100, 20, 200).ToString("0", CultureInfo.InvariantCulture),
                Background = Brushes.White,
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0, 4, 0),
                ToolTip = "20–200. Enter = terapkan."
            };
            // Invalid text returns early, leaving both the box and `ann.Size` unchanged. Valid
            // text is rounded and then clamped, and the normalised number is written back into the
            // box. For example, "250.4" becomes 250, which is then clamped to 200.
            sizeBox.LostKeyboardFocus += async (_, _) =>
            {
                if (!double.TryParse(
                        sizeBox.Text.Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var sz))
                    return;
                sz = Math.Clamp(Math.Round(sz), 20, 200);
                sizeBox.Text = sz.ToString("0", CultureInfo.InvariantCulture);
                ann.Size = sz;
                await RenderPreviewAsync();
            };
            // Same parse, round and clamp as on lost focus, but focus stays in the box. The next
            // focus loss therefore applies the same value again.
            sizeBox.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                if (!double.TryParse(
                        sizeBox.Text.Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var sz))
                    return;
                sz = Math.Clamp(Math.Round(sz), 20, 200);
                sizeBox.Text = sz.ToString("0", CultureInfo.InvariantCulture);
                ann.Size = sz;
                await RenderPreviewAsync();
            };
            row.Children.Add(sizeBox);

            // Bold starts checked unless the annotation explicitly says false, so null counts as
            // bold. Italic starts checked only when it is explicitly true.
            var boldBtn = NewNamaToggleChip("B", !(ann.Bold == false), "Bold");
            var italicBtn = NewNamaToggleChip("I", ann.Italic == true, "Italic");
            fb.boldBtn = boldBtn;
            fb.italicBtn = italicBtn;
            // ToggleButton flips IsChecked before raising Click. By the time `fb.ApplyFreeText`
            // runs, the chips already show the new state.
            boldBtn.Click += (_, _) => fb.ApplyFreeText();
            italicBtn.Click += (_, _) => fb.ApplyFreeText();

            // Restyles both chips from their current IsChecked values. It is wired to every
            // Checked and Unchecked event so the chip look follows the toggle.
            void SyncBoldItalic()
            {
                ApplyNamaToggleStyle(boldBtn, boldBtn.IsChecked == true, "Bold");
                ApplyNamaToggleStyle(italicBtn, italicBtn.IsChecked == true, "Italic");
            }

            boldBtn.Checked += (_, _) => SyncBoldItalic();
            boldBtn.Unchecked += (_, _) => SyncBoldItalic();
            italicBtn.Checked += (_, _) => SyncBoldItalic();
            italicBtn.Unchecked += (_, _) => SyncBoldItalic();

            row.Children.Add(boldBtn);
            row.Children.Add(italicBtn);
            // The chips were created with their starting state before these handlers were
            // attached, so this call paints that initial state.
            SyncBoldItalic();

            // Alignment defaults to "center" and is lower-cased so that "Left" still matches. A
            // value other than left, center or right leaves no alignment chip marked.
            var align = (ann.Align ?? "center").ToLowerInvariant();
            row.Children.Add(new TextBlock
            {
                Text = "Rata",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            row.Children.Add(NewNamaAlignChip("Kiri", align == "left", "Rata kiri", "left"));
            row.Children.Add(NewNamaAlignChip("Tengah", align == "center", "Rata tengah", "center"));
            row.Children.Add(NewNamaAlignChip("Kanan", align == "right", "Rata kanan", "right"));
            SyncBoldItalic();

            row.Children.Add(new TextBlock
            {
                Text = "Warna",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            // A colour that NormalizeHex cannot handle falls back to white. The swatch whose hex
            // equals this colour, ignoring case, gets the dark border as the current choice.
            var hex = NormalizeHex(ann.Color) ?? "#FFFFFF";
            var warnaBtn = new Button
            {
                Width = 28,
                Height = 24,
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                Background = Hex(hex),
                BorderBrush = Hex("#94A3B8"),
                BorderThickness = new Thickness(1),
                ToolTip = "Warna huruf. Klik untuk memilih.",
                Padding = new Thickness(0)
            };
            var warnaPopup = new Popup
            {
                PlacementTarget = warnaBtn,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true
            };
            fb.warnaPopup = warnaPopup;
            var wrpBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8)
            };
            var wrp = new WrapPanel { MaxWidth = 180 };
            foreach (var h in NamaColorSwatches())
            {
                var sw = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(3),
                    Background = Hex(h),
                    Margin = new Thickness(0, 0, 4, 4),
                    BorderBrush = string.Equals(h, hex, StringComparison.OrdinalIgnoreCase)
                        ? Hex("#0F172A")
                        : Hex("#CBD5E1"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = h
                };
                // Each swatch gets its own ColorSwatch object carrying that swatch's hex and `fb`,
                // so the shared handler knows which colour was clicked.
                sw.MouseLeftButtonDown += new ColorSwatch { hex = h, owner = fb }.OnSwatchMouseDown;
                wrp.Children.Add(sw);
            }

            wrpBorder.Child = wrp;
            warnaPopup.Child = wrpBorder;
            // Clicking the colour button toggles the popup. Because StaysOpen is false, a click
            // elsewhere also closes it.
            warnaBtn.Click += (_, _) => warnaPopup.IsOpen = !warnaPopup.IsOpen;
            row.Children.Add(warnaBtn);
            // A zero-size Border puts the popup into the row's element tree without taking any
            // layout space.
            row.Children.Add(new Border { Width = 0, Height = 0, Child = warnaPopup });

            // The handler is attached only after FillFontPreviewCombo has set the initial font, so
            // filling the combo does not trigger it.
            fontCombo.SelectionChanged += fb.OnFontComboSelectionChanged;

            // Appending to `_namaStyleHost` rather than to `row` places the curve controls in a
            // second row. Their starting values come from the annotation's Effective* properties,
            // and `fb`'s methods receive the edits.
            AppendTextCurveControls(
                _namaStyleHost,
                ann.EffectiveCurve,
                ann.EffectiveCurveMode,
                ann.LetterSpacing,
                ann.EffectivePathOffset,
                fb.OnCurveChanged,
                fb.SetCurveMode,
                fb.SetLetterSpacing,
                fb.SetPathOffset,
                fb.StraightenText);

            // This is the apply path. It copies the text and re-reads the size box, but unlike the
            // box's own handlers it never skips on bad input. Unparseable size text falls back to
            // the stored size, or 100 if none is stored. For example, "abc" with a stored 150
            // keeps 150, while "12" becomes 20. The size box text itself is not rewritten here.
            _applyNamaFromBar = async () =>
            {
                if (_propTextContent != null)
                    ann.Text = _propTextContent.Text;
                if (!double.TryParse(
                        sizeBox.Text.Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var sz))
                    sz = Math.Clamp(ann.Size ?? 100, 20, 200);
                sz = Math.Clamp(Math.Round(sz), 20, 200);
                ann.Size = sz;
                fb.ApplyFreeText();
                await RenderPreviewAsync();
            };

            if (_desainApplyBtn != null)
                _desainApplyBtn.IsEnabled = true;
            // Enter in the content box runs the full apply, not only a text update. Marking it
            // handled keeps the key from reaching other handlers.
            _propTextContent.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                await ApplyNamaStyleFromBarAsync();
            };
            SetCorelStatus("Teks bebas: font, tebal, rata, warna, lengkung (Enter/Terapkan)");
        }

        /// <summary>
        /// Returns a 140×40 editor where the curve value (-100..100) is drawn as the vertical
        /// offset h*curve/100 of a centre point. Dragging changes the value live, and only mouse-up
        /// calls `onCommit`. On release, values within 3 of zero snap to 0 and all others are
        /// rounded, so 2.4 commits 0 and 47.6 commits 48.
        /// </summary>
        private FrameworkElement BuildCurveLineEditor(double initialCurve, Func<double, Task> onCommit)
        {
            const double w = 140;
            const double h = 40;
            var midY = h / 2;
            // The starting value is clamped so the drawing and the drag arithmetic stay in range.
            var curveLive = Math.Clamp(initialCurve, -100, 100);
            // A null drag start means no drag is in progress. Mouse moves are ignored until a
            // press inside the canvas sets it.
            Point? dragStart = null;
            double dragStartCurve = 0;

            var canvas = new Canvas
            {
                Width = w,
                Height = h,
                Background = Brushes.Transparent,
                ClipToBounds = true,
                Cursor = Cursors.SizeNS,
                ToolTip = "Tarik titik biru: ke atas = ujung turun, ke bawah = ujung naik"
            };
            var wrap = new Border
            {
                Width = w,
                Height = h,
                Background = Brushes.White,
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = canvas,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var guide = new Line
            {
                X1 = 12,
                Y1 = midY,
                X2 = w - 12,
                Y2 = midY,
                Stroke = Hex("#E2E8F0"),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            var path = new Path
            {
                Stroke = Hex("#1E293B"),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            var endL = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = Hex("#64748B"),
                IsHitTestVisible = false
            };
            var endR = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = Hex("#64748B"),
                IsHitTestVisible = false
            };
            var knob = new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = Hex("#1D4ED8"),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };

            canvas.Children.Add(guide);
            canvas.Children.Add(path);
            canvas.Children.Add(endL);
            canvas.Children.Add(endR);
            canvas.Children.Add(knob);

            void RedrawLine()
            {
                // The line runs from x=12 to x=w-12 (128) at mid-height. A non-zero curve is drawn
                // as two straight segments meeting at the centre tip. For example, curve 50 gives
                // arcH 20 and a tip at (70, 40) on the bottom edge, while -100 puts the tip 20 px
                // above the top, where ClipToBounds cuts it off.
                var l = new PathFigure { StartPoint = new Point(12, midY) };
                if (curveLive == 0)
                    l.Segments.Add(new LineSegment(new Point(w - 12, midY), true));
                else
                {
                    var arcH = h * curveLive / 100.0;
                    var tip = new Point(w / 2, midY + arcH);
                    l.Segments.Add(new LineSegment(tip, true));
                    l.Segments.Add(new LineSegment(new Point(w - 12, midY), true));
                }

                path.Data = new PathGeometry { Figures = { l } };
                // Centres the end dots on the two anchors and the knob on the tip, using the same
                // offset formula as the path.
                Canvas.SetLeft(endL, 12 - endL.Width / 2);
                Canvas.SetTop(endL, midY - endL.Height / 2);
                Canvas.SetLeft(endR, w - 12 - endR.Width / 2);
                Canvas.SetTop(endR, midY - endR.Height / 2);
                var arcHy = h * curveLive / 100.0;
                var ty = curveLive == 0 ? midY : midY + arcHy;
                Canvas.SetLeft(knob, w / 2 - knob.Width / 2);
                Canvas.SetTop(knob, ty - knob.Height / 2);
            }

            RedrawLine();

            double ScaleCurveDrag(double deltaPx)
            {
                // 50 px of drag equals 100 curve units, so each pixel is 2 units. A 10 px drag
                // downward adds +20.
                return Math.Clamp(deltaPx / 50.0 * 100.0, -100, 100);
            }

            // Every child shape is excluded from hit-testing, so the canvas itself receives the
            // press. Capturing the mouse keeps move and release events arriving even when the
            // pointer leaves the 140×40 area.
            canvas.PreviewMouseLeftButtonDown += (_, e) =>
            {
                dragStart = e.GetPosition(canvas);
                dragStartCurve = curveLive;
                canvas.CaptureMouse();
                e.Handled = true;
            };
            canvas.PreviewMouseMove += (_, e) =>
            {
                if (!dragStart.HasValue || e.LeftButton != MouseButtonState.Pressed)
                    return;
                var p = e.GetPosition(canvas);
                var delta = p.Y - dragStart.Value.Y;
                // The new value is computed from the value at press time plus the total drag
                // distance, not accumulated move by move. Starting at 20 and dragging up 15 px
                // gives 20 - 30 = -10.
                curveLive = Math.Clamp(dragStartCurve + ScaleCurveDrag(delta), -100, 100);
                RedrawLine();
                e.Handled = true;
            };
            canvas.PreviewMouseLeftButtonUp += async (_, e) =>
            {
                // A release with no press recorded, for example one that began outside the canvas,
                // is ignored.
                if (!dragStart.HasValue)
                    return;
                canvas.ReleaseMouseCapture();
                dragStart = null;
                var cv = Math.Abs(curveLive) < 3 ? 0 : Math.Round(curveLive);
                SetStatus("Menerapkan lengkung…");
                // If the commit fails, the message appears both in a dialog and in the status
                // line. The drawn curve keeps the dragged value, because nothing here restores the
                // previous one.
                try
                {
                    await onCommit(cv);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Lengkung teks", MessageBoxButton.OK, MessageBoxImage.None);
                    SetStatusError(ex.Message);
                }

                e.Handled = true;
            };

            return wrap;
        }
    }
}
