/*
 * Checks LauncherConfiguration.MigrateLegacyInstallation with the data folder pointed at a temp
 * folder: the legacy client and launcher folders move to the new root, unless a client already
 * exists there.
 */
namespace Launcher.Tests;

[Collection("Environment")]
public class MigrationTests
{
    [Fact]
    public void OldClientAndLauncherMoveToNewRoot()
    {
        string data = PointLocalApplicationDataAtTempFolder();
        Directory.CreateDirectory(Path.Combine(data, "TorneVio", "Client"));
        File.WriteAllText(Path.Combine(data, "TorneVio", "Client", "game.dat"), "client");
        Directory.CreateDirectory(Path.Combine(data, "TorneVio", "Launcher"));

        LauncherConfiguration.MigrateLegacyInstallation();

        // The file's contents show the client folder was moved, not recreated empty.
        Assert.Equal("client", File.ReadAllText(Path.Combine(LauncherConfiguration.ClientRoot, "game.dat")));
        Assert.True(Directory.Exists(Path.Combine(data, "RalteVex", "Launcher")));
        Assert.False(Directory.Exists(Path.Combine(data, "TorneVio", "Client")));
        Assert.False(Directory.Exists(Path.Combine(data, "TorneVio", "Launcher")));
    }

    [Fact]
    public void NothingMovesWhenNewClientExists()
    {
        string data = PointLocalApplicationDataAtTempFolder();
        Directory.CreateDirectory(Path.Combine(data, "TorneVio", "Client"));
        Directory.CreateDirectory(Path.Combine(data, "TorneVio", "Launcher"));
        // An existing new client is enough to stop the whole migration, the launcher folder
        // included.
        Directory.CreateDirectory(LauncherConfiguration.ClientRoot);

        LauncherConfiguration.MigrateLegacyInstallation();

        Assert.True(Directory.Exists(Path.Combine(data, "TorneVio", "Client")));
        Assert.True(Directory.Exists(Path.Combine(data, "TorneVio", "Launcher")));
        Assert.False(Directory.Exists(Path.Combine(data, "RalteVex", "Launcher")));
    }

    /// <summary>
    /// On Linux, LocalApplicationData is XDG_DATA_HOME.
    /// </summary>
    internal static string PointLocalApplicationDataAtTempFolder()
    {
        // A fresh folder per call, so each test starts from an empty data folder; the path is
        // returned so callers can build expected paths under it.
        string data = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        return data;
    }
}
