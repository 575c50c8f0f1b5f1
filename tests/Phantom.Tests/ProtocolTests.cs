/*
 * Tests the two checks in Protocol: Verify must refuse any envelope the server did not sign, and
 * SafePath must accept only plain relative paths.
 */
using System.Security.Cryptography;
using Phantom.Licensing;

namespace Phantom.Tests;

public class ProtocolTests
{
    [Fact]
    public void VerifyRefusesAnythingTheServerDidNotSign()
    {
        var payload = "{\"device\":\"D\",\"issuedAt\":\"2026-01-01T00:00:00Z\",\"expiresAt\":\"2026-01-01T00:05:00Z\",\"licenseExpiresAt\":\"2027-01-01T00:00:00Z\"}";
        // 256 bytes is the length of an RSA-2048 signature, so this one reaches VerifyData and
        // fails there; the next fails at Base64 decoding, and null fails before either.
        Assert.Throws<CryptographicException>(() => Protocol.Verify<Lease>(new Envelope(payload, Convert.ToBase64String(Enumerable.Repeat((byte)1, 256).ToArray()))));
        Assert.Throws<CryptographicException>(() => Protocol.Verify<Lease>(new Envelope(payload, "not base64!")));
        Assert.Throws<CryptographicException>(() => Protocol.Verify<Lease>(null));
    }

    [Theory]
    [InlineData("app.exe", true)]
    [InlineData("bin/data/app.dll", true)]
    [InlineData("1.4.0-beta", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("bin//app.dll", false)]
    [InlineData("bin/", false)]
    [InlineData("./app.exe", false)]
    [InlineData("bin/../../app.exe", false)]
    [InlineData("..", false)]
    [InlineData("bin\\app.exe", false)]
    [InlineData("C:app.exe", false)]
    [InlineData("app\0.exe", false)]
    public void SafePathAcceptsOnlyPlainRelativePaths(string path, bool safe) => Assert.Equal(safe, Protocol.SafePath(path));
}
