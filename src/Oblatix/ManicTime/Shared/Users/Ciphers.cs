using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Encrypts secrets that must be read back (lock and reset secrets, tokens); each result carries its
/// own random IV, so encrypting the same text twice gives different results.
/// </summary>
public static class TripleDesCipher
{
    private static readonly byte[] Key = SHA256.HashData("user secrets"u8)[..24];

    public static string Encrypt(string text)
    {
        using var des = TripleDES.Create();
        des.Key = Key;
        des.GenerateIV();
        var encrypted = des.EncryptCbc(Encoding.UTF8.GetBytes(text), des.IV);
        return Convert.ToBase64String([.. des.IV, .. encrypted]);
    }

    public static string Decrypt(string encrypted)
    {
        var bytes = Convert.FromBase64String(encrypted);
        using var des = TripleDES.Create();
        des.Key = Key;
        return Encoding.UTF8.GetString(des.DecryptCbc(bytes.AsSpan(8), bytes.AsSpan(0, 8)));
    }
}

/// <summary>
/// Salted one-way hashes of passwords, as "salt:hash" in Base64.
/// </summary>
public static class StringHashing
{
    public static string HashWithNewSalt(string text)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(text, salt));
    }

    public static bool Verify(string hash, string text)
    {
        var parts = hash.Split(':');
        return parts.Length == 2
            && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]), Hash(text, Convert.FromBase64String(parts[0])));
    }

    private static byte[] Hash(string text, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(text, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
