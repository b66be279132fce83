/*
 * Builds and runs a settings page for the navigation menu, the auto-sleep timeout, the barcode
 * scanner and the offline cashier catalog and sale queue. On Loaded it fills each section from
 * LocalPrefs and the host window. Menu switches write hidden-division or hidden-item keys to
 * LocalPrefs and then ask the host to rebuild its flyout navigation. Two silent flags stop event
 * handlers from reacting while the code sets switch or sleep controls itself. Scanner detection
 * runs on a background task, and a generation counter lets only the newest result reach the badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Host modul Pengaturan.
/// </summary>
public partial class SettingsModuleView : UserControl
{
    /// <summary>
    /// Owner window used for the current navigation and user, the active module, flyout rebuilds
    /// and as the owner of every message box.
    /// </summary>
    private readonly MainWindow _host;

    /// <summary>
    /// Fixed row order for the division list. Keys are matched case-insensitively against the
    /// current navigation, and only labels listed here can get a row.
    /// </summary>
    private static readonly (string Key, string Label)[] MenuDivisionOptions =
    [
        ("admin", "Admin"),
        ("accounting", "Akuntansi"),
        ("marketing", "Marketing"),
        ("sales", "Sales"),
        ("logistics", "Logistik"),
        ("designer", "Desainer"),
        ("production", "Produksi"),
        ("help", "Support")
    ];

    /// <summary>
    /// Frozen brushes are read-only, so these single static instances can be shared by every row
    /// and switch this view creates.
    /// </summary>
    private static readonly SolidColorBrush SwitchOnBrush = FreezeBrush(0x34, 0xC7, 0x59);
    private static readonly SolidColorBrush SwitchOffBrush = FreezeBrush(0xCB, 0xD5, 0xE1);
    private static readonly SolidColorBrush SwitchThumbBrush = FreezeBrush(0xFF, 0xFF, 0xFF);
    private static readonly SolidColorBrush RowDividerBrush = FreezeBrush(0xE2, 0xE8, 0xF0);
    private static readonly SolidColorBrush LabelBrush = FreezeBrush(0x0F, 0x17, 0x2A);
    private static readonly SolidColorBrush MutedBrush = FreezeBrush(0x64, 0x74, 0x8B);
    /// <summary>
    /// Raised on every scanner detection request. A finished detection updates the badge only if
    /// its number still equals this field, so a slow older run cannot overwrite a newer one.
    /// </summary>
    private int _scannerStatusGeneration;

    public SettingsModuleView(MainWindow host)
    {
        _host = host;
        InitializeComponent();
        // Building waits for Loaded. Each builder clears or replaces what it fills, so a repeated
        // Loaded rebuilds the page instead of adding duplicates.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshOfflineStatus();
        BuildMenuVisibilityToggles();
        BuildSleepSettings();
        SetScannerBadge("Memeriksa…", "Mendeteksi perangkat scanner di background.", "#F1F5F9", "#475569");
        // Fire-and-forget: the "checking" badge set just above stays until the background
        // detection posts its result.
        RefreshScannerStatusAsync();
    }

    private static SolidColorBrush FreezeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Daftar divisi top-level dengan switch iOS — matikan = sembunyikan grup beserta menunya.</summary>
    private void BuildMenuVisibilityToggles()
    {
        // Clearing first lets this method be called again without stacking duplicate rows.
        MenuVisibilityHost.Children.Clear();
        // Division keys the current account actually has. An empty set means no filtering below,
        // so every entry of MenuDivisionOptions gets a row.
        var available = _host.CurrentNavigation.Divisions
            .Select(d => d.Key)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var options = MenuDivisionOptions
            .Where(x => available.Count == 0 || available.Contains(x.Key))
            .ToList();
        // Lookup used to build each division's sub-menu. Keys must be unique ignoring case,
        // because ToDictionary throws on a duplicate.
        var divisionByKey = _host.CurrentNavigation.Divisions
            .Where(d => !string.IsNullOrWhiteSpace(d.Key))
            .ToDictionary(d => d.Key, d => d, StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < options.Count; index++)
        {
            var (key, label) = options[index];
            // A row starts switched on unless its division key is stored as hidden.
            var show = !LocalPrefs.IsNavDivisionHidden(key);
            // The division can be missing when the options were not filtered. That row then gets
            // no children and no chevron.
            divisionByKey.TryGetValue(key, out var division);

            // Panel anak (sub-menu) per divisi: diisi BuildMenuChildren, terbuka bila divisi ini terakhir dibuka.
            var childPanel = new StackPanel
            {
                Background = Brushes.White,
                Visibility = _menuExpanded.Contains(key) ? Visibility.Visible : Visibility.Collapsed,
                Opacity = show ? 1 : 0.5
            };
            // Child rows are built eagerly even while the panel is collapsed, so hasChildren is
            // known before the chevron is made.
            if (division != null)
            {
                BuildMenuChildren(childPanel, division);
            }
            // Decides whether the chevron is shown and clickable and whether a click on the title
            // does anything.
            var hasChildren = childPanel.Children.Count > 0;

            var row = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(8, 8, 12, 8)
            };
            var rowPanel = new DockPanel { LastChildFill = true };

            var statusLabel = new TextBlock
            {
                Text = show ? "Aktif" : "Nonaktif",
                FontSize = 11,
                Foreground = show ? SwitchOnBrush : MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                MinWidth = 54,
                TextAlignment = TextAlignment.Right
            };
            // Declared as null first so the apply lambda can capture the switch it belongs to. The
            // lambda only runs on a user click, after the assignment has finished.
            ToggleButton? toggle = null;
            toggle = CreateIosSwitch(show, key, statusLabel, apply: isOn =>
            {
                // A false result means the switch was put back on because this was the last
                // visible division. The child panel's dimming is only changed on success.
                var ok = TrySetMenuVisible(key, isOn, toggle!);
                if (ok)
                {
                    childPanel.Opacity = isOn ? 1 : 0.5;
                }
                return ok;
            });

            // Chevron + tombol melipat/membuka di kiri baris — hanya divisi ber-anak.
            Path? chevron = null;
            // Shared by the chevron button and the title text. Does nothing for divisions without
            // children.
            var toggleExpanded = () =>
            {
                if (!hasChildren)
                {
                    return;
                }
                var expanding = childPanel.Visibility != Visibility.Visible;
                childPanel.Visibility = expanding ? Visibility.Visible : Visibility.Collapsed;
                // Stores the expanded key in _menuExpanded, so a later rebuild of this list
                // reopens the same divisions.
                if (expanding) _menuExpanded.Add(key); else _menuExpanded.Remove(key);
                chevron!.Data = Geometry.Parse(childPanel.Visibility == Visibility.Visible
                    ? "M 0,5 L 5,0 L 10,5" // chevron atas — menu terbuka
                    : "M 0,0 L 5,5 L 10,0"); // chevron bawah — menu tertutup
            };
            // Hidden rather than Collapsed keeps the space reserved, while the chevron's data is
            // set separately below.
            chevron = new Path
            {
                Stroke = MutedBrush,
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 10,
                Height = 6,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = hasChildren ? Visibility.Visible : Visibility.Hidden
            };
            // The initial shape follows the panel's starting visibility, which comes from
            // _menuExpanded.
            chevron.Data = Geometry.Parse(childPanel.Visibility == Visibility.Visible
                ? "M 0,5 L 5,0 L 10,5"
                : "M 0,0 L 5,5 L 10,0");

            var chevronButton = new Button
            {
                Width = 30,
                Height = 30,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Content = chevron,
                IsEnabled = hasChildren,
                ToolTip = "Atur menu di dalamnya",
                Margin = new Thickness(0, 0, 4, 0)
            };
            // A template made only of a ContentPresenter removes the default button border and
            // hover background and leaves the bare chevron.
            var buttonTemplate = new FrameworkElementFactory(typeof(ContentPresenter));
            buttonTemplate.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            buttonTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chevronButton.Template = new ControlTemplate(typeof(Button)) { VisualTree = buttonTemplate };
            chevronButton.Click += (_, _) => toggleExpanded();

            // Right-docked children stack from the edge inward in the order they are added: the
            // switch ends up rightmost, the status label to its left, the chevron docks left, and
            // the title added last fills the remaining space.
            DockPanel.SetDock(toggle, Dock.Right);
            rowPanel.Children.Add(toggle);
            DockPanel.SetDock(statusLabel, Dock.Right);
            rowPanel.Children.Add(statusLabel);
            DockPanel.SetDock(chevronButton, Dock.Left);
            rowPanel.Children.Add(chevronButton);
            var label2 = new TextBlock
            {
                Text = label,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = LabelBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = hasChildren ? Cursors.Hand : null
            };
            // Judul juga bisa diklik untuk melipat/membuka, karena chevron-nya kecil.
            label2.MouseLeftButtonUp += (_, _) => toggleExpanded();
            rowPanel.Children.Add(label2);
            row.Child = rowPanel;

            var group = new StackPanel();
            group.Children.Add(row);
            group.Children.Add(childPanel);

            // Every row except the last gets a bottom divider line.
            MenuVisibilityHost.Children.Add(new Border
            {
                BorderBrush = RowDividerBrush,
                BorderThickness = index < options.Count - 1
                    ? new Thickness(0, 0, 0, 1)
                    : new Thickness(0),
                Child = group
            });
        }

        // Reached when no option passed the filter, so the page shows a message instead of an
        // empty box.
        if (MenuVisibilityHost.Children.Count == 0)
        {
            MenuVisibilityHost.Children.Add(new TextBlock
            {
                Text = "Tidak ada divisi menu untuk diatur di akun ini.",
                FontSize = 12,
                Foreground = MutedBrush,
                Margin = new Thickness(14, 12, 14, 12)
            });
        }
    }

    /// <summary>Isi sub-menu satu divisi: switch per section/subgroup beserta item-anaknya.</summary>
    private void BuildMenuChildren(StackPanel panel, NavDivision division)
    {
        // Cleared because the switches in this panel call this method again after each change.
        panel.Children.Clear();

        // Baris = section/subgroup beserta item-item di bawahnya (sesuai pengelompokan nav di desktop).
        // Bila divisi punya section, subgroup dan item di bawahnya menjorok satu tingkat.
        var divisionHasSubgroups = division.Items.Any(i =>
            !MainWindow.IsRetiredOnDesktop(i) && IsSectionItem(i));
        var rows = new List<MenuChildRow>();
        MenuChildRow? activeSubgroup = null;
        MenuChildRow? activeSection = null;
        // Headers collect the keys of every item that follows them until the next header of the
        // same kind. Each header switch therefore controls all of those items.
        foreach (var item in division.Items)
        {
            if (MainWindow.IsRetiredOnDesktop(item))
            {
                continue; // menu retired — tidak ditampilkan di desktop
            }
            if (IsSectionItem(item))
            {
                // A new section also ends the current subgroup, so items after it are no longer
                // counted under the earlier subgroup.
                activeSection = new MenuChildRow { Item = item, IsHeader = true, Indent = 0 };
                activeSubgroup = null;
                rows.Add(activeSection);
                continue;
            }
            if (IsSubgroupItem(item))
            {
                // A subgroup leaves the active section in place, so its items count for both the
                // subgroup and the enclosing section.
                activeSubgroup = new MenuChildRow { Item = item, IsHeader = true, Indent = divisionHasSubgroups ? 1 : 0 };
                rows.Add(activeSubgroup);
                continue;
            }
            var key = LocalPrefs.NavItemKey(item.Route, item.Tab, item.Label);
            var row = new MenuChildRow
            {
                Item = item,
                Indent = (divisionHasSubgroups ? 1 : 0) + (activeSubgroup == null ? 0 : 1)
            };
            row.Keys.Add(key);
            activeSection?.Keys.Add(key);
            activeSubgroup?.Keys.Add(key);
            rows.Add(row);
        }
        // Buang header yang tidak punya item di bawahnya.
        rows.RemoveAll(r => r.IsHeader && r.Keys.Count == 0);

        if (rows.Count == 0)
        {
            return;
        }
        // Read once and shared by every row's initial state in this build.
        var hidden = LocalPrefs.HiddenNavItemKeys;

        foreach (var row in rows)
        {
            // Satu switch per baris = matikan sekaligus semua item di dalamnya (kunci route+tab).
            var anyActive = row.Keys.Any(k => !hidden.Contains(k));
            // Copied into a separate list, so the apply lambda keeps this row's keys.
            var keys = row.Keys.ToList();
            var statusLabel = new TextBlock
            {
                Text = anyActive ? "Aktif" : "Nonaktif",
                FontSize = 11,
                Foreground = anyActive ? SwitchOnBrush : MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                MinWidth = 54,
                TextAlignment = TextAlignment.Right
            };
            // Assigned further below, before any switch can be clicked. It rebuilds the whole
            // panel so header and item switches show the new state.
            Action? rebuildRow = null;
            // With apply given, the "child" key only becomes the switch's Tag and is not passed to
            // TrySetMenuVisible.
            var toggle = CreateIosSwitch(anyActive, "child", statusLabel, apply: isOn =>
            {
                LocalPrefs.SetNavItemsHidden(keys, !isOn);
                _host.RebuildFlyoutNav();
                // Queued at ApplicationIdle, so the panel, including the switch that raised this
                // event, is cleared only after the handler has returned.
                Dispatcher.BeginInvoke(rebuildRow!, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                return true;
            });
            var rowPanel = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(toggle, Dock.Right);
            rowPanel.Children.Add(toggle);
            DockPanel.SetDock(statusLabel, Dock.Right);
            rowPanel.Children.Add(statusLabel);
            rowPanel.Children.Add(new TextBlock
            {
                Text = row.IsHeader ? row.Item.Label.ToUpperInvariant() : row.Item.Label,
                FontSize = row.IsHeader ? 11 : 12.5,
                FontWeight = row.IsHeader ? FontWeights.Bold : FontWeights.Normal,
                Foreground = row.IsHeader ? MutedBrush : LabelBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            rebuildRow = () => BuildMenuChildren(panel, division);
            // Headers get a light background from a new frozen brush each time. Items use white.
            panel.Children.Add(new Border
            {
                Background = row.IsHeader ? FreezeBrush(0xF8, 0xFA, 0xFC) : Brushes.White,
                BorderBrush = RowDividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(46 + row.Indent * 20, 5, 12, 5),
                Child = rowPanel
            });
        }
    }

    /// <summary>
    /// One line in a division's sub-menu. An item row holds its own nav key. A header row holds the
    /// keys of all items under it and is dropped when it has none.
    /// </summary>
    private sealed class MenuChildRow
    {
        public NavItem Item { get; init; } = new();
        public List<string> Keys { get; } = [];
        public bool IsHeader { get; init; }
        public int Indent { get; init; }
    }

    /// <summary>
    /// An item counts as a section by either its Type or its NativeModule value, compared ignoring
    /// case.
    /// </summary>
    private static bool IsSectionItem(NavItem item) =>
        string.Equals(item.Type, "section", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(item.NativeModule, "nav-section", StringComparison.OrdinalIgnoreCase);

    private static bool IsSubgroupItem(NavItem item) =>
        string.Equals(item.Type, "subgroup", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(item.NativeModule, "nav-subgroup", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a toggle drawn as a track with a sliding knob. A change runs apply, or
    /// TrySetMenuVisible with key when apply is null. The track, knob and status label only change
    /// when that call returns true. On false, the caller is responsible for putting IsChecked back.
    /// </summary>
    private ToggleButton CreateIosSwitch(bool isOn, string key, TextBlock statusLabel, Func<bool, bool>? apply = null)
    {
        var track = new Border
        {
            Width = 46,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = isOn ? SwitchOnBrush : SwitchOffBrush,
            SnapsToDevicePixels = true
        };
        var knob = new System.Windows.Shapes.Ellipse
        {
            Width = 24,
            Height = 24,
            Fill = SwitchThumbBrush,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 3,
                ShadowDepth = 0.6,
                Opacity = 0.22,
                Color = Colors.Black
            },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(isOn ? 20 : 2, 0, 0, 0),
            IsHitTestVisible = false
        };
        track.Child = new Grid { Children = { knob } };

        var toggle = new ToggleButton
        {
            IsChecked = isOn,
            Width = 46,
            Height = 28,
            Cursor = Cursors.Hand,
            Focusable = true,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = key,
            Content = track,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        var switchTemplate = new FrameworkElementFactory(typeof(ContentPresenter));
        switchTemplate.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        switchTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        toggle.Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = switchTemplate };
        // Updates the track colour and status label straight away and slides the knob over 160 ms
        // when animate is true.
        void applyVisual(bool on, bool animate)
        {
            track.Background = on ? SwitchOnBrush : SwitchOffBrush;
            statusLabel.Text = on ? "Aktif" : "Nonaktif";
            statusLabel.Foreground = on ? SwitchOnBrush : MutedBrush;
            var target = new Thickness(on ? 20 : 2, 0, 0, 0);
            if (animate)
            {
                knob.BeginAnimation(FrameworkElement.MarginProperty, new System.Windows.Media.Animation.ThicknessAnimation(target, TimeSpan.FromMilliseconds(160))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                });
            }
            else
            {
                knob.Margin = target;
            }
        }
        toggle.Checked += (_, _) =>
        {
            // Set while TrySetMenuVisible re-checks a switch in code, so that change does not run
            // apply a second time.
            if (_menuToggleSilent) return;
            var ok = apply?.Invoke(true) ?? TrySetMenuVisible(key, true, toggle);
            if (!ok) return;
            applyVisual(true, true);
        };
        toggle.Unchecked += (_, _) =>
        {
            if (_menuToggleSilent) return;
            var ok = apply?.Invoke(false) ?? TrySetMenuVisible(key, false, toggle);
            if (!ok) return;
            applyVisual(false, true);
        };
        return toggle;
    }

    // Divisi yang lagi di-accordion-kan; diingat antar-rebuild.
    private readonly HashSet<string> _menuExpanded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True only while a switch's IsChecked is being reset in code.
    /// </summary>
    private bool _menuToggleSilent;
    /// <summary>
    /// True while the sleep value box and unit combo are written in code. CommitSleepTime returns
    /// early then, so filling the controls does not store a half-updated value.
    /// </summary>
    private bool _sleepUiSilent;

    private void BuildSleepSettings()
    {
        _sleepUiSilent = true;
        try
        {
            var enabled = LocalPrefs.SleepAutoEnabled;
            // Toggling stores the new flag and refreshes the dependent controls. The switch also
            // updates SleepStatusText through applyVisual.
            SleepSwitchHost.Content = CreateIosSwitch(enabled, "sleep", SleepStatusText, isOn =>
            {
                LocalPrefs.SleepAutoEnabled = isOn;
                RefreshSleepUi();
                return true;
            });
            SleepStatusText.Text = enabled ? "Aktif" : "Nonaktif";
            SleepStatusText.Foreground = enabled ? SwitchOnBrush : MutedBrush;
            var seconds = LocalPrefs.SleepAutoSeconds;
            // Picks the largest unit that divides evenly. Example: 7200 gives 2 with index 2, 120
            // gives 2 with index 1, and 90 stays 90 with index 0. The indexes assume the combo
            // lists seconds, minutes and hours in that order.
            if (seconds % 3600 == 0) { SleepValueBox.Text = (seconds / 3600).ToString(); SleepUnitCombo.SelectedIndex = 2; }   // jam
            else if (seconds % 60 == 0) { SleepValueBox.Text = (seconds / 60).ToString(); SleepUnitCombo.SelectedIndex = 1; }    // menit
            else { SleepValueBox.Text = seconds.ToString(); SleepUnitCombo.SelectedIndex = 0; }                                  // detik
            // The hint is shown when there is no current user or the user has no work PIN.
            SleepPinHint.Visibility = (_host.CurrentUser?.HasWorkPin ?? false)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        finally
        {
            // Cleared in finally, so a failure while filling cannot leave commits disabled for
            // good.
            _sleepUiSilent = false;
        }
        RefreshSleepUi();
    }

    /// <summary>
    /// Uses the same largest-even-unit rule as the controls. Example: 5400 gives "90 menit".
    /// </summary>
    private static string FormatSleepDuration(int seconds)
        => seconds % 3600 == 0 ? $"{seconds / 3600} jam"
           : seconds % 60 == 0 ? $"{seconds / 60} menit"
           : $"{seconds} detik";

    /// <summary>
    /// Dims and disables the time inputs while auto sleep is off and rewrites the summary from the
    /// stored values.
    /// </summary>
    private void RefreshSleepUi()
    {
        var on = LocalPrefs.SleepAutoEnabled;
        SleepTimeRow.Opacity = on ? 1 : 0.5;
        SleepValueBox.IsEnabled = on;
        SleepUnitCombo.IsEnabled = on;
        SleepSummaryText.Text = on
            ? $"Sleep setelah {FormatSleepDuration(LocalPrefs.SleepAutoSeconds)} tidak dipakai"
            : "Sleep otomatis nonaktif";
    }

    /// <summary>Detik per satu satuan pada ComboBox (60 = menit, 3600 = jam).</summary>
    private int SelectedSleepUnitSeconds()
        => int.TryParse((SleepUnitCombo.SelectedItem as ComboBoxItem)?.Tag as string, out var secondsPerUnit)
            ? secondsPerUnit
            : 60;

    /// <summary>Gabungkan angka + satuan jadi detik, simpan. Dipanggil saat angka/satuan berubah.</summary>
    private void CommitSleepTime()
    {
        if (_sleepUiSilent)
        {
            return;
        }
        var secondsPerUnit = SelectedSleepUnitSeconds();
        // Empty or unparsable text counts as 0 and is raised to 1 on the next line.
        var value = int.TryParse(SleepValueBox.Text.Trim(), out var parsed) ? parsed : 0;
        // The long cast keeps large inputs from overflowing before the clamp to 10–86400 seconds.
        // Example: 1 second gives 10, and 30 hours gives 108000, which becomes 86400.
        var totalSeconds = Math.Clamp((long)Math.Max(1, value) * secondsPerUnit, 10, 86400);
        LocalPrefs.SleepAutoSeconds = (int)totalSeconds;
        _sleepUiSilent = true;
        try
        {
            // Writes back the clamped value in the chosen unit. 30 hours shows 24, and 5 seconds
            // shows 10. The silent flag keeps this write from committing again.
            SleepValueBox.Text = Math.Max(1, (int)(totalSeconds / secondsPerUnit)).ToString();
        }
        finally
        {
            _sleepUiSilent = false;
        }
        RefreshSleepUi();
    }

    private void OnSleepValuePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects any typed text that contains a non-digit, so signs and decimal points cannot be
        // typed.
        e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
    }

    private void OnSleepValueCommit(object sender, RoutedEventArgs e)
    {
        CommitSleepTime();
    }

    private void OnSleepValueKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitSleepTime();
            // Removing focus after Enter makes the box look committed.
            Keyboard.ClearFocus();
        }
    }

    private void OnSleepUnitChanged(object sender, SelectionChangedEventArgs e)
    {
        CommitSleepTime();
    }

    private void OnSleepNowClick(object sender, RoutedEventArgs e)
    {
        AppLock.LockNow();
    }

    /// <summary>
    /// Showing a division is always allowed. Hiding is refused when no other listed division,
    /// within the same filter as the row list, would stay visible. The switch is then put back on
    /// silently, a message is shown and false is returned.
    /// </summary>
    private bool TrySetMenuVisible(string key, bool show, ToggleButton toggle)
    {
        if (!show)
        {
            var available = _host.CurrentNavigation.Divisions
                .Select(d => d.Key)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var othersVisible = MenuDivisionOptions
                .Where(x => available.Count == 0 || available.Contains(x.Key))
                .Any(x => !string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase) && !LocalPrefs.IsNavDivisionHidden(x.Key));
            if (!othersVisible)
            {
                // The flag keeps the Checked handler from running TrySetMenuVisible again for this
                // reset.
                _menuToggleSilent = true;
                toggle.IsChecked = true;
                _menuToggleSilent = false;
                MessageBox.Show(_host, "Minimal satu divisi menu harus tetap aktif.", "Tampilan menu", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }

        // Stores the choice first, then has the host rebuild its flyout from the updated
        // preferences.
        LocalPrefs.SetNavDivisionHidden(key, !show);
        _host.RebuildFlyoutNav();
        return true;
    }

    private void SetScannerBadge(string title, string detail, string bgHex, string fgHex)
    {
        ScannerStatusTitle.Text = title;
        ScannerStatusDetail.Text = detail;
        // BrushConverter parses the "#RRGGBB" strings passed by callers.
        ScannerStatusBadge.Background = (Brush)new BrushConverter().ConvertFromString(bgHex)!;
        ScannerStatusTitle.Foreground = (Brush)new BrushConverter().ConvertFromString(fgHex)!;
    }

    /// <summary>Deteksi scanner di background, lalu perbarui badge di UI thread.</summary>
    private void RefreshScannerStatusAsync()
    {
        // The preferred name is read here on the UI thread, before the work moves to the thread
        // pool.
        var generation = ++_scannerStatusGeneration;
        var prefName = LocalPrefs.PreferredScannerDeviceName;
        _ = Task.Run(() =>
        {
            BarcodeScannerDevice? connected = null;
            try
            {
                // Any exception leaves connected as null, which the badge shows the same way as no
                // device found.
                connected = BarcodeScannerDeviceService.AutoConnect();
            }
            catch
            {
                // Dibaca sebatas ada/tidak, tidak menggugurkan halaman Pengaturan.
            }
            // UI elements can only be touched on the dispatcher thread, so the result is posted
            // back there.
            Dispatcher.BeginInvoke(() =>
            {
                // Skips results from an older request or results arriving after the view has been
                // unloaded.
                if (generation != _scannerStatusGeneration || !IsLoaded)
                {
                    return;
                }
                ApplyScannerStatus(connected, prefName);
            }, System.Windows.Threading.DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Picks one of four badges from two facts: whether a preferred scanner name is saved and
    /// whether detection found a device.
    /// </summary>
    private void ApplyScannerStatus(BarcodeScannerDevice? connected, string? prefName)
    {
        if (!string.IsNullOrWhiteSpace(prefName) && connected != null)
        {
            SetScannerBadge("Terhubung", $"{connected.Name}, {connected.Transport}", "#DCFCE7", "#166534");
        }
        else if (connected != null)
        {
            SetScannerBadge("Terdeteksi", $"{connected.Name} — klik Hubungkan untuk mengunci.", "#FEF3C7", "#92400E");
        }
        else if (!string.IsNullOrWhiteSpace(prefName))
        {
            SetScannerBadge("Tersimpan", $"{prefName} — perangkat belum terlihat di PC ini.", "#E0E7FF", "#3730A3");
        }
        else
        {
            SetScannerBadge("Belum terhubung", "Pilih perangkat agar scan di Kasir langsung siap.", "#F1F5F9", "#475569");
        }
    }

    private void RefreshOfflineStatus()
    {
        var synced = PosCatalogCache.LastSyncedLabel;
        var hasProduk = PosCatalogCache.HasBaseCatalog("produk");
        var hasJasa = PosCatalogCache.HasBaseCatalog("jasa");
        // A sync label means the catalog is ready. Failing that, either base catalog on its own
        // counts as partial. With neither, there is no local catalog.
        OfflineCatalogStatusText.Text = synced != null || hasProduk || hasJasa
            ? synced != null ? $"Katalog siap, sync {synced}" : "Katalog ada (sebagian), disarankan Sinkronkan ulang."
            : "Katalog lokal belum ada, Sinkronkan saat online.";

        var pending = PosOfflineSaleQueue.PendingCount;
        OfflineQueueStatusText.Text = pending == 0 ? "Antrian sync: kosong" : $"Antrian sync: {pending} menunggu dikirim";
        var last = PosOfflineSaleQueue.LastFlushSummary;
        if (!string.IsNullOrWhiteSpace(last))
        {
            OfflineFlushHintText.Text = last;
            OfflineFlushHintText.Visibility = Visibility.Visible;
        }
        else
        {
            OfflineFlushHintText.Visibility = Visibility.Collapsed;
        }
        // Flushing is only offered when sales are waiting. The handlers below rely on this call to
        // re-enable the button.
        FlushQueueButton.IsEnabled = pending > 0;
    }

    /// <summary>
    /// Both buttons stay disabled during the download. The finally block re-enables sync, and
    /// RefreshOfflineStatus decides whether flush comes back.
    /// </summary>
    private async void OnSyncCatalogClick(object sender, RoutedEventArgs e)
    {
        SyncCatalogButton.IsEnabled = false;
        FlushQueueButton.IsEnabled = false;
        OfflineCatalogStatusText.Text = "Mengunduh katalog…";
        try
        {
            // Kalau modul Kasir sedang dibuka, pakai jalur yang sama (state-nya ikut ter-refresh).
            if (_host.ModuleHost.Content is PosModuleView pos)
            {
                var (syncOk, syncMessage) = await pos.SyncCatalogCacheAsync();
                MessageBox.Show(_host, syncMessage, syncOk ? "Sinkronisasi kasir" : "Gagal sync", MessageBoxButton.OK,
                    syncOk ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            else
            {
                // The cache gets delegates that fetch each catalog type and the filters through
                // App.Api, and it reports success and a message.
                var (ok, message) = await PosCatalogCache.SyncBaseFromServerAsync(
                    async (type, ct) => await App.Api.GetPosCatalogAsync(type, null, null, null, false, ct),
                    async ct => await App.Api.GetPosFiltersAsync(ct));
                MessageBox.Show(_host, message, ok ? "Sinkronisasi kasir" : "Gagal sync", MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including from the open cashier view, turns into a single friendly
            // warning.
            MessageBox.Show(_host, NetworkErrors.Humanize(ex), "Gagal sync", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SyncCatalogButton.IsEnabled = true;
            RefreshOfflineStatus();
        }
    }

    private async void OnFlushQueueClick(object sender, RoutedEventArgs e)
    {
        // Nothing is queued, so the status is only refreshed.
        if (PosOfflineSaleQueue.PendingCount == 0)
        {
            RefreshOfflineStatus();
            return;
        }
        SyncCatalogButton.IsEnabled = false;
        FlushQueueButton.IsEnabled = false;
        OfflineQueueStatusText.Text = $"Mengirim {PosOfflineSaleQueue.PendingCount} transaksi…";
        try
        {
            if (_host.ModuleHost.Content is PosModuleView pos)
            {
                await pos.SyncOfflineSalesAsync();
                // The return still runs finally. No message box is shown here when the cashier
                // view does the sending.
                return;
            }
            // Returns how many queued sales were sent and how many failed. On any failure, the
            // summary stored by the queue is added to the message.
            var (sent, failed) = await PosOfflineSaleQueue.FlushAsync(async (req, ct) => await App.Api.CheckoutPosAsync(req, ct));
            MessageBox.Show(_host, failed == 0
                    ? $"{sent} transaksi offline berhasil dikirim."
                    : $"{sent} terkirim, {failed} masih gagal.\n{PosOfflineSaleQueue.LastFlushSummary}",
                "Sync antrian", MessageBoxButton.OK, failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(_host, NetworkErrors.Humanize(ex), "Gagal kirim antrian", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SyncCatalogButton.IsEnabled = true;
            RefreshOfflineStatus();
        }
    }

    private void OnConnectScannerClick(object sender, RoutedEventArgs e)
    {
        var dialog = new PosScannerPickerWindow(_host);
        // A cancelled or closed picker still re-runs detection, so the badge matches the current
        // hardware.
        if (dialog.ShowDialog() != true)
        {
            RefreshScannerStatusAsync();
            return;
        }
        if (dialog.ClearedPreference)
        {
            // Remembering null removes the saved scanner choice.
            BarcodeScannerDeviceService.Remember(null);
            MessageBox.Show(_host, "Pilihan scanner dilepas.", "Device", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshScannerStatusAsync();
            return;
        }
        if (dialog.SelectedDevice != null)
        {
            BarcodeScannerDeviceService.Remember(dialog.SelectedDevice);
            MessageBox.Show(_host, $"Scanner dihubungkan:\n{dialog.SelectedDevice.Name}\n({dialog.SelectedDevice.Transport})",
                "Device", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Re-detects after a successful choice, so the badge moves from its earlier state to the
        // newly saved device.
        RefreshScannerStatusAsync();
    }
}
