/*
 * Exception subclass with only the usual three constructors, each passing its message and inner
 * exception straight to Exception, so callers can catch this specific type.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }

        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }

        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
