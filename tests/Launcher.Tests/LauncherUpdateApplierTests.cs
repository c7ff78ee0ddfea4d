/*
 * Runs LauncherUpdateApplier.Apply on real shell scripts in a temp folder. Prepare stages a new
 * launcher beside an old one and builds the argument list, whose positions are the flag, parent
 * process id, staged path, target path, length and SHA-256. The tests then check whether the
 * target was replaced and started, rolled back, or left alone.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Tests;

[Collection("Environment")]
[UnsupportedOSPlatform("windows")]
public class LauncherUpdateApplierTests
{
    private const string OldLauncher = "#!/bin/sh\nexit 0\n";

    [Fact]
    public void ApplyReplacesAndStartsTargetThatKeepsRunning()
    {
        const string NewLauncher = "#!/bin/sh\ntouch started\nsleep 10\n";
        var (folder, args) = Prepare(NewLauncher);

        Assert.Equal(0, LauncherUpdateApplier.Apply(args));

        Assert.Equal(NewLauncher, File.ReadAllText(args[3]));
        // touch writes relative to the working directory, so this file appearing in the folder
        // shows the new launcher really ran there.
        Assert.True(File.Exists(Path.Combine(folder, "started")));
        Assert.False(File.Exists(args[2]));
        Assert.False(File.Exists(args[3] + ".previous"));
    }

    [Fact]
    public void ApplyRollsBackWhenNewLauncherExitsAtOnce()
    {
        // Exiting at once, with code 3, makes Apply treat the new launcher as failed and restore
        // the old one.
        var (_, args) = Prepare("#!/bin/sh\nexit 3\n");

        Assert.Equal(1, LauncherUpdateApplier.Apply(args));

        Assert.Equal(OldLauncher, File.ReadAllText(args[3]));
        Assert.Contains("rollback", File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteVex", "Launcher", "update-errors.log")));
    }

    [Fact]
    public void ApplyRefusesWrongHashAndArgumentCount()
    {
        var (_, args) = Prepare("#!/bin/sh\nsleep 10\n");
        // A digest of valid length that does not match the staged bytes.
        args[5] = new string('0', 64);

        Assert.Throws<CryptographicException>(() => LauncherUpdateApplier.Apply(args));
        Assert.Equal(OldLauncher, File.ReadAllText(args[3]));
        Assert.Throws<ArgumentException>(() => LauncherUpdateApplier.Apply(args[..5]));
    }

    /// <summary>
    /// Writes the old launcher and a staged script into one temp folder and returns Apply's arguments,
    /// with an exited process as the parent.
    /// </summary>
    private static (string Folder, string[] Args) Prepare(string staged)
    {
        string folder = MigrationTests.PointLocalApplicationDataAtTempFolder();
        string stagedPath = Path.Combine(folder, "Launcher.new");
        string targetPath = Path.Combine(folder, "Launcher");
        File.WriteAllText(stagedPath, staged);
        File.WriteAllText(targetPath, OldLauncher);
        foreach (string path in new[] { stagedPath, targetPath })
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The parent has already exited, so Apply need not wait for it to close.
        using var parent = Process.Start("true");
        parent.WaitForExit();
        // The scripts are ASCII, so string length equals byte length; Convert.ToHexString gives
        // uppercase hex.
        string sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(staged)));
        return (folder, ["--apply-update", parent.Id.ToString(), stagedPath, targetPath, staged.Length.ToString(), sha256]);
    }
}
