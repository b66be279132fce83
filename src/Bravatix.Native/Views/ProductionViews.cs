/*
 * A WPF control that shows a production module's work queue. The top bar holds a title, a station
 * picker and a status text; a 300-pixel list of queue groups sits beside a detail panel. Loading
 * pulls the queue from App.Api for the module and current station. Selecting a group rebuilds the
 * detail panel, which either offers strip or orphan-job completion or fetches SPK work and renders
 * per-job and per-cell controls. Each action calls the API and then refreshes either the detail
 * panel or the whole queue. A version counter lets async results from an earlier selection be
 * dropped.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public class ProductionModuleView : UserControl
{
    /// <summary>
    /// Compared against "dtf", "bordir" and "printing" to pick the station choices, which action
    /// rows render and which cell-save call is used.
    /// </summary>
    private readonly string _module;
    /// <summary>
    /// Collapsed for modules other than dtf and bordir, which makes CurrentStation null.
    /// </summary>
    private readonly ComboBox _station = new() { Width = 140, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
    private readonly ListView _list = new();
    private readonly StackPanel _detail = new() { Margin = new Thickness(16, 0, 0, 0) };
    private readonly TextBlock _status = new();
    /// <summary>
    /// Bumped by each ShowDetailAsync call. Awaited code compares its captured value with this one
    /// so it can discard work from a selection that has since been replaced.
    /// </summary>
    private int _detailVersion;

    public ProductionModuleView(string module, string? station = null)
    {
        _module = module;

        // A requested station is used only if it is one of the listed items; otherwise a default
        // applies. For example, "bordir" with station "press" finds no match, so index 1 ("mesin")
        // is selected.
        if (module == "dtf")
        {
            _station.ItemsSource = new[] { "cetak", "press" };
            if (!string.IsNullOrWhiteSpace(station) && _station.Items.Contains(station))
                _station.SelectedItem = station;
            else
                _station.SelectedIndex = 0;
        }
        else if (module == "bordir")
        {
            _station.ItemsSource = new[] { "desain", "mesin" };
            if (!string.IsNullOrWhiteSpace(station) && _station.Items.Contains(station))
                _station.SelectedItem = station;
            else
                _station.SelectedIndex = 1;
        }
        else
        {
            _station.Visibility = Visibility.Collapsed;
        }

        // This is attached after the initial selection, so the constructor's own selection does
        // not trigger a load. The IsLoaded check skips loading until the control is in the tree,
        // because the Loaded handler does the first load.
        _station.SelectionChanged += async (_, _) =>
        {
            if (IsLoaded)
                await LoadAsync();
        };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        bar.Children.Add(new TextBlock
        {
            Text = $"Produksi, {module.ToUpperInvariant()}",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            FontFamily = UiTheme.Font,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 0, 16, 0)
        });
        bar.Children.Add(_station);
        bar.Children.Add(_status);

        // The list shows text taken from a property with this name on each item, so renaming that
        // property on the item type blanks the list.
        _list.DisplayMemberPath = "DisplayTitle";
        // Any selection change rebuilds the detail panel, including a change to no selection.
        _list.SelectionChanged += async (_, _) => await ShowDetailAsync();

        var split = new Grid();
        // The queue column is fixed at 300 pixels, and the detail column takes the remaining
        // width.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_list, 0);
        Grid.SetColumn(_detail, 1);
        split.Children.Add(_list);
        split.Children.Add(_detail);

        var dock = new DockPanel();
        // The bar docks on top, and the split grid, added last, fills the rest.
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(split);
        Content = dock;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Null whenever the picker is hidden, so modules without stations send a null station to the
    /// API.
    /// </summary>
    private string? CurrentStation =>
        _station.Visibility == Visibility.Visible ? _station.SelectedItem as string : null;

    /// <summary>
    /// On failure the message goes to the status text and the previous list stays in place. The
    /// leading space in both texts separates them from the picker.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var queue = await App.Api.GetProductionQueueAsync(_module, CurrentStation);
            _list.ItemsSource = queue;
            _status.Text = $" {queue.Count} antrean";
            // The old detail panel belonged to the previous list contents, so it is emptied.
            _detail.Children.Clear();
        }
        catch (Exception ex)
        {
            _status.Text = " " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the detail panel for the selected group. Strip and orphan-job groups get their
    /// controls synchronously and return. Other groups with an SpkId load their work through
    /// ShowSpkWorkAsync. The version is incremented before anything else so that any pending fetch
    /// sees it is stale.
    /// </summary>
    private async Task ShowDetailAsync()
    {
        var version = ++_detailVersion;
        _detail.Children.Clear();
        if (_list.SelectedItem is not QueueGroupItem group)
            return;

        _detail.Children.Add(new TextBlock { Text = group.DisplayTitle, FontSize = 18, FontWeight = FontWeights.Bold });
        _detail.Children.Add(new TextBlock { Text = group.DisplayDetail, Margin = new Thickness(0, 4, 0, 0) });

        // Both the kind and a non-null StripId are required. A strip group without an id falls
        // through to the SPK check below.
        if (group.Kind == "strip" && group.StripId is { } stripId)
        {
            _detail.Children.Add(new TextBlock
            {
                Text = $"Progress cetak: {group.RunsDone}/{group.PrintRunsTarget}",
                Margin = new Thickness(0, 12, 0, 4)
            });
            // Prefilled with the larger of done and target runs: done 3 with target 5 gives "5",
            // and done 7 with target 5 gives "7".
            var runsBox = new TextBox { Text = Math.Max(group.RunsDone, group.PrintRunsTarget).ToString(), Width = 80, Padding = new Thickness(8, 6, 8, 6) };
            _detail.Children.Add(runsBox);
            var done = new Button
            {
                Content = "Selesai cetak strip",
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            done.Click += async (_, _) =>
            {
                // Text that does not parse as an int stops with a prompt before any API call.
                if (!int.TryParse(runsBox.Text.Trim(), out var runs))
                {
                    MessageBox.Show("Isi jumlah runs.", "Bravatix");
                    return;
                }
                try
                {
                    await App.Api.CompleteStripCetakAsync(stripId, runs);
                    MessageBox.Show("Cetak strip selesai.", "Bravatix");
                    // A full reload follows, because a finished strip can change the queue itself
                    // rather than just this panel.
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(done);
            return;
        }

        if (group.Kind == "orphan_job" && group.JobId is { } orphanId)
        {
            var done = new Button
            {
                Content = "Selesai cetak job",
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            done.Click += async (_, _) =>
            {
                try
                {
                    await App.Api.CompleteOrphanCetakAsync(orphanId);
                    MessageBox.Show("Cetak job selesai.", "Bravatix");
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(done);
            return;
        }

        // Errors are shown under the header lines the caller has already added.
        if (group.SpkId is { } spkId)
        {
            try
            {
                await ShowSpkWorkAsync(spkId);
            }
            catch (Exception ex)
            {
                // If another selection has started since this one, that newer selection owns the
                // panel, so this error is not shown.
                if (version != _detailVersion)
                    return;
                _detail.Children.Add(new TextBlock
                {
                    Text = ex.Message,
                    Foreground = UiTheme.Danger,
                    Margin = new Thickness(0, 12, 0, 0)
                });
            }
        }
    }

    /// <summary>
    /// Appends SPK work below the header that ShowDetailAsync has already written. It renders a
    /// line per job with module-specific actions, then the per-cell progress rows, then the press
    /// or mesin completion buttons.
    /// </summary>
    private async Task ShowSpkWorkAsync(int spkId)
    {
        // Station and version are captured before the await, so the checks below use the station
        // the work was fetched for, and a result for an outdated selection is dropped.
        var station = CurrentStation;
        var version = _detailVersion;
        var work = await App.Api.GetProductionWorkAsync(spkId, _module, station);
        if (version != _detailVersion)
            return;
        foreach (var job in work.Jobs)
        {
            var line = $"{job.Name} ({job.Division}) — {job.Status}";
            // Quantities are added only when the target is positive. For example, done 1200 with
            // target 1500 adds ", 1,200/1,500", with separators from the current culture.
            if (job.TargetQty > 0)
                line += $", {job.DoneQty:N0}/{job.TargetQty:N0}";
            if (job.HasMachineFile)
                line += ", file mesin OK";

            _detail.Children.Add(new TextBlock
            {
                Text = "• " + line,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            // Printing jobs get a start/pause toggle, a piece increment and a completion button.
            if (_module == "printing")
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 0, 0) };
                // The label and the call are both chosen from HasActiveTimer when the panel is
                // built. After a click, ShowDetailAsync refetches, so the toggle reflects the new
                // server state.
                var startBtn = new Button
                {
                    Content = job.HasActiveTimer ? "Jeda" : "Mulai",
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                startBtn.Click += async (_, _) =>
                {
                    try
                    {
                        if (job.HasActiveTimer)
                            await App.Api.PauseProductionJobAsync(job.Id);
                        else
                            await App.Api.StartProductionJobAsync(job.Id);
                        await ShowDetailAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                actions.Children.Add(startBtn);

                var incBox = new TextBox { Width = 60, Text = "1", Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 6, 0) };
                actions.Children.Add(incBox);
                var addBtn = new Button { Content = "+ pcs", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
                addBtn.Click += async (_, _) =>
                {
                    // The increment must parse as a decimal and be greater than zero.
                    if (!decimal.TryParse(incBox.Text.Trim(), out var n) || n <= 0)
                    {
                        MessageBox.Show("Isi jumlah.", "Bravatix");
                        return;
                    }
                    try
                    {
                        await App.Api.AddPrintingProgressAsync(job.Id, n);
                        await ShowDetailAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                actions.Children.Add(addBtn);

                var doneBtn = new Button { Content = "Selesai", Padding = new Thickness(10, 4, 10, 4) };
                doneBtn.Click += async (_, _) =>
                {
                    try
                    {
                        await App.Api.CompletePrintingJobAsync(job.Id);
                        MessageBox.Show("Job selesai.", "Bravatix");
                        // Completing a job refreshes the whole queue, not just this panel.
                        await LoadAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                actions.Children.Add(doneBtn);
                _detail.Children.Add(actions);
            }

            // Design actions appear only on the bordir "desain" station, and only for jobs whose
            // design is not yet marked complete.
            if (_module == "bordir" && station == "desain" && job.BordirDesainCompletedAt is null)
            {
                var uploadRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 0, 0) };
                var uploadBtn = new Button { Content = "Upload mesin", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
                uploadBtn.Click += async (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "File mesin bordir",
                        Filter = "Semua|*.*"
                    };
                    // ShowDialog returns a nullable bool, so both cancel and close skip the
                    // upload.
                    if (dlg.ShowDialog() != true)
                        return;
                    try
                    {
                        await App.Api.UploadBordirMachineFileAsync(job.Id, dlg.FileName);
                        await ShowDetailAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                uploadRow.Children.Add(uploadBtn);

                var newDone = new Button { Content = "Desain baru selesai", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
                newDone.Click += async (_, _) =>
                {
                    try
                    {
                        // "Desain baru selesai" passes false and "Pakai desain lama" passes true
                        // to the same call.
                        await App.Api.CompleteBordirDesainAsync(job.Id, false);
                        await LoadAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                uploadRow.Children.Add(newDone);

                var oldDone = new Button { Content = "Pakai desain lama", Padding = new Thickness(10, 4, 10, 4) };
                oldDone.Click += async (_, _) =>
                {
                    try
                    {
                        await App.Api.CompleteBordirDesainAsync(job.Id, true);
                        await LoadAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                uploadRow.Children.Add(oldDone);
                _detail.Children.Add(uploadRow);
            }
        }

        // The cell matrix appears only when there are rows and the view is dtf "press" or bordir
        // "mesin".
        if (work.Rows.Count > 0 && ((_module == "dtf" && station == "press") || (_module == "bordir" && station == "mesin")))
        {
            _detail.Children.Add(new TextBlock
            {
                Text = "Progress sel",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 16, 0, 4)
            });
            foreach (var matrixRow in work.Rows)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                // When a label is null, the raw Size or Phase value is shown instead.
                row.Children.Add(new TextBlock
                {
                    Text = $"{matrixRow.SizeLabel ?? matrixRow.Size}, {matrixRow.PhaseLabel ?? matrixRow.Phase} ({matrixRow.Done:N0}/{matrixRow.Target:N0})",
                    Width = 280,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The "0.###" format keeps up to three decimals and drops trailing zeros: 12.500
                // shows as "12.5", and 12 shows as "12".
                var doneBox = new TextBox { Text = matrixRow.Done.ToString("0.###"), Width = 72, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 4, 6, 4) };
                row.Children.Add(doneBox);
                var save = new Button { Content = "Simpan", Padding = new Thickness(10, 4, 10, 4) };
                save.Click += async (_, _) =>
                {
                    // Zero is accepted here, unlike the increment, which must be positive; only
                    // unparseable or negative text is rejected.
                    if (!decimal.TryParse(doneBox.Text.Trim(), out var n) || n < 0)
                    {
                        MessageBox.Show("Isi angka progress.", "Bravatix");
                        return;
                    }
                    try
                    {
                        // dtf saves by size and phase, while bordir passes a null phase for the
                        // same size.
                        if (_module == "dtf")
                            await App.Api.SaveSpkPressCellAsync(spkId, matrixRow.Size, matrixRow.Phase, n);
                        else
                            await App.Api.SaveSpkMesinCellAsync(spkId, matrixRow.Size, null, n);
                        // The panel is rebuilt from fresh server data so every row shows updated
                        // totals.
                        await ShowDetailAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                row.Children.Add(save);
                _detail.Children.Add(row);
            }
        }

        // This is shown when the server allows it, or always on the dtf "press" station whatever
        // the flag says.
        if (work.Actions.CanCompletePress || (station == "press" && _module == "dtf"))
        {
            var btn = new Button
            {
                Content = "Selesai press SPK",
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            btn.Click += async (_, _) =>
            {
                try
                {
                    await App.Api.CompleteSpkPressAsync(spkId);
                    MessageBox.Show("Press selesai.", "Bravatix");
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(btn);
        }

        // This is shown when the server allows it, or always on the bordir "mesin" station.
        if (work.Actions.CanCompleteMesin || (_module == "bordir" && station == "mesin"))
        {
            var btn = new Button
            {
                Content = "Selesai mesin bordir",
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            btn.Click += async (_, _) =>
            {
                try
                {
                    await App.Api.CompleteBordirMesinAsync(spkId);
                    MessageBox.Show("Mesin bordir selesai.", "Bravatix");
                    // Finishing the machine step reloads the queue, which also empties the detail
                    // panel.
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            _detail.Children.Add(btn);
        }
    }
}
