/*
 * Shared output formatter that writes UI request results with the UI JSON serializer options.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class UiRequestJsonOutputFormatter
    {
        public static readonly SystemTextJsonOutputFormatter Default =
            new SystemTextJsonOutputFormatter(UiRequestJsonOptions.Default);
    }
}
