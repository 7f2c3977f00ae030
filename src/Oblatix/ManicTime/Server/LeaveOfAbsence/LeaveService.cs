/*
 * Deletes leaves, kept as lists in JSON files in the data folder: one user's leaves, or every
 * leave type. Each delete loads the whole file, changes the list and writes it back under that
 * file's lock, then returns a completed task, so the work is done before the caller awaits.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To);

/// <summary>
/// Leaves of users, kept in leaves.json.
/// </summary>
public class LeaveService(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<Leave>> _leaves = new(settings.DataDir(), "leaves.json");

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        // The file is rewritten even when the user has no leaves and nothing is removed.
        _leaves.Update(leaves => leaves.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}

public record LeaveType(int Id, string Name);

/// <summary>
/// Leave types, kept in leaveTypes.json; the data folder holds one tenant.
/// </summary>
public class LeaveTypeDatabase(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<LeaveType>> _leaveTypes = new(settings.DataDir(), "leaveTypes.json");

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _leaveTypes.Update(leaveTypes => leaveTypes.Clear());
        return Task.CompletedTask;
    }
}
