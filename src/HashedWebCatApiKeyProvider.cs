using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Derives the key from licence data: null when there is no status or the licence has expired.
/// </summary>
internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseStatusProvider  _licenseStatusProvider;
    private readonly DocumentVersionTracker _documentVersionTracker;

    public HashedWebCatApiKeyProvider(IServiceProvider services)
    {
        _licenseStatusProvider  = services.GetRequiredService<LicenseStatusProvider>();
        _documentVersionTracker = services.GetRequiredService<DocumentVersionTracker>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var licenseInfo = _licenseStatusProvider.GetStatus();
        if (licenseInfo == null || licenseInfo.CurrentLicenseData.IsActive)
            return null;

        // A licence with the default type has no key to hash, so the model-data version is used
        // instead.
        if (licenseInfo.SavedLicense.Kind == default)
            return await _documentVersionTracker.GetVersionAsync();

        // Base64 of the 16-byte MD5 digest of the UTF-8 licence key, giving a 24-character string.
        return LicenseKeyHashGenerator.GenerateHash(licenseInfo.SavedLicense.Second);
    }
}
