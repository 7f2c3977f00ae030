/*
 * Decodes a hexadecimal string into bytes, pairing characters and looking each up in a static
 * digit table; null input returns null and a non-hex character throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
    public static byte[] DecodeHex(string hex)
    {
        if (hex == null)
        {
            return null;
        }

        var bytes = new byte[hex.Length / 2];

        // Each byte is read from two characters, high digit first; a last unpaired character is
        // ignored.
        for (var i = 0; i < bytes.Length; i++)
        {
            // For "1f", '1' shifts to 0x10 and 'f' adds 0x0F, giving 0x1F.
            bytes[i] = (byte)(GetByte(hex[2 * i]) << 4 | GetByte(hex[2 * i + 1]));
        }

        return bytes;
    }

    private static readonly Dictionary<char, byte> HexMap = "0123456789ABCDEF".Select((c, i) => new { Char = c, Value = (byte)i }).ToDictionary(o => o.Char, o => o.Value);

    private static byte GetByte(char c)
    {
        // Uppercasing lets lowercase digits match the table's uppercase keys.
        if (!HexMap.TryGetValue(char.ToUpper(c), out var val))
        {
            throw new ArgumentException($"The character \"{c}\" is not a valid hexadecimal character.", nameof(c));
        }

        return val;
    }
}
