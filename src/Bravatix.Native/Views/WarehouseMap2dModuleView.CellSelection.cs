/*
 * Popup and hit-layer helpers for picking a rack cell on the 2D warehouse map and showing the
 * products stored in it. RackCellHitLayer places one invisible, clickable Border per cell on a
 * canvas and records each as a DisplayRakHit. Hover and selection colours are driven by
 * RackCellHover and PaintSelection. A mouse click (RackCellClick) or Enter/Space in
 * ViewOnlyCellsPopup sets the shared picked cell and calls OpenCell. OpenCell swaps the popup
 * window's content from the rack view to a products page, and TryReturnToRack goes back through
 * the showCellsPage callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class WarehouseMap2dModuleView : System.Windows.Controls.UserControl
{
    /// <summary>Popup rak mode lihat saja: pilih sel dengan panah, Enter/Spasi buka produk di sel.</summary>
    private sealed partial class ViewOnlyCellsPopup
    {
        public WarehouseMap2dModuleView view = null!;
        public WarehouseRackDto rack = null!;
        public Window window = null!;
        public int levels;
        public int rows;
        public int gridCols;
        public bool hanging;
        public bool warehouseSplit;
        public bool onProductsPage;
        /// <summary>
        /// Cells in on-screen reading order; keyboard navigation treats this flat list as a grid
        /// gridCols wide.
        /// </summary>
        public List<(int, int)> cellOrder = new();
        /// <summary>
        /// The current (level, row). It is written by both keyboard navigation and mouse clicks, so
        /// either input continues from where the other left off.
        /// </summary>
        public (int, int) picked;
        public Action<int, int>? paintSelection;
        public Action showCellsPage = null!;

        internal void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // While the products page is showing, arrow keys must not move the hidden rack
            // selection.
            if (onProductsPage)
                return;
            var index = cellOrder.FindIndex(MatchesPicked);
            // If picked is not in the list (for example, nothing chosen yet), navigation starts
            // from the first cell.
            if (index < 0)
                index = 0;

            if (e.Key is Key.Enter or Key.Space)
            {
                // Guards an empty cellOrder: index is 0 but Count is 0, so nothing opens, though
                // the key is still marked handled.
                if (index >= 0 && index < cellOrder.Count)
                {
                    picked = cellOrder[index];
                    OpenCell(picked.Item1, picked.Item2);
                }
                e.Handled = true;
                return;
            }

            // Moves within the flat list. Left/Right step one cell and wrap across row ends: with
            // gridCols 4, Left from index 4 lands on 3, the last cell of the previous row. Up/Down
            // jump a whole row. Other keys yield the -999 sentinel.
            var next = e.Key switch
            {
                Key.Right => index + 1,
                Key.Left => index - 1,
                Key.Down => index + gridCols,
                Key.Up => index - gridCols,
                _ => -999,
            };
            // Moves off either end are dropped and the key is left unhandled, so it can still
            // route elsewhere. With gridCols 4 and index 2, Up gives -2 and is ignored.
            if (next == -999 || next < 0 || next >= cellOrder.Count)
                return;
            picked = cellOrder[next];
            paintSelection?.Invoke(picked.Item1, picked.Item2);
            e.Handled = true;
        }

        internal bool MatchesPicked((int, int) cell) =>
            cell.Item1 == picked.Item1 && cell.Item2 == picked.Item2;

        internal void OpenCell(int level, int row)
        {
            // Set first so HandleKeyDown stops navigating as soon as the products page is up.
            onProductsPage = true;
            view.ArmViewOnlyClickGuard();
            view.EnsureViewOnlyCellSlots(rack);
            var products = ProductsInCell(rack, level, row, levels, rows);
            var title = CellTitle(rack, level, row);
            // Produces "title, kosong" for zero products and "title, N produk" otherwise. The
            // one-product branch spells out the same text as the general one.
            var heading = products.Count == 0
                ? title + ", kosong"
                : products.Count == 1 ? title + ", 1 produk" : $"{title}, {products.Count} produk";
            // The chrome gets showCellsPage as its back action. The body border comes back through
            // the out parameter and is filled below.
            var chrome = view.BuildViewOnlyPopupChrome(
                window,
                rack,
                heading,
                [title, products.Count == 0 ? "kosong" : $"{products.Count} produk"],
                showCellsPage,
                out Border body);
            body.Padding = new Thickness(16);
            body.Child = products.Count == 0
                ? BuildViewOnlyEmptyState(hanging ? "Bagian kosong" : "Posisi kosong", "Kembali ke rak, lalu klik baju lain.")
                : view.BuildPremiumProductGallery(products);
            // Starts fully transparent so the 180 ms ease-out animation fades the new page in
            // rather than popping it.
            body.Opacity = 0;
            body.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            });
            window.Content = chrome;
        }

        internal bool TryReturnToRack()
        {
            // Returns false when there is nothing to go back to. This covers a split warehouse
            // layout or the popup already being on the cells page, letting the caller handle the
            // input itself.
            if (warehouseSplit || !onProductsPage)
                return false;
            showCellsPage();
            return true;
        }
    }

    private sealed class RackCellClick
    {
        public DisplayRakHit hit = null!;
        public ViewOnlyCellsPopup popup = null!;

        internal void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AnimateDisplayRakMarkerPress(hit.Marker);
            // The picked cell is stored before painting and opening. This way, returning to the
            // rack later keeps keyboard navigation anchored on the clicked cell.
            popup.picked = (hit.Level, hit.Row);
            popup.paintSelection?.Invoke(hit.Level, hit.Row);
            popup.OpenCell(hit.Level, hit.Row);
            e.Handled = true;
        }
    }

    private sealed class RackCellHitLayer
    {
        public WarehouseRackDto rack = null!;
        public int levels;
        public int rows;
        public Canvas hitLayer = null!;
        public List<DisplayRakHit> hits = null!;

        /// <summary>
        /// Builds one cell's hit target at rect. Call order sets the order of hits, which
        /// PaintSelection later walks.
        /// </summary>
        internal void AddCell(int level, int row, Rect rect)
        {
            var hover = new RackCellHover();
            // Looked up once per cell to size the count badge. The badge text is fixed at build
            // time and does not refresh.
            var products = ProductsInCell(rack, level, row, levels, rows);
            hover.hoverOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0, 15, 118, 110)),
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0, 20, 184, 166)),
                BorderThickness = new Thickness(2),
                IsHitTestVisible = false,
            };
            hover.marker = new Border
            {
                Width = Math.Max(48, rect.Width * 0.42),
                Height = 5,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2),
                Opacity = 0,
                IsHitTestVisible = false,
            };
            var countBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 12),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 2, 8, 2),
                Visibility = products.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromArgb(240, 15, 118, 110)),
                Child = new TextBlock
                {
                    Text = products.Count.ToString(Inv),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                },
                IsHitTestVisible = false,
            };
            var content = new Grid();
            content.Children.Add(hover.hoverOverlay);
            content.Children.Add(hover.marker);
            content.Children.Add(countBadge);
            // Alpha 1 keeps the host invisible yet still hit-testable; WPF ignores mouse input
            // over a null background. The child elements turn hit testing off, so the host
            // receives every enter, leave and click.
            var host = new Border
            {
                Width = rect.Width,
                Height = rect.Height,
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Cursor = Cursors.Hand,
                Child = content,
                ToolTip = "Klik gambar untuk pasang produk",
            };
            Canvas.SetLeft(host, rect.X);
            Canvas.SetTop(host, rect.Y);
            host.MouseEnter += hover.OnMouseEnter;
            host.MouseLeave += hover.OnMouseLeave;
            hitLayer.Children.Add(host);
            // self is assigned only after the handlers are attached. Until then, SetHover sees
            // null and treats the cell as unselected.
            hover.self = new DisplayRakHit
            {
                Host = host,
                Marker = hover.marker,
                CountBadge = countBadge,
                HoverOverlay = hover.hoverOverlay,
                Level = level,
                Row = row,
            };
            hits.Add(hover.self);
        }

        internal void PaintSelection(int level, int row)
        {
            foreach (var hit in hits)
            {
                // Exactly one cell ends up selected, unless hits contains duplicate level/row
                // pairs. Every other cell is reset, so calling this again moves the highlight.
                hit.Selected = hit.Level == level && hit.Row == row;
                // Removes any running opacity animation first. An active animation would otherwise
                // override the local Opacity value set next.
                hit.Marker.BeginAnimation(UIElement.OpacityProperty, null);
                hit.Marker.Opacity = hit.Selected ? 1 : 0;
                hit.HoverOverlay.Background = hit.Selected
                    ? new SolidColorBrush(Color.FromArgb(85, 15, 118, 110))
                    : new SolidColorBrush(Color.FromArgb(0, 15, 118, 110));
                hit.HoverOverlay.BorderBrush = hit.Selected
                    ? new SolidColorBrush(Color.FromArgb(204, 20, 184, 166))
                    : new SolidColorBrush(Color.FromArgb(0, 20, 184, 166));
            }
        }
    }

    private sealed class RackCellHover
    {
        public DisplayRakHit? self;
        public Border hoverOverlay = null!;
        public Border marker = null!;

        internal void SetHover(bool on)
        {
            // Selected cells keep their stronger selected look (alpha 85/204, full marker) on both
            // enter and leave. Hovering cannot dim them.
            if (self is not null && self.Selected)
            {
                hoverOverlay.Background = new SolidColorBrush(Color.FromArgb(85, 15, 118, 110));
                hoverOverlay.BorderBrush = new SolidColorBrush(Color.FromArgb(204, 20, 184, 166));
                marker.Opacity = 1;
                return;
            }
            // The hover shade (alpha 56/153, marker 0.55) is lighter than the selected shade, so
            // the two states stay distinguishable.
            hoverOverlay.Background = on
                ? new SolidColorBrush(Color.FromArgb(56, 15, 118, 110))
                : new SolidColorBrush(Color.FromArgb(0, 15, 118, 110));
            hoverOverlay.BorderBrush = on
                ? new SolidColorBrush(Color.FromArgb(153, 20, 184, 166))
                : new SolidColorBrush(Color.FromArgb(0, 20, 184, 166));
            marker.BeginAnimation(UIElement.OpacityProperty, null);
            marker.Opacity = on ? 0.55 : 0;
        }

        internal void OnMouseEnter(object sender, MouseEventArgs e) => SetHover(true);

        internal void OnMouseLeave(object sender, MouseEventArgs e) => SetHover(false);
    }
}
