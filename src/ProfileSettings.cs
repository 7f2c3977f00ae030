/*
 * Holds a profile's name, description, rank, flags, an RSA signing provider and two byte arrays of
 * key material, and converts them to and from XML. Changing Description or Rank clears both byte
 * arrays. When the EncryptedKey or Payload getter then finds its field null, it calls
 * SettingsLoader.wyz to refill it. LoadFromXmlString feeds a fragment reader to ReadElements, and
 * ToXmlString collects WriteElements output into a string. ReadElements assigns fields directly,
 * so the setters' checks and clearing do not run on loaded data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Settings of a profile, readable from and writable to XML.
/// </summary>
internal class ProfileSettings
{
    #region Private members
    private string _name;

    private string _description;

    private int _rank;

    private bool _isEnabled;

    private EncodingKind _kind;

    private bool _isLocked;

    /// <summary>
    /// Created in the constructor, replaced by a new provider when Description changes, and filled
    /// from XML by ReadElements.
    /// </summary>
    private RSACryptoServiceProvider _signingProvider;

    /// <summary>
    /// A null value means "not yet produced"; the EncryptedKey getter fills it on demand.
    /// </summary>
    private byte[] _encryptedKey;

    private byte[] _payload;
    #endregion

    #region Constructors
    public ProfileSettings()
    {
        // The default rank equals the lower bound that the Rank setter checks against.
        _rank = StateConstants.ywu(7);
        // The profile starts locked when ywu(2) is nonzero.
        _isLocked = StateConstants.ywu(2) != 0;
        _signingProvider = CryptoHelpers.CreateRsaProvider();
    }
    #endregion

    #region Public properties
    /// <summary>
    /// Name of the profile.
    /// </summary>
    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }

    /// <summary>
    /// Description of the profile. Changing it discards the key material.
    /// </summary>
    public string Description
    {
        get
        {
            return _description;
        }
        set
        {
            // Assigning an equal string keeps the key material. A different string gets a fresh
            // RSA provider and clears both arrays, so their getters regenerate them on the next
            // access.
            if (value != _description)
            {
                _description = value;
                _signingProvider = CryptoHelpers.CreateRsaProvider();
                _encryptedKey = null;
                _payload = null;
            }
        }
    }

    /// <summary>
    /// Rank of the profile. Changing it discards the key material.
    /// </summary>
    public int Rank
    {
        get
        {
            return _rank;
        }
        set
        {
            // Both bounds are inclusive: a value equal to ywu(7) or ywu(8) passes, and one below
            // ywu(7) throws before any state changes.
            if (value < StateConstants.ywu(7) || value > StateConstants.ywu(8))
            {
                throw new ArgumentOutOfRangeException(ResourceStrings.ywo(22150), ResourceStrings.ywo(22162));
            }
            // Unlike Description, a rank change keeps the existing signing provider and clears
            // only the two arrays.
            if (value != _rank)
            {
                _encryptedKey = null;
                _payload = null;
                _rank = value;
            }
        }
    }

    /// <summary>
    /// Kind of the profile.
    /// </summary>
    public EncodingKind Kind
    {
        get
        {
            return _kind;
        }
        set
        {
            _kind = value;
        }
    }

    /// <summary>
    /// Indicates whether the profile is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            return _isEnabled;
        }
        set
        {
            _isEnabled = value;
        }
    }

    /// <summary>
    /// Indicates whether the profile is locked.
    /// </summary>
    public bool IsLocked
    {
        get
        {
            return _isLocked;
        }
        set
        {
            _isLocked = value;
        }
    }

    /// <summary>
    /// State value derived from the locked flag.
    /// </summary>
    public int StateValue
    {
        get
        {
            // The result depends only on the locked flag: ywu(9) when unlocked, ywu(10) when
            // locked.
            if (!_isLocked)
            {
                return StateConstants.ywu(9);
            }
            return StateConstants.ywu(10);
        }
    }
    #endregion

    #region Internal properties
    internal RSACryptoServiceProvider SigningProvider
    {
        get
        {
            return _signingProvider;
        }
    }

    internal byte[] EncryptedKey
    {
        get
        {
            // If wyz leaves the field null, null is returned.
            if (_encryptedKey == null)
            {
                SettingsLoader.wyz(this);
            }
            return _encryptedKey;
        }
        set
        {
            _encryptedKey = value;
        }
    }

    internal byte[] Payload
    {
        get
        {
            // Uses the same lazy fill as EncryptedKey.
            if (_payload == null)
            {
                SettingsLoader.wyz(this);
            }
            return _payload;
        }
        set
        {
            _payload = value;
        }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Loads the settings from an XML fragment.
    /// </summary>
    /// <param name="xml">XML to read.</param>
    public virtual void LoadFromXmlString(string xml)
    {
        XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        // Without a resolver, external resources referenced by the XML are not fetched.
        reader.XmlResolver = null;
        ReadElements(reader);
        reader.Close();
    }

    /// <summary>
    /// Writes the settings to an XML string.
    /// </summary>
    /// <param name="includePrivate">Whether to include private data.</param>
    /// <returns>XML.</returns>
    public virtual string ToXmlString(bool includePrivate)
    {
        StringWriter stringWriter = new StringWriter();
        // The XmlTextWriter writes into the StringWriter, so it must be closed before the text is
        // read out; otherwise buffered output could be missing.
        XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
        WriteElements(xmlWriter, includePrivate);
        xmlWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    /// <summary>
    /// Reads the settings elements.
    /// </summary>
    /// <param name="reader">Reader positioned on the settings element.</param>
    public virtual void ReadElements(XmlReader reader)
    {
        // Consumes the wrapping start tag whatever its name. Each branch below reads its whole
        // child element, which moves the loop forward. Children may come in any order, and a
        // repeated child overwrites the earlier value.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string name = reader.Name;
            if (name == ResourceStrings.ywo(22203))
            {
                _name = reader.ReadElementString();
            }
            else if (name == ResourceStrings.ywo(22239))
            {
                _description = reader.ReadElementString();
            }
            else if (name == ResourceStrings.ywo(22215))
            {
                // The key is loaded into the existing provider rather than a new one.
                CryptoHelpers.ReadRsaKeyXml(_signingProvider, reader, ResourceStrings.ywo(22215));
            }
            else if (name == ResourceStrings.ywo(22255))
            {
                // Writes the field directly, so a value read from XML stops the getter from
                // regenerating it.
                _encryptedKey = CryptoHelpers.ReadNamedBase64Element(reader, ResourceStrings.ywo(22255));
            }
            else if (name == ResourceStrings.ywo(22271))
            {
                _payload = CryptoHelpers.ReadNamedBase64Element(reader, ResourceStrings.ywo(22271));
            }
            else if (name == ResourceStrings.ywo(22227))
            {
                // Assigns the field directly, so a rank outside the setter's range is accepted.
                // Non-numeric text throws FormatException.
                _rank = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (name == ResourceStrings.ywo(21776))
            {
                _isEnabled = bool.Parse(reader.ReadElementString());
            }
            else if (name == ResourceStrings.ywo(21796))
            {
                // Enum.Parse is case-sensitive here and also accepts numeric strings.
                _kind = (EncodingKind)Enum.Parse(typeof(EncodingKind), reader.ReadElementString());
            }
            else if (name == ResourceStrings.ywo(21809))
            {
                _isLocked = bool.Parse(reader.ReadElementString());
            }
            else
            {
                // Any unrecognised child element aborts the read, and the format string receives
                // its name.
                string format = ResourceStrings.ywo(21823);
                throw new InvalidOperationException(string.Format(format, reader.Name));
            }
        }
        reader.ReadEndElement();
    }

    /// <summary>
    /// Writes the settings elements.
    /// </summary>
    /// <param name="writer">Writer to write to.</param>
    /// <param name="includePrivate">Whether to include private data.</param>
    public virtual void WriteElements(XmlWriter writer, bool includePrivate)
    {
        writer.WriteStartElement(ResourceStrings.ywo(21851));
        writer.WriteElementString(ResourceStrings.ywo(21878), Name);
        if (includePrivate)
        {
            // The description is written only with private data. The RSA helper below also
            // receives includePrivate.
            writer.WriteElementString(ResourceStrings.ywo(21890), Description);
        }
        CryptoHelpers.WriteRsaKeyXml(SigningProvider, writer, ResourceStrings.ywo(21923), includePrivate);
        // Reading through the properties triggers the lazy fill before encoding.
        // Convert.ToBase64String throws if the value is still null.
        writer.WriteElementString(ResourceStrings.ywo(21582), Convert.ToBase64String(EncryptedKey));
        writer.WriteElementString(ResourceStrings.ywo(21951), Convert.ToBase64String(Payload));
        writer.WriteElementString(ResourceStrings.ywo(21624), Rank.ToString(CultureInfo.InvariantCulture));
        // Enabled is written only when true, Kind only when not its default, and Locked only when
        // false; a locked profile writes no locked element. When such output is read back, the
        // omitted fields keep whatever the reading object already held.
        if (IsEnabled)
        {
            writer.WriteElementString(ResourceStrings.ywo(21648), IsEnabled.ToString(CultureInfo.InvariantCulture));
        }
        if (Kind != default(EncodingKind))
        {
            writer.WriteElementString(ResourceStrings.ywo(21733), Kind.ToString());
        }
        if (!IsLocked)
        {
            writer.WriteElementString(ResourceStrings.ywo(21759), IsLocked.ToString(CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }
    #endregion
}
