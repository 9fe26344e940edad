/*
 * Holds the dotted setting paths under which the productivity and category data is stored. Both
 * category keys share the "productivityAndCategories.categories" prefix.
 */
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

[SuppressMessage("ReSharper", "InconsistentNaming")]
[SuppressMessage("ReSharper", "IdentifierTypo")]
public static class SettingKey
{
    /// <summary>
    /// Read by GetDefaultCategories as an array of DefaultCategorySettings.
    /// </summary>
    public const string ProductivityAndCategoryDefaultCategories = "productivityAndCategories.categories.default";
    public const string ProductivityAndCategoryCustomCategories = "productivityAndCategories.categories.custom";
    /// <summary>
    /// Holds the AssignmentSettings array that is read and written by the assignment helpers.
    /// </summary>
    public const string ProductivityAndCategoryAssignments = "productivityAndCategories.assignments";
}
