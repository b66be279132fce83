/*
 * Builds the name-style toolbar for a job in the Studio detail view and saves each choice through
 * the API. The toolbar has a font picker, a sample-text picker and a colour button whose popup
 * offers palette swatches or a modal RGB slider dialog. Every change goes through
 * SetNamaStyleAsync. That method first saves any roster drafts the user has typed, then sends the
 * colour, font and sample text, and reloads the view. ReadStudioRosterRows turns the roster
 * editor's grids back into rows, and the hex helpers move colours between "#RRGGBB" text and R/G/B
 * integers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Bravatix.Native.Models;
using StackPanel    = System.Windows.Controls.StackPanel;
using MediaBrushes  = System.Windows.Media.Brushes;
using MediaColors   = System.Windows.Media.Colors;
using MediaColorCls = System.Windows.Media.ColorConverter;

namespace Bravatix.Native.Views;

public partial class SpkStudioDetailView
{
    private UIElement BuildNamaStyleControls(SpkJobItem job)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

        // A blank saved font falls back to the first entry of CorelNamaFonts, which is "Arial
        // Black".
        var currentFont = string.IsNullOrWhiteSpace(job.NamaPreviewFont)
            ? CorelNamaFonts()[0]
            : job.NamaPreviewFont.Trim();
        var fontCombo = new ComboBox
        {
            Width = 150,
            Height = 28,
            FontSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Font Corel untuk nama di baju (disimpan buat desainer).",
        };
        foreach (var f in CorelNamaFonts())
            fontCombo.Items.Add(f);
        // A saved font that is not in the built-in list goes to the top, so the combo can still
        // show it as selected.
        if (!fontCombo.Items.Contains(currentFont))
            fontCombo.Items.Insert(0, currentFont);
        fontCombo.SelectedItem = currentFont;
        var suppressFont = false;
        fontCombo.SelectionChanged += async (_, _) =>
        {
            if (suppressFont || fontCombo.SelectedItem is not string selected)
                return;
            // Choosing the font that is already saved sends nothing, and the comparison ignores
            // case.
            if (string.Equals(selected, currentFont, StringComparison.OrdinalIgnoreCase))
                return;
            // Only the font changes here: the job's saved colour (or white) and its saved preview
            // text are sent unchanged.
            await SetNamaStyleAsync(job, job.NamaPreviewColor ?? "#FFFFFF", selected, job.NamaPreviewText);
        };
        panel.Children.Add(fontCombo);

        var sampleOptions = CollectStudioNamaSampleOptions();
        var currentText = string.IsNullOrWhiteSpace(job.NamaPreviewText) ? "Nama" : job.NamaPreviewText.Trim();
        // The options list always starts with "Nama", so a custom saved text is inserted right
        // after it at index 1. Insert(1) is valid even when the list holds only "Nama".
        if (!sampleOptions.Any(o => string.Equals(o, currentText, StringComparison.OrdinalIgnoreCase)))
            sampleOptions.Insert(1, currentText);
        var textCombo = new ComboBox
        {
            Width = 100,
            Height = 28,
            FontSize = 11,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Teks contoh di mockup (bukan semua nama — 1 contoh saja).",
        };
        foreach (var opt in sampleOptions)
            textCombo.Items.Add(opt);
        // The selected item is picked from the list itself so its stored casing wins. If the list
        // somehow lacks the text, the first option ("Nama") is used.
        textCombo.SelectedItem = sampleOptions.FirstOrDefault(o =>
            string.Equals(o, currentText, StringComparison.OrdinalIgnoreCase)) ?? sampleOptions[0];
        var suppressText = false;
        textCombo.SelectionChanged += async (_, _) =>
        {
            if (suppressText || textCombo.SelectedItem is not string text)
                return;
            if (string.Equals(text, currentText, StringComparison.OrdinalIgnoreCase))
                return;
            // This sends the font captured when the toolbar was built, not a font chosen in the
            // other combo since then. Each save reloads the view, which rebuilds the toolbar with
            // fresh values.
            await SetNamaStyleAsync(job, job.NamaPreviewColor ?? "#FFFFFF", currentFont, text);
        };
        panel.Children.Add(textCombo);

        // NormalizeHex returns null for anything that is not 3 or 6 digits after "#", so such
        // values show as white.
        var current = NormalizeHex(job.NamaPreviewColor) ?? "#FFFFFF";
        var trigger = new Button
        {
            Height = 28,
            Padding = new Thickness(8, 0, 10, 0),
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = MediaBrushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            ToolTip = "Pilih warna nama",
        };
        var triggerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var colorDot = new Border
        {
            Width = 14, Height = 14,
            CornerRadius = new CornerRadius(3),
            Background = Hex(current),
            BorderBrush = Hex("#94A3B8"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        triggerPanel.Children.Add(colorDot);
        triggerPanel.Children.Add(new TextBlock
        {
            Text = "Warna",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Hex("#0F172A"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        trigger.Content = triggerPanel;

        // StaysOpen = false closes the popup when the user clicks outside it. AllowsTransparency
        // lets the rounded border and drop shadow show.
        var popup = new Popup
        {
            PlacementTarget = trigger,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        var popupBorder = new Border
        {
            Background = MediaBrushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 4, 0, 0),
            MaxWidth = 280,
            Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 2,
                Opacity = 0.18,
                Color = System.Windows.Media.Colors.Black,
            },
        };
        var popupPanel = new StackPanel();
        popupPanel.Children.Add(new TextBlock
        {
            Text = "Pilih warna",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Hex("#334155"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        var swatches = new WrapPanel();
        var palette = NamaColorSwatches();
        for (var i = 0; i < palette.Length; i++)
        {
            var hex = palette[i];
            // The highlighted swatch is the palette entry equal to the normalised current colour,
            // ignoring case. It gets a blue border 2 wide, while the others have a grey border 1
            // wide.
            var selected = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                Background = Hex(hex),
                BorderBrush = selected ? Hex("#0EA5E9") : Hex("#D1D5DB"),
                BorderThickness = new Thickness(selected ? 2 : 1),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = hex,
            };
            // Each swatch's handler captures the hex declared inside the loop, so every swatch
            // saves its own colour.
            swatch.MouseLeftButtonUp += async (_, e) =>
            {
                // Marking the click handled stops it from reaching the elements underneath the
                // popup.
                e.Handled = true;
                popup.IsOpen = false;
                await SetNamaStyleAsync(job, hex, currentFont, currentText);
            };
            swatches.Children.Add(swatch);
        }
        popupPanel.Children.Add(swatches);
        var customBtn = Pill("Warna bebas…", "#0F172A", true);
        customBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        customBtn.Click += async (_, _) =>
        {
            popup.IsOpen = false;
            // The dialog blocks until closed and returns null on Batal or on closing the window,
            // in which case nothing is saved.
            var custom = PickNamaColor(current);
            if (custom != null)
                await SetNamaStyleAsync(job, custom, currentFont, currentText);
        };
        popupPanel.Children.Add(customBtn);
        popupBorder.Child = popupPanel;
        popup.Child = popupBorder;
        // The colour button toggles the popup, so a second click closes it again.
        trigger.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

        panel.Children.Add(trigger);
        // The popup is placed inside a zero-size Border so it is part of the panel without taking
        // any layout space.
        panel.Children.Add(new Border { Width = 0, Height = 0, Child = popup });
        return panel;
    }

    private static string[] CorelNamaFonts() =>
    [
        "Arial Black",
        "Impact",
        "Arial",
        "Arial Narrow",
        "Agency FB",
        "Bahnschrift",
        "Bauhaus 93",
        "Britannic Bold",
        "Century Gothic",
        "Copperplate Gothic Bold",
        "Eras Bold ITC",
        "Franklin Gothic Heavy",
        "Gill Sans Ultra Bold",
        "Haettenschweiler",
        "Playbill",
        "Rockwell Extra Bold",
        "Showcard Gothic",
        "Stencil",
        "Times New Roman",
        "Verdana",
    ];

    /// <summary>
    /// Shows a modal dialog with three 0–255 sliders that starts from currentHex. It returns the
    /// chosen "#RRGGBB" text, or null if the user cancels or closes the window.
    /// </summary>
    private string? PickNamaColor(string currentHex)
    {
        var win = new Window
        {
            Title = "Warna nama",
            Width = 420, Height = 280, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Window.GetWindow(this), ResizeMode = ResizeMode.NoResize,
            Background = MediaBrushes.White,
        };
        string? result = null;
        // The channel values live in locals that the slider callbacks update and that Refresh and
        // the OK button read.
        var (rr, gg, bb) = HexToRgb(currentHex);
        var preview = new Border { Width = 56, Height = 28, CornerRadius = new CornerRadius(4), BorderBrush = Hex("#D1D5DB"), BorderThickness = new Thickness(1), Background = Hex(RgbToHex(rr, gg, bb)) };
        var hexLabel = new TextBlock { Text = RgbToHex(rr, gg, bb), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        Slider MakeSlider(double v, Action<int> cb)
        {
            // Snapping to ticks of 1 keeps each slider on whole numbers, so the cast to int loses
            // nothing.
            var s = new Slider { Minimum = 0, Maximum = 255, Value = v, Width = 220, TickFrequency = 1, IsSnapToTickEnabled = true };
            // The handler is attached after Value is set in the initializer, so building the
            // slider does not run Refresh.
            s.ValueChanged += (_, _) => cb((int)s.Value);
            return s;
        }
        var rs = MakeSlider(rr, v => { rr = v; Refresh(); });
        var gs = MakeSlider(gg, v => { gg = v; Refresh(); });
        var bs = MakeSlider(bb, v => { bb = v; Refresh(); });
        StackPanel RowOf(string label, Slider slider)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new TextBlock { Text = label, Width = 18, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontWeight = FontWeights.Bold });
            row.Children.Add(slider);
            return row;
        }
        void Refresh() { var hex = RgbToHex(rr, gg, bb); preview.Background = Hex(hex); hexLabel.Text = hex; }
        var ok = Pill("Pakai warna", "#0EA5E9", true);
        // The result is only set by this button. Closing the window any other way leaves it null.
        ok.Click += (_, _) => { result = RgbToHex(rr, gg, bb); win.Close(); };
        var cancel = Outline("Batal");
        cancel.Click += (_, _) => { result = null; win.Close(); };
        var previewRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 12) };
        previewRow.Children.Add(preview);
        previewRow.Children.Add(hexLabel);
        var buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttonRow.Children.Add(ok);
        buttonRow.Children.Add(cancel);
        win.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = "Geser R / G / B atau pilih palet di Studio.", Foreground = Hex("#6B7280"), Margin = new Thickness(0, 0, 0, 10) },
                RowOf("R", rs),
                RowOf("G", gs),
                RowOf("B", bs),
                previewRow,
                buttonRow,
            },
        };
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Parses "#RGB" or "#RRGGBB", with or without "#", into channel values. "#0EA5E9" gives (14,
    /// 165, 233), and "#abc" is expanded to "aabbcc" first. Any other length gives white, (255,
    /// 255, 255). Non-hex characters make Convert.ToInt32 throw.
    /// </summary>
    private static (int R, int G, int B) HexToRgb(string hex)
    {
        var h = hex.Trim().TrimStart('#');
        if (h.Length == 3) h = $"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        if (h.Length != 6) return (255, 255, 255);
        return (Convert.ToInt32(h.Substring(0, 2), 16),
                Convert.ToInt32(h.Substring(2, 2), 16),
                Convert.ToInt32(h.Substring(4, 2), 16));
    }

    /// <summary>
    /// Each channel is clamped to 0–255 and written as two uppercase hex digits. (14, 165, 233)
    /// gives "#0EA5E9", and 300 becomes "FF".
    /// </summary>
    private static string RgbToHex(int r, int g, int b)
        => "#" + Math.Clamp(r, 0, 255).ToString("X2")
             + Math.Clamp(g, 0, 255).ToString("X2")
             + Math.Clamp(b, 0, 255).ToString("X2");

    /// <summary>
    /// Gathers sample-text choices: "Nama" always comes first, then each non-blank roster name from
    /// the SPK's non-jasa jobs. Names are compared without case and only the first spelling is
    /// kept. With no SPK loaded, only "Nama" is returned.
    /// </summary>
    private List<string> CollectStudioNamaSampleOptions()
    {
        var list = new List<string> { "Nama" };
        if (_spk is null)
            return list;
        foreach (var job in _spk.Jobs.Where(j => !j.IsJasa))
            foreach (var row in job.NameRoster)
            {
                var name = (row.Name ?? "").Trim();
                if (name.Length == 0)
                    continue;
                if (!list.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                    list.Add(name);
            }
        return list;
    }

    private async Task SetNamaStyleAsync(SpkJobItem job, string hex, string font, string? text = null)
    {
        try
        {
            // Roster drafts are saved first, because the reload below rebuilds the view and would
            // discard text not yet saved.
            await FlushNameRosterDraftAsync();
            // The "nama" mark gets the colour, font and text. The text falls back from the
            // argument to the job's saved text and then to "Nama".
            await App.Api.UpdateSpkStudioJasaMarkAsync(
                _spk!.Id,
                job.Id,
                "nama",
                hex,
                font,
                text ?? job.NamaPreviewText ?? "Nama",
                null,
                null,
                null,
                null,
                null,
                null);
            // The roster section is set to stay open, so the user does not lose their place when
            // the view reloads.
            _nameRosterExpanded = true;
            await ReloadAsync(quiet: true);
        }
        catch (Exception ex)
        {
            // Any failure in the flush, the update or the reload is shown as an error message and
            // is not rethrown.
            Flash(ex.Message, error: true);
        }
    }

    private async Task FlushNameRosterDraftAsync()
    {
        // Nothing is sent when editing is not allowed, no SPK is loaded, or no roster editors are
        // registered.
        if (!_canEdit || _spk is null || _nameRosterHosts is null || _nameRosterHosts.Count == 0)
            return;
        // The loop runs over a ToList copy, so the host collection can change during the awaits
        // without breaking it.
        foreach (var (job, host) in _nameRosterHosts.ToList())
        {
            try
            {
                var rows = ReadStudioRosterRows(host, SizeForJob(job));
                // An editor with no filled-in rows is skipped, so an empty editor is never sent.
                if (rows.Count == 0)
                    continue;
                // Each job is saved on its own, and an error for one job is ignored so the others
                // still get saved.
                await App.Api.UpdateSpkJobNameRosterAsync(_spk.Id, job.Id, rows);
            }
            catch
            {
                // abaikan draft parsial
            }
        }
    }

    /// <summary>
    /// Changes only the colour, keeping the job's saved font (or "Arial Black") and its saved
    /// preview text.
    /// </summary>
    private async Task SetNamaColorAsync(SpkJobItem job, string hex) =>
        await SetNamaStyleAsync(job, hex, job.NamaPreviewFont ?? CorelNamaFonts()[0], job.NamaPreviewText);

    private static string[] NamaColorSwatches() =>
    [
        "#FFFFFF", "#000000", "#F8FAFC", "#E5E7EB",
        "#FACC15", "#F97316", "#EF4444", "#BE123C",
        "#EC4899", "#A855F7", "#2563EB", "#0EA5E9",
        "#22C55E", "#166534", "#78350F", "#C4A35A",
    ];

    /// <summary>
    /// Trims the value, adds a missing "#" and uppercases it. "abc" gives "#ABC", and "#12345"
    /// gives null because its length is neither 4 nor 7. Only the length is checked, not the digits
    /// themselves.
    /// </summary>
    private static string? NormalizeHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var t = hex.Trim();
        if (!t.StartsWith('#')) t = "#" + t;
        return t.Length is 4 or 7 ? t.ToUpperInvariant() : null;
    }

    /// <summary>
    /// The default size for new roster rows: UkuranSummary first, then Unit. A blank value or a "-"
    /// or "—" placeholder is passed over, and if neither is usable the result is "".
    /// </summary>
    private static string SizeForJob(SpkJobItem job)
    {
        foreach (var candidate in new[] { job.UkuranSummary, job.Unit })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && candidate != "-" && candidate != "—")
                return candidate.Trim();
        }
        return "";
    }

    /// <summary>Baris daftar nama dari editor Studio (satu Grid per orang, baris kedua dipisah " / ").</summary>
    private static List<NameRosterRow> ReadStudioRosterRows(Panel host, string jobSize)
    {
        var rows = new List<NameRosterRow>();
        // Only Grid children count as person rows. Inside each grid, the text comes from the
        // TextBox tagged "roster-line", and a row with blank text is skipped.
        foreach (var grid in host.Children.OfType<Grid>())
        {
            var box = grid.Children.OfType<TextBox>().FirstOrDefault(t => Equals(t.Tag, "roster-line"));
            var text = box?.Text?.Trim() ?? "";
            if (text.Length == 0) continue;
            // "Budi / Kapten" splits into ["Budi", "Kapten"], so Name is "Budi" and Title is
            // "Kapten". A single part leaves Title null.
            var lines = text.Split(" / ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // A row already stored on the grid's Tag is updated in place and keeps its Id, Size
            // and Qty. Otherwise a new row is created.
            var row = grid.Tag as NameRosterRow ?? new NameRosterRow();
            if (string.IsNullOrWhiteSpace(row.Id))
                row.Id = Guid.NewGuid().ToString("N");
            row.Lines = lines;
            row.Name = lines[0];
            row.Title = lines.Count > 1 ? lines[1] : null;
            if (string.IsNullOrWhiteSpace(row.Size))
                row.Size = jobSize;
            // Qty is raised to at least 1, so a zero or negative value becomes 1.
            row.Qty = Math.Max(1, row.Qty);
            rows.Add(row);
        }
        return rows;
    }
}
