/*
 * A value-compared record that carries one domain Name string.
 */
#region using

#endregion

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public record ActiveDirectoryDomain(string Name);
}
