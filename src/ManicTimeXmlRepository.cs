/*
 * Stores ASP.NET Core Data Protection key XML as files in a DataProtection folder inside the
 * configured data directory, one "<setName>.xml" per element, encrypted through AesXmlEncryption.
 * GetAllElements reads and decrypts every top-level .xml file there. StoreElement checks the name,
 * creates the folder when needed and writes the encrypted bytes. A file that cannot be read or
 * decrypted is logged, deleted and left out of the result. AesXmlEncryption's key and IV must be
 * set before any file is read or written.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

#endregion

internal class ManicTimeXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot settings;
    private readonly ILogger logger;

    public ManicTimeXmlRepository(
        IGlobalAppSettingsSnapshot settings,
        ILoggerFactory logger)
    {
        this.settings = settings;
        // Log entries are written under the ManicTimeAuthenticationModule category, not this
        // class's own.
        this.logger = logger.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dataDir = GetDataDir();

        // A missing folder yields an empty array rather than an error, and subfolders are not
        // searched.
        return dataDir.Exists
            ? dataDir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                .Select(ReadElement)
                .Where(x => x != null)
                .Cast<XElement>()
                .ToArray()
            : Array.Empty<XElement>();
    }

    public void StoreElement(XElement element, string setName)
    {
        if (element == null)
        {
            throw new ArgumentNullException("element");
        }

        // Only ASCII letters, digits, '-' and '_' are allowed, so the name cannot add a path
        // separator or dot to the file path: "key-1" gives "key-1.xml", while "../x" or an empty
        // name throws.
        if (string.IsNullOrEmpty(setName) || setName.All(IsAllowedChar) == false)
        {
            throw new InvalidOperationException("Invalid set name: " + setName);
        }

        var dataDir = GetDataDir();
        dataDir.Create();
        var path = Path.Combine(dataDir.FullName, setName + ".xml");
        // An existing file with the same set name is overwritten.
        File.WriteAllBytes(path, AesXmlEncryption.Encrypt(element));
        logger.LogInformation("DataProtection key [{key}] written to {path}", setName, path);
    }

    private static bool IsAllowedChar(char x)
    {
        return x >= '0' && x <= '9' || x >= 'a' && x <= 'z' || x >= 'A' && x <= 'Z' || x == '-' || x == '_';
    }

    private XElement? ReadElement(string path)
    {
        try
        {
            return AesXmlEncryption.Decrypt(File.ReadAllBytes(path));
        }
        catch (Exception exception)
        {
            // Every failure, whether I/O, decryption or XML parsing, is handled the same way: the
            // file is deleted so it is not retried on the next load.
            logger.LogError(exception, "DataProtection key [{path}] read error, attempting to remove", path);

            File.Delete(path);

            return null;
        }
    }

    private DirectoryInfo GetDataDir()
    {
        return new DirectoryInfo(Path.Combine(settings.DataDir(), "DataProtection"));
    }

    private XElement? ReadElement(FileSystemInfo info)
    {
        return ReadElement(info.FullName);
    }
}
