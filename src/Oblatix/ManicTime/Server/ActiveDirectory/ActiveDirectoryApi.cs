namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    /// <summary>
    /// Access to Active Directory; registered on Windows only.
    /// </summary>
    public interface IActiveDirectoryApi
    {
    }

    public class WindowsActiveDirectoryApi : IActiveDirectoryApi
    {
    }
}
