/*
 * A WPF control that builds the whole studio screen for one SPK in code: a header with a
 * breadcrumb, an invoice label and, when the studio is locked, a lock banner, sitting above a
 * two-column board. The constructor lays out a shell grid and starts a reload once the control is
 * loaded. RebuildUi then clears and rebuilds the header and board from the current _spk. Staged
 * quantities, keyed as panel plus ":" plus row key, are seeded from the catalog and used to
 * restore the quantities of manually added customer rows when they are merged back into a catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class SpkStudioDetailView : UserControl
{
    private readonly int _spkId;
    private SpkDetail? _spk;
    private SpkCatalogResponse? _catalog;
    private SpkHandoffPreview? _handoff;
    private int? _selectedMockupId;
    private bool _canEdit;
    /// <summary>
    /// RebuildUi increments this before clearing anything, so a value read before a rebuild no
    /// longer matches the current one after it.
    /// </summary>
    private int _uiGeneration;

    /// <summary>
    /// Panel Detail Pesanan SPK terbuka? null = belum sekali auto-buka (SPK pertama kali
    /// dibuat harus terlihat langsung); selanjutnya mengikuti pilihan user.
    /// </summary>
    private bool? _nameRosterExpanded;

    /// <summary>Baris tiap job + host-nya di tabel ringkasan, untuk update kolom Nama lokal
    /// saat user centang/centangi tanpa rebuild ulang seluruh board (yang me-reset scroll).</summary>
    private List<(SpkJobItem Job, StackPanel Host)>? _nameRosterHosts;

    /// <summary>
    /// Keys look like "produk:A1", the panel name and the row Key joined by a colon. Ordinal
    /// comparison makes keys case-sensitive.
    /// </summary>
    private readonly Dictionary<string, decimal> _stagingQty = new(StringComparer.Ordinal);
    /// <summary>
    /// Rows added by hand to the produk pelanggan panel are kept here, outside the catalog, so they
    /// can be put back into a catalog that has been replaced.
    /// </summary>
    private readonly List<SpkCatalogRow> _manualPelanggan = [];

    private readonly Grid _shell = new();
    private readonly StackPanel _header = new();
    /// <summary>
    /// This single instance is re-added to the header on every rebuild, and its own children are
    /// never cleared there, so flash messages survive a RebuildUi.
    /// </summary>
    private readonly StackPanel _flashHost = new() { Margin = new Thickness(12, 6, 12, 0) };
    private readonly Grid _board = new();

    public SpkStudioDetailView(int spkId)
    {
        _spkId = spkId;
        Background = (Brush)Hex("#F3F4F6");

        // The header row sizes to its content and the board takes all remaining height.
        _shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_header, 0);
        Grid.SetRow(_board, 1);
        _shell.Children.Add(_header);
        _shell.Children.Add(_board);
        Content = _shell;

        // Data loads only once the control is loaded. Loaded can fire again if the control is
        // re-attached, and each time it triggers another reload.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Does nothing without a catalog or manual rows. A row whose Key already exists in
    /// ProdukPelanggan is skipped, so merging twice adds no duplicates. The quantity comes from the
    /// staged "produk_pelanggan:"+Key entry, falling back to the row's own Qty. The manual row
    /// object itself is updated and added, so both lists hold the same instance.
    /// </summary>
    private void MergeManualPelangganIntoCatalog()
    {
        if (_catalog is null || _manualPelanggan.Count == 0) return;
        foreach (var row in _manualPelanggan)
        {
            if (_catalog.ProdukPelanggan.Any(r => r.Key == row.Key)) continue;
            var qty = _stagingQty.GetValueOrDefault("produk_pelanggan:" + row.Key, row.Qty);
            row.Qty = qty;
            _catalog.ProdukPelanggan.Add(row);
        }
    }

    /// <summary>
    /// Overwrites any staged quantity for every row in the three panels with the catalog's current
    /// Qty. Staged keys without a matching catalog row are left untouched.
    /// </summary>
    private void SeedStagingQty()
    {
        if (_catalog is null) return;

        void Seed(string panel, IEnumerable<SpkCatalogRow> rows)
        {
            foreach (var r in rows)
                _stagingQty[panel + ":" + r.Key] = r.Qty;
        }

        Seed("jasa", _catalog.Jasa);
        Seed("produk", _catalog.Produk);
        Seed("produk_pelanggan", _catalog.ProdukPelanggan);
    }

    /// <summary>
    /// Returns without touching the UI when no SPK is loaded. Column and row definitions are
    /// cleared so that repeated calls do not stack extra columns.
    /// </summary>
    private void RebuildUi()
    {
        if (_spk is null) return;
        ++_uiGeneration;

        _header.Children.Clear();
        _board.Children.Clear();
        _board.ColumnDefinitions.Clear();
        _board.RowDefinitions.Clear();

        _header.Children.Add(_flashHost);
        _header.Children.Add(BuildBreadcrumb());
        _header.Children.Add(new TextBlock
        {
            Text = "Studio SPK - No. Invoice " + (_spk.InvoiceNumber ?? "-"),
            Margin = new Thickness(12, 6, 12, 2),
            FontSize = 12,
            Foreground = (Brush)Hex("#6B7280"),
        });

        // The banner is amber while editing is allowed and green while the studio is read-only.
        if (_spk.StudioLocked)
        {
            var editNow = _canEdit;
            _header.Children.Add(new Border
            {
                Margin = new Thickness(12, 4, 12, 0),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Hex(editNow ? "#FFFBEB" : "#ECFDF5"),
                BorderBrush = (Brush)Hex(editNow ? "#FCD34D" : "#6EE7B7"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = editNow
                        ? "Studio dibuka untuk diedit (token Owner). Setelah selesai, tekan Selesai lagi untuk mengunci."
                        : "Studio SPK selesai - hanya lihat. Untuk ubah detail, minta token Owner.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)Hex(editNow ? "#78350F" : "#065F46"),
                    FontSize = 12,
                },
            });

            // The unlock bar appears only when the studio is locked and editing is not already
            // allowed.
            if (!_canEdit)
            {
                var bar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(12, 6, 12, 0),
                };
                // The password box exists only when tokens are required. Otherwise the unlock goes
                // through a monitored confirmation instead.
                var tokensOn = ApprovalGateUi.TokensRequired(this);
                PasswordBox? tokenBox = null;
                if (tokensOn)
                {
                    tokenBox = new PasswordBox { Width = 200, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 8, 0) };
                    bar.Children.Add(tokenBox);
                }

                var btn = Pill(tokensOn ? "Buka edit (token Owner)" : "Buka edit (terpantau)", "#0EA5E9", true, false);
                btn.Click += async (_, _) =>
                {
                    try
                    {
                        // Without tokens the user must confirm first, and declining returns before
                        // any API call is made.
                        if (!tokensOn
                            && !ApprovalGateUi.ConfirmMonitored(
                                Window.GetWindow(this),
                                "Buka edit Studio",
                                $"Buka kembali Studio SPK {_spk.SpkNumber ?? _spk.Id.ToString()} untuk diedit."))
                            return;
                        // The token is trimmed, and an empty string is sent when tokens are off or
                        // no box exists. A quiet reload follows only if the unlock call succeeds.
                        await App.Api.UnlockSpkStudioAsync(_spk.Id, tokensOn ? (tokenBox?.Password.Trim() ?? "") : "");
                        await ReloadAsync(quiet: true);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, from the confirmation, the API or the reload, is shown
                        // through Flash with the flag set to true, and the view is not rebuilt.
                        Flash(ex.Message, true);
                    }
                };
                bar.Children.Add(btn);
                _header.Children.Add(bar);
            }
        }

        _board.Margin = new Thickness(12, 6, 12, 10);
        // The columns split 62:38 with a fixed 12px gutter in column 1. The left panel goes in
        // column 0 and the right panel in column 2.
        _board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62, GridUnitType.Star) });
        _board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        _board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38, GridUnitType.Star) });

        var left = BuildLeftColumn();
        var right = BuildRightColumn();
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        _board.Children.Add(left);
        _board.Children.Add(right);
    }

    private UIElement BuildBreadcrumb()
    {
        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = (Brush)Hex("#D1D5DB"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 8, 12, 8),
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var back = new Button
        {
            Content = "<",
            FontSize = 22,
            Padding = new Thickness(8, 0, 8, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = (Brush)Hex("#6B7280"),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        back.Click += (_, _) => GoToSpkList();
        row.Children.Add(back);
        // The null-forgiving access relies on RebuildUi having already returned when _spk is null.
        row.Children.Add(new TextBlock
        {
            Text = _spk!.Creator ?? "Sales / POS",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        });
        row.Children.Add(Sep("|"));
        row.Children.Add(new TextBlock
        {
            Text = _spk.InvoiceNumber ?? "-",
            FontFamily = new FontFamily("Consolas"),
            Foreground = (Brush)Hex("#6B7280"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(Sep("|"));
        row.Children.Add(new TextBlock
        {
            Text = _spk.Customer ?? "-",
            Foreground = (Brush)Hex("#2563EB"),
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        });
        shell.Child = row;
        return shell;
    }

    private static TextBlock Sep(string t) => new()
    {
        Text = t,
        Foreground = (Brush)Hex("#9CA3AF"),
        Margin = new Thickness(8, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// True when at least one non-jasa job has at least one roster entry with a non-blank name.
    /// Returns false when no SPK is loaded.
    /// </summary>
    private bool HasSavedNameRoster()
        => _spk?.Jobs.Any(j => !j.IsJasa && j.NameRoster.Any(r => !string.IsNullOrWhiteSpace(r.Name))) ?? false;

    private UIElement BuildLeftColumn()
    {
        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = (Brush)Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock
            {
                Text = (_spk!.InvoiceNumber ?? _spk.SpkNumber) + " - SPK",
                FontWeight = FontWeights.Bold,
                FontSize = 12,
            },
        });

        var mockup = BuildMockupPanel();
        mockup.Margin = new Thickness(0, 0, 0, 8);
        // The mockup panel's height is held between 300 and 340, while the detail panel below only
        // gets a minimum, so it can grow and push the stack into scrolling.
        mockup.MinHeight = 300;
        mockup.MaxHeight = 340;
        stack.Children.Add(mockup);

        var detail = BuildDetailPesananPanel();
        detail.Margin = new Thickness(0, 0, 0, 8);
        detail.MinHeight = 280;
        stack.Children.Add(detail);

        // Scrolling is vertical only. CanContentScroll set to false scrolls by pixels rather than
        // by whole child panels.
        var scroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            PanningMode = System.Windows.Controls.PanningMode.VerticalOnly,
        };
        return scroll;
    }
}
