/*
 * Builds two modal edit dialogs for a nota, entirely in code: a date-and-time picker and a
 * payment-method picker. Each public Try method gets a borderless transparent window from
 * CreateChrome, builds a form body, wraps it with WrapCard into a white rounded card with a close
 * button, then blocks on ShowDialog. The save handler sets the captured locals ok and result and
 * then closes the window. After ShowDialog returns, the out parameter receives result only when ok
 * is true. Closing any other way, with the X button or with Escape through that button's IsCancel,
 * leaves ok false and returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Popup kecil untuk edit nota: ubah tanggal & metode bayar (tanpa pilih pelanggan).
/// Semua chrome dibuat di code-behind agar hasilnya card putih rounded + tombol close gambar X.
/// </summary>
internal static class OrderEditDialogs
{
    /// <summary>
    /// Indonesian culture, so the day and month names in the date label and preview come out in
    /// Indonesian.
    /// </summary>
    private static readonly CultureInfo IdCulture = new("id-ID");
    /// <summary>
    /// Palette brushes created once and shared by every element built in this class.
    /// </summary>
    private static readonly SolidColorBrush Ink = new(Color.FromRgb(15, 23, 42));
    private static readonly SolidColorBrush Muted = new(Color.FromRgb(100, 116, 139));
    private static readonly SolidColorBrush Line = new(Color.FromRgb(226, 232, 240));
    private static readonly SolidColorBrush Soft = new(Color.FromRgb(248, 250, 252));
    private static readonly SolidColorBrush Accent = new(Color.FromRgb(2, 132, 199));
    private static readonly SolidColorBrush AccentSoft = new(Color.FromRgb(239, 246, 255));

    /// <summary>Picker tanggal+jam. Mengembalikan true beserta hasil (tanggal lokal), atau false kalau dibatalkan.</summary>
    public static bool TryPickNotaDate(Window owner, DateTime initial, out DateTime picked)
    {
        // The out parameter must be assigned before any return, so a cancelled dialog hands the
        // caller back its own initial value.
        picked = initial;

        // Date, hour and minute are kept apart and only recombined on save, so seconds and
        // fractions of initial are dropped: 14:35:50 saved unchanged becomes 14:35:00.
        var selectedDate = initial.Date;
        var hour = initial.Hour;
        var minute = initial.Minute;
        var ok = false;
        var result = initial;
        var dlg = CreateChrome(owner, "Ubah tanggal nota", width: 400);

        var preview = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Accent,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // Recomputes the preview from the captured locals; every date pick and every stepper click
        // calls it, so the preview always matches what Save would store.
        void UpdatePreview()
        {
            var v = selectedDate.AddHours(hour).AddMinutes(minute);
            preview.Text = v.ToString("dddd, d MMMM yyyy, HH:mm", IdCulture);
        }
        UpdatePreview();

        // Field tanggal klik-able: card yang menampilkan tanggal + Popup Calendar di bawahnya.
        var dateLabel = new TextBlock
        {
            Text = selectedDate.ToString("d MMMM yyyy", IdCulture),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center
        };

        // StaysOpen false closes the popup on any click outside it, which leaves the date
        // unchanged.
        var calendarPopup = new Popup
        {
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = 8
        };
        var calendar = new System.Windows.Controls.Calendar
        {
            SelectedDate = selectedDate,
            DisplayDate = selectedDate,
            Background = Brushes.White
        };
        calendarPopup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Effect = SoftShadow(),
            Child = calendar
        };

        // Closes the popup right after a pick, so a single click both chooses the date and
        // dismisses the calendar.
        calendar.SelectedDatesChanged += (_, _) =>
        {
            // SelectedDate is null when the user clears the selection; that case is skipped and
            // the previous date stays.
            if (calendar.SelectedDate is { } d)
            {
                // Only the date part is kept; the time comes from the separate hour and minute
                // steppers.
                selectedDate = d.Date;
                dateLabel.Text = selectedDate.ToString("d MMMM yyyy", IdCulture);
                UpdatePreview();
                calendarPopup.IsOpen = false;
            }
        };

        var dateCard = MakeFieldCard();
        var dateRow = new DockPanel { LastChildFill = true };
        var iconBadge = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(8),
            Background = AccentSoft,
            Margin = new Thickness(0, 0, 12, 0),
            Child = Mdl("\uE787", Accent.Color, 18)
        };
        // DockPanel order matters: the icon docks left and the chevron right, and the label column
        // is added last so LastChildFill hands it the remaining width.
        DockPanel.SetDock(iconBadge, Dock.Left);
        dateRow.Children.Add(iconBadge);
        var chevron = Mdl("\uE70D", Color.FromRgb(148, 163, 184), 14);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(chevron, Dock.Right);
        dateRow.Children.Add(chevron);
        var dateLabelColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        dateLabelColumn.Children.Add(new TextBlock { Text = "Tanggal", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Muted });
        dateLabelColumn.Children.Add(dateLabel);
        dateRow.Children.Add(dateLabelColumn);
        dateCard.Child = dateRow;
        dateCard.Cursor = Cursors.Hand;
        // Resyncs the calendar to the current selectedDate before opening. PlacementTarget anchors
        // the popup below this card, eight pixels down because of VerticalOffset.
        dateCard.MouseLeftButtonUp += (_, _) =>
        {
            calendarPopup.PlacementTarget = dateCard;
            calendar.SelectedDate = selectedDate;
            calendar.DisplayDate = selectedDate;
            calendarPopup.IsOpen = true;
        };

        // Time stepper (wheel-less ±1 menit/jam). Lebih cepat dibanding ComboBox dropdown.
        var hourValue = new TextBlock
        {
            Text = hour.ToString("00"),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        };
        var minuteValue = new TextBlock
        {
            Text = minute.ToString("00"),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        };

        // The C# % operator keeps the sign of the dividend, so adding 24 before the second % makes
        // the wrap work downward: hour 0 with delta -1 gives -1 % 24 = -1, then (-1 + 24) % 24 =
        // 23.
        void AdjustHour(int delta)
        {
            hour = ((hour + delta) % 24 + 24) % 24;
            hourValue.Text = hour.ToString("00");
            UpdatePreview();
        }
        // Minutes wrap on their own without carrying into the hour: 59 plus 1 gives 0 and the hour
        // stays the same.
        void AdjustMinute(int delta)
        {
            minute = ((minute + delta) % 60 + 60) % 60;
            minuteValue.Text = minute.ToString("00");
            UpdatePreview();
        }

        // Two equal star columns hold the hour and minute steppers, and the auto-width middle
        // column holds the colon.
        var timeRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The up arrow adds one and the down arrow subtracts one, each wrapping as shown in the
        // Adjust functions.
        var hourCol = BuildTimeStepper("Jam", hourValue, () => AdjustHour(1), () => AdjustHour(-1));
        var minuteCol = BuildTimeStepper("Menit", minuteValue, () => AdjustMinute(1), () => AdjustMinute(-1));
        var colon = new TextBlock
        {
            Text = ":",
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 18, 10, 0)
        };
        Grid.SetColumn(hourCol, 0);
        Grid.SetColumn(colon, 1);
        Grid.SetColumn(minuteCol, 2);
        timeRow.Children.Add(hourCol);
        timeRow.Children.Add(colon);
        timeRow.Children.Add(minuteCol);

        // IsDefault lets Enter trigger Save.
        var saveButton = PrimaryButton("Simpan tanggal");
        saveButton.IsDefault = true;
        saveButton.Click += (_, _) =>
        {
            // The stored value is rebuilt from the same parts the preview uses, not read from the
            // preview text.
            result = selectedDate.AddHours(hour).AddMinutes(minute);
            ok = true;
            dlg.Close();
        };

        var formBody = new StackPanel();
        formBody.Children.Add(Eyebrow("TANGGAL NOTA"));
        formBody.Children.Add(TitleText("Ubah tanggal"));
        formBody.Children.Add(HintText("Tanggal & jam yang tampil di nota. Nomor invoice tidak berubah."));
        formBody.Children.Add(new Border
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 14, 0, 14),
            Child = preview
        });
        formBody.Children.Add(dateCard);
        formBody.Children.Add(timeRow);
        formBody.Children.Add(saveButton);

        // The X button only closes the window, so ok stays false and the method reports a cancel.
        dlg.Content = WrapCard(dlg, formBody, () => dlg.Close());

        // ShowDialog blocks until the window closes, so ok and result hold whatever the handlers
        // last set.
        dlg.ShowDialog();
        if (!ok)
        {
            return false;
        }
        picked = result;
        return true;
    }

    /// <summary>
    /// Lets the user pick one of methods, starting on the one whose Value matches currentValue.
    /// Returns false when the list is empty or the dialog is closed without saving.
    /// </summary>
    public static bool TryPickPaymentMethod(
        Window owner,
        IReadOnlyList<PosPaymentMethod> methods,
        string currentValue,
        out PosPaymentMethod picked)
    {
        // Placeholder for the out parameter; it is what the caller receives on every false return.
        picked = new PosPaymentMethod();
        // An empty list returns at once and no window is shown.
        if (methods.Count == 0)
        {
            return false;
        }

        // Matching ignores case, so a currentValue of cash selects a method whose Value is CASH.
        // With no match, including a null currentValue, the first method is preselected.
        var current = methods.FirstOrDefault(m => string.Equals(m.Value, currentValue, StringComparison.OrdinalIgnoreCase))
                      ?? methods[0];
        var result = current;
        var ok = false;
        // The fixed height of 560 keeps a long list inside the scroll viewer instead of growing
        // the window.
        var dlg = CreateChrome(owner, "Ubah metode pembayaran", width: 420, height: 560);

        var list = new StackPanel();
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
            Margin = new Thickness(0, 4, 0, 0)
        };

        // The callback given to FillSelectableList stores the chosen method in result and calls
        // Render again. This rebuilds the list with the new result passed in as its selection.
        void Render() =>
            PosPaymentMethodUi.FillSelectableList(list, methods, result, m =>
            {
                result = m;
                Render();
            });

        Render();

        var saveButton = PrimaryButton("Simpan metode");
        saveButton.IsDefault = true;
        saveButton.Click += (_, _) =>
        {
            // Keeps the dialog open with a message when no usable method is chosen, that is, when
            // result is null or its Value is blank.
            if (result is null || string.IsNullOrWhiteSpace(result.Value))
            {
                MessageBox.Show(dlg, "Pilih metode dulu.", "Metode bayar");
                return;
            }
            ok = true;
            dlg.Close();
        };

        // Docking order matters: the save button docks to the bottom first and the header to the
        // top. The scroll viewer, added last, fills the height left between them.
        var formDock = new DockPanel();
        DockPanel.SetDock(saveButton, Dock.Bottom);
        formDock.Children.Add(saveButton);
        var bodyDock = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        bodyDock.Children.Add(Eyebrow("METODE PEMBAYARAN"));
        bodyDock.Children.Add(TitleText("Ubah metode yang salah"));
        bodyDock.Children.Add(HintText("Pilih metode yang benar untuk nota ini. Nominal tidak berubah."));
        DockPanel.SetDock(bodyDock, Dock.Top);
        formDock.Children.Add(bodyDock);
        formDock.Children.Add(scroll);

        dlg.Content = WrapCard(dlg, formDock, () => dlg.Close());

        dlg.ShowDialog();
        if (!ok)
        {
            return false;
        }
        picked = result;
        return true;
    }

    /// <summary>
    /// Window dialog tanpa TitleBar bawaan dengan latar transparan; tinggi tetap kalau diberikan,
    /// selain itu menyesuaikan isi.
    /// </summary>
    private static Window CreateChrome(Window owner, string title, double width, double? height = null)
    {
        // WPF allows AllowsTransparency only with WindowStyle.None. Together with the transparent
        // background, only the card and its shadow are visible.
        var dlg = new Window
        {
            Title = title,
            Width = width,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            FontFamily = UiTheme.Font,
            ShowInTaskbar = false
        };
        // With an explicit height the window stays fixed. Otherwise SizeToContent.Height grows it
        // to fit the card while the width stays as given.
        if (height is { } h)
        {
            dlg.Height = h;
        }
        else
        {
            dlg.SizeToContent = SizeToContent.Height;
        }
        return dlg;
    }

    /// <summary>Bungkus isi form dengan card putih rounded + tombol X di kanan-atas.</summary>
    private static Border WrapCard(Window dlg, UIElement body, Action close)
    {
        // LastChildFill false keeps the lone close button at its own 32-pixel size, docked right,
        // instead of stretching across the bar.
        var closeButton = CloseX(close);
        var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 2), LastChildFill = false };
        DockPanel.SetDock(closeButton, Dock.Right);
        topBar.Children.Add(closeButton);

        var root = new DockPanel();
        DockPanel.SetDock(topBar, Dock.Top);
        root.Children.Add(topBar);
        root.Children.Add(body);

        // The 14-pixel margin leaves room inside the transparent window for the drop shadow to
        // show around the card.
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(22),
            Margin = new Thickness(14),
            Effect = SoftShadow(),
            Child = root
        };
    }

    private static Button CloseX(Action close)
    {
        // IsCancel makes Escape activate this button, so Escape closes the dialog the same way the
        // X does. The custom template replaces the default button chrome.
        var button = new Button
        {
            Width = 32,
            Height = 32,
            Cursor = Cursors.Hand,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = "Tutup",
            Margin = new Thickness(8, 0, 0, 0),
            Style = new Style(typeof(Button))
            {
                Setters = { new Setter(Control.TemplateProperty, CloseTemplate()) }
            }
        };
        button.Click += (_, _) => close();
        return button;
    }

    /// <summary>
    /// Template tombol close: badge abu-abu halus + simbol X (dua garis saling bersilangan) — ini
    /// bukan karakter text "?" karena di font MDL2 itu glyph back/arrow.
    /// </summary>
    private static ControlTemplate CloseTemplate()
    {
        // The border is named Bd so the hover trigger can target its Background by name.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(241, 245, 249)));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));

        var path = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        // Two strokes, from (9,9) to (19,19) and from (19,9) to (9,19), cross at (14,14), which is
        // the centre of the 28 by 28 path box, so the X sits centred in the badge.
        path.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 9,9 L 19,19 M 19,9 L 9,19"));
        path.SetValue(Shape.StrokeProperty, new SolidColorBrush(Color.FromRgb(71, 85, 105)));
        path.SetValue(Shape.StrokeThicknessProperty, 2.0);
        path.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        path.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        path.SetValue(FrameworkElement.WidthProperty, 28.0);
        path.SetValue(FrameworkElement.HeightProperty, 28.0);
        path.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        path.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(path);
        template.VisualTree = border;

        // Mouse-over turns the badge a light red.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(254, 226, 226)), "Bd"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// Returns a fresh Border on every call, because a WPF element can have only one parent and
    /// each card is placed separately.
    /// </summary>
    private static Border MakeFieldCard()
    {
        return new Border
        {
            Background = Soft,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10)
        };
    }

    /// <summary>
    /// Stacks a label, an up button, the caller-owned value TextBlock and a down button inside a
    /// field card. The caller's Adjust functions update the value text, not the stepper.
    /// </summary>
    private static Border BuildTimeStepper(string label, TextBlock value, Action up, Action down)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        });
        inner.Children.Add(StepButton("\uE70E", up));
        inner.Children.Add(value);
        inner.Children.Add(StepButton("\uE70D", down));
        var host = MakeFieldCard();
        host.Child = inner;
        return host;
    }

    /// <summary>
    /// Arrow button whose whole look comes from the rounded transparent template. The glyph uses
    /// the same blue as Accent.
    /// </summary>
    private static Button StepButton(string glyph, Action action)
    {
        var button = new Button
        {
            Height = 28,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = Mdl(glyph, Color.FromRgb(2, 132, 199), 14),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Style = new Style(typeof(Button))
            {
                Setters = { new Setter(Control.TemplateProperty, TransparentRoundTemplate(8)) }
            }
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The border background is fixed in the template rather than bound to the button's Background,
    /// so only the hover trigger changes it, to AccentSoft.
    /// </summary>
    private static ControlTemplate TransparentRoundTemplate(double radius)
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        t.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, AccentSoft, "Bd"));
        t.Triggers.Add(hover);
        return t;
    }

    /// <summary>
    /// Colours and shape come from UiTheme.ApplyPrimary. The top margin of 16 separates the button
    /// from the form above it.
    /// </summary>
    private static Button PrimaryButton(string text)
    {
        var button = new Button
        {
            Content = text,
            Height = 44,
            Margin = new Thickness(0, 16, 0, 0),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand
        };
        UiTheme.ApplyPrimary(button);
        return button;
    }

    /// <summary>
    /// Small label shown above each dialog title.
    /// </summary>
    private static TextBlock Eyebrow(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(3, 105, 161))
    };

    private static TextBlock TitleText(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontWeight = FontWeights.Bold,
        Foreground = Ink,
        Margin = new Thickness(0, 2, 0, 0)
    };

    private static TextBlock HintText(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0)
    };

    /// <summary>
    /// Renders an icon glyph from the Segoe MDL2 Assets font, centred, at the given colour and
    /// size.
    /// </summary>
    private static TextBlock Mdl(string glyph, Color color, double size) => new()
    {
        Text = glyph,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = size,
        Foreground = new SolidColorBrush(color),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// A shadow depth of 0 spreads the blur evenly around all edges. A new effect is created for
    /// each card that uses it.
    /// </summary>
    private static DropShadowEffect SoftShadow() => new()
    {
        BlurRadius = 28,
        ShadowDepth = 0,
        Opacity = 0.18,
        Color = Color.FromRgb(15, 23, 42)
    };
}
