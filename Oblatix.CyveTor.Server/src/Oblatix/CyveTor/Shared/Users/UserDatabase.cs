using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The users file of the data folder.
/// </summary>
public class UserDatabase(JsonFileStore store) : IUserDatabase
{
    private const string StoreName = "users";

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        return Task.FromResult(store.Read<List<ServerUser>>(StoreName).Where(query.Matches).ToArray());
    }

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        return Task.FromResult(store.Update<List<ServerUser>, ServerUser>(StoreName, users =>
        {
            if (user.UserId == 0)
                user = user with { UserId = users.Select(a => a.UserId).DefaultIfEmpty().Max() + 1 };
            users.RemoveAll(a => a.UserId == user.UserId);
            users.Add(user);
            return user;
        }));
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        store.Update<List<ServerUser>, int>(StoreName, users => users.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
