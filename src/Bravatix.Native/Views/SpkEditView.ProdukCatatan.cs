/*
 * Builds the right-hand panels of the SPK edit view in code: a logo preview, a product list and a
 * special-notes section. Product and service rows and note cards share one gesture pattern: a
 * press records a start point, a move of 5 pixels or more starts BeginDrag with a kind and an id,
 * and a release without a drag runs the click action. Lists show only items not yet placed,
 * filtered against _spk and _cards by the Available helpers at the bottom. Every note change sends
 * the full note list to UpdateSpkSpecialNotesAsync, then calls ReloadAsync; failures go to Flash.
 */
using System.IO;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class SpkEditView : UserControl
{
    /// <summary>
    /// Picks one of three results in order: a clickable image when the job has a loadable file URL,
    /// a hint when an unassigned service is still waiting, or the brand badge otherwise.
    /// </summary>
    private UIElement BuildLogoPreview(SpkJobItem? job)
    {
        // Pakai DesignFileUrl (fallback: file desainer).
        var url = job?.DesignFileUrl ?? job?.DesignerFileUrl;
        // A URL alone is not enough; the image path is taken only when TryCreateImage also returns
        // an element, so an unloadable URL falls through to the placeholders.
        if (!string.IsNullOrWhiteSpace(url) && TryCreateImage(url) is { } img)
        {
            img.Margin = new Thickness(8);
            img.Cursor = Cursors.Hand;
            // The zoom opens Abs(url) rather than the raw value, and the title falls back to
            // "Logo" when the job has no name.
            img.MouseLeftButtonUp += (_, _) => OpenImageZoom(Abs(url), job?.Name ?? "Logo");
            return img;
        }
        // Needs both a service job in the SPK and at least one service not yet on a card; once
        // every service is assigned, the badge below is shown instead.
        if (_spk.Jobs.Any(j => j.IsJasa) && AvailableJasa().Any())
            return new TextBlock { Text = "Pilih jasa di daftar", Foreground = Hex("#94A3B8"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Hex("#FFD600"), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock { Text = "S", FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        stack.Children.Add(new TextBlock { Text = "Bravatix", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), Foreground = Hex("#64748B") });
        return stack;
    }

    /// <summary>
    /// Lists non-service jobs not assigned by AssignedProdukIdsForActiveMockup; emptyAssigned is
    /// true when the SPK has any product, so an empty table says all products are placed rather
    /// than showing "-".
    /// </summary>
    private UIElement BuildProdukSection()
    {
        var panel = new Border { Background = Brushes.White, BorderBrush = Hex("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12) };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Daftar Produk", FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 8), Foreground = Hex("#0F172A") });
        stack.Children.Add(BuildJobTable(
            AvailableProduk().ToList(),
            _spk.Jobs.Any(j => !j.IsJasa),
            "Semua produk sudah masuk ke kartu kiri.",
            j => { if (_canEdit) AssignProduk(j); },
            false));
        panel.Child = stack;
        return panel;
    }

    /// <summary>
    /// The header, add form, delete buttons and drag handlers appear only when _canEdit; read-only
    /// users see the remaining notes as plain cards.
    /// </summary>
    private UIElement BuildCatatanSection()
    {
        var panel = PanelBox();
        var stack = new StackPanel();

        // Header: judul "Catatan Khusus" dengan tombol reset di sampingnya
        var hdr = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (_canEdit)
        {
            var ResetBtn = new Button { Content = "Reset", Background = Hex("#EF4444"), Foreground = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4), FontSize = 11, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand };
            DockPanel.SetDock(ResetBtn, Dock.Right);
            // Asks for Yes first, then replaces the stored list with an empty array, which removes
            // every note, including ones already placed on cards.
            ResetBtn.Click += async (_, _) =>
            {
                if (MessageBox.Show("Hapus semua catatan khusus?", "Bravatix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                try { await App.Api.UpdateSpkSpecialNotesAsync(_spkId, Array.Empty<object>()); await ReloadAsync(); }
                catch (Exception ex) { Flash(ex.Message, true); }
            };
            hdr.Children.Add(ResetBtn);
        }
        hdr.Children.Add(new TextBlock { Text = "Catatan Khusus", FontWeight = FontWeights.Bold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(hdr);

        // ── Form input catatan baru ──────────────────────────────
        if (_canEdit)
        {
            var form = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Both boxes start from fields rather than empty text, so after a rebuild the last tag
            // stays and the text box is empty only if the previous add succeeded.
            var tagBox = new TextBox { Text = _newNoteTag, Padding = new Thickness(6, 5, 6, 5), FontSize = 11, Margin = new Thickness(0, 0, 4, 0), BorderBrush = Hex("#CBD5E1") };
            var textBox = new TextBox { Text = _newNoteText, Padding = new Thickness(6, 5, 6, 5), FontSize = 11, Margin = new Thickness(0, 0, 4, 0), BorderBrush = Hex("#CBD5E1") };
            textBox.SetPlaceholder("Tulis catatan...");
            var addBtn = new Button { Content = "+ Catatan", Background = Hex("#E2E8F0"), BorderThickness = new Thickness(0), Padding = new Thickness(8, 5, 8, 5), FontSize = 11, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };

            Grid.SetColumn(tagBox, 0); Grid.SetColumn(textBox, 1); Grid.SetColumn(addBtn, 2);
            form.Children.Add(tagBox); form.Children.Add(textBox); form.Children.Add(addBtn);

            // Tambah catatan baru ke API
            addBtn.Click += async (_, _) =>
            {
                // Blank note text is ignored; a blank tag becomes "Produksi".
                if (string.IsNullOrWhiteSpace(textBox.Text)) return;
                _newNoteTag = string.IsNullOrWhiteSpace(tagBox.Text) ? "Produksi" : tagBox.Text.Trim();
                _newNoteText = textBox.Text.Trim();
                // Rebuilds the full list as id/tag/text objects and appends the new note with a
                // fresh Guid in "N" form (32 hex digits); with 2 stored notes, 3 are sent.
                var existing = (_spk.SpecialNotes ?? []).Select(n => new { id = n.Id, tag = n.Tag, text = n.Text }).ToList<object>();
                existing.Add(new { id = Guid.NewGuid().ToString("N"), tag = _newNoteTag, text = _newNoteText });
                // The typed text is cleared only after the API call succeeds, so on failure the
                // field keeps it.
                try { await App.Api.UpdateSpkSpecialNotesAsync(_spkId, existing); _newNoteText = ""; await ReloadAsync(); }
                catch (Exception ex) { Flash(ex.Message, true); }
            };
            stack.Children.Add(form);
        }

        // ── Daftar catatan yang belum di-drag ke kartu ───────────
        var available = AvailableNotes().ToList();
        // Tells apart no notes at all and notes that all sit on cards already.
        if (available.Count == 0)
            stack.Children.Add(new TextBlock { Text = (_spk.SpecialNotes ?? []).Count == 0 ? "Belum ada catatan khusus." : "Semua catatan sudah dipakai di card kiri.", FontSize = 11, Foreground = Hex("#94A3B8") });
        else
            foreach (var note in available)
            {
                // Masing-masing catatan jadi kartu amber yang bisa di-drag
                var card = new Border { Background = Hex("#FFFBEB"), BorderBrush = Hex("#FCD34D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6), Cursor = _canEdit ? Cursors.Hand : Cursors.Arrow };

                var noteHdr = new DockPanel();

                // Tombol hapus catatan (pojok kanan)
                if (_canEdit)
                {
                    var del = SoftX();
                    DockPanel.SetDock(del, Dock.Right);
                    // Copied per iteration so each delete handler removes its own note.
                    var noteId = note.Id;
                    del.Click += async (_, _) =>
                    {
                        // Filters the full stored list, not just the visible ones, so notes
                        // already placed on cards are kept when one card note is deleted.
                        var remaining = (_spk.SpecialNotes ?? []).Where(n => n.Id != noteId)
                            .Select(n => new { id = n.Id, tag = n.Tag, text = n.Text }).ToList<object>();
                        try { await App.Api.UpdateSpkSpecialNotesAsync(_spkId, remaining); await ReloadAsync(); }
                        catch (Exception ex) { Flash(ex.Message, true); }
                    };
                    noteHdr.Children.Add(del);
                }

                var noteContent = new StackPanel();
                noteContent.Children.Add(new TextBlock { Text = note.Tag, FontWeight = FontWeights.Bold, FontSize = 11, Foreground = Hex("#C2410C") });
                noteContent.Children.Add(new TextBlock { Text = note.Text, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                noteHdr.Children.Add(noteContent);
                card.Child = noteHdr;

                // Drag catatan ke kartu
                if (_canEdit)
                {
                    var noteId = note.Id;
                    // Drag state lives in locals captured by the three handlers, giving each card
                    // its own independent state.
                    Point? noteDragStart = null;
                    bool noteDragging = false;
                    card.ToolTip = "Seret ke Size Card di kiri (atau klik)";
                    // Preview events run before child controls handle the press, so pressing on
                    // the tag or text still records the start point.
                    card.PreviewMouseLeftButtonDown += (_, e) =>
                    {
                        noteDragStart = e.GetPosition(card);
                        noteDragging = false;
                    };
                    card.PreviewMouseMove += (_, e) =>
                    {
                        if (!_canEdit || noteDragStart == null || e.LeftButton != MouseButtonState.Pressed) return;
                        var cur = e.GetPosition(card);
                        // Both axes must stay under 5 pixels to count as a click: from (10,10), a
                        // move to (14,13) is ignored, while (16,10) starts a drag.
                        if (Math.Abs(cur.X - noteDragStart.Value.X) < 5 && Math.Abs(cur.Y - noteDragStart.Value.Y) < 5) return;
                        noteDragging = true;
                        // Clearing the start point makes later moves in the same press return
                        // early, so BeginDrag runs once per gesture.
                        noteDragStart = null;
                        BeginDrag(card, KindNote, noteId);
                    };
                    // noteDragging is reset on every press, so a release after a plain press
                    // assigns the note to the active card.
                    card.MouseLeftButtonUp += (_, _) =>
                    {
                        // Klik tanpa drag: masuk ke kartu size aktif (single-click)
                        if (!noteDragging)
                            AssignNote(noteId);
                    };
                }

                stack.Children.Add(card);
            }

        panel.Child = stack;
        return panel;
    }

    /// <summary>
    /// Shared by product and service lists; showUpload switches the header text, the green upload
    /// badge, the row highlight, what the dot means and the drag kind.
    /// </summary>
    private UIElement BuildJobTable(List<SpkJobItem> jobs, bool emptyAssigned, string emptyText, Action<SpkJobItem> onSelect, bool showUpload)
    {
        var panel = new StackPanel();
        // An empty list shows emptyText only when the caller says items exist but are all
        // assigned; otherwise it shows a dash.
        if (jobs.Count == 0) { panel.Children.Add(new TextBlock { Text = emptyAssigned ? emptyText : "-", FontSize = 11, Foreground = Hex("#94A3B8") }); return panel; }

        var header = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var h1 = new TextBlock { Text = "Qty", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Hex("#64748B") };
        var h2 = new TextBlock { Text = showUpload ? "Nama Jasa" : "Nama Produk", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Hex("#64748B") };
        Grid.SetColumn(h1, 0); Grid.SetColumn(h2, 1);
        header.Children.Add(h1); header.Children.Add(h2);
        panel.Children.Add(header);

        foreach (var job in jobs)
        {
            // Only service rows can be highlighted, when their id equals _selectedLogoJobId.
            var active = showUpload && job.Id == _selectedLogoJobId;
            var row = new Border { Background = active ? Hex("#EFF6FF") : Brushes.Transparent, BorderBrush = Hex("#F1F5F9"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(2, 6, 2, 6), Cursor = Cursors.Hand, ToolTip = "Seret ke Size Card di kiri (atau klik)" };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // "0.##" drops trailing zeros and rounds to two decimals: 3 shows "3", 2.5 shows
            // "2.5", 1.257 shows "1.26".
            var qtyBox = new Border { Background = Hex("#F8FAFC"), BorderBrush = Hex("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 2, 4, 2), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = $"{job.Quantity:0.##}", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center } };
            grid.Children.Add(qtyBox);
            var nameText = new TextBlock { Text = job.Name, FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
            Grid.SetColumn(nameText, 1); grid.Children.Add(nameText);

            // Indikator upload (jasa) + catatan
            var indStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (showUpload)
            {
                var runBadge = new Border { Background = Hex("#22C55E"), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 4, 0), Child = new TextBlock { Text = "Upload File", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White } };
                indStack.Children.Add(runBadge);
            }
            var noteBadge = new Border { Background = Hex("#E2E8F0"), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 4, 0), Child = new TextBlock { Text = "+ Catatan", FontSize = 9, FontWeight = FontWeights.SemiBold } };
            indStack.Children.Add(noteBadge);
            // Green means a production file in service mode, or non-blank notes in product mode.
            var hasFile = showUpload ? job.HasProductionFile : !string.IsNullOrWhiteSpace(job.Notes);
            var dot = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Fill = hasFile ? Hex("#22C55E") : Hex("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center };
            indStack.Children.Add(dot);
            Grid.SetColumn(indStack, 2); grid.Children.Add(indStack);

            row.Child = grid;
            var capturedJob = job;
            var kind = showUpload ? KindJasa : KindProduk;
            Point? dragStart = null;
            bool dragging = false;
            // Handlers are attached even without _canEdit; the move handler checks it at drag
            // time, while clicks always reach onSelect and the caller decides whether to act.
            row.PreviewMouseLeftButtonDown += (_, e) => { dragStart = e.GetPosition(row); dragging = false; };
            row.PreviewMouseMove += (_, e) =>
            {
                if (!_canEdit || dragStart == null || e.LeftButton != MouseButtonState.Pressed) return;
                var cur = e.GetPosition(row);
                if (Math.Abs(cur.X - dragStart.Value.X) < 5 && Math.Abs(cur.Y - dragStart.Value.Y) < 5) return;
                dragging = true; dragStart = null;
                // The integer job id goes to BeginDrag as a string, matching the string ids used
                // for notes.
                BeginDrag(row, kind, capturedJob.Id.ToString());
            };
            row.MouseLeftButtonUp += (_, _) =>
            {
                if (dragging) return;
                onSelect(capturedJob);
            };

            panel.Children.Add(row);
        }
        return panel;
    }

    private IEnumerable<SpkMockupItem> AvailableMockups()
    {
        // Excludes any mockup present on any card; the assigned set is built once per call and the
        // Where result is evaluated lazily.
        var assigned = AssignedMockupIds(); return _spk.Mockups.Where(m => !assigned.Contains(m.Id));
    }
    private IEnumerable<SpkJobItem> AvailableJasa()
    {
        // Keeps service jobs whose ids are not in AssignedJasaIds.
        var assigned = AssignedJasaIds(); return _spk.Jobs.Where(j => j.IsJasa && !assigned.Contains(j.Id));
    }
    private IEnumerable<SpkJobItem> AvailableProduk()
    {
        // Keeps non-service jobs; the assigned set comes from AssignedProdukIdsForActiveMockup,
        // which delegates to AssignedProdukIds.
        var assigned = AssignedProdukIdsForActiveMockup(); return _spk.Jobs.Where(j => !j.IsJasa && !assigned.Contains(j.Id));
    }
    private IEnumerable<SpkSpecialNote> AvailableNotes()
    {
        // A null note list counts as empty, so no notes are returned.
        var assigned = AssignedNoteIds(); return (_spk.SpecialNotes ?? []).Where(n => !assigned.Contains(n.Id));
    }
    /// <summary>
    /// Collects mockup ids from every card into one set; a mockup used on two cards appears once.
    /// </summary>
    private HashSet<int> AssignedMockupIds() => _cards.SelectMany(c => c.Mockups.Select(m => m.MockupId)).ToHashSet();
    /// <summary>
    /// Returns the full assigned service set, with no filter by active mockup.
    /// </summary>
    private HashSet<int> AssignedJasaIdsForActiveMockup() => AssignedJasaIds();
    /// <summary>
    /// Returns the full assigned product set, with no filter by active mockup.
    /// </summary>
    private HashSet<int> AssignedProdukIdsForActiveMockup() => AssignedProdukIds();
    /// <summary>
    /// Uses the card's explicit active mockup, otherwise its first mockup, and gives null when the
    /// card has no mockups.
    /// </summary>
    private static int? ActiveMockupIdOf(SpkEditLayoutCard card) => card.ActiveMockupId ?? card.Mockups.FirstOrDefault()?.MockupId;
}
