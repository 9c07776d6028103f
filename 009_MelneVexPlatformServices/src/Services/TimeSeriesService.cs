/*
 * Samples are appended through a scoped MelneVexDbContext and read back ordered by time, then
 * thinned to a point budget. Writes and pruning log and swallow their exceptions, while
 * GetRangeAsync lets database errors reach its caller. Every sample is stamped with
 * DateTime.UtcNow, so the from and to values passed to GetRangeAsync must be UTC to line up.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Writes host/app metric samples to the TimeSeriesSamples table and
/// reads them back for charts. Thin wrapper over MelneVexDbContext so other
/// code doesn't need to know the EF shape.
/// </summary>
public class TimeSeriesService
{
    /// <summary>
    /// A row is deleted once it is strictly older than now minus seven days.
    /// </summary>
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(7);
    private readonly MelneVexDbContext _db;
    private readonly ILogger<TimeSeriesService> _logger;

    public TimeSeriesService(MelneVexDbContext db, ILogger<TimeSeriesService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>Record a single sample. Best-effort — failures are logged, not thrown.</summary>
    public async Task RecordAsync(string metric, double value, string? source = null, string? unit = null)
    {
        try
        {
            _db.TimeSeriesSamples.Add(new TimeSeriesSample
            {
                Metric = metric,
                Value = value,
                Source = source ?? "host",
                Unit = unit,
                Timestamp = DateTime.UtcNow,
            });
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record metric {Metric}={Value}", metric, value);
        }
    }

    public async Task RecordBatchAsync(IEnumerable<(string Metric, double Value, string? Source, string? Unit)> samples)
    {
        try
        {
            // One timestamp for the whole batch, so the cpu, memory and disk rows from one pass
            // share the same instant and line up across charts.
            var now = DateTime.UtcNow;
            foreach (var s in samples)
            {
                _db.TimeSeriesSamples.Add(new TimeSeriesSample
                {
                    Metric = s.Metric,
                    Value = s.Value,
                    Source = s.Source ?? "host",
                    Unit = s.Unit,
                    Timestamp = now,
                });
            }
            // A single save, so one bad row fails the whole batch; an empty sequence adds nothing.
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record batch of metrics");
        }
    }

    /// <summary>
    /// Return about <paramref name="maxPoints"/> samples for the metric/window,
    /// stride-sampled in memory so chart payloads stay small.
    /// </summary>
    public async Task<List<TimeSeriesSample>> GetRangeAsync(
        string metric,
        DateTime from,
        DateTime to,
        string? source = null,
        int maxPoints = 1000)
    {
        var query = _db.TimeSeriesSamples
            .AsNoTracking()
            .Where(s => s.Metric == metric && s.Timestamp >= from && s.Timestamp <= to);

        if (!string.IsNullOrEmpty(source))
            query = query.Where(s => s.Source == source);

        // The whole matching window is loaded into memory before thinning.
        var rows = await query.OrderBy(s => s.Timestamp).ToListAsync();
        if (rows.Count <= maxPoints) return rows;

        // Ceiling division, so at most maxPoints rows are picked before the last-row append; 2,880
        // rows with maxPoints 1000 give stride 3, picking indexes 0 to 2877 (960 rows). maxPoints
        // must be at least 1 here because it is the divisor.
        var stride = (rows.Count + maxPoints - 1) / maxPoints;
        var sampled = new List<TimeSeriesSample>(maxPoints);
        for (var i = 0; i < rows.Count; i += stride) sampled.Add(rows[i]);
        // Appends the newest row so the chart reaches the end of the window; in the example above,
        // row 2879 is added, for 961 points.
        if (sampled.Count == 0 || sampled[^1].Id != rows[^1].Id) sampled.Add(rows[^1]);
        return sampled;
    }

    /// <summary>Deletes samples older than the retention window. Cheap enough to run periodically.</summary>
    public async Task<int> PruneAsync()
    {
        try
        {
            var cutoff = DateTime.UtcNow - RetentionWindow;
            // ExecuteDeleteAsync issues one set-based delete in the database without loading rows
            // or touching the change tracker.
            var removed = await _db.TimeSeriesSamples
                .Where(s => s.Timestamp < cutoff)
                .ExecuteDeleteAsync();
            if (removed > 0) _logger.LogInformation("Pruned {Count} time-series samples older than {Cutoff}", removed, cutoff);
            return removed;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to prune time-series samples");
            return 0;
        }
    }
}
