/*
 * Builds the WPF visual for one layout card in the SPK editor. Every card gets a bordered frame
 * with a title header. Cards of type "catatan_khusus" show only a note panel; all other cards show
 * a canvas editor, a service (jasa) column, a product list and a notes list. Each click handler
 * changes shared view state such as _cards, _selectedCardId, _selectedLogoKey, or the card's
 * LogoJobs, Items and Notes lists, then calls RebuildUi, so the whole view is rebuilt from that
 * state rather than patched. Remove handlers call SyncPanelSelections before rebuilding, and every
 * editing control is created only when _canEdit is true.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public sealed partial class SpkEditView : UserControl
{
    /// <summary>
    /// Builds the framed card and picks its layout by card.Type. The selected card gets a 2px blue
    /// border and the others a 1px grey border. Only editable "size_card" cards accept drops, and
    /// Tag keeps the card id on the border.
    /// </summary>
    private UIElement BuildLayoutCard(SpkEditLayoutCard card)
    {
        var selected = card.Id == _selectedCardId;
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = selected ? Hex("#3B82F6") : Hex("#CBD5E1"),
            BorderThickness = new Thickness(selected ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
            AllowDrop = _canEdit && card.Type == "size_card",
            Tag = card.Id
        };
        // A left click anywhere on the card makes it the selected card and rebuilds the view,
        // which redraws it with the selected border.
        border.MouseLeftButtonUp += (_, _) =>
        {
            _selectedCardId = card.Id;
            RebuildUi();
        };
        // These drag handlers are wired under the same condition that sets AllowDrop, so only
        // editable size cards react to dragged items.
        if (_canEdit && card.Type == "size_card")
        {
            border.DragOver += OnCardDragOver;
            border.DragLeave += OnCardDragLeave;
            border.Drop += (_, e) => OnCardDrop(e, card);
        }

        var stack = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        if (_canEdit)
        {
            var removeBtn = SoftX();
            DockPanel.SetDock(removeBtn, Dock.Right);
            // Marks the click handled so it does not bubble further up the element tree.
            removeBtn.Click += (_, e) =>
            {
                e.Handled = true;
                _cards.RemoveAll(c => c.Id == card.Id);
                // If the removed card was the selected one, selection moves to the first remaining
                // card, or to null when _cards is now empty.
                if (_selectedCardId == card.Id) _selectedCardId = _cards.FirstOrDefault()?.Id;
                SyncPanelSelections();
                RebuildUi();
            };
            header.Children.Add(removeBtn);
        }

        // The title is added after the right-docked remove button, so as the DockPanel's last
        // child it fills the remaining width.
        header.Children.Add(new TextBlock { Text = card.Title, FontWeight = FontWeights.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(header);

        // Special-note cards return early with only the header and an orange note box. A null Tag
        // shows "Produksi", and empty or whitespace Text shows "(kosong)".
        if (card.Type == "catatan_khusus")
        {
            var noteBorder = new Border
            {
                Background = Hex("#FFF7ED"),
                BorderBrush = Hex("#FDBA74"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10)
            };
            var ns = new StackPanel();
            ns.Children.Add(new TextBlock { Text = card.Tag ?? "Produksi", FontWeight = FontWeights.Bold, FontSize = 11, Foreground = Hex("#C2410C") });
            ns.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(card.Text) ? "(kosong)" : card.Text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });
            noteBorder.Child = ns;
            stack.Children.Add(noteBorder);
            border.Child = stack;
            return border;
        }

        // Three columns hold the canvas at 1.45 star, a fixed 10px gap and the jasa panel at 1
        // star. For example, with 300px available, 290px is split 2.45 ways, about 118px per star,
        // so the canvas gets about 172px and the jasa panel about 118px.
        var bodyGrid = new Grid();
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var editor = BuildCardCanvas(card);
        Grid.SetColumn(editor, 0);
        bodyGrid.Children.Add(editor);

        // Cards that use flat printing only get neither the jasa panel nor the product zone, so
        // column 2 stays empty.
        if (!SpkEditCardExt.UsesPrintingFlatOnly(card, _spk))
        {
            var jasaPanel = BuildJasaSlot(card);
            Grid.SetColumn(jasaPanel, 2);
            bodyGrid.Children.Add(jasaPanel);
        }

        stack.Children.Add(bodyGrid);

        if (!SpkEditCardExt.UsesPrintingFlatOnly(card, _spk))
        {
            stack.Children.Add(BuildProdukDropzone(card));
        }

        // The notes section is always added, because BuildNotesDropzone returns a zero-height
        // border when the card has no notes.
        stack.Children.Add(BuildNotesDropzone(card));

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// Lists the jasa (logo) entries that LogosForActiveMockup returns for the card's active
    /// mockup, with controls to add another point, remove an entry or place it.
    /// </summary>
    private UIElement BuildJasaSlot(SpkEditLayoutCard card)
    {
        // Resolves the card's active mockup id to an SPK mockup for its name. It falls back to
        // "mockup aktif" when there is no id, no matching mockup, or a blank name.
        var activeMockup = ActiveMockupIdOf(card) is { } aid
            ? _spk.Mockups.FirstOrDefault(m => m.Id == aid)
            : null;
        var viewLabel = string.IsNullOrWhiteSpace(activeMockup?.Name) ? "mockup aktif" : activeMockup!.Name;

        var slot = new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            MinHeight = 140
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Jasa / File desain",
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Foreground = Hex("#475569")
        });
        // When the card holds several garments, the subtitle names the active mockup; otherwise it
        // shows generic text for this mockup side.
        stack.Children.Add(new TextBlock
        {
            Text = CardHasMultipleGarments(card)
                ? $"Khusus, {viewLabel}"
                : "Untuk sisi mockup ini (Depan/Belakang/dll.)",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Hex("#0369A1"),
            Margin = new Thickness(0, 0, 0, 2)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Seret jasa dari kanan ke sisi mockup aktif",
            FontSize = 10,
            Foreground = Hex("#94A3B8"),
            Margin = new Thickness(0, 0, 0, 6)
        });

        // The list is materialized once so it can be counted for the empty message and then walked
        // for the rows.
        var logos = LogosForActiveMockup(card).ToList();
        if (logos.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Belum ada jasa di mockup ini.\nTarik / klik jasa dari kanan.",
                TextAlignment = TextAlignment.Center,
                Foreground = Hex("#94A3B8"),
                FontSize = 11,
                Margin = new Thickness(0, 20, 0, 0)
            });
        }
        else
        {
            foreach (var logo in logos)
            {
                // The job can be null when no SPK job has this id. The row then falls back to
                // showing "#" plus the job id.
                var job = _spk.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
                var row = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Hex("#E2E8F0"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                var dock = new DockPanel();
                if (_canEdit)
                {
                    var actions = new StackPanel { Orientation = Orientation.Horizontal };
                    DockPanel.SetDock(actions, Dock.Right);
                    var plusBtn = SoftPlus();
                    plusBtn.ToolTip = "Tambah titik logo lagi (mis. kiri + kanan)";
                    var jobForPlus = job;
                    plusBtn.Click += (_, e) =>
                    {
                        e.Handled = true;
                        // Plus assigns the same job again through AssignJasa to add another logo
                        // point. It does nothing when the job could not be resolved.
                        if (jobForPlus != null) AssignJasa(jobForPlus);
                    };
                    actions.Children.Add(plusBtn);
                    var removeBtn = SoftX();
                    var key = logo.Key;
                    removeBtn.Click += (_, e) =>
                    {
                        e.Handled = true;
                        // Removes every logo entry that shares this key, not just the first one.
                        card.LogoJobs.RemoveAll(l => l.Key == key);
                        SyncPanelSelections();
                        RebuildUi();
                    };
                    actions.Children.Add(removeBtn);
                    dock.Children.Add(actions);
                }

                var info = new StackPanel();
                info.Children.Add(new TextBlock
                {
                    Text = "JASA",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = Hex("#7C3AED"),
                    Margin = new Thickness(0, 0, 0, 2)
                });
                if (!string.IsNullOrWhiteSpace(job?.DesignFileUrl) || !string.IsNullOrWhiteSpace(job?.DesignerFileUrl))
                {
                    // The design file URL takes precedence over the designer file URL, and the
                    // same choice is passed through Abs to the zoom view. If no image can be
                    // created, the row simply has no thumbnail.
                    var img = TryCreateImage(job!.DesignFileUrl ?? job.DesignerFileUrl);
                    if (img != null)
                    {
                        img.Width = 72;
                        img.Height = 72;
                        img.Stretch = Stretch.Uniform;
                        img.Margin = new Thickness(0, 0, 0, 4);
                        img.Cursor = Cursors.Hand;
                        var zoomUrl = job.DesignFileUrl ?? job.DesignerFileUrl!;
                        img.MouseLeftButtonUp += (_, _) => OpenImageZoom(Abs(zoomUrl), job.Name ?? "Logo");
                        info.Children.Add(img);
                    }
                }
                // The sample picker appears only while editing, for jobs that IsNamaMark accepts
                // or that have at least one result file.
                if (_canEdit && job != null && (IsNamaMark(job) || job.ResultFiles.Count > 0))
                {
                    info.Children.Add(BuildNamaSamplePicker(job));
                }
                info.Children.Add(new TextBlock { Text = job?.Name ?? "#" + logo.JobId, FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                // A placed entry only shows a green status label. An unplaced one gets a place
                // button only when the card has mockups or an active mockup id to attach it to.
                if (logo.Placed)
                {
                    info.Children.Add(new TextBlock { Text = "Di mockup", FontSize = 9, Foreground = Hex("#16A34A") });
                }
                else if (_canEdit && (card.Mockups.Count > 0 || card.ActiveMockupId is not null))
                {
                    var place = new Button
                    {
                        Content = "Tempel ke mockup",
                        FontSize = 10,
                        Padding = new Thickness(6, 2, 6, 2),
                        Margin = new Thickness(0, 4, 0, 0),
                        Background = Hex("#DBEAFE"),
                        BorderBrush = Hex("#93C5FD"),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    var entry = logo;
                    place.Click += (_, e) =>
                    {
                        e.Handled = true;
                        entry.Placed = true;
                        // Placement targets the active mockup, or else the card's first mockup.
                        // The default position X 40, Y 30, Scale 100 is set only when no placement
                        // exists, so an earlier position is kept. The entry also becomes the
                        // selected logo.
                        entry.MockupId = card.ActiveMockupId ?? card.Mockups.FirstOrDefault()?.MockupId;
                        entry.Placement ??= new SpkDesignPlacement { X = 40, Y = 30, Scale = 100 };
                        _selectedLogoKey = entry.Key;
                        RebuildUi();
                    };
                    info.Children.Add(place);
                }
                dock.Children.Add(info);
                row.Child = dock;
                stack.Children.Add(row);
            }
        }

        slot.Child = stack;
        return slot;
    }

    /// <summary>
    /// Lists the products on the card's active mockup, showing each one's title, size and quantity,
    /// with a remove button while editing.
    /// </summary>
    private UIElement BuildProdukDropzone(SpkEditLayoutCard card)
    {
        var activeMockup = ActiveMockupIdOf(card) is { } amid
            ? _spk.Mockups.FirstOrDefault(m => m.Id == amid)
            : null;
        var viewLabel = string.IsNullOrWhiteSpace(activeMockup?.Name) ? "mockup aktif" : activeMockup!.Name;

        var slot = new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 8, 0, 0),
            MinHeight = 48
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Produk",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Hex("#64748B")
        });
        // CardHasMultipleGarments switches both help lines between per-mockup wording and wording
        // that covers all views.
        var embroidery = CardHasMultipleGarments(card);
        stack.Children.Add(new TextBlock
        {
            Text = embroidery
                ? $"Khusus, {viewLabel}"
                : "Untuk semua sisi mockup ini (Depan & Belakang)",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Hex("#0369A1"),
            Margin = new Thickness(0, 0, 0, 2)
        });
        stack.Children.Add(new TextBlock
        {
            Text = embroidery
                ? "Seret / klik produk dari kanan ke mockup ini"
                : "Seret produk sekali — berlaku untuk semua tampilan mockup",
            FontSize = 10,
            Foreground = Hex("#94A3B8"),
            Margin = new Thickness(0, 0, 0, 4)
        });

        var items = ItemsForActiveMockup(card).ToList();
        if (items.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Belum ada produk di mockup ini",
                FontSize = 11,
                Foreground = Hex("#94A3B8")
            });
        }
        else
        {
            foreach (var item in items)
            {
                var job = _spk.Jobs.FirstOrDefault(j => j.Id == item.JobId);
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                if (_canEdit)
                {
                    var remove = SoftX();
                    DockPanel.SetDock(remove, Dock.Right);
                    var key = item.Key;
                    remove.Click += (_, e) =>
                    {
                        e.Handled = true;
                        // Removes every product entry with this key, then resyncs the side panels
                        // and rebuilds.
                        card.Items.RemoveAll(i => i.Key == key);
                        SyncPanelSelections();
                        RebuildUi();
                    };
                    row.Children.Add(remove);
                }

                // Nama produk default selalu dari data SPK.
                var productTitle = (job?.Name ?? job?.Title ?? "#" + item.JobId).Trim();
                // The size comes from the job's trimmed Unit. If that is blank or a dash,
                // SizeForJob is used instead, and a dash from there is blanked too. For example,
                // Unit "—" with SizeForJob returning "-" ends as an empty label, so the line shows
                // only the quantity.
                var sizeLabel = job?.Unit?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(sizeLabel) || sizeLabel == "-" || sizeLabel == "—")
                {
                    sizeLabel = job == null ? "" : SizeForJob(job);
                }
                if (sizeLabel == "-" || sizeLabel == "—") sizeLabel = "";
                // A missing job counts as quantity 0. The "0.##" format drops trailing zeros, so
                // 12.50 prints as "12.5 pcs" and 3 prints as "3 pcs".
                var qty = job?.Quantity ?? 0m;

                var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                col.Children.Add(new TextBlock
                {
                    Text = productTitle,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Hex("#0F172A"),
                    TextWrapping = TextWrapping.Wrap
                });
                // Ukuran = kolom tabel SPK (Unit); hanya muncul kalau ada.
                // Qty tetap tampil sendiri agar tidak "hilang" saat ukuran kosong.
                col.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(sizeLabel)
                        ? $"{qty:0.##} pcs"
                        : $"Ukuran {sizeLabel}, {qty:0.##} pcs",
                    FontSize = 11,
                    Foreground = Hex("#64748B"),
                    Margin = new Thickness(0, 2, 0, 0)
                });
                row.Children.Add(col);
                stack.Children.Add(row);
            }
        }

        slot.Child = stack;
        return slot;
    }

    /// <summary>
    /// Lists the SPK special notes attached to the card. With no notes it returns an empty
    /// zero-height border, so the caller can add the result unconditionally.
    /// </summary>
    private UIElement BuildNotesDropzone(SpkEditLayoutCard card)
    {
        if (card.Notes.Count == 0)
        {
            return new Border { Height = 0 };
        }

        var slot = new Border
        {
            Background = Hex("#FFFBEB"),
            BorderBrush = Hex("#FCD34D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 8, 0, 0)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Catatan di kartu",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Hex("#92400E"),
            Margin = new Thickness(0, 0, 0, 4)
        });
        // Iterates over a copy of the notes list.
        foreach (var note in card.Notes.ToList())
        {
            // A null SpecialNotes list is treated as empty. A note id with no matching special
            // note shows the raw NoteId; otherwise the text is "[Tag] Text".
            var maybeNote = (_spk.SpecialNotes ?? new List<SpkSpecialNote>()).FirstOrDefault(x => x.Id == note.NoteId);
            var text = maybeNote == null ? note.NoteId : $"[{maybeNote.Tag}] {maybeNote.Text}";
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            if (_canEdit)
            {
                var remove = SoftX();
                DockPanel.SetDock(remove, Dock.Right);
                var key = note.Key;
                remove.Click += (_, e) =>
                {
                    e.Handled = true;
                    // The lambda parameter is named e2 because e is already the click event
                    // argument in this scope.
                    card.Notes.RemoveAll(e2 => e2.Key == key);
                    SyncPanelSelections();
                    RebuildUi();
                };
                row.Children.Add(remove);
            }

            row.Children.Add(new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(row);
        }

        slot.Child = stack;
        return slot;
    }
}
