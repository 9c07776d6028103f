/*
 * Holds the data for moving installed apps from one local network domain to another. There is a
 * result for the whole run, one for each app and one for each step within an app. There is also
 * the mutable context that one app's steps share. That context records which steps finished and
 * the values they overwrote, so those steps can be reverted when a later one fails.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace MelneVex.Platform.Services.Services;

#region Result Types

/// <summary>
/// Lists start empty and numbers start at zero, and every value is fixed once the object
/// initializer has run.
/// </summary>
public sealed class LanDomainMigrationResult
{
    public bool Success { get; init; }
    public string OldDomain { get; init; } = "";
    public string NewDomain { get; init; } = "";
    public List<AppMigrationResult> AppResults { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public List<string> Errors { get; init; } = [];
    public int AppsMigrated { get; init; }
    public int AppsFailed { get; init; }
    public int AppsTotal { get; init; }
    public bool PlatformConfigUpdated { get; init; }
    public bool DnsRecordsUpdated { get; init; }

    /// <summary>
    /// Builds a failed run result carrying the single error and both domains. Counts, flags and the
    /// app and warning lists keep their defaults of zero, false and empty.
    /// </summary>
    public static LanDomainMigrationResult Failed(string error, string oldDomain, string newDomain) => new()
    {
        Success = false, OldDomain = oldDomain, NewDomain = newDomain, Errors = [error],
    };
}

/// <summary>
/// Holds one app's outcome, where Steps keeps each step's result in the order it was added.
/// </summary>
public sealed class AppMigrationResult
{
    public string InstanceId { get; init; } = "";
    public string AppId { get; init; } = "";
    public string AppLabel { get; init; } = "";
    public string OldDomain { get; init; } = "";
    public string NewDomain { get; init; } = "";
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public List<StepMigrationResult> Steps { get; init; } = [];
}

public sealed class StepMigrationResult
{
    public string StepName { get; init; } = "";
    public bool Success { get; init; }
    public bool Skipped { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Marks a step whose effect was reverted after a later failure.
    /// </summary>
    public bool Compensated { get; init; }
}

#endregion

#region App Migration Context

/// <summary>
/// Mutable per-app state threaded through migration steps — tracks completed steps for compensation.
/// </summary>
internal sealed class AppMigrationContext
{
    /// <summary>
    /// These required init-only members fix the app and its old and new addresses and port for the
    /// whole run. The settable members below are filled in as steps execute.
    /// </summary>
    public required AppCatalogEntry Entry { get; init; }
    public required string OldDomain { get; init; }
    public required string NewDomain { get; init; }
    public required string Subdomain { get; init; }
    public required string OldFullDomain { get; init; }
    public required string NewFullDomain { get; init; }
    public required int AppPort { get; init; }

    /// <summary>Steps that completed successfully — used by compensation to revert in reverse order.</summary>
    public HashSet<MigrationStep> CompletedSteps { get; } = [];

    /// <summary>Original compose content, saved for compensation.</summary>
    public string? OriginalComposeContent { get; set; }

    /// <summary>Original subdomain in the catalog, saved for compensation.</summary>
    public string OriginalCatalogDomain { get; set; } = "";

    /// <summary>Original OIDC descriptor snapshot, saved for compensation.</summary>
    public OpenIddictApplicationDescriptor? OriginalOidcDescriptor { get; set; }

    /// <summary>Original DB row ID, saved for compensation.</summary>
    public int OriginalDbRowId { get; set; }

    /// <summary>Original base domain in DB, saved for compensation.</summary>
    public string OriginalDbBaseDomain { get; set; } = "";

    /// <summary>Step-level results accumulated as each step executes.</summary>
    public List<StepMigrationResult> StepResults { get; } = [];
}

#endregion
