/*
 * Fetches up to 50 recent deployment jobs once at startup for the markup, which shows a spinner
 * until _loading clears, then an empty message or the table; StatusColor and StatusLabel turn each
 * status string into chip colour and text.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Jobs;

[Authorize(Policy = "AdminOnly")]
[Route("/admin/jobs")]
public partial class InstallJobs
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private InstallJobService Jobs { get; set; } = default!;

    private List<DeploymentJob> _jobs = [];
    private bool _loading = true;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _jobs = await Jobs.ListRecentAsync(50);
        }
        finally
        {
            // Runs even if the fetch throws, so the spinner is always cleared.
            _loading = false;
        }
    }

    /// <summary>
    /// Unmatched statuses, such as RolledBack, get the default colour.
    /// </summary>
    private static Color StatusColor(string status) => status switch
    {
        "Completed" => Color.Success,
        "Failed" => Color.Error,
        "Running" => Color.Info,
        "Pending" => Color.Warning,
        _ => Color.Default,
    };

    /// <summary>
    /// A Failed job still needing cleanup gets the kept label; statuses other than RolledBack show
    /// their raw text.
    /// </summary>
    private string StatusLabel(DeploymentJob job) => job.Status switch
    {
        "RolledBack" => Loc["InstallJobStatusRolledBack"],
        "Failed" when job.NeedsCleanup => Loc["InstallJobStatusFailedKept"],
        _ => job.Status,
    };
}
