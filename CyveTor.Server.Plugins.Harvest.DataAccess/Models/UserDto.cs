namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// The user named in an entry or assignment.
/// </summary>
public record UserDto(long Id, string Name);
