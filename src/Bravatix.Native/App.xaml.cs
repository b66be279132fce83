using System.Windows;
using Velopack;
using Bravatix.Native.Services;
using Bravatix.Native.Views;

namespace Bravatix.Native;

public partial class App : Application
{
    /// <summary>Local settings: the server address (changeable by the user) and the window title.</summary>
    public static AppSettings Settings { get; private set; } = AppSettings.Load();

    /// <summary>Per-user preferences saved with the settings (e.g. the marketing niche note).</summary>
    public static AppSettings Config => Settings;

    /// <summary>The client for the Bravatix server; <see cref="LoginWindow"/> replaces it on login.</summary>
    public static NativeApiClient Api { get; set; } = new(Settings.ServerUrl);

    /// <summary>The saved login in %APPDATA%/BravatixNative/session.json.</summary>
    public static SessionStore Session { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        VelopackApp.Build().Run();
        base.OnStartup(e);
        var saved = Session.Load();
        if (saved is not null && !string.IsNullOrWhiteSpace(saved.Token))
        {
            Api = new NativeApiClient(string.IsNullOrWhiteSpace(saved.ServerUrl) ? Settings.ServerUrl : saved.ServerUrl);
            Api.SetToken(saved.Token);
            new MainWindow().Show();
            return;
        }

        new LoginWindow().Show();
    }
}
