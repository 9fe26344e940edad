namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

/// <summary>
/// Reads the source data of the productivity report requests.
/// </summary>
public class ProductivityRequestSourceDataReader
{
}
