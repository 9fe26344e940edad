namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Where a user signs in from (CyveTor or Windows), found on the server by UserType and UserKey.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(
    string[] UserTypes,
    string UserKey,
    string Username,
    IReadOnlyDictionary<string, string> Claims,
    IReadOnlyList<string> Groups,
    string? Name);

public record GetOrCreateUserResult(ServerUser ServerUser, bool UserWasChanged);
