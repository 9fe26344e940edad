/*
 * Defines the user store, the filter record that selects users from it, and helpers that build
 * those filters. Each helper starts from All, so archived users are included and users marked as
 * deleted are left out. GetAllUsersAsync is the one helper that adds them back. Matches spells out
 * the filter rules: a null criterion accepts any user.
 */
namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Stores the user, giving a new user (UserId 0) the next free id, and returns it as stored.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// All holds archived users and leaves out users marked as deleted.
/// </summary>
public record UserDatabaseQuery(
    int[]? UserIds = null,
    string? UserType = null,
    string? UserKey = null,
    bool IncludeArchived = true,
    bool IncludeMarkedAsDeleted = false)
{
    public static UserDatabaseQuery All { get; } = new();

    /// <summary>
    /// The with-expression keeps the other filters. Passing no ids gives an empty array rather than
    /// null, and an empty array matches no user.
    /// </summary>
    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
        this with { UserType = userType, UserKey = userKey };

    public bool Matches(ServerUser user)
    {
        // Example: UserIds [3, 5] with UserType null matches user 5 of any type, unless the
        // archived or deleted flags exclude it.
        return (UserIds == null || UserIds.Contains(user.UserId))
               && (UserType == null || UserType == user.UserType)
               && (UserKey == null || UserKey == user.UserKey)
               && (IncludeArchived || !user.Archived)
               && (IncludeMarkedAsDeleted || !user.Deleted);
    }
}

public static class IUserDatabaseExtensions
{
    public static Task<ServerUser[]> GetUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken, params int[] userIds)
    {
        return userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }

    public static async Task<ServerUser?> GetUserAsync(this IUserDatabase userDatabase, int userId, CancellationToken cancellationToken = default)
    {
        // SingleOrDefault answers null when no user has the id, which includes a user marked as
        // deleted. It throws if more than one user comes back.
        return (await userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault();
    }

    /// <summary>
    /// Every stored user, those marked as deleted too.
    /// </summary>
    public static Task<ServerUser[]> GetAllUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken)
    {
        return userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken);
    }
}
