using System.Collections.Immutable;
using System.Net.Mail;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user of the server's own sign-in; its username is its e-mail address and its key the
/// username in lower case.
/// </summary>
public class CyveTorUser(
    string username,
    string? displayName = null,
    string? password = null,
    string? token = null,
    string? cookieSecret = null,
    string? lockSecret = null,
    string? passwordResetSecret = null) : IUserSource
{
    public const string CyveTorUserType = "CyveTor";

    public string UserType => CyveTorUserType;
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    public bool ValidateEmail()
    {
        return MailAddress.TryCreate(Username, out var address) && address.Address == Username;
    }

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult(new UserDetails([UserType], UserKey, Username, new Dictionary<string, string>(0),
            ImmutableList<string>.Empty, DisplayName));
    }
}
