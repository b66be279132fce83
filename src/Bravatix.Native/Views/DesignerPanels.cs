/*
 * Three designer panels are defined here. A notification bell polls the designer dashboard every
 * 60 seconds while it is loaded, and compares each queue count with counts stored in local
 * preferences to work out how many items are unread. A queue tab container builds each tab page
 * the first time it is shown and keeps it, switching between pages by visibility. A tools module
 * swaps its hub for a tool page and gets it back through a callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class DesignerNotifBell : UserControl
{
    private static readonly CultureInfo IdCulture = new("id-ID");

    /// <summary>
    /// Null until the first successful fetch; until then Sources returns an empty array and Render
    /// returns early.
    /// </summary>
    private DesignerLiveStats? _live;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };

    public DesignerNotifBell()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
        // The timer runs only between Loaded and Unloaded, so a control taken out of the visual
        // tree stops polling and starts again if it is re-added.
        Loaded += async (_, _) =>
        {
            _timer.Start();
            await RefreshAsync();
        };
        Unloaded += (_, _) => _timer.Stop();
    }

    public async Task RefreshAsync()
    {
        try
        {
            // Only the Live part of the dashboard response is kept.
            var d = await App.Api.GetDesignerDashboardAsync("today", null, null, "previous");
            _live = d.Live;
            Render();
        }
        catch
        {
            // Abaikan galat jaringan sementara — ikon lonceng tetap terpasang.
        }
    }

    private (string Key, string Title, string Detail, int Count)[] Sources()
    {
        if (_live == null) return Array.Empty<(string, string, string, int)>();
        return new (string, string, string, int)[]
        {
            ("queue", "Antrean desain", "Nota menunggu desain file", _live.Queue),
            ("layout", "Antrean layout", "Strip menunggu layout", _live.LayoutQueue),
            ("awaiting", "Menunggu Studio", "Nota belum dilepas ke desainer", _live.AwaitingStudioRelease),
        };
    }

    private void Render()
    {
        if (_live == null) return;
        var sources = Sources();
        var seen = Services.LocalPrefs.DesignerNotifSeen;

        // Penghitung menyusut (nota keluar dari antrean) — rebasis agar nota baru
        // berikutnya tetap terhitung belum dibaca.
        var rebased = false;
        // For example, if the stored queue count is 5 and the live count drops to 3, the stored
        // value becomes 3. A later count of 4 then shows 1 unread instead of 0.
        foreach (var (key, _, _, count) in sources)
        {
            if (seen.TryGetValue(key, out var last) && last > count)
            {
                seen[key] = count;
                rebased = true;
            }
        }
        // Preferences are written only when at least one stored count was lowered.
        if (rebased) Services.LocalPrefs.DesignerNotifSeen = seen;

        // Queues with a zero count get no row. Unread is the count minus the stored count, floored
        // at 0, and a key with no stored value counts entirely as unread.
        var rows = sources.Where(s => s.Count > 0).Select(s =>
        {
            var last = seen.TryGetValue(s.Key, out var value) ? value : 0;
            return new Row(s.Key, s.Title, s.Detail, s.Count, Math.Max(0, s.Count - last));
        }).ToList();
        NotifList.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var total = rows.Sum(r => r.Unread);
        // Unread counts of 4 and 8 give a total of 12, which shows as "9+".
        BadgeText.Text = total > 9 ? "9+" : total.ToString(IdCulture);
        Badge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnMarkReadClick(object sender, RoutedEventArgs e)
    {
        // Replacing the whole dictionary with the current counts makes every queue's unread count
        // zero.
        var seen = new Dictionary<string, int>();
        foreach (var (key, _, _, count) in Sources()) seen[key] = count;
        Services.LocalPrefs.DesignerNotifSeen = seen;
        Render();
    }

    private async void OnBellClick(object sender, RoutedEventArgs e)
    {
        NotifPopup.IsOpen = !NotifPopup.IsOpen;
        // Only opening the popup triggers an immediate refresh; closing it does not.
        if (NotifPopup.IsOpen) await RefreshAsync();
    }

    private sealed record Row(string Key, string Title, string Detail, int Count, int Unread)
    {
        /// <summary>
        /// Uses the id-ID group separator, so 1234 is shown as "1.234".
        /// </summary>
        public string CountLabel => Count.ToString("N0", IdCulture);
        public Visibility DotVisibility => Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}


/// <summary>Wadah tab Antrean Desain — menukar Tugas Baru / Layout / Riwayat di satu area konten.</summary>
public partial class DesignerQueueView : UserControl
{
    /// <summary>
    /// Pages are keyed by tab key and kept after creation, so a page's state survives tab switches.
    /// </summary>
    private readonly Dictionary<string, UIElement> _pages = new();

    public DesignerQueueView(string tab = "job")
    {
        InitializeComponent();
        Show(Normalize(tab));
    }

    /// <summary>
    /// "riwayat" is an alias for "history", and any unrecognised value opens the job page.
    /// </summary>
    private static string Normalize(string tab) => tab switch
    {
        "layout" => "layout",
        "history" or "riwayat" => "history",
        _ => "job",
    };

    /// <summary>
    /// Only the visible page is refreshed, and only if it implements IRefreshableModule. The Bell
    /// refresh is started without being awaited.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        (_pages.Values.FirstOrDefault(p => p.Visibility == Visibility.Visible) as IRefreshableModule)?.RefreshFromHeader();
        Bell.RefreshAsync();
    }

    private void OnTabClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag is used directly as the page key, without going through Normalize.
        if (sender is Button { Tag: string tab }) Show(tab);
    }

    private void Show(string tab)
    {
        if (!_pages.TryGetValue(tab, out var page))
        {
            page = tab switch
            {
                "layout" => new DesignerLayoutQueueView(),
                "history" => new DesignerHistoryView(),
                _ => new DesignerJobQueueView(),
            };
            _pages[tab] = page;
            ContentHost.Children.Add(page);
        }
        // Hides every cached page except the one for the requested tab.
        foreach (var (key, p) in _pages) p.Visibility = key == tab ? Visibility.Visible : Visibility.Collapsed;
        SetTab(BtnJob, "job", tab);
        SetTab(BtnLayout, "layout", tab);
        SetTab(BtnHistory, "history", tab);
    }

    private void SetTab(Button btn, string key, string active)
    {
        btn.Style = (Style)FindResource(key == active ? "DqTabBtnActive" : "DqTabBtn");
    }
}


/// <summary>Modul "Alat Desain": membuka alat desain yang dipilih di dalam modul.</summary>
public partial class DesignerToolsModuleView : UserControl
{
    public DesignerToolsModuleView()
    {
        InitializeComponent();
    }

    private void OnOpenTool(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the element's Tag parses as a DesignToolKind.
        if (sender is FrameworkElement { Tag: string tag }
            && Enum.TryParse<Services.DesignTools.DesignToolKind>(tag, out var kind))
        {
            // Tampilan alat ditukar di dalam modul.
            var page = new DesignToolPageView(kind, ShowHub);
            ToolHost.Content = page;
            ToolHost.Visibility = Visibility.Visible;
            HubPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowHub()
    {
        // Clearing Content releases the tool page, so the next open creates a new one.
        ToolHost.Content = null;
        ToolHost.Visibility = Visibility.Collapsed;
        HubPanel.Visibility = Visibility.Visible;
    }
}
