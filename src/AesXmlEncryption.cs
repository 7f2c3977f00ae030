#region using

using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

#endregion

/// <summary>
/// SetKey and SetIv must both be called before Encrypt or Decrypt, or they throw. The same key is
/// used for every file; each file gets its own random IV, and the set IV reads files written
/// before that.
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
        // AES (16, 24 or 32 bytes). The file's own IV is written ahead of the ciphertext, so files
        // that begin alike do not show it.
        var fileIv = RandomNumberGenerator.GetBytes(16);
        using (var aes = Aes.Create())
        using (var encryptor = aes.CreateEncryptor(key(), fileIv))
        using (var memoryStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        {
            memoryStream.Write(fileIv);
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

        try
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key();
                return XElement.Load(new MemoryStream(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16))));
            }
        }
        catch (Exception exception) when (exception is CryptographicException || exception is XmlException)
        {
            // A file written before each file had its own IV does not begin with one: it is read
            // with the set IV.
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
