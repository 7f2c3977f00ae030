/*
 * Stores annual leave allowances per user and year as a list in a JSON file under the data
 * directory, read whole on each query.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId, int Year, double Days);

/// <summary>
/// Annual leave allowances, kept in annualLeaves.json.
/// </summary>
public class AnnualLeaveDatabase(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<AnnualLeave>> _annualLeaves = new(settings.DataDir(), "annualLeaves.json");

    public Task<IEnumerable<AnnualLeave>> GetAllAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IEnumerable<AnnualLeave>>(_annualLeaves.Read());

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        // Removes every entry with that id; an unknown id leaves the list unchanged.
        _annualLeaves.Update(annualLeaves => annualLeaves.RemoveAll(a => a.Id == id));
        return Task.CompletedTask;
    }
}
