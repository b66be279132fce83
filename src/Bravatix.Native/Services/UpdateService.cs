using Velopack;

namespace Bravatix.Native.Services;

/// <summary>Velopack updates: an update that was already downloaded is installed when the app exits.</summary>
public static class UpdateService
{
    public static void ApplyPendingOnExit()
    {
        try
        {
            var manager = new UpdateManager(AppContext.BaseDirectory);
            if (manager.IsInstalled && manager.UpdatePendingRestart is { } pending)
                manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
        }
        catch (Exception)
        {
            // Not installed through Velopack (e.g. run from the build folder): nothing to apply.
        }
    }
}
