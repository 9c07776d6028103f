/*
 * Declares a single call that returns the installation identifier string.
 */
namespace MelneVex.Licensing.Providers;

/// <summary>
/// Provides a stable installation identifier for the current machine/container.
/// </summary>
public interface IInstallIdProvider
{
    string GetInstallId();
}
