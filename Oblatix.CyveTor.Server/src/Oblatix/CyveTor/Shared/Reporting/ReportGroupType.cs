namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// What a report groups its time by.
/// </summary>
public enum ReportGroupType
{
    Application,
    WebSite
}
