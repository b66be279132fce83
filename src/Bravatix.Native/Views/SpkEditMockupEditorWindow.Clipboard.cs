/*
 * Implements clipboard, duplicate, undo/redo and stacking order for design objects on the mockup
 * canvas: name-mark logos (logo entries whose job passes IsNamaMark), text annotations and shape
 * annotations. Copy stores a deep-cloned payload in the window-level _designClipboard field. Cut
 * and Duplicate are built on Copy, followed by a delete or a paste. Paste first pushes a history
 * snapshot, then adds a new object with a fresh id, a shifted position and the next Z. Undo and
 * redo move full snapshots of _card.LogoJobs, _card.Annotations and the selection between two
 * stacks, and restore them with _historySuspended set so any PushDesignHistory call made while
 * redrawing is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow
{
    /// <summary>Context menu klik kanan di kanvas — ala Corel.</summary>
    private ContextMenu BuildCorelObjectContextMenu(bool forText)
    {
        // A new menu is built on every call, so each item's enabled state reflects the selection,
        // clipboard and history stacks at the moment it opens.
        var menu = new ContextMenu
        {
            Background = Brushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2)
        };

        // Cut, Copy, Duplicate and Delete are enabled by this flag alone; Copy can still return
        // false for a selected logo whose job is not a name mark.
        var hasObj = SelectedLogo() != null
                     || SelectedTextAnnotation() != null
                     || SelectedShapeAnnotation() != null;
        // Paste is enabled whenever any payload is held, whichever mockup is active.
        var hasClip = _designClipboard != null;

        menu.Items.Add(CreateMenuItem("Undo\tCtrl+Z", "Batalkan aksi terakhir", () => UndoDesign(), _undoStack.Count > 0));
        menu.Items.Add(CreateMenuItem("Redo\tCtrl+Y", "Ulangi aksi yang dibatalkan", () => RedoDesign(), _redoStack.Count > 0));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Cut\tCtrl+X", "Potong objek ke clipboard", () => CutSelectedDesignObject(), hasObj));
        menu.Items.Add(CreateMenuItem("Copy\tCtrl+C", "Salin objek ke clipboard", () => CopySelectedDesignObject(), hasObj));
        menu.Items.Add(CreateMenuItem("Paste\tCtrl+V", "Tempel dari clipboard", () => PasteDesignClipboard(), hasClip));
        menu.Items.Add(CreateMenuItem("Duplicate\tCtrl+D", "Gandakan objek di tempat", () => DuplicateSelectedDesignObject(), hasObj));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Delete\tDel", "Hapus objek", () => TryDeleteSelectedObject(), hasObj));
        // The Edit Text entry only appears in the text variant of the menu.
        if (forText)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Edit Text…", "Ubah isi teks", () => OpenEditTextForSelection(), hasObj));
        }
        menu.Items.Add(new Separator());

        // The whole submenu is disabled when nothing is selected or editing is not allowed; its
        // children are enabled by hasObj only.
        var order = new MenuItem
        {
            Header = "Order",
            FontSize = 12,
            Padding = new Thickness(10, 4, 24, 4),
            IsEnabled = hasObj && _canEdit
        };
        // These mode strings must match the cases in OrderSelectedDesignObject; any other string
        // changes no Z value.
        order.Items.Add(CreateMenuItem("To Front", "Ke depan sekali", () => OrderSelectedDesignObject("front"), hasObj));
        order.Items.Add(CreateMenuItem("Forward One", "Maju satu layer", () => OrderSelectedDesignObject("forward"), hasObj));
        order.Items.Add(CreateMenuItem("Backward One", "Mundur satu layer", () => OrderSelectedDesignObject("backward"), hasObj));
        order.Items.Add(CreateMenuItem("To Back", "Ke belakang sekali", () => OrderSelectedDesignObject("back"), hasObj));
        menu.Items.Add(order);

        return menu;
    }

    /// <summary>
    /// A selected logo is only edited as text when its job is a name mark; otherwise the method
    /// falls through to a selected text annotation, and does nothing if there is none.
    /// </summary>
    private void OpenEditTextForSelection()
    {
        var logo = SelectedLogo();
        if (logo is not null)
        {
            var lj = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            if (lj is not null && IsNamaMark(lj))
            {
                ShowEditTextDialogAsync(logo);
                return;
            }
        }
        var ann = SelectedTextAnnotation();
        if (ann is not null)
            ShowEditFreeTextDialog(ann);
    }

    /// <summary>
    /// Checks logo, then text annotation, then shape, and copies the first one selected. It returns
    /// false when nothing copyable is selected, which is how Cut and Duplicate know to stop.
    /// </summary>
    private bool CopySelectedDesignObject()
    {
        var logo = SelectedLogo();
        if (logo is not null)
        {
            var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            if (job is null || !IsNamaMark(job)) return false;
            // Lines are cloned so later edits to the source logo do not change the stored payload.
            var lines = ResolveNamaLinesForLogo(logo, job).Select(l => l.Clone()).ToList();
            var pl = EnsurePlacement(logo);
            var layer = string.IsNullOrWhiteSpace(logo.LayerName) ? LogoLayerFallback(logo) : logo.LayerName.Trim();
            // NamaText falls back from the first line's text, to the job's preview text, to
            // "Nama".
            _designClipboard = new DesignClipboardPayload
            {
                Kind = "nama",
                NamaLines = lines,
                NamaText = lines.Count > 0 ? lines[0].Text : job.NamaPreviewText ?? "Nama",
                NamaFont = lines.Count > 0 ? lines[0].Font : job.NamaPreviewFont,
                NamaColor = ResolveNamaColorForLogo(logo, job),
                NamaAlign = ResolveNamaAlignForLogo(logo, job),
                NamaCurve = pl.EffectiveCurve,
                NamaPlacement = pl.Clone(),
                SourceJobId = job.Id,
                LayerName = layer
            };
            // Failures of the system clipboard are swallowed; the internal payload is already set,
            // so the copy still counts as done.
            try { Clipboard.SetText(_designClipboard.NamaText ?? ""); } catch { }
            SetCorelStatus("Teks disalin (Copy)");
            return true;
        }

        var ann = SelectedTextAnnotation();
        if (ann is not null)
        {
            // Text payloads default their layer to "Teks" when the annotation has none.
            _designClipboard = new DesignClipboardPayload
            {
                Kind = "text",
                Annotation = CloneAnnotation(ann),
                LayerName = string.IsNullOrWhiteSpace(ann.LayerName) ? "Teks" : ann.LayerName.Trim()
            };
            try { Clipboard.SetText(ann.Text ?? ""); } catch { }
            SetCorelStatus("Teks disalin (Copy)");
            return true;
        }

        var shape = SelectedShapeAnnotation();
        if (shape is not null)
        {
            // Shapes are only held in the internal payload; the system clipboard is left as it
            // was, and the layer name is kept untrimmed, even if empty.
            _designClipboard = new DesignClipboardPayload
            {
                Kind = "shape",
                Annotation = CloneAnnotation(shape),
                LayerName = shape.LayerName
            };
            SetCorelStatus("Bentuk disalin (Copy)");
            return true;
        }

        SetCorelStatus("Pilih teks dulu untuk Copy");
        return false;
    }

    private bool CutSelectedDesignObject()
    {
        // If Copy fails, nothing is deleted.
        if (!CopySelectedDesignObject()) return false;
        TryDeleteSelectedObject();
        SetCorelStatus("Objek dipotong (Cut)");
        return true;
    }

    private bool PasteDesignClipboard()
    {
        if (_designClipboard is null)
        {
            SetCorelStatus("Clipboard kosong");
            return false;
        }
        var mockup = ResolveActiveMockup();
        if (mockup is null) return false;

        // The snapshot is taken before anything is added, so a single Undo removes the pasted
        // object.
        PushDesignHistory();

        // A "nama" payload without SourceJobId skips this branch and ends in the final return
        // false.
        if (_designClipboard.Kind == "nama" && _designClipboard.SourceJobId is int sjid)
        {
            var spkJob = _spk.Jobs.FirstOrDefault(j => j.Id == sjid);
            if (spkJob is null || !IsNamaMark(spkJob))
            {
                SetCorelStatus("Sumber Nama tidak ditemukan");
                return false;
            }

            // Stored lines are preferred over lines resolved from the job; blank lines are dropped
            // and at most 8 are kept, e.g. 10 lines with one blank give the first 8 non-blank
            // ones.
            var lines = (_designClipboard.NamaLines ?? ResolveNamaLineSpecs(spkJob))
                .Select(l => l.Clone()).Where(l => !string.IsNullOrWhiteSpace(l.Text)).Take(8).ToList();
            // When no line survives, one line is built from NamaText with the stored font or the
            // first Corel name font.
            if (lines.Count == 0)
                lines.Add(NamaPreviewLine.FromText(_designClipboard.NamaText ?? "Nama", _designClipboard.NamaFont ?? CorelNamaFonts()[0]));

            // The placement is cloned and shifted by 4 on each axis, clamped to 2..98, e.g. X 96
            // becomes 98. The payload's own placement is not moved, so repeated pastes land on the
            // same spot.
            var pl = (_designClipboard.NamaPlacement ?? new SpkDesignPlacement()).Clone();
            pl.X = Math.Clamp(pl.X + 4, 2, 98);
            pl.Y = Math.Clamp(pl.Y + 4, 2, 98);
            pl.Curve = _designClipboard.NamaCurve;

            var layer = string.IsNullOrWhiteSpace(_designClipboard.LayerName) ? "Nama" : _designClipboard.LayerName.Trim();
            // The new entry gets a fresh 32-character hex key and its own copy of the lines, so
            // editing it leaves the source logo untouched.
            var entry = new SpkEditLogoEntry
            {
                Key = Guid.NewGuid().ToString("N"),
                JobId = spkJob.Id,
                MockupId = mockup.Id,
                Placed = true,
                Placement = pl,
                LayerName = layer,
                Z = NextLayerZ(),
                NamaLines = lines,
                NamaColor = _designClipboard.NamaColor ?? spkJob.NamaPreviewColor ?? "#FFFFFF",
                NamaAlign = _designClipboard.NamaAlign ?? spkJob.NamaPreviewAlign ?? "center"
            };
            // The new entry is added and selected, then the canvas, property bar, name style bar
            // and object list are refreshed.
            _card.LogoJobs.Add(entry);
            SelectLogoKey(entry.Key, false);
            DrawLogos();
            RefreshCorelPropertyBar();
            RefreshNamaStyleBar(entry, true);
            RefreshCorelObjectList();
            SetCorelStatus("Nama ditempel (Paste) — teks salinan independen");
            return true;
        }

        if (_designClipboard.Kind == "text")
        {
            var src = _designClipboard.Annotation;
            if (src is null)
            {
                SetCorelStatus("Clipboard teks kosong");
                return false;
            }
            // CloneAnnotation drops GroupId here, so the pasted text does not join the source's
            // group; the id and mockup are then replaced.
            var ann = CloneAnnotation(src);
            ann.Id = Guid.NewGuid().ToString("N");
            ann.MockupId = mockup.Id;
            // From and To are both moved by 3 and clamped to 2..98, so the box keeps its size
            // unless a corner hits a limit.
            ann.From = new SpkAnnotationPoint
            {
                X = Math.Clamp(src.From.X + 3, 2, 98),
                Y = Math.Clamp(src.From.Y + 3, 2, 98)
            };
            ann.To = new SpkAnnotationPoint
            {
                X = Math.Clamp(src.To.X + 3, 2, 98),
                Y = Math.Clamp(src.To.Y + 3, 2, 98)
            };
            ann.Z = NextLayerZ();
            // Layer precedence: the payload's layer, then the source annotation's layer, then
            // "Teks".
            ann.LayerName = string.IsNullOrWhiteSpace(_designClipboard.LayerName)
                ? string.IsNullOrWhiteSpace(src.LayerName) ? "Teks" : src.LayerName.Trim()
                : _designClipboard.LayerName.Trim();
            _card.Annotations.Add(ann);
            SelectAnnId(ann.Id, false);
            DrawLogos();
            RefreshCorelPropertyBar();
            RefreshCorelObjectList();
            SetCorelStatus("Teks ditempel (Paste)");
            return true;
        }

        if (_designClipboard.Kind == "shape" && _designClipboard.Annotation is { } shapeSrc)
        {
            var ann = CloneAnnotation(shapeSrc);
            ann.Id = Guid.NewGuid().ToString("N");
            ann.MockupId = mockup.Id;
            // Shapes use the same shift of 3, but the clamp range is 0..100 rather than the 2..98
            // used for text.
            ann.From = new SpkAnnotationPoint
            {
                X = Math.Clamp(shapeSrc.From.X + 3, 0, 100),
                Y = Math.Clamp(shapeSrc.From.Y + 3, 0, 100)
            };
            ann.To = new SpkAnnotationPoint
            {
                X = Math.Clamp(shapeSrc.To.X + 3, 0, 100),
                Y = Math.Clamp(shapeSrc.To.Y + 3, 0, 100)
            };
            ann.Z = NextLayerZ();
            // A blank payload layer leaves the cloned layer name in place.
            if (!string.IsNullOrWhiteSpace(_designClipboard.LayerName))
                ann.LayerName = _designClipboard.LayerName.Trim();
            _card.Annotations.Add(ann);
            SelectAnnId(ann.Id, false);
            DrawLogos();
            RefreshCorelPropertyBar();
            // The name style bar is refreshed with no logo, since the selection is now a shape.
            RefreshNamaStyleBar(null, true);
            RefreshCorelObjectList();
            SetCorelStatus("Bentuk ditempel (Paste)");
            return true;
        }

        // Reached for unknown kinds and for a shape payload that has no annotation.
        return false;
    }

    /// <summary>
    /// Duplicate replaces the clipboard with the selection before pasting, so the copy gets the
    /// usual paste shift.
    /// </summary>
    private bool DuplicateSelectedDesignObject()
    {
        if (!CopySelectedDesignObject()) return false;
        return PasteDesignClipboard();
    }

    /// <summary>
    /// Deep copy: point lists are rebuilt, and null lists stay null. GroupId is kept only when
    /// keepGroupId is true, which the history snapshots use.
    /// </summary>
    private static SpkMockupAnnotation CloneAnnotation(SpkMockupAnnotation src, bool keepGroupId = false) => new()
    {
        Id = src.Id,
        MockupId = src.MockupId,
        Kind = src.Kind,
        From = new SpkAnnotationPoint { X = src.From.X, Y = src.From.Y },
        To = new SpkAnnotationPoint { X = src.To.X, Y = src.To.Y },
        Points = src.Points?.Select(p => new SpkAnnotationPoint { X = p.X, Y = p.Y }).ToList(),
        Text = src.Text,
        Font = src.Font,
        Size = src.Size,
        Color = src.Color,
        Bold = src.Bold,
        Italic = src.Italic,
        Align = src.Align,
        ImageUrl = src.ImageUrl,
        LayerName = src.LayerName,
        Z = src.Z,
        CornerRadius = src.CornerRadius,
        StrokeWidth = src.StrokeWidth,
        FillColor = src.FillColor,
        StrokeColor = src.StrokeColor,
        Curve = src.Curve,
        LetterSpacing = src.LetterSpacing,
        PathOffset = src.PathOffset,
        CurveMode = src.CurveMode,
        PathPoints = src.PathPoints?.Select(p => new SpkAnnotationPoint { X = p.X, Y = p.Y }).ToList(),
        GroupId = keepGroupId ? src.GroupId : null
    };

    /// <summary>
    /// Placement and lines are cloned, while Key is kept, so a restored snapshot still matches the
    /// saved selection keys.
    /// </summary>
    private static SpkEditLogoEntry CloneLogoEntry(SpkEditLogoEntry src) => new()
    {
        Key = src.Key,
        JobId = src.JobId,
        MockupId = src.MockupId,
        Placed = src.Placed,
        Placement = src.Placement?.Clone(),
        LayerName = src.LayerName,
        Z = src.Z,
        NamaLines = src.NamaLines?.Select(l => l.Clone()).ToList(),
        NamaColor = src.NamaColor,
        NamaAlign = src.NamaAlign
    };

    /// <summary>
    /// Selection and multi-selection are saved too, so undo and redo bring them back with the
    /// objects.
    /// </summary>
    private DesignHistoryEntry CaptureDesignSnapshot() => new()
    {
        Logos = _card.LogoJobs.Select(CloneLogoEntry).ToList(),
        Annotations = _card.Annotations.Select(a => CloneAnnotation(a, keepGroupId: true)).ToList(),
        SelectedLogoKey = _selectedLogoKey,
        SelectedAnnId = _selectedAnnotationId,
        MultiLogoKeys = _multiLogoKeys.ToList(),
        MultiAnnIds = _multiAnnIds.ToList()
    };

    private void PushDesignHistory()
    {
        // No-op while a snapshot is being restored, when editing is not allowed, or when
        // IsApkDesain is false.
        if (_historySuspended || !_canEdit || !IsApkDesain) return;
        _undoStack.Add(CaptureDesignSnapshot());
        // History is capped at MaxDesignHistory, and the oldest snapshot is dropped first.
        if (_undoStack.Count > MaxDesignHistory)
            _undoStack.RemoveAt(0);
        // Any new action clears the redo stack.
        _redoStack.Clear();
    }

    private void RestoreDesignSnapshot(DesignHistoryEntry snap)
    {
        // Set before any change, so redraws and refreshes below cannot push history.
        _historySuspended = true;
        try
        {
            // Entries are cloned again, so later edits never reach the objects stored in the
            // snapshot.
            _card.LogoJobs.Clear();
            foreach (var l in snap.Logos)
                _card.LogoJobs.Add(CloneLogoEntry(l));
            _card.Annotations.Clear();
            foreach (var a in snap.Annotations)
                _card.Annotations.Add(CloneAnnotation(a, keepGroupId: true));
            _multiLogoKeys.Clear();
            _multiAnnIds.Clear();
            foreach (var k in snap.MultiLogoKeys) _multiLogoKeys.Add(k);
            foreach (var id in snap.MultiAnnIds) _multiAnnIds.Add(id);
            _selectedLogoKey = snap.SelectedLogoKey;
            _selectedAnnotationId = snap.SelectedAnnId;
            _namaLocalBmp.Clear();
            DrawLogos();
            UpdateScaleLabel();
            RefreshCorelPropertyBar();
            RefreshNamaStyleBar(SelectedLogo(), true);
            RefreshCorelObjectList();
        }
        finally
        {
            // Reset in finally, so history recording resumes even if a redraw throws.
            _historySuspended = false;
        }
    }

    private bool UndoDesign()
    {
        if (!_canEdit || _undoStack.Count == 0)
        {
            SetCorelStatus("Tidak ada yang bisa di-undo");
            return false;
        }
        // The current state goes onto the redo stack before the newest undo snapshot is popped and
        // restored; PushDesignHistory is not used, so the redo stack is kept.
        _redoStack.Add(CaptureDesignSnapshot());
        var snap = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        RestoreDesignSnapshot(snap);
        SetCorelStatus("Undo (Ctrl+Z)");
        return true;
    }

    private bool RedoDesign()
    {
        if (!_canEdit || _redoStack.Count == 0)
        {
            SetCorelStatus("Tidak ada yang bisa di-redo");
            return false;
        }
        // Mirror of UndoDesign: the current state goes onto the undo stack before the newest redo
        // snapshot is restored.
        _undoStack.Add(CaptureDesignSnapshot());
        var snap = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        RestoreDesignSnapshot(snap);
        SetCorelStatus("Redo (Ctrl+Y)");
        return true;
    }

    private void OrderSelectedDesignObject(string mode)
    {
        var mid = _card.ActiveMockupId;
        // Each entry holds a key, the current Z and a closure that writes Z back to its object.
        // The "logo:" and "ann:" prefixes keep ids from the two collections apart.
        var items = new List<(string key, int z, Action<int> set)>();

        foreach (var lg in _card.LogoJobs.Where(l => l.Placed))
        {
            // With no active mockup every placed logo is included; logos with no MockupId are
            // included in any case.
            if (mid is int m && lg.MockupId is int lm && lm != m) continue;
            var lgRef = lg;
            items.Add(("logo:" + lg.Key, lg.Z, v => lgRef.Z = v));
        }

        foreach (var ann in _card.Annotations)
        {
            if (mid is int m && ann.MockupId != m) continue;
            var annRef = ann;
            items.Add(("ann:" + ann.Id, ann.Z, v => annRef.Z = v));
        }

        if (items.Count == 0) return;

        string? selKey = null;
        // A selected annotation takes precedence over a selected logo.
        if (!string.IsNullOrWhiteSpace(_selectedAnnotationId))
            selKey = "ann:" + _selectedAnnotationId;
        else
        {
            var lg = SelectedLogo();
            if (lg is not null)
                selKey = "logo:" + lg.Key;
        }
        if (selKey is null) return;

        var idx = items.FindIndex(e => e.key == selKey);
        if (idx < 0) return;

        // Sorted by Z to find the neighbours of the selected object.
        var ordered = items.OrderBy(e => e.z).ToList();
        var pos = ordered.FindIndex(e => e.key == selKey);
        if (pos < 0) return;

        switch (mode)
        {
            case "front":
                // To Front sets Z one above the current maximum, e.g. Zs 1, 3, 5 with 3 selected
                // give the selected object 6.
                items[idx].set(ordered[^1].z + 1);
                break;
            case "back":
                items[idx].set(ordered[0].z - 1);
                break;
            case "forward":
                // Forward swaps Z with the next entry up, e.g. 3 and 5 become 5 and 3; an object
                // already on top goes to max+1.
                if (pos < ordered.Count - 1)
                {
                    var next = ordered[pos + 1];
                    var tmpZ = ordered[pos].z;
                    ordered[pos].set(next.z);
                    next.set(tmpZ);
                }
                else
                    items[idx].set(ordered[^1].z + 1);
                break;
            case "backward":
                // Backward swaps Z with the next entry down; an object already at the bottom goes
                // to min-1.
                if (pos > 0)
                {
                    var prev = ordered[pos - 1];
                    var tmpZ = ordered[pos].z;
                    ordered[pos].set(prev.z);
                    prev.set(tmpZ);
                }
                else
                    items[idx].set(ordered[0].z - 1);
                break;
        }

        // The canvas and object list are redrawn so the new Z order takes effect.
        DrawLogos();
        RefreshCorelObjectList();
        SetCorelStatus(mode switch
        {
            "front" => "Order: To Front",
            "back" => "Order: To Back",
            "forward" => "Order: Forward One",
            _ => "Order: Backward One"
        });
    }
}
