/*
 * Searches product mockups by name through the API and lists each match as a row whose button
 * saves the mockup image to a file the user picks. A search runs when the view loads, when "Cari"
 * is clicked, when Enter is pressed in the query box and on header refresh. A version counter lets
 * only the newest search write to the list and status line. Each row works out its file name once,
 * shows it as the subtitle and offers it as the suggested save name. ShowStatus is the one place
 * that sets the status text and its colour.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>Unduh mockup (admin): cari produk, lalu simpan gambar mockupnya ke file.</summary>
public sealed class MockupDownloadModuleView : UserControl, IRefreshableModule
{
    private readonly TextBox _query = new() { Width = 260, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _items = new();
    /// <summary>
    /// Raised by each LoadAsync call; a search whose captured number no longer matches has been
    /// overtaken by a newer one and drops its result.
    /// </summary>
    private int _loadVersion;

    public MockupDownloadModuleView()
    {
        FontFamily = UiTheme.Font;
        Background = UiTheme.PageBg;

        var search = new Button { Content = "Cari" };
        UiTheme.ApplyPrimary(search);
        search.Click += async (_, _) => await LoadAsync();
        _query.KeyDown += async (_, e) =>
        {
            // Only Enter starts a search; marking the key handled stops it from being processed
            // any further.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await LoadAsync();
        };

        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        filters.Children.Add(_query);
        filters.Children.Add(search);

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Unduh mockup",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextTitle,
            Margin = new Thickness(0, 0, 0, 8),
        });
        header.Children.Add(new TextBlock { Text = "Nama produk", FontSize = 12, Foreground = UiTheme.TextMuted });
        header.Children.Add(filters);
        header.Children.Add(_status);

        var list = UiTheme.Card(_items);
        list.Margin = new Thickness(0, 12, 0, 0);

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(UiTheme.Card(header));
        body.Children.Add(list);

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Loaded runs the first search with the current, initially empty, query text; WPF raises
        // Loaded again whenever the view is re-attached, which searches again.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// The task is discarded because LoadAsync reports its own errors through the status line.
    /// </summary>
    public void RefreshFromHeader() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // Example: searches A and B start as versions 1 and 2; if A's response arrives after B
        // started, 1 != 2, so A leaves the list alone.
        var version = ++_loadVersion;
        ShowStatus("Mencari mockup…", false);
        try
        {
            var data = await App.Api.SearchProductMockupsAsync(_query.Text);
            // Checked before clearing so a stale response can never replace rows from a newer
            // search.
            if (version != _loadVersion) return;

            _items.Children.Clear();
            foreach (var item in data.Items)
                _items.Children.Add(ItemRow(item));

            ShowStatus(data.Items.Count == 0 ? "Tidak ada mockup yang cocok." : $"{data.Items.Count} mockup", false);
        }
        catch (Exception ex)
        {
            // A stale search that fails is also silent, so it cannot overwrite the newer search's
            // status.
            if (version == _loadVersion)
                ShowStatus(ex.Message, true);
        }
    }

    private Grid ItemRow(ProductMockupItem item)
    {
        // Computed once, so the subtitle and the save dialog's suggested name always match.
        var fileName = FileNameFor(item);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = item.ProductName, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = fileName, FontSize = 12, Foreground = UiTheme.TextMuted, TextWrapping = TextWrapping.Wrap });

        var download = new Button { Content = "Unduh", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        UiTheme.ApplySecondary(download);
        // Rows without a mockup URL are still listed, but their button is disabled.
        download.IsEnabled = !string.IsNullOrWhiteSpace(item.MockupUrl);
        // The button is passed in so DownloadAsync can disable this row only while it downloads.
        download.Click += async (_, _) => await DownloadAsync(item, fileName, download);

        var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(download, 1);
        row.Children.Add(text);
        row.Children.Add(download);
        return row;
    }

    private async Task DownloadAsync(ProductMockupItem item, string fileName, Button button)
    {
        // The extension drives the filter: "shirt.png" gives "Gambar (*.png)|*.png" plus an
        // all-files entry; a name without an extension offers only all files.
        var extension = Path.GetExtension(fileName);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = fileName,
            Filter = string.IsNullOrEmpty(extension)
                ? "Semua file (*.*)|*.*"
                : $"Gambar (*{extension})|*{extension}|Semua file (*.*)|*.*",
        };
        // ShowDialog returns bool?, and both false and null mean the user cancelled, so nothing is
        // downloaded.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        // Blocks a second click on the same row; the finally block re-enables it on every path,
        // including the empty-data return.
        button.IsEnabled = false;
        ShowStatus("Mengunduh " + fileName + "…", false);
        try
        {
            var bytes = await App.Api.DownloadBytesAsync(NativeImageLoader.AbsoluteUrl(item.MockupUrl));
            // A null or empty response counts as a failure and no file is written.
            if (bytes is null || bytes.Length == 0)
            {
                ShowStatus("Gagal mengunduh gambar mockup.", true);
                return;
            }

            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            ShowStatus("Tersimpan: " + dialog.FileName, false);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, true);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>Nama file dari server, atau bagian akhir URL gambar bila kosong.</summary>
    private static string FileNameFor(ProductMockupItem item)
    {
        // A file name from the server wins, with its whitespace trimmed.
        if (!string.IsNullOrWhiteSpace(item.FileName))
            return item.FileName.Trim();
        // Drops the query string before taking the last segment: "/files/a%20b.png?v=3" gives
        // "a%20b.png", which is unescaped to "a b.png".
        var path = item.MockupUrl.Split('?', 2)[0];
        var name = Path.GetFileName(path);
        // A URL ending in "/" yields an empty name, which falls back to "mockup.png".
        return string.IsNullOrWhiteSpace(name) ? "mockup.png" : Uri.UnescapeDataString(name);
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? UiTheme.Danger : UiTheme.TextMuted;
    }
}
