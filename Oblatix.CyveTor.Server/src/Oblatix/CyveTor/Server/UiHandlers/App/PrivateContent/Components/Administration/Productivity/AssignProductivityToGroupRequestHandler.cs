/*
 * Replaces the productivity and category assignments of one report group with those sent from the
 * UI. The handler checks the EditProductivity permission and turns each request entry into an
 * AssignmentUpdate keyed by assignee and group. It then blanks every stored assignment of that
 * group whose key is absent from the request, and merges the rest through AddOrMergeWithExisting.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

/// <summary>
/// A null ProductivityType or CategoryId means the value already stored for Key is kept;
/// AddOrMergeWithExisting applies that rule.
/// </summary>
public record AssignmentUpdate(AssignmentKey Key, ProductivityType? ProductivityType, int? CategoryId);

public static class AssignmentUpdaterExtensions
{
    public static void AddOrMergeWithExisting(this AssignmentUpdater assignmentUpdater, IEnumerable<AssignmentUpdate> updates)
    {
        // Current assignments are read once, before any update is applied; ToDictionary throws if
        // two of them share a key.
        var assignmentByKey = assignmentUpdater.GetAssignments().ToDictionary(a => a.Key);

        foreach (var update in updates)
        {
            var existingAssignment = assignmentByKey.GetValueOrDefault(update.Key);
            // Each null field falls back to the stored one, so stored type T with category 5 and
            // an update of (null, 7) gives (T, 7); with nothing stored, a null stays null.
            assignmentUpdater.Update(update.Key, new(
                ProductivityType: update.ProductivityType ?? existingAssignment?.Value.ProductivityType,
                CategoryId: update.CategoryId ?? existingAssignment?.Value.CategoryId));
        }
    }
}

[UiRequest(UiRequestAccess.Authenticated)]
public record AssignProductivityToGroupRequest(int GroupType,
    string GroupKey,
    GroupAssignmentModel[] Assignments) : IRequest<Unit>;

public class AssignProductivityToGroupRequestHandler : IRequestHandler<AssignProductivityToGroupRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;

    public AssignProductivityToGroupRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(AssignProductivityToGroupRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        var requestAssignmentGroup = new AssignmentGroup(
            ((Shared.Reporting.ReportGroupType)request.GroupType).ToAssignmentGroupType(),
            request.GroupKey);

        // Keying by assignee and group lets the removal loop test membership; two request entries
        // that produce the same key make ToDictionary throw.
        var updateByKey = request.Assignments
            .Select(a => new AssignmentUpdate(
                new(a.Assignee?.CreateAssignee(), requestAssignmentGroup),
                a.ProductivityType.ToProductivityType(),
                a.CategoryId))
            .ToDictionary(a => a.Key);

        IGlobalAppSettingsUpdater appSettingsUpdater;

        if (_multitenancySettings.Enabled)
        {
            appSettingsUpdater = await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            appSettingsUpdater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        }

        using (appSettingsUpdater)
        {
            var assignmentUpdater = appSettingsUpdater.GetProductivityAndCategoryAssignmentUpdater();

            // Remove all assignments that belong to the request assignment group and are not in the update list.
            foreach (var existingAssignment in assignmentUpdater.GetAssignments().Select(a => a.Key)
                         .Where(a => a.Group == requestAssignmentGroup)
                         .ToArray())
            {
                // The keys are copied with ToArray above, so Update never runs while assignments
                // are still being enumerated; writing AssignmentValue.Empty clears a key.
                if (!updateByKey.ContainsKey(existingAssignment))
                {
                    assignmentUpdater.Update(existingAssignment, AssignmentValue.Empty);
                }
            }

            // This runs after the clearing loop, and a null field in a kept entry leaves the
            // stored value unchanged.
            assignmentUpdater.AddOrMergeWithExisting(updateByKey.Values);

            // The assignment updater commits first and then the settings updater; if either
            // throws, the using block still disposes the settings updater.
            assignmentUpdater.Commit();

            await appSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return Unit.Value;
    }
}
