/*
 * Contract for running the preflight checks, either from raw compose YAML with optional lists of
 * already pulled images and known variable names, or from a prepared PreflightContext; both return
 * one PreflightReport.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Runs the preflight checks against a compose yaml (or a prepared context)
/// and collects their findings into a report.
/// </summary>
public interface IPreflightChecker
{
    Task<PreflightReport> CheckAsync(
        string composeYaml,
        IReadOnlyList<string>? prePulledImages = null,
        IReadOnlyList<string>? knownVariableNames = null);

    Task<PreflightReport> CheckAsync(PreflightContext context);
}
