/*
 * Builds two modal dialogs for the logistics admin view and provides small helpers for the restock
 * list. The purchase-order dialog is built in code. It keeps its date picker, courier chips and
 * chosen values in instance fields (_po…), so the Po… helpers can read and update them while the
 * window is open. The PoMeta fields are set just before the window is shown. When the user
 * confirms, the dialog turns those fields into a request. The courier manager keeps a local copy
 * of the courier list, replaces it with whatever each _api call returns, and hands the list back
 * only if something changed. The restock helpers turn group categories, bands and typed draft
 * quantities into keys, titles and numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Services;
using Bravatix.Native.Models;
using System.Windows.Input;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    /// <summary>
    /// Returns the filled request only when the confirm button set DialogResult to true. Cancel,
    /// Escape handling or closing the window gives null. Each call overwrites the shared _po…
    /// fields, so only one instance of this dialog can be live at a time.
    /// </summary>
    private Models.PurchaseOrderMetaRequest? ShowPurchaseMetaDialog(
        string title, string summary, string confirmText,
        System.Collections.Generic.List<Models.PurchaseCourierDto> couriers,
        Models.PurchaseOrderItemDto? existing = null, bool askNotes = false)
    {
        // The owner may be null if the view is not hosted in a window. In that case CenterOwner
        // has no owner to centre on.
        var owner = Window.GetWindow(this);
        Window win = new()
        {
            Title = title, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Width = 500, SizeToContent = SizeToContent.Height,
            Background = Brushes.White, FontFamily = UiTheme.Font,
        };

        var layout = new StackPanel { Margin = new Thickness(22, 18, 22, 14) };
        layout.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = UiTheme.TextPrimary });
        if (!string.IsNullOrWhiteSpace(summary))
        {
            layout.Children.Add(new TextBlock
            {
                Text = summary, FontSize = 12, Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
            });
        }

        var fields = new StackPanel { Margin = new Thickness(22, 4, 22, 6) };
        fields.Children.Add(FieldCaption("Supplier"));
        // Prefills from the existing item when editing. A null item or null supplier gives an
        // empty box.
        var supplier = Input(existing?.SupplierName ?? "");
        supplier.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        supplier.Height = 38;
        fields.Children.Add(supplier);

        fields.Children.Add(FieldCaption("Batas waktu barang tiba", 14));
        // _poDeadline is the single source of the chosen date. The calendar, the quick buttons and
        // the confirm handler all read or write it.
        _poDeadline = existing?.DeadlineDate;
        // Setting the calendar's Language to id-ID makes its month and day names follow that
        // culture.
        var idCulture = System.Windows.Markup.XmlLanguage.GetLanguage("id-ID");
        _poDateGlyph = new TextBlock
        {
            Text = "\uE787", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15,
            Foreground = Hex("#64748B"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _poDateIconChip = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(3), Background = Hex("#F1F5F9"),
            VerticalAlignment = VerticalAlignment.Center, Child = _poDateGlyph,
        };
        _poDateCaption = new TextBlock { FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Hex("#64748B") };
        _poDateText = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Hex("#334155"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var dateColumn = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        dateColumn.Children.Add(_poDateCaption);
        dateColumn.Children.Add(_poDateText);
        var dateChevron = new TextBlock
        {
            Text = "\uE76C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
            Foreground = Hex("#64748B"), VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new RotateTransform(90), RenderTransformOrigin = new Point(0.5, 0.5),
        };
        var dateContent = new Grid();
        dateContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dateContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dateContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dateColumn, 1);
        Grid.SetColumn(dateChevron, 2);
        dateContent.Children.Add(_poDateIconChip);
        dateContent.Children.Add(dateColumn);
        dateContent.Children.Add(dateChevron);
        // The Border acts as the button: its child grid puts the icon chip in an auto column, the
        // caption and date in the star column, and the chevron in the last auto column.
        _poDateButton = new Border
        {
            Background = Brushes.White, BorderBrush = Hex("#CBD5E1"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 6, 12, 6), Cursor = System.Windows.Input.Cursors.Hand,
            Child = dateContent,
        };
        _poDateButton.MouseEnter += (_, _) => _poDateButton.BorderBrush = Hex("#94A3B8");
        _poDateButton.MouseLeave += (_, _) => _poDateButton.BorderBrush = Hex("#CBD5E1");

        _poCalendar = new System.Windows.Controls.Calendar
        {
            Language = idCulture, FontSize = 13, Background = Brushes.White, BorderThickness = new Thickness(0),
            Margin = new Thickness(8), LayoutTransform = new ScaleTransform(1.25, 1.25),
        };
        // Default bawaan Calendar (Style dari theme Windows, berwarna ungu)
        // diganti dengan template seragam satu aplikasi.
        _poCalendar.CalendarDayButtonStyle = (Style)System.Windows.Markup.XamlReader.Parse(CalendarDayButtonStyleXaml);
        // Past dates are blacked out only when there is no deadline or it is today or later. An
        // existing deadline that is already in the past stays selectable, because WPF Calendar
        // throws if SelectedDate falls on a blackout date.
        if (_poDeadline == null || _poDeadline.Value.Date >= DateTime.Today)
        {
            _poCalendar.BlackoutDates.AddDatesInPast();
        }
        _poCalendar.SelectedDate = _poDeadline;
        // With no deadline, the calendar opens on the current month.
        _poCalendar.DisplayDate = _poDeadline ?? DateTime.Today;
        var dateCard = new Border
        {
            Background = Brushes.White, BorderBrush = Hex("#CBD5E1"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 4, 8, 8),
            Child = _poCalendar,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.18, Color = Colors.Black },
        };
        _poPopup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = _poDateButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade, Child = dateCard,
        };
        // The calendar takes mouse capture when a day or the calendar body is clicked. Releasing
        // it here lets the next click outside reach its target instead of being swallowed by the
        // calendar.
        _poCalendar.GotMouseCapture += (_, e) =>
        {
            if (e.OriginalSource is System.Windows.Controls.Primitives.CalendarDayButton
                or System.Windows.Controls.Primitives.CalendarItem)
            {
                Mouse.Capture(null);
            }
        };
        // Choosing a day stores the date with its time stripped, refreshes the button and
        // quick-pick highlight, and closes the popup. Clearing the selection stores null.
        _poCalendar.SelectedDatesChanged += (_, _) =>
        {
            _poDeadline = _poCalendar.SelectedDate?.Date;
            PoRenderDate();
            PoHighlightQuick();
            _poPopup.IsOpen = false;
        };
        // The button is re-rendered before the popup opens, so its text matches _poDeadline even
        // if that changed without the calendar.
        _poDateButton.MouseLeftButtonUp += (_, _) => { PoRenderDate(); _poPopup.IsOpen = true; };
        // The button and the popup share a grid cell so the popup stays in the visual tree next to
        // its PlacementTarget.
        var dateHost = new Grid();
        dateHost.Children.Add(_poDateButton);
        dateHost.Children.Add(_poPopup);
        fields.Children.Add(dateHost);

        _poQuick = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The quick buttons are given a day offset (1, 3, 7, 14) or null for the no-deadline
        // option.
        PoQuickButton("Besok", 1);
        PoQuickButton("3 hari", 3);
        PoQuickButton("1 minggu", 7);
        PoQuickButton("2 minggu", 14);
        PoQuickButton("Tanpa batas", null);
        fields.Children.Add(_poQuick);
        // The initial render runs after the quick-pick panel exists, so the starting deadline is
        // shown before the window opens.
        PoRenderDate();

        var courierHeader = new DockPanel { Margin = new Thickness(0, 16, 0, 6) };
        // "Atur daftar" didok paling kanan di baris judul, sejajar dengan
        // teks "Pengiriman" di sebelah kirinya.
        var settingsLink = new Button
        {
            Content = "Atur daftar",
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.Brand700,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(4, 0, 0, 0),
        };
        DockPanel.SetDock(settingsLink, Dock.Right);
        courierHeader.Children.Add(settingsLink);
        courierHeader.Children.Add(new TextBlock
        {
            Text = "Pengiriman", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextMuted, VerticalAlignment = VerticalAlignment.Center,
        });
        fields.Children.Add(courierHeader);
        _poChipHost = new WrapPanel();
        fields.Children.Add(_poChipHost);
        // A copy of the couriers is kept, so later replacement of this list from the manager
        // dialog does not alter the caller's list.
        _poCourierList = couriers.ToList();
        // A blank or whitespace shipping method counts as no selection. existing is non-null on
        // the false branch because the null check on existing?.ShippingMethod passed.
        _poCourierSel = string.IsNullOrWhiteSpace(existing?.ShippingMethod) ? null : existing.ShippingMethod;
        // The id comes from the first courier whose SupplierName (or MethodLabel when SupplierName
        // is null) matches case-insensitively. A stored method that is no longer in the list
        // leaves the name selected with a null id.
        _poCourierId = _poCourierSel == null
            ? null
            : _poCourierList.FirstOrDefault(x => string.Equals(x.SupplierName ?? x.MethodLabel, _poCourierSel, StringComparison.OrdinalIgnoreCase))?.Id;
        settingsLink.Click += (_, _) => PoOpenCourierDialog();
        PoRenderCourierChips();

        fields.Children.Add(FieldCaption("Keterangan pengiriman (nomor resi, nama kurir, dan sebagainya)", 8));
        var meta = Input(existing?.ShippingNote ?? "");
        meta.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        meta.Height = 38;
        fields.Children.Add(meta);

        // The notes box exists only when askNotes is true. Its null state is what tells the
        // confirm handler to leave Notes unset.
        TextBox? notesInput = null;
        if (askNotes)
        {
            fields.Children.Add(FieldCaption("Catatan (opsional)", 14));
            notesInput = Input("");
            notesInput.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            notesInput.Height = 38;
            fields.Children.Add(notesInput);
        }

        // _result is cleared before showing, so a result from an earlier dialog cannot be
        // returned.
        _result = null;
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(22, 14, 22, 16),
        };
        var cancel = SecondaryButton("Batal");
        cancel.Height = 38;
        cancel.MinWidth = 88;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        // Closing without setting DialogResult makes ShowDialog return false, which the final line
        // turns into null.
        cancel.Click += (_, _) => { _result = null; win.Close(); };
        var ok = PrimaryButton(confirmText);
        ok.Height = 38;
        ok.MinWidth = 140;
        ok.Click += (_, _) =>
        {
            // Supplier and shipping note are trimmed, and whitespace-only input becomes null. For
            // example, "  Toko A " is sent as "Toko A" and "   " as null.
            var data = new Models.PurchaseOrderMetaRequest
            {
                SupplierName = string.IsNullOrWhiteSpace(supplier.Text) ? null : supplier.Text.Trim(),
                ShippingMethod = _poCourierSel,
                ShippingNote = string.IsNullOrWhiteSpace(meta.Text) ? null : meta.Text.Trim(),
                DeadlineDate = _poDeadline,
            };
            if (notesInput != null)
            {
                // Notes is copied untrimmed and may be an empty string. It is left unset only when
                // the notes box was not shown.
                data.Notes = notesInput.Text;
            }
            _result = data;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            win.DialogResult = true;
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        // The PoMeta fields must be filled before the window loads and receives keys, because the
        // handlers attached next are wired to the window's Loaded and PreviewKeyDown events.
        PoMeta.win = win;
        PoMeta.supplier = supplier;
        PoMeta.note = meta;
        PoMeta.notes = notesInput;
        PoMeta.popup = _poPopup;
        win.PreviewKeyDown += PoMeta.OnPreviewKeyDown;
        var content = new StackPanel();
        content.Children.Add(layout);
        content.Children.Add(new Border { Height = 1, Background = Hex("#E2E8F0") });
        content.Children.Add(fields);
        content.Children.Add(new Border { Height = 1, Background = Hex("#E2E8F0"), Margin = new Thickness(0, 10, 0, 0) });
        content.Children.Add(buttons);
        win.Content = content;
        win.Loaded += PoMeta.OnLoaded;
        // ShowDialog blocks until the window closes. Only a true result returns the request built
        // by the confirm handler.
        return win.ShowDialog() == true ? _result : null;
    }

    // Jendela manajemen daftar pengiriman: tambah, ganti nama, dan hapus pilihan.
    private System.Collections.Generic.List<Models.PurchaseCourierDto>? ShowCourierManagerDialog(
        Window? owner, System.Collections.Generic.List<Models.PurchaseCourierDto> initial)
    {
        // current is the working list. Every successful save or delete replaces it with the list
        // returned by the API rather than editing it locally.
        List<Models.PurchaseCourierDto> current = initial.ToList();
        var changed = false;
        // editingId holds the id of the single row in edit mode, or null when no row is being
        // edited.
        int? editingId = null;

        Window win = new()
        {
            Title = "Atur pengiriman", Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Width = 440, SizeToContent = SizeToContent.Height,
            Background = Brushes.White, FontFamily = UiTheme.Font,
        };

        var layout = new StackPanel { Margin = new Thickness(22, 18, 22, 14) };
        layout.Children.Add(new TextBlock
        {
            Text = "Atur pengiriman", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = UiTheme.TextPrimary,
        });
        layout.Children.Add(new TextBlock
        {
            Text = "Tambah, ganti nama, atau hapus pilihan. Faktur yang sudah dibuat tetap memakai nama yang tercatat.",
            FontSize = 12, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
        });

        var error = new TextBlock
        {
            FontSize = 12, Foreground = Hex("#B91C1C"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };

        var newName = Input("");
        newName.Height = 38;
        // The 40-character limit here matches the limit on the rename box in each row.
        newName.MaxLength = 40;
        var add = PrimaryButton("Tambah");
        add.Height = 38;
        add.MinWidth = 88;
        add.Margin = new Thickness(8, 0, 0, 0);
        var addRow = new Grid();
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(add, 1);
        addRow.Children.Add(newName);
        addRow.Children.Add(add);

        var caption = new TextBlock
        {
            Text = "Nama pengiriman baru", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 6),
        };

        var rows = new StackPanel();
        var rowsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 300, Content = rows, Margin = new Thickness(0, 14, 0, 0) };

        var finish = PrimaryButton("Selesai");
        finish.Height = 38;
        finish.MinWidth = 110;
        finish.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        finish.Margin = new Thickness(22, 14, 22, 16);

        // Passing null or empty hides the error line. Any other text shows it.
        void ShowError(string? text)
        {
            error.Text = text ?? "";
            error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Rebuilds every row from current and editingId. Each click handler below ends by calling
        // this instead of patching rows, so the handlers always see fresh isEditing and nameBox
        // values.
        void RenderRows()
        {
            rows.Children.Clear();
            if (current.Count == 0)
            {
                rows.Children.Add(new TextBlock
                {
                    Text = "Belum ada pengiriman tersimpan.", FontSize = 12, Foreground = UiTheme.TextMuted,
                    Margin = new Thickness(0, 4, 0, 4),
                });
                return;
            }

            foreach (var courier in current)
            {
                var key = courier.Id;
                var display = courier.SupplierName ?? courier.MethodLabel;
                // Only the row whose id equals editingId shows a text box. Starting an edit on
                // another row drops any unsaved text in the first.
                var isEditing = editingId == key;

                TextBox? nameBox = null;
                if (isEditing)
                {
                    nameBox = Input(display);
                    nameBox.Height = 32;
                    nameBox.MaxLength = 40;
                }
                else
                {
                    // The label is added to rows for now. The non-editing branch below takes it
                    // back out as the last child and moves it into the row's DockPanel.
                    rows.Children.Add(new TextBlock
                    {
                        Text = display, FontSize = 13, Foreground = UiTheme.TextPrimary,
                        Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap,
                    });
                }

                var ok = new Button
                {
                    Content = isEditing ? "Simpan" : "Edit",
                    FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.Brand700,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(4, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                var delete = new Button
                {
                    Content = "Hapus",
                    FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Hex("#B91C1C"),
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                };

                UIElement assembled;
                if (isEditing)
                {
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    System.Windows.Controls.Grid.SetColumn(ok, 1);
                    System.Windows.Controls.Grid.SetColumn(delete, 2);
                    row.Children.Add(nameBox!);
                    row.Children.Add(ok);
                    row.Children.Add(delete);
                    assembled = row;
                }
                else
                {
                    var row = new DockPanel();
                    DockPanel.SetDock(ok, Dock.Right);
                    DockPanel.SetDock(delete, Dock.Right);
                    row.Children.Add(ok);
                    row.Children.Add(delete);
                    // Children[^1] is the label added a moment ago for this courier. It is added
                    // to the DockPanel last so it fills the space left of the right-docked
                    // buttons.
                    var label = rows.Children[^1];
                    rows.Children.RemoveAt(rows.Children.Count - 1);
                    row.Children.Add(label);
                    row.Margin = new Thickness(0, 0, 0, 8);
                    assembled = row;
                }

                // The handler captures this render's isEditing and nameBox. A rebuilt row gets a
                // new handler with new values.
                ok.Click += async (_, _) =>
                {
                    if (isEditing)
                    {
                        try
                        {
                            // The trimmed name is sent as-is, including an empty string. Any
                            // rejection surfaces through the exception message.
                            current = await _api.SavePurchaseCourierAsync(key, nameBox!.Text.Trim());
                        }
                        catch (Exception ex)
                        {
                            // On failure the row stays in edit mode and the typed text is kept,
                            // because the rows are not re-rendered.
                            ShowError(ex.Message);
                            return;
                        }
                        editingId = null;
                        ShowError(null);
                        // changed is set only after a successful API call, so a failed attempt
                        // alone never makes the dialog return a list.
                        changed = true;
                        RenderRows();
                        return;
                    }

                    // Entering edit mode makes no API call. It only switches which row is rendered
                    // with a text box.
                    editingId = key;
                    RenderRows();
                    ShowError(null);
                };

                delete.Click += async (_, _) =>
                {
                    // Anything other than Yes cancels the delete before any request is made.
                    if (MessageBox.Show($"Hapus \"{display}\" dari daftar?", "Hapus pengiriman", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    try
                    {
                        // A successful delete also ends any edit in progress, since editingId is
                        // cleared below.
                        current = await _api.DeletePurchaseCourierAsync(key);
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex.Message);
                        return;
                    }
                    editingId = null;
                    ShowError(null);
                    changed = true;
                    RenderRows();
                };

                rows.Children.Add(assembled);
            }
        }

        add.Click += async (_, _) =>
        {
            // Whitespace-only input is caught here and never sent to the API.
            var name = newName.Text.Trim();
            if (name == "")
            {
                ShowError("Tulis nama pengiriman terlebih dahulu.");
                return;
            }
            try
            {
                // A null id asks the API to create a new courier instead of renaming one.
                current = await _api.SavePurchaseCourierAsync(null, name);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                return;
            }
            // The box is cleared only after success, so a failed add keeps the text for another
            // try.
            newName.Text = "";
            ShowError(null);
            changed = true;
            RenderRows();
        };

        // Enter in the new-name box raises the Add button's Click event, so it follows the same
        // path as clicking Add.
        newName.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { add.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent)); e.Handled = true; } };
        // Finish and Escape both just close the window. The return value depends only on changed,
        // not on how the window was closed.
        finish.Click += (_, _) => win.Close();
        win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { win.Close(); } };

        RenderRows();

        Border divider() => new() { Height = 1, Background = Hex("#E2E8F0") };

        var body = new StackPanel();
        body.Children.Add(layout);
        body.Children.Add(divider());
        var ct = new StackPanel { Margin = new Thickness(22, 14, 22, 4) };
        ct.Children.Add(caption);
        ct.Children.Add(addRow);
        ct.Children.Add(error);
        ct.Children.Add(rowsScroll);
        body.Children.Add(ct);
        body.Children.Add(new Border { Height = 1, Background = Hex("#E2E8F0"), Margin = new Thickness(0, 10, 0, 0) });
        body.Children.Add(finish);
        win.Content = body;
        win.Loaded += (_, _) => newName.Focus();

        win.ShowDialog();

        // Returns null when nothing was saved or deleted, even if rows were put into edit mode.
        return changed ? current : null;
    }

    // ---- Daftar restock ----
    private static string RestockCategoryKey(RestockGroup g)
        => g.CategoryId is null or <= 0 ? "none" : g.CategoryId.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null or empty _rsCategory means every group is returned. Otherwise groups are matched by
    /// key, so "none" picks the groups with no positive category id.
    /// </summary>
    private IEnumerable<RestockGroup> RestockInCategory()
    {
        if (string.IsNullOrEmpty(_rsCategory))
        {
            return _rsGroups;
        }
        return _rsGroups.Where(g => RestockCategoryKey(g) == _rsCategory);
    }

    private static string RestockBandOf(RestockWatchItemDto item)
        => item.Band is "below" or "near" ? item.Band : "safe";

    /// <summary>
    /// "all", "near" and "safe" have their own titles. Every other value, "below" included, falls
    /// to the default title.
    /// </summary>
    private static string RestockBandTitle(string band) => band switch
    {
        "all" => "Semua produk",
        "near" => "Dekat minimum",
        "safe" => "Aman",
        _ => "Di bawah minimum",
    };

    /// <summary>
    /// Looks up the draft text stored under "ItemType:ItemId". Missing, unparsable, zero or
    /// negative entries all give 0.
    /// </summary>
    private static decimal RestockDraftQty(Dictionary<string, string> draft, RestockWatchItemDto item)
    {
        var key = $"{item.ItemType}:{item.ItemId}";
        // Commas are swapped for dots and the text is parsed with the invariant culture. For
        // example, " 2,5 " becomes "2.5", which gives 2.5. NumberStyles.Any allows group
        // separators, so "1,000" becomes "1.000", which parses as 1.
        if (draft.TryGetValue(key, out var raw)
            && decimal.TryParse((raw ?? "").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var qty)
            && qty > 0)
        {
            return qty;
        }
        return 0m;
    }
}
