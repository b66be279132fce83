/*
 * Builds the full-screen, view-only rack popup and the controls shown inside it.
 * CreateViewOnlyRackWindow opens a borderless window over the owner and records it as the current
 * popup. Callers fill it with BuildViewOnlyPopupChrome, which returns a header plus an empty body
 * Border for the rack content. The content is either BuildPremiumProductGallery or
 * BuildPremiumProductGrid, and both build their cards with BuildPremiumProductCard.
 * _viewOnlyRackWindow, _viewOnlyOpenRackId, _viewOnlyEscapeOverride and
 * _ignoreProductDetailClicksUntil tie these pieces together: opening a window arms a short click
 * guard, and closing the current window resets the shared state.
 */
using Bravatix.Native;
using Bravatix.Native.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : UserControl
{
    /// <summary>
    /// Creates the popup but does not show it; the caller adds content and shows it. The window has
    /// no title bar or taskbar entry, so the chrome header provides dragging and closing. The
    /// window starts at the desktop work area and, when an owner exists, is resized to cover the
    /// owner.
    /// </summary>
    private Window CreateViewOnlyRackWindow(string title)
    {
        // Can be null when this control is not hosted in a window; the popup then keeps the
        // work-area size and has no owner.
        var owner = Window.GetWindow(this);
        var work = SystemParameters.WorkArea;
        var popup = new Window
        {
            Title = title,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Owner = owner,
            Background = new SolidColorBrush(Color.FromRgb(232, 238, 245)),
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ShowInTaskbar = false,
            Left = work.Left,
            Top = work.Top,
            Width = work.Width,
            Height = work.Height,
        };

        // Any failure while measuring the owner falls back to the work area rather than leaving a
        // half-set position.
        if (owner is not null)
        {
            try
            {
                // PointToScreen returns device pixels, but Window Left/Top/Width/Height are in
                // device-independent units. TransformFromDevice converts between them, so the
                // popup lines up with the owner on scaled displays.
                var transform = PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice;
                var topLeftDevice = owner.PointToScreen(new Point(0, 0));
                if (transform is not null)
                {
                    var tl = transform.Value.Transform(topLeftDevice);
                    // The bottom-right corner is measured the same way, so the size is the owner's
                    // on-screen extent. The 640×480 floor keeps a very small owner from producing
                    // an unusable popup.
                    var br = transform.Value.Transform(owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight)));
                    popup.Left = tl.X;
                    popup.Top = tl.Y;
                    popup.Width = Math.Max(640, br.X - tl.X);
                    popup.Height = Math.Max(480, br.Y - tl.Y);
                }
                else if (owner.WindowState == WindowState.Maximized)
                {
                    popup.Left = work.Left;
                    popup.Top = work.Top;
                    popup.Width = work.Width;
                    popup.Height = work.Height;
                }
                else
                {
                    popup.Left = owner.Left;
                    popup.Top = owner.Top;
                    popup.Width = Math.Max(640, owner.ActualWidth);
                    popup.Height = Math.Max(480, owner.ActualHeight);
                }
            }
            catch
            {
                popup.Left = work.Left;
                popup.Top = work.Top;
                popup.Width = work.Width;
                popup.Height = work.Height;
            }
        }

        // Becoming the current popup happens before any handler runs. Close and Escape logic
        // compare against this field.
        _viewOnlyRackWindow = popup;
        _viewOnlyEscapeOverride = null;
        // Arms the guard so that the click which opened the popup cannot land on a product card
        // beneath the pointer and open product details straight away.
        ArmViewOnlyClickGuard();

        popup.Closed += (_, _) =>
        {
            // If another popup has replaced this one as current, closing this stale window must
            // not wipe the newer window's state.
            if (!ReferenceEquals(_viewOnlyRackWindow, popup))
            {
                return;
            }

            _viewOnlyRackWindow = null;
            _viewOnlyOpenRackId = 0;
            _viewOnlyEscapeOverride = null;
            // RestoreMainWindowAfterPopup receives the owner captured at creation, which may be
            // null.
            RestoreMainWindowAfterPopup(owner, true);
        };

        popup.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // An override, such as one installed by a nested view, gets the first chance at
            // Escape. Returning true keeps the window open. Null or false falls through to
            // closing.
            if (_viewOnlyEscapeOverride?.Invoke() == true)
            {
                e.Handled = true;
                return;
            }

            popup.Close();
            e.Handled = true;
        };

        return popup;
    }

    private void ArmViewOnlyClickGuard()
    {
        // Product-detail clicks are ignored for 700 ms from now. For example, a guard armed at t =
        // 0 makes a card click at t = 300 ms do nothing, while one at t = 800 ms opens details.
        _ignoreProductDetailClicksUntil = DateTime.UtcNow.AddMilliseconds(700);
    }

    private bool ShouldIgnoreProductDetailClick()
    {
        // Before any guard is armed, the field holds whatever value it was initialised with
        // elsewhere, and the comparison decides from that value alone.
        return DateTime.UtcNow < _ignoreProductDetailClicksUntil;
    }

    /// <summary>
    /// The translucent white fill and border are meant for the dark header gradient. The right and
    /// bottom margins space the chips when the WrapPanel breaks lines.
    /// </summary>
    private static Border ViewOnlyMetaChip(string text)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 8, 6),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// Returns the outer shell to use as window content. The caller must fill bodyHost, which is
    /// the DockPanel's last child and so takes all space below the header. When onBack is null, no
    /// back button is created.
    /// </summary>
    private UIElement BuildViewOnlyPopupChrome(
        Window window,
        WarehouseRackDto rack,
        string subtitle,
        IEnumerable<string> chips,
        Action? onBack,
        out Border bodyHost)
    {
        var shell = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(232, 238, 245)),
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(0),
            ClipToBounds = true,
        };

        var root = new DockPanel();
        var headerGradient = new LinearGradientBrush(
            Color.FromRgb(11, 18, 32),
            Color.FromRgb(19, 42, 62),
            new Point(0, 0.5),
            new Point(1, 0.5));
        var header = new Border
        {
            Background = headerGradient,
            Padding = new Thickness(28, 18, 20, 18),
            CornerRadius = new CornerRadius(0),
        };
        // The window has WindowStyle.None and no title bar, so dragging the header is the only way
        // to move it. DragMove is called only while the left button is actually down.
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        };

        var closeBtn = new Button
        {
            Width = Px,
            Height = Px,
            Content = new TextBlock
            {
                Text = "\uE711",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Tutup (Esc)",
        };
        // The close button acts on the preview press rather than on Click. Marking the event
        // handled stops the press from being treated as a header drag.
        closeBtn.PreviewMouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            window.Close();
        };

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The back button is added before the close button, so it sits to the left of it in the
        // horizontal row.
        if (onBack is not null)
        {
            var backBtn = new Button
            {
                Width = Px,
                Height = Px,
                Margin = new Thickness(0, 0, 8, 0),
                Content = new TextBlock
                {
                    Text = "\uE72B",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Kembali ke rak (Esc)",
            };
            // Also handled on the preview press, for the same reason as the close button. Whatever
            // onBack does is left entirely to the caller.
            backBtn.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                onBack();
            };
            titleRow.Children.Add(backBtn);
        }

        titleRow.Children.Add(closeBtn);

        var chipsRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Chips are shown in enumeration order. An empty sequence leaves an empty WrapPanel that
        // only adds its top margin.
        foreach (var chip in chips)
        {
            chipsRow.Children.Add(ViewOnlyMetaChip(chip));
        }

        var titleStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The title comes from FormatRackDisplayName, not from the window title the popup was
        // created with.
        titleStack.Children.Add(new TextBlock
        {
            Text = FormatRackDisplayName(rack),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Margin = new Thickness(0, 4, 0, 0),
        });
        titleStack.Children.Add(chipsRow);

        var headerStack = new DockPanel();
        // The right-docked button row is added first so it takes its width before the title stack
        // fills the remaining header space.
        DockPanel.SetDock(titleRow, Dock.Right);
        headerStack.Children.Add(titleRow);
        headerStack.Children.Add(titleStack);
        header.Child = headerStack;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The body host has no child here, and nothing appears below the header until the caller
        // sets one.
        bodyHost = new Border
        {
            Padding = new Thickness(16, 16, 16, 20),
            Background = new SolidColorBrush(Color.FromRgb(232, 238, 245)),
            CornerRadius = new CornerRadius(0),
            ClipToBounds = false,
        };
        root.Children.Add(bodyHost);
        shell.Child = root;
        return shell;
    }

    /// <summary>
    /// Shared by the gallery (fillCell true, width from the grid cell) and the fixed-width grid
    /// (fillCell false). fillCell switches fonts, margins, text wrapping and the image size hint to
    /// the larger layout.
    /// </summary>
    private Border BuildPremiumProductCard(
        WarehouseRackProductDto product,
        double? cardWidth = 150,
        double imageHeight = 118,
        bool fillCell = false)
    {
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var imageFrame = new Border
        {
            Height = imageHeight,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            ClipToBounds = true,
            Child = image,
            Margin = fillCell ? new Thickness(0, 0, 0, 4) : new Thickness(0),
        };

        if (!string.IsNullOrWhiteSpace(product.ImageUrl))
        {
            // The loader receives the Image and a size hint of 640 for gallery cells and 360 for
            // small cards. The image fills in after the card is already on screen.
            LoadViewOnlyMockupAsync(image, product.ImageUrl, fillCell ? 640 : 360);
        }
        else
        {
            // With no image URL, a grey glyph replaces the Image in the frame, sized 40 in gallery
            // cells and 28 otherwise.
            imageFrame.Child = new TextBlock
            {
                Text = "\uE8B9",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = fillCell ? 40 : 28,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        // Style and Sku appear on one line separated by ", ", and blank ones are skipped. With
        // only a Sku, no separator appears, and with neither, the line is not added at all.
        var subRows = new List<string>();
        if (!string.IsNullOrWhiteSpace(product.Style))
        {
            subRows.Add(product.Style);
        }

        if (!string.IsNullOrWhiteSpace(product.Sku))
        {
            subRows.Add(product.Sku);
        }

        var stockBlock = BuildProductSizeStockBlock(product, fillCell);

        var textStack = new StackPanel();
        textStack.Children.Add(imageFrame);
        // An empty or whitespace name shows the placeholder "Produk". The small layout allows one
        // line of about 20 units; the gallery allows up to 44, roughly two wrapped lines.
        textStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(product.Name) ? "Produk" : product.Name,
            FontSize = fillCell ? 15 : 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            TextWrapping = fillCell ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = fillCell ? 44 : 20,
            Margin = new Thickness(2, fillCell ? 12 : 8, 2, 0),
        });

        if (subRows.Count > 0)
        {
            textStack.Children.Add(new TextBlock
            {
                Text = string.Join(", ", subRows),
                FontSize = fillCell ? 12 : 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 4, 2, 0),
            });
        }

        var content = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(fillCell ? 14 : 10),
        };
        // The stock block is docked to the bottom and added before the text stack, so it stays
        // pinned to the card bottom while the last child fills the space above.
        DockPanel.SetDock(stockBlock, Dock.Bottom);
        content.Children.Add(stockBlock);
        content.Children.Add(textStack);

        var card = new Border
        {
            MinHeight = imageHeight + (fillCell ? 140 : 110),
            Margin = fillCell ? new Thickness(8) : new Thickness(0, 0, 10, 12),
            VerticalAlignment = fillCell ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            HorizontalAlignment = fillCell ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Cursor = Cursors.Hand,
            Child = content,
            ToolTip = "Klik untuk lihat detail produk",
        };

        // A null or non-positive width leaves Width unset, so a gallery card stretches to its
        // UniformGrid cell.
        if (cardWidth is > 0)
        {
            card.Width = cardWidth.Value;
        }

        // Marked handled first so the release does not bubble to containers. It then skips the
        // detail view while the open-guard is active.
        card.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            if (ShouldIgnoreProductDetailClick())
            {
                return;
            }

            await ShowWarehouseProductDetailAsync(product);
        };

        return card;
    }

    /// <summary>
    /// Shows per-size stock when SizeStocks has entries. Otherwise it shows a single total badge
    /// from product.Stock, and a null list is treated as empty.
    /// </summary>
    private static UIElement BuildProductSizeStockBlock(WarehouseRackProductDto product, bool fillCell)
    {
        var sizes = product.SizeStocks ?? new List<PosCatalogSizeStock>();
        if (sizes.Count == 0)
        {
            // Fallback: pakai stok produk tunggal kalau detail belum tersedia.
            return new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(167, 243, 208)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 10, 0, 0),
                Child = new TextBlock
                {
                    Text = $"Stok {product.Stock:0.##}",
                    FontSize = fillCell ? 13 : 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                },
            };
        }

        var wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The Σ chip is the sum of the listed sizes and does not read product.Stock. For sizes
        // with 4 and 6 it reads "Σ 10", formatted with N0 (grouped, no decimals).
        var total = sizes.Sum(s => s.Stock);
        wrap.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(0, 0, 4, 4),
            Child = new TextBlock
            {
                Text = $"Σ {total:N0}",
                FontSize = fillCell ? 11 : 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
            },
        });

        // Size chips follow list order. ChipForeground is cast to Brush, so a value of any other
        // type throws here.
        foreach (var sz in sizes)
        {
            wrap.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 0, 4, 4),
                Child = new TextBlock
                {
                    Text = sz.ChipLabel,
                    FontSize = fillCell ? 11 : 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)sz.ChipForeground,
                },
            });
        }

        return wrap;
    }

    /// <summary>
    /// With no products, it returns an empty-state panel instead of an empty grid.
    /// </summary>
    private UIElement BuildPremiumProductGallery(IReadOnlyList<WarehouseRackProductDto> products)
    {
        if (products.Count == 0)
        {
            return BuildViewOnlyEmptyState("Rak masih kosong", "Belum ada produk yang dipasang di rak ini.");
        }

        // Cells get fewer and larger as the count grows. 3 or 4 products give 2 columns, 5–9 give
        // 3, and 10 or more give 4. For example, 5 products give 3 columns in two rows, with the
        // last row partly empty.
        var columns = products.Count switch
        {
            1 => 1,
            2 => 2,
            <= 4 => 2,
            <= 6 => 3,
            <= 9 => 3,
            _ => 4,
        };

        // Image height falls with count to keep more rows visible. For example, 1 product gets
        // 360, 5 get 180, and 12 get 150.
        var cellImageHeight = products.Count switch
        {
            1 => 360d,
            2 => 280d,
            <= 4 => 220d,
            <= 6 => 180d,
            <= 9 => 150d,
            _ => 150d,
        };

        var grid = new UniformGrid { Columns = columns };
        foreach (var product in products)
        {
            grid.Children.Add(BuildPremiumProductCard(product, null, cellImageHeight, fillCell: true));
        }

        // With horizontal scrolling disabled, the grid's width is bound to the viewport, so
        // columns share the width evenly. CanContentScroll false makes the tall cells scroll by
        // pixels rather than by whole rows.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            Content = grid,
        };

        return new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = scroll,
        };
    }

    /// <summary>
    /// Cards have a fixed 150 width and a 118 image, and they wrap left-to-right as space allows.
    /// Unlike the gallery, it has no empty state and no scroll viewer of its own.
    /// </summary>
    private WrapPanel BuildPremiumProductGrid(IReadOnlyList<WarehouseRackProductDto> products)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var product in products)
        {
            wrap.Children.Add(BuildPremiumProductCard(product, 150, 118, fillCell: false));
        }

        return wrap;
    }
}
