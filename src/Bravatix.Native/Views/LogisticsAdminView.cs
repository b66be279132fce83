/*
 * Builds the WPF elements for the logistics admin view in code: mismatch cards, the type, note and
 * status chips on those cards, and clickable stat cards. MismatchCard does not load thumbnails
 * itself; it adds each Image control and its URL to the caller's thumbJobs list, and a placeholder
 * glyph shows until some other code sets the image source. Card buttons pass the captured item to
 * OpenIssueDialogAsync or OpenReturnDialogAsync, and stat-card clicks go through
 * NavigateTabForStat to SwitchTabAsync. Times and numbers are formatted with IdCulture, and the
 * display labels are Indonesian text.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Helpers;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public sealed partial class LogisticsAdminView : UserControl
{
    #region Reusable mismatch card surface

    /// <summary>
    /// Lays out one mismatch as a three-column grid: a fixed thumbnail column, a star-sized body
    /// that takes the leftover width, and an auto-sized quantity badge. The returned wrapper holds
    /// the whole card. The thumbJobs list is changed as a side effect, so the caller must read it
    /// afterwards to fetch images.
    /// </summary>
    private Border MismatchCard(WarehouseMismatchItem item, List<(Image Target, string Url)> thumbJobs)
    {
        var grid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Thumbnail
        var imgControl = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        // The thumbnail is scaled down into a 64-pixel box with Uniform stretch, and HighQuality
        // scaling keeps that downscale from looking jagged.
        RenderOptions.SetBitmapScalingMode(imgControl, BitmapScalingMode.HighQuality);
        var placeholderGlyph = new System.Windows.Controls.TextBlock
        {
            Text = "◇",
            FontSize = 18,
            Foreground = UiTheme.TextMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Opacity = 0.4
        };
        // Order matters here: later children of a Grid draw on top, so the image covers the glyph
        // once it has a source. An Image with no source draws nothing, which leaves the glyph
        // visible.
        var thumbStack = new Grid();
        thumbStack.Children.Add(placeholderGlyph);
        thumbStack.Children.Add(imgControl);
        var thumbBorder = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        thumbBorder.Child = thumbStack;
        Grid.SetColumn(thumbBorder, 0);
        grid.Children.Add(thumbBorder);
        // Only non-blank URLs are queued, so the null-forgiving operator is backed by the check
        // just before it. Items without an image keep the placeholder glyph.
        if (!string.IsNullOrWhiteSpace(item.ImageUrl)) thumbJobs.Add((imgControl, item.ImageUrl!));

        // Body
        var body = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Top };
        // The chips are docked right and added first, so the title, as the last child, fills the
        // remaining width and trims with an ellipsis instead of pushing the chips out of view.
        var topRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 2) };
        var topChips = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
        topChips.Children.Add(MismatchTypeChip(item));
        // The chip order is type, then the edited note (only when EditCount is above zero), then
        // status.
        if (item.EditCount > 0) topChips.Children.Add(MismatchNoteChip("DIEDIT"));
        topChips.Children.Add(MismatchStatusChip(item));
        DockPanel.SetDock(topChips, Dock.Right);
        topRow.Children.Add(topChips);
        topRow.Children.Add(new TextBlock
        {
            Text = item.TitleLabel,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = item.TitleLabel
        });
        body.Children.Add(topRow);

        // The customer line appears only for items whose TypeKey is "swap" and whose Customer is
        // not blank; other types never show it.
        if (!string.IsNullOrWhiteSpace(item.Customer) && item.TypeKey == "swap")
        {
            body.Children.Add(new TextBlock
            {
                Text = item.Customer,
                FontSize = 11,
                Foreground = UiTheme.TextMuted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        // A blank ItemLabel is shown as a fixed fallback text, but the tooltip still uses the raw
        // ItemLabel value.
        body.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.ItemLabel) ? "Produk tidak diketahui" : item.ItemLabel,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = UiTheme.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            ToolTip = item.ItemLabel
        });
        // The SKU is shown when it is present; otherwise the expected barcode is shown. Consolas
        // gives a monospaced code line, and when both values are blank the line is skipped.
        if (!string.IsNullOrWhiteSpace(item.Sku) || !string.IsNullOrWhiteSpace(item.ExpectedBarcode))
        {
            body.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(item.Sku) ? item.Sku : item.ExpectedBarcode,
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = UiTheme.TextMuted,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        // A swap that is not a sales request shows the received notes, with a dash when they are
        // blank. Every other item falls through to UsefulNotes, which is checked only for null. In
        // that branch, swap items get dark semibold text and other types get muted text.
        if (item.TypeKey == "swap" && !item.IsSalesRequest)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Diterima: " + (string.IsNullOrWhiteSpace(item.ReceivedNotes) ? "—" : item.ReceivedNotes),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }
        else if (item.UsefulNotes != null)
        {
            body.Children.Add(new TextBlock
            {
                Text = item.UsefulNotes,
                FontSize = 12,
                FontWeight = item.TypeKey == "swap" ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = item.TypeKey == "swap" ? new SolidColorBrush(Color.FromRgb(30, 41, 59)) : UiTheme.TextMuted,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Edit history
        if (item.EditCount > 0)
        {
            // For example, EditCount 2 with the summary "qty berubah" gives "Diedit 2x. qty
            // berubah". With a null summary, the text stays "Diedit 2x".
            var editText = $"Diedit {item.EditCount}x";
            if (item.EditChangeSummary != null) editText += ". " + item.EditChangeSummary;
            body.Children.Add(new TextBlock
            {
                Text = editText,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Cancel context
        if (item.IsCancelled)
        {
            // The cancel text is built piece by piece: the base word, then " oleh " and a name if
            // one is set, then a time if present, then the reason. For example, a blank
            // CancelledBy, no time and the reason "salah input" give "Dibatalkan. Alasan: salah
            // input".
            var cancelText = "Dibatalkan" + (string.IsNullOrWhiteSpace(item.CancelledBy) ? string.Empty : " oleh " + item.CancelledBy);
            if (item.CancelledAt is { } cancelAt2)
            {
                // The timestamp is converted to local time before it is compared with
                // DateTime.Today. A cancellation from today shows only hours and minutes; an older
                // one also shows the day and the short month name.
                var cl = cancelAt2.ToLocalTime();
                cancelText += ", " + (cl.Date == DateTime.Today ? cl.ToString("HH:mm", IdCulture) : cl.ToString("d MMM HH:mm", IdCulture));
            }
            if (!string.IsNullOrWhiteSpace(item.CancelReason)) cancelText += ". Alasan: " + item.CancelReason;
            body.Children.Add(new TextBlock
            {
                Text = cancelText,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The people line is added for every card, after any notes, edit text or cancel text.
        body.Children.Add(new TextBlock
        {
            Text = item.PeopleLabel,
            FontSize = 11,
            Foreground = UiTheme.TextMuted,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // Primary actions
        if (item.CanIssue)
        {
            // A blank IssueLabel falls back to "Proses". The button's visibility depends only on
            // CanIssue.
            var issueLabel = string.IsNullOrWhiteSpace(item.IssueLabel) ? "Proses" : item.IssueLabel!;
            var issueBtn = PrimaryButton(issueLabel);
            issueBtn.Height = 30;
            issueBtn.Padding = new Thickness(12, 0, 12, 0);
            issueBtn.Margin = new Thickness(0, 8, 8, 0);
            issueBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            issueBtn.FontSize = 12;
            // The handler captures this card's item, so the dialog opens for the item the card was
            // built from.
            issueBtn.Click += async (_, _) => await OpenIssueDialogAsync(item);
            body.Children.Add(issueBtn);
        }

        // CanReturn is checked separately from CanIssue, so a card can show both buttons, stacked
        // in the body's vertical panel.
        if (item.CanReturn)
        {
            var returnBtn = SecondaryButton("Kembalikan");
            returnBtn.Height = 30;
            returnBtn.Padding = new Thickness(12, 0, 12, 0);
            returnBtn.Margin = new Thickness(0, 8, 0, 0);
            returnBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            returnBtn.FontSize = 12;
            returnBtn.Click += async (_, _) => await OpenReturnDialogAsync(item);
            body.Children.Add(returnBtn);
        }

        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        // Quantity badge on the right
        var qtyBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        var qtyStack = new StackPanel();
        qtyStack.Children.Add(new TextBlock
        {
            Text = "QTY",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        // A reported quantity of zero or less is shown as 1. N0 drops the fraction digits, so 0
        // shows as "1", -3 shows as "1" and 2.6 shows as "3".
        qtyStack.Children.Add(new TextBlock
        {
            Text = (item.QtyReported <= 0 ? 1m : item.QtyReported).ToString("N0", IdCulture),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = UiTheme.TextPrimary,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });
        qtyBadge.Child = qtyStack;
        Grid.SetColumn(qtyBadge, 2);
        grid.Children.Add(qtyBadge);

        // Cancelled cards are dimmed
        var wrapper = new Border
        {
            Opacity = item.IsCancelled ? 0.7 : 1,
            Background = System.Windows.Media.Brushes.Transparent,
            Child = grid
        };

        return wrapper;
    }

    /// <summary>
    /// Maps TypeKey to a chip label: "loan" gives PINJAM, "excess" gives LEBIH, and any other
    /// value, including "swap" or null, gives TUKAR.
    /// </summary>
    private static Border MismatchTypeChip(WarehouseMismatchItem item)
    {
        var text = item.TypeKey switch { "loan" => "PINJAM", "excess" => "LEBIH", _ => "TUKAR" };
        var b = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        b.Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
        };
        return b;
    }

    /// <summary>
    /// Builds an amber chip for short notes. In this document it is used only for the edited
    /// marker.
    /// </summary>
    private static Border MismatchNoteChip(string text)
    {
        var b = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        b.Child = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9))
        };
        return b;
    }

    private static Border MismatchStatusChip(WarehouseMismatchItem item)
    {
        // An item that is pending or open gets the red palette; any other item gets the neutral
        // slate palette. The chip text itself comes from StatusChipText.
        var isPending = item.IsPending || item.IsOpen;
        var b = new Border
        {
            Background = isPending
                ? new SolidColorBrush(Color.FromRgb(254, 242, 242))
                : new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BorderBrush = isPending
                ? new SolidColorBrush(Color.FromRgb(254, 202, 202))
                : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Top
        };
        b.Child = new TextBlock
        {
            Text = item.StatusChipText,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = isPending
                ? new SolidColorBrush(Color.FromRgb(185, 28, 28))
                : new SolidColorBrush(Color.FromRgb(71, 85, 105))
        };
        return b;
    }

    #endregion

    /// <summary>
    /// Builds a clickable statistic tile. Its alert flag turns the value and border red and adds a
    /// hint line. A click switches tabs only when NavigateTabForStat returns a key for this stat.
    /// </summary>
    private Border StatCard(LogisticsAdminStat stat)
    {
        var value = new TextBlock
        {
            Text = stat.Value.ToString("N0", IdCulture),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = stat.Alert ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : UiTheme.TextPrimary,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var stack = new StackPanel();
        // A null label becomes empty before it is upper-cased. MaxHeight 28 limits the 10-point
        // label to about two wrapped lines.
        stack.Children.Add(new TextBlock
        {
            Text = (stat.Label ?? "").ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 28
        });
        stack.Children.Add(value);
        if (stat.Alert)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Perlu perhatian, klik",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var card = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = stat.Alert ? new SolidColorBrush(Color.FromRgb(254, 202, 202)) : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12, 12, 12, 12),
            Margin = new Thickness(0, 0, 8, 8),
            MinHeight = 88,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = NavigateTabForStat(stat) != null ? "Buka " + ShortStatLabel(stat) : (stat.Label ?? "Statistik"),
            Child = stack
        };
        // The event is marked handled so the click does not also bubble up to the parent elements.
        // When no tab key is found, the click does nothing else.
        card.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            var tabKey = NavigateTabForStat(stat);
            if (tabKey != null)
            {
                await SwitchTabAsync(tabKey);
            }
        };
        // The hover state replaces both brushes. On leave, the card returns to the same white
        // background and the same alert-dependent border it was created with.
        card.MouseEnter += (_, _) =>
        {
            card.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
        };
        card.MouseLeave += (_, _) =>
        {
            card.Background = System.Windows.Media.Brushes.White;
            card.BorderBrush = stat.Alert ? new SolidColorBrush(Color.FromRgb(254, 202, 202)) : new SolidColorBrush(Color.FromRgb(226, 232, 240));
        };
        return card;
    }
}
