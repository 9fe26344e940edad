/*
 * Looks up server users by their source's type and key, creates a stored record the first time an
 * external source is seen, and keeps the stored username in line with the source. The multi-source
 * GetAsync calls GetOrCreateUserAsync for one source at a time, so any of them may create a user.
 * The single-source GetAsync only reads and returns null when no record exists.
 * GetUsersOperationsAsync reads the authentication type and license headroom once and applies them
 * to every user passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Features.Indexed;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser[]> GetAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetAsync");
        var list = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            // Sources are awaited in turn, so results keep input order, and a repeated source
            // finds the user saved by its first occurrence.
            list.Add((await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false)).ServerUser);
        }

        return list.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
        // The lock is keyed by formatted type and key, so two calls for the same user cannot both
        // miss the lookup and save two records.
        using var __ = await _getOrCreateUserLock.LockAsync($"{UserTypeAndKey.Format(userSource.UserType, userSource.UserKey)}",
                cancellationToken)
            .ConfigureAwait(false);

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        // SingleOrDefault throws if more than one stored record matches.
        var user = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
        {
            // The check is for the exact type, so a subclass of CyveTorUser is still created here.
            if (userSource.GetType() == typeof(CyveTorUser))
                throw new UserNotFoundException();

            using (Profiler.Task("CreateUser"))
            {
                var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "",
                    details.Name ?? "");

                // Headroom is checked before the save, so the new user is not yet counted; over
                // the limit it is stored archived, not refused.
                if (await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false) == false)
                    user = user.Archive();

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, true);
        }

        // A null source username compares as empty, as at creation; only the username is
        // refreshed, while name and key are kept.
        if (user.Username != (userSource.Username ?? ""))
        {
            user = await _userDatabase
                .SaveAsync(user.Update(username: userSource.Username ?? "", name: user.Name, userKey: user.UserKey),
                    cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, false);
    }
    
    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetAsync");

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        return (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>> > GetUsersOperationsAsync(int currentUserId,
        CancellationToken cancellationToken,
        IEnumerable<ServerUser> users)
    {
        var authenticationType =
            _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimitAsync = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder =
            new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId,
                isUserCountBelowLicenseLimitAsync));
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.GetAllowedOperations(a));
    }
}
