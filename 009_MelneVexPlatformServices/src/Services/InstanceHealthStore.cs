/*
 * Keeps the newest health snapshot per instance id in a thread-safe dictionary: Upsert overwrites,
 * TryGet reads one, List copies all out.
 */
using System.Collections.Concurrent;

namespace MelneVex.Platform.Services.Services;

public sealed class InstanceHealthStore : IInstanceHealthStore
{
    /// <summary>
    /// Keys compare ignoring case, so "App1" and "app1" share one slot, and the later upsert
    /// replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, InstanceHealthSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);

    public void Upsert(string instanceId, InstanceHealthSnapshot snapshot)
    {
        _snapshots[instanceId] = snapshot;
    }

    public bool TryGet(string instanceId, out InstanceHealthSnapshot snapshot)
    {
        return _snapshots.TryGetValue(instanceId, out snapshot!);
    }

    public IReadOnlyList<InstanceHealthEntry> List()
    {
        // Builds a new list, so later upserts don't change the list a caller already holds.
        return _snapshots.Select(kv => new InstanceHealthEntry(kv.Key, kv.Value)).ToList();
    }
}
