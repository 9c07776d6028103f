/*
 * Publishes a payload of any type to a subject, and IsConfigured reports whether publishing is set
 * up.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface INatsEventPublisher
{
    bool IsConfigured { get; }
    Task<NatsPublishResult> PublishAsync<T>(string subject, T data);
}
