/*
 * Runs a frameless login window: it fills in the last saved username, plays entrance and looping
 * background animations, checks the typed credentials and signs in through NativeApiClient. A
 * successful login saves the session, fades the window out, opens MainWindow with the login result
 * and closes this window. A failure shows an animated error instead. The password lives in two
 * controls, a masked PasswordBox and a plain TextBox, and _passwordVisible says which one holds
 * the current value. _busy blocks a second login while one is running, and the stored storyboards
 * are stopped when the window closes.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

/// <summary>
/// Full-screen login in the spirit of high-end motion-design studios: the brand
/// image is the stage (slow cinematic push-in + glow orbs drifting around it),
/// the form is an inset card with pill fields, and everything is staged with
/// fluid, EaseOutQuint motion. Frameless window — the canvas is the art.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// True while the plain PasswordRevealBox is shown. In that state it, not PasswordBox, holds
    /// the password that counts.
    /// </summary>
    private bool _passwordVisible;
    /// <summary>
    /// Set only through SetBusy. It stays true from validation passing until the login attempt
    /// ends, so Enter presses and clicks during a request are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The running spinner rotation, kept so SetBusy and OnClosed can stop it.
    /// </summary>
    private Storyboard? _spinnerBoard;
    /// <summary>
    /// The endless background motion, kept so PlayExitAsync can pause it and OnClosed can stop it.
    /// </summary>
    private Storyboard? _ambientBoard;

    public LoginWindow()
    {
        InitializeComponent();
        // Hooks the window into WindowWorkArea before any layout or animation runs.
        WindowWorkArea.Attach(this);
        BrandVersionText.Text = "v" + CurrentVersion();
        PrefillLastUsername();
    }

    private static string CurrentVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    private void PrefillLastUsername()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BravatixNative", "session.json");
            if (!File.Exists(path)) return;
            // A missing file returns early. Invalid JSON, a non-string Username or a read error
            // all throw into the empty catch, which leaves the username box unchanged.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // Accepts either capitalisation of the property, whichever is found first. A blank
            // value is ignored and any other value is trimmed.
            if (doc.RootElement.TryGetProperty("Username", out var u) ||
                doc.RootElement.TryGetProperty("username", out u))
            {
                var value = u.GetString();
                if (!string.IsNullOrWhiteSpace(value)) UsernameBox.Text = value.Trim();
            }
        }
        catch
        {
            // Best effort only.
        }
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        PlayEntrance();
        StartAmbientMotion();

        // Focus is queued at Input priority so it runs after the current Loaded work, once the
        // controls can take focus. A prefilled username sends the cursor straight to the password.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            if (string.IsNullOrWhiteSpace(UsernameBox.Text))
            {
                UsernameBox.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }
        }));
    }

    // ---------------------------------------------------------------- motion

    private void PlayEntrance()
    {
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };

        // Brand copy and form card lift up into place.
        var storyboard = new Storyboard();
        // The window fades in over 520 ms. The brand copy starts 120 ms later and the card 180 ms
        // later, so the pieces arrive in sequence.
        storyboard.Children.Add(Fade(this, 0, 1, 520, 0, ease));
        storyboard.Children.Add(Fade(BrandCopy, 0, 1, 700, 120, ease));
        storyboard.Children.Add(SlideY(BrandCopy, 18, 0, 760, 120, ease));
        storyboard.Children.Add(Fade(FormCard, 0, 1, 720, 180, ease));
        storyboard.Children.Add(DoubleAnim(FormSlide, TranslateTransform.YProperty, 22, 0, 780, 180, ease));
        // The storyboard ends when its longest child ends (180 + 780 = 960 ms). By then
        // FormSlide.Y is back at 0, which is exactly where the float loop starts, so there is no
        // jump.
        storyboard.Completed += (_, _) => StartFormFloat();
        storyboard.Begin();
    }

    /// <summary>
    /// Continuous ambient life: the image breathes and pans while two glow
    /// orbs drift on independent slow loops behind it.
    /// </summary>
    private void StartAmbientMotion()
    {
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // AutoReverse and Forever apply to the whole board, whose length is its longest child
        // (26000 ms). Shorter children hold their end value until then, and the whole board then
        // plays backward, so every drift shares one 26-second cycle.
        _ambientBoard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };

        // X and Y scale share one range and duration so the image grows evenly. It never goes
        // below 1.08 while it pans.
        _ambientBoard.Children.Add(DoubleAnim(HeroScale, ScaleTransform.ScaleXProperty, 1.08, 1.14, 18000, 0, ease));
        _ambientBoard.Children.Add(DoubleAnim(HeroScale, ScaleTransform.ScaleYProperty, 1.08, 1.14, 18000, 0, ease));
        _ambientBoard.Children.Add(DoubleAnim(HeroPan, TranslateTransform.XProperty, 0, -18, 22000, 0, ease));
        _ambientBoard.Children.Add(DoubleAnim(HeroPan, TranslateTransform.YProperty, 0, 10, 26000, 0, ease));

        _ambientBoard.Children.Add(DoubleAnim(OrbAPan, TranslateTransform.XProperty, 0, 28, 14000, 0, ease));
        _ambientBoard.Children.Add(DoubleAnim(OrbAPan, TranslateTransform.YProperty, 0, -22, 16000, 0, ease));
        _ambientBoard.Children.Add(DoubleAnim(OrbBPan, TranslateTransform.XProperty, 0, -24, 17000, 0, ease));
        _ambientBoard.Children.Add(DoubleAnim(OrbBPan, TranslateTransform.YProperty, 0, 18, 15000, 0, ease));

        _ambientBoard.Begin();
    }

    private void StartFormFloat()
    {
        var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        // Bobs the card 7 pixels up and back forever. This loop runs until PlayExitAsync takes
        // over the same property.
        storyboard.Children.Add(DoubleAnim(FormSlide, TranslateTransform.YProperty, 0, -7, 5200, 0, new SineEase { EasingMode = EasingMode.EaseInOut }));
        storyboard.Begin();
    }

    /// <summary>Soft cyan focus glow on the active card shell.</summary>
    private void OnFieldShellGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Wired to Border shells; any other sender is ignored. The glow colour matches the border
        // colour.
        if (sender is not Border shell) return;
        shell.BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233));
        shell.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 14,
            ShadowDepth = 0,
            Opacity = 0.32,
            Color = Color.FromRgb(14, 165, 233),
        };
    }

    private void OnFieldShellLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving between two controls inside the same shell, such as the password box and
        // its toggle, keeps the highlight. Only leaving the shell entirely restores the plain
        // border and drops the glow.
        if (sender is not Border shell || shell.IsKeyboardFocusWithin) return;
        shell.BorderBrush = new SolidColorBrush(Color.FromArgb(0xD0, 0xE2, 0xE8, 0xF0));
        shell.Effect = null;
    }

    private void OnTogglePasswordClick(object sender, RoutedEventArgs e)
    {
        _passwordVisible = !_passwordVisible;

        // The text is copied into the box about to appear, so switching never loses what was
        // typed.
        if (_passwordVisible)
        {
            PasswordRevealBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordRevealBox.Visibility = Visibility.Visible;
            TogglePasswordBtn.Content = "tutup";
            TogglePasswordBtn.ToolTip = "Sembunyikan password";
            PasswordRevealBox.Focus();
            // After focusing, the caret is put at the end so typing continues after the existing
            // text.
            PasswordRevealBox.CaretIndex = PasswordRevealBox.Text.Length;
        }
        else
        {
            PasswordBox.Password = PasswordRevealBox.Text;
            PasswordRevealBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            TogglePasswordBtn.Content = "lihat";
            TogglePasswordBtn.ToolTip = "Tampilkan password";
            PasswordBox.Focus();
        }
    }

    /// <summary>
    /// Reads whichever box is visible, matching the meaning of _passwordVisible.
    /// </summary>
    private string CurrentPassword() =>
        _passwordVisible ? PasswordRevealBox.Text : PasswordBox.Password;

    private void OnFormCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that land in a text box, password box or button go on normally.
        if (e.OriginalSource is DependencyObject source &&
            (FindAncestor<TextBox>(source) is not null ||
             FindAncestor<PasswordBox>(source) is not null ||
             FindAncestor<Button>(source) is not null))
        {
            return;
        }

        // Any other press on the card is marked handled, so bubbling handlers that ignore handled
        // events, such as the window drag, never see it.
        e.Handled = true;
    }

    /// <summary>
    /// Drag the (frameless) window from anywhere outside the form card and its
    /// inputs; double-click toggles maximize. Presses on the form card itself
    /// are swallowed by OnFormCardMouseDown.
    /// </summary>
    private void OnBrandDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source &&
            (FindAncestor<TextBox>(source) is not null ||
             FindAncestor<PasswordBox>(source) is not null ||
             FindAncestor<Button>(source) is not null ||
             FindAncestor(source, FormCard)))
        {
            return;
        }

        // A double-click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button is no longer down. That throw is swallowed, so
            // the press just does nothing.
            try { DragMove(); }
            catch { /* fine */ }
        }
    }

    /// <summary>
    /// Walks up the visual tree from current. It returns true if target is current itself or any of
    /// its parents.
    /// </summary>
    private static bool FindAncestor(DependencyObject? current, DependencyObject target)
    {
        while (current is not null)
        {
            if (ReferenceEquals(current, target)) return true;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Returns the nearest element of type T, starting with current itself, or null at the tree
    /// root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match) return match;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    private async void OnLoginClick(object sender, RoutedEventArgs e) => await TryLoginAsync();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !_busy)
        {
            // The task is discarded, but TryLoginAsync catches its own failures. Enter is not
            // marked handled, so base.OnKeyDown still runs.
            _ = TryLoginAsync();
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes the whole application, not just this window.
            Application.Current.Shutdown();
        }

        base.OnKeyDown(e);
    }

    private async Task TryLoginAsync()
    {
        if (_busy)
        {
            return;
        }

        HideError();
        // Both boxes are made equal before reading, so the value read matches whichever box the
        // user last typed in.
        SyncPasswordFields();

        // The username is trimmed, so "  alice " is sent as "alice". The password is sent exactly
        // as typed and is rejected only when it is empty or whitespace.
        var username = UsernameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            ShowError("Username wajib diisi.");
            UsernameBox.Focus();
            return;
        }

        var password = CurrentPassword();
        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError("Password wajib diisi.");
            if (_passwordVisible)
            {
                PasswordRevealBox.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }
            return;
        }

        SetBusy(true);

        try
        {
            var serverUrl = App.Settings.ServerUrl;
            // A new client is built on every attempt from the current ServerUrl and published as
            // App.Api for later windows.
            App.Api = new NativeApiClient(serverUrl);
            var result = await App.Api.LoginAsync(username, password);
            // The session is saved before the exit animation, so it is stored even if opening
            // MainWindow fails afterwards.
            App.Session.Save(result.Token, serverUrl, result.User.Username, new SessionResponse
            {
                User = result.User,
                Navigation = result.Navigation,
            });
            await PlayExitAsync();

            // MainWindow is shown before this window closes, so at least one window stays open.
            var main = new MainWindow(result);
            main.Show();
            Close();
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            // Connection failures and timeouts get a network hint placed before the original
            // message. Other errors show their message unchanged.
            if (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                message = "Tidak bisa terhubung ke server. Periksa jaringan, lalu coba lagi.\n\n" + message;
            }

            ShowError(message);
        }
        finally
        {
            // Runs on success, validation already passed, or failure, so the form is always
            // re-enabled and the spinner stopped.
            SetBusy(false);
        }
    }

    private void SyncPasswordFields()
    {
        if (_passwordVisible)
        {
            PasswordBox.Password = PasswordRevealBox.Text;
        }
        else
        {
            PasswordRevealBox.Text = PasswordBox.Password;
        }
    }

    /// <summary>Swap the button label for an inline spinner — no extra results UI.</summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        UsernameBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        PasswordRevealBox.IsEnabled = !busy;
        TogglePasswordBtn.IsEnabled = !busy;
        LoginIdleContent.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        LoginBusyContent.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // Any earlier spinner is stopped first, so repeated calls never leave two rotations
        // running.
        _spinnerBoard?.Stop();

        if (busy)
        {
            _spinnerBoard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // One full turn every 750 ms. It targets the Angle of the RotateTransform named
            // BusySpinner.
            var spin = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(750))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(spin, BusySpinner);
            Storyboard.SetTargetProperty(spin, new PropertyPath(RotateTransform.AngleProperty));
            _spinnerBoard.Children.Add(spin);
            _spinnerBoard.Begin();
        }
    }

    /// <summary>Ambient life pauses, the window fades while the card sinks out.</summary>
    private async Task PlayExitAsync()
    {
        // Only paused, so OnClosed can still stop it.
        _ambientBoard?.Pause();
        var tcs = new TaskCompletionSource();
        var storyboard = new Storyboard();
        // TrySetResult ignores a second Completed signal, and awaiting the task holds the login
        // flow until the fade ends.
        storyboard.Completed += (_, _) => tcs.TrySetResult();

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        // Fades from the current opacity and slides from the card's current float position, so the
        // exit starts wherever the loops left off. Begin replaces the float animation on
        // FormSlide.Y.
        storyboard.Children.Add(Fade(this, Opacity, 0, 260, 0, ease));
        storyboard.Children.Add(DoubleAnim(FormSlide, TranslateTransform.YProperty, FormSlide.Y, 14, 260, 0, ease));
        storyboard.Begin();

        await tcs.Task;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorHost.Visibility = Visibility.Visible;

        // Fade in cleanly, then a single dampened shake — no other animation fights it.
        ErrorHost.Opacity = 0;
        var storyboard = new Storyboard();
        storyboard.Children.Add(Fade(ErrorHost, 0, 1, 180, 0, new CubicEase { EasingMode = EasingMode.EaseOut }));

        var shake = new DoubleAnimationUsingKeyFrames();
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // The shake swings -7, +7, -5, +5 pixels at 50 ms steps and settles at 0 by 260 ms, well
        // after the 180 ms fade.
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(-7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(50))));
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(-5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(5, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
        shake.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));
        Storyboard.SetTarget(shake, ErrorShake);
        Storyboard.SetTargetProperty(shake, new PropertyPath(TranslateTransform.XProperty));

        storyboard.Children.Add(shake);
        storyboard.Begin();
    }

    private void HideError()
    {
        // Collapsed rather than hidden, so the error takes no space until ShowError runs.
        ErrorHost.Visibility = Visibility.Collapsed;
        ErrorText.Text = string.Empty;
    }

    /// <summary>
    /// Animates Opacity on any UIElement, including the window itself. delayMs becomes BeginTime
    /// inside the parent storyboard.
    /// </summary>
    private static DoubleAnimation Fade(UIElement target, double from, double to, double ms, double delayMs, IEasingFunction ease)
    {
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = ease,
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
        return anim;
    }

    /// <summary>
    /// Slide Y without changing layout flow (transforms run on the UI-only pass).
    /// </summary>
    private static DoubleAnimation SlideY(UIElement target, double from, double to, double ms, double delayMs, IEasingFunction ease)
    {
        // The target's existing TranslateTransform is reused. A missing one, a frozen one or any
        // other transform type is replaced with a new TranslateTransform starting at from.
        var transform = target.RenderTransform as TranslateTransform;
        if (transform is null || transform.IsFrozen)
        {
            transform = new TranslateTransform(0, from);
            target.RenderTransform = transform;
        }

        return DoubleAnim(transform, TranslateTransform.YProperty, from, to, ms, delayMs, ease);
    }

    /// <summary>
    /// Targets the Animatable object directly rather than by name, so transforms declared in markup
    /// can be animated without a name scope.
    /// </summary>
    private static DoubleAnimation DoubleAnim(Animatable target, DependencyProperty property, double from, double to, double ms, double delayMs, IEasingFunction ease)
    {
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = ease,
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, new PropertyPath(property));
        return anim;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Both repeating boards are stopped so nothing keeps animating the closed window.
        _ambientBoard?.Stop();
        _spinnerBoard?.Stop();
        base.OnClosed(e);
    }
}
