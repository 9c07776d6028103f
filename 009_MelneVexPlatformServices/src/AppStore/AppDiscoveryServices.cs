/*
 * Defines where a store app was obtained from and how severe a diagnostic finding is, with
 * severities declared from Ok up to Critical so their numeric values rise with severity.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>Where an app in the store comes from.</summary>
public enum AppSource
{
    BuiltIn,
    Public,
    MyApps,
    LocalGitea,
    Uploaded,
}

/// <summary>Severity of a diagnostic finding.</summary>
public enum DiagnosticSeverity
{
    Ok,
    Info,
    Warning,
    Critical,
}
