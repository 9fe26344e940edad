/*
 * Declares the user operations that the server's handlers call. These cover looking up or creating
 * users from sign-in sources, account changes such as locking, password resets and e-mail, and
 * removing a user and the data that refers to them. They also cover deciding which
 * ServerUserOperation values the current user may perform on other users. Most methods are
 * asynchronous and take a cancellation token, and several return the updated ServerUser. The
 * allowed-operation queries return sets keyed by user id, the same shape that
 * UsersAllowedOperationsBuilder caches.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The server's users: sign-in sources, CyveTor accounts, deletion with every reference, and the
/// operations that one user may do on others.
/// </summary>
public interface IUserService
{
    bool CanEditUsers { get; }

    Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a GetOrCreateUserResult, whereas the plural form below returns only the users.
    /// </summary>
    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default);
    /// <summary>
    /// Builds a source from plain values; every argument after the username is optional and
    /// defaults to null.
    /// </summary>
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

    Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken);
    Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);
    Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable user, whereas LockUserAsync and UnlockUserAsync always return a
    /// ServerUser.
    /// </summary>
    Task<ServerUser?> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    /// <summary>
    /// Sets new credentials when the supplied password reset secret matches the stored one; null
    /// otherwise.
    /// </summary>
    Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    /// <summary>
    /// Sets new credentials without a password reset secret; null for an unknown user.
    /// </summary>
    Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);
    Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);
    Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);
    Task<ServerUser> DeleteUserAsync(ServerUser serverUser, CancellationToken cancellationToken);
    Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only a user id, whereas DeleteUserAsync takes and returns a ServerUser.
    /// </summary>
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
    Task DeleteAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken);
    Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken = default);
    Task RemoveUserTimelinesAsync(int userId, CancellationToken cancellationToken);
    Task RemoveUserWorkTimesAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Renames every user but one of each username that several users share, to username_old,
    /// username_old1, ...
    /// </summary>
    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);
    Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken);
    Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);
    Task<bool> CanCreateUser(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both methods give the allowed operations per user id for many users. GetUsersOperationsAsync
    /// takes the cancellation token before the users and requires it, while this one takes it last
    /// and makes it optional.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, CancellationToken cancellationToken, IEnumerable<ServerUser> users);
    /// <summary>
    /// Both methods ask about one operation on one user, with the user and the current user id in
    /// opposite order, so check which argument goes where.
    /// </summary>
    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);
    Task<bool> IsUserAllowedOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);
}
