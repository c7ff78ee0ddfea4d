/*
 * Saves and reloads a small binary record of the last fully verified install. The record holds the
 * build number, channel, game version, manifest SHA-256 hex and the UTC ticks of that
 * verification. WriteAtomically validates the record, writes it to a side file and moves that file
 * over the target. TryRead parses the same layout back and returns null rather than throwing when
 * the file is missing, oversized, of another format version, truncated, padded or invalid. Reader
 * and writer must keep the same field order and string limits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Launcher;

/// <summary>
/// Local binary receipt recording the last fully verified installation.
/// </summary>
internal sealed record InstallReceipt(
    int BuildNumber,
    string Channel,
    string GameVersion,
    string ManifestSha256,
    long LastFullVerificationUtcTicks )
{
    private const uint Magic = 0x31523453; // S4R1
    private const int FormatVersion = 3;
    /// <summary>
    /// A valid receipt is at most 4+4+4+(2+32)+(2+64)+(2+64)+8 = 186 bytes, so any file over 2 KiB
    /// is rejected before it is opened.
    /// </summary>
    private const int MaxReceiptBytes = 2 * 1024;

    public static InstallReceipt? TryRead( string path )
    {
        try
        {
            var info = new FileInfo( path );
            if ( !info.Exists || info.Length <= 0 || info.Length > MaxReceiptBytes )
                return null;

            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read );

            using var reader = new BinaryReader( stream, Encoding.UTF8, leaveOpen: false );

            uint magic = reader.ReadUInt32();
            int formatVersion = reader.ReadInt32();
            if ( magic != Magic || formatVersion != FormatVersion )
                return null;

            var result = new InstallReceipt(
                BuildNumber: reader.ReadInt32(),
                Channel: ReadBoundedString( reader, 32 ),
                GameVersion: ReadBoundedString( reader, 64 ),
                ManifestSha256: ReadBoundedString( reader, 64 ),
                LastFullVerificationUtcTicks: reader.ReadInt64() );

            // Requiring the stream to be fully consumed rejects files with trailing bytes, and
            // IsWellFormed applies the same rules the writer enforces.
            return stream.Position == stream.Length && result.IsWellFormed()
                ? result
                : null;
        }
        catch when ( !System.Diagnostics.Debugger.IsAttached )
        {
            return null;
        }
    }

    public void WriteAtomically( string path )
    {
        if ( !IsWellFormed() )
            throw new InvalidDataException( "Installation receipt is invalid." );

        path = Path.GetFullPath( path );
        Directory.CreateDirectory( Path.GetDirectoryName( path )
            ?? throw new InvalidDataException( "Installation receipt path is invalid." ) );

        string temporaryPath = path + ".new";

        try
        {
            // The inner using block flushes and closes the temporary file before File.Move runs,
            // so the whole receipt is on disk and its handle is released first.
            using ( var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None ) )
            {
                using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false );
                writer.Write( Magic );
                writer.Write( FormatVersion );
                writer.Write( BuildNumber );
                WriteBoundedString( writer, Channel, 32 );
                WriteBoundedString( writer, GameVersion, 64 );
                WriteBoundedString( writer, ManifestSha256, 64 );
                writer.Write( LastFullVerificationUtcTicks );
            }

            File.Move( temporaryPath, path, overwrite: true );
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes a
            // leftover from a failed write.
            if ( File.Exists( temporaryPath ) )
                File.Delete( temporaryPath );
        }
    }

    /// <summary>
    /// The lengths of Channel and GameVersion are counted in characters here, while the bounded
    /// strings limit UTF-8 bytes. A non-ASCII value can therefore pass this check and still be
    /// rejected on write. Ticks must be at or after the fixed lower bound and no more than five
    /// minutes ahead of the current clock, so if the clock is set back, the existing receipt reads
    /// as null.
    /// </summary>
    private bool IsWellFormed()
    {
        return BuildNumber > 0 &&
               Channel.Length is > 0 and <= 32 &&
               GameVersion.Length is > 0 and <= 64 &&
               ManifestSha256.Length == 64 &&
               ManifestSha256.All( Uri.IsHexDigit ) &&
               LastFullVerificationUtcTicks >= new DateTime( 2020, 1, 1, 0, 0, 0, DateTimeKind.Utc ).Ticks &&
               LastFullVerificationUtcTicks <= DateTime.UtcNow.AddMinutes( 5 ).Ticks;
    }

    private static string ReadBoundedString( BinaryReader reader, int maxBytes )
    {
        // Each string is stored as a UInt16 byte count followed by that many UTF-8 bytes, and a
        // count of zero is rejected.
        ushort length = reader.ReadUInt16();
        if ( length == 0 || length > maxBytes )
            throw new InvalidDataException( "Installation receipt string length is invalid." );

        byte[] bytes = reader.ReadBytes( length );
        if ( bytes.Length != length )
            throw new EndOfStreamException();

        return new UTF8Encoding( encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true )
            .GetString( bytes );
    }

    private static void WriteBoundedString( BinaryWriter writer, string value, int maxBytes )
    {
        byte[] bytes = new UTF8Encoding( encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true )
            .GetBytes( value );

        if ( bytes.Length == 0 || bytes.Length > maxBytes )
            throw new InvalidDataException( "Installation receipt string length is invalid." );

        // bytes.Length is at most maxBytes, which is at most 64 here, so the checked cast cannot
        // overflow.
        writer.Write( checked( (ushort)bytes.Length ) );
        writer.Write( bytes );
    }
}
