using System.Security.Cryptography;

namespace Tailfeather.Link.Identity;

/// <summary>A device's long-lived key: its public half is its id on the link.</summary>
public interface ILinkIdentity
{
    /// <summary>Hex SHA-256 of <see cref="PublicKey"/>.</summary>
    string Fingerprint { get; }

    byte[] PublicKey { get; }

    byte[] Sign(byte[] data);
}

/// <summary>
/// An RSA key as the link uses it: RSA 2048, SHA-256, PKCS#1, because that is what every runtime
/// the link meets can sign with. The public key travels as exponent length, exponent, modulus.
/// </summary>
public sealed class RsaLinkIdentity : ILinkIdentity
{
    private readonly RSA rsa;

    public RsaLinkIdentity(RSA rsa)
    {
        this.rsa = rsa;
        RSAParameters p = rsa.ExportParameters(false);
        PublicKey = [(byte)p.Exponent!.Length, .. p.Exponent, .. p.Modulus!];
        Fingerprint = FingerprintOf(PublicKey);
    }

    public string Fingerprint { get; }
    public byte[] PublicKey { get; }

    public byte[] Sign(byte[] data) => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static string FingerprintOf(byte[] publicKey)
    {
        using SHA256 sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(publicKey).Select(b => b.ToString("x2")));
    }

    /// <summary>Whether <paramref name="signature"/> is the key's signature of <paramref name="data"/>.</summary>
    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        try
        {
            int exponent = publicKey[0];
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Exponent = publicKey.Skip(1).Take(exponent).ToArray(),
                Modulus = publicKey.Skip(1 + exponent).ToArray(),
            });
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is CryptographicException or IndexOutOfRangeException)
        {
            return false;
        }
    }
}
