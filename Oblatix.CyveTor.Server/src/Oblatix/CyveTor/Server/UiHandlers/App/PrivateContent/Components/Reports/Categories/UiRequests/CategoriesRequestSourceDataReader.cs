namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// Reads the source data of the category report requests.
/// </summary>
public class CategoriesRequestSourceDataReader
{
}
