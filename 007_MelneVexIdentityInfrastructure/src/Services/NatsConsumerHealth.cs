/*
 * Declares the four health states a consumer can be classified into.
 */
namespace MelneVex.Identity.Infrastructure.Services;

public enum NatsConsumerHealth
{
    Healthy,
    Lagging,
    Stale,
    Idle
}
