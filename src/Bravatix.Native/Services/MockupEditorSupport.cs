/*
 * Small helpers for the mockup editor. An enum names the kinds of undo/redo steps. A watcher
 * closes a popup when a mouse press lands outside both the popup content and its anchor. Static
 * helpers derive a text annotation's layer name from its text and reset its text curve to
 * straight. The watcher subscribes to its window's PreviewMouseDown in the constructor and must be
 * disposed to unsubscribe.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services
{
    /// <summary>Jenis langkah riwayat (undo/redo) di editor mockup SPK.</summary>
    public enum SpkHistoryOpKind
    {
        Move,
        Resize,
        Style,
        Text,
        Add,
        Delete,
        Order,
        Group,
    }

    /// <summary>
    /// Tutup popup saat klik di luar <c>anchor</c> dan isi popup. Dipasang saat popup terbuka, dilepas lewat <see cref="Dispose"/>.
    /// </summary>
    public sealed class PopupOutsideClickWatcher : IDisposable
    {
        private readonly FrameworkElement? _anchor;
        private readonly FrameworkElement _content;
        private readonly Window? _window;

        public PopupOutsideClickWatcher(FrameworkElement? anchor, FrameworkElement content)
        {
            _anchor = anchor;
            _content = content;
            // The window comes from the anchor when one is given, otherwise from the content; if
            // neither is in a window, nothing is subscribed and the watcher does nothing.
            _window = anchor != null ? Window.GetWindow(anchor) : Window.GetWindow(content);
            if (_window != null)
                _window.PreviewMouseDown += OnWindowPreviewMouseDown;
        }

        /// <summary>
        /// The preview event tunnels down from the window, so this runs before the clicked element
        /// handles the press. It never sets Handled, so the click still reaches its target.
        /// </summary>
        private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (IsInside(src, _content) || (_anchor != null && IsInside(src, _anchor)))
                return;
            if (FindPopup(_content) is { IsOpen: true } popup)
                popup.IsOpen = false;
        }

        private static bool IsInside(DependencyObject? src, DependencyObject root)
        {
            for (var d = src; d != null;)
            {
                if (ReferenceEquals(d, root))
                    return true;
                // Visual and Visual3D nodes climb the visual tree and fall back to the logical
                // parent; other nodes have only a logical parent.
                d = d is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private static Popup? FindPopup(FrameworkElement content)
        {
            // Walks logical parents up to the first Popup; if the content is not under one, the
            // method returns null and nothing is closed.
            for (DependencyObject? d = content; d != null; d = LogicalTreeHelper.GetParent(d))
            {
                if (d is Popup p)
                    return p;
            }
            return null;
        }

        public void Dispose()
        {
            if (_window != null)
                _window.PreviewMouseDown -= OnWindowPreviewMouseDown;
        }
    }
}

namespace Bravatix.Native.Services.Spk
{
    /// <summary>Nama layer otomatis untuk objek desain (Inspector Objects).</summary>
    public static class SkemaAutoName
    {
        /// <summary>
        /// At most 28 characters of the text are kept before "…" is appended.
        /// </summary>
        private const int MaxLayerName = 28;

        /// <summary>Nama layer teks bebas mengikuti isinya (kecuali sudah diberi nama sendiri).</summary>
        public static void SyncDesainAnnotationNameFromText(SpkMockupAnnotation ann)
        {
            if (ann is null || !string.Equals(ann.Kind, "text", StringComparison.OrdinalIgnoreCase))
                return;
            // Line breaks become spaces, and runs of spaces are collapsed until none remain, so
            // "a\r\n  b" becomes "a b".
            var text = (ann.Text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (text.Contains("  ", StringComparison.Ordinal))
                text = text.Replace("  ", " ", StringComparison.Ordinal);
            if (text.Length > MaxLayerName)
                text = text[..MaxLayerName] + "…";
            // Only a blank name or an automatic one ("Teks" or starting with "Teks: ") is
            // replaced, so a name the user typed survives. Empty text gives "Teks".
            if (string.IsNullOrWhiteSpace(ann.LayerName) || IsAutoName(ann.LayerName))
                ann.LayerName = text.Length == 0 ? "Teks" : AutoPrefix + text;
        }

        /// <summary>Kembalikan teks ke lurus: hapus lengkung, path Bezier dan offset.</summary>
        public static void ClearMockupTextCurve(SpkMockupAnnotation ann)
        {
            if (ann is null)
                return;
            ann.Curve = 0;
            // Resetting the curve also puts the mode back to "arc".
            ann.CurveMode = "arc";
            ann.PathPoints = null;
            ann.PathOffset = 0;
            ann.BezierHandleOut = null;
            ann.Bezier2HandleOut = null;
        }

        private const string AutoPrefix = "Teks: ";

        private static bool IsAutoName(string name) =>
            name.StartsWith(AutoPrefix, StringComparison.Ordinal) || name == "Teks";
    }
}
