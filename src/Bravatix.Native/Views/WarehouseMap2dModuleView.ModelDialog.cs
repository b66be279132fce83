/*
 * Shows a modal WPF form that creates a warehouse rack model from a chosen image or edits an
 * existing one, then reports whether a save succeeded. For a new model the user picks an image
 * first, and cancelling that picker returns false before any form appears. The form collects a
 * name, levels, rows and a face type, and its save handler validates them before calling upload or
 * update on App.Api. Box-settings, image-replacement and delete controls appear only when editing.
 * All controls are appended to one StackPanel in creation order, so the order of statements fixes
 * the layout.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Services;
using ContextMenu = System.Windows.Controls.ContextMenu;
using PreviewKeyDownEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// A null existing means create mode, and isNew drives titles, button captions and which API
    /// call the save handler makes.
    /// </summary>
    private async Task<bool> EditModelDialogAsync(Window owner, WarehouseRackModelDto? existing)
    {
        var isNew = existing is null;
        string? imagePath = null;
        if (isNew)
        {
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Pilih gambar model rak",
                Filter = "Gambar|*.png;*.jpg;*.jpeg;*.webp|Semua file|*.*",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool, so a closed or cancelled picker (null or false)
            // ends the whole method with false.
            if (picker.ShowDialog(owner) != true || string.IsNullOrWhiteSpace(picker.FileName))
                return false;
            imagePath = picker.FileName;
        }

        var form = new Window
        {
            Title = isNew ? "Unggah model rak" : "Edit model rak",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = Brushes.White,
            ResizeMode = ResizeMode.NoResize,
        };

        var stack = new StackPanel { Margin = new Thickness(16) };

        if (!string.IsNullOrWhiteSpace(imagePath))
        {
            stack.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(imagePath),
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        // The name defaults to the existing model's name, otherwise to the image file name without
        // extension; for example "C:\img\rak-a.png" gives "rak-a".
        var nameBox = AddField("Nama model", existing?.Name ?? Path.GetFileNameWithoutExtension(imagePath ?? "Model"));
        // Without an existing model, a _purpose of "building" suggests 5 levels and 2 rows; any
        // other purpose suggests 2 levels and 3 rows.
        var defaultLevels = existing?.Levels ?? (_purpose == "building" ? 5 : 2);
        var defaultRows = existing?.RowCount ?? (_purpose == "building" ? 2 : 3);
        var levelsBox = AddField("Tingkat", defaultLevels.ToString(Inv));
        var rowsBox = AddField("Baris", defaultRows.ToString(Inv));

        stack.Children.Add(new TextBlock
        {
            Text = "Jenis",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
        });
        var faceBox = new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(6),
            ItemsSource = new[] { "kotak", HangerNote },
            SelectedItem = existing?.Face == HangerNote ? HangerNote : "kotak",
        };
        stack.Children.Add(faceBox);

        // The Click closure below writes this local and the save handler reads it, so it stays
        // null unless the user picks a replacement file.
        string? replaceImagePath = null;
        if (!isNew && existing is not null && !existing.IsBuiltin)
        {
            var changeBtn = MakeModelDialogButton("Ganti gambar…", false);
            changeBtn.HorizontalAlignment = HorizontalAlignment.Left;
            changeBtn.Margin = new Thickness(0, 0, 0, 12);
            var imageHint = new TextBlock
            {
                Text = "Gambar lama tetap dipakai jika tidak diganti.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 10),
            };
            changeBtn.Click += (_, _) =>
            {
                var picker = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Pilih gambar model rak",
                    Filter = "Gambar|*.png;*.jpg;*.jpeg;*.webp|Semua file|*.*",
                    CheckFileExists = true,
                };
                // Owning the picker with form keeps it modal over the edit form, and cancelling
                // leaves any earlier replacement choice unchanged.
                if (picker.ShowDialog(form) != true || string.IsNullOrWhiteSpace(picker.FileName))
                    return;
                replaceImagePath = picker.FileName;
                imageHint.Text = $"Akan diganti dengan: {Path.GetFileName(replaceImagePath)}";
            };
            stack.Children.Add(changeBtn);
            stack.Children.Add(imageHint);
        }
        var actions = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var deleteSlot = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // deleteSlot docks left, and rightBtns, added last, takes the remaining width with its
        // buttons pushed right.
        DockPanel.SetDock(deleteSlot, Dock.Left);
        if (!isNew && existing is not null)
        {
            var boxSettingsBtn = MakeModelDialogButton("Setting kotak…", false);
            boxSettingsBtn.Margin = new Thickness(0, 0, 8, 0);
            // The box-settings dialog is awaited but does not change this form's result or close
            // it.
            boxSettingsBtn.Click += async (_, _) =>
            {
                await ShowModelBoxSettingsDialogAsync(form, existing);
            };
            deleteSlot.Children.Add(boxSettingsBtn);
        }
        if (!isNew && existing is not null && !existing.IsBuiltin)
        {
            var deleteBtn = MakeModelDialogButton("Hapus", false);
            // After a confirmed delete, the library is refreshed and the form closes with
            // DialogResult false. The caller therefore gets false even though the model is gone.
            // On failure the error is shown and the form stays open.
            deleteBtn.Click += async (_, _) =>
            {
                var ok = await StyledDialogService.ConfirmAsync(
                    form,
                    "Hapus model rak?",
                    $"Model \"{existing.Name}\" akan dihapus dari perpustakaan gambar.",
                    "Hapus",
                    "Batal");
                if (!ok) return;
                try
                {
                    await App.Api.DeleteWarehouseRackModelAsync(existing.Id);
                    await RefreshLibrary();
                    form.DialogResult = false;
                    form.Close();
                }
                catch (Exception ex)
                {
                    StyledDialogService.ShowErrorSync(form, "Gagal menghapus", ex.Message);
                }
            };
            deleteSlot.Children.Add(deleteBtn);
        }
        // The left slot is added only when it holds at least one button, so create mode shows just
        // the right-hand buttons.
        if (deleteSlot.Children.Count > 0)
            actions.Children.Add(deleteSlot);

        var rightBtns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var saveBtn = MakeModelDialogButton(isNew ? "Unggah" : "Simpan", true);
        var cancelBtn = MakeModelDialogButton("Batal", false);
        // IsCancel lets Escape trigger cancel, and IsDefault on the save button lets Enter trigger
        // save.
        cancelBtn.IsCancel = true;
        cancelBtn.Click += (_, _) => { form.DialogResult = false; form.Close(); };
        saveBtn.IsDefault = true;

        saveBtn.Click += async (_, _) =>
        {
            // Checks run in order and the first failure shows an error and keeps the form open.
            // For example, levels "0", "13" or "abc" are rejected, while "12" passes. Parsing uses
            // the current culture.
            var name = nameBox.Text.Trim();
            if (name.Length == 0)
            {
                StyledDialogService.ShowErrorSync(form, "Nama kosong", "Isi nama model dulu.");
                return;
            }
            if (!int.TryParse(levelsBox.Text, out var levels) || levels < 1 || levels > 12)
            {
                StyledDialogService.ShowErrorSync(form, "Tingkat", "Tingkat harus 1 sampai 12.");
                return;
            }
            if (!int.TryParse(rowsBox.Text, out var rows) || rows < 1 || rows > 12)
            {
                StyledDialogService.ShowErrorSync(form, "Baris", "Baris harus 1 sampai 12.");
                return;
            }
            // The face sent is "gantungan" only when the selected item equals that literal; any
            // other selection, including none, sends "kotak".
            var face = faceBox.SelectedItem as string == "gantungan" ? "gantungan" : "kotak";

            try
            {
                if (isNew)
                {
                    // imagePath is non-null here because create mode returns early unless a file
                    // was picked.
                    await App.Api.UploadWarehouseRackModelAsync(name, face, levels, rows, imagePath!);
                }
                else
                {
                    // The image-bearing update overload is used only when a replacement was
                    // chosen; otherwise the overload without an image runs, which the hint text
                    // presents as keeping the old image.
                    if (!string.IsNullOrWhiteSpace(replaceImagePath))
                    {
                        await App.Api.UpdateWarehouseRackModelAsync(existing!.Id, name, face, levels, rows, replaceImagePath);
                    }
                    else
                    {
                        await App.Api.UpdateWarehouseRackModelAsync(existing!.Id, name, face, levels, rows);
                    }
                }
                // This is the only place DialogResult becomes true, so the method returns true
                // only after a successful upload or update.
                form.DialogResult = true;
                form.Close();
            }
            catch (Exception ex)
            {
                StyledDialogService.ShowErrorSync(form, "Gagal menyimpan", ex.Message);
            }
        };

        rightBtns.Children.Add(saveBtn);
        rightBtns.Children.Add(cancelBtn);
        actions.Children.Add(rightBtns);
        stack.Children.Add(actions);

        form.Content = stack;
        // ShowDialog blocks until the form closes, and the event handlers above decide the result
        // through DialogResult.
        return form.ShowDialog() == true;

        // Each call appends a label and a text box to stack immediately, so call order fixes the
        // field order on the form.
        TextBox AddField(string label, string value)
        {
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            });
            var box = new TextBox
            {
                Text = value,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(6),
            };
            stack.Children.Add(box);
            return box;
        }
    }

}
