/*
 * The JSON envelope that a managed app publishes on app.events.*: who the event is from, what it
 * says, and who should receive it. Property names follow the wire format's camelCase.
 */
using System.Text.Json.Serialization;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// One app event as published by a managed app.
/// </summary>
public sealed record AppEventPayload
{
    [JsonPropertyName("eventId")] public string EventId { get; init; } = "";
    [JsonPropertyName("appId")] public string AppId { get; init; } = "";
    [JsonPropertyName("instanceId")] public string InstanceId { get; init; } = "";
    [JsonPropertyName("eventType")] public string EventType { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("body")] public string Body { get; init; } = "";
    /// <summary>Severity name (info, warning, ...), parsed case-insensitively by the inbox.</summary>
    [JsonPropertyName("severity")] public string? Severity { get; init; }
    [JsonPropertyName("deepLink")] public string? DeepLink { get; init; }
    [JsonPropertyName("actorId")] public string? ActorId { get; init; }
    [JsonPropertyName("actorName")] public string? ActorName { get; init; }
    [JsonPropertyName("dedupKey")] public string? DedupKey { get; init; }
    /// <summary>UTC time of the event at the source.</summary>
    [JsonPropertyName("occurredAt")] public DateTime OccurredAt { get; init; }
    [JsonPropertyName("recipients")] public AppEventRecipients Recipients { get; init; } = new();
}

/// <summary>
/// Recipients of an app event: users directly, and teams and roles resolved to users.
/// </summary>
public sealed record AppEventRecipients
{
    [JsonPropertyName("userIds")] public List<string> UserIds { get; init; } = new();
    [JsonPropertyName("teamCodes")] public List<string> TeamCodes { get; init; } = new();
    [JsonPropertyName("roles")] public List<string> Roles { get; init; } = new();
}
