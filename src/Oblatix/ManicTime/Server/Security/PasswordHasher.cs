/*
 * Hashes and verifies passwords through StringHashing, and makes random hex tokens.
 */
using System.Security.Cryptography;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class PasswordHasher
{
    public string HashPassword(string password) => StringHashing.HashWithNewSalt(password);

    /// <summary>
    /// A null hash gives false without calling Verify.
    /// </summary>
    public bool VerifyPassword(string? passwordHash, string password) =>
        passwordHash != null && StringHashing.Verify(passwordHash, password);
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give 64 uppercase hex characters.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
