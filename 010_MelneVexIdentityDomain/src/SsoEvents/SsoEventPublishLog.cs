/*
 * Write-once record of one event publish attempt: the subject, a summary and the full JSON
 * payload, whether it succeeded, any error text, how long it took and an optional sequence number.
 */
using System;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.SsoEvents;

public class SsoEventPublishLog : Entity<Guid>
{
    public string Subject { get; private set; } = string.Empty;
    public string PayloadSummary { get; private set; } = string.Empty;
    public string PayloadJson { get; private set; } = null!;
    public bool Success { get; private set; }
    public string? ErrorMessage { get; private set; }
    public long DurationMs { get; private set; }
    public long? Sequence { get; private set; }
    public DateTime Timestamp { get; private set; }

    private SsoEventPublishLog() { }

    public static SsoEventPublishLog Create(
        string subject,
        string payloadSummary,
        string payloadJson,
        bool success,
        string? errorMessage,
        long durationMs,
        long? sequence)
    {
        // Create supplies the Id and a UTC Timestamp itself, so callers cannot set either; every
        // other value is stored exactly as passed.
        return new SsoEventPublishLog
        {
            Id = Guid.NewGuid(),
            Subject = subject,
            PayloadSummary = payloadSummary,
            PayloadJson = payloadJson,
            Success = success,
            ErrorMessage = errorMessage,
            DurationMs = durationMs,
            Sequence = sequence,
            Timestamp = DateTime.UtcNow
        };
    }
}
