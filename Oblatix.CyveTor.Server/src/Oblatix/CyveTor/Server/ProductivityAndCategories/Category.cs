/*
 * Immutable category record with id, name, color and a default flag.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public record Category(int Id, string Name, string Color, bool IsDefault);
