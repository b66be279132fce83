/*
 * Handles the AI post area of the marketing view: paging a column from a clicked page button,
 * choosing which page buttons to show with ellipsis gaps, showing the server's AI status as
 * colored text, and opening an analysis dialog for a clicked post card. A page click writes the
 * new page into the shared _aiColumnPage map before calling BindAiColumnPage, so the rebind sees
 * the updated page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;
using SysColor = System.Windows.Media.Color;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MarketingModuleView
{
    private void AiColumnPageNumber_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string shaped like "column:page". Any other sender or tag is
        // ignored.
        if (sender is not Button { Tag: string tagStr })
        {
            return;
        }

        var parts = tagStr.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var page))
        {
            return;
        }

        var column = parts[0];
        // GetValueOrDefault gives 0 for a column not yet in the map, so clicking page 0 there
        // changes nothing.
        if (_aiColumnPage.GetValueOrDefault(column) == page)
        {
            return;
        }

        _aiColumnPage[column] = page;
        BindAiColumnPage(column, false);
    }

    /// <summary>Nomor halaman yang ditampilkan; -1 = elipsis (…).</summary>
    private static List<int> BuildAiVisiblePageIndexes(int pageCount, int current)
    {
        // Seven or fewer pages all fit, so every index is returned with no ellipsis.
        if (pageCount <= 7)
        {
            return Enumerable.Range(0, pageCount).ToList();
        }

        // Example: pageCount 10, current 5 keeps 0, 9 and 4–6, which yields 0, -1, 4, 5, 6, -1, 9.
        var keep = new HashSet<int> { 0, pageCount - 1, current };
        for (var i = current - 1; i <= current + 1; i++)
        {
            if (i >= 0 && i < pageCount)
            {
                keep.Add(i);
            }
        }

        var ordered = keep.OrderBy(x => x).ToList();
        var result = new List<int>();
        // Starting at -2 means no ellipsis is added before the first index.
        var previous = -2;
        foreach (var idx in ordered)
        {
            // An ellipsis marks only a real gap; neighbouring indexes stay side by side.
            if (previous >= 0 && idx - previous > 1)
            {
                result.Add(-1);
            }

            result.Add(idx);
            previous = idx;
        }

        return result;
    }

    /// <summary>Cek API key AI di server (tanpa generate konten).</summary>
    private async Task RefreshAiStatusAsync()
    {
        try
        {
            AiReadyText.Text = "Memeriksa status AI…";
            AiReadyText.Foreground = new System.Windows.Media.SolidColorBrush(
                (SysColor)System.Windows.Media.ColorConverter.ConvertFromString("#0369A1"));

            var st = await App.Api.GetMarketingAiStatusAsync();
            // A server error wins over the Ready flag.
            if (!string.IsNullOrWhiteSpace(st.Error))
            {
                AiReadyText.Text = st.Error;
                AiReadyText.Foreground = new System.Windows.Media.SolidColorBrush(
                    (SysColor)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                return;
            }

            if (st.Ready)
            {
                AiReadyText.Text = st.Message ?? "AI siap dipakai.";
                AiReadyText.Foreground = new System.Windows.Media.SolidColorBrush(
                    (SysColor)System.Windows.Media.ColorConverter.ConvertFromString("#059669"));
                return;
            }

            // When not ready, the server message is preferred; otherwise the text depends on
            // whether a key exists.
            AiReadyText.Text = st.Message
                ?? (st.HasKey
                    ? "AI belum aktif. Aktifkan di Admin → Pengaturan AI."
                    : "API key AI belum diisi di server (Admin → Pengaturan AI).");
            AiReadyText.Foreground = new System.Windows.Media.SolidColorBrush(
                (SysColor)System.Windows.Media.ColorConverter.ConvertFromString("#D97706"));
        }
        catch (Exception ex)
        {
            // A failed request or other exception shows its message in red instead of propagating.
            AiReadyText.Text = "Tidak bisa cek status AI: " + ex.Message;
            AiReadyText.Foreground = new System.Windows.Media.SolidColorBrush(
                (SysColor)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
        }
    }

    private void AiPostCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe)
            return;
        // Tag is checked before DataContext.
        var post = fe.Tag as MarketingPostAnalyticsItem ?? fe.DataContext as MarketingPostAnalyticsItem;
        if (post is null)
            return;

        // Marking the event handled stops enclosing elements from also reacting to this click.
        e.Handled = true;
        ShowAiPostAnalysisDialog(post);
    }
}
