using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        /// <summary>
        /// One shared instance serves every call, so concurrent callers all go through the same
        /// HashAlgorithm object.
        /// </summary>
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

        public static string GenerateHash(string licenseKey)
        {
            // Compute MD5 of the license key and Base64-encode the result.
            var bytes = Encoding.UTF8.GetBytes(licenseKey);
            var hash = HashAlgorithm.ComputeHash(bytes);
            // MD5 gives 16 bytes, which Base64 encodes as a 24-character string ending in "==".
            return Convert.ToBase64String(hash);
        }
    }
}
