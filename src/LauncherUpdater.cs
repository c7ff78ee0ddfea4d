using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Launcher;

/// <summary>
/// Checks the signed update manifest, stages a newer launcher beside the running one and hands
/// over to --apply-update.
/// </summary>
internal static class LauncherUpdater
{
    private const int MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Returns the manifest when it is signed and names a newer version, else null.
    /// </summary>
    public static async Task<LauncherUpdateManifest?> CheckAsync(Uri manifestUri, Version currentVersion, CancellationToken cancellationToken = default)
    {
        using var limited = await NewsFeedService.ReadBoundedAsync(manifestUri, MaxManifestBytes, "Launcher update manifest", cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<LauncherUpdateManifest>(
                           limited,
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                           cancellationToken)
                       ?? throw new InvalidDataException("Launcher update manifest is invalid.");
        if (manifest.SchemaVersion != 1)
            throw new InvalidDataException("Launcher update manifest schema is unsupported.");
        LauncherTrust.VerifySignature(manifest.CreateSigningPayload(), manifest.Signature, "Launcher update manifest");

        return Version.Parse(manifest.Version) > currentVersion ? manifest : null;
    }

    /// <summary>
    /// Stages the new launcher in the target's folder, as LauncherUpdateApplier.Apply requires.
    /// </summary>
    public static async Task<PreparedLauncherUpdate> DownloadAsync(LauncherUpdateManifest manifest, string targetPath, CancellationToken cancellationToken = default)
    {
        var stagedPath = Path.GetFullPath(targetPath) + ".update";
        await ClientPatcher.DownloadCheckedAsync(new Uri(manifest.Url), stagedPath, manifest.Length, manifest.Sha256, null, cancellationToken);
        return new PreparedLauncherUpdate(Version.Parse(manifest.Version), stagedPath, manifest.Length, manifest.Sha256);
    }

    /// <summary>
    /// Starts targetPath in apply mode, with the arguments in the order Apply reads them.
    /// </summary>
    public static void StartApply(PreparedLauncherUpdate update, string targetPath)
    {
        var startInfo = new ProcessStartInfo(targetPath)
        {
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(targetPath)),
            ArgumentList =
            {
                "--apply-update",
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                update.StagedPath,
                targetPath,
                update.Length.ToString(CultureInfo.InvariantCulture),
                update.Sha256
            }
        };
        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException("Launcher update could not be started.");
    }
}
