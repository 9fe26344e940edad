/*
 * Builds display entries for productivity types, pairing each enum value with a translated label
 * and a CSS colour expression for the front end.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.TranslationServices;
using ProductivityType = Oblatix.CyveTor.Server.CyveTorApi.ProductivityType;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public record ProductivityTypeName(ProductivityType ProductivityType, string Name, string Color);

public static class ProductivityTypeNames
{
    /// <summary>
    /// Yields Productive, Unproductive and Ignore in that order. As an iterator it runs lazily, so
    /// each enumeration calls Translate again.
    /// </summary>
    public static IEnumerable<ProductivityTypeName> Get(ITranslation translation)
    {
        yield return Get(translation, ProductivityType.Productive);
        yield return Get(translation, ProductivityType.Unproductive);
        yield return Get(translation, ProductivityType.Ignore);
    }

    public static ProductivityTypeName Get(ITranslation translation, ProductivityType productivityType)
    {
        // Ignore gets an empty colour string and a label from the plain "ignore" key, not one
        // under productivitySection. Any other enum value throws ArgumentOutOfRangeException.
        return productivityType switch
        {
            ProductivityType.Productive => new ProductivityTypeName(
                ProductivityType.Productive,
                translation.Translate("productivitySection.productive"),
                "var(--productivity-productive-bg)"
            ),
            ProductivityType.Unproductive => new ProductivityTypeName(
                ProductivityType.Unproductive,
                translation.Translate("productivitySection.unproductive"),
                "var(--productivity-unproductive-bg)"
            ),
            ProductivityType.Ignore => new ProductivityTypeName(
                ProductivityType.Ignore,
                translation.Translate("ignore"),
                ""
            ),
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }
}
