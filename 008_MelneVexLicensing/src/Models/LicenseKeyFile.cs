/*
 * Payload holds base64 license JSON; Signature is its base64 ECDSA signature over that text.
 */
namespace MelneVex.Licensing.Models;

public class LicenseKeyFile
{
    public string Payload { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string Algorithm { get; set; } = "ECDSA-P256";
    public int Version { get; set; } = 1;
}
