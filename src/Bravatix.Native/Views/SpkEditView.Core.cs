/*
 * Builds the SPK edit workspace in code as a header, a flash-message strip, a footer and a framed
 * two-pane grid of cards on the left and a panel on the right. On load it fetches the SPK from
 * App.Api and picks which layout cards to show, then rebuilds the whole visual tree. Every rebuild
 * clears _root and creates new elements, so the scroll viewers are replaced each time; their
 * offsets are captured first and reapplied once the new layout has loaded. The builder methods
 * read shared state (_spk, _cards, the selection ids and _canEdit), so RebuildUi is only useful
 * after _spk has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Native WPF Edit SPK — three-column workspace.</summary>
public sealed partial class SpkEditView : UserControl
{
    /// <summary>
    /// Identifies the SPK that is fetched on every reload, reset on the server and passed back when
    /// navigating to the studio.
    /// </summary>
    private readonly int _spkId;
    /// <summary>
    /// Null until the first fetch succeeds; SyncPanelSelections and RebuildUi return early while it
    /// is null.
    /// </summary>
    private SpkDetail? _spk;
    /// <summary>
    /// Local working copy of the layout; added cards live only here until saved, and ReloadAsync
    /// keeps this list over the server snapshot.
    /// </summary>
    private List<SpkEditLayoutCard> _cards = [];
    private string? _selectedCardId;
    private string? _selectedLogoKey;
    private int? _selectedMockupId;
    private int? _selectedLogoJobId;
    /// <summary>
    /// True unless the server's CanEditHead is exactly false, so a null value counts as editable;
    /// gates the Reset, Simpan and add-card buttons.
    /// </summary>
    private bool _canEdit;
    /// <summary>
    /// These viewers are recreated by every rebuild, so the paired offset fields hold the scroll
    /// position across rebuilds and reloads.
    /// </summary>
    private ScrollViewer? _leftCardsScroll;
    private ScrollViewer? _rightPanelScroll;
    private double _leftCardsScrollOffset;
    private double _rightPanelScrollOffset;

    private const string DragKindFmt = "Bravatix.SpkEdit.Kind";
    private const string DragIdFmt = "Bravatix.SpkEdit.Id";
    private const string KindMockup = "mockup";
    private const string KindJasa = "jasa";
    private const string KindProduk = "produk";
    private const string KindNote = "note";

    /// <summary>
    /// Set once as the control's Content; rebuilds only swap its children.
    /// </summary>
    private readonly DockPanel _root = new();
    /// <summary>
    /// Reused rather than recreated, so flash messages survive RebuildUi; only ReloadAsync clears
    /// them.
    /// </summary>
    private readonly StackPanel _flash = new() { Margin = new Thickness(16, 8, 16, 0) };
    private string _newNoteTag = "Produksi";
    private string _newNoteText = "";

    public SpkEditView(int spkId)
    {
        InitializeComponent();
        _spkId = spkId;
        Background = Hex("#F1F5F9");
        FontFamily = new FontFamily("Figtree, Segoe UI, sans-serif");
        Content = _root;
        // Runs on every Loaded event, so re-attaching the control fetches the SPK again; failures
        // are caught inside ReloadAsync.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Clones the current cards before anything is cleared, so local additions win over the
        // server layout; e.g. two server cards plus one unsaved Size Card reload as three cards.
        List<SpkEditLayoutCard>? layoutBackup = _cards.Count > 0
            ? _cards.Select(CloneCard).ToList()
            : null;
        var selectedBackup = _selectedCardId;
        // Prefers the live viewer's position and falls back to the stored value when no viewer
        // exists yet, as on first load.
        var leftOffset = _leftCardsScroll?.VerticalOffset ?? _leftCardsScrollOffset;
        var rightOffset = _rightPanelScroll?.VerticalOffset ?? _rightPanelScrollOffset;

        // The view is emptied before the await, so on failure only the error text is shown.
        _root.Children.Clear();
        _flash.Children.Clear();
        _leftCardsScroll = null;
        _rightPanelScroll = null;

        try
        {
            _spk = await App.Api.GetSpkAsync(_spkId);
            _canEdit = _spk.CanEditHead != false;

            // Jangan timpa layout lokal dengan snapshot server setelah tambah kartu/opsi
            // (Simpan ulang / refresh fokus tetap bawa card baru).
            if (layoutBackup is { Count: > 0 })
            {
                _cards = layoutBackup;
                // Keeps the previous selection if that card still exists, otherwise the first
                // size_card, otherwise the first card, otherwise null for an empty list.
                _selectedCardId = selectedBackup is not null
                    && _cards.Any(c => c.Id == selectedBackup)
                    ? selectedBackup
                    : _cards.FirstOrDefault(c => c.Type == "size_card")?.Id
                      ?? _cards.FirstOrDefault()?.Id;
            }
            else
            {
                // A null EditLayout becomes an empty list; cards are cloned so later edits do not
                // alter the objects held by _spk.
                _cards = (_spk.EditLayout ?? [])
                    .Select(CloneCard)
                    .ToList();
                if (_selectedCardId is null || _cards.All(c => c.Id != _selectedCardId))
                    _selectedCardId = _cards.FirstOrDefault(c => c.Type == "size_card")?.Id
                        ?? _cards.FirstOrDefault()?.Id;
            }

            // Writes back the offsets captured before the viewers were nulled, so RebuildUi can
            // restore them.
            _leftCardsScrollOffset = leftOffset;
            _rightPanelScrollOffset = rightOffset;

            // Selections are reconciled before building so the builders never see an id that is no
            // longer available.
            SyncPanelSelections();
            RebuildUi();
        }
        catch (Exception ex)
        {
            // Any fetch or build error replaces the view with a red message showing the exception
            // text.
            _root.Children.Add(new TextBlock
            {
                Text = $"Gagal memuat Edit SPK: {ex.Message}",
                Margin = new Thickness(24),
                Foreground = Hex("#DC2626"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private void SyncPanelSelections()
    {
        if (_spk is null) return;

        var mockups = AvailableMockups().ToList();
        if (_selectedMockupId is null || mockups.All(m => m.Id != _selectedMockupId))
            _selectedMockupId = mockups.FirstOrDefault()?.Id ?? _spk.Mockups.FirstOrDefault()?.Id;

        var jobs = AvailableJasa().ToList();
        if (_selectedLogoJobId is null || jobs.All(j => j.Id != _selectedLogoJobId))
            _selectedLogoJobId = jobs.FirstOrDefault()?.Id;
    }

    private void RebuildUi()
    {
        if (_spk is null) return;
        // Reads the positions before clearing, because the builders below replace both viewers.
        if (_leftCardsScroll is not null) _leftCardsScrollOffset = _leftCardsScroll.VerticalOffset;
        if (_rightPanelScroll is not null) _rightPanelScrollOffset = _rightPanelScroll.VerticalOffset;
        // DockPanel docks children in the order they are added, so the header sits on top, the
        // flash strip goes under it, the footer goes at the bottom and the frame, added last,
        // fills the remaining space.
        _root.Children.Clear();
        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        _root.Children.Add(header);
        DockPanel.SetDock(_flash, Dock.Top);
        _root.Children.Add(_flash);
        var footer = BuildFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        _root.Children.Add(footer);

        var frame = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(12, 8, 12, 8),
            Padding = new Thickness(14),
        };
        var grid = new Grid();
        // Star columns split the width left of the 12 px gutter in a 1.15 to 1 ratio; with 988 px
        // to share the left gets about 528 and the right about 460.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // BuildLeftColumn assigns _leftCardsScroll, which RestoreScrollOffsets needs after this
        // step.
        var leftCol = BuildLeftColumn();
        var rightCol = BuildRightColumn();
        Grid.SetColumn(leftCol, 0);
        Grid.SetColumn(rightCol, 2);
        grid.Children.Add(leftCol);
        grid.Children.Add(rightCol);

        frame.Child = grid;
        _root.Children.Add(frame);
        RestoreScrollOffsets();
    }

    private void RestoreScrollOffsets()
    {
        var leftOffset = _leftCardsScrollOffset;
        var rightOffset = _rightPanelScrollOffset;
        // The offsets are copied into locals and applied at Loaded priority, after the new viewers
        // have measured their content; scrolling any earlier would clamp to a zero extent.
        Dispatcher.BeginInvoke(() =>
        {
            _leftCardsScroll?.ScrollToVerticalOffset(leftOffset);
            _rightPanelScroll?.ScrollToVerticalOffset(rightOffset);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private UIElement BuildHeader()
    {
        var bar = new Border
        {
            Background = new LinearGradientBrush(
                Hex("#7EC8F0").Color,
                Hex("#5EB0E8").Color,
                new Point(0, 0),
                new Point(0, 1)),
            Padding = new Thickness(16, 12, 16, 12),
        };
        // Uses an auto column for the back button, a star column that centres the title and an
        // auto third column that stays empty.
        var hdr = new Grid();
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var backBtn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(4, 4, 10, 4),
        };
        backBtn.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Text = "<",
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, -2, 6, 0),
                    Foreground = Brushes.White,
                },
                new TextBlock
                {
                    Text = "Studio SPK",
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        backBtn.Click += (_, _) =>
        {
            // Navigates only when hosted in MainWindow, passing the invoice number or, failing
            // that, the SPK number.
            if (Window.GetWindow(this) is MainWindow mw)
                mw.OpenSpkStudio(_spkId, _spk?.InvoiceNumber ?? _spk?.SpkNumber);
        };
        Grid.SetColumn(backBtn, 0);
        hdr.Children.Add(backBtn);
        var title = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = "No. Invoice  " + (_spk.InvoiceNumber ?? _spk.SpkNumber ?? "—"),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        Grid.SetColumn(title, 1);
        hdr.Children.Add(title);
        bar.Child = hdr;
        return bar;
    }

    private UIElement BuildFooter()
    {
        var bar = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12, 16, 12),
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var view = FootOutline("Lihat SPK");
        view.Margin = new Thickness(0, 0, 8, 0);
        view.Click += (_, _) => OpenNativePreview();
        row.Children.Add(view);
        // Reset and Simpan exist only for editable SPKs; Lihat SPK and Selesai are always shown.
        if (_canEdit)
        {
            var reset = FootSolid("Reset", "#EF4444");
            reset.Margin = new Thickness(0, 0, 8, 0);
            reset.Click += async (_, _) =>
            {
                // Nothing is sent unless the user confirms with Yes.
                if (MessageBox.Show(
                        "Reset seluruh layout Edit SPK?",
                        "Bravatix",
                        MessageBoxButton.YesNo)
                    != MessageBoxResult.Yes) return;
                try
                {
                    var res = await App.Api.ResetSpkEditLayoutAsync(_spkId);
                    // The server's layout after the reset is applied, and errors go to the flash
                    // strip instead of propagating out of the handler.
                    ApplySaved(res.Spk);
                    Flash(res.Message ?? "Layout direset.", error: false);
                }
                catch (Exception ex) { Flash(ex.Message, error: true); }
            };
            row.Children.Add(reset);
            var save = FootSolid("Simpan", "#F59E0B");
            save.Margin = new Thickness(0, 0, 8, 0);
            save.Click += async (_, _) => await SaveAsync();
            row.Children.Add(save);
        }

        var done = FootSolid("Selesai", "#38BDF8");
        done.Click += async (_, _) =>
        {
            // The silent save is awaited before navigating, so leaving the view happens only after
            // the save call returns.
            if (_canEdit)
                await SaveAsync(silent: true);
            if (Window.GetWindow(this) is MainWindow mw)
                mw.OpenSpkStudio(_spkId, _spk?.InvoiceNumber ?? _spk?.SpkNumber);
        };
        row.Children.Add(done);
        bar.Child = row;
        return bar;
    }

    private UIElement BuildLeftColumn()
    {
        // Kartu daftar yang bisa diedit ada di kiri (diselipi panel Bravatix + pelanggan di bawah logo).
        var inner = new DockPanel();

        var logoRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10),
        };
        logoRow.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = Hex("#FFD600"),
            Child = new TextBlock
            {
                Text = "S",
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        logoRow.Children.Add(new TextBlock
        {
            Text = "Bravatix",
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Hex("#0F172A"),
        });
        DockPanel.SetDock(logoRow, Dock.Top);
        inner.Children.Add(logoRow);

        // Kotak pelanggan menempel kolom logo + sedikit jarak bawah.
        var custBox = new Border
        {
            BorderBrush = Hex("#93C5FD"),
            BorderThickness = new Thickness(1.5),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 220,
        };
        var custStack = new StackPanel();
        custStack.Children.Add(CustLine("Pelanggan :", _spk.Customer ?? "-"));
        // A blank or whitespace-only contact is shown as a dash, like a missing customer.
        custStack.Children.Add(CustLine("Kontak :", string.IsNullOrWhiteSpace(_spk.CustomerContact) ? "-" : _spk.CustomerContact));
        custBox.Child = custStack;
        DockPanel.SetDock(custBox, Dock.Top);
        inner.Children.Add(custBox);

        var addRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
        };
        if (_canEdit)
        {
            var addSize = OutlinePill("+ Size Card");
            addSize.Margin = new Thickness(0, 0, 8, 0);
            addSize.Click += (_, _) =>
            {
                // Numbers the title from the count of existing size cards; with two already
                // present the new one is titled Card 3.
                var n = _cards.Count(c => c.Type == "size_card") + 1;
                // A fresh GUID id keeps selection and lookup unambiguous even when titles repeat.
                var card = new SpkEditLayoutCard
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = "size_card",
                    Title = $"Card {n}",
                };
                _cards.Add(card);
                _selectedCardId = card.Id;
                // The card exists only locally until saved; the rebuild shows it selected, and
                // later reloads keep it through the layout backup.
                RebuildUi();
            };
            addRow.Children.Add(addSize);
        }
        DockPanel.SetDock(addRow, Dock.Top);
        inner.Children.Add(addRow);

        var cardBorder = new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#94A3B8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            MinHeight = 360,
        };
        var stack = new StackPanel();
        // With no cards, a hint replaces the list so the bordered area is not blank.
        if (_cards.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Belum ada kartu. Tambah Size Card untuk mulai.",
                Foreground = Hex("#94A3B8"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 80, 0, 0),
            });
        }
        else
        {
            foreach (var card in _cards)
                stack.Children.Add(BuildLayoutCard(card));
        }

        // Horizontal scrolling is disabled so cards take the column width; the viewer is stored so
        // its offset can be captured on the next rebuild.
        _leftCardsScroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        cardBorder.Child = _leftCardsScroll;
        inner.Children.Add(cardBorder);
        return inner;
    }
}
