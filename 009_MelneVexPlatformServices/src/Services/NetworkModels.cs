/*
 * Plain data shapes for network listings and network failsafe operations. Interfaces and DNS
 * entries are init-only records with empty-string defaults. The failsafe types carry an
 * operation's outcome, a timeout to check, and whether a failsafe is pending with its remaining
 * seconds and backup id.
 */
namespace MelneVex.Platform.Services.Services;

using System.Net.NetworkInformation;

public record NetworkInterfaceInfo
{
    public string Name { get; init; } = "";
    public string State { get; init; } = "";
    public string IpAddress { get; init; } = "";
}

public record DnsEntry
{
    public string IpAddress { get; init; } = "";
    public string Hostname { get; init; } = "";
}

/// <summary>
/// Unlike the records above, these classes have public setters, so callers can fill fields in one
/// at a time.
/// </summary>
public class NetworkFailsafeResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool FailsafeActive { get; set; }
    public int FailsafeTimeoutSeconds { get; set; }
    public string BackupId { get; set; } = "";
}

public class FailsafeCheckResult
{
    public int TimeoutSeconds { get; set; }
}

public class FailsafeStatus
{
    public bool IsPending { get; set; }
    public int RemainingSeconds { get; set; }
    public string BackupId { get; set; } = "";
}
