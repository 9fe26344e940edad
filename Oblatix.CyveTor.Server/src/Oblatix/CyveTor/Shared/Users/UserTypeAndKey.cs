namespace Oblatix.CyveTor.Shared.Users;

public static class UserTypeAndKey
{
    /// <summary>
    /// One text for a user's type and key, unique among all users.
    /// </summary>
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
