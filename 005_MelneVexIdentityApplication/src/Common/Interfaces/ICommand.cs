/*
 * Marker interfaces that name a MediatR request as a command (changes state) or a query (reads
 * only). Both are plain IRequest<TResponse>, so their handlers are ordinary IRequestHandlers.
 */
using MediatR;

namespace MelneVex.Identity.Application.Common.Interfaces;

public interface ICommand<out TResponse> : IRequest<TResponse>
{
}

public interface IQuery<out TResponse> : IRequest<TResponse>
{
}
