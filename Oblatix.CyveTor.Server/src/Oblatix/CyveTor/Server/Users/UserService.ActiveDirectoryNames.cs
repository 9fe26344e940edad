/*
 * Updates user names from Active Directory one user at a time inside a profiling scope, and adds a
 * single-user form of the batch allowed-operations lookup.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

        foreach (var user in users)
            await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
    }
}

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        var operationsPerUser = await userService.GetAllowedOperationsAsync(
            new[] {user}, currentUserId, cancellationToken).ConfigureAwait(false);

        // Single throws unless the batch result holds exactly one entry, and that entry's value is
        // taken as the given user's operations.
        return operationsPerUser.Single().Value;
    }
}
