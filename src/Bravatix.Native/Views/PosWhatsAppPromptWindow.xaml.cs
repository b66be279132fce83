/*
 * Runs a confirm dialog that puts a receipt or QRIS image, or an optional PDF, on the clipboard
 * and then opens WhatsApp Web in a browser at a chat for the entered number, with a caption
 * already typed. One constructor takes a receipt and an optional on-screen visual to capture; the
 * other takes ready PNG bytes plus an optional PDF provider and labels. On confirm, OnYesClick
 * checks the number, builds the image or PDF, writes a copy to the temp folder, fills the
 * clipboard, launches the browser and closes with DialogResult true. The caller then reads Sent,
 * SentAsPdf and PdfPath.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views
{
    /// <summary>
    /// Prompt WA: menyalin gambar atau PDF nota ke clipboard, lalu membuka WhatsApp Web.
    /// </summary>
    public partial class PosWhatsAppPromptWindow : Window
    {
        private readonly PosReceipt _receipt;
        private readonly System.Windows.FrameworkElement? _receiptVisual;
        private readonly byte[]? _readyPng;
        private readonly string _waCaption;
        private readonly string _title;
        /// <summary>
        /// File-name part for the temp PNG copy. Only the PNG-bytes constructor sets it: to the
        /// caption when a document label is given, otherwise to "qris-bsi".
        /// </summary>
        private readonly string _fileKey;
        private readonly Func<byte[]>? _pdfProvider;
        private readonly string? _pdfFileName;
        /// <summary>
        /// Stops a second confirm click from running while one is still being handled. The finally
        /// block in OnYesClick clears it.
        /// </summary>
        private bool _sending;

        /// <summary>
        /// Set to true only after the browser has been launched, just before the dialog closes with
        /// DialogResult true.
        /// </summary>
        public bool Sent { get; private set; }

        /// <summary>True jika peserta memilih mengirim PDF sebagai file.</summary>
        public bool SentAsPdf { get; private set; }

        /// <summary>Path PDF sementara jika <see cref="SentAsPdf"/>.</summary>
        public string? PdfPath { get; private set; }

        public PosWhatsAppPromptWindow(PosReceipt receipt, Window? owner = null, System.Windows.FrameworkElement? receiptVisual = null)
        {
            _receipt = receipt;
            _receiptVisual = receiptVisual;
            _readyPng = null;
            // Used both as the WhatsApp message text and in the subtitle. For example, invoice
            // "INV-001" gives "Nota INV-001", and a blank invoice gives "Nota Bravatix".
            _waCaption = string.IsNullOrWhiteSpace(receipt.InvoiceNumber)
                ? "Nota Bravatix"
                : "Nota " + receipt.InvoiceNumber;
            _title = "Kirim gambar nota via WhatsApp Web?";

            InitializeComponent();
            Owner = owner;
            TitleText.Text = _title;

            // With a known phone, the number is put into PhoneBox and the panel is hidden.
            // OnYesClick always reads the number from PhoneBox, so the prefilled value is the one
            // that gets sent.
            if (!string.IsNullOrWhiteSpace(receipt.CustomerPhone))
            {
                SubtitleText.Text = $"Gambar nota {receipt.InvoiceNumber} akan disalin, lalu WhatsApp Web dibuka ke {receipt.CustomerPhone}. Tempel dengan Ctrl+V.";
                PhoneBox.Text = receipt.CustomerPhone;
                PhonePanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                var name = string.IsNullOrWhiteSpace(receipt.Customer) ? "pelanggan" : receipt.Customer;
                SubtitleText.Text = $"Nomor WhatsApp {name} belum ada. Isi nomor, lalu gambar akan disalin ke WhatsApp Web.";
                PhonePanel.Visibility = Visibility.Visible;
            }
        }

        public PosWhatsAppPromptWindow(
            Window? owner,
            byte[] pngBytes,
            string waCaption,
            string? phone = null,
            string? customerName = null,
            string headline = "Kirim QRIS BSI via WhatsApp Web?",
            string? documentLabel = null,
            Func<byte[]>? pdfProvider = null,
            string? pdfFileName = null)
        {
            // The receipt and visual stay null here, so OnYesClick can only use _readyPng. It
            // reports "not ready" if that buffer is missing or shorter than 100 bytes.
            _receipt = null!;
            _receiptVisual = null;
            _readyPng = pngBytes;
            _waCaption = string.IsNullOrWhiteSpace(waCaption)
                ? "QRIS BSI Bravatix"
                : waCaption;
            _fileKey = documentLabel != null ? _waCaption : "qris-bsi";
            _pdfProvider = pdfProvider;
            _pdfFileName = pdfFileName;
            _title = headline;

            InitializeComponent();
            Owner = owner;
            TitleText.Text = _title;
            NoButton.Content = "Batal";
            // The PDF/browser format choice is shown only when a PDF provider exists. The PDF
            // branch in OnYesClick also checks the provider itself.
            FormatPanel.Visibility = pdfProvider != null ? Visibility.Visible : Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(phone))
            {
                SubtitleText.Text = documentLabel != null
                    ? $"{_waCaption} akan disalin, lalu WhatsApp Web dibuka ke {phone}. Tempel dengan Ctrl+V."
                    : "Gambar QRIS siap dikirim. WhatsApp Web akan dibuka ke nomor pelanggan.";
                PhoneBox.Text = phone;
                PhonePanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                var name = string.IsNullOrWhiteSpace(customerName) ? "pelanggan" : customerName;
                SubtitleText.Text = documentLabel != null
                    ? $"Nomor WhatsApp {name} belum ada. Isi nomor, lalu {documentLabel} akan disalin ke WhatsApp Web."
                    : $"Isi nomor WhatsApp {name}, lalu buka WhatsApp Web untuk mengirim QRIS.";
                PhonePanel.Visibility = Visibility.Visible;
            }
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            Sent = false;
            DialogResult = false;
            Close();
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            if (_sending)
                return;

            ErrorText.Visibility = Visibility.Collapsed;
            // The number always comes from the text box, whether it was prefilled or typed.
            var manualPhone = PhoneBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(manualPhone))
            {
                // If the panel was hidden, the first click only reveals it and asks for a number.
                // A later empty submit shows the required-field error.
                if (PhonePanel.Visibility != Visibility.Visible)
                {
                    PhonePanel.Visibility = Visibility.Visible;
                    SubtitleText.Text = "Isi nomor WhatsApp pelanggan terlebih dahulu.";
                    PhoneBox.Focus();
                    return;
                }

                ErrorText.Text = "Nomor WhatsApp wajib diisi.";
                ErrorText.Visibility = Visibility.Visible;
                PhoneBox.Focus();
                return;
            }

            // The check only counts digits, so separators like spaces, dashes or "+" are accepted.
            if (!LooksLikePhone(manualPhone))
            {
                ErrorText.Text = "Format nomor tidak valid. Contoh: 08123456789";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // The validation returns above happen before the guard is set. From here on, every
            // exit, including the early returns inside try, passes through finally, which clears
            // the guard and restores the button.
            _sending = true;
            YesButton.IsEnabled = false;
            YesButton.Content = "Menyiapkan…";

            try
            {
                // The PDF is written under %TEMP%\Bravatix-WA and the file itself, not an image,
                // goes on the clipboard. The path stays available to the caller through PdfPath.
                if (PdfRadio.IsChecked == true && _pdfProvider != null)
                {
                    byte[] pdfBytes;
                    string pdfPath;
                    try
                    {
                        pdfBytes = _pdfProvider();
                        var tempDir = Path.Combine(Path.GetTempPath(), "Bravatix-WA");
                        Directory.CreateDirectory(tempDir);
                        // Each run of characters that are not word characters or hyphens becomes
                        // one hyphen, then edge hyphens are trimmed. For example, "Nota INV/001"
                        // becomes "Nota-INV-001". An all-symbol name falls back to "Dokumen".
                        var safeName = Regex.Replace(_pdfFileName ?? _waCaption, @"[^\w\-]+", "-").Trim('-');
                        pdfPath = Path.Combine(tempDir, (safeName.Length == 0 ? "Dokumen" : safeName) + ".pdf");
                        File.WriteAllBytes(pdfPath, pdfBytes);
                        // A file drop list lets Ctrl+V in the browser attach the PDF as a file.
                        Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { pdfPath });
                    }
                    catch (Exception pdfEx)
                    {
                        ErrorText.Text = "Gagal membuat PDF: " + pdfEx.Message;
                        ErrorText.Visibility = Visibility.Visible;
                        return;
                    }

                    OpenWhatsAppWeb(manualPhone, _waCaption, ChromeRadio.IsChecked == true);
                    PdfPath = pdfPath;
                    SentAsPdf = true;
                    Sent = true;
                    DialogResult = true;
                    Close();
                    return;
                }

                byte[] pngBytes;
                try
                {
                    // Image sources are tried in order: ready bytes, then a capture of the live
                    // visual, then a fresh render of the receipt. Ready bytes under 100 bytes are
                    // skipped as empty.
                    if (_readyPng != null && _readyPng.Length >= 100)
                    {
                        pngBytes = _readyPng;
                    }
                    else if (_receiptVisual is { ActualWidth: > 2, ActualHeight: > 2 })
                    {
                        pngBytes = PosReceiptUi.CaptureElementToPngBytes(_receiptVisual, 192);
                    }
                    else if (_receipt != null)
                    {
                        pngBytes = PosReceiptUi.RenderToPngBytes(_receipt, 800);
                    }
                    else
                    {
                        ErrorText.Text = "Gambar belum siap. Muat ulang QRIS dulu.";
                        ErrorText.Visibility = Visibility.Visible;
                        return;
                    }
                }
                catch (Exception capEx)
                {
                    ErrorText.Text = "Gagal membuat gambar: " + capEx.Message;
                    ErrorText.Visibility = Visibility.Visible;
                    return;
                }

                // The same 100-byte floor applies to captured or rendered output, so a blank
                // result is reported instead of being pasted.
                if (pngBytes.Length < 100)
                {
                    ErrorText.Text = "Gambar kosong. Coba muat ulang lalu kirim lagi.";
                    ErrorText.Visibility = Visibility.Visible;
                    return;
                }

                CopyPngToClipboard(pngBytes);
                // The temp copy is named after the invoice when there is a receipt, otherwise
                // after _fileKey. Failures while saving are ignored inside SaveTempPng.
                SaveTempPng(pngBytes, _receipt?.InvoiceNumber ?? _fileKey ?? "qris-bsi");

                var preferChrome = ChromeRadio.IsChecked == true;
                OpenWhatsAppWeb(manualPhone, _waCaption, preferChrome);

                Sent = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Errors from clipboard access or the browser launch end up here, and the dialog
                // stays open so the user can retry.
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
            finally
            {
                _sending = false;
                YesButton.IsEnabled = true;
                YesButton.Content = "Buka WhatsApp Web";
            }
        }

        /// <summary>
        /// Returns null for a blank URL or on any failure, including timeout or a non-success
        /// status, which GetByteArrayAsync raises as an exception. A new client with a 20-second
        /// limit is made for each call.
        /// </summary>
        public static async Task<byte[]?> DownloadImageBytesAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                return await http.GetByteArrayAsync(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Konversi <see cref="BitmapSource"/> ke PNG bytes.</summary>
        public static byte[]? BitmapSourceToPngBytes(BitmapSource? source)
        {
            // Encodes the source as a single-frame PNG. Returns null for null input or when
            // encoding throws.
            if (source == null) return null;
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Puts two forms on the clipboard: a decoded bitmap through SetImage, and the raw bytes
        /// under "PNG", so targets that read either form can paste. OnLoad caching and Freeze let
        /// the frame outlive the stream disposed at the end of the method. With copy true, the data
        /// stays on the clipboard after the app exits.
        /// </summary>
        private static void CopyPngToClipboard(byte[] pngBytes)
        {
            using var ms = new MemoryStream(pngBytes);
            var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame   = decoder.Frames[0];
            frame.Freeze();

            var data = new DataObject();
            data.SetImage(frame);
            var pngStream = new MemoryStream(pngBytes);
            data.SetData("PNG", pngStream, autoConvert: false);
            Clipboard.SetDataObject(data, copy: true);
        }

        /// <summary>
        /// Writes %TEMP%\Bravatix-{key}.png, replacing runs of unsafe characters with "_". The same
        /// key overwrites the earlier file, and any I/O error is ignored.
        /// </summary>
        private static void SaveTempPng(byte[] pngBytes, string invoice)
        {
            try
            {
                var safe  = Regex.Replace(invoice ?? "nota", @"[^\w\-]+", "_");
                var path  = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Bravatix-{safe}.png");
                File.WriteAllBytes(path, pngBytes);
            }
            catch { }
        }

        /// <summary>
        /// Builds a web.whatsapp.com/send link with the normalized number and the URL-escaped
        /// caption. The chosen browser is tried first, then the other one, and finally the system
        /// default handler for the URL.
        /// </summary>
        private static void OpenWhatsAppWeb(string phone, string caption, bool preferChrome)
        {
            var digits = NormalizePhoneDigits(phone);
            var url = $"https://web.whatsapp.com/send?phone={digits}&text={Uri.EscapeDataString(caption)}";
            var browserExe = preferChrome ? FindChromePath() : FindEdgePath();

            if (browserExe == null)
            {
                browserExe = preferChrome ? FindEdgePath() : FindChromePath();
            }

            if (!string.IsNullOrWhiteSpace(browserExe))
            {
                // The URL is quoted so the browser receives the whole query string as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = browserExe,
                    Arguments = $"\"{url}\"",
                    UseShellExecute = false
                });
                return;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Checks the per-user install first, then Program Files, then Program Files (x86), and
        /// returns the first file that exists, or null.
        /// </summary>
        private static string? FindChromePath()
        {
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe")
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        private static string? FindEdgePath()
        {
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Keeps only digits and turns them into the 62 country-code form. For example,
        /// "0812-3456-789" becomes "628123456789", "812345678" becomes "62812345678", and "+62
        /// 812…" keeps its 62.
        /// </summary>
        private static string NormalizePhoneDigits(string phone)
        {
            var digits = Regex.Replace(phone, @"\D", "");
            if (digits.StartsWith('0'))
                digits = "62" + digits[1..];
            else if (!digits.StartsWith("62", StringComparison.Ordinal))
                digits = "62" + digits;
            return digits;
        }

        /// <summary>
        /// Counts only digits and accepts 9 to 15 of them. For example, "08123456789" has 11 digits
        /// and passes.
        /// </summary>
        private static bool LooksLikePhone(string phone)
        {
            var digits = Regex.Replace(phone, @"\D", "");
            return digits.Length >= 9 && digits.Length <= 15;
        }
    }
}
