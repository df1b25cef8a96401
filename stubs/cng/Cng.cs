// Stand-in for Windows' CNG key storage (CngKey, RSACng), which Mono does not implement; compiled
// into the tray only off Windows. A named key is an RSACryptoServiceProvider container, which Mono persists.
using System.Security.Cryptography;

namespace Tailfeather.Tray.Identity;

internal sealed class CngAlgorithm
{
    public static readonly CngAlgorithm Rsa = new();
}

internal enum CngPropertyOptions
{
    None,
}

internal sealed record CngProperty(string Name, byte[] Value, CngPropertyOptions Options);

internal sealed class CngKeyCreationParameters
{
    public List<CngProperty> Parameters { get; } = [];
}

internal sealed class CngKey(string name)
{
    public CspParameters Container { get; } = new() { KeyContainerName = name };

    public static bool Exists(string name)
    {
        try
        {
            new RSACryptoServiceProvider(new CspParameters { KeyContainerName = name, Flags = CspProviderFlags.UseExistingKey }).Dispose();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens without checking that the key exists, unlike CngKey.Open on Windows, which throws for
    /// a missing key.
    /// </summary>
    public static CngKey Open(string name) => new(name);

    public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters)
    {
        CngKey key = new(name);
        int length = BitConverter.ToInt32(parameters.Parameters.Single(p => p.Name == "Length").Value, 0);
        new RSACryptoServiceProvider(length, key.Container) { PersistKeyInCsp = true }.Dispose();
        return key;
    }
}

internal sealed class RSACng(CngKey key) : RSA
{
    private readonly RSACryptoServiceProvider rsa = new(key.Container);

    public override RSAParameters ExportParameters(bool includePrivateParameters) => rsa.ExportParameters(includePrivateParameters);

    public override void ImportParameters(RSAParameters parameters) => rsa.ImportParameters(parameters);

    public override byte[] SignData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
        rsa.SignData(data, offset, count, hashAlgorithm, padding);
}
