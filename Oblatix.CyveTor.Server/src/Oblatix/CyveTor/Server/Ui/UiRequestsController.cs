/*
 * Single endpoint that turns a POST to ui-api/requests/{requestName} into a mediator request. The
 * name is resolved to a type through the request type cache, the caller's token is checked against
 * the operations that the type's UiRequestAttribute requires, and the body is deserialized into
 * that type and sent through the mediator. The result picks the response: Unit gives an empty 200,
 * an async sequence is streamed as NDJSON, an ActionResult is returned as is, and anything else is
 * serialized with the UI JSON formatter.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Ui
{
    [Route("ui-api/requests")]
    [ApiController]
    public class UiRequestsController : ControllerBase
    {
        private readonly RequestTypeCache _requestTypeCache;
        private readonly IMediator _mediator;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public UiRequestsController(
            RequestTypeCache requestTypeCache,
            IMediator mediator,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _requestTypeCache = requestTypeCache;
            _mediator = mediator;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [HttpPost("{requestName}")]
        public async Task<ActionResult> Post(string requestName, CancellationToken cancellationToken)
        {
            var requestType = _requestTypeCache.GetType(requestName);
            var requestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>();
            // Types without UiRequestAttribute get the same 404 as unknown names, so only marked
            // types can be invoked here.
            if (requestType == null || requestAttribute == null)
            {
                return NotFound("Request '" + requestName + "' not found");
            }

            // Authorization runs before the body is read, so a caller with no token gets 401 and
            // one lacking an operation gets 403 without any deserialization.
            if (requestAttribute.Access != UiRequestAccess.None)
            {
                if (_authorizationTokenAccessor.Token == AuthorizationToken.NotSet)
                    return new UnauthorizedResult();

                foreach (var operation in GetRequiredOperations(requestAttribute.Access))
                {
                    if (!_authorizationTokenAccessor.Token.IsAuthorized(operation))
                        return new ForbidResult();
                }
            }

            var request = await JsonSerializer.DeserializeAsync(
                    Request.Body,
                    requestType,
                    UiRequestJsonOptions.Default,
                    cancellationToken);
            if (request == null)
                throw new ArgumentValidationException($"Request '{requestName}' cannot be null.");

            var result = await _mediator.SendAsync(request, cancellationToken);

            if (result is Unit)
                return Ok();

            var streamableInterfaces = result.GetType()
                .EnumerateInterfaceTypes(typeof(IAsyncEnumerable<>))
                .ToArray();
            // Streaming is chosen only when the result implements exactly one IAsyncEnumerable<T>;
            // with several, the element type is ambiguous and the result falls through to the
            // cases below.
            if (streamableInterfaces.Length == 1)
            {
                Response.ContentType = "application/x-ndjson";
                var method = typeof(AsyncEnumerableUiRequestExtensions)
                             .GetMethod(nameof(AsyncEnumerableUiRequestExtensions.WriteToNdJsonStreamAsync))
                    ?? throw new InvalidOperationException("StreamEnumerableAsync method not found");
                // The generic writer is closed over the element type at runtime; for example, a
                // sequence of int calls WriteToNdJsonStreamAsync<int>.
                await (Task) method
                    .MakeGenericMethod(streamableInterfaces.First().GetGenericArguments().Single())
                    .Invoke(null, new object[] {result, Response.Body, cancellationToken});
                return Empty;
            }

            if (result is ActionResult actionResult)
                return actionResult;

            return new ObjectResult(result) {Formatters = {UiRequestJsonOutputFormatter.Default}};
        }

        /// <summary>
        /// For example, UiReportsAccess yields UiAccess and then UiReportsAccess, while any other
        /// value except None yields only UiAccess.
        /// </summary>
        private static IEnumerable<Operation> GetRequiredOperations(UiRequestAccess requestAccess)
        {
            if(requestAccess == UiRequestAccess.None) yield break;

            yield return Operation.UiAccess;
            
            if (requestAccess == UiRequestAccess.UiReportsAccess)
                yield return Operation.UiReportsAccess;
        }
    }
}
