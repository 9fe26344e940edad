/*
 * Stages assignment changes in memory and writes the merged list back through the global app
 * settings updater on Commit. Update stores one value per key, and the last call for a key wins.
 * GetAssignments lazily replays the stored assignments, swaps in staged values, drops keys staged
 * as Empty, then appends staged keys not already stored. Commit clears the staged changes after
 * saving.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public class AssignmentUpdater {
    readonly IGlobalAppSettingsUpdater _appSettingsUpdater;
    readonly Dictionary<AssignmentKey, AssignmentValue> _updates = new();

    public AssignmentUpdater(IGlobalAppSettingsUpdater appSettingsUpdater) {
        _appSettingsUpdater = appSettingsUpdater;
    }

    public IEnumerable<Assignment> GetAssignments() {
        HashSet<AssignmentKey> visitedUpdates = new();
        foreach (var assignment in _appSettingsUpdater.GetProductivityAndCategoryAssignments(true, true)) {
            if (_updates.TryGetValue(assignment.Key, out var updatedValue)) {
                visitedUpdates.Add(assignment.Key);
                if (updatedValue != AssignmentValue.Empty) {
                    // Keeps the stored instance when the value is unchanged, otherwise copies it
                    // with the staged value.
                    yield return assignment.Value == updatedValue ? assignment : assignment with { Value = updatedValue };
                } else {
                    // ignore (delete)
                }
            } else {
                yield return assignment;
            }
        }

        // Only staged keys not matched above are appended, so no key is emitted twice.
        foreach (var newAssignment in _updates.Where(a => a.Value != AssignmentValue.Empty && !visitedUpdates.Contains(a.Key)).Select(a => new Assignment(a.Key, a.Value))) {
            yield return newAssignment;
        }
    }

    public AssignmentUpdater Update(AssignmentKey key, AssignmentValue value) {
        _updates[key] = value;
        return this;
    }

    public void Commit() {
        _appSettingsUpdater.SetProductivityAndCategoryAssignments(GetAssignments());
        _updates.Clear();
    }
}
