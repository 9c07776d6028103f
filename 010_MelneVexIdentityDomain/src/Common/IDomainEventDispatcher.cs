/*
 * Publishes DomainEvent instances singly or as a sequence; both calls are asynchronous and take an
 * optional cancellation token.
 */
namespace MelneVex.Identity.Domain.Common;

/// <summary>
/// Interfaz para despachar eventos de dominio.
/// Se implementa en la capa Application/Infrastructure.
/// </summary>
public interface IDomainEventDispatcher
{
    Task DispatchAsync(DomainEvent domainEvent, CancellationToken cancellationToken = default);
    Task DispatchAllAsync(IEnumerable<DomainEvent> domainEvents, CancellationToken cancellationToken = default);
}
