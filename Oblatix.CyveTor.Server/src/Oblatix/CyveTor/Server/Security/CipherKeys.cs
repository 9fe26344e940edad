using System.Security.Cryptography;
using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The key and IV of TripleDesCipher, generated once into the data folder (cipher.json) and read
/// from there on every later start.
/// </summary>
public record CipherKeys(byte[] Key, byte[] Iv)
{
    public CipherKeys() : this([], [])
    {
    }

    public static void Load(JsonFileStore store)
    {
        var keys = store.Read<CipherKeys>("cipher");
        if (keys.Key.Length == 0)
        {
            using var tripleDes = TripleDES.Create();
            keys = new CipherKeys(tripleDes.Key, tripleDes.IV);
            store.Write("cipher", keys);
        }

        TripleDesCipher.SetKey(keys.Key);
        TripleDesCipher.SetIv(keys.Iv);
    }
}
