using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Who the code runs as: the user, its token and the settings scopes that its snapshots read.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Runs the code that follows as the context's user until the result is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public static UserContext? Current => CurrentContext.Value;

    public IDisposable Create(UserContext userContext)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = userContext;
        return new Scope(() => CurrentContext.Value = previous);
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

public interface IUserAccessor
{
    ServerUser? User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// The user of the current context, else the one signed in to the current HTTP request.
/// </summary>
public class UserAccessor(IHttpContextAccessor httpContextAccessor, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase)
    : IUserAccessor, IAuthorizationTokenAccessor
{
    public ServerUser? User => UserContextScopeFactory.Current?.User ?? GetSignedInUser();

    public AuthorizationToken Token
    {
        get
        {
            if (UserContextScopeFactory.Current is { } context)
                return context.Token;
            var user = GetSignedInUser();
            return user == null ? AuthorizationToken.NotSet : new AuthorizationToken(serverRoleDatabase.GetOperations(user.UserId));
        }
    }

    private ServerUser? GetSignedInUser()
    {
        var userId = httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
        return userId == null ? null : userDatabase.GetUserAsync(int.Parse(userId)).GetAwaiter().GetResult();
    }
}
