/*
 * Decoded license payload that StandaloneLicenseProvider maps into LicenseState. An empty IssuedTo
 * there falls back to Licensee.
 */
namespace MelneVex.Licensing.Models;

public class LicenseKeyData
{
    public int SchemaVersion { get; set; } = 1;
    public string LicenseId { get; set; } = string.Empty;
    public string IssuedTo { get; set; } = string.Empty;
    public string InstallId { get; set; } = string.Empty;
    public ProductEdition Edition { get; set; }
    public string Licensee { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    /// <summary>
    /// Keys are app ids; values are edition names parsed leniently, with unknown names becoming
    /// Community.
    /// </summary>
    public Dictionary<string, string>? Apps { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Notes { get; set; }
}
