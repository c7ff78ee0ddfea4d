/*
 * Checks that a document's bytes carry a valid ECDSA signature, computed over SHA-256, that
 * matches the embedded public key.
 */
using System;
using System.Security.Cryptography;

namespace Launcher;

internal static class LauncherTrust
{
    // Public half only.
    internal const string ManifestPublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE87VrwALKteeuwv1oi//CS6kptrOk
        wCN5+POcpNKXDcQjc3PE6OnOTvgGgLnyTcYI5b9VLmnQumExNIB8VZEGXQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// A missing, non-Base64 or non-matching signature each surfaces as a CryptographicException
    /// naming the document; returning normally means the signature verified.
    /// </summary>
    public static void VerifySignature( byte[] payload, string signatureValue, string documentName )
    {
        if ( string.IsNullOrWhiteSpace( signatureValue ) )
            throw new CryptographicException( documentName + " is not signed." );

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String( signatureValue );
        }
        catch ( FormatException exception )
        {
            throw new CryptographicException( documentName + " signature is malformed.", exception );
        }

        using ECDsa publicKey = ECDsa.Create();
        publicKey.ImportFromPem( ManifestPublicKeyPem );
        if ( !publicKey.VerifyData( payload, signature, HashAlgorithmName.SHA256 ) )
            throw new CryptographicException( documentName + " signature is invalid." );
    }
}
