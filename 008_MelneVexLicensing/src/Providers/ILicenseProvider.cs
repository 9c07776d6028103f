/*
 * Declares asynchronous reading of the current license state, activation from key text with a
 * success flag, and deactivation.
 */
using MelneVex.Licensing.Models;

namespace MelneVex.Licensing.Providers;

/// <summary>
/// Central license state reader — reads the ECDSA-signed key and determines
/// the product edition and validity for the current installation.
/// </summary>
public interface ILicenseProvider
{
    Task<LicenseState> GetLicenseStateAsync();
    Task<bool> ActivateLicenseAsync(string licenseKeyText);
    Task DeactivateLicenseAsync();
}
