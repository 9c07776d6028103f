using System.Text.Json;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Per-instance settings for MelneVex's runtime management of a single app instance.
/// Stored in <c>{iid}/config/app-settings.json</c> (READ by entrypoint.sh at <c>exec dotnet Host.dll</c>
/// time). Distinct from <c>instance.env</c> (melnevex-owned infra) and MelneVex's
/// <c>appsettings.{mode}.json</c> (operator-curated app config the app reads).
///
/// Written by melnevex's runtime API (PUT /api/instances/{id}/app-settings); read
/// both by melnevex (driving the app-settings UI) and by entrypoint.sh at boot
/// (applying the policy). One source of truth, two readers — melnevex publishes,
/// entrypoint.sh consumes.
///
/// Schema is deliberately small and per-app-mode-neutral. New fields land here as
/// MelneVex gains engine-level management capabilities, not as one-off flags.
/// </summary>
public sealed record InstanceAppSettings
{
    /// <summary>
    /// Per-app restart policy. Enforced by entrypoint.sh's bash wrapper, which
    /// captures Host.dll's exit code and decides whether to relaunch.
    /// Default <see cref="MelneVex.Platform.Domain.ValueObjects.AppRestartPolicy.OnFailure"/> — a
    /// finite one-shot app suppresses cleanly, a daemon crash-loop survives.
    /// </summary>
    public MelneVex.Platform.Domain.ValueObjects.AppRestartPolicy RestartPolicy { get; init; }
        = MelneVex.Platform.Domain.ValueObjects.AppRestartPolicy.OnFailure;


    // ── Serialization ─────────────────────────────────────────────────────

    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}
