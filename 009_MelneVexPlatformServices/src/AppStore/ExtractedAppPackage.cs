/*
 * An app package already taken apart into its manifest, config schema and compose template, as
 * the package validator receives it (from the validate-package endpoint or from the package store).
 */
using MelneVex.Platform.Services.AppStore;

namespace MelneVex.Platform.Services.Services;

/// <summary>The parts of an app package that <see cref="AppPackageValidator"/> checks.</summary>
public sealed class ExtractedAppPackage
{
    public AppManifest? Manifest { get; set; }
    public ConfigSchema? ConfigSchema { get; set; }
    public string ComposeTemplate { get; set; } = "";
}

/// <summary>Result of validating a package: valid when there are no errors.</summary>
public sealed class PackageValidationResult
{
    public bool Valid => Errors.Count == 0;
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
}
