/*
 * Registers the categories and productivity source data readers in the Autofac container as single
 * instances, so one reader of each type is shared by everything that resolves it; returns the
 * builder for chaining.
 */
using Autofac;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers
{
    public static class UiHandlerConfigurationExtensions
    {
        public static ContainerBuilder RegisterUiHandlers(
            this ContainerBuilder builder)
        {
            builder
                .RegisterType<CategoriesRequestSourceDataReader>()
                .SingleInstance();

            builder
                .RegisterType<ProductivityRequestSourceDataReader>()
                .SingleInstance();

            return builder;
        }
    }
}
