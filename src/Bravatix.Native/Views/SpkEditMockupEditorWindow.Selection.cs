/*
 * Tracks which placed logos and annotations are selected: one primary logo key or annotation id,
 * plus two multi-selection collections that the primary is added back into after selection
 * changes. A plain click replaces the selection and pulls in every object on the active mockup
 * that shares the primary's group id. An additive click toggles a single object. Grouping and
 * ungrouping rewrite group ids. Text-shape templates set curves on selected text in top-to-bottom
 * order, and nudge and drag helpers move the other selected objects by percentage or by overlay
 * canvas position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
    /// <summary>
    /// Blank keys are ignored. In additive mode the key is toggled: removing the current primary
    /// promotes the first remaining logo key, and if none remain, the first selected annotation id.
    /// Adding a key makes it primary and clears the annotation primary, so only one kind is primary
    /// at a time. A non-additive call drops the whole previous selection and then expands to the
    /// key's group.
    /// </summary>
    private void SelectLogoKey(string key, bool additive)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;
        if (additive)
        {
            if (_multiLogoKeys.Contains(key))
            {
                _multiLogoKeys.Remove(key);
                if (string.Equals(_selectedLogoKey, key, StringComparison.Ordinal))
                {
                    _selectedLogoKey = _multiLogoKeys.FirstOrDefault();
                    if (_selectedLogoKey == null)
                        _selectedAnnotationId = _multiAnnIds.FirstOrDefault();
                }
            }
            else
            {
                _multiLogoKeys.Add(key);
                _selectedLogoKey = key;
                _selectedAnnotationId = null;
            }

            // Re-adds the primary because the fallback primary came from the collections; a
            // removed key cannot come back, since it is no longer primary.
            EnsurePrimaryInMulti();
            return;
        }

        _multiLogoKeys.Clear();
        _multiAnnIds.Clear();
        _selectedLogoKey = key;
        _selectedAnnotationId = null;
        ExpandGroupIntoSelection();
    }

    /// <summary>
    /// Mirror of SelectLogoKey for annotations, with the roles of the logo and annotation
    /// collections swapped.
    /// </summary>
    private void SelectAnnId(string id, bool additive)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        if (additive)
        {
            if (_multiAnnIds.Contains(id))
            {
                _multiAnnIds.Remove(id);
                if (string.Equals(_selectedAnnotationId, id, StringComparison.Ordinal))
                {
                    _selectedAnnotationId = _multiAnnIds.FirstOrDefault();
                    if (_selectedAnnotationId == null)
                        _selectedLogoKey = _multiLogoKeys.FirstOrDefault();
                }
            }
            else
            {
                _multiAnnIds.Add(id);
                _selectedAnnotationId = id;
                _selectedLogoKey = null;
            }

            EnsurePrimaryInMulti();
            return;
        }

        _multiLogoKeys.Clear();
        _multiAnnIds.Clear();
        _selectedAnnotationId = id;
        _selectedLogoKey = null;
        ExpandGroupIntoSelection();
    }

    /// <summary>
    /// Keeps the invariant that the primary is also a member of its multi collection. Grouping,
    /// ungrouping and templates call this first so that a primary set directly still takes part.
    /// </summary>
    private void EnsurePrimaryInMulti()
    {
        if (!string.IsNullOrWhiteSpace(_selectedLogoKey))
            _multiLogoKeys.Add(_selectedLogoKey);
        if (!string.IsNullOrWhiteSpace(_selectedAnnotationId))
            _multiAnnIds.Add(_selectedAnnotationId);
    }

    /// <summary>Perluas seleksi ke semua objek yang satu group dengan primary.</summary>
    private void ExpandGroupIntoSelection()
    {
        EnsurePrimaryInMulti();
        string? groupId = null;
        if (!string.IsNullOrWhiteSpace(_selectedLogoKey))
        {
            // The logo's group id takes precedence; the annotation primary is consulted only when
            // the logo has none.
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == _selectedLogoKey);
            if (logo != null)
                groupId = EnsurePlacement(logo).GroupId;
        }
        if (string.IsNullOrWhiteSpace(groupId) && !string.IsNullOrWhiteSpace(_selectedAnnotationId))
        {
            groupId = _card.Annotations.FirstOrDefault(a => a.Id == _selectedAnnotationId)?.GroupId;
        }

        if (string.IsNullOrWhiteSpace(groupId))
            return;

        // A logo is skipped only when both it and the card have a mockup id and the two differ, so
        // logos without a mockup id match any active mockup. Unplaced logos are never added.
        var mock = _card.ActiveMockupId;
        foreach (var logo in _card.LogoJobs.Where(l => l.Placed))
        {
            if (logo.MockupId is { } mid && mock is { } m && mid != m)
                continue;
            if (string.Equals(EnsurePlacement(logo).GroupId, groupId, StringComparison.Ordinal))
                _multiLogoKeys.Add(logo.Key);
        }

        foreach (var ann in _card.Annotations)
        {
            // Annotations are filtered more strictly than logos: when a mockup is active, an
            // annotation with a null MockupId is skipped too.
            if (mock is { } m2 && ann.MockupId != m2)
                continue;
            if (string.Equals(ann.GroupId, groupId, StringComparison.Ordinal))
                _multiAnnIds.Add(ann.Id);
        }
    }

    /// <summary>
    /// Writes a status only for more than one selected object, so a single selection leaves the
    /// previous status text in place. The group label depends only on the primary's group id, not
    /// on whether every selected object shares it.
    /// </summary>
    private void UpdateSelectionStatus()
    {
        var count = SelectionCount();
        if (count <= 0)
            return;

        string? groupId = null;
        if (!string.IsNullOrWhiteSpace(_selectedLogoKey))
        {
            var sel = SelectedLogo();
            if (sel != null)
                groupId = EnsurePlacement(sel).GroupId;
        }
        if (string.IsNullOrWhiteSpace(groupId) && !string.IsNullOrWhiteSpace(_selectedAnnotationId))
        {
            groupId = _card.Annotations.FirstOrDefault(a => a.Id == _selectedAnnotationId)?.GroupId;
        }

        if (!string.IsNullOrWhiteSpace(groupId) && count > 1)
            SetCorelStatus($"Group ({count} objek)");
        else if (count > 1)
            SetCorelStatus($"{count} objek dipilih (Ctrl+G = Gabung)");
    }

    private void GroupSelectedObjects()
    {
        if (SelectionCount() < 2)
        {
            SetCorelStatus("Pilih minimal 2 objek (Ctrl+klik), lalu Gabung");
            return;
        }

        // History is pushed before any group id changes, so undo restores the previous grouping.
        PushDesignHistory();
        EnsurePrimaryInMulti();
        // A fresh 32-hex-digit id without hyphens. Any object that was in another group moves into
        // this one, and keys or ids that no longer match a card object are skipped silently.
        var groupId = Guid.NewGuid().ToString("N");

        foreach (var key in _multiLogoKeys)
        {
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == key);
            if (logo != null)
                EnsurePlacement(logo).GroupId = groupId;
        }

        foreach (var id in _multiAnnIds)
        {
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == id);
            if (ann != null)
                ann.GroupId = groupId;
        }

        DrawLogos();
        RefreshCorelObjectList();
        SetCorelStatus($"Group ({SelectionCount()} objek). Pilih bentuk di panel Layer bila perlu.");
    }

    private void UngroupSelectedObjects()
    {
        // Collects each distinct group id found in the selection. Example: two logos in group A
        // and one annotation in group B yield {A, B}.
        EnsurePrimaryInMulti();
        var groupIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var key in _multiLogoKeys)
        {
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == key);
            var gid = logo == null ? null : EnsurePlacement(logo).GroupId;
            if (!string.IsNullOrWhiteSpace(gid))
                groupIds.Add(gid);
        }

        foreach (var id in _multiAnnIds)
        {
            var gid = _card.Annotations.FirstOrDefault(a => a.Id == id)?.GroupId;
            if (!string.IsNullOrWhiteSpace(gid))
                groupIds.Add(gid);
        }

        // Returns before PushDesignHistory, so a no-op ungroup leaves no history entry.
        if (groupIds.Count == 0)
        {
            SetCorelStatus("Tidak ada group pada seleksi");
            return;
        }

        PushDesignHistory();
        // Clears the collected ids on every logo and annotation on the card, not only selected
        // ones, so each touched group dissolves entirely. Logos are read through Placement without
        // EnsurePlacement, so logos with no placement are left as they are.
        foreach (var logo in _card.LogoJobs)
        {
            var pl = logo.Placement;
            if (pl != null && !string.IsNullOrWhiteSpace(pl.GroupId) && groupIds.Contains(pl.GroupId))
                pl.GroupId = null;
        }

        foreach (var ann in _card.Annotations)
        {
            if (!string.IsNullOrWhiteSpace(ann.GroupId) && groupIds.Contains(ann.GroupId))
                ann.GroupId = null;
        }

        DrawLogos();
        RefreshCorelObjectList();
        SetCorelStatus(SelectionCount() > 1
            ? $"{SelectionCount()} objek dilepas dari group"
            : "Group dilepas");
    }

    /// <summary>CorelDRAW "Fit Text to Path" — template cepat dari Bentuk Teks.</summary>
    private void ApplyGroupTextShapeTemplate(string templateId)
    {
        // Expanding first lets a click on one member of a text group reshape the whole group.
        EnsurePrimaryInMulti();
        ExpandGroupIntoSelection();
        var targets = CollectSelectedTextShapeTargets();
        if (targets.Count == 0)
        {
            SetCorelStatus("Pilih teks (atau group teks) dulu, lalu pilih bentuk");
            return;
        }

        PushDesignHistory();
        // Sorts by ascending vertical center, so index 0 is the target with the smallest Y.
        targets.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
        for (var i = 0; i < targets.Count; i++)
        {
            double curve;
            switch (templateId)
            {
                case "lurus":
                    curve = 0;
                    break;
                case "busur_atas":
                    curve = 48;
                    break;
                case "busur_bawah":
                    curve = -48;
                    break;
                // Unknown template ids fall through to banner. With three targets the curves are
                // 48, 0 and -48 in sorted order; with two they are 48 and -48; a single target
                // gets 48.
                case "banner":
                default:
                    if (targets.Count == 1)
                        curve = 48;
                    else if (i == 0)
                        curve = 48;
                    else if (i == targets.Count - 1)
                        curve = -48;
                    else
                        curve = 0;
                    break;
            }

            targets[i].Apply(curve, "arc");
        }

        // Removes the _namaLocalBmp entry of every selected logo key before DrawLogos.
        foreach (var key in _multiLogoKeys)
            _namaLocalBmp.Remove(key);
        DrawLogos();
        RefreshNamaStyleBar(SelectedLogo(), force: true);
        RefreshCorelPropertyBar();
        RefreshCorelObjectList();
        UpdateSelectionStatus();

        var label = templateId switch
        {
            "lurus" => $"Bentuk Lurus ({targets.Count} teks)",
            "busur_atas" => $"Bentuk Busur atas ({targets.Count} teks)",
            "busur_bawah" => $"Bentuk Busur bawah ({targets.Count} teks)",
            _ => $"Bentuk Banner: atas bulat, tengah lurus, bawah bulat ({targets.Count} teks)",
        };
        SetCorelStatus(label);
    }

    /// <summary>
    /// Only placed logos whose job passes IsNamaMark and annotations whose trimmed Kind equals
    /// "text" in any case become targets. Each Apply closure captures its own placement or
    /// annotation, so the caller can sort targets freely.
    /// </summary>
    private List<TextShapeTarget> CollectSelectedTextShapeTargets()
    {
        var list = new List<TextShapeTarget>();
        // Iterates a snapshot of the collection rather than the live collection.
        foreach (var key in _multiLogoKeys.ToList())
        {
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == key);
            if (logo is not { Placed: true })
                continue;
            var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            if (job is not { } || !IsNamaMark(job))
                continue;
            var pl = EnsurePlacement(logo);
            list.Add(new TextShapeTarget
            {
                CenterY = pl.Y,
                Apply = (curve, mode) =>
                {
                    pl.Curve = curve;
                    pl.CurveMode = mode;
                    // Clearing PathPoints makes the preset curve replace any custom path. A curve
                    // under 0.5 in magnitude counts as straight and also resets the offset.
                    pl.PathPoints = null;
                    if (Math.Abs(curve) < 0.5)
                        pl.PathOffset = 0;
                },
            });
        }

        foreach (var id in _multiAnnIds.ToList())
        {
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == id);
            if (ann == null)
                continue;
            if ((ann.Kind ?? "").Trim().ToLowerInvariant() != "text")
                continue;
            // The center is the midpoint of From and To only; extra points are ignored for
            // ordering.
            var cy = (ann.From.Y + ann.To.Y) / 2;
            list.Add(new TextShapeTarget
            {
                CenterY = cy,
                Apply = (curve, mode) =>
                {
                    ann.Curve = curve;
                    ann.CurveMode = mode;
                    ann.PathPoints = null;
                    if (Math.Abs(curve) < 0.5)
                        ann.PathOffset = 0;
                },
            });
        }

        return list;
    }

    private void MoveAnnotationByPercent(SpkMockupAnnotation ann, double dpx, double dpy)
    {
        // Gathers every point so the shape can be moved as one rigid unit.
        var points = new[] { ann.From, ann.To }.Concat(ann.Points ?? []).Concat(ann.PathPoints ?? []).ToList();
        // Limits the delta so that no point leaves 0..100. Example: point X values from 10 to 95
        // with dpx 8 give bounds -10 and 5, so dpx becomes 5 and the shape stops at the edge
        // without distorting.
        dpx = Math.Max(-points.Min(p => p.X), Math.Min(100 - points.Max(p => p.X), dpx));
        dpy = Math.Max(-points.Min(p => p.Y), Math.Min(100 - points.Max(p => p.Y), dpy));
        ann.From.X = Math.Clamp(ann.From.X + dpx, 0, 100);
        ann.From.Y = Math.Clamp(ann.From.Y + dpy, 0, 100);
        ann.To.X = Math.Clamp(ann.To.X + dpx, 0, 100);
        ann.To.Y = Math.Clamp(ann.To.Y + dpy, 0, 100);
        if (ann.Points is { Count: > 0 })
        {
            foreach (var pt in ann.Points)
            {
                pt.X = Math.Clamp(pt.X + dpx, 0, 100);
                pt.Y = Math.Clamp(pt.Y + dpy, 0, 100);
            }
        }

        if (ann.PathPoints is { Count: > 0 })
        {
            foreach (var pt in ann.PathPoints)
            {
                pt.X = Math.Clamp(pt.X + dpx, 0, 100);
                pt.Y = Math.Clamp(pt.Y + dpy, 0, 100);
            }
        }
    }

    /// <summary>Geser semua seleksi multi lain relatif <paramref name="exceptLogoKey"/>/<paramref name="exceptAnnId"/> (tepi pertama).</summary>
    private void NudgeSelectionByPercent(double dpx, double dpy, string? exceptLogoKey = null,
        string? exceptAnnId = null)
    {
        // Skips the object being dragged, which its caller moves itself.
        foreach (var key in _multiLogoKeys)
        {
            if (string.Equals(key, exceptLogoKey, StringComparison.Ordinal))
                continue;
            var logo = _card.LogoJobs.FirstOrDefault(l => l.Key == key);
            if (logo == null)
                continue;
            var pl = EnsurePlacement(logo);
            // Each logo center is clamped to 2..98 on its own, so near the border the spacing
            // between logos can shrink, unlike annotations, which move as a block. A nudged logo
            // is also marked Placed.
            pl.X = Math.Clamp(pl.X + dpx, 2, 98);
            pl.Y = Math.Clamp(pl.Y + dpy, 2, 98);
            logo.Placed = true;
        }

        foreach (var id in _multiAnnIds)
        {
            if (string.Equals(id, exceptAnnId, StringComparison.Ordinal))
                continue;
            var ann = _card.Annotations.FirstOrDefault(a => a.Id == id);
            if (ann == null)
                continue;
            MoveAnnotationByPercent(ann, dpx, dpy);
        }
    }

    /// <summary>Selama drag bersama, geser placeholder layout semua objek seleksi (tanpa render ulang).</summary>
    private void TranslateSelectionVisuals(double dx, double dy, string? exceptTag)
    {
        // Runs only while more than one object is selected. Only overlay children tagged
        // "logo:<key>" or "ann:<id>" whose key or id is selected move, and the element tagged
        // exceptTag is left to the drag handler.
        if (_overlay == null || SelectionCount() <= 1)
            return;
        foreach (var child in _overlay.Children)
        {
            if (child is not FrameworkElement fe || fe.Tag is not string tag)
                continue;
            if (exceptTag != null && string.Equals(tag, exceptTag, StringComparison.Ordinal))
                continue;

            var inGroup = false;
            if (tag.StartsWith("logo:", StringComparison.Ordinal) &&
                _multiLogoKeys.Contains(tag[5..]))
                inGroup = true;
            if (tag.StartsWith("ann:", StringComparison.Ordinal) &&
                _multiAnnIds.Contains(tag[4..]))
                inGroup = true;
            if (!inGroup)
                continue;

            var l = Canvas.GetLeft(fe);
            var t = Canvas.GetTop(fe);
            // WPF reports NaN for an unset Canvas.Left or Canvas.Top, and adding a delta to NaN
            // would still give NaN, so such elements are skipped.
            if (double.IsNaN(l) || double.IsNaN(t))
                continue;
            Canvas.SetLeft(fe, l + dx);
            Canvas.SetTop(fe, t + dy);
        }
    }
}
