using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id, string Name, string[] TagCombinations);

/// <summary>
/// Tag combination lists, kept in tagCombinationLists.json; the data folder holds one tenant.
/// </summary>
public class TagCombinationListDatabase(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<TagCombinationList>> _lists = new(settings.DataDir(), "tagCombinationLists.json");

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _lists.Update(lists => lists.Clear());
        return Task.CompletedTask;
    }
}
