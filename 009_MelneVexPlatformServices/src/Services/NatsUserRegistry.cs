using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// One NATS user as the platform provisions it — one per deployed app
/// instance. <paramref name="Username"/> and <paramref name="Password"/> are
/// the credentials catalogued in the app secret catalog, rendered into
/// <c>nats-server.conf</c>. <paramref name="AppId"/> keys the publish scope
/// (<see cref="NatsUserRegistry.PublishSubjectsFor"/>);
/// <paramref name="InstanceId"/> names the instance's own subscribe scope
/// (<see cref="NatsUserRegistry.SubscribeSubjectsFor"/>).
/// </summary>
public sealed record NatsAppUser(string Username, string Password, string AppId, string InstanceId);

/// <summary>
/// The change-gated NATS authentication writer — renders the
/// <c>authorization { users = [...] }</c> block of <c>nats-server.conf</c>:
/// the fixed platform admin user plus one user per catalogued app instance,
/// each publish-scoped to its own <c>app.events.*</c> subjects and the
/// JetStream consumer API of the app-consumer streams
/// (<c>SSO_EVENTS</c> / <c>MELNEVEX_RELAY</c>), and subscribe-scoped to its own
/// request subjects plus its reply inboxes.
///
/// Discovery (<see cref="CollectAsync"/>) and rendering
/// (<see cref="RenderConf"/>, a pure function) are separate from the file
/// write (<see cref="WriteConfAsync"/>), which only writes when the rendered
/// content differs from the file on disk.
/// </summary>
public sealed class NatsUserRegistry
{
    /// <summary>
    /// The conf's path relative to the platform data directory.
    /// </summary>
    public const string ConfRelativePath = "infra/nats/nats-server.conf";

    /// <summary>The conf's mount path inside the nats container (bundled compose).</summary>
    public const string ConfContainerPath = "/etc/nats/nats-server.conf";

    /// <summary>
    /// A JetStream stream on which app consumers create their own durable
    /// consumers; its consumer API is publish-scoped on every app user.
    /// </summary>
    public const string SsoEventsStream = "SSO_EVENTS";

    /// <summary>The platform relay's stream — see <see cref="SsoEventsStream"/>.</summary>
    public const string AppRelayStream = "MELNEVEX_RELAY";

    /// <summary>
    /// The streams the app-consumer publish permissions cover
    /// (<see cref="PublishSubjectsFor"/>).
    /// </summary>
    public static readonly string[] AppConsumerStreams = [SsoEventsStream, AppRelayStream];

    private readonly IConfiguration _config;
    private readonly IAppSecretCatalog _secrets;
    private readonly ILogger<NatsUserRegistry> _logger;

    public NatsUserRegistry(IConfiguration config, IAppSecretCatalog secrets, ILogger<NatsUserRegistry> logger)
    {
        _config = config;
        _secrets = secrets;
        _logger = logger;
    }

    /// <summary>
    /// One <see cref="NatsAppUser"/> per app-secret catalogue row carrying a
    /// NATS credential pair, in catalogue order. Rows with an empty half are
    /// skipped with a warning, as are rows whose user name was already taken
    /// by an earlier row.
    /// </summary>
    public async Task<IReadOnlyList<NatsAppUser>> CollectAsync(CancellationToken ct = default)
    {
        var users = new List<NatsAppUser>();
        foreach (var record in await _secrets.ListAsync(ct))
        {
            if (string.IsNullOrEmpty(record.NatsUser) || string.IsNullOrEmpty(record.NatsPassword))
            {
                _logger.LogWarning(
                    "[NatsUserRegistry] instance {InstanceId} ({AppId}) has no NATS credentials in the secret catalog — skipping its conf entry.",
                    record.InstanceId, record.AppId);
                continue;
            }
            // Two entries with the same user name can't both be matched by
            // the server, so a duplicate is skipped.
            if (users.FirstOrDefault(u => u.Username == record.NatsUser) is { } existing)
            {
                _logger.LogWarning(
                    "[NatsUserRegistry] instance {InstanceId} ({AppId}) reuses NATS user {User} (already rendered for instance {OtherInstanceId}) — skipping duplicate conf entry.",
                    record.InstanceId, record.AppId, record.NatsUser, existing.InstanceId);
                continue;
            }
            users.Add(new NatsAppUser(record.NatsUser, record.NatsPassword, record.AppId, record.InstanceId));
        }
        return users;
    }

