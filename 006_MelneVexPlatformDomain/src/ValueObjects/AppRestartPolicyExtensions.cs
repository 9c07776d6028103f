/*
 * Maps restart policies to the strings systemd and Podman expect, and reads a policy from text.
 * Unknown text and any policy other than None or OnFailure both end up as "always".
 */
namespace MelneVex.Platform.Domain.ValueObjects;

public static class AppRestartPolicyExtensions
{
    public static string SystemdValue(this AppRestartPolicy policy) => policy switch
    {
        AppRestartPolicy.None      => "no",
        AppRestartPolicy.OnFailure => "on-failure",
        _                          => "always",
    };

    public static string PodmanValue(this AppRestartPolicy policy) => policy switch
    {
        AppRestartPolicy.None      => "no",
        AppRestartPolicy.OnFailure => "on-failure",
        _                          => "always",
    };

    /// <summary>
    /// Null, empty or unrecognized text yields Always rather than an error; matching ignores case.
    /// </summary>
    public static AppRestartPolicy ParseOrDefault(string? value) =>
        Enum.TryParse<AppRestartPolicy>(value, ignoreCase: true, out var p)
            ? p
            : AppRestartPolicy.Always;
}
