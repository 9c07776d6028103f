/*
 * The secrets vault's audit log: one JSON line per access in {DataPath}/vault/audit.jsonl, next to
 * the vault file. Entries get increasing ids; queries filter by app, action, accessor and time
 * window and return newest first with paging; stats count successes, failures and entries per
 * action, app and accessor; pruning rewrites the file without the entries before a cutoff.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>File-backed audit log of secret accesses.</summary>
public sealed class SecretsAuditService : ISecretsAuditService
{
    private readonly string _path;
    private readonly ILogger<SecretsAuditService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long _lastId = -1;

    public SecretsAuditService(IConfiguration configuration, ILogger<SecretsAuditService> logger)
    {
        var dataPath = configuration["MelneVex:DataPath"]
            ?? throw new InvalidOperationException("MelneVex:DataPath is not configured. Contact your IT administrator.");
        _path = Path.Combine(dataPath, "vault", "audit.jsonl");
        _logger = logger;
    }

    public async Task LogAccessAsync(SecretAuditEntry entry, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_lastId < 0) _lastId = (await ReadAllAsync(ct)).Select(e => e.Id).DefaultIfEmpty(0).Max();
            entry.Id = ++_lastId;
            if (entry.Timestamp == default) entry.Timestamp = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.AppendAllTextAsync(_path, JsonSerializer.Serialize(entry) + "\n", ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<List<SecretAuditEntry>> QueryAuditLogAsync(AuditQuery query, CancellationToken ct = default)
    {
        var entries = await ReadLockedAsync(ct);
        return entries
            .Where(e => query.AppId is null || string.Equals(e.AppId, query.AppId, StringComparison.OrdinalIgnoreCase))
            .Where(e => query.Action is null || string.Equals(e.Action, query.Action, StringComparison.OrdinalIgnoreCase))
            .Where(e => query.AccessedBy is null || string.Equals(e.AccessedBy, query.AccessedBy, StringComparison.OrdinalIgnoreCase))
            .Where(e => query.From is null || e.Timestamp >= query.From)
            .Where(e => query.To is null || e.Timestamp <= query.To)
            .OrderByDescending(e => e.Timestamp).ThenByDescending(e => e.Id)
            .Skip(Math.Max(0, query.Offset))
            .Take(Math.Max(0, query.Limit))
            .ToList();
    }

    public async Task<AuditStats> GetAuditStatsAsync(DateTime? from = null, DateTime? to = null, CancellationToken ct = default)
    {
        var window = (await ReadLockedAsync(ct))
            .Where(e => from is null || e.Timestamp >= from)
            .Where(e => to is null || e.Timestamp <= to)
            .ToList();
        return new AuditStats
        {
            From = from,
            To = to,
            TotalEntries = window.Count,
            SuccessCount = window.Count(e => e.Success),
            FailureCount = window.Count(e => !e.Success),
            ByAction = window.GroupBy(e => e.Action).ToDictionary(g => g.Key, g => g.Count()),
            ByApp = window.GroupBy(e => e.AppId ?? "").ToDictionary(g => g.Key, g => g.Count()),
            ByAccessor = window.GroupBy(e => e.AccessedBy).ToDictionary(g => g.Key, g => g.Count()),
        };
    }

    public async Task PruneAsync(DateTime before, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var all = await ReadAllAsync(ct);
            var kept = all.Where(e => e.Timestamp >= before).ToList();
            if (kept.Count == all.Count) return;
            var tmp = _path + ".tmp";
            await File.WriteAllLinesAsync(tmp, kept.Select(e => JsonSerializer.Serialize(e)), ct);
            File.Move(tmp, _path, overwrite: true);
            _logger.LogInformation("[SecretsAudit] pruned {Count} entries before {Before:o}", all.Count - kept.Count, before);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<SecretAuditEntry>> ReadLockedAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await ReadAllAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<SecretAuditEntry>> ReadAllAsync(CancellationToken ct)
    {
        var result = new List<SecretAuditEntry>();
        if (!File.Exists(_path)) return result;
        foreach (var line in await File.ReadAllLinesAsync(_path, ct))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                if (JsonSerializer.Deserialize<SecretAuditEntry>(line) is { } e) result.Add(e);
            }
            catch (JsonException)
            {
                _logger.LogWarning("[SecretsAudit] skipping unreadable line in {Path}", _path);
            }
        }
        return result;
    }
}
