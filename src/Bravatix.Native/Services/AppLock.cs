/*
 * Locks the app after a period of inactivity. Start hooks WPF input preprocessing and application
 * activation, and starts a one-second timer. Real keyboard, mouse and touch input resets the
 * last-input tick, and the timer locks once the idle time reaches the configured seconds. A lock
 * only marks the lock as pending. TryShow opens LockWindow modally once the main window is visible
 * and some window is active, and retries on each tick and on activation. VerifyAsync checks the
 * secret with the server and caches a salted PBKDF2 hash in AppData. That hash is used only when
 * the server call fails with a network error.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Bravatix.Native.Views;

namespace Bravatix.Native.Services;

/// <summary>
/// Kunci keamanan: pantau idle, tampilkan kartu buka kunci full-screen di monitor window.
/// </summary>
public static class AppLock
{
    /// <summary>
    /// Milliseconds from Environment.TickCount64 at the last real input. OnTick subtracts this from
    /// the current tick to get the idle time.
    /// </summary>
    private static long _lastInputTick = Environment.TickCount64;
    private static DispatcherTimer? _timer;
    private static bool _hooked;
    private static bool _locked;
    /// <summary>
    /// True while a lock is requested but its window is not yet open. TryShow clears it just before
    /// showing the dialog.
    /// </summary>
    private static bool _showPending;
    private static LockWindow? _window;

    /// <summary>Kursor Windows di layar (data fisik, bukan DIP).</summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Last known screen cursor position. It starts at int.MinValue so the first mouse event always
    /// counts as movement.
    /// </summary>
    private static int _lastX = int.MinValue;
    private static int _lastY = int.MinValue;

    public static bool IsLocked => _locked;

    public static void Start()
    {
        // Touch runs before the hook check, so calling Start again still restarts the idle clock.
        Touch();
        if (_hooked)
            return;
        _hooked = true;

        InputManager.Current.PreProcessInput += OnPreProcessInput;
        var app = Application.Current;
        if (app is not null)
            app.Activated += OnAppActivated;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public static void Stop()
    {
        if (!_hooked)
            return;
        _hooked = false;
        _timer?.Stop();
        _timer = null;
        InputManager.Current.PreProcessInput -= OnPreProcessInput;
        var app = Application.Current;
        if (app is not null)
            app.Activated -= OnAppActivated;
        _locked = false;
        _showPending = false;
        _window?.ForceClose();
    }

    /// <summary>Kunci manual (menu Keamanan).</summary>
    public static void LockNow()
    {
        // Does nothing before Start or while already locked, so repeated timer ticks cannot stack
        // locks.
        if (!_hooked || _locked)
            return;
        _locked = true;
        _showPending = true;
        TryShow();
    }

    private static void Touch() => _lastInputTick = Environment.TickCount64;

    private static void OnPreProcessInput(object? sender, PreProcessInputEventArgs e)
    {
        // Input arriving while locked does not reset the idle clock.
        if (_locked)
            return;

        // Tombol/teks keyboard = aktivitas nyata.
        if (e.StagingItem.Input is KeyEventArgs or TextCompositionEventArgs)
        {
            Touch();
            return;
        }

        // Klik / scroll / sentuhan mouse = aktivitas nyata.
        if (e.StagingItem.Input is MouseButtonEventArgs or MouseWheelEventArgs or TouchEventArgs)
        {
            Touch();
            return;
        }

        // Gerak mouse: hanya jika kursor di layar berpindah.
        if (e.StagingItem.Input is not MouseEventArgs)
            return;
        // A mouse event that is not a click, wheel or touch counts only if the physical cursor
        // position has changed. Events that leave the cursor where it was do not keep the app
        // awake.
        if (GetCursorPos(out var p))
        {
            if (p.X != _lastX || p.Y != _lastY)
            {
                _lastX = p.X;
                _lastY = p.Y;
                Touch();
            }
        }
    }

    private static void OnTick(object? sender, EventArgs e)
    {
        if (_locked)
        {
            if (_showPending)
                TryShow();
            return;
        }
        if (!LocalPrefs.SleepAutoEnabled)
            return;
        // Multiplying by 1000L keeps the arithmetic in long. For example, 300 seconds gives a
        // threshold of 300000 ms.
        if (Environment.TickCount64 - _lastInputTick >= LocalPrefs.SleepAutoSeconds * 1000L)
            LockNow();
    }

    private static void OnAppActivated(object? sender, EventArgs e)
    {
        if (_locked && _showPending)
            Application.Current.Dispatcher.BeginInvoke(new Action(TryShow), DispatcherPriority.Background);
    }

    /// <summary>Tampil di monitor window utama; tunggu window siap jika perlu.</summary>
    private static void TryShow()
    {
        // A non-null _window means the dialog is already open, which prevents a second one.
        if (!_locked || !_showPending || _window is not null)
            return;
        var app = Application.Current;
        if (app is null)
            return;

        var main = app.Windows.OfType<MainWindow>().FirstOrDefault();
        if (main is null || main.WindowState == WindowState.Minimized || !main.IsVisible)
            return; // tunggu window muncul

        // The owner is whichever window is active, which may be a dialog rather than the main
        // window. If no window is active, the lock stays pending until OnAppActivated or the next
        // tick.
        var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (owner is null)
            return;

        // Cleared before ShowDialog, which blocks, so re-entrant calls from timer ticks during the
        // dialog return early.
        _showPending = false;
        _window = new LockWindow(main) { Owner = owner };
        try
        {
            _window.ShowDialog();
        }
        finally
        {
            // Whenever the dialog closes, the lock state is reset and the idle clock restarts, so
            // the timer does not relock immediately.
            _window = null;
            _locked = false;
            _showPending = false;
            Touch();
        }
    }

    /// <summary>Cek PIN / password di server; jika koneksi putus pakai cache lokal.</summary>
    public static async Task<(bool ok, string? error)> VerifyAsync(int userId, UnlockMode mode, string secret)
    {
        try
        {
            var ok = await App.Api.VerifyUnlockAsync(
                mode == UnlockMode.Pin ? secret : null,
                mode == UnlockMode.Password ? secret : null);
            if (ok)
            {
                // Only a server-confirmed secret is cached, with a new salt each time. A rejected
                // secret leaves the cache untouched.
                SaveCache(userId, mode, secret);
                return (true, null);
            }
            return (false, mode == UnlockMode.Pin ? "PIN salah." : "Kata sandi salah.");
        }
        catch (Exception ex) when (NetworkErrors.LooksLikeNetworkFailure(ex))
        {
            // The cache answers only for network failures. No entry, or an unreadable one, yields
            // the no-connection message instead of a wrong-secret message.
            var cached = CheckCache(userId, mode, secret);
            if (cached is true)
                return (true, null);
            if (cached is false)
                return (false, mode == UnlockMode.Pin ? "PIN salah." : "Kata sandi salah.");
            return (false, "Tidak ada koneksi. Sambungkan internet untuk membuka.");
        }
        catch (Exception ex)
        {
            // Any other exception is reported to the caller as its message.
            return (false, ex.Message);
        }
    }

    // --- Cache hash lokal: PBKDF2 + salt per user & mode ---

    private const string CacheFileName = "unlock-cache.json";

    private static string CachePath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravatixNative");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, CacheFileName);
    }

    private sealed class CacheEntry
    {
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
    }

    /// <summary>
    /// A missing or unparsable file yields an empty dictionary, so every lookup is treated as
    /// having no cache.
    /// </summary>
    private static Dictionary<string, CacheEntry> ReadCache()
    {
        try
        {
            var path = CachePath();
            if (!File.Exists(path))
                return new();
            return JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(path)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Produces keys such as "42:Pin", so PIN and password hashes for the same user are stored
    /// separately.
    /// </summary>
    private static string Key(int userId, UnlockMode mode) => $"{userId}:{mode}";

    private static string Normalize(UnlockMode mode, string secret)
    {
        if (mode != UnlockMode.Pin)
            return secret;
        // PINs keep only their digits, on both save and check, so "12 34" and "1234" hash the
        // same.
        return new string(secret.Where(char.IsDigit).ToArray());
    }

    private static string HashSecret(string secret, byte[] salt)
    {
        // PBKDF2 with SHA-256 and 150,000 iterations, producing 32 bytes that are stored as
        // Base64.
        var hash = Rfc2898DeriveBytes.Pbkdf2(secret, salt, 150_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(hash);
    }

    private static void SaveCache(int userId, UnlockMode mode, string secret)
    {
        try
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            // The whole file is read first, so only this user and mode entry is replaced and the
            // others are written back unchanged.
            var cache = ReadCache();
            cache[Key(userId, mode)] = new CacheEntry
            {
                Salt = Convert.ToBase64String(salt),
                Hash = HashSecret(Normalize(mode, secret), salt),
            };
            File.WriteAllText(CachePath(), JsonSerializer.Serialize(cache));
        }
        catch
        {
            // cache opsional
        }
    }

    /// <summary>null = tidak ada cache; true/false = hasil perbandingan hash.</summary>
    private static bool? CheckCache(int userId, UnlockMode mode, string secret)
    {
        if (!ReadCache().TryGetValue(Key(userId, mode), out var entry) || string.IsNullOrEmpty(entry.Hash))
            return null;
        try
        {
            var salt = Convert.FromBase64String(entry.Salt);
            var computed = Convert.FromBase64String(HashSecret(Normalize(mode, secret), salt));
            var expected = Convert.FromBase64String(entry.Hash);
            // Compares the recomputed hash with the stored one in constant time.
            return CryptographicOperations.FixedTimeEquals(computed, expected);
        }
        catch
        {
            // Bad Base64 in the entry is treated the same as having no cache.
            return null;
        }
    }
}

/// <summary>
/// Chooses which argument of VerifyUnlockAsync carries the secret, and forms part of the cache key.
/// </summary>
public enum UnlockMode
{
    Pin,
    Password,
}
