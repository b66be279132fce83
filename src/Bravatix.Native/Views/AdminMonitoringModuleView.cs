/*
 * Lists the monitoring findings the API returns for the selected date, each with a button that
 * marks it resolved. A load starts when the control loads, when the date changes, from the reload
 * button and from RefreshFromHeader. Each load bumps a version counter so that only the newest
 * request may replace the list or the status line. Resolving a finding calls the API and removes
 * just that row, without reloading the list.
 */
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Monitoring admin: temuan pada satu tanggal, masing-masing bisa ditandai beres.</summary>
public sealed class AdminMonitoringModuleView : UserControl, IRefreshableModule
{
    private readonly DatePicker _date = new() { Width = 140, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _findings = new();
    /// <summary>
    /// Incremented at the start of every load; a load whose captured value no longer matches has
    /// been overtaken and drops its result.
    /// </summary>
    private int _loadVersion;

    public AdminMonitoringModuleView()
    {
        FontFamily = UiTheme.Font;
        Background = UiTheme.PageBg;

        _date.SelectedDate = DateTime.Today;
        // LoadAsync reports its failures in the status line itself, so awaiting it inside these
        // event handlers does not surface exceptions.
        _date.SelectedDateChanged += async (_, _) => await LoadAsync();

        var reload = new Button { Content = "Muat ulang" };
        UiTheme.ApplySecondary(reload);
        reload.Click += async (_, _) => await LoadAsync();

        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        filters.Children.Add(new TextBlock { Text = "Tanggal", Foreground = UiTheme.TextMuted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        filters.Children.Add(_date);
        filters.Children.Add(reload);

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Monitoring",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextTitle,
            Margin = new Thickness(0, 0, 0, 8),
        });
        header.Children.Add(filters);
        header.Children.Add(_status);

        var list = UiTheme.Card(_findings);
        list.Margin = new Thickness(0, 12, 0, 0);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(UiTheme.Card(header));
        body.Children.Add(list);

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// The task is discarded, but errors still reach the status line because LoadAsync catches
    /// them.
    /// </summary>
    public void RefreshFromHeader() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        ShowStatus("Memuat temuan…", false);
        try
        {
            // With no date selected, null is sent to the API instead of today's date.
            DateOnly? date = _date.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
            var data = await App.Api.GetAdminMonitoringAsync(date);
            // Example: picking two dates quickly starts loads 1 and 2; if load 1 answers last, its
            // version 1 differs from 2 and it returns without touching the list.
            if (version != _loadVersion) return;

            _findings.Children.Clear();
            foreach (var finding in data.Findings)
                _findings.Children.Add(FindingRow(finding));

            ShowStatus(data.Findings.Count == 0 ? "Tidak ada temuan." : $"{data.Findings.Count} temuan", false);
        }
        catch (Exception ex)
        {
            // A stale request's failure is ignored as well, so it cannot overwrite the status
            // written by the newer load.
            if (version == _loadVersion)
                ShowStatus(ex.Message, true);
        }
    }

    private Grid FindingRow(AdminMonitoringFinding finding)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = finding.Title, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary, TextWrapping = TextWrapping.Wrap });
        // Joins only the non-blank parts, so a blank TimeLabel gives "Kind · Detail"; when all
        // three are blank, no second line is added.
        var meta = string.Join(" · ", new[] { finding.Kind, finding.TimeLabel, finding.Detail }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (meta.Length > 0)
            text.Children.Add(new TextBlock { Text = meta, FontSize = 12, Foreground = UiTheme.TextMuted, TextWrapping = TextWrapping.Wrap });

        var clear = new Button { Content = "Tandai beres", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        UiTheme.ApplySecondary(clear);

        var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(clear, 1);
        row.Children.Add(text);
        row.Children.Add(clear);

        clear.Click += async (_, _) =>
        {
            // Disabled during the request so the same finding isn't sent twice; it is re-enabled
            // only on failure, because on success the row disappears.
            clear.IsEnabled = false;
            try
            {
                await App.Api.ClearAdminMonitoringFindingAsync(finding.Kind, finding.RecordId);
                _findings.Children.Remove(row);
                // The status now shows this message instead of the finding count, which is not
                // recomputed after the removal.
                ShowStatus("Temuan ditandai beres.", false);
            }
            catch (Exception ex)
            {
                clear.IsEnabled = true;
                ShowStatus(ex.Message, true);
            }
        };
        return row;
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? UiTheme.Danger : UiTheme.TextMuted;
    }
}
