using System.Security.Cryptography;
using Tailfeather.Link.Identity;

namespace Tailfeather.Tray.Identity;

/// <summary>This PC's identity: an RSA 2048 key that Windows keeps under a name, made on first use.</summary>
internal sealed class CngLinkIdentityStore(string keyName)
{
    public ILinkIdentity GetOrCreate()
    {
        CngKey key = CngKey.Exists(keyName)
            ? CngKey.Open(keyName)
            : CngKey.Create(CngAlgorithm.Rsa, keyName, new CngKeyCreationParameters
            {
                Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) },
            });
        return new RsaLinkIdentity(new RSACng(key));
    }
}
