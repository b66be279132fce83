/*
 * Builds a two-column profile page in code: a left card with account fields, a password form, a
 * work PIN form and a shared status line, and a right card listing the user's activity for a
 * chosen period. Each save button comes from Action, which disables the button while its async
 * handler runs and sends any exception message to the status line, so the save methods only handle
 * the success path. Activity is fetched when the control loads and again whenever the period
 * changes, and each fetch clears and rebuilds the list. A profile save refreshes the host window's
 * header with the returned user.
 */
using System.Windows;
using System.Windows.Controls;
using Bravatix.Native.Models;

namespace Bravatix.Native.Views;

/// <summary>Profil pengguna: data akun, ganti password, PIN kerja, dan aktivitas.</summary>
public sealed class ProfileModuleView : UserControl
{
    /// <summary>
    /// Host window; it supplies the initial user and the current navigation, and receives the
    /// refreshed header after a profile save.
    /// </summary>
    private readonly MainWindow _host;
    private readonly TextBox _fullName = new();
    private readonly TextBox _username = new();
    private readonly TextBox _email = new();
    private readonly PasswordBox _currentPassword = new();
    private readonly PasswordBox _newPassword = new();
    private readonly PasswordBox _confirmPassword = new();
    private readonly PasswordBox _currentPin = new();
    private readonly PasswordBox _pin = new();
    private readonly PasswordBox _pinConfirm = new();
    /// <summary>
    /// Each item's Tag is the period key sent to the API ("today", "week", "month"); Content is
    /// only the visible label.
    /// </summary>
    private readonly ComboBox _period = new() { Width = 160 };
    private readonly StackPanel _activity = new();
    /// <summary>
    /// One message line shared by all three forms; ShowStatus overwrites it, so only the latest
    /// result stays visible.
    /// </summary>
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public ProfileModuleView(MainWindow host)
    {
        _host = host;
        FontFamily = UiTheme.Font;
        Background = UiTheme.PageBg;

        // Takes the host's user, then the API session user, then a blank payload, so the form
        // still builds when neither source holds a user.
        var user = host.CurrentUser ?? App.Api.CurrentUser ?? new UserPayload();
        _fullName.Text = user.FullName ?? string.Empty;
        _username.Text = user.Username;
        _email.Text = user.Email ?? string.Empty;

        var account = new StackPanel();
        account.Children.Add(Title("Akun"));
        account.Children.Add(Field("Nama lengkap", _fullName));
        account.Children.Add(Field("Username", _username));
        account.Children.Add(Field("Email", _email));
        account.Children.Add(new TextBlock { Text = "Divisi: " + (user.DivisionLabel ?? user.Division ?? "-"), Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 4, 0, 8) });
        account.Children.Add(Action("Simpan profil", SaveProfileAsync, primary: true));

        var password = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        password.Children.Add(Title("Ganti password"));
        password.Children.Add(Field("Password sekarang", _currentPassword));
        password.Children.Add(Field("Password baru", _newPassword));
        password.Children.Add(Field("Ulangi password baru", _confirmPassword));
        password.Children.Add(Action("Simpan password", SavePasswordAsync));

        var pin = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        // The current-PIN field is added only when the user already has a PIN; otherwise
        // _currentPin stays empty and SavePinAsync sends null for it.
        pin.Children.Add(Title(user.HasWorkPin ? "Ganti PIN kerja" : "Buat PIN kerja"));
        if (user.HasWorkPin)
            pin.Children.Add(Field("PIN sekarang", _currentPin));
        pin.Children.Add(Field("PIN baru", _pin));
        pin.Children.Add(Field("Ulangi PIN", _pinConfirm));
        pin.Children.Add(Action("Simpan PIN", SavePinAsync));

        var left = new StackPanel();
        left.Children.Add(account);
        left.Children.Add(password);
        left.Children.Add(pin);
        left.Children.Add(_status);

        _period.Items.Add(new ComboBoxItem { Content = "Hari ini", Tag = "today" });
        _period.Items.Add(new ComboBoxItem { Content = "7 hari", Tag = "week" });
        _period.Items.Add(new ComboBoxItem { Content = "Bulan ini", Tag = "month" });
        // The index is set before SelectionChanged is hooked, so this initial choice does not
        // trigger a fetch; the Loaded handler does the first load.
        _period.SelectedIndex = 0;
        _period.SelectionChanged += async (_, _) => await LoadActivityAsync();

        var right = new StackPanel();
        right.Children.Add(Title("Aktivitas"));
        right.Children.Add(_period);
        right.Children.Add(_activity);

