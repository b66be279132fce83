/*
 * Builds, in code, the history cards and modal dialogs of the stock-transfer admin view.
 * BuildHistoryCard turns one StockTransferDto into a summary card, and its button opens
 * ShowTransferDetail for that same object, which lists every item line in a modal window.
 * ShowBranchManagerAsync opens a warehouse modal and passes the list's LoadBranchesAsync to
 * BuildAddBranchPanel as the callback that runs after each successful create. The DockPanel
 * layouts add docked children before the element that fills the remaining space.
 */
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravatix.Native.Views;

/// <summary>
/// Pelacakan transfer stok: daftar aktivitas dari riwayat backend, lengkap dengan detail item per transfer.
/// </summary>
public sealed partial class StockTransferAdminView : UserControl
{
    /// <summary>
    /// Builds one history card from a transfer. Nothing is cached: each call creates new brushes
    /// and elements, and the card keeps a reference to t through the detail button's handler.
    /// </summary>
    private Border BuildHistoryCard(StockTransferDto t)
    {
        int itemCount = t.Items.Count;
        // Sums the quantities of every line, not the count of lines. For lines with Qty 2 and 3,
        // itemCount is 2 and totalQty is 5; an empty Items list gives 0 and 0.
        decimal totalQty = t.Items.Sum(i => i.Qty);
        // Prefers the display label, then the raw status code, then "-", so the pill never shows
        // empty text.
        var statusText = t.StatusLabel ?? t.Status ?? "-";
        // The comparison ignores case, so "Completed" also counts. A null Status is simply not
        // completed and gets the neutral styling.
        bool isCompleted = string.Equals(t.Status, "completed", StringComparison.OrdinalIgnoreCase);

        // The status pill uses one brush set for completed transfers and the theme's subtle or
        // muted brushes for every other status.
        var pillBorder = new Border
        {
            Background = isCompleted
                ? new SolidColorBrush(Color.FromRgb(236, 253, 245))
                : new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = isCompleted
                ? new SolidColorBrush(Color.FromRgb(167, 243, 208))
                : UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = statusText, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = isCompleted ? new SolidColorBrush(Color.FromRgb(4, 120, 87)) : UiTheme.TextMuted,
            },
        };

        // With LastChildFill, the last child added takes the leftover width. The pill is therefore
        // docked right and added first, and the title added after it fills the rest.
        var headerRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(pillBorder, Dock.Right);
        headerRow.Children.Add(pillBorder);
        headerRow.Children.Add(new TextBlock
        {
            Text = t.Number ?? $"#{t.Id}",
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = UiTheme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });

