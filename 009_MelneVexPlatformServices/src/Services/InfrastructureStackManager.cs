/*
 * Records describing a local stack of six parts (PostgreSQL, Redis, DNS responder, YARP proxy,
 * local CA, shared network), covering their running and health state, start outcomes and start
 * options. The stack status gives each part a pre-named component status and derives its totals
 * from them.
 */
namespace MelneVex.Platform.Services.Services;

public record InfrastructureStackStatus
{
    public InfrastructureComponentStatus Postgres { get; init; } = new() { Name = "PostgreSQL" };
    public InfrastructureComponentStatus Redis { get; init; } = new() { Name = "Redis" };
    public InfrastructureComponentStatus Dns { get; init; } = new() { Name = "DNS Responder" };
    public InfrastructureComponentStatus Proxy { get; init; } = new() { Name = "YARP Proxy" };
    public InfrastructureComponentStatus Ca { get; init; } = new() { Name = "Local CA" };
    public InfrastructureComponentStatus Network { get; init; } = new() { Name = "Shared Network" };

    /// <summary>
    /// True only when all six parts, including the shared network, report IsRunning, so one stopped
    /// part makes it false.
    /// </summary>
    public bool AllRunning =>
        Postgres.IsRunning &&
        Redis.IsRunning &&
        Dns.IsRunning &&
        Proxy.IsRunning &&
        Ca.IsRunning &&
        Network.IsRunning;

    /// <summary>
    /// Counts running parts over a fresh array of the same six properties; with PostgreSQL and
    /// Redis stopped it gives 4 of 6.
    /// </summary>
    public int RunningCount => new[]
    {
        Postgres,
        Redis,
        Dns,
        Proxy,
        Ca,
        Network
    }.Count(c => c.IsRunning);

    /// <summary>
    /// Fixed at 6 rather than derived, so adding a part means updating this, RunningCount and
    /// AllRunning together.
    /// </summary>
    public int TotalCount => 6;
}

public record InfrastructureComponentStatus
{
    public string Name { get; init; } = "";
    public bool IsRunning { get; init; }
    public string Version { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string? Error { get; init; }
    public DateTime? LastChecked { get; init; }
    public Dictionary<string, string> Details { get; init; } = new();
}

public class InfrastructureStackOptions
{
    /// <summary>
    /// Only PostgreSQL and Redis default to off; the shared network has no start flag here.
    /// </summary>
    public bool StartPostgres { get; set; }
    public bool StartRedis { get; set; }
    public bool StartDns { get; set; } = true;
    public bool StartProxy { get; set; } = true;
    public bool StartCa { get; set; } = true;
}

public record InfrastructureStackStartResult
{
    public bool Success { get; init; }
    public Dictionary<string, bool> ComponentResults { get; init; } = new();
    public string? Error { get; init; }
}

public record InfrastructureStackHealth
{
    public bool Healthy { get; init; }
    public List<InfrastructureComponentHealth> Components { get; init; } = new();
}

public record InfrastructureComponentHealth
{
    public string Name { get; init; } = "";
    public bool Healthy { get; init; }
    public string? Message { get; init; }
    public TimeSpan? ResponseTime { get; init; }
}
