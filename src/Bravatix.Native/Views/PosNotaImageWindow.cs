/*
 * Shows a PNG receipt image in a modal, white, vertically scrolling window. The bytes are decoded
 * into a frozen bitmap and placed in a padded border inside a scroll viewer, and the call blocks
 * until the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bravatix.Native.Views;

/// <summary>Popup nota thermal dengan scroll.</summary>
public static class PosNotaImageWindow
{
    public static void Show(Window? owner, string title, byte[] png)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(png))
        {
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the
            // using block disposes the MemoryStream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze();

        // With uniform stretch and a fixed width of 440, the image scales to that width and keeps
        // its aspect ratio, so only vertical scrolling is needed.
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.Uniform,
            Width = 440,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var win = new Window
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Nota" : title,
            Owner = owner,
            Width = 520,
            Height = 860,
            MinWidth = 420,
            MinHeight = 480,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Brushes.White,
        };

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Brushes.White,
            Content = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(18, 16, 18, 24),
                Child = image,
            },
        };
        win.Content = scroll;
        win.ShowDialog();
    }
}
