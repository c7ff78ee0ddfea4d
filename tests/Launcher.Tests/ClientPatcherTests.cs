/*
 * Drives ClientPatcher end to end against a StubServer: the constructor points the launcher's base
 * URI at the stub and its data folder at a fresh temp folder, and each test calls PatchAsync once
 * or twice, then checks the files on disk, the install receipt, the stub's request log and the
 * progress reports. A second PatchAsync call sees only what the first left on disk, so the receipt
 * written by the first run decides how much the second run verifies.
 */
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Tests;

/// <summary>
/// Shares a collection with the other tests that set process-wide environment variables, so xUnit
/// runs them one at a time instead of letting them overwrite each other's settings.
/// </summary>
[Collection("Environment")]
public class ClientPatcherTests : IDisposable
{
    private readonly StubServer _server = new();
    private readonly string _gameFile;

    public ClientPatcherTests()
    {
        // The window's own addresses: the stub server through LAUNCHER_BASE_URI, the client folder under a temp folder.
        _server.AddCdnStub();
        Environment.SetEnvironmentVariable("LAUNCHER_BASE_URI", _server.BaseUri.ToString());
        MigrationTests.PointLocalApplicationDataAtTempFolder();
        // Read only after both variables are set, because ClientRoot resolves from the data
        // folder; xUnit builds a new instance per test, so every test gets its own folder and
        // server.
        _gameFile = Path.Combine(LauncherConfiguration.ClientRoot, "data", "game.dat");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task FirstRunDownloadsEveryFileAndWritesMatchingReceipt()
    {
        var log = new ProgressLog();

        await PatchAsync(log);

        Assert.Equal(_server.Files["files/game.dat"], File.ReadAllBytes(_gameFile));
        Assert.Equal(_server.Files["files/settings.ini"], File.ReadAllBytes(Path.Combine(LauncherConfiguration.ClientRoot, "settings.ini")));
        var receipt = InstallReceipt.TryRead(ReceiptPath)!;
        Assert.Equal((42, "live", "1.4.2", Convert.ToHexString(SHA256.HashData(_server.Files["manifest.json"]))),
            (receipt.BuildNumber, receipt.Channel, receipt.GameVersion, receipt.ManifestSha256));
        // The last report closes the run at 100 percent with both served files counted.
        Assert.Equal((100, 2, 2), (log[^1].TotalPercent, log[^1].FilesDone, log[^1].FilesTotal));
        Assert.Contains(log, report => report.BytesTotal == 79 && report.BytesDone == 79);
    }

    [Fact]
    public async Task RecentReceiptChecksLengthsOnly()
    {
        await PatchAsync();
        // Zeros with the same length as the served game.dat: a length-only check passes them,
        // while the appended text changes settings.ini's length, so only that file is fetched
        // again.
        File.WriteAllBytes(_gameFile, new byte[79]);
        File.AppendAllText(Path.Combine(LauncherConfiguration.ClientRoot, "settings.ini"), "longer");
        int before = _server.Requests.Count;

        await PatchAsync();

        // The manifest is fetched on every run; Skip drops the first run's requests.
        Assert.Equal(["manifest.json", "files/settings.ini"], _server.Requests.Skip(before));
        Assert.Equal(new byte[79], File.ReadAllBytes(_gameFile));
    }

    [Fact]
    public async Task ReceiptOlderThanSevenDaysHashesEveryFile()
    {
        await PatchAsync();
        File.WriteAllBytes(_gameFile, new byte[79]);
        // Eight days back puts the last full verification outside the seven-day window, which
        // forces every file to be hashed.
        var old = InstallReceipt.TryRead(ReceiptPath)! with { LastFullVerificationUtcTicks = DateTime.UtcNow.AddDays(-8).Ticks };
        old.WriteAtomically(ReceiptPath);

        await PatchAsync();

        Assert.Equal(_server.Files["files/game.dat"], File.ReadAllBytes(_gameFile));
        Assert.True(InstallReceipt.TryRead(ReceiptPath)!.LastFullVerificationUtcTicks > DateTime.UtcNow.AddMinutes(-1).Ticks);
    }

    [Fact]
    public async Task ServedFileWithWrongHashIsRefusedAndNotKept()
    {
        // Same length as the served game.dat, so only the hash check can catch it.
        _server.Files["files/game.dat"] = new byte[79];

        await Assert.ThrowsAsync<CryptographicException>(() => PatchAsync());

        // No partly downloaded or temporary file may remain in the data folder after the refusal.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(_gameFile)!));
    }

    [Fact]
    public async Task OtherSchemaVersionAndPathOutsideClientFolderAreRefused()
    {
        string manifest = Encoding.UTF8.GetString(_server.Files["manifest.json"]);

        // Replace relies on the manifest's exact spacing; if the text is not found, the manifest
        // stays valid and no exception is thrown.
        _server.Files["manifest.json"] = Encoding.UTF8.GetBytes(manifest.Replace("\"schemaVersion\": 1", "\"schemaVersion\": 2"));
        await Assert.ThrowsAsync<InvalidDataException>(() => PatchAsync());

        _server.Files["manifest.json"] = Encoding.UTF8.GetBytes(manifest.Replace("\"data/game.dat\"", "\"../game.dat\""));
        await Assert.ThrowsAsync<InvalidDataException>(() => PatchAsync());
        Assert.False(File.Exists(Path.Combine(LauncherConfiguration.ClientRoot, "..", "game.dat")));
    }

    private static string ReceiptPath => Path.Combine(LauncherConfiguration.ClientRoot, "install.receipt");

    // The window's own call.
    private static Task PatchAsync(IProgress<PatchProgress>? progress = null) =>
        new ClientPatcher(LauncherConfiguration.ManifestUri, LauncherConfiguration.ClientRoot).PatchAsync(progress ?? new ProgressLog());

    /// <summary>
    /// Keeps every report in order, on the reporting thread.
    /// </summary>
    private sealed class ProgressLog : List<PatchProgress>, IProgress<PatchProgress>
    {
        /// <summary>
        /// Adds synchronously instead of posting through a SynchronizationContext as
        /// Progress&lt;T&gt; does, so the log is complete and in order once PatchAsync returns.
        /// </summary>
        public void Report(PatchProgress value) => Add(value);
    }
}
