#region using

using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

#endregion

/// <summary>
/// SetKey and SetIv must both be called before Encrypt or Decrypt, or they throw. The same key and
/// IV are used for every file.
/// </summary>
internal static class AesXmlEncryption
{
    private static Func<byte[]> key;

    private static Func<byte[]> iv;

    internal static void SetKey(byte[] value)
    {
        // The array is captured by reference, so changing it after this call changes the key that
        // is used.
        key = () => value;
    }

    internal static void SetIv(byte[] value)
    {
        iv = () => value;
    }

    public static byte[] Encrypt(XElement element)
    {
        if (key == null || iv == null)
        {
            throw new InvalidOperationException("Keys not set");
        }

        // Aes.Create uses CBC with PKCS7 padding by default, so the key length must be valid for
        // AES (16, 24 or 32 bytes) and the IV must be 16 bytes.
        using (var aes = Aes.Create())
        using (var encryptor = aes.CreateEncryptor(key(), iv()))
        using (var memoryStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        {
            element.Save(cryptoStream);
            // Writes the final padded block. Without it the last partial block would be missing
            // from the output.
            cryptoStream.FlushFinalBlock();
            memoryStream.Position = 0;
            return memoryStream.ToArray();
        }
    }

    public static XElement? Decrypt(byte[] data)
    {
        if (key == null || iv == null)
        {
            throw new InvalidOperationException("Keys not set");
        }

        using (var aes = Aes.Create())
        using (var decryptor = aes.CreateDecryptor(key(), iv()))
        using (var memoryStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
        {
            cryptoStream.Write(data);
            // Checks the padding. Data from a wrong key or a damaged file throws here or in
            // XElement.Load.
            cryptoStream.FlushFinalBlock();
            memoryStream.Position = 0;
            return XElement.Load(memoryStream);
        }
    }
}
