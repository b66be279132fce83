/*
 * Shows a lock screen over the main window and closes it only after the current user's PIN or
 * password is verified. The constructor reads the current user, picks PIN mode when a work PIN
 * exists and password mode otherwise, sizes itself to the main window and starts a clock timer.
 * Unlock validates the input locally, asks AppLock to verify it and locks input for 30 seconds
 * after five failures. Closing is cancelled unless _allowClose is set, which happens on a
 * successful verify, ForceClose or a confirmed logout.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views
{
    // Layar penjaga sesi — PIN/kata sandi bergantian, tombol "Buka".
    //
    // Membuka memverifikasi lewat AppLock; setelah cocok jendela ini ditutup.
    public partial class LockWindow : Window
    {
        /// <summary>
        /// Gives the clock and date Indonesian day and month names.
        /// </summary>
        private static readonly CultureInfo Id = new("id-ID");

        private readonly MainWindow _main;
        private readonly int _userId;                 // 0 = akun belum/tidak tercatat → mode wajib kata sandi
        private readonly bool _hasPin;
        private UnlockMode _mode;
        private bool _busy;
        /// <summary>
        /// OnClosing cancels every close while this is false. LoadPhotoAsync also reads it so it
        /// skips updating a window that is already closing.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Counts failed verifies and goes back to 0 when a block starts, so each block follows
        /// five fresh failures.
        /// </summary>
        private int _failures;
        /// <summary>
        /// MinValue means no block. Unlock compares this against DateTime.Now.
        /// </summary>
        private DateTime _blockedUntil = DateTime.MinValue;
        private readonly DispatcherTimer _clock;

        public LockWindow(MainWindow main)
        {
            _main = main;
            InitializeComponent();

            var user = main.CurrentUser;
            _userId = user?.Id ?? 0;
            _hasPin = user?.HasWorkPin == true;
            _mode = _hasPin ? UnlockMode.Pin : UnlockMode.Password;

            // An empty FullName is kept as it is (only null falls through), so the initial letter
            // below checks for whitespace.
            var rawName = user?.FullName ?? user?.Username ?? "Pengguna";
            NameText.Text = rawName;
            // Takes the first non-blank character, uppercased: "  alpha" gives "A". "S" is used
            // only for a blank name.
            LetterText.Text = string.IsNullOrWhiteSpace(rawName)
                ? "S"
                : rawName.Trim()[0].ToString().ToUpperInvariant();
            _ = LoadPhotoAsync(user?.AvatarUrl); // tidak ditunggu supaya tidak menahan konstruktor

            // Tutupi area jendela utama saja, bukan seluruh monitor.
            try
            {
                var source = PresentationSource.FromVisual(main);
                var origin = main.PointToScreen(new Point(0, 0));
                // PointToScreen gives device pixels, but Left and Top expect device-independent
                // units. At 150% scaling, a screen origin of (300,150) becomes (200,100). When
                // there is no source, the raw point is used.
                var devicePoint = source?.CompositionTarget?.TransformFromDevice.Transform(origin) ?? origin;
                Left = devicePoint.X;
                Top = devicePoint.Y;
                // ActualWidth and ActualHeight are already in device-independent units. The
                // minimums keep the lock form usable over a very small main window.
                Width = Math.Max(400, main.ActualWidth);
                Height = Math.Max(420, main.ActualHeight);
            }
            catch
            {
                // If positioning throws, the lock covers the whole monitor instead.
                WindowState = WindowState.Maximized;
            }

            ApplyMode();
            UpdateClock();
            // A 10-second tick keeps the shown minute at most about 10 seconds behind.
            _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _clock.Tick += (_, _) => UpdateClock();
            _clock.Start();

            Loaded += (_, _) => SecretBox.Focus();
            Activated += (_, _) => SecretBox.Focus();
            Closing += OnClosing;
        }

        // Foto profil — dimuat belakangan; huruf awal tetap tampil bila gagal.
        private async Task LoadPhotoAsync(string avatarUrl)
        {
            if (string.IsNullOrWhiteSpace(avatarUrl)) return;
            try
            {
                var bmp = await NativeImageLoader.LoadBitmapAsync(avatarUrl, 160);
                // The load can finish after an unlock, so the photo is dropped if the window is
                // already closing.
                if (bmp == null || _allowClose) return;
                PhotoBrush.ImageSource = bmp;
                PhotoBorder.Visibility = Visibility.Visible;
            }
            catch { /* tetap huruf, tanpa foto */ }
        }

        // Menutup layar ini dari luar tanpa verifikasi.
        public void ForceClose()
        {
            _allowClose = true;
            Close();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowClose) { e.Cancel = true; return; }
            // Stops the timer only on a close that is allowed to go through.
            _clock.Stop();
        }

        private void UpdateClock()
        {
            var now = DateTime.Now;
            TimeText.Text = now.ToString("HH.mm", Id);
            DateText.Text = now.ToString("dddd, d MMMM yyyy", Id);
        }

        private void ApplyMode()
        {
            // Each mode change discards any half-typed secret and the old error.
            SecretBox.Clear();
            ErrorText.Visibility = Visibility.Collapsed;
            if (_mode == UnlockMode.Pin)
            {
                InputLabel.Text = "PIN";
                // Matches the 4-to-6-digit check in OnUnlockClick.
                SecretBox.MaxLength = 6;
                SwitchModeLink.Text = "Pakai kata sandi";
                SwitchModeLink.Visibility = Visibility.Visible;
                HintText.Visibility = Visibility.Collapsed;
            }
            else
            {
                InputLabel.Text = "KATA SANDI";
                SecretBox.MaxLength = 128;
                SwitchModeLink.Text = _hasPin ? "Pakai PIN" : string.Empty;
                SwitchModeLink.Visibility = _hasPin ? Visibility.Visible : Visibility.Collapsed;
                if (_hasPin)
                {
                    HintText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    HintText.Text = "Belum ada PIN. Atur PIN di Profil agar bisa buka lebih cepat.";
                    HintText.Visibility = Visibility.Visible;
                }
            }
            SecretBox.Focus();
        }

        private void OnSwitchModeClick(object sender, MouseButtonEventArgs e)
        {
            // Without a PIN, password is the only mode, even though the link is hidden anyway.
            if (!_hasPin) return;
            _mode = _mode == UnlockMode.Pin ? UnlockMode.Password : UnlockMode.Pin;
            ApplyMode();
        }

        // Mode PIN: angka saja — aksara selain 0-9 ditolak saat mengetik.
        private static readonly Regex NonDigit = new(@"[^0-9]", RegexOptions.Compiled);

        private void OnSecretPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The whole text chunk is rejected if any character is not a digit, so a paste like
            // "12a4" adds nothing.
            if (_mode == UnlockMode.Pin && NonDigit.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        // Spasi tidak lewat PreviewTextInput — tahan di sini.
        private void OnSecretPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_mode == UnlockMode.Pin && e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private async void OnUnlockClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var remaining = _blockedUntil - DateTime.Now;
            // Rounds the wait up, so 12.3 seconds left reads as 13.
            if (remaining > TimeSpan.Zero) { ShowError($"Terlalu banyak percobaan. Coba lagi dalam {Math.Ceiling(remaining.TotalSeconds)} detik."); return; }
            var secret = SecretBox.Password ?? string.Empty;
            if (secret.Length == 0) { ShowError(_mode == UnlockMode.Pin ? "Isi PIN." : "Isi kata sandi."); return; }
            if (_mode == UnlockMode.Pin && secret.Length < 4) { ShowError("PIN 4 sampai 6 angka."); return; }

            // Stops double clicks from starting a second verify while the first is still awaited.
            _busy = true;
            UnlockButton.IsEnabled = false;
            UnlockButton.Content = "Memeriksa…";
            try
            {
                var (ok, error) = await AppLock.VerifyAsync(_userId, _mode, secret);
                if (ok)
                {
                    _allowClose = true;
                    Close();
                    return;
                }
                _failures++;
                // Failures one to four show AppLock's own error. The fifth replaces it with the
                // wait message and sets a 30-second block.
                if (_failures >= 5)
                {
                    _failures = 0;
                    _blockedUntil = DateTime.Now.AddSeconds(30);
                    error = "Terlalu banyak percobaan. Tunggu 30 detik.";
                }
                SecretBox.Clear();
                ShowError(error ?? "Gagal membuka.");
            }
            finally
            {
                _busy = false;
                UnlockButton.IsEnabled = true;
                UnlockButton.Content = "Buka";
                // After a successful unlock the window is closed, so focus is restored only while
                // it is still shown.
                if (IsVisible) SecretBox.Focus();
            }
        }

        private void ShowError(string text)
        {
            ErrorText.Text = text;
            ErrorText.Visibility = Visibility.Visible;
        }

        private async void OnLogoutLinkClick(object sender, MouseButtonEventArgs e)
        {
            var choice = MessageBox.Show(
                this,
                "Keluar dari akun ini? Pekerjaan yang belum disimpan akan hilang.",
                "Keluar akun",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            // The dialog defaults to No, so Enter or closing it keeps the lock.
            if (choice != MessageBoxResult.Yes) return;
            // The lock is closed first so it does not block the main window while logout runs.
            _allowClose = true;
            Close();
            await _main.LogoutAsync();
        }
    }
}
