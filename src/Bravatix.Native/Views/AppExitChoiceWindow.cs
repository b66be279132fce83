/*
 * Builds, in code, a borderless modal dialog that asks how to leave the app: exit keeping the
 * session, exit and log out, or cancel. MakeButton creates each of the three buttons. Each
 * button's click handler stores its choice, sets DialogResult and closes the window. Prompt shows
 * the dialog modally and returns the stored choice only when the dialog result is true, so any
 * other way of closing yields Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Bravatix.Native.Views;

public sealed class AppExitChoiceWindow : Window
{
    /// <summary>
    /// Starts as Cancel so a dialog closed without any button click still reports Cancel.
    /// </summary>
    public AppExitChoice ResultChoice { get; private set; } = AppExitChoice.Cancel;

    public AppExitChoiceWindow(Window? owner = null)
    {
        Owner = owner;
        Title = "Keluar aplikasi";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        // Owner is assigned first because CenterOwner is only picked when an owner window was
        // passed in.
        WindowStartupLocation = Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None when AllowsTransparency is true. With the transparent
        // background, only the rounded white shell and its shadow are drawn.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Figtree, Segoe UI");

        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(20),
            Margin = new Thickness(10),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.2,
                Color = Color.FromRgb(15, 23, 42)
            }
        };

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "Keluar dari Bravatix?",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Margin = new Thickness(0, 0, 0, 8)
        });
        body.Children.Add(new TextBlock
        {
            Text =
                "Pilih aman untuk laptop bersama. Kalau hanya tutup tanpa logout, sesi tetap tersimpan sampai PC dinyalakan ulang.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            Margin = new Thickness(0, 0, 0, 16)
        });
        body.Children.Add(MakeButton("Keluar tanpa logout", "#0284C7", AppExitChoice.ExitKeepSession));
        body.Children.Add(MakeButton("Keluar & logout", "#DC2626", AppExitChoice.ExitAndLogout, false, 8));
        body.Children.Add(MakeButton("Batal", "#64748B", AppExitChoice.Cancel, true, 8));

        shell.Child = body;
        Content = shell;
    }

    private Button MakeButton(
        string label, string hex, AppExitChoice choice, bool outline = false, double marginTop = 0)
    {
        // The hex string is parsed into a Color, for example "#DC2626" for the logout button, and
        // reused for the fill or the outline and text.
        var color = (Color)ColorConverter.ConvertFromString(hex)!;
        var btn = new Button
        {
            Content = label,
            Height = 40,
            Margin = new Thickness(0, marginTop, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = outline ? new SolidColorBrush(color) : Brushes.White,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            Template = CreateButtonTemplate(color, outline)
        };
        btn.Click += (_, _) =>
        {
            ResultChoice = choice;
            // Cancel sets DialogResult to false and both exit choices set it to true, which is the
            // condition Prompt checks before reading ResultChoice.
            DialogResult = choice != AppExitChoice.Cancel;
            Close();
        };
        return btn;
    }

    /// <summary>
    /// A replacement template without the default button chrome. The outline variant draws a white
    /// background with a 1-pixel border in the colour and is used for "Batal". The filled variant
    /// paints the colour as the background.
    /// </summary>
    private static ControlTemplate CreateButtonTemplate(Color color, bool outline)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        border.SetValue(Border.PaddingProperty, new Thickness(12, 0, 12, 0));

        if (outline)
        {
            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(color));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        }
        else
        {
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(color));
        }

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // Centers the label text inside the 40-pixel-high button.
        presenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    public static AppExitChoice Prompt(Window owner)
    {
        var win = new AppExitChoiceWindow(owner);
        // ShowDialog returns a nullable bool, so both false and null map to Cancel.
        return win.ShowDialog() == true ? win.ResultChoice : AppExitChoice.Cancel;
    }
}

public enum AppExitChoice
{
    Cancel,
    ExitKeepSession,
    ExitAndLogout,
}
