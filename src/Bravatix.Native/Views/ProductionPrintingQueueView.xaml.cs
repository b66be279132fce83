/*
 * Shows a production queue for one lane (printing or merchandise) as date-grouped invoices, with a
 * side panel for working on the jobs of a single SPK. LoadAsync fetches the queue into _allItems,
 * and ApplyFilter filters it locally by search term and groups it into DesignerQueueDateGroup rows
 * bound to DateGroups. Opening a row runs OpenWorkAsync, which records _openSpkId, fetches that
 * SPK's jobs and rebuilds the detail panel through RenderWork and BuildJobCard. Every job action
 * calls the API, then re-renders the panel and usually reloads the queue. Because LoadAsync
 * reopens the panel whenever _openSpkId is set, a refresh keeps the open detail current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class ProductionPrintingQueueView : UserControl
{
    /// <summary>
    /// Indonesian culture, used to format dates and quantities and as the first culture tried when
    /// parsing typed quantities.
    /// </summary>
    private static readonly CultureInfo IdCulture = new CultureInfo("id-ID");
    /// <summary>
    /// Last queue fetched from the API. Searching filters this list in memory and does not refetch.
    /// </summary>
    private List<QueueGroupItem> _allItems = new();
    /// <summary>
    /// SPK whose detail panel is open, or null when it is closed. LoadAsync and ViewOpenSpk_Click
    /// both read it.
    /// </summary>
    private int? _openSpkId;
    /// <summary>
    /// Sentinel text shown when the box is empty. Code recognises the placeholder by comparing
    /// against this exact string, so a user typing the same text is treated as no search.
    /// </summary>
    private readonly string _searchPlaceholder = "Cari invoice, pelanggan, jasa…";
    /// <summary>
    /// Normalised to exactly "merchandise" or "printing". Every lane comparison below relies on
    /// that.
    /// </summary>
    private readonly string _lane;

    public ProductionPrintingQueueView(string? lane = null)
    {
        // Any value other than "merchandise" in any casing, including null, falls back to the
        // printing lane.
        _lane = string.Equals(lane, "merchandise", StringComparison.OrdinalIgnoreCase) ? "merchandise" : "printing";
        InitializeComponent();
        SetSearchPlaceholder();
        // Loaded can fire again whenever the control re-enters the visual tree, and each time the
        // queue is fetched again.
        Loaded += async (_, _) => await LoadAsync();
    }

    private string LaneLabel => _lane == "merchandise" ? "Merchandise" : "Printing";
    private string LaneUnitHint => _lane == "merchandise" ? "pcs" : "meter / m²";

    private void SetSearchPlaceholder()
    {
        SearchBox.Text = _searchPlaceholder;
        // The grey brush marks the placeholder state. GotFocus switches to dark text only while
        // the placeholder is showing.
        SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        SearchBox.GotFocus += (_, _) =>
        {
            if (SearchBox.Text == _searchPlaceholder)
            {
                SearchBox.Text = string.Empty;
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39));
            }
        };
        SearchBox.LostFocus += (_, _) =>
        {
            // Whitespace-only input counts as empty and is replaced by the placeholder on blur.
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = _searchPlaceholder;
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            }
        };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting or clearing the placeholder also raises TextChanged. This guard stops the
        // placeholder text from being used as a search term.
        if (SearchBox.Text == _searchPlaceholder) return;
        ApplyFilter();
    }
    private void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseDetail();

    private async void Work_Click(object sender, RoutedEventArgs e)
    {
        // Buttons are expected to carry their QueueGroupItem in Tag. A row without an SpkId is
        // ignored silently.
        if (sender is not Button { Tag: QueueGroupItem item } || item.SpkId is not { } sid) return;
        await OpenWorkAsync(sid);
    }

    private async void ViewSpk_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: QueueGroupItem item } || item.SpkId is not { } sid) return;
        await OpenSpkPreviewAsync(sid);
    }

    private async void ViewOpenSpk_Click(object sender, RoutedEventArgs e)
    {
        // Previewing from the panel header needs an open panel, because the SPK id comes from
        // _openSpkId.
        if (_openSpkId is not { } sid)
        {
            System.Windows.MessageBox.Show("Buka panel kerja dulu.", "Bravatix");
            return;
        }

        await OpenSpkPreviewAsync(sid);
    }

    private async Task OpenSpkPreviewAsync(int spkId)
    {
        try
        {
            // The SPK is fetched fresh each time instead of taken from the queue row. Its
            // EditLayout is passed through to the preview window.
            var spk = await App.Api.GetSpkAsync(spkId);
            var win = new SpkPrintPreviewWindow(spk, spk.EditLayout)
            {
                Owner = Window.GetWindow(this)
            };
            // The modal dialog is owned by the hosting window, so it stays on top and centres on
            // it. Fetch or display errors end up in a message box.
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            CountText.Text = "Memuat…";
            // The first argument is always "printing" and only the lane varies. If this throws,
            // _allItems keeps the previous list.
            _allItems = await App.Api.GetProductionQueueAsync("printing", _lane);
            ApplyFilter();
            // Reopening the current SPK refreshes the detail panel with the new data. The panel
            // stays visible across a reload.
            if (_openSpkId is { } sid)
            {
                await OpenWorkAsync(sid);
            }
        }
        catch (Exception ex)
        {
            // On failure the list is cleared and the error text is shown in the empty panel.
            // Typing in the search box afterwards re-filters the older _allItems.
            CountText.Text = "Gagal memuat";
            EmptyPanel.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            DateGroups.ItemsSource = null;
        }
    }

    private void ApplyFilter()
    {
        // The term is lowercased once here, because Contains lowercases only the field side.
        var term = SearchBox.Text == _searchPlaceholder ? string.Empty : SearchBox.Text.Trim().ToLowerInvariant();
        var filtered = _allItems.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(term))
        {
            filtered = filtered.Where(item =>
                Contains(item.Invoice, term) ||
                Contains(item.SpkNumber, term) ||
                Contains(item.Customer, term) ||
                Contains(item.Services, term));
        }

        // Sorting before grouping matters: GroupBy keeps source order, so items inside each date
        // group stay newest first.
        var list = filtered.OrderByDescending(i => i.EnteredAt).ToList();
        var groups = list
            .GroupBy(i => i.EnteredDate ?? "unknown")
            .OrderByDescending(g => g.Key)
            .Select(g => new DesignerQueueDateGroup
            {
                DateKey = g.Key,
                DateLabel = g.First().EnteredDateLabel
                    ?? (DateTime.TryParse(g.Key, out var dt) ? dt.ToString("dddd, d MMMM yyyy", IdCulture) : "Tanpa tanggal"),
                Items = g.ToList(),
            })
            .ToList();

        DateGroups.ItemsSource = groups;
        // The count reflects the filtered list, not _allItems.
        CountText.Text = $"{list.Count} invoice di antrean {LaneLabel.ToLowerInvariant()}";
        EmptyPanel.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty message depends on whether a search is active: a queue with no work for the
        // lane, or no search results.
        EmptyText.Text = string.IsNullOrWhiteSpace(term)
            ? $"Antrean {LaneLabel.ToLowerInvariant()} kosong — belum ada pekerjaan ({LaneUnitHint})."
            : "Tidak ada hasil untuk pencarian ini.";
        // IncentiveHint is null-checked before its text is set to the lane's counting unit.
        if (IncentiveHint != null)
        {
            IncentiveHint.Text = _lane == "merchandise"
                ? "Antrean Merchandise — progres & insentif dihitung per pcs."
                : "Antrean Printing — progres & insentif dihitung meter / m².";
        }
    }

    /// <summary>
    /// Null or blank fields never match. The term must already be lowercase.
    /// </summary>
    private static bool Contains(string value, string term) =>
        !string.IsNullOrWhiteSpace(value) && value.ToLowerInvariant().Contains(term);

    private async Task OpenWorkAsync(int spkId)
    {
        // _openSpkId is set before the fetch, so a failed fetch still leaves the panel marked as
        // open and the next LoadAsync retries it.
        _openSpkId = spkId;
        // The detail column is widened to 440 to open the panel. CloseDetail collapses it back to
        // 0.
        DetailCol.Width = new GridLength(440);
        DetailPanel.Visibility = Visibility.Visible;
        DetailTitle.Text = "…";
        DetailSubtitle.Text = string.Empty;
        DetailContent.Children.Clear();
        DetailContent.Children.Add(new TextBlock { Text = "Memuat detail…", Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });

        try
        {
            // Asks for this SPK's jobs in the "printing" stage for the current lane.
            var work = await App.Api.GetProductionWorkAsync(spkId, "printing", _lane);
            RenderWork(work, spkId);
        }
        catch (Exception ex)
        {
            DetailContent.Children.Clear();
            // On error the loading text is replaced by the message in red, and the title stays
            // "…".
            DetailContent.Children.Add(new TextBlock { Text = ex.Message, Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)), TextWrapping = TextWrapping.Wrap });
        }
    }

    private void CloseDetail()
    {
        _openSpkId = null;
        DetailCol.Width = new GridLength(0);
        DetailPanel.Visibility = Visibility.Collapsed;
        DetailContent.Children.Clear();
    }

    private void RenderWork(ProductionWorkResponse work, int spkId)
    {
        DetailContent.Children.Clear();
        // Title fallback order: SPK number, then invoice, then a dash.
        DetailTitle.Text = work.Spk.SpkNumber ?? work.Spk.Invoice ?? "—";
        var hasTimer = work.Jobs.Any(j => j.HasActiveTimer);
        // Blank parts are dropped before joining. For example, customer "Budi" with no active
        // timer gives "Budi, Printing".
        DetailSubtitle.Text = string.Join(", ", new[]
        {
            work.Spk.Customer,
            LaneLabel,
            hasTimer ? "Timer aktif" : null,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        foreach (var job in work.Jobs)
        {
            DetailContent.Children.Add(BuildJobCard(job, spkId));
        }

        // The cards are added first. Only when there are none is the "no jobs" note added instead.
        if (work.Jobs.Count == 0)
        {
            DetailContent.Children.Add(new TextBlock
            {
                Text = $"Tidak ada baris jasa {LaneLabel.ToLowerInvariant()} yang bisa dikerjakan.",
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private Border BuildJobCard(ProductionJobItem job, int spkId)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = job.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            TextWrapping = TextWrapping.Wrap,
        });

        // Division is compared case-insensitively. Any division other than merchandise gets the
        // printing badge colours, and its raw name (or a dash) as the label.
        var isMerchandise = string.Equals(job.Division, "merchandise", StringComparison.OrdinalIgnoreCase);
        var isPrinting = string.Equals(job.Division, "printing", StringComparison.OrdinalIgnoreCase);
        var divisionLabel = isMerchandise ? "Merchandise, pcs" : isPrinting ? "Printing, meter / m²" : (job.Division ?? "—");
        var divisionBg = isMerchandise ? Color.FromRgb(237, 233, 254) : Color.FromRgb(224, 242, 254);
        var divisionFg = isMerchandise ? Color.FromRgb(91, 33, 182) : Color.FromRgb(3, 105, 161);
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(divisionBg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = divisionLabel,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(divisionFg),
            }
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Qty: {FormatQty(job.Quantity > 0 ? job.Quantity : job.TargetQty)}"
                + (string.IsNullOrWhiteSpace(job.Status) ? "" : $", {job.Status}"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            Margin = new Thickness(0, 4, 0, 0),
        });

        if (!string.IsNullOrWhiteSpace(job.Notes))
        {
            panel.Children.Add(new TextBlock
            {
                Text = job.Notes,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 52, 18)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        if (!string.IsNullOrWhiteSpace(job.PreviewUrl))
        {
            // A thumbnail is requested with 720 as the size argument. If the loader returns null,
            // no preview and no fallback text are added.
            var img = NativeImageLoader.CreateImage(job.PreviewUrl, 720);
            if (img != null)
            {
                img.MaxHeight = 180;
                img.Stretch = Stretch.Uniform;
                img.HorizontalAlignment = HorizontalAlignment.Left;
                img.Cursor = System.Windows.Input.Cursors.Hand;
                // URL and name are copied into locals for the click handler that opens the larger
                // view.
                var url = job.PreviewUrl;
                var title = job.Name;
                img.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicking loads the same URL again with 1400 and shows it in a modal window
                    // centred on the owner. If that load returns null, nothing opens.
                    var full = NativeImageLoader.CreateImage(url, 1400);
                    if (full == null) return;
                    var win = new Window
                    {
                        Title = title,
                        Width = 720,
                        Height = 560,
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Background = System.Windows.Media.Brushes.White,
                        Content = new Border { Padding = new Thickness(12), Child = full },
                    };
                    win.ShowDialog();
                };
                panel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6),
                    Margin = new Thickness(0, 8, 0, 0),
                    Child = img,
                });
            }
        }
        else if (job.HasProductionFile)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "File produksi ada, tapi preview gambar tidak tersedia.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Jobs of other divisions get the progress block only when they have a positive target.
        if (isPrinting || isMerchandise || job.TargetQty > 0)
        {
            panel.Children.Add(BuildProgressBlock(job, spkId, isMerchandise: isMerchandise));
        }

        // Start / Pause / Complete actions.
        panel.Children.Add(BuildJobActions(job, spkId));

        return new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel,
        };
    }

    private Border BuildProgressBlock(ProductionJobItem job, int spkId, bool isMerchandise = false)
    {
        // Target falls back to Quantity when TargetQty is not positive. Remaining is clamped at
        // zero, so target 10 with done 12 shows 0 left, not -2.
        var target = job.TargetQty > 0 ? job.TargetQty : job.Quantity;
        var done = job.DoneQty;
        var remaining = Math.Max(0, target - done);

        var stats = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stats.Children.Add(StatCell("Target", FormatQty(target), "#111827", 0));
        stats.Children.Add(StatCell("Sudah", FormatQty(done), "#C2410C", 1));
        stats.Children.Add(StatCell("Sisa", FormatQty(remaining), "#92400E", 2, amber: true));

        var incBox = new TextBox
        {
            Text = "1",
            Height = 32,
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var addBtn = new Button { Content = "Simpan", Style = (Style)FindResource("PpOrangeBtn"), Height = 32, Margin = new Thickness(0, 0, 6, 0) };
        addBtn.Click += async (_, _) =>
        {
            // Thousands separators are disabled. The text is tried in Indonesian culture first,
            // where "1,5" is 1.5, and then in the invariant culture, where "1.5" is 1.5. Input
            // that fails both, or is zero or negative, is rejected.
            if (!decimal.TryParse(incBox.Text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, IdCulture, out var inc) &&
                !decimal.TryParse(incBox.Text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out inc) || inc <= 0)
            {
                System.Windows.MessageBox.Show("Isi jumlah yang valid.", "Bravatix");
                return;
            }

            try
            {
                // Partial progress only re-renders this SPK's panel. The queue list is not
                // reloaded.
                await App.Api.AddPrintingProgressAsync(job.Id, inc);
                await OpenWorkAsync(spkId);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        var completeBtn = new Button { Content = "Tandai selesai", Style = (Style)FindResource("PpAmberBtn"), Height = 32 };
        completeBtn.Click += async (_, _) =>
        {
            var confirm = System.Windows.MessageBox.Show(
                $"Tandai baris ini selesai ({FormatQty(remaining)} sisa)?",
                "Bravatix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                await App.Api.CompletePrintingJobAsync(job.Id);
                // After completing, the panel is rebuilt first and then the queue is reloaded. The
                // reload rebuilds the panel again because _openSpkId is still set.
                await OpenWorkAsync(spkId);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Bravatix");
            }
        };

        var incRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
        };
        incRow.Children.Add(new TextBlock
        {
            Text = "Tambah selesai",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Width = 90,
        });
        incRow.Children.Add(incBox);
        incRow.Children.Add(addBtn);
        incRow.Children.Add(completeBtn);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = isMerchandise ? "Progres merchandise" : "Progres spanduk",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(124, 45, 18)),
        });
        stack.Children.Add(stats);
        stack.Children.Add(incRow);
        // The footer repeats the target so the user knows the total at which the row counts as
        // fully done.
        stack.Children.Add(new TextBlock
        {
            Text = $"Simpan jika baru mengerjakan sebagian. Selesai penuh saat total sudah {FormatQty(target)}.",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 247, 237)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 237, 213)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 10, 0, 0),
            Child = stack,
        };
    }

    /// <summary>
    /// Builds one labelled figure for the three-column stats grid. col picks the grid column, and
    /// amber switches to the warm colour scheme used for the remaining cell.
    /// </summary>
    private static Border StatCell(string label, string value, string valueHex, int col, bool amber = false)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = amber
                ? new SolidColorBrush(Color.FromRgb(146, 64, 14))
                : new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(valueHex)!,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        });
        var border = new Border
        {
            Background = amber
                ? new SolidColorBrush(Color.FromRgb(255, 248, 235))
                : new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 8, 6, 8),
            Margin = new Thickness(col == 0 ? 0 : 3, 0, col == 2 ? 0 : 3, 0),
            Child = panel,
        };
        Grid.SetColumn(border, col);
        return border;
    }

    private StackPanel BuildJobActions(ProductionJobItem job, int spkId)
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 10, 0, 0),
        };

        var startPauseBtn = new Button
        {
            Content = job.HasActiveTimer ? "Jeda timer" : "Mulai kerja",
            Style = job.HasActiveTimer ? (Style)FindResource("PpGhostBtn") : (Style)FindResource("PpOrangeBtn"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            Margin = new Thickness(0, 0, 0, 6),
        };
        startPauseBtn.Click += async (_, _) =>
        {
            try
            {
                // A running timer is paused, otherwise the job is started. The decision uses the
                // captured job, not a fresh fetch.
                if (job.HasActiveTimer) await App.Api.PauseProductionJobAsync(job.Id);
                else await App.Api.StartProductionJobAsync(job.Id);
                await OpenWorkAsync(spkId);
                // Reloaded after the panel so queue rows reflect the timer change. LoadAsync
                // re-renders the open panel once more.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        actions.Children.Add(startPauseBtn);

        var completeBtn = new Button
        {
            Content = "Selesai",
            Style = (Style)FindResource("PpPrimaryBtn"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
        };
        completeBtn.Click += async (_, _) =>
        {
            var confirm = System.Windows.MessageBox.Show($"Tandai {job.Name} selesai?", "Bravatix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                await App.Api.CompletePrintingJobAsync(job.Id);
                System.Windows.MessageBox.Show("Job selesai.", "Bravatix");
                // The queue is reloaded first so the next check sees whether the SPK is still
                // queued.
                await LoadAsync();
                // If the SPK is still queued, its panel is reopened. If completing this job
                // removed it from the queue, the panel is closed.
                if (_allItems.Any(i => i.SpkId == spkId))
                {
                    await OpenWorkAsync(spkId);
                }
                else
                {
                    CloseDetail();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Bravatix");
            }
        };
        actions.Children.Add(completeBtn);

        return actions;
    }

    private static string FormatQty(decimal value)
    {
        // Up to two decimals with a comma separator, with trailing zeros dropped. For example, 1.5
        // gives "1,5", 2.00 gives "2" and 1.234 gives "1,23".
        var s = value.ToString("0.##", IdCulture);
        return string.IsNullOrWhiteSpace(s) ? "0" : s;
    }
}
