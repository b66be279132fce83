/*
 * Builds the roster part of the job editor: one editable entry per roster row, a modal that
 * attaches a designer pack file to a row, and a picker for what the job mockup shows. The pick
 * button on an entry first saves any typed name onto the row and then opens the modal. The modal
 * lists the candidates from CollectAllDesignerPackFiles and marks files other rows already own,
 * using an ownership map built from every non-IsJasa job's roster. A confirmed choice is sent
 * through App.Api and the view reloads. The mockup picker stores each option as a "mode|fileId"
 * Tag and parses it back when the selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public sealed partial class SpkEditView : UserControl
{
    /// <summary>
    /// Uses row.Lines, with nulls turned into "", when it has any entries; otherwise it builds the
    /// list from a non-blank Name and then a non-blank Title. The result is never empty: a row with
    /// no usable text yields [""], so FirstOrDefault gives "" rather than null. Example: Lines
    /// null, Name "Budi", Title " " gives ["Budi"].
    /// </summary>
    private static List<string> ResolveRosterLines(NameRosterRow row)
    {
        if (row.Lines is { Count: > 0 })
        {
            return row.Lines.Select(s => s ?? "").ToList();
        }
        var result = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.Name))
        {
            result.Add(row.Name);
        }
        if (!string.IsNullOrWhiteSpace(row.Title))
        {
            result.Add(row.Title);
        }
        if (result.Count == 0)
        {
            result.Add("");
        }
        return result;
    }

    /// <summary>
    /// Maps identifiers of files already attached to roster rows to the display name of the row
    /// that owns them, case-insensitively, across all jobs where IsJasa is false. excludeRowId
    /// skips the row being edited, so its own file is not shown as taken by itself. When _spk is
    /// null, the map is empty.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> CollectAssignedPackFileOwners(string? excludeRowId)
    {
        var map = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (_spk is null)
        {
            return map;
        }
        foreach (var j in _spk.Jobs.Where(x => !x.IsJasa))
        {
            foreach (var row in j.NameRoster)
            {
                if (!row.HasFile)
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(excludeRowId) &&
                    string.Equals(row.Id, excludeRowId, System.StringComparison.Ordinal))
                {
                    continue;
                }
                // The primary key is the trimmed SourceFileId; the fallback is FileName, then
                // Name. Rows with none of these add nothing.
                var key = row.SourceFileId?.Trim() ?? "";
                if (key.Length == 0)
                {
                    key = (row.FileName ?? row.Name ?? "").Trim();
                    if (key.Length == 0)
                    {
                        continue;
                    }
                }
                // The first row to claim a key keeps it; later rows with the same key never
                // overwrite the owner.
                if (map.ContainsKey(key))
                {
                    continue;
                }
                // ResolveRosterLines can return only blank lines, so FirstOrDefault may be null;
                // the fallback is then Name and finally the placeholder text.
                var owner = ResolveRosterLines(row).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                            ?? row.Name
                            ?? "(tanpa nama)";
                map[key] = owner;
                // Extra keys for the file name without its extension and for the trimmed Name are
                // added only when they are free, so candidates can still match by label or file
                // name. Example: FileName "andi.png" also registers "andi".
                var fn = System.IO.Path.GetFileNameWithoutExtension(row.FileName ?? "");
                if (!string.IsNullOrWhiteSpace(fn) && !map.ContainsKey(fn))
                {
                    map[fn] = owner;
                }
                if (!string.IsNullOrWhiteSpace(row.Name) && !map.ContainsKey(row.Name.Trim()))
                {
                    map[row.Name.Trim()] = owner;
                }
            }
        }
        return map;
    }

    /// <summary>
    /// Lets the user attach one designer file to a roster row. After a confirmed choice, the row's
    /// Name and Lines are overwritten with the file label, and Size is filled if blank. The
    /// assignment is then sent to the API and the view reloads. Cancelling the modal changes
    /// nothing.
    /// </summary>
    private async Task PickDesignerFileForRosterRowAsync(SpkJobItem produkJob, NameRosterRow row)
    {
        if (_spk is null)
        {
            return;
        }
        // The id must exist before CollectAssignedPackFileOwners(row.Id) runs. With a blank id
        // nothing would be excluded, and the API call would have no row to address.
        if (string.IsNullOrWhiteSpace(row.Id))
        {
            row.Id = System.Guid.NewGuid().ToString("N");
        }
        // Each candidate pairs a job (Item1) with one of its result files (Item2).
        var candidates = CollectAllDesignerPackFiles();
        if (candidates.Count == 0)
        {
            Flash("Pack desainer kosong. Buka Antrean Job → upload ulang file hasil (10 PNG), lalu kembali ke Edit SPK.", true);
            return;
        }
        var assigned = CollectAssignedPackFileOwners(row.Id);

        var win = new Window
        {
            Title = "Pilih file desainer",
            Width = 440,
            Height = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Background = Brushes.White,
        };
        var hint = new TextBlock
        {
            Text = "✓ Hijau = sudah terpasang. Jika dipilih lagi, akan ada konfirmasi.",
            FontSize = 11,
            Foreground = Hex("#64748B"),
            Margin = new Thickness(12, 10, 12, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        var picklist = new ListBox
        {
            Margin = new Thickness(12, 8, 12, 0),
            FontSize = 13,
        };
        foreach (var cand in candidates)
        {
            var f = cand.Item2;
            var j = cand.Item1;
            string? takenBy = null;
            // Ownership is looked up by file Id, then trimmed Label, then the full FileName, then
            // FileName without extension. The first hit gives the owner. This mirrors the keys the
            // ownership map registers.
            if (!string.IsNullOrWhiteSpace(f.Id) && assigned.TryGetValue(f.Id, out var t1))
            {
                takenBy = t1;
            }
            else if (!string.IsNullOrWhiteSpace(f.Label) && assigned.TryGetValue(f.Label.Trim(), out var t2))
            {
                takenBy = t2;
            }
            else if (!string.IsNullOrWhiteSpace(f.FileName))
            {
                var fnKey = System.IO.Path.GetFileNameWithoutExtension(f.FileName) ?? "";
                if (assigned.TryGetValue(f.FileName, out var t3) ||
                    (fnKey.Length > 0 && assigned.TryGetValue(fnKey, out t3)))
                {
                    takenBy = t3;
                }
            }
            var taken = !string.IsNullOrWhiteSpace(takenBy);
            var primary = !string.IsNullOrWhiteSpace(f.Label) ? f.Label : (f.FileName ?? "File");
            // A taken file shows its owner in the subtitle. A free file shows its job name, or
            // "DTF", plus any notes.
            var sub = taken
                ? "✓ Sudah terpasang → " + takenBy
                : (j.Name ?? "DTF");
            if (!taken && !string.IsNullOrWhiteSpace(f.Notes))
            {
                sub += ", " + f.Notes;
            }
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = primary,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = taken ? Hex("#047857") : Hex("#0F172A"),
            });
            stack.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 11,
                Foreground = taken ? Hex("#059669") : Hex("#64748B"),
                Margin = new Thickness(0, 2, 0, 0),
            });
            // The Tag layout [job, file, taken, owner] is read back by the preselection and by the
            // pick handler, so these indices must stay in step.
            picklist.Items.Add(new ListBoxItem
            {
                Content = stack,
                Tag = new object[] { j, f, taken, takenBy ?? "" },
                Padding = new Thickness(8, 8, 8, 8),
                Background = taken ? Hex("#ECFDF5") : Brushes.Transparent,
                BorderBrush = taken ? Hex("#A7F3D0") : Brushes.Transparent,
                BorderThickness = new Thickness(taken ? 1 : 0),
                Margin = new Thickness(0, 0, 0, 4),
            });
        }

        // Preselects the first file not yet taken. If every file is taken it selects index 0, and
        // -1 only when the list is empty.
        var firstFree = picklist.Items.OfType<ListBoxItem>()
            .Select((item, i) => (item, i))
            .FirstOrDefault(t => t.item.Tag is object[] { Length: >= 3 } arr
                                 && arr[2] is bool b
                                 && !b);
        picklist.SelectedIndex = firstFree.item is not null
            ? firstFree.i
            : (picklist.Items.Count > 0 ? 0 : -1);

        // The pick handler sets these before closing the window, and they are read once ShowDialog
        // returns. Cancelling or closing the window leaves ok false.
        DesignerResultFileItem? chosen = null;
        SpkJobItem? sourceJob = null;
        var ok = false;
        var panel = new DockPanel();
        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(12),
        };
        // The buttons dock at the bottom and the hint at the top. The picklist is added last, so
        // with DockPanel's default LastChildFill it takes the remaining space.
        DockPanel.SetDock(btnRow, System.Windows.Controls.Dock.Bottom);
        DockPanel.SetDock(hint, System.Windows.Controls.Dock.Top);

        var cancelBtn = new Button { Content = "Batal", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        cancelBtn.Click += (_, _) => win.Close();
        var pickBtn = new Button
        {
            Content = "Pasangkan",
            Padding = new Thickness(14, 6, 14, 6),
            Background = Hex("#2563EB"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
        };
        pickBtn.Click += (_, _) =>
        {
            // A click with no selection or a malformed Tag is ignored, and the dialog stays open.
            if (picklist.SelectedItem is not ListBoxItem li
                || li.Tag is not object[] arr
                || arr.Length < 2
                || arr[0] is not SpkJobItem j
                || arr[1] is not DesignerResultFileItem f)
            {
                return;
            }
            var assignedVal = arr.Length >= 3 && arr[2] is bool ba && ba;
            var assignedOwner = arr.Length >= 4 ? (arr[3] as string ?? "") : "";
            // Reusing a taken file needs a Yes. Answering No returns without closing, so the user
            // can choose another file.
            if (assignedVal)
            {
                var fileLabel = !string.IsNullOrWhiteSpace(f.Label) ? f.Label : (f.FileName ?? "file ini");
                var promptMsg = string.IsNullOrWhiteSpace(assignedOwner)
                    ? $"File \"{fileLabel}\" sudah terpasang ke daftar nama lain.\n\nTetap pasangkan ke baris ini?"
                    : $"File \"{fileLabel}\" sudah terpasang ke \"{assignedOwner}\".\n\nTetap pasangkan ke baris ini?";
                var r = System.Windows.MessageBox.Show(
                    promptMsg,
                    "File sudah terpasang",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (r != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }
            sourceJob = j;
            chosen = f;
            ok = true;
            win.Close();
        };
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(pickBtn);
        panel.Children.Add(btnRow);
        panel.Children.Add(hint);
        panel.Children.Add(picklist);
        win.Content = panel;
        win.ShowDialog();
        // The null checks cover a Yes-path that failed to set both values; ok alone is not relied
        // on.
        if (!ok || chosen is null || sourceJob is null)
        {
            return;
        }

        var pickedFile = chosen!;
        var pickedSourceJob = sourceJob!;
        // The file label replaces any name the pick button saved from the text box.
        row.Name = pickedFile.Label;
        row.Lines = new List<string> { pickedFile.Label };
        // An existing size is kept; only a blank one gets the normalized size of produkJob.
        if (string.IsNullOrWhiteSpace(row.Size))
        {
            row.Size = NormalizeGarmentSize(SizeForJob(produkJob));
        }

        try
        {
            // The row fields above are changed locally before this call. ReloadAsync runs only
            // after the call succeeds, and any exception message is flashed instead.
            await App.Api.AssignSpkNameRosterFileAsync(
                _spkId,
                produkJob.Id,
                row.Id,
                pickedSourceJob.Id,
                pickedFile.Id);
            await ReloadAsync();
            Flash("File \"" + pickedFile.Label + "\" dipasangkan.", false);
        }
        catch (Exception ex)
        {
            Flash(ex.Message, true);
        }
    }

    /// <summary>
    /// Maps free-text size input onto an entry of GarmentSizeOptions. Blank input, "-" or "—" gives
    /// "S". An exact case-insensitive match is tried first, then a whole-word match anywhere in the
    /// text. Input that matches nothing also falls back to "S".
    /// </summary>
    private static string NormalizeGarmentSize(string? raw)
    {
        var u = (raw ?? "").Trim().ToUpperInvariant();
        if (u is "-" or "—" or "")
        {
            return "S";
        }
        foreach (var opt in GarmentSizeOptions)
        {
            if (string.Equals(u, opt, StringComparison.OrdinalIgnoreCase))
            {
                return opt;
            }
        }
        // Longer options are tried first, so when several options occur as whole words, the
        // longest one wins.
        foreach (var opt in GarmentSizeOptions.OrderByDescending(o => o.Length))
        {
            if (Regex.IsMatch(u, @"\b" + Regex.Escape(opt) + @"\b", RegexOptions.IgnoreCase))
            {
                return opt;
            }
        }
        return "S";
    }

    /// <summary>
    /// Builds one roster entry: a StackPanel tagged with the row, holding a grid with the name box
    /// and, when editable, pick and remove buttons, plus a file-status line. The pick button opens
    /// the file modal, and removing only detaches the entry from host without an API call.
    /// </summary>
    private UIElement MakeEditRosterRow(NameRosterRow row, StackPanel host, SpkJobItem produkJob)
    {
        if (string.IsNullOrWhiteSpace(row.Id))
        {
            row.Id = System.Guid.NewGuid().ToString("N");
        }
        var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 10), Tag = row };
        var main = new Grid { Tag = "roster-main" };
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The third column exists only when editing is allowed, to hold the remove button.
        if (_canEdit)
        {
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        // Only the first resolved line is shown; any further lines of the row get no text box
        // here.
        var firstLine = ResolveRosterLines(row).FirstOrDefault() ?? row.Name ?? "";
        var nameBox = new TextBox
        {
            Text = firstLine,
            Height = 40,
            MinHeight = 40,
            Padding = new Thickness(12, 0, 12, 0),
            FontSize = 14,
            IsReadOnly = !_canEdit,
            Tag = "roster-line",
            ToolTip = "Ketik nama, atau kosongkan lalu Pilih file agar nama ikut file",
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.White,
        };
        var lines = new StackPanel { Tag = "roster-lines" };
        lines.Children.Add(nameBox);
        Grid.SetColumn(lines, 0);
        main.Children.Add(lines);

        if (_canEdit)
        {
            var pickBtn = new Button
            {
                Content = row.HasFile ? "Ganti file" : "Pilih file",
                Height = 40,
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Background = Hex("#EFF6FF"),
                Foreground = Hex("#1D4ED8"),
                BorderBrush = Hex("#BFDBFE"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MinWidth = 96,
                ToolTip = "Pilih file dari pack desainer — nama ikut label file (bisa diganti).",
            };
            pickBtn.Click += async (_, _) =>
            {
                try
                {
                    // Non-blank typed text is saved onto the row before the modal opens, so it
                    // survives if the user cancels. Blank text leaves the row unchanged.
                    var label = nameBox.Text?.Trim() ?? "";
                    if (label.Length > 0)
                    {
                        row.Name = label;
                        row.Lines = new List<string> { label };
                    }
                    await PickDesignerFileForRosterRowAsync(produkJob, row);
                }
                catch (Exception ex)
                {
                    Flash(ex.Message, true);
                }
            };
            Grid.SetColumn(pickBtn, 1);
            main.Children.Add(pickBtn);

            var removeBtn = SoftX();
            removeBtn.Height = 40;
            removeBtn.Width = 36;
            removeBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            removeBtn.Margin = new Thickness(6, 0, 0, 0);
            removeBtn.ToolTip = "Hapus orang ini";
            // Removes the entry only from the panel; the row object itself is not modified here.
            removeBtn.Click += (_, _) => host.Children.Remove(wrap);
            Grid.SetColumn(removeBtn, 2);
            main.Children.Add(removeBtn);
        }

        wrap.Children.Add(main);
        wrap.Children.Add(new TextBlock
        {
            Text = row.HasFile ? "✓ File: " + (row.FileName ?? "terpasang") : "Belum ada file — klik Pilih file",
            FontSize = 11,
            Foreground = row.HasFile ? Hex("#059669") : Hex("#94A3B8"),
            Margin = new Thickness(2, 4, 0, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        // The grid's Tag changes from the "roster-main" marker to the row object itself.
        main.Tag = row;
        return wrap;
    }

    /// <summary>
    /// Builds the selector for what the job's mockup displays: sample text, or one of the job's
    /// result files that has a file. A new selection is sent to the API and the view reloads.
    /// </summary>
    private UIElement BuildMockupPreviewPicker(SpkJobItem job)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = "Tampilkan di mockup",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Hex("#64748B"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        var combo = new ComboBox
        {
            FontSize = 12,
            IsEnabled = _canEdit,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        // Each option's Tag is "mode|fileId"; the sample-text option has an empty file id.
        combo.Items.Add(new ComboBoxItem { Content = "Teks contoh (Nama)", Tag = "sample_text|" });
        foreach (var f in job.ResultFiles.Where(x => x.HasFile))
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = $"Nama asli, {f.Label}",
                Tag = $"designer_file|{f.Id}",
            });
        }
        var mode = job.MockupPreviewMode ?? "sample_text";
        var fid = job.MockupPreviewFileId ?? "";
        // Preselects the option matching the stored mode and file. If the stored file is no longer
        // listed, nothing matches and the first option, sample text, is selected.
        var wanted = mode == "designer_file" ? $"designer_file|{fid}" : "sample_text|";
        foreach (ComboBoxItem item in combo.Items)
        {
            if (string.Equals(item.Tag as string, wanted, StringComparison.Ordinal))
            {
                combo.SelectedItem = item;
                break;
            }
        }
        if (combo.SelectedItem is null && combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
        // The handler is attached after the initial selection, so that preselection does not
        // trigger an API call.
        combo.SelectionChanged += async (_, _) =>
        {
            if (!_canEdit || combo.SelectedItem is not ComboBoxItem sel)
            {
                return;
            }
            var tag = sel.Tag as string ?? "sample_text|";
            // Example: "designer_file|abc" gives mode "designer_file" and fileId "abc";
            // "sample_text|" has its separator as the last character, so fileId is null.
            var sep = tag.IndexOf('|');
            var previewMode = sep >= 0 ? tag[..sep] : "sample_text";
            var fileId = sep >= 0 && sep < tag.Length - 1 ? tag[(sep + 1)..] : null;
            if (string.IsNullOrWhiteSpace(fileId))
            {
                fileId = null;
            }
            try
            {
                await App.Api.SetSpkJobMockupPreviewAsync(_spkId, job.Id, previewMode, fileId);
                await ReloadAsync();
                Flash(
                    previewMode == "designer_file"
                        ? "Mockup pakai file desainer."
                        : "Mockup pakai teks contoh.",
                    false);
            }
            catch (Exception ex)
            {
                Flash(ex.Message, true);
            }
        };
        panel.Children.Add(combo);
        // The note appears only when ResultFiles is empty. Files that exist but lack HasFile add
        // no options and show no note.
        if (job.ResultFiles.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Belum ada pack file dari desainer.",
                FontSize = 10,
                Foreground = Hex("#94A3B8"),
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
        return panel;
    }
}
