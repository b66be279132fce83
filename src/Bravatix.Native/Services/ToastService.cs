using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bravatix.Native.Services;

/// <summary>Pesan singkat di dalam dialog (TextBlock yang disediakan pemanggil), hilang sendiri.</summary>
public static class ToastService
{
    /// <param name="target">TextBlock tempat pesan tampil.</param>
    /// <param name="message">Isi pesan.</param>
    /// <param name="kind">"info", "success", "warning" atau "error".</param>
    public static void Show(TextBlock? target, string message, string kind = "info", double seconds = 4)
    {
        if (target == null)
            return;

        target.Text = message;
        target.Foreground = new SolidColorBrush(kind switch
        {
            "success" => Color.FromRgb(22, 101, 52),
            "warning" => Color.FromRgb(180, 83, 9),
            "error" => Color.FromRgb(185, 28, 28),
            _ => Color.FromRgb(3, 105, 161),
        });
        target.Visibility = Visibility.Visible;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (target.Text == message)
                target.Visibility = Visibility.Collapsed;
        };
        timer.Start();
    }
}
