/*
 * Builds the Produk/Jasa kind tabs and a searchable category dropdown for the stock transfer admin
 * view, and keeps the filter state in step with what the user picks. A tab click resets the filter
 * fields, restyles the tabs, rebuilds the options with RefreshCategoryOptions, then reloads page 1
 * through LoadProductsAsync. Opening the picker shows a popup whose search box re-ranks
 * _categoryAllItems through PosCategorySearch.RankMatches on each keystroke. Arrow keys move the
 * highlight, and Enter or a click commits through CommitCategorySelectionAsync, which writes
 * either _categoryId or _jasaGroup and reloads only when the choice changed. The Build methods
 * must run first: every other method null-checks the controls they create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Bravatix.Native.Views;

public sealed partial class StockTransferAdminView : UserControl
{
    // ============================================================
    // Filter UI
    // ============================================================
    private Border BuildPickerKindTabs()
    {
        // The tab buttons are kept in fields so SyncPickerKindUi can restyle them whenever the
        // kind changes.
        _tabProdukBtn = MakeKindTab("Produk");
        _tabJasaBtn = MakeKindTab("Jasa");

        _tabProdukBtn.Click += async (_, _) =>
        {
            // Clicking the tab that is already active returns at once, so the filter is not reset
            // and nothing reloads. Products filter by _categoryId and services by _jasaGroup, so
            // both are cleared when switching.
            if (_pickerKind == "produk") return;
            _pickerKind = "produk";
            _categoryId = null;
            _jasaGroup = null;
            // The order matters: restyle the tabs, then rebuild the option list and labels for the
            // new kind, then reset to page 1 before loading, so the load reads the new kind and
            // page.
            SyncPickerKindUi();
            RefreshCategoryOptions();
            _page = 1;
            await LoadProductsAsync();
        };
        // Mirror of the Produk handler for the service kind.
        _tabJasaBtn.Click += async (_, _) =>
        {
            if (_pickerKind == "jasa") return;
            _pickerKind = "jasa";
            _categoryId = null;
            _jasaGroup = null;
            SyncPickerKindUi();
            RefreshCategoryOptions();
            _page = 1;
            await LoadProductsAsync();
        };

        // The pale container gives the two tabs a segmented look; StyleKindTab supplies the active
        // tab's fill.
        Border wrap = new()
        {
            Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xF4)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2),
            Height = 38,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _tabProdukBtn, _tabJasaBtn }
            }
        };
        return wrap;
    }

    /// <summary>Native category picker — popup with a search box.</summary>
    private StackPanel BuildCategoryPicker()
    {
        // RefreshCategoryOptions switches this label between KATEGORI and JENIS.
        _categoryLabel = new TextBlock
        {
            Text = "KATEGORI", FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        // SyncCategoryPickerLabel fills this with the chosen name or the "all" fallback for the
        // current kind; long names end in an ellipsis.
        _categoryPickerText = new TextBlock
        {
            Text = "Semua produk",
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        TextBlock chev = new()
        {
            Text = "\uE70D",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Border chevWrap = new()
        {
            Width = 22, Height = 22,
            Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)),
            CornerRadius = new CornerRadius(2),
            Child = chev
        };

        // The star column gives the name all remaining width while the chevron box keeps its fixed
        // size.
        Grid pickerInner = new() { Margin = new Thickness(10, 0, 6, 0) };
        pickerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pickerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_categoryPickerText, 0);
        Grid.SetColumn(chevWrap, 1);
        pickerInner.Children.Add(_categoryPickerText);
        pickerInner.Children.Add(chevWrap);

        // A Border rather than a Button serves as the clickable picker, so clicks arrive through
        // MouseLeftButtonUp.
        _categoryPickerBtn = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Cursor = Cursors.Hand,
            Child = pickerInner,
            ToolTip = "Klik lalu ketik untuk cari kategori"
        };
        // Each click flips the popup open or closed.
        _categoryPickerBtn.MouseLeftButtonUp += (_, _) => ToggleCategoryPopup();

        _categorySearchBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
            VerticalContentAlignment = VerticalAlignment.Center,
            CaretBrush = BrandCyan
        };
        // Text changes update the placeholder and, only while the popup is open, refilter the
        // list.
        _categorySearchBox.TextChanged += (_, _) => OnCategorySearchTextChanged();
        // PreviewKeyDown lets Up, Down, Enter and Escape be caught before the TextBox handles
        // them.
        _categorySearchBox.PreviewKeyDown += OnCategorySearchPreviewKeyDown;

        // IsHitTestVisible false lets clicks pass through the placeholder to the text box beneath
        // it.
        _categorySearchPlaceholder = new TextBlock
        {
            Text = "Cari kategori…",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        TextBlock searchIcon = new()
        {
            Text = "\uE721",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        Grid searchInner = new();
        searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(searchIcon, 0);
        Grid.SetColumn(_categorySearchBox, 1);
        // The placeholder shares the search box's cell so it overlays the box while the box is
        // empty.
        Grid.SetColumn(_categorySearchPlaceholder, 1);
        searchInner.Children.Add(searchIcon);
        searchInner.Children.Add(_categorySearchBox);
        searchInner.Children.Add(_categorySearchPlaceholder);

        Border searchWrap = new()
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 8, 10, 8),
            Child = searchInner
        };

        // Each PosCategoryFilter is shown by its Name; MaxHeight caps the list and the vertical
        // scrollbar appears only when needed.
        _categoryList = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(2),
            MaxHeight = 260,
            DisplayMemberPath = "Name"
        };
        // Commits happen on mouse-up, so clicking the row that is already selected still commits.
        // Selection moved by arrow keys or by filtering does not commit.
        _categoryList.PreviewMouseLeftButtonUp += OnCategoryListPreviewMouseUp;
        ScrollViewer.SetHorizontalScrollBarVisibility(_categoryList, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_categoryList, ScrollBarVisibility.Auto);

        // ApplyCategoryListFilter shows this hint only when the query matches no option.
        _categoryEmptyHint = new TextBlock
        {
            Text = "Tidak ada kategori yang cocok",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Margin = new Thickness(12, 8, 12, 10),
            Visibility = Visibility.Collapsed
        };

        // In a DockPanel the last child fills the leftover space, so the list sits between the
        // search header and the bottom hint.
        DockPanel popupDock = new();
        DockPanel.SetDock(searchWrap, Dock.Top);
        DockPanel.SetDock(_categoryEmptyHint, Dock.Bottom);
        popupDock.Children.Add(searchWrap);
        popupDock.Children.Add(_categoryEmptyHint);
        popupDock.Children.Add(_categoryList);

        Border popupCard = new()
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            SnapsToDevicePixels = true,
            Child = popupDock
        };

        // StaysOpen false closes the popup on outside clicks; AllowsTransparency is needed for the
        // fade animation and the card's rounded corners to render.
        _categoryPopup = new System.Windows.Controls.Primitives.Popup
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            PlacementTarget = _categoryPickerBtn,
            AllowsTransparency = true,
            StaysOpen = false,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            Child = popupCard
        };
        // Each opening starts from an empty query: the full list is shown, with the current choice
        // highlighted and scrolled into view.
        _categoryPopup.Opened += (_, _) =>
        {
            if (_categorySearchBox == null) return;
            _categorySearchBox.Text = "";
            UpdateCategorySearchPlaceholder();
            ApplyCategoryListFilter(selectCurrent: true);
            // Focus is deferred to Input priority so it lands after the popup is shown, letting
            // typing go straight into the search box.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _categorySearchBox.Focus();
                Keyboard.Focus(_categorySearchBox);
            }), System.Windows.Threading.DispatcherPriority.Input);
        };
        // Clearing the text here only updates the placeholder, because the popup is already
        // closed. The list keeps its last filtered items until the next Opened refills it.
        _categoryPopup.Closed += (_, _) =>
        {
            if (_categorySearchBox != null) _categorySearchBox.Text = "";
            UpdateCategorySearchPlaceholder();
        };

        // The popup is a child of this fixed-size host, and its placement stays tied to the picker
        // border.
        Grid host = new()
        {
            Width = 220, Height = 38,
            VerticalAlignment = VerticalAlignment.Center
        };
        host.Children.Add(_categoryPickerBtn);
        host.Children.Add(_categoryPopup);

        // The card starts at the host's 220 width and then tracks the host's actual width, so the
        // dropdown always matches the picker.
        popupCard.MinWidth = 220;
        popupCard.Width = 220;
        host.SizeChanged += (_, _) =>
        {
            popupCard.MinWidth = host.ActualWidth;
            popupCard.Width = host.ActualWidth;
        };

        StackPanel root = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(_categoryLabel);
        root.Children.Add(host);
        return root;
    }

    /// <summary>
    /// Does nothing until BuildCategoryPicker has created the popup.
    /// </summary>
    private void ToggleCategoryPopup()
    {
        if (_categoryPopup == null) return;
        _categoryPopup.IsOpen = !_categoryPopup.IsOpen;
    }

    private void CloseCategoryPopup()
    {
        if (_categoryPopup != null)
            _categoryPopup.IsOpen = false;
    }

    private void UpdateCategorySearchPlaceholder()
    {
        if (_categorySearchPlaceholder == null || _categorySearchBox == null) return;
        // A query of only whitespace counts as empty, so the placeholder stays visible.
        _categorySearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(_categorySearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the visible list from the current query. The suppress flag is up while ItemsSource
    /// and the selection are set, and the mouse-up handler returns early while it is set.
    /// </summary>
    private void ApplyCategoryListFilter(bool selectCurrent)
    {
        if (_categoryList == null) return;

        // Ranking always starts from _categoryAllItems, so deleting characters widens the results
        // again.
        List<PosCategoryFilter> filtered = PosCategorySearch.RankMatches(_categoryAllItems, _categorySearchBox?.Text);
        _suppressCategoryChange = true;
        _categoryList.ItemsSource = filtered;

        if (_categoryEmptyHint != null)
            _categoryEmptyHint.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Matching uses PosCategorySearch.Same rather than reference equality. If the current
        // choice is filtered out, no item is selected.
        if (selectCurrent && _selectedCategory != null)
        {
            PosCategoryFilter? match = filtered.FirstOrDefault(c => PosCategorySearch.Same(c, _selectedCategory));
            if (match != null)
            {
                _categoryList.SelectedItem = match;
                _categoryList.ScrollIntoView(match);
            }
        }

        _suppressCategoryChange = false;
    }

    private void OnCategorySearchTextChanged()
    {
        UpdateCategorySearchPlaceholder();
        // Text cleared by Opened, Closed or RefreshCategoryOptions while the popup is closed only
        // updates the placeholder.
        if (_categoryPopup?.IsOpen != true) return;

        ApplyCategoryListFilter(selectCurrent: false);
        // After typing, the top-ranked match is preselected so Enter picks it. For example, a
        // query leaving three items selects index 0.
        if (_categoryList is null || _categoryList.Items.Count == 0) return;

        _suppressCategoryChange = true;
        _categoryList.SelectedIndex = 0;
        if (_categoryList.SelectedItem != null)
            _categoryList.ScrollIntoView(_categoryList.SelectedItem);
        _suppressCategoryChange = false;
    }

    private void OnCategorySearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_categoryList == null) return;

        if (e.Key == Key.Escape)
        {
            CloseCategoryPopup();
            e.Handled = true;
            return;
        }

        // Navigation wraps around. With 5 items, Down at index 4 goes to 0 and Up at 0 goes to 4.
        // With nothing selected (-1), Down goes to 0, and Up goes to 4 because next > 0 is false.
        if (e.Key is Key.Up or Key.Down)
        {
            // Returns without marking the key handled, so an empty list lets the text box receive
            // it.
            if (_categoryList.Items.Count == 0) return;
            int next = _categoryList.SelectedIndex;
            if (e.Key == Key.Down)
                _categoryList.SelectedIndex = next < 0 ? 0 : (next < _categoryList.Items.Count - 1 ? next + 1 : 0);
            else
                _categoryList.SelectedIndex = next > 0 ? next - 1 : _categoryList.Items.Count - 1;
            if (_categoryList.SelectedItem != null)
                _categoryList.ScrollIntoView(_categoryList.SelectedItem);
            e.Handled = true;
            return;
        }

        // Enter commits the highlighted item, or the first item if none is highlighted. The task
        // is started without awaiting. The key is marked handled even when the list is empty.
        if (e.Key == Key.Enter)
        {
            if (_categoryList.SelectedItem is PosCategoryFilter selected)
                _ = CommitCategorySelectionAsync(selected);
            else if (_categoryList.Items.Count > 0 && _categoryList.Items[0] is PosCategoryFilter first)
                _ = CommitCategorySelectionAsync(first);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks from the clicked element up the visual tree until it reaches a ListBoxItem or the
    /// ListBox itself. A click on the scrollbar or on empty space stops at the ListBox and commits
    /// nothing.
    /// </summary>
    private void OnCategoryListPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_categoryPopup?.IsOpen != true || _suppressCategoryChange) return;

        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source != null && source is not ListBoxItem and not ListBox)
            source = VisualTreeHelper.GetParent(source);

        if (source is ListBoxItem item && item.DataContext is PosCategoryFilter chosen)
        {
            _ = CommitCategorySelectionAsync(chosen);
            e.Handled = true;
        }
    }

    private async Task CommitCategorySelectionAsync(PosCategoryFilter chosen)
    {
        // changed is computed before _selectedCategory is overwritten. The first commit, with no
        // prior selection, always counts as a change.
        bool changed = _selectedCategory == null || !PosCategorySearch.Same(_selectedCategory, chosen);
        _selectedCategory = chosen;
        SyncCategoryPickerLabel();
        CloseCategoryPopup();

        // For services, the "Semua jasa" entry has a null key, so _jasaGroup becomes null. For
        // products, Id 0 (the "Semua produk" entry) or any negative Id becomes null, while Id 7
        // stays 7.
        if (_pickerKind == "jasa")
        {
            _jasaGroup = string.IsNullOrWhiteSpace(chosen.JasaGroupKey) ? null : chosen.JasaGroupKey;
            _categoryId = null;
        }
        else
        {
            _categoryId = chosen.Id <= 0 ? null : chosen.Id;
            _jasaGroup = null;
        }

        // Re-choosing the same option still closes the popup and rewrites the filter fields, but
        // it neither resets the page nor reloads.
        if (!changed) return;
        _page = 1;
        await LoadProductsAsync();
    }

    private void SyncCategoryPickerLabel()
    {
        if (_categoryPickerText == null) return;
        // With nothing selected, the label falls back to the "all" text for the current kind.
        _categoryPickerText.Text = _selectedCategory?.Name
            ?? (_pickerKind == "jasa" ? "Semua jasa" : "Semua produk");
    }

    /// <summary>
    /// Rebuilds the options for the current kind with an "all" entry first. It resets the selection
    /// to that entry, clears both filter fields and relabels the search prompts; it does not
    /// reload.
    /// </summary>
    private void RefreshCategoryOptions()
    {
        List<PosCategoryFilter> items;
        if (_pickerKind == "jasa")
        {
            items = [new PosCategoryFilter { Id = 0, Name = "Semua jasa", JasaGroupKey = null }];
            // Blank keys are dropped before numbering, so service Ids run 1, 2, 3… over the
            // remaining groups in order. These Ids are positional and are not used for filtering.
            items.AddRange(_jasaGroups
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .Select((g, i) => new PosCategoryFilter { Id = i + 1, Name = g.Label, JasaGroupKey = g.Key }));
            if (_categoryLabel != null) _categoryLabel.Text = "JENIS";
            if (_searchPlaceholder != null) _searchPlaceholder.Text = "Cari nama / SKU jasa…";
            if (_categorySearchPlaceholder != null) _categorySearchPlaceholder.Text = "Cari jenis jasa…";
        }
        else
        {
            // The product list is the "all" entry with Id 0 followed by _produkCategories in their
            // given order.
            items =
            [
                new PosCategoryFilter { Id = 0, Name = "Semua produk" },
                .. _produkCategories
            ];
            if (_categoryLabel != null) _categoryLabel.Text = "KATEGORI";
            if (_searchPlaceholder != null) _searchPlaceholder.Text = "Cari produk / SKU...";
            if (_categorySearchPlaceholder != null) _categorySearchPlaceholder.Text = "Cari kategori…";
        }

        _categoryAllItems = items;
        // items always holds the "all" entry here, so the selection becomes index 0.
        _selectedCategory = items.Count > 0 ? items[0] : null;
        _categoryId = null;
        _jasaGroup = null;
        SyncCategoryPickerLabel();
        if (_categorySearchBox != null)
            _categorySearchBox.Text = "";
        UpdateCategorySearchPlaceholder();
        ApplyCategoryListFilter(selectCurrent: true);
    }

    private static Button MakeKindTab(string label)
    {
        Button b = new()
        {
            Content = label,
            Width = label == "Produk" ? 84 : 68,
            Height = 34,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
            Template = SharpButtonTemplate(Brushes.Transparent, new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)))
        };
        return b;
    }

    private void SyncPickerKindUi()
    {
        // Any kind other than "jasa" counts as products. Each kind switch also clears
        // _inStockOnly.
        bool produk = _pickerKind != "jasa";
        StyleKindTab(_tabProdukBtn, produk);
        StyleKindTab(_tabJasaBtn, !produk);
        _inStockOnly = false;
    }

    /// <summary>
    /// The template is rebuilt on each call because it is made from brushes. The active tab gets
    /// the brand fill with a darker second brush; an inactive tab stays transparent with a light
    /// grey one.
    /// </summary>
    private static void StyleKindTab(Button? btn, bool active)
    {
        if (btn == null) return;
        btn.Background = active ? BrandCyan : Brushes.Transparent;
        btn.Foreground = active ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
        btn.Template = SharpButtonTemplate(
            btn.Background,
            active
                ? new SolidColorBrush(Color.FromRgb(0x02, 0x8A, 0xC7))
                : new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)));
    }
}
