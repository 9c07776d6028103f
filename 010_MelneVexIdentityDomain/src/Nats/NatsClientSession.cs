/*
 * Tracks one messaging client username across repeated observations. Create records the first
 * sighting with both counters at 1 and both timestamps equal. Each later observation goes through
 * RecordSeen, and the caller tells it whether the client had been absent before.
 */
using System;
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Nats;

public class NatsClientSession : Entity<Guid>
{
    /// <summary>The NATS authorization username.</summary>
    public string ClientName { get; private set; } = string.Empty;

    /// <summary>Client kind of the most-recently observed session.</summary>
    public string Kind { get; private set; } = "Unknown";

    public DateTime FirstSeenAt { get; private set; }
    public DateTime LastSeenAt { get; private set; }

    /// <summary>
    /// How many times this username transitioned from "absent" to "seen".
    /// Increments on every reconnect; never decrements.
    /// </summary>
    public int ConnectCount { get; private set; }

    /// <summary>Total number of observations that included this username.</summary>
    public int SampleCount { get; private set; }

    /// <summary>Most-recently observed client address, informational only.</summary>
    public string? LastRemoteAddress { get; private set; }

    // EF parameterless
    private NatsClientSession()
    {
    }

    public static NatsClientSession Create(
        string clientName,
        string kind,
        string? remoteAddress,
        DateTime observedAtUtc) => new()
    {
        Id = Guid.NewGuid(),
        ClientName = clientName,
        Kind = kind,
        FirstSeenAt = observedAtUtc,
        LastSeenAt = observedAtUtc,
        ConnectCount = 1,
        SampleCount = 1,
        LastRemoteAddress = remoteAddress
    };

    public void RecordSeen(string kind, string? remoteAddress, DateTime observedAtUtc, bool reconnected)
    {
        // Kind is overwritten on every call, so it always reflects the latest observation.
        Kind = kind;
        LastSeenAt = observedAtUtc;
        // SampleCount rises on every call, but ConnectCount rises only when reconnected is true:
        // Create followed by RecordSeen with false, false, true gives SampleCount 4 and
        // ConnectCount 2.
        SampleCount++;
        if (reconnected) ConnectCount++;
        // A null or empty address keeps the previous address instead of clearing it.
        if (!string.IsNullOrEmpty(remoteAddress)) LastRemoteAddress = remoteAddress;
    }
}
