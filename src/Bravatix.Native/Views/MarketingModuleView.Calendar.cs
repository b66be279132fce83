/*
 * Builds the month grid for the marketing calendar and the pop-up that lists a day's content.
 * RenderCalendarAsync lays out 42 day cells, one button per real day, from the scheduled jobs in
 * _scheduled and the sent content in _uploadsByDay. Both are keyed by a "yyyy-MM-dd" day string.
 * Clicking a day updates _selectedDay and redraws. If that day has jobs or uploads, a modal dialog
 * opens listing them. Deleting one from the dialog asks for confirmation, cancels the schedule or
 * hides the history entry through App.Api, then closes the dialog and reloads the calendar.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using WinRT.Interop;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Colors = System.Windows.Media.Colors;
using IOPath = System.IO.Path;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using WpfCursors = System.Windows.Input.Cursors;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView
{
    private Task RenderCalendarAsync()
    {
        // Any earlier render's token is cancelled and replaced. A loop still holding the old token
        // then stops at its next per-cell check and returns without adding more cells.
        _calendarRenderCts?.Cancel();
        _calendarRenderCts = new CancellationTokenSource();
        var ct = _calendarRenderCts.Token;

        CalendarMonthTitle.Text = _calendarMonth.ToString("MMMM yyyy", new CultureInfo("id-ID"));
        CalendarDaysGrid.Children.Clear();

        var first = _calendarMonth;
        // Converts .NET's Sunday-first DayOfWeek into a Monday-first column index, which is also
        // the number of blank cells before day 1. For example, a month starting on Sunday (0) gets
        // (0+6)%7 = 6 blanks, Monday (1) gets 0, and Wednesday (3) gets 2.
        var leadBlanks = ((int)first.DayOfWeek + 6) % 7;
        var daysInMonth = DateTime.DaysInMonth(first.Year, first.Month);
        var byDay = _scheduled.GroupBy(s => s.ScheduledDay).ToDictionary(g => g.Key, g => g.ToList());

        // 42 cells is six rows of seven, which holds the worst case: 6 leading blanks plus 31 days
        // is 37 cells. Every remaining slot is padded with blanks, so the grid always has the same
        // shape.
        for (var i = 0; i < 42; i++)
        {
            if (ct.IsCancellationRequested)
                return Task.CompletedTask;

            var dayNum = i - leadBlanks + 1;
            // Cells before day 1 or after the last day become empty transparent borders, so each
            // real day stays in its weekday column.
            if (dayNum < 1 || dayNum > daysInMonth)
            {
                CalendarDaysGrid.Children.Add(new Border
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(2)
                });
                continue;
            }

            var cell = new DateTime(first.Year, first.Month, dayNum);
            var key = cell.ToString("yyyy-MM-dd");
            byDay.TryGetValue(key, out var jobs);
            // Days with no jobs get an empty list, so the counts and loops below need no null
            // checks. uploads can still be null, which is why its count uses ?? 0.
            jobs ??= new List<MarketingScheduleItem>();
            _uploadsByDay.TryGetValue(key, out var uploads);
            var scheduledCount = jobs.Count;
            var uploadCount = uploads?.Count ?? 0;
            var isSelected = cell.Date == _selectedDay.Date;
            var isToday = cell.Date == DateTime.Today;
            var events = MarketingCalendarEvents.ForDate(cell);
            var hasEvent = events.Count > 0;
            var platformTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var job in jobs)
            foreach (var p in job.Platforms)
            {
                var tag = p.Trim().ToLowerInvariant();
                if (tag is "instagram" or "facebook" or "tiktok")
                    platformTags.Add(tag);
            }

            if (uploads != null)
            {
                foreach (var p in uploads.Platforms)
                    platformTags.Add(p);
            }

            // The tooltip is built from up to five lines in a fixed order: event titles, scheduled
            // count, sent count, platform names, and a click hint. The hint appears only when
            // there is content to open. With no lines at all, the tooltip is null.
            var details = new List<string>();
            if (hasEvent)
                details.Add(string.Join(", ", events.Select(e => e.Title)));
            if (scheduledCount > 0)
                details.Add(scheduledCount == 1 ? "1 jadwal posting" : $"{scheduledCount} jadwal posting");
            if (uploadCount > 0)
                details.Add(uploadCount == 1 ? "1 konten terkirim" : $"{uploadCount} konten terkirim");
            if (platformTags.Count > 0)
                details.Add(string.Join(", ", platformTags.Select(PlatformShortLabel)));
            if (uploadCount > 0 || scheduledCount > 0)
                details.Add("Klik untuk lihat detail");

            var btn = new Button
            {
                Tag = cell,
                Cursor = WpfCursors.Hand,
                Margin = new Thickness(2),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                MinHeight = 72,
                ToolTip = details.Count > 0 ? string.Join("\n", details) : null
            };
            btn.Click += CalendarDay_Click;

            Color? borderColor = null;
            Color bg;
            Color text;

            // The cell colour follows a fixed priority: selected, then holiday/event, then any
            // content, then today, then plain. Today is highlighted only when none of the others
            // apply. A selected event day keeps the red border on top of the purple fill.
            if (isSelected)
            {
                bg = Color.FromRgb(124, 58, 237);
                text = Colors.White;
                if (hasEvent)
                    borderColor = Color.FromRgb(220, 38, 38);
            }
            else if (hasEvent)
            {
                bg = Color.FromRgb(254, 226, 226);
                text = Color.FromRgb(185, 28, 28);
                borderColor = Color.FromRgb(220, 38, 38);
            }
            else if (uploadCount > 0 || scheduledCount > 0)
            {
                bg = Color.FromRgb(245, 243, 255);
                text = Color.FromRgb(15, 23, 42);
                borderColor = Color.FromRgb(196, 181, 253);
            }
            else if (isToday)
            {
                bg = Color.FromRgb(237, 233, 254);
                text = Color.FromRgb(15, 23, 42);
            }
            else
            {
                bg = Color.FromRgb(248, 250, 252);
                text = Color.FromRgb(15, 23, 42);
            }

            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                Text = dayNum.ToString(),
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                Foreground = new SolidColorBrush(text),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // Only the first event's title is shown inside the cell, shortened by ShortEventLabel.
            // Any further events on the same day appear only in the tooltip.
            if (hasEvent)
            {
                content.Children.Add(new TextBlock
                {
                    Text = ShortEventLabel(events[0].Title),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(isSelected
                        ? Color.FromRgb(254, 205, 211)
                        : Color.FromRgb(185, 28, 28)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 3, 2, 0),
                    MaxHeight = 32
                });
            }

            if (platformTags.Count > 0)
            {
                var platformRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                // Icons are added in a fixed instagram, facebook, tiktok order, whatever order the
                // set was filled in. Any other platform name from an upload gets no icon but still
                // appears in the tooltip.
                foreach (var tag in new[] { "instagram", "facebook", "tiktok" })
                {
                    if (platformTags.Contains(tag))
                        platformRow.Children.Add(CreateCalendarPlatformIcon(tag));
                }

                content.Children.Add(platformRow);
            }

            // A cell shows the scheduled count when there is one. The sent count is shown only
            // when there are no scheduled jobs, even if both exist.
            if (scheduledCount > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = scheduledCount == 1 ? "1 jadwal" : $"{scheduledCount} jadwal",
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(isSelected
                        ? Color.FromRgb(233, 213, 255)
                        : hasEvent
                            ? Color.FromRgb(185, 28, 28)
                            : Color.FromRgb(124, 58, 237)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            else if (uploadCount > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = uploadCount == 1 ? "1 posting" : $"{uploadCount} posting",
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(isSelected
                        ? Color.FromRgb(233, 213, 255)
                        : Color.FromRgb(109, 40, 217)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            btn.Content = content;
            btn.Template = CreateDayTemplate(bg, borderColor);
            CalendarDaysGrid.Children.Add(btn);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Lower-cases the name before matching. Any unrecognised platform is returned unchanged rather
    /// than relabelled.
    /// </summary>
    private static string PlatformShortLabel(string platform) =>
        platform.ToLowerInvariant() switch
        {
            "instagram" => "Instagram",
            "facebook" => "Facebook",
            "tiktok" => "TikTok",
            _ => platform
        };

    private FrameworkElement CreateCalendarPlatformIcon(string platform)
    {
        // Any value other than facebook or tiktok falls back to the Instagram icon. FindResource
        // throws if the chosen key is not found in the resource lookup.
        var resKey = platform switch
        {
            "facebook" => "MktIconFacebook",
            "tiktok" => "MktIconTikTok",
            _ => "MktIconInstagram"
        };
        return new Viewbox
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(2, 0, 2, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
            Child = new ContentControl { ContentTemplate = (DataTemplate)FindResource(resKey) }
        };
    }

    /// <summary>
    /// Shortens known holiday titles so they fit in the cell. Any other title passes through
    /// unchanged, and the label's MaxHeight of 32 then limits how much of it is visible.
    /// </summary>
    private static string ShortEventLabel(string title) => title switch
    {
        "Hari Kemerdekaan" => "Kemerdekaan",
        "Hari Valentine" => "Valentine",
        "Hari Kartini" => "Kartini",
        "Hari Buruh" => "Hari Buruh",
        "Hari Pancasila" => "Pancasila",
        "Hari Ibu" => "Hari Ibu",
        "Hari Natal" => "Natal",
        "Malam Tahun Baru" => "Malam Tahun Baru",
        "Tahun Baru" => "Tahun Baru",
        _ => title
    };

    /// <summary>
    /// Builds a Border holding a ContentPresenter in code, with an 8px corner radius. A 2px border
    /// is set only when borderColor is given, so plain and today cells have no outline.
    /// </summary>
    private static ControlTemplate CreateDayTemplate(Color bg, Color? borderColor)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(bg));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new Thickness(4, 6, 4, 6));
        if (borderColor != null)
        {
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(borderColor.Value));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        }

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    private void CalendarDay_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a DateTime are handled, and every cell button created above
        // has one.
        if (sender is not Button { Tag: DateTime date })
            return;

        // The selection is stored and the view is redrawn before any dialog opens. This way the
        // modal dialog appears over the updated selection.
        _selectedDay = date.Date;
        RenderCalendar();
        RefreshSelectedDay();

        var key = date.ToString("yyyy-MM-dd");
        // An entry that exists but has zero uploads counts as no uploads. It is still passed on,
        // where it adds no posts.
        var hasUploads = _uploadsByDay.TryGetValue(key, out var uploads) && uploads.Count > 0;
        var dayJobs = _scheduled.Where(s => s.ScheduledDay == key).ToList();
        if (hasUploads || dayJobs.Count > 0)
            ShowCalendarDayDetail(date, dayJobs, uploads);
    }

    private void ShowCalendarDayDetail(DateTime date, List<MarketingScheduleItem> dayJobs, CalendarDayUpload? uploads)
    {
        // Scheduled jobs are listed first, then the already-sent posts from uploads.
        var posts = new List<CalendarDayPost>();
        foreach (var job in dayJobs)
        {
            var platforms = job.Platforms
                .Select(p => p.Trim().ToLowerInvariant())
                .Where(p => p is "instagram" or "facebook" or "tiktok")
                .Distinct()
                .ToList();
            // The cached cover is looked up by the job's day, not its id. Every job without its
            // own CoverUrl on the same day falls back to the same cached image, or null if there
            // is none.
            var cached = LocalPrefs.GetScheduleCover(job.ScheduledDay);
            posts.Add(new CalendarDayPost
            {
                ScheduleJobId = job.JobId,
                Caption = string.IsNullOrWhiteSpace(job.Title) ? "(tanpa caption)" : job.Title,
                CoverUrl = !string.IsNullOrWhiteSpace(job.CoverUrl) ? job.CoverUrl
                    : !string.IsNullOrWhiteSpace(cached) ? cached
                    : null,
                Platforms = platforms,
                StatusLabel = "Terjadwal",
                TimeLabel = job.ScheduledAt
            });
        }

        if (uploads != null)
            posts.AddRange(uploads.Posts);

        // No dialog is shown when both sources produced nothing.
        if (posts.Count == 0)
            return;

        var culture = new CultureInfo("id-ID");

        // The dialog is modal and centred on the window hosting this view. Its height follows the
        // content up to 640.
        var dlg = new Window
        {
            Title = "Konten kalender",
            Width = 440,
            MaxHeight = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            FontFamily = new WpfFontFamily("Figtree, Segoe UI"),
            Owner = Window.GetWindow(this),
            ShowInTaskbar = false
        };

        var root = new DockPanel { Margin = new Thickness(20) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock
        {
            Text = date.ToString("dddd, d MMMM yyyy", culture),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
        });
        header.Children.Add(new TextBlock
        {
            Text = posts.Count == 1 ? "1 konten di tanggal ini" : $"{posts.Count} konten di tanggal ini",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = "Sudah tayang: Hapus konten. Masih jadwal: Hapus dari kalender.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The close button is docked at the bottom before the scroll viewer is added. That keeps
        // the scroll viewer as the last child, so it fills the space left between header and
        // button.
        var closeBtn = new Button
        {
            Content = "Tutup",
            Height = 40,
            Margin = new Thickness(0, 14, 0, 0),
            Cursor = WpfCursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };
        closeBtn.Click += (_, _) => dlg.Close();
        DockPanel.SetDock(closeBtn, Dock.Bottom);
        root.Children.Add(closeBtn);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 480 };
        // The callback closes the dialog and reloads the calendar only after a confirmed,
        // successful delete. A declined prompt or a failed call leaves the dialog open.
        var panel = BuildDayPostsPanel(posts, async post =>
        {
            if (!await TryDeleteCalendarPostAsync(post)) return;
            dlg.Close();
            await LoadCalendarAsync();
        });
        scroll.Content = panel;
        root.Children.Add(scroll);

        dlg.Content = root;
        dlg.ShowDialog();
    }

    private async Task<bool> TryDeleteCalendarPostAsync(CalendarDayPost post)
    {
        // Posts marked as not deletable are rejected with an error before any prompt is shown.
        if (!post.CanDelete)
        {
            ShowError("Konten ini tidak bisa dihapus dari sini.");
            return false;
        }

        // A post with a schedule job id is treated as a pending schedule and cancelled. Any other
        // post is treated as sent content and hidden by its history id, caption, posted date and
        // platforms.
        var isSchedule = !string.IsNullOrWhiteSpace(post.ScheduleJobId);
        var confirm = WpfMessageBox.Show(
            isSchedule
                ? "Hapus dari kalender?\n\nJadwal posting dibatalkan (belum tayang di Instagram/Facebook)."
                : "Hapus konten dari Kalender & Analitik aplikasi?\n\nPost di Instagram/Facebook/TikTok tidak ikut terhapus di platform — hanya hilang dari tampilan Bravatix.",
            isSchedule ? "Hapus dari kalender" : "Hapus konten",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return false;

        try
        {
            ClearError();
            if (isSchedule)
                await App.Api.CancelMarketingScheduleAsync(post.ScheduleJobId);
            else
                await App.Api.HideMarketingHistoryAsync(
                    post.HistoryId,
                    post.Caption,
                    post.PostedAtDate,
                    post.Platforms);

            // The cached analytics posts are emptied after a successful cancel or hide, since they
            // may still include the removed post.
            _analyticsPostsAll = [];
            _analyticsPostsLoaded.Clear();
            return true;
        }
        catch (Exception ex)
        {
            // The exception message goes to the view's error display and false is returned, so the
            // dialog stays open and nothing is reloaded.
            ShowError(ex.Message);
            return false;
        }
    }
}
