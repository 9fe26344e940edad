/*
 * Maps each character of a string to its index in the alphabet A–Z then 2–7, giving one byte
 * (0–31) per character; null yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    /// <summary>
    /// 'A' maps to 0 and '7' maps to 31.
    /// </summary>
    private static readonly Dictionary<char, byte> _lookup = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"
        .Select((c, i) => (Char: c, Value: (byte)i))
        .ToDictionary(x => x.Char, x => x.Value);
    
    public static byte[] Decode(string value)
    {
        if (value == null) return null;
    
        var bytes = new byte[value.Length];
    
        for (var i = 0; i < bytes.Length; i += 1) bytes[i] = GetValue(value[i]);
    
        return bytes;
    }
    
    private static byte GetValue(char c)
    {
        // Uppercasing makes 'b' give 1; any character outside the alphabet throws.
        if (!_lookup.TryGetValue(char.ToUpper(c), out var value)) throw new ArgumentException($"Character '{c}' is not a valid Base32 value", nameof(c));

        return value;
    }
}
