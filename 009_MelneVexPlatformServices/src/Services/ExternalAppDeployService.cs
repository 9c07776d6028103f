/*
 * Turns a stored external app into a compose bundle on disk and runs that bundle through
 * podman-compose. AssembleAsync collects the cached infra connection values and, when an OIDC
 * client exists, the SSO variables. It passes them with the operator's compose text to
 * ExternalAppComposeAssembler and overwrites <storage
 * root>/external-apps/<slug>/docker-compose.yml. Start, stop, restart, logs and status all go
 * through RunLifecycleAsync. That method refuses to run until the file exists, and it always
 * passes that file plus the slug as project name, so every command targets the same single
 * project. Each command has its own timeout from ExternalAppDeployOptions.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Lifecycle for externally-developed compose apps. Assembles the operator's compose
/// with platform glue (shared-infra env, OIDC env) and drives it via
/// <c>podman-compose -f &lt;deployDir&gt;/docker-compose.yml -p &lt;slug&gt; up|down|restart|logs|ps</c>.
/// One external app maps to one bundle file and one compose project.
///
/// <para>OIDC secret handling: the platform never writes the client secret into the
/// bundle — it injects a <c>CHANGE_ME_APPEND_TO_SSO_CLIENT_SECRET</c> marker the
/// operator replaces with the actual value.</para>
/// </summary>
public sealed class ExternalAppDeployService
{
    /// <summary>The canonical compose bundle file the platform assembles to.</summary>
    public const string ComposeFileName = "docker-compose.yml";

    /// <summary>Marker injected for the OIDC client secret the operator must fill in.</summary>
    public const string SecretPlaceholder = "CHANGE_ME_APPEND_TO_SSO_CLIENT_SECRET";

    /// <summary>
    /// Operator-facing warning: the client secret must be set before the app is started.
    /// </summary>
    public const string SsoSecretWarning =
        "OIDC client registered — set OIDC_CLIENT_SECRET before starting";

    /// <summary>
    /// Used only to load the app row by id; this service never writes to the database.
    /// </summary>
    private readonly MelneVex.Platform.Infrastructure.Persistence.MelneVexDbContext _db;
    /// <summary>
    /// Supplies the decrypted infra values and the SSO authority used during assembly.
    /// </summary>
    private readonly ExternalAppService _externalApps;
    private readonly SystemConfigService _configService;
    /// <summary>
    /// Runs podman-compose; each lifecycle command hands its ProcessResult back to the caller
    /// unchanged.
    /// </summary>
    private readonly IProcessRunner _runner;
    private readonly ExternalAppDeployOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<ExternalAppDeployService> _logger;

    public ExternalAppDeployService(
        MelneVex.Platform.Infrastructure.Persistence.MelneVexDbContext db,
        ExternalAppService externalApps,
        SystemConfigService configService,
        IProcessRunner runner,
        Microsoft.Extensions.Options.IOptions<ExternalAppDeployOptions> options,
        Microsoft.Extensions.Logging.ILogger<ExternalAppDeployService> logger)
    {
        _db = db;
        _externalApps = externalApps;
        _configService = configService;
        _runner = runner;
        // Options are read once here, so a changed setting only affects service instances created
        // afterwards.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Absolute bundle directory under the default storage root, i.e.
    /// <c>&lt;root&gt;/external-apps/&lt;slug&gt;</c>.
    /// </summary>
    public async Task<string> GetDeployDirAsync(int id, CancellationToken ct = default)
    {
        // Throws KeyNotFoundException for an unknown id, so every path helper below fails the same
        // way before touching the file system.
        var app = await GetOrThrowAsync(id, ct);
        var root = await _configService.GetDefaultStorageRoot();
        // The slug passed ValidateSlug at creation, so it is a single path segment; slug crm under
        // root /srv gives /srv/external-apps/crm.
        return Path.Combine(root, "external-apps", app.Slug);
    }

    /// <summary>Absolute path of the assembled compose bundle (<c>docker-compose.yml</c>).</summary>
    public async Task<string> GetComposeFilePathAsync(int id, CancellationToken ct = default)
    {
        var deployDir = await GetDeployDirAsync(id, ct);
        return Path.Combine(deployDir, ComposeFileName);
    }

    /// <summary>True iff a bundle already exists on disk for this app.</summary>
    public async Task<bool> IsAssembledAsync(int id, CancellationToken ct = default)
    {
        var path = await GetComposeFilePathAsync(id, ct);
        // Checks only that the file exists, not that it reflects the current compose content or
        // glue.
        return File.Exists(path);
    }

    /// <summary>Returns the assembled bundle, or <c>null</c> when not yet assembled.</summary>
    public async Task<string?> ReadAssembledComposeAsync(int id, CancellationToken ct = default)
    {
        var path = await GetComposeFilePathAsync(id, ct);
        // A missing bundle gives null instead of an exception, so callers can show the unassembled
        // state.
        return File.Exists(path) ? await File.ReadAllTextAsync(path, ct) : null;
    }

    /// <summary>
    /// Reads provisioned infra and the registered OIDC client, transforms the operator
    /// compose with platform glue, and writes the bundle to disk. Re-assembling
    /// overwrites the bundle.
    /// </summary>
    public async Task<ExternalAppAssembleResult> AssembleAsync(int id, CancellationToken ct = default)
    {
        var app = await GetOrThrowAsync(id, ct);

        // Merge provisioned shared-infra connection info when present.
        var glue = new Dictionary<string, string>(StringComparer.Ordinal);
        // Stays null when no OIDC client is registered, which the assembler receives as no SSO
        // host.
        string? ssoHost = null;

        // Decrypts the values ProvisionInfraAsync cached; null before provisioning, in which case
        // no infra keys are injected.
        var infraInfo = await _externalApps.GetInfraInfoAsync(app.Id, ct);
        if (infraInfo is not null)
        {
            foreach (var (key, value) in infraInfo)
            {
                // Keys compare ordinally, so names differing only in case stay separate entries.
                glue[key] = value;
            }
        }

        // The client secret is not written into the bundle; the
        // operator replaces the placeholder with the real value.
        if (!string.IsNullOrEmpty(app.OidcClientId))
        {
            // Written after the infra keys, so these OIDC entries replace any infra key with the
            // same name.
            glue["OIDC_AUTHORITY"] = _externalApps.GetAuthority();
            glue["OIDC_CLIENT_ID"] = app.OidcClientId;
            glue["OIDC_REDIRECT_URI"] = $"https://{app.Subdomain}.{app.BaseDomain}/signin-oidc";
            glue["OIDC_POST_LOGOUT_REDIRECT_URI"] = $"https://{app.Subdomain}.{app.BaseDomain}/signout-callback-oidc";
            // Only the marker goes into the bundle; the real secret stays encrypted on the app
            // row.
            glue["OIDC_CLIENT_SECRET"] = SecretPlaceholder;
            // For BaseDomain corp.lan this gives sso.corp.lan.
            ssoHost = "sso." + app.BaseDomain;
        }

        // RuntimeIsPodman selects which host gateway name the assembler uses.
        var result = ExternalAppComposeAssembler.Assemble(
            app.ComposeContent, glue, ssoHost, _options.RuntimeIsPodman);

        // Surface the SSO placeholder as a warning so the operator knows to fill it in.
        var warnings = result.Warnings.ToList();
        // Same condition as the OIDC block, so the warning appears exactly when the placeholder
        // was injected.
        if (!string.IsNullOrEmpty(app.OidcClientId))
        {
            warnings.Add(SsoSecretWarning);
        }

        var path = await GetComposeFilePathAsync(app.Id, ct);
        // GetDirectoryName returns null only for a root path; this turns that case into an
        // explicit error.
        var dir = Path.GetDirectoryName(path) ?? throw new InvalidOperationException($"Invalid deploy path: {path}");
        // Creates the bundle directory and any missing parents on first assembly; does nothing if
        // it already exists.
        Directory.CreateDirectory(dir);
        // Overwrites the whole file, so a secret the operator typed into an earlier bundle is
        // replaced by the placeholder again and must be re-entered.
        await File.WriteAllTextAsync(path, result.Yml, ct);
        _logger.LogInformation(
            "[ExternalApps] Assembled deploy bundle for '{Slug}' → {Path} ({Count} vars)",
            app.Slug, path, result.InjectedEnvKeys.Count);

        // Returns the merged warning list rather than the assembler's own, so the SSO warning
        // reaches the caller.
        return new ExternalAppAssembleResult(result.Yml, result.InjectedEnvKeys, warnings);
    }

    /// <summary>Runs <c>compose -f -p up -d</c> in the bundle directory.</summary>
    public Task<ProcessResult> StartAsync(int id, CancellationToken ct = default) =>
        RunLifecycleAsync(id, ["up", "-d"], _options.StartTimeout, ct);

    /// <summary>Runs <c>compose -f -p down</c> in the bundle directory.</summary>
    public Task<ProcessResult> StopAsync(int id, CancellationToken ct = default) =>
        RunLifecycleAsync(id, ["down"], _options.StopTimeout, ct);

    /// <summary>Runs <c>compose -f -p restart</c> in the bundle directory.</summary>
    public Task<ProcessResult> RestartAsync(int id, CancellationToken ct = default) =>
        RunLifecycleAsync(id, ["restart"], _options.RestartTimeout, ct);

    /// <summary>
    /// Returns the last 300 lines of the compose logs.
    /// </summary>
    public Task<ProcessResult> LogsAsync(int id, CancellationToken ct = default) =>
        RunLifecycleAsync(id, ["logs", "--tail=300"], _options.LogsTimeout, ct);

    /// <summary>Returns <c>Running</c> when any container reports <c>Up</c>, else <c>Stopped</c>; <c>Unknown</c> on error.</summary>
    public async Task<ExternalAppDeployStatus> GetStatusAsync(int id, CancellationToken ct = default)
    {
        // Throws like the other lifecycle calls when no bundle exists; only an unsuccessful ps run
        // yields Unknown.
        var result = await RunLifecycleAsync(id, ["ps"], _options.StatusTimeout, ct);
        var details = result.Combined;
        // A run that ProcessResult reports as unsuccessful maps to Unknown, and its output is kept
        // as details.
        if (!result.Success)
        {
            return new ExternalAppDeployStatus(ExternalAppRunState.Unknown, details);
        }

        // Empty output from a successful ps is taken to mean no containers.
        if (string.IsNullOrEmpty(details))
        {
            return new ExternalAppDeployStatus(ExternalAppRunState.Stopped, details);
        }

        // Matches Up as a case-sensitive whole word in each output line; a single matching line
        // makes the whole app Running.
        var running = details.Split('\n')
            .Any(line => System.Text.RegularExpressions.Regex.IsMatch(line, @"\bUp\b"));
        return new ExternalAppDeployStatus(
            running ? ExternalAppRunState.Running : ExternalAppRunState.Stopped, details);
    }

    // ------------------------------------------------------------------ //
    // helpers
    // ------------------------------------------------------------------ //

    private async Task<ProcessResult> RunLifecycleAsync(
        int id, IReadOnlyList<string> subArgs, TimeSpan timeout, CancellationToken ct)
    {
        // The slug is used both in the error text and as the compose project name.
        var app = await GetOrThrowAsync(id, ct);
        var path = await GetComposeFilePathAsync(id, ct);
        // Lifecycle commands never assemble on their own; AssembleAsync must have written the
        // bundle first.
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"External app '{app.Slug}' has no assembled compose yet — click Assemble first.");
        }

        // For slug crm and Start this becomes -f <deployDir>/docker-compose.yml -p crm up -d,
        // which fixes the project name to the slug.
        var args = new List<string> { "-f", path, "-p", app.Slug };
        args.AddRange(subArgs);
        // Runs from the bundle directory so relative paths in the compose file resolve against it.
        var workingDir = Path.GetDirectoryName(path) ?? ".";
        return await _runner.RunAsync(_options.PodmanComposePath, args, workingDir, timeout, ct);
    }

    private async Task<MelneVex.Platform.Domain.Entities.ExternalApp> GetOrThrowAsync(int id, CancellationToken ct)
    {
        // FindAsync returns an entity this context already tracks before it queries the database.
        var app = await _db.ExternalApps.FindAsync(new object[] { id }, ct);
        if (app is null)
        {
            throw new KeyNotFoundException($"External app with id {id} not found.");
        }
        return app;
    }
}
