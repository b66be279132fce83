/*
 * Shows a pickup rack screen where a code is scanned or typed, looked up through App.Api, and the
 * matching order is shown in a selection panel with previews, document buttons and rack controls.
 * The list below is fetched for the current filter key ("awaiting", "staged" or "collected") and
 * rendered as cards, each mapped by SaleId in _cards. Card clicks and lookups both go through
 * SelectItem, which sets _selected and restyles every card. Assigning a rack or marking an order
 * collected calls the API and then reloads the list. LoadListAsync runs on Loaded and after each
 * filter or state change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed class PickupRackModuleView : UserControl
{
    /// <summary>
    /// Shared brushes for card and badge styling; RefreshCardStyles and the hover handlers switch
    /// cards between the default, hover and selected pairs.
    /// </summary>
    static readonly SolidColorBrush BorderDefault = new(Color.FromRgb(226, 232, 240));
    static readonly SolidColorBrush BorderHover = new(Color.FromRgb(148, 163, 184));
    static readonly SolidColorBrush BorderSelected = new(Color.FromRgb(14, 165, 233));
    static readonly SolidColorBrush BgSelected = new(Color.FromRgb(239, 249, 255));
    static readonly SolidColorBrush BgCard = Brushes.White;
    static readonly SolidColorBrush AccentBar = new(Color.FromRgb(14, 165, 233));
    static readonly SolidColorBrush RackBadgeBg = new(Color.FromRgb(220, 252, 231));
    static readonly SolidColorBrush RackBadgeFg = new(Color.FromRgb(22, 101, 52));
    static readonly SolidColorBrush AwaitingBadgeBg = new(Color.FromRgb(254, 243, 199));
    static readonly SolidColorBrush AwaitingBadgeFg = new(Color.FromRgb(146, 64, 14));
    static readonly SolidColorBrush SpkBadgeBg = new(Color.FromRgb(224, 231, 255));
    static readonly SolidColorBrush SpkBadgeFg = new(Color.FromRgb(55, 60, 168));
    static readonly SolidColorBrush SuccessFg = new(Color.FromRgb(5, 150, 105));

    readonly TextBox _scanBox = new();
    readonly TextBox _rackBox = new();
    readonly TextBlock _statusText = new();
    readonly TextBlock _selectedInvoiceText = new();
    readonly TextBlock _selectedSpkText = new();
    readonly TextBlock _selectedCustomerText = new();
    /// <summary>
    /// Holds the selected order's thumbnails, and _selectedItemsPanel holds its line-item rows;
    /// FillSelectionPreviews and HideSelected both clear them before reuse.
    /// </summary>
    readonly WrapPanel _selectedPreviewPanel = new();
    readonly StackPanel _selectedItemsPanel = new();
    readonly StackPanel _docButtonsRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
    readonly StackPanel _listPanel = new();
    readonly WrapPanel _filterPanel = new();
    readonly Border _selectionPanel = new();
    readonly StackPanel _rackRow = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Maps SaleId to its list card so RefreshCardStyles can restyle cards without rebuilding them;
    /// it is cleared and refilled on every LoadListAsync.
    /// </summary>
    readonly Dictionary<int, Border> _cards = new();
    readonly TextBlock _awaitingStat = new();
    readonly TextBlock _stagedStat = new();
    readonly TextBlock _collectedStat = new();
    /// <summary>
    /// The order shown in the selection panel, or null when the panel is hidden; the assign,
    /// collect and document actions all return early while it is null.
    /// </summary>
    PickupRackItem? _selected;
    /// <summary>
    /// Filter key sent to GetPickupRackAsync and used by BuildFilterButtons to mark the active
    /// button; the first load uses "awaiting".
    /// </summary>
    string _filter = "awaiting";

    public PickupRackModuleView()
    {
        Background = UiTheme.PageBg;
        FontFamily = UiTheme.Font;
        var page = new Grid { Margin = new Thickness(20) };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = BuildHeader();
        // Only the card list scrolls; the header row is sized Auto, so the scan box, filters and
        // selection panel stay fixed above it.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 16, 0, 0) };
        scroll.Content = _listPanel;
        Grid.SetRow(header, 0);
        Grid.SetRow(scroll, 1);
        page.Children.Add(header);
        page.Children.Add(scroll);
        Content = page;
        // The first list load waits for Loaded rather than running in the constructor; WPF can
        // raise Loaded again when the control is re-attached to a visual tree, and each time
        // triggers a reload.
        Loaded += async (_, _) => await LoadListAsync();
    }

    UIElement BuildHeader()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Rak Penungguan",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Scan barcode nota/SPK atau ketik nomor invoice",
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 0, 0, 14),
        });
        // Header children stack in this order: scan row, filter buttons, selection panel,
        // counters, then the status line.
        panel.Children.Add(BuildScanRow());
        panel.Children.Add(_filterPanel);
        panel.Children.Add(BuildSelectionPanel());
        panel.Children.Add(BuildStatsRow());
        _statusText.Foreground = UiTheme.TextMuted;
        _statusText.Margin = new Thickness(0, 8, 0, 0);
        _statusText.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(_statusText);
        // Fills _filterPanel after it has been added to the header, so the buttons appear in the
        // slot reserved above.
        BuildFilterButtons();
        return panel;
    }

    UIElement BuildScanRow()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The text box is borderless and transparent, so the rounded Border around it supplies the
        // visible frame.
        _scanBox.BorderThickness = new Thickness(0);
        _scanBox.Background = Brushes.Transparent;
        _scanBox.Padding = new Thickness(10, 8, 10, 8);
        _scanBox.FontFamily = new FontFamily("Consolas");
        // Enter in the scan box and the Cari button both run LookupAsync.
        _scanBox.KeyDown += OnScanKeyDown;
        var scanHost = new Border
        {
            Background = Brushes.White,
            BorderBrush = BorderDefault,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            Child = _scanBox,
        };

        var searchBtn = new Button { Content = "Cari", Padding = new Thickness(18, 9, 18, 9), Margin = new Thickness(8, 0, 0, 0) };
        UiTheme.ApplyPrimary(searchBtn);
        searchBtn.Click += async (_, _) => await LookupAsync();
        Grid.SetColumn(searchBtn, 1);
        grid.Children.Add(scanHost);
        grid.Children.Add(searchBtn);
        return grid;
    }

    UIElement BuildSelectionPanel()
    {
        // Starts collapsed; ShowSelected makes it visible and HideSelected collapses it again.
        _selectionPanel.Visibility = Visibility.Collapsed;
        _selectionPanel.Background = BgSelected;
        _selectionPanel.BorderBrush = BorderSelected;
        _selectionPanel.BorderThickness = new Thickness(2);
        _selectionPanel.CornerRadius = new CornerRadius(8);
        _selectionPanel.Padding = new Thickness(16);
        _selectionPanel.Margin = new Thickness(0, 0, 0, 12);
        var stack = new StackPanel();
        var chip = new Border
        {
            Background = AccentBar,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock { Text = "● Dipilih", Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold },
        };
        _selectedInvoiceText.FontFamily = new FontFamily("Consolas");
        _selectedInvoiceText.FontSize = 16;
        _selectedInvoiceText.FontWeight = FontWeights.Bold;
        _selectedInvoiceText.Foreground = UiTheme.TextPrimary;
        _selectedInvoiceText.Margin = new Thickness(0, 0, 0, 6);
        _selectedSpkText.FontFamily = new FontFamily("Consolas");
        _selectedSpkText.FontSize = 13;
        _selectedSpkText.Foreground = SpkBadgeFg;
        _selectedSpkText.TextWrapping = TextWrapping.Wrap;
        _selectedSpkText.Margin = new Thickness(0, 0, 0, 6);
        _selectedCustomerText.Foreground = UiTheme.TextMuted;
        _selectedCustomerText.Margin = new Thickness(0, 0, 0, 8);
        _selectedPreviewPanel.Margin = new Thickness(0, 0, 0, 8);
        _selectedItemsPanel.Margin = new Thickness(0, 0, 0, 10);

        var notaBtn = new Button { Content = "Lihat nota lengkap", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 0) };
        UiTheme.ApplySecondary(notaBtn);
        notaBtn.Click += async (_, _) => await OpenNotaAsync();
        var spkBtn = new Button { Content = "Lihat SPK + gambar", Padding = new Thickness(12, 7, 12, 7) };
        UiTheme.ApplySecondary(spkBtn);
        spkBtn.Click += async (_, _) => await OpenSpkAsync();
        // Clears the row before adding buttons, so a second call to this builder would not
        // duplicate them.
        _docButtonsRow.Children.Clear();
        _docButtonsRow.Children.Add(notaBtn);
        _docButtonsRow.Children.Add(spkBtn);

        _rackRow.Margin = new Thickness(0, 0, 0, 0);
        _rackBox.Width = 100;
        _rackBox.FontWeight = FontWeights.Bold;
        _rackBox.FontFamily = new FontFamily("Consolas");
        _rackBox.FontSize = 16;
        _rackBox.Padding = new Thickness(8, 6, 8, 6);
        _rackBox.Margin = new Thickness(0, 0, 8, 0);
        _rackBox.BorderBrush = BorderDefault;
        _rackBox.BorderThickness = new Thickness(1);
        var assignBtn = new Button { Content = "Simpan ke rak", Padding = new Thickness(14, 8, 14, 8) };
        UiTheme.ApplyPrimary(assignBtn);
        assignBtn.Click += async (_, _) => await AssignAsync();
        var collectBtn = new Button { Content = "Sudah diambil", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(8, 0, 0, 0) };
        UiTheme.ApplySecondary(collectBtn);
        collectBtn.Click += async (_, _) => await CollectAsync();
        // The rack row puts the rack text box next to the assign and collect buttons; both buttons
        // act on _selected and the assign button sends the trimmed box text.
        _rackRow.Children.Add(new TextBlock { Text = "Rak", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 10, 0) });
        _rackRow.Children.Add(_rackBox);
        _rackRow.Children.Add(assignBtn);
        _rackRow.Children.Add(collectBtn);

        stack.Children.Add(chip);
        // Uses the overload that inserts the existing field TextBlocks, so ShowSelected updates
        // these rows in place by setting Text. A WPF element can have only one parent, so these
        // blocks must be placed exactly once.
        stack.Children.Add(MakeMetaRow("Nota", _selectedInvoiceText));
        stack.Children.Add(MakeMetaRow("SPK", _selectedSpkText));
        stack.Children.Add(_selectedCustomerText);
        stack.Children.Add(_selectedPreviewPanel);
        stack.Children.Add(_selectedItemsPanel);
        stack.Children.Add(_docButtonsRow);
        stack.Children.Add(_rackRow);
        _selectionPanel.Child = stack;
        return _selectionPanel;
    }

    UIElement BuildStatsRow()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        panel.Children.Add(MakeStatChip("Belum di rak", _awaitingStat, AwaitingBadgeBg, AwaitingBadgeFg));
        panel.Children.Add(MakeStatChip("Di rak", _stagedStat, RackBadgeBg, RackBadgeFg));
        // Each chip writes into a field TextBlock that UpdateStats later fills with the server
        // counts.
        panel.Children.Add(MakeStatChip("Riwayat", _collectedStat, new SolidColorBrush(Color.FromRgb(241, 245, 249)), UiTheme.TextMuted));
        return panel;
    }

    static Border MakeStatChip(string label, TextBlock count, Brush bg, Brush fg)
    {
        // Mutates the caller's TextBlock and sets it to "0" until the first load reports real
        // counts.
        count.Text = "0";
        count.FontWeight = FontWeights.Bold;
        count.Foreground = fg;
        count.Margin = new Thickness(0, 0, 6, 0);
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(count);
        stack.Children.Add(new TextBlock { Text = label, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 8),
            Child = stack,
        };
    }

    /// <summary>
    /// Rebuilds every filter button from scratch, so active styling follows _filter; it must be
    /// called again whenever _filter changes, as the click handler and AssignAsync do.
    /// </summary>
    void BuildFilterButtons()
    {
        _filterPanel.Children.Clear();
        _filterPanel.Margin = new Thickness(0, 0, 0, 12);
        var filters = new[] { ("awaiting", "Belum di rak"), ("staged", "Di rak"), ("collected", "Riwayat") };
        foreach (var (key, label) in filters)
        {
            var active = _filter == key;
            var btn = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Tag = key,
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                Background = active ? AccentBar : Brushes.White,
                Foreground = active ? Brushes.White : UiTheme.TextPrimary,
                BorderBrush = active ? AccentBar : BorderDefault,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Template = FilterButtonTemplate(),
            };
            // The button's Tag holds its filter key, and the handler reads it back from there.
            var btnRef = btn;
            btn.Click += async (_, _) =>
            {
                // Sets the filter and redraws the buttons before the await, so the highlight
                // changes even if the later fetch fails.
                _filter = (string)btnRef.Tag!;
                BuildFilterButtons();
                await LoadListAsync();
            };
            _filterPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded Border whose background, border brush,
    /// thickness and padding are bound to the Button's own properties. Without this template, the
    /// Background and BorderBrush values set in BuildFilterButtons would be hidden behind the
    /// default look. A new template is built for every button on each rebuild.
    /// </summary>
    static ControlTemplate FilterButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// The handler is async void because it is an event handler; all other keys pass through
    /// untouched.
    /// </summary>
    async void OnScanKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Marks Enter as handled so the key is not processed further once the lookup starts.
        e.Handled = true;
        await LookupAsync();
    }

    async System.Threading.Tasks.Task LookupAsync()
    {
        var code = _scanBox.Text.Trim();
        // A blank or whitespace-only box does nothing and leaves the current selection and status
        // alone.
        if (code == "")
        {
            return;
        }
        try
        {
            // The lookup goes to the server rather than the loaded cards, so an order outside the
            // current filter can still be selected; that order then has no highlighted card.
            var row = await App.Api.LookupPickupRackAsync(code);
            SelectItem(row);
            // The scan box is emptied only on success, so after a failed lookup the code stays in
            // place to fix or retry.
            _scanBox.Text = "";
            _statusText.Text = "";
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
            _statusText.Foreground = UiTheme.Danger;
            // A failed lookup hides any previous selection so the rack actions cannot run on a
            // stale order.
            ClearSelection();
        }
    }

    /// <summary>
    /// The shared entry point for card clicks and lookups: it stores the item, fills the panel,
    /// then restyles all cards so exactly the card with the matching SaleId shows as active.
    /// </summary>
    void SelectItem(PickupRackItem item)
    {
        _selected = item;
        ShowSelected();
        RefreshCardStyles();
    }

    void ClearSelection()
    {
        _selected = null;
        HideSelected();
        RefreshCardStyles();
    }

    void ShowSelected()
    {
        if (_selected is null)
        {
            return;
        }
        _selectionPanel.Visibility = Visibility.Visible;
        _selectedInvoiceText.Text = _selected.InvoiceNumber;
        _selectedSpkText.Text = FormatSpkNumbers(_selected.SpkNumbers, _selected.InvoiceNumber);
        _selectedCustomerText.Text = _selected.CustomerName ?? "Tanpa nama pelanggan";
        // Loads the stored rack location into the editable box, or empties it when none is set, so
        // assigning again starts from the current value.
        _rackBox.Text = _selected.RackLocation ?? "";
        FillSelectionPreviews(_selected);
    }

    /// <summary>
    /// Puts up to 6 mockup images in first, then line-item images until the total reaches 8. For
    /// example, 6 mockups and 5 line items with images give all 6 mockups plus the first 2 line
    /// images. With no mockups, up to 8 line images appear.
    /// </summary>
    void FillSelectionPreviews(PickupRackItem item)
    {
        _selectedPreviewPanel.Children.Clear();
        _selectedItemsPanel.Children.Clear();
        var count = 0;
        foreach (var mockup in item.MockupImages.Take(6))
        {
            _selectedPreviewPanel.Children.Add(MakeThumb(mockup.ImageUrl, mockup.Name));
            count++;
        }
        // Every line item gets a text row, even after the thumbnail limit is reached or when it
        // has no image.
        foreach (var line in item.LineItems)
        {
            if (count < 8 && !string.IsNullOrWhiteSpace(line.ImageUrl))
            {
                _selectedPreviewPanel.Children.Add(MakeThumb(line.ImageUrl, line.Name));
                count++;
            }
            _selectedItemsPanel.Children.Add(new TextBlock
            {
                Text = $"• {line.Quantity:0.###}{(string.IsNullOrWhiteSpace(line.UnitLabel) ? "" : " " + line.UnitLabel)}  {line.Name}",
                FontSize = 12,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2),
            });
        }
        // Empty only when no mockup or line item had a usable image, in which case a placeholder
        // message takes the thumbnails' place.
        if (_selectedPreviewPanel.Children.Count == 0)
        {
            _selectedPreviewPanel.Children.Add(new TextBlock
            {
                Text = "Belum ada gambar produk/mockup untuk order ini.",
                Foreground = UiTheme.TextMuted,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }
    }

    static Border MakeThumb(string? url, string? tooltip, double size = 88)
    {
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(8),
            BorderBrush = BorderDefault,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Margin = new Thickness(0, 0, 8, 8),
            ClipToBounds = true,
            ToolTip = tooltip,
        };
        // Decodes at twice the display size, so an 88-unit thumb asks for a 176-pixel-wide decode.
        // A null image from the loader falls back to a dash placeholder.
        var image = NativeImageLoader.CreateImage(url, decodeWidth: (int)(size * 2));
        if (image is not null)
        {
            image.Stretch = Stretch.UniformToFill;
            image.Width = size;
            image.Height = size;
            border.Child = image;
        }
        else
        {
            border.Child = new TextBlock
            {
                Text = "—",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = UiTheme.TextMuted,
            };
        }
        return border;
    }

    async System.Threading.Tasks.Task OpenNotaAsync()
    {
        if (_selected is null)
        {
            return;
        }
        try
        {
            // Fetches the receipt for the selected sale and shows it modally, owned by this
            // control's window; any error is shown in a message box.
            var receipt = await App.Api.GetPosReceiptAsync(_selected.SaleId, "single");
            var receiptWindow = new PosReceiptWindow(receipt, Window.GetWindow(this));
            receiptWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    async System.Threading.Tasks.Task OpenSpkAsync()
    {
        if (_selected is null)
        {
            return;
        }
        try
        {
            // Prefers FirstSpkId and falls back to the Id of the first SpkIds entry; the pattern
            // check treats null, zero and negative ids as "no SPK" and shows a message without
            // calling the API.
            var spkId = _selected.FirstSpkId ?? _selected.SpkIds.FirstOrDefault()?.Id;
            if (spkId is null or <= 0)
            {
                MessageBox.Show("Order ini belum punya SPK. Buka nota untuk cek item barang.", "Bravatix");
                return;
            }
            var spk = await App.Api.GetSpkAsync(spkId.Value);
            var owner = Window.GetWindow(this);
            // A null EditLayout is replaced with an empty list before it is passed to the preview
            // window.
            var printPreview = new SpkPrintPreviewWindow(spk, spk.EditLayout ?? new List<SpkEditLayoutCard>()) { Owner = owner };
            printPreview.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix");
        }
    }

    /// <summary>
    /// Hides the panel and drops its thumbnails and item rows; the invoice, SPK and customer texts
    /// keep their old values until the next ShowSelected.
    /// </summary>
    void HideSelected()
    {
        _selectionPanel.Visibility = Visibility.Collapsed;
        _selectedPreviewPanel.Children.Clear();
        _selectedItemsPanel.Children.Clear();
    }

    void RefreshCardStyles()
    {
        // The comparison is false for every card when _selected is null, so clearing the selection
        // resets all cards to the default style.
        foreach (var (saleId, card) in _cards)
        {
            var active = _selected?.SaleId == saleId;
            card.Background = active ? BgSelected : BgCard;
            card.BorderBrush = active ? BorderSelected : BorderDefault;
            card.BorderThickness = new Thickness(active ? 2 : 1, active ? 2 : 1, active ? 2 : 1, active ? 2 : 1);
            // Depends on BuildItemCard adding the accent bar as the first child of the card's
            // Grid; if that order changes, the bar is no longer toggled.
            if (card.Child is Grid grid && grid.Children.Count > 0 && grid.Children[0] is Border bar)
            {
                bar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    async System.Threading.Tasks.Task AssignAsync()
    {
        if (_selected is null)
        {
            return;
        }
        try
        {
            // The server's returned item replaces _selected, so the panel and status show the rack
            // location as stored rather than as typed.
            _selected = await App.Api.AssignPickupRackAsync(_selected.SaleId, _rackBox.Text.Trim());
            _statusText.Foreground = SuccessFg;
            _statusText.Text = $"✓ Tersimpan di rak {_selected.RackLocation}";
            ShowSelected();
            // After a successful assign, the view switches to the "staged" filter and reloads, so
            // the order appears among the racked ones and stays selected there.
            _filter = "staged";
            BuildFilterButtons();
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            _statusText.Foreground = UiTheme.Danger;
            _statusText.Text = ex.Message;
        }
    }

    async System.Threading.Tasks.Task CollectAsync()
    {
        if (_selected is null)
        {
            return;
        }
        try
        {
            // The invoice number is copied before ClearSelection sets _selected to null, because
            // the success message still needs it.
            var invoice = _selected.InvoiceNumber;
            await App.Api.MarkPickupCollectedAsync(_selected.SaleId);
            _statusText.Foreground = SuccessFg;
            _statusText.Text = $"✓ Invoice {invoice} sudah diambil pelanggan";
            ClearSelection();
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            _statusText.Foreground = UiTheme.Danger;
            _statusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The three counters come from the server's totals for all filters, while listCount is only
    /// the number of orders in the current list.
    /// </summary>
    void UpdateStats(PickupRackCounts counts, int listCount)
    {
        _awaitingStat.Text = counts.Awaiting.ToString();
        _stagedStat.Text = counts.Staged.ToString();
        _collectedStat.Text = counts.Collected.ToString();
        _statusText.Foreground = UiTheme.TextMuted;
        _statusText.Text = listCount == 0 ? "Tidak ada order di filter ini." : $"Menampilkan {listCount} order";
    }

    async System.Threading.Tasks.Task LoadListAsync()
    {
        try
        {
            // The data is fetched before the panel is cleared, so a failed request leaves the
            // previous cards and _cards map in place and only reports the error.
            var data = await App.Api.GetPickupRackAsync(_filter);
            _listPanel.Children.Clear();
            _cards.Clear();
            // An empty result shows a message chosen by filter; any key other than "awaiting" or
            // "staged" gets the history message.
            if (data.Items.Count == 0)
            {
                _listPanel.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BorderBrush = BorderDefault,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(24, 40, 24, 40),
                    Child = new TextBlock
                    {
                        Text = _filter switch
                        {
                            "awaiting" => "Belum ada order yang menunggu penempatan rak.",
                            "staged" => "Belum ada order di rak.",
                            _ => "Belum ada riwayat pengambilan.",
                        },
                        Foreground = UiTheme.TextMuted,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                    },
                });
            }
            foreach (var item in data.Items)
            {
                var card = BuildItemCard(item);
                // The indexer keeps only the last card for a repeated SaleId, but every card is
                // still added to the panel.
                _cards[item.SaleId] = card;
                _listPanel.Children.Add(card);
            }
            UpdateStats(data.Counts, data.Items.Count);
            // Restyling after the rebuild gives the new card for a still-selected SaleId its
            // highlight back.
            RefreshCardStyles();
        }
        catch (Exception ex)
        {
            _statusText.Foreground = UiTheme.Danger;
            _statusText.Text = ex.Message;
        }
    }

    Border BuildItemCard(PickupRackItem item)
    {
        // The accent bar starts collapsed and is shown only by RefreshCardStyles for the selected
        // card; it must stay the first child of the row Grid.
        var bar = new Border { Width = 4, Background = AccentBar, CornerRadius = new CornerRadius(4, 0, 0, 4), Visibility = Visibility.Collapsed };
        var content = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };

        var topRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var badges = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // A rack badge needs both IsOnRack and a non-blank location; otherwise the card shows the
        // not-on-rack badge.
        if (item.IsOnRack && !string.IsNullOrWhiteSpace(item.RackLocation))
        {
            badges.Children.Add(MakeBadge($"Rak {item.RackLocation}", RackBadgeBg, RackBadgeFg));
        }
        else
        {
            badges.Children.Add(MakeBadge("Belum di rak", AwaitingBadgeBg, AwaitingBadgeFg));
        }
        Grid.SetColumn(badges, 1);
        topRow.Children.Add(badges);
        content.Children.Add(topRow);

        content.Children.Add(MakeMetaRow("Nota", item.InvoiceNumber, UiTheme.TextPrimary, 13, FontWeights.Bold));
        content.Children.Add(MakeMetaRow("SPK", FormatSpkNumbers(item.SpkNumbers, item.InvoiceNumber), SpkBadgeFg, 13, FontWeights.SemiBold));
        content.Children.Add(new TextBlock { Text = item.CustomerName ?? "—", Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 0, 0, 6) });

        var thumbs = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Combines mockup URLs and then line-item URLs, drops blanks, removes case-insensitive
        // duplicates and keeps the first 4. For example, mockups "A.png" and "a.PNG" with a line
        // image "b.png" give two thumbs.
        foreach (var url in item.MockupImages.Select(m => m.ImageUrl)
            .Concat(item.LineItems.Select(l => l.ImageUrl).Where(u => !string.IsNullOrWhiteSpace(u)))
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4))
        {
            thumbs.Children.Add(MakeThumb(url, item.InvoiceNumber, 56));
        }
        if (thumbs.Children.Count > 0)
        {
            content.Children.Add(thumbs);
        }
        if (item.LineItems.Count > 0)
        {
            // Summarizes only the first three line items; unlike the selection panel, the unit
            // label is left out.
            content.Children.Add(new TextBlock
            {
                Text = string.Join(", ", item.LineItems.Take(3).Select(l => $"{l.Quantity:0.###} {l.Name}")),
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(bar, 0);
        Grid.SetColumn(content, 1);
        row.Children.Add(bar);
        row.Children.Add(content);

        var card = new Border
        {
            Background = BgCard,
            BorderBrush = BorderDefault,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 12, 12, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = row,
            Cursor = Cursors.Hand,
        };
        // Hover changes only the border of cards that are not selected, so the selected card keeps
        // its highlight; the check reads _selected when the event fires, not when the card was
        // built.
        card.MouseEnter += (_, _) =>
        {
            if (_selected?.SaleId != item.SaleId)
            {
                card.BorderBrush = BorderHover;
            }
        };
        card.MouseLeave += (_, _) =>
        {
            if (_selected?.SaleId != item.SaleId)
            {
                card.BorderBrush = BorderDefault;
            }
        };
        // Selecting a card uses the item from the last list load without another server call.
        card.MouseLeftButtonUp += (_, _) => SelectItem(item);
        return card;
    }

    /// <summary>
    /// Builds a label and value row with a fixed 42-unit label column. The value defaults to normal
    /// weight, size 12 and the primary text brush.
    /// </summary>
    static Grid MakeMetaRow(string label, string value, Brush? valueBrush = null, double fontSize = 12, FontWeight? valueWeight = null)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelBlock = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextMuted,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var valueBlock = new TextBlock
        {
            Text = value,
            FontFamily = new FontFamily("Consolas"),
            FontSize = fontSize,
            FontWeight = valueWeight ?? FontWeights.Normal,
            Foreground = valueBrush ?? UiTheme.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(labelBlock, 0);
        Grid.SetColumn(valueBlock, 1);
        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        return row;
    }

    /// <summary>
    /// Inserts a TextBlock the caller owns instead of creating one, so the caller can update the
    /// value later by setting its Text.
    /// </summary>
    static Grid MakeMetaRow(string label, TextBlock valueBlock)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelBlock = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextMuted,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(labelBlock, 0);
        Grid.SetColumn(valueBlock, 1);
        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        return row;
    }

    /// <summary>
    /// Joins SPK numbers with ", ", falls back to the invoice number when there are none, and shows
    /// "—" when that is also blank. For example, ["S1","S2"] gives "S1, S2", and an empty list with
    /// invoice "INV9" gives "INV9".
    /// </summary>
    static string FormatSpkNumbers(IReadOnlyList<string> spkNumbers, string? invoiceFallback = null)
    {
        if (spkNumbers.Count > 0)
        {
            return string.Join(", ", spkNumbers);
        }
        return string.IsNullOrWhiteSpace(invoiceFallback) ? "—" : invoiceFallback;
    }

    /// <summary>
    /// A small rounded label used for the rack and not-on-rack states in each card's top row.
    /// </summary>
    static Border MakeBadge(string text, Brush bg, Brush fg) =>
        new()
        {
            Background = bg,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(4, 0, 0, 0),
            Child = new TextBlock { Text = text, Foreground = fg, FontSize = 12, FontWeight = FontWeights.SemiBold },
        };
}
