using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Reads licence data from a licence name and key. A key is the Base32 text of its content
/// (quantity: 2 bytes, free-upgrade expiry and expiry as day numbers: 4 bytes each, 0 for no
/// expiry) followed by an RSA signature, with SHA1, over the name and that content. Only the
/// public key is here, so a key is valid only if the holder of the private key signed it.
/// </summary>
internal class LicenseDataProvider(TimeProvider timeProvider)
{
    private const int ContentLength = 10;

    private const int SignatureLength = 256;

    private const string PublicKeyXml = "<RSAKeyValue><Modulus>wnHtGGO18cxERHbcKqD1Wow4Y0ghzqMevaohYjGPjCcxM+3PaYMU1Dj4Rs7HaprpuTRFEm5MQw55juN6xhvB6kUUjGGv9smKnbgi5HsvvD70gpiYdId79HxDYoOR0+tiTCDayULNnlLwFSxiFc8R8dOLGOSoOM4SNNa3vuYf7SqCR6HETjzblx5LXm37IyrXiixPjyMYAddhrStW4nx1m3Bf6Q4NKDQZeS4nZxVrUODHK5JGu+wvl7rHcGZ7AFBmud9BA6MGWW59/54mMorXsA6swcsYZTzYDJo9GBx7TGIR1yg1ZWWbMJNqjfkK3okXueb5Dqp7slq8xF1aoYAM1w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Null unless the key is signed for the name. Throws SHA1EncryptionNotSupportedException where
    /// the platform refuses SHA1.
    /// </summary>
    public ReportFilter? GetLicenseData(string? name, string? key)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key)
            || CryptoHelpers.StripCharacters(key, "= \r\n\t").Length * 5 / 8 != ContentLength + SignatureLength)
            return null;

        var bytes = CryptoHelpers.DecodeText(key, EncodingKind.Base32);
        var content = bytes[..ContentLength];
        using var rsa = new RSACryptoServiceProvider();
        using (var reader = XmlReader.Create(new StringReader(PublicKeyXml)))
            CryptoHelpers.ReadRsaKeyXml(rsa, reader, "RSAKeyValue");

        bool signed;
        try
        {
            signed = CryptoHelpers.VerifyData(rsa, [.. Encoding.UTF8.GetBytes(name), .. content], bytes[ContentLength..]);
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            throw new SHA1EncryptionNotSupportedException(exception.Message, exception);
        }

        if (!signed)
            return null;

        var expiryDay = BitConverter.ToInt32(content, 6);
        var expired = expiryDay != 0 && DateOnly.FromDateTime(timeProvider.GetUtcNow().UtcDateTime).DayNumber > expiryDay;
        return new ReportFilter(expired, DateOnly.FromDayNumber(BitConverter.ToInt32(content, 2)), BitConverter.ToUInt16(content, 0), LicenseKeyHashGenerator.GenerateHash(key));
    }
}

/// <summary>
/// The saved licence and its data. Team is the trial, which does not expire.
/// </summary>
record LicenseInfo(LicenseKey SavedLicense, ReportFilter CurrentLicenseData)
{
    internal const int TrialUserLimit = 5;

    public static readonly LicenseInfo Team = new(LicenseKey.Empty, new ReportFilter(false, null, TrialUserLimit, null));
}

enum LicenseKeyKind
{
    Team,
    LicenseKey,
}
