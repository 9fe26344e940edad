using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Server.Assignments;
using Oblatix.CyveTor.Server.Categories;
using Oblatix.CyveTor.Server.CyveTorApi;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Tests;

public class ProductivitySettingsTests : IClassFixture<ServerFactory>
{
    private static readonly AssignmentValue Productive = new(ProductivityType.Productive, null);
    private readonly GlobalAppSettings _settings;

    public ProductivitySettingsTests(ServerFactory server)
    {
        _settings = server.Resolve<GlobalAppSettings>();
    }

    private static Assignment Rule(AssigneeType? type, int id, AssignmentGroupType groupType, string key, AssignmentValue value) =>
        new(new AssignmentKey(type is { } t ? new Assignee(t, id) : null, new AssignmentGroup(groupType, key)), value);

    [Fact]
    public async Task AssignmentUpdater_ReplacesDeletesAndAddsOnlyAtCommit()
    {
        using var updater = await _settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        var kept = Rule(null, 0, AssignmentGroupType.Application, "a.exe", Productive);
        var replaced = Rule(null, 0, AssignmentGroupType.Application, "b.exe", Productive);
        var deleted = Rule(null, 0, AssignmentGroupType.Application, "c.exe", Productive);
        var added = Rule(AssigneeType.User, 1, AssignmentGroupType.WebSite, "d.com", new AssignmentValue(null, 1001));
        updater.SetProductivityAndCategoryAssignments([kept, replaced, deleted]);
        var assignmentUpdater = updater.GetProductivityAndCategoryAssignmentUpdater()
            .Update(replaced.Key, new AssignmentValue(ProductivityType.Ignore, null))
            .Update(deleted.Key, AssignmentValue.Empty)
            .Update(added.Key, added.Value);

        Assert.Equal(3, updater.GetProductivityAndCategoryAssignments(true, true).Length);
        assignmentUpdater.Commit();

        Assert.Equal([kept, replaced with { Value = new AssignmentValue(ProductivityType.Ignore, null) }, added],
            updater.GetProductivityAndCategoryAssignments(true, true));
    }

    [Fact]
    public void StoredAssignments_ParseWithOrWithoutIgnores_AndRefuseUnknownValues()
    {
        var stored = new AssignmentSettings("Team", 3, "WebSite", "x.com", "Ignore", CategoryIds.Ignore);

        Assert.Equal(new AssignmentValue(null, null), stored.ParseAssignment(false).Value);
        Assert.Equal(stored, SettingsFormatter.FormatAssignment(stored.ParseAssignment(true)));
        Assert.Throws<ArgumentOutOfRangeException>(() => (stored with { ProductivityType = "Distracting" }).ParseAssignment(true));
        Assert.Throws<ArgumentOutOfRangeException>(() => (stored with { AssigneeType = "Tenant" }).ParseAssignment(true));
        Assert.Throws<ArgumentOutOfRangeException>(() => (stored with { GroupType = null! }).ParseAssignment(true));
    }

    [Fact]
    public async Task Browsers_AreLeftOutOfApplicationAssignmentsOnly()
    {
        using var updater = await _settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        var browser = Rule(null, 0, AssignmentGroupType.Application, "Chrome.EXE", Productive);
        var site = Rule(null, 0, AssignmentGroupType.WebSite, "chrome", Productive);
        updater.SetProductivityAndCategoryAssignments([browser, site]);

        Assert.Equal([site], updater.GetProductivityAndCategoryAssignments(true, false));
        Assert.Equal([browser, site], updater.GetProductivityAndCategoryAssignments(true, true));
        Assert.True(updater.IsProductivityDefined());
    }

    [Fact]
    public async Task Garbage_RemovesOnlyAssignmentsOfDeletedTeamsAndUsers()
    {
        using var updater = await _settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        var everyone = Rule(null, 0, AssignmentGroupType.Application, "a.exe", Productive);
        var keptTeam = Rule(AssigneeType.Team, 1, AssignmentGroupType.Application, "a.exe", Productive);
        var deletedTeam = Rule(AssigneeType.Team, 2, AssignmentGroupType.Application, "a.exe", Productive);
        var user = Rule(AssigneeType.User, 2, AssignmentGroupType.Application, "a.exe", Productive);
        var otherUser = Rule(AssigneeType.User, 3, AssignmentGroupType.Application, "a.exe", Productive);
        updater.SetProductivityAndCategoryAssignments([everyone, keptTeam, deletedTeam, user, otherUser]);

        updater.CollectProductivityAndCategoryTeamGarbage(new HashSet<int> { 1 }, NullLogger.Instance);
        updater.CollectProductivityAndCategoryUserGarbage(2, NullLogger.Instance);

        Assert.Equal([everyone, keptTeam, otherUser], updater.GetProductivityAndCategoryAssignments(true, true));
    }
}