        var detailButton = SoftButton("Lihat detail");
        detailButton.Height = 32;
        detailButton.MinWidth = 110;
        detailButton.Padding = new Thickness(12, 0, 12, 0);
        detailButton.HorizontalAlignment = HorizontalAlignment.Left;
        detailButton.Margin = new Thickness(0, 10, 0, 0);
        detailButton.Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216));
        detailButton.BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254));
        detailButton.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        // Replaces the button template so the custom background is used as the normal state and
        // the second brush as the other visual state SharpButtonTemplate takes.
        detailButton.Template = SharpButtonTemplate(detailButton.Background,
            new SolidColorBrush(Color.FromRgb(219, 234, 254)));
        // The lambda captures t, so the dialog shows the same object this card was built from, not
        // a fresh fetch.
        detailButton.Click += (_, _) => ShowTransferDetail(t);

        var stack = new StackPanel();
        stack.Children.Add(headerRow);
        stack.Children.Add(new TextBlock
        {
            Text = $"{t.FromBranch} → {t.ToBranch}",
            FontSize = 13,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{t.CompletedAt ?? t.CreatedAt}, {t.CreatedBy}",
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 2, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{itemCount.ToString("N0", IdCulture)} item, qty {totalQty.ToString("N0", IdCulture)}",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            Margin = new Thickness(0, 10, 0, 0),
        });
        stack.Children.Add(detailButton);

        return new Border
        {
            Background = UiTheme.Surface, BorderBrush = UiTheme.BorderSubtle, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(14), Margin = new Thickness(0, 8, 0, 0),
            Child = stack,
        };
    }

    /// <summary>Modal detail item transfer — dipanggil dari tombol "Lihat detail".</summary>
    private void ShowTransferDetail(StockTransferDto t)
    {
        // GetWindow returns null when the control is not hosted in a window. In that case the
        // dialog centers on the screen and has no owner.
        var owner = Window.GetWindow(this);
        var win = new Window
        {
            Title = "Detail transfer, " + t.Number,
            Width = 640, Height = 520, MinWidth = 480, MinHeight = 360,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = UiTheme.PageBg,
            FontFamily = UiTheme.Font,
            ShowInTaskbar = false,
        };

        var root = new DockPanel { Margin = new Thickness(16) };

        var closeButton = SoftButton("Tutup");
        closeButton.Height = 34;
        closeButton.Padding = new Thickness(14, 0, 14, 0);
        closeButton.Click += (_, _) => win.Close();

        var footer = new Border
        {
            Background = Brushes.White, BorderBrush = UiTheme.BorderSubtle, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0), Margin = new Thickness(0, 12, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { closeButton } },
        };
        // The footer is docked bottom and added before the header and the scroll viewer, so the
        // close button stays visible while the item list scrolls.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var headerCard = new Border
        {
            Background = Brushes.White, BorderBrush = UiTheme.BorderSubtle, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = t.Number ?? $"#{t.Id}", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary },
                    new TextBlock { Text = $"{t.FromBranch} → {t.ToBranch}", FontSize = 13, Margin = new Thickness(0, 4, 0, 0) },
                    new TextBlock
                    {
                        Text = $"{t.StatusLabel ?? t.Status}, {t.CompletedAt ?? t.CreatedAt}, {t.CreatedBy}",
                        FontSize = 12, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(t.Notes) ? "Tanpa catatan" : $"Catatan: {t.Notes}",
                        FontSize = 12, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
        };
        DockPanel.SetDock(headerCard, Dock.Top);
        root.Children.Add(headerCard);

        var itemsList = new StackPanel();
        // An empty Items list shows a single placeholder line instead of a header and rows.
        if (t.Items.Count == 0)
        {
            itemsList.Children.Add(new TextBlock { Text = "Tidak ada item.", Foreground = UiTheme.TextMuted });
        }
        else
        {
            itemsList.Children.Add(new TextBlock
            {
                Text = $"Daftar item ({t.Items.Count.ToString("N0", IdCulture)})",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 8),
            });
            foreach (var line in t.Items)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var qty = new TextBlock
                {
                    Text = "× " + line.Qty.ToString("N0", IdCulture),
                    FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary,
                    Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                // Same DockPanel order rule as the card: the quantity is docked right and added
                // first, and the name and SKU stack fills the remaining width.
                DockPanel.SetDock(qty, Dock.Right);
                row.Children.Add(qty);
                row.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = line.Name ?? "-", FontSize = 13, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = string.IsNullOrWhiteSpace(line.Sku) ? "—" : line.Sku, FontSize = 11, Foreground = UiTheme.TextMuted },
                    },
                });
                itemsList.Children.Add(new Border
                {
                    Background = Brushes.White, BorderBrush = UiTheme.BorderSubtle, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(10, 8, 10, 8),
                    Child = row,
                });
            }
        }
        // Added last, the ScrollViewer fills the space between header and footer and scrolls only
        // when the items overflow.
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = itemsList });
        win.Content = root;
        // ShowDialog blocks until the user closes the window, either with the Tutup button or the
        // title bar.
        win.ShowDialog();
    }

    /// <summary>Modal kelola daftar gudang — tambah gudang baru dan tampilkan daftar gudang.</summary>
    private async Task ShowBranchManagerAsync()
    {
        var owner = Window.GetWindow(this);
        var win = new Window
        {
            Title = "Kelola gudang",
            Width = 560, Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = UiTheme.PageBg,
            FontFamily = UiTheme.Font,
        };
        var root = new DockPanel { Margin = new Thickness(16) };
        // The list object holds this view, the window and the StackPanel it fills. The panel is
        // placed in the ScrollViewer before any loading happens.
        var branchList = new BranchManagerList { view = this, win = win, listHost = new StackPanel() };
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = branchList.listHost });
        var addPanel = BuildAddBranchPanel(branchList.LoadBranchesAsync);
        DockPanel.SetDock(addPanel, Dock.Top);
        // Inserting at index 0 keeps the ScrollViewer as the last child, so the add panel docks on
        // top and the list fills the rest.
        root.Children.Insert(0, addPanel);
        win.Content = root;
        // The first load is awaited before ShowDialog, so it finishes before the modal loop
        // starts.
        await branchList.LoadBranchesAsync();
        win.ShowDialog();
    }

    /// <summary>
    /// Builds the add-warehouse form. onChanged runs only after the API create call returns without
    /// an exception, and is meant to refresh whatever shows the list.
    /// </summary>
    private UIElement BuildAddBranchPanel(Func<Task> onChanged)
    {
        var codeBox = new TextBox { Height = 34, FontSize = 13, Margin = new Thickness(0, 0, 8, 0) };
        var nameBox = new TextBox { Height = 34, FontSize = 13, Margin = new Thickness(0, 0, 8, 0) };
        var addrBox = new TextBox { Height = 34, FontSize = 13 };
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The three input columns share the remaining width in a 1 : 1.4 : 1.6 ratio, and the
        // button column takes only the width it needs. For 400 px left over, the columns get 100,
        // 140 and 160 px.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var col0 = new StackPanel();
        col0.Children.Add(Label("Kode"));
        col0.Children.Add(codeBox);
        var col1 = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        col1.Children.Add(Label("Nama"));
        col1.Children.Add(nameBox);
        var col2 = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        col2.Children.Add(Label("Alamat"));
        col2.Children.Add(addrBox);
        var addBtn = PrimaryButton("Tambah", Color.FromRgb(37, 99, 235), enabled: true);
        addBtn.VerticalAlignment = VerticalAlignment.Bottom;
        addBtn.Height = 34;
        addBtn.Click += async (_, _) =>
        {
            var code = codeBox.Text.Trim();
            var name = nameBox.Text.Trim();
            // Code and name are required after trimming, so whitespace-only input is rejected
            // before any request. The address is optional.
            if (code.Length == 0 || name.Length == 0)
            {
                MessageBox.Show("Kode dan nama wajib diisi.", "Kelola gudang");
                return;
            }
            try
            {
                // Disabling the button during the request stops a second click from sending a
                // duplicate create. The finally block re-enables it on every path, including
                // errors.
                addBtn.IsEnabled = false;
                // A blank address is sent as null rather than an empty string. Non-blank values
                // are trimmed like the other fields.
                await App.Api.CreateStockBranchAsync(code, name, string.IsNullOrWhiteSpace(addrBox.Text) ? null : addrBox.Text.Trim());
                // The fields are cleared only after the create succeeds, so the user keeps their
                // input when the call throws.
                codeBox.Text = "";
                nameBox.Text = "";
                addrBox.Text = "";
                // The refresh runs inside the same try. An exception from onChanged is shown in
                // the same warning box even though the create already succeeded.
                await onChanged();
            }
            catch (Exception ex)
            {
                // Every exception type is reported with its message in a warning box and then
                // swallowed, so the form stays open for another attempt.
                MessageBox.Show(ex.Message, "Kelola gudang", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                addBtn.IsEnabled = true;
            }
        };
        Grid.SetColumn(col0, 0);
        Grid.SetColumn(col1, 1);
        Grid.SetColumn(col2, 2);
        Grid.SetColumn(addBtn, 3);
        grid.Children.Add(col0);
        grid.Children.Add(col1);
        grid.Children.Add(col2);
        grid.Children.Add(addBtn);
        return new Border
        {
            Background = UiTheme.Surface,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Tambah gudang", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 4) },
                    grid,
                },
            },
        };
    }
}
