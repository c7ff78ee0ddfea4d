/*
 * Holds a launcher update description and builds the UTF-8 text that its signature covers: a
 * header line, a V line and an F line, each ending in a newline.
 */
using System;
using System.Text;

namespace Launcher;

internal sealed class LauncherUpdateManifest
{
    public int SchemaVersion { get; init; }
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required string Url { get; init; }
    public long Length { get; init; }
    public required string Sha256 { get; init; }
    public required string PublishedAtUtc { get; init; }
    public string Signature { get; init; } = string.Empty;

    public byte[] CreateSigningPayload()
    {
        // SchemaVersion and Signature are not part of the payload, and Sha256 is uppercased, so
        // lowercase hex gives the same bytes; for example, the second line reads
        // V|live|1.2.0|<published time>.
        string payload = new StringBuilder()
            .Append( "launcher-update-manifest-v1\n" )
            .Append( "V|" ).Append( Channel ).Append( '|' )
                .Append( Version ).Append( '|' ).Append( PublishedAtUtc ).Append( '\n' )
            .Append( "F|" ).Append( Url ).Append( '|' ).Append( Length ).Append( '|' )
                .Append( Sha256.ToUpperInvariant() ).Append( '\n' )
            .ToString();
        return Encoding.UTF8.GetBytes( payload );
    }
}
