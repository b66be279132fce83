/*
 * Shows a product picked on the warehouse map in a borderless, semi-transparent modal window sized
 * to cover the map window, with a centred card holding a header (title, product name, close
 * button) and a scrollable body. The body starts with a loading state and is filled by an async
 * load that begins before the modal loop. The load uses a POS product lookup when the id fits an
 * int, or local rack data otherwise or on failure. Click outside the card, Escape or the close
 * button close it. After closing, the owner is re-enabled and, when no view-only rack window
 * exists, reactivated, then the pending load is awaited with errors ignored.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView
{
    private async Task ShowWarehouseProductDetailAsync(WarehouseRackProductDto product)
    {
        var owner = Window.GetWindow(this);
        // Sizing follows _viewOnlyRackWindow when it exists, but Owner stays the window hosting
        // this view.
        var mainWindow = _viewOnlyRackWindow ?? owner;

        var overlay = new Window
        {
            Title = "Detail produk",
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = new SolidColorBrush(Color.FromArgb(184, 11, 18, 32)),
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ShowInTaskbar = false,
            FontFamily = new FontFamily("Figtree, Segoe UI")
        };
        FitWarehouseDetailOverlay(overlay, mainWindow);
        // Width is 62% of the reference window clamped to 560–820 and height 86% clamped to
        // 560–900: a 1200×700 window gives 744×602, and with no window the 900 fallback gives 558,
        // raised to 560.
        var panelWidth = Math.Min(820, Math.Max(560, (mainWindow?.ActualWidth ?? 900) * 0.62));
        var panelHeight = Math.Min(900, Math.Max(560, (mainWindow?.ActualHeight ?? 700) * 0.86));
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xF7)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Width = panelWidth,
            Height = panelHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect
            {
                BlurRadius = 36,
                ShadowDepth = 6,
                Opacity = 0.35,
                Color = Colors.Black
            }
        };

        var shell = new DockPanel();
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            Padding = new Thickness(18, 14, 14, 14),
            CornerRadius = new CornerRadius(8, 8, 0, 0)
        };
        var closeBtn = new Button
        {
            Width = Px,
            Height = Px,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Tutup detail (kembali ke rak)",
            Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
            BorderThickness = new Thickness(0),
            Content = new TextBlock
            {
                Text = "\uE711",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        closeBtn.Click += (_, e) =>
        {
            // Marking the click handled keeps the routed Click from bubbling further once the
            // overlay is closing.
            e.Handled = true;
            overlay.Close();
        };

        var nameLabel = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(product.Name) ? "Produk" : product.Name,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 12, 0)
        };

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = "Detail produk",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8))
        });
        titleStack.Children.Add(nameLabel);

        var headerRow = new DockPanel();
        DockPanel.SetDock(closeBtn, Dock.Right);
        headerRow.Children.Add(closeBtn);
        headerRow.Children.Add(titleStack);
        header.Child = headerRow;
        DockPanel.SetDock(header, Dock.Top);
        shell.Children.Add(header);

        // The loading placeholder stays until LoadWarehouseProductDetailBodyAsync replaces
        // Content.
        var body = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16),
            Content = BuildViewOnlyLoadingState("Memuat detail…", "Mengambil foto, deskripsi, dan rekomendasi.")
        };
        shell.Children.Add(body);

        card.Child = shell;

        var host = new Grid();
        host.Children.Add(card);
        host.MouseLeftButtonDown += (_, e) =>
        {
            // Only a press whose OriginalSource is the grid itself closes the overlay, so clicks
            // landing inside the card leave it open.
            if (!ReferenceEquals(e.OriginalSource, host)) return;
            e.Handled = true;
            overlay.Close();
        };

        overlay.Content = host;

        // PreviewKeyDown tunnels from the window first, so Escape closes the overlay even when a
        // focused child would otherwise handle the key.
        overlay.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            overlay.Close();
        };

        // The load must start before ShowDialog, which blocks until the overlay closes; its
        // continuations run on the dispatcher inside the modal loop and fill the body while it is
        // visible.
        var loadTask = LoadWarehouseProductDetailBodyAsync(body, product, nameLabel, overlay);
        overlay.ShowDialog();
        // Reactivation is skipped when a view-only rack window exists, so focus is not pulled back
        // to the owner over that window.
        RestoreMainWindowAfterPopup(owner, activate: _viewOnlyRackWindow == null);

        try
        {
            // Awaiting after close observes the task; any exception that escapes is swallowed,
            // since the overlay is already gone.
            await loadTask;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-enables a window left disabled after the modal dialog and, when asked and visible, brings
    /// it to the front; any failure is ignored.
    /// </summary>
    private static void RestoreMainWindowAfterPopup(Window mainWindow, bool activate)
    {
        if (mainWindow == null) return;
        try
        {
            if (!mainWindow.IsEnabled)
                mainWindow.IsEnabled = true;

            if (activate && mainWindow.IsVisible)
            {
                mainWindow.Activate();
                mainWindow.Focus();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pojokkan overlay pada jendela peta, bukan virtual desktop — monitor lain
    /// (mis. sumber baca) memberi Width/Height besar sehingga panel tampak pojok layar.
    /// </summary>
    private static void FitWarehouseDetailOverlay(Window window, Window owner)
    {
        // WorkArea is the primary monitor's desktop minus the taskbar, used only when there is no
        // owner to align to.
        var work = SystemParameters.WorkArea;
        if (owner == null)
        {
            window.Left = work.Left;
            window.Top = work.Top;
            window.Width = work.Width;
            window.Height = work.Height;
            return;
        }

        try
        {
            // PointToScreen returns device pixels, while Left/Top/Width/Height are in
            // device-independent units, so the corners are converted with TransformFromDevice: at
            // 150% scaling a device rectangle at (300,150) sized 1800×1200 becomes (200,100) sized
            // 1200×800.
            var src = PresentationSource.FromVisual(owner);
            var scale = src?.CompositionTarget?.TransformFromDevice;
            var origin = owner.PointToScreen(new Point(0, 0));
            if (scale != null)
            {
                var left = scale.Value.Transform(origin);
                var br = scale.Value.Transform(owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight)));
                window.Left = left.X;
                window.Top = left.Y;
                // The overlay is never smaller than 480×360, even over a smaller owner.
                window.Width = Math.Max(480, br.X - left.X);
                window.Height = Math.Max(360, br.Y - left.Y);
                return;
            }
        }
        catch
        {
            // fall through to owner bounds
        }

        // Used when there is no presentation source or the conversion throws; the owner's own
        // Left/Top are already in device-independent units.
        window.Left = owner.Left;
        window.Top = owner.Top;
        window.Width = Math.Max(480, owner.ActualWidth);
        window.Height = Math.Max(360, owner.ActualHeight);
    }

    private async Task LoadWarehouseProductDetailBodyAsync(ScrollViewer body, WarehouseRackProductDto product, TextBlock titleLabel = null, Window hostWindow = null)
    {
        try
        {
            // Ids outside 1..int.MaxValue cannot be passed to the int-based API call, so only the
            // rack data is shown.
            if (product.Id <= 0 || product.Id > int.MaxValue)
            {
                body.Content = BuildLocalWarehouseProductDetail(product);
                return;
            }

            var detail = await App.Api.GetPosProductAsync((int)product.Id);
            // If the body has left the visual tree, for example because the overlay was closed
            // during the request, the result is dropped.
            if (!body.IsLoaded)
                return;
            // A non-blank name from the API replaces the header name taken from the rack entry.
            if (titleLabel != null && !string.IsNullOrWhiteSpace(detail.Product.Name))
                titleLabel.Text = detail.Product.Name;

            body.Content = BuildPosWarehouseProductDetail(product, detail, body, titleLabel, hostWindow);
        }
        catch (Exception ex)
        {
            // The same unloaded check applies on failure; otherwise the rack data is shown and the
            // non-blank message only adds the notice, its text is not displayed.
            if (!body.IsLoaded)
                return;
            // Tetap tampilkan foto + data dari rak.
            body.Content = BuildLocalWarehouseProductDetail(product, ex.Message);
        }
    }

    /// <summary>
    /// Builds the fallback body from rack data alone: optional notice, image, name, a meta line and
    /// the per-size stock block.
    /// </summary>
    private UIElement BuildLocalWarehouseProductDetail(WarehouseRackProductDto product, string error = null)
    {
        var panel = new StackPanel();

        if (!string.IsNullOrWhiteSpace(error))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Detail lengkap belum bisa dimuat — menampilkan data rak.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)),
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });
        }

        var imgCard = new Image { MaxHeight = 320, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 14) };
        // The image load is started without awaiting, so the panel returns at once and the image
        // fills in later.
        if (!string.IsNullOrWhiteSpace(product.ImageUrl))
            _ = LoadViewOnlyMockupAsync(imgCard, product.ImageUrl, 720);
        panel.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = imgCard
        });

        panel.Children.Add(new TextBlock
        {
            Text = product.Name,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            TextWrapping = TextWrapping.Wrap
        });

        // Joins the non-blank style, SKU and barcode: Style "A", blank SKU and Barcode "123" give
        // "A, 123"; if all three are blank the line is omitted.
        var meta = string.Join(", ", new[] { product.Style, product.Sku, product.Barcode }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (meta.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = meta,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                Margin = new Thickness(0, 4, 0, 12)
            });
        }

        panel.Children.Add(new TextBlock { Text = "Stok per ukuran", FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(BuildProductSizeStockBlock(product, fillCell: true));
        return panel;
    }
}
