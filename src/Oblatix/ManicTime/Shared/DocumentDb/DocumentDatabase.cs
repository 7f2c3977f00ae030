/*
 * Reads document metadata from a JSON file and streams the entries of one document type as an
 * async sequence.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string Id, string DocumentType, DateTime UpdatedUtcTime);

public record DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}

/// <summary>
/// Documents' metadata, kept in documents.json.
/// </summary>
public class DocumentDatabase(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<DocumentMetadata>> _documents = new(settings.DataDir(), "documents.json");

    /// <summary>
    /// Reads the whole file on every call and keeps entries whose type matches exactly, case
    /// included.
    /// </summary>
    public IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken) =>
        _documents.Read().Where(a => a.DocumentType == documentType).ToAsyncEnumerable();
}
