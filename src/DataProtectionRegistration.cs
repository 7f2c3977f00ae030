/*
 * Registers Data Protection outside Windows so that key XML goes to the ManicTimeXmlRepository
 * resolved from the Autofac container. On Windows it returns without registering anything.
 */
#region using

using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

#endregion

internal static class DataProtectionRegistration
{
    public static void AddDataProtectionWithContainer(
        this IServiceCollection services,
        IContainer container)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services
            .AddDataProtection()
            .AddKeyManagementOptions(
                options =>
                {
                    // No extra XML encryptor is set, because the repository already encrypts each
                    // element with AesXmlEncryption before writing it.
                    options.XmlEncryptor = new Microsoft.AspNetCore.DataProtection.XmlEncryption.NullXmlEncryptor();
                    options.XmlRepository = container.Resolve<ManicTimeXmlRepository>();
                });
    }
}
