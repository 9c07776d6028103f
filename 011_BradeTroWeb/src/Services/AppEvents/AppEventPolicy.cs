/*
 * Holds one app's stored relay mode. DefaultFor builds an Enforce policy stamped with the Unix
 * epoch for apps that have no stored row.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>A per-app relay policy and its mode.</summary>
public sealed record AppEventPolicy(
    string AppId,
    AppEventPolicyMode Mode,
    DateTime UpdatedAtUtc
)
{
    public static AppEventPolicyMode Default => AppEventPolicyMode.Enforce;

    /// <summary>A synthetic default for apps that have no stored policy.</summary>
    public static AppEventPolicy DefaultFor(string appId)
        => new(appId, Default, DateTime.UnixEpoch);
}
