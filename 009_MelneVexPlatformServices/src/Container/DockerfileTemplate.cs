/*
 * Produces Dockerfile text for a published app. It validates the entry DLL and port, falls back to
 * DefaultBaseImage, and emits a fixed instruction sequence that binds ASP.NET Core to the given
 * port on all interfaces.
 */
namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Renders a deterministic Dockerfile for a .NET 10 ASP.NET Core app
/// (<c>COPY . ./</c> of the published output, then <c>dotnet</c> on the entry DLL).
/// </summary>
public static class DockerfileTemplate
{
    /// <summary>Default base image.</summary>
    public const string DefaultBaseImage = "mcr.microsoft.com/dotnet/aspnet:10.0";

    /// <summary>
    /// Renders the Dockerfile body. Output ends with a trailing newline.
    /// </summary>
    public static string Render(string entryDll, int containerPort, string? baseImage = null)
    {
        if (string.IsNullOrWhiteSpace(entryDll))
            throw new ArgumentException("Entry DLL is required.", nameof(entryDll));
        if (containerPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(containerPort), containerPort,
                "Container port must be between 1 and 65535.");

        // A null, empty or whitespace baseImage all select DefaultBaseImage.
        var image = string.IsNullOrWhiteSpace(baseImage) ? DefaultBaseImage : baseImage!;

        return
            $"FROM {image}\n" +
            $"WORKDIR /app\n" +
            $"COPY . ./\n" +
            $"ENV ASPNETCORE_URLS=http://+:{containerPort}\n" +
            $"ENV ASPNETCORE_ENVIRONMENT=Production\n" +
            $"EXPOSE {containerPort}\n" +
            $"ENTRYPOINT [\"dotnet\", \"{entryDll}\"]\n";
    }
}
