using Microsoft.AspNetCore.Identity;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// One-way password hashes, made and checked by ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<ServerUser> _hasher = new();

    public string HashPassword(string password)
    {
        return _hasher.HashPassword(null!, password);
    }

    public bool VerifyPassword(string passwordHash, string password)
    {
        return _hasher.VerifyHashedPassword(null!, passwordHash, password) != PasswordVerificationResult.Failed;
    }
}
