/*
 * Works out, for each user, the productivity type and category for each group by stacking three
 * layers: assignments for everyone, then the user's primary team, then the user.
 * GetAssignmentsByAssignee first sorts assignments into an everyone map (no assignee) and
 * per-assignee maps, merging repeats of the same group. GetEffectiveAssignmentsByUserId then picks
 * each user's team and user maps, and GetEffectiveAssignments merges the three layers in that
 * order. Each later layer overrides field by field through AssignmentValue.Update, so a null field
 * keeps the earlier layer's value.
 */
using System.Collections.ObjectModel;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

using AssignmentByGroup = IReadOnlyDictionary<AssignmentGroup, AssignmentValue>;

public static class AssignmentResolver {
    public static IReadOnlyDictionary<int, AssignmentByGroup> GetEffectiveAssignmentsByUserId(IEnumerable<ServerUser> users, IEnumerable<Assignment> assignments) {
        AssignmentsByAssignee assignmentsByAssignee = GetAssignmentsByAssignee(assignments);
        // ToDictionary throws if two users share a UserId. A user without PrimaryTeamId, or with
        // no team or user entries, gets a null layer, which the merge skips.
        return users.ToDictionary(
            a => a.UserId,
            a => GetEffectiveAssignments(
                assignmentsByAssignee.EveryoneAssignments,
                a.PrimaryTeamId is null ? null : assignmentsByAssignee.AssigneeAssignments.GetValueOrDefault(new Assignee(AssigneeType.Team, a.PrimaryTeamId.Value)),
                assignmentsByAssignee.AssigneeAssignments.GetValueOrDefault(new Assignee(AssigneeType.User, a.UserId))
            )
        );
    }

    public static AssignmentByGroup GetEffectiveAssignments(AssignmentByGroup everyoneAssignments, AssignmentByGroup teamAssignments, AssignmentByGroup userAssignments) {
        Dictionary<AssignmentGroup, AssignmentValue> effectiveAssignments = new();
        UpdateEffectiveAssignments(everyoneAssignments);
        UpdateEffectiveAssignments(teamAssignments);
        UpdateEffectiveAssignments(userAssignments);
        return effectiveAssignments;

        void UpdateEffectiveAssignments(AssignmentByGroup assignments) {
            if (assignments is null) return;
            foreach (var (group, assignmentValue) in assignments) {
                // Example: everyone gives group G (type P, category null) and the user gives
                // (null, category 5); after both passes G resolves to (P, 5).
                effectiveAssignments[group] = effectiveAssignments.TryGetValue(group, out var existingValue)
                    ? existingValue.Update(assignmentValue)
                    : assignmentValue;
            }
        }
    }


    record AssignmentsByAssignee(IReadOnlyDictionary<AssignmentGroup, AssignmentValue> EveryoneAssignments, IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> AssigneeAssignments);

    static AssignmentsByAssignee GetAssignmentsByAssignee(IEnumerable<Assignment> assignments) {
        Dictionary<AssignmentGroup, AssignmentValue>? everyoneAssignments = null;
        Dictionary<Assignee, Dictionary<AssignmentGroup, AssignmentValue>>? assigneeAssignments = null;
        // Empty values are filtered out here so they never become map entries. Both maps are
        // created only once a matching assignment appears.
        foreach (var assignment in assignments.Where(t => t.Value != AssignmentValue.Empty)) {
            if (assignment.Key.Assignee is null) {
                everyoneAssignments ??= new();
                everyoneAssignments[assignment.Key.Group] = everyoneAssignments.TryGetValue(assignment.Key.Group, out var existingValue)
                    ? existingValue.Update(assignment.Value)
                    : assignment.Value;
            } else {
                assigneeAssignments ??= new();
                if (!assigneeAssignments.TryGetValue(assignment.Key.Assignee, out var assigneeValue)) {
                    assigneeValue = new();
                    assigneeAssignments[assignment.Key.Assignee] = assigneeValue;
                }
                assigneeValue[assignment.Key.Group] = assigneeValue.TryGetValue(assignment.Key.Group, out var existingValue)
                    ? existingValue.Update(assignment.Value)
                    : assignment.Value;
            }
        }
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue> everyoneDictionary = everyoneAssignments is not null ? everyoneAssignments : ReadOnlyDictionary<AssignmentGroup, AssignmentValue>.Empty;
        // The maps are copied into a new dictionary whose values are typed as read-only, because a
        // Dictionary of Dictionary values cannot be used directly as a dictionary of read-only
        // values; missing maps become shared empty instances.
        IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> assigneeDictionary = assigneeAssignments is not null
            ? assigneeAssignments.ToDictionary(a => a.Key, a => (IReadOnlyDictionary<AssignmentGroup, AssignmentValue>)a.Value)
            : ReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>.Empty;
        return new(everyoneDictionary, assigneeDictionary);
    }
}
