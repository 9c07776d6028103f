/*
 * Names the stream and the subject pattern the subscriber consumes; For builds one concrete
 * subject under that pattern.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Subject conventions for the events a managed app emits.
/// </summary>
public static class AppEventSubjects
{
    public const string StreamName = "APP_EVENTS";
    public const string Wildcard = "app.events.>";

    /// <summary>
    /// For example, For("a", "b") gives "app.events.a.b".
    /// </summary>
    public static string For(string appId, string eventType)
        => $"app.events.{appId}.{eventType}";
}
