/*
 * Code-behind handlers for the logistics admin dialogs: purchase order details, the courier list
 * editor, restock quantities and warehouse mismatch actions. Each small class holds references to
 * the controls and dialog window it needs and exposes handlers that the dialog builders attach.
 * Setting DialogResult on the window ends each dialog, with true meaning save or close and false
 * meaning cancel. Courier edits go through one Apply step that calls the API, swaps in the
 * returned list and redraws the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    private sealed partial class PurchaseMetaDialog
    {
        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            win.DialogResult = false;
        }

        /// <summary>
        /// Builds the request from the current form state; the deadline is sent as an invariant
        /// yyyy-MM-dd string or null, and an unselected shipping method becomes an empty string
        /// instead of null.
        /// </summary>
        internal void OnSave(object sender, RoutedEventArgs e)
        {
            result = new PurchaseOrderMetaRequest
            {
                SupplierName = supplier.Text.Trim(),
                DeadlineAt = deadline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ShippingMethod = selected ?? "", ShippingNote = note.Text.Trim(),
                Notes = notes?.Text.Trim(),
            };
            win.DialogResult = true;
        }

        /// <summary>
        /// Escape first closes the open popup and only cancels the dialog when no popup is showing;
        /// marking it handled keeps the key from reaching other handlers.
        /// </summary>
        internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (popup.IsOpen) popup.IsOpen = false;
                else win.DialogResult = false;
                e.Handled = true;
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            supplier.Focus();
        }
    }

    /// <summary>
    /// Click handler for a deadline shortcut button; a null days value passes a null date to gik,
    /// and a number passes today plus that many days, e.g. 7 on the 10th gives the 17th.
    /// </summary>
    private sealed class DeadlinePreset
    {
        public int? days;
        public PurchaseMetaDialog dialog;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            DateTime? date = days is { } d ? DateTime.Today.AddDays(d) : null;
            dialog.gik(date);
        }
    }

    /// <summary>
    /// Hover and click handlers for one shipping-method chip, with captured holding the chip's name
    /// and isSel whether it was selected when drawn.
    /// </summary>
    private sealed class CourierChip
    {
        public Border chip;
        public bool isSel;
        public string captured;
        public PurchaseMetaDialog dialog;

        internal void OnMouseEnter(object sender, MouseEventArgs e)
        {
            chip.BorderBrush = Hex("#64748B");
        }

        internal void OnMouseLeave(object sender, MouseEventArgs e)
        {
            chip.BorderBrush = Hex("#CBD5E1");
        }

        /// <summary>
        /// Clicking a selected chip clears the choice, and clicking another selects it, so the same
        /// chip toggles.
        /// </summary>
        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            dialog.selected = isSel ? null : captured;
            // The id is found by a case-insensitive name match in dialog.list and stays null when
            // no entry has that name.
            dialog.selectedId = dialog.selected != null
                ? dialog.list.FirstOrDefault(c => string.Equals(c.Name, dialog.selected, StringComparison.OrdinalIgnoreCase))?.Id
                : null;
            dialog.gin();
        }
    }

    private sealed class CourierIdMatch
    {
        public int sid;

        internal bool Matches(PurchaseCourierDto c)
        {
            return c.Id == sid;
        }
    }

    /// <summary>
    /// State and handlers for the courier list editor; current holds the list last returned by the
    /// API, and changed records whether any save or delete succeeded.
    /// </summary>
    private sealed class CourierManager
    {
        public TextBlock error;
        public List<PurchaseCourierDto> current;
        public bool changed;
        /// <summary>
        /// Only one row can be in edit mode at a time, the one whose Id equals this value.
        /// </summary>
        public int? editingId;
        public StackPanel rows;
        public LogisticsAdminView view;
        public Window win;
        public TextBox newName;
        public ScrollViewer rowsScroll;

        internal void SetError(string? message)
        {
            error.Text = message ?? "";
            error.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// On success the returned list replaces current, edit mode ends and the rows are redrawn;
        /// on any exception the list stays as it was and the message is shown instead.
        /// </summary>
        internal async Task Apply(Func<Task<List<PurchaseCourierDto>>> action)
        {
            try
            {
                SetError(null);
                current = await action();
                changed = true;
                editingId = null;
                RenderRows();
            }
            catch (Exception ex) { SetError(ex.Message); }
        }

        /// <summary>
        /// Rebuilds every row from current on each call, so handlers below capture the item of
        /// their own row.
        /// </summary>
        internal void RenderRows()
        {
            rows.Children.Clear();
            if (current.Count == 0)
            {
                rows.Children.Add(new TextBlock { Text = "Belum ada pilihan pengiriman.", FontSize = 12, Foreground = Hex("#94A3B8"), Margin = new Thickness(0, 12, 0, 12) });
                return;
            }
            foreach (var item in current)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(right, 1);
                // An editing row shows a text box with save and cancel buttons; other rows show
                // the name with edit and delete buttons.
                if (editingId == item.Id)
                {
                    // Edit + simpan/batal sama tinggi 30 & fontSize 11 agar
                    // tak bergumpil (tepi TextBox/baris menutup teks tombol
                    // saat ukurannya 32 vs 30).
                    var edit = view.Input(item.Name);
                    edit.Height = 32; edit.MaxLength = 40;
                    edit.Margin = new Thickness(0, 0, 8, 0); edit.VerticalAlignment = VerticalAlignment.Center;
                    grid.Children.Add(edit);
                    var save = view.PrimaryButton("Simpan"); save.Height = 30; save.FontSize = 11; save.Padding = new Thickness(12, 0, 12, 0); save.Margin = new Thickness(0, 0, 6, 0);
                    save.Click += async (_, _) => await Apply(() => App.Api.SavePurchaseCourierAsync(item.Id, edit.Text));
                    var cancel = view.SecondaryButton("Batal"); cancel.Height = 30; cancel.FontSize = 11; cancel.Padding = new Thickness(12, 0, 12, 0);
                    // Cancel only redraws locally and makes no API call.
                    cancel.Click += (_, _) => { editingId = null; SetError(null); RenderRows(); };
                    // Enter in the edit box saves the same way as the save button.
                    edit.PreviewKeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await Apply(() => App.Api.SavePurchaseCourierAsync(item.Id, edit.Text)); } };
                    right.Children.Add(save); right.Children.Add(cancel);
                    // The text box is new on every render, so focus and select-all wait until it
                    // is loaded into the tree.
                    edit.Loaded += (_, _) => { edit.Focus(); edit.SelectAll(); };
                }
                else
                {
                    grid.Children.Add(new TextBlock
                    {
                        Text = item.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
                        Foreground = UiTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    var edit = view.SecondaryButton("Ubah"); edit.Height = 30; edit.FontSize = 11; edit.Padding = new Thickness(12, 0, 12, 0); edit.Margin = new Thickness(0, 0, 6, 0);
                    edit.Click += (_, _) => { editingId = item.Id; SetError(null); RenderRows(); };
                    var remove = view.SecondaryButton("Hapus"); remove.Height = 30; remove.FontSize = 11; remove.Padding = new Thickness(12, 0, 12, 0);
                    remove.Foreground = UiTheme.Danger;
                    remove.Click += async (_, _) =>
                    {
                        // The delete asks for confirmation over the dialog window, and anything
                        // but Yes leaves the list untouched.
                        if (MessageBox.Show(win, $"Hapus pilihan \"{item.Name}\"?\nFaktur yang sudah memakai nama ini tidak berubah.",
                            "Hapus pengiriman", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                        await Apply(() => App.Api.DeletePurchaseCourierAsync(item.Id));
                    };
                    right.Children.Add(edit); right.Children.Add(remove);
                }
                grid.Children.Add(right);
                rows.Children.Add(new Border
                {
                    BorderBrush = Hex("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(12, 7, 8, 7), Margin = new Thickness(0, 0, 0, 6), Child = grid,
                });
            }
        }

        /// <summary>
        /// New couriers are saved with a null id, while edits pass the existing one.
        /// </summary>
        internal async Task AddCourierAsync()
        {
            var name = newName.Text.Trim();
            if (name.Length == 0) { SetError("Isi nama pengiriman dulu."); return; }
            await Apply(() => App.Api.SavePurchaseCourierAsync(null, name));
            // Apply hides the error at the start and shows it on failure, so a hidden error here
            // means the save succeeded.
            if (error.Visibility != Visibility.Visible)
            {
                newName.Text = "";
                newName.Focus();
                // Entri baru di ujung daftar → segarkan layout lalu turun
                // ke bawah agar kelihatan (daftar bisa sudah panjang).
                rowsScroll.UpdateLayout();
                rowsScroll.ScrollToEnd();
            }
        }

        internal async void OnAddClick(object sender, RoutedEventArgs e)
        {
            await AddCourierAsync();
        }

        internal async void OnNameKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { e.Handled = true; await AddCourierAsync(); }
        }

        internal void OnCloseClick(object sender, RoutedEventArgs e)
        {
            win.DialogResult = true;
        }

        /// <summary>
        /// Escape closes with true as well, the same as the close button.
        /// </summary>
        internal void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) win.DialogResult = true;
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            newName.Focus();
        }
    }

    /// <summary>
    /// Collects restock quantities for several items, one text box per item, into the view's draft
    /// dictionary.
    /// </summary>
    private sealed class RestockQtyDialog
    {
        public List<(RestockWatchItemDto, TextBox)> boxes;
        public LogisticsAdminView view;
        public Window win;

        internal void Apply()
        {
            foreach (var (item, box) in boxes)
            {
                // Drafts are keyed by item type and id, e.g. "A:12" for type A and id 12.
                var key = $"{item.ItemType}:{item.ItemId}";
                // A comma decimal separator is turned into a dot before invariant parsing, so
                // "2,5" is stored as "2.5".
                var num = box.Text.Trim().Replace(',', '.');
                // Only positive parsed amounts are kept; zero, negative or unreadable input
                // removes any earlier draft for that item.
                if (decimal.TryParse(num, NumberStyles.Any, CultureInfo.InvariantCulture, out var q) && q > 0)
                    view._buyQtyDraft[key] = num;
                else view._buyQtyDraft.Remove(key);
            }
            win.DialogResult = true;
        }

        internal void OnFillSuggested(object sender, RoutedEventArgs e)
        {
            // Fills only empty boxes of items in the below band, e.g. MinStock 10 and Stock 7.5
            // gives a gap of 2.5, rounded up to 3; any gap under 1 still suggests at least 1.
            foreach (var (item, box) in boxes)
                if (RestockBandOf(item) == "below" && string.IsNullOrWhiteSpace(box.Text))
                    box.Text = RestockNum(Math.Max(1m, Math.Ceiling(item.MinStock - item.Stock)));
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            win.DialogResult = false;
        }

        internal void OnSaveClick(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) win.DialogResult = false;
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focuses the first empty below-band box, otherwise the first box; a default tuple has
            // a null box, and with no boxes at all nothing is focused.
            var first = boxes.FirstOrDefault(t => RestockBandOf(t.Item1) == "below"
                && string.IsNullOrWhiteSpace(t.Item2.Text)).Item2 ?? boxes.FirstOrDefault().Item2;
            first?.Focus();
        }
    }

    /// <summary>
    /// Enter moves focus to the next box by index, and on the last box saves the whole dialog.
    /// </summary>
    private sealed class RestockQtyBox
    {
        public int idx;
        public RestockQtyDialog dialog;

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (idx + 1 < dialog.boxes.Count) dialog.boxes[idx + 1].Item2.Focus();
            else dialog.Apply();
        }
    }

    /// <summary>
    /// Confirms and resolves a warehouse loan mismatch, then reloads the mismatch tab.
    /// </summary>
    private sealed class MismatchLoanAction
    {
        public LogisticsAdminView view;
        public WarehouseMismatchItem item;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await view.GuardedAsync(ResolveAsync);
        }

        internal async Task ResolveAsync()
        {
            // The prompt shows the reported quantity, or 1 when none above zero is reported.
            if (MessageBox.Show($"Kembalikan pinjaman ×{(item.QtyReported > 0 ? item.QtyReported : 1):N0}?\n{item.ItemLabel}",
                "Kembalikan pinjam", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // If the API call throws, the flash and tab reload are skipped and GuardedAsync
            // receives the exception.
            await App.Api.ResolveWarehouseLoanMismatchAsync(item.Id);
            view.Flash("Pinjaman dikembalikan.", false);
            await view.SwitchTabAsync("salah-baju");
        }
    }

    private sealed partial class MismatchIssueAction
    {
        public string issueLabel;
        public MismatchLoanAction source;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await source.view.GuardedAsync(gma);
        }
    }
}
