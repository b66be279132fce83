/*
 * Attach hooks a window in two ways. Once its native handle exists, Fit shrinks the window to the
 * monitor's work area and re-centres it on any axis where it sticks out. While the window is
 * maximized, its MaxWidth and MaxHeight are held to that work area, and they are cleared again
 * otherwise. Monitor rectangles come from Windows Forms Screen in device pixels and are converted
 * to WPF device-independent units.
 */
using System.Windows;
using System.Windows.Interop;

namespace Bravatix.Native.Views;

/// <summary>Keeps a window inside the work area (the screen less the taskbar) of the monitor it is on.</summary>
public static class WindowWorkArea
{
    public static void Attach(Window window)
    {
        // SourceInitialized is the first point at which the handle and the PresentationSource
        // exist, and both are needed to measure the work area.
        window.SourceInitialized += (_, _) => Fit(window);
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Maximized)
            {
                var area = GetWorkAreaDip(window);
                // Capping the maximized size at the work area keeps the maximized window off the
                // taskbar.
                window.MaxWidth = area.Width;
                window.MaxHeight = area.Height;
            }
            else
            {
                window.ClearValue(FrameworkElement.MaxWidthProperty);
                window.ClearValue(FrameworkElement.MaxHeightProperty);
            }
        };
    }

    /// <summary>The whole bounds of the window's monitor, in device-independent pixels.</summary>
    public static Rect GetMonitorBoundsDip(Window window)
    {
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
        return ToDip(window, screen.Bounds);
    }

    private static Rect GetWorkAreaDip(Window window)
    {
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
        return ToDip(window, screen.WorkingArea);
    }

    private static void Fit(Window window)
    {
        var area = GetWorkAreaDip(window);
        if (window.Width > area.Width) window.Width = area.Width;
        if (window.Height > area.Height) window.Height = area.Height;
        // Re-centres horizontally; a 1200-wide window on a 1920-wide area starting at 0 gets Left
        // 360.
        if (window.Left < area.Left || window.Left + window.Width > area.Right) window.Left = area.Left + (area.Width - window.Width) / 2;
        if (window.Top < area.Top || window.Top + window.Height > area.Bottom) window.Top = area.Top + (area.Height - window.Height) / 2;
    }

    private static Rect ToDip(Window window, System.Drawing.Rectangle px)
    {
        var source = PresentationSource.FromVisual(window);
        // TransformFromDevice maps physical pixels to DIPs, so 1920 px at 150% scaling becomes
        // 1280. Without a presentation source, pixels are used unchanged.
        var m = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        var topLeft = m.Transform(new Point(px.Left, px.Top));
        var bottomRight = m.Transform(new Point(px.Right, px.Bottom));
        return new Rect(topLeft, bottomRight);
    }
}
