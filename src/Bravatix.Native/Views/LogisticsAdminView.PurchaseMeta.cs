/*
 * Holds and renders the view-side state behind the deadline-and-delivery dialog: a deadline date
 * with quick preset buttons, a relative-day caption, and courier chips chosen by name.
 * PurchaseMetaDialog exposes that state through properties that read and write the view's fields
 * directly. As a result, the preset and chip handlers act on whichever dialog controls the view
 * currently holds, and those controls must be set before the render methods run. The file also
 * starts the stock-discrepancy issue and return actions, each run through GuardedAsync so failures
 * appear as a flash message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// State dialog "Deadline dan pengiriman" (ShowPurchaseMetaDialog): kalender batas tiba,
/// tombol cepat, dan chip pilihan pengiriman.
/// </summary>
public sealed partial class LogisticsAdminView
{
    /// <summary>
    /// These dialog controls start as null and must be assigned before any Po* render method runs.
    /// </summary>
    private System.Windows.Controls.Calendar _poCalendar = null!;
    /// <summary>
    /// Null means no deadline; gik stores only the date part.
    /// </summary>
    private DateTime? _poDeadline;
    private Border _poDateButton = null!;
    private Popup _poPopup = null!;
    private WrapPanel _poQuick = null!;
    private WrapPanel _poChipHost = null!;
    private TextBlock _poDateGlyph = null!;
    private Border _poDateIconChip = null!;
    private TextBlock _poDateCaption = null!;
    private TextBlock _poDateText = null!;
    private List<PurchaseCourierDto> _poCourierList = new();
    /// <summary>
    /// The selected courier is tracked by display name. Its id is cleared together with it when
    /// that name leaves the list.
    /// </summary>
    private string? _poCourierSel;
    private int? _poCourierId;
    private PurchaseOrderMetaRequest? _result;
    /// <summary>
    /// Created on first use and then kept, so every preset and chip handler shares one instance
    /// bound to this view.
    /// </summary>
    private PurchaseMetaDialog? _poMeta;

    /// <summary>Penghubung closure dialog (preset deadline, chip kurir) ke state dialog di view.</summary>
    private PurchaseMetaDialog PoMeta => _poMeta ??= new PurchaseMetaDialog { view = this };

    /// <summary>
    /// A null days value makes a "no deadline" preset. The value is also stored in Tag so
    /// PoHighlightQuick can tell which preset matches.
    /// </summary>
    private void PoQuickButton(string label, int? days)
    {
        var button = new Button
        {
            Content = label,
            Tag = days,
            Height = 28,
            FontSize = 12,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = Cursors.Hand
        };
        var preset = new DeadlinePreset { days = days, dialog = PoMeta };
        button.Click += preset.OnClick;
        _poQuick.Children.Add(button);
    }

    private void PoHighlightQuick()
    {
        foreach (var button in _poQuick.Children.OfType<Button>())
        {
            var days = button.Tag as int?;
            // A day preset is active when the deadline equals today plus its days. For example, 3
            // matches a deadline three days ahead. The null preset is active only when no deadline
            // is set.
            var active = days is { } d
                ? _poDeadline?.Date == DateTime.Today.AddDays(d)
                : _poDeadline == null;
            button.Background = active ? Hex("#0F172A") : Brushes.White;
            button.Foreground = active ? Brushes.White : Hex("#334155");
            button.BorderBrush = active ? Hex("#0F172A") : Hex("#CBD5E1");
        }
    }

    private void PoRenderDate()
    {
        if (_poDeadline is { } due)
        {
            // This is the whole-day difference between dates. For example, a deadline tomorrow
            // gives 1 ("BESOK"). A deadline three days ago gives -3 ("LEWAT 3 HARI") and turns the
            // icon colours red.
            var days = (int)(due.Date - DateTime.Today).TotalDays;
            _poDateCaption.Text = days switch
            {
                0 => "HARI INI",
                1 => "BESOK",
                > 1 => $"{days} HARI LAGI",
                _ => $"LEWAT {-days} HARI"
            };
            _poDateText.Text = due.ToString("dddd, d MMMM yyyy", IdCulture);
            _poDateGlyph.Foreground = days < 0 ? Hex("#B91C1C") : Hex("#0F172A");
            _poDateIconChip.Background = days < 0 ? Hex("#FEF2F2") : Hex("#E0F2FE");
        }
        else
        {
            _poDateCaption.Text = "BATAS WAKTU";
            _poDateText.Text = "Tanpa batas waktu";
            _poDateGlyph.Foreground = Hex("#64748B");
            _poDateIconChip.Background = Hex("#F1F5F9");
        }

        // The quick buttons are re-highlighted on every date render so they keep matching the
        // deadline.
        PoHighlightQuick();
    }

    private void PoRenderCourierChips()
    {
        _poChipHost.Children.Clear();
        // An empty list shows a hint instead of chips.
        if (_poCourierList.Count == 0)
        {
            _poChipHost.Children.Add(new TextBlock
            {
                Text = "Belum ada pilihan. Klik «Atur daftar» untuk menambah.",
                FontSize = 12,
                Foreground = UiTheme.TextMuted
            });
            return;
        }

        foreach (var courier in _poCourierList)
        {
            // Chip text falls back from supplier name to method label to name. That same text is
            // what selection compares, ignoring case.
            var name = courier.SupplierName ?? courier.MethodLabel ?? courier.Name;
            var isSel = string.Equals(name, _poCourierSel, StringComparison.OrdinalIgnoreCase);
            var chip = new Border
            {
                Background = isSel ? Hex("#0F172A") : Brushes.White,
                BorderBrush = Hex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = name,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = isSel ? Brushes.White : Hex("#334155")
                }
            };
            // Each chip gets its own handler object holding the chip, its selected state at render
            // time, and its name.
            var handler = new CourierChip { chip = chip, isSel = isSel, captured = name, dialog = PoMeta };
            chip.MouseEnter += handler.OnMouseEnter;
            chip.MouseLeave += handler.OnMouseLeave;
            chip.MouseLeftButtonDown += handler.OnMouseDown;
            _poChipHost.Children.Add(chip);
        }
    }

    private void PoOpenCourierDialog()
    {
        // A null result leaves the current list and selection untouched.
        var updated = ShowCourierManagerDialog(Window.GetWindow(_poChipHost), _poCourierList);
        if (updated == null)
            return;

        _poCourierList = updated;
        // If the chosen name is no longer in the updated list, both the name and the id selection
        // are cleared before the chips are redrawn.
        if (_poCourierSel != null
            && !_poCourierList.Any(c => string.Equals(c.SupplierName ?? c.MethodLabel ?? c.Name, _poCourierSel, StringComparison.OrdinalIgnoreCase)))
        {
            _poCourierSel = null;
            _poCourierId = null;
        }

        PoRenderCourierChips();
    }

    /// <summary>
    /// Closure dialog meta pembelian. Deadline, pilihan kurir dan daftar kurir diteruskan ke state view
    /// agar preset dan chip (DeadlinePreset, CourierChip) bekerja pada dialog yang sedang terbuka.
    /// </summary>
    private sealed partial class PurchaseMetaDialog
    {
        public LogisticsAdminView view = null!;
        public Window win = null!;
        public PurchaseOrderMetaRequest? result;
        public TextBox supplier = null!;
        public TextBox note = null!;
        public TextBox? notes;
        public Popup popup = null!;

        /// <summary>
        /// These properties write straight through to the view's fields, so the Po* render methods
        /// see every change.
        /// </summary>
        public DateTime? deadline
        {
            get => view._poDeadline;
            set => view._poDeadline = value;
        }

        public string? selected
        {
            get => view._poCourierSel;
            set => view._poCourierSel = value;
        }

        public int? selectedId
        {
            get => view._poCourierId;
            set => view._poCourierId = value;
        }

        public List<PurchaseCourierDto> list => view._poCourierList;

        /// <summary>Set tanggal batas tiba dari preset.</summary>
        internal void gik(DateTime? date)
        {
            // The time is stripped and the calendar selection follows. A null date clears the
            // selection but leaves the calendar's displayed month as it was.
            deadline = date?.Date;
            view._poCalendar.SelectedDate = deadline;
            if (deadline is { } d)
                view._poCalendar.DisplayDate = d;
            view.PoRenderDate();
        }

        /// <summary>Gambar ulang chip kurir setelah pilihan berubah.</summary>
        internal void gin()
        {
            view.PoRenderCourierChips();
        }
    }

    // ── Stock discrepancy: keluarkan request / kembalikan pinjaman ──

    private sealed partial class MismatchIssueAction
    {
        /// <summary>Keluarkan stok untuk request Sales (pinjam / tukar / kelebihan).</summary>
        internal async Task gma()
        {
            var item = source.item;
            // The prompt shows QtyReported, or 1 when that is zero or below. Any answer other than
            // Yes cancels without a server call.
            if (MessageBox.Show($"{issueLabel} ×{(item.QtyReported > 0 ? item.QtyReported : 1):N0}?\n{item.ItemLabel}",
                    "Proses request", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await App.Api.IssueWarehouseStockRequestAsync(item.Id);
            source.view.Flash($"{issueLabel} berhasil.", false);
            // The flash and the switch to the "salah-baju" tab happen only after the request
            // succeeds; an exception skips both.
            await source.view.SwitchTabAsync("salah-baju");
        }
    }

    private async Task OpenIssueDialogAsync(WarehouseMismatchItem item)
    {
        var action = new MismatchIssueAction
        {
            issueLabel = string.IsNullOrWhiteSpace(item.IssueLabel) ? "Proses" : item.IssueLabel!,
            source = new MismatchLoanAction { view = this, item = item }
        };
        // Wrapped in GuardedAsync, so server errors become a red flash.
        await GuardedAsync(action.gma);
    }

    private async Task OpenReturnDialogAsync(WarehouseMismatchItem item)
    {
        var action = new MismatchLoanAction { view = this, item = item };
        // The return path calls the loan action's ResolveAsync directly, under the same error
        // handling.
        await GuardedAsync(action.ResolveAsync);
    }
}
