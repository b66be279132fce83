/*
 * Builds the parts of the warehouse map view that attach a rack model to a rack and edit that
 * model's slot boxes. The picker card row shows a thumbnail, apply or eject and edit buttons, and
 * applies the model when the card itself is clicked. The modal slot editor places one box per cell
 * over the model image on a canvas measured in design units, and the user can add, duplicate,
 * delete, drag and resize those boxes before saving them as a slots DTO. The set and clear methods
 * send the whole rack record to the API and pass the response to AcceptLayout, and the last two
 * methods add the "Isi rak" inspector button and open its popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// Builds one picker card for the given rack and model. Apply and eject close the picker window
    /// on success, while refresh is awaited only after the edit dialog reports a change, and the
    /// window stays open in that case.
    /// </summary>
    private UIElement BuildRackModelPickerRow(
        WarehouseRackDto rack,
        WarehouseRackModelDto model,
        Window window,
        Func<Task<bool>> refresh)
    {
        // This flag decides the dark 2px or light 1px border, whether the "Lepas" or the "Pakai"
        // button is shown, and the "dipakai rak ini" suffix in the summary.
        bool isModelApplied = rack.RackModelId == model.Id;

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(
                isModelApplied
                    ? Color.FromRgb(15, 23, 42)
                    : Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(isModelApplied ? 2 : 1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand
        };

        var dock = new DockPanel();
        var thumb = new Border
        {
            Width = 96,
            Height = 84,
            Background = new SolidColorBrush(Color.FromRgb(184, 184, 184)),
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 12, 0),
            ClipToBounds = true,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1)
        };
        DockPanel.SetDock(thumb, Dock.Left);
        var image = new Image { Stretch = Stretch.UniformToFill };
        // Normalizes the name by trimming, lowercasing and removing spaces, so " Rak 3" becomes
        // "rak3"; a null name becomes an empty string and matches none of the built-in names.
        var modelNorm = (model.Name ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        // A name in rak1 to rak5 always uses the built-in art, even when the model also has an
        // ImageUrl.
        bool isBuiltinFile = modelNorm is "rak1" or "rak2" or "rak3" or "rak4" or "rak5";
        if (isBuiltinFile)
        {
            image.Source = new BitmapImage(BuiltinRackModelArtUri(model));
        }
        else if (!string.IsNullOrWhiteSpace(model.ImageUrl))
        {
            // The load is not awaited, so the card is returned and shown before its image arrives.
            _ = LoadViewOnlyMockupAsync(image, model.ImageUrl, 220);
        }
        else
        {
            image.Source = new BitmapImage(BuiltinRackModelArtUri(model));
        }

        thumb.Child = image;
        dock.Children.Add(thumb);

        var actions = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // Docking the actions to the right before adding meta lets meta, the last child, fill the
        // remaining width between the thumbnail and the buttons.
        DockPanel.SetDock(actions, Dock.Right);

        if (isModelApplied)
        {
            var eject = MakeModelDialogButton("Lepas", isPrimary: false);
            eject.MinWidth = 84;
            eject.Margin = new Thickness(0, 0, 0, 6);
            // Marking the click handled and the card's own check for a Button ancestor keep a
            // button press from also running the card's click-to-apply handler.
            eject.Click += async (_, e) =>
            {
                e.Handled = true;
                try
                {
                    // On failure the exception text goes to StatusText and to a message box owned
                    // by the picker, and the picker stays open so the user can retry.
                    await ClearRackModelAsync(rack);
                    window.Close();
                }
                catch (Exception ex)
                {
                    StatusText.Text = ex.Message;
                    MessageBox.Show(window, ex.Message, "Gagal lepas model", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            actions.Children.Add(eject);
        }
        else
        {
            var use = MakeModelDialogButton("Pakai", isPrimary: true);
            use.MinWidth = 84;
            use.Margin = new Thickness(0, 0, 0, 6);
            use.Click += async (_, e) =>
            {
                e.Handled = true;
                try
                {
                    await SetRackModelAsync(rack, model.Id);
                    window.Close();
                }
                catch (Exception ex)
                {
                    StatusText.Text = ex.Message;
                    MessageBox.Show(window, ex.Message, "Gagal pilih model", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            actions.Children.Add(use);
        }

        var edit = MakeModelDialogButton("Edit", isPrimary: false);
        edit.MinWidth = 84;
        edit.Click += async (_, e) =>
        {
            e.Handled = true;
            // EditModelDialogAsync is awaited first, so refresh runs only after that dialog has
            // closed with a true result.
            if (await EditModelDialogAsync(window, model))
            {
                await refresh();
            }
        };
        actions.Children.Add(edit);

        dock.Children.Add(actions);

        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(new TextBlock
        {
            Text = model.Name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            TextWrapping = TextWrapping.Wrap
        });
        // For a model with Levels 5, RowCount 2, a Face other than HangerNote, built-in and
        // applied, the line reads "5 tingkat, 2 baris, kotak, bawaan, dipakai rak ini".
        meta.Children.Add(new TextBlock
        {
            Text = $"{model.Levels} tingkat, {model.RowCount} baris, " +
                   $"{(model.Face == HangerNote ? HangerNote : "kotak")}" +
                   (model.IsBuiltin ? ", bawaan" : "") +
                   (isModelApplied ? ", dipakai rak ini" : ""),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        dock.Children.Add(meta);

        card.Child = dock;
        // Clicking anywhere on the card except on a button sends the model to the rack, and this
        // also happens when the model is already applied.
        card.MouseLeftButtonUp += async (_, e) =>
        {
            // The walk starts at the element that received the click, so presses inside the
            // button's own template are recognized as well.
            if (e.OriginalSource is DependencyObject src &&
                FindAncestor<Button>(src) is not null)
            {
                return;
            }

            e.Handled = true;
            try
            {
                await SetRackModelAsync(rack, model.Id);
                window.Close();
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                MessageBox.Show(window, ex.Message, "Gagal pilih model", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        return card;
    }

    /// <summary>
    /// Walks up the visual parent chain, starting with start itself, and returns the first element
    /// of type T, or null once GetParent returns null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        while (start is not null)
        {
            if (start is T hit)
            {
                return hit;
            }

            start = VisualTreeHelper.GetParent(start);
        }

        return null;
    }

    /// <summary>
    /// Shows the slot editor modally and returns a new slots DTO only when "Simpan kotak" succeeds;
    /// Batal, Escape or closing the window returns null.
    /// </summary>
    private async Task<WarehouseRackModelSlotsDto?> ShowRackModelSlotEditorAsync(
        Window owner,
        WarehouseRackModelDto model,
        string? localImagePath)
    {
        // The default design size is 1024x932, or 1024x1024 for the building purpose with 5 levels
        // and 2 rows. Saved slots with both sizes above zero override either default.
        double designW = 1024;
        double designH = _purpose == "building" && model.Levels == 5 && model.RowCount == 2
            ? 1024
            : 932;
        if (model.Slots is { DesignW: > 0, DesignH: > 0 })
        {
            designW = model.Slots.DesignW;
            designH = model.Slots.DesignH;
        }

        // Levels and rows are clamped to 1..10, so a model with 0 levels gets 1 and one with 12
        // rows gets 10; the grid divisions below therefore never divide by zero.
        var levels = Math.Clamp(model.Levels, 1, 10);
        var rows = Math.Clamp(model.RowCount, 1, 10);
        // These are the cells that already exist for this model at the chosen design size, and
        // each one becomes a box further down.
        var existing = GetDisplayRakHitCells(model, levels, rows, designW, designH);
        var workArea = SystemParameters.WorkArea;
        // The window is at most 980x900 and is kept 48 units smaller than the work area so that it
        // fits on screen.
        var window = new Window
        {
            Title = $"Setting kotak, {model.Name}",
            Width = Math.Min(workArea.Width - 48, 980),
            Height = Math.Min(workArea.Height - 48, 900),
            MinWidth = 640,
            MinHeight = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            ResizeMode = ResizeMode.CanResizeWithGrip
        };

        var panel = new DockPanel { Margin = new Thickness(12) };
        var toolRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(toolRow, Dock.Top);
        var addBtn = MakeModelDialogButton("Tambah kotak", isPrimary: true);
        var dupBtn = MakeModelDialogButton("Duplikat", isPrimary: false);
        var delBtn = MakeModelDialogButton("Hapus", isPrimary: false);
        addBtn.Margin = new Thickness(0, 0, 8, 0);
        dupBtn.Margin = new Thickness(0, 0, 8, 0);
        delBtn.Margin = new Thickness(0, 0, 8, 0);
        var countLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
        };
        toolRow.Children.Add(addBtn);
        toolRow.Children.Add(dupBtn);
        toolRow.Children.Add(delBtn);
        toolRow.Children.Add(countLabel);
        panel.Children.Add(toolRow);

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        var hint = new TextBlock
        {
            Text = "Klik kotak untuk pilih. Tarik untuk geser, sudut kanan bawah untuk ukuran. " +
                   "Tambah/Hapus di atas.",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(actions, Dock.Right);
        var saveBtn = MakeModelDialogButton("Simpan kotak", isPrimary: true);
        var cancel = MakeModelDialogButton("Batal", isPrimary: false);
        // IsCancel lets Escape close the dialog, and result is still null at that point.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => window.Close();
        actions.Children.Add(saveBtn);
        actions.Children.Add(cancel);
        footer.Children.Add(actions);
        footer.Children.Add(hint);
        panel.Children.Add(footer);

        // The stage uses design units, and the Viewbox below scales it. GetPosition(stage) and
        // every DesignRect therefore stay in design units whatever the window size.
        var stage = new Canvas { Width = designW, Height = designH };
        stage.Background = new SolidColorBrush(Color.FromRgb(184, 184, 184));
        stage.ClipToBounds = true;
        // The image ignores hit testing, so presses fall through to the boxes placed above it on
        // the canvas.
        var image = new Image
        {
            Width = designW,
            Height = designH,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false
        };
        var modelNormForImage = (model.Name ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        // The image source is chosen in this order: an existing local file, then built-in art for
        // rak1 to rak5, then the model's ImageUrl, and built-in art as the last fallback.
        if (!string.IsNullOrWhiteSpace(localImagePath) && File.Exists(localImagePath))
        {
            var localBmp = new BitmapImage();
            localBmp.BeginInit();
            // OnLoad caching reads the whole file during EndInit, and Freeze makes the bitmap
            // read-only before it is assigned.
            localBmp.CacheOption = BitmapCacheOption.OnLoad;
            localBmp.UriSource = new Uri(localImagePath, UriKind.Absolute);
            localBmp.EndInit();
            localBmp.Freeze();
            image.Source = localBmp;
        }
        else if (modelNormForImage is "rak1" or "rak2" or "rak3" or "rak4" or "rak5")
            image.Source = new BitmapImage(BuiltinRackModelArtUri(model));
        else if (!string.IsNullOrWhiteSpace(model.ImageUrl))
            _ = LoadViewOnlyMockupAsync(image, model.ImageUrl, 1200);
        else
            image.Source = new BitmapImage(BuiltinRackModelArtUri(model));
        Canvas.SetLeft(image, 0);
        Canvas.SetTop(image, 0);
        stage.Children.Add(image);

        // The local functions below share these four variables: the box list, the current
        // selection, the box being dragged, and the last pointer position of a drag.
        var boxes = new List<SlotEditorBox>();
        SlotEditorBox? selected = null;
        SlotEditorBox? dragBox = null;
        Point dragOffset = default;

        // Resets every box to a dark 1.5 border, then gives the selected box a blue 2.5 border, so
        // at most one box stands out.
        void RefreshSelection()
        {
            foreach (var b in boxes)
            {
                b.Rect.BorderThickness = new Thickness(1.5);
                b.Rect.BorderBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            }

            if (selected is not null)
            {
                selected.Rect.BorderThickness = new Thickness(2.5);
                selected.Rect.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            }
        }

        // Clears every fill first. Only when a box is selected and _selectedRackId is below 1 does
        // it build the uniform levels by rows grid and grey out, at 40% opacity and without
        // stroke, each box that touches none of the edited cells.
        void UpdateTouchingHighlight()
        {
            bool addCandidate = selected is not null && _selectedRackId < 1;
            foreach (var box in boxes)
            {
                box.Rect.Background = Brushes.Transparent;
                box.Stroke = true;
            }

            if (!addCandidate)
            {
                return;
            }

            var edited = CollectEditorBoxes(boxes, levels, rows);
            var edSlots = new List<EditableSlot>();
            // Level 1 sits at the bottom. With 5 levels and designH 932, level 1 starts at y = 4 *
            // 186.4 = 745.6, and with 2 rows and designW 1024, row 2 starts at x = 512.
            for (var lvl = 1; lvl <= levels; lvl++)
            {
                for (var row = 1; row <= rows; row++)
                {
                    edSlots.Add(new EditableSlot
                    {
                        SlotLevel = lvl,
                        SlotRow = row,
                        Rect = new Rect(
                            (row - 1) * designW / rows,
                            (levels - lvl) * designH / levels,
                            designW / rows,
                            designH / levels)
                    });
                }
            }

            foreach (var box in boxes)
            {
                if (BoxTouchesAnyEditedCell(box, edSlots, edited))
                {
                    continue;
                }

                box.Rect.Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)) { Opacity = 0.4 };
                box.Stroke = false;
            }
        }

        // Runs after every add, select and delete. It keeps the count label, the enabled state of
        // Hapus and Duplikat, and the touching highlight in step with the box list.
        void UpdateCount()
        {
            var n = boxes.Count;
            countLabel.Text = n == 0 ? "0 kotak" : $"{n} kotak";
            delBtn.IsEnabled = selected is not null;
            dupBtn.IsEnabled = selected is not null;
            UpdateTouchingHighlight();
        }

        void SelectBox(SlotEditorBox box)
        {
            selected = box;
            RefreshSelection();
            UpdateCount();
        }

        // Attaches move handling to the box rectangle and its label, and resize handling to the
        // bottom-right thumb, all writing back to box.DesignRect.
        void WireBox(SlotEditorBox box)
        {
            void Select()
            {
                selected = box;
                RefreshSelection();
                UpdateCount();
            }

            box.Rect.MouseLeftButtonDown += (_, e) =>
            {
                // A press that starts on the resize thumb is left to the thumb's DragDelta, so
                // resizing does not also start a move.
                if (e.OriginalSource is Thumb)
                {
                    return;
                }

                Select();
                dragBox = box;
                dragOffset = e.GetPosition(stage);
                // Mouse capture is always taken on Rect, even when the press began on the label,
                // because only Rect's MouseMove and MouseLeftButtonUp handlers carry the drag.
                box.Rect.CaptureMouse();
                e.Handled = true;
            };

            box.Label.MouseLeftButtonDown += (_, e) =>
            {
                Select();
                dragBox = box;
                dragOffset = e.GetPosition(stage);
                box.Rect.CaptureMouse();
                e.Handled = true;
            };

            // Moves are incremental: dragOffset keeps the last pointer position and each event
            // adds only the new delta, clamped to the stage.
            box.Rect.MouseMove += (_, e) =>
            {
                if (dragBox is null || !ReferenceEquals(dragBox, box) || e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                var pos = e.GetPosition(stage);
                var dx = pos.X - dragOffset.X;
                var dy = pos.Y - dragOffset.Y;
                if (dx == 0 && dy == 0)
                {
                    return;
                }

                dragOffset = pos;
                var w = box.DesignRect.Width;
                var h = box.DesignRect.Height;
                // Math.Max(0, ...) keeps the upper bound from going below the lower one, because
                // Math.Clamp throws when min exceeds max. With designW 1024, width 200 and X 900,
                // a dx of 50 gives 824.
                var x = Math.Clamp(box.DesignRect.X + dx, 0, Math.Max(0, designW - w));
                var y = Math.Clamp(box.DesignRect.Y + dy, 0, Math.Max(0, designH - h));
                box.DesignRect = new Rect(x, y, w, h);
                ApplySlotGeometryToFrame(
                    box.Frame,
                    box.DesignRect.X,
                    box.DesignRect.Y,
                    box.DesignRect.Width,
                    box.DesignRect.Height,
                    box.Label,
                    box.DesignRect.X,
                    box.DesignRect.Y,
                    box.DesignRect,
                    designW,
                    designH);
                e.Handled = true;
            };

            // Releases capture only when this box owns the drag, and always clears dragBox so that
            // later moves are ignored.
            box.Rect.MouseLeftButtonUp += (_, e) =>
            {
                if (dragBox is not null && ReferenceEquals(dragBox, box) && box.Rect.IsMouseCaptured)
                {
                    box.Rect.ReleaseMouseCapture();
                }

                dragBox = null;
                e.Handled = true;
            };

            // dx and dy are edge multipliers, where a negative value keeps the right or bottom
            // edge fixed. Only the bottom-right thumb is wired, with (1, 1).
            void WireResize(Thumb t, int dx, int dy)
            {
                t.DragDelta += (_, de) =>
                {
                    // Minimum size grows with the design size. With designW 1024 and 2 rows, minW
                    // = 1024 / max(4, 8) = 128, and with designH 932 and 5 levels, minH = 932 / 15
                    // ≈ 62.1; neither goes below 24.
                    var minW = Math.Max(24, designW / Math.Max(rows * 2, 8));
                    var minH = Math.Max(24, designH / Math.Max(levels * 3, 8));
                    var r = box.DesignRect;
                    var w = r.Width;
                    var h = r.Height;
                    if (dx != 0)
                    {
                        w = Math.Clamp(w + dx * de.HorizontalChange, minW, designW);
                    }

                    if (dy != 0)
                    {
                        h = Math.Clamp(h + dy * de.VerticalChange, minH, designH);
                    }

                    var x = dx < 0 ? r.Right - w : r.X;
                    var y = dy < 0 ? r.Bottom - h : r.Y;
                    // Trims the size so the box stays inside the stage. For example, x 900 with
                    // width 200 becomes width 124 when designW is 1024.
                    w = Math.Min(w, designW - x);
                    h = Math.Min(h, designH - y);
                    box.DesignRect = new Rect(x, y, w, h);
                    ApplySlotGeometryToFrame(
                        box.Frame,
                        x,
                        y,
                        w,
                        h,
                        box.Label,
                        x,
                        y,
                        box.DesignRect,
                        designW,
                        designH);
                    de.Handled = true;
                };
            }

            WireResize(box.ResizeBR, 1, 1);

            box.Frame.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        // Adds a box for the given cell. Its rectangle is the supplied design rect, or the grid
        // cell, clipped to the stage.
        void AddBox(int level, int row, Rect? design = null, bool pick = true)
        {
            var rect = Rect.Intersect(
                design ?? new Rect(
                    (row - 1) * designW / rows,
                    (levels - level) * designH / levels,
                    designW / rows,
                    designH / levels),
                new Rect(0, 0, designW, designH));
            // Rect.Intersect returns Rect.Empty, whose width is negative infinity, when the rects
            // do not overlap, so a rect lying fully off the stage falls back to the grid cell.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                rect = new Rect(
                    (row - 1) * designW / rows,
                    (levels - level) * designH / levels,
                    designW / rows,
                    designH / levels);
            }

            var (rectEl, label, resizeBr, frame) = BuildSlotGeometry(
                rect.X, rect.Y, rect.Width, rect.Height,
                level, row, box: null,
                highlightHoverOnLabel: false,
                designW, designH);

            var setBox = new SlotEditorBox(
                level,
                row,
                rect,
                frame,
                rectEl,
                label,
                resizeBr);
            boxes.Add(setBox);
            WireBox(setBox);
            RefreshSlotSelectLabels(setBox);
            stage.Children.Add(frame);
            // The initial load passes pick false, so the selection and count are refreshed once
            // after the loop instead of once for every box.
            if (pick)
            {
                selected = setBox;
                RefreshSelection();
                UpdateCount();
            }
        }

        foreach (var (cellLevel, cellRow, cellRect) in existing)
        {
            AddBox(cellLevel, cellRow, cellRect, pick: false);
        }

        // The first loaded box starts selected, which enables Duplikat and Hapus. With no boxes,
        // UpdateCount still sets the label and disables both buttons.
        if (boxes.Count > 0)
        {
            SelectBox(boxes[0]);
        }
        else
        {
            UpdateCount();
        }

        // A new box always goes to level 1 and row 1, the bottom-left cell of the grid.
        addBtn.Click += (_, _) => AddBox(1, 1);

        dupBtn.Click += (_, _) =>
        {
            if (selected is null)
            {
                return;
            }

            // The copy is shifted 24 design units right and down. ClampSlotToDesign then supplies
            // the final rect and the level and row the copy is given.
            var off = 24;
            var r = new Rect(selected.DesignRect.X + off, selected.DesignRect.Y + off,
                selected.DesignRect.Width, selected.DesignRect.Height);
            var (rect, levelPick, rowPick) = ClampSlotToDesign(r, levels, rows, designW, designH);
            AddBox(levelPick, rowPick, rect, pick: true);
        };

        delBtn.Click += (_, _) =>
        {
            if (selected is null)
            {
                return;
            }

            stage.Children.Remove(selected.Frame);
            boxes.Remove(selected);
            // After a delete the last box in the list becomes selected, or nothing when the list
            // is empty.
            selected = boxes.Count > 0 ? boxes[^1] : null;
            RefreshSelection();
            UpdateCount();
        };

        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = stage,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var stageHost = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Child = viewbox
        };
        panel.Children.Add(stageHost);
        window.Content = panel;

        // The save handler assigns result, and ShowDialog blocks until the window closes, so the
        // return reads whatever the handler stored.
        WarehouseRackModelSlotsDto? result = null;
        saveBtn.Click += (_, _) =>
        {
            var edited = CollectEditorBoxes(boxes, levels, rows);
            // Saving needs at least one collected cell. Otherwise the dialog stays open and shows
            // a message.
            if (edited.Count == 0)
            {
                MessageBox.Show(
                    window,
                    "Minimal satu kotak. Tambah kotak atau duplikat yang ada.",
                    "Belum ada kotak");
                return;
            }

            result = new WarehouseRackModelSlotsDto
            {
                DesignW = designW,
                DesignH = designH,
                Cells = edited
            };
            window.Close();
        };

        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// The resize thumb template is a single border bound to the Thumb's Background, BorderBrush
    /// and BorderThickness, with a fixed corner radius of 2.
    /// </summary>
    private static ControlTemplate CreateSlotResizeThumbTemplate()
    {
        var t = new ControlTemplate(typeof(Thumb));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// Sends the rack's current fields with Sides fixed at 2, Tiers and Rows taken from RackTiers
    /// and RackRows, and the new model id. API exceptions reach the caller, and the picker handlers
    /// show them.
    /// </summary>
    private async Task SetRackModelAsync(WarehouseRackDto rack, long modelId)
    {
        var response = await App.Api.UpdateWarehouseRackAsync(
            rack.Id,
            new
            {
                rack.Code,
                rack.Name,
                rack.XM,
                rack.YM,
                rack.WidthM,
                rack.DepthM,
                Sides = 2,
                Tiers = RackTiers(rack),
                Rows = RackRows(rack),
                rack.Color,
                rack.Notes,
                RackModelId = modelId
            });
        // The rack id is stored before AcceptLayout receives the response, so the layout code sees
        // this rack as selected.
        _selectedRackId = rack.Id;
        AcceptLayout(response);
        StatusText.Text = "Model rak dipasang.";
    }

    private async Task ClearRackModelAsync(WarehouseRackDto rack)
    {
        // Uses the same payload as SetRackModelAsync, but the cast makes RackModelId a nullable
        // long property whose value is null.
        var response = await App.Api.UpdateWarehouseRackAsync(
            rack.Id,
            new
            {
                rack.Code,
                rack.Name,
                rack.XM,
                rack.YM,
                rack.WidthM,
                rack.DepthM,
                Sides = 2,
                Tiers = RackTiers(rack),
                Rows = RackRows(rack),
                rack.Color,
                rack.Notes,
                RackModelId = (long?)null
            });
        _selectedRackId = rack.Id;
        AcceptLayout(response);
        StatusText.Text = "Model dilepas. Pilih model lagi untuk isi produk.";
    }

    private void AddFillRackButton(WarehouseRackDto rack)
    {
        // Counts products whose SlotLevel and SlotRow are both above zero; null values fail the
        // pattern. Products with level 2 and row 0 are not counted.
        var modelSlots = rack.Products.Count(p =>
            p.SlotLevel is > 0 && p.SlotRow is > 0);
        Inspector.Children.Add(SectionLabel("Isi rak"));
        Inspector.Children.Add(Hint(
            modelSlots == 0
                ? "Buka model rak, lalu klik gambar baju untuk pasang produk."
                : $"{modelSlots} produk di slot. Klik gambar baju untuk menambah atau mengganti."));
        // The button caption and the hint switch between the empty wording and one that includes
        // the count, for example "Isi rak… (3 produk)".
        var fill = ActionButton(
            modelSlots == 0 ? "Isi rak…" : $"Isi rak… ({modelSlots} produk)",
            () =>
            {
                ShowFillRackEditorPopup(rack);
                return Task.CompletedTask;
            });
        fill.Margin = new Thickness(0, 0, 0, 8);
        Inspector.Children.Add(fill);
    }

    private void ShowFillRackEditorPopup(WarehouseRackDto rack)
    {
        // Popup "Isi rak": gambar rak, klik kotak/baju untuk cari dan pasang produk di sel itu.
        var popup = new DisplayRakPopupBootstrap
        {
            view = this,
            rack = rack,
            levels = RackTiers(rack),
            rows = RackRows(rack),
            window = CreateViewOnlyRackWindow($"Isi rak {rack.Code}"),
        };
        // Rebuild fills the popup before the window is shown, and Show keeps it non-modal, so the
        // map stays usable while Activate brings the popup to the front.
        popup.Rebuild();
        popup.window.Show();
        popup.window.Activate();
    }
}
