/*
 * Records a split video in which each frame stacks the latest webcam image over a capture of the
 * primary screen. Each tick, the webcam frame is letterboxed into the top half of a 1280x1440 BGRA
 * canvas with a timestamp, and the screen capture into the bottom half. The canvas is then flipped
 * vertically and handed to an MP4 writer. Start creates the writer and a background loop at 10
 * fps, and StopAsync cancels the loop, awaits it, then disposes the writer and reports its error.
 * Copies of each frame go to the dispatcher for preview, and frames are dropped while an earlier
 * preview is still pending.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImageLockMode = System.Drawing.Imaging.ImageLockMode;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSolidBrush = System.Drawing.SolidBrush;
using WpfPixelFormats = System.Windows.Media.PixelFormats;

namespace Bravatix.Native.Services;

/// <summary>
/// Merekam video packing: atas=webcam, bawah=screenshot packing (per ~100ms),
/// ditulis realtime ke MP4 via <see cref="MfBgraMp4Writer"/> (Media Foundation H.264).
/// </summary>
internal sealed class PackingSplitVideoRecorder : IAsyncDisposable
{
    public const int OutWidth = 1280;
    public const int OutHalfHeight = 720;
    /// <summary>
    /// Twice OutHalfHeight, because the two halves are stacked vertically.
    /// </summary>
    public const int OutHeight = 1440;
    public const int Fps = 10;

    private readonly WebcamVideoRecorder _webcam;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Reused for every frame: 1280 * 1440 * 4 = 7,372,800 bytes of BGRA.
    /// </summary>
    private readonly byte[] _canvas = new byte[OutWidth * OutHeight * 4];
    /// <summary>Salinan frame layar terakhir (untuk preview).</summary>
    private readonly byte[] _screenScratch = new byte[OutWidth * OutHalfHeight * 4];
    private MfBgraMp4Writer? _writer;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// A 0/1 flag changed only through Interlocked. It is 1 while a preview callback is queued or
    /// running on the dispatcher.
    /// </summary>
    private int _previewBusy;
    private WriteableBitmap? _webcamPreview;
    private WriteableBitmap? _screenPreview;

    public string OutputPath { get; private set; } = "";
    /// <summary>
    /// Becomes false once StopAsync clears _loop, even before the old loop has finished.
    /// </summary>
    public bool IsRecording => _loop is { IsCompleted: false };

    /// <summary>Preview: (webcam?, screen). Dipanggil di UI thread.</summary>
    public event Action<WriteableBitmap?, WriteableBitmap>? PreviewReady;

    public PackingSplitVideoRecorder(WebcamVideoRecorder webcam, Dispatcher dispatcher)
    {
        _webcam = webcam;
        _dispatcher = dispatcher;
    }

    public void Start(string outputPath)
    {
        // A second Start while recording is ignored, so the existing writer and output path are
        // kept.
        if (IsRecording)
            return;
        OutputPath = outputPath;
        _writer = new MfBgraMp4Writer(outputPath, OutWidth, OutHeight, Fps);
        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool and owns _canvas and _screenScratch from here on.
        _loop = Task.Run(() => CaptureLoopAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        // Fields are moved to locals and cleared first, so IsRecording reads false at once and
        // this call alone tears down this writer.
        var cts = _cts;
        var loop = _loop;
        var writer = _writer;
        _cts = null;
        _loop = null;
        _writer = null;

        // Cancellation and loop exceptions are swallowed, so teardown always reaches the writer.
        try { cts?.Cancel(); } catch { }
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch { }
        }

        if (writer is not null)
        {
            // The writer is disposed only after the loop has been awaited, so no
            // ComposeAndWriteFrame call is still writing into it.
            await writer.DisposeAsync().ConfigureAwait(false);
            // Encoding failures recorded by the writer are raised here, after disposal, wrapped
            // with the original as inner exception.
            if (writer.LastError is not null)
                throw new InvalidOperationException("Encode video gagal: " + writer.LastError.Message, writer.LastError);
        }

        cts?.Dispose();
    }

    private async Task CaptureLoopAsync(CancellationToken ct)
    {
        var interval = TimeSpan.FromMilliseconds(1000.0 / Fps);
        var next = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            // The deadline advances by a fixed 100 ms rather than from "now", so capture time does
            // not add drift. For example, a 30 ms frame is followed by a 70 ms wait.
            next += interval;
            try
            {
                // Any failure in a single frame is swallowed, so one bad capture does not end the
                // recording.
                ComposeAndWriteFrame();
            }
            catch
            {
            }

            var wait = next - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            else
            {
                // When the loop is already past the deadline, the schedule restarts from now
                // instead of firing a burst of catch-up frames.
                next = DateTime.UtcNow; // ketinggalan → ambil ulang segera
            }
        }
    }

    private void ComposeAndWriteFrame()
    {
        // Zeroed each frame, so letterbox bars and any half with no source come out black.
        Array.Clear(_canvas);

        byte[]? camBuf = null;
        var camStride = 0;
        if (_webcam.TryCopyLatestFrame(out var cam, out var camW, out var camH, out var camStride0))
        {
            camBuf = cam;
            camStride = camStride0;
            BlitLetterbox(camBuf, camW, camH, camStride, _canvas, OutWidth, OutHalfHeight, 0);
        }

        // Drawn after the webcam blit so it overlays the image, and drawn even when no webcam
        // frame was available.
        DrawTimestamp(_canvas, OutWidth, OutHalfHeight, 0);

        if (DesktopScreenCapture.TryCapturePrimaryBgra(OutWidth, out var screen, out var screenW, out var screenH, out var screenStride))
        {
            BlitLetterbox(screen, screenW, screenH, screenStride, _canvas, OutWidth, OutHalfHeight, OutHalfHeight);
            // Copies the bottom half, starting at byte 1280 * 720 * 4 = 3,686,400, for preview. If
            // the capture fails, the previous screen copy is kept.
            Buffer.BlockCopy(_canvas, OutWidth * OutHalfHeight * 4, _screenScratch, 0, _screenScratch.Length);
        }

        // Published before the flip, so preview data is still top-down.
        PublishPreview(camBuf, camW, camH, camStride);
        // Rows are reversed just before writing, so the writer receives the bottom row first.
        FlipVerticalInPlace(_canvas, OutWidth, OutHeight);
        _writer?.WriteFrame(_canvas);
    }

    private static void FlipVerticalInPlace(byte[] bgra, int width, int height)
    {
        var stride = width * 4;
        var row = new byte[stride];
        // Swaps row pairs from the outside in. With an odd height, the middle row stays in place.
        for (var y = 0; y < height / 2; y++)
        {
            var a = y * stride;
            var b = (height - 1 - y) * stride;
            Buffer.BlockCopy(bgra, a, row, 0, stride);
            Buffer.BlockCopy(bgra, b, bgra, a, stride);
            Buffer.BlockCopy(row, 0, bgra, b, stride);
        }
    }

    private void PublishPreview(byte[]? camBuf, int camW, int camH, int camStride)
    {
        // Drop frame preview kalau UI belum sempat proses (hindari antrian Dispatcher).
        if (Interlocked.Exchange(ref _previewBusy, 1) == 1)
            return;

        // Both buffers are copied because the loop overwrites them on the next frame before the
        // dispatcher runs this callback.
        var screenCopy = (byte[])_screenScratch.Clone();
        byte[]? camCopy = null;
        if (camBuf is not null && camW > 0 && camH > 0)
        {
            camCopy = new byte[camStride * camH];
            Buffer.BlockCopy(camBuf, 0, camCopy, 0, camCopy.Length);
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            try
            {
                WriteableBitmap? webcamBmp = null;
                if (camCopy is not null)
                {
                    // The bitmap is reused across frames and recreated only when the webcam
                    // resolution changes.
                    if (_webcamPreview is null ||
                        _webcamPreview.PixelWidth != camW ||
                        _webcamPreview.PixelHeight != camH)
                    {
                        _webcamPreview = new WriteableBitmap(
                            camW,
                            camH,
                            96,
                            96,
                            WpfPixelFormats.Bgra32,
                            null);
                    }

                    _webcamPreview.WritePixels(
                        new Int32Rect(0, 0, camW, camH),
                        camCopy,
                        camStride,
                        0);
                    webcamBmp = _webcamPreview;
                }

                if (_screenPreview is null ||
                    _screenPreview.PixelWidth != OutWidth ||
                    _screenPreview.PixelHeight != OutHalfHeight)
                {
                    _screenPreview = new WriteableBitmap(
                        OutWidth,
                        OutHalfHeight,
                        96,
                        96,
                        WpfPixelFormats.Bgra32,
                        null);
                }

                _screenPreview.WritePixels(
                    new Int32Rect(0, 0, OutWidth, OutHalfHeight),
                    screenCopy,
                    OutWidth * 4,
                    0);
                var screenBmp = _screenPreview;

                // On ticks without a webcam frame, the previous webcam bitmap is passed if one
                // exists, otherwise the screen bitmap fills both arguments.
                if (webcamBmp is not null && screenBmp is not null)
                    PreviewReady?.Invoke(webcamBmp, screenBmp);
                else if (screenBmp is not null)
                    PreviewReady?.Invoke(_webcamPreview ?? screenBmp, screenBmp);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _previewBusy, 0);
            }
        });
    }

    private static void BlitLetterbox(
        byte[] src,
        int srcW,
        int srcH,
        int srcStride,
        byte[] dest,
        int boxW,
        int boxH,
        int destY)
    {
        if (srcW <= 0 || srcH <= 0)
            return;

        // Uses the uniform scale that fits the box. For example, 640x480 into 1280x720 gives
        // min(2, 1.5) = 1.5, so dw = 960, dh = 720 and dx = 160.
        var scale = Math.Min(boxW / (double)srcW, boxH / (double)srcH);
        var dw = Math.Max(1, (int)(srcW * scale));
        var dh = Math.Max(1, (int)(srcH * scale));
        var dx = (boxW - dw) / 2;
        var dy = destY + (boxH - dh) / 2;

        for (var y = 0; y < dh; y++)
        {
            // Nearest-neighbour sampling maps each destination pixel back by dividing by scale,
            // clamped to the last source row or column.
            var sy = Math.Min(srcH - 1, (int)(y / scale));
            // Destination rows are addressed with boxW as the row width, so dest must be exactly
            // boxW pixels wide.
            var dOff = (dy + y) * boxW * 4;
            var sOff = sy * srcStride;
            for (var x = 0; x < dw; x++)
            {
                var sx = Math.Min(srcW - 1, (int)(x / scale));
                var di = dOff + (dx + x) * 4;
                var si = sOff + sx * 4;
                dest[di] = src[si];
                dest[di + 1] = src[si + 1];
                dest[di + 2] = src[si + 2];
                // Alpha is forced opaque whatever the source alpha is.
                dest[di + 3] = 255;
            }
        }
    }

    private static void DrawTimestamp(byte[] canvas, int width, int halfHeight, int destY)
    {
        var text = DateTime.Now.ToString("HH:mm:ss dd/MM/yyyy");
        // The text is rendered into a separate 320x36 transparent bitmap and then copied pixel by
        // pixel onto the canvas.
        using var bmp = new DrawingBitmap(320, 36, DrawingPixelFormat.Format32bppArgb);
        using (var g = DrawingGraphics.FromImage(bmp))
        {
            g.Clear(DrawingColor.Transparent);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var font = new DrawingFont("Segoe UI", 14, DrawingFontStyle.Bold);
            using var shadow = new DrawingSolidBrush(DrawingColor.FromArgb(180, 0, 0, 0));
            using var fore = new DrawingSolidBrush(DrawingColor.White);
            g.DrawString(text, font, shadow, 3, 3);
            g.DrawString(text, font, fore, 2, 2);
        }

        var data = bmp.LockBits(new DrawingRectangle(0, 0, 320, 36), DrawingImageLockMode.ReadOnly, DrawingPixelFormat.Format32bppArgb);
        try
        {
            // Math.Abs guards against a negative stride from LockBits.
            var textBuf = new byte[Math.Abs(data.Stride) * 36];
            Marshal.Copy(data.Scan0, textBuf, 0, textBuf.Length);

            const int margin = 12;
            var tx = margin;
            // Places the text at the bottom-left of the half. With destY 0 and halfHeight 720, ty
            // = 720 - 36 - 12 = 672 and tx = 12.
            var ty = destY + halfHeight - 36 - margin;
            for (var y = 0; y < 36; y++)
            {
                for (var x = 0; x < 320; x++)
                {
                    var si = y * data.Stride + x * 4;
                    var a = textBuf[si + 3];
                    // Nearly transparent pixels are skipped, so only the glyphs and their shadow
                    // are copied, with no blending.
                    if (a < 16)
                        continue;
                    var di = ((ty + y) * width + (tx + x)) * 4;
                    // Skips any pixel that would fall outside the canvas.
                    if (di < 0 || di + 3 >= canvas.Length)
                        continue;
                    canvas[di] = textBuf[si];
                    canvas[di + 1] = textBuf[si + 1];
                    canvas[di + 2] = textBuf[si + 2];
                    canvas[di + 3] = 255;
                }
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only a running recorder needs teardown. A stopped one has already released its writer.
        if (IsRecording)
            await StopAsync().ConfigureAwait(false);
    }
}
