/*
 * Raised when an app version already exists; carries the app id and version, and its message names
 * both.
 */
namespace MelneVex.Platform.Services.AppStore;

public sealed class AppVersionAlreadyExistsException(string appId, string version)
    : Exception($"Version '{version}' of app '{appId}' already exists. " +
               "Use the force-replace path to overwrite.")
{
    public string AppId { get; } = appId;
    public string Version { get; } = version;
}
