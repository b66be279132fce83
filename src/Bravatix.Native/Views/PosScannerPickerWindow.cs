/*
 * Implements a modal WPF dialog for choosing the cashier's barcode scanner, with the whole layout
 * built in code. Opening the window starts a background device scan. Its result is stored as the
 * full device list, and every search, checkbox or button action re-filters that list into list
 * rows. The caller reads SelectedDevice and ClearedPreference after a true dialog result. Cancel
 * yields false, "clear" yields true with a null device, and confirm or auto yields true with a
 * device. A generation counter ties each scan to the UI so that a newer scan supersedes any older
 * one still running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Picker scanner kasir: auto / cari / pilih manual dari daftar tersaring.</summary>
public sealed class PosScannerPickerWindow : Window
{
    /// <summary>
    /// The search box, list, status text and checkbox are read and rewritten by ApplyFilter on
    /// every filter change, so they are created once in the constructor and never replaced.
    /// </summary>
    private readonly TextBox _searchBox;
    private readonly ListBox _list;
    private readonly TextBlock _status;
    private readonly CheckBox _onlyLikely;
    /// <summary>
    /// Bumped by each scan request; a scan whose captured value no longer matches when it finishes
    /// discards its result.
    /// </summary>
    private int _listGeneration;

    /// <summary>
    /// Set only together with a true DialogResult. It is null when the user cleared the preference,
    /// which ClearedPreference distinguishes.
    /// </summary>
    public BarcodeScannerDevice? SelectedDevice { get; private set; }
    public bool ClearedPreference { get; private set; }

    /// <summary>
    /// Unfiltered result of the latest successful scan. It stays empty until the first scan
    /// returns, so early typing filters nothing.
    /// </summary>
    private List<BarcodeScannerDevice> _all = [];

    public PosScannerPickerWindow(Window owner)
    {
        Title = "Hubungkan scanner";
        Owner = owner;
        Width = 560;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = UiTheme.PageBg;
        FontFamily = UiTheme.Font;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        MinWidth = 480;
        MinHeight = 420;

        // The header and bottom are added with Top and Bottom docking before the middle panel, so
        // the middle panel, as DockPanel's last child, fills the remaining height.
        var root = new DockPanel { Margin = new Thickness(16) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock
        {
            Text = "Scanner barcode",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
        });
        header.Children.Add(new TextBlock
        {
            Text = "Otomatis mendeteksi USB/Bluetooth, atau cari nama perangkat lalu pilih manual. Scanner keyboard-wedge langsung siap scan setelah dipilih.",
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancelBtn = SoftBtn("Batal");
        // Setting DialogResult only works when the window was opened with ShowDialog, so callers
        // must show it modally.
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };
        var clearBtn = SoftBtn("Lepas pilihan");
        clearBtn.Margin = new Thickness(0, 0, 8, 0);
        // Returns true with no device so the caller can tell "forget the saved scanner" apart from
        // a plain cancel, which returns false.
        clearBtn.Click += (_, _) =>
        {
            SelectedDevice = null;
            ClearedPreference = true;
            DialogResult = true;
            Close();
        };
        var okBtn = PrimaryBtn("Hubungkan");
        okBtn.Margin = new Thickness(8, 0, 0, 0);
        okBtn.Click += (_, _) => ConfirmSelection();
        actions.Children.Add(clearBtn);
        actions.Children.Add(cancelBtn);
        actions.Children.Add(okBtn);
        DockPanel.SetDock(actions, Dock.Right);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var middle = new DockPanel();

        var searchRow = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var grid = new Grid();
        // The star column lets the search box take all width left over after the two auto-sized
        // buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _searchBox = new TextBox
        {
            Height = 38,
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10, 0, 10, 0),
            ToolTip = "Cari nama perangkat, merek, COM, Bluetooth…"
        };
        _searchBox.TextChanged += (_, _) => ApplyFilter();
        // Return re-runs the filter and is marked handled so the key goes no further.
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                ApplyFilter();
                e.Handled = true;
            }
        };
        var searchBorder = new Border
        {
            Background = UiTheme.Surface,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = _searchBox
        };

        var searchBtn = PrimaryBtn("Cari");
        searchBtn.Height = 38;
        searchBtn.Margin = new Thickness(8, 0, 0, 0);
        searchBtn.Click += (_, _) => ApplyFilter();

        var autoBtn = SoftBtn("Auto");
        autoBtn.Height = 38;
        autoBtn.Margin = new Thickness(8, 0, 0, 0);
        autoBtn.ToolTip = "Deteksi otomatis scanner yang dikenali / preferensi tersimpan";
        // Passing false means the Auto button only highlights the detected device and reports it;
        // the user still confirms.
        autoBtn.Click += (_, _) => RunAutoConnect(false);

        Grid.SetColumn(searchBorder, 0);
        Grid.SetColumn(searchBtn, 1);
        Grid.SetColumn(autoBtn, 2);
        grid.Children.Add(searchBorder);
        grid.Children.Add(searchBtn);
        grid.Children.Add(autoBtn);
        searchRow.Children.Add(grid);

        _onlyLikely = new CheckBox
        {
            Content = "Hanya yang mirip scanner",
            IsChecked = false,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12
        };
        _onlyLikely.Checked += (_, _) => ApplyFilter();
        _onlyLikely.Unchecked += (_, _) => ApplyFilter();
        searchRow.Children.Add(_onlyLikely);

        _status = new TextBlock
        {
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        searchRow.Children.Add(_status);

        DockPanel.SetDock(searchRow, Dock.Top);
        middle.Children.Add(searchRow);

        _list = new ListBox
        {
            Background = UiTheme.Surface,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            FontSize = 13
        };
        _list.MouseDoubleClick += (_, _) => ConfirmSelection();
        middle.Children.Add(new Border
        {
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Background = UiTheme.Surface,
            Padding = new Thickness(4),
            Child = _list
        });

        root.Children.Add(middle);

        Content = root;
        // Scanning waits for Loaded so the dispatcher callback's IsLoaded check passes; autoSelect
        // pre-highlights a detected scanner.
        Loaded += (_, _) =>
        {
            RefreshListAsync(autoSelect: true);
            _searchBox.Focus();
        };
    }

    private void RefreshList() => RefreshListAsync(autoSelect: false);

    /// <summary>
    /// Despite the name, this method returns immediately. The scan runs on the thread pool, and the
    /// result is posted back to the UI thread, where WPF controls may be touched.
    /// </summary>
    private void RefreshListAsync(bool autoSelect)
    {
        // Captured per call; if the user clicks Auto while a scan is running, the first scan's
        // result arrives with a stale generation and is dropped.
        var generation = ++_listGeneration;
        _status.Text = "Memindai perangkat USB / Bluetooth / Serial…";

        _ = Task.Run(() =>
        {
            List<BarcodeScannerDevice> devices;
            string? error = null;
            try
            {
                // Any exception is turned into an error message instead of escaping the background
                // task, where nothing would observe it.
                devices = BarcodeScannerDeviceService.ListDevices(null, forceRefresh: true);
            }
            catch (Exception ex)
            {
                devices = [];
                error = ex.Message;
            }

            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    // Skips stale scans and windows that have already closed, whose controls
                    // should no longer be updated.
                    if (generation != _listGeneration || !IsLoaded)
                        return;

                    if (error != null)
                    {
                        _status.Text = "Gagal membaca perangkat: " + error;
                        _all = [];
                        _list.ItemsSource = null;
                        return;
                    }

                    _all = devices;
                    // The list must be rebuilt before SelectAutoDevice, because that method looks
                    // for the detected device among the current rows.
                    ApplyFilter();

                    if (autoSelect)
                        SelectAutoDevice(closeAfter: false);
                }));
        });
    }

    /// <summary>
    /// Rebuilds the rows from _all, so the result always reflects the full scan and not the
    /// previous filter. For example, " usb " is trimmed to "usb" and matches a device whose
    /// Transport is "USB", regardless of case.
    /// </summary>
    private void ApplyFilter()
    {
        var q = (_searchBox.Text ?? "").Trim();
        IEnumerable<BarcodeScannerDevice> rows = _all;
        if (!string.IsNullOrEmpty(q))
        {
            rows = rows.Where(d =>
                d.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (d.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || d.Transport.Contains(q, StringComparison.OrdinalIgnoreCase)
                || d.Id.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
        if (_onlyLikely.IsChecked == true)
            rows = rows.Where(d => d.LooksLikeScanner);
        var filtered = rows.ToList();

        // Rows are added to Items directly, so ItemsSource is never set on a successful path.
        _list.Items.Clear();
        foreach (var d in filtered)
            _list.Items.Add(BuildRow(d));

        // Re-selects the saved scanner after every filter pass, so a preferred device stays
        // highlighted while it is still in the filtered rows.
        var preferredId = LocalPrefs.PreferredScannerDeviceId;
        if (!string.IsNullOrWhiteSpace(preferredId))
        {
            foreach (ListBoxItem item in _list.Items)
            {
                if (item.Tag is BarcodeScannerDevice d
                    && string.Equals(d.Id, preferredId, StringComparison.OrdinalIgnoreCase))
                {
                    _list.SelectedItem = item;
                    break;
                }
            }
        }

        // The count is taken from the filtered rows, not the full scan, so an empty message can
        // mean the filter hid every device.
        _status.Text = filtered.Count == 0
            ? "Tidak ada perangkat. Coba lepaskan filter, pairing Bluetooth dulu, atau cabut-colok USB."
            : $"{filtered.Count} perangkat, double-klik atau Hubungkan. Mode keyboard-wedge tetap aktif setelah dipilih.";
    }

    /// <summary>
    /// The device is stored in Tag, which is how selection matching and ConfirmSelection recover it
    /// from a row.
    /// </summary>
    private ListBoxItem BuildRow(BarcodeScannerDevice d)
    {
        var badgeColor = d.Transport switch
        {
            "Bluetooth" => Color.FromRgb(238, 242, 255),
            "USB" => Color.FromRgb(236, 253, 245),
            "Serial" => Color.FromRgb(255, 247, 237),
            _ => Color.FromRgb(241, 245, 249)
        };
        var badgeText = d.Transport switch
        {
            "Bluetooth" => Color.FromRgb(67, 56, 202),
            "USB" => Color.FromRgb(22, 101, 52),
            "Serial" => Color.FromRgb(194, 65, 12),
            _ => Color.FromRgb(71, 85, 105)
        };

        var title = new TextBlock
        {
            Text = d.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // Falls back to PnpClass when the description is blank or whitespace.
        var sub = new TextBlock
        {
            Text = (d.LooksLikeScanner ? "Mirip scanner, " : "")
                   + (string.IsNullOrWhiteSpace(d.Description) ? d.PnpClass : d.Description),
            FontSize = 11,
            Foreground = UiTheme.TextMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        var badge = new Border
        {
            Background = new SolidColorBrush(badgeColor),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = d.Badge,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(badgeText)
            }
        };

        var row = new DockPanel { Margin = new Thickness(4, 6, 4, 6) };
        DockPanel.SetDock(badge, Dock.Right);
        row.Children.Add(badge);
        row.Children.Add(new StackPanel
        {
            Children = { title, sub },
            Margin = new Thickness(0, 0, 10, 0)
        });

        return new ListBoxItem
        {
            Content = row,
            Tag = d,
            Padding = new Thickness(4),
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// With no scan data yet, this starts a scan that auto-selects without closing, so
    /// selectAndClose is not honoured on that path.
    /// </summary>
    private void RunAutoConnect(bool selectAndClose)
    {
        if (_all.Count == 0)
        {
            RefreshListAsync(autoSelect: true);
            return;
        }

        SelectAutoDevice(selectAndClose);
    }

    /// <summary>
    /// The detected device is resolved by the service independently of the list. If the current
    /// filter hides it, no row is selected, but the status still names it. With closeAfter, the
    /// service's object is returned, not the row's Tag.
    /// </summary>
    private void SelectAutoDevice(bool closeAfter)
    {
        var best = BarcodeScannerDeviceService.AutoConnect();
        if (best == null)
        {
            _status.Text = "Auto: belum ada scanner yang dikenali. Cari nama perangkat lalu pilih manual (USB/Bluetooth).";
            return;
        }

        // Ids are compared case-insensitively, matching the preferred-id lookup in ApplyFilter.
        foreach (ListBoxItem item in _list.Items)
        {
            if (item.Tag is BarcodeScannerDevice d
                && string.Equals(d.Id, best.Id, StringComparison.OrdinalIgnoreCase))
            {
                _list.SelectedItem = item;
                _list.ScrollIntoView(item);
                break;
            }
        }

        _status.Text = $"Auto: {best.Name} ({best.Transport})";
        if (closeAfter)
        {
            SelectedDevice = best;
            ClearedPreference = false;
            DialogResult = true;
            Close();
        }
    }

    private void ConfirmSelection()
    {
        // Matches only a ListBoxItem whose Tag holds a device; with no selection, the user is
        // prompted and the dialog stays open.
        if (_list.SelectedItem is not ListBoxItem { Tag: BarcodeScannerDevice d })
        {
            MessageBox.Show("Pilih perangkat dulu, atau tekan Auto.", "Scanner", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedDevice = d;
        ClearedPreference = false;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Blue filled style for the main actions (Cari and Hubungkan); SoftBtn gives outlined
    /// secondary buttons.
    /// </summary>
    private static Button PrimaryBtn(string text)
    {
        var btn = new Button
        {
            Content = text,
            Height = 36,
            Padding = new Thickness(14, 0, 14, 0),
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };
        return btn;
    }

    private static Button SoftBtn(string text)
    {
        var btn = new Button
        {
            Content = text,
            Height = 36,
            Padding = new Thickness(12, 0, 12, 0),
            Cursor = Cursors.Hand,
            Background = UiTheme.Surface,
            Foreground = UiTheme.TextPrimary,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            FontSize = 12
        };
        return btn;
    }
}