    /// <summary>
    /// Renders the conf: the fixed admin user first, then one users entry per
    /// app instance (ordered by user name) — publish scoped to
    /// <see cref="PublishSubjectsFor"/>, subscribe scoped to
    /// <see cref="SubscribeSubjectsFor"/>.
    /// </summary>
    public static string RenderConf(string adminPassword, IEnumerable<NatsAppUser> users)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# generated by MelneVexControlCenter — do not edit");
        // The conf is regenerated on every apply; the header says so.
        sb.AppendLine("# Regenerated by the platform (NatsUserRegistry); manual edits are lost");
        sb.AppendLine("# on the next apply. Users: the 'melnevex' admin (the platform itself)");
        sb.AppendLine("# plus one user per deployed app instance, publish-scoped to its own");
        sb.AppendLine("# app.events.* subjects plus the JetStream consumer API for the");
        sb.AppendLine("# app-consumer streams (SSO_EVENTS, MELNEVEX_RELAY); subscribe is the");
        sb.AppendLine("# instance's own melnevex.* subjects plus its request-reply inboxes.");
        sb.AppendLine("authorization {");
        sb.AppendLine("  users = [");
        // The admin user the platform's own NATS__User/NATS__Password pair must match.
        sb.AppendLine($"    {{ user: \"melnevex\", password: \"{adminPassword}\", permissions: {{ publish: \">\", subscribe: \">\" }} }},");
        foreach (var u in users.OrderBy(u => u.Username, StringComparer.Ordinal))
        {
            var pub = RenderSubjectList(PublishSubjectsFor(u.AppId));
            var sub = RenderSubjectList(SubscribeSubjectsFor(u.InstanceId));
            sb.AppendLine($"    {{ user: \"{u.Username}\", password: \"{u.Password}\", permissions: {{ publish: [{pub}], subscribe: [{sub}] }} }},");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// The publish scope of an app instance's conf entry: its own prefix
    /// (<c>app.events.&lt;appId&gt;.&gt;</c>) plus, for every stream in
    /// <see cref="AppConsumerStreams"/>, the JetStream consumer create / info /
    /// next-message verbs, the stream INFO read and the ack subject.
    /// </summary>
    public static IReadOnlyList<string> PublishSubjectsFor(string appId)
    {
        var subjects = new List<string> { $"app.events.{appId}.>" };
        foreach (var stream in AppConsumerStreams)
        {
            subjects.Add($"$JS.API.CONSUMER.CREATE.{stream}");
            subjects.Add($"$JS.API.CONSUMER.CREATE.{stream}.>");
            subjects.Add($"$JS.API.CONSUMER.INFO.{stream}.>");
            subjects.Add($"$JS.API.CONSUMER.MSG.NEXT.{stream}.>");
            subjects.Add($"$JS.API.STREAM.INFO.{stream}");
            subjects.Add($"$JS.ACK.{stream}.>");
        }
        return subjects;
    }

    /// <summary>
    /// The subscribe scope of an app instance's conf entry: its own request
    /// subject (<c>melnevex.&lt;instanceId&gt;.&gt;</c>) plus the reply inboxes
    /// (<c>_INBOX.&gt;</c>) the NATS client subscribes to for its own
    /// request/reply calls. Deliberately not <c>melnevex.&gt;</c> as a whole.
    /// </summary>
    public static IReadOnlyList<string> SubscribeSubjectsFor(string instanceId) =>
        [$"melnevex.{instanceId}.>", "_INBOX.>"];

    private static string RenderSubjectList(IReadOnlyList<string> subjects) =>
        string.Join(", ", subjects.Select(s => "\"" + s + "\""));

    /// <summary>The conf under MelneVex:DataPath (default /data) that the nats server loads.</summary>
    public static string ConfPath(IConfiguration config) =>
        Path.Combine(config["MelneVex:DataPath"] ?? "/data", ConfRelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Renders the registry and writes it to the conf — content-gated (a
    /// byte-identical re-render writes nothing). An empty registry still
    /// writes the fixed <c>melnevex</c> admin entry. The write goes to a tmp
    /// file in the same directory which then replaces the conf. Returns
    /// whether the file's content changed.
    /// </summary>
    public async Task<bool> WriteConfAsync(CancellationToken ct = default)
    {
        var confPath = ConfPath(_config);

        var users = await CollectAsync(ct);
        var adminPassword = PlatformSecrets.ResolveNatsAdminPassword(_config, _logger);
        var content = RenderConf(adminPassword, users);

        if (File.Exists(confPath))
        {
            var existing = await File.ReadAllTextAsync(confPath, ct);
            if (existing == content)
            {
                _logger.LogDebug("[NatsUserRegistry] conf at {Path} already up to date ({Users} app users).", confPath, users.Count);
                return false;
            }
        }

        var dir = Path.GetDirectoryName(confPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var tmp = confPath + ".tmp";
        await File.WriteAllTextAsync(tmp, content, new System.Text.UTF8Encoding(false), ct);
        // The conf is read by the nats container — kept owner-writable and world-readable.
        try { File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead); }
        catch (NotSupportedException) { /* non-POSIX host */ }
        if (File.Exists(confPath)) File.Delete(confPath);
        File.Move(tmp, confPath);

        _logger.LogInformation("[NatsUserRegistry] wrote {Path} (admin + {Users} instance users).", confPath, users.Count);
        return true;
    }
}
