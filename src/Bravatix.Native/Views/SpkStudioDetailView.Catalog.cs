/*
 * Builds the right-hand column of the SPK studio detail view: three side-by-side catalog panels
 * (jasa, produk, produk pelanggan) above an action card. Each catalog row gets a quantity stepper
 * tied to an entry in _stagingQty, and each panel's footer buttons hand off to the add and insert
 * handlers. In the pelanggan panel, editors can also remove rows, which updates _manualPelanggan,
 * _catalog and _stagingQty before RebuildUi redraws everything. The action card depends on
 * _canEdit: editors get deadline, draft and finish buttons, with finishing gated by _handoff,
 * while others get only the SPK preview plus a back button when the studio is locked. Both
 * branches dereference _spk, so it must be set before this runs.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

public partial class SpkStudioDetailView : UserControl
{
    /// <summary>
    /// The first row is star-sized and the second is Auto, so the catalog panels take all leftover
    /// height while the action card shrinks to its content.
    /// </summary>
    private UIElement BuildRightColumn()
    {
        var host = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Five columns: panels sit in the equal star columns 0, 2 and 4, and the 8px columns 1 and
        // 3 are gutters.
        var catGrid = new Grid { Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Stretch };
        catGrid.ColumnDefinitions.Add(new ColumnDefinition());
        catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        catGrid.ColumnDefinitions.Add(new ColumnDefinition());
        catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        catGrid.ColumnDefinitions.Add(new ColumnDefinition());

        // A null _catalog gives each panel an empty list, so each shows its "-" placeholder. Only
        // the pelanggan panel is built with tambah set, so only it can offer "+ Tambah".
        var jasaBox = BuildCatalogPanel("jasa", "Daftar Jasa", _catalog?.Jasa ?? [], tambah: false);
        var produkBox = BuildCatalogPanel("produk", "Daftar Produk", _catalog?.Produk ?? [], tambah: false);
        var pelangganBox = BuildCatalogPanel("produk_pelanggan", "Daftar Produk Pelanggan", _catalog?.ProdukPelanggan ?? [], tambah: true);
        jasaBox.VerticalAlignment = VerticalAlignment.Stretch;
        produkBox.VerticalAlignment = VerticalAlignment.Stretch;
        pelangganBox.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(jasaBox, 0);
        Grid.SetColumn(produkBox, 2);
        Grid.SetColumn(pelangganBox, 4);
        catGrid.Children.Add(jasaBox);
        catGrid.Children.Add(produkBox);
        catGrid.Children.Add(pelangganBox);

        Grid.SetRow(catGrid, 0);
        host.Children.Add(catGrid);

        var card = new Border
        {
            Background = Hex("#F8FAFC"),
            BorderBrush = Hex("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 4, 0, 0),
        };
        var umStack = new StackPanel();
        // Two equal halves: "Lihat SPK" goes in column 0 and, for editors only, the deadline
        // button goes in column 2, leaving the right half empty otherwise.
        var actGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        actGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        actGrid.ColumnDefinitions.Add(new ColumnDefinition());

        var viewSpkBtn = FooterOutline("Lihat SPK");
        viewSpkBtn.Click += (_, _) => OpenNativePrintPreview();
        Grid.SetColumn(viewSpkBtn, 0);
        actGrid.Children.Add(viewSpkBtn);

        if (_canEdit)
        {
            // The label is computed once, at build time, from _spk's current deadline and
            // priority.
            var deadlineBtn = FooterOutline(DeadlineButtonLabel());
            deadlineBtn.Click += OpenDeadlinePicker;
            Grid.SetColumn(deadlineBtn, 2);
            actGrid.Children.Add(deadlineBtn);

            umStack.Children.Add(actGrid);
            var draft = FooterPill("Simpan Draft", "#FFD600", primary: true);
            draft.Margin = new Thickness(0, 0, 0, 8);
            // Saving the draft sends the SPK's current DeadlineAt through UpdateSpkDeadlineAsync;
            // any exception is caught and its message passed to Flash with true instead of
            // escaping the async handler.
            draft.Click += async (_, _) =>
            {
                try
                {
                    await App.Api.UpdateSpkDeadlineAsync(_spk!.Id, _spk.DeadlineAt, cancellationToken: default);
                    Flash("Draft disimpan.");
                }
                catch (Exception ex)
                {
                    Flash(ex.Message, true);
                }
            };
            umStack.Children.Add(draft);

            // Prepay SPKs get the "continue to payment" wording; the same flag also picks the
            // confirmation text in the click handler.
            var submitBtn = FooterPill(_spk!.Prepay ? "Selesai, Lanjut bayar" : "Selesai", "#4FB3F1", primary: false);
            // A null _handoff counts as not submittable, so the button starts disabled and dimmed
            // to 0.55 opacity.
            submitBtn.IsEnabled = _handoff?.CanSubmit ?? false;
            submitBtn.Opacity = submitBtn.IsEnabled ? 1 : 0.55;
            if (_handoff?.CanSubmit != true)
            {
                // Joining with "\n• " after the "• " prefix puts each waiting item on its own
                // bullet line, e.g. Waiting ["A","B"] gives "Belum bisa selesai:\n• A\n• B". A
                // null or empty Waiting list falls back to the generic text.
                var why = _handoff?.Waiting is { Count: > 0 } w ? string.Join("\n• ", w) : "Lengkapi file/desain dulu (centang biru bila hasil desain sudah masuk).";
                submitBtn.ToolTip = "Belum bisa selesai:\n• " + why;
            }
            submitBtn.Click += async (_, _) =>
            {
                // The handler reads _handoff again at click time rather than relying on the state
                // at build time, and reports the reasons through Flash instead of a tooltip.
                if (_handoff?.CanSubmit != true)
                {
                    var why = _handoff?.Waiting is { Count: > 0 } w ? string.Join("\n• ", w) : "Lengkapi file/desain dulu.";
                    Flash("Belum bisa selesai:\n• " + why, true);
                    return;
                }
                // Any answer other than Yes leaves the studio untouched.
                if (MessageBox.Show(_spk!.Prepay
                        ? "Desain sudah OK? Studio dikunci, lalu kembali ke POS untuk pembayaran.\nProduksi/layout menunggu setelah bayar."
                        : "Selesaikan Studio SPK? Jasa siap masuk produksi. Studio dikunci.",
                        "Bravatix", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                try
                {
                    // Navigation to the SPK list happens only after finalizing succeeds; on
                    // failure the view stays and shows the error.
                    await App.Api.FinalizeSpkStudioAsync(_spk.Id);
                    GoToSpkList();
                }
                catch (Exception ex)
                {
                    Flash(ex.Message, true);
                }
            };
            umStack.Children.Add(submitBtn);
            card.Child = umStack;
            Grid.SetRow(card, 1);
            host.Children.Add(card);
        }
        else
        {
            // Read-only users get the action grid with only the preview button.
            umStack.Children.Add(actGrid);

            // The back button appears only for a locked studio.
            if (_spk.StudioLocked)
            {
                var backBtn = FooterPill("Kembali ke Daftar SPK", "#0EA5E9", primary: false);
                backBtn.Margin = new Thickness(0, 8, 0, 0);
                backBtn.Click += (_, _) => GoToSpkList();
                umStack.Children.Add(backBtn);
            }

            card.Child = umStack;
            Grid.SetRow(card, 1);
            host.Children.Add(card);
        }

        return host;
    }

    /// <summary>
    /// The panel is a DockPanel: category title and column headers docked to the top, footer docked
    /// to the bottom, then the scroll viewer added last so it fills whatever height remains.
    /// </summary>
    private Border BuildCatalogPanel(string panelKey, string title, List<SpkCatalogRow> rows, bool tambah)
    {
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = Hex("#CBD5E1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0),
            MinHeight = 120,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        var dock = new DockPanel();

        // Label kategori dipusatkan di header panel.
        var categoryHeader = new Border
        {
            Background = Hex("#F3F4F6"),
            Padding = new Thickness(6, 7, 6, 7),
            BorderBrush = Hex("#E5E7EB"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = title.ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Hex("#6B7280"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            },
        };
        DockPanel.SetDock(categoryHeader, Dock.Top);
        dock.Children.Add(categoryHeader);

        // Header kolom tabel di atas daftar
        var columnsGrid = new Grid { Background = Hex("#F9FAFB"), Margin = new Thickness(0) };
        // These widths (52, 1.35*, 1*, plus 28 for the remove button) must match the ones in
        // BuildCatalogRow, or the headers will not line up with the rows.
        columnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        columnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
        columnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The remove column exists only in the pelanggan panel and only for editors, matching the
        // same test in BuildCatalogRow.
        var showRowRemove = panelKey == "produk_pelanggan" && _canEdit;
        if (showRowRemove)
        {
            columnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        }

        AddTinyHead(columnsGrid, 0, "Qty");
        AddTinyHead(columnsGrid, 1, panelKey == "jasa" ? "Nama Jasa" : "Nama Produk");
        AddTinyHead(columnsGrid, 2, "Unit/Info");
        if (showRowRemove)
            AddTinyHead(columnsGrid, 3, "");

        var columnsBorder = new Border
        {
            Child = columnsGrid,
            BorderBrush = Hex("#E5E7EB"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 4, 4, 4),
        };
        DockPanel.SetDock(columnsBorder, Dock.Top);
        dock.Children.Add(columnsBorder);

        // Footer dulu di bawah panel (agar daftar punya ruang scroll, tidak terpotong)
        var footStack = new StackPanel { Margin = new Thickness(6) };
        // The add button needs both the panel's tambah flag and edit rights.
        if (tambah && _canEdit)
        {
            var tambahBtn = Pill("+ Tambah", "#22C55E", true, false);
            tambahBtn.Margin = new Thickness(0, 0, 0, 4);
            tambahBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            tambahBtn.Click += async (_, _) => await PromptTambahPelangganAsync();
            footStack.Children.Add(tambahBtn);
        }

        if (_canEdit)
        {
            var masukkan = Pill("Masukan", "#3B82F6", true, false);
            masukkan.HorizontalAlignment = HorizontalAlignment.Stretch;
            // With no rows there is nothing to insert, so the button is disabled and dimmed to
            // 0.45.
            masukkan.IsEnabled = rows.Count > 0;
            masukkan.Opacity = rows.Count > 0 ? 1 : 0.45;
            masukkan.Click += async (_, _) => await MasukkanPanelAsync(panelKey);
            footStack.Children.Add(masukkan);
        }
        DockPanel.SetDock(footStack, Dock.Bottom);
        dock.Children.Add(footStack);

        var list = new StackPanel { Margin = new Thickness(2, 2, 2, 2) };
        // An empty panel shows a single centred "-" instead of rows.
        if (rows.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "-",
                Foreground = Hex("#9CA3AF"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 18),
                FontSize = 12,
            });
        }
        else
        {
            foreach (var row in rows)
                list.Children.Add(BuildCatalogRow(panelKey, row));
        }

        // Disabling horizontal scrolling constrains rows to the panel width, which is what lets
        // the name and unit text trim with an ellipsis.
        var catalogScroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        dock.Children.Add(catalogScroll);

        border.Child = dock;
        return border;
    }

    /// <summary>
    /// Builds one catalog line: quantity stepper, name, optional unit and optional remove button.
    /// </summary>
    private UIElement BuildCatalogRow(string panelKey, SpkCatalogRow row)
    {
        // The staging key is the panel key and row key joined by a colon, e.g. "produk:42". It is
        // seeded from row.Qty only when missing, so a RebuildUi keeps quantities already staged by
        // the user.
        var stagingKey = $"{panelKey}:{row.Key}";
        if (!_stagingQty.ContainsKey(stagingKey))
            _stagingQty[stagingKey] = row.Qty;

        var wrap = new Grid { Margin = new Thickness(4), ClipToBounds = true };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var showRowRemove = panelKey == "produk_pelanggan" && _canEdit;
        if (showRowRemove)
            wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

        // A negative MaxQty is clamped to 0 before it becomes the stepper's upper bound.
        var qtyBox = QtyStepper(stagingKey, Math.Max(0, (int)row.MaxQty));
        Grid.SetColumn(qtyBox, 0);
        wrap.Children.Add(qtyBox);

        var nameBlock = TruncatedClickable(row.Name, "Nama");
        Grid.SetColumn(nameBlock, 1);
        wrap.Children.Add(nameBlock);

        // Jasa rows with a blank unit leave the unit column empty; in the other panels the unit is
        // always shown, with a null unit passed as "-" and rendered as "—".
        if (panelKey != "jasa" || !IsBlankUnit(row.Unit))
        {
            var unitBlock = TruncatedClickable(row.Unit ?? "-", "Unit/Info", muted: true);
            Grid.SetColumn(unitBlock, 2);
            wrap.Children.Add(unitBlock);
        }

        if (showRowRemove)
        {
            var rm = SoftRemoveButton("Hapus dari daftar pelanggan");
            rm.Click += (_, _) =>
            {
                // After confirmation, the row is removed from staging, the whole view is rebuilt
                // so the panel and its counts refresh, and a notice is flashed.
                if (MessageBox.Show($"Hapus \"{row.Name}\" dari Daftar Produk Pelanggan?",
                        "Bravatix", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                RemoveStagingPelangganRow(row.Key);
                RebuildUi();
                Flash("Baris dihapus dari Daftar Produk Pelanggan.");
            };
            Grid.SetColumn(rm, 3);
            wrap.Children.Add(rm);
        }

        var item = new Border
        {
            Child = wrap,
            BorderBrush = Hex("#F3F4F6"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 2, 0, 4),
        };
        return item;
    }

    /// <summary>
    /// Removes the row everywhere it is held. The staging entry is dropped using the same key
    /// format as BuildCatalogRow, so a re-added row starts from its own Qty. A null _catalog is
    /// skipped.
    /// </summary>
    private void RemoveStagingPelangganRow(string rowKey)
    {
        _manualPelanggan.RemoveAll(r => r.Key == rowKey);
        _catalog?.ProdukPelanggan.RemoveAll(r => r.Key == rowKey);
        _stagingQty.Remove($"produk_pelanggan:{rowKey}");
    }

    /// <summary>
    /// After trimming, an empty string, a hyphen or an em dash all count as blank.
    /// </summary>
    private static bool IsBlankUnit(string? unit)
    {
        var t = (unit ?? string.Empty).Trim();
        return t.Length == 0 || t == "-" || t == "—";
    }

    /// <summary>
    /// Returns a single-line TextBlock. Text that is null, whitespace or "-" shows "—" in grey,
    /// with the title alone as tooltip; any other text gets a "title: text" tooltip so trimmed
    /// values can still be read in full.
    /// </summary>
    private UIElement TruncatedClickable(string text, string title, bool muted = false)
    {
        var raw = (text ?? "").Trim();
        var empty = string.IsNullOrWhiteSpace(raw) || raw == "-";
        var display = empty ? "—" : raw;
        return new TextBlock
        {
            Text = display,
            FontSize = 11,
            FontWeight = muted ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = empty || muted ? Hex("#6B7280") : Hex("#1F2937"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(4, 0, 6, 0),
            ToolTip = empty ? title : $"{title}: {display}",
        };
    }

    /// <summary>
    /// With a deadline, the label reads "Deadline" with the local day/month and hour:minute,
    /// followed by the priority, e.g. "... · Prioritas"; without one, it reads "Deadline · Normal"
    /// or the matching priority.
    /// </summary>
    private string DeadlineButtonLabel()
    {
        var pri = PriorityDisplay(_spk?.Priority);
        if (_spk?.DeadlineAt is { } d)
            return $"Deadline {d.LocalDateTime:dd/MM HH:mm} · {pri}";
        return $"Deadline · {pri}";
    }

    /// <summary>
    /// Only "urgent" and "super_urgent" are recognised; null or any other value displays as Normal.
    /// </summary>
    private static string PriorityDisplay(string? p) => p switch
    {
        "urgent" => "Prioritas",
        "super_urgent" => "Super Prioritas",
        _ => "Normal",
    };
}
