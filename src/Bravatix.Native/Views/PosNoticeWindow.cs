/*
 * Holds one size line of the open-price dialog (size, quantity, unit price) and a small notice
 * dialog that can close itself.
 */
using System.Windows;
using System.Windows.Threading;

namespace Bravatix.Native.Views;

public sealed class PosOpenPriceSizeLine
{
    public string Size { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
}

public partial class PosNoticeWindow : Window
{
    public PosNoticeWindow(Window? owner, string title, string message, bool autoClose = true)
    {
        InitializeComponent();
        Owner = owner;
        TitleText.Text = title;
        MessageText.Text = message;

        if (autoClose)
        {
            // The timer starts once the window has loaded and stops on its first tick, so it fires
            // at most once. If OK has already closed the window, IsVisible is false and nothing
            // more happens.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (IsVisible)
                {
                    DialogResult = true;
                    Close();
                }
            };
            Loaded += (_, _) => timer.Start();
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
