using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public record Assignment(int Id, int AssignedToUser, string Name);

/// <summary>
/// Assignments, kept in assignments.json.
/// </summary>
public class AssignmentUpdaterFactory(IGlobalAppSettingsSnapshot settings)
{
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new AssignmentUpdater(new JsonFile<List<Assignment>>(settings.DataDir(), "assignments.json")));
}

/// <summary>
/// Collects changes to the assignments and applies them together on commit; disposing it without
/// a commit discards them.
/// </summary>
public class AssignmentUpdater(JsonFile<List<Assignment>> assignments) : IDisposable
{
    private readonly List<Action<List<Assignment>>> _changes = [];

    public void DeleteAll() => _changes.Add(a => a.Clear());

    public void DeleteRange(Func<Assignment, bool> predicate) => _changes.Add(a => a.RemoveAll(b => predicate(b)));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        assignments.Update(a => _changes.ForEach(change => change(a)));
        _changes.Clear();
        return Task.CompletedTask;
    }

    public void Dispose() => _changes.Clear();
}
