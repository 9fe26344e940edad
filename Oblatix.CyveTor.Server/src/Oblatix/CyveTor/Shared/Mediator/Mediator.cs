using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Mediator;

public interface IRequest<TResponse>;

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The response of a request that answers nothing.
/// </summary>
public readonly record struct Unit
{
    public static Unit Value => default;
}

public interface IMediator
{
    Task<object> SendAsync(object request, CancellationToken cancellationToken);
}

/// <summary>
/// Hands a request to the one registered handler of its type, resolved from the current scope.
/// </summary>
public class Mediator(IServiceProvider serviceProvider) : IMediator
{
    public async Task<object> SendAsync(object request, CancellationToken cancellationToken)
    {
        var requestType = request.GetType();
        var responseType = requestType.EnumerateInterfaceTypes(typeof(IRequest<>)).Single().GetGenericArguments()[0];
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, responseType);
        var handler = serviceProvider.GetRequiredService(handlerType);
        var task = (Task)handlerType.GetMethod(nameof(IRequestHandler<IRequest<Unit>, Unit>.Handle))!
            .Invoke(handler, [request, cancellationToken])!;
        await task.ConfigureAwait(false);
        return task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task);
    }
}
