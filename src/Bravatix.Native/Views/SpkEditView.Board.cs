/*
 * Builds the right-hand source column and the per-card canvas of the SPK edit screen, and handles
 * dragging sources onto Size Cards. The right column lists mockups, jasa, notes, optionally
 * products and a name roster; for a printing-flat SPK the mockup and product sections are left
 * out. Source tiles go through WireDragSource: a short press acts as a click that selects the item
 * and, when editable, assigns it, while moving past 5 pixels starts a WPF drag carrying a kind
 * string and an id string under two custom data formats. OnCardDrop reads them back, makes the
 * target card the selected one and dispatches by kind to the Assign methods. The handlers here
 * change the card model in place and then redraw through RebuildUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Edit SPK: kolom kanan (sumber mockup / jasa / produk / catatan), kanvas kartu, dan seret-lepas ke Size Card.</summary>
public sealed partial class SpkEditView : UserControl
{
    /// <summary>
    /// Assembles the source sections top to bottom; the ScrollViewer is kept in _rightPanelScroll
    /// as well as returned.
    /// </summary>
    private UIElement BuildRightColumn()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };

        // Printing-flat SPKs get a hint text in place of the mockup section, and the product
        // section is skipped further down.
        if (IsPrintingFlatSpk())
        {
            stack.Children.Add(new TextBlock
            {
                Text = "SPK cetak flat: tanpa mockup dan produk. Seret jasa ke Size Card.",
                FontSize = 11,
                Foreground = Hex("#0369A1"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 8),
            });
        }
        else
        {
            stack.Children.Add(SecLabel("Mockup"));
            stack.Children.Add(BuildMockupSection());
        }

        stack.Children.Add(Spacer());
        stack.Children.Add(SecLabel("Jasa"));
        stack.Children.Add(BuildJasaSection());

        if (!IsPrintingFlatSpk())
        {
            stack.Children.Add(Spacer());
            stack.Children.Add(SecLabel("Produk"));
            stack.Children.Add(BuildProdukSection());
        }

        stack.Children.Add(Spacer());
        stack.Children.Add(BuildCatatanSection());

        // The name roster editor is added only when ShouldShowNameRoster allows it.
        if (ShouldShowNameRoster())
        {
            stack.Children.Add(Spacer());
            stack.Children.Add(SecLabel("Daftar Nama"));
            stack.Children.Add(BuildNameRosterEditor());
        }

        _rightPanelScroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        return _rightPanelScroll;
    }

    private static FrameworkElement Spacer() => new Border { Height = 12 };

    private UIElement BuildMockupSection()
    {
        var panel = PanelBox();
        var stack = new StackPanel();
        var mockups = AvailableMockups().ToList();
        // With no mockups to offer, the message is chosen by whether _spk.Mockups itself is empty.
        if (mockups.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = _spk!.Mockups.Count == 0 ? "Belum ada mockup di SPK ini." : "Semua mockup sudah masuk ke kartu kiri.",
                FontSize = 11,
                Foreground = Hex("#94A3B8"),
            });
            panel.Child = stack;
            return panel;
        }

        var wrap = new WrapPanel();
        foreach (var mockup in mockups)
        {
            var tile = new Border
            {
                Width = 96,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(4),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(mockup.Id == _selectedMockupId ? 2 : 1),
                BorderBrush = mockup.Id == _selectedMockupId ? Hex("#3B82F6") : Hex("#CBD5E1"),
                Background = Brushes.White,
                Cursor = _canEdit ? Cursors.Hand : Cursors.Arrow,
                ToolTip = "Seret ke Size Card di kiri (atau klik)",
            };
            var inner = new StackPanel();
            // Uses the image only when the URL is non-blank and TryCreateImage returns an element;
            // otherwise a text fallback is drawn.
            FrameworkElement thumb = !string.IsNullOrWhiteSpace(mockup.ImageUrl) && TryCreateImage(mockup.ImageUrl!) is { } img
                ? img
                : LogoFallback(mockup.Name ?? "Mockup", 80, 80);
            // Both kinds of thumbnail are forced to 80×80 so tiles line up in the wrap panel.
            thumb.Width = 80;
            thumb.Height = 80;
            if (thumb is Image image) image.Stretch = Stretch.Uniform;
            inner.Children.Add(thumb);
            inner.Children.Add(new TextBlock
            {
                Text = mockup.Name ?? ("Mockup #" + mockup.Id),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
            });
            tile.Child = inner;
            // A click selects the mockup; with edit rights it is assigned, otherwise the UI is
            // only rebuilt to show the new highlight.
            WireDragSource(tile, KindMockup, mockup.Id.ToString(), () =>
            {
                _selectedMockupId = mockup.Id;
                if (_canEdit) AssignMockup(mockup.Id);
                else RebuildUi();
            });
            wrap.Children.Add(tile);
        }
        stack.Children.Add(wrap);
        panel.Child = stack;
        return panel;
    }

    private UIElement BuildJasaSection()
    {
        var panel = PanelBox();
        var stack = new StackPanel();
        // The selected job may be null when _selectedLogoJobId matches no job; the preview is
        // built from it either way.
        var selected = _spk!.Jobs.FirstOrDefault(j => j.Id == _selectedLogoJobId);

        var preview = new Border
        {
            Height = 120,
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 8),
            Child = BuildLogoPreview(selected),
        };
        stack.Children.Add(preview);

        stack.Children.Add(BuildJobTable(
            AvailableJasa().ToList(),
            _spk.Jobs.Any(j => j.IsJasa),
            "Semua jasa sudah masuk ke kartu kiri.",
            j =>
            {
                // Same click rule as mockups: select always, assign only when editable, else just
                // redraw.
                _selectedLogoJobId = j.Id;
                if (_canEdit) AssignJasa(j);
                else RebuildUi();
            },
            true));

        // The mockup preview picker appears only when the selected job has at least one result
        // file.
        if (selected is { ResultFiles.Count: > 0 })
            stack.Children.Add(BuildMockupPreviewPicker(selected));

        panel.Child = stack;
        return panel;
    }

    /// <summary>Kanvas kartu: tab sisi mockup, gambar mockup aktif + posisi jasa yang sudah ditempel.</summary>
    private UIElement BuildCardCanvas(SpkEditLayoutCard card)
    {
        var stack = new StackPanel();

        // Tabs are drawn only when the card has mockups; each tab switches the card's active
        // mockup.
        if (card.Mockups.Count > 0)
        {
            var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var active = ActiveMockupIdOf(card);
            foreach (var entry in card.Mockups)
            {
                var mockup = _spk!.Mockups.FirstOrDefault(m => m.Id == entry.MockupId);
                var isActive = entry.MockupId == active;
                var tab = new Button
                {
                    Content = mockup?.Name ?? ("Mockup #" + entry.MockupId),
                    FontSize = 10,
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 4, 4),
                    Background = isActive ? Hex("#DBEAFE") : Brushes.White,
                    BorderBrush = isActive ? Hex("#3B82F6") : Hex("#CBD5E1"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                };
                // Captured per tab so each click handler and removal handler refer to their own
                // mockup.
                var mockupId = entry.MockupId;
                tab.Click += (_, e) =>
                {
                    // Marked handled so the tab click does not bubble up to parent elements.
                    e.Handled = true;
                    _selectedCardId = card.Id;
                    card.ActiveMockupId = mockupId;
                    RebuildUi();
                };
                if (_canEdit)
                {
                    var key = entry.Key;
                    tab.ContextMenu = new ContextMenu();
                    var remove = new MenuItem { Header = "Lepas mockup dari kartu" };
                    remove.Click += (_, _) =>
                    {
                        // Removing a mockup also drops the card's logos and items tied to that
                        // mockup id; if it was active, the first remaining mockup, or none,
                        // becomes active.
                        card.Mockups.RemoveAll(m => m.Key == key);
                        card.LogoJobs.RemoveAll(l => l.MockupId == mockupId);
                        card.Items.RemoveAll(i => i.MockupId == mockupId);
                        if (card.ActiveMockupId == mockupId)
                            card.ActiveMockupId = card.Mockups.FirstOrDefault()?.MockupId;
                        // Side-panel selections are resynced before the full redraw so the source
                        // lists match the changed card.
                        SyncPanelSelections();
                        RebuildUi();
                    };
                    tab.ContextMenu.Items.Add(remove);
                }
                tabs.Children.Add(tab);
            }
            stack.Children.Add(tabs);
        }

        // Fixed height and clipping keep logos placed near the edges from spilling outside the
        // frame.
        var surface = new Grid
        {
            Height = 260,
            Background = Hex("#F1F5F9"),
            ClipToBounds = true,
        };
        var activeMockup = ResolveActiveMockup(card);
        if (activeMockup is null)
        {
            surface.Children.Add(new TextBlock
            {
                Text = _canEdit ? "Seret mockup dari kanan ke sini" : "Belum ada mockup",
                Foreground = Hex("#94A3B8"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            });
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(activeMockup.ImageUrl) && TryCreateImage(activeMockup.ImageUrl!) is { } img)
            {
                img.Stretch = Stretch.Uniform;
                surface.Children.Add(img);
            }
            else
            {
                surface.Children.Add(new TextBlock
                {
                    Text = activeMockup.Name ?? "Mockup",
                    Foreground = Hex("#64748B"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }

            // Jasa yang sudah ditempel: posisi X/Y dalam persen, skala 100 = 20% lebar.
            var overlay = new Canvas();
            surface.Children.Add(overlay);
            // Placed logos are gathered once here, but laid out on SizeChanged because the
            // surface's actual size is unknown until WPF measures it.
            var placed = LogosForActiveMockup(card).Where(l => l.Placed).ToList();
            surface.SizeChanged += (_, _) => LayoutPlacedLogos(overlay, placed, surface.ActualWidth, surface.ActualHeight);
        }

        var frame = new Border
        {
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = surface,
        };
        stack.Children.Add(frame);

        if (activeMockup is not null)
        {
            // The button text depends on edit rights; both open the same editor, which receives
            // _canEdit.
            var openEditor = OutlinePill(_canEdit ? "Edit mockup" : "Lihat mockup", compact: true);
            openEditor.HorizontalAlignment = HorizontalAlignment.Left;
            openEditor.Margin = new Thickness(0, 6, 0, 0);
            openEditor.ToolTip = "Buka editor mockup: posisi, skala, anotasi dan teks Nama.";
            openEditor.Click += (_, e) =>
            {
                e.Handled = true;
                OpenMockupEditor(card);
            };
            stack.Children.Add(openEditor);
        }
        return stack;
    }

    private void OpenMockupEditor(SpkEditLayoutCard card)
    {
        if (_spk is null) return;
        _selectedCardId = card.Id;
        var editor = new SpkEditMockupEditorWindow(_spk, card, _canEdit)
        {
            Owner = Window.GetWindow(this),
        };
        // ShowDialog blocks until the editor closes; the card is then resynced and redrawn to show
        // the editor's changes.
        editor.ShowDialog();
        SyncPanelSelections();
        RebuildUi();
        if (_canEdit)
            Flash("Perubahan mockup masuk ke kartu. Tekan Simpan untuk menyimpan layout.");
    }

    /// <summary>
    /// Maps percent placement to pixels. With width 400, height 260, X 40, Y 30, Scale 100: size =
    /// max(16, 400×0.2×1) = 80, left = 160 − 40 = 120, top = 78 − 20 = 58. A scale of 10 would give
    /// 8 and is raised to 16.
    /// </summary>
    private void LayoutPlacedLogos(Canvas overlay, List<SpkEditLogoEntry> logos, double width, double height)
    {
        overlay.Children.Clear();
        // Skips layout before the surface has a real size; the next SizeChanged redraws.
        if (width <= 0 || height <= 0) return;
        foreach (var logo in logos)
        {
            var job = _spk?.Jobs.FirstOrDefault(j => j.Id == logo.JobId);
            // Placement comes from the logo, then the job's design placement, then a default of X
            // 40, Y 30, Scale 100.
            var placement = logo.Placement ?? job?.DesignPlacement ?? new SpkDesignPlacement { X = 40, Y = 30, Scale = 100 };
            var size = Math.Max(16, width * 0.2 * placement.Scale / 100.0);
            // The job's design file is preferred over the designer file.
            var url = job?.DesignFileUrl ?? job?.DesignerFileUrl;
            FrameworkElement mark = !string.IsNullOrWhiteSpace(url) && TryCreateImage(url!) is { } img
                ? img
                : LogoFallback(job?.Name ?? ("#" + logo.JobId), size, size * 0.6);
            mark.Width = size;
            if (mark is Image image) image.Stretch = Stretch.Uniform;
            mark.ToolTip = job?.Name;
            // The selected logo gets a blue border wrapper so it stands out on the canvas.
            UIElement element = logo.Key == _selectedLogoKey
                ? new Border { Child = mark, BorderBrush = Hex("#3B82F6"), BorderThickness = new Thickness(1.5) }
                : mark;
            Canvas.SetLeft(element, width * placement.X / 100.0 - size / 2);
            Canvas.SetTop(element, height * placement.Y / 100.0 - size / 4);
            overlay.Children.Add(element);
        }
    }

    /// <summary>Klik = pilih; seret (lebih dari 5px) = mulai drag ke Size Card.</summary>
    private void WireDragSource(FrameworkElement source, string kind, string id, Action onClick)
    {
        // Press position and drag flag live in this closure, so each source keeps its own state.
        Point? start = null;
        var dragging = false;
        source.PreviewMouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(source);
            dragging = false;
        };
        source.PreviewMouseMove += (_, e) =>
        {
            // Drags start only with edit rights, a recorded press and the left button still down.
            if (!_canEdit || start == null || e.LeftButton != MouseButtonState.Pressed) return;
            var cur = e.GetPosition(source);
            // Movement below 5 pixels on both axes stays a click: a move of (3, 4) is ignored, (6,
            // 0) starts a drag.
            if (Math.Abs(cur.X - start.Value.X) < 5 && Math.Abs(cur.Y - start.Value.Y) < 5) return;
            dragging = true;
            // Clearing the start point allows only one drag per press.
            start = null;
            BeginDrag(source, kind, id);
        };
        source.MouseLeftButtonUp += (_, _) =>
        {
            // Without edit rights dragging never becomes true, so every release counts as a click.
            if (!dragging) onClick();
            dragging = false;
        };
    }

    private void BeginDrag(DependencyObject source, string kind, string id)
    {
        if (!_canEdit) return;
        var data = new DataObject();
        data.SetData(DragKindFmt, kind);
        data.SetData(DragIdFmt, id);
        // DoDragDrop blocks until the drop completes or is cancelled; the copy effect matches what
        // the card drop targets accept.
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
    }

    private void OnCardDragOver(object sender, DragEventArgs e)
    {
        // A drag is accepted only with edit rights and both custom formats present; accepted drags
        // tint the card green.
        var ok = _canEdit && e.Data.GetDataPresent(DragKindFmt) && e.Data.GetDataPresent(DragIdFmt);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        if (ok && sender is Border border)
        {
            border.BorderBrush = Hex("#22C55E");
            border.Background = Hex("#F0FDF4");
        }
        e.Handled = true;
    }

    private void OnCardDragLeave(object sender, DragEventArgs e)
    {
        if (sender is not Border border) return;
        // The card border's Tag holds its card id, which decides whether the blue selected border
        // or the grey one comes back.
        var selected = border.Tag is string id && id == _selectedCardId;
        border.BorderBrush = selected ? Hex("#3B82F6") : Hex("#CBD5E1");
        border.Background = Brushes.White;
    }

    private void OnCardDrop(DragEventArgs e, SpkEditLayoutCard card)
    {
        e.Handled = true;
        if (!_canEdit || _spk is null) return;
        // Both kind and id must be strings; anything else is ignored after marking the event
        // handled.
        if (e.Data.GetData(DragKindFmt) is not string kind || e.Data.GetData(DragIdFmt) is not string id) return;

        // Drop selalu ke kartu tujuan: jadikan kartu aktif dulu.
        _selectedCardId = card.Id;
        switch (kind)
        {
            // An id that fails to parse skips its guarded case and reaches default, which only
            // redraws; note ids are passed through as strings.
            case KindMockup when int.TryParse(id, out var mockupId):
                AssignMockup(mockupId);
                break;
            case KindJasa when int.TryParse(id, out var jasaId):
                // An unknown job id does nothing for jasa and products, not even a redraw.
                if (_spk.Jobs.FirstOrDefault(j => j.Id == jasaId) is { } jasa)
                {
                    _selectedLogoJobId = jasa.Id;
                    AssignJasa(jasa);
                }
                break;
            case KindProduk when int.TryParse(id, out var produkId):
                if (_spk.Jobs.FirstOrDefault(j => j.Id == produkId) is { } produk)
                    AssignProduk(produk);
                break;
            case KindNote:
                AssignNote(id);
                break;
            default:
                RebuildUi();
                break;
        }
    }
}
