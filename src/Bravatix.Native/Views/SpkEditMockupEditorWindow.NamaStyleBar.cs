/*
 * Rebuilds the editor window's inline style toolbar for the current selection: a logo whose job
 * passes IsNamaMark, otherwise a selected shape annotation, otherwise a selected text annotation.
 * Each refresh builds a signature string of the relevant style values and compares it with
 * _namaStyleBarKey, so an unchanged state returns early unless force is set. For a nama logo it
 * builds one row of line picker, text box, font, bold/italic, mirror, alignment, colour popup and
 * curve controls. It also installs _applyNamaFromBar, which syncs edits, rebuilds the bar,
 * re-renders and persists. Helpers seed three-point Bézier paths and convert between canvas points
 * and logo-local percentages.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>
    /// Does nothing without a host or outside IsApkDesain. A nama logo takes precedence over any
    /// selected annotation. When neither annotation branch applies, the host is cleared and hidden,
    /// and it is rebuilt only for an editable nama logo.
    /// </summary>
    private void RefreshNamaStyleBar(SpkEditLogoEntry? logo, bool force = false)
    {
        if (_namaStyleHost is null || !IsApkDesain)
        {
            return;
        }

        string? namaKey = null;
        SpkJobItem? mark = null;

        if (logo is not null)
        {
            mark = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            if (mark is not null && IsNamaMark(mark))
            {
                // Each line's text, font, size, bold and italic go into the key, so editing any of
                // them forces a rebuild instead of hitting the early return.
                var linesSig = string.Join("|", ResolveNamaLinesForLogo(logo, mark).Select(l => $"{l.Text}:{l.Font}:{l.Size}:{l.Bold}:{l.Italic}"));
                var place0 = EnsurePlacement(logo);
                // Invariant culture keeps the key independent of the user's locale, for example a
                // spacing of 1.5 is always "1.5" and never "1,5"; a null letter spacing is written
                // as "auto".
                var bendSig = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{place0.EffectiveCurve:0}|{place0.EffectiveCurveMode}|{place0.LetterSpacing?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "auto"}|{place0.EffectivePathOffset:0.###}");
                // The active line index is part of the key, so switching lines rebuilds the bar
                // even when every style value is identical.
                namaKey = logo.Key + "|" + ResolveNamaColorForLogo(logo, mark) + "|" + linesSig + "|" + ResolveNamaAlignForLogo(logo, mark) + "|L" + _activeTextLineIndex.ToString() + "|C" + bendSig;
            }
        }

        var ann = SelectedShapeAnnotation();
        // The shape bar is used only when there is no nama logo to style.
        if (ann is not null && (logo is null || mark is null || !IsNamaMark(mark)))
        {
            var annKey = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"shape|{ann.Id}|{ann.CornerRadius ?? 0:0.#}|{ann.StrokeWidth ?? 0:0.#}|{ann.StrokeColor}|{ann.FillColor}");
            if (!force && annKey == _namaStyleBarKey)
            {
                return;
            }

            _namaStyleBarKey = annKey;
            // Clearing the children and nulling _propTextContent and _applyNamaFromBar drops
            // references to the previous bar's controls and commit action; the apply button is
            // disabled before the shape bar is built.
            _namaStyleHost.Children.Clear();
            _propTextContent = null;
            _applyNamaFromBar = null;
            if (_desainApplyBtn is not null)
            {
                _desainApplyBtn.IsEnabled = false;
            }

            BuildShapeStyleBar(ann);
            return;
        }

        var textAnn = SelectedTextAnnotation();
        if (textAnn is not null && (logo is null || mark is null || !IsNamaMark(mark)))
        {
            // Null values are keyed by the defaults the bar shows: size 100, bold true, italic
            // false and align "center".
            var txtKey = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"text|{textAnn.Id}|{textAnn.Text}|{textAnn.Font}|{textAnn.Size ?? 100:0.#}|{textAnn.Bold != false}|{textAnn.Italic == true}|{textAnn.Align ?? "center"}|{textAnn.Color}|{textAnn.EffectiveCurve:0}|{textAnn.EffectiveCurveMode}|{textAnn.LetterSpacing?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "auto"}|{textAnn.EffectivePathOffset:0.###}|sz");
            if (!force && txtKey == _namaStyleBarKey)
            {
                return;
            }

            _namaStyleBarKey = txtKey;
            _namaStyleHost.Children.Clear();
            _propTextContent = null;
            _applyNamaFromBar = null;
            if (_desainApplyBtn is not null)
            {
                _desainApplyBtn.IsEnabled = false;
            }

            BuildFreeTextStyleBar(textAnn);
            return;
        }

        // With no nama logo, namaKey is null. If the stored key is also null from an earlier
        // clear, the method returns here without redoing anything.
        if (!force && namaKey == _namaStyleBarKey)
        {
            return;
        }

        _namaStyleBarKey = namaKey;
        _namaStyleHost.Children.Clear();
        _propTextContent = null;
        _applyNamaFromBar = null;
        if (_desainApplyBtn is not null)
        {
            _desainApplyBtn.IsEnabled = false;
        }
        // The host is hidden before the checks below, so each early return leaves an empty, hidden
        // bar. It becomes visible only once an editable nama logo is confirmed.
        _namaStyleHost.Visibility = Visibility.Hidden;
        if (!_canEdit || logo is null || mark is null || !IsNamaMark(mark))
        {
            return;
        }

        var lines = ResolveNamaLinesForLogo(logo, mark);
        if (lines.Count == 0)
        {
            // A placeholder "Nama" line (first font, size 100, bold) is added when the logo has no
            // lines, so there is always an active line to edit.
            lines.Add(NamaPreviewLine.FromText("Nama", CorelNamaFonts()[0], 100, true, false));
        }

        // Clamps the stored index into range; for example, index 3 with two lines becomes 1, and a
        // negative index becomes 0.
        if (_activeTextLineIndex >= lines.Count) _activeTextLineIndex = lines.Count - 1;
        if (_activeTextLineIndex < 0) _activeTextLineIndex = 0;

        // Defaults are filled on the clone, not on the entry in lines. Font and bold/italic come
        // from the mark's preview settings, and size falls back to 100 for the first line and 50
        // for later lines.
        var active = lines[_activeTextLineIndex].Clone();
        if (string.IsNullOrWhiteSpace(active.Font)) active.Font = mark.NamaPreviewFont ?? CorelNamaFonts()[0];
        active.Size ??= _activeTextLineIndex == 0 ? 100 : 50;
        active.Bold ??= mark.NamaPreviewBold != false;
        active.Italic ??= mark.NamaPreviewItalic ?? false;

        var color = ResolveNamaColorForLogo(logo, mark);
        var align = ResolveNamaAlignForLogo(logo, mark);

        _namaStyleHost.Visibility = Visibility.Visible;
        var row = NewNamaStyleRow();
        _namaStyleHost.Children.Add(row);

        // ---------- Baris tunggal: Character . Font . B I . Mirror . Rata . Warna . (Busur) . Teks ----------
        row.Children.Add(new TextBlock { Text = "Character", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ThemeMuted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        var lineCombo = new ComboBox { Width = 88, Height = 24, FontSize = 11, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Baris teks aktif" };
        for (var li = 0; li < lines.Count; li++) lineCombo.Items.Add($"Baris {li + 1}");
        lineCombo.SelectedIndex = _activeTextLineIndex;
        // Pending text is pushed to history and synced into the logo before the index changes, so
        // typing on the old line is kept. Re-selecting the same line stops after the sync; a new
        // line re-renders and forces a rebuild.
        lineCombo.SelectionChanged += (_, _) =>
        {
            if (_applyingNamaStyle) return;
            PushDesignHistoryInline();
            SyncNamaLinesFromPropertyPanel(logo);
            if (lineCombo.SelectedIndex == _activeTextLineIndex) return;
            _activeTextLineIndex = lineCombo.SelectedIndex;
            RenderAll();
            // Clearing the key together with force guarantees the bar is rebuilt for the newly
            // active line.
            _namaStyleBarKey = "";
            RefreshNamaStyleBar(logo, force: true);
        };
        if (Application.Current?.TryFindResource("SharpComboBoxCompact") is Style comboCompactStyle) lineCombo.Style = comboCompactStyle;
        row.Children.Add(lineCombo);

        _propTextContent = new TextBox { Style = null, FontSize = 12, MinHeight = 26, Height = 26, Width = 200, MinWidth = 160, VerticalContentAlignment = VerticalAlignment.Center, Text = active.Text, Background = _lightTheme ? Brushes.White : Hex("#0F172A"), Foreground = ThemeText(), BorderBrush = Hex(_lightTheme ? "#A0A0A0" : "#475569"), CaretBrush = ThemeText(), Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 0, 6, 0), ToolTip = "Edit teks baris ini, Enter = terapkan" };
        row.Children.Add(_propTextContent);

        var fontCombo = new ComboBox { Width = 180, Height = 26, MinHeight = 0, FontSize = 13, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, MaxDropDownHeight = 380, ToolTip = "Font. Saat daftar terbuka, kanan menampilkan pratinjau teks." };
        if (Application.Current?.TryFindResource("SharpComboBoxCompact") is Style fontCompactStyle) fontCombo.Style = fontCompactStyle;
        // The preview callback reads the live text box, so the font list previews what the user is
        // typing rather than the text at build time.
        FillFontPreviewCombo(fontCombo, active.Font, 15, () => _propTextContent?.Text ?? active.Text);
        _propFontCombo = fontCombo;
        row.Children.Add(fontCombo);

        Button boldBtn = MakeTinyToggle("B", active.Bold != false, "Bold");
        Button italicBtn = MakeTinyToggle("I", active.Italic == true, "Italic");
        row.Children.Add(boldBtn);
        row.Children.Add(italicBtn);

        // A font change applies immediately unless a programmatic style update is in progress,
        // which is what _applyingNamaStyle guards against.
        fontCombo.SelectionChanged += (_, _) => { if (!_applyingNamaStyle) ApplyNamaStyleFast(); };
        PersistNamaStyleFast();

        row.Children.Add(new TextBlock { Text = "Mirror", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = ThemeMuted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        var mirrorH = CorelTinyBtn(CorelIconMirrorH(ThemeText()), "Mirror horizontal, balik kiri kanan");
        mirrorH.Click += (_, _) => MirrorActiveLine(mirrorH);
        row.Children.Add(mirrorH);
        var mirrorV = CorelTinyBtn(CorelIconMirrorV(ThemeText()), "Mirror vertical, balik atas bawah");
        mirrorV.Click += (_, _) => MirrorActiveLine(mirrorV);
        row.Children.Add(mirrorV);

        PersistNamaStyleFast();

        // Lowercasing lets a stored "Center" or "LEFT" still highlight the matching segment.
        var alignNow = align.ToLowerInvariant();
        row.Children.Add(new TextBlock { Text = "Rata", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = ThemeMuted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        row.Children.Add(NamaAlignSeg("Kiri", alignNow == "left", "Rata kiri", "left"));
        row.Children.Add(NamaAlignSeg("Tengah", alignNow == "center", "Rata tengah", "center"));
        row.Children.Add(NamaAlignSeg("Kanan", alignNow == "right", "Rata kanan", "right"));

        PersistNamaStyleFast();

        row.Children.Add(new TextBlock { Text = "Warna", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = ThemeMuted(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        // An empty or unparseable colour falls back to white for both the button and the swatch
        // highlight.
        var hxNow = NormalizeHex(color) ?? "#FFFFFF";
        var colorBtn = new Button { Width = 28, Height = 24, Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand, Background = Hex(hxNow), BorderBrush = Hex("#94A3B8"), BorderThickness = new Thickness(1), ToolTip = "Warna huruf di baju. Klik untuk memilih.", Padding = new Thickness(0) };
        var warnaPopup = new Popup { PlacementTarget = colorBtn, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        var palette = new Border { Background = Hex("#0F172A"), BorderBrush = Hex("#334155"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8) };
        var grid = new WrapPanel { MaxWidth = 180 };
        foreach (var sw in NamaColorSwatches())
        {
            var hex = sw;
            // The swatch matching the current colour gets a highlighted border, compared
            // case-insensitively.
            var dot = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(3), Background = Hex(hex), Margin = new Thickness(0, 0, 4, 4), BorderBrush = string.Equals(hex, hxNow, StringComparison.OrdinalIgnoreCase) ? Hex("#38BDF8") : Hex("#475569"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = hex };
            // Choosing a swatch pushes history and syncs pending text first. It then records the
            // note with namaStyleEditPrefix and stores the colour, keeping the raw swatch string
            // if normalisation returns null. Finally it closes the popup, forces a rebuild,
            // re-renders and starts persistence without awaiting it.
            dot.MouseLeftButtonUp += (_, _) =>
            {
                PushDesignHistoryInline();
                SyncNamaLinesFromPropertyPanel(logo);
                ApproveMockupCutLogo(logo);
                logo.NamaCatatan = namaStyleEditPrefix + NormalizeHex(hex);
                logo.NamaCatatanFrom = "editor-inline";
                logo.NamaColor = NormalizeHex(hex) ?? hex;
                colorBtn.Background = Hex(hex);
                warnaPopup.IsOpen = false;
                _namaStyleBarKey = "";
                RefreshNamaStyleBar(logo, force: true);
                RenderAll();
                _ = PersistDesignToWorkerAsync();
                SetCorelStatus($"Warna huruf {hex}"); 
            };
            grid.Children.Add(dot);
        }
        palette.Child = grid;
        warnaPopup.Child = palette;
        colorBtn.Click += (_, _) => warnaPopup.IsOpen = !warnaPopup.IsOpen;
        row.Children.Add(colorBtn);
        // The popup sits inside a zero-size border, so it is part of the row's visual tree without
        // taking layout space.
        row.Children.Add(new Border
        {
            Width = 0,
            Height = 0,
            Child = warnaPopup
        });

        PersistNamaStyleFast();

        var place = EnsurePlacement(logo);
        // Curve controls are added to the host rather than the row. Each callback changes one
        // setting and passes null for the curve. A null or non-positive spacing is sent as -1.
        AppendTextCurveControls(_namaStyleHost, place.EffectiveCurve, place.EffectiveCurveMode, place.LetterSpacing, place.EffectivePathOffset,
            curve => ApplyNamaCurveFromBar(logo, curve),
            mode => ApplyNamaCurveFromBar(logo, null, curveMode: mode),
            spacing => ApplyNamaCurveFromBar(logo, null, letterSpacing: spacing is > 0 ? spacing : -1),
            pathOffset => ApplyNamaCurveFromBar(logo, null, pathOffset: pathOffset),
            RefreshNamaBendPanel);

        // The commit action runs the same sync, approve and forced-rebuild sequence as a colour
        // pick, and it persists with alsoMockup set. It returns a completed task because
        // persistence is started but not awaited.
        _applyNamaFromBar = () =>
        {
            PushDesignHistoryInline();
            SyncNamaLinesFromPropertyPanel(logo);
            ApproveMockupCutLogo(logo);
            _namaStyleBarKey = "";
            RefreshNamaStyleBar(logo, force: true);
            RenderAll();
            _ = PersistDesignToWorkerAsync(alsoMockup: true);
            return Task.CompletedTask;
        };
        if (_desainApplyBtn is not null)
        {
            _desainApplyBtn.IsEnabled = true;
        }

        // _propTextContent was assigned earlier in this method. Enter commits, and marking the key
        // handled stops further processing of it.
        _propTextContent!.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _ = _applyNamaFromBar!();
                e.Handled = true;
            }
        };
        // Shows the 1-based active line over the line count, for example "Baris 2/3".
        SetCorelStatus($"Character, Baris {_activeTextLineIndex + 1}/{lines.Count}, Enter/Terapkan untuk update mockup");
    }

    /// <summary>Pastikan <see cref="SpkDesignPlacement.PathPoints"/> terisi agar node/segmen Bézier bisa diedit cepat.</summary>
    private void EnsureBezierPath(SpkDesignPlacement place, double curveHint = 40)
    {
        // A path that already has at least three points is kept untouched, so user-edited nodes
        // are never reset.
        if (place.PathPoints is { Count: >= 3 })
        {
            return;
        }

        // The endpoints sit at (8,72) and (92,72). The middle point is at y 22 for a non-negative
        // hint or y 88 for a negative one, so the hint's sign picks which side the bend falls on.
        var midY = curveHint >= 0 ? 22 : 88;
        place.PathPoints =
        [
            new SpkAnnotationPoint { X = 8, Y = 72 },
            new SpkAnnotationPoint { X = 50, Y = midY },
            new SpkAnnotationPoint { X = 92, Y = 72 }
        ];
    }

    private void EnsureBezierPath(SpkMockupAnnotation ann)
    {
        if (ann.PathPoints is { Count: >= 3 })
        {
            return;
        }

        var yMid = (ann.From.Y + ann.To.Y) / 2;
        var x0 = Math.Min(ann.From.X, ann.To.X);
        var x1 = Math.Max(ann.From.X, ann.To.X);
        // When From and To are less than 8 apart in x, a 30-wide span is built around From.X. For
        // example, From.X 5 gives x0 = clamp(-10, 2, 90) = 2 and x1 = clamp(20, 10, 98) = 20.
        if (x1 - x0 < 8)
        {
            x0 = Math.Clamp(ann.From.X - 15, 2, 90);
            x1 = Math.Clamp(ann.From.X + 15, 10, 98);
        }

        // The endpoints are 8 above the midline y and the middle point is 12 below it, which gives
        // a bend between From and To.
        ann.PathPoints =
        [
            new SpkAnnotationPoint { X = x0, Y = yMid + 8 },
            new SpkAnnotationPoint { X = (x0 + x1) / 2, Y = yMid - 12 },
            new SpkAnnotationPoint { X = x1, Y = yMid + 8 }
        ];
        // CurveMode is set only when a new path is seeded, so an existing path keeps its mode.
        ann.CurveMode = "bezier";
    }

    /// <summary>
    /// Maps canvas points to percentages of the logo box. For example, a point at topLeft.X + w/2
    /// gives X = 50. Width and height are floored at 1 to avoid dividing by zero, and results are
    /// clamped to -30..130, so nodes can sit up to 30% outside the box.
    /// </summary>
    private static List<SpkAnnotationPoint> LogoLocalPathFromCanvas(IReadOnlyList<Point> canvasPts,
        Point topLeft, double w, double h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        return canvasPts.Select(p => new SpkAnnotationPoint
        {
            X = Math.Clamp((p.X - topLeft.X) / w * 100, -30, 130),
            Y = Math.Clamp((p.Y - topLeft.Y) / h * 100, -30, 130)
        }).ToList();
    }

    /// <summary>
    /// The inverse of LogoLocalPathFromCanvas without the clamp; for example, X = 50 with w = 200
    /// maps to topLeft.X + 100.
    /// </summary>
    private static Point LogoLocalToCanvas(SpkAnnotationPoint p, Point topLeft, double w, double h) =>
        new(topLeft.X + p.X / 100 * w, topLeft.Y + p.Y / 100 * h);

    private static StackPanel NewNamaStyleRow() =>
        new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            // MinHeight baris & ClipToBounds = false agar tombol/combo/slider tidak terpotong.
            MinHeight = 36,
            ClipToBounds = false,
            Margin = new Thickness(0, 0, 0, 4)
        };
}
