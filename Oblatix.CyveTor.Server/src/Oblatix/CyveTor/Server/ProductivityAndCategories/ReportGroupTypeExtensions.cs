/*
 * Maps a report group type to the matching assignment group type; only Application and WebSite are
 * mapped, and any other value throws ArgumentOutOfRangeException.
 */
using Oblatix.CyveTor.Shared.Reporting;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ReportGroupTypeExtensions {
    public static AssignmentGroupType ToAssignmentGroupType(this ReportGroupType reportGroupType) {
        return reportGroupType switch {
            ReportGroupType.Application => AssignmentGroupType.Application,
            ReportGroupType.WebSite => AssignmentGroupType.WebSite,
            _ => throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, null)
        };
    }
}
