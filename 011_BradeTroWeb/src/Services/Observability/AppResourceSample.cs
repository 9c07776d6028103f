using System;

namespace BradeTro.Web.Services.Observability;

/// <summary>
/// Point-in-time resource sample for one container.
/// </summary>
/// <param name="ContainerName">Container name.</param>
/// <param name="CpuPercent">Container CPU usage 0–100.</param>
/// <param name="MemUsedMb">Container memory in use (MiB).</param>
/// <param name="MemLimitMb">Container memory limit (MiB).</param>
/// <param name="MemPercent">Container memory usage in percent.</param>
/// <param name="HostMemPercent">Host memory usage 0–100.</param>
/// <param name="SampledAtUtc">UTC timestamp of the sample.</param>
public sealed record AppResourceSample(
    string ContainerName,
    double CpuPercent,
    double MemUsedMb,
    double MemLimitMb,
    double MemPercent,
    double HostMemPercent,
    DateTimeOffset SampledAtUtc,
    double NetRxKbs = 0,
    double NetTxKbs = 0,
    double DiskReadKbs = 0,
    double DiskWriteKbs = 0);
