/*
 * Wraps a WinRT MediaCapture so a WPF app can show a live webcam preview, record MP4 files and
 * take JPEG photos. InitializeAsync must succeed before any other capture call. It opens the
 * camera in exclusive mode first and falls back to shared read-only. Preview runs a
 * MediaFrameReader on the first color source. Each frame is converted to BGRA, stored under a lock
 * as the latest frame, and posted to the UI dispatcher, where it is written into a reused
 * WriteableBitmap and raised through PreviewFrameReady. Recording stops the preview before it
 * starts and restarts it after it stops. Disposal stops recording and preview before the capture
 * object is released.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using WinRT;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;

namespace Bravatix.Native.Services;

/// <summary>
/// Preview + rekam webcam via Windows.Media.Capture ke file MP4.
/// </summary>
public sealed class WebcamVideoRecorder : IAsyncDisposable
{
    /// <summary>
    /// Non-null only after a successful InitializeAsync; the public capture methods check it before
    /// doing any work.
    /// </summary>
    private MediaCapture? _capture;
    private MediaFrameReader? _frameReader;
    private bool _recording;
    private bool _previewing;
    private string? _outputPath;
    private WriteableBitmap? _previewBitmap;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked so only one OnFrameArrived body runs at a time; frames
    /// that arrive while it is 1 are dropped.
    /// </summary>
    private int _previewBusy;
    private Dispatcher? _dispatcher;
    /// <summary>
    /// Guards the four _latest fields as a group, so a reader never pairs one frame's pixels with
    /// another frame's size.
    /// </summary>
    private readonly object _latestGate = new();
    /// <summary>
    /// Each frame stores a newly allocated array here instead of refilling the previous one.
    /// </summary>
    private byte[]? _latestBgra;
    private int _latestWidth;
    private int _latestHeight;
    /// <summary>
    /// Always width * 4, because OnFrameArrived builds a tightly packed buffer.
    /// </summary>
    private int _latestStride;

    public bool IsInitialized => _capture != null;
    public bool IsRecording => _recording;
    public bool IsPreviewing => _previewing;
    public string? OutputPath => _outputPath;

    public event Action<WriteableBitmap>? PreviewFrameReady;

    /// <summary>
    /// Does nothing if already initialized. Without an argument it uses the calling thread's
    /// dispatcher, and preview frames and photo bitmaps are later posted to that dispatcher.
    /// </summary>
    public async Task InitializeAsync(Dispatcher? uiDispatcher = null)
    {
        if (_capture != null) return;

        _dispatcher = uiDispatcher ?? Dispatcher.CurrentDispatcher;
        var capture = new MediaCapture();

        Exception? lastError = null;
        foreach (var sharingMode in new[]
                 {
                     MediaCaptureSharingMode.ExclusiveControl,
                     MediaCaptureSharingMode.SharedReadOnly,
                 })
        {
            try
            {
                var settings = new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    SharingMode = sharingMode,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                };

                await capture.InitializeAsync(settings);
                _capture = capture;
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // A MediaCapture whose InitializeAsync threw is disposed and replaced, so the next
                // sharing mode is tried on a fresh object.
                try { capture.Dispose(); } catch { }
                capture = new MediaCapture();
            }
        }

        // Once both modes have failed, the spare instance is disposed and the last error becomes
        // the inner exception.
        try { capture.Dispose(); } catch { }
        throw new InvalidOperationException(
            "Kamera tidak bisa dibuka. Tutup aplikasi lain yang memakai webcam, lalu coba lagi.",
            lastError);
    }

    public async Task StartPreviewAsync()
    {
        if (_capture == null)
            throw new InvalidOperationException("Kamera belum diinisialisasi.");

        // Returning early keeps a repeated call from attaching a second FrameArrived handler.
        if (_recording || _previewing)
            return;

        MediaFrameSource? frameSource = null;
        // The first source reporting Color wins; which one that is depends on the order
        // FrameSources enumerates.
        foreach (var kvp in _capture.FrameSources)
        {
            if (kvp.Value.Info.SourceKind == MediaFrameSourceKind.Color)
            {
                frameSource = kvp.Value;
                break;
            }
        }

        // With no color source, the recorder is marked as previewing but has no reader, so
        // PreviewFrameReady never fires and TryCopyLatestFrame keeps returning false.
        if (frameSource == null)
        {
            _previewing = true;
            return;
        }

        _frameReader = await _capture.CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8);
        _frameReader.FrameArrived += OnFrameArrived;

        var status = await _frameReader.StartAsync();
        // On a failed start the handler is detached and the reader disposed, so a later call can
        // try again from scratch.
        if (status != MediaFrameReaderStartStatus.Success)
        {
            _frameReader.FrameArrived -= OnFrameArrived;
            _frameReader.Dispose();
            _frameReader = null;
            throw new InvalidOperationException($"Preview kamera gagal: {status}");
        }

        _previewing = true;
    }

    public async Task StopPreviewAsync()
    {
        // When no reader exists, only the flag is cleared. Exceptions from StopAsync and Dispose
        // are swallowed so the flag still resets.
        if (_frameReader != null)
        {
            try
            {
                _frameReader.FrameArrived -= OnFrameArrived;
                await _frameReader.StopAsync();
            }
            catch { }
            try { _frameReader.Dispose(); } catch { }
            _frameReader = null;
        }

        _previewing = false;
    }

    /// <summary>Frame webcam terbaru dalam format BGRA (aman dari deadlock buffer di UI thread).</summary>
    public bool TryCopyLatestFrame(
        out byte[] bgra,
        out int width,
        out int height,
        out int stride)
    {
        lock (_latestGate)
        {
            // Returns false with an empty array and zero sizes until the first frame has been
            // stored.
            if (_latestBgra == null || _latestWidth <= 0 || _latestHeight <= 0)
            {
                bgra = Array.Empty<byte>();
                width = height = stride = 0;
                return false;
            }

            // The clone gives the caller its own array, independent of later frame updates.
            bgra = (byte[])_latestBgra.Clone();
            width = _latestWidth;
            height = _latestHeight;
            stride = _latestStride;
            return true;
        }
    }

    public async Task StartRecordingAsync(string outputPath)
    {
        if (_capture == null)
            throw new InvalidOperationException("Kamera belum diinisialisasi.");

        if (_recording)
            return;

        // Stopping the preview removes the frame reader, so no new frames are stored during
        // recording and TryCopyLatestFrame keeps returning the last preview frame.
        await StopPreviewAsync();

        // GetDirectoryName yields null for a root path such as C:\, which is rejected here.
        var dir = Path.GetDirectoryName(outputPath)
                  ?? throw new InvalidOperationException("Path rekaman tidak valid.");
        Directory.CreateDirectory(dir);
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var folder = await StorageFolder.GetFolderFromPathAsync(dir);
        var file = await folder.CreateFileAsync(Path.GetFileName(outputPath),
            CreationCollisionOption.ReplaceExisting);

        // Auto quality lets the encoder choose its settings from the camera's current video
        // format.
        var encodingProfile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        await _capture.StartRecordToStorageFileAsync(encodingProfile, file);

        // These are set only after recording has started, so a failure leaves IsRecording false
        // and OutputPath unchanged.
        _outputPath = outputPath;
        _recording = true;
    }

    public async Task StopRecordingAsync()
    {
        if (!_recording || _capture == null) return;
        try
        {
            await _capture.StopRecordAsync();
        }
        finally
        {
            _recording = false; // pastikan tidak macet "merekam" kalau StopRecord throw
        }

        try
        {
            // The preview is restarted after every stop, whether or not it was running before
            // recording.
            await StartPreviewAsync();
        }
        catch
        {
            // Preview lama boleh gagal dimulai lagi — rekaman tetap tersimpan di file.
        }
    }

    public async Task CapturePhotoAsync(string outputPath)
    {
        if (_capture == null)
            throw new InvalidOperationException("Kamera belum diinisialisasi.");

        var dir = Path.GetDirectoryName(outputPath)
                  ?? throw new InvalidOperationException("Path foto tidak valid.");
        Directory.CreateDirectory(dir);
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var folder = await StorageFolder.GetFolderFromPathAsync(dir);
        var file = await folder.CreateFileAsync(Path.GetFileName(outputPath),
            CreationCollisionOption.ReplaceExisting);

        var encodingProfile = ImageEncodingProperties.CreateJpeg();
        await _capture.CapturePhotoToStorageFileAsync(encodingProfile, file);
    }

    /// <summary>Foto JPEG dalam memori untuk swap-face (tetap memakai webcam).</summary>
    public async Task<BitmapSource?> CapturePreviewBitmapAsync()
    {
        // Returns null when the recorder is not initialized, while recording, or on any failure,
        // so callers must handle null.
        if (_capture == null || _recording) return null;

        try
        {
            using var stream = new InMemoryRandomAccessStream();
            var encodingProfile = ImageEncodingProperties.CreateJpeg();
            await _capture.CapturePhotoToStreamAsync(encodingProfile, stream);
            // The stream is rewound after the photo is written so the decoder reads it from the
            // start.
            stream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(stream);
            var soft = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
            return await SoftwareBitmapToWriteableAsync(soft);
        }
        catch
        {
            return null;
        }
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Exchange returns the old value; 1 means another call is still working, so this frame is
        // skipped.
        if (Interlocked.Exchange(ref _previewBusy, 1) == 1)
            return;

        try
        {
            // TryAcquireLatestFrame can return null; the return then still passes through the
            // finally that clears the busy flag.
            using var mediaFrame = sender.TryAcquireLatestFrame();
            var videoFrame = mediaFrame?.VideoMediaFrame;
            var bitmap = videoFrame?.SoftwareBitmap;
            if (bitmap == null) return;

            SoftwareBitmap soft = bitmap;
            var convertedCopy = false;
            // Converts only when the format differs. Only a converted copy is disposed below,
            // because the original bitmap belongs to mediaFrame.
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                bitmap.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
            {
                soft = SoftwareBitmap.Convert(bitmap,
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied);
                convertedCopy = true;
            }

            try
            {
                var dispatcher = _dispatcher ?? Dispatcher.CurrentDispatcher;
                var w = soft.PixelWidth;
                var h = soft.PixelHeight;
                // For example, 640x480 gives a stride of 2560 and a buffer of 1,228,800 bytes.
                var stride = w * 4;
                var pixels = new byte[stride * h];
                // The pixels are copied into a managed array so the UI lambda never touches the
                // SoftwareBitmap, which is disposed when this handler exits.
                soft.CopyToBuffer(pixels.AsBuffer());

                lock (_latestGate)
                {
                    _latestBgra = pixels;
                    _latestWidth = w;
                    _latestHeight = h;
                    _latestStride = stride;
                }

                // Saat merekam tanpa penerima preview, skip BeginInvoke per frame
                // supaya tidak menumpuk antrian UI.
                if (_recording && PreviewFrameReady == null)
                    return;

                // The lambda captures this frame's pixels, w and h, so it writes this frame even
                // if newer frames have arrived by the time it runs.
                dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    try
                    {
                        // Subscribers receive the same bitmap instance on every frame until the
                        // resolution changes and a new one is created.
                        if (_previewBitmap == null ||
                            _previewBitmap.PixelWidth != w ||
                            _previewBitmap.PixelHeight != h)
                        {
                            _previewBitmap = new WriteableBitmap(w, h, 96, 96,
                                PixelFormats.Bgra32, null);
                        }

                        _previewBitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
                        PreviewFrameReady?.Invoke(_previewBitmap);
                    }
                    catch { }
                });
            }
            finally
            {
                if (convertedCopy)
                    soft.Dispose();
            }
        }
        catch { }
        finally
        {
            // The reset sits in finally so an exception cannot leave the flag at 1 and block every
            // later frame.
            Interlocked.Exchange(ref _previewBusy, 0);
        }
    }

    /// <summary>
    /// A TaskCompletionSource turns the dispatcher callback into an awaitable. The WriteableBitmap
    /// is created on the dispatcher thread, and soft is disposed on both the success and the error
    /// path.
    /// </summary>
    private Task<WriteableBitmap> SoftwareBitmapToWriteableAsync(SoftwareBitmap soft)
    {
        var tcs = new TaskCompletionSource<WriteableBitmap>();
        var dispatcher = _dispatcher ?? Dispatcher.CurrentDispatcher;

        dispatcher.BeginInvoke(() =>
        {
            try
            {
                var w = soft.PixelWidth;
                var h = soft.PixelHeight;
                // Bgra8 uses four bytes per pixel, so the buffer is w*h*4 and the stride is w*4.
                var pixels = new byte[w * h * 4];
                soft.CopyToBuffer(pixels.AsBuffer());

                var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                wb.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                soft.Dispose();
                tcs.SetResult(wb);
            }
            catch (Exception ex)
            {
                try { soft.Dispose(); } catch { }
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // StopRecordingAsync restarts the preview, so StopPreviewAsync runs afterwards to stop
            // it again. Errors are ignored so the capture object is still disposed.
            if (_recording)
                await StopRecordingAsync();
            await StopPreviewAsync();
        }
        catch { }

        if (_capture != null)
        {
            _capture.Dispose();
            _capture = null;
        }

        _previewBitmap = null;
    }
}
