/*
 * Shows the current user's one-time approval token from App.Api, along with its validity window,
 * timezone and recent uses, in either a full-page layout or a compact "bubble" layout chosen at
 * construction. The constructor builds a fixed scroll and column shell around one StackPanel,
 * _body. Every render path clears _body and refills it with a single card. Data loads when the
 * control is loaded and then every 30 seconds while it stays loaded, and a _loading flag drops
 * overlapping loads. Rendering forks on whether the server reports the secret as configured, and
 * the copy and regenerate buttons are rebuilt with each rendered card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed class AdminTokenView : UserControl
{
    /// <summary>
    /// The only container the render methods touch; the scroll viewer and centered column above it
    /// are built once in the constructor and never rebuilt.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Polling timer; it starts only after the first load in Loaded completes and stops on
    /// Unloaded, so a detached view stops calling the API and resumes polling if it is loaded
    /// again.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Fixed at construction. It selects the compact layout: white background, no card border or
    /// padding, a smaller token font, no heading or how-to box, and history limited to six stacked
    /// entries instead of a table.
    /// </summary>
    private readonly bool _bubble;
    /// <summary>
    /// True while a LoadAsync call is awaiting the API; all callers run on the dispatcher thread,
    /// so the plain check-and-set needs no lock.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The parameterless constructor gives the full-page layout.
    /// </summary>
    public AdminTokenView()
        : this(bubble: false)
    {
    }

    public AdminTokenView(bool bubble)
    {
        _bubble = bubble;
        Background = bubble ? Brushes.White : UiTheme.PageBg;
        FontFamily = UiTheme.Font;

        _body = new StackPanel();
        // In bubble mode the padding is tight so the content fits a small host; the page layout
        // uses wider margins.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = bubble ? new Thickness(12, 10, 12, 12) : new Thickness(24, 32, 24, 32),
        };
        // The column is capped at 920 and centered in page mode, but unbounded in bubble mode so
        // it fills whatever width the host gives.
        var column = new Grid
        {
            MaxWidth = bubble ? double.PositiveInfinity : 920,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        column.Children.Add(_body);
        scroll.Content = column;
        Content = scroll;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // LoadAsync catches every exception itself, so this async handler never surfaces an error
        // from a tick.
        _timer.Tick += async (_, _) => await LoadAsync();

        // The timer starts only after the first load returns, so the first tick comes 30 seconds
        // after the initial data rather than racing it.
        Loaded += async (_, _) =>
        {
            await LoadAsync();
            _timer.Start();
        };
        // Stopping without disposing means a later Loaded event starts the same timer again after
        // another immediate load.
        Unloaded += (_, _) => _timer.Stop();

        // Placeholder that stays until the first LoadAsync replaces _body's content with data or
        // an error.
        RenderMessage("Memuat token…", UiTheme.TextMuted);
    }

    /// <summary>
    /// Fetches the token state and re-renders the whole view. Any exception replaces the view with
    /// the error text in the danger color, so a failed poll hides the token shown before until a
    /// later tick succeeds.
    /// </summary>
    private async Task LoadAsync()
    {
        // A tick that arrives while a previous request is still pending simply returns; it is not
        // queued, so at most one load is in flight.
        if (_loading)
        {
            return;
        }

        _loading = true;
        try
        {
            var data = await App.Api.GetAdminApprovalTokenAsync();
            Render(data);
        }
        catch (Exception ex)
        {
            RenderMessage(ex.Message, UiTheme.Danger);
        }
        finally
        {
            // Reset in finally so the next tick can load again even after a failure.
            _loading = false;
        }
    }

    /// <summary>
    /// Used for the initial placeholder and for load errors; it wraps the text in the same card
    /// styling as the real content.
    /// </summary>
    private void RenderMessage(string text, Brush foreground)
    {
        _body.Children.Clear();
        _body.Children.Add(Card(new TextBlock
        {
            Text = text,
            FontSize = 14,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
        }));
    }

    /// <summary>
    /// Builds the full token card from a response. The heading and explanation appear only in page
    /// mode.
    /// </summary>
    private void Render(AdminApprovalTokenResponse data)
    {
        _body.Children.Clear();
        var stack = new StackPanel();

        if (!_bubble)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Token karyawan",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = UiTheme.TextPrimary,
            });

            stack.Children.Add(new TextBlock
            {
                Text = "Ambil kode sendiri, lalu pakai di kasir. Setiap pemakaian tercatat: untuk apa, kapan, siapa. Hangus 1 jam atau saat Anda buat token baru (token orang lain tidak ikut hangus).",
                FontSize = 13,
                Foreground = UiTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 18),
            });
        }

        // When the server reports no configuration, the token, meta grid, how-to and history are
        // skipped entirely, even if the response carries values for them.
        if (!data.Configured)
        {
            stack.Children.Add(BuildNotConfigured());
            _body.Children.Add(Card(stack));
            return;
        }

        stack.Children.Add(BuildTokenBlock(data));
        stack.Children.Add(BuildMetaGrid(data));

        if (!_bubble)
        {
            stack.Children.Add(BuildHowTo());
        }

        stack.Children.Add(BuildHistory(data));
        _body.Children.Add(Card(stack));
    }

    /// <summary>
    /// In bubble mode the card has no background, border, corner radius or padding, so the content
    /// sits directly on the control's white background.
    /// </summary>
    private Border Card(UIElement child)
    {
        return new Border
        {
            Background = _bubble ? Brushes.Transparent : UiTheme.Surface,
            BorderBrush = _bubble ? Brushes.Transparent : UiTheme.BorderSubtle,
            BorderThickness = new Thickness(_bubble ? 0 : 1),
            CornerRadius = new CornerRadius(_bubble ? 0 : 16),
            Padding = _bubble ? new Thickness(0) : new Thickness(28, 26, 28, 28),
            Child = child,
        };
    }

    /// <summary>
    /// Builds the large token display with the copy and regenerate buttons beneath it.
    /// </summary>
    private UIElement BuildTokenBlock(AdminApprovalTokenResponse data)
    {
        var tokenPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        tokenPanel.Children.Add(new TextBlock
        {
            Text = "KODE AKTIF (SEKALI PAKAI)",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextMuted,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // A missing token shows a dash; the copy handler checks the real token separately, so the
        // dash is never copied.
        tokenPanel.Children.Add(new TextBlock
        {
            Text = data.Token ?? "—",
            FontFamily = new FontFamily("Consolas"),
            FontSize = _bubble ? 28 : 44,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.Brand700,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 12),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });

        var rowActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var copyBtn = new Button
        {
            Content = "Salin kode",
            Padding = new Thickness(18, 8, 18, 8),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = UiTheme.TextPrimary,
            Background = UiTheme.Surface,
            BorderBrush = UiTheme.BorderSubtle,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The handler captures the data from this render. After regeneration, Render builds a new
        // block whose button captures the fresh token.
        copyBtn.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(data.Token))
            {
                return;
            }

            try
            {
                // The label changes only after SetText succeeds, so a clipboard failure leaves the
                // button reading as before.
                Clipboard.SetText(data.Token!.Trim());
                copyBtn.Content = "Tersalin ✓";
                // A one-shot two-second timer restores the label; it stops itself on its first
                // tick.
                var reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                reset.Tick += (_, _) =>
                {
                    copyBtn.Content = "Salin kode";
                    reset.Stop();
                };
                reset.Start();
            }
            catch
            {
                // ignore clipboard errors
            }
        };

        var regenBtn = new Button
        {
            Content = "Buat token baru",
            Padding = new Thickness(18, 8, 18, 8),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = Brushes.White,
            Background = UiTheme.Brand700,
            BorderThickness = new Thickness(0),
        };
        regenBtn.Click += async (_, _) =>
        {
            // The default button is No, so pressing Enter on the dialog does not regenerate.
            var confirm = MessageBox.Show(
                "Buat token baru?\nKode lama milik Anda langsung hangus. Token karyawan lain tetap.",
                "Token karyawan",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Disabled while the request runs so repeated clicks cannot send several
                // regenerations. On success, Render replaces this button with a new one.
                regenBtn.IsEnabled = false;
                var fresh = await App.Api.RegenerateAdminApprovalTokenAsync();
                Render(fresh);
            }
            catch (Exception ex)
            {
                // Unlike LoadAsync, a regeneration failure leaves the current view in place and
                // reports the error only in a dialog.
                MessageBox.Show(ex.Message, "Token karyawan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                regenBtn.IsEnabled = true;
            }
        };

        rowActions.Children.Add(copyBtn);
        rowActions.Children.Add(regenBtn);
        tokenPanel.Children.Add(rowActions);

        return new Border
        {
            Margin = new Thickness(0, 0, 0, 20),
            Child = tokenPanel,
        };
    }

    /// <summary>
    /// Lays out a 2×2 grid: row 0 shows the start and expiry labels side by side, and row 1 shows
    /// the timezone spanning both columns. The server supplies these strings already formatted, and
    /// they are shown as-is, with a dash when null.
    /// </summary>
    private UIElement BuildMetaGrid(AdminApprovalTokenResponse data)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 20),
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition(),
            },
        };

        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());

        var validFrom = MetaCell("BERLAKU DARI", data.ValidFromLabel ?? "—");
        Grid.SetRow(validFrom, 0);
        Grid.SetColumn(validFrom, 0);
        grid.Children.Add(validFrom);

        var validUntil = MetaCell("HANGUS PADA", data.ValidUntilLabel ?? "—");
        Grid.SetRow(validUntil, 0);
        Grid.SetColumn(validUntil, 1);
        grid.Children.Add(validUntil);

        var tz = MetaCell("ZONA WAKTU", data.Timezone ?? "—");
        Grid.SetRow(tz, 1);
        Grid.SetColumn(tz, 0);
        Grid.SetColumnSpan(tz, 2);
        grid.Children.Add(tz);

        return grid;
    }

    /// <summary>
    /// The right and bottom margins of 8 create the gaps between cells; cells on the right edge
    /// keep that margin too.
    /// </summary>
    private static Border MetaCell(string label, string value)
    {
        return new Border
        {
            Background = UiTheme.PageBg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 8, 8),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = UiTheme.TextMuted,
                    },
                    new TextBlock
                    {
                        Text = value,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = UiTheme.TextPrimary,
                        Margin = new Thickness(0, 2, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                    }
                }
            }
        };
    }

    /// <summary>
    /// Static usage hints in a tinted box; Render adds this only in page mode.
    /// </summary>
    private UIElement BuildHowTo()
    {
        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text = "Cara pakai",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(7, 89, 133)),
            Margin = new Thickness(0, 0, 0, 6),
        });

        foreach (var hintText in new[]
        {
            "Salin kode, lalu tempel saat kasir minta token (ubah harga, cetak nota, tanpa DP, Studio).",
            "Setiap kode hanya bisa dipakai satu kali untuk satu aksi.",
            "Kalau hangus, buat token baru — token orang lain tidak ikut hangus.",
            "Riwayat di bawah menunjukkan token dipakai untuk apa.",
        })
        {
            // Each hint becomes its own wrapping line with a bullet prefix.
            panel.Children.Add(new TextBlock
            {
                Text = "•  " + hintText,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(12, 74, 110)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            });
        }

        var note = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 249, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(186, 230, 253)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Child = panel,
        };

        return note;
    }

    /// <summary>
    /// Builds the usage history section: a short message when there are no uses, stacked cards in
    /// bubble mode, and otherwise a four-column table.
    /// </summary>
    private UIElement BuildHistory(AdminApprovalTokenResponse data)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };

        panel.Children.Add(new TextBlock
        {
            Text = "Riwayat pemakaian token",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Kode, siapa memakai, dan untuk apa — termasuk nama produk/jasa.",
            FontSize = 12,
            Foreground = UiTheme.TextMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 12),
        });

        // A null list is treated the same as an empty one.
        var uses = data.RecentUses ?? new List<AdminApprovalTokenUseRow>();
        if (uses.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Belum ada token terpakai.",
                FontSize = 13,
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 8, 0, 0),
            });
            return panel;
        }

        if (_bubble)
        {
            // Only the first six entries, in the order the server returned them, are shown in
            // bubble mode.
            foreach (var use in uses.Take(6))
            {
                panel.Children.Add(new Border
                {
                    Background = UiTheme.PageBg,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // The purpose falls back from the label to the raw value and then
                                // to a dash; the table below uses the same chain.
                                Text = use.UsedForLabel ?? use.UsedFor ?? "—",
                                FontSize = 12,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = UiTheme.TextPrimary,
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new TextBlock
                            {
                                Text = string.IsNullOrWhiteSpace(use.UsedNote) ? "" : use.UsedNote,
                                FontSize = 11,
                                Foreground = UiTheme.TextPrimary,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 2, 0, 0),
                                Visibility = string.IsNullOrWhiteSpace(use.UsedNote)
                                    ? Visibility.Collapsed
                                    : Visibility.Visible,
                            },
                            new TextBlock
                            {
                                Text = $"{use.UsedAtLabel ?? "—"}, {use.UsedBy ?? use.CreatedBy ?? "—"}, {use.Code ?? "—"}",
                                FontSize = 11,
                                Foreground = UiTheme.TextMuted,
                                Margin = new Thickness(0, 2, 0, 0),
                                TextWrapping = TextWrapping.Wrap,
                            }
                        }
                    }
                });
            }

            return panel;
        }

        // The header goes through the same HistoryRow builder as the data rows so its columns line
        // up with them.
        var header = HistoryRow(
            "Waktu",
            "Kode",
            "Oleh",
            "Untuk apa",
            isHeader: true);
        panel.Children.Add(header);

        foreach (var use in uses)
        {
            // A non-blank note is appended on its own line in the purpose cell; for example, label
            // "A" with note "B" renders as "A" above "B".
            var tujuan = use.UsedForLabel ?? use.UsedFor ?? "—";
            if (!string.IsNullOrWhiteSpace(use.UsedNote))
            {
                tujuan += "\n" + use.UsedNote;
            }

            panel.Children.Add(HistoryRow(
                use.UsedAtLabel ?? "—",
                use.Code ?? "—",
                use.UsedBy ?? use.CreatedBy ?? "—",
                tujuan,
                isHeader: false));
        }

        return panel;
    }

    /// <summary>
    /// Each row is its own Grid, so columns align across rows only because every row uses the same
    /// star proportions. For example, 1.2:0.9:1.1:2.2 totals 5.4, so a 540-pixel row gets columns
    /// of 120, 90, 110 and 220.
    /// </summary>
    private static Grid HistoryRow(string waktu, string kode, string oleh, string tujuan, bool isHeader)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });

        var cells = new[] { waktu, kode, oleh, tujuan };
        for (var i = 0; i < cells.Length; i++)
        {
            var tb = new TextBlock
            {
                Text = cells[i],
                FontSize = isHeader ? 11 : 12,
                FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                FontFamily = i == 1 && !isHeader ? new FontFamily("Consolas") : UiTheme.Font,
                Foreground = isHeader ? UiTheme.TextMuted : UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(4, 6, 4, 6),
            };
            Grid.SetColumn(tb, i);
            grid.Children.Add(tb);
        }

        return grid;
    }

    /// <summary>
    /// Shown in place of the token when the server reports the secret as unset. It gives static
    /// setup instructions with no retry button, and the running poll shows the token on the first
    /// tick after the server reports it configured.
    /// </summary>
    private UIElement BuildNotConfigured()
    {
        var panel = new StackPanel();

        panel.Children.Add(new TextBlock
        {
            Text = "Rahasia belum dikonfigurasi",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(120, 53, 15)),
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Tambahkan di file bravatix/.env:",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
            Margin = new Thickness(0, 6, 0, 6),
            TextWrapping = TextWrapping.Wrap,
        });

        panel.Children.Add(new Border
        {
            Background = UiTheme.Surface,
            BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new TextBlock
            {
                Text = "OWNER_APPROVAL_SECRET=rahasia-panjang-anda",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Foreground = UiTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
            },
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Setelah disimpan, jalankan php artisan config:clear jika perlu.",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Child = panel,
        };
    }
}
