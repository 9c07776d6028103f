/*
 * Defines the JSON shape of a platform event. Properties missing from a payload keep their
 * initializer defaults, so an event with no category or severity maps to an App alert at Info.
 */
using System.Text.Json.Serialization;

namespace BradeTro.Web.Services.OpsAlerts;

/// <summary>
/// JSON envelope received on <c>platform.events.*</c> over NATS JetStream and
/// turned into ops alerts.
/// </summary>
public sealed record PlatformEvent
{
    [JsonPropertyName("source")]
    public string Source { get; init; } = "apphubcc";

    [JsonPropertyName("category")]
    public string Category { get; init; } = "license";

    [JsonPropertyName("severity")]
    public string Severity { get; init; } = "Info";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    /// <summary>
    /// Holds the time of deserialization when the payload has no timestamp.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
