namespace Oblatix.CyveTor.Server.Security;

public enum Operation
{
    UiAccess,
    UiReportsAccess,
    EditSettings,
    CreateSetup,
    EditTimelines,
    EditTeams,
    EditProductivity
}

/// <summary>
/// The operations that the signed-in user's server roles grant. NotSet stands for nobody signed
/// in.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}
