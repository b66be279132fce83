/*
 * Builds the WPF visuals for choosing a payment method: a trigger button tinted to the current
 * method, a popup list grouped into sections, and each method's icon, accent colour and hint text.
 * CreatePicker wraps FillSelectableList in a dropdown popup. FillSelectableList sorts the methods,
 * adds a header whenever the section key changes, and adds one clickable row per method through
 * MethodRow. Every colour starts from Accent and is then lightened toward white by Mix or scaled
 * down by Darken, so a method's trigger, header and row share one hue. A row counts as selected
 * when its Value matches the selected method's Value, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>
/// Holds no state; every call creates new elements and brushes, so each returned element can be
/// placed under only one visual parent.
/// </summary>
internal static class PosPaymentMethodUi
{
    /// <summary>
    /// Restyles an existing trigger from the method stored in button.Tag. If the Tag is not a
    /// PosPaymentMethod, Accent and CreateGlyph fall through to their defaults, and the texts
    /// become the "Metode" and "Pilih metode" placeholders.
    /// </summary>
    public static void PaintTrigger(
        Button button,
        Border iconChip,
        ContentControl iconHost,
        TextBlock caption,
        TextBlock title)
    {
        var m = button.Tag as PosPaymentMethod;
        var accent = Accent(m);
        // The background is 88% of the way toward white and the border 45%. For cash (5,150,105),
        // the background works out to (225,242,237).
        var soft = Mix(accent, Colors.White, 0.88);
        var border = Mix(accent, Colors.White, 0.45);

        button.Background = new SolidColorBrush(soft);
        button.BorderBrush = new SolidColorBrush(border);
        iconChip.Background = new SolidColorBrush(Mix(accent, Colors.White, 0.28));
        iconHost.Content = CreateGlyph(m, 18);
        caption.Text = m?.KindLabel ?? "Metode";
        caption.Foreground = new SolidColorBrush(Darken(accent, 0.18));
        title.Text = m?.Label ?? "Pilih metode";
        title.Foreground = new SolidColorBrush(Darken(accent, 0.35));
    }

    /// <summary>
    /// The list is built once, with the given selection, when the popup is created, and
    /// placement.ActualWidth is read at that moment too. To reflect a new selection, build a new
    /// popup.
    /// </summary>
    public static Popup CreatePicker(
        FrameworkElement placement,
        IReadOnlyList<PosPaymentMethod> methods,
        PosPaymentMethod selected,
        Action<PosPaymentMethod> onPick)
    {
        var popup = new Popup
        {
            PlacementTarget = placement,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = 0,
            VerticalOffset = 6
        };

        var stack = new StackPanel();
        // The popup closes before onPick runs, so the callback can open another popup or rebuild
        // this one without it still showing.
        FillSelectableList(stack, methods, selected, picked =>
        {
            popup.IsOpen = false;
            onPick(picked);
        });

        // The popup is at least as wide as the placement target and never narrower than 268, so it
        // lines up under the trigger. MaxWidth caps it at 340; row text is trimmed with an
        // ellipsis rather than wrapped.
        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 8, 8, 10),
            MinWidth = Math.Max(placement.ActualWidth, 268),
            MaxWidth = 340
        };
        shell.Effect = new DropShadowEffect
        {
            BlurRadius = 22,
            ShadowDepth = 0,
            Opacity = 0.2,
            Color = Color.FromRgb(15, 23, 42)
        };

        // Horizontal scrolling is disabled so that rows stretch to the shell's width and trim
        // their text. Vertical scrolling appears only beyond 360.
        var scroll = new ScrollViewer
        {
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = stack
        };

        shell.Child = scroll;
        popup.Child = shell;
        return popup;
    }

    /// <summary>
    /// Replaces whatever the host panel already contains. An empty list leaves the host empty, with
    /// no headers.
    /// </summary>
    public static void FillSelectableList(
        Panel host,
        IReadOnlyList<PosPaymentMethod> methods,
        PosPaymentMethod selected,
        Action<PosPaymentMethod> onSelect)
    {
        host.Children.Clear();
        string? section = null;
        // Sorts by the fixed SectionOrder rank and then by Label, ignoring case, so methods that
        // share a section key end up next to each other. A header is inserted only when the key
        // differs from the previous row's key.
        foreach (var m in methods.OrderBy(SectionOrder).ThenBy(m => m.Label, StringComparer.OrdinalIgnoreCase))
        {
            if (m.SectionKey != section)
            {
                section = m.SectionKey;
                // The first method of a section supplies the header's colour and wording, so that
                // method's IsCash, IsTempo and accent decide the header for the whole section.
                host.Children.Add(SectionHeader(m));
            }

            host.Children.Add(MethodRow(m, selected, onSelect));
        }
    }

    /// <summary>
    /// Picks an icon by testing the checks in a fixed order, and the first match wins. "cash" comes
    /// first, then QR, then VA (by mode or a "va_" value prefix), then card, then tempo, and
    /// anything else gets the fallback glyph. A null method yields the fallback.
    /// </summary>
    public static FrameworkElement CreateGlyph(PosPaymentMethod? method, double glyphSize)
    {
        // Value is trimmed and lowercased before comparing. Mode and channel are compared as
        // given, so they must already be lowercase for the "qris" and "va" checks to match.
        var v = (method?.Value ?? "").Trim().ToLowerInvariant();
        var mode = method?.EffectiveMode ?? "";
        var channel = method?.EffectiveChannel ?? "";

        if (v == "cash")
            return MdlGlyph("\uE7BF", Colors.White, glyphSize);

        if (mode == "qris" || v == "qris")
            return QrisMark(glyphSize);

        if (mode == "va" || v.StartsWith("va_", StringComparison.Ordinal))
            return BankBadge(channel, glyphSize + 10);

        if (v == "debit" || v == "credit")
            return MdlGlyph("\uE8C7", Colors.White, glyphSize);

        if (v == "tempo")
            return MdlGlyph("\uE787", Colors.White, glyphSize);

        return MdlGlyph("\uE80B", Colors.White, glyphSize);
    }

    /// <summary>
    /// Uses the same test order as CreateGlyph, but the VA case here is chosen by mode alone. In
    /// that case the colour comes from the channel through BankColor. Any method that matches no
    /// case gets the default blue.
    /// </summary>
    public static Color Accent(PosPaymentMethod? method)
    {
        var v = (method?.Value ?? "").Trim().ToLowerInvariant();
        var mode = method?.EffectiveMode ?? "";
        var channel = method?.EffectiveChannel ?? "";

        if (v == "cash") return Color.FromRgb(5, 150, 105);
        if (mode == "qris" || v == "qris") return Color.FromRgb(17, 24, 39);
        if (mode == "va") return BankColor(channel);
        if (v == "tempo") return Color.FromRgb(71, 85, 105);
        if (v == "debit") return Color.FromRgb(3, 105, 161);
        if (v == "credit") return Color.FromRgb(124, 58, 237);
        return Color.FromRgb(29, 78, 216);
    }

    /// <summary>
    /// Ranks sections for sorting: "tunai" first, then "qris", "kartu", "transfer", "va", then
    /// "tempo". Any other key, including null, ranks 9 and goes last.
    /// </summary>
    private static int SectionOrder(PosPaymentMethod m) => m.SectionKey switch
    {
        "tunai" => 0,
        "tempo" => 5,
        "qris" => 1,
        "kartu" => 2,
        "transfer" => 3,
        "va" => 4,
        _ => 9
    };

    /// <summary>
    /// The top margin is 0 for "tunai", which always sorts first, so the list does not start with a
    /// gap. Every other header gets 8 of space above it to separate it from the rows before.
    /// </summary>
    private static UIElement SectionHeader(PosPaymentMethod sample)
    {
        var accent = Accent(sample);
        var border = new Border
        {
            Background = new SolidColorBrush(Mix(accent, Colors.White, 0.9)),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(2, sample.SectionKey == "tunai" ? 0 : 8, 2, 6),
            Padding = new Thickness(10, 6, 10, 6)
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The first word comes from the method's cash or tempo flags, and every other method shows
        // the non-cash label. The SectionLabel then follows after a comma.
        row.Children.Add(new TextBlock
        {
            Text = sample.IsCash ? "TUNAI" : sample.IsTempo ? "BAYAR NANTI" : "NON-TUNAI",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Darken(accent, 0.1)),
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = ", " + sample.SectionLabel,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            VerticalAlignment = VerticalAlignment.Center
        });
        border.Child = row;
        return border;
    }

    /// <summary>
    /// Creates a full-width button for one method. The icon sits in the Auto column on the left,
    /// the label and hint take the Star column, and a check mark appears in the right Auto column
    /// only when this row is selected.
    /// </summary>
    private static Button MethodRow(PosPaymentMethod method, PosPaymentMethod? selected, Action<PosPaymentMethod> onPick)
    {
        var accent = Accent(method);
        // Compares by Value, ignoring case, so a selected object from another list instance still
        // highlights the matching row.
        var isSel = selected != null &&
                    string.Equals(selected.Value, method.Value, StringComparison.OrdinalIgnoreCase);

        var btn = new Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 7, 8, 7),
            Margin = new Thickness(2, 1, 2, 1),
            Background = isSel
                ? new SolidColorBrush(Mix(accent, Colors.White, 0.82))
                : Brushes.Transparent,
            BorderBrush = isSel
                ? new SolidColorBrush(Mix(accent, Colors.White, 0.4))
                : Brushes.Transparent,
            BorderThickness = new Thickness(isSel ? 1.2 : 0),
            Tag = method
        };
        // Applies the rounded template so the row's Background, BorderBrush and BorderThickness
        // show inside an 8-radius border instead of the default button look.
        btn.Style = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(Button.TemplateProperty, RoundRowTemplate())
            }
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconChip = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(accent),
            Child = CreateGlyph(method, 16)
        };

        var text = new StackPanel
        {
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TextBlock
        {
            Text = method.Label,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = Hint(method),
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        Grid.SetColumn(text, 1);
        grid.Children.Add(iconChip);
        grid.Children.Add(text);

        if (isSel)
        {
            var check = new TextBlock
            {
                Text = "\uE73E", // CheckMark
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = new SolidColorBrush(accent),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }

        btn.Content = grid;
        // The lambda captures this row's method, so each click reports its own entry. Closing the
        // popup is left to the caller's onPick.
        btn.Click += (_, _) => onPick(method);
        return btn;
    }

    /// <summary>
    /// Builds the visual tree in code: a Border named "Bd" whose background, border and padding are
    /// bound to the templated button, with a ContentPresenter that stretches horizontally. The
    /// template has no triggers, so hovering or pressing does not change the row's look.
    /// </summary>
    private static ControlTemplate RoundRowTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// Checks the cash and tempo flags first, then branches on the mode. Every other mode falls to
    /// the card text: "credit" as the Value, ignoring case, gives the credit hint, and anything
    /// else gives the debit hint.
    /// </summary>
    private static string Hint(PosPaymentMethod m)
    {
        if (m.IsCash) return "Uang fisik di kasir";
        if (m.IsTempo) return "Seluruh tagihan dibayar nanti";
        return m.EffectiveMode switch
        {
            "qris" => "Scan QR di aplikasi bank / e-wallet",
            "va" => $"Transfer VA {m.EffectiveChannel.ToUpperInvariant()}",
            "transfer" => "Rekening toko — cek mutasi",
            _ => (m.Value ?? "").Trim().Equals("credit", StringComparison.OrdinalIgnoreCase)
                ? "Kartu kredit EDC"
                : "Kartu debit EDC"
        };
    }

    private static TextBlock MdlGlyph(string glyph, Color color, double size)
        => new()
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            Foreground = new SolidColorBrush(color),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

    private static FrameworkElement QrisMark(double size)
    {
        // Never smaller than 14. At size 16, the two top squares are 6.08 wide at x=1 and x=9.28,
        // the lower-left bar is 6.08×3.52, and the lower-right bar is 2.88×6.08.
        var s = Math.Max(14.0, size);
        var inner = new Canvas { Width = s, Height = s };
        void Dot(double x, double y, double w, double h)
        {
            var r = new System.Windows.Shapes.Rectangle
            {
                Width = w,
                Height = h,
                Fill = Brushes.White,
                RadiusX = 0.8,
                RadiusY = 0.8
            };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            inner.Children.Add(r);
        }

        Dot(1, 1, s * 0.38, s * 0.38);
        Dot(s * 0.58, 1, s * 0.38, s * 0.38);
        Dot(1, s * 0.58, s * 0.38, s * 0.22);
        Dot(s * 0.58, s * 0.58, s * 0.18, s * 0.38);
        return inner;
    }

    /// <summary>
    /// Maps a few channel names to short codes and otherwise uses the channel itself in uppercase.
    /// The minWidth argument is not read.
    /// </summary>
    private static FrameworkElement BankBadge(string channel, double minWidth)
    {
        var label = channel.Trim().ToUpperInvariant() switch
        {
            "MANDIRI" => "MDR",
            "CIMB" => "CIMB",
            "PERMATA" => "PRM",
            "DANAMON" => "DNM",
            _ => channel.Trim().ToUpperInvariant()
        };

        // Any label longer than four characters is cut to four, for example "ABCDEF" becomes
        // "ABCD". A blank channel shows "VA" instead.
        if (label.Length > 4) label = label[..4];

        return new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(label) ? "VA" : label,
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Trims and lowercases the channel before matching, so " BCA " resolves the same as "bca".
    /// Unknown channels get a dark blue default.
    /// </summary>
    private static Color BankColor(string channel)
        => channel.Trim().ToLowerInvariant() switch
        {
            "bca" => Color.FromRgb(0, 91, 171),
            "bni" => Color.FromRgb(241, 90, 34),
            "bri" => Color.FromRgb(0, 82, 156),
            "mandiri" => Color.FromRgb(0, 61, 121),
            "cimb" => Color.FromRgb(236, 29, 35),
            "permata" => Color.FromRgb(0, 161, 156),
            "danamon" => Color.FromRgb(255, 102, 0),
            "bsi" => Color.FromRgb(0, 169, 92),
            "btn" => Color.FromRgb(0, 102, 179),
            _ => Color.FromRgb(30, 58, 138)
        };

    /// <summary>
    /// Blends linearly from a toward b by t and truncates each channel to a byte. For example, R =
    /// 5 + (255 − 5) × 0.88 = 225. With t = 0 you get a, and with t = 1 you get b.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
    {
        // Clamping keeps each result between the two inputs, so the byte cast cannot wrap.
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Scales every channel by (1 − t) and truncates, so the hue stays the same. For example, cash
    /// green (5,150,105) darkened by 0.18 becomes (4,123,86).
    /// </summary>
    private static Color Darken(Color c, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)(c.R * (1 - t)),
            (byte)(c.G * (1 - t)),
            (byte)(c.B * (1 - t)));
    }
}
