/*
 * Builds the clickable target for an inbox message's deep link. ResolveAsync trims the link and
 * passes absolute http or https links through untouched. A relative link also needs an instance id
 * that matches, ignoring case, an entry in the repository's deployed-with-SSO list that has a
 * domain. StripAppPrefix then drops a leading app segment, and the result is joined to that domain
 * over https. Any missing piece yields null and a log entry rather than an exception.
 */
using MelneVex.Platform.Services.Domain;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Resolves an inbox message's relative <c>deepLink</c> to a <b>same-tab</b> full target URL —
/// <c>https://&lt;instanceFqdn&gt;/&lt;link without the app prefix&gt;</c>.
///
/// <para>Resolution inputs: the inbox message's <c>AppId</c> + <c>InstanceId</c>. A message without
/// an instance (or one whose instance is no longer deployed-with-SSO) degrades to
/// <see langword="null"/> and the caller suppresses the link.</para>
/// </summary>
public sealed class InboxDeepLinkResolver
{
    /// <summary>
    /// Read only by ResolveAsync, which queries it once for each relative link that carries an
    /// instance id.
    /// </summary>
    private readonly IAppInstanceRepository _appInstances;
    private readonly ILogger<InboxDeepLinkResolver> _logger;

    public InboxDeepLinkResolver(IAppInstanceRepository appInstances, ILogger<InboxDeepLinkResolver> logger)
    {
        _appInstances = appInstances;
        _logger = logger;
    }

    /// <summary>
    /// The full same-tab target URL for <paramref name="deepLink"/> — or <see langword="null"/>
    /// when it cannot be resolved (caller suppresses the link). An absolute link is returned as-is;
    /// a relative link resolves only when <paramref name="instanceId"/> is present AND maps to a
    /// deployed instance with SSO, by joining the instance's domain with the link minus the
    /// message-level <paramref name="appId"/> prefix.
    /// </summary>
    public async Task<string?> ResolveAsync(string? deepLink, string appId, string? instanceId = null, CancellationToken ct = default)
    {
        // Null, empty or whitespace-only links resolve to null before any lookup or logging.
        if (string.IsNullOrWhiteSpace(deepLink))
            return null;

        var link = deepLink.Trim();
        if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return link;

        if (string.IsNullOrWhiteSpace(instanceId))
        {
            _logger.LogDebug(
                "[Inbox] deep link {DeepLink} from {AppId} has no instanceId — degrading to the inbox page.",
                link, appId);
            return null;
        }

        // The full list is fetched on every call and scanned in memory. If ids repeat, the first
        // match wins.
        var instances = await _appInstances.ListDeployedWithSsoAsync(ct);
        var instance = instances.FirstOrDefault(i =>
            string.Equals(i.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        if (instance is null || string.IsNullOrEmpty(instance.FullDomain))
        {
            _logger.LogInformation(
                "[Inbox] deep link {DeepLink} from {AppId}/{InstanceId} has no deployed instance — degrading to the inbox page.",
                link, appId, instanceId);
            return null;
        }

        // The message-level deep link is app-authored and may or may not repeat the app prefix.
        // Strip the prefix so the target is the instance-rooted per-page path.
        var relative = StripAppPrefix(link, appId);

        // FullDomain is the bare host; the relative path always starts with "/",
        // so no extra separator is needed.
        var url = $"https://{instance.FullDomain}{relative}";
        _logger.LogDebug("[Inbox] resolved deep link {DeepLink} -> {Url}", link, url);
        return url;
    }

    /// <summary>
    /// The per-page path: <paramref name="link"/> with the leading
    /// <c>/{appId}</c> segment removed (so the target is relative to the app root).
    /// <c>/billing</c> or <c>/billing/3</c> with appId <c>billing</c> →
    /// <c>/</c> or <c>/3</c>. A link without the app prefix is returned as-is.
    /// </summary>
    public static string StripAppPrefix(string link, string appId)
    {
        // A link without a leading slash gets one, so billing/3 and /billing/3 strip the same way.
        // A link with no app prefix still comes back rooted, which the URL join relies on.
        if (!link.StartsWith('/'))
            link = "/" + link;

        var prefix = "/" + appId;
        if (link.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            return "/";
        // The trailing slash in this test keeps a longer segment intact: with appId billing,
        // /billingx/1 is returned unchanged rather than as x/1.
        if (link.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            return link.Substring(prefix.Length); // "/invoices/42"

        return link;
    }
}
