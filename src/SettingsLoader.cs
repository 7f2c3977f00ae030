using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

internal static class SettingsLoader
{
    /// <summary>
    /// Derives the key material of the settings: a new AES key wrapped with the settings' signing
    /// key, and the description and rank encrypted under that AES key.
    /// </summary>
    public static void wyz(ProfileSettings settings)
    {
        using var aes = Aes.Create();
        settings.EncryptedKey = Convert.FromBase64String(CryptoHelpers.ExportEncryptedKey(settings.SigningProvider, aes));
        settings.Payload = CryptoHelpers.EncryptHashtable(aes, new Hashtable
        {
            ["Description"] = settings.Description ?? "",
            ["Rank"] = settings.Rank.ToString(CultureInfo.InvariantCulture),
        });
    }
}
