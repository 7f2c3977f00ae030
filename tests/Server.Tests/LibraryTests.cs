/*
 * Unit tests for self-contained helpers: legacy text-data XML conversion, the legacy entity value
 * factories, licence key parsing and hashing, and the CryptoHelpers encoding, RSA and AES
 * routines. They also cover ProfileSettings key material, document version tracking and the
 * resources built when moving user data. Most tests call static helpers directly, with no server.
 * DocumentVersion_FollowsTheNewestModel starts a server only to get a data directory and a
 * DocumentDatabase.
 */
using System.Collections;
using System.Dynamic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Server.Tests;

public class LibraryTests
{
    [Fact]
    public void TextData_IsReadIntoValues_AndWrittenBackPerSchema()
    {
        // A leading BOM is accepted. Element names become camel-cased keys, and RelatedActivityId
        // is read as the number 5. IsOvernightActivity and the empty element produce no values.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\uFEFF<TagActivityTextData><Notes>Call</Notes><RelatedActivityId>5</RelatedActivityId><IsOvernightActivity>true</IsOvernightActivity><Empty /></TagActivityTextData>");
        Assert.Equal([new("notes", "Call"), new("relatedActivityId", 5)], values);
        // Empty text gives no values. Malformed XML throws only when the result is enumerated,
        // which is why ToArray is needed.
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(""));
        Assert.Throws<XmlException>(() => LegacyEntityTextDataHelper.GetValuesFromTextData("<a>").ToArray());

        // The root name joins the schema type name, the entity kind and TextData (Tag + Activity).
        // RelatedActivityId is written before Notes.
        Assert.Equal("<TagActivityTextData><RelatedActivityId>5</RelatedActivityId><Notes>Call</Notes></TagActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 5, "Call", null));
        dynamic other = new ExpandoObject();
        other.billable = true;
        // Values of a group come from the expando, with billable written as the Billable element.
        Assert.Equal("<DocumentGroupTextData><Billable>true</Billable></DocumentGroupTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Document.Type.Name, "Group", (ExpandoObject)other));
        // An unknown schema gives null, as does an activity with nothing to write.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", (ExpandoObject)other));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", null, null, null));
    }

    [Fact]
    public void EntityValues_AreMadeFromResources_LeavingOutNullsAndInvalidActivities()
    {
        // Each map goes from a legacy id to the Change that created the new entity; the factories
        // resolve folder, group and list references through these maps.
        var folders = new Dictionary<string, Change> { ["f1"] = new("folder-entity") };
        var groups = new Dictionary<string, Change> { ["g1"] = new("group-1"), ["g2"] = new("group-2") };
        var groupLists = new Dictionary<string, Change> { ["l1"] = new("list-entity") };

        Assert.Equal(new Dictionary<string, object?> { ["name"] = "Work", ["color"] = "#fff" },
            LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Work", Color = "#fff" }).Values);
        // A name in TextData wins over DisplayName, and FolderId f1 is replaced by the entity it
        // maps to.
        var group = LegacyEntityValueFactory.CreateGroup(new GroupResource { TextData = "<TagGroupTextData><Name>From text</Name></TagGroupTextData>", DisplayName = "Shown", FolderId = "f1", SkipColor = true }, folders);
        Assert.Equal(new Dictionary<string, object?> { ["name"] = "From text", ["skipColor"] = true, ["folderId"] = "folder-entity" }, group.Values);
        // Without TextData, DisplayName becomes the name.
        Assert.Equal("Shown", LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Shown" }, folders).Values["name"]);
        // Group ids are mapped one by one and keep their input order: g2, g1 gives group-2,
        // group-1.
        Assert.Equal(new[] { "group-2", "group-1" }, LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g2", "g1"] }, groups)!.Values["groupIds"]);

        var start = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
        var activity = LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start.AddHours(1), DisplayName = "Task", GroupId = "g1", GroupListId = "l1", IsActive = true }, false, groups, groupLists)!;
        // Only these four keys are produced, in this order; DisplayName does not become a value of
        // this activity.
        Assert.Equal(["groupId", "groupListId", "isActive", "timeInterval"], activity.Values.Keys);
        Assert.Equal(new ActivityTimeInterval(start, start.AddHours(1)), activity.Values["timeInterval"]);
        // An activity whose start equals its end gives null.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start }, true, groups, groupLists));
    }

    [Fact]
    public void LicenseKey_IsParsedTrimmedAndFormatted()
    {
        // Spaces around each part are trimmed, and anything after a second slash is dropped, so
        // the key formats as name/key.
        var key = LicenseKey.Parse(" Acme / KEY-1 /x")!;
        Assert.Equal((LicenseKeyKind.LicenseKey, "Acme", "KEY-1", "Acme/KEY-1"), (key.Kind, key.First, key.Second, key.Format()));
        // team parses on its own and formats back unchanged, while other text without a slash, or
        // only blanks, gives null.
        Assert.Equal("team", LicenseKey.Parse("team")!.Format());
        Assert.Null(LicenseKey.Parse("no-separator"));
        Assert.Null(LicenseKey.Parse(" "));
        // A blank second part makes Format return an empty string.
        Assert.Equal("", LicenseKey.Create("Acme", " ").Format());
    }

    [Fact]
    public void LicenseKeyHash_IsTheMd5OfTheKey_EvenUnderParallelCallers()
    {
        var wrong = 0;
        Parallel.For(0, 40_000, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
        {
            // Each of 40,000 calls on four threads is compared with a fresh MD5 of the UTF-8 text,
            // Base64 encoded. Any state shared between callers would show up as a mismatch.
            if (LicenseKeyHashGenerator.GenerateHash("key-" + i) != Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes("key-" + i))))
                Interlocked.Increment(ref wrong);
        });
        Assert.Equal(0, wrong);
    }

