namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserOperation
{
    Delete,
    Archive,
    Activate,
    ChangeEmail,
    ResetPassword,
}

/// <summary>
/// Decides what the current user may do with a user: not delete or archive oneself, activate an
/// archived user only below the licence's user limit, and change the e-mail or reset the password
/// only of user-and-password users while that is the sign-in in use.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        var isSelf = user.UserId == currentUserId;
        if (!isSelf)
            operations.Add(ServerUserOperation.Delete);
        if (!isSelf && !user.Archived)
            operations.Add(ServerUserOperation.Archive);
        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Activate);
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ChangeEmail);
            if (user.LockSecret == null)
                operations.Add(ServerUserOperation.ResetPassword);
        }

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetFor(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
