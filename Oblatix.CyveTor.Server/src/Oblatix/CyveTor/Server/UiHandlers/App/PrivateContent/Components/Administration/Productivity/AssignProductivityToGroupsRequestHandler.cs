/*
 * Handles the UI request that assigns one productivity type and category to a batch of report
 * groups and stores the result in the app settings. The caller's right to edit productivity is
 * checked first, then each group is turned into an assignment update keyed by its group. A
 * settings updater is opened at tenant or global scope, and the updates are merged into it through
 * its assignment updater. Both that updater and the settings updater are committed, in that order,
 * before the updater is disposed.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.AuthenticatedOnly)]
public record AssignProductivityToGroupsRequest(AssignmentGroupModel[] Groups, ProductivityTypeModel? ProductivityType, int? CategoryId)
    : IRequest<Unit>;

public record AssignmentGroupModel(int GroupType, string GroupKey);

public class AssignProductivityToGroupsRequestHandler : IRequestHandler<AssignProductivityToGroupsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;

    public AssignProductivityToGroupsRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(AssignProductivityToGroupsRequest request, CancellationToken cancellationToken)
    {
        // The check runs before the empty-list shortcut, so it applies even to requests that would
        // change nothing.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        // An empty group list returns at once, without opening or committing a settings updater.
        if (!request.Groups.Any())
            return Unit.Value;

        var requestProductivityType = request.ProductivityType.ToProductivityType();

        // The int group type is cast to ReportGroupType and then converted. Select is lazy, so
        // these updates are only built when they are enumerated during the merge.
        var updates = request.Groups
            .Select(
                a => new AssignmentUpdate(
                    new AssignmentKey(null, new AssignmentGroup(((Shared.Reporting.ReportGroupType)a.GroupType).ToAssignmentGroupType(), a.GroupKey)),
                    requestProductivityType,
                    request.CategoryId));

        IGlobalAppSettingsUpdater appSettingsUpdater;
        
        // Multitenancy decides the scope: when it is enabled the regular updater is used,
        // otherwise the global-scope updater.
        if (_multitenancySettings.Enabled)
            appSettingsUpdater = await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        else
            appSettingsUpdater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        // The using block disposes the updater even if either commit throws.
        using (appSettingsUpdater)
        {
            var assignmentUpdater = appSettingsUpdater.GetProductivityAndCategoryAssignmentUpdater();

            assignmentUpdater.AddOrMergeWithExisting(updates);
            
            // The assignment updater is committed before the settings updater that created it is
            // committed.
            assignmentUpdater.Commit();
            
            await appSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return Unit.Value;
    }
}
