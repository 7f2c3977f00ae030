/*
 * Provides the text encodings, RSA key handling, envelope wrapping and symmetric encryption used
 * around key and license data. Byte arrays become hex, Base32 or base64 text, and XML readers and
 * writers carry RSA key parts and name/value tables. The RSA provider from CreateRsaProvider is
 * the shared object for signing, verifying and wrapping a symmetric key and IV, and the unwrapped
 * algorithm then feeds the string and Hashtable encrypt/decrypt pairs. Each encoder has a matching
 * decoder that must stay in step with it. Defining TRACE here keeps the Trace.WriteLine call in
 * WriteTrace compiled in, since Trace methods are conditional on that symbol.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class CryptoHelpers
{
    /// <summary>
    /// Gets or Sets if errors should be swallowed instead of thrown.
    /// </summary>
    public static bool SwallowErrors
    {
        // Backed by swallowErrors, which starts as true, so DeleteFileSafely reports failures
        // through tracing unless a caller turns this off.
        get { return swallowErrors; }
        set { swallowErrors = value; }
    }

    /// <summary>
    /// Gets or Sets a flag indicating if the RSA provider is always created on the machine key store
    /// </summary>
    public static bool UseDefaultRsa
    {
        // Backed by useDefaultRsa, which starts as false, so CreateRsaProvider first tries a plain
        // 2048-bit provider.
        get { return useDefaultRsa; }
        set { useDefaultRsa = value; }
    }

    // alphabet that does not include difficult characters such as 0,1,O,l
    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Characters StripCharacters removes before base64 and hex decoding, so line-wrapped text
    /// still parses.
    /// </summary>
    private const string Whitespace = " \r\n\t";

    /// <summary>
    /// Base32 decoding also drops '=', which ToBase32String inserts between groups of four
    /// characters.
    /// </summary>
    private const string GroupSeparators = "=" + Whitespace;

    /// <summary>
    /// Returns a deterministic key string for the input string.
    /// This always returns the same result for a given string on all platforms and .NET flavors.
    /// </summary>
    /// <param name="inputString">A string to get a key for.</param>
    /// <returns>A deterministic key string for the input string.</returns>
    public static string GetShardKey(string inputString)
    {
        // A null input hashes as 0, so it always maps to key "0".
        int num = inputString == null ? 0 : GetDeterministicHashCode(inputString);
        // The remainder is taken before Math.Abs, so a negative hash gives a remainder in -31..0
        // and the result is always 0..31; for example a hash of -70 gives -6 and then 6. Only the
        // alphabet's length is used here, so the key is a decimal number, not an alphabet
        // character.
        num = Math.Abs(num % Alphabet.Length);
        return num.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes all characters that appear in the given set.
    /// </summary>
    /// <param name="encoded">String to clean.</param>
    /// <param name="removed">The characters to remove.</param>
    /// <returns>The string without the removed characters.</returns>
    public static string StripCharacters(string encoded, string removed)
    {
        // Null passes through as null; an empty string gives an empty string. The removed set must
        // not be null.
        if (encoded == null)
        {
            return null;
        }
        StringBuilder sb = new StringBuilder();
        foreach (char c in encoded)
        {
            if (removed.IndexOf(c, 0) < 0)
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// XmlReader wrapper for reading base64 data
    /// </summary>
    /// <param name="xr">XmlReader</param>
    /// <returns></returns>
    public static byte[] ReadBase64Element(XmlReader xr)
    {
        // ReadElementString moves the reader past the element, which lets ReadRsaKeyXml call this
        // in a loop.
        string instring = xr.ReadElementString();
        return Convert.FromBase64String(StripCharacters(instring, Whitespace));
    }

    /// <summary>
    /// XmlReader wrapper for reading base64 data by element name
    /// </summary>
    /// <param name="xr">XmlReader</param>
    /// <param name="name">name of element to read</param>
    /// <returns></returns>
    public static byte[] ReadNamedBase64Element(XmlReader xr, string name)
    {
        string instring = xr.ReadElementString(name);
        return Convert.FromBase64String(StripCharacters(instring, Whitespace));
    }

    /// <summary>
    /// XmlWriter wrapper for writing encoded base64 data
    /// </summary>
    /// <param name="writer">XmlWriter</param>
    /// <param name="name">name of element to write</param>
    /// <param name="Value">base64 data</param>
    public static void WriteBase64Element(XmlWriter writer, string name, byte[] Value)
    {
        // Writes base64 on one line; the readers strip whitespace, so wrapped values written by
        // other tools also load.
        writer.WriteElementString(name, Convert.ToBase64String(Value));
    }

    /// <summary>
    /// Export the public or private key to an XML format
    /// </summary>
    /// <param name="rsa">RSAProvider</param>
    /// <param name="writer">XmlWriter</param>
    /// <param name="ElementName">name of element</param>
    /// <param name="includePrivate">if false then only the public key is exported</param>
    public static void WriteRsaKeyXml(RSACryptoServiceProvider rsa, XmlWriter writer, string ElementName, bool includePrivate)
    {
        // ExportParameters with includePrivate true needs a provider that holds a private key.
        RSAParameters keydata = rsa.ExportParameters(includePrivate);
        writer.WriteStartElement(ElementName);
        // Exponent and Modulus are the public part and are always written; ReadRsaKeyXml accepts
        // the child elements in any order.
        WriteBase64Element(writer, "Exponent", keydata.Exponent);
        WriteBase64Element(writer, "Modulus", keydata.Modulus);

        if (includePrivate)
        {
            WriteBase64Element(writer, "P", keydata.P);
            WriteBase64Element(writer, "Q", keydata.Q);
            WriteBase64Element(writer, "InverseQ", keydata.InverseQ);
            WriteBase64Element(writer, "DP", keydata.DP);
            WriteBase64Element(writer, "DQ", keydata.DQ);
            WriteBase64Element(writer, "D", keydata.D);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Import the public or private key from an XML format
    /// </summary>
    /// <param name="rsa">RSAProvider to import the key into</param>
    /// <param name="reader">XmlReader</param>
    /// <param name="ElementName">name of element</param>
    public static void ReadRsaKeyXml(RSACryptoServiceProvider rsa, XmlReader reader, string ElementName)
    {
        // Parts that are absent in the XML stay null, so a public-only key imports as public-only.
        RSAParameters keydata = new RSAParameters();
        reader.ReadStartElement(ElementName);
        // Loops over child elements until the reader reaches the closing tag of ElementName.
        while (reader.IsStartElement())
        {
            string dataType = reader.Name;
            switch (dataType)
            {
                case "Exponent":
                    keydata.Exponent = ReadBase64Element(reader);
                    break;
                case "Modulus":
                    keydata.Modulus = ReadBase64Element(reader);
                    break;
                case "P":
                    keydata.P = ReadBase64Element(reader);
                    break;
                case "Q":
                    keydata.Q = ReadBase64Element(reader);
                    break;
                case "DP":
                    keydata.DP = ReadBase64Element(reader);
                    break;
                case "DQ":
                    keydata.DQ = ReadBase64Element(reader);
                    break;
                case "InverseQ":
                    keydata.InverseQ = ReadBase64Element(reader);
                    break;
                case "D":
                    keydata.D = ReadBase64Element(reader);
                    break;
                default:
                    string msg = "Invalid xml RSAKeyValue tag '{0}'";
                    // Any child name outside the eight RSA parts stops the import before
                    // ImportParameters is called.
                    throw new InvalidOperationException(string.Format(msg, reader.Name));
            }
        }
        reader.ReadEndElement();
        // Parameters are imported only after the whole element has been read.
        rsa.ImportParameters(keydata);
    }

    /// <summary>
    /// Pretty print a byte array for Xml
    /// </summary>
    /// <param name="inarray">a byte array to print</param>
    /// <returns></returns>
    public static string ToHexString(byte[] inarray)
    {
        // Appends a line break and six spaces before every even index after zero, so each line
        // holds two bytes: {0xAB,0xCD,0xEF} gives "ABCD", a break, then "EF".
        StringBuilder sb = new StringBuilder();
        int index = 0;
        while (index < inarray.Length)
        {
            if (index > 0 && index % 2 == 0)
            {
                sb.Append("\r\n      ");
            }
            sb.Append(inarray[index].ToString("X2", CultureInfo.InvariantCulture));
            ++index;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reverses ToHexString: whitespace, including its line breaks, is removed first, so "ABCD\r\n
    /// EF" decodes to {0xAB,0xCD,0xEF}.
    /// </summary>
    public static byte[] FromHexString(string inarg)
    {
        string instring = StripCharacters(inarg, Whitespace);
        // A null or odd-length remainder is rejected; a non-hex pair makes byte.Parse throw a
        // FormatException too.
        if (instring == null || instring.Length % 2 != 0)
            throw new FormatException("Invalid input string");

        byte[] result = new byte[AsInt(instring.Length / 2)];

        // Each pass reads two characters and writes one byte, so write always equals read / 2.
        for (int read = 0, write = 0; read < instring.Length; write++)
        {
            string numstr = instring.Substring(read, 2);
            result[write] = byte.Parse(numstr, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            read += 2;
        }
        return result;
    }

    /// <summary>
    /// Pretty print a Base32-encoded array for Xml
    /// </summary>
    /// <param name="inarray">a byte array to print as Base32 encoded</param>
    /// <returns>the base 32 string</returns>
    public static string ToBase32String(byte[] inarray)
    {
        // Packs bits least significant first into 5-bit values. bitPosition marks where the next
        // 5-bit group ends, counted from bit 0 of the current byte, so a value above 8 means the
        // group spans into the next byte.
        StringBuilder sb = new StringBuilder();

        int currentByte = 0;
        int bitPosition = 5;
        byte b;
        while (currentByte < inarray.Length)
        {
            // The group starts at bit bitPosition-5 of the current byte and takes its remaining
            // high bits; the low bits of the next byte fill the upper part of the group when that
            // byte exists.
            if (bitPosition > 8)
            {
                b = (byte)(inarray[currentByte++] >> (bitPosition - 5));
                if (currentByte != inarray.Length)
                {
                    b = (byte)(((byte)(inarray[currentByte] << (16 - bitPosition)) >> 3) | b);
                }
                bitPosition -= 3;
            }
            else if (bitPosition == 8)
            {
                // Exactly the top five bits of the current byte remain, so the byte is finished.
                b = (byte)(inarray[currentByte++] >> 3);
                bitPosition -= 3;
            }
            else
            {
                // The group lies inside the current byte: shifting left by 8-bitPosition and then
                // right by 3 keeps bits bitPosition-5 through bitPosition-1.
                b = (byte)((byte)(inarray[currentByte] << (8 - bitPosition)) >> 3);
                bitPosition += 5;
            }
            // Example for {0xFF}: bitPosition 5 takes the low five bits, 31, giving 'Z'; then
            // bitPosition 10 takes 0xFF>>5 = 7, giving '9'; the result is "Z9".
            sb.Append(Alphabet[b]);

            // Counting one past the current length puts '=' after every fourth character, so
            // output reads in groups like "ABCD=EFGH".
            int num = sb.Length + 1;
            if (num > 0 && num % 5 == 0)
            {
                sb.Append('=');
            }
        }

        // Removes a separator left after a final full group, so the output never ends with '='.
        if (sb.Length > 0 && sb[sb.Length - 1] == '=')
        {
            sb.Remove(sb.Length - 1, 1);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reverses ToBase32String: separators and whitespace are dropped and letters are upper-cased,
    /// so lower-case input is accepted.
    /// </summary>
    public static byte[] FromBase32String(string instring)
    {
        instring = StripCharacters(instring, GroupSeparators);

        instring = instring.ToUpper();

        // Only whole bytes are produced: 8 characters give 40 bits and 5 bytes, while 2 characters
        // give 10 bits and 1 byte.
        int num = (instring.Length * 5 / 8);

        byte[] result = new byte[num];

        if (instring.Length < 3)
        {
            // The first character supplies the low five bits and the second the high bits, so "Z9"
            // gives 31 | 7<<5 = 255.
            result[0] = (byte)(Alphabet.IndexOf(instring[0]) | Alphabet.IndexOf(instring[1]) << 5);
            return result;
        }

        // i is a bit accumulator filled from the low end; bitCount is how many of its bits are
        // still unread, starting with the 10 bits from two characters.
        int i = (Alphabet.IndexOf(instring[0]) | Alphabet.IndexOf(instring[1]) << 5);
        int readIndex = 2;
        int bitCount = 10;

        for (int outIndex = 0; outIndex < result.Length; outIndex++)
        {
            // The low eight bits become the next output byte and are shifted out.
            result[outIndex] = (byte)i;
            i = i >> 8;
            bitCount -= 8;

            // Adds 5 bits per character at position bitCount until at least eight bits are ready
            // or the input runs out.
            for (; bitCount < 8 && readIndex < instring.Length; bitCount += 5)
            {
                i |= Alphabet.IndexOf(instring[readIndex++]) << bitCount;
            }
        }

        return result;
    }

    /// <summary>
    /// Converts a byte array into a string that can be used for url transmission
    /// </summary>
    /// <param name="inarray">byte array to convert</param>
    /// <param name="type">hex or base32 output</param>
    /// <returns>a string</returns>
    public static string EncodeBytes(byte[] inarray, EncodingKind type)
    {
        // Any kind other than Base32 falls back to hex, so DecodeText must be called with the same
        // kind to round-trip.
        if (type == EncodingKind.Base32)
        {
            return ToBase32String(inarray);
        }
        else
        {
            return ToHexString(inarray);
        }
    }

    /// <summary>
    /// Converts a string into a byte array
    /// </summary>
    /// <param name="inarg">string to convert</param>
    /// <param name="type">format of string</param>
    /// <returns>a byte array</returns>
    public static byte[] DecodeText(string inarg, EncodingKind type)
    {
        if (type == EncodingKind.Base32)
        {
            return FromBase32String(inarg);
        }
        else
        {
            return FromHexString(inarg);
        }
    }

    /// <summary>
    /// Generates a new RSAProvider using the CSP on Win32
    /// </summary>
    /// <returns>a new algorithm</returns>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsa = null;
        // With UseDefaultRsa true this attempt is skipped and the machine key store path is used
        // directly.
        if (!UseDefaultRsa)
        {
            // try to get 2048 bit encryption, some platforms support this.
            try
            {
                // Any exception here is discarded and rsa stays null, which sends control to the
                // machine key store path below.
                rsa = new RSACryptoServiceProvider(2048);
            }
            catch
            {
            }
        }

        if (rsa == null)
        {
            // The CSP machine key store path is only attempted on Windows; other platforms throw
            // here.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new InvalidOperationException(ExceptionMessages.ErrorPlatformNotSupported);
            }
            CspParameters cp = new CspParameters();
            // Keys go to the machine key store instead of the current user's store.
            cp.Flags = CspProviderFlags.UseMachineKeyStore;
            rsa = new RSACryptoServiceProvider(2048, cp);
        }

        return rsa;
    }

    /// <summary>
    /// Sign data with the private RSA key
    /// </summary>
    /// <param name="rsa">algorithm to use</param>
    /// <param name="data">data to sign</param>
    /// <returns>the signature</returns>
    public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] data)
    {
        // Hashes with SHA1 and passes a null algorithm identifier; VerifyData hashes and calls
        // VerifyHash the same way, so the two methods must be changed together.
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);
        return rsa.SignHash(hash, null);
    }

    /// <summary>
    /// Verifies the signature of the data
    /// </summary>
    /// <param name="rsa">algorithm</param>
    /// <param name="data">data to examine</param>
    /// <param name="signature">signature</param>
    /// <returns>true if the data has a valid signature</returns>
    public static bool VerifyData(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);
        return rsa.VerifyHash(hash, null, signature);
    }

    /// <summary>
    /// Wraps a random symmetric key with a digital envelope
    /// </summary>
    /// <param name="rsa">algorithm to use</param>
    /// <param name="tobeenveloped">symmetric algorithm to wrap</param>
    /// <returns></returns>
    public static string ExportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm tobeenveloped)
    {
        // Layout: 4-byte key length, encrypted key, 4-byte IV length, encrypted IV, all
        // base64-encoded; ImportEncryptedKey reads exactly this sequence.
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);

        // The false argument selects PKCS#1 v1.5 padding instead of OAEP, and ImportEncryptedKey
        // decrypts with the same setting.
        byte[] encryptedkey = rsa.Encrypt(tobeenveloped.Key, false);
        byte[] encryptediv = rsa.Encrypt(tobeenveloped.IV, false);
        // BitConverter writes lengths in the machine's byte order, which the reader's
        // BitConverter.ToInt32 assumes as well.
        bw.Write(BitConverter.GetBytes(encryptedkey.Length), 0, 4);      // write the key size
        bw.Write(encryptedkey, 0, encryptedkey.Length);                  // write encrypted key
        bw.Write(BitConverter.GetBytes(encryptediv.Length), 0, 4);       // write iv size
        bw.Write(encryptediv, 0, encryptediv.Length);                    // write encrypted iv
        bw.Flush();

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Unwrap a digital envelope using a specific RSA algorithm
    /// </summary>
    /// <param name="rsa">algorithm to use</param>
    /// <param name="wrappingalgorithm">empty symmetric algorithm to unwrap key into</param>
    /// <param name="mystring">the string that contains the encrypted symmetric key</param>
    public static void ImportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm wrappingalgorithm, string mystring)
    {
        // Lengths are read from the data and used to size the buffers for the encrypted key and
        // IV.
        byte[] bytes = Convert.FromBase64String(mystring);
        MemoryStream ms = new MemoryStream(bytes);
        BinaryReader br = new BinaryReader(ms);

        byte[] buffer = new byte[4];

        br.Read(buffer, 0, 4);
        int skeylen = BitConverter.ToInt32(buffer, 0);

        byte[] skey = new byte[skeylen];
        br.Read(skey, 0, skeylen);

        br.Read(buffer, 0, 4);
        int ivlen = BitConverter.ToInt32(buffer, 0);

        byte[] iv = new byte[ivlen];
        br.Read(iv, 0, iv.Length);

        // The decrypted key and IV replace those on the algorithm the caller passed in, so it can
        // then be used with DecryptString or DecryptHashtable.
        wrappingalgorithm.Key = rsa.Decrypt(skey, false);
        wrappingalgorithm.IV = rsa.Decrypt(iv, false);
    }

    public static byte[] EncryptHashtable(SymmetricAlgorithm tc, Hashtable table)
    {
        MemoryStream ms = new MemoryStream();
        // Writes through the encryptor, so the XML is encrypted as it is produced.
        CryptoStream cs = new CryptoStream(ms, tc.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter xtw = new XmlTextWriter(cs, Encoding.UTF8);

        xtw.WriteStartElement("Shipping");
        foreach (DictionaryEntry de in table)
        {
            // Keys become element names, so they must be valid XML names; a null value throws a
            // NullReferenceException at ToString.
            xtw.WriteElementString(de.Key.ToString(), de.Value.ToString());
        }
        xtw.WriteEndElement();

        // Closing the writer and then the CryptoStream flushes the XML and the final padded block
        // before the buffer is read; ToArray still works on a closed MemoryStream.
        xtw.Close();
        cs.Close();
        ms.Flush();

        return ms.ToArray();
    }

    public static Hashtable DecryptHashtable(SymmetricAlgorithm tc, byte[] array)
    {
        var table = new Hashtable();
        using (MemoryStream ms = new MemoryStream(array))
        using (CryptoStream cs = new CryptoStream(ms, tc.CreateDecryptor(), CryptoStreamMode.Read))
        using (XmlTextReader xtr = new XmlTextReader(cs, XmlNodeType.Element, null))
        {
            // DTD processing is turned off before any content is read.
            xtr.DtdProcessing = DtdProcessing.Prohibit;
            xtr.ReadStartElement("Shipping");
            while (xtr.IsStartElement())
            {
                // Every value comes back as a string, and a repeated element name overwrites the
                // earlier entry.
                table[xtr.Name] = xtr.ReadElementString();
            }
            xtr.ReadEndElement();
        }
        return table;
    }

    public static byte[] EncryptString(SymmetricAlgorithm tc, string instring)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(instring);
        ICryptoTransform ct = tc.CreateEncryptor();
        // Encrypts in one call with a new transform built from the algorithm's current Key and IV;
        // DecryptString needs the same Key and IV.
        return ct.TransformFinalBlock(bytes, 0, bytes.Length);
    }

    public static string DecryptString(SymmetricAlgorithm tc, byte[] inarray)
    {
        byte[] outarray;
        ICryptoTransform ct = tc.CreateDecryptor();
        outarray = ct.TransformFinalBlock(inarray, 0, inarray.Length);
        return Encoding.UTF8.GetString(outarray);
    }

    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string LoadResourceValue(Assembly assm, Type type)
    {
        string buffer = null;
        // Looks for the version resource first and falls back to the license resource; with
        // neither present the method returns null.
        string name = assm.GetName().Name + ".version.resources";
        Stream strm = assm.GetManifestResourceStream(name);
        if (strm == null)
        {
            name = assm.GetName().Name + ".license.resources";
            strm = assm.GetManifestResourceStream(name);
        }

        if (strm != null)
        {
            IFormatter formatter = new BinaryFormatter();
            // Expects an object array whose second item is a Hashtable; any other shape leaves
            // buffer null.
            if (formatter.Deserialize(strm) is object[] obj
                && obj[1] is Hashtable hashtable)
            {
                foreach (DictionaryEntry de in hashtable)
                {
                    if (de.Key is string key)
                    {
                        key = key.Trim();
                        // The first key whose trimmed text starts with the type's full name wins,
                        // and a non-string value gives null.
                        if (key.IndexOf(type.FullName) == 0)
                        {
                            buffer = de.Value as string;
                            break;
                        }
                    }
                }
            }

            strm.Close();
        }

        return buffer;
    }

    internal static void DeleteFileSafely(string filename)
    {
        try
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
        }
        catch (Exception ex)
        {
            // With SwallowErrors false the original exception is rethrown; otherwise the failure
            // is only traced as a warning.
            if (!SwallowErrors)
            {
                throw;
            }
            string msg = string.Format(TraceMessages.WarningCannotDelete, ex.Message, filename);
            WriteTrace(TraceMessages.Warning, msg);
        }
    }

    internal static void WriteTrace(string type, string message)
    {
        // Writes only when the process is not user-interactive, such as a service.
        if (!Environment.UserInteractive)
        {
            Trace.WriteLine(type + ": " + message);
        }
    }

    internal static string GetLicenseDirectory(LicenseContext context, Type type)
    {
        string locPath = null;
        if (context != null && type != (Type)null)
        {
            // At design time a type resolution service gives the assembly's path, and its
            // directory is used.
            ITypeResolutionService rs = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (rs != null)
            {
                locPath = rs.GetPathOfAssembly(type.Assembly.GetName());
                locPath = Path.GetDirectoryName(locPath); //get the directory
            }
        }

        if (locPath == null)
        {
            // Falls back to the loaded assembly's directory, or to the application base directory
            // when no type is given.
            if (type != (Type)null)
            {
                locPath = Path.GetDirectoryName(type.Assembly.Location);
            }
            else
            {
                locPath = AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        return locPath;
    }

    internal static int AsInt(int filesize)
    {
        // Returns its argument unchanged; FromHexString uses it to size the result array.
        int res = filesize;
        return res;
    }

    internal static bool ByteArraysEqual(byte[] buffer1, byte[] buffer2)
    {
        // The same reference, including two nulls, counts as equal; afterwards a single null means
        // unequal.
        if (buffer1 == buffer2)
            return (true);

        if (buffer1 == null || buffer2 == null)
            return (false);

        if (buffer1.Length != buffer2.Length)
            return (false);

        // Returns at the first differing byte.
        for (int i = 0; i < buffer1.Length; ++i)
        {
            if (buffer1[i] != buffer2[i])
                return (false);
        }

        return (true);

    }

    internal static ushort ComputeHash16(byte[] keyHash)
    {
        // Starts at 35 and multiplies by 33 (shift by 5 plus itself) before XOR with each byte;
        // int overflow wraps, and the result keeps only the low 16 bits.
        int hash = 35;
        foreach (int i in keyHash)
        {
            hash = ((hash << 5) + hash) ^ i;
        }
        hash = hash & 0xFFFF;
        return (ushort)hash;
    }

    private static int GetDeterministicHashCode(string s)
    {
        // Uses the same 33-multiply-and-XOR loop over UTF-16 code units, so the value depends only
        // on the characters, unlike string.GetHashCode, which is randomized per process on .NET
        // Core.
        int hash = 35;
        foreach (int i in s)
        {
            hash = ((hash << 5) + hash) ^ i;
        }
        return hash;
    }

    private static string[] Tokenize(string instring)
    {
        StringWriter sw = new StringWriter();
        XmlTextWriter xw = new XmlTextWriter(sw);
        XmlDocument xd = new XmlDocument();


        xd.LoadXml(instring);
        // Indented output puts each element on its own line before the text is split.
        xw.Formatting = Formatting.Indented;
        xd.WriteTo(xw);
        // The split removes "</", "<" and "/>", leaving tag names and text as separate items;
        // output starting with "<" yields an empty first item.
        string[] seps = new string[3];
        seps[0] = "</";
        seps[1] = "<";
        seps[2] = "/>";

        return sw.ToString().Split(seps, StringSplitOptions.None);
    }

    private static bool swallowErrors = true;
    private static bool useDefaultRsa = false;
}
