/*
 * Extends UserService with batch user resolution, a seat-limit check, user locking and cleanup of
 * users marked deleted. Each method reads users from _userDatabase via a UserDatabaseQuery
 * variant, and most run inside a named profiler scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
		{
			var serverUsers = new List<ServerUser>();
			// Users are resolved one at a time in input order, so the array keeps the source
			// order; an empty source yields an empty array.
			foreach (var user in userSources)
			{
				var result = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
				serverUsers.Add(result.ServerUser);
			}

			return serverUsers.ToArray();
		}
	}

	public async Task<bool> CanCreateUser(CancellationToken cancellationToken = default)
	{
		var licenseData = _licenseReader.GetLicense();
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with
		{
			IncludeArchived = false
		}, cancellationToken).ConfigureAwait(false);

		// Without a license the limit is one seat, so creation is allowed only while no
		// non-archived user exists; with SeatCount 5 and five users, 5 < 5 is false.
		return users.Length < (licenseData?.TrialUsageData.SeatCount ?? 1);
	}

	public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserService.LockUserAsync"))
		{
			var cyveTorUser = (CyveTorUser)user;
			if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
			{
				throw new ArgumentException("LockUser arguments are missing.");
			}

			var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
			// SingleOrDefault throws if type and key match several records; no match returns null.
			var serverUser = serverUsers.SingleOrDefault();
			if (serverUser == null) return null;
			// The secret is encrypted before locking, and the caller receives the record SaveAsync
			// returns.
			var lockedUser = serverUser.Lock(TripleDesCipher.Encrypt(cyveTorUser.LockSecret));
			return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
		{
			// IncludeMarkedAsDeleted lets Deleted users reach the filter below.
			var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with
			{
				IncludeMarkedAsDeleted = true
			}, cancellationToken).ConfigureAwait(false);
			foreach (var serverUser in serverUsers.Where(a => a.Deleted))
			{
				await DeleteAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
