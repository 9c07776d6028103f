/*
 * Serves deploy status, job output paging and rollback requests by forwarding them to
 * ImageDeployService and InstallJobService. Status and output return 404 with an error message
 * when the target or job is unknown. Rollback enqueues a job and answers 202 with its id.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Mvc;

namespace BradeTro.Web.Controllers;

/// <summary>
/// Image deployment endpoints: status, job output and rollback.
/// </summary>
[Route("api/deploy")]
[ApiController]
public class DeployApiController : ControllerBase
{
    private readonly ImageDeployService _deploys;
    private readonly InstallJobService _jobs;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILogger<DeployApiController> _logger;

    public DeployApiController(
        ImageDeployService deploys,
        InstallJobService jobs,
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILogger<DeployApiController> logger)
    {
        _deploys = deploys;
        _jobs = jobs;
        _config = config;
        _logger = logger;
    }

    [HttpGet("{instanceId}/status")]
    public async Task<IActionResult> Status(string instanceId)
    {
        var status = await _deploys.GetStatusAsync(instanceId);
        return status is null
            ? NotFound(new { error = $"Unknown deploy target '{instanceId}'." })
            : Ok(status);
    }

    /// <summary>
    /// Returns the job's output lines from the database, skipping the first
    /// <paramref name="after"/> lines.
    /// </summary>
    [HttpGet("jobs/{jobId:long}/output")]
    public async Task<IActionResult> Output(long jobId, [FromQuery] int after = 0)
    {
        var job = await _jobs.GetFromDbAsync(jobId);
        if (job is null) return NotFound(new { error = $"Job {jobId} not found." });
        // Output is split on newline, so null or empty text yields one empty line and a lineCount
        // of 1.
        var lines = (job.OutputText ?? "").Split('\n');
        // With text "a\nb\nc" and after=1 the slice is [b, c], and after=3 returns no lines; an
        // after of 0, a negative value or anything greater than 3 returns all three lines.
        var slice = after > 0 && after <= lines.Length ? lines.Skip(after).ToArray() : lines;
        return Ok(new { jobId, lineCount = lines.Length, status = job.Status, error = job.ErrorMessage, lines = slice });
    }

    [HttpPost("{instanceId}/rollback")]
    public async Task<IActionResult> Rollback(string instanceId)
    {
        try
        {
            var jobId = await _deploys.EnqueueRollbackAsync(instanceId);
            return Accepted(new { jobId });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from enqueueing is reported as 400 carrying its
            // message; other exceptions propagate.
            return BadRequest(new { error = ex.Message });
        }
    }
}
