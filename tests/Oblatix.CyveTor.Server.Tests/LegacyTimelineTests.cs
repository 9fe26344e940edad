using System.Dynamic;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Tests;

public class LegacyTimelineTests
{
    private static readonly Dictionary<string, Change> Folders = new() { ["f"] = new Change(5) };
    private static readonly Dictionary<string, Change> Groups = new() { ["g1"] = new Change(7), ["g2"] = new Change(8) };
    private static readonly Dictionary<string, Change> GroupLists = new() { ["l"] = new Change(9) };

    [Fact]
    public void FolderAndGroupList_BecomeEntityValuesWithoutNulls()
    {
        var folder = LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Work", Color = "#fff" });
        var groupList = LegacyEntityValueFactory.CreateGroupList(new GroupListResource { Color = "red", GroupIds = ["g2", "g1"] }, Groups);

        Assert.Equal(new Dictionary<string, object> { ["name"] = "Work", ["color"] = "#fff" }, folder.Values);
        Assert.Equal(new[] { 8, 7 }, groupList.Values["groupIds"]);
    }

    [Fact]
    public void Group_TakesTheNameOfItsTextDataBeforeItsDisplayName()
    {
        var named = LegacyEntityValueFactory.CreateGroup(new GroupResource
        {
            DisplayName = "Shown", TextData = "<TagGroupTextData><Name>Stored</Name></TagGroupTextData>", FolderId = "f", SkipColor = true
        }, Folders);
        var unnamed = LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Shown" }, Folders);

        Assert.Equal("Stored", named.Values["name"]);
        Assert.Equal(5, named.Values["folderId"]);
        Assert.Equal(true, named.Values["skipColor"]);
        Assert.Equal("Shown", unnamed.Values["name"]);
    }

    [Fact]
    public void Activity_BecomesEntityValues_UnlessItEndsBeforeItStarts()
    {
        var start = new DateTime(2026, 12, 1, 9, 0, 0);
        var activity = new ActivityResource { DisplayName = "Call", StartTime = start, EndTime = start.AddHours(1), GroupId = "g1", GroupListId = "l", IsActive = true };

        var values = LegacyEntityValueFactory.CreateActivity(activity, true, Groups, GroupLists)!;
        var reversed = LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start.AddMinutes(-1) }, true, Groups, GroupLists);

        Assert.Equal(("Call", 7, 9, true), (values.Values["name"], values.Values["groupId"], values.Values["groupListId"], values.Values["isActive"]));
        Assert.Equal(new ActivityTimeInterval(start, start.AddHours(1)), values.Values["timeInterval"]);
        Assert.Null(reversed);
    }

    [Fact]
    public void TextData_WrittenForAnActivity_ReadsBack()
    {
        var other = new ExpandoObject();
        ((IDictionary<string, object?>)other)["project"] = "Apollo";

        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity("CyveTor/Tags", "Activity", 42, "notes", other);

        Assert.Equal("<TagActivityTextData><Project>Apollo</Project><RelatedActivityId>42</RelatedActivityId><Notes>notes</Notes></TagActivityTextData>", textData);
        Assert.Equal(new Dictionary<string, object> { ["project"] = "Apollo", ["relatedActivityId"] = 42, ["notes"] = "notes" },
            LegacyEntityTextDataHelper.GetValuesFromTextData(textData).ToDictionary());
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Unknown/Schema", "Activity", 42, "notes", null));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("CyveTor/Tags", "Group", null));
    }

    [Fact]
    public void TextData_SkipsByteOrderMarkEmptyElementsAndOvernightFlag()
    {
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\uFEFF<Root><Empty/><IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>x1</RelatedActivityId></Root>");

        Assert.Equal(new Dictionary<string, object> { ["relatedActivityId"] = "x1" }, values.ToDictionary());
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(null));
    }
}
