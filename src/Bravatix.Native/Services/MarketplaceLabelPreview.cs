/*
 * Converts media on Windows through WinRT APIs. One static helper rasterizes page one of a PDF
 * into a PNG. A writer class accepts raw BGRA frames from any thread and encodes them into an MP4.
 * The writer's constructor starts a background transcode at once: WriteFrame copies frames into a
 * bounded channel, the transcoder pulls them through the SampleRequested handler, and DisposeAsync
 * completes the channel and waits for encoding to end. Frame times come from frame count, not wall
 * clock, and encode failures are stored in LastError instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Bravatix.Native.Services;

/// <summary>Marketplace label PDF first page → PNG preview.</summary>
internal static class MarketplaceLabelPreview
{
    /// <summary>
    /// Returns null when the path is blank or missing or the PDF has no pages, otherwise returns
    /// outputPngPath after writing the image.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static async Task<string?> RenderFirstPagePngAsync(string pdfPath, string outputPngPath, uint maxWidth = 1200)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return null;
        var outputDir = Path.GetDirectoryName(outputPngPath);
        if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);
        var file = await StorageFile.GetFileFromPathAsync(pdfPath);
        var pdf = await PdfDocument.LoadFromFileAsync(file);
        if (pdf.PageCount < 1) return null;
        using var page = pdf.GetPage(0);
        // The page is scaled so its width becomes maxWidth, and each side is then floored at 400.
        // For example, a 612x792 page at 1200 gives a scale of about 1.96 and an output of about
        // 1200x1553.
        var scale = maxWidth / Math.Max(1, page.Size.Width);
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(400, page.Size.Width * scale),
            DestinationHeight = (uint)Math.Max(400, page.Size.Height * scale),
        };
        var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, options);
        // The render leaves the stream position at its end, so it is rewound before the decoder
        // reads it.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(outputPngPath)!);
        // Any existing PNG at the target path is overwritten.
        var outFile = await folder.CreateFileAsync(Path.GetFileName(outputPngPath), CreationCollisionOption.ReplaceExisting);
        using (var outStream = await outFile.OpenAsync(FileAccessMode.ReadWrite))
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outStream);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
        }
        return outputPngPath;
    }
}

/// <summary>
/// Encode frame BGRA (top-down, tightly packed) menjadi MP4 via MediaStreamSource +
/// MediaEncodingProfile.CreateMp4. Hardware-accelerated jika device mendukung.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MfBgraMp4Writer : IAsyncDisposable
{
    /// <summary>
    /// Holds at most 30 frames. When the encoder falls behind, the oldest queued frame is discarded
    /// so WriteFrame never blocks callers.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> _frames;
    private readonly CancellationTokenSource _cts = new();
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly TimeSpan _frameDuration;
    private readonly Task _encodeTask;
    /// <summary>
    /// Used only by the sample handler and never reset, so sample timestamps grow by exactly one
    /// frame duration per sample.
    /// </summary>
    private long _frameIndex;
    /// <summary>
    /// Set to 1 once, by DisposeAsync. After that, WriteFrame ignores frames and the sample handler
    /// ends the stream on timeout.
    /// </summary>
    private int _ended;

    public MfBgraMp4Writer(string outputPath, int width, int height, int fps = 10)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps));
        _width = width;
        _height = height;
        _fps = fps;
        // For example, fps 10 gives 100 ms per frame.
        _frameDuration = TimeSpan.FromSeconds(1.0 / fps);
        _frames = System.Threading.Channels.Channel.CreateBounded<byte[]>(new System.Threading.Channels.BoundedChannelOptions(30)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? throw new InvalidOperationException("Path tidak valid."));
        if (File.Exists(outputPath)) File.Delete(outputPath);
        // Encoding begins on the thread pool as soon as construction finishes, which is why every
        // field is assigned before this line.
        _encodeTask = Task.Run(() => EncodeAsync(outputPath, _cts.Token));
    }

    public int Width => _width;
    public int Height => _height;
    public int Fps => _fps;

    /// <summary>
    /// The buffer must hold at least width*height*4 bytes (1280x720 needs 3,686,400), and any extra
    /// bytes are ignored. The frame is copied, so the caller may reuse its buffer immediately.
    /// </summary>
    public void WriteFrame(byte[] bgraPacked)
    {
        if (Volatile.Read(ref _ended) != 0) return;
        ArgumentNullException.ThrowIfNull(bgraPacked);
        var expected = _width * _height * 4;
        if (bgraPacked.Length < expected) throw new ArgumentException("Buffer frame terlalu kecil.");
        var copy = new byte[expected];
        System.Buffer.BlockCopy(bgraPacked, 0, copy, 0, expected);
        _frames.Writer.TryWrite(copy);
    }

    public async ValueTask DisposeAsync()
    {
        // A repeated dispose only waits for the encode task and swallows its errors.
        if (Interlocked.Exchange(ref _ended, 1) != 0)
        {
            try { await _encodeTask.ConfigureAwait(false); } catch { }
            return;
        }
        // Completing the writer lets the reader drain the queued frames first. The next read then
        // fails with ChannelClosedException, which ends the stream.
        _frames.Writer.TryComplete();
        try
        {
            await _encodeTask.ConfigureAwait(false);
        }
        catch
        {
            // Abaikan.
        }
        finally
        {
            // Cancellation happens only after the encode task has finished, and it aborts any read
            // still waiting in the handler.
            _cts.Cancel();
            _cts.Dispose();
        }
    }

    public Exception? LastError { get; private set; }

    private async Task EncodeAsync(string outputPath, CancellationToken ct)
    {
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(outputPath)!);
            var file = await folder.CreateFileAsync(Path.GetFileName(outputPath), CreationCollisionOption.ReplaceExisting);

            // Describes the input as uncompressed BGRA8 at the writer's size and frame rate,
            // matching what WriteFrame queues.
            var videoProps = Windows.Media.MediaProperties.VideoEncodingProperties.CreateUncompressed(
                Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8, (uint)_width, (uint)_height);
            videoProps.FrameRate.Numerator = (uint)_fps;
            videoProps.FrameRate.Denominator = 1;
            videoProps.Bitrate = (uint)(_width * _height * 4 * _fps);

            var descriptor = new Windows.Media.Core.VideoStreamDescriptor(videoProps);
            var streamSource = new Windows.Media.Core.MediaStreamSource(descriptor)
            {
                BufferTime = TimeSpan.FromMilliseconds(200),
            };
            streamSource.CanSeek = false;
            streamSource.SampleRequested += OnSampleRequested;
            // Seeking is disabled, so playback always starts at zero.
            streamSource.Starting += (_, e) => e.Request.SetActualStartPosition(TimeSpan.Zero);

            // The HD720p profile is only a base. Its size and frame rate are replaced with the
            // writer's values, the bitrate is fixed at 5 Mbps, and audio is removed because only a
            // video stream is supplied.
            var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD720p);
            if (profile.Video is not null)
            {
                profile.Video.Width = (uint)_width;
                profile.Video.Height = (uint)_height;
                profile.Video.FrameRate.Numerator = (uint)_fps;
                profile.Video.FrameRate.Denominator = 1;
                profile.Video.Bitrate = 5_000_000;
            }
            profile.Audio = null;

            var transcoder = new Windows.Media.Transcoding.MediaTranscoder();
            transcoder.HardwareAccelerationEnabled = true;

            try
            {
                using var outStream = await file.OpenAsync(FileAccessMode.ReadWrite);
                var prepare = await transcoder.PrepareMediaStreamSourceTranscodeAsync(streamSource, outStream, profile);
                // This exception, like any other in this method, is caught below and recorded in
                // LastError.
                if (!prepare.CanTranscode)
                    throw new InvalidOperationException($"Transcode gagal: {prepare.FailureReason}");
                await prepare.TranscodeAsync().AsTask(ct);
            }
            finally
            {
                streamSource.SampleRequested -= OnSampleRequested;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MfBgraMp4Writer] {ex}");
            LastError = ex;
        }
    }

    /// <summary>
    /// The deferral keeps the request open while the async read completes. A null Sample tells the
    /// transcoder the stream has ended.
    /// </summary>
    private async void OnSampleRequested(Windows.Media.Core.MediaStreamSource sender, Windows.Media.Core.MediaStreamSourceSampleRequestedEventArgs args)
    {
        var deferral = args.Request.GetDeferral();
        try
        {
            byte[]? frame = null;
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // Waits up to 3 seconds for a frame before treating the read as a timeout.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));
                frame = await _frames.Reader.ReadAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On timeout, the stream ends only when the channel is complete or the writer is
                // disposed. Otherwise a zero-filled frame is emitted so that the video keeps
                // advancing.
                if (_frames.Reader.Completion.IsCompleted || Volatile.Read(ref _ended) != 0)
                {
                    args.Request.Sample = null;
                    return;
                }
                frame = new byte[_width * _height * 4];
            }
            catch (System.Threading.Channels.ChannelClosedException)
            {
                args.Request.Sample = null;
                return;
            }
            if (frame is null)
            {
                args.Request.Sample = null;
                return;
            }
            // The timestamp is the frame index times the frame duration. At 10 fps, index 25 gives
            // 25 × 1,000,000 ticks, or 2.5 s.
            var timestamp = TimeSpan.FromTicks(_frameIndex * _frameDuration.Ticks);
            _frameIndex++;
            var sample = Windows.Media.Core.MediaStreamSample.CreateFromBuffer(frame.AsBuffer(), timestamp);
            sample.Duration = _frameDuration;
            // Each raw frame stands alone, so every sample is marked as a key frame.
            sample.KeyFrame = true;
            args.Request.Sample = sample;
        }
        catch
        {
            args.Request.Sample = null;
        }
        finally
        {
            // The deferral is completed on every path, including early returns and errors, so the
            // transcoder is released after each request.
            deferral.Complete();
        }
    }
}
