/*
 * Builds the property-bar row for a multi-line nama logo. The row holds a line picker, text, font,
 * size, bold/italic, alignment, flip buttons and a colour popup, plus the curve controls from
 * AddCurveControls when the logo has a placement. Text and style edits share one path:
 * SnapshotLinesFromProp reads all lines back from the controls, and CommitNamaStyleAsync applies
 * that snapshot with a colour and alignment. Curve edits instead change the placement directly,
 * record history, drop the logo's cached bitmap and redraw. Picking another line, or
 * straightening, rebuilds the row through RefreshNamaStyleBar, because controls take their state
 * only when built.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
#pragma warning disable CA1416

namespace Bravatix.Native.Views
{
    internal sealed partial class SpkEditMockupEditorWindow
    {
        /// <summary>
        /// Returns a new row on each call. The handlers capture logo, job, lines and colorNow as
        /// they were at build time, so a rebuild is needed for them to see newer values.
        /// </summary>
        private FrameworkElement BuildNamaBarRowControls(SpkEditLogoEntry? logo)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            
            var (lines, source) = ResolvePreviewLines(GetNamaJob(logo?.Key));
            var job = GetNamaJob(logo?.Key);
            // Alignment falls back to "center" when the job has none and is then normalized. The
            // normalized value is what commits send unless an alignment button supplies its own.
            var align = job?.NamaPreviewAlign ?? "center";
            var alignResolved = NormalizeNamaAlign(align);
            var place = logo?.Placement;

            // Each entry reads "n. text". Blank lines show as "Baris n", and text longer than 24
            // characters is cut to its first 21 plus "…", so a 30-character line becomes 22
            // characters.
            var lineCombo = AddStyleCombo(row, "Baris:", 120, out _, out _);
            for (var i = 0; i < lines.Count; i++)
            {
                var lineNum = i + 1;
                var preview = string.IsNullOrWhiteSpace(lines[i].Text) ? $"Baris {lineNum}" : lines[i].Text.Trim();
                if (preview.Length > 24)
                    preview = string.Concat(preview.AsSpan(0, 21), "…");
                lineCombo.Items.Add(new ComboBoxItem { Content = $"{lineNum}. {preview}" });
            }

            // The remembered line index is clamped into the current list; for example, index 5
            // with three lines selects index 2.
            var activeIdx = Math.Clamp(_activeTextLineIndex, 0, lines.Count - 1);
            _propBarCreatingControls = true;
            lineCombo.SelectedIndex = activeIdx;
            _propBarCreatingControls = false;
            // Ignores deselection and re-selecting the current line. Otherwise it stores the new
            // index, clears _namaStyleBarKey and rebuilds the bar so every control shows the
            // chosen line.
            lineCombo.SelectionChanged += (_, _) =>
            {
                if (lineCombo.SelectedIndex < 0 || lineCombo.SelectedIndex == _activeTextLineIndex)
                    return;

                _activeTextLineIndex = lineCombo.SelectedIndex;
                _namaStyleBarKey = null;
                RefreshNamaStyleBar(logo, true);
            };
            _propLineCombo = lineCombo;

            var active = lines[activeIdx];
            var displayScale = ResolveDisplayScale(logo);
            // This is the colour used by commits that do not pick a new one. Resolving it needs
            // both logo and job; otherwise it is #0F172A.
            var colorNow = (logo != null && job != null ? ResolveNamaColorForLogo(logo, job) : null)
                ?? "#0F172A";

            // Bold is on unless the line says false, so an unset Bold shows pressed; italic is on
            // only when explicitly true.
            var boldBtn = MakeToggle("B", active.Bold != false, "Tebal");
            var italicBtn = MakeToggle("I", active.Italic == true, "Miring");

            var fontCombo = new ComboBox
            {
                Width = 120,
                Height = PropBarControlHeight,
                Padding = new Thickness(6, 0, 4, 0),
                FontSize = 11,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = _lightTheme ? Brushes.White : Hex("#334155"),
                Foreground = ThemeText(),
                BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                BorderThickness = new Thickness(1)
            };
            foreach (var family in CorelNamaFonts())
                fontCombo.Items.Add(family);
            _propFontCombo = fontCombo;

            AddCorelPropSeparator(row);

            _propTextContent = AddTextField(row, "Teks:", 130);
            // While _suppressFontApply is set, the font combo's handler returns without
            // committing. It is set here, before the combo's selection is assigned, and this
            // method never clears it.
            _suppressFontApply = true;
            _propTextContent.Text = active.Text ?? "";
            _propTextContent.KeyDown += OnTextKeyDown;
            row.Children.Add(new TextBlock { Width = 8 });

            AddLabeledControl(row, "Font:", fontCombo, 120);

            // A blank font selects the first listed font, and a font not in the list also falls
            // back to index 0.
            var fontIdx = Array.IndexOf(CorelNamaFonts(), string.IsNullOrWhiteSpace(active.Font) ? CorelNamaFonts()[0] : active.Font);
            fontCombo.SelectedIndex = fontIdx >= 0 ? fontIdx : 0;
            // A font change commits a snapshot of all lines, read from the current controls, with
            // the build-time colour and alignment.
            fontCombo.SelectionChanged += async (_, _) =>
            {
                if (_suppressFontApply || fontCombo.SelectedItem is not string)
                    return;

                var snap = SnapshotLinesFromProp(job, lines, fontCombo, boldBtn, italicBtn);
                await CommitNamaStyleAsync(logo!, job, colorNow, snap, alignResolved);
            };

            row.Children.Add(new TextBlock { Width = 8 });

            // The shown size is the line's Size or 100, clamped to 10..200, so a stored 8 displays
            // as 10. It commits on focus loss and on Enter.
            _propFontSize = new TextBox
            {
                Width = 44,
                Height = 26,
                FontSize = 11,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Background = _lightTheme ? Brushes.White : Hex("#334155"),
                Foreground = ThemeText(),
                BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                BorderThickness = new Thickness(1),
                Text = Math.Clamp(active.Size ?? 100, 10, 200).ToString("0", CultureInfo.InvariantCulture),
                IsEnabled = true,
                Opacity = 1
            };
            _propFontSize.LostKeyboardFocus += async (_, _) =>
            {
                var snap = SnapshotLinesFromProp(job, lines, fontCombo, boldBtn, italicBtn);
                await CommitNamaStyleAsync(logo!, job, colorNow, snap, alignResolved);
            };
            _propFontSize.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                var snap = SnapshotLinesFromProp(job, lines, fontCombo, boldBtn, italicBtn);
                await CommitNamaStyleAsync(logo!, job, colorNow, snap, alignResolved);
            };
            AddLabeledControl(row, "Ukuran:", _propFontSize, 56);

            row.Children.Add(boldBtn);
            row.Children.Add(italicBtn);
            _propBoldButton = boldBtn;
            _propItalicButton = italicBtn;

            AddCorelPropSeparator(row);

            // Each alignment button commits with its own alignment rather than alignResolved; its
            // highlight is fixed when built.
            row.Children.Add(MakeAlignButton("Kiri", alignResolved == "left", "Rata kiri", "left"));
            row.Children.Add(MakeAlignButton("Tengah", alignResolved == "center", "Rata tengah", "center"));
            row.Children.Add(MakeAlignButton("Kanan", alignResolved == "right", "Rata kanan", "right"));

            AddCorelPropSeparator(row);

            var flipHBtn = new System.Windows.Controls.Button
            {
                Content = "↔",
                Width = 28,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Balik horizontal"
            };
            // Both flip buttons call ToggleLogoFlip: true for ↔, false for ↕.
            flipHBtn.Click += (_, _) => ToggleLogoFlip(true);
            row.Children.Add(flipHBtn);

            var flipVBtn = new System.Windows.Controls.Button
            {
                Content = "↕",
                Width = 28,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Balik vertikal"
            };
            flipVBtn.Click += (_, _) => ToggleLogoFlip(false);
            row.Children.Add(flipVBtn);

            AddCorelPropSeparator(row);

            _propColorSwatch = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(3),
                BorderBrush = Hex(_lightTheme ? "#CBD5E1" : "#475569"),
                BorderThickness = new Thickness(1),
                Background = Hex(NormalizeHex(colorNow) ?? "#0F172A"),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var warnaBtn = new System.Windows.Controls.Button
            {
                Content = _propColorSwatch,
                Width = 28,
                Height = 28,
                Padding = new Thickness(2),
                ToolTip = "Pilih warna (korel.cdr)",
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Declared before it is assigned so the swatch callback can refer to the popup being
            // built and close it on a pick.
            System.Windows.Controls.Primitives.Popup? warnaPopup = null;
            warnaPopup = BuildSpkWarnaPopup((swatch, h) =>
            {
                // Picking a swatch closes the popup and commits the snapshot with that swatch's
                // colour h instead of colorNow. Setting e.Handled stops the press from going
                // further.
                swatch.MouseLeftButtonDown += async (_, e) =>
                {
                    e.Handled = true;
                    warnaPopup!.IsOpen = false;
                    var snap = SnapshotLinesFromProp(job, lines, fontCombo, boldBtn, italicBtn);
                    await CommitNamaStyleAsync(logo!, job, h, snap, alignResolved);
                };
            });
            warnaBtn.Click += (_, _) => warnaPopup.IsOpen = !warnaPopup.IsOpen;
            row.Children.Add(warnaBtn);
            _propWarnaPopup = warnaPopup;

            // Curve controls appear only with a placement, and the local curve handlers below
            // dereference place with ! on that basis.
            if (place is not null)
                AddCurveControls(row, place, OnCurveMode, OnCurve, OnStraight, OnSpacing, OnOffset);

            _propBarCreatingControls = false;
            return row;

            // Same look as the annotation bar's toggle. Clicking commits nothing;
            // SnapshotLinesFromProp reads the checked state on the next commit.
            System.Windows.Controls.Primitives.ToggleButton MakeToggle(string label, bool on, string tip)
            {
                var b = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = label,
                    IsChecked = on,
                    Width = 26,
                    Height = 24,
                    FontWeight = System.Windows.FontWeights.Bold,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 3, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = on ? Hex("#2563EB") : (_lightTheme ? Brushes.White : Hex("#334155")),
                    Foreground = on ? Brushes.White : ThemeText(),
                    BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                    BorderThickness = new Thickness(on ? 0 : 1),
                    ToolTip = tip
                };
                if (label == "I")
                    b.FontStyle = System.Windows.FontStyles.Italic;
                b.Checked += (_, _) =>
                {
                    b.Background = Hex("#2563EB");
                    b.Foreground = Brushes.White;
                    b.BorderThickness = new Thickness(0);
                };
                b.Unchecked += (_, _) =>
                {
                    b.Background = _lightTheme ? Brushes.White : Hex("#334155");
                    b.Foreground = ThemeText();
                    b.BorderThickness = new Thickness(1);
                };
                return b;
            }

            System.Windows.Controls.Button MakeAlignButton(string label, bool on, string tip, string align)
            {
                var ab = new System.Windows.Controls.Button
                {
                    Content = label,
                    Height = 26,
                    MinWidth = 52,
                    Padding = new Thickness(8, 0, 8, 0),
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = on ? Hex("#0F172A") : (_lightTheme ? Brushes.White : Hex("#334155")),
                    Foreground = on ? Brushes.White : ThemeText(),
                    BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"),
                    BorderThickness = new Thickness(on ? 0 : 1),
                    ToolTip = tip
                };
                ab.Click += async (_, _) =>
                {
                    var snap = SnapshotLinesFromProp(job, lines, fontCombo, boldBtn, italicBtn);
                    await CommitNamaStyleAsync(logo!, job, colorNow, snap, align);
                };
                return ab;
            }

            // Drops this logo's entry from _namaLocalBmp before calling DrawLogos; refreshBar also
            // rebuilds the row.
            void RedrawNama(bool refreshBar = false)
            {
                _namaLocalBmp.Remove(logo!.Key);
                DrawLogos();
                if (refreshBar)
                    RefreshNamaStyleBar(logo, true);
            }

            // The slider calls this on every step of a drag. History therefore goes through
            // BeginCurveHistoryOnce instead of the PushDesignHistory used by the other handlers,
            // and the redraw is handed to ScheduleCurveCommit. Curves within ±0.5 reset the mode
            // to arc and drop path points but are still stored as given. For example, 0.3 keeps
            // Curve = 0.3 and reports "Lengkung ke atas"; only exactly 0 reports "Teks lurus".
            void OnCurve(double c)
            {
                BeginCurveHistoryOnce();
                place!.Curve = c;
                if (Math.Abs(c) < 0.5)
                {
                    place.CurveMode = "arc";
                    place.PathPoints = null;
                }
                ScheduleCurveCommit(c, _ =>
                {
                    RedrawNama(false);
                    SetCorelStatus(c == 0 ? "Teks lurus" : c > 0 ? "Lengkung ke atas" : "Lengkung ke bawah");
                    return Task.CompletedTask;
                });
            }

            // Records history, then sets the mode. Bezier ensures a path through EnsureBezierPath,
            // and any other mode drops PathPoints. The bar is not rebuilt because the combo
            // already shows the choice.
            void OnCurveMode(string m)
            {
                PushDesignHistory();
                place!.CurveMode = m;
                if (m == "bezier")
                    EnsureBezierPath(place, 40);
                else if (m != "bezier")
                    place.PathPoints = null;
                RedrawNama(false);
                SetCorelStatus(m == "circle" ? "Mode lingkaran" : m == "bezier" ? "Mode Bezier (tarik titik di kanvas)" : "Mode busur");
            }

            // A null spacing is stored as is; the box already shows the typed text, so only the
            // canvas is redrawn.
            void OnSpacing(double? s)
            {
                PushDesignHistory();
                place!.LetterSpacing = s;
                RedrawNama(false);
            }

            void OnOffset(double o)
            {
                PushDesignHistory();
                place!.PathOffset = o;
                RedrawNama(false);
            }

            // Resets curve, mode, path points and offset together, keeping letter spacing. The bar
            // is rebuilt because the slider, combo and offset box took their values from the
            // placement when built.
            void OnStraight()
            {
                PushDesignHistory();
                place!.Curve = 0;
                place.CurveMode = "arc";
                place.PathPoints = null;
                place.PathOffset = 0;
                RedrawNama(true);
                SetCorelStatus("Teks lurus");
            }

            // Commits the current text together with every line's style, then posts a status
            // message.
            async Task CommitTextAsync()
            {
                var snap = SnapshotLinesFromProp(job, lines, fontCombo, boldBtn, italicBtn);
                await CommitNamaStyleAsync(logo!, job, colorNow, snap, alignResolved);
                SetCorelStatus("Teks diterapkan, double-klik objek untuk edit lagi");
            }

            // Declared async void because it is an event handler. Only Enter commits, and the key
            // is marked handled before the await so the TextBox does not process it.
            async void OnTextKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                await CommitTextAsync();
            }
        }
    }
}
