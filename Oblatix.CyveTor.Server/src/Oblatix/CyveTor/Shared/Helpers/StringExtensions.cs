/*
 * Small string helpers: changing the case of the first character, splitting at the first separator
 * or at any line break, and ordinal case-insensitive comparison. The file also removes several
 * items from a collection. The case helpers return null or empty input unchanged and use the
 * invariant culture.
 */
namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringExtensions
{
    public static string ToCamelCase(this string value)
    {
        return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }

    public static string ToPascalCase(this string value)
    {
        return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// The text before the first separator and the text after it; without a separator, the
    /// whole text and null.
    /// </summary>
    public static (string, string?) SplitFirst(this string value, string separator)
    {
        var index = value.IndexOf(separator, StringComparison.Ordinal);
        // Example: "a=b=c" with "=" gives ("a", "b=c"). Skipping by separator.Length lets
        // multi-character separators work.
        return index < 0 ? (value, null) : (value[..index], value[(index + separator.Length)..]);
    }

    public static string[] SplitIntoLines(this string value, StringSplitOptions options)
    {
        // "\r\n" is listed first, so a Windows line break splits once instead of leaving an empty
        // line between \r and \n.
        return value.Split(["\r\n", "\n", "\r"], options);
    }

    public static bool EqualsIgnoringCase(this string value, string other)
    {
        return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        // Each item removes at most one match, as ICollection.Remove does, and items that are
        // absent are skipped.
        foreach (var item in items)
            collection.Remove(item);
    }
}
