/*
 * Edits the layout of one SPK: it reads name-roster rows back from the editor's controls, builds
 * the mockup sample picker, attaches jobs and notes to the selected size card, and saves the
 * layout. Two fields hold the shared state: _spk is the loaded SPK detail and _cards is the
 * editable list of layout cards. Each Assign method changes only the currently selected card, then
 * calls SyncPanelSelections and RebuildUi so the screen matches the data. SaveAsync sends _cards
 * to the API, and ApplySaved replaces both _spk and _cards with cloned copies of the server's
 * answer before rebuilding. Feedback goes through Flash, which shows one message at a time.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Full SPK editor — mockups, design assignments, notes.
/// </summary>
public sealed partial class SpkEditView : UserControl
{
    /// <summary>
    /// Turns each roster row in host back into a NameRosterRow. A row is either a Grid placed
    /// directly in host or a non-Grid panel that wraps a Grid tagged with a NameRosterRow. Rows
    /// with no non-blank lines are dropped. Every kept row gets the normalized job size and a
    /// quantity of 1, whatever it held before.
    /// </summary>
    private static List<NameRosterRow> ReadEditRosterRows(Panel host, string? jobSize)
    {
        var defSz = NormalizeGarmentSize(jobSize);
        var rows = new List<NameRosterRow>();
        foreach (var child in host.Children)
        {
            var grid = child as Grid;
            var panel = child as Panel;
            // Grid is itself a Panel, so this branch only runs for wrappers that are not Grids.
            if (panel != null && grid == null)
                grid = panel.Children.OfType<Grid>()
                    .FirstOrDefault(g => g.Tag is NameRosterRow);
            if (grid == null) continue;
            var sp = grid.Children.OfType<StackPanel>()
                .FirstOrDefault(p => Equals(p.Tag, "roster-lines"));
            var lines = new List<string>();
            if (sp != null)
            {
                foreach (var tb in sp.Children.OfType<TextBox>()
                    .Where(t => Equals(t.Tag, "roster-line")))
                {
                    var v = tb.Text?.Trim() ?? "";
                    if (v.Length > 0) lines.Add(v);
                }
                // Compat: baris lama = satu TextBox per Grid
                if (lines.Count == 0)
                {
                    foreach (var rowGrid in sp.Children.OfType<Grid>())
                    {
                        var tb = rowGrid.Children.OfType<TextBox>()
                            .FirstOrDefault(t => Equals(t.Tag, "roster-line"));
                        var v = tb?.Text?.Trim() ?? "";
                        if (v.Length > 0) lines.Add(v);
                    }
                }
            }
            if (lines.Count == 0) continue;

            // The NameRosterRow held in the tag is changed in place, so the object shown in the UI
            // and the returned row are the same instance. Only a row with a blank Id gets a new
            // one.
            var row = (grid.Tag as NameRosterRow) ?? new NameRosterRow();
            if (string.IsNullOrWhiteSpace(row.Id))
                row.Id = Guid.NewGuid().ToString("N");
            row.Lines = lines;
            // For example, the lines ["ANDI", "10"] give Name "ANDI" and Title "10". A single line
            // leaves Title null.
            row.Name = lines[0];
            row.Title = lines.Count > 1 ? lines[1] : null;
            row.Size = defSz;
            row.Qty = 1;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Semua asset pack desainer dari setiap job jasa (flat mockup mahasiswa = mockup persis).</summary>
    private List<(SpkJobItem Job, DesignerResultFileItem File)> CollectAllDesignerPackFiles()
    {
        // With no SPK loaded there are no packs, so the picker offers only the fixed "Nama" entry
        // and the passed job's own files.
        if (_spk == null)
            return [];
        return _spk.Jobs
            .Where(j => j.IsJasa)
            .SelectMany(j => j.ResultFiles
                .Where(f => f.HasFile)
                .Select(f => (Job: j, File: f)))
            .ToList();
    }

    /// <summary>Opsi «Contoh mockup»: Nama + semua file dari <b>semua</b> pack desainer (flat persis, tanpa scaler).</summary>
    private List<(string Label, string Mode, string? FileId, int? JobId)> CollectMockupSampleOptions(
        SpkJobItem jasaJob)
    {
        // "Nama" is always the first option. The file options follow it, deduplicated by file Id
        // with an ordinal comparison.
        var opts = new List<(string, string, string?, int?)>
        {
            ("Nama", "sample_text", null, null),
        };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (job, f) in CollectAllDesignerPackFiles())
        {
            if (!seen.Add(f.Id)) continue;
            var label = !string.IsNullOrWhiteSpace(f.Label) ? f.Label! : (f.FileName ?? "File");
            opts.Add((label, "designer_file", f.Id, job.Id));
        }
        // Adds files from the passed job that the pack-wide pass did not already collect, for
        // example when _spk is null. Duplicates keep the job Id from the first pass.
        foreach (var f in jasaJob.ResultFiles.Where(x => x.HasFile))
        {
            if (!seen.Add(f.Id)) continue;
            var label = !string.IsNullOrWhiteSpace(f.Label) ? f.Label! : (f.FileName ?? "File");
            opts.Add((label, "designer_file", f.Id, jasaJob.Id));
        }
        return opts;
    }

    /// <summary>Daftar baris nama dari Nama CS / Excel (bukan hanya lines di layout).</summary>
    private List<string> ResolveEditLines(string name)
    {
        if (_spk == null)
            return [name];
        // Only non-jasa jobs are searched, in job order, and the first matching roster row wins. A
        // row matches on its trimmed Name or its trimmed first line, ignoring case. The name
        // argument itself is not trimmed before the comparison.
        foreach (var job in _spk.Jobs.Where(j => !j.IsJasa))
        {
            var row = job.NameRoster.FirstOrDefault(r =>
                string.Equals(r.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)
                || (r.Lines is { Count: > 0 }
                    && string.Equals(r.Lines[0].Trim(), name, StringComparison.OrdinalIgnoreCase)));
            if (row != null)
                return ResolveRosterLines(row)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .ToList();
        }
        // When nothing matches, the name is returned as a single line.
        return [name];
    }

    private UIElement BuildNamaSamplePicker(SpkJobItem job)
    {
        var options = CollectMockupSampleOptions(job);
        var mode = job.MockupPreviewMode ?? "sample_text";
        var fileId = job.MockupPreviewFileId;

        // Encodes an option as a unique string used to find it again later, such as
        // "designer_file|abc|12" or "sample_text|Nama". A null JobId falls back to this job's Id.
        string Tag((string Label, string Mode, string? FileId, int? JobId) o) =>
            o.Mode == "designer_file"
                ? "designer_file|" + o.FileId + "|" + (o.JobId ?? job.Id)
                : "sample_text|" + o.Label;

        var combo = new ComboBox
        {
            MinHeight = 32,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ToolTip = "Contoh mockup: Teks «Nama» atau salah satu file asli dari pack desainer.",
        };

        ComboBoxItem? select = null;
        foreach (var o in options)
        {
            var item = new ComboBoxItem
            {
                Content = o.Label,
                Tag = Tag(o),
                MinHeight = 28,
                Padding = new Thickness(8, 4, 8, 4),
            };
            combo.Items.Add(item);
            // A designer file is preselected only when the job's saved mode is designer_file and
            // the file Id matches. Otherwise the "Nama" entry is chosen. If the saved file is no
            // longer offered, the first item is used.
            if (o.Mode == "designer_file" && mode == "designer_file"
                && string.Equals(o.FileId, fileId, StringComparison.Ordinal))
                select = item;
            else if (o.Mode == "sample_text" && mode != "designer_file"
                     && string.Equals(o.Label, "Nama", StringComparison.OrdinalIgnoreCase) && select == null)
                select = item;
        }

        if (select == null && combo.Items.Count > 0)
            select = combo.Items[0] as ComboBoxItem;
        // The selection is set before the handlers are attached, so building the picker does not
        // trigger a save.
        combo.SelectedItem = select;

        // Pilihan disimpan ke server (pratinjau mockup / teks contoh Nama) lewat MockupSampleSelection.
        var selection = new MockupSampleSelection
        {
            view = this,
            combo = combo,
            job = job,
            select = select,
        };

        // Skips while the dropdown is open, so browsing the list does not save anything; the
        // DropDownClosed handler then applies the final choice. The ReferenceEquals test stops the
        // same item from being saved twice when both events fire for one choice.
        async Task Apply()
        {
            if (selection.suppress || combo.IsDropDownOpen
                || combo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag
                || ReferenceEquals(item, selection.select))
                return;
            var o = options.FirstOrDefault(x => Tag(x) == tag);
            if (o == default)
                return;
            job.MockupPreviewMode = o.Mode;
            // A file Id is kept only for designer_file mode. Switching back to the "Nama" text
            // clears it.
            job.MockupPreviewFileId = o.Mode == "designer_file" ? o.FileId : null;
            await selection.ApplyAsync();
            selection.select = combo.SelectedItem as ComboBoxItem;
        }

        combo.SelectionChanged += async (_, _) => await Apply();
        combo.DropDownClosed += async (_, _) => await Apply();

        return combo;
    }

    private void AssignJasa(SpkJobItem job)
    {
        var card = SelectedSizeCard();
        if (card == null)
        {
            Flash("Pilih Size Card di kiri dulu.", error: true);
            RebuildUi();
            return;
        }
        var activeMid = ActiveMockupIdOf(card);
        var onSizeMockup = card.LogoJobs.Count(l =>
            l.JobId == job.Id && l.MockupId == activeMid);
        // Offsets repeated placements of the same job on the same mockup. The first uses X 40, or
        // the job's own placement X if it has one. After that, an odd count gives 70 and an even
        // count gives 30, so the X values run 40, 70, 30, 70.
        var x = onSizeMockup == 0 ? 40.0 : onSizeMockup % 2 == 0 ? 30.0 : 70.0;

        var entry = new SpkEditLogoEntry
        {
            Key = Guid.NewGuid().ToString(),
            JobId = job.Id,
            Placed = job.UsesPrintingFlat || activeMid != null || card.Mockups.Count > 0,
            MockupId = activeMid,
            Placement = job.DesignPlacement != null
                ? ClonePlacementAt(job.DesignPlacement, onSizeMockup == 0 ? job.DesignPlacement.X : x)
                : new SpkDesignPlacement { X = x, Y = 30, Scale = 100 },
        };
        // Together with the initializer, this leaves Placed true only when the job uses flat
        // printing or there is an active mockup. Having mockups on the card is not enough on its
        // own.
        if (entry.MockupId == null && !job.UsesPrintingFlat)
            entry.Placed = false;
        card.LogoJobs.Add(entry);
        SyncPanelSelections();
        RebuildUi();
    }

    private void AssignProduk(SpkJobItem job)
    {
        var card = SelectedSizeCard();
        if (card == null)
        {
            Flash("Pilih Size Card di kiri dulu.", error: true);
            return;
        }
        var activeMid = ActiveMockupIdOf(card);
        // When a card has more than one garment, a product is bound to the active mockup and may
        // appear once per mockup. Otherwise it is unbound and may appear once per card.
        var bindPerMockup = CardHasMultipleGarments(card);
        var bindMockupId = bindPerMockup ? activeMid : null;
        if (card.Items.Any(i => i.JobId == job.Id && i.MockupId == bindMockupId))
            return;
        if (!bindPerMockup && card.Items.Any(i => i.JobId == job.Id))
            return;

        card.Items.Add(new SpkEditItemEntry
        {
            Key = Guid.NewGuid().ToString(),
            JobId = job.Id,
            Kind = KindProduk,
            MockupId = bindMockupId,
        });
        SyncPanelSelections();
        RebuildUi();
    }

    private void AssignNote(string noteId)
    {
        var card = SelectedSizeCard();
        if (card == null)
        {
            Flash("Pilih Size Card di kiri dulu.", error: true);
            return;
        }
        // A note is attached at most once per card. A duplicate is ignored without any message.
        if (card.Notes.Any(n => n.NoteId == noteId))
            return;
        card.Notes.Add(new SpkEditNoteEntry
        {
            Key = Guid.NewGuid().ToString(),
            NoteId = noteId,
        });
        SyncPanelSelections();
        RebuildUi();
    }

    /// <summary>
    /// Sends the current _cards, unsaved edits included. Errors are always shown through Flash and
    /// never rethrown to the caller. The silent flag only suppresses the success message.
    /// </summary>
    private async Task SaveAsync(bool silent = false)
    {
        try
        {
            var res = await App.Api.SaveSpkEditLayoutAsync(_spkId, _cards);
            ApplySaved(res.Spk);
            if (!silent) Flash(res.Message ?? "Layout disimpan.");
        }
        catch (Exception ex)
        {
            Flash(ex.Message, error: true);
        }
    }

    private void ApplySaved(SpkDetail? spk)
    {
        // A null response leaves the current layout untouched.
        if (spk == null) return;
        _spk = spk;
        // Cloning gives _cards its own entry objects and lists, so editing the layout does not
        // change the lists held in spk.EditLayout.
        _cards = (spk.EditLayout ?? []).Select(CloneCard).ToList();
        SyncPanelSelections();
        RebuildUi();
    }

    private void OpenNativePreview()
    {
        if (_spk == null) return;
        // The preview receives the in-memory cards, so it shows unsaved changes. ShowDialog blocks
        // until the window is closed.
        var win = new SpkPrintPreviewWindow(_spk, _cards)
        {
            Owner = Window.GetWindow(this),
        };
        win.ShowDialog();
    }

    private void OpenImageZoom(string url, string title)
    {
        // If TryCreateImage returns null, the error is flashed and no window is opened.
        var img = TryCreateImage(url);
        if (img == null)
        {
            Flash("Gagal memuat gambar.", error: true);
            return;
        }
        var win = new Window
        {
            Title = title,
            Width = 640,
            Height = 720,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
        };
        img.Margin = new Thickness(16);
        win.Content = img;
        win.ShowDialog();
    }

    private SpkMockupItem? ResolveActiveMockup(SpkEditLayoutCard card)
    {
        // Falls back to the card's first mockup entry. The result is null when the card has no
        // mockups or the Id is not among the SPK's mockups.
        var id = card.ActiveMockupId ?? card.Mockups.FirstOrDefault()?.MockupId;
        return id == null ? null : _spk!.Mockups.FirstOrDefault(m => m.Id == id);
    }

    private void Flash(string message, bool error = false)
    {
        // Clearing first means a new message replaces the previous one instead of stacking below
        // it.
        _flash.Children.Clear();
        _flash.Children.Add(
            new Border
            {
                Background = Hex(error ? "#FEF2F2" : "#D1FAE5"),
                BorderBrush = Hex(error ? "#FECACA" : "#6EE7B7"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Hex(error ? "#991B1B" : "#065F46"),
                    TextWrapping = TextWrapping.Wrap,
                },
            });
    }

    /// <summary>
    /// Builds a new card with new lists and new entry objects for mockups, logo jobs, notes, items
    /// and annotations. Annotation points are copied field by field.
    /// </summary>
    private static SpkEditLayoutCard CloneCard(SpkEditLayoutCard c) => new()
    {
        Id = c.Id,
        Type = c.Type,
        Title = c.Title,
        Mockups = c.Mockups.Select(m => new SpkEditMockupEntry
        {
            Key = m.Key,
            MockupId = m.MockupId,
        }).ToList(),
        LogoJobs = c.LogoJobs.Select(l => new SpkEditLogoEntry
        {
            Key = l.Key,
            JobId = l.JobId,
            MockupId = l.MockupId,
            Placed = l.Placed,
            Placement = l.Placement?.Clone(),
            LayerName = l.LayerName,
            Z = l.Z,
            NamaLines = l.NamaLines?.Select(x => x.Clone()).ToList(),
            NamaColor = l.NamaColor,
            NamaAlign = l.NamaAlign,
        }).ToList(),
        Notes = c.Notes.Select(n => new SpkEditNoteEntry
        {
            Key = n.Key,
            NoteId = n.NoteId,
        }).ToList(),
        Items = c.Items.Select(i => new SpkEditItemEntry
        {
            Key = i.Key,
            JobId = i.JobId,
            Kind = i.Kind,
            MockupId = i.MockupId,
        }).ToList(),
        Annotations = c.Annotations.Select(a => new SpkMockupAnnotation
        {
            Id = a.Id,
            MockupId = a.MockupId,
            Kind = a.Kind,
            From = new SpkAnnotationPoint { X = a.From.X, Y = a.From.Y },
            To = new SpkAnnotationPoint { X = a.To.X, Y = a.To.Y },
            Points = a.Points?.Select(p => new SpkAnnotationPoint { X = p.X, Y = p.Y }).ToList(),
            Text = a.Text,
            Font = a.Font,
            Size = a.Size,
            Color = a.Color,
            Bold = a.Bold,
            Italic = a.Italic,
            Align = a.Align,
        }).ToList(),
        ActiveMockupId = c.ActiveMockupId,
        NoteId = c.NoteId,
        Tag = c.Tag,
        Text = c.Text,
    };

    /// <summary>
    /// Copies the placement with only X replaced. AssignJasa uses it to offset a repeated placement
    /// without changing the job's own DesignPlacement.
    /// </summary>
    private static SpkDesignPlacement ClonePlacementAt(SpkDesignPlacement src, double x)
    {
        var p = src.Clone();
        p.X = x;
        return p;
    }
}
