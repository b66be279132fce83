/*
 * Shows the embroidery production queue for one station, either design work (turning sales images
 * into machine files) or machine work (stitching pieces per size), and lets the user work one SPK
 * at a time in a side panel. LoadAsync fetches the queue page for the station and keeps the full
 * list in _allItems. ApplyFilter narrows that list by the search box and binds it to QueueList.
 * Opening a card sets _openSpkId and calls OpenWorkAsync, and RenderWork rebuilds the detail panel
 * from a work response, including the per-size increment boxes stored in _incrementBoxes. Each
 * action calls App.Api, then re-renders the panel or reloads the queue, and every reload reopens
 * the panel that is still open.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class ProductionBordirQueueView : UserControl
{
    /// <summary>
    /// The placeholder is written into SearchBox.Text itself rather than drawn over the box.
    /// SearchBox_TextChanged and ApplyFilter compare against this constant so that it is never used
    /// as a search term.
    /// </summary>
    private const string SearchPlaceholder = "Cari invoice, pelanggan, jasa…";

    /// <summary>
    /// Set only by the constructor and never changed afterwards. It is sent with every queue and
    /// work request and decides which kind of detail panel RenderWork builds.
    /// </summary>
    private readonly string _station;
    /// <summary>
    /// Id of the SPK shown in the detail panel, or null when the panel is closed. LoadAsync reopens
    /// this SPK after each reload, and the footer buttons do nothing while it is null.
    /// </summary>
    private int? _openSpkId;
    /// <summary>
    /// Last work response passed to RenderWork. FinishBordir_Click reads it only to name the
    /// invoice in its confirmation prompt.
    /// </summary>
    private ProductionWorkResponse? _openWork;
    /// <summary>
    /// Unfiltered result of the last successful load. ApplyFilter always filters from this list, so
    /// clearing the search brings back every item without a new request.
    /// </summary>
    private List<BordirCardVm> _allItems = new();
    /// <summary>
    /// Maps a size key to the quantity box on that size's machine card. Only sizes that are not
    /// done get a box. RenderWork clears the map before rebuilding the cards, so it never holds
    /// boxes from an earlier render. Keys are case-insensitive, so two sizes that differ only in
    /// case share one entry and the later card wins.
    /// </summary>
    private readonly Dictionary<string, TextBox> _incrementBoxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Indonesian culture, which uses a comma for decimals and a dot for grouping. For example, N0
    /// formats 1234 as "1.234", and FormatQty formats 2.5 as "2,5".
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// The parameterless constructor opens the design station.
    /// </summary>
    public ProductionBordirQueueView() : this("desain")
    {
    }

    public ProductionBordirQueueView(string station)
    {
        // Anything other than "mesin" in any letter case falls back to "desain", including null or
        // misspelt values. That keeps _station limited to the two values that the rest of the
        // class compares against.
        _station = string.Equals(station, "mesin", StringComparison.OrdinalIgnoreCase) ? "mesin" : "desain";
        // InitializeComponent has to run first, because ApplyStationChrome and
        // SetSearchPlaceholder write to named XAML elements.
        InitializeComponent();
        ApplyStationChrome();
        SetSearchPlaceholder();
        // The queue loads when the control is loaded, not in the constructor. A control removed
        // and added back to the visual tree raises Loaded again and reloads.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Writes the static guide texts for the station. LoadAsync can later replace IncentiveHint
    /// with a non-blank hint from the server.
    /// </summary>
    private void ApplyStationChrome()
    {
        if (_station == "mesin")
        {
            IncentiveHint.Text =
                "Antrean mesin: bordir fisik per ukuran setelah semua desain file mesin selesai.";
            StationGuideTitle.Text = "Apa yang dikerjakan di Antrean mesin?";
            StationGuideBody.Text =
                "1) Lihat referensi gambar desain, 2) Bordir sesuai ukuran, 3) Input pcs yang sudah selesai, 4) Tandai selesai mesin (invoice).";
            return;
        }

        IncentiveHint.Text =
            "Antrean desain: ubah PNG/JPG dari sales menjadi file mesin bordir. Insentif hanya untuk desain baru.";
        StationGuideTitle.Text = "Apa yang dikerjakan di Antrean desain?";
        StationGuideBody.Text =
            "1) Lihat/unduh gambar PNG dari sales, 2) Buat file mesin bordir, 3) Upload & tandai selesai. Setelah semua posisi selesai, invoice masuk Antrean mesin.";
    }

    /// <summary>
    /// Imitates a placeholder: grey text while the box is empty and unfocused, dark text while
    /// editing. Setting Text here raises TextChanged, which SearchBox_TextChanged ignores while the
    /// text equals the placeholder.
    /// </summary>
    private void SetSearchPlaceholder()
    {
        SearchBox.Text = SearchPlaceholder;
        SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
        SearchBox.GotFocus += (_, _) =>
        {
            // The box is cleared only if it still shows the placeholder, so a real search term
            // survives refocusing. Clearing it raises TextChanged with an empty term, which shows
            // the full list.
            if (SearchBox.Text == SearchPlaceholder)
            {
                SearchBox.Text = string.Empty;
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39));
            }
        };
        SearchBox.LostFocus += (_, _) =>
        {
            // Whitespace-only input is also replaced by the placeholder. ApplyFilter would treat
            // it as no search anyway.
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = SearchPlaceholder;
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            }
        };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This skip stops the placeholder from filtering the list when LostFocus puts it back.
        if (SearchBox.Text == SearchPlaceholder)
        {
            return;
        }

        ApplyFilter();
    }

    private void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseDetail();

    private async void Work_Click(object sender, RoutedEventArgs e)
    {
        // Each card button carries its view model in Tag. The property pattern matches only a
        // non-null SpkId, so a card without an SPK does nothing when clicked.
        if (sender is Button { Tag: BordirCardVm { SpkId: { } spkId } })
        {
            await OpenWorkAsync(spkId);
        }
    }

    private async void ViewSpk_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: BordirCardVm { SpkId: { } spkId } })
        {
            await OpenSpkPreviewAsync(spkId);
        }
    }

    private async void ViewOpenSpk_Click(object sender, RoutedEventArgs e)
    {
        // This footer button works on the SPK in the open panel, not on a queue card, so it needs
        // the panel to be open first.
        if (_openSpkId is not { } spkId)
        {
            MessageBox.Show("Buka panel kerja dulu.", "Bravatix");
            return;
        }

        await OpenSpkPreviewAsync(spkId);
    }

    /// <summary>
    /// Fetches the SPK fresh on every call and shows it as a modal preview owned by this window.
    /// Errors become a message box, because the async void click handlers that call this have no
    /// caller to pass them to.
    /// </summary>
    private async Task OpenSpkPreviewAsync(int spkId)
    {
        try
        {
            var spk = await App.Api.GetSpkAsync(spkId);
            var preview = new SpkPrintPreviewWindow(spk, spk.EditLayout)
            {
                Owner = Window.GetWindow(this)
            };
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    /// <summary>
    /// Sends every filled machine-size box in one pass. Each box is a separate API call, made in
    /// dictionary order over a copy of the entries.
    /// </summary>
    private async void SaveProgress_Click(object sender, RoutedEventArgs e)
    {
        if (_openSpkId is not { } spkId)
        {
            return;
        }

        try
        {
            decimal added = 0;
            ProductionWorkResponse? work = null;
            foreach (var (size, box) in _incrementBoxes.ToList())
            {
                // Blank, unparsable, zero or negative entries are skipped silently. For example,
                // boxes holding "5", "" and "-2" send only 5.
                if (!TryParseQty(box.Text, out var increment) || increment <= 0)
                {
                    continue;
                }

                // A box is cleared only after its own call succeeds. If a later call throws, the
                // earlier sizes are already saved and cleared, and the remaining boxes keep their
                // text. Each call returns the updated work, and only the last response is kept.
                work = await App.Api.SaveSpkMesinCellAsync(spkId, size, increment, null, false);
                box.Text = string.Empty;
                added += increment;
            }

            // When nothing was sent, the panel is left as it is and only the message appears.
            if (work is not null)
            {
                RenderWork(work);
            }

            // An added total of 0 shows the plain saved message. Otherwise the sum is formatted,
            // for example 2.5 plus 3 shows "+5,5 pcs".
            MessageBox.Show(added <= 0
                ? "Progres invoice tersimpan."
                : $"Progres disimpan (+{FormatQty(added)} pcs).", "Bravatix");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    private async void FinishBordir_Click(object sender, RoutedEventArgs e)
    {
        if (_openSpkId is not { } spkId)
        {
            return;
        }

        // The prompt names the invoice, falls back to the SPK number, and then to a generic phrase
        // when no work has been rendered.
        var invoice = _openWork?.Spk.Invoice ?? _openWork?.Spk.SpkNumber ?? "invoice ini";
        if (MessageBox.Show($"Tandai mesin bordir invoice {invoice} selesai?", "Bravatix",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await App.Api.CompleteBordirMesinAsync(spkId);
            MessageBox.Show("Mesin bordir selesai.", "Bravatix");
            // The panel is closed before reloading. LoadAsync reopens whatever _openSpkId holds,
            // and the finished SPK should no longer be shown.
            CloseDetail();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    /// <summary>
    /// Fetches the "bordir" queue page for this station and replaces _allItems with card view
    /// models. It then updates the three counters, re-applies the current search and reopens the
    /// open SPK. On failure the list is unbound and the error text appears in the empty panel,
    /// while the detail panel is left untouched.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            CountText.Text = "Memuat…";
            var page = await App.Api.GetProductionQueuePageAsync("bordir", _station);

            _allItems = page.Items.Select(i => new BordirCardVm(i)).ToList();
            // Counters use N0 in id-ID, so 1500 shows as "1.500".
            StatQueue.Text = page.Stats.Queue.ToString("N0", IdCulture);
            StatInProgress.Text = page.Stats.InProgress.ToString("N0", IdCulture);
            StatDoneToday.Text = page.Stats.DoneToday.ToString("N0", IdCulture);
            // The server hint replaces the station text only when it is non-blank. Otherwise the
            // text set by ApplyStationChrome stays.
            if (!string.IsNullOrWhiteSpace(page.IncentiveHint))
            {
                IncentiveHint.Text = page.IncentiveHint;
            }

            // Filtering right after the load keeps the user's search applied to the new data.
            ApplyFilter();

            // Reopening fetches the work again, so after any reload the panel shows the server's
            // current state for that SPK. Callers that remove an SPK from the queue call
            // CloseDetail first to avoid reopening it.
            if (_openSpkId is { } openSpkId)
            {
                await OpenWorkAsync(openSpkId);
            }
        }
        catch (Exception ex)
        {
            CountText.Text = "Gagal memuat";
            EmptyPanel.Visibility = Visibility.Visible;
            EmptyText.Text = ex.Message;
            QueueList.ItemsSource = null;
        }
    }

    /// <summary>
    /// Builds the visible list from _allItems, the trimmed lower-cased search term and four card
    /// fields. It also updates the count line and the empty-state message. For example, "  ABC "
    /// becomes "abc" and matches any card whose title, customer, services or progress line contains
    /// it in any case.
    /// </summary>
    private void ApplyFilter()
    {
        var term = SearchBox.Text == SearchPlaceholder
            ? string.Empty
            : SearchBox.Text.Trim().ToLowerInvariant();

        IEnumerable<BordirCardVm> filtered = _allItems;
        if (!string.IsNullOrWhiteSpace(term))
        {
            filtered = _allItems.Where(item =>
                Contains(item.DisplayTitle, term) ||
                Contains(item.Customer, term) ||
                Contains(item.Services, term) ||
                Contains(item.ProgressLine, term));
        }

        // The filter is turned into a list once, so the binding, the count and the empty check all
        // use the same items.
        var list = filtered.ToList();
        QueueList.ItemsSource = list;
        var stationWord = _station == "mesin" ? "invoice di antrean mesin bordir" : "invoice di antrean desain bordir";
        CountText.Text = $"{list.Count} {stationWord}";
        EmptyPanel.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty message is always set, but it only shows when the list is empty. A blank term
        // gets the station's empty-queue message, and a real term gets the no-results message.
        EmptyText.Text = string.IsNullOrWhiteSpace(term)
            ? (_station == "mesin"
                ? "Antrean mesin kosong — selesaikan desain file dulu di Antrean desain."
                : "Antrean desain kosong — belum ada SPK bordir dari sales/desain.")
            : "Tidak ada hasil untuk pencarian ini.";
    }

    /// <summary>
    /// Null or blank fields never match. Both sides are lower-cased with the invariant culture, so
    /// the match ignores letter case.
    /// </summary>
    private static bool Contains(string value, string term)
        => !string.IsNullOrWhiteSpace(value) && value.ToLowerInvariant().Contains(term);

    /// <summary>
    /// Clears the open SPK, its work and the size boxes, and collapses the detail column to width
    /// 0. After this call LoadAsync no longer reopens a panel, and the footer handlers return
    /// early.
    /// </summary>
    private void CloseDetail()
    {
        _openSpkId = null;
        _openWork = null;
        _incrementBoxes.Clear();
        DetailCol.Width = new GridLength(0);
        DetailPanel.Visibility = Visibility.Collapsed;
        DetailContent.Children.Clear();
    }

    /// <summary>
    /// Sets _openSpkId before the await, so a reload during loading still refers to this SPK. It
    /// shows a loading line and disables both footer buttons until RenderWork decides their state.
    /// On error it shows the message in red, leaves the buttons disabled and keeps _openSpkId, so
    /// the next LoadAsync tries again.
    /// </summary>
    private async Task OpenWorkAsync(int spkId)
    {
        _openSpkId = spkId;
        // Opening widens the detail column to 620, and CloseDetail sets it back to 0.
        DetailCol.Width = new GridLength(620);
        DetailPanel.Visibility = Visibility.Visible;
        DetailTitle.Text = "…";
        DetailSubtitle.Text = string.Empty;
        DetailContent.Children.Clear();
        DetailContent.Children.Add(new TextBlock
        {
            Text = "Memuat detail…",
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
        });
        FinishBordirBtn.IsEnabled = false;
        SaveProgressBtn.IsEnabled = false;

        try
        {
            var work = await App.Api.GetProductionWorkAsync(spkId, "bordir", _station);
            RenderWork(work);
        }
        catch (Exception ex)
        {
            DetailContent.Children.Clear();
            DetailContent.Children.Add(new TextBlock
            {
                Text = ex.Message,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    /// <summary>
    /// Rebuilds the whole detail panel from one work response. It is called after opening and after
    /// every successful action that returns or refetches work. Every card is created again, so text
    /// typed in any box and not yet saved is lost. The design station lists DesainRows, the machine
    /// station shows a reference strip and then Rows, and both end with the job summary when there
    /// are jobs.
    /// </summary>
    private void RenderWork(ProductionWorkResponse work)
    {
        _openWork = work;
        // The old boxes are dropped before the machine cards register new ones, so
        // SaveProgress_Click only sees boxes that are on screen.
        _incrementBoxes.Clear();
        DetailContent.Children.Clear();

        DetailTitle.Text = work.Spk.Invoice ?? work.Spk.SpkNumber ?? "—";
        DetailSubtitle.Text = work.Spk.Customer ?? string.Empty;

        var isMesin = _station == "mesin";
        PanelHeading.Text = isMesin ? "Panel kerja mesin bordir" : "Panel kerja desain file";
        DetailFooter.Visibility = isMesin ? Visibility.Visible : Visibility.Collapsed;
        SaveProgressBtn.Visibility = isMesin ? Visibility.Visible : Visibility.Collapsed;
        FinishBordirBtn.Visibility = isMesin ? Visibility.Visible : Visibility.Collapsed;
        FinishBordirBtn.Content = "Selesai mesin (invoice)";
        // Completing the invoice needs both the machine station and the server's CanCompleteMesin
        // flag.
        FinishBordirBtn.IsEnabled = isMesin && work.Actions.CanCompleteMesin;
        // Saving progress is enabled for every machine panel, even when all sizes are done and no
        // box exists. In that case SaveProgress_Click just shows the plain saved message.
        SaveProgressBtn.IsEnabled = isMesin;

        if (!isMesin)
        {
            DetailContent.Children.Add(Muted(
                "Tugas: ubah gambar sales (PNG/JPG) menjadi file format mesin bordir, lalu upload per posisi."));

            // Counts design rows that are not done, using the case-insensitive IsDone. For
            // example, 3 rows with 1 done give "(2 belum)", and none pending gives "(selesai)".
            var pendingDesain = work.DesainRows.Count(r => !IsDone(r.Status));
            DetailContent.Children.Add(SectionTitle(
                "Desain file mesin (per posisi)",
                pendingDesain > 0 ? $"({pendingDesain} belum)" : "(selesai)",
                10));

            if (work.DesainRows.Count == 0)
            {
                DetailContent.Children.Add(Muted("Tidak ada baris desain pada invoice ini."));
            }
            else
            {
                foreach (var row in work.DesainRows)
                {
                    DetailContent.Children.Add(BuildDesainCard(work.Spk.Id, row));
                }
            }

            DetailContent.Children.Add(Muted(
                "Setelah semua desain file selesai, invoice masuk Antrean mesin."));
        }
        else
        {
            DetailContent.Children.Add(Muted(
                "Tugas: bordir kaos/bahan sesuai ukuran. Gambar di bawah hanya referensi desain."));
            DetailContent.Children.Add(BuildMesinReferenceStrip(work));

            // In the machine panel, a pending count of zero passes null, so SectionTitle shows the
            // heading without a suffix.
            var pending = work.Rows.Count(r => !IsDone(r.Status));
            DetailContent.Children.Add(SectionTitle(
                "Mesin bordir (per ukuran)",
                pending > 0 ? $"({pending} belum)" : null,
                10));

            if (work.Rows.Count == 0)
            {
                DetailContent.Children.Add(Muted("Tidak ada baris bordir pada invoice ini."));
            }
            else
            {
                foreach (var row in work.Rows)
                {
                    DetailContent.Children.Add(BuildMesinCard(work.Spk.Id, row));
                }
            }
        }

        // The summary block is added for both stations, but only when the response has jobs.
        if (work.Jobs.Count > 0)
        {
            var jobsHost = new StackPanel();
            jobsHost.Children.Add(new TextBlock
            {
                Text = "Rincian baris SPK",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                Margin = new Thickness(0, 0, 0, 6)
            });
            foreach (var job in work.Jobs)
            {
                // Service is preferred over Name. A job with both null still gets a line, because
                // concatenating null in C# yields an empty string.
                var line = job.Service ?? job.Name;
                if (!string.IsNullOrWhiteSpace(job.Placement))
                {
                    line += $" ({job.Placement})";
                }

                // Each line ends with the formatted quantity, for example "X (Y), 12 pcs" or "X,
                // 2,5 pcs".
                line += $", {FormatQty(job.Quantity)} pcs";
                jobsHost.Children.Add(new TextBlock
                {
                    Text = line,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                    Margin = new Thickness(0, 0, 0, 2),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            DetailContent.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 12, 0, 0),
                Child = jobsHost
            });
        }
    }

    /// <summary>
    /// Runs after a design row is marked complete. It refetches the work and checks whether every
    /// design row is now done. The Count &gt; 0 guard is needed because All returns true for an
    /// empty list. When all are done the SPK has moved on, so the panel is closed before reloading.
    /// Otherwise the panel is re-rendered, and the reload refreshes the queue counts and cards.
    /// </summary>
    private async Task RefreshDesainAfterActionAsync(int spkId)
    {
        try
        {
            var refreshed = await App.Api.GetProductionWorkAsync(spkId, "bordir", _station);
            if (refreshed.DesainRows.Count > 0 && refreshed.DesainRows.All(r => IsDone(r.Status)))
            {
                MessageBox.Show("Semua desain file selesai — invoice masuk Antrean mesin.", "Bravatix");
                CloseDetail();
                await LoadAsync();
                return;
            }

            RenderWork(refreshed);
            await LoadAsync();
        }
        catch
        {
            MessageBox.Show("Desain selesai — invoice masuk Antrean mesin.", "Bravatix");
            CloseDetail();
            await LoadAsync();
        }
    }

    /// <summary>
    /// Returns the row's preview URL, or null when it is blank.
    /// </summary>
    private string? ResolvePreviewUrl(BordirDesainRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.PreviewUrl))
        {
            return row.PreviewUrl;
        }

        return null;
    }

    /// <summary>
    /// Builds the preview section of a design card. It shows a clickable image when the URL loads,
    /// or a text note otherwise. A URL whose image cannot be created falls through to the same note
    /// as a missing URL. hasHandoffFile then picks between the "file exists but no image preview"
    /// wording and the "nothing from sales yet" wording.
    /// </summary>
    private UIElement BuildPreviewBlock(string? previewUrl, string title, bool hasHandoffFile)
    {
        var host = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        host.Children.Add(new TextBlock
        {
            Text = "Logo / file desain",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 33, 182)),
            Margin = new Thickness(0, 0, 0, 4)
        });

        if (!string.IsNullOrWhiteSpace(previewUrl))
        {
            // NativeImageLoader can return null, so the image path is used only when an element
            // comes back.
            var image = NativeImageLoader.CreateImage(previewUrl, 720);
            if (image is not null)
            {
                image.MaxHeight = 180;
                image.Stretch = Stretch.Uniform;
                image.HorizontalAlignment = HorizontalAlignment.Left;
                image.Cursor = Cursors.Hand;
                var url = previewUrl;
                // Clicking creates a second image with a larger argument and shows it in a modal
                // window owned by this one. If that second load returns null, the click does
                // nothing.
                image.MouseLeftButtonUp += (_, _) =>
                {
                    var full = NativeImageLoader.CreateImage(url, 1400);
                    if (full is null)
                    {
                        return;
                    }

                    var viewer = new Window
                    {
                        Title = title,
                        Width = 720,
                        Height = 560,
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Background = Brushes.White,
                        Content = new Border
                        {
                            Padding = new Thickness(12),
                            Child = full
                        }
                    };
                    viewer.ShowDialog();
                };

                host.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6),
                    Child = image
                });
                host.Children.Add(new TextBlock
                {
                    Text = "Ketuk gambar untuk perbesar, mockup baju: Lihat SPK full",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                return host;
            }
        }

        host.Children.Add(new TextBlock
        {
            Text = hasHandoffFile
                ? "File ada, tapi preview gambar tidak tersedia (bukan PNG/JPG). Pakai tombol unduh."
                : "Belum ada logo/file desain dari sales. Mockup baju bisa dilihat lewat Lihat SPK full.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            TextWrapping = TextWrapping.Wrap
        });
        return host;
    }

    /// <summary>
    /// Collects at most four reference thumbnails for the machine panel. It tries design-row
    /// previews first and uses job previews only when no design row has one. With no URL at all it
    /// returns a muted note instead of an empty strip.
    /// </summary>
    private UIElement BuildMesinReferenceStrip(ProductionWorkResponse work)
    {
        var thumbs = new List<(string Title, string Url)>();
        foreach (var row in work.DesainRows)
        {
            var url = ResolvePreviewUrl(row);
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            thumbs.Add((row.Label ?? $"Job #{row.JobId}", url));
            // The limit of four is checked after adding, so at most four URLs reach the strip.
            if (thumbs.Count >= 4)
            {
                break;
            }
        }

        // Job previews are a fallback only, so one design-row preview is enough to skip every job
        // preview.
        if (thumbs.Count == 0)
        {
            foreach (var job in work.Jobs)
            {
                if (string.IsNullOrWhiteSpace(job.PreviewUrl))
                {
                    continue;
                }

                thumbs.Add((job.Service ?? job.Name ?? $"Job #{job.Id}", job.PreviewUrl));
                if (thumbs.Count >= 4)
                {
                    break;
                }
            }
        }

        if (thumbs.Count == 0)
        {
            return Muted("Tidak ada preview gambar referensi untuk invoice ini.");
        }

        var strip = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        strip.Children.Add(new TextBlock
        {
            Text = "Referensi desain",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(91, 33, 182)),
            Margin = new Thickness(0, 0, 8, 6),
            VerticalAlignment = VerticalAlignment.Center
        });

        // A thumbnail whose image returns null is skipped after it was counted. The strip can
        // therefore show fewer than four images, or only its heading.
        foreach (var (title, url) in thumbs)
        {
            var image = NativeImageLoader.CreateImage(url, 240);
            if (image is null)
            {
                continue;
            }

            // Images are set to 72 pixels inside 76-pixel clipped borders, and UniformToFill crops
            // them to a square instead of letterboxing.
            image.Width = 72;
            image.Height = 72;
            image.Stretch = Stretch.UniformToFill;
            image.Cursor = Cursors.Hand;
            // The tuple's url and title are captured for each loop iteration, so each thumbnail
            // opens its own full-size image under its own title.
            image.MouseLeftButtonUp += (_, _) =>
            {
                var full = NativeImageLoader.CreateImage(url, 1400);
                if (full is null)
                {
                    return;
                }

                var viewer = new Window
                {
                    Title = title,
                    Width = 720,
                    Height = 560,
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Brushes.White,
                    Content = new Border { Padding = new Thickness(12), Child = full }
                };
                viewer.ShowDialog();
            };

            strip.Children.Add(new Border
            {
                Width = 76,
                Height = 76,
                Margin = new Thickness(0, 0, 8, 8),
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Child = image,
                ToolTip = title
            });
        }

        return strip;
    }

    /// <summary>
    /// Builds one design card. It holds a badge from the done and reused flags, a header with label
    /// and placement, and the preview block. For rows not yet done it adds the saved-asset note,
    /// upload and two completion buttons, and for done rows an optional machine-file download. A
    /// handoff download button appears in both states whenever the row has a handoff file.
    /// </summary>
    private Border BuildDesainCard(int spkId, BordirDesainRow row)
    {
        var done = IsDone(row.Status);
        var card = new StackPanel();

        var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
        var badge = CreateKindBadge(done, row.Reused);
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        head.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    // Rows without a label are titled by job id, the same fallback used in the
                    // preview and the reference strip.
                    Text = row.Label ?? $"Job #{row.JobId}",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold
                },
                new TextBlock
                {
                    Text = row.Placement ?? string.Empty,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    Visibility = string.IsNullOrWhiteSpace(row.Placement) ? Visibility.Collapsed : Visibility.Visible,
                    Margin = new Thickness(0, 2, 0, 0)
                }
            }
        });
        card.Children.Add(head);

        var previewUrl = ResolvePreviewUrl(row);
        card.Children.Add(BuildPreviewBlock(previewUrl, row.Label ?? $"Job #{row.JobId}", row.HasHandoffFile));

        // The saved-asset note is shown only while the row is still open, because it supports the
        // "design already exists" choice.
        if (row.AssetAvailable && !done)
        {
            card.Children.Add(new TextBlock
            {
                Text = "Asset tersimpan: " + row.AssetLabel,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(6, 95, 70)),
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        if (row.HasHandoffFile)
        {
            var handoffBtn = new Button
            {
                Content = "Unduh PNG desainer",
                Style = (Style)FindResource("BdGhostBtn"),
                Height = 30,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The save dialog suggests a PNG name built from the job id. Cancelling the dialog
            // returns before any request is made.
            handoffBtn.Click += async (_, _) =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Simpan PNG desainer",
                    FileName = $"desainer-job-{row.JobId}.png",
                    Filter = "PNG|*.png|Semua|*.*"
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    await App.Api.DownloadProductionHandoffFileAsync(row.JobId, dialog.FileName);
                    MessageBox.Show("File tersimpan.", "Bravatix");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            card.Children.Add(handoffBtn);
        }

        if (!done)
        {
            var uploadBtn = new Button
            {
                Content = "Upload file mesin",
                Style = (Style)FindResource("BdGhostBtn"),
                Height = 30,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 6)
            };
            uploadBtn.Click += async (_, _) =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "File mesin bordir",
                    Filter = "Semua|*.*"
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    // After uploading, the work is refetched and re-rendered but the queue is not
                    // reloaded. This refresh sets HasMachineFile, which enables the new-design
                    // completion button on the rebuilt card.
                    await App.Api.UploadBordirMachineFileAsync(row.JobId, dialog.FileName);
                    var refreshed = await App.Api.GetProductionWorkAsync(spkId, "bordir", _station);
                    RenderWork(refreshed);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            card.Children.Add(uploadBtn);

            // Completing as a new design is enabled only after a machine file exists for the row.
            var newBtn = new Button
            {
                Content = "Selesai (desain baru)",
                Style = (Style)FindResource("BdVioletBtn"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 4),
                IsEnabled = row.HasMachineFile
            };
            newBtn.Click += async (_, _) =>
            {
                try
                {
                    // reuse: false marks the row as a new design, and its badge later reads
                    // "Baru". The helper then closes the panel or re-renders it, depending on
                    // whether all rows are done.
                    await App.Api.CompleteBordirDesainAsync(row.JobId, reuse: false);
                    await RefreshDesainAfterActionAsync(spkId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            card.Children.Add(newBtn);

            // Completing by reuse is enabled only when the server reports a saved asset for the
            // row.
            var assetBtn = new Button
            {
                Content = "Desain sudah ada",
                Style = (Style)FindResource("BdGhostBtn"),
                Height = 30,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsEnabled = row.AssetAvailable
            };
            assetBtn.Click += async (_, _) =>
            {
                try
                {
                    // reuse: true marks the row as reusing an asset, and its badge later reads
                    // "Asset".
                    await App.Api.CompleteBordirDesainAsync(row.JobId, reuse: true);
                    await RefreshDesainAfterActionAsync(spkId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            card.Children.Add(assetBtn);
        }
        else if (row.HasMachineFileDownload)
        {
            var dl = new Button
            {
                Content = "Unduh file mesin",
                Style = (Style)FindResource("BdGhostBtn"),
                Height = 30,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            dl.Click += async (_, _) =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Simpan file mesin bordir",
                    FileName = $"mesin-job-{row.JobId}",
                    Filter = "Semua|*.*"
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    await App.Api.DownloadBordirMachineFileAsync(row.JobId, dialog.FileName);
                    MessageBox.Show("File tersimpan.", "Bravatix");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            card.Children.Add(dl);
        }

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = card
        };
    }

    /// <summary>
    /// Builds one per-size machine card with a status badge, a Target / Done / Remaining row, and
    /// input controls for sizes not yet done. Its box is registered in _incrementBoxes, so the
    /// footer save can send it together with other sizes. The card's own save sends only this size.
    /// </summary>
    private Border BuildMesinCard(int spkId, ProductionMatrixRow row)
    {
        var done = IsDone(row.Status);
        var card = new StackPanel();

        var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
        var badge = CreateStatusBadge(row.Status);
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        head.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    // The readable size label is preferred over the raw size key. The raw key is
                    // what the API calls receive.
                    Text = "Bordir " + (row.SizeLabel ?? row.Size),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold
                },
                new TextBlock
                {
                    Text = "Agregat pcs semua posisi ukuran ini",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    Margin = new Thickness(0, 2, 0, 0)
                }
            }
        });
        card.Children.Add(head);

        var stats = new Grid();
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        // Each StatCell gets its grid column index 0 to 2. Only the Remaining cell uses the amber
        // styling.
        stats.Children.Add(StatCell("Target", FormatQty(row.Target), "#111827", 0));
        stats.Children.Add(StatCell("Sudah", FormatQty(row.Done), "#6D28D9", 1));
        stats.Children.Add(StatCell("Sisa", FormatQty(row.Remaining), "#92400E", 2, amber: true));
        card.Children.Add(stats);

        if (done)
        {
            card.Children.Add(new TextBlock
            {
                Text = "Ukuran ini selesai — tidak perlu input lagi.",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(6, 95, 70)),
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        else
        {
            var incrementBox = new TextBox
            {
                Width = 90,
                Height = 32,
                Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // The box is registered under the raw size key, the same value SaveSpkMesinCellAsync
            // receives from both save paths.
            _incrementBoxes[row.Size] = incrementBox;

            var inputRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0)
            };
            inputRow.Children.Add(new TextBlock
            {
                Text = "Baru dibordir",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            inputRow.Children.Add(incrementBox);

            var addBtn = new Button
            {
                Content = "Simpan",
                Style = (Style)FindResource("BdGhostBtn"),
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0)
            };
            addBtn.Click += async (_, _) =>
            {
                // Accepts any positive decimal from TryParseQty. Empty, zero and negative input
                // show a prompt instead of calling the API.
                if (!TryParseQty(incrementBox.Text, out var increment) || increment <= 0)
                {
                    MessageBox.Show("Isi jumlah pcs yang baru dibordir (minimal 1).", "Bravatix");
                    return;
                }

                try
                {
                    // Sends only this size's increment. The returned work re-renders the whole
                    // panel, so unsaved text in other size boxes is discarded.
                    var work = await App.Api.SaveSpkMesinCellAsync(spkId, row.Size, increment, null, false);
                    RenderWork(work);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            inputRow.Children.Add(addBtn);

            var doneBtn = new Button
            {
                Content = "Tandai selesai",
                Style = (Style)FindResource("BdVioletBtn"),
                Height = 32
            };
            doneBtn.Click += async (_, _) =>
            {
                // The confirmation shows row.Remaining as captured when this card was built.
                if (MessageBox.Show(
                        $"Tandai semua sisa ({FormatQty(row.Remaining)} pcs) selesai untuk ukuran ini?",
                        "Bravatix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    // A null increment with the last flag set to true is the request used to mark
                    // the size's remainder done, as the confirmation prompt says.
                    var work = await App.Api.SaveSpkMesinCellAsync(spkId, row.Size, null, null, true);
                    RenderWork(work);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bravatix");
                }
            };
            inputRow.Children.Add(doneBtn);

            card.Children.Add(inputRow);
        }

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = card
        };
    }

    /// <summary>
    /// Builds a bold heading followed by an optional lighter suffix in the same TextBlock. A null
    /// or blank suffix is left out, with no trailing space.
    /// </summary>
    private static TextBlock SectionTitle(string title, string? pending, double topMargin = 0)
    {
        var tb = new TextBlock
        {
            Margin = new Thickness(0, topMargin, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        tb.Inlines.Add(new System.Windows.Documents.Run(title)
        {
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(76, 29, 149))
        });
        if (!string.IsNullOrWhiteSpace(pending))
        {
            tb.Inlines.Add(new System.Windows.Documents.Run($" {pending}")
            {
                FontSize = 11,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(124, 58, 237))
            });
        }

        return tb;
    }

    /// <summary>
    /// Small grey explanatory text used for hints and empty states in the panel.
    /// </summary>
    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// Maps a design row to one of three badges. An open row is grey "Belum". A done row is green,
    /// labelled "Baru" when not reused and "Asset" when reused.
    /// </summary>
    private static Border CreateKindBadge(bool isDone, bool reused)
    {
        string bg, fg, label;
        if (!isDone)
        {
            bg = "#F3F4F6";
            fg = "#4B5563";
            label = "Belum";
        }
        else if (!reused)
        {
            bg = "#D1FAE5";
            fg = "#065F46";
            label = "Baru";
        }
        else
        {
            bg = "#D1FAE5";
            fg = "#065F46";
            label = "Asset";
        }

        return Pill(label, bg, fg);
    }

    /// <summary>
    /// Maps a machine status to a label and colours. "done" gives green, "partial" gives amber, and
    /// any other value, including null, gives grey "Belum". These matches are case-sensitive,
    /// unlike IsDone.
    /// </summary>
    private static Border CreateStatusBadge(string status)
    {
        string bg, fg, label = status switch
        {
            "done" => "Selesai",
            "partial" => "Sebagian",
            _ => "Belum"
        };

        (bg, fg) = status switch
        {
            "done" => ("#D1FAE5", "#065F46"),
            "partial" => ("#FEF3C7", "#92400E"),
            _ => ("#F3F4F6", "#4B5563")
        };

        return Pill(label, bg, fg);
    }

    /// <summary>
    /// Builds a rounded label with colours parsed from hex strings by a new BrushConverter. Every
    /// caller in this class passes literal hex values.
    /// </summary>
    private static Border Pill(string label, string bg, string fg) => new()
    {
        Background = (SolidColorBrush)new BrushConverter().ConvertFrom(bg)!,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8, 3, 8, 3),
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(8, 0, 0, 0),
        Child = new TextBlock
        {
            Text = label,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(fg)!
        }
    };

    /// <summary>
    /// Builds one cell of the three-column statistics grid, with the label in upper case above the
    /// value. The margins leave a 3-pixel inset on inner edges only, so columns 0, 1 and 2 get left
    /// and right insets of 0/3, 3/3 and 3/0. That makes 6-pixel gaps between cells and none at the
    /// outer edges.
    /// </summary>
    private static Border StatCell(string label, string value, string valueHex, int col, bool amber = false)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = amber
                ? new SolidColorBrush(Color.FromRgb(146, 64, 14))
                : new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(valueHex)!,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });

        var border = new Border
        {
            Background = amber
                ? new SolidColorBrush(Color.FromRgb(255, 248, 235))
                : new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 8, 6, 8),
            Margin = new Thickness(col == 0 ? 0 : 3, 0, col == 2 ? 0 : 3, 0),
            Child = stack
        };
        Grid.SetColumn(border, col);
        return border;
    }

    /// <summary>
    /// The comparison ignores letter case, and null counts as not done.
    /// </summary>
    private static bool IsDone(string? status)
        => string.Equals(status, "done", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses a quantity with grouping separators disallowed, trying id-ID first and then the
    /// invariant culture. For example, "1,5" parses as 1.5 in id-ID. "1.5" fails in id-ID, where
    /// the dot is only a grouping mark, and then parses as 1.5 invariantly. A leading sign is
    /// allowed, so "-3" parses, and callers reject values of 0 or less themselves.
    /// </summary>
    private static bool TryParseQty(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, IdCulture, out value) ||
               decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
    }

    private static string FormatQty(decimal value)
    {
        // "0.##" keeps at most two decimals and drops trailing zeros, so 3 shows "3", 2.5 shows
        // "2,5" and 1.234 shows "1,23".
        var text = value.ToString("0.##", IdCulture);
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        return "0";
    }
}
