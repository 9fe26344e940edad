/*
 * Converts assignments and categories between domain types and flat, string-based settings
 * records, in both directions. The Format methods turn enum values into fixed names and the Parse
 * methods map those same names back, so each pair of switches must stay in step or stored settings
 * stop round-tripping. An enum value or name outside a switch throws ArgumentOutOfRangeException
 * instead of being dropped. Parsing an assignment takes an includeIgnores flag that can strip
 * Ignore markers from the result.
 */
using Oblatix.CyveTor.Server.Assignments;
using Oblatix.CyveTor.Server.Categories;
using Oblatix.CyveTor.Server.CyveTorApi;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

/// <summary>
/// Flat form of an assignment, where a null AssigneeType or AssigneeId gives an assignment with no
/// assignee, and a null ProductivityType text or CategoryId leaves that part of the value empty.
/// </summary>
public record AssignmentSettings(string AssigneeType, int? AssigneeId, string GroupType, string GroupKey, string ProductivityType, int? CategoryId);

public static class SettingsFormatter
{
    public static AssignmentSettings FormatAssignment(Assignment assignment)
    {
        return new AssignmentSettings(
            FormatAssigneeType(assignment.Key.Assignee?.Type),
            assignment.Key.Assignee?.Id,
            FormatGroupType(assignment.Key.Group.GroupType),
            assignment.Key.Group.GroupKey,
            FormatProductivityType(assignment.Value.ProductivityType),
            assignment.Value.CategoryId
        );
    }

    /// <summary>
    /// When includeIgnores is false, "Ignore" productivity is read as null and a CategoryId equal
    /// to CategoryIds.Ignore becomes null, while the key is kept. For example, ProductivityType
    /// "Ignore" with CategoryId CategoryIds.Ignore yields a value with both parts null. When it is
    /// true, both come through unchanged.
    /// </summary>
    public static Assignment ParseAssignment(this AssignmentSettings settings, bool includeIgnores)
    {
        var key = new AssignmentKey(
            ParseAssignee(settings.AssigneeType, settings.AssigneeId),
            new AssignmentGroup(ParseGroupType(settings.GroupType), settings.GroupKey)
        );

        var productivityType = ParseProductivityType(settings.ProductivityType, includeIgnores);

        var value = new AssignmentValue(
            productivityType,
            includeIgnores || settings.CategoryId != CategoryIds.Ignore
                ? settings.CategoryId
                : null
        );

        return new Assignment(key, value);
    }

    private static string? FormatAssigneeType(AssigneeType? assigneeType)
    {
        return assigneeType switch
        {
            AssigneeType.User => "User",
            AssigneeType.Team => "Team",
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
        };
    }

    private static AssigneeType? ParseAssigneeType(string? assigneeType)
    {
        return assigneeType switch
        {
            "User" => AssigneeType.User,
            "Team" => AssigneeType.Team,
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
        };
    }

    private static string? FormatProductivityType(ProductivityType? productivityType)
    {
        return productivityType switch
        {
            ProductivityType.Productive => "Productive",
            ProductivityType.Unproductive => "Unproductive",
            ProductivityType.Ignore => "Ignore",
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "productive" throws. "Ignore" with parseIgnores
    /// false returns null instead of throwing.
    /// </summary>
    private static ProductivityType? ParseProductivityType(string? productivityType, bool parseIgnores)
    {
        return productivityType switch
        {
            "Productive" => ProductivityType.Productive,
            "Unproductive" => ProductivityType.Unproductive,
            "Ignore" => parseIgnores ? ProductivityType.Ignore : null,
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }

    /// <summary>
    /// The group type is not nullable here, so unlike the assignee and productivity switches there
    /// is no null case, and any other value throws.
    /// </summary>
    private static string FormatGroupType(AssignmentGroupType groupType)
    {
        return groupType switch
        {
            AssignmentGroupType.Application => "Application",
            AssignmentGroupType.WebSite => "WebSite",
            _ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null)
        };
    }

    private static AssignmentGroupType ParseGroupType(string groupType)
    {
        return groupType switch
        {
            "Application" => AssignmentGroupType.Application,
            "WebSite" => AssignmentGroupType.WebSite,
            _ => throw new ArgumentOutOfRangeException(nameof(groupType), groupType, null)
        };
    }

    /// <summary>
    /// An assignee with only one of type and id collapses to null without failing.
    /// ParseAssigneeType runs first, so an unknown type name still throws even when the id is null.
    /// </summary>
    private static Assignee? ParseAssignee(string? assigneeType, int? id)
    {
        var parsedAssigneeType = ParseAssigneeType(assigneeType);
        return parsedAssigneeType is null || id is null
            ? null
            : new Assignee(
                parsedAssigneeType.Value,
                id.Value
            );
    }

    /// <summary>
    /// The display name comes from translating the stored key, so it depends on the ITranslation
    /// passed in, while IsDefault is set to true.
    /// </summary>
    public static Category ParseDefaultCategory(this DefaultCategorySettings category, ITranslation translation)
    {
        return new Category(category.Id, translation.Translate(category.TranslationKey), category.Color, IsDefault: true);
    }

    /// <summary>
    /// Custom categories keep their stored name untranslated and are marked non-default.
    /// </summary>
    public static Category ParseCustomCategory(this CustomCategorySettings category)
    {
        return new Category(category.Id, category.Name, category.Color, IsDefault: false);
    }

    /// <summary>
    /// CustomCategorySettings has no IsDefault field and ParseCustomCategory reads every one back
    /// as non-default, so a default category is rejected with ArgumentException instead of being
    /// written as custom.
    /// </summary>
    public static CustomCategorySettings FormatCustomCategory(Category category)
    {
        return category.IsDefault
            ? throw new ArgumentException("Cannot format default category")
            : new CustomCategorySettings(category.Id, category.Name, category.Color);
    }
}