        var grid = new Grid { Margin = new Thickness(20) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var leftCard = UiTheme.Card(left);
        leftCard.Margin = new Thickness(0, 0, 10, 0);
        var rightCard = UiTheme.Card(right);
        Grid.SetColumn(rightCard, 1);
        grid.Children.Add(leftCard);
        grid.Children.Add(rightCard);
        // The ScrollViewer lets the tall left column scroll when the window is shorter than the
        // forms.
        Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Loaded can fire again if the control is re-added to the visual tree, and each time the
        // activity list reloads.
        Loaded += async (_, _) => await LoadActivityAsync();
    }

    private async Task SaveProfileAsync()
    {
        // Name and username are trimmed but the email is sent as typed; any API failure propagates
        // to Action's catch, so the status then shows the error instead.
        var user = await App.Api.UpdateProfileAsync(_fullName.Text.Trim(), _username.Text.Trim(), _email.Text);
        // Wraps the returned user in a new SessionResponse that reuses the host's existing
        // navigation, so only the user part of the header changes.
        _host.RefreshUserHeader(new SessionResponse { User = user, Navigation = _host.CurrentNavigation });
        ShowStatus("Profil tersimpan.", false);
    }

    private async Task SavePasswordAsync()
    {
        // The fields are cleared only after the call succeeds; on failure Action shows the error
        // and the typed values stay for correction.
        await App.Api.UpdatePasswordAsync(_currentPassword.Password, _newPassword.Password, _confirmPassword.Password);
        _currentPassword.Clear();
        _newPassword.Clear();
        _confirmPassword.Clear();
        ShowStatus("Password diganti.", false);
    }

    private async Task SavePinAsync()
    {
        // An empty current-PIN box becomes null, e.g. for a user without a PIN whose field was
        // never shown.
        await App.Api.UpdateWorkPinAsync(_pin.Password, _pinConfirm.Password, currentPin: _currentPin.Password.Length > 0 ? _currentPin.Password : null);
        _currentPin.Clear();
        _pin.Clear();
        _pinConfirm.Clear();
        ShowStatus("PIN kerja tersimpan.", false);
    }

    private async Task LoadActivityAsync()
    {
        // Falls back to "today" when nothing is selected or the Tag is not a string.
        var period = (_period.SelectedItem as ComboBoxItem)?.Tag as string ?? "today";
        // The list is cleared before the request, so it stays empty while the fetch is in
        // progress.
        _activity.Children.Clear();
        try
        {
            var data = await App.Api.GetProfileActivityAsync(period);
            if (data.Items.Count == 0)
            {
                _activity.Children.Add(new TextBlock { Text = "Belum ada aktivitas.", Foreground = UiTheme.TextMuted, Margin = new Thickness(0, 8, 0, 0) });
                return;
            }

            foreach (var item in data.Items)
            {
                var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                row.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.SemiBold, Foreground = UiTheme.TextPrimary, TextWrapping = TextWrapping.Wrap });
                // Joins time label and detail with a middle dot, skipping blank parts: "09:15"
                // with an empty detail gives "09:15" with no separator, and two blanks give "", so
                // no meta line is added.
                var meta = string.Join(" · ", new[] { item.TimeLabel, item.Detail }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (meta.Length > 0)
                    row.Children.Add(new TextBlock { Text = meta, FontSize = 12, Foreground = UiTheme.TextMuted, TextWrapping = TextWrapping.Wrap });
                _activity.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            // Load errors appear inside the activity list in the danger colour, not in the shared
            // status line.
            _activity.Children.Add(new TextBlock { Text = ex.Message, Foreground = UiTheme.Danger, TextWrapping = TextWrapping.Wrap });
        }
    }

    /// <summary>
    /// Creates a themed button whose click runs the given async action with double-click protection
    /// and error reporting.
    /// </summary>
    private Button Action(string text, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        if (primary) UiTheme.ApplyPrimary(button); else UiTheme.ApplySecondary(button);
        button.Click += async (_, _) =>
        {
            // Disabling before the await stops a second submit while the first request is still
            // running.
            button.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                // Runs after both success and failure, so the button never stays disabled.
                button.IsEnabled = true;
            }
        };
        return button;
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        // The error flag chooses only the colour; the text replaces whatever message was shown
        // before.
        _status.Foreground = error ? UiTheme.Danger : UiTheme.TextMuted;
    }

    private static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        Foreground = UiTheme.TextTitle,
        Margin = new Thickness(0, 0, 0, 8),
    };

    /// <summary>
    /// Sets margin and padding on the passed control itself, then stacks a small muted label above
    /// it.
    /// </summary>
    private static StackPanel Field(string label, Control input)
    {
        input.Margin = new Thickness(0, 2, 0, 6);
        input.Padding = new Thickness(6, 4, 6, 4);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = UiTheme.TextMuted });
        panel.Children.Add(input);
        return panel;
    }
}
