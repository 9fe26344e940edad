using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Answers a refused operation with 403, a missing object with 404 and an invalid request with
/// 400, the message as the body.
/// </summary>
public class ExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            UnauthorizedAccessException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            OperationValidationException or ArgumentException => StatusCodes.Status400BadRequest,
            _ => null
        };
        if (statusCode == null)
            return;

        context.Result = new ContentResult { StatusCode = statusCode, Content = context.Exception.Message, ContentType = "text/plain" };
        context.ExceptionHandled = true;
    }
}
