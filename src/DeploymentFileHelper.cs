using System.Diagnostics;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Users;

internal static class DeploymentFileHelper
{
    /// <summary>
    /// The client password is stored encrypted. With hidePassword it is left out, as for showing the
    /// content; without it, it is decrypted for use.
    /// </summary>
    public static void ProcessPassword(DeploymentFileDto? content, bool hidePassword)
    {
        if (content?.Server?.Password == null)
            return;
        content.Server.Password = hidePassword ? null : TripleDesCipher.Decrypt(content.Server.Password);
    }

    /// <summary>
    /// Only notes a null value in the debug output; the caller handles null itself.
    /// </summary>
    public static void AssertNotNull(object? value) => Debug.WriteLineIf(value == null, "DeploymentFileHelper: value is null");
}
