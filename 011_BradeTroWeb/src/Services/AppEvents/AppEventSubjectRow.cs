using Npgsql;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>One observed app.events.* subject (plan §4.3 discovery): a (app, eventType) pair
/// first/last seen and how often.</summary>
public sealed record AppEventSubjectRow(
    string AppId,
    string EventType,
    long Count,
    DateTime FirstSeenAtUtc,
    DateTime LastSeenAtUtc);
