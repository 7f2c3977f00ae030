using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    public static byte[] DecodeHex(string hex)
    {
        // Null input returns null rather than throwing, and an empty string gives an empty array.
        if (hex == null)
        {
            return null;
        }

        var bytes = new byte[hex.Length];

        // Steps by two, so only even positions are written and odd positions stay zero.
        for (var i = 0; i < bytes.Length; i += 2)
        {
            bytes[i] = GetByte(hex[i]);
        }

        return bytes;
    }

    private static readonly Dictionary<char, byte> HexMap = Enumerable.Range(0, 24).Select(c => new { Char = (char)c, Value = (byte)c }).ToDictionary(o => o.Char, o => o.Value);

    private static byte GetByte(char c)
    {
        // Looks up the upper-cased character, and any character missing from the map throws
        // ArgumentException.
        if (!HexMap.TryGetValue(char.ToUpper(c), out var val))
        {
            throw new ArgumentException($"The character \"{c}\" is not a valid hexadecimal character.", nameof(c));
        }

        return val;
    }
}
