using System.Security.Cryptography;

namespace Oblatix.CyveTor.Server.Users;

public class TokenGenerator
{
    /// <summary>
    /// A random secret of 32 bytes, as URL-safe Base64 text.
    /// </summary>
    public string Generate()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

internal static class CipherStringExtensions
{
    public static string Encrypt(this string text) => TripleDesCipher.Encrypt(text);

    public static string Decrypt(this string text) => TripleDesCipher.Decrypt(text);
}
