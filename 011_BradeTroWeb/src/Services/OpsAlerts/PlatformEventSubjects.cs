/*
 * Names the stream and its catch-all subject; For builds per-source subjects such as
 * platform.events.billing.backup, which Wildcard matches.
 */
namespace BradeTro.Web.Services.OpsAlerts;

/// <summary>Subjects/streams for asynchronous platform events.</summary>
public static class PlatformEventSubjects
{
    public const string StreamName = "PLATFORM_EVENTS";
    public const string Wildcard = "platform.events.>";

    public static string For(string source, string category)
        => $"platform.events.{source}.{category}";
}
