/*
 * Collects packing evidence for one marketplace order at one of two stages, warehouse preparation
 * or sales packing, and uploads it to the server. The evidence can be a webcam recording or a
 * picked video file, and optional photos. In the sales stage it also includes a scanned barcode
 * and a PNG capture of this window taken right after the scan. Files go into a per-order temp
 * folder. A server session is created lazily by EnsureSessionAsync, which the record, photo,
 * video, scan and finish paths call before they use its Id. A shared _busy flag stops handlers
 * from overlapping; Finish uploads everything and completes the session, and Cancel tries to
 * cancel it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MarketplacePackingProofWindow : Window
{
    /// <summary>
    /// Stage identifiers sent to the server when the session starts. The constructor shows sales
    /// text for any value other than StageWarehouse, but the manual barcode, wedge scanning and
    /// evidence check test for StageSales exactly.
    /// </summary>
    public const string StageWarehouse = "warehouse_prepare";
    public const string StageSales = "sales_packing";

    private readonly int _orderId;
    private readonly string _stage;
    private readonly string _externalOrderId;
    private readonly string? _trackingNumber;
    /// <summary>
    /// Per-window temp folder. The webcam and screen file names inside it are fixed, so recording
    /// again or scanning again overwrites the earlier file.
    /// </summary>
    private readonly string _tempDir;
    private WebcamVideoRecorder? _recorder;
    /// <summary>
    /// Null until EnsureSessionAsync succeeds; its Id keys every upload, scan, completion and
    /// cancel call.
    /// </summary>
    private MarketplacePackingProofDto? _session;
    private string? _webcamPath;
    private string? _screenClipPath;
    /// <summary>
    /// Photo paths in capture order; the next file name uses Count + 1, so the first photo is
    /// photo_1.jpg.
    /// </summary>
    private readonly List<string> _photoPaths = [];
    /// <summary>
    /// Keyboard-wedge scanner input: characters that arrive less than 120 ms apart accumulate here
    /// until Enter submits them.
    /// </summary>
    private readonly StringBuilder _wedgeBuffer = new();
    private DateTime _wedgeLastAt = DateTime.MinValue;
    private string? _scannedBarcode;
    /// <summary>
    /// Reentrancy guard shared by the handlers. It is set before their awaits and cleared in
    /// finally, so a click while an await is pending is ignored rather than queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after the whole finish sequence succeeds, so the caller can read
    /// CompletedSuccessfully.
    /// </summary>
    private bool _finishedOk;

    public bool CompletedSuccessfully => _finishedOk;

    public MarketplacePackingProofWindow(
        int orderId,
        string stage,
        string externalOrderId,
        string? trackingNumber = null)
    {
        InitializeComponent();
        _orderId = orderId;
        _stage = stage;
        _externalOrderId = externalOrderId;
        // A blank tracking number becomes null, so the match check and the manual prompt's ??
        // fallback treat it as absent.
        _trackingNumber = string.IsNullOrWhiteSpace(trackingNumber)
            ? null
            : trackingNumber.Trim();
        // The folder name is the order id plus the local time to the second, so reopening the
        // window for the same order normally gets a fresh folder.
        _tempDir = Path.Combine(
            Path.GetTempPath(),
            "BravatixPacking",
            $"{orderId}_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(_tempDir);

        // In the warehouse stage a scan is optional: the manual barcode button is hidden and the
        // scan area is dimmed, and the wedge handlers also ignore input in this stage.
        if (_stage == StageWarehouse)
        {
            Title = "Bukti siapkan produk";
            TitleText.Text = "Bukti siapkan produk (gudang)";
            SubtitleText.Text =
                "Rekam webcam saat ambil produk dari rak sampai siap packing. Terpisah dari bukti sales.";
            HintText.Text =
                "Tidak perlu scan label di sini. Scan label dilakukan sales saat packing.";
            ScanIdleHint.Text = "Scan label tidak wajib untuk bukti gudang";
            BtnManualBarcode.Visibility = Visibility.Collapsed;
            ScanStage.Opacity = 0.55;
            BtnFinish.Content = "Selesai & tandai siap";
        }
        else
        {
            Title = "Pengerjaan packing";
            TitleText.Text = "Pengerjaan packing (sales)";
            SubtitleText.Text =
                "Setelah cek manual & cetak label: rekam packing, scan resi/label, cuplikan layar barcode.";
            HintText.Text =
                "Alur: cek produk (tanpa rekam) → cetak label → mulai rekam → masukkan ke plastik → tempel label → scan barcode.";
        }

        OrderMetaText.Text = string.IsNullOrWhiteSpace(_trackingNumber)
            ? $"Pesanan {_externalOrderId}"
            : $"Pesanan {_externalOrderId}, Resi/label: {_trackingNumber}";
        UpdateMediaStatus();
    }

    /// <summary>
    /// The session is created before the webcam starts, so a server failure stops here and is
    /// reported by the same catch as a webcam error. The recorder is reused across clicks and
    /// initialized only once.
    /// </summary>
    private async void OnStartRecordClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await EnsureSessionAsync();
            _recorder ??= new WebcamVideoRecorder();
            if (!_recorder.IsInitialized)
            {
                StatusText.Text = "Menyalakan webcam…";
                await _recorder.InitializeAsync();
            }

            // Always the same path, so a new recording replaces the previous webcam file.
            _webcamPath = Path.Combine(_tempDir, "webcam.mp4");
            await _recorder.StartRecordingAsync(_webcamPath);
            SetRecordingUi(true);
            StatusText.Text = _stage == StageSales
                ? "Webcam merekam. Packing sekarang, lalu scan label/resi."
                : "Webcam merekam. Tunjukkan produk yang disiapkan.";
            UpdateMediaStatus();
        }
        catch (Exception ex)
        {
            // A webcam failure is not fatal; the message points the user to a picked video, photos
            // or a scan instead.
            StatusText.Text = $"Webcam gagal: {ShortError(ex)} — bisa pakai «Pilih video…» atau lanjut dengan foto/scan.";
            MessageBox.Show(
                "Tidak bisa menyalakan webcam.\n\n" + ShortError(ex) +
                "\n\nGunakan «Pilih video…» atau foto opsional, lalu tetap selesaikan.",
                "Webcam", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnStopRecordClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (_recorder?.IsRecording == true)
            {
                StatusText.Text = "Menghentikan rekaman…";
                await _recorder.StopRecordingAsync();
            }

            SetRecordingUi(false);
            // A recording counts only if the file exists and is non-empty. Otherwise _webcamPath
            // is cleared, so Finish and the status line don't treat it as evidence.
            if (!string.IsNullOrWhiteSpace(_webcamPath) && File.Exists(_webcamPath)
                && new FileInfo(_webcamPath).Length > 0)
                StatusText.Text = "Rekaman webcam disimpan. Tekan Selesai untuk unggah.";
            else
            {
                StatusText.Text = "Rekaman kosong — coba lagi atau pilih file video.";
                _webcamPath = null;
            }

            UpdateMediaStatus();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Stop rekam gagal: {ShortError(ex)}";
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnPhotoClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await EnsureSessionAsync();
            var photoPath = Path.Combine(_tempDir, $"photo_{_photoPaths.Count + 1}.jpg");
            var captured = false;
            // The camera is tried only once the recorder is initialized, i.e. after Start
            // recording has run. Any capture failure falls through to the file picker.
            if (_recorder?.IsInitialized == true)
            {
                try
                {
                    await _recorder.CapturePhotoAsync(photoPath);
                    captured = File.Exists(photoPath) && new FileInfo(photoPath).Length > 0;
                }
                catch
                {
                    captured = false;
                }
            }

            if (!captured)
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Pilih foto bukti",
                    Filter = "Gambar|*.jpg;*.jpeg;*.png;*.webp",
                };
                // Cancelling the picker returns through finally, which resets _busy without adding
                // a photo.
                if (dlg.ShowDialog(this) != true) return;
                // The picked image is copied under the generated photo name, so uploads read only
                // from the temp folder.
                File.Copy(dlg.FileName, photoPath, overwrite: true);
                captured = true;
            }

            if (captured)
            {
                _photoPaths.Add(photoPath);
                StatusText.Text = $"Foto ditambahkan ({_photoPaths.Count}).";
                UpdateMediaStatus();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ShortError(ex), "Foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnPickVideoClick(object sender, RoutedEventArgs e)
    {
        // The busy check comes before the modal picker; _busy is set only once a file has been
        // chosen.
        if (_busy) return;
        var dlg = new OpenFileDialog
        {
            Title = "Pilih video bukti webcam",
            Filter = "Video|*.mp4;*.mov;*.webm;*.avi|Semua|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        _busy = true;
        try
        {
            // An active recording is stopped first, and the picked file then becomes the webcam
            // evidence in place of webcam.mp4.
            if (_recorder?.IsRecording == true)
            {
                await _recorder.StopRecordingAsync();
                SetRecordingUi(false);
            }

            await EnsureSessionAsync();
            var ext = Path.GetExtension(dlg.FileName);
            // The original extension is kept, so clip.mov becomes webcam_picked.mov.
            _webcamPath = Path.Combine(_tempDir, "webcam_picked" + ext);
            File.Copy(dlg.FileName, _webcamPath, overwrite: true);
            StatusText.Text = "Video dipilih dari file.";
            UpdateMediaStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ShortError(ex), "Video", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnManualBarcodeClick(object sender, RoutedEventArgs e)
    {
        // Sales stage only. The prompt is prefilled with the last scan, else the recorded tracking
        // number, else empty.
        if (_stage != StageSales) return;
        var value = PromptText(
            "Barcode manual",
            "Ketik / tempel barcode resi atau label marketplace:",
            _scannedBarcode ?? _trackingNumber ?? "");
        if (string.IsNullOrWhiteSpace(value)) return;
        await ApplyBarcodeAsync(value.Trim());
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_stage != StageSales || _busy) return;
        var now = DateTime.UtcNow;
        // A gap of more than 120 ms starts a new buffer. Scanner characters typed about 10 ms
        // apart all collect, while a human keystroke after a pause clears what came before. The
        // initial MinValue makes the very first character clear the buffer.
        if ((now - _wedgeLastAt).TotalMilliseconds > 120)
            _wedgeBuffer.Clear();
        _wedgeLastAt = now;
        if (!string.IsNullOrEmpty(e.Text))
        {
            _wedgeBuffer.Append(e.Text);
            // Marking the text handled keeps scanner characters out of whatever control has focus.
            e.Handled = true;
        }
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_stage != StageSales || _busy) return;
        if (e.Key != Key.Enter) return;
        var code = _wedgeBuffer.ToString().Trim();
        _wedgeBuffer.Clear();
        // Fragments shorter than four characters after trimming are dropped, and Enter then passes
        // through unhandled. For example, "AB1" is discarded and "AB12" is applied; the buffer is
        // cleared either way.
        if (code.Length < 4) return;
        e.Handled = true;
        await ApplyBarcodeAsync(code);
    }

    /// <summary>
    /// Sets _busy itself, so it returns at once if any other handler is mid-await. The order is:
    /// session, show the scan, compare, let the UI render, capture the window, then record the scan
    /// on the server.
    /// </summary>
    private async Task ApplyBarcodeAsync(string barcode)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await EnsureSessionAsync();
            _scannedBarcode = barcode;
            ScanIdlePanel.Visibility = Visibility.Collapsed;
            ScanResultPanel.Visibility = Visibility.Visible;
            ScannedBarcodeText.Text = barcode;

            var expected = _trackingNumber;
            if (!string.IsNullOrWhiteSpace(expected))
            {
                // Codes are compared after normalization and count as matching if they are equal
                // or either contains the other. Expected "JX-1234 5678" becomes "JX12345678"; a
                // scan of "SPXID JX12345678" normalizes to "SPXIDJX12345678", which contains it,
                // so it matches.
                var match = string.Equals(NormalizeCode(expected), NormalizeCode(barcode),
                    StringComparison.OrdinalIgnoreCase) ||
                    NormalizeCode(barcode).Contains(NormalizeCode(expected), StringComparison.OrdinalIgnoreCase) ||
                    NormalizeCode(expected).Contains(NormalizeCode(barcode), StringComparison.OrdinalIgnoreCase);
                ScanMatchText.Text = match
                    ? "Cocok dengan resi/label pesanan"
                    : $"Berbeda dari resi tercatat ({expected}) — tetap disimpan, cek manual";
                // Green for a match, amber for a mismatch; the no-tracking branch leaves the
                // foreground as it was.
                ScanMatchText.Foreground = match
                    ? new SolidColorBrush(Color.FromRgb(134, 239, 172))
                    : new SolidColorBrush(Color.FromRgb(252, 211, 77));
            }
            else
            {
                ScanMatchText.Text = "Resi belum tercatat di sistem — barcode tetap disimpan sebagai bukti";
            }

            // Awaiting an empty Render-priority operation lets layout and render pick up the new
            // scan panel, and the short delay follows. Only then does RenderTargetBitmap draw the
            // window, so the capture shows the scanned code.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await Task.Delay(180);
            _screenClipPath = Path.Combine(_tempDir, "screen_scan.png");
            CaptureWindowToPng(_screenClipPath);

            if (_session != null)
            {
                // The scan is recorded on the server immediately; a failure here is shown in the
                // status line, but the barcode and screenshot stay set locally for Finish.
                await App.Api.RecordMarketplacePackingScanAsync(_orderId, _session.Id, barcode, default);
            }

            StatusText.Text = "Barcode tersimpan + cuplikan layar. Lanjut packing / stop rekam lalu Selesai.";
            UpdateMediaStatus();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Gagal simpan scan: {ShortError(ex)}";
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnFinishClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        // Disabling Finish as well as setting _busy gives visible feedback during the sequential
        // uploads; finally re-enables it, including after the early return.
        BtnFinish.IsEnabled = false;
        try
        {
            // The recording is stopped first so the file is finalized before its size is checked.
            if (_recorder?.IsRecording == true)
            {
                StatusText.Text = "Menghentikan rekaman…";
                await _recorder.StopRecordingAsync();
                SetRecordingUi(false);
            }

            var hasWebcam = !string.IsNullOrWhiteSpace(_webcamPath) && File.Exists(_webcamPath)
                && new FileInfo(_webcamPath).Length > 0;
            // Unlike the webcam check, the screenshot only has to exist; its size is not checked.
            var hasScreen = !string.IsNullOrWhiteSpace(_screenClipPath) && File.Exists(_screenClipPath);
            var hasPhotos = _photoPaths.Count > 0;
            var hasScan = !string.IsNullOrWhiteSpace(_scannedBarcode);

            // Only the sales stage requires at least one kind of evidence. The warehouse stage can
            // finish with none and still creates, completes and marks the order prepared.
            if (_stage == StageSales && !hasWebcam && !hasScreen && !hasPhotos && !hasScan)
            {
                MessageBox.Show(
                    "Belum ada bukti. Rekam webcam, scan label, foto, atau pilih video dulu.",
                    "Pengerjaan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await EnsureSessionAsync();
            // Finish can be the first action, for example in the warehouse stage with no evidence,
            // so the session may be created here.
            if (_session == null) throw new InvalidOperationException("Sesi bukti gagal dibuat.");

            StatusText.Text = "Mengunggah bukti…";
            // Each file is a separate upload, and the argument slot selects the kind: webcam,
            // screen capture or photo. Uploads run one after another; if one throws, the earlier
            // ones stay done and a retried Finish sends every file again.
            if (hasWebcam)
                await App.Api.UploadMarketplacePackingMediaAsync(_orderId, _session.Id, _webcamPath!, null, null, null, default);
            if (hasScreen)
                await App.Api.UploadMarketplacePackingMediaAsync(_orderId, _session.Id, null, _screenClipPath, null, null, default);
            foreach (var photo in _photoPaths)
            {
                await App.Api.UploadMarketplacePackingMediaAsync(_orderId, _session.Id, null, null, photo, null, default);
            }

            // ScannedBarcode is read from the DTO returned when the session started; the scan call
            // in ApplyBarcodeAsync does not replace that DTO.
            if (_stage == StageSales && hasScan && string.IsNullOrWhiteSpace(_session.ScannedBarcode))
            {
                await App.Api.RecordMarketplacePackingScanAsync(_orderId, _session.Id, _scannedBarcode!, default);
            }

            // Completion comes after all uploads. For the warehouse stage the order is then marked
            // prepared, and the window closes as successful only after both calls succeed.
            await App.Api.CompleteMarketplacePackingProofAsync(_orderId, _session.Id, null, default);

            if (_stage == StageWarehouse)
            {
                StatusText.Text = "Menandai pesanan siap…";
                await App.Api.PrepareWarehouseMarketplaceOrderAsync(_orderId, default);
            }

            _finishedOk = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ShortError(ex), "Unggah bukti", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = $"Gagal: {ShortError(ex)}";
        }
        finally
        {
            _busy = false;
            BtnFinish.IsEnabled = true;
        }
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // The stop and cancel calls are best-effort: their errors are swallowed, and the window
        // closes with DialogResult false regardless. If no session was ever created, nothing is
        // sent to the server.
        if (_busy) return;
        if (MessageBox.Show("Batalkan sesi pengerjaan ini?", "Batal",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _busy = true;
        try
        {
            if (_recorder?.IsRecording == true)
            {
                try
                {
                    await _recorder.StopRecordingAsync();
                }
                catch
                {
                }
            }
            if (_session != null)
            {
                try
                {
                    await App.Api.CancelMarketplacePackingProofAsync(_orderId, _session.Id, default);
                }
                catch
                {
                }
            }
        }
        finally
        {
            _busy = false;
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Releases the recorder when the window closes, ignoring errors; being async void, it does not
    /// hold up the close.
    /// </summary>
    private async void OnClosed(object? sender, EventArgs e)
    {
        try
        {
            if (_recorder != null)
            {
                await _recorder.DisposeAsync();
                _recorder = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lazy, one-time creation guarded by the callers' _busy flag. If the start call throws,
    /// _session stays null and the next action tries again.
    /// </summary>
    private async Task EnsureSessionAsync()
    {
        if (_session != null) return;
        _session = await App.Api.StartMarketplacePackingProofAsync(_orderId, _stage, default);
    }

    private void SetRecordingUi(bool recording)
    {
        RecBadge.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        BtnStartRec.IsEnabled = !recording;
        BtnStopRec.IsEnabled = recording;
    }

    /// <summary>
    /// Lists the evidence in a fixed order. The video size is shown in MiB with one decimal:
    /// 5,767,168 bytes / 1,048,576 = 5.5, giving "Video 5.5 MB".
    /// </summary>
    private void UpdateMediaStatus()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_webcamPath) && File.Exists(_webcamPath))
        {
            var mb = new FileInfo(_webcamPath).Length / 1048576.0;
            parts.Add($"Video {mb:0.0} MB");
        }
        if (!string.IsNullOrWhiteSpace(_screenClipPath) && File.Exists(_screenClipPath))
            parts.Add("Cuplikan layar scan");
        if (_photoPaths.Count > 0)
            parts.Add($"{_photoPaths.Count} foto");
        if (!string.IsNullOrWhiteSpace(_scannedBarcode))
            parts.Add($"Barcode: {_scannedBarcode}");
        MediaStatusText.Text = parts.Count == 0
            ? "Belum ada berkas bukti."
            : string.Join(", ", parts);
    }

    /// <summary>
    /// The bitmap is sized in device pixels: at 150% scaling (DpiScaleX 1.5), an 800×600 window
    /// becomes a 1200×900 PNG at 144 DPI. Math.Max keeps the size at least 1×1 before layout has
    /// run.
    /// </summary>
    private void CaptureWindowToPng(string path)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX));
        var height = Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY));
        var rtb = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        rtb.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "jx-12 34" becomes "JX1234".
    /// </summary>
    private static string NormalizeCode(string value) =>
        new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string ShortError(Exception ex)
    {
        // A null message falls back to "Gagal", and the trimmed text is capped at 240 characters
        // plus an ellipsis.
        var msg = ex.Message?.Trim() ?? "Gagal";
        return msg.Length <= 240 ? msg : msg[..240] + "…";
    }

    /// <summary>
    /// Builds a small modal input dialog in code. It returns the text only when OK is clicked;
    /// Cancel, Esc via IsCancel, or closing the dialog gives null. Enter triggers OK because it
    /// IsDefault.
    /// </summary>
    private string? PromptText(string title, string message, string initial)
    {
        var dlg = new Window
        {
            Title = title,
            Owner = this,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            FontFamily = FontFamily,
        };
        var box = new TextBox
        {
            Text = initial,
            Margin = new Thickness(16, 8, 16, 12),
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 14,
        };
        string? result = null;
        var ok = new System.Windows.Controls.Button
        {
            Content = "OK",
            Width = 88,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
        };
        // Setting the dialog's DialogResult ends its ShowDialog call with true.
        ok.Click += (_, _) => { result = box.Text; dlg.DialogResult = true; };
        var cancel = new System.Windows.Controls.Button
        {
            Content = "Batal",
            Width = 88,
            Height = 32,
            IsCancel = true,
        };
        var buttonsPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 16),
        };
        buttonsPanel.Children.Add(ok);
        buttonsPanel.Children.Add(cancel);
        dlg.Content = new StackPanel
        {
            Children =
            {
                new System.Windows.Controls.TextBlock
                {
                    Text = message,
                    Margin = new Thickness(16, 16, 16, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                },
                box,
                buttonsPanel,
            },
        };
        // Selecting all lets the first keystroke replace the prefilled value.
        box.SelectAll();
        box.Focus();
        return dlg.ShowDialog() == true ? result : null;
    }
}
