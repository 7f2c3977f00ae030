using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Builds a signed version string from model-document metadata and computes it at most once per
/// instance.
/// </summary>
internal class DocumentVersionTracker
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _mlmodelHash;
    /// <summary>
    /// A separate flag is needed because null is a valid cached result when no model documents
    /// exist.
    /// </summary>
    private bool _mlmodelHasValue;
    private readonly string _hMacKey;

    public DocumentVersionTracker(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        _hMacKey = ComputeHmacKey();
    }

    private string ComputeHmacKey()
    {
        return "HMAC_KEY_PLACEHOLDER";
    }

    public async Task<string?> GetVersionAsync()
    {
        if (!_mlmodelHasValue)
        {
            var lastUpdate = (await
                _documentDatabase.GetMetadataAsync("MlModel", DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false)
                ).MaxBy(a => a.UpdatedUtcTime);

            var lastUpdateOrDefault = lastUpdate?.UpdatedUtcTime;
            // Only the calendar day of the timestamp is used, so updates on the same day yield the
            // same value.
            var lastUpdateDateOrTickCount = lastUpdateOrDefault == null
                ? null
                : (DateOnly?)DateOnly.FromDateTime(lastUpdateOrDefault.Value);
            if (lastUpdateDateOrTickCount is null)
            {
                _mlmodelHash = null;
            }
            else
            {
                // DayNumber as 4 bytes in machine byte order; the signature covers exactly these
                // bytes.
                var updateDayBytes = BitConverter.GetBytes(lastUpdateDateOrTickCount.Value.DayNumber);
                _mlmodelHash = ComputeMlModelHash(updateDayBytes);
            }

            _mlmodelHasValue = true;
        }
        return _mlmodelHash;
    }

    private string ComputeMlModelHash(byte[] bytes)
    {
        using var hmacSha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_hMacKey));
        var mac = hmacSha256.ComputeHash(bytes);
        // Example shape: "AAAAAA==" style 8-character date part, a colon, then a 44-character
        // signature.
        return Convert.ToBase64String(bytes) + ":" + Convert.ToBase64String(mac); // base64(date) + ":" + base64(sig)
    }
}
