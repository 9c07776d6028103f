/*
 * Holds the parsed infrastructure block of a service's deployment file: one on/off flag per
 * backend, optional slot-name lists and a mode string. The computed properties read only these
 * settable values, so they reflect whatever was last set, and a slot list counts only while its
 * backend's flag is true.
 */
using System;
using System.Collections.Generic;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Shape of the `infrastructure:` block inside apps/{slug}/pipeline.yaml.
/// </summary>
public sealed class InfrastructureSpec
{
    /// <summary>
    /// Each flag gates its slot list: names listed for a disabled backend are ignored by the
    /// Effective views.
    /// </summary>
    public bool Postgres { get; set; }
    public bool Redis { get; set; }
    public bool Minio { get; set; }
    public bool Nats { get; set; }

    // Multi-instance declarations. A non-empty list per backend declares which logical
    // slots this service owns. When absent, a single "default" slot is used.
    //
    //     infrastructure:
    //       mode: shared
    //       postgres: [users, analytics]
    //       redis: [sessions]
    //       minio: [media, docs]
    //       nats: [events]
    public List<string> PostgresSlots { get; set; } = new();
    public List<string> RedisSlots    { get; set; } = new();
    public List<string> MinioSlots    { get; set; } = new();
    public List<string> NatsSlots     { get; set; } = new();

    // Deployment mode declared in the service's pipeline.yaml:
    //   "per-app" (default) — one Postgres database per service
    //   "shared"            — the service owns its own schema on the shared Postgres.
    public string Mode { get; set; } = "per-app";

    // True when any backend is enabled.
    public bool AnyRequested => Postgres || Redis || Minio || Nats;

    /// <summary>
    /// Comparison ignores case, so "Shared" also selects shared mode; any other value, including
    /// null, means not shared.
    /// </summary>
    public bool IsSharedMode => string.Equals(Mode, "shared", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False whenever Postgres is off, even if slot names were listed.
    /// </summary>
    public bool PostgresHasSlots => Postgres && PostgresSlots.Count > 0;

    // Normalised view that always contains at least one slot per enabled backend.
    public IReadOnlyList<string> EffectivePostgresSlots =>
        PostgresHasSlots ? PostgresSlots : (Postgres ? new[] { "default" } : Array.Empty<string>());
    /// <summary>
    /// Redis true with an empty list yields ["default"], while Redis false with ["sessions"] yields
    /// an empty list. A non-empty declared list is returned itself, not copied.
    /// </summary>
    public IReadOnlyList<string> EffectiveRedisSlots =>
        Redis && RedisSlots.Count > 0 ? RedisSlots : (Redis ? new[] { "default" } : Array.Empty<string>());
    public IReadOnlyList<string> EffectiveMinioSlots =>
        Minio && MinioSlots.Count > 0 ? MinioSlots : (Minio ? new[] { "default" } : Array.Empty<string>());
    /// <summary>
    /// Duplicate names in the list pass through unchanged.
    /// </summary>
    public IReadOnlyList<string> EffectiveNatsSlots =>
        Nats && NatsSlots.Count > 0 ? NatsSlots : (Nats ? new[] { "default" } : Array.Empty<string>());
}
