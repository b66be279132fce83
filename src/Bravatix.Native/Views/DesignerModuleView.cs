/*
 * Shows the designer queue for one tab as a list, with a detail panel for the selected entry. The
 * constructor builds a header whose title depends on the tab, plus a status line, a 280-pixel list
 * column and a detail column. Both Loaded and RefreshFromHeader run LoadAsync, which fetches the
 * queue, rebinds the list and empties the detail panel. Selecting an entry runs ShowDetailAsync,
 * which fetches that entry's work and rebuilds the panel from scratch: job lines, upload buttons
 * and accept or complete buttons, each gated by flags in the response. Action handlers reload the
 * detail or the list after a successful call.
 */
using System;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public class DesignerModuleView : UserControl, IRefreshableModule
{
    private readonly string _tab;
    private readonly ListView _list = new();
    private readonly StackPanel _detail = new() { Margin = new Thickness(16, 0, 0, 0) };
    private readonly TextBlock _status = new() { Foreground = UiTheme.TextMuted };
    /// <summary>
    /// Raised by every ShowDetailAsync call; a call only draws if the value it captured still
    /// matches after its await.
    /// </summary>
    private int _detailVersion;

    public DesignerModuleView(string tab)
    {
        _tab = tab;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        // Only "layout" and "history" get their own titles; any other tab value, null included,
        // falls to the Job title.
        header.Children.Add(new TextBlock
        {
            Text = tab switch
            {
                "layout" => "Desainer, Layout",
                "history" => "Desainer, Riwayat",
                _ => "Desainer, Job"
            },
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            FontFamily = UiTheme.Font,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 0, 16, 0)
        });
        header.Children.Add(_status);

        // Each list row shows the text of the item's DisplayTitle property.
        _list.DisplayMemberPath = nameof(QueueGroupItem.DisplayTitle);
        // Clearing the selection also fires this, for example when LoadAsync replaces ItemsSource;
        // ShowDetailAsync then empties the panel and returns.
        _list.SelectionChanged += async (_, _) => await ShowDetailAsync();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_list, 0);
        Grid.SetColumn(_detail, 1);
        grid.Children.Add(_list);
        grid.Children.Add(_detail);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(grid);
        Content = root;

        // Loaded can fire again if the control is removed and re-added to the visual tree, and
        // each time reloads the queue.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// The task is discarded, but LoadAsync catches its own exceptions, so failures end up in the
    /// status text.
    /// </summary>
    public void RefreshFromHeader() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            var list = await App.Api.GetDesignerQueueAsync(_tab);
            _list.ItemsSource = list;
            // For example, a queue of 3 groups shows "3 item".
            _status.Text = $"{list.Count} item";
            // The previous detail may belong to an entry that is no longer in the new list.
            _detail.Children.Clear();
        }
        catch (Exception ex)
        {
            // On failure the old list stays bound; only the status line changes.
            _status.Text = ex.Message;
        }
    }

    private async Task ShowDetailAsync()
    {
        // Example: select A (version 1), then B (version 2) before A's request returns; A's
        // response sees 1 ≠ 2 and stops, so A's data never lands in B's panel.
        var version = ++_detailVersion;
        _detail.Children.Clear();
        // An entry whose SpkId is null leaves the panel empty.
        if (_list.SelectedItem is not QueueGroupItem { SpkId: { } spkId })
        {
            return;
        }

        try
        {
            var r = await App.Api.GetDesignerWorkAsync(spkId);
            // A newer selection started while this request was in flight, so this result is
            // dropped.
            if (version != _detailVersion)
            {
                return;
            }
            _detail.Children.Add(new TextBlock
            {
                Text = r.Spk.SpkNumber,
                FontSize = 18,
                FontWeight = FontWeights.Bold
            });
            _detail.Children.Add(new TextBlock { Text = $"{r.Spk.Invoice}, {r.Spk.Customer}", Margin = new Thickness(0, 4, 0, 0) });
            if (!string.IsNullOrWhiteSpace(r.Spk.SpecialNotes))
            {
                _detail.Children.Add(new TextBlock
                {
                    Text = r.Spk.SpecialNotes,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0),
                    Foreground = UiTheme.TextMuted
                });
            }

            _detail.Children.Add(new TextBlock
            {
                Text = "Jobs",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 4)
            });
            // Each job gets one summary line. Its state comes from whether DesignerAcceptedAt has
            // a value, and its quantity uses N0 grouping, e.g. 1500 becomes "1,500" under an
            // English culture.
            foreach (var job in r.Jobs)
            {
                var accepted = job.DesignerAcceptedAt.HasValue ? "diterima" : "menunggu";
                var file = job.HasProductionFile ? "file OK" : "";
                _detail.Children.Add(new TextBlock
                {
                    Text = $"• {job.Name} ({job.Division}) × {job.Quantity:N0} — {accepted} {file}",
                    TextWrapping = TextWrapping.Wrap
                });
                if (job.CanUpload)
                {
                    var up = new Button
                    {
                        Content = "Upload file produksi",
                        Tag = job.Id,
                        Margin = new Thickness(12, 4, 0, 8),
                        Padding = new Thickness(10, 6, 10, 6),
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    // The handler captures this job. After a successful upload it re-runs
                    // ShowDetailAsync, which redraws from whatever entry is selected at that
                    // moment.
                    up.Click += async (_, _) =>
                    {
                        var dlg = new OpenFileDialog
                        {
                            Filter = "Semua file|*.*|Gambar|*.png;*.jpg;*.jpeg;*.webp|Corel/PS|*.cdr;*.psd;*.ai",
                            Title = "Pilih file produksi"
                        };
                        // ShowDialog returns a nullable bool, and only true means a file was
                        // chosen; cancelling or closing skips the upload.
                        if (dlg.ShowDialog() != true)
                        {
                            return;
                        }

                        try
                        {
                            await App.Api.UploadDesignerProductionFileAsync(job.Id, dlg.FileName);
                            MessageBox.Show("File terunggah.", "Bravatix");
                            await ShowDetailAsync();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Bravatix");
                        }
                    };
                    _detail.Children.Add(up);
                }
            }

            // The row is added even when neither action flag is set, and is then empty.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 16, 0, 0)
            };
            if (r.Actions.CanAccept)
            {
                var btn = new Button { Content = "Terima SPK", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 0) };
                // On success the detail is redrawn first, then the queue list is reloaded. Any
                // error is shown in a message box instead.
                btn.Click += async (_, _) =>
                {
                    try
                    {
                        await App.Api.AcceptDesignerSpkAsync(spkId);
                        await ShowDetailAsync();
                        await LoadAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                actions.Children.Add(btn);
            }

            if (r.Actions.CanComplete)
            {
                var btn = new Button { Content = "Selesai desain", Padding = new Thickness(12, 8, 12, 8) };
                btn.Click += async (_, _) =>
                {
                    // Nothing is sent unless the user answers Yes.
                    if (MessageBox.Show("Tandai desain SPK selesai?", "Bravatix", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    try
                    {
                        await App.Api.CompleteDesignerSpkAsync(spkId, null);
                        MessageBox.Show("Desain selesai.", "Bravatix");
                        // Only the list is reloaded here, not the detail.
                        await LoadAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Bravatix");
                    }
                };
                actions.Children.Add(btn);
            }

            _detail.Children.Add(actions);
        }
        catch (Exception ex)
        {
            // An error from an outdated request is dropped so it does not overwrite a newer
            // selection's panel.
            if (version == _detailVersion)
            {
                _detail.Children.Add(new TextBlock { Text = ex.Message, Foreground = UiTheme.Danger });
            }
        }
    }
}
