using Oblatix.CyveTor.Server.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.Assignments;

public enum AssignmentGroupType
{
    Application,
    WebSite
}

/// <summary>
/// An application or web site, by its key.
/// </summary>
public record AssignmentGroup(AssignmentGroupType GroupType, string GroupKey);

public enum AssigneeType
{
    User,
    Team
}

public record Assignee(AssigneeType Type, int Id);

/// <summary>
/// A group's assignment for one assignee; a null assignee stands for everyone.
/// </summary>
public record AssignmentKey(Assignee? Assignee, AssignmentGroup Group);

public record Assignment(AssignmentKey Key, AssignmentValue Value);
