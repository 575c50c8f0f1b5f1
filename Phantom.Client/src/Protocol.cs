using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Phantom.Licensing;
public sealed record ActivateRequest(string Key, string Device);
public sealed record AuthResult(string Token, Envelope Lease);
/// <summary>
/// A payload of JSON text with the licence server's signature over its UTF-8 bytes.
/// </summary>
public sealed record Envelope(string Payload, string Signature);
public sealed record Lease(string Device, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset LicenseExpiresAt);
public sealed record ReleaseManifest(string Kind, string Version, string EntryPoint, ReleaseFile[] Files);
public sealed record ReleaseFile(string Path, long Size, string Sha256);
public static class Protocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The licence server's RSA-2048 public key. Its private half is held by the server alone.
    private const string Modulus = "pqaVPGmf4G2NoOhp1kCIn5ei4drfia6noyk0eihRy91Y9oLQyFX22DOL696luGtIgpQGdnarozNm4Tu98Mzr1Yiht1b8Nfy+CL/if9Z2seBaJYJzr0LBG34d3C1zKaaXdm8m+3M0KTCR7gOUfwEJyQsEdigf/r1qQ3jC/G1xyyvgWjhF1iagI3cvpDKsDvqD2ErRHaG45P+aLNcj48kcxyJHIXpos0/YkA91qDM3/glw/MRUmtGYD3ui8PjWkcImPBGlYFTGWf1UZJ/RBmLU1oFJ9g1n8wgpi3hufWXX7kQNkIGGu0WbGXYnVTyvUJRFYvkFWDAVbF1VIklajkTx8w==";
    private const string Exponent = "AQAB";
    public static string Hash(string text)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }
    /// <summary>
    /// True only for a relative path of '/'-separated segments, none empty, "." or "..", and none
    /// holding '\', ':' or a character that a file name cannot hold.
    /// </summary>
    public static bool SafePath(string path) =>
        path.Split('/').All(segment => segment is not ("" or "." or "..") && segment.IndexOfAny(['\\', ':', .. Path.GetInvalidFileNameChars()]) < 0);
    /// <summary>
    /// Checks the envelope's RSA PKCS#1 SHA-256 signature, then reads its payload as T. A missing
    /// envelope or a signature that does not match throws CryptographicException.
    /// </summary>
    public static T Verify<T>(Envelope? envelope)
    {
        if (envelope is null) throw new CryptographicException("Нет подписанных данных");
        byte[] signature;
        try { signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new CryptographicException("Некорректная подпись"); }
        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Подпись не совпала");
        return JsonSerializer.Deserialize<T>(envelope.Payload, Json) ?? throw new CryptographicException("Пустые данные");
    }
}
