namespace Oblatix.ManicTime.Server.Authentication;

/// <summary>
/// Names of the sign-in methods, which are also the user types of their users.
/// </summary>
public enum AuthenticationMethods
{
    ManicTime,
    Windows,
}
