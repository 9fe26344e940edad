/*
 * Autofac setup for this area: registers UserHourGroupTimeReader as one shared instance and
 * returns the builder so calls can chain.
 */
using Autofac;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ProductivityAndCategoriesConfigurationExtensions {
    public static ContainerBuilder RegisterProductivityAndCategories(this ContainerBuilder builder) {
        builder.RegisterType<UserHourGroupTimeReader>().SingleInstance();
        return builder;
    }
}
