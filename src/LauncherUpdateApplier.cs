/*
 * Runs as a separate launcher process, started with --apply-update, that swaps a staged launcher
 * binary into place after the old process exits. Apply validates its arguments, waits for the
 * parent to exit, and re-checks the staged file's size and SHA-256. It then replaces the target
 * while keeping a .previous backup and watches the new launcher for eight seconds. A quick exit or
 * a throw after replacement restores the backup, and a quick exit also relaunches the restored
 * binary and logs the failure.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Launcher;

/// <summary>
/// Replaces the exact running executable only after the launcher process has exited. The staged
/// binary is therefore known-idle and hash-checked again during replacement.
/// </summary>
internal static class LauncherUpdateApplier
{
    public static bool IsApplyMode( string[] args )
    {
        return args.Length > 0 &&
               string.Equals( args[0], "--apply-update", StringComparison.Ordinal );
    }

    public static int Apply( string[] args )
    {
        // Invalid arguments fail closed.
        if ( args.Length != 6 ||
             !int.TryParse( args[1], NumberStyles.None, CultureInfo.InvariantCulture, out int parentId ) ||
             !long.TryParse( args[4], NumberStyles.None, CultureInfo.InvariantCulture, out long length ) ||
             length <= 0 ||
             args[5].Length != 64 ||
             args[5].Any( static character => !Uri.IsHexDigit( character ) ) )
            throw new ArgumentException( "Launcher update arguments are invalid." );

        string stagedPath = Path.GetFullPath( args[2] );
        string targetPath = Path.GetFullPath( args[3] );
        if ( !string.Equals( Path.GetDirectoryName( stagedPath ), Path.GetDirectoryName( targetPath ),
                 StringComparison.OrdinalIgnoreCase ) ||
             !File.Exists( stagedPath ) ||
             !File.Exists( targetPath ) )
            throw new InvalidDataException( "Launcher update paths are invalid." );

        // Nothing is replaced until the parent exits; if it is still running after 30 seconds, a
        // TimeoutException aborts the update before any file changes.
        WaitForParent( parentId );

        string backupPath = ReplaceStagedUpdate( stagedPath, targetPath, length, args[5] );

        try
        {
            using Process started = StartLauncher( targetPath );
            // Any exit within eight seconds, whatever its exit code, counts as a failed start.
            if ( started.WaitForExit( TimeSpan.FromSeconds( 8 ) ) )
            {
                RestoreBackup( targetPath, backupPath );
                // If this relaunch throws, the catch below calls RestoreBackup again, which
                // returns at once because the backup has already been moved back.
                using ( StartLauncher( targetPath ) )
                {
                    // Best-effort rollback. A startup crash must never become an endless update loop.
                }

                LogFailure( new InvalidOperationException( "Updated launcher exited during its startup window; rollback completed." ) );
                return 1;
            }

            // Reaching this point means the new launcher was still running after eight seconds, so
            // the backup is discarded.
            if ( File.Exists( backupPath ) )
                File.Delete( backupPath );
            return 0;
        }
        catch
        {
            RestoreBackup( targetPath, backupPath );
            throw;
        }
    }

    public static void LogFailure( Exception exception )
    {
        // Errors while logging are swallowed, so logging never replaces or hides the failure being
        // reported.
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
                "RalteVex", "Launcher" );
            Directory.CreateDirectory( folder );
            File.AppendAllText(
                Path.Combine( folder, "update-errors.log" ),
                $"[{DateTimeOffset.UtcNow:O}] {exception}{Environment.NewLine}" );
        }
        catch { }
    }

    internal static string ReplaceStagedUpdate( string stagedPath, string targetPath, long expectedLength, string expectedSha256 )
    {
        stagedPath = Path.GetFullPath( stagedPath );
        targetPath = Path.GetFullPath( targetPath );
        // These checks repeat the ones in Apply because this internal method can also be called
        // without going through Apply.
        if ( !string.Equals( Path.GetDirectoryName( stagedPath ), Path.GetDirectoryName( targetPath ), StringComparison.OrdinalIgnoreCase ) ||
             !File.Exists( stagedPath ) || !File.Exists( targetPath ) )
            throw new InvalidDataException( "Launcher update paths are invalid." );

        VerifyStagedUpdate( stagedPath, expectedLength, expectedSha256 );

        string backupPath = targetPath + ".previous";
        // A stale backup is removed first because the first File.Move in MoveWithBackup would fail
        // if the backup name were already taken.
        if ( File.Exists( backupPath ) )
            File.Delete( backupPath );

        ReplaceWithBackup( stagedPath, targetPath, backupPath );
        return backupPath;
    }

    private static Process StartLauncher( string path ) => Process.Start( new ProcessStartInfo
    {
        FileName = path,
        WorkingDirectory = Path.GetDirectoryName( path ),
        UseShellExecute = true
    } ) ?? throw new InvalidOperationException( "Updated launcher could not be started." );

    private static void WaitForParent( int processId )
    {
        try
        {
            using Process parent = Process.GetProcessById( processId );
            if ( !parent.WaitForExit( TimeSpan.FromSeconds( 30 ) ) )
                throw new TimeoutException( "Existing launcher did not exit before update." );
        }
        catch ( ArgumentException )
        {
            // Already exited between startup and invocation.
        }
    }

    internal static void VerifyStagedUpdate( string path, long expectedLength, string expectedSha256 )
    {
        var file = new FileInfo( path );
        if ( file.Length != expectedLength )
            throw new InvalidDataException( "Staged launcher update size changed before replacement." );

        using FileStream stream = file.OpenRead();
        // The length is compared first because it is cheap. ToHexString yields uppercase, so the
        // expected hash is compared ignoring case.
        string actual = Convert.ToHexString( SHA256.HashData( stream ) );
        if ( !actual.Equals( expectedSha256, StringComparison.OrdinalIgnoreCase ) )
            throw new CryptographicException( "Staged launcher update hash changed before replacement." );
    }

    private static void ReplaceWithBackup( string stagedPath, string targetPath, string backupPath )
    {
        try
        {
            // On success the staged file takes the target's name, the old target becomes the
            // backup, and no staged file remains.
            File.Replace( stagedPath, targetPath, backupPath, ignoreMetadataErrors: true );
        }
        catch ( PlatformNotSupportedException )
        {
            MoveWithBackup( stagedPath, targetPath, backupPath );
        }
    }

    private static void MoveWithBackup( string stagedPath, string targetPath, string backupPath )
    {
        // If the second move fails, the first one is undone, putting the original target back
        // before the exception is rethrown.
        File.Move( targetPath, backupPath );
        try
        {
            File.Move( stagedPath, targetPath );
        }
        catch
        {
            File.Move( backupPath, targetPath );
            throw;
        }
    }

    private static void RestoreBackup( string targetPath, string backupPath )
    {
        // With no backup there is nothing to roll back, so the target is left as it is.
        if ( !File.Exists( backupPath ) )
            return;

        if ( File.Exists( targetPath ) )
            File.Delete( targetPath );
        File.Move( backupPath, targetPath );
    }
}
