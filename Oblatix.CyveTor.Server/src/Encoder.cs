using System.Text;

/// <summary>
/// Base32 of the UTF-8 text, without padding, in the alphabet that HexDecoder reads.
/// </summary>
internal static class Encoder
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(string value)
    {
        var result = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                result.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }

        if (bits > 0)
            result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return result.ToString();
    }
}
