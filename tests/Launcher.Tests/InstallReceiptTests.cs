/*
 * Round-trips an InstallReceipt through WriteAtomically and TryRead, and checks that damaged
 * receipts read as null instead of throwing.
 */
namespace Launcher.Tests;

public class InstallReceiptTests
{
    /// <summary>
    /// Sixty-four hex characters match the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly InstallReceipt Receipt = new(42, "live", "1.4.2", new string('a', 64), DateTime.UtcNow.Ticks);

    [Fact]
    public void WrittenReceiptReadsBackEqual()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "install.receipt");

        Receipt.WriteAtomically(path);

        Assert.Equal(Receipt, InstallReceipt.TryRead(path));
    }

    [Fact]
    public void TruncatedTrailingOrWrongMagicReceiptsReadAsNull()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "install.receipt");
        Receipt.WriteAtomically(path);
        byte[] bytes = File.ReadAllBytes(path);

        // The slice and the spread both make copies, so bytes stays intact until its first byte is
        // flipped.
        File.WriteAllBytes(path, bytes[..^1]);
        Assert.Null(InstallReceipt.TryRead(path));

        File.WriteAllBytes(path, [.. bytes, 0]);
        Assert.Null(InstallReceipt.TryRead(path));

        bytes[0] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Null(InstallReceipt.TryRead(path));
    }
}
