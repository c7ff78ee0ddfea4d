/*
 * Exercises LauncherUpdater's three steps: CheckAsync fetches and verifies a signed update
 * manifest, DownloadAsync stages the file beside the target and checks it against the manifest,
 * and StartApply starts a process with the arguments the applier expects. The staged script writes
 * whatever arguments it receives to a file in its working directory, which lets the test read back
 * exactly what StartApply passed.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Launcher.Tests;

public class LauncherUpdaterTests
{
    private static readonly byte[] NewLauncher = "#!/bin/sh\necho \"$@\" > arguments\n"u8.ToArray();

    [Fact]
    public async Task UnsignedMalformedWronglySignedAndOtherSchemaManifestsAreRefused()
    {
        using var server = new StubServer();
        // A freshly generated key, so its signature is well formed but made with the wrong key.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string wrongSignature = Convert.ToBase64String(
            otherKey.SignData(Manifest(server["launcher"]).CreateSigningPayload(), HashAlgorithmName.SHA256));
        server.Files["unsigned.json"] = JsonSerializer.SerializeToUtf8Bytes(Manifest(server["launcher"]));
        server.Files["malformed.json"] = JsonSerializer.SerializeToUtf8Bytes(Manifest(server["launcher"], "not base64!"));
        server.Files["wrong.json"] = JsonSerializer.SerializeToUtf8Bytes(Manifest(server["launcher"], wrongSignature));
        // Also carries the wrong signature, yet is expected to fail with InvalidDataException, so
        // the schema version is checked before the signature.
        server.Files["v2.json"] = JsonSerializer.SerializeToUtf8Bytes(Manifest(server["launcher"], wrongSignature, schemaVersion: 2));

        foreach (string name in new[] { "unsigned.json", "malformed.json", "wrong.json" })
            await Assert.ThrowsAsync<CryptographicException>(() => LauncherUpdater.CheckAsync(server[name], new Version(1, 0)));
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdater.CheckAsync(server["v2.json"], new Version(1, 0)));
    }

    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task DownloadStagesBesideTargetAndStartApplyHandsItsArgumentsOver()
    {
        using var server = new StubServer();
        server.Files["launcher"] = NewLauncher;
        var manifest = Manifest(server["launcher"]);
        string folder = Directory.CreateTempSubdirectory().FullName;
        string target = Path.Combine(folder, "Launcher");
        File.WriteAllBytes(target, NewLauncher);
        File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // An unsigned manifest is accepted here, so the signature is not checked by DownloadAsync.
        var update = await LauncherUpdater.DownloadAsync(manifest, target);

        // The staged path is the target path plus .update, and the version string 9.0.0 parses to
        // Version(9, 0, 0).
        Assert.Equal(new PreparedLauncherUpdate(new Version(9, 0, 0), target + ".update", NewLauncher.Length, manifest.Sha256), update);
        Assert.Equal(NewLauncher, File.ReadAllBytes(update.StagedPath));

        LauncherUpdater.StartApply(update, target);

        string arguments = Path.Combine(folder, "arguments");
        // Polls up to 100 times at 50 ms, about five seconds, for the started script to write its
        // arguments.
        for (int wait = 0; wait < 100 && !File.Exists(arguments); wait++)
            await Task.Delay(50);
        // echo joins the arguments with spaces and ends with a newline; the parent id is this test
        // process.
        Assert.Equal($"--apply-update {Environment.ProcessId} {update.StagedPath} {target} {NewLauncher.Length} {manifest.Sha256}\n",
            File.ReadAllText(arguments));
    }

    [Fact]
    public async Task DownloadWithOtherHashLeavesNoStagedFile()
    {
        using var server = new StubServer();
        // Zeros of the right length, so the length check passes and the hash check must refuse.
        server.Files["launcher"] = new byte[NewLauncher.Length];
        string target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Launcher");

        await Assert.ThrowsAsync<CryptographicException>(() => LauncherUpdater.DownloadAsync(Manifest(server["launcher"]), target));

        Assert.False(File.Exists(target + ".update"));
    }

    /// <summary>
    /// Length and Sha256 always describe NewLauncher whatever the URL serves; the default empty
    /// signature stands for an unsigned manifest.
    /// </summary>
    private static LauncherUpdateManifest Manifest(Uri url, string signature = "", int schemaVersion = 1) => new()
    {
        SchemaVersion = schemaVersion,
        Channel = "live",
        Version = "9.0.0",
        Url = url.ToString(),
        Length = NewLauncher.Length,
        Sha256 = Convert.ToHexString(SHA256.HashData(NewLauncher)),
        PublishedAtUtc = "2026-12-01T00:00:00Z",
        Signature = signature
    };
}
