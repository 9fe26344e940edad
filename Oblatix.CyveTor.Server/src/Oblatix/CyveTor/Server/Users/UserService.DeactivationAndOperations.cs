/*
 * Deactivates users, checks the license seat limit and answers which operations a current user may
 * perform on other users, as one part of a partial service class. Deactivation copies the record
 * with a `with` expression, disabling it and clearing login-failure, cookie, lock-mail and
 * password-reset state, then saves it. The seat check compares the number of users returned by the
 * database query against the license seat count. The two operation methods pass straight through
 * to the class's per-user operation helpers.
 */
using System.Runtime.Versioning;
using Autofac;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using AllowedLeavesEntity = Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves.AnnualLeave;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
  /// <summary>
  /// Builds a CyveTorUser, passing each optional secret through unchanged, so any left null stays
  /// null.
  /// </summary>
  public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) => new CyveTorUser(
  username: username,
  displayName: displayName,
  password: password,
  token: token,
  cookieSecret: cookieSecret,
  lockSecret: lockSecret,
  passwordResetSecret: passwordResetSecret);

  public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
  {
    // clear active session and lock mail
    ServerUser deactivatedUser = serverUser with
    {
      Disabled = true,
      LastLoginFailTime = null,
      CookieSecret = null,
      LockMailNotificationCount = 0,
      PasswordResetSecret = null,
    };

    // Returns the result of the save rather than the local copy.
    return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken);
  }

  public async Task<bool> IsUserCountBelowLicenseLimitAsync(
    CancellationToken cancellationToken = default)
  {
    // When no license is read, the limit falls back to 1, so the result is true only while the
    // query returns zero users.
    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken);
    // The comparison is strict: with a seat count of 10, nine users gives true and ten gives false,
    // so a new user can be added only while below the limit.
    return users.Length < (_licenseReader.GetLicense()?.TrialUsageData.SeatCount ?? 1);
  }

  public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
    IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
  {
    // The users go last here, matching the helper's parameter order, and its dictionary is
    // returned as is.
    return await GetUsersOperationsAsync(currentUserId, cancellationToken, users);
  }

  public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
  {
    // The helper takes the acting user's id before the target user, the reverse of this method's
    // order.
    return await IsUserAllowedOperationAsync(currentUserId, user, serverUserOperation, cancellationToken);
  }
}
