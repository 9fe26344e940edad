namespace Oblatix.CyveTor.Server.Categories;

public static class CategoryIds
{
    /// <summary>
    /// The category of what is left out of the category reports.
    /// </summary>
    public const int Ignore = 0;
}
