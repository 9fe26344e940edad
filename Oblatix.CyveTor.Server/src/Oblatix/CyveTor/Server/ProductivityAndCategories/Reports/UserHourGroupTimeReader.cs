namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

/// <summary>
/// Reads UserHourGroupTime rows for the productivity and category reports.
/// </summary>
public class UserHourGroupTimeReader
{
}
