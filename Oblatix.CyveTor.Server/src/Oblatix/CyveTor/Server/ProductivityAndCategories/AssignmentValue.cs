/*
 * Optional productivity type and category id; Update overlays another value, keeping this value's
 * fields where the other's are null.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public record AssignmentValue(ProductivityType? ProductivityType, int? CategoryId) {
    public static AssignmentValue Empty { get; } = new(default, default);

    public AssignmentValue Update(AssignmentValue newValue) {
        return new(newValue.ProductivityType ?? ProductivityType, newValue.CategoryId ?? CategoryId);
    }
}
