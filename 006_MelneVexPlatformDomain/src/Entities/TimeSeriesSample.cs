/*
 * One recorded metric value, with where it came from, its unit and when (UTC) it was taken.
 */
namespace MelneVex.Platform.Domain.Entities;

public class TimeSeriesSample
{
    public long Id { get; set; }
    public string Metric { get; set; } = string.Empty;
    public double Value { get; set; }
    public string Source { get; set; } = "host";
    public string? Unit { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
