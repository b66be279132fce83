/*
 * Builds the mockup editor's narrow color palette column and its layer list, and handles renaming
 * layers and moving them to the front or back. The palette column is rebuilt on every size change.
 * Chips that fit the panel height stay in the column, and the rest move into a popup opened by the
 * ▾ button. Clicking a chip fills the selected shape or restyles the selected name mark. The layer
 * list collects placed logos and annotations of the active mockup, sorts them by Z from highest to
 * lowest, and tags each row "logo:" or "ann:" plus a key. Rename, move and list selection all read
 * that tag to find the model object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Input.StylusPlugIns;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Pemetaan logo + anotasi manual ke area mockup.</summary>
internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>Palet warna Corel: chip pertama mengisi tinggi panel; sisanya di popup ▾.</summary>
    private UIElement BuildCorelColorPalette()
    {
        // The color array is fetched once and captured by the SizeChanged handler, so every reflow
        // reuses the same list.
        var colors = NamaColorSwatches();

        // Wadah kolom palet: isi diatur ulang tiap ukuran panel berubah.
        var shown = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        // Its visibility is set by ReflowPalette, which shows it only when some chips overflow
        // into the popup.
        var more = new Button
        {
            Height = 16,
            Margin = new Thickness(2, 0, 2, 2),
            Padding = new Thickness(0),
            FontSize = 9,
            Content = "▾",
            Cursor = Cursors.Hand,
            Background = Hex(_lightTheme ? "#E5E7EB" : "#1E293B"),
            Foreground = ThemeText(),
            BorderBrush = Hex(_lightTheme ? "#CBD5E1" : "#475569"),
            BorderThickness = new Thickness(1),
            ToolTip = "Warna lainnya"
        };
        // Popup palet penuh
        var popupPanel = new WrapPanel { Width = 168, Margin = new Thickness(6) };
        // StaysOpen is false, so a click outside the popup closes it; it opens to the left of the
        // ▾ button.
        var popup = new Popup
        {
            PlacementTarget = more,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Left,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = Hex(_lightTheme ? "#FFFFFF" : "#111827"),
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = popupPanel
            }
        };
        more.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

        var paletteRow = new DockPanel();
        // The ▾ button is docked to the bottom before the chip column is added, so the column, as
        // the last child, fills the remaining height above it.
        DockPanel.SetDock(more, Dock.Bottom);
        paletteRow.Children.Add(more);
        paletteRow.Children.Add(shown);
        // Width 26 fits exactly one chip: 18 chip width + 2 chip margin + 4 horizontal padding + 1
        // left border = 25.
        var border = new Border
        {
            Width = 26,
            Background = Hex(_lightTheme ? "#F3F4F6" : "#0F172A"),
            BorderBrush = ThemePanelBorder(),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(2, 4, 2, 2),
            Child = paletteRow
        };
        // Jumlah chip terlihat selalu mengikuti tinggi panel.
        border.SizeChanged += (_, _) => ReflowPalette(shown, more, popupPanel, colors, border.ActualHeight);
        return border;
    }

    /// <summary>Hitung kapasitas baris dari tinggi panel; sisanya dipindah otomatis ke popup ▾.</summary>
    private void ReflowPalette(StackPanel shown, Button more, WrapPanel popupPanel, string[] colors, double height)
    {
        // 24 px are reserved for the ▾ button (16 height + 2 margin) and the vertical padding (4 +
        // 2), and each chip takes 20 px (16 height + 2 margin). For example, height 224 gives (224
        // − 24) / 20 = 10 chips in the column. Max keeps at least one chip visible on very short
        // panels.
        var perCol = Math.Max(1, (int)((height - 24) / 20));
        // Both containers are emptied and the chips recreated, because an element can have only
        // one parent and the split point moves with the height.
        shown.Children.Clear();
        popupPanel.Children.Clear();
        for (var i = 0; i < colors.Length; i++)
        {
            var sw = PaletteChip(colors[i]);
            if (i < perCol)
            {
                shown.Children.Add(sw);
            }
            else
            {
                popupPanel.Children.Add(sw);
            }
        }

        // The button that opens the color picker is recreated on each reflow and always added
        // after the overflow chips in the popup.
        var open = new Button
        {
            Content = "Warna lain",
            Height = 26,
            Margin = new Thickness(2, 6, 2, 2),
            FontSize = 11,
            Cursor = Cursors.Hand,
            Background = Hex(_lightTheme ? "#F8FAFC" : "#1E293B"),
            Foreground = ThemeText(),
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1)
        };
        open.Click += async (_, _) =>
        {
            // When editing is not allowed, the picker is never opened; otherwise it starts from
            // black, and a cancelled pick returns null.
            var picked = _canEdit ? PickNamaColor("#000000") : null;
            if (picked == null)
            {
                return;
            }

            await ApplyPaletteColorAsync(picked);
        };
        popupPanel.Children.Add(open);
        // The ▾ button collapses when every color fits in the column.
        more.Visibility = colors.Length > perCol ? Visibility.Visible : Visibility.Collapsed;
    }

    private Border PaletteChip(string hex)
    {
        var sw = new Border
        {
            Width = 18,
            Height = 16,
            Margin = new Thickness(1),
            Background = Hex(hex),
            BorderBrush = Hex("#64748B"),
            BorderThickness = new Thickness(1),
            Cursor = _canEdit ? Cursors.Hand : Cursors.Arrow,
            ToolTip = hex
        };
        // Click handlers are attached only in edit mode, so read-only chips just show their hex
        // tooltip.
        if (_canEdit)
        {
            sw.MouseLeftButtonUp += async (_, ev) =>
            {
                // The mouse-up is marked handled so elements further up the tree do not also react
                // to the click.
                ev.Handled = true;
                // The popup closes only when the chip sits in the popup's WrapPanel → Border →
                // Popup chain; chips in the column have a StackPanel parent and skip this step.
                if (sw.Parent is WrapPanel { Parent: Border { Parent: Popup popup } })
                {
                    popup.IsOpen = false;
                }

                await ApplyPaletteColorAsync(hex);
            };
        }

        return sw;
    }

    private async Task ApplyPaletteColorAsync(string hex)
    {
        // A selected shape annotation takes priority: only its fill changes, and any selected name
        // logo is left alone.
        var fillShape = SelectedShapeAnnotation();
        if (fillShape != null)
        {
            // If NormalizeHex returns null, the raw string is stored as given.
            fillShape.FillColor = NormalizeHex(hex) ?? hex;
            // The cached style-bar key is cleared before the forced refresh below.
            _namaStyleBarKey = null;
            DrawLogos();
            RefreshNamaStyleBar(SelectedLogo(), force: true);
            SetCorelStatus("Isi bentuk: " + (fillShape.FillColor ?? hex));
            return;
        }

        var logo = SelectedLogo();
        var job = logo == null ? null : _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
        // Without a selected logo whose job is a name mark, the color is silently ignored.
        if (logo == null || job == null || !IsNamaMark(job))
        {
            return;
        }

        // The logo's resolved lines and alignment are passed along with the new color to the
        // commit.
        await CommitNamaStyleAsync(logo, job, hex, ResolveNamaLinesForLogo(logo, job), ResolveNamaAlignForLogo(logo, job));
    }

    /// <summary>Tombol Move Backward/Forward minimalis.</summary>
    private static Button LayerOrderButton(string label, string tip)
    {
        return new Button
        {
            Content = label,
            Height = 24,
            MinWidth = 64,
            FontSize = 11,
            Cursor = Cursors.Hand,
            Background = Brushes.White,
            Foreground = Hex("#0F172A"),
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 0, 8, 0),
            ToolTip = tip
        };
    }

    /// <summary>Z bertingkat untuk lapisan gambar di kanvas: tiap tingkat z punya beberapa slot.</summary>
    private static int LayerPaintZ(int z, int slot) => 40 + (z * 3) + slot;

    /// <summary>
    /// Returns one above the highest Z among placed logos and annotations of the active mockup. The
    /// baseline is 0, so an empty mockup gives 1, and logos with Z 2 and 5 plus an annotation at 3
    /// give 6. A logo without a MockupId counts on every mockup.
    /// </summary>
    private int NextLayerZ()
    {
        var max = 0;
        var ver = _card.ActiveMockupId;
        foreach (var l in _card.LogoJobs)
        {
            if (!l.Placed)
            {
                continue;
            }

            if (l.MockupId.HasValue && ver.HasValue && l.MockupId != ver)
            {
                continue;
            }

            if (l.Z > max)
            {
                max = l.Z;
            }
        }

        foreach (var ann in _card.Annotations)
        {
            if (ver.HasValue && ann.MockupId != ver.Value)
            {
                continue;
            }

            if (ann.Z > max)
            {
                max = ann.Z;
            }
        }

        return max + 1;
    }

    private static string AnnotationKindLabel(string kind)
    {
        // Null, case and surrounding spaces are all tolerated; any kind not listed falls back to
        // "Catatan".
        return (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "rect" or "rectangle" => "Kotak",
            "ellipse" => "Lingkaran",
            "path" or "freehand" => "Freehand",
            "triangle" => "Segitiga",
            "diamond" => "Diamond",
            "roundrect" or "rounded_rect" => "Sudut tumpul",
            "star" => "Bintang",
            "text" => "Teks",
            "image" => "Gambar",
            _ => "Catatan"
        };
    }

    /// <summary>Nama layer untuk daftar Inspector Objects: nama layer → isi teks (dipotong) → jenis objek.</summary>
    private static string AnnotationListLabel(SpkMockupAnnotation ann)
    {
        // A custom layer name always wins over the text content and the kind label.
        if (!string.IsNullOrWhiteSpace(ann.LayerName))
        {
            return ann.LayerName.Trim();
        }

        if (string.Equals(ann.Kind, "text", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(ann.Text))
        {
            var t = ann.Text.Trim().Replace('\r', ' ').Replace('\n', ' ');
            // A single Replace pass can leave doubled spaces, so the loop repeats until none
            // remain. For example, "a\r\n b" becomes "a   b", then "a  b", then "a b".
            while (t.Contains("  ", StringComparison.Ordinal))
            {
                t = t.Replace("  ", " ", StringComparison.Ordinal);
            }

            // The label is cut to 28 characters plus an ellipsis, 29 characters in all.
            if (t.Length > 28)
            {
                t = t[..28] + "…";
            }

            return t;
        }

        return AnnotationKindLabel(ann.Kind);
    }

    /// <summary>Label default layer logo di Inspector Objects (teks nama atau nama job logo).</summary>
    private string LogoLayerFallback(SpkEditLogoEntry logo)
    {
        var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
        if (IsNamaMark(job) && job != null)
        {
            // The first override line is used when the logo has its own name content; otherwise
            // the job's preview text is used.
            var raw = HasNamaContentOverride(logo) ? (logo.NamaLines[0].Text ?? "").Trim() : (job.NamaPreviewText ?? "").Trim();
            raw = raw.Replace('\r', ' ').Replace('\n', ' ');
            if (raw.Length == 0)
            {
                return "Nama";
            }

            return raw.Length > 28 ? raw[..28] + "…" : raw;
        }

        // Non-name logos show the job name, or "Logo" when the job is missing or its name is
        // blank.
        return !string.IsNullOrWhiteSpace(job?.Name) ? job.Name! : "Logo";
    }

    /// <summary>Inspector Objects: semua logo + layer gambar bebas, urut z menurun (atas = paling depan, gaya Corel).</summary>
    private void RefreshCorelObjectList()
    {
        if (_objectList == null || !IsApkDesain)
        {
            return;
        }

        // The handler is detached while the items are rebuilt, so clearing the list and setting
        // IsSelected do not feed selection changes back into the canvas; it is reattached at the
        // end.
        _objectList.SelectionChanged -= ObjectListOnSelectionChanged;
        _objectList.Items.Clear();

        // Seq records insertion order, with logos first and then annotations, and is used to break
        // ties between equal Z values.
        var rows = new List<(string Tag, string Name, int Z, int Seq, bool Selected)>();
        var seq = 0;
        var ver = _card.ActiveMockupId;
        foreach (var l in _card.LogoJobs.Where(l => l.Placed))
        {
            if (ver.HasValue && l.MockupId.HasValue && l.MockupId != ver)
            {
                continue;
            }

            var customName = string.IsNullOrWhiteSpace(l.LayerName) ? null : l.LayerName.Trim();
            rows.Add(("logo:" + l.Key, customName ?? LogoLayerFallback(l), l.Z, seq++, IsLogoSelected(l.Key)));
        }

        foreach (var ann in _card.Annotations)
        {
            if (ver.HasValue && ann.MockupId != ver)
            {
                continue;
            }

            rows.Add(("ann:" + ann.Id, AnnotationListLabel(ann), ann.Z, seq++, IsAnnSelected(ann.Id)));
        }

        var labelCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Higher Z comes first. At equal Z, later rows come first, so an annotation is listed
        // above a logo with the same Z.
        var ordered = rows.OrderByDescending(r => r.Z).ThenByDescending(r => r.Seq);
        foreach (var (tag, name, z, _, isSelected) in ordered)
        {
            // Duplicate labels are numbered case-insensitively in display order: the topmost keeps
            // its plain name, and the next becomes "Nama 2", then "Nama 3".
            labelCount.TryGetValue(name, out var n0);
            n0++;
            labelCount[name] = n0;
            var label = n0 == 1 ? name : name + " " + n0;
            // Only the primary selection is ListBox-selected; other selected objects are marked by
            // the background alone.
            var isPrimary = tag == PrimarySelectionTag();
            // Objek terpilih selain seleksi utama diberi latar penanda.
            _objectList.Items.Add(new ListBoxItem
            {
                Content = label,
                Tag = tag,
                Foreground = ThemeText(),
                Background = isSelected && !isPrimary
                    ? Hex(_lightTheme ? "#E2E8F0" : "#334155")
                    : (Brush)Brushes.Transparent,
                IsSelected = isPrimary
            });
        }

        _objectList.SelectionChanged += ObjectListOnSelectionChanged;
    }

    /// <summary>Ganti nama layer objek terpilih (Corel: klik ganda baris di Inspector Objects) — tampilan di daftar saja, tulisan di kanvas tak berubah.</summary>
    private void RenameSelectedLayer()
    {
        // The dialog starts from the displayed label, which may include a duplicate suffix such as
        // "Nama 2".
        if (!_canEdit || _objectList?.SelectedItem is not ListBoxItem { Tag: string key, Content: string current })
        {
            return;
        }

        var text = PromptObjectName(current, "Ganti nama layer");
        // A cancelled dialog, blank text or an unchanged name leaves the model untouched.
        if (text == null || text == current)
        {
            return;
        }

        if (key.StartsWith("logo:", StringComparison.Ordinal))
        {
            // key[5..] strips the "logo:" prefix to get the logo key.
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == key[5..]);
            if (logo == null)
            {
                return;
            }

            logo.LayerName = text;
        }
        else if (key.StartsWith("ann:", StringComparison.Ordinal))
        {
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == key[4..]);
            if (ann == null)
            {
                return;
            }

            ann.LayerName = text;
        }
        else
        {
            return;
        }

        // Only the list is rebuilt; the canvas is not redrawn because layer names are not painted.
        RefreshCorelObjectList();
        SetCorelStatus("Nama layer diganti. Tulisan di kanvas tidak berubah.");
    }

    /// <summary>Pindahkan objek terpilih di Inspector Objects ke paling depan/belakang.</summary>
    private void MoveSelectedLayer(bool forward)
    {
        if (!_canEdit || _objectList?.SelectedItem is not ListBoxItem { Tag: string key })
        {
            return;
        }

        // The Z values are gathered with the same mockup filter as the list, so the range covers
        // only objects in the active mockup.
        var ver = _card.ActiveMockupId;
        var zs = new List<int>();
        foreach (var l in _card.LogoJobs.Where(l => l.Placed))
        {
            if (ver.HasValue && l.MockupId.HasValue && l.MockupId != ver)
            {
                continue;
            }

            zs.Add(l.Z);
        }

        foreach (var ann in _card.Annotations)
        {
            if (ver.HasValue && ann.MockupId != ver)
            {
                continue;
            }

            zs.Add(ann.Z);
        }

        if (zs.Count == 0)
        {
            return;
        }

        // The new Z goes one past the current extreme. For Zs 1, 4 and 7, forward gives 8 and
        // backward gives 0. Because the selected object's own Z is included, an object already in
        // front still moves up by one, and backward values can go negative.
        var newZ = forward ? zs.Max() + 1 : zs.Min() - 1;
        if (key.StartsWith("logo:", StringComparison.Ordinal))
        {
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == key[5..]);
            if (logo == null)
            {
                return;
            }

            logo.Z = newZ;
        }
        else if (key.StartsWith("ann:", StringComparison.Ordinal))
        {
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == key[4..]);
            if (ann == null)
            {
                return;
            }

            ann.Z = newZ;
        }
        else
        {
            return;
        }

        // The canvas is redrawn for the new paint order, then the list is rebuilt so it re-sorts
        // by Z.
        DrawLogos();
        RefreshCorelObjectList();
        SetCorelStatus(forward ? "Layer dipindah ke depan." : "Layer dipindah ke belakang.");
    }

    /// <summary>Dialog kecil 1-baris untuk nama/nama-layer-baru (style Corel ringan).</summary>
    private string? PromptObjectName(string current, string title)
    {
        // The dialog is modal and owned by this window, so it stays centered over the editor.
        var win = new Window
        {
            Title = title,
            Width = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White
        };
        var box = new TextBox { Text = current, Margin = new Thickness(16, 16, 16, 8), Height = 36, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 14 };
        string? result = null;
        var ok = new Button
        {
            Content = "Simpan",
            Width = 90,
            Height = 32,
            Margin = new Thickness(0, 0, 16, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Hex("#2563EB"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        ok.Click += (_, _) =>
        {
            // The text is trimmed on Save, and only Save sets DialogResult to true; closing the
            // window leaves the result null.
            result = box.Text.Trim();
            win.DialogResult = true;
        };
        win.Content = new StackPanel { Children = { box, ok } };
        win.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        // Returns null when the dialog is cancelled or the trimmed text is empty.
        return win.ShowDialog() == true && !string.IsNullOrWhiteSpace(result) ? result : null;
    }

    private void ObjectListOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_objectList?.SelectedItem is not ListBoxItem { Tag: string tag })
        {
            return;
        }

        // Holding Ctrl adds to the current selection instead of replacing it.
        var augment = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (tag.StartsWith("logo:", StringComparison.Ordinal))
        {
            SelectLogoKey(tag["logo:".Length..], augment);
        }
        else if (tag.StartsWith("ann:", StringComparison.Ordinal))
        {
            SelectAnnId(tag["ann:".Length..], augment);
        }
        else
        {
            return;
        }

        // After the selection changes, the tool switches to Pick, and the toolbox, canvas, scale
        // label, property bar, name style bar and status are refreshed in turn.
        _corelTool = CorelTool.Pick;
        RebuildToolboxButtons();
        DrawLogos();
        UpdateScaleLabel();
        RefreshCorelPropertyBar();
        RefreshNamaStyleBar(SelectedLogo(), force: true);
        UpdateSelectionStatus();
    }
}