    [Fact]
    public void TextEncodings_RoundTrip_HexAsTwoDigitsPerByte()
    {
        // 37 bytes is not a multiple of the 5-byte Base32 group, so the round trip also covers a
        // partial last group.
        var bytes = RandomNumberGenerator.GetBytes(37);
        Assert.Equal(bytes, CryptoHelpers.DecodeText(CryptoHelpers.EncodeBytes(bytes, EncodingKind.Base32), EncodingKind.Base32));
        Assert.Equal(bytes, CryptoHelpers.DecodeText(CryptoHelpers.EncodeBytes(bytes, EncodingKind.Hex), EncodingKind.Hex));
        // The expected text wraps after two bytes, with a CRLF and an indent of six spaces.
        Assert.Equal("0102\r\n      FF", CryptoHelpers.ToHexString([1, 2, 255]));
        // An odd number of hex digits throws FormatException.
        Assert.Throws<FormatException>(() => CryptoHelpers.FromHexString("ABC"));

        // Mixed-case digits are accepted; a non-hex character throws ArgumentException.
        Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, HexDecoder.DecodeHex("DEADbeef"));
        Assert.Throws<ArgumentException>(() => HexDecoder.DecodeHex("0G"));
    }

    [Fact]
    public void RsaKeysSignaturesAndEnvelopes_WorkAcrossProviders()
    {
        using var signer = CryptoHelpers.CreateRsaProvider();
        var xml = new StringBuilder();
        using (var writer = XmlWriter.Create(xml))
            CryptoHelpers.WriteRsaKeyXml(signer, writer, "Key", true);
        using var copy = new RSACryptoServiceProvider();
        using (var reader = XmlReader.Create(new StringReader(xml.ToString())))
            CryptoHelpers.ReadRsaKeyXml(copy, reader, "Key");

        var data = Encoding.UTF8.GetBytes("licence content");
        var signature = CryptoHelpers.SignData(signer, data);
        Assert.True(CryptoHelpers.VerifyData(copy, data, signature));
        Assert.False(CryptoHelpers.VerifyData(copy, Encoding.UTF8.GetBytes("other content"), signature));

        using var aes = Aes.Create();
        using var unwrapped = Aes.Create();
        // The AES key and IV are wrapped with the signing provider and unwrapped with the copy;
        // both must come back unchanged.
        CryptoHelpers.ImportEncryptedKey(copy, unwrapped, CryptoHelpers.ExportEncryptedKey(signer, aes));
        Assert.Equal(aes.Key, unwrapped.Key);
        Assert.Equal(aes.IV, unwrapped.IV);
        var table = CryptoHelpers.DecryptHashtable(unwrapped, CryptoHelpers.EncryptHashtable(aes, new Hashtable { ["Name"] = "Acme", ["Seats"] = 5 }));
        // Values come back as strings, so the integer 5 reads as "5".
        Assert.Equal(("Acme", "5"), (table["Name"], table["Seats"]));
        Assert.Equal("secret", CryptoHelpers.DecryptString(unwrapped, CryptoHelpers.EncryptString(aes, "secret")));

        using var unknown = XmlReader.Create(new StringReader("<Key><Modulus>AQAB</Modulus><Salt>AQAB</Salt></Key>"));
        // An element the reader does not expect (Salt) makes ReadRsaKeyXml throw.
        Assert.Throws<InvalidOperationException>(() => CryptoHelpers.ReadRsaKeyXml(new RSACryptoServiceProvider(), unknown, "Key"));
    }

    [Fact]
    public void ComputeHash16_SpreadsOverSixteenBits()
    {
        // 100,000 distinct inputs go into 65,536 possible values; random spreading would give
        // roughly 51,000 distinct results, so more than 40,000 shows most of the 16-bit range is
        // used.
        var hashes = Enumerable.Range(0, 100_000).Select(i => CryptoHelpers.ComputeHash16(MD5.HashData(BitConverter.GetBytes(i)))).Distinct().Count();
        Assert.True(hashes > 40_000, hashes.ToString());
    }

    [Fact]
    public void ProfileSettings_DeriveKeyMaterial_AndCheckRank()
    {
        var settings = new ProfileSettings { Name = "Profile", Description = "First" };
        var firstKey = settings.EncryptedKey;
        // EncryptedKey is 4 + 256 + 4 + 256 = 520 bytes.
        Assert.Equal(4 + 256 + 4 + 256, firstKey.Length);
        // The same instance comes back until a property changes; changing Description rebuilds it.
        Assert.Same(firstKey, settings.EncryptedKey);
        settings.Description = "Second";
        Assert.NotEqual(firstKey, settings.EncryptedKey);
        // Rank is range-checked, and a value one above the one given by StateConstants.ywu(8)
        // throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.Rank = StateConstants.ywu(8) + 1);

        var xml = settings.ToXmlString(false);
        // The written XML contains Payload as Base64.
        Assert.Contains(Convert.ToBase64String(settings.Payload), xml);
        var loaded = new ProfileSettings();
        // The stand-in strings differ between the names written and the names read, so the written
        // XML is refused on load; see README.
        Assert.Throws<InvalidOperationException>(() => loaded.LoadFromXmlString(xml));
    }

    [Fact]
    public async Task DocumentVersion_FollowsTheNewestModel()
    {
        using var server = new ServerFactory();
        // documents.json in the server's data directory is edited directly, and a new tracker is
        // built after each edit.
        var documents = new Oblatix.ManicTime.Shared.JsonFile<List<DocumentMetadata>>(server.DataDir, "documents.json");
        documents.Update(a => a.Add(new("m1", "MlModel", new DateTime(2026, 3, 1))));
        var first = await new DocumentVersionTracker(server.Get<DocumentDatabase>()).GetVersionAsync();
        documents.Update(a => a.Add(new("m2", "MlModel", new DateTime(2026, 4, 1))));
        var second = await new DocumentVersionTracker(server.Get<DocumentDatabase>()).GetVersionAsync();
        Assert.NotEqual(first, second);
        // The version starts with the Base64 of the BitConverter bytes of the newest MlModel's
        // DayNumber.
        Assert.StartsWith(Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2026, 4, 1).DayNumber)), second);
    }

    [Fact]
    public void MovingResources_CopyTheirSources()
    {
        var report = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h", Name = "Week", TagCombinations = ["a", "b"], BillableFilterType = 1 });
        // Create copies each listed field from the SharedReport.
        Assert.Equal((3, "h", "Week", 1), (report.Id, report.Hash, report.Name, report.BillableFilterType));
        var time = DateTimeOffset.UtcNow;
        var screenshot = ScreenshotDocumentsResource.Create("oidc-1", "env", time, 42);
        // The screenshot resource keeps the user id, environment, time and sequence exactly as
        // given, with the sequence widened to long.
        Assert.Equal(("oidc-1", "env", time, 42L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));
    }
}
