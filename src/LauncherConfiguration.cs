/*
 * Resolves the launcher's server addresses and local client folder, and moves an install from the
 * older folder name to the current one. Each Uri property reads LAUNCHER_BASE_URI on every access;
 * when it is set, the property's file name is resolved against it instead of using the built-in
 * address.
 */
using System;
using System.IO;

namespace Launcher;

internal static class LauncherConfiguration
{
    private static readonly Uri ProductionManifestUri = new("https://cdn.game-launcher.example/launcher/live/manifest.json");
    private static readonly Uri ProductionUpdateManifestUri = new("https://cdn.game-launcher.example/launcher/live/update.json");

    private static readonly Uri ProductionNewsFeedUri =
        new("https://game-launcher.example/launcher/news.json");

    /// <summary>
    /// Resolution follows Uri rules. A base whose path ends in /live/ yields /live/manifest.json,
    /// but /live without the trailing slash yields /manifest.json. A base that is not an absolute
    /// URI throws UriFormatException on each access.
    /// </summary>
    public static Uri ManifestUri => FromBaseUri("manifest.json") ?? ProductionManifestUri;
    public static Uri UpdateManifestUri => FromBaseUri("update.json") ?? ProductionUpdateManifestUri;
    public static string ClientRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalteVex", "Client");

    public static Uri NewsFeedUri => FromBaseUri("news.json") ?? ProductionNewsFeedUri;

    /// <summary>
    /// LAUNCHER_BASE_URI, when set, points the launcher at other servers, such as the local stand-in.
    /// </summary>
    private static Uri? FromBaseUri(string fileName) =>
        Environment.GetEnvironmentVariable("LAUNCHER_BASE_URI") is { Length: > 0 } baseUri
            ? new Uri(new Uri(baseUri), fileName)
            : null;

    public static void MigrateLegacyInstallation()
    {
        string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string oldRoot = Path.Combine(applicationData, "TorneVio");
        string newRoot = Path.Combine(applicationData, "RalteVex");
        string oldClient = Path.Combine(oldRoot, "Client");
        string newClient = Path.Combine(newRoot, "Client");

        // Skipped when there is no old client or the new client already exists, so an existing new
        // install is never overwritten.
        if (!Directory.Exists(oldClient) || Directory.Exists(newClient))
            return;

        // Directory.Move needs the destination's parent folder to exist.
        Directory.CreateDirectory(newRoot);
        Directory.Move(oldClient, newClient);

        string oldLauncher = Path.Combine(oldRoot, "Launcher");
        string newLauncher = Path.Combine(newRoot, "Launcher");
        if (Directory.Exists(oldLauncher) && !Directory.Exists(newLauncher))
        {
            // Moving the launcher folder is best-effort, whereas a failure while moving the client
            // above is not caught and reaches the caller.
            try { Directory.Move(oldLauncher, newLauncher); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
