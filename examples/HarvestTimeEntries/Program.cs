using System.Text.Json;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;

// Prints one page of Harvest time entries, one row each, and the link to the next page.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: HarvestTimeEntries <page of time entries.json>");
    return 1;
}

var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
var page = JsonSerializer.Deserialize<TimeEntriesResponseDto>(File.ReadAllText(args[0]), options)!;

foreach (var entry in page.TimeEntries.Select(TimeEntry.FromDto))
{
    Console.WriteLine($"{entry.Username} | {entry.ProjectName} | {entry.TaskName} | {entry.Hours} h | {entry.SpentDate:yyyy-MM-dd} | {(entry.Billable ? "billable" : "not billable")}");
}

Console.WriteLine($"Next page: {page.Links?.Next ?? "none"}");
return 0;
