namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// Paging data of a page: the address of the next page, null on the last one.
/// </summary>
public record LinksDto(string Next);
