using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Assignments;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.CyveTor.Server.CyveTorApi;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Tests;

public class ProductivityTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public ProductivityTests(ServerFactory server)
    {
        _server = server;
        _server.WriteDataFile("teams", """[{"teamId": 1, "name": "Support", "members": [{"userId": 1}]}]""");
    }

    private async Task<JsonElement> GetAssignmentsAsync(HttpClient client, string groupKey)
    {
        var response = await ServerFactory.PostRequestAsync(client, "GetProductivityAssignmentsForGroupRequest", new { groupType = 0, groupKey });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task AssignToGroups_ThenGetShowsTheAssignmentAndTheChoices()
    {
        var client = _server.CreateAdminClient();
        var before = _server.Resolve<GlobalAppSettings>().GetSnapshot().GetProductivityAndCategoryAssignments();
        var empty = await ServerFactory.PostRequestAsync(client, "AssignProductivityToGroupsRequest", new { groups = Array.Empty<object>(), productivityType = "productive" });
        Assert.Equal(before, _server.Resolve<GlobalAppSettings>().GetSnapshot().GetProductivityAndCategoryAssignments());

        var assign = await ServerFactory.PostRequestAsync(client, "AssignProductivityToGroupsRequest", new
        {
            groups = new[] { new { groupType = 0, groupKey = "word.exe" }, new { groupType = 0, groupKey = "excel.exe" } },
            productivityType = "productive", categoryId = 1001
        });

        Assert.Equal(HttpStatusCode.OK, empty.StatusCode);
        Assert.Equal(HttpStatusCode.OK, assign.StatusCode);
        foreach (var groupKey in new[] { "word.exe", "excel.exe" })
        {
            var body = await GetAssignmentsAsync(client, groupKey);
            Assert.Equal("""[{"assignee":null,"productivityType":"productive","categoryId":1001}]""", body.GetProperty("assignments").GetRawText().Replace(" ", "").Replace("\n", "").Replace("\r", ""));
            Assert.Equal("Support", body.GetProperty("teams")[0].GetProperty("name").GetString());
            Assert.Equal(ServerFactory.Admin, body.GetProperty("users")[0].GetProperty("name").GetString());
            Assert.Equal(["Team", "User"], body.GetProperty("assigneeTypeNames").EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        }
    }

    [Fact]
    public async Task AssignToGroup_ReplacesTheGroupsWholeSet()
    {
        var client = _server.CreateAdminClient();
        object Assignee(string type) => new { type, id = 1 };

        await ServerFactory.PostRequestAsync(client, "AssignProductivityToGroupRequest", new
        {
            groupType = 1, groupKey = "news.com",
            assignments = new object[] { new { assignee = Assignee("team"), productivityType = "unproductive" }, new { assignee = Assignee("user"), categoryId = 2 } }
        });
        await ServerFactory.PostRequestAsync(client, "AssignProductivityToGroupRequest", new
        {
            groupType = 1, groupKey = "news.com", assignments = new object[] { new { assignee = Assignee("user"), categoryId = 3 } }
        });

        var assignments = _server.Resolve<GlobalAppSettings>().GetSnapshot().GetProductivityAndCategoryAssignments()
            .Where(a => a.Key.Group.GroupKey == "news.com");
        Assert.Equal(new Assignment(new AssignmentKey(new Assignee(AssigneeType.User, 1), new AssignmentGroup(AssignmentGroupType.WebSite, "news.com")),
            new AssignmentValue(null, 3)), Assert.Single(assignments));
    }

    [Fact]
    public async Task UserWithoutEditProductivity_IsRefused()
    {
        await _server.CreateUserAsync("worker@example.com", "worker-secret");
        var client = _server.CreateClient("worker@example.com", "worker-secret");

        var response = await ServerFactory.PostRequestAsync(client, "AssignProductivityToGroupsRequest", new { groups = Array.Empty<object>() });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task EffectiveAssignments_LayerEveryoneThenPrimaryTeamThenUser()
    {
        var users = _server.Resolve<IUserDatabase>();
        var admin = (await users.GetUserAsync(1))!;
        var member = await users.SaveAsync(ServerUser.CreateNew("CyveTor", "member@example.com", "member@example.com", "Member").SetPrimaryTeamId(1), CancellationToken.None);
        var group = new AssignmentGroup(AssignmentGroupType.Application, "code.exe");
        Assignment Rule(Assignee? assignee, ProductivityType? type, int? category) => new(new AssignmentKey(assignee, group), new AssignmentValue(type, category));
        using (var updater = await _server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.SetProductivityAndCategoryAssignments([
                Rule(null, ProductivityType.Unproductive, 2),
                Rule(new Assignee(AssigneeType.Team, 1), ProductivityType.Productive, null),
                Rule(new Assignee(AssigneeType.User, admin.UserId), null, 4)]);
            await updater.CommitAsync(CancellationToken.None);
        }

        var effective = AssignmentResolver.GetEffectiveAssignmentsByUserId([admin, member],
            _server.Resolve<GlobalAppSettings>().GetSnapshot().GetProductivityAndCategoryAssignments());

        Assert.Equal(new AssignmentValue(ProductivityType.Unproductive, 4), effective[admin.UserId][group]);
        Assert.Equal(new AssignmentValue(ProductivityType.Productive, 2), effective[member.UserId][group]);
    }

    [Fact]
    public async Task Categories_AreTranslatedDefaultsAndValidatedCustomOnes()
    {
        var settings = _server.Resolve<GlobalAppSettings>();
        using var updater = await settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        updater.SetCustomCategories([new CustomCategorySettings(1001, "Sales", "#000")]);
        var categories = updater.GetCategories(_server.Resolve<ITranslation>()).ToArray();

        Assert.Equal(new Category(1, "Communication", "#4e79a7", true), categories[0]);
        Assert.Equal(new Category(1001, "Sales", "#000", false), categories[^1]);
        Assert.Throws<ArgumentException>(() => updater.SetCustomCategories([new CustomCategorySettings(1000, "Low", "#000")]));
        Assert.Throws<ArgumentException>(() => updater.SetCustomCategories([new CustomCategorySettings(1001, "A", "#000"), new CustomCategorySettings(1001, "B", "#000")]));
        Assert.Throws<ArgumentException>(() => updater.SetCustomCategories([new CustomCategorySettings(1001, "Work", "#000"), new CustomCategorySettings(1002, "work", "#000")]));
    }

    [Fact]
    public void Score_WeighsProductiveHoursByTheirShare()
    {
        Assert.Equal(4.5m, ProductivityScore.Get(6.0, 2.0));
        Assert.Equal(0m, ProductivityScore.Get(0.0, 0.0));
    }

    [Fact]
    public void Languages_AreListedByEnglishName_SkippingAnInvalidCultureFile()
    {
        var shipped = new LanguagesEnumerator(_server.Resolve<TranslationService>(), new TestLogger()).GetAllLanguages();
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "en.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "no such culture!.json"), "{}");
        var logger = new TestLogger();

        var languages = new LanguagesEnumerator(new TranslationService(folder), logger).GetAllLanguages();

        Assert.Equal(["English", "German"], shipped.Select(a => a.LongName));
        Assert.Equal(["en"], languages.Select(a => a.ShortName));
        Assert.Contains("Culture for file 'no such culture!' not found.", logger.Errors);
    }

    private sealed class TestLogger : ILogger<LanguagesEnumerator>
    {
        public List<string> Errors { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Error)
                Errors.Add(formatter(state, exception));
        }
    }
}
