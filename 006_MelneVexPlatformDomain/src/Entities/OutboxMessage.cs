/*
 * A notification waiting in the outbox: its kind and JSON payload, when it was queued, delivery
 * attempts, last error and delivery time.
 */
namespace MelneVex.Platform.Domain.Entities;

public class OutboxMessage
{
    public long Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = "{}";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? DeliveredAtUtc { get; set; }
}
