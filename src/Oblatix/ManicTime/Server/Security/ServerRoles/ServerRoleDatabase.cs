using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(string Name, Operation[] Operations, int[] UserIds, bool IsDefault);

/// <summary>
/// Server roles, kept in serverRoles.json. Without that file there is one role, Administrators,
/// allowed every operation and holding user 1, the first user.
/// </summary>
public class ServerRoleDatabase(IGlobalAppSettingsSnapshot settings)
{
    private readonly JsonFile<List<ServerRole>> _roles = new(settings.DataDir(), "serverRoles.json",
        () => [new ServerRole("Administrators", Enum.GetValues<Operation>(), [1], false)]);

    public Task<Operation[]> GetOperationsAsync(int userId, CancellationToken cancellationToken) =>
        Task.FromResult(_roles.Read().Where(a => a.UserIds.Contains(userId)).SelectMany(a => a.Operations).Distinct().ToArray());

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        _roles.Update(roles =>
        {
            for (var i = 0; i < roles.Count; i++)
                roles[i] = roles[i] with { UserIds = roles[i].UserIds.Where(a => a != userId).ToArray() };
        });
        return Task.CompletedTask;
    }
}
