/*
 * Returns the current user's domain name from the environment.
 */
namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
