using MelneVex.Licensing;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Result of rendering a deployable docker-compose YAML.
/// </summary>
internal readonly record struct ComposeBuildResult(bool Ok, string Compose, string Error)
{
    /// <summary>Successful render — carries the final YAML.</summary>
    public static ComposeBuildResult Success(string compose) => new(true, compose, null!);
    /// <summary>Render failed — error is human-readable; compose is empty.</summary>
    public static ComposeBuildResult Failure(string error) => new(false, "", error);
}
