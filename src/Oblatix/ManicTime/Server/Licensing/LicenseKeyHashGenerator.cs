using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        public static string GenerateHash(string licenseKey)
        {
            // Compute MD5 of the license key and Base64-encode the result.
            var bytes = Encoding.UTF8.GetBytes(licenseKey);
            var hash = MD5.HashData(bytes);
            // MD5 gives 16 bytes, which Base64 encodes as a 24-character string ending in "==".
            return Convert.ToBase64String(hash);
        }
    }
}
