using System.Text.Json;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;

namespace Oblatix.CyveTor.Server.Tests;

public class HarvestModelTests
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private static string Entry(long id, string task) => $$$"""
        {"id": {{{id}}}, "spent_date": "2026-12-07", "hours": 1.5, "notes": "n{{{id}}}",
         "user": {"id": 7, "name": "Kim"}, "project": {"id": 8, "name": "Web"}, {{{task}}}
         "task_assignment": {"billable": true}}
        """;

    [Fact]
    public void Page_BindsAndFlattensEachEntry()
    {
        var json = "{\"time_entries\": [" + Entry(1, "\"task\": {\"id\": 9, \"name\": \"Design\"},") + ", "
                   + Entry(2, "\"Task\": {\"Id\": 10, \"NAME\": \"Research\"},") + "], \"links\": {\"next\": \"page2\"}}";

        var page = JsonSerializer.Deserialize<TimeEntriesResponseDto>(json, Options)!;
        var rows = page.TimeEntries.Select(TimeEntry.FromDto).ToArray();

        Assert.Equal("page2", page.Links.Next);
        Assert.Equal(new TimeEntry(1, 7, "Kim", 8, "Web", 9, "Design", 1.5, "n1", new DateOnly(2026, 12, 7), true), rows[0]);
        Assert.Equal("Research", rows[1].TaskName);
        Assert.Equal(10, rows[1].TaskId);
    }

    [Fact]
    public void FromDto_ThrowsWhenAPartIsMissing()
    {
        var dto = JsonSerializer.Deserialize<TimeEntryDto>(Entry(3, ""), Options)!;

        Assert.Throws<NullReferenceException>(() => TimeEntry.FromDto(dto));
    }
}
