using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public enum ServerUserOperation
{
    SetPrimaryTeam,
    ChangeEmail,
    Lock,
    Deactivate,
    Delete,
    Activate
}

/// <summary>
/// What the current user may do on another user. A deleted user allows nothing; nobody
/// deactivates, deletes or locks themselves; e-mail and lock concern CyveTor users under CyveTor
/// sign-in; an archived user is activated only while the licence has a free seat.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;

        var self = user.UserId == currentUserId;
        var cyveTorUser = authenticationType == CyveTorUser.CyveTorUserType && user.UserType == CyveTorUser.CyveTorUserType;
        operations.Add(ServerUserOperation.SetPrimaryTeam);
        if (cyveTorUser)
            operations.Add(ServerUserOperation.ChangeEmail);
        if (cyveTorUser && !self)
            operations.Add(ServerUserOperation.Lock);
        if (!self && !user.Disabled)
            operations.Add(ServerUserOperation.Deactivate);
        if (!self)
            operations.Add(ServerUserOperation.Delete);
        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Activate);
        return operations;
    }
}

/// <summary>
/// The operations for many users, each worked out once.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    private readonly Dictionary<int, IReadOnlySet<ServerUserOperation>> _operationsByUserId = new();

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        if (!_operationsByUserId.TryGetValue(user.UserId, out var operations))
            _operationsByUserId[user.UserId] = operations = userAllowedOperationsBuilder.Build(user);
        return operations;
    }
}
