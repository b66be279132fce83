/*
 * A WPF bug-report screen with three panels: a list, a create form and a detail view, switched by
 * ShowPanel. LoadListAsync fetches summaries from App.Api, filtered by _statusFilter, and refills
 * the bound collection in place. Creating a report sends the title, body, location and up to five
 * pending file paths, then opens the returned detail without a second fetch. RenderDetail builds
 * the detail view, including status badge colours, manage buttons gated by CanManage, and
 * attachment buttons that open http/https URLs in the shell. _busy keeps create and status-change
 * requests from overlapping, and _openId records which report the detail panel shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views
{
    public partial class BugReportModuleView : UserControl
    {
        /// <summary>
        /// Choices for the location combo box, added in this order by the constructor. Index 0 is
        /// selected by default and again whenever the create form is reset, and the selected string
        /// is sent unchanged to CreateBugReportAsync.
        /// </summary>
        private static readonly string[] LocationOptions =
        [
            "Penjualan/POS",
            "Penjualan/Marketplace",
            "Penjualan/Order",
            "Akuntansi",
            "SPK / Studio",
            "Logistik",
            "Produksi",
            "Desainer",
            "Marketing",
            "Absensi",
            "Lainnya",
        ];

        /// <summary>
        /// Bound to ReportList once in the constructor. LoadListAsync clears and refills this same
        /// instance, so the binding never needs resetting.
        /// </summary>
        private readonly ObservableCollection<BugReportSummary> _items = new();
        /// <summary>
        /// Local paths queued for the next report. AddPending caps the list at five and skips
        /// case-insensitive duplicates. It is cleared only when the create form is opened, not
        /// after a submit.
        /// </summary>
        private readonly List<string> _pendingFiles = new();
        /// <summary>
        /// Null means no filter; this comes from the All button or any unrecognised button name.
        /// Otherwise it holds the status key sent to GetBugReportsAsync.
        /// </summary>
        private string? _statusFilter;
        /// <summary>
        /// Refreshed from both the list response and each detail response.
        /// </summary>
        private bool _canManage;
        /// <summary>
        /// Id of the report shown in the detail panel, or null once the user returns to the list.
        /// The status buttons do nothing while it is null.
        /// </summary>
        private int? _openId;
        /// <summary>
        /// True while a create or status-change request is running; those handlers return early, so
        /// a double click cannot send a second request. List loading and detail opening do not
        /// check it.
        /// </summary>
        private bool _busy;

        public BugReportModuleView()
        {
            InitializeComponent();
            // Binding before any load means later Clear/Add calls on _items show up directly in
            // the list.
            ReportList.ItemsSource = _items;

            foreach (var loc in LocationOptions)
                CreateLocation.Items.Add(loc);
            CreateLocation.SelectedIndex = 0;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await LoadListAsync();
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            await LoadListAsync();
        }

        /// <summary>
        /// Maps the clicked button's Name to a status key. Clicking FilterRead, for example, sets
        /// "read", gives only FilterRead the Tag "on", clears the Tag on the other four buttons and
        /// reloads.
        /// </summary>
        private async void OnFilterClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            _statusFilter = btn.Name switch
            {
                nameof(FilterSubmitted) => "submitted",
                nameof(FilterRead) => "read",
                nameof(FilterProgress) => "in_progress",
                nameof(FilterResolved) => "resolved",
                _ => null
            };

            foreach (var b in new[] { FilterAll, FilterSubmitted, FilterRead, FilterProgress, FilterResolved })
                b.Tag = ReferenceEquals(b, btn) ? "on" : null;

            await LoadListAsync();
        }

        /// <summary>
        /// Resets every field and the pending file queue before showing the form, so a previous
        /// draft never carries over.
        /// </summary>
        private void OnCreateClick(object sender, RoutedEventArgs e)
        {
            _pendingFiles.Clear();
            CreateTitle.Text = "";
            CreateBody.Text = "";
            CreateLocation.SelectedIndex = 0;
            CreateError.Visibility = Visibility.Collapsed;
            RefreshPendingFilesUi();
            ShowPanel(create: true);
        }

        /// <summary>
        /// Reloads after leaving the detail panel so status changes made there show in the list.
        /// </summary>
        private async void OnBackToListClick(object sender, RoutedEventArgs e)
        {
            _openId = null;
            ShowPanel(list: true);
            await LoadListAsync();
        }

        private async void OnReportCardClick(object sender, RoutedEventArgs e)
        {
            // The card's Tag must hold the report id; a missing or non-integer Tag is ignored.
            if (sender is not FrameworkElement fe || !int.TryParse(fe.Tag?.ToString(), out var id)) return;
            await OpenDetailAsync(id);
        }

        private void OnPickImagesClick(object sender, RoutedEventArgs e)
        {
            // The "Semua" entry allows any file type, so this filter only narrows the default
            // view. AddPending still applies the five-file cap.
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Gambar|*.jpg;*.jpeg;*.png;*.webp;*.gif|Semua|*.*",
            };
            if (dialog.ShowDialog() == true)
                AddPending(dialog.FileNames);
        }

        private void OnPickVideosClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Video|*.mp4;*.mov;*.webm;*.m4v|Semua|*.*",
            };
            if (dialog.ShowDialog() == true)
                AddPending(dialog.FileNames);
        }

        /// <summary>
        /// Title and body must be non-empty after trimming. Location may be null if nothing is
        /// selected. On success the created detail is passed as prefetch, so OpenDetailAsync skips
        /// the fetch. On failure the message appears in the create panel and the form keeps its
        /// input.
        /// </summary>
        private async void OnSubmitCreateClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            var title = CreateTitle.Text.Trim();
            var body = CreateBody.Text.Trim();
            var location = CreateLocation.SelectedItem as string;
            if (title.Length == 0 || body.Length == 0)
            {
                ShowCreateError("Judul dan pesan wajib diisi.");
                return;
            }

            _busy = true;
            try
            {
                var created = await App.Api.CreateBugReportAsync(title, body, location, _pendingFiles);
                await OpenDetailAsync(created.Id, created);
            }
            catch (Exception ex)
            {
                ShowCreateError(ex.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        private async void OnMarkProgressClick(object sender, RoutedEventArgs e)
        {
            if (_openId is not { } id || _busy) return;
            await ChangeStatusAsync(id, "in_progress");
        }

        private async void OnResolveClick(object sender, RoutedEventArgs e)
        {
            if (_openId is not { } id || _busy) return;
            await ChangeStatusAsync(id, "resolved");
        }

        /// <summary>
        /// Renders the detail the server returns, so the badge and buttons reflect the server's
        /// state rather than the requested status. _openId is left unchanged.
        /// </summary>
        private async Task ChangeStatusAsync(int id, string status)
        {
            _busy = true;
            DetailError.Visibility = Visibility.Collapsed;
            try
            {
                var updated = await App.Api.UpdateBugReportStatusAsync(id, status);
                RenderDetail(updated);
            }
            catch (Exception ex)
            {
                DetailError.Text = ex.Message;
                DetailError.Visibility = Visibility.Visible;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// On failure the existing items and the ListEmpty visibility stay as they were, and only
        /// the error text is shown.
        /// </summary>
        private async Task LoadListAsync()
        {
            ListError.Visibility = Visibility.Collapsed;
            try
            {
                var resp = await App.Api.GetBugReportsAsync(_statusFilter);
                _canManage = resp.CanManage;
                _items.Clear();
                foreach (var item in resp.Items)
                    _items.Add(item);
                ListEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ListError.Text = ex.Message;
                ListError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Uses prefetch when given, otherwise fetches by id. Errors go to a message box, and the
        /// panel shown before the call stays visible.
        /// </summary>
        private async Task OpenDetailAsync(int id, Models.BugReportDetail? prefetch = null)
        {
            DetailError.Visibility = Visibility.Collapsed;
            try
            {
                var detail = prefetch ?? await App.Api.GetBugReportAsync(id);
                _openId = detail.Id;
                _canManage = detail.CanManage;
                RenderDetail(detail);
                ShowPanel(detail: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Bug Report");
            }
        }

        private void RenderDetail(BugReportDetail detail)
        {
            // Removes every "BR-" regardless of case, so a PublicCode of "BR-0042" becomes
            // "Laporan Bug #0042", while the header keeps the full code.
            DetailCodeTitle.Text = "Laporan Bug #" + detail.PublicCode.Replace("BR-", "", StringComparison.OrdinalIgnoreCase);
            DetailHeaderTitle.Text = detail.PublicCode;
            DetailEditedAgo.Text = string.IsNullOrWhiteSpace(detail.UpdatedAgo) ? "" : "diedit " + detail.UpdatedAgo;
            DetailReporterChip.Text = "Pelapor: " + (detail.ReporterName ?? "—");
            DetailDateChip.Text = "Tanggal: " + FormatDate(detail.CreatedAt);
            DetailLocationPill.Text = "Lokasi bug: " + (string.IsNullOrWhiteSpace(detail.Location) ? "—" : detail.Location);
            DetailBody.Text = detail.Body;

            // A null status becomes "", which falls to the default label and the last badge
            // branch, the same as any unknown value.
            var status = (detail.Status ?? string.Empty).ToLowerInvariant();
            DetailStatusBadgeText.Text = status switch
            {
                "resolved" => "diselesaikan",
                "in_progress" => "diproses",
                "read" => "dibaca",
                _ => "baru"
            };
            ApplyStatusBadge(status);

            DetailResolvedChip.Visibility = status == "resolved" ? Visibility.Visible : Visibility.Collapsed;
            // The chip text comes from the server's StatusLabel; the chip is only visible for
            // resolved reports.
            DetailResolvedChipText.Text = detail.StatusLabel;

            // Mark-in-progress needs manage rights and a status of submitted or read. Resolve
            // shows for any non-resolved status, including unknown ones.
            BtnMarkProgress.Visibility = detail.CanManage && (status == "submitted" || status == "read")
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnResolve.Visibility = detail.CanManage && status != "resolved"
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Attachments are rebuilt on every render, so re-rendering after a status change never
            // duplicates buttons.
            DetailAttachments.Children.Clear();
            if (detail.Attachments.Count == 0)
            {
                DetailAttachments.Children.Add(new TextBlock
                {
                    Text = "Tidak ada lampiran.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                });
            }
            else
            {
                foreach (var att in detail.Attachments)
                {
                    // Any kind other than "video", in any case, is labelled as an image.
                    var kindLabel = string.Equals(att.Kind, "video", StringComparison.OrdinalIgnoreCase) ? "Video" : "Gambar";
                    var label = new Button
                    {
                        Content = kindLabel + ", " + Truncate(att.OriginalName, 28),
                        Margin = new Thickness(0, 0, 8, 8),
                        Padding = new Thickness(14, 8, 14, 8),
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                        BorderThickness = new Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = att.Url,
                    };
                    // The handler uses the URL captured from att rather than reading Tag back.
                    label.Click += (_, _) => OpenAttachment(att.Url);
                    // Replaces the default button chrome. Background and Padding are bound through
                    // the template, so the values set on each button still take effect.
                    label.Template = AttachmentButtonTemplate();
                    DetailAttachments.Children.Add(label);
                }
            }

            DetailActivities.ItemsSource = detail.Activities;
        }

        /// <summary>
        /// Resolved and read share one colour set. Every other status, including empty, takes the
        /// last branch.
        /// </summary>
        private void ApplyStatusBadge(string status)
        {
            if (status == "resolved")
            {
                DetailStatusBadge.Background = new SolidColorBrush(Color.FromRgb(236, 253, 245));
                DetailStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(110, 231, 183));
                DetailStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
            }
            else if (status == "in_progress")
            {
                DetailStatusBadge.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
                DetailStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));
                DetailStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216));
            }
            else if (status == "read")
            {
                DetailStatusBadge.Background = new SolidColorBrush(Color.FromRgb(236, 253, 245));
                DetailStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(110, 231, 183));
                DetailStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
            }
            else
            {
                DetailStatusBadge.Background = new SolidColorBrush(Color.FromRgb(255, 247, 237));
                DetailStatusBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 186, 116));
                DetailStatusBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(194, 65, 12));
            }
        }

        /// <summary>
        /// Builds a new template on each call with FrameworkElementFactory: a rounded Border that
        /// takes its background and padding from the button and centres the content.
        /// </summary>
        private static ControlTemplate AttachmentButtonTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            root.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            root.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(content);

            return new ControlTemplate(typeof(Button)) { VisualTree = root };
        }

        /// <summary>
        /// Stops at five entries, and skipped duplicates do not count toward the cap. With three
        /// queued and four new distinct paths picked, only the first two are added and the rest are
        /// dropped without notice.
        /// </summary>
        private void AddPending(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                if (_pendingFiles.Count >= 5) break;
                if (!_pendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                    _pendingFiles.Add(path);
            }
            RefreshPendingFilesUi();
        }

        /// <summary>
        /// Rebuilds every row from _pendingFiles. Each remove handler captures its own path,
        /// removes it and rebuilds again. If the resource is not found, the style is null.
        /// </summary>
        private void RefreshPendingFilesUi()
        {
            CreateFileList.Items.Clear();
            foreach (var path in _pendingFiles)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var remove = new Button
                {
                    Content = "Hapus",
                    Style = TryFindResource("BrGhostBtn") as Style,
                    Height = 30,
                    Padding = new Thickness(10, 0, 10, 0),
                    Tag = path,
                };
                // Docking the button right before adding the TextBlock lets the file name fill the
                // remaining width and trim with an ellipsis.
                DockPanel.SetDock(remove, Dock.Right);
                remove.Click += (_, _) =>
                {
                    _pendingFiles.Remove(path);
                    RefreshPendingFilesUi();
                };
                row.Children.Add(remove);
                row.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(path),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                CreateFileList.Items.Add(row);
            }
        }

        /// <summary>
        /// All flags default to false, so each call shows only the panels named and collapses the
        /// rest.
        /// </summary>
        private void ShowPanel(bool list = false, bool create = false, bool detail = false)
        {
            ListPanel.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
            CreatePanel.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
            DetailPanel.Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowCreateError(string message)
        {
            CreateError.Text = message;
            CreateError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only absolute http or https URLs are launched, and anything else is ignored.
        /// UseShellExecute hands the URL to the system's default handler. Any launch exception is
        /// swallowed, so a failed open shows nothing.
        /// </summary>
        private static void OpenAttachment(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses with the invariant culture, converts to local time and formats as day/month/year.
        /// Null or unparsable input gives "—".
        /// </summary>
        private static string FormatDate(string? iso)
        {
            if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                return dt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("id-ID"));
            return "—";
        }

        /// <summary>
        /// Keeps max-1 characters plus an ellipsis, so the result is exactly max long. A
        /// 30-character name with max 28 becomes 27 characters and "…". Assumes value is non-null
        /// and max is at least 1.
        /// </summary>
        private static string Truncate(string value, int max) =>
            value.Length <= max ? value : value[..(max - 1)] + "…";
    }
}
