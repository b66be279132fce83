/*
 * Builds the style toolbar row for a selected shape annotation and resolves the text-line layout
 * used for name previews. Fill, outline and corner controls hand their changes to a
 * ShapeStyleEditor or CornerRadiusEditor, and each change first calls PushDesignHistory so the
 * undo snapshot holds the state before the change. Name lines are taken from a logo's own
 * NamaLines override, then the job's NamaPreviewLines, then the job's older text and subtitle
 * fields. A commit goes either into the logo alone or through ApplyNamaStyleAsync for the job.
 * Curve edits share the pending-value, callback and history-flag fields with a single
 * DispatcherTimer that debounces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    private void BuildShapeStyleBar(SpkMockupAnnotation ann)
    {
        // Without a host panel nothing is built and the method returns quietly.
        if (_namaStyleHost is null) return;
        _namaStyleHost.Visibility = Visibility.Visible;
        var row = NewNamaStyleRow();
        _namaStyleHost.Children.Add(row);

        // A null Kind becomes empty, then is trimmed and lowercased, so " RoundRect" still
        // matches; isRoundrect alone decides whether the corner-radius section is added.
        var kind = (ann.Kind ?? "").Trim().ToLowerInvariant();
        bool isRoundrect = kind is "rect" or "rectangle" or "roundrect" or "rounded_rect";
        // Handler isi/outline/sudut ada di closure ShapeStyleEditor / CornerRadiusEditor.
        var editor = new ShapeStyleEditor { window = this, ann = ann, kind = kind };

        // Shape kind label (and full name for rect)
        row.Children.Add(new TextBlock
        {
            Text = isRoundrect ? "Rectangle" : "Bentuk",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        row.Children.Add(new TextBlock
        {
            Text = AnnotationKindLabel(ann.Kind),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeText(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        });

        // Fill
        row.Children.Add(new TextBlock
        {
            Text = "Isi",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = "Warna isi bentuk (Fill)"
        });
        // fillNone is true only when FillColor is literally "none" or "transparent", in any case;
        // a null NormalizeHex result otherwise falls back to the default hex for both the button
        // face and the popup's highlight.
        var fillHex = NormalizeHex(ann.FillColor);
        bool fillNone = string.Equals(ann.FillColor, "none", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(ann.FillColor, "transparent", StringComparison.OrdinalIgnoreCase);
        var fillBtn = MakeShapeColorButton(fillNone ? null : fillHex ?? "#93C5FD", fillNone, "Warna isi. Klik untuk memilih.");
        // The callback pushes history before SetFill, so undo returns to the colour shown before
        // the pick.
        var fillPopup = AttachShapeColorPopup(fillBtn, fillHex ?? "#93C5FD", hex =>
        {
            PushDesignHistory();
            editor.SetFill(hex);
        });
        row.Children.Add(fillBtn);
        // The popup sits in a zero-size Border so it joins the row's visual tree without taking
        // layout space.
        row.Children.Add(new Border { Width = 0, Height = 0, Child = fillPopup });

        // 'Tanpa' (No Fill)
        var noneBtn = new Button
        {
            Content = "Tanpa",
            Height = 24,
            MinWidth = 48,
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 11,
            Cursor = _canEdit ? Cursors.Hand : Cursors.Arrow,
            Background = fillNone ? Hex("#1E293B") : ThemeInputBg(),
            Foreground = fillNone ? Brushes.White : ThemeText(),
            BorderBrush = ThemeInputBorder(),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 0, 6, 0),
            IsEnabled = _canEdit,
            ToolTip = "Tanpa isi (hanya outline)"
        };
        // Click handlers run in the order they were added, so the history snapshot is taken before
        // OnNoFillClick changes the fill.
        noneBtn.Click += (_, _) => PushDesignHistory();
        noneBtn.Click += editor.OnNoFillClick;
        row.Children.Add(noneBtn);
        row.Children.Add(CorelPropSep());

        // Outline
        row.Children.Add(new TextBlock
        {
            Text = "Outline",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeMuted(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = "Warna dan tebal garis luar"
        });
        // A stroke colour that normalizes to null is shown and highlighted as the fallback hex.
        var strokeHex = NormalizeHex(ann.StrokeColor) ?? "#2563EB";
        var strokeBtn = MakeShapeColorButton(strokeHex, false, "Warna outline. Klik untuk memilih.");
        var strokePopup = AttachShapeColorPopup(strokeBtn, strokeHex, hex =>
        {
            PushDesignHistory();
            editor.SetStroke(hex);
        });
        row.Children.Add(strokeBtn);
        row.Children.Add(new Border { Width = 0, Height = 0, Child = strokePopup });

        // A missing StrokeWidth starts the box at 1.8; any limit on the typed value is left to the
        // editor's focus and key handlers.
        var outlineBox = editor.CreateNumberBox(ann.StrokeWidth ?? 1.8d,
            "Ketebalan outline (0 = tanpa garis, max 24)",
            width: 52);
        // The editor keeps the box so its LostFocus and KeyDown handlers can read the typed value.
        editor.outlineBox = outlineBox;
        outlineBox.LostFocus += editor.OnOutlineLostFocus;
        outlineBox.KeyDown += editor.OnOutlineKeyDown;
        row.Children.Add(outlineBox);
        row.Children.Add(CorelPropSep());

        if (isRoundrect)
        {
            row.Children.Add(new TextBlock
            {
                Text = "Sudut",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeMuted(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "Radius sudut membulat (0–50), seperti Round corner di Corel"
            });
            // The corner box starts at 0 when CornerRadius is null, and CornerRadiusEditor reaches
            // the shared ShapeStyleEditor through its editor field.
            var cornerEditor = new CornerRadiusEditor
            {
                editor = editor,
                cornerBox = editor.CreateNumberBox(ann.CornerRadius ?? 0, "0 = siku, 50 = sangat membulat", width: 52)
            };
            var cornerBox = cornerEditor.cornerBox;
            cornerBox.LostFocus += cornerEditor.OnCornerLostFocus;
            cornerBox.KeyDown += cornerEditor.OnCornerKeyDown;
            row.Children.Add(cornerBox);
        }

        SetCorelStatus("Bentuk: atur Isi, Outline, Sudut di bar atas, atau klik warna di kanan");
    }

    /// <summary>
    /// An empty flag or a blank hex gives a white face crossed by a diagonal line; otherwise the
    /// hex becomes the background and the button has no content. Cursor and IsEnabled both follow
    /// _canEdit.
    /// </summary>
    private Button MakeShapeColorButton(string? hex, bool empty, string tip)
    {
        var btn = new Button
        {
            Width = 28,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = _canEdit ? Cursors.Hand : Cursors.Arrow,
            BorderBrush = Hex("#94A3B8"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            IsEnabled = _canEdit,
            ToolTip = tip
        };
        if (empty || string.IsNullOrWhiteSpace(hex))
        {
            var g = new Grid { Width = 26, Height = 22 };
            g.Children.Add(new Border { Background = Brushes.White });
            // The line runs from the lower-left to the upper-right corner of the 26 by 22 grid.
            g.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 2, Y1 = 20, X2 = 24, Y2 = 2,
                Stroke = Hex("#EF4444"), StrokeThickness = 1.5
            });
            btn.Content = g;
            btn.Background = Brushes.White;
        }
        else
        {
            btn.Background = Hex(hex);
            btn.Content = null;
        }
        return btn;
    }

    /// <summary>
    /// StaysOpen is false, so a click outside closes the popup. The swatch equal to the normalized
    /// currentHex, compared without regard to case, gets the darker border; a null normalization
    /// compares against the fallback hex.
    /// </summary>
    private Popup AttachShapeColorPopup(Button target, string currentHex, Action<string> onPick)
    {
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true
        };

        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8)
        };

        var grid = new WrapPanel { MaxWidth = 200 };
        var cur = NormalizeHex(currentHex) ?? "#2563EB";
        foreach (var hex in NamaColorSwatches())
        {
            var swatch = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(3),
                Background = Hex(hex),
                Margin = new Thickness(0, 0, 4, 4),
                BorderBrush = string.Equals(hex, cur, StringComparison.OrdinalIgnoreCase) ? Hex("#1D4ED8") : Hex("#94A3B8"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = hex
            };
            var pickedHex = hex;
            swatch.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the event handled stops the mouse-up from bubbling past the swatch.
                e.Handled = true;
                // The popup closes before onPick runs, so the pick's redraw does not happen under
                // an open popup.
                popup.IsOpen = false;
                onPick(pickedHex);
            };
            grid.Children.Add(swatch);
        }

        var custom = new Button
        {
            Content = "Warna lain",
            Height = 24,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 11,
            Cursor = Cursors.Hand,
            Background = Hex("#F8FAFC"),
            Foreground = Hex("#0F172A"),
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1)
        };
        custom.Click += (_, _) =>
        {
            popup.IsOpen = false;
            // The colour dialog opens seeded with the current colour; a null result leaves the
            // annotation unchanged.
            var picked = PickNamaColor(cur);
            if (picked is null) return;
            onPick(picked);
        };

        var stack = new StackPanel();
        stack.Children.Add(grid);
        stack.Children.Add(custom);
        border.Child = stack;
        popup.Child = border;

        // Each click toggles the popup; with _canEdit false the popup never opens.
        target.Click += (_, _) =>
        {
            if (!_canEdit) return;
            popup.IsOpen = !popup.IsOpen;
        };
        return popup;
    }

    /// <summary>
    /// Builds the line list for a text preview from the property controls, writing into Clone()
    /// results rather than into the baseLines entries.
    /// </summary>
    private List<NamaPreviewLine> SnapshotLinesFromProp(SpkJobItem job, List<NamaPreviewLine> baseLines,
        ComboBox fontCombo, ToggleButton boldBtn, ToggleButton italicBtn)
    {
        var lines = baseLines.Select(l => l.Clone()).ToList();
        // An empty base list gets one placeholder line so the active index below has a target.
        if (lines.Count == 0)
            lines.Add(NamaPreviewLine.FromText("Nama", CorelNamaFonts()[0], 100, true, false));
        // The active index is clamped into range: with 3 lines an index of 5 becomes 2 and a
        // negative index becomes 0.
        var ai = Math.Clamp(_activeTextLineIndex, 0, lines.Count - 1);
        // The text box content wins when it is non-blank; a missing box, null text or blank text
        // keeps the line's existing text.
        var content = _propTextContent?.Text?.Trim() ?? lines[ai].Text;
        if (string.IsNullOrWhiteSpace(content))
            content = lines[ai].Text;
        // The size keeps the line's own value, else 100 for the first line and 50 for the others.
        var sizeHint = lines[ai].Size ?? (ai == 0 ? 100 : 50);
        // The active line is replaced as a whole: the font comes from the combo if its selection
        // is a string, and an unset IsChecked counts as false.
        lines[ai] = new NamaPreviewLine
        {
            Text = content,
            Font = fontCombo.SelectedItem as string ?? lines[ai].Font ?? CorelNamaFonts()[0],
            Size = sizeHint,
            Bold = boldBtn.IsChecked == true,
            Italic = italicBtn.IsChecked == true
        };
        // Blank lines are dropped; if all are blank, one bold placeholder in the job's font, or
        // the first listed font, is returned.
        return lines.Where(l => !string.IsNullOrWhiteSpace(l.Text))
            .DefaultIfEmpty(NamaPreviewLine.FromText(
                "Nama",
                job.NamaPreviewFont ?? CorelNamaFonts()[0],
                100,
                true,
                false))
            .ToList();
    }

    /// <summary>
    /// Susunan teks per Nama: utamakan NamaLines, lalu NamaPreviewText + Subtitle.
    /// </summary>
    private static List<NamaPreviewLine> ResolveNamaLineSpecs(SpkJobItem job)
    {
        // At most 8 non-blank lines are taken, in order.
        if (job.NamaPreviewLines is { Count: > 0 })
            return job.NamaPreviewLines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Select(l => l.Clone()).Take(8).ToList();

        // Fallback dari teks campuran lama (kompatibilitas)
        var legacy = new List<NamaPreviewLine>();
        // Blank legacy text becomes "Nama". Bold holds unless NamaPreviewBold is explicitly false,
        // and italic only when it is explicitly true; a non-blank subtitle adds a second line at
        // size 50.
        var single = string.IsNullOrWhiteSpace(job.NamaPreviewText) ? "Nama" : job.NamaPreviewText.Trim();
        legacy.Add(NamaPreviewLine.FromText(single, job.NamaPreviewFont, 100, job.NamaPreviewBold != false, job.NamaPreviewItalic == true));
        if (!string.IsNullOrWhiteSpace(job.NamaPreviewSubtitle))
            legacy.Add(NamaPreviewLine.FromText(job.NamaPreviewSubtitle.Trim(), job.NamaPreviewFont, 50, job.NamaPreviewBold != false, job.NamaPreviewItalic == true));

        return legacy;
    }

    /// <summary>
    /// A logo counts as overriding exactly when its NamaLines list has entries.
    /// </summary>
    private static bool HasNamaContentOverride(SpkEditLogoEntry logo)
        => logo.NamaLines is { Count: > 0 };

    private static List<NamaPreviewLine> ResolveNamaLinesForLogo(SpkEditLogoEntry logo, SpkJobItem job)
    {
        // If every override line is blank, the result is an empty list, not the job's specs.
        if (logo.NamaLines is { Count: > 0 })
            return logo.NamaLines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Select(l => l.Clone()).Take(8).ToList();

        return ResolveNamaLineSpecs(job);
    }

    private static string ResolveNamaColorForLogo(SpkEditLogoEntry logo, SpkJobItem job)
    {
        // A blank logo colour falls through to the job; only a null job colour gives "#FFFFFF".
        if (!string.IsNullOrWhiteSpace(logo.NamaColor))
            return logo.NamaColor!;
        return job.NamaPreviewColor ?? "#FFFFFF";
    }

    private static string ResolveNamaAlignForLogo(SpkEditLogoEntry logo, SpkJobItem job)
    {
        if (!string.IsNullOrWhiteSpace(logo.NamaAlign))
            return logo.NamaAlign!;
        // The same fallback order applies to alignment, with "center" as the last default.
        return job.NamaPreviewAlign ?? "center";
    }

    /// <summary>
    /// Stores the style on this logo only: up to 8 non-blank lines, a placeholder if none remain,
    /// plus colour and alignment. The cached bitmap for logo.Key is removed before DrawLogos so the
    /// logo is rendered again, then the label, object list and style bar are refreshed.
    /// </summary>
    private void ApplyNamaContentOverrideLocal(SpkEditLogoEntry logo, string hex,
        IReadOnlyList<NamaPreviewLine> lines, string align)
    {
        PushDesignHistory();
        logo.NamaLines = lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Select(l => l.Clone()).Take(8).ToList();
        if (logo.NamaLines.Count == 0)
            logo.NamaLines.Add(NamaPreviewLine.FromText("Nama", CorelNamaFonts()[0], 100, true, false));
        logo.NamaColor = hex;
        logo.NamaAlign = align;
        _namaLocalBmp.Remove(logo.Key);
        DrawLogos();
        UpdateScaleLabel();
        RefreshCorelObjectList();
        RefreshNamaStyleBar(logo, true);
        SetCorelStatus("Teks salinan diperbarui (tidak mengubah Nama lain)");
    }

    private async Task CommitNamaStyleAsync(SpkEditLogoEntry logo, SpkJobItem job, string hex,
        IReadOnlyList<NamaPreviewLine> lines, string align = "center")
    {
        // A logo that already has its own lines keeps receiving changes locally; any other logo's
        // change goes to the job through ApplyNamaStyleAsync.
        if (HasNamaContentOverride(logo))
        {
            ApplyNamaContentOverrideLocal(logo, hex, lines, align);
            await Task.CompletedTask;
            return;
        }

        await ApplyNamaStyleAsync(job, hex, lines, align);
    }

    /// <summary>
    /// Searches jobs whose IsJasa is false, in order, for the first roster row whose trimmed Name
    /// or trimmed first Lines entry equals name without regard to case; name itself is not trimmed.
    /// </summary>
    private List<NamaPreviewLine> ResolveLineSpecsForSample(string name, SpkJobItem styleJob)
    {
        foreach (var job in _spk.Jobs.Where(x => !x.IsJasa))
        {
            var row = job.NameRoster.FirstOrDefault(r =>
                string.Equals(r.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)
                || (r.Lines is { Count: > 0 } && string.Equals(r.Lines[0].Trim(), name, StringComparison.OrdinalIgnoreCase)));
            if (row is not null)
            {
                // A row with Lines gives up to 8 trimmed non-blank entries; otherwise its Name,
                // plus Title when Title is not blank.
                var textLines = row.Lines is { Count: > 0 }
                    ? row.Lines.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Take(8).ToList()
                    : new List<string> { row.Name.Trim() }.Concat(
                        string.IsNullOrWhiteSpace(row.Title) ? Array.Empty<string>() : new[] { row.Title.Trim() }).ToList();

                // Ambil spec dari styleJob.
                var specs = ResolveNamaLineSpecs(styleJob);
                var sized = new List<NamaPreviewLine>();
                // Each text line takes the style spec at the same index; with 3 text lines and 2
                // specs, the third uses the job font, size 50 and the job's bold and italic
                // defaults.
                for (int i = 0; i < textLines.Count; i++)
                {
                    var spec = i < specs.Count ? specs[i] : null;
                    sized.Add(NamaPreviewLine.FromText(
                        textLines[i],
                        spec?.Font ?? (styleJob.NamaPreviewFont ?? CorelNamaFonts()[0]),
                        spec?.Size ?? (i == 0 ? 100 : 50),
                        spec?.Bold ?? (styleJob.NamaPreviewBold != false),
                        spec?.Italic ?? (styleJob.NamaPreviewItalic == true)));
                }
                return sized;
            }
        }
        // With no matching row the sample is one line holding name at size 100, bold and not
        // italic.
        return new List<NamaPreviewLine> { NamaPreviewLine.FromText(name, styleJob.NamaPreviewFont ?? CorelNamaFonts()[0], 100, true, false) };
    }

    /// <summary>
    /// Only the first change in a curve gesture pushes history; the debounce tick clears the flag
    /// so the next gesture pushes a new snapshot.
    /// </summary>
    private void BeginCurveHistoryOnce()
    {
        if (_curveHistoryPushed) return;
        PushDesignHistory();
        _curveHistoryPushed = true;
    }

    /// <summary>
    /// Each call replaces the pending value and callback and restarts the 280 ms timer, so only the
    /// last value after a pause is committed. The timer is created once; removing the handler
    /// before adding it keeps exactly one subscription.
    /// </summary>
    private void ScheduleCurveCommit(double curve, Func<double, Task> onCommit)
    {
        _pendingCurve = curve;
        _pendingCurveCommit = onCommit;
        _curveDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        _curveDebounce.Stop();
        _curveDebounce.Tick -= OnCurveDebounceTick;
        _curveDebounce.Tick += OnCurveDebounceTick;
        _curveDebounce.Start();
    }

    /// <summary>
    /// Stops the timer so it fires once, then takes and clears the pending callback before
    /// awaiting, so a call arriving during the commit starts a new cycle. A NaN curve or a missing
    /// callback commits nothing, and exceptions from the commit are swallowed.
    /// </summary>
    private async void OnCurveDebounceTick(object? sender, EventArgs e)
    {
        _curveDebounce?.Stop();
        var commit = _pendingCurveCommit;
        var curve = _pendingCurve;
        _pendingCurveCommit = null;
        _curveHistoryPushed = false;
        if (commit is null || double.IsNaN(curve))
            return;
        try { await commit(curve); } catch { /* ignore */ }
    }
}
