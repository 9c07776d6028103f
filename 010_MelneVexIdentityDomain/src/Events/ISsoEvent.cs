/*
 * Every SSO event exposes a Guid identity, a type string and a DateTime timestamp.
 */
namespace MelneVex.Identity.Domain.Events;

/// <summary>
/// Contrato base para eventos de dominio de SSO
/// </summary>
public interface ISsoEvent
{
    Guid EventId { get; }
    string EventType { get; }
    DateTime Timestamp { get; }
}
