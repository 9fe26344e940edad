using System.Runtime.Versioning;
using Autofac;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.Balances;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Pages.Administration.Productivity;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using AllowedLeavesEntity = Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves.AnnualLeave;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
  /// <summary>
  /// Requires a stored password reset record for this username; ResetPasswordHardAsync is the
  /// variant that tolerates a missing one.
  /// </summary>
  public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
  {
    string passwordResetSecret = await username_password_resetsByUsername.LoadAsync(cyveTorUser.Username, cancellationToken);

    // UserKey is set to the username, so both keys of the rebuilt user are the same value.
    var serverUser = new ServerUser(
      username: cyveTorUser.Username,
      displayName: cyveTorUser.DisplayName,
      userKey: cyveTorUser.Username,
      pwd: cyveTorUser.Password,
      cookieSecret: cyveTorUser.CookieSecret,
      lockSecret: cyveTorUser.LockSecret,
      passwordResetSecret: passwordResetSecret,
      userType: CyveTorUser.CyveTorUserType);

    await username_users.StoreAsync(cyveTorUser.Username, serverUser, cancellationToken);

    return serverUser;
  }

  public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
  {
    // A missing reset record gives null here, and the user is stored with no reset secret instead
    // of the reset failing.
    string? passwordResetSecret = await username_password_resetsByUsername.LoadAsyncOrDefault(cyveTorUser.Username, cancellationToken);

    var serverUser = new ServerUser(
      username: cyveTorUser.Username,
      displayName: cyveTorUser.DisplayName,
      userKey: cyveTorUser.Username,
      pwd: cyveTorUser.Password,
      cookieSecret: cyveTorUser.CookieSecret,
      lockSecret: cyveTorUser.LockSecret,
      passwordResetSecret: passwordResetSecret,
      userType: CyveTorUser.CyveTorUserType);

    await username_users.StoreAsync(cyveTorUser.Username, serverUser, cancellationToken);

    return serverUser;
  }

  /// <summary>
  /// Users are stored twice, by id and by username; every update writes both copies so lookups by
  /// either key agree.
  /// </summary>
  public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
  {
    ServerUser serverUser = await user_usersByUserId.LoadAsync(userId, cancellationToken);

    var updatedUser = serverUser with { Email = email };

    await user_usersByUserId.StoreAsync(userId, updatedUser, cancellationToken);
    // The username copy is keyed by updatedUser.Username, which the e-mail change leaves as it
    // was.
    await username_users.StoreAsync(updatedUser.Username, updatedUser, cancellationToken);
  }

  public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) => new CyveTorUser(
  username: username,
  displayName: displayName,
  password: password,
  token: token,
  cookieSecret: cookieSecret,
  lockSecret: lockSecret,
  passwordResetSecret: passwordResetSecret);

  /// <summary>
  /// Both stored copies get the disabled state; writing only one would let the other key still load
  /// an active user.
  /// </summary>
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

    await user_usersByUserId.StoreAsync(serverUser.UserId, deactivatedUser, cancellationToken);
    await username_users.StoreAsync(deactivatedUser.Username, deactivatedUser, cancellationToken);
    return deactivatedUser;
  }

  public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
  {
    // Deletes every reset whose time is before the current UTC time, so a reset expiring exactly
    // now is kept until the next run.
    await passwordResetByTime.RemoveAllBeforeAsync(DateTime.UtcNow, cancellationToken);
  }

  public async Task<bool> IsUserCountBelowLicenseLimitAsync(
    CancellationToken cancellationToken = default)
  {
    // Counts every stored user, disabled ones included.
    var users = await user_usersByUserId.ListAsync(cancellationToken);
    // The comparison is strict: with MaxUserCount 10, nine users gives true and ten gives false,
    // so a new user can be added only while below the limit.
    return users.Count < servicesConfiguration.MaxUserCount;
  }

  public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
    IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
  {
    // Unlike ListAsync below, this load is not given the cancellation token.
    var currentUser = await user_usersByUserId.LoadAsync(currentUserId);
    var serverOperationsCount = Enum.GetValues(typeof(ServerUserOperation)).Length;

    // The builder sees only the users passed in, while CheckAllowedOperationsAsync gives it every
    // stored user, so results can differ for the same user.
    var usersOperationBuilder = new UsersAllowedOperationsBuilder(
      users: users,
      currentUser: currentUser,
      serverOperationsCount: serverOperationsCount);

    // ToDictionary throws if two users share a UserId.
    return users.ToDictionary(_ => _.UserId, _ => usersOperationBuilder.GetAllowedOperations(_));
  }

  public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
  {
    var currentUser = await user_usersByUserId.LoadAsync(currentUserId);
    var users = await user_usersByUserId.ListAsync(cancellationToken);
    var serverOperationsCount = Enum.GetValues(typeof(ServerUserOperation)).Length;
    
    var usersOperationBuilder = new UsersAllowedOperationsBuilder(
      users: users,
      currentUser: currentUser,
      serverOperationsCount: serverOperationsCount);

    return usersOperationBuilder.CheckAllowedOperation(user, serverUserOperation);
  }

  public async Task SetMailErrorAsync(
    int userId, string mailError, CancellationToken cancellationToken)
  {
    ServerUser serverUser = await user_usersByUserId.LoadAsync(userId, cancellationToken);

    var updatedUser = serverUser with { MailError = mailError };

    await user_usersByUserId.StoreAsync(userId, updatedUser, cancellationToken);
    await username_users.StoreAsync(updatedUser.Username, updatedUser, cancellationToken);
  }

  [SupportedOSPlatform("windows")]
  private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
  {
    IServerWindowsUserService windowsUserService = autofacScopeResolver.Resolve<IServerWindowsUserService>();

    WindowsUser? windowsUser = await windowsUserService.FindWindowsUserFromActiveDirectoryAsync(user, cancellationToken);

    // No matching directory user leaves the stored name unchanged.
    if (windowsUser is null)
    {
      return;
    }

    var updatedUser = user with { DisplayName = windowsUser.Name };
    await user_usersByUserId.StoreAsync(updatedUser.UserId, updatedUser, cancellationToken);
    await username_users.StoreAsync(updatedUser.Username, updatedUser, cancellationToken);
  }

  /// <summary>
  /// Timelines and work-time settings go first, then leaves, balances and the team membership; each
  /// item is deleted separately, so a failure part-way leaves the earlier deletions in place.
  /// </summary>
  private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
  {
    await DeleteUserTimelinesAsync(user.UserId, cancellationToken);
    await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);

    // The query is already by user id; the filter also drops any row for another user before it is
    // deleted.
    var usersLeaves = (await allowedLeavesRepository.GetAllowedLeaveByUserIdAsync(user.UserId))
      .Where(_ => _.UserId == user.UserId)
      .ToList();
    foreach (AllowedLeavesEntity leave in usersLeaves)
    {
      await allowedLeavesRepository.DeleteUserLeaveAsync(leave.LeaveType.LeaveTypeId, user.UserId);
    }

    var leaveBalancesList = await leaveBalanceRepository.GetLeaveBalancesByUserIdAsync(user.UserId);
    foreach (LeaveBalance leaveBalance in leaveBalancesList)
    {
      await leaveBalance.DeleteAsync();
    }

    // A user has at most one team membership here; none means nothing to remove.
    TeamMember? teamMember = await teamMemberRepository.GetByUserIdAsync(user.UserId);
    if (teamMember is not null)
    {
      await teamMemberRepository.RemoveAsync(teamMember);
    }
  }

  private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
  {
    // All settings are loaded and filtered in memory, and ToList copies the matches so removing
    // them does not change the sequence being iterated.
    var settings = (await customWorkTimeSettingsRepository.QueryAsync())
      .Where(_ => _.OwnerId == userId)
      .ToList();

    foreach (CustomWorkTimeSettings customWorkTimeSettings in settings)
    {
      await customWorkTimeSettingsRepository.RemoveAsync(customWorkTimeSettings, cancellationToken);
    }
  }

  private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
  {
    ITimelineRepository timelineRepository = autofacScopeResolver.Resolve<ITimelineRepository>();
    // Every timeline is loaded, then only this user's are kept; ToList takes the copy before any
    // removal.
    var userTimelines = (await timelineRepository.GetAllAsync(cancellationToken))
        .Where(timeline => timeline.OwnerId == userId)
        .ToList();

    foreach (Timeline userTimeline in userTimelines)
    {
      await timelineRepository.RemoveAsync(userTimeline, cancellationToken);
    }
  }
}
