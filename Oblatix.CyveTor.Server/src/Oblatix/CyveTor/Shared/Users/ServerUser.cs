using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user as the server stores it. Password is a hash; Token, CookieSecret, LockSecret and
/// PasswordResetSecret are stored encrypted. A user with a LockSecret is locked until it unlocks.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public int LockMailNotificationCount { get; init; }
    public string? MailError { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public DateTime? LastLoginFailTime { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool Archived { get; init; }
    public bool Disabled { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// The name, or the username when the user has none.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;

    public static ServerUser CreateNew(string userType, string userKey, string username, string name,
        string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null,
        int lockMailNotificationCount = 0, string? mailError = null)
    {
        return new ServerUser
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            Name = name,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            LockMailNotificationCount = lockMailNotificationCount,
            MailError = mailError
        };
    }

    public ServerUser Update(string username, string name, string userKey) =>
        this with { Username = username, Name = name, UserKey = userKey };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Disabled = true };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    /// <summary>
    /// Ends the user's sign-ins; it signs in again only after unlocking with the lock secret.
    /// </summary>
    public ServerUser Lock(string lockSecret) =>
        this with { LockSecret = lockSecret, Password = null, Token = null, CookieSecret = null };

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with
        {
            Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null,
            LockMailNotificationCount = 0, MailError = null
        };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Sets new credentials and uses up the pending password reset.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    /// <summary>
    /// Sets new credentials whether or not a password reset is pending.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret };
}
