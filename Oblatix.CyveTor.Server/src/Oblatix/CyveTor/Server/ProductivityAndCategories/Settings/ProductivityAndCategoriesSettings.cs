/*
 * Reads and writes productivity and category settings through global app settings snapshots and
 * updaters. Categories are default entries, translated on read, followed by custom entries that
 * must pass validation when written. Assignments are parsed into Assignment values and can be
 * filtered to leave out browser applications. The garbage collection helpers rewrite the
 * assignment list without entries whose team or user is gone.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public record CustomCategorySettings(int Id, string Name, string Color);

public record DefaultCategorySettings(int Id, string TranslationKey, string Color);

public static class ProductivityAndCategoriesAppSettingsExtensions
{
    public static IEnumerable<Category> GetCategories(this IGlobalAppSettingsSnapshot snapshot,
                                                      ITranslation translation)
    {
        // Default categories come first, then custom ones. Both are lazy, so the settings are read
        // only when the result is enumerated.
        return snapshot.GetDefaultCategories(translation)
                       .Concat(snapshot.GetCustomCategories());
    }

    public static IEnumerable<Category> GetDefaultCategories(this IGlobalAppSettingsSnapshot snapshot,
                                                             ITranslation translation)
    {
        foreach (var category in snapshot.GetArray<DefaultCategorySettings>(SettingKey.ProductivityAndCategoryDefaultCategories)
                                         .Select(a => a.ParseDefaultCategory(translation)))
            yield return category;
    }

    public static IEnumerable<Category> GetCustomCategories(this IGlobalAppSettingsSnapshot snapshot)
    {
        foreach (var category in snapshot.GetArray<CustomCategorySettings>(SettingKey.ProductivityAndCategoryCustomCategories)
                                         .Select(a => a.ParseCustomCategory()))
            yield return category;
    }

    public static void SetCustomCategories(this IGlobalAppSettingsUpdater updater,
                                           IEnumerable<CustomCategorySettings> customCategories)
    {
        // Validate is a lazy iterator. Its exceptions are raised only while the sequence is being
        // enumerated, not when SetCustomCategories is called.
        updater.Update(SettingKey.ProductivityAndCategoryCustomCategories, Validate(), UpdateOptions.ThrowIfParentMissing);
        return;

        IEnumerable<CustomCategorySettings> Validate()
        {
            var seenIds = new HashSet<int>();
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var x in customCategories)
            {
                // Ids up to 1000 are rejected, so 1000 fails and 1001 passes.
                if (x.Id <= 1000)
                    throw new ArgumentException($"Custom category id must be greater than 1000: {x}");
                if (!seenIds.Add(x.Id))
                    throw new ArgumentException($"Duplicate custom category ID: {x}");
                // Names are compared without regard to case, so "Work" followed by "work" counts
                // as a duplicate.
                if (!seenNames.Add(x.Name))
                    throw new ArgumentException($"Duplicate custom category name: {x}");

                yield return x;
            }
        }
    }

    public static bool IsProductivityDefined(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Uses the filtered list, with includeIgnores and includeBrowsers both false. Assignments
        // to browser applications therefore never make this true.
        return snapshot.GetProductivityAndCategoryAssignments(false, false).Any(a => a.Value.ProductivityType is ProductivityType.Productive or ProductivityType.Unproductive);
    }

    public static bool IsCategoriesDefined(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.GetProductivityAndCategoryAssignments(false, false)
                       .Any(a => a.Value.CategoryId != null && a.Value.CategoryId != CategoryIds.Ignore);
    }

    public static Assignment[] GetProductivityAndCategoryAssignments(this IGlobalAppSettingsSnapshot snapshot,
                                                                     bool includeIgnores = true,
                                                                     bool includeBrowsers = false)
    {
        return snapshot.GetArray<AssignmentSettings>(SettingKey.ProductivityAndCategoryAssignments)
                       .Select(a => a.ParseAssignment(includeIgnores))
                       .Where(a => includeBrowsers || a.Key.Group.GroupType != AssignmentGroupType.Application || !(Browsers.IsBrowser(a.Key.Group.GroupKey)))
                       .ToArray();
    }

    public static void SetProductivityAndCategoryAssignments(this IGlobalAppSettingsUpdater updater,
                                                             IEnumerable<Assignment> value)
    {
        updater.Update(SettingKey.ProductivityAndCategoryAssignments, value.Select(SettingsFormatter.FormatAssignment), UpdateOptions.ThrowIfParentMissing);
    }

    public static AssignmentUpdater GetProductivityAndCategoryAssignmentUpdater(this IGlobalAppSettingsUpdater appSettingsUpdater)
    {
        return new AssignmentUpdater(appSettingsUpdater);
    }

    public static void CollectProductivityAndCategoryTeamGarbage(this IGlobalAppSettingsUpdater updater,
                                                                 IReadOnlySet<int> teamIdsToKeep,
                                                                 ILogger logger)
    {
        // An assignment with a null Assignee has a null Type, which is not Team, so it is kept.
        // Team assignments are kept only if their id is in teamIdsToKeep.
        updater.CollectProductivityAndCategoryGarbage(a => a.Key.Assignee?.Type != AssigneeType.Team || teamIdsToKeep.Contains(a.Key.Assignee.Id),
                                                      logger);
    }

    public static void CollectProductivityAndCategoryUserGarbage(this IGlobalAppSettingsUpdater updater,
                                                                 int userIdToDelete,
                                                                 ILogger logger)
    {
        // Removes only assignments to the given user. Team assignments are kept even if they share
        // the same id.
        updater.CollectProductivityAndCategoryGarbage(a => a.Key.Assignee?.Type != AssigneeType.User || a.Key.Assignee.Id != userIdToDelete,
                                                      logger);
    }

    private static void CollectProductivityAndCategoryGarbage(this IGlobalAppSettingsUpdater updater,
                                                              Func<Assignment, bool> keepAssignment,
                                                              ILogger logger)
    {
        var anythingDeleted = false;
        // ToArray must run before the check below, because the lazy iterator sets anythingDeleted
        // only as it is enumerated.
        var assignments = EnumerateAssignments().ToArray();
        // The settings are rewritten only when at least one assignment was removed.
        if (anythingDeleted)
            updater.SetProductivityAndCategoryAssignments(assignments);

        return;

        IEnumerable<Assignment> EnumerateAssignments()
        {
            // Browser assignments are included here, so writing back the kept array doesn't remove
            // them along with the garbage.
            foreach (var assignment in updater.GetProductivityAndCategoryAssignments(true, true))
            {
                if (keepAssignment(assignment))
                {
                    yield return assignment;
                }
                else
                {
                    anythingDeleted = true;
                    logger.LogInformation("Deleting assignment '{Assignment}'", assignment);
                }
            }
        }
    }
}
