using System.Windows;

namespace Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The update mode only swaps the launcher's file, so no window opens in it.
        if (LauncherUpdateApplier.IsApplyMode(e.Args))
        {
            int exitCode;
            try
            {
                exitCode = LauncherUpdateApplier.Apply(e.Args);
            }
            catch (Exception exception)
            {
                LauncherUpdateApplier.LogFailure(exception);
                exitCode = 1;
            }
            Shutdown(exitCode);
            return;
        }

        LauncherConfiguration.MigrateLegacyInstallation();
        new MainWindow().Show();
    }
}
