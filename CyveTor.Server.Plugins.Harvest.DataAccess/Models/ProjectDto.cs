namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// The project named in an entry or assignment.
/// </summary>
public record ProjectDto(long Id, string Name);
