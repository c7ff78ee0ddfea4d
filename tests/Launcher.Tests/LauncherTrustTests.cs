using System.Security.Cryptography;

namespace Launcher.Tests;

public class LauncherTrustTests
{
    [Fact]
    public void UnsignedMalformedAndWronglySignedPayloadsAreRefused()
    {
        byte[] payload = "payload"u8.ToArray();
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string wrongSignature = Convert.ToBase64String(otherKey.SignData(payload, HashAlgorithmName.SHA256));

        Assert.Throws<CryptographicException>(() => LauncherTrust.VerifySignature(payload, "", "Test"));
        Assert.Throws<CryptographicException>(() => LauncherTrust.VerifySignature(payload, "not base64!", "Test"));
        Assert.Throws<CryptographicException>(() => LauncherTrust.VerifySignature(payload, wrongSignature, "Test"));
    }
}
