using Oblatix.CyveTor.Server.Data;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public record ServerRole
{
    public string Name { get; init; } = "";
    public Operation[] Operations { get; init; } = [];
    public int[] UserIds { get; init; } = [];
}

/// <summary>
/// The roles file of the data folder: each role grants its operations to its users.
/// </summary>
public class ServerRoleDatabase(JsonFileStore store)
{
    public const string Administrators = "Administrators";
    private const string StoreName = "roles";

    public IReadOnlySet<Operation> GetOperations(int userId)
    {
        return store.Read<List<ServerRole>>(StoreName)
            .Where(a => a.UserIds.Contains(userId))
            .SelectMany(a => a.Operations)
            .ToHashSet();
    }

    /// <summary>
    /// Adds the user to the Administrators role, which holds every operation, creating the role
    /// when it is missing.
    /// </summary>
    public Task AddAdministratorAsync(int userId, CancellationToken cancellationToken)
    {
        store.Update<List<ServerRole>, int>(StoreName, roles =>
        {
            var role = roles.SingleOrDefault(a => a.Name == Administrators) ?? new ServerRole { Name = Administrators };
            roles.Remove(role);
            roles.Add(role with { Operations = Enum.GetValues<Operation>(), UserIds = role.UserIds.Append(userId).Distinct().ToArray() });
            return roles.Count;
        });
        return Task.CompletedTask;
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        store.Update<List<ServerRole>, int>(StoreName, roles =>
        {
            for (var i = 0; i < roles.Count; i++)
                roles[i] = roles[i] with { UserIds = roles[i].UserIds.Where(a => a != userId).ToArray() };
            return roles.Count;
        });
        return Task.CompletedTask;
    }
}
