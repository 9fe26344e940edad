/*
 * Defines the client-side forms of productivity types, assignee types and group assignments, and
 * the switches that convert them to and from ProductivityType and AssigneeType. Each member maps
 * to the member of the same name. The productivity conversions pass null through. Every conversion
 * throws ArgumentOutOfRangeException for a value outside its listed members, such as a bare number
 * cast to the enum. GroupAssignmentModel.Create reads an assignment's key and value to fill a
 * model, and AssigneeModel.CreateAssignee goes the other way for an assignee.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public enum ProductivityTypeModel
{
    Productive,
    Unproductive,
    Ignore
}

public enum AssigneeTypeModel
{
    User,
    Team
}

public record AssigneeModel(AssigneeTypeModel Type, int Id)
{
    /// <summary>
    /// Type goes through ToAssigneeType, so an out-of-range Type throws here; Id is passed on
    /// unchanged.
    /// </summary>
    public Assignee CreateAssignee() => new(Type.ToAssigneeType(), Id);
}

/// <summary>
/// One assignment of a group; a null Assignee stands for everyone, a null field keeps what is
/// stored.
/// </summary>
public record GroupAssignmentModel(AssigneeModel? Assignee, ProductivityTypeModel? ProductivityType, int? CategoryId)
{
    /// <summary>
    /// An assignment whose key has no assignee gives a null Assignee, and a null productivity type
    /// stays null through the nullable conversion.
    /// </summary>
    public static GroupAssignmentModel Create(Assignment assignment) => new(
        assignment.Key.Assignee is { } assignee ? new AssigneeModel(assignee.Type.ToAssigneeTypeModel(), assignee.Id) : null,
        assignment.Value.ProductivityType.ToProductivityTypeModel(),
        assignment.Value.CategoryId);
}

public static class ProductivityModelExtensions
{
    public static ProductivityType? ToProductivityType(this ProductivityTypeModel? productivityType)
    {
        // Example: Unproductive becomes Unproductive, null becomes null, and
        // (ProductivityTypeModel)7 throws.
        return productivityType switch
        {
            ProductivityTypeModel.Productive => ProductivityType.Productive,
            ProductivityTypeModel.Unproductive => ProductivityType.Unproductive,
            ProductivityTypeModel.Ignore => ProductivityType.Ignore,
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }

    public static ProductivityTypeModel? ToProductivityTypeModel(this ProductivityType? productivityType)
    {
        return productivityType switch
        {
            ProductivityType.Productive => ProductivityTypeModel.Productive,
            ProductivityType.Unproductive => ProductivityTypeModel.Unproductive,
            ProductivityType.Ignore => ProductivityTypeModel.Ignore,
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }

    /// <summary>
    /// Assignee types are not nullable here; a missing assignee is handled by the caller, as Create
    /// does with its null check.
    /// </summary>
    public static AssigneeType ToAssigneeType(this AssigneeTypeModel assigneeType)
    {
        return assigneeType switch
        {
            AssigneeTypeModel.User => AssigneeType.User,
            AssigneeTypeModel.Team => AssigneeType.Team,
            _ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
        };
    }

    public static AssigneeTypeModel ToAssigneeTypeModel(this AssigneeType assigneeType)
    {
        return assigneeType switch
        {
            AssigneeType.User => AssigneeTypeModel.User,
            AssigneeType.Team => AssigneeTypeModel.Team,
            _ => throw new ArgumentOutOfRangeException(nameof(assigneeType), assigneeType, null)
        };
    }
}
