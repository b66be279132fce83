/*
 * Runs the main shell window. It applies a session from a fresh login or restores a saved one,
 * builds a collapsible navigation flyout from the session's divisions and items, and swaps module
 * views into ModuleHost through OpenModule. Three DispatcherTimers run on the UI thread: one
 * checks whether the server session is still alive and signs out when it is not, one flushes
 * queued offline POS sales while the server is online, and one polls the unread chat count for the
 * header badge. The header text, avatar and queue count are rebuilt from the shared _session and
 * PosOfflineSaleQueue.PendingCount. A quick-action panel hosts chat or local AI views, a custom
 * fullscreen mode sizes the window to its monitor, and closing is intercepted so the user picks an
 * exit choice first.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Last applied session. It is null until RefreshUserHeader stores one, and the header, nav and
    /// quick-action helpers fall back to defaults or do nothing while it is null.
    /// </summary>
    private SessionResponse? _session;
    /// <summary>
    /// Button that currently has the active nav style. BuildFlyoutNav resets it to null because the
    /// buttons it pointed into are discarded on every rebuild.
    /// </summary>
    private System.Windows.Controls.Button? _activeNavButton;
    /// <summary>
    /// Set while OnTopLevelNavExpanded collapses the other accordion expanders, so any Expanded
    /// event raised during that loop returns at once instead of starting another pass.
    /// </summary>
    private bool _navAccordionSilent;
    /// <summary>
    /// True while a flyout open or close animation runs. OpenNavFlyout skips a request only when
    /// this is set and the flyout is already visible.
    /// </summary>
    private bool _navFlyoutAnimating;
    private bool _isFullscreen;
    /// <summary>
    /// When true, OnMainWindowClosing lets the close go ahead without the exit prompt. Each path in
    /// this class that replaces the window with a login window, or finishes the exit choice, sets
    /// it before calling Close.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Menu-open flag for the quick-action area. It is kept apart from _quickFabPanelMode because
    /// the menu and the panel are shown in separate elements.
    /// </summary>
    private bool _quickFabMenuOpen;
    /// <summary>
    /// Null when no panel is shown, otherwise "ai" or "chat". A "token" request is rewritten to
    /// "chat" inside OpenQuickFabPanel.
    /// </summary>
    private string? _quickFabPanelMode;
    /// <summary>
    /// Panel views that are reused between opens. CloseQuickFabUi drops the chat view, so the next
    /// chat open builds a new one, while the AI view is kept for the life of the window.
    /// </summary>
    private UIElement? _quickFabChatView;
    private UIElement? _quickFabAiView;
    /// <summary>
    /// Expanders created with accordion set to true. Opening one collapses the others. The list is
    /// cleared at the start of each nav rebuild so it never holds expanders from an old tree.
    /// </summary>
    private readonly List<System.Windows.Controls.Expander> _topLevelNavExpanders = new();
    /// <summary>
    /// Window state, resize mode and bounds are captured on entering fullscreen.
    /// SetFullscreen(false) restores the resize mode and bounds from them.
    /// </summary>
    private WindowState _beforeFullscreenState;
    private ResizeMode _beforeFullscreenResize = ResizeMode.CanResize;
    private double _restoreLeft;
    private double _restoreTop;
    private double _restoreWidth;
    private double _restoreHeight;
    private System.Windows.Threading.DispatcherTimer? _offlineFlushTimer;
    /// <summary>
    /// Shared by the flush timer and SyncPosOfflineSalesAsync. All of them run on the dispatcher
    /// thread, so this flag keeps overlapping async syncs from running at once.
    /// </summary>
    private bool _offlineFlushRunning;
    private System.Windows.Threading.DispatcherTimer? _sessionWatchTimer;
    /// <summary>
    /// Skips a watch tick while the previous liveness check is still awaiting, so slow responses
    /// cannot stack up requests.
    /// </summary>
    private bool _sessionWatchBusy;
    /// <summary>
    /// Makes the forced sign-out happen only once. It also stops chat unread polling after a kick.
    /// </summary>
    private bool _sessionKicked;
    private System.Windows.Threading.DispatcherTimer? _chatUnreadTimer;
    /// <summary>
    /// Skips an unread poll while the previous one is still awaiting.
    /// </summary>
    private bool _chatUnreadBusy;
    private int _chatUnreadCount;
    /// <summary>
    /// Static, because the static IsRetiredDesktopNavItem reads it. BuildFlyoutNav replaces the
    /// whole set from LocalPrefs on each rebuild.
    /// </summary>
    private static HashSet<string> _hiddenNavItemKeys = new(StringComparer.Ordinal);

    /// <summary>False ketika jaringan/server putus — kasir masih bisa pakai POS offline.</summary>
    public bool IsServerOnline { get; private set; } = true;

    /// <summary>
    /// Used when no fresh login result exists. The window then restores the saved session once it
    /// has loaded.
    /// </summary>
    public MainWindow()
        : this(null)
    {
    }

    public MainWindow(LoginResponse? login)
    {
        // Loaded handlers run in the order they are added: the app lock starts, then fullscreen is
        // entered, then the session restore runs if there was no login.
        InitializeComponent();
        Title = App.Settings.AppTitle;
        WindowWorkArea.Attach(this);
        Closing += OnMainWindowClosing;
        Closed += (_, _) => Bravatix.Native.Services.AppLock.Stop();
        Loaded += (_, _) => Bravatix.Native.Services.AppLock.Start();
        // Both timers start before any session is applied. The flush tick returns while the queue
        // is empty or the server is offline.
        StartOfflineFlushTimer();
        StartSessionWatchTimer();
        Loaded += (_, _) =>
        {
            // Fullscreen waits for Loaded so SetFullscreen can read real ActualWidth and
            // ActualHeight values and the monitor the window is on.
            if (!_isFullscreen)
                SetFullscreen(true);
        };

        // A fresh login already carries the user and the navigation, so they are applied at once
        // and the restore handler is never attached.
        if (login != null)
        {
            ApplySession(new SessionResponse
            {
                User = login.User,
                Navigation = login.Navigation
            });
            return;
        }

        // Without a login result, the server is asked for the current user after load. This is
        // done in OnLoadedRestoreSession.
        Loaded += OnLoadedRestoreSession;
    }

    /// <summary>Kembali ke halaman utama sesuai divisi.</summary>
    public void GoHome()
    {
        // Before any session is applied there is no home to go to, so the call does nothing.
        if (_session is null) return;
        try
        {
            // If picking or building the home module throws, the error is shown and the profile
            // view is opened instead.
            OpenHomeModule(_session);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix", MessageBoxButton.OK, MessageBoxImage.Warning);
            OpenModule(new ProfileModuleView(this), "Profile");
        }
    }

    public void OpenModule(UIElement module, string? titleSuffix = null)
    {
        // The previous content is read before it is replaced, so it can be cleaned up after the
        // swap.
        UIElement? prev = ModuleHost.Content as UIElement;
        ModuleHost.Content = module;
        Title = App.Settings.AppTitle;
        // A blank or null suffix shows "BRAVATIX". Otherwise the trimmed suffix is used for both
        // the header text and its tooltip.
        string pageTitle = string.IsNullOrWhiteSpace(titleSuffix)
            ? "BRAVATIX"
            : titleSuffix.Trim();
        PageTitleText.Text = pageTitle;
        PageTitleText.ToolTip = pageTitle;
        UpdateHeaderActionsVisibility(module);
        // If the same instance is opened again, its DataContext is left alone. For a different old
        // POS view, the DataContext is cleared later, at ApplicationIdle priority, after the new
        // content has had a chance to render.
        if (prev is FrameworkElement old && !ReferenceEquals(old, module))
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (old is PosModuleView)
                    old.DataContext = null;
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    private void UpdateHeaderActionsVisibility(UIElement module)
    {
        // The header close button appears only for modules that implement IClosableModule. Other
        // modules are left through the nav instead.
        HeaderCloseModuleBtn.Visibility = module is IClosableModule
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnHeaderCloseModuleClick(object sender, RoutedEventArgs e)
    {
        // A module that supports closing runs its own close logic. Any other module goes back to
        // the home module.
        if (ModuleHost.Content is IClosableModule closable)
        {
            closable.CloseFromHeader();
            return;
        }

        GoHome();
    }

    public void OpenNativeModule(string moduleId, string label)
    {
        // A module opens only when NativeModuleFactory builds one. A null result leaves the
        // current module in place, with no ShellView fallback as in OpenProductionModule and
        // OnNavItemClick.
        var item = new NavItem { Label = label, NativeModule = moduleId };
        if (NativeModuleFactory.Create(item, this) is UIElement module)
        {
            OpenModule(module, label);
        }
    }

    /// <summary>
    /// Returns an empty payload rather than null before a session exists, so callers can enumerate
    /// it without a null check.
    /// </summary>
    public NavigationPayload CurrentNavigation => _session?.Navigation ?? new NavigationPayload();
    public UserPayload? CurrentUser => _session?.User;

    /// <summary>
    /// Refresh header dari hasil login/restore.
    /// </summary>
    public void RefreshUserHeader(SessionResponse session, bool online = true)
    {
        // Storing the session here makes it the source for later header refreshes, nav rebuilds
        // and permission checks.
        _session = session;
        var name = session.User.FullName ?? session.User.Username;
        UserNameText.Text = name;
        // The division shown falls back from DivisionLabel to Division to "Staff".
        SetConnectionStatus(online, session.User.DivisionLabel ?? session.User.Division ?? "Staff");
        AvatarButton.ToolTip = string.IsNullOrWhiteSpace(name)
            ? "Profil"
            : $"{name} — Profil";
        // Example: a name of "  kasir" trims to "kasir" and shows "K". A blank name shows "S".
        AvatarLetter.Text = string.IsNullOrWhiteSpace(name) ? "S" : char.ToUpperInvariant(name.Trim()[0]).ToString();
        // Fire-and-forget. ApplyHeaderAvatarAsync catches its own errors and falls back to the
        // letter avatar.
        _ = ApplyHeaderAvatarAsync(session.User.AvatarUrl);
    }

    /// <summary>
    /// Updates only the online state. The division text comes from the stored session through the
    /// null argument.
    /// </summary>
    public void SetConnectionStatusPublic(bool online) => SetConnectionStatus(online);

    private void SetConnectionStatus(bool online, string? division = null)
    {
        // The old state is kept so that a change from offline to online can be detected.
        bool wasOnline = IsServerOnline;
        IsServerOnline = online;
        string div = division ?? _session?.User.DivisionLabel ?? _session?.User.Division ?? "Staff";
        int pending = PosOfflineSaleQueue.PendingCount;
        // Example: online, division "Sales", 3 queued sales gives "Online (Sales, antrian 3)".
        // With nothing queued it gives "Online (Sales)".
        string queueSuffix = pending > 0 ? $", antrian {pending}" : "";
        if (online)
        {
            ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(134, 239, 172));
            DivisionText.Text = $"Online ({div}{queueSuffix})";
            // Only an offline-to-online change starts a sync, and it is not quiet, so its result
            // is reported in a message box. Repeated online reports do not start another.
            if (!wasOnline)
                _ = SyncPosOfflineSalesAsync(quiet: false);
        }
        else
        {
            ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(253, 186, 116));
            DivisionText.Text = $"Offline ({div}{queueSuffix})";
        }
    }

    /// <summary>Pantau sesi tunggal: login di device lain → aplikasi di sini keluar.</summary>
    private void StartSessionWatchTimer()
    {
        // Calling this again does not add a second timer or a second Tick handler.
        if (_sessionWatchTimer is not null)
            return;
        _sessionWatchTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        _sessionWatchTimer.Tick += async (_, _) =>
        {
            // A tick is skipped while a check is still pending, after a kick, or once the window
            // is set to close.
            if (_sessionWatchBusy || _sessionKicked || _forceClose)
                return;
            _sessionWatchBusy = true;
            try
            {
                // Each check gets an 8-second limit, within the 20-second tick interval.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                bool? alive = await App.Api.IsSessionAliveAsync(cts.Token);
                // Only an explicit false ends the session here. A null result leaves the session
                // in place.
                if (alive == false)
                    await SignOutBecauseSessionEndedAsync();
            }
            finally
            {
                // Reset in finally, so a thrown check does not block every later tick.
                _sessionWatchBusy = false;
            }
        };
        _sessionWatchTimer.Start();
    }

    private async Task SignOutBecauseSessionEndedAsync()
    {
        // Guarded so the watch tick and any other caller cannot run the sign-out twice.
        if (_sessionKicked || _forceClose)
            return;
        _sessionKicked = true;
        // The saved session, the API token and the walk-in POS state are cleared before the login
        // window appears.
        _sessionWatchTimer?.Stop();
        App.Session.Clear();
        App.Api.SetToken(null);
        PosModuleView.DiscardWalkIn();
        // Set before Close so OnMainWindowClosing does not show the exit prompt.
        _forceClose = true;

        var login = new LoginWindow();
        // The login window is shown before this window closes. The message box is owned by the
        // login window, so it appears over the login window rather than over the closed one.
        login.Show();
        Close();
        MessageBox.Show(login,
            "Akun ini sedang masuk di perangkat lain, jadi sesi di komputer ini diakhiri. Silakan masuk lagi bila perlu.",
            "Bravatix", MessageBoxButton.OK, MessageBoxImage.Information);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Timeline periodik: kalau koneksi sudah kembali dan masih ada antrean POS offline,
    /// flush otomatis tanpa perlu kasir masuk ke POS lagi.
    /// </summary>
    private void StartOfflineFlushTimer()
    {
        // Calling this again does not add a second timer.
        if (_offlineFlushTimer is not null)
            return;
        _offlineFlushTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(45)
        };
        _offlineFlushTimer.Tick += async (_, _) =>
        {
            // The flush is skipped while offline, while nothing is queued, or while another sync
            // is still running. quiet: true keeps the periodic flush from showing message boxes.
            if (!IsServerOnline || PosOfflineSaleQueue.PendingCount == 0 || _offlineFlushRunning)
                return;
            await SyncPosOfflineSalesAsync(quiet: true);
        };
        _offlineFlushTimer.Start();
    }

    /// <summary>
    /// Sync transaksi POS offline (walk-in). Jika POS module sedang terbuka,
    /// gunakan instance-nya.
    /// </summary>
    private async Task SyncPosOfflineSalesAsync(bool quiet = false)
    {
        // The flag is checked and set before the first await, so a second caller on the dispatcher
        // thread sees it and returns.
        if (_offlineFlushRunning)
            return;
        _offlineFlushRunning = true;
        try
        {
            // An empty queue returns through finally, which still clears the running flag.
            if (PosOfflineSaleQueue.PendingCount == 0)
                return;

            // When the POS module is on screen, its own sync is used instead of flushing here. On
            // this path the quiet flag and the summary message are not used.
            if (ModuleHost.Content is PosModuleView pos)
            {
                await pos.SyncOfflineSalesAsync();
                RefreshOfflinePendingInHeader();
                return;
            }

            // The checkout call is passed to FlushAsync as a delegate. FlushAsync returns how many
            // queued sales were sent and how many failed.
            var (synced, failed) = await PosOfflineSaleQueue.FlushAsync(
                async (req, ct) => await App.Api.CheckoutPosAsync(req, ct));
            RefreshOfflinePendingInHeader();
            // Example: with synced 3 and failed 1, and quiet false, the message reads "3 terkirim,
            // 1 masih gagal". With synced 0 nothing is shown.
            if (synced > 0 && !quiet)
            {
                MessageBox.Show(
                    failed == 0
                        ? $"{synced} transaksi POS offline berhasil dikirim ke server."
                        : $"{synced} terkirim, {failed} masih gagal — buka POS untuk coba lagi.",
                    "Sync POS Offline", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch
        {
            // quiet by default — tidak ganggu kasir
        }
        finally
        {
            // Always cleared, whether the sync returned early, finished or threw.
            _offlineFlushRunning = false;
        }
    }

    private void RefreshOfflinePendingInHeader()
    {
        // Only the division text is rewritten, with the current queue count and the last known
        // online state. Unlike SetConnectionStatus, it does not recolour the dot or start a sync.
        int pending = PosOfflineSaleQueue.PendingCount;
        string queueSuffix = pending > 0 ? $", antrian {pending}" : "";
        string div = _session?.User.DivisionLabel ?? _session?.User.Division ?? "Staff";
        // DivisionText is checked because this can run before the named header elements exist.
        if (DivisionText is null)
            return;
        DivisionText.Text = IsServerOnline
            ? $"Online ({div}{queueSuffix})"
            : $"Offline ({div}{queueSuffix})";
    }

    private async Task ApplyHeaderAvatarAsync(string? avatarUrl)
    {
        try
        {
            // Every failure path ends the same way: no URL, a null bitmap or an exception all
            // clear the image and show the letter avatar.
            if (string.IsNullOrWhiteSpace(avatarUrl))
            {
                AvatarImageBrush.ImageSource = null;
                AvatarImageEllipse.Visibility = Visibility.Collapsed;
                AvatarLetter.Visibility = Visibility.Visible;
                return;
            }

            // The URL's cache entry is invalidated first, and only then is the bitmap loaded.
            NativeImageLoader.InvalidateUrl(avatarUrl);
            var bmp = await NativeImageLoader.LoadBitmapAsync(avatarUrl, 96, default, false);
            if (bmp is null)
            {
                AvatarImageBrush.ImageSource = null;
                AvatarImageEllipse.Visibility = Visibility.Collapsed;
                AvatarLetter.Visibility = Visibility.Visible;
                return;
            }

            AvatarImageBrush.ImageSource = bmp;
            AvatarImageEllipse.Visibility = Visibility.Visible;
            AvatarLetter.Visibility = Visibility.Collapsed;
        }
        catch
        {
            AvatarImageBrush.ImageSource = null;
            AvatarImageEllipse.Visibility = Visibility.Collapsed;
            AvatarLetter.Visibility = Visibility.Visible;
        }
    }

    private void OnAvatarClick(object sender, RoutedEventArgs e)
    {
        // The profile view opens first, and then the flyout closes if it is open.
        OpenModule(new ProfileModuleView(this), "Profil");
        CloseNavFlyout();
    }

    private void OnHeaderUserClick(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click does not keep bubbling to ancestor MouseDown handlers.
        e.Handled = true;
        OnAvatarClick(sender, e);
    }

    public void OpenSpkStudio(int spkId, string? spkNumber = null)
    {
        // The SPK number becomes the header title when given. Otherwise the generic studio title
        // is used.
        OpenModule(new SpkStudioDetailView(spkId), string.IsNullOrWhiteSpace(spkNumber) ? "Studio SPK" : spkNumber);
    }

    public void OpenPosReorder(int saleId, string? approvalToken = null)
    {
        // The walk-in POS opens first. Loading the old sale into it then starts without being
        // awaited, so the view appears before the cart is filled.
        var pos = PosModuleView.WalkIn();
        OpenModule(pos, "POS: Pesan lagi");
        _ = pos.BeginPesanLagiAsync(saleId, approvalToken);
    }

    public void OpenPosWithDraft(int draftId)
    {
        OpenModule(new PosModuleView(draftId), "POS");
    }

    public bool TryAuthorizePesanLagi(out string? approvalToken)
    {
        // Users allowed to delete records directly get true with a null token and no prompt.
        approvalToken = null;
        if (CurrentUser?.Permissions.DeleteRecordsDirect == true)
            return true;

        // The dialog title depends on whether this user must enter a token or may only confirm.
        bool tokenOnly = ApprovalGateUi.TokensRequiredFromUser(CurrentUser);
        var input = ApprovalGateUi.PromptTokenOrConfirm(
            this,
            tokenOnly ? "Token persetujuan" : "Pesan lagi",
            "Pesan lagi butuh persetujuan Owner/Admin.\nMasukkan token dari bubble Token karyawan:",
            "Buka keranjang dari nota lama (pesan lagi).",
            "Token karyawan…",
            null);
        // A cancelled prompt (null) refuses the action. A blank answer is still accepted, but with
        // a null token.
        if (input is null)
            return false;
        approvalToken = string.IsNullOrWhiteSpace(input) ? null : input;
        return true;
    }

    /// <summary>Buka module produksi tanpa pindah divisi.</summary>
    public void OpenProductionModule(string moduleId, string label, string? station = null)
    {
        // The station is carried on the NavItem, so the factory can open the module for a given
        // station.
        var item = new NavItem { Label = label, NativeModule = moduleId, NativeStation = station };
        // When the factory has no native module for this id, a ShellView for the id is used
        // instead.
        var module = NativeModuleFactory.Create(item, this)
            ?? (UIElement)ShellView.ForModule(moduleId, label, _session);
        OpenModule(module, label);
    }

    /// <summary>Buka form edit SPK di dalam app utama.</summary>
    public void OpenSpkEdit(int spkId, string? spkNumber = null)
    {
        // Opens the edit form with a fixed "Edit SPK" title.
        OpenModule(new SpkEditView(spkId), "Edit SPK");
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the left button drags or toggles fullscreen. Presses that start inside a header
        // button are left to the button.
        if (e.ChangedButton != MouseButton.Left)
            return;
        if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) != null)
            return;
        // A double-click toggles fullscreen instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleFullscreen();
            return;
        }

        try
        {
            // DragMove throws when the left button is no longer down, for example after a fast
            // click, so the exception is swallowed.
            DragMove();
        }
        catch
        {
            // ignore drag cancellation
        }
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // The element itself is tested first. After that the walk moves up the visual tree, and
        // null is returned when the root is passed without a match.
        while (child is not null)
        {
            if (child is T typed)
                return typed;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    private static bool IsUnauthorized(Exception ex)
    {
        // The whole InnerException chain is walked. A 401 status, or a message containing "Sesi
        // berakhir" at any level, counts as unauthorized.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is HttpRequestException hre &&
                hre.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return true;
            if (cur.Message.Contains("Sesi berakhir", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string ShortEx(Exception ex)
    {
        // Example: a 300-character message becomes its first 240 characters followed by "…". A
        // null message becomes the default text.
        var msg = ex.Message?.Trim() ?? "Gagal terhubung.";
        return msg.Length > 240 ? msg[..240] + "…" : msg;
    }

    /// <summary>Start dari sesi tersimpan: cek ke server, atau pakai cache kalau offline.</summary>
    private async void OnLoadedRestoreSession(object sender, RoutedEventArgs e)
    {
        // Unsubscribed first, so the restore runs once even if Loaded is raised again.
        Loaded -= OnLoadedRestoreSession;
        var saved = App.Session.Load();
        try
        {
            // The fresh user data is saved together with the stored token and server URL, so the
            // saved session reflects the latest server response.
            var fresh = await App.Api.GetMeAsync();
            if (saved is not null)
                App.Session.Save(saved.Token, saved.ServerUrl, fresh.User.Username, fresh);
            ApplySession(fresh);
        }
        catch (Exception ex) when (IsUnauthorized(ex))
        {
            App.Session.Clear();
            App.Api.SetToken(null);
            _forceClose = true;
            new LoginWindow().Show();
            Close();
        }
        catch (Exception ex)
        {
            // Any other failure, such as the network, falls back to the cached session when one
            // exists. Without a cache the error is shown and the user is sent to login.
            if (saved?.CachedSession is null)
            {
                MessageBox.Show(ShortEx(ex), "Bravatix", MessageBoxButton.OK, MessageBoxImage.Warning);
                App.Session.Clear();
                _forceClose = true;
                new LoginWindow().Show();
                Close();
                return;
            }

            // The cached session is applied in offline mode, so the header shows "Offline" and POS
            // sales go to the local queue.
            ApplySession(saved.CachedSession, online: false);
        }
    }

    private void ApplySession(SessionResponse session, bool online = true)
    {
        // RefreshUserHeader runs first because it stores _session, which the nav, quick-action and
        // chat-timer steps after it read.
        RefreshUserHeader(session, online);
        BuildFlyoutNav(session);
        RefreshQuickFabVisibility();
        StartChatUnreadTimer();
        try
        {
            OpenHomeModule(session);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Bravatix", MessageBoxButton.OK, MessageBoxImage.Warning);
            OpenModule(new ProfileModuleView(this), "Profile");
        }
    }

    private void OpenHomeModule(SessionResponse session)
    {
        // Without a home module from the server, one is inferred from the user's division and
        // permissions.
        var home = string.IsNullOrWhiteSpace(session.Navigation.HomeModule)
            ? InferHomeModule(session.User)
            : session.Navigation.HomeModule.Trim();

        // Server values of "profile", "unknown" or "web-fallback" are inferred again, so a more
        // useful module can replace them.
        if (home is "profile" or "unknown" or "web-fallback")
            home = InferHomeModule(session.User);

        string label = HomeModuleLabel(home);
        // A "pos" home needs the Pos permission. Example: the server says "pos" for a user in
        // division "warehouse" who lacks it, so inference gives "logistics-warehouse" with the
        // label "Gudang".
        if (home == "pos")
        {
            if (!session.User.Permissions.Pos)
            {
                home = InferHomeModule(session.User);
                label = HomeModuleLabel(home);
            }
            else
            {
                OpenModule(PosModuleView.WalkIn(), label);
                return;
            }
        }

        // "profile" is reached when inference finds no division or permission match.
        if (home == "profile")
        {
            OpenModule(new ProfileModuleView(this), label);
            return;
        }

        var item = new NavItem { Label = label, NativeModule = home };
        // The factory is tried first. A ShellView for the id is the fallback when it returns null.
        var module = NativeModuleFactory.Create(item, this) ?? ShellView.ForModule(home, label, session);
        OpenModule(module, label);
    }

    private static string InferHomeModule(UserPayload user)
    {
        // Example: a division of " DTF " becomes "dtf" and maps to "production-dtf". Division
        // matches always win over the permission checks below.
        var division = (user.Division ?? string.Empty).Trim().ToLowerInvariant();

        if (division == "warehouse")
            return "logistics-warehouse";
        if (division == "pengiriman")
            return "logistics-shipping";
        if (division == "logistik_admin")
            return "logistics-admin";
        if (division == "desainer")
            return "designer-job";
        if (division == "dtf")
            return "production-dtf";
        if (division == "bordir")
            return "production-bordir";
        if (division == "printing" || division == "merchandise")
            return "production-printing-home";
        if (division == "sales")
            return "pos";

        // Admin ber-POS → kasir, bukan approval (approval lebih baik dari menu samping).
        if (user.Permissions.Pos)
            return "pos";
        // The permission checks run in a fixed order, so the first granted permission decides the
        // home. A user with only Shipping and Designer gets "logistics-shipping".
        if (user.Permissions.WarehousePicking)
            return "logistics-warehouse";
        if (user.Permissions.Shipping)
            return "logistics-shipping";
        if (user.Permissions.Designer)
            return "designer-job";
        if (user.Permissions.Production)
            return "production-dtf";
        // Returned when no division or permission matches.
        return "profile";
    }

    /// <summary>
    /// Unknown ids come back unchanged, so the header shows the raw module id.
    /// </summary>
    private static string HomeModuleLabel(string module) => module switch
    {
        "pos" => "POS",
        "logistics-warehouse" => "Gudang",
        "logistics-shipping" => "Pengiriman",
        "logistics-admin" => "Administrasi Logistik",
        "admin-po-approval" => "Approval Pre-Order",
        "admin-purchase-approval" => "Approval Pembelian",
        "admin-purchasing" => "Purchasing",
        "admin-mockup-download" => "Unduh mockup",
        "admin-map-2d" => "Map",
        "admin-map-3d" => "Map",
        "admin-team-performance" => "Team Performance",
        "admin-monitoring" => "Monitoring",
        "admin-qwen-trial" => "AI Lokal",
        "designer-job" => "Design Requests",
        "designer-layout" => "Design Requests",
        "designer-history" => "Design Requests",
        "production-dtf" => "Produksi DTF",
        "production-bordir" => "Produksi Bordir",
        "production-bordir-history" => "Riwayat Bordir",
        "production-printing" => "Produksi Printing",
        "production-printing-home" => "Dashboard Printing",
        "production-printing-history" => "Riwayat Printing",
        "production-dtf-history" => "Riwayat DTF",
        "profile" => "Profile",
        _ => module
    };

    /// <summary>
    /// One frozen brush is shared by every tree-line border. Frozen brushes are read-only and can
    /// be shared freely.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush NavTreeLineBrush = CreateFrozenBrush(148, 163, 184);

    private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Rebuild pohon nav dari sesi terakhir (setelah edit menu/favorit lokal).</summary>
    public void RebuildFlyoutNav()
    {
        // Does nothing before a session exists. Otherwise the nav is rebuilt from the stored
        // session, so local hide preferences take effect at once.
        if (_session is not null)
            BuildFlyoutNav(_session);
    }

    private void BuildFlyoutNav(SessionResponse session)
    {
        // The panel, the active button and the accordion list are reset together, because every
        // old button and expander is discarded.
        NavPanel.Children.Clear();
        _activeNavButton = null;
        _topLevelNavExpanders.Clear();

        // Admin is true either by the IsAdmin flag or by a division of "admin" in any case.
        bool isAdmin = session.User.IsAdmin ||
            string.Equals(session.User.Division, "admin", StringComparison.OrdinalIgnoreCase);

        var hiddenDivisions = LocalPrefs.HiddenNavDivisionKeys;
        // Item-level hide preferences are reloaded here, before any button is created, because
        // IsRetiredDesktopNavItem reads them during the build.
        _hiddenNavItemKeys = LocalPrefs.HiddenNavItemKeys;

        foreach (var division in session.Navigation.Divisions)
        {
            // Division keys are matched against the hidden list without regard to case. A division
            // with a blank key can never be hidden.
            if (!string.IsNullOrWhiteSpace(division.Key) && hiddenDivisions.Contains(division.Key, StringComparer.OrdinalIgnoreCase))
                continue;

            // Divisions with section markers are built as nested groups. Other divisions become
            // one flat expander whose leaves skip section and subgroup markers and any hidden or
            // retired items.
            if (DivisionHasSections(division))
            {
                if (IsSalesDivision(division))
                    AppendSalesDivisionNav(division, hideSalesMap: isAdmin, nestUnderSalesParent: isAdmin, expandDefaults: !isAdmin);
                else
                    AppendNestedSectionDivisionNav(division, accordionTopLevel: true);
                continue;
            }

            var children = new List<UIElement>();
            foreach (var item in division.Items)
            {
                if (IsNavSection(item) || IsNavSubgroup(item))
                    continue;
                if (IsRetiredDesktopNavItem(item))
                    continue;
                children.Add(CreateNavItemButton(item, treeLeaf: true));
            }
            // A division whose items were all filtered out adds nothing to the panel.
            if (children.Count > 0)
            {
                NavPanel.Children.Add(CreateCategoryExpander(
                    division.Label.ToUpperInvariant(),
                    WrapNavChildrenWithTreeLines(children),
                    isExpanded: false,
                    nested: false,
                    accordion: true));
            }

        }
    }

    private void AppendSalesDivisionNav(
        NavDivision division,
        bool hideSalesMap,
        bool nestUnderSalesParent,
        bool expandDefaults)
    {
        // Sections go into inner only when they are nested under the "SALES" parent. Otherwise
        // each one is added directly to NavPanel.
        var inner = new StackPanel();
        foreach (var (title, items) in SplitDivisionBySections(division))
        {
            // Empty sections, and the map section when hidden, are skipped. So is any section
            // whose title is not in IsSalesNestedSection.
            if (items.Count == 0 || (IsMapSection(title) && hideSalesMap))
                continue;
            if (!IsSalesNestedSection(title))
                continue;

            var leaves = new List<UIElement>();
            foreach (var item in items)
            {
                if (IsRetiredDesktopNavItem(item))
                    continue;
                leaves.Add(CreateNavItemButton(item, treeLeaf: true));
            }

            if (leaves.Count == 0)
                continue;

            // Nested expanders are not accordion members, so opening one leaves its siblings under
            // "SALES" alone.
            var expander = CreateCategoryExpander(
                title.ToUpperInvariant(),
                WrapNavChildrenWithTreeLines(leaves),
                isExpanded: expandDefaults && ShouldExpandNavGroup(title),
                nested: nestUnderSalesParent,
                accordion: !nestUnderSalesParent);

            if (nestUnderSalesParent)
                inner.Children.Add(expander);
            else
                NavPanel.Children.Add(expander);
        }

        // The "SALES" parent is added only when at least one section survived.
        if (nestUnderSalesParent && inner.Children.Count > 0)
        {
            NavPanel.Children.Add(CreateCategoryExpander(
                "SALES",
                inner,
                isExpanded: false,
                nested: false,
                accordion: true));
        }
    }

    private void AppendNestedSectionDivisionNav(NavDivision division, bool accordionTopLevel)
    {
        // Each section becomes a nested, non-accordion expander inside one parent expander named
        // after the division.
        var inner = new StackPanel();
        foreach (var (title, items) in SplitDivisionBySections(division))
        {
            if (items.Count == 0)
                continue;
            var leaves = BuildSectionNavLeaves(items);
            if (leaves.Count == 0)
                continue;
            inner.Children.Add(CreateCategoryExpander(
                title.ToUpperInvariant(),
                WrapNavChildrenWithTreeLines(leaves),
                isExpanded: false,
                nested: true,
                accordion: false));
        }

        // A division whose sections all ended up empty adds no parent expander.
        if (inner.Children.Count == 0)
            return;

        NavPanel.Children.Add(CreateCategoryExpander(
            division.Label.ToUpperInvariant(),
            inner,
            isExpanded: false,
            nested: false,
            accordion: accordionTopLevel));
    }

    private static bool IsSalesDivision(NavDivision division)
    {
        // The key is checked first, then the label. "sales" or "penjualan" in any case, with
        // spaces trimmed, counts as a match.
        var key = (division.Key ?? string.Empty).Trim().ToLowerInvariant();
        if (key is "sales" or "penjualan")
            return true;
        var label = (division.Label ?? string.Empty).Trim().ToLowerInvariant();
        return label is "sales" or "penjualan";
    }

    private static bool IsSalesNestedSection(string title)
    {
        // Only these section titles are kept in the sales division, and all others are dropped
        // there. Null is treated as empty.
        return (title ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "status" or "desain" or "design" or "offline" or "store" or "marketplace" or "map" => true,
            _ => false
        };
    }

    private static bool IsMapSection(string title)
        => (title ?? string.Empty).Trim().Equals("map", StringComparison.OrdinalIgnoreCase);

    private System.Windows.Controls.Button CreateNavItemButton(NavItem item, bool treeLeaf = false)
    {
        // The NavItem is stored in Tag, and OnNavItemClick reads it back. Tree leaves have no
        // margin because the tree-line gutter supplies the indent.
        var button = new System.Windows.Controls.Button
        {
            Content = BuildNavItemContent(item),
            Tag = item,
            Style = UiTheme.Style("NavItemButton"),
            FontFamily = UiTheme.Font,
            Margin = treeLeaf ? new Thickness(0) : new Thickness(8, 0, 0, 0),
            ToolTip = item.Label
        };
        button.Click += OnNavItemClick;
        return button;
    }

    /// <summary>Garis vertikal tunggal ke spine + L ke tiap item — satu lengkungan, bukan dua.</summary>
    private static StackPanel WrapNavChildrenWithTreeLines(IReadOnlyList<UIElement> children)
    {
        // Every row except the last continues the vertical line below its item. Example: with 3
        // children, rows 1 and 2 draw the full line and row 3 ends at its stub.
        var host = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2)
        };
        for (var i = 0; i < children.Count; i++)
            host.Children.Add(CreateTreeLineRow(children[i], i == children.Count - 1));
        return host;
    }

    private static FrameworkElement CreateTreeLineRow(UIElement content, bool isLast)
    {
        // Each row is an 18-pixel gutter column plus a star column for the content.
        var row = new System.Windows.Controls.Grid { MinHeight = 36 };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The gutter has two equal-height rows. The top half always holds a vertical line, while
        // the bottom half holds one only when more rows follow, so the last item shows a corner
        // and the others a tee.
        var gutter = new System.Windows.Controls.Grid();
        gutter.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        gutter.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var vertical = new Border
        {
            Width = 1.5,
            Background = NavTreeLineBrush,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        System.Windows.Controls.Grid.SetRow(vertical, 0);
        gutter.Children.Add(vertical);

        if (!isLast)
        {
            var continueLine = new Border
            {
                Width = 1.5,
                Background = NavTreeLineBrush,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            System.Windows.Controls.Grid.SetRow(continueLine, 1);
            gutter.Children.Add(continueLine);
        }

        // The stub's left margin is (18 − 1.5) / 2 = 8.25, the left edge of the centred 1.5-pixel
        // vertical line, so the stub joins that line.
        var horizontal = new Border
        {
            Height = 1.5,
            Width = 10,
            Background = NavTreeLineBrush,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8.25, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 1, 1, 0)
        };

        var gutterHost = new System.Windows.Controls.Grid();
        gutterHost.Children.Add(gutter);
        gutterHost.Children.Add(horizontal);
        System.Windows.Controls.Grid.SetColumn(gutterHost, 0);
        row.Children.Add(gutterHost);

        if (content is FrameworkElement fe)
        {
            System.Windows.Controls.Grid.SetColumn(fe, 1);
            row.Children.Add(fe);
        }
        else
        {
            var slot = new System.Windows.Controls.ContentPresenter { Content = content };
            System.Windows.Controls.Grid.SetColumn(slot, 1);
            row.Children.Add(slot);
        }

        return row;
    }

    private static bool DivisionHasSections(NavDivision division)
        => division.Items.Any(IsNavSection);

    private static bool IsNavSection(NavItem item)
        => string.Equals(item.Type, "section", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(item.NativeModule, "nav-section", StringComparison.OrdinalIgnoreCase);

    private static bool IsNavSubgroup(NavItem item)
        => string.Equals(item.Type, "subgroup", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(item.NativeModule, "nav-subgroup", StringComparison.OrdinalIgnoreCase);

    private List<UIElement> BuildSectionNavLeaves(IReadOnlyList<NavItem> items)
    {
        // Items are read in order. A subgroup marker opens a group that takes every following item
        // until the next marker or the end. Example: [A, subgroup "X", B, C] gives button A, then
        // expander "X" with B and C.
        var leaves = new List<UIElement>();
        string? subgroupTitle = null;
        List<NavItem>? subgroupItems = null;

        void flushSubgroup()
        {
            // Called at each new marker and at the end. A group with no title or no items adds
            // nothing and only resets the state.
            if (subgroupTitle is null || subgroupItems is null || subgroupItems.Count == 0)
            {
                subgroupTitle = null;
                subgroupItems = null;
                return;
            }

            var childButtons = new List<UIElement>();
            foreach (var child in subgroupItems)
            {
                if (IsRetiredDesktopNavItem(child))
                    continue;
                childButtons.Add(CreateNavItemButton(child, treeLeaf: true));
            }

            // A subgroup titled "Marketplace" becomes an inline toggle group. Every other
            // non-empty subgroup becomes a nested expander.
            if (childButtons.Count > 0 &&
                subgroupTitle.Equals("Marketplace", StringComparison.OrdinalIgnoreCase))
            {
                leaves.Add(CreateInlineNavGroup(subgroupTitle, childButtons));
            }
            else if (childButtons.Count > 0)
            {
                leaves.Add(CreateCategoryExpander(
                    subgroupTitle.ToUpperInvariant(),
                    WrapNavChildrenWithTreeLines(childButtons),
                    isExpanded: false,
                    nested: true,
                    accordion: false));
            }
            subgroupTitle = null;
            subgroupItems = null;
        }

        foreach (var item in items)
        {
            if (IsNavSubgroup(item))
            {
                flushSubgroup();
                // An unnamed subgroup is titled "Submenu".
                subgroupTitle = string.IsNullOrWhiteSpace(item.Label) ? "Submenu" : item.Label.Trim();
                subgroupItems = new List<NavItem>();
                continue;
            }

            // While a subgroup is open, items go into it instead of onto the top level. Hidden or
            // retired items are dropped either way.
            if (subgroupItems is not null)
            {
                if (!IsRetiredDesktopNavItem(item))
                    subgroupItems.Add(item);
                continue;
            }

            if (IsRetiredDesktopNavItem(item))
                continue;
            leaves.Add(CreateNavItemButton(item, treeLeaf: true));
        }

        // The last open subgroup has no marker after it, so it is flushed here.
        flushSubgroup();
        return leaves;
    }

    private static UIElement CreateInlineNavGroup(string title, IReadOnlyList<UIElement> childButtons)
    {
        // The children start collapsed, indented by 18 pixels so they sit under the header row.
        var childrenPanel = WrapNavChildrenWithTreeLines(childButtons);
        childrenPanel.Margin = new Thickness(18, 0, 0, 2);
        childrenPanel.Visibility = Visibility.Collapsed;

        var chevron = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M 0,0 L 5,5 L 10,0"),
            Stroke = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 9,
            Height = 5,
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 6, 0)
        };

        var header = new System.Windows.Controls.Grid();
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        // The NavItem is built only to pick the header icon and label. The toggle has no Tag, so
        // OnNavItemClick would ignore it.
        var label = BuildNavItemContent(new NavItem
        {
            Label = title,
            NativeModule = "logistics-warehouse",
            Tab = "marketplace-group"
        });
        System.Windows.Controls.Grid.SetColumn(label, 0);
        System.Windows.Controls.Grid.SetColumn(chevron, 1);
        header.Children.Add(label);
        header.Children.Add(chevron);

        var toggle = new System.Windows.Controls.Button
        {
            Content = header,
            Style = UiTheme.Style("NavItemButton"),
            FontFamily = UiTheme.Font,
            Margin = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = title
        };
        // Each click flips visibility and swaps the chevron geometry between its down and up
        // shapes. The state lives only in childrenPanel.Visibility.
        toggle.Click += (_, _) =>
        {
            var open = childrenPanel.Visibility != Visibility.Visible;
            childrenPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Data = System.Windows.Media.Geometry.Parse(
                open ? "M 0,5 L 5,0 L 10,5" : "M 0,0 L 5,5 L 10,0");
        };

        var wrap = new StackPanel();
        wrap.Children.Add(toggle);
        wrap.Children.Add(childrenPanel);
        return wrap;
    }

    private static bool IsRetiredDesktopNavItem(NavItem item)
    {
        // Policy removals are checked first. After that, the key made from route, tab and label is
        // looked up in the user's hidden set, which BuildFlyoutNav reloads.
        if (IsRetiredOnDesktop(item))
            return true;
        var key = LocalPrefs.NavItemKey(item.Route, item.Tab, item.Label);
        return _hiddenNavItemKeys.Contains(key);
    }

    /// <summary>Hidden by policy — bukan preferensi user di Settings.</summary>
    internal static bool IsRetiredOnDesktop(NavItem item)
    {
        // Retired by module id "pickup-rack", or by a label containing either phrase, in any case.
        var native = (item.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        if (native == "pickup-rack")
            return true;
        var label = (item.Label ?? string.Empty).Trim().ToLowerInvariant();
        return label.Contains("rak pengambilan") || label.Contains("rak penungguan");
    }

    private static List<(string Title, List<NavItem> Items)> SplitDivisionBySections(NavDivision division)
    {
        // Example: [A, section "Kas", B, section "", C] gives (division label, [A]), ("Kas", [B])
        // and ("Lainnya", [C]). A section with no items after it is dropped.
        var result = new List<(string, List<NavItem>)>();
        string? currentTitle = null;
        List<NavItem>? current = null;

        foreach (var item in division.Items)
        {
            if (IsNavSection(item))
            {
                if (current is not null && current.Count > 0 && currentTitle is not null)
                    result.Add((currentTitle, current));

                currentTitle = string.IsNullOrWhiteSpace(item.Label) ? "Lainnya" : item.Label.Trim();
                current = new List<NavItem>();
                continue;
            }

            // Items before the first section marker are grouped under the division's own label.
            current ??= new List<NavItem>();
            currentTitle ??= division.Label;
            current.Add(item);
        }

        if (current is not null && current.Count > 0 && currentTitle is not null)
            result.Add((currentTitle, current));

        return result;
    }

    /// <summary>Grup sales utama dibuka default; sub-grup lain tetap ditutup.</summary>
    private static bool ShouldExpandNavGroup(string title)
    {
        // Titles are trimmed and compared in lower case, so " Offline " opens by default.
        var key = (title ?? string.Empty).Trim().ToLowerInvariant();
        return key is "sales" or "penjualan" or "offline" or "store";
    }

    private System.Windows.Controls.Expander CreateCategoryExpander(
        string title,
        UIElement content,
        bool isExpanded,
        bool nested = false,
        bool accordion = false)
    {
        object header = title;
        // Only the stock-control title gets an icon header. When no icon can be made, the plain
        // title string is kept.
        if (title.Trim().Equals("STOCK CONTROL", StringComparison.OrdinalIgnoreCase)
            || title.Trim().Equals("Stock Control", StringComparison.OrdinalIgnoreCase))
        {
            var icon = BrandNavIcons.TryCreateNavIcon("logistics-admin", "Stock Control", null);
            if (icon is not null)
            {
                var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(icon);
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
                header = stack;
            }
        }

        var expander = new System.Windows.Controls.Expander
        {
            Header = header,
            IsExpanded = isExpanded,
            Style = UiTheme.Style(nested ? "NavSubcategoryExpander" : "NavCategoryExpander"),
            Content = content,
            Margin = nested ? new Thickness(4, 8, 0, 8) : new Thickness(0, 8, 0, 8)
        };

        // Only accordion expanders are tracked and handled. Nested ones open and close on their
        // own.
        if (accordion)
        {
            _topLevelNavExpanders.Add(expander);
            expander.Expanded += OnTopLevelNavExpanded;
        }

        return expander;
    }

    private void OnTopLevelNavExpanded(object? sender, RoutedEventArgs e)
    {
        // Events raised during the collapse loop, and senders that are not expanders, are ignored.
        if (_navAccordionSilent || sender is not System.Windows.Controls.Expander opened)
            return;

        _navAccordionSilent = true;
        try
        {
            // Every other tracked expander that is open is collapsed, so at most one top-level
            // group stays open.
            foreach (var e2 in _topLevelNavExpanders)
            {
                if (ReferenceEquals(e2, opened))
                    continue;
                if (e2.IsExpanded)
                    e2.IsExpanded = false;
            }
        }
        finally
        {
            // Cleared in finally, so an exception cannot leave the accordion disabled.
            _navAccordionSilent = false;
        }
    }

    private static UIElement BuildNavItemContent(NavItem item)
    {
        var dock = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Prefer icon brand (TikTok/Shopee) bila ada.
        if (BrandNavIcons.TryCreateNavIcon(item.NativeModule, item.Label, item.Tab) is UIElement brandIcon)
        {
            dock.Children.Add(brandIcon);
        }
        else if (ResolveNavIconGlyph(item) is { } iconGlyph)
        {
            dock.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = iconGlyph,
                FontFamily = NavIconFont,
                FontSize = 15,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Width = 22,
                Margin = new Thickness(2, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
        }

        var text = new System.Windows.Controls.TextBlock
        {
            Text = item.Label,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        dock.Children.Add(text);

        // Only a positive badge is shown. Example: 150 shows "99+" and 7 shows "7".
        if (item.Badge is { } badge and > 0)
        {
            dock.Children.Add(new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = badge > 99 ? "99+" : badge.ToString(),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                }
            });
        }

        return dock;
    }

    /// <summary>
    /// The second family is the fallback when the first is not installed.
    /// </summary>
    private static readonly FontFamily NavIconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private static string? ResolveNavIconGlyph(NavItem item)
    {
        var key = ResolveNavIconKey(item);
        if (key is null)
            return null;
        // Example: a key of "E7BF" parses to the code point 0xE7BF, and ConvertFromUtf32 turns it
        // into one character. A zero, negative or non-hex key gives no glyph.
        if (!int.TryParse(key, System.Globalization.NumberStyles.HexNumber, null, out var code) || code <= 0)
            return null;
        return char.ConvertFromUtf32(code);
    }

    /// <summary>Hex code point Segoe Fluent / MDL2.</summary>
    private static string? ResolveNavIconKey(NavItem item)
    {
        var raw = (item.Icon ?? string.Empty).Trim();
        // An explicit hex Icon on the item wins over every lookup below. One explicit code is
        // swapped for another when the label mentions POS.
        if (raw.Length > 0 &&
            int.TryParse(raw, System.Globalization.NumberStyles.HexNumber, null, out var parsed) &&
            parsed > 0)
        {
            if (string.Equals(raw, "E8CC", StringComparison.OrdinalIgnoreCase) &&
                (item.Label ?? string.Empty).Contains("POS", StringComparison.OrdinalIgnoreCase))
            {
                return "E7BF";
            }

            return raw.ToUpperInvariant();
        }

        var native = (item.NativeModule ?? string.Empty).Trim().ToLowerInvariant();
        var label = (item.Label ?? string.Empty).Trim().ToLowerInvariant();
        // Tab marketplace sering `null` untuk Shopee/TikTok — kedua-duanya bisa muncul
        // di grup marketplace, jadi sebaiknya cek lewat label sebelum fallback ke "E719"
        // (Shopping bag generik).
        var tab = (item.Tab ?? string.Empty).Trim().ToLowerInvariant();

        // A null entry in this table does not suppress an icon. It only moves on to the label
        // keyword rules below.
        string? moduleIcon = native switch
        {
            "pos" => null,
            "sales-dashboard" => null,
            "marketplace" or "marketplace-orders" =>
                tab == "tiktok" || label.Contains("tiktok") ? "E714" : "E719",
            "orders-hub" or "orders" =>
                label.Contains("invoice") || label.Contains("nota") ? null : "E8A5",
            "payment-inbox" => null,
            "spk" or "pos-drafts" => null,
            "pickup-rack" => "E7B8",
            "sales-po" => null,
            "work-status" => "E7C3",
            "accounting-home" or "accounting-payment" or "accounting" or "accounting-gl"
                or "accounting-expenses" or "accounting-tax-pack" or "accounting-payables"
                or "accounting-report" or "accounting-balance-sheet" or "accounting-receivables" => null,
            "admin-po-approval" or "admin-team-performance" or "admin-purchase-approval"
                or "admin-purchasing" or "admin-monitoring" or "admin-outbound-daily"
                or "admin-map-2d" or "admin-map-3d" => null,
            "admin-mockup-download" => "E7EF",
            "map-display" => null,
            "map-gudang" => null,
            "logistics-admin" or "logistics-shipping" or "logistics-warehouse" => "E7F4",
            "designer-layout" or "designer-home" or "designer" or "designer-history" or "designer-job" or "designer-tools" => "E790",
            "production" or "production-dtf-home" or "production-printing" or "production-bordir" or "production-printing-home" or "production-bordir-home" or "production-dtf" => "EA86",
            "marketing-calendar" or "marketing-comments" or "marketing-dms" or "marketing-analytics" or "marketing-history" or "marketing-upload" or "marketing-drafts" => null,
            "manual" => null,
            "edukasi" => "E7BE",
            "bug-report" => null,
            "profile" => "E77B",
            "app-settings" => "E713",
            _ => null
        };
        if (moduleIcon is not null)
            return moduleIcon;

        // The first matching case wins, so order matters. Example: "Ringkasan TikTok" matches the
        // dashboard rule before the TikTok one.
        return label switch
        {
            var l when l.Contains("kasir") || l == "pos" => "E7BF",
            var l when l.Contains("ringkasan") || l.Contains("dashboard") => "E80F",
            var l when l.Contains("tiktok") => "E714",
            var l when l.Contains("shopee") || l.Contains("marketplace") => "E719",
            var l when l.Contains("nota") || l.Contains("invoice") => "E8A5",
            var l when l.Contains("verify payments") || l.Contains("cek pembayaran") || l.Contains("cek bayar") || l.Contains("pembayaran") => "E8C7",
            var l when l.Contains("spk") => null,
            var l when l.Contains("rak") || l.Contains("ambil di toko") => "E7B8",
            var l when l.Contains("pre-order") || l == "po" => "E81C",
            var l when l.Contains("panduan") || l.Contains("user guide") => null,
            var l when l.Contains("edukasi") || l.Contains("knowledge") => "E7BE",
            var l when l.Contains("bug") => null,
            var l when l.Contains("token") => "E72E",
            var l when l.Contains("status") => "E7C3",
            _ => null
        };
    }

    private System.Windows.Controls.Button CreatePinnedNavButton(string label, string moduleId)
    {
        // Route is set to the module id, so the hidden-item key and module resolution have a route
        // to use.
        var item = new NavItem { Label = label, NativeModule = moduleId, Route = moduleId };
        var button = new System.Windows.Controls.Button
        {
            Content = BuildNavItemContent(item),
            Tag = item,
            Style = UiTheme.Style("NavItemButton"),
            FontFamily = UiTheme.Font,
            ToolTip = label
        };
        button.Click += OnNavItemClick;
        return button;
    }

    private void SetActiveNav(System.Windows.Controls.Button button)
    {
        // The old active button goes back to the normal style before the new one is marked. Only
        // one nav button is highlighted at a time.
        if (_activeNavButton is not null)
            _activeNavButton.Style = UiTheme.Style("NavItemButton");
        _activeNavButton = button;
        button.Style = UiTheme.Style("NavItemButtonActive");
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // The quick-action UI is closed first, so the two overlays never show together.
        CloseQuickFabUi();
        OpenNavFlyout();
    }

    private void OnCloseMenuClick(object sender, RoutedEventArgs e)
    {
        CloseNavFlyout();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        // The flyout closes before the settings view opens.
        CloseNavFlyout();
        OpenModule(new SettingsModuleView(this), "Pengaturan");
    }

    private void OpenNavFlyout()
    {
        // A repeat open during an open animation is ignored. An open that comes during a close
        // animation starts over from hidden.
        if (_navFlyoutAnimating && NavFlyout.Visibility == Visibility.Visible)
            return;
        _navFlyoutAnimating = true;
        NavFlyout.Visibility = Visibility.Visible;
        // Starts fully transparent and 280 pixels to the left, matching the start values of both
        // animations.
        NavFlyout.Opacity = 0;
        NavFlyoutSlide.X = -280;

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var slide = new DoubleAnimation(-280, 0, TimeSpan.FromMilliseconds(240))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // The flag is cleared when the slide ends. At 240 ms the slide is the longer of the two
        // animations.
        slide.Completed += (_, _) => _navFlyoutAnimating = false;
        NavFlyout.BeginAnimation(OpacityProperty, fade);
        NavFlyoutSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slide);
    }

    private void CloseNavFlyout()
    {
        if (NavFlyout.Visibility != Visibility.Visible)
            return;
        _navFlyoutAnimating = true;

        // Both animations start from the current values, so a close during an open reverses from
        // wherever the flyout is.
        var fade = new DoubleAnimation(NavFlyout.Opacity, 0, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        var slide = new DoubleAnimation(NavFlyoutSlide.X, -280, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        // The fade ends first (150 ms against 200 ms), so cleanup runs there and cuts off the rest
        // of the slide after the panel is already hidden.
        fade.Completed += (_, _) =>
        {
            // The animations are removed before the local values are set, because an animation
            // that holds its end value overrides any local value.
            NavFlyout.BeginAnimation(OpacityProperty, null);
            NavFlyoutSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            NavFlyout.Visibility = Visibility.Collapsed;
            NavFlyout.Opacity = 0;
            NavFlyoutSlide.X = -280;
            _navFlyoutAnimating = false;
        };
        NavFlyout.BeginAnimation(OpacityProperty, fade);
        NavFlyoutSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slide);
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        // Fullscreen is left first so its saved bounds are restored. Only then is the window
        // minimized.
        if (_isFullscreen)
            SetFullscreen(false);
        WindowState = WindowState.Minimized;
    }

    private void OnCloseWindowClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // For a forced close only the flush timer is stopped here.
        if (_forceClose)
        {
            _offlineFlushTimer?.Stop();
            return;
        }

        // The close is cancelled, and the prompt runs on a later dispatcher turn, after this
        // Closing handler has returned. HandleExitChoiceAsync then calls Close again with
        // _forceClose set.
        e.Cancel = true;
        _ = Dispatcher.BeginInvoke(new Action(HandleExitChoiceAsync));
    }

    private async void HandleExitChoiceAsync()
    {
        // A forced close that happened before this deferred call ran makes the prompt unnecessary.
        if (_forceClose)
            return;

        var choice = AppExitChoiceWindow.Prompt(this);
        if (choice == AppExitChoice.Cancel)
            return;

        // Only the logout choice ends the server session and clears the stored token. A plain exit
        // keeps them for the next start.
        if (choice == AppExitChoice.ExitAndLogout)
        {
            try
            {
                await App.Api.LogoutAsync();
            }
            catch
            {
                // Tetap keluar walau jaringan gagal.
            }

            App.Session.Clear();
            App.Api.SetToken(null);
        }

        // Velopack: pasang update yang tertunda saat aplikasi keluar.
        UpdateService.ApplyPendingOnExit();

        // Set before Close, so the second Closing event goes straight through.
        _forceClose = true;
        Close();
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        ToggleFullscreen();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in PreviewKeyDown, so F11 and Escape reach the window before the focused module
        // sees them.
        if (e.Key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        // Escape only leaves fullscreen. Outside fullscreen it passes through to the module.
        if (e.Key == Key.Escape && _isFullscreen)
        {
            SetFullscreen(false);
            e.Handled = true;
        }
    }

    private void ToggleFullscreen() => SetFullscreen(!_isFullscreen);

    /// <summary>
    /// Mode penuh bukan <see cref="WindowState.Maximized"/> (kerap melebar lintas monitor).
    /// Chrome kustom + bounds monitor tempat jendela berada.
    /// </summary>
    private void SetFullscreen(bool enabled)
    {
        // Asking for the state already in effect does nothing, which keeps the saved restore
        // values from being overwritten.
        if (enabled == _isFullscreen)
            return;

        if (enabled)
        {
            _beforeFullscreenState = WindowState;
            _beforeFullscreenResize = ResizeMode;
            _restoreLeft = Left;
            _restoreTop = Top;
            // Before layout ActualWidth and ActualHeight are 0, so the declared Width and Height
            // are saved instead.
            _restoreWidth = ActualWidth > 0 ? ActualWidth : Width;
            _restoreHeight = ActualHeight > 0 ? ActualHeight : Height;

            // The window goes to Normal state before its bounds are set, so the monitor-sized
            // bounds take effect and no maximized size is used.
            WindowState = WindowState.Normal;
            ResizeMode = ResizeMode.NoResize;

            var bounds = WindowWorkArea.GetMonitorBoundsDip(this);
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            _isFullscreen = true;
            if (MaximizeButton is not null)
                MaximizeButton.ToolTip = "Keluar layar penuh (Esc / F11)";
            return;
        }

        ResizeMode = _beforeFullscreenResize;
        WindowState = WindowState.Normal;
        Left = _restoreLeft;
        Top = _restoreTop;
        // The restored size is kept at or above MinWidth and MinHeight.
        Width = Math.Max(MinWidth, _restoreWidth);
        Height = Math.Max(MinHeight, _restoreHeight);
        // Leaving fullscreen always ends maximized. The bounds just set become the window's
        // restore bounds.
        WindowState = WindowState.Maximized;
        _isFullscreen = false;
        if (MaximizeButton is not null)
            MaximizeButton.ToolTip = "Layar penuh (tutup taskbar)";
    }

    private void OnNavFlyoutBackdropClick(object sender, MouseButtonEventArgs e)
    {
        // Only close when clicking the backdrop itself, not the panel children.
        if (!ReferenceEquals(e.OriginalSource, NavFlyout) &&
            e.OriginalSource is not Border { Name: "NavFlyout" } &&
            FindVisualParent<DockPanel>(e.OriginalSource as DependencyObject) is not null)
            return;
        // The flyout closes only when the event's Source is the flyout or the click landed
        // directly on the handler's own element.
        if (ReferenceEquals(e.Source, NavFlyout) || ReferenceEquals(e.OriginalSource, sender))
            CloseNavFlyout();
    }

    private void OnNavFlyoutInnerClick(object sender, MouseButtonEventArgs e)
    {
        // Button clicks pass through. Any other press inside the panel is marked handled so it
        // stops bubbling.
        if (FindVisualParent<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject) is not null)
            return;

        e.Handled = true;
    }

    private void OnNavItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button ||
            button.Tag is not NavItem item)
            return;
        // The button is highlighted before anything opens, and both overlays close before the
        // module is built.
        SetActiveNav(button);
        CloseNavFlyout();
        CloseQuickFabUi();
        // The id is resolved from the item, so items with only a route or label still reach the
        // special cases below.
        var moduleId = NativeModuleFactory.ResolveModuleId(item);
        // "admin-token" leaves the current module as it is.
        if (moduleId == "admin-token")
            return;
        if (moduleId == "manual")
        {
            OpenModule(new ManualModuleView(null, "manual"), item.Label);
            return;
        }
        if (moduleId == "edukasi")
        {
            OpenModule(new ManualModuleView(null, "edukasi"), item.Label);
            return;
        }
        if (moduleId == "bug-report")
        {
            OpenModule(new BugReportModuleView(), item.Label);
            return;
        }

        if (moduleId == "profile")
        {
            OpenModule(new ProfileModuleView(this), item.Label);
            return;
        }
        if (moduleId == "pos")
        {
            OpenModule(PosModuleView.WalkIn(), item.Label);
            return;
        }
        // The factory is tried first. A null result opens a ShellView for the resolved id instead.
        var native = NativeModuleFactory.Create(item, this);
        if (native is null)
        {
            OpenModule(ShellView.ForModule(moduleId, item.Label, _session), item.Label);
            return;
        }

        OpenModule(native, item.Label);
    }

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        await LogoutAsync();
    }

    public async Task LogoutAsync()
    {
        // Errors from the server logout are ignored, so the local session is always cleared and
        // the user is sent to login.
        try { await App.Api.LogoutAsync(); }
        catch
        {
            // ignore logout errors
        }
        App.Session.Clear();
        App.Api.SetToken(null);
        PosModuleView.DiscardWalkIn();
        _forceClose = true;
        var login = new LoginWindow();
        login.Show();
        Close();
    }

    private void RefreshQuickFabVisibility()
    {
        // The token entries are always hidden. Chat needs the Messaging permission and AI needs
        // admin.
        bool canMsg = _session?.User.Permissions.Messaging == true;
        bool isAdmin = _session?.User.IsAdmin == true;
        if (QuickFabTokenBtn is not null)
            QuickFabTokenBtn.Visibility = Visibility.Collapsed;
        if (QuickFabChatBtn is not null)
            QuickFabChatBtn.Visibility = canMsg ? Visibility.Visible : Visibility.Collapsed;
        if (QuickFabAiBtn is not null)
            QuickFabAiBtn.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (QuickFabTabToken is not null)
            QuickFabTabToken.Visibility = Visibility.Collapsed;
        if (QuickFabTabChat is not null)
            QuickFabTabChat.Visibility = canMsg ? Visibility.Visible : Visibility.Collapsed;
        if (QuickFabTabAi is not null)
            QuickFabTabAi.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        // An open token panel is closed, and so is an AI panel the user is no longer allowed to
        // see.
        if (_quickFabPanelMode == "token" || (!isAdmin && _quickFabPanelMode == "ai"))
            CloseQuickFabUi();
        // With neither chat nor AI available the header button is hidden and everything is closed.
        bool any = canMsg || isAdmin;
        if (HeaderQuickFabBtn is not null)
            HeaderQuickFabBtn.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (!any)
        {
            CloseQuickFabUi();
            return;
        }

        SyncQuickFabCanvasVisibility();
        RefreshQuickFabIcon();
    }

    private void SyncQuickFabCanvasVisibility()
    {
        if (QuickFabCanvas is null)
            return;
        // The canvas is shown while either the menu or a panel is open. It is re-positioned each
        // time it is shown.
        bool show = _quickFabMenuOpen || _quickFabPanelMode != null;
        QuickFabCanvas.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            PositionQuickFabUnderHeader();
    }

    private void CloseQuickFabUi()
    {
        // Both flags are cleared and both elements hidden, and the chat view is released, so the
        // next chat open builds a new one.
        _quickFabMenuOpen = false;
        _quickFabPanelMode = null;
        if (QuickFabMenu is not null)
            QuickFabMenu.Visibility = Visibility.Collapsed;
        if (QuickFabPanel is not null)
            QuickFabPanel.Visibility = Visibility.Collapsed;
        if (QuickFabContent is not null)
            QuickFabContent.Content = null;
        _quickFabChatView = null;
        SyncQuickFabCanvasVisibility();
        RefreshQuickFabIcon();
        SyncPosBackgroundPause();
        // The unread badge is hidden while the panel is open, so a fresh count is fetched for when
        // it shows again.
        _ = RefreshChatUnreadAsync();
    }

    private void SyncPosBackgroundPause()
    {
        // POS background refresh is paused only while the panel, not the menu, is visible. Nothing
        // happens when another module is shown.
        if (ModuleHost?.Content is PosModuleView pos)
        {
            pos.SetBackgroundRefreshPaused(QuickFabPanel?.Visibility == Visibility.Visible);
        }
    }

    private void RefreshQuickFabIcon()
    {
        // The close icon shows while the menu or a panel is open. Otherwise the idle icon shows,
        // with a tooltip that depends on admin status.
        bool open = _quickFabMenuOpen || _quickFabPanelMode != null;
        if (HeaderQuickFabIconIdle is not null)
            HeaderQuickFabIconIdle.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        if (HeaderQuickFabIconClose is not null)
            HeaderQuickFabIconClose.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (HeaderQuickFabBtn is not null)
            HeaderQuickFabBtn.ToolTip = open
                ? "Tutup"
                : _session?.User.IsAdmin == true
                    ? "Chat: AI Lokal"
                    : "Chat";
        ApplyChatUnreadBadge();
    }

    /// <summary>Poll unread chat supaya badge di FAB header sinkron antar device.</summary>
    private void StartChatUnreadTimer()
    {
        // Without Messaging the badge is cleared and polling stops. The timer object is kept for a
        // later session.
        if (_session?.User.Permissions.Messaging != true)
        {
            _chatUnreadCount = 0;
            ApplyChatUnreadBadge();
            _chatUnreadTimer?.Stop();
            return;
        }

        // The timer and its handler are created once and reused when the session changes.
        if (_chatUnreadTimer is null)
        {
            _chatUnreadTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(20)
            };
            _chatUnreadTimer.Tick += async (_, _) => await RefreshChatUnreadAsync();
        }

        _chatUnreadTimer.Start();
        // The count is fetched at once instead of waiting 20 seconds for the first tick.
        _ = RefreshChatUnreadAsync();
    }

    private async Task RefreshChatUnreadAsync()
    {
        // A poll is skipped while one is in flight, after a session kick, or during a forced
        // close.
        if (_chatUnreadBusy || _sessionKicked || _forceClose)
            return;
        if (_session?.User.Permissions.Messaging != true)
        {
            _chatUnreadCount = 0;
            ApplyChatUnreadBadge();
            return;
        }

        _chatUnreadBusy = true;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var data = await App.Api.GetConversationsAsync("all", null, cts.Token);
            // Negative counts are clamped to 0. Failures keep the last count.
            _chatUnreadCount = Math.Max(0, data.Unread);
            ApplyChatUnreadBadge();
        }
        catch
        {
            // silent — tetap pakai nilai terakhir
        }
        finally
        {
            _chatUnreadBusy = false;
        }
    }

    private void ApplyChatUnreadBadge()
    {
        if (HeaderChatUnreadBadge is null || HeaderChatUnreadText is null)
            return;
        bool panelOpen = _quickFabMenuOpen || _quickFabPanelMode != null;
        // The badge hides for a zero count or while the menu or panel is open. Example: 120 shows
        // "99+".
        if (_chatUnreadCount <= 0 || panelOpen)
        {
            HeaderChatUnreadBadge.Visibility = Visibility.Collapsed;
            return;
        }

        HeaderChatUnreadText.Text = _chatUnreadCount > 99 ? "99+" : _chatUnreadCount.ToString();
        HeaderChatUnreadBadge.Visibility = Visibility.Visible;
    }

    private void OnHeaderQuickFabClick(object sender, RoutedEventArgs e)
    {
        // The header button toggles. A second press closes whatever is open.
        if (_quickFabPanelMode != null || _quickFabMenuOpen)
        {
            CloseQuickFabUi();
            return;
        }

        // Admins open AI first. Other users with Messaging open chat, and anyone else gets
        // nothing.
        if (_session?.User.IsAdmin == true)
            OpenQuickFabPanel("ai");
        else if (_session?.User.Permissions.Messaging == true)
            OpenQuickFabPanel("chat");
    }

    private void SetQuickFabMenuOpen(bool open)
    {
        // Opening the menu drops any open panel. Closing it leaves _quickFabPanelMode unchanged.
        _quickFabMenuOpen = open;
        if (open)
        {
            _quickFabPanelMode = null;
            if (QuickFabPanel is not null)
                QuickFabPanel.Visibility = Visibility.Collapsed;
        }
        if (QuickFabMenu is not null)
            QuickFabMenu.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        SyncQuickFabCanvasVisibility();
        RefreshQuickFabIcon();
        SyncPosBackgroundPause();
    }

    private void OnQuickFabPanelCloseClick(object sender, RoutedEventArgs e) => CloseQuickFabUi();
    private void OnQuickFabTokenClick(object sender, RoutedEventArgs e) => OpenQuickFabPanel("token");
    private void OnQuickFabChatClick(object sender, RoutedEventArgs e) => OpenQuickFabPanel("chat");
    private void OnQuickFabAiClick(object sender, RoutedEventArgs e) => OpenQuickFabPanel("ai");

    private void OpenQuickFabPanel(string mode)
    {
        // Nothing opens if the panel elements are missing. Non-admins cannot open AI.
        if (QuickFabPanel is null || QuickFabContent is null)
            return;
        if (mode == "ai" && _session?.User.IsAdmin != true)
            return;
        _quickFabMenuOpen = false;
        if (QuickFabMenu is not null)
            QuickFabMenu.Visibility = Visibility.Collapsed;
        _quickFabPanelMode = mode;

        QuickFabPanel.Visibility = Visibility.Visible;

        // "token" is switched to "chat" after the panel is made visible, so the stored mode and
        // the content agree.
        if (mode == "token")
        {
            mode = "chat";
            _quickFabPanelMode = mode;
        }

        if (mode == "ai")
        {
            // Views are created lazily and reused. CloseQuickFabUi drops only the chat one.
            _quickFabAiView ??= new QwenTrialModuleView(true);
            QuickFabContent.Content = _quickFabAiView;
        }
        else
        {
            _quickFabChatView ??= new MessagesModuleView(true);
            QuickFabContent.Content = _quickFabChatView;
        }

        // The panel is sized first, then the canvas is shown and positioned, which calls
        // FitQuickFabChrome again with the final layout.
        FitQuickFabChrome();
        SyncQuickFabCanvasVisibility();
        StyleQuickFabTabs();
        RefreshQuickFabIcon();
        SyncPosBackgroundPause();
        if (mode == "chat")
            _ = RefreshChatUnreadAsync();
    }

    private void PositionQuickFabUnderHeader()
    {
        // The host is pinned 16 pixels from the left and 12 below the canvas top, whatever the
        // canvas size.
        if (QuickFabHost is null || QuickFabCanvas is null)
            return;
        FitQuickFabChrome();
        const double margin = 16;
        const double headerGap = 12;
        Canvas.SetLeft(QuickFabHost, margin);
        Canvas.SetTop(QuickFabHost, headerGap);
    }

    private void FitQuickFabChrome()
    {
        // Only a visible panel is resized. Canvas sizes under 80 pixels, such as before layout,
        // are replaced by 900 by 800.
        if (QuickFabPanel is null || QuickFabPanel.Visibility != Visibility.Visible)
            return;
        double canvasH = QuickFabCanvas?.ActualHeight ?? 0;
        double canvasW = QuickFabCanvas?.ActualWidth ?? 0;
        if (canvasH < 80)
            canvasH = 800;
        if (canvasW < 80)
            canvasW = 900;

        const double footerReserve = 28;
        double maxPanel = canvasW - 32;
        // Example: a canvas of 1000 by 700 gives a height of min(720, max(360, 672)) = 672 and a
        // width of min(640, 968) = 640. With a 300-pixel canvas the width is 268, which is raised
        // to the 380 floor.
        var panelH = Math.Min(720, Math.Max(360, canvasH - footerReserve));
        var panelW = Math.Min(640, maxPanel);

        QuickFabPanel!.Height = panelH;
        QuickFabPanel.Width = Math.Max(380, panelW);
    }

    private void StyleQuickFabTabs()
    {
        // Each tab is marked active only when its mode matches exactly.
        StyleQuickFabTab(QuickFabTabAi, _quickFabPanelMode == "ai");
        StyleQuickFabTab(QuickFabTabToken, _quickFabPanelMode == "token");
        StyleQuickFabTab(QuickFabTabChat, _quickFabPanelMode == "chat");
    }

    private static void StyleQuickFabTab(System.Windows.Controls.Button? button, bool active)
    {
        if (button is null) return;
        // New brushes are made on every call, so tab styling never shares a brush instance.
        button.Background = new SolidColorBrush(active ? Colors.White : Color.FromArgb(64, 255, 255, 255));
        button.Foreground = new SolidColorBrush(active ? Color.FromRgb(29, 78, 216) : Colors.White);
        button.BorderThickness = new Thickness(0);
        button.FontWeight = FontWeights.SemiBold;
        button.FontSize = 14;
        button.Padding = new Thickness(16, 0, 16, 0);
    }

    private void OnQuickFabCanvasSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // Repositions only while something is shown, so a hidden canvas ignores resizes.
        if (_quickFabMenuOpen || _quickFabPanelMode != null)
            PositionQuickFabUnderHeader();
    }

    /// <summary>Stok berubah (mis. barang diterima): segarkan katalog kasir dan cache offline-nya.</summary>
    public static async Task NotifyCatalogDirtyAsync()
    {
        // Static, so code outside the window can call it. When the first MainWindow shows the POS,
        // that view syncs its own catalog cache.
        if (Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault() is { ModuleHost.Content: PosModuleView pos })
        {
            await pos.SyncCatalogCacheAsync();
            return;
        }

        // The base cache is refreshed only if it already holds a "produk" or "jasa" catalog.
        // Nothing is fetched for a cache that was never filled.
        if (!PosCatalogCache.HasBaseCatalog("produk") && !PosCatalogCache.HasBaseCatalog("jasa"))
            return;
        try
        {
            await PosCatalogCache.SyncBaseFromServerAsync(
                async (type, ct) => await App.Api.GetPosCatalogAsync(type, null, null, null, false, ct),
                async ct => await App.Api.GetPosFiltersAsync(ct));
        }
        catch (Exception)
        {
            // Cache lama tetap dipakai; kasir bisa sync manual dari Pengaturan.
        }
    }

    /// <summary>Pesan singkat di atas jendela utama (tutup sendiri kalau <paramref name="autoClose"/>).</summary>
    public void ShowNotice(string message, bool autoClose = true)
    {
        // Shown modally, so the caller waits until the notice closes.
        new PosNoticeWindow(this, "Bravatix", message, autoClose).ShowDialog();
    }

    /// <summary>Buka menu dari id modulnya (nama tombol "NavXxx" juga diterima).</summary>
    public void Navigate(string target)
    {
        // The "Nav" prefix check is case-sensitive. Example: "NavPos" becomes "pos". Targets with
        // no matching nav item are ignored.
        var moduleId = (target.StartsWith("Nav", StringComparison.Ordinal) ? target[3..] : target).Trim().ToLowerInvariant();
        var item = FindNavItemByModule(moduleId);
        if (item is null)
            return;
        OpenModule(NativeModuleFactory.Create(item, this) ?? ShellView.ForModule(moduleId, item.Label, _session), item.Label);
    }

    private NavItem? FindNavItemByModule(string moduleId)
    {
        // Nothing is found before a session exists or when it has no divisions.
        var divisions = _session?.Navigation.Divisions;
        if (divisions is null || divisions.Count == 0)
            return null;
        foreach (var division in divisions)
        {
            foreach (var item in division.Items)
            {
                // Divisions and items are searched in session order, and the first item whose
                // resolved id matches, in any case, is returned.
                if (string.Equals(
                    NativeModuleFactory.ResolveModuleId(item),
                    moduleId,
                    StringComparison.OrdinalIgnoreCase))
                    return item;
            }
        }

        return null;
    }
}
