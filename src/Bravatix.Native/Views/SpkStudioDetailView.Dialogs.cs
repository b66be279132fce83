/*
 * Builds the modal dialogs of the SPK studio detail view and reloads its data. PickAssignDeadline
 * shows a self-contained window that returns a priority and an optional 16:00 deadline.
 * StagingQtyStepper and DesignerFileRequestForm are small state holders whose handlers read and
 * write the owning view's fields, such as _stagingQty, _canEdit, _spk and _nameRosterExpanded.
 * ReloadAsync refetches the SPK, fills the catalog and handoff preview, then seeds staging
 * quantities and rebuilds the UI in that order. A successful designer-file request ends by calling
 * ReloadAsync in quiet mode.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class SpkStudioDetailView : UserControl
{
    #region assign priority + deadline dialog

    /// <summary>
    /// Dialog gabungan Prioritas (Normal/Urgent) + Deadline sebelum assign.
    /// Jika "Urgent", field deadline langsung otomatis terisi hari ini jam 16:00
    /// (bisa diubah manual). Mengembalikan TANGGAL pilihan user (atau null = batal).
    /// </summary>
    private static DeadlinePickResult? PickAssignDeadline()
    {
        // Zona WIB eksplisit — never TimeZoneInfo.Local (aman di container/CI yang TZ-nya UTC).
        static TimeZoneInfo FindWibZone() =>
            TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "SE Asia Standard Time" : "Asia/Jakarta");
        // Converts the current UTC time into the WIB zone and drops the time part, so "today"
        // follows the WIB calendar date and not the machine clock's zone.
        DateTime TodayWib() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FindWibZone()).Date;

        // Computed once when the dialog opens and reused whenever Urgent is chosen, so a dialog
        // left open past midnight still resets to the opening day.
        var today = TodayWib();
        // Captured by the button lambdas and read after the dialog closes; it is the priority
        // returned to the caller.
        string selectedPriority = "normal";

        // Starts on today; the picker holds only a date, and the 16:00 time is added after
        // confirmation.
        var deadlinePicker = new DatePicker
        {
            SelectedDate = today,
            Width = 180,
            Height = 34,
            FontSize = 13,
            Padding = new Thickness(8, 4, 8, 4),
        };

        var prioNormal = new Button
        {
            Content = "Normal",
            Width = 88,
            Height = 30,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        var prioUrgent = new Button
        {
            Content = "Urgent",
            Width = 88,
            Height = 30,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        // Restyles both toggle buttons so the chosen one looks active. "super_urgent" is styled
        // like Urgent, but only "urgent" resets the date.
        void UpdatePriorityUi()
        {
            if (selectedPriority == "urgent" || selectedPriority == "super_urgent")
            {
                prioNormal.Background = Brushes.White;
                prioNormal.Foreground = Hex("#334155");
                prioNormal.BorderBrush = Hex("#CBD5E1");
                prioUrgent.Background = Hex("#FEF3C7");
                prioUrgent.Foreground = Hex("#B45309");
                prioUrgent.BorderBrush = Hex("#FCD34D");
            }
            else
            {
                prioUrgent.Background = Brushes.White;
                prioUrgent.Foreground = Hex("#334155");
                prioUrgent.BorderBrush = Hex("#CBD5E1");
                prioNormal.Background = Hex("#DBEAFE");
                prioNormal.Foreground = Hex("#1D4ED8");
                prioNormal.BorderBrush = Hex("#93C5FD");
            }
            // Jika user pilih Urgent → field deadline langsung 16:00 hari ini.
            if (selectedPriority == "urgent")
                deadlinePicker.SelectedDate = today;
            // Re-enables the picker on every call, so neither priority ever leaves the deadline
            // locked.
            deadlinePicker.IsEnabled = true;
        }

        // Each click first stores the priority and then restyles, because UpdatePriorityUi reads
        // selectedPriority.
        prioNormal.Click += (_, _) => { selectedPriority = "normal"; UpdatePriorityUi(); };
        prioUrgent.Click += (_, _) => { selectedPriority = "urgent"; UpdatePriorityUi(); };

        DeadlinePickResult? result = null;
        // The window's structure matters: the code below finds the Batal and Assign buttons by
        // position, so the button row must stay the last child of the outer StackPanel, with Batal
        // first.
        var win = new Window
        {
            Title = "Assign SPK",
            Width = 380,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = "Pilih prioritas & deadline SPK", TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                    new TextBlock { Text = "Prioritas (Normal / Urgent)", Margin = new Thickness(0, 12, 0, 4), Foreground = Hex("#475569"), FontSize = 12 },
                    new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { prioNormal, prioUrgent } },
                    new TextBlock { Text = "Deadline", Margin = new Thickness(0, 14, 0, 4), Foreground = Hex("#475569"), FontSize = 12 },
                    deadlinePicker,
                    new TextBlock { Text = "Urgent → otomatis hari ini + 8 jam (Sunfish: +3 jam, bisa diubah)", FontSize = 11, Foreground = Hex("#B45309"), Margin = new Thickness(0, 6, 0, 0) },
                    new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children =
                        {
                            new Button { Content = "Batal", Width = 90, Margin = new Thickness(0, 0, 8, 0), Height = 32 },
                            new Button { Content = "Assign", Width = 90, Height = 32, IsDefault = true },
                        },
                    },
                },
            },
        };

        // Called once before showing the window so that Normal appears selected at the start.
        UpdatePriorityUi();
        bool confirmed = false;
        var sp = (StackPanel)win.Content!;
        // Children[^1] is the last child, which is the button row. Adding an element after it
        // would make this cast fail.
        var btns = (StackPanel)sp.Children[^1];
        var cancelBtn = (Button)btns.Children[0];
        var okBtn = (Button)btns.Children[1];
        cancelBtn.Click += (_, _) => { result = null; win.DialogResult = false; win.Close(); };
        // Only the Assign handler sets confirmed. Closing with the title-bar button leaves
        // DialogResult not true, and the method returns null.
        okBtn.Click += (_, _) => { confirmed = true; win.DialogResult = true; win.Close(); };

        // Both checks must pass. A cancel, a window close or a false DialogResult all return null,
        // which means "no assignment".
        if (win.ShowDialog() != true || !confirmed)
            return null;

        DateTime? deadline = null;
        // A cleared picker gives a null deadline, but the chosen priority is still returned. For
        // example, picking the 5th of a month gives that day at 16:00:00, stamped
        // DateTimeKind.Local.
        if (deadlinePicker.SelectedDate is { } picked)
            deadline = new DateTime(picked.Year, picked.Month, picked.Day, 16, 0, 0, DateTimeKind.Local);

        return new DeadlinePickResult(selectedPriority, deadline);
    }

    /// <summary>
    /// Carries the chosen priority string ("normal" or "urgent") and the optional deadline back to
    /// the caller. Null for the whole record means cancelled.
    /// </summary>
    public sealed record DeadlinePickResult(string priority, DateTime? deadline);

    #endregion assign priority + deadline dialog

    #region staging qty stepper

    /// <summary>Tombol +/- untuk mengubah qty staging satu baris.</summary>
    private sealed class StagingQtyStepper
    {
        /// <summary>
        /// Set by the creator before CreateStepButton is called. The click handler dereferences
        /// Owner, Key and Val with no null checks.
        /// </summary>
        public SpkStudioDetailView Owner = null!;
        public string Key = "";
        /// <summary>
        /// Upper bound for the quantity; 0 or less means no upper limit is applied.
        /// </summary>
        public int Max;
        public TextBlock Val = null!;

        internal Button CreateStepButton(string label, int delta)
        {
            var btn = new Button
            {
                Content = label,
                Width = 16,
                Height = 16,
                Padding = new Thickness(0),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Background = Brushes.White,
                BorderBrush = Hex("#D1D5DB"),
                Cursor = System.Windows.Input.Cursors.Hand,
                IsEnabled = Owner._canEdit,
            };
            btn.Click += (_, _) =>
            {
                // Reads the current value from the owner's dictionary each click, so several
                // steppers sharing a key stay consistent.
                decimal next = Owner._stagingQty[Key] + delta;
                // Clamps to at least 1, then to Max when Max is positive. With value 3 and delta
                // -5, next is -2 and becomes 1. With Max 4, value 4 and delta +1, next is 5 and
                // becomes 4.
                if (next < 1m)
                    next = 1m;
                if (Max > 0 && next > Max)
                    next = Max;
                Owner._stagingQty[Key] = next;
                // Writes the clamped value back to the owner's dictionary and the label together,
                // so the shown number matches the stored one.
                Val.Text = FormatQty(next);
            };
            return btn;
        }
    }

    #endregion staging qty stepper

    #region request designer file dialog

    /// <summary>State + handler dialog "Minta file" ke desainer (revisi / desain baru).</summary>
    private sealed class DesignerFileRequestForm
    {
        /// <summary>
        /// Starts empty. UpdateKindUi highlights the Desain button for any value other than
        /// "layout_revision", including this empty start.
        /// </summary>
        public string Kind = "";
        public Button Revisi = null!;
        public Button Desain = null!;
        /// <summary>
        /// Path sent with the request, possibly a bundle of several picked files. Null means no
        /// attachment.
        /// </summary>
        public string? FilePath;
        public TextBlock FileLabel = null!;
        public Window Win = null!;
        public TextBox CustomerName = null!;
        public TextBox Notes = null!;
        public Button Submit = null!;
        /// <summary>
        /// When set, the request targets this name-roster row through the roster-specific API call
        /// instead of the job-level one.
        /// </summary>
        public NameRosterRow? NameRow;
        public SpkStudioDetailView Owner = null!;
        public SpkJobItem Job = null!;

        internal void UpdateKindUi()
        {
            if (Kind == "layout_revision")
            {
                Revisi.Background = Hex("#0EA5E9");
                Revisi.Foreground = Brushes.White;
                Revisi.BorderThickness = new Thickness(0);
                Desain.Background = Brushes.White;
                Desain.Foreground = Hex("#374151");
                Desain.BorderBrush = Hex("#D1D5DB");
                Desain.BorderThickness = new Thickness(1);
                return;
            }
            Desain.Background = Hex("#0EA5E9");
            Desain.Foreground = Brushes.White;
            Desain.BorderThickness = new Thickness(0);
            Revisi.Background = Brushes.White;
            Revisi.Foreground = Hex("#374151");
            Revisi.BorderBrush = Hex("#D1D5DB");
            Revisi.BorderThickness = new Thickness(1);
        }

        internal void OnRevisiClick(object sender, RoutedEventArgs e)
        {
            Kind = "layout_revision";
            UpdateKindUi();
        }

        internal void OnDesainClick(object sender, RoutedEventArgs e)
        {
            Kind = "layout_new";
            UpdateKindUi();
        }

        /// <summary>
        /// An async void event handler; exceptions from bundling are caught here and shown, so none
        /// escape to the dispatcher.
        /// </summary>
        internal async void OnPickFileClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Semua|*.*",
                Multiselect = true,
                Title = "File referensi untuk desainer (boleh lebih dari 1)",
            };
            // Cancelling the picker keeps any previously chosen FilePath and label unchanged.
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0)
                return;
            try
            {
                // If bundling throws, the assignment is skipped, so FilePath keeps its earlier
                // value.
                FilePath = await BundleFilesForUploadAsync(dlg.FileNames);
                // For several files the label shows the count and the bundle's name, e.g. "3 file
                // → " plus that name. For one file it shows the original file name.
                FileLabel.Text = dlg.FileNames.Length > 1
                    ? $"{dlg.FileNames.Length} file → " + Path.GetFileName(FilePath)
                    : Path.GetFileName(dlg.FileNames[0]);
                FileLabel.Foreground = Hex("#111827");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Win, ex.Message, "Bravatix");
            }
        }

        internal async void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            // Checks run in order: customer name of at least 2 characters, note of at least 3
            // characters (both trimmed), then an attachment only for revisions. The first failure
            // stops the submit.
            var customer = CustomerName.Text?.Trim() ?? "";
            if (customer.Length < 2)
            {
                MessageBox.Show(Win, "Nama pelanggan wajib diisi (min. 2 karakter).", "Minta file");
                CustomerName.Focus();
                return;
            }
            var note = Notes.Text?.Trim() ?? "";
            if (note.Length < 3)
            {
                MessageBox.Show(Win, "Catatan wajib diisi (min. 3 karakter).", "Minta file");
                Notes.Focus();
                return;
            }
            if (Kind == "layout_revision" && string.IsNullOrWhiteSpace(FilePath))
            {
                MessageBox.Show(Win, "Untuk Revisi, lampirkan file referensi.", "Minta file");
                return;
            }
            try
            {
                // Disabled during the call to block double submits. It is re-enabled only on
                // failure, because success closes the window.
                Submit.IsEnabled = false;
                // A roster row picks the roster endpoint, which also takes NameRow.Id. Otherwise
                // the job-level endpoint is used. Both return the message shown to the user.
                string message = NameRow != null
                    ? await App.Api.RequestSpkNameRosterDesignerFileAsync(Owner._spk.Id, Job.Id, NameRow.Id, Kind, note, FilePath, customer)
                    : await App.Api.RequestSpkDesignerFileAsync(Owner._spk.Id, Job.Id, Kind, note, FilePath, customer);
                MessageBox.Show(Win, message, "Bravatix");
                Win.Close();
                // Set before the reload, so the rebuilt view opens the name roster, where the new
                // request appears.
                Owner._nameRosterExpanded = true;
                // Quiet reload keeps the current screen visible. A failure there shows a flash
                // message instead of wiping the view.
                await Owner.ReloadAsync(true);
            }
            catch (Exception ex)
            {
                Submit.IsEnabled = true;
                MessageBox.Show(Win, ex.Message, "Bravatix");
            }
        }

        /// <summary>
        /// Moves focus to the customer field while it is blank; otherwise to notes.
        /// </summary>
        internal void FocusNextField(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CustomerName.Text))
            {
                CustomerName.Focus();
                return;
            }
            Notes.Focus();
        }
    }

    #endregion request designer file dialog

    #region reload

    /// <summary>
    /// Non-quiet mode clears the header, flash area, staging quantities and board, and shows a
    /// loading text. Quiet mode keeps all of these until RebuildUi replaces them.
    /// </summary>
    private async Task ReloadAsync(bool quiet = false)
    {
        if (!quiet)
        {
            _header.Children.Clear();
            _flashHost.Children.Clear();
            _stagingQty.Clear();
            _board.Children.Clear();
            _header.Children.Add(new TextBlock
            {
                Text = "Memuat Studio...",
                Margin = new Thickness(24),
                Foreground = Hex("#6B7280"),
                FontSize = 14,
            });
        }
        try
        {
            _spk = await App.Api.GetSpkAsync(_spkId);
            _canEdit = _spk.CanEditStudio.GetValueOrDefault();
            // Keeps the selected mockup if its id still exists in the fresh data. Otherwise it
            // falls back to the first mockup, or null when there are none.
            _selectedMockupId = _selectedMockupId is int sid && _spk.Mockups.Any(m => m.Id == sid)
                ? sid
                : _spk.Mockups.FirstOrDefault()?.Id;

            // Catalog and handoff data are fetched only for editors. Their fetch errors are
            // swallowed and replaced with empty objects, so the main view still loads.
            if (_canEdit)
            {
                try
                {
                    _catalog = await App.Api.GetSpkCatalogAsync(_spkId);
                }
                catch
                {
                    _catalog = new SpkCatalogResponse();
                }
                // Runs after the catalog is set, whether it was fetched or empty, so manual
                // entries are merged into the catalog actually in use.
                MergeManualPelangganIntoCatalog();
                try
                {
                    _handoff = await App.Api.GetSpkHandoffPreviewAsync(_spkId);
                }
                catch
                {
                    _handoff = new SpkHandoffPreview();
                }
            }
            else
            {
                _catalog = new SpkCatalogResponse();
                _handoff = new SpkHandoffPreview();
            }

            // Runs before RebuildUi, which builds from the seeded quantities. In quiet mode the
            // dictionary was not cleared first.
            SeedStagingQty();
            RebuildUi();
        }
        catch (Exception ex)
        {
            // A quiet reload with data already loaded only flashes the error and keeps the old
            // view. The first load, or any non-quiet load, replaces the view with an error text.
            if (quiet && _spk != null)
            {
                Flash("Gagal memuat ulang: " + ex.Message, true);
                return;
            }
            _header.Children.Clear();
            _board.Children.Clear();
            _header.Children.Add(new TextBlock
            {
                Text = "Gagal membuka Studio: " + ex.Message,
                Margin = new Thickness(24),
                Foreground = Hex("#DC2626"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    #endregion reload
}
