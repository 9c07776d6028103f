/*
 * Returns time-series samples for one metric over a time window, optionally filtered by source, to
 * admin users via TimeSeriesService.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BradeTro.Web.Controllers;

/// <summary>
/// Time-series metrics read API.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "AdminOnly")]
public class MetricsController : ControllerBase
{
    private readonly TimeSeriesService _timeSeries;

    public MetricsController(TimeSeriesService timeSeries)
    {
        _timeSeries = timeSeries;
    }

    [HttpGet("{metric}")]
    public async Task<ActionResult> Get(
        string metric,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] string? source = null,
        [FromQuery] int maxPoints = 1000)
    {
        // Missing bounds default to a one-hour window ending at now in UTC; if only to=12:00 is
        // given, from becomes 11:00.
        var toDt = to ?? DateTime.UtcNow;
        var fromDt = from ?? toDt.AddHours(-1);

        // maxPoints, 1000 by default, is passed to the service unchanged; the response echoes the
        // resolved window and the sample count.
        var samples = await _timeSeries.GetRangeAsync(metric, fromDt, toDt, source, maxPoints);
        return Ok(new
        {
            metric,
            source,
            from = fromDt,
            to = toDt,
            count = samples.Count,
            samples = samples.Select(s => new { s.Timestamp, s.Value, s.Unit })
        });
    }
}
